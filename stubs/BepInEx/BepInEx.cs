// Stand-in for BepInEx, the plugin loader that hosts the plugin: plugin metadata, the in-memory
// configuration file, the log sources with their listeners, and the chainloader that starts a plugin.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
            Version = new Version(version);
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = Logging.Logger.CreateLogSource(metadata.Name);
            Config = new ConfigFile();
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        // Loads the plugin class of an assembly as the chainloader does: the [BepInPlugin] type is
        // created, registered under its GUID and woken up.
        public static BaseUnityPlugin LoadPlugin(Assembly assembly)
        {
            Type type = assembly.GetTypes().Single(t => t.GetCustomAttribute<BepInPlugin>() != null && typeof(BaseUnityPlugin).IsAssignableFrom(t));
            var plugin = (BaseUnityPlugin)Activator.CreateInstance(type);
            BepInPlugin metadata = type.GetCustomAttribute<BepInPlugin>();
            PluginInfos[metadata.GUID] = new PluginInfo { Metadata = metadata, Instance = plugin };
            plugin.SendMessage("Awake");
            return plugin;
        }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDescription
    {
        /// <summary>
        /// acceptableValues is ignored and not kept, so no range or list check ever applies to a
        /// value; BepInEx stores it as AcceptableValues and clamps values set on the entry.
        /// </summary>
        public ConfigDescription(string description, object acceptableValues = null, params object[] tags)
        {
            Description = description;
            Tags = tags;
        }

        public string Description { get; }
        public object[] Tags { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(string section, string key, ConfigDescription description)
        {
            Section = section;
            Key = key;
            Description = description;
        }

        public string Section { get; }
        public string Key { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(string section, string key, T defaultValue, ConfigDescription description)
            : base(section, key, description)
        {
            DefaultValue = defaultValue;
            _value = defaultValue;
        }

        public event EventHandler SettingChanged;
        public T DefaultValue { get; }

        public T Value
        {
            get => _value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(_value, value))
                    return;
                _value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }
    }

    // Kept in memory: the stand-in host has no config folder.
    public sealed class ConfigFile
    {
        private readonly Dictionary<string, ConfigEntryBase> _entries = new Dictionary<string, ConfigEntryBase>();

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            string id = section + "." + key;
            if (_entries.TryGetValue(id, out ConfigEntryBase existing))
                return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(section, key, defaultValue, configDescription);
            _entries[id] = entry;
            return entry;
        }
    }
}

namespace BepInEx.Logging
{
    /// <summary>
    /// Only three levels are defined; BepInEx also has None, Fatal, Message, Debug and All, along
    /// with LogFatal, LogMessage and LogDebug on ManualLogSource.
    /// </summary>
    public enum LogLevel
    {
        Error = 2,
        Warning = 4,
        Info = 16,
    }

    public sealed class LogEventArgs : EventArgs
    {
        public LogEventArgs(object data, LogLevel level, ManualLogSource source)
        {
            Data = data;
            Level = level;
            Source = source;
        }

        public object Data { get; }
        public LogLevel Level { get; }
        public ManualLogSource Source { get; }

        public override string ToString() => $"[{Level,-7}:{Source.SourceName,10}] {Data}";
    }

    public interface ILogListener
    {
        void LogEvent(object sender, LogEventArgs eventArgs);
    }

    public static class Logger
    {
        // Every log line reaches each listener, as BepInEx's console and disk listeners do.
        public static List<ILogListener> Listeners { get; } = new List<ILogListener> { new ConsoleLogListener() };

        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);
    }

    public sealed class ConsoleLogListener : ILogListener
    {
        public void LogEvent(object sender, LogEventArgs eventArgs) => Console.WriteLine(eventArgs);
    }

    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void Log(LogLevel level, object data)
        {
            var args = new LogEventArgs(data, level, this);
            lock (Logger.Listeners)
                foreach (ILogListener listener in Logger.Listeners.ToArray())
                    listener.LogEvent(this, args);
        }

        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
    }
}
