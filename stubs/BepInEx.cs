// Replacement for the BepInEx mod loader, which does not run here: the plugin attribute and base
// class, the game's paths, a console log and a working .cfg settings file. Paths.SetGameFolder is
// the replacement's own way for the host to say where the game is.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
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
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    public sealed class PluginInfo
    {
        public string Location { get; internal set; }
    }

    public static class Paths
    {
        public static string PluginPath { get; private set; }
        public static string ConfigPath { get; private set; }

        public static void SetGameFolder(string gameFolder)
        {
            PluginPath = Path.Combine(gameFolder, "BepInEx", "plugins");
            ConfigPath = Path.Combine(gameFolder, "BepInEx", "config");
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo { Location = GetType().Assembly.Location };
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"));
        }

        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        private readonly string _sourceName;

        public ManualLogSource(string sourceName) { _sourceName = sourceName; }

        public void LogInfo(object data) { Write("Info", data); }
        public void LogWarning(object data) { Write("Warning", data); }
        public void LogError(object data) { Write("Error", data); }

        private void Write(string level, object data)
        {
            Console.WriteLine("[" + level.PadRight(7) + ":" + _sourceName + "] " + data);
        }
    }
}

namespace BepInEx.Configuration
{
    /// <summary>
    /// Settings kept in a .cfg file: [Section] lines, then "## description" and "Key = value" for
    /// each entry. Values are written and read in invariant culture.
    /// </summary>
    public sealed class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<string, string> _stored = new Dictionary<string, string>();
        private readonly List<string[]> _bound = new List<string[]>();

        public ConfigFile(string configPath)
        {
            _path = configPath;
            if (!File.Exists(configPath)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(configPath))
            {
                string line = raw.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                    section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && equals > 0)
                    _stored[section + "\n" + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        /// <summary>
        /// Returns the stored value, or the default where none is stored or it does not parse,
        /// clamped into the description's acceptable range, then saves the file.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            T value = defaultValue;
            if (_stored.TryGetValue(section + "\n" + key, out string text))
            {
                try
                {
                    value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                }
                catch (FormatException)
                {
                }
            }
            if (configDescription.AcceptableValues != null)
                value = (T)configDescription.AcceptableValues.Clamp(value);
            // Binding the same section and key twice adds a second entry in this stub, so the
            // saved file repeats the key; BepInEx instead hands back the entry already bound.
            _bound.Add(new[] { section, configDescription.Description, key, Convert.ToString(value, CultureInfo.InvariantCulture) });
            Save();
            return new ConfigEntry<T> { Value = value };
        }

        private void Save()
        {
            var lines = new List<string>();
            foreach (IGrouping<string, string[]> section in _bound.GroupBy(entry => entry[0]))
            {
                lines.Add("[" + section.Key + "]");
                foreach (string[] entry in section)
                    lines.AddRange(new[] { "", "## " + entry[1], entry[2] + " = " + entry[3] });
                lines.Add("");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllLines(_path, lines);
        }
    }

    public sealed class ConfigEntry<T>
    {
        /// <summary>
        /// The setter is internal in this stub, so a plugin cannot change a value at run time; in
        /// BepInEx the setter is public, clamps the value and saves the file.
        /// </summary>
        public T Value { get; internal set; }
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T _minValue;
        private readonly T _maxValue;

        /// <summary>
        /// No check that minValue is at most maxValue in this stub, whereas BepInEx throws an
        /// ArgumentException for a reversed range.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            _minValue = minValue;
            _maxValue = maxValue;
        }

        public override object Clamp(object value)
        {
            if (_minValue.CompareTo(value) > 0) return _minValue;
            return _maxValue.CompareTo(value) < 0 ? _maxValue : value;
        }
    }
}
