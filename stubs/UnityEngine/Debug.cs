// Stand-in for the Unity engine: Debug logging, Application (log callback, focus) and Screen.
using System;

namespace UnityEngine
{
    public enum LogType
    {
        Error = 0,
        Assert = 1,
        Warning = 2,
        Log = 3,
        Exception = 4
    }

    public static partial class Debug
    {
        public static void Log(object message) => Application.Write(message, LogType.Log);
        /// <summary>
        /// The context object is ignored in this stub, while Unity uses it to link the message to
        /// that object in the Editor.
        /// </summary>
        public static void Log(object message, Object context) => Application.Write(message, LogType.Log);
        public static void LogWarning(object message) => Application.Write(message, LogType.Warning);
        public static void LogWarning(object message, Object context) => Application.Write(message, LogType.Warning);
        public static void LogError(object message) => Application.Write(message, LogType.Error);
        public static void LogError(object message, Object context) => Application.Write(message, LogType.Error);

        public static void LogException(Exception exception) =>
            Application.Write(exception.GetType().Name + ": " + exception.Message, LogType.Exception, exception.StackTrace);

        public static void LogException(Exception exception, Object context) => LogException(exception);
    }

    public static partial class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        // Lines from Debug.Log*; with no handler they go to the console.
        public static event LogCallback logMessageReceived;

        /// <summary>
        /// Always true in this stub, while Unity gives false in the Editor outside Play mode.
        /// </summary>
        public static bool isPlaying => true;

        public static bool isFocused { get; internal set; } = true;

        internal static void Write(object message, LogType type, string stackTrace = "")
        {
            string text = message?.ToString() ?? "Null";
            LogCallback handler = logMessageReceived;
            if (handler != null) handler(text, stackTrace ?? string.Empty, type);
            else if (type == LogType.Log) Console.WriteLine(text);
            else Console.WriteLine("[" + type + "] " + text + (string.IsNullOrEmpty(stackTrace) ? "" : "\n" + stackTrace));
        }

        internal static void Reset()
        {
            logMessageReceived = null;
            isFocused = true;
        }
    }

    public static partial class Screen
    {
        /// <summary>
        /// These are fixed defaults in this stub, while Unity reports the real screen or window
        /// size.
        /// </summary>
        public static int width { get; internal set; } = 1920;
        public static int height { get; internal set; } = 1080;
    }
}
