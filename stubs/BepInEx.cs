// Stand-in for BepInEx's plug-in API (BepInEx, BepInEx.Configuration, BepInEx.Logging): the plug-in
// attribute, the base class that gives a plug-in its log and its config file, and a console log.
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
    public class BepInPlugin : Attribute
    {
        /// <summary>
        /// The version argument is dropped, unlike BepInEx, whose attribute also parses it and
        /// exposes it as Version.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        // The config file is BepInEx/config/<GUID>.cfg below the working folder.
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Configuration
{
    // Reads [Section] headers, then "Key = value" lines; lines starting with # are comments.
    public class ConfigFile
    {
        private readonly Dictionary<string, string> saved = new Dictionary<string, string>();
        private readonly Dictionary<string, object> entries = new Dictionary<string, object>();

        /// <summary>
        /// Only reads the file; it never creates or writes it. In BepInEx, binding an entry also
        /// saves the file.
        /// </summary>
        public ConfigFile(string path)
        {
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (line.IndexOf('=') > 0)
                    saved[section + "/" + line.Substring(0, line.IndexOf('=')).Trim()] = line.Substring(line.IndexOf('=') + 1).Trim();
            }
        }

        // A key already bound gives its entry again; a key not in the file keeps its default.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            string name = section + "/" + key;
            if (entries.TryGetValue(name, out object bound)) return (ConfigEntry<T>)bound;
            ConfigEntry<T> entry = new ConfigEntry<T>(configDescription);
            entry.Value = saved.TryGetValue(name, out string value)
                ? (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture)
                : defaultValue;
            entries[name] = entry;
            return entry;
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));
    }

    public class ConfigEntry<T>
    {
        private readonly ConfigDescription description;
        private T value;

        public ConfigEntry(ConfigDescription description)
        {
            this.description = description;
        }

        // Kept within the acceptable values, where the description gives some.
        public T Value
        {
            get => value;
            set => this.value = description.AcceptableValues != null ? (T)description.AcceptableValues.Clamp(value) : value;
        }
    }

    public class ConfigDescription
    {
        /// <summary>
        /// The description text is discarded in this stub; BepInEx keeps it as the entry's
        /// Description.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            AcceptableValues = acceptableValues;
        }

        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T minValue, maxValue;

        public AcceptableValueRange(T minValue, T maxValue)
        {
            this.minValue = minValue;
            this.maxValue = maxValue;
        }

        public override object Clamp(object value)
        {
            if (minValue.CompareTo(value) > 0) return minValue;
            return maxValue.CompareTo(value) < 0 ? maxValue : value;
        }
    }
}

namespace BepInEx.Logging
{
    // Prints each line to the console with its level and source.
    public class ManualLogSource
    {
        private readonly string source;

        public ManualLogSource(string sourceName)
        {
            source = sourceName;
        }

        public void LogInfo(object data) => Console.WriteLine($"[Info   :{source}] {data}");
        public void LogWarning(object data) => Console.WriteLine($"[Warning:{source}] {data}");
    }
}
