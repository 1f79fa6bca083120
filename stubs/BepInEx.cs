// Stand-in for BepInEx, the mod loader: the plugin attribute and base class, the config folder,
// the log source and the settings file (<ConfigPath>/<GUID>.cfg, "Key = value" under [Section]).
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
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    public static class Paths
    {
        /// <summary>The folder the host chooses for settings and plugin files.</summary>
        public static string ConfigPath { get; set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string _source;
        public ManualLogSource(string source) { _source = source; }
        private void Log(string level, object data) { Console.WriteLine("[" + level.PadRight(7) + ":" + _source + "] " + data); }
        public void LogInfo(object data) { Log("Info", data); }
        public void LogWarning(object data) { Log("Warning", data); }
        public void LogError(object data) { Log("Error", data); }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly string _path;
        // every setting of the file, bound or not, as text, in file order
        private readonly List<(string Section, string Key)> _order = new();
        private readonly Dictionary<(string, string), string> _text = new();

        public ConfigFile(string path)
        {
            _path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == '#') continue;
                if (line[0] == '[' && line[^1] == ']') { section = line[1..^1]; continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) Set(section, line[..eq].Trim(), line[(eq + 1)..].Trim());
            }
        }

        internal void Set(string section, string key, string text)
        {
            if (!_text.ContainsKey((section, key))) _order.Add((section, key));
            _text[(section, key)] = text;
        }

        internal void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            var lines = new List<string>();
            foreach (var section in new SortedSet<string>(_order.ConvertAll(k => k.Section), StringComparer.Ordinal))
            {
                lines.Add("[" + section + "]");
                foreach (var k in _order) if (k.Section == section) lines.Add(k.Key + " = " + _text[k]);
                lines.Add("");
            }
            // Writes only [Section] headers and Key = value lines. BepInEx also writes each
            // setting's description, type and default value as comments above it.
            File.WriteAllLines(_path, lines);
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            // Makes a new entry on every call, so two binds of one key hold separate values.
            // BepInEx instead returns the entry already bound for that key.
            var entry = new ConfigEntry<T>(this, section, key, configDescription, defaultValue);
            if (_text.TryGetValue((section, key), out string saved))
            {
                try { entry.Load(saved); } catch (Exception) { }
            }
            Set(section, key, ConfigEntry<T>.Text(entry.Value));
            Save();
            return entry;
        }
    }

    public sealed class ConfigEntry<T>
    {
        private readonly ConfigFile _file;
        private readonly string _section, _key;
        private readonly ConfigDescription _description;
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, ConfigDescription description, T value)
        {
            _file = file; _section = section; _key = key; _description = description;
            _value = Clamp(value);
        }

        public T Value
        {
            get => _value;
            set
            {
                T v = Clamp(value);
                if (EqualityComparer<T>.Default.Equals(v, _value)) return;
                _value = v;
                _file.Set(_section, _key, Text(v));
                // Saves at once and raises no event, while BepInEx's entry also fires
                // SettingChanged.
                _file.Save();
            }
        }

        private T Clamp(T v) { return _description?.AcceptableValues != null ? (T)_description.AcceptableValues.Clamp(v) : v; }

        internal void Load(string text)
        {
            _value = Clamp(typeof(T).IsEnum ? (T)Enum.Parse(typeof(T), text)
                                            : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture));
        }

        internal static string Text(T v) { return Convert.ToString(v, CultureInfo.InvariantCulture); }
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            // The tags are dropped here, while BepInEx keeps them in Tags.
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class AcceptableValueBase
    {
        internal abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T _min, _max;
        public AcceptableValueRange(T minValue, T maxValue) { _min = minValue; _max = maxValue; }
        internal override object Clamp(object value)
        {
            if (_min.CompareTo(value) > 0) return _min;
            if (_max.CompareTo(value) < 0) return _max;
            return value;
        }
    }
}
