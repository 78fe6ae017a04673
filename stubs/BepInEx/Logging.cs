// Stand-in for BepInEx.Logging: log sources, listeners and the console output (not the mod loader).
using System;
using System.Collections.Generic;
using System.Linq;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel
    {
        Fatal = 1,
        Error = 2,
        Warning = 4,
        Message = 8,
        Info = 16,
        Debug = 32,
        All = Fatal | Error | Warning | Message | Info | Debug
    }

    public interface ILogSource
    {
        string SourceName { get; }
    }

    public interface ILogListener : IDisposable
    {
        void LogEvent(object sender, LogEventArgs eventArgs);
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
        public override string ToString() => $"{Level} {Source.SourceName}: {Data}";
    }

    public class ManualLogSource : ILogSource, IDisposable
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
            // Constructing a source adds it to Logger.Sources, unlike BepInEx, where only
            // Logger.CreateLogSource adds it.
            Logger.Sources.Add(this);
        }

        public string SourceName { get; }

        public void Log(LogLevel level, object data) => Logger.Write(new LogEventArgs(data, level, this));
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
        public void Dispose() => Logger.Sources.Remove(this);
    }

    public static class Logger
    {
        /// <summary>Levels printed on standard output; Debug stays off as in BepInEx's default console.</summary>
        const LogLevel Shown = LogLevel.All & ~LogLevel.Debug;

        public static ICollection<ILogListener> Listeners { get; } = new List<ILogListener>();
        public static ICollection<ILogSource> Sources { get; } = new List<ILogSource>();

        internal static void Write(LogEventArgs args)
        {
            // Messages print here directly, unlike BepInEx, where the console is one of the
            // listeners.
            if ((args.Level & Shown) != 0) System.Console.Out.WriteLine(args.ToString());
            foreach (ILogListener listener in Listeners.ToArray()) listener.LogEvent(args.Source, args);
        }
    }
}
