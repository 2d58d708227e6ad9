// Stand-in for BepInEx, the loader that hosts Valheim plug-ins: plug-in metadata, paths, the main-thread
// invoker (with no game loop here, it runs each call at once), logging to the console, and each plug-in's
// .cfg file in BepInEx's layout.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using BepInEx.Configuration;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        /// <summary>
        /// Name and Version are accepted but dropped; BepInEx's attribute keeps both as properties.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version) => this.GUID = GUID;

        public string GUID { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin() =>
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, GetType().GetCustomAttribute<BepInPlugin>()!.GUID + ".cfg"));

        public ConfigFile Config { get; }
    }

    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine("BepInEx", "config");
    }

    public static class ThreadingHelper
    {
        public static ISynchronizeInvoke SynchronizingObject { get; } = new MainThread();

        private class MainThread : ISynchronizeInvoke
        {
            public bool InvokeRequired => false;
            public IAsyncResult BeginInvoke(Delegate method, object?[]? args) => Task.FromResult(Invoke(method, args));
            public object? EndInvoke(IAsyncResult result) => ((Task<object?>)result).Result;
            public object? Invoke(Delegate method, object?[]? args) => method.DynamicInvoke(args);
        }
    }
}

namespace BepInEx.Logging
{
    public static class Logger
    {
        public static ManualLogSource CreateLogSource(string sourceName) => new(sourceName);
    }

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        public void LogDebug(object data) => Log("Debug", data);

        public void LogError(object data) => Log("Error", data);

        private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
    }
}

namespace BepInEx.Configuration
{
    /// <summary>
    /// This base is empty here, so bound values are never checked or clamped; in BepInEx it
    /// validates and clamps them.
    /// </summary>
    public abstract class AcceptableValueBase
    {
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase? acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
            Tags = tags;
        }

        public string Description { get; }
        public AcceptableValueBase? AcceptableValues { get; }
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

        public string GetSerializedValue() =>
            BoxedValue is bool value ? value ? "true" : "false" : Convert.ToString(BoxedValue, CultureInfo.InvariantCulture)!;

        /// <summary>
        /// A value that does not parse, such as "maybe" for a bool, throws here; BepInEx catches
        /// that, logs a warning and keeps the old value.
        /// </summary>
        public void SetSerializedValue(string value) =>
            BoxedValue = TypeDescriptor.GetConverter(BoxedValue.GetType()).ConvertFromInvariantString(value)!;
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        internal ConfigEntry(string section, string key, T value, ConfigDescription description) : base(section, key, description) => Value = value;

        /// <summary>
        /// A plain property here: setting it raises no SettingChanged event and saves nothing,
        /// unlike BepInEx's ConfigEntry.
        /// </summary>
        public T Value { get; set; }

        public override object BoxedValue { get => Value!; set => Value = (T)value; }
    }

    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> entries = new();
        private readonly Dictionary<(string, string), string> fileValues = new();

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Reload();
        }

        public string ConfigFilePath { get; }

        public ConfigEntryBase this[string section, string key] => entries.First(entry => entry.Section == section && entry.Key == key);

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var entry = new ConfigEntry<T>(section, key, defaultValue, configDescription);
            lock (entries)
            {
                entries.Add(entry);
                Apply(entry);
            }
            Save();
            return entry;
        }

        public void Reload()
        {
            lock (entries)
            {
                var section = "";
                foreach (var line in File.ReadAllLines(ConfigFilePath).Select(line => line.Trim()))
                {
                    if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1];
                    else if (!line.StartsWith('#') && line.Split('=', 2) is [var key, var value]) fileValues[(section, key.Trim())] = value.Trim();
                }
                entries.ForEach(Apply);
            }
        }

        public void Save()
        {
            lock (entries)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath)!);
                // Writes only each entry's description and value, and drops file values no entry
                // is bound to; BepInEx also writes type and default-value lines and keeps such
                // orphaned entries.
                File.WriteAllLines(ConfigFilePath, entries.GroupBy(entry => entry.Section).SelectMany(section => new[] { $"[{section.Key}]", "" }
                    .Concat(section.SelectMany(entry => new[] { $"## {entry.Description.Description}", $"{entry.Key} = {entry.GetSerializedValue()}", "" }))));
            }
        }

        private void Apply(ConfigEntryBase entry)
        {
            if (fileValues.TryGetValue((entry.Section, entry.Key), out var value)) entry.SetSerializedValue(value);
        }
    }
}
