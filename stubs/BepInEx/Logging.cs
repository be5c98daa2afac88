// Stand-in for BepInEx.Logging: log sources that hand each line to the listeners the host registered.
using System;
using System.Collections.Generic;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel
    {
        None = 0,
        Fatal = 1,
        Error = 2,
        Warning = 4,
        Message = 8,
        Info = 16,
        Debug = 32,
        All = Fatal | Error | Warning | Message | Info | Debug
    }

    public class LogEventArgs : EventArgs
    {
        public LogEventArgs(object data, LogLevel level, ILogSource source)
        {
            Data = data;
            Level = level;
            Source = source;
        }

        public object Data { get; }
        public LogLevel Level { get; }
        public ILogSource Source { get; }

        public override string ToString() => $"[{Level,-7}:{Source.SourceName,10}] {Data}";
    }

    public interface ILogSource : IDisposable
    {
        string SourceName { get; }
        event EventHandler<LogEventArgs> LogEvent;
    }

    public interface ILogListener : IDisposable
    {
        void LogEvent(object sender, LogEventArgs eventArgs);
    }

    /// <summary>Routes every source's lines to the listeners; with none registered, lines go to the console.</summary>
    public static class Logger
    {
        public static ICollection<ILogListener> Listeners { get; } = new List<ILogListener>();
        public static ICollection<ILogSource> Sources { get; } = new List<ILogSource>();

        public static ManualLogSource CreateLogSource(string sourceName)
        {
            var source = new ManualLogSource(sourceName);
            Sources.Add(source);
            return source;
        }

        internal static void Dispatch(object sender, LogEventArgs args)
        {
            // With no listener registered the line is written to the console here; BepInEx prints
            // nothing unless a listener, such as its console logger, is registered.
            if (Listeners.Count == 0)
            {
                Console.WriteLine(args.ToString());
                return;
            }
            foreach (var listener in new List<ILogListener>(Listeners))
                listener.LogEvent(sender, args);
        }
    }

    public class ManualLogSource : ILogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }
        public event EventHandler<LogEventArgs> LogEvent;

        public void Log(LogLevel level, object data)
        {
            var args = new LogEventArgs(data, level, this);
            LogEvent?.Invoke(this, args);
            Logger.Dispatch(this, args);
        }

        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);

        public void Dispose()
        {
            Logger.Sources.Remove(this);
        }
    }
}
