using System;
using System.Collections.Generic;
using System.IO;

namespace FenbeTra
{
    /// <summary>
    /// A class which contains reusable static methods for logging to the Console in a standard manner.
    /// </summary>
    public class CalvonexLog
    {
        /// <summary>
        /// A list object that contains all logs written using this class
        /// </summary>
        public static readonly List<Log> ConsoleLogs = new List<Log>();
        /// <summary>
        /// One recorded entry. The sender is the object passed to WriteLog or the class name string
        /// passed to StaticWriteLog.
        /// </summary>
        public struct Log
        {
            public object sender;
            /// <summary>
            /// The time the message was recorded at
            /// </summary>
            public DateTime timeStamp;
            /// <summary>
            /// The logged message
            /// </summary>
            public string message;
            /// <summary>
            /// The typeof the message
            /// </summary>
            public ELogType type;
        }

        /// <summary>
        /// Logs a send command to the console
        /// </summary>
        /// <param name="command">The command to log</param>
        public static void LogSendCommand(string command)
        {
            Console.WriteLine($"► ► ► ► ► ► ► ► ► ► ► Sent (( {command} )) 0 ►");
        }
        /// <summary>
        /// Logs a receive command to the console
        /// </summary>
        /// <param name="command">The command to log</param>

        public static void LogReceiveCommand(string command, string contents = "")
        {
            if(string.IsNullOrEmpty(contents))
                Console.WriteLine($"◄ ◄ ◄ ◄ ◄ ◄ ◄ ◄ ◄ ◄ Received (( {command} )) \n 0◄ ◄ ◄ ◄ ◄ ◄ ◄ ◄ ◄ ◄ ");
            else
                Console.WriteLine($"◄ ◄ ◄ ◄ ◄ ◄ ◄ ◄ ◄ ◄ Received (( {command} : {(contents.Length<200?contents:contents.Substring(0,200)+" ... ")} )) \n 0◄ ◄ ◄ ◄ ◄ ◄ ◄ ◄ ◄ ◄ ");
        }


        public static EventHandler testEvent;
        /// <summary>
        /// Logs to console
        /// </summary>
        public static void WriteLog(object sender, string mesage, ELogType type = ELogType.Normal)
        {
            // Entries accumulate in the static list until ClearLog is called.
            ConsoleLogs.Add(new Log() { timeStamp = DateTime.Now, sender = sender, message = mesage, type = type });
            // sender must not be null, since its type name is printed.
            Console.WriteLine($"► {sender.GetType().Name} ◼ {mesage}");
        }

        public static void StaticWriteLog(string classname, string mesage, ELogType type = ELogType.Normal)
        {
            ConsoleLogs.Add(new Log() { timeStamp = DateTime.Now, sender = classname, message = mesage, type = type });
            Console.WriteLine($"► {classname} ◼ {mesage}");
        }

        public static void WriteLogAndToast(object sender, string mesage, ELogType type = ELogType.Normal)
        {
            WriteLog(sender, mesage, type);
            // Requires the static Client and its EventManager to be in place. The toast text is
            // prefixed with the sender's type name.
            CalvonexGlobalComponents.Client.EventManager.OnLogToast(new LogToastHandlerArgs($"{sender.GetType().Name}: {mesage}"));
        }

        public static void StaticWriteLogAndToast(string classname, string mesage, ELogType type = ELogType.Normal)
        {
            StaticWriteLog(classname, mesage, type);
            CalvonexGlobalComponents.Client.EventManager.OnLogToast(new LogToastHandlerArgs($"{classname}: {mesage}"));
        }

        /// <summary>
        /// Copies the delegate first, so a handler removed between the check and the call cannot
        /// cause a null invocation.
        /// </summary>
        protected void OnUpdateConsoleLog()
        {
            var handler = testEvent;


            handler?.Invoke(this, EventArgs.Empty);
        }
        /// <summary>
        /// Clears all logs from the local console.
        /// </summary>
        public static void ClearLog()
        {
            ConsoleLogs.Clear();
        }

        /// <summary>
        /// Writes a log to the console with the time of debug
        /// </summary>
        /// <param name="debugText">Text to output</param>
        public static void DebugToConsole(string debugText)
        {
            // ToShortTimeString gives hours and minutes only, in the current culture, so entries
            // within the same minute share a time.
            string Out = $"► {DateTime.Now.ToShortTimeString()} ◼ {debugText}";
            Console.WriteLine(Out);
        }

        /// <summary>
        /// Appends a log with the time of debug to a file in the personal folder, creating the file if needed.
        /// </summary>
        /// <param name="debugText">Text to output</param>
        public static void DebugToLogfile(string debugText)
        {
            string Out = $"► {DateTime.Now.ToShortTimeString()} ◼ {debugText}";
            // Each call reads the whole file and rewrites it, so the work grows with the log size.
            // Every entry ends with a newline.
            var filepath = $"{Environment.GetFolderPath(Environment.SpecialFolder.Personal)}/SENZODEBUG.log";
            if(File.Exists(filepath))
            {
                Out = File.ReadAllText(filepath) + Out + "\n";
                File.WriteAllText(filepath, Out);
            }
            else
            {
                Out = Out + "\n";
                File.WriteAllText(filepath, Out);
            }
        }

        /// <summary>
        /// Writes a log with the time of debug to the log file and to the console
        /// </summary>
        /// <param name="debugText">Text to output</param>
        public static void DebugAll(string debugText)
        {
            // Console first, then file, so a file error is raised after the console line has
            // already been written.
            DebugToConsole(debugText);
            DebugToLogfile(debugText);
        }
    }
}
