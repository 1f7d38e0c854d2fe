// Stand-in for UnityEngine.Debug: every line goes to standard output.
using System;

namespace UnityEngine
{
    public static partial class Debug
    {
        static readonly object sLock = new object();

        static void Write(string thePrefix, object theMessage)
        {
            lock (sLock) Console.Out.WriteLine(thePrefix + (theMessage ?? "Null"));
        }

        public static void Log(object message) { Write("", message); }
        public static void Log(object message, Object context) { Write("", message); }
        public static void LogFormat(string format, params object[] args) { Write("", string.Format(format, args)); }
        /// <summary>
        /// The log options and context are ignored here; Unity uses the context to pick out the
        /// object in the console and NoStacktrace to leave out the stack trace.
        /// </summary>
        public static void LogFormat(LogType logType, LogOption logOptions, Object context, string format, params object[] args) { Write(logType == LogType.Log ? "" : logType + ": ", string.Format(format, args)); }
        public static void LogWarning(object message) { Write("Warning: ", message); }
        public static void LogWarning(object message, Object context) { Write("Warning: ", message); }
        public static void LogError(object message) { Write("Error: ", message); }
        public static void LogError(object message, Object context) { Write("Error: ", message); }
        public static void LogException(Exception exception) { Write("Exception: ", exception); }
        public static void LogException(Exception exception, Object context) { Write("Exception: ", exception); }
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }
    public enum LogOption { None, NoStacktrace }

    // The pointer cursor; there is none to show here, so only its state is kept.
    public static partial class Cursor
    {
        public static bool visible { get; set; } = true;
    }
}
