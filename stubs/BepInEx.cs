// Stand-in for the BepInEx mod loader (BepInEx, BepInEx.Configuration, BepInEx.Logging): only what the
// skills mod calls. A ConfigFile reads and writes a plain "[Section] key = value" file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using BepInEx.Configuration;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID, Name, Version;
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID;
        /// <summary>
        /// The flags argument is dropped and no Flags member is kept, unlike BepInEx, whose
        /// attribute records whether the dependency is hard or soft.
        /// </summary>
        public BepInDependency(string guid, DependencyFlags flags = DependencyFlags.HardDependency) { DependencyGUID = guid; }
    }

    public static class Paths
    {
        /// The loader's config folder; the start sets it.
        public static string ConfigPath = Path.Combine(Environment.CurrentDirectory, "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }
        public BepInEx.Logging.ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            // A plugin class without BepInPlugin fails at info.GUID with a NullReferenceException,
            // where BepInEx throws an InvalidOperationException naming the missing attribute.
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true);
            Logger = BepInEx.Logging.Logger.CreateLogSource(info.Name);
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName;
        public ManualLogSource(string name) { SourceName = name; }
        public void LogInfo(object data) { Logger.Write("Info", SourceName, data); }
        public void LogWarning(object data) { Logger.Write("Warning", SourceName, data); }
        public void LogError(object data) { Logger.Write("Error", SourceName, data); }
        public void LogDebug(object data) { Logger.Write("Debug", SourceName, data); }
    }

    public static class Logger
    {
        /// Every line written, also echoed to the console as the loader's console does.
        public static readonly List<string> Lines = new List<string>();
        public static ManualLogSource CreateLogSource(string name) { return new ManualLogSource(name); }
        internal static void Write(string level, string source, object data)
        {
            string line = $"[{level,-7}:{source,10}] {data}";
            lock (Lines) Lines.Add(line);
            Console.WriteLine(line);
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }
        /// <summary>
        /// Section and key go unchecked here, unlike BepInEx, which throws an ArgumentException for
        /// names holding characters such as '=', quotes or brackets that would break the file.
        /// </summary>
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public bool Equals(ConfigDefinition other) { return other != null && other.Section == Section && other.Key == Key; }
        public override bool Equals(object obj) { return Equals(obj as ConfigDefinition); }
        public override int GetHashCode() { return (Section + "\n" + Key).GetHashCode(); }
        public override string ToString() { return Section + "." + Key; }
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public ConfigDescription(string description) { Description = description; }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, object defaultValue)
        { ConfigFile = file; Definition = definition; DefaultValue = defaultValue; }
        internal string Text()
        {
            return BoxedValue is IFormattable f ? f.ToString(null, System.Globalization.CultureInfo.InvariantCulture) : BoxedValue?.ToString() ?? "";
        }
        internal void Parse(string text)
        {
            var type = DefaultValue.GetType();
            BoxedValue = type.IsEnum ? Enum.Parse(type, text)
                : Convert.ChangeType(text, type, System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T _value;
        public event EventHandler SettingChanged;
        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue) : base(file, definition, defaultValue) { _value = defaultValue; }
        public T Value
        {
            get { return _value; }
            set
            {
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                _value = value;
                if (ConfigFile.SaveOnConfigSet) ConfigFile.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        public override object BoxedValue { get { return Value; } set { Value = (T)value; } }
    }

    public class ConfigFile
    {
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        /// Values in the file that no Bind has claimed yet.
        Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        public ConfigFile(string path, bool saveOnInit)
        {
            ConfigFilePath = path;
            if (File.Exists(path)) Reload();
            if (saveOnInit) Save();
        }

        public IEnumerable<ConfigDefinition> Keys => _entries.Keys.ToList();
        public bool ContainsKey(ConfigDefinition key) { return _entries.ContainsKey(key); }
        public ConfigEntryBase this[ConfigDefinition key] => _entries[key];

        /// <summary>
        /// Any T binds here, unlike BepInEx, which throws an ArgumentException for a type its TOML
        /// converter can't handle.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description = null)
        {
            var definition = new ConfigDefinition(section, key);
            if (_entries.TryGetValue(definition, out var existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, definition, defaultValue);
            if (OrphanedEntries.TryGetValue(definition, out var text))
            {
                try { entry.Parse(text); } catch (Exception) { }
                OrphanedEntries.Remove(definition);
            }
            _entries[definition] = entry;
            if (SaveOnConfigSet) Save();
            return entry;
        }

        /// Removes a bound entry or an orphaned value; true when there was one.
        public bool Remove(ConfigDefinition key)
        {
            bool removed = _entries.Remove(key) | OrphanedEntries.Remove(key);
            if (removed && SaveOnConfigSet) Save();
            return removed;
        }

        public void Reload()
        {
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                var definition = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                var text = line.Substring(eq + 1).Trim();
                if (_entries.TryGetValue(definition, out var entry)) { try { entry.Parse(text); } catch (Exception) { } }
                else OrphanedEntries[definition] = text;
            }
        }

        /// <summary>
        /// Only section headers and key = value rows are written, so the ConfigDescription text
        /// never reaches the file; BepInEx also writes a header naming the plugin and, above each
        /// setting, its description, type and default value.
        /// </summary>
        public void Save()
        {
            var dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            var rows = _entries.Select(e => (e.Key, Text: e.Value.Text()))
                .Concat(OrphanedEntries.Select(o => (o.Key, Text: o.Value)));
            var lines = new List<string>();
            foreach (var group in rows.GroupBy(r => r.Key.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                lines.Add("[" + group.Key + "]");
                foreach (var row in group) lines.Add(row.Key.Key + " = " + row.Text);
                lines.Add("");
            }
            File.WriteAllLines(ConfigFilePath, lines);
        }
    }
}

namespace HarmonyLib
{
    using System.Reflection;

    /// The loader ships its own Harmony build, which adds these two members to the NuGet package's Harmony.
    public static class LoaderHarmonyExtensions
    {
        /// Applies the patches declared on one class.
        public static void PatchAll(this Harmony harmony, Type type)
        {
            harmony.CreateClassProcessor(type).Patch();
        }

        public static void UnpatchSelf(this Harmony harmony) { harmony.UnpatchAll(harmony.Id); }
    }
}
