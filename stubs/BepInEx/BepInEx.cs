// Plain stand-in for BepInEx (the plug-in loader), written from this project's calls: plug-in
// metadata, the plug-in base class with its config file and logger, and the config folder.
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out var v) ? v : null;
        }
    }

    /// <summary>The folders BepInEx uses; the host and the tests choose ConfigPath.</summary>
    public static class Paths
    {
        public static string ConfigPath { get; set; } = System.IO.Path.Combine(AppContext.BaseDirectory, "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            // A plug-in class without the attribute fails here with a NullReferenceException,
            // whereas BepInEx itself throws an InvalidOperationException saying the BepInPlugin
            // attribute is missing.
            Config = new ConfigFile(System.IO.Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true, info);
            Logger = BepInEx.Logging.Logger.CreateLogSource(info.Name);
        }
    }
}

namespace BepInEx.Logging
{
    /// <summary>
    /// Only three levels exist in this stub; BepInEx also has None, Fatal, Message, Debug and All.
    /// </summary>
    [Flags]
    public enum LogLevel { Error = 2, Warning = 4, Info = 16 }

    public class LogEventArgs : EventArgs
    {
        public object Data { get; }
        public LogLevel Level { get; }
        public ILogSource Source { get; }
        public LogEventArgs(object data, LogLevel level, ILogSource source) { Data = data; Level = level; Source = source; }
        public override string ToString() => $"[{Level,-7}:{Source.SourceName,10}] {Data}";
    }

    public interface ILogSource { string SourceName { get; } }
    public interface ILogListener { void LogEvent(object sender, LogEventArgs eventArgs); }

    /// <summary>Writes every log line to standard output.</summary>
    public class ConsoleLogListener : ILogListener
    {
        public void LogEvent(object sender, LogEventArgs e) => Console.WriteLine(e.ToString());
    }

    public static class Logger
    {
        public static ICollection<ILogListener> Listeners { get; } = new List<ILogListener> { new ConsoleLogListener() };
        public static ManualLogSource CreateLogSource(string sourceName) => new(sourceName);
        internal static void Send(ManualLogSource source, LogLevel level, object data)
        {
            var args = new LogEventArgs(data, level, source);
            foreach (var l in new List<ILogListener>(Listeners)) l.LogEvent(source, args);
        }
    }

    public class ManualLogSource : ILogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) => SourceName = sourceName;
        public void Log(LogLevel level, object data) => Logger.Send(this, level, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }
}
