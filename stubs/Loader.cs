// Stand-in for the plugin loader (namespaces BepInEx and BepInEx.Configuration), which can't be
// had here. A plain replacement written from the plugin's calls (shared/standin.md): the plugin
// attribute, the plugin base class with its log, and the settings file that a user edits.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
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
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public static class Paths
    {
        /// <summary>The folder of the plugins' settings files.</summary>
        public static string ConfigPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BepInEx", "config");
    }

    public sealed class ManualLogSource
    {
        /// <summary>Every line logged, for the host to read.</summary>
        public static readonly List<string> Lines = new List<string>();

        private readonly string m_source;

        public ManualLogSource(string source) { m_source = source; }

        public void LogInfo(object data) => Log("Info", data);

        public void LogWarning(object data) => Log("Warning", data);

        public void LogError(object data) => Log("Error", data);

        private void Log(string level, object data)
        {
            // In this stub each line goes straight to the console and to Lines, where a BepInEx
            // log source raises a log event that its registered listeners write out.
            string line = "[" + level + ": " + m_source + "] " + data;
            Lines.Add(line);
            System.Console.WriteLine(line);
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true);
        }

        public ConfigFile Config { get; }

        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition
    {
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }
    }

    public class ConfigDescription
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

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// This stub takes any two bounds, even with the minimum above the maximum, where BepInEx
        /// throws ArgumentException for that case.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) { return MinValue; }
            return MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        }
    }

    public struct KeyboardShortcut
    {
        public KeyboardShortcut(KeyCode mainKey) { MainKey = mainKey; }

        public KeyCode MainKey { get; }

        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey);
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type type, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file;
            Definition = definition;
            SettingType = type;
            DefaultValue = defaultValue;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public ConfigDescription Description { get; }

        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);

        /// <summary>Text that can't be read leaves the value as it is.</summary>
        public void SetSerializedValue(string text)
        {
            // Text that can't be read is dropped silently in this stub, where BepInEx logs a
            // warning that the value will be ignored.
            try { BoxedValue = TomlTypeConverter.ConvertToValue(text, SettingType); }
            catch (Exception) { }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T m_value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description)
        {
            m_value = Clamp(defaultValue);
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get => m_value;
            set
            {
                value = Clamp(value);
                if (Equals(m_value, value)) { return; }
                m_value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.OnSettingChanged();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }

        private T Clamp(T value) => Description?.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
    }

    /// <summary>
    /// The settings of one plugin, in the file &lt;guid&gt;.cfg: '[Section]' lines, 'Key = value' lines and
    /// '#' comments. Read when created, written again with every entry bound.
    /// </summary>
    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> m_entries = new List<ConfigEntryBase>();
        // Values read from the file whose entries are not bound yet, by "section\nkey".
        private readonly Dictionary<string, string> m_unbound = new Dictionary<string, string>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) { Read(); }
            else if (saveOnInit) { Save(); }
        }

        public string ConfigFilePath { get; }

        public event EventHandler SettingChanged;

        /// <summary>A bound entry, or null: for the host, which changes settings as a user would.</summary>
        public ConfigEntryBase this[string section, string key] => m_entries.Find(e => e.Definition.Section == section && e.Definition.Key == key);

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            // In this stub, binding the same section and key a second time adds a second entry,
            // where BepInEx returns the entry already bound for that definition.
            ConfigEntry<T> entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, configDescription);
            m_entries.Add(entry);
            if (m_unbound.TryGetValue(section + "\n" + key, out string text))
            {
                m_unbound.Remove(section + "\n" + key);
                entry.SetSerializedValue(text);
            }
            Save();
            return entry;
        }

        internal void OnSettingChanged()
        {
            Save();
            SettingChanged?.Invoke(this, EventArgs.Empty);
        }

        private void Read()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) { continue; }
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int eq = line.IndexOf('=');
                if (eq > 0) { m_unbound[section + "\n" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim(); }
            }
        }

        public void Save()
        {
            SortedDictionary<string, StringBuilder> sections = new SortedDictionary<string, StringBuilder>(StringComparer.Ordinal);
            foreach (ConfigEntryBase e in m_entries)
            {
                Section(sections, e.Definition.Section)
                    .Append("## ").AppendLine(e.Description?.Description)
                    .Append("# Default value: ").AppendLine(TomlTypeConverter.ConvertToString(e.DefaultValue, e.SettingType))
                    .Append(e.Definition.Key).Append(" = ").AppendLine(e.GetSerializedValue()).AppendLine();
            }
            foreach (KeyValuePair<string, string> kv in m_unbound)
            {
                string[] id = kv.Key.Split('\n');
                Section(sections, id[0]).Append(id[1]).Append(" = ").AppendLine(kv.Value).AppendLine();
            }
            StringBuilder file = new StringBuilder();
            foreach (KeyValuePair<string, StringBuilder> s in sections)
            {
                file.Append('[').Append(s.Key).AppendLine("]").AppendLine().Append(s.Value);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, file.ToString());
        }

        private static StringBuilder Section(SortedDictionary<string, StringBuilder> sections, string name)
        {
            if (!sections.TryGetValue(name, out StringBuilder sb)) { sections[name] = sb = new StringBuilder(); }
            return sb;
        }
    }

    /// <summary>The text form of a setting's value in the file: bool, float, string, Color (RRGGBBAA) and a key.</summary>
    public static class TomlTypeConverter
    {
        public static string ConvertToString(object value, Type type)
        {
            if (type == typeof(bool)) { return (bool)value ? "true" : "false"; }
            if (type == typeof(float)) { return ((float)value).ToString("R", CultureInfo.InvariantCulture); }
            if (type == typeof(string)) { return (string)value ?? ""; }
            if (type == typeof(Color))
            {
                Color c = (Color)value;
                return Hex(c.r) + Hex(c.g) + Hex(c.b) + Hex(c.a);
            }
            if (type == typeof(KeyboardShortcut)) { return ((KeyboardShortcut)value).MainKey.ToString(); }
            throw new NotSupportedException("No text form for " + type);
        }

        /// <summary>Throws on text that it can't read.</summary>
        public static object ConvertToValue(string value, Type valueType)
        {
            if (valueType == typeof(bool)) { return bool.Parse(value); }
            if (valueType == typeof(float)) { return float.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture); }
            if (valueType == typeof(string)) { return value; }
            if (valueType == typeof(Color))
            {
                if (value.Length != 8) { throw new FormatException("A colour is RRGGBBAA: " + value); }
                return new Color(Channel(value, 0), Channel(value, 2), Channel(value, 4), Channel(value, 6));
            }
            if (valueType == typeof(KeyboardShortcut)) { return new KeyboardShortcut((KeyCode)Enum.Parse(typeof(KeyCode), value, true)); }
            throw new NotSupportedException("No text form for " + valueType);
        }

        private static string Hex(float v) => ((int)Math.Round(Mathf.Clamp(v, 0f, 1f) * 255f)).ToString("X2");

        private static float Channel(string text, int at) => int.Parse(text.Substring(at, 2), NumberStyles.HexNumber) / 255f;
    }
}
