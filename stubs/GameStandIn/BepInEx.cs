// Stand-in for BepInEx 6 (IL2CPP): the plug-in attributes, the chainloader, the config file and the
// log that the plug-in calls, with plain working behaviour. Not the real loader.

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes;

namespace BepInEx
{
    /// <summary>
    /// Gives the plug-in a working BepInEx surface: the chainloader creates and loads a plug-in,
    /// whose constructor makes its log source and a config file named by its GUID, and config
    /// entries read and write that file.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version) => (GUID, Name, Version) = (guid, name, version);
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        /// <summary>
        /// The GUID and flags are dropped here, while BepInEx keeps them on the attribute as
        /// DependencyGUID and Flags.
        /// </summary>
        public BepInDependency(string guid, DependencyFlags flags = DependencyFlags.HardDependency) { }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public object Instance { get; internal set; }
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        protected BasePlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Log = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", metadata.GUID + ".cfg"));
        }

        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }
        public abstract void Load();

        /// <summary>
        /// Creates the behaviour, so that the frames reach it; its type must be registered first.
        /// </summary>
        public T AddComponent<T>() where T : Il2CppObjectBase
        {
            if (!ClassInjector.Registered.Contains(typeof(T)))
                throw new InvalidOperationException($"{typeof(T)} is not registered in IL2CPP");
            return (T)Activator.CreateInstance(typeof(T), IntPtr.Zero);
        }
    }

    public class IL2CPPChainloader
    {
        public static IL2CPPChainloader Instance { get; } = new();
        public Dictionary<string, PluginInfo> Plugins { get; } = new();

        /// <summary>
        /// As the loader does with each plug-in: reads its BepInPlugin, creates it, records it and
        /// calls Load.
        /// </summary>
        public BasePlugin LoadPlugin(Type type)
        {
            var info = new PluginInfo { Metadata = type.GetCustomAttribute<BepInPlugin>() };
            Plugins[info.Metadata.GUID] = info;
            var plugin = (BasePlugin)Activator.CreateInstance(type);
            info.Instance = plugin;
            plugin.Load();
            return plugin;
        }
    }
}

namespace BepInEx.Unity.IL2CPP.Utils
{
    /// <summary>
    /// Plugin.cs imports this namespace; the plug-in calls nothing in it.
    /// </summary>
    public static class MonoBehaviourExtensions { }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;
        public string SourceName { get; }
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
        /// <summary>
        /// Writes straight to standard output, where BepInEx passes the message to its log
        /// listeners.
        /// </summary>
        void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        readonly string _path;
        readonly List<ConfigEntryBase> _entries = new();
        Dictionary<(string, string), string> _saved = new();

        public ConfigFile(string path)
        {
            _path = path;
            Reload();
        }

        /// <summary>
        /// The entry holds the value saved in the file, else the default; a repeat Bind gives the
        /// same entry.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            if (_entries.Find(e => e.Section == section && e.Key == key) is ConfigEntry<T> bound) return bound;
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            _entries.Add(entry);
            if (_saved.TryGetValue((section, key), out var text)) entry.SetSerializedValue(text);
            return entry;
        }

        public void Reload()
        {
            _saved = new();
            var section = "";
            foreach (var line in File.Exists(_path) ? File.ReadAllLines(_path) : Array.Empty<string>())
            {
                var text = line.Trim();
                if (text.StartsWith('[') && text.EndsWith(']')) section = text[1..^1];
                else if (!text.StartsWith('#') && text.Split('=', 2, StringSplitOptions.TrimEntries) is { Length: 2 } pair)
                    _saved[(section, pair[0])] = pair[1];
            }
            foreach (var entry in _entries)
                if (_saved.TryGetValue((entry.Section, entry.Key), out var text)) entry.SetSerializedValue(text);
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path)));
            // Writes only the bound entries as key = value under section headers, while BepInEx
            // also writes descriptions, types and defaults as comments and keeps keys that no
            // plug-in has bound.
            File.WriteAllLines(_path, _entries.GroupBy(e => e.Section).SelectMany(section =>
                section.Select(e => $"{e.Key} = {e.GetSerializedValue()}").Prepend($"[{section.Key}]").Append("")));
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, string section, string key, object defaultValue, ConfigDescription description) =>
            (ConfigFile, Section, Key, DefaultValue, Description) = (file, section, key, defaultValue, description);

        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public object DefaultValue { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; set; }
        internal abstract string GetSerializedValue();
        internal abstract void SetSerializedValue(string text);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        static readonly TypeConverter Converter = TypeDescriptor.GetConverter(typeof(T));
        T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(file, section, key, defaultValue, description) => _value = defaultValue;

        /// <summary>
        /// Setting a different value saves the file, as BepInEx does by default.
        /// </summary>
        public T Value
        {
            get => _value;
            set
            {
                // Unlike BepInEx, no clamp to AcceptableValues is applied here and no
                // SettingChanged event is raised.
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                _value = value;
                ConfigFile.Save();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
        internal override string GetSerializedValue() => Converter.ConvertToInvariantString(_value);

        /// <summary>
        /// A value that doesn't convert is ignored and the entry keeps what it had.
        /// </summary>
        internal override void SetSerializedValue(string text)
        {
            // Text that fails to convert is dropped silently here, where BepInEx also logs a
            // warning.
            try { _value = (T)Converter.ConvertFromInvariantString(text); }
            catch (Exception) { }
        }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags) =>
            (Description, AcceptableValues, Tags) = (description, acceptableValues, tags);

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
    }

    public abstract class AcceptableValueBase { }
}
