// Stand-in for the BepInEx mod loader: plug-in attributes, the plug-in base class, settings file and log source.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin(string guid, string name, string version) : Attribute
    {
        public string GUID { get; } = guid;
        public string Name { get; } = name;
        public string Version { get; } = version;
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInProcess(string processName) : Attribute
    {
        public string ProcessName { get; } = processName;
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>()!;
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }

        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        private readonly Dictionary<string, string> _values = [];

        public ConfigFile(string path)
        {
            if (!File.Exists(path)) return;
            var section = "";
            foreach (var line in File.ReadAllLines(path))
            {
                var text = line.Split('#')[0].Trim();
                if (text.StartsWith('[') && text.EndsWith(']')) section = text[1..^1].Trim();
                else if (text.Split('=', 2) is [var key, var value]) _values[section + "." + key.Trim()] = value.Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            // Real BepInEx also writes missing keys and their defaults back to the file and
            // returns one shared entry per key. This stub writes nothing and builds a new entry on
            // every call.
            if (!_values.TryGetValue(section + "." + key, out var text)) return new ConfigEntry<T>(defaultValue);
            var value = typeof(T).IsEnum ? Enum.Parse(typeof(T), text) : Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            return new ConfigEntry<T>((T)value);
        }
    }

    public sealed class ConfigEntry<T>(T value)
    {
        /// <summary>
        /// This setter stores the value as given. In BepInEx the setter clamps it to the
        /// description's acceptable range and raises SettingChanged.
        /// </summary>
        public T Value { get; set; } = value;
    }

    public sealed class ConfigDescription(string description, AcceptableValueBase? acceptableValues = null)
    {
        public string Description { get; } = description;
        public AcceptableValueBase? AcceptableValues { get; } = acceptableValues;
    }

    public abstract class AcceptableValueBase;

    public sealed class AcceptableValueRange<T>(T minValue, T maxValue) : AcceptableValueBase
    {
        public T MinValue { get; } = minValue;
        public T MaxValue { get; } = maxValue;
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource(string sourceName)
    {
        public string SourceName { get; } = sourceName;

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        private void Write(string level, object data) => Console.WriteLine("[" + level + ": " + SourceName + "] " + data);
    }
}
