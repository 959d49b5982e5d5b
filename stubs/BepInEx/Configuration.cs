// Stand-in for BepInEx 5's configuration: a settings file of [Section] headers, described "Key = value" lines, and its entries.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly Dictionary<(string, string), string> _read = new Dictionary<(string, string), string>();
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        /// Reads what the file holds now; values are taken up as their entries are bound.
        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            if (!File.Exists(configPath)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(configPath))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && eq > 0) _read[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        public string ConfigFilePath { get; }

        /// Binding a key again returns the entry already bound to it.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // A key already bound with another type gets a second entry in this stub, where
            // BepInEx throws.
            if (this[section, key] is ConfigEntry<T> bound) return bound;
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            _entries.Add(entry);
            if (_read.TryGetValue((section, key), out var text)) entry.SetSerializedValue(text);
            Save();
            return entry;
        }

        /// The entry bound to a key, or null: what a configuration manager lists and edits.
        public ConfigEntryBase this[string section, string key] => _entries.Find(e => e.Section == section && e.Key == key);

        /// <summary>
        /// Keys read from the file but never bound are left out when this stub rewrites the file,
        /// while BepInEx writes them back.
        /// </summary>
        public void Save()
        {
            var sb = new StringBuilder();
            foreach (var group in _entries.GroupBy(e => e.Section))
            {
                sb.Append('[').Append(group.Key).AppendLine("]").AppendLine();
                foreach (var e in group)
                {
                    sb.Append("## ").AppendLine(e.Description);
                    sb.Append("# Default value: ").AppendLine(e.DefaultText);
                    sb.Append(e.Key).Append(" = ").AppendLine(e.GetSerializedValue()).AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, string section, string key, string description)
        {
            ConfigFile = file; Section = section; Key = key; Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public string Description { get; }
        internal abstract string DefaultText { get; }

        public abstract string GetSerializedValue();
        public abstract void SetSerializedValue(string value);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description)
            : base(file, section, key, description)
        {
            DefaultValue = defaultValue;
            _value = defaultValue;
        }

        public T DefaultValue { get; }
        internal override string DefaultText => Write(DefaultValue);

        public event EventHandler SettingChanged;

        /// A new value is saved to the file at once and announced through SettingChanged.
        public T Value
        {
            get => _value;
            set
            {
                if (Equals(_value, value)) return;
                _value = value;
                ConfigFile.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override string GetSerializedValue() { return Write(_value); }

        /// A value that cannot be read keeps the current one.
        public override void SetSerializedValue(string value)
        {
            try
            {
                Value = typeof(T) == typeof(KeyboardShortcut)
                    ? (T)(object)KeyboardShortcut.Deserialize(value)
                    : (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
            }
            catch (FormatException) { }
            catch (ArgumentException) { }
        }

        private static string Write(T value)
        {
            if (value is bool b) return b ? "true" : "false";
            return value is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : value.ToString();
        }
    }

    public struct KeyboardShortcut
    {
        private readonly KeyCode[] _modifiers;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers) { MainKey = mainKey; _modifiers = modifiers; }

        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers => _modifiers ?? Array.Empty<KeyCode>();

        /// True on the frame the main key goes down while every modifier is held.
        public bool IsDown() { return MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && Modifiers.All(Input.GetKey); }

        public override string ToString() { return string.Join(" + ", new[] { MainKey }.Concat(Modifiers)); }

        /// The form ToString writes: the main key, then each modifier, joined by "+".
        public static KeyboardShortcut Deserialize(string text)
        {
            // An unknown key name throws here, which SetSerializedValue catches; BepInEx's
            // Deserialize instead returns an empty shortcut.
            var keys = text.Split('+').Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k.Trim())).ToArray();
            return new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }
    }
}
