// Stand-in for Unity's Debug: each log is one line on standard output.
using System;

namespace UnityEngine
{
    /// <summary>Kinds of log message, as Application.logMessageReceived reports them.</summary>
    public enum LogType
    {
        Error = 0,
        Assert = 1,
        Warning = 2,
        Log = 3,
        Exception = 4
    }

    /// <summary>Logs to standard output, one line each, and raises Application.logMessageReceived.</summary>
    public static class Debug
    {
        static readonly object s_Lock = new object();

        static void Write(LogType type, string message, string stackTrace)
        {
            string prefix = type == LogType.Log ? "" : type == LogType.Warning ? "Warning: " : type == LogType.Exception ? "" : "Error: ";
            lock (s_Lock)
            {
                Console.Out.WriteLine(prefix + (message ?? "Null").Replace("\r", "").Replace("\n", " | "));
            }
            Application.RaiseLog(message, stackTrace, type);
        }

        public static void Log(object message)
        {
            Write(LogType.Log, message != null ? message.ToString() : "Null", "");
        }

        /// <summary>
        /// The context is ignored here, as in the other context overloads below; in Unity it marks
        /// the object that the editor's console selects when the message is clicked.
        /// </summary>
        public static void Log(object message, Object context)
        {
            Log(message);
        }

        public static void LogWarning(object message)
        {
            Write(LogType.Warning, message != null ? message.ToString() : "Null", "");
        }

        public static void LogWarning(object message, Object context)
        {
            LogWarning(message);
        }

        public static void LogError(object message)
        {
            Write(LogType.Error, message != null ? message.ToString() : "Null", "");
        }

        public static void LogError(object message, Object context)
        {
            LogError(message);
        }

        public static void LogException(Exception exception)
        {
            Write(LogType.Exception, exception.GetType().Name + ": " + exception.Message, exception.StackTrace ?? "");
        }

        public static void LogException(Exception exception, Object context)
        {
            LogException(exception);
        }
    }

    /// <summary>An error raised by the engine.</summary>
    public class UnityException : Exception
    {
        public UnityException(string message) : base(message)
        {
        }
    }
}
