// Stand-in for Unity's UnityEngine.Debug, UnityException and Time (Unity is not on this machine). Logs go to standard error.
using System;

namespace UnityEngine
{
    public static class Debug
    {
        public static void Log(object message) => Write("Log", message);

        public static void LogWarning(object message) => Write("Warning", message);

        public static void LogError(object message) => Write("Error", message);

        public static void LogException(Exception exception) => Write("Exception", exception);

        // One line per message; stdout is kept for the host's screen text.
        private static void Write(string level, object message)
        {
            string text = (message?.ToString() ?? "Null").Replace("\r", "").Replace('\n', ' ');
            Console.Error.WriteLine($"[{level}] {text}");
        }
    }

    public class UnityException : Exception
    {
    }

    public static class Time
    {
        public static float unscaledDeltaTime { get; internal set; }
    }
}
