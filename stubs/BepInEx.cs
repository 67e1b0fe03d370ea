// Stand-in for the BepInEx mod loader (BepInEx assembly): the plug-in attribute and base class, the plug-in's .cfg
// file with bound, clamped settings that reload when the file changes on disk, and console log sources.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin)) ?? throw new InvalidOperationException(GetType() + " has no [BepInPlugin]");
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition
    {
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public string Section { get; }
        public string Key { get; }
    }

    public class ConfigDescription
    {
        /// <summary>
        /// tags is ignored here; the real BepInEx ConfigDescription keeps them in its Tags
        /// property.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags) { Description = description ?? ""; AcceptableValues = acceptableValues; }
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        internal virtual string Comment => null;
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public T MinValue { get; }
        public T MaxValue { get; }
        public override object Clamp(object value) => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        internal override string Comment => $"# Acceptable value range: From {ConfigFile.Format(MinValue)} to {ConfigFile.Format(MaxValue)}\n";
    }

    internal interface IConfigEntry
    {
        ConfigDefinition Definition { get; }
        void Load(string text);
        string Text { get; }
    }

    public sealed class ConfigEntry<T> : IConfigEntry
    {
        readonly ConfigFile file;
        T value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
        {
            this.file = file; Definition = definition; DefaultValue = defaultValue; Description = description;
        }

        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public T DefaultValue { get; }

        // A read first reloads the file if it changed on disk; a write clamps and saves.
        public T Value
        {
            // Reading re-reads the file here whenever its write time changed; the real BepInEx
            // ConfigEntry getter returns the held value without touching the file.
            get { file.Refresh(); return value; }
            set { this.value = Clamp(value); file.Save(); }
        }

        T Clamp(T v) => Description.AcceptableValues == null ? v : (T)Description.AcceptableValues.Clamp(v);

        // Missing or unparsable text gives the default.
        void IConfigEntry.Load(string text) => value = Clamp(text != null && ConfigFile.TryParse(text, typeof(T), out object v) ? (T)v : DefaultValue);

        string IConfigEntry.Text =>
            (Description.Description.Length > 0 ? "## " + Description.Description.Replace("\n", "\n## ") + "\n" : "") +
            $"# Default value: {ConfigFile.Format(DefaultValue)}\n{Description.AcceptableValues?.Comment}{Definition.Key} = {ConfigFile.Format(value)}\n";
    }

    public class ConfigFile
    {
        readonly string path;
        readonly List<IConfigEntry> entries = new List<IConfigEntry>();
        Dictionary<string, string> values;
        DateTime stamp;

        public ConfigFile(string path) { this.path = path; Read(); }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) => Bind(section, key, defaultValue, new ConfigDescription(description));

        // The value comes from the file, else the default; then the file is written with every bound entry.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var existing = entries.FirstOrDefault(e => e.Definition.Section == section && e.Definition.Key == key);
            if (existing != null) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, configDescription ?? new ConfigDescription(""));
            entries.Add(entry);
            values.TryGetValue(section + "\n" + key, out string text);
            ((IConfigEntry)entry).Load(text);
            Save();
            return entry;
        }

        internal void Refresh()
        {
            if (!File.Exists(path) || File.GetLastWriteTimeUtc(path) == stamp) return;
            Read();
            foreach (var entry in entries)
                if (values.TryGetValue(entry.Definition.Section + "\n" + entry.Definition.Key, out string text)) entry.Load(text);
        }

        // [Section] lines and Key = Value lines; # comments are skipped.
        void Read()
        {
            values = new Dictionary<string, string>();
            if (!File.Exists(path)) return;
            stamp = File.GetLastWriteTimeUtc(path);
            string section = "";
            foreach (string line in File.ReadAllLines(path).Select(l => l.Trim()))
            {
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (!line.StartsWith("#") && eq > 0) values[section + "\n" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        internal void Save()
        {
            var text = new StringBuilder();
            foreach (var section in entries.GroupBy(e => e.Definition.Section))
                text.Append($"[{section.Key}]\n\n").Append(string.Join("\n", section.Select(e => e.Text))).Append('\n');
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text.ToString());
            stamp = File.GetLastWriteTimeUtc(path);
        }

        internal static string Format(object value) => value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);

        // Invariant numbers, enums by name.
        internal static bool TryParse(string text, Type type, out object value)
        {
            value = null;
            try
            {
                value = type == typeof(string) ? text : type.IsEnum ? Enum.Parse(type, text, true)
                    : type == typeof(float) ? float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture) : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
                return !type.IsEnum || Enum.IsDefined(type, value);
            }
            catch (Exception) { return false; }
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        readonly string sourceName;
        public ManualLogSource(string sourceName) => this.sourceName = sourceName;
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
        /// <summary>
        /// Writes straight to the console; the real BepInEx ManualLogSource raises its LogEvent for
        /// the registered log listeners instead.
        /// </summary>
        void Log(string level, object data) => Console.Out.WriteLine($"[{level,-7}:{sourceName}] {data}");
    }
}
