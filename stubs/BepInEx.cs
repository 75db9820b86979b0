// Stand-in for the BepInEx mod loader (BepInEx, BepInEx.Configuration): the plug-in's base class with
// its config file and log, and the config file a user edits at Paths.ConfigPath/<plug-in GUID>.cfg.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "BepInEx", "config");
    }

    public sealed class ManualLogSource
    {
        readonly string source;
        public ManualLogSource(string source) { this.source = source; }
        void Log(string level, string text) => StandIn.Host.Show($"[{level,-7}:{source}] {text}");
        public void LogInfo(object data) => Log("Info", data?.ToString());
        public void LogWarning(object data) => Log("Warning", data?.ToString());
        public void LogError(object data) => Log("Error", data?.ToString());
        public void LogDebug(object data) => Log("Debug", data?.ToString());
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true);
        }
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }
    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public override object Clamp(object value) => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    }

    public sealed class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { Description = description; AcceptableValues = acceptableValues; }
    }

    public abstract class ConfigEntryBase
    {
        public string Section, Key;
        public ConfigDescription Description;
        internal abstract string Text { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        readonly ConfigFile file;
        T value;
        internal ConfigEntry(ConfigFile file, T value) { this.file = file; this.value = value; }
        public T Value
        {
            get => value;
            set
            {
                // Every set clamps and saves, even when the value is unchanged, and no event is
                // raised. BepInEx returns early on an equal value, raises SettingChanged
                // otherwise, and saves only when the file's SaveOnConfigSet is on.
                this.value = Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
                file.Save();
            }
        }
        internal override string Text => ConfigFile.Write(value);
    }

    /// <summary>Sections of "Key = Value" lines, each under its "## description"; values are read and
    /// written in the invariant culture, and lines not bound yet are kept as they were.</summary>
    public sealed class ConfigFile
    {
        readonly string path;
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        readonly Dictionary<(string, string), string> saved = new Dictionary<(string, string), string>();

        public ConfigFile(string path, bool saveOnInit)
        {
            this.path = path;
            string section = "";
            if (File.Exists(path))
                foreach (string raw in File.ReadAllLines(path))
                {
                    string line = raw.Trim();
                    if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                    else if (!line.StartsWith("#") && line.Contains('='))
                        saved[(section, line.Substring(0, line.IndexOf('=')).Trim())] = line.Substring(line.IndexOf('=') + 1).Trim();
                }
            if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            var entry = new ConfigEntry<T>(this, defaultValue) { Section = section, Key = key, Description = description };
            // Binding the same section and key a second time adds another entry here, while
            // BepInEx hands back the entry already bound for that key.
            entries.Add(entry);
            if (saved.TryGetValue((section, key), out string text))
            {
                try { entry.Value = Read<T>(text); }
                catch (Exception) { entry.Value = defaultValue; }
            }
            else entry.Value = defaultValue;
            return entry;
        }

        internal static string Write(object value) => value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
        static T Read<T>(string text)
        {
            if (typeof(T) == typeof(KeyboardShortcut)) return (T)(object)KeyboardShortcut.Deserialize(text);
            if (typeof(T).IsEnum) return (T)Enum.Parse(typeof(T), text, true);
            return (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
        }

        public void Save()
        {
            foreach (ConfigEntryBase e in entries) saved[(e.Section, e.Key)] = e.Text;
            var text = new System.Text.StringBuilder();
            foreach (var section in saved.GroupBy(s => s.Key.Item1).OrderBy(g => g.Key))
            {
                text.Append('[').Append(section.Key).Append("]\n\n");
                foreach (var pair in section)
                {
                    ConfigEntryBase entry = entries.FirstOrDefault(e => e.Section == section.Key && e.Key == pair.Key.Item2);
                    if (entry != null) text.Append("## ").Append(entry.Description.Description).Append('\n');
                    text.Append(pair.Key.Item2).Append(" = ").Append(pair.Value).Append("\n\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text.ToString());
        }
    }

    public struct KeyboardShortcut
    {
        readonly KeyCode[] keys;
        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers) { keys = new[] { mainKey }.Concat(modifiers).ToArray(); }
        public KeyCode MainKey => keys == null ? KeyCode.None : keys[0];
        public IEnumerable<KeyCode> Modifiers => (keys ?? new KeyCode[0]).Skip(1);
        public override string ToString() => keys == null ? "Not set" : string.Join(" + ", keys);
        public static KeyboardShortcut Deserialize(string text)
        {
            // An unknown key name or empty text throws here, and Bind then falls back to the
            // default. BepInEx's Deserialize catches the error, logs it and returns an empty
            // shortcut.
            KeyCode[] parsed = text.Split('+').Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k.Trim(), true)).ToArray();
            return new KeyboardShortcut(parsed[0], parsed.Skip(1).ToArray());
        }
    }
}
