// Stand-in for BepInEx's configuration files (the real mod loader is not available here).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    /// <summary>
    /// A settings file of "[Section]" lines and "Key = value" lines (a "## description" above each).
    /// Values are written invariant-culture; a Color as hex RRGGBBAA.
    /// </summary>
    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        // Values read from the file, by section and key in file order; kept for keys not bound yet and written back.
        private readonly OrderedDictionary<(string Section, string Key), string> _stored = new OrderedDictionary<(string, string), string>();

        public ConfigFile(string path, bool saveOnInit)
        {
            ConfigFilePath = path;
            if (File.Exists(path)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        /// <summary>Reads the stored value of section/key, or stores the default.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            foreach (ConfigEntryBase e in _entries)
            {
                if (e.Section == section && e.Key == key) return (ConfigEntry<T>)e;
            }
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            _entries.Add(entry);
            if (_stored.TryGetValue((section, key), out string text)) entry.SetFromText(text);
            else Save();
            return entry;
        }

        /// <summary>Re-reads the file into the bound entries.</summary>
        public void Reload()
        {
            _stored.Clear();
            string section = string.Empty;
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;
                _stored[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
            foreach (ConfigEntryBase e in _entries)
            {
                if (_stored.TryGetValue((e.Section, e.Key), out string text)) e.SetFromText(text);
            }
        }

        /// <summary>Writes every bound entry, and the stored values of keys not bound, by section.</summary>
        public void Save()
        {
            var sections = new List<string>();
            var lines = new Dictionary<string, StringBuilder>();
            void Add(string section, string key, string value, string description)
            {
                if (!lines.TryGetValue(section, out StringBuilder sb))
                {
                    sections.Add(section);
                    lines[section] = sb = new StringBuilder();
                }
                // Only a description line goes above a key here; BepInEx's Save also writes
                // comment lines giving the setting's type and default value.
                if (!string.IsNullOrEmpty(description)) sb.Append("## ").Append(description).AppendLine();
                sb.Append(key).Append(" = ").Append(value).AppendLine().AppendLine();
            }
            var bound = new HashSet<(string, string)>();
            foreach (ConfigEntryBase e in _entries)
            {
                bound.Add((e.Section, e.Key));
                Add(e.Section, e.Key, e.ToText(), e.Description);
            }
            foreach (KeyValuePair<(string Section, string Key), string> kv in _stored)
            {
                if (!bound.Contains(kv.Key)) Add(kv.Key.Section, kv.Key.Key, kv.Value, null);
            }
            var all = new StringBuilder();
            foreach (string section in sections) all.Append('[').Append(section).Append(']').AppendLine().AppendLine().Append(lines[section]);
            string dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(ConfigFilePath, all.ToString());
        }
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigEntryBase(ConfigFile file, string section, string key, string description)
        {
            ConfigFile = file;
            Section = section;
            Key = key;
            Description = description;
        }

        internal ConfigFile ConfigFile { get; }
        internal string Section { get; }
        internal string Key { get; }
        internal string Description { get; }

        internal abstract string ToText();
        internal abstract void SetFromText(string text);
    }

    /// <summary>One setting; setting Value to something new saves the file.</summary>
    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description)
            : base(file, section, key, description)
        {
            Type t = typeof(T);
            // Only these five types are accepted here; BepInEx's converters also handle others,
            // such as enums, double and long.
            if (t != typeof(int) && t != typeof(float) && t != typeof(bool) && t != typeof(string) && t != typeof(Color))
                throw new ArgumentException("Settings of type " + t.Name + " are not supported.");
            _value = defaultValue;
        }

        public T Value
        {
            get => _value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                _value = value;
                // Setting Value saves the file but raises no SettingChanged event here, unlike
                // BepInEx's ConfigEntry.
                ConfigFile.Save();
            }
        }

        internal override string ToText()
        {
            CultureInfo inv = CultureInfo.InvariantCulture;
            switch (_value)
            {
                case bool b: return b ? "true" : "false";
                case int i: return i.ToString(inv);
                case float f: return f.ToString(inv);
                case Color c: return Hex(c.r) + Hex(c.g) + Hex(c.b) + Hex(c.a);
                default: return (string)(object)_value ?? string.Empty;
            }
        }

        /// <summary>Takes a stored value; one that does not parse leaves the entry as it is.</summary>
        internal override void SetFromText(string text)
        {
            CultureInfo inv = CultureInfo.InvariantCulture;
            object parsed = null;
            if (typeof(T) == typeof(string)) parsed = text;
            else if (typeof(T) == typeof(bool) && bool.TryParse(text, out bool b)) parsed = b;
            else if (typeof(T) == typeof(int) && int.TryParse(text, NumberStyles.Integer, inv, out int i)) parsed = i;
            else if (typeof(T) == typeof(float) && float.TryParse(text, NumberStyles.Float, inv, out float f)) parsed = f;
            else if (typeof(T) == typeof(Color) && text.Length == 8 && uint.TryParse(text, NumberStyles.HexNumber, inv, out uint rgba))
                parsed = new Color((rgba >> 24) / 255f, ((rgba >> 16) & 0xFF) / 255f, ((rgba >> 8) & 0xFF) / 255f, (rgba & 0xFF) / 255f);
            // A parsed value goes straight into the field, so nothing is saved here, whereas
            // BepInEx assigns Value and so saves. A value that fails to parse gets no warning
            // here, where BepInEx logs one.
            if (parsed != null) _value = (T)parsed;
        }

        private static string Hex(float v) => ((int)Math.Round(Math.Clamp(v, 0f, 1f) * 255f)).ToString("X2");
    }
}
