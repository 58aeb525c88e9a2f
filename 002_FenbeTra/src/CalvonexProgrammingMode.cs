using System;
using System.Collections.Generic;

namespace FenbeTra
{
    /// <summary>
    /// One command of a script stored on the gateway (see CalvonexScriptParser). Parse takes the line's words,
    /// the first being the script word; ToScript writes the line back.
    /// </summary>
    public abstract class CalvonexProgrammingMode
    {
        public CalvonexProgrammingMode()
        {
        }
        public abstract bool Parse(List<string> commandParams);
        public abstract string ToScript();
        public abstract string ToDesc();
        public abstract string ToDescLess();
        public abstract bool Undo();
        public abstract void Send();
        public abstract CalvonexProgrammingMode Clone();
        public abstract CalvonexProgrammingMode Invert();
    }
}
