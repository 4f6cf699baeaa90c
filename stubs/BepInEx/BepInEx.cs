// Stand-in for BepInEx's plug-in surface: BaseUnityPlugin (Config, Logger, Info made before Awake runs), the
// BepInPlugin/BepInDependency attributes the host reads to load plug-ins in order, Paths, PluginInfo and
// Chainloader.PluginInfos, and BepInEx.Logging (ManualLogSource writing "[Level : Source] message" to the console).
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out System.Version v) ? v : null;
        }

        public string GUID { get; }
        public string Name { get; }
        public System.Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    public static class Paths
    {
        /// <summary>BepInEx/config under the working folder unless the host sets it.</summary>
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public IEnumerable<BepInDependency> Dependencies { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public override string ToString() => $"{Metadata?.Name} {Metadata?.Version}";
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        /// <summary>Made when the component is created, so Config and Logger are there when Awake runs.</summary>
        protected BaseUnityPlugin()
        {
            // This stub always makes a new PluginInfo and overwrites any entry for the GUID.
            // BepInEx's constructor reuses the PluginInfo the chainloader has already registered
            // for that GUID.
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>()
                ?? throw new InvalidOperationException($"Can't create an instance of {GetType().FullName} because it inherits from BaseUnityPlugin and the BepInPlugin attribute is missing.");
            Info = new PluginInfo
            {
                Metadata = metadata,
                Dependencies = GetType().GetCustomAttributes<BepInDependency>(),
                Instance = this,
            };
            Bootstrap.Chainloader.PluginInfos[metadata.GUID] = Info;
            Logger = Logging.Logger.CreateLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
        }

        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>The plug-ins created so far, by GUID.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Logging
{
    /// <summary>
    /// This stub has no Message level (8), which BepInEx defines between Warning and Info, though
    /// All is still 63.
    /// </summary>
    [Flags]
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Info = 16, Debug = 32, All = 63 }

    public class LogEventArgs : EventArgs
    {
        public LogEventArgs(object data, LogLevel level, ILogSource source) { Data = data; Level = level; Source = source; }
        public object Data { get; }
        public LogLevel Level { get; }
        public ILogSource Source { get; }
        public override string ToString() => $"[{Level} : {Source.SourceName}] {Data}";
    }

    public interface ILogSource : IDisposable
    {
        string SourceName { get; }
    }

    public class ManualLogSource : ILogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }

        /// <summary>
        /// This stub writes every message straight to the console. In BepInEx a source only raises
        /// its LogEvent, and the registered log listeners decide where the text goes.
        /// </summary>
        public void Log(LogLevel level, object data)
        {
            var e = new LogEventArgs(data, level, this);
            if ((level & (LogLevel.Error | LogLevel.Fatal | LogLevel.Warning)) != 0) Console.Error.WriteLine(e.ToString());
            else Console.WriteLine(e.ToString());
            Logger.Raise(this, e);
        }

        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
        public void Dispose() => Logger.Sources.Remove(this);
    }

    public static class Logger
    {
        public static List<ILogSource> Sources { get; } = new List<ILogSource>();
        /// <summary>Every message of every source (what BepInEx's listeners would receive).</summary>
        public static event EventHandler<LogEventArgs> LogMessageReceived;
        internal static void Raise(object sender, LogEventArgs e) => LogMessageReceived?.Invoke(sender, e);

        public static ManualLogSource CreateLogSource(string sourceName)
        {
            var source = new ManualLogSource(sourceName);
            Sources.Add(source);
            return source;
        }
    }
}
