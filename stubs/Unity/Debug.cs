// Stand-in for UnityEngine.Debug: the console log; warnings, errors and exceptions go to standard
// error, each also to UnityEngine.StandIn.Engine.LogReceived for hosts and tests that watch the log.
using System;

namespace UnityEngine
{
    public static class Debug
    {
        public static void LogWarning(object message)
        {
            Write(LogType.Warning, message?.ToString());
        }

        public static void LogError(object message)
        {
            Write(LogType.Error, message?.ToString());
        }

        public static void LogException(Exception exception)
        {
            Write(LogType.Exception, exception?.ToString());
        }

        public static void LogException(Exception exception, Object context)
        {
            LogException(exception);
        }

        private static void Write(LogType type, string message)
        {
            Console.Error.WriteLine($"[{type}] {message}");
            StandIn.Engine.RaiseLog(type, message);
        }
    }

    public enum LogType
    {
        Error = 0,
        Warning = 2,
        Exception = 4
    }
}
