/*
 * Builds a text dump of the current call stack for logging, one line per frame with class file
 * name, method signature and line number.
 */
using System;
using System.Diagnostics;

namespace FenbeTra.Debug
{
    public static class CalvonexStackTrace
    {
        public static string StackTraceLog()
        {
            string ret = String.Empty;
            StackTrace st = new StackTrace(true);
            StackFrame[] sframe = st.GetFrames();
            if(sframe == null)
            {
                ret = String.Format("Current callstack:: \n{0}\n", st);
                return ret;
            }

            foreach(StackFrame sf in sframe)
            {
                Type type = sf.GetMethod().DeclaringType;
                // A frame without a declaring type falls back to its source file name; the line
                // number reads 0 without symbols.
                string className = (type != null) ? type.Name + ".cs" : sf.GetFileName();
                ret = String.Format("{0}\n\t {1} [ {2} ] — Line {3}", ret, className, sf.GetMethod(), sf.GetFileLineNumber());
            }

            return String.Format("Current callstack:: \n\n{0}\n", ret);
        }
    }
}
