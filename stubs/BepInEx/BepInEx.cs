// Stand-in for the BepInEx mod loader: the plug-in base class with its Config and Logger, config
// files of "[Section]" and "Key = Value" lines, a console log source and the loader's paths.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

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
        public static string ConfigPath => Path.Combine(AppContext.BaseDirectory, "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true);
            Logger = new ManualLogSource(info.Name);
        }
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        internal string section, key, description;
        internal abstract string Text { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile file;
        private T value;
        internal ConfigEntry(ConfigFile file, T value) { this.file = file; this.value = value; }
        internal override string Text => Convert.ToString(value, CultureInfo.InvariantCulture);

        public T Value
        {
            get => value;
            set
            {
                this.value = value;
                file.Save();
            }
        }
    }

    public class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<(string, string), string> saved = new Dictionary<(string, string), string>();
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            path = configPath;
            string section = "";
            foreach (var line in File.Exists(path) ? File.ReadAllLines(path) : new string[0])
            {
                var text = line.Trim();
                if (text.StartsWith("[") && text.EndsWith("]")) section = text.Substring(1, text.Length - 2);
                else if (!text.StartsWith("#") && text.Contains('='))
                {
                    var parts = text.Split(new[] { '=' }, 2);
                    saved[(section, parts[0].Trim())] = parts[1].Trim();
                }
            }
            if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var existing = entries.FirstOrDefault(e => e.section == section && e.key == key);
            if (existing != null) return (ConfigEntry<T>)existing;
            T value = defaultValue;
            if (saved.TryGetValue((section, key), out var text))
            {
                value = typeof(T).IsEnum ? (T)Enum.Parse(typeof(T), text, true) : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            }
            var entry = new ConfigEntry<T>(this, value) { section = section, key = key, description = description };
            entries.Add(entry);
            Save();
            return entry;
        }

        internal void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using var writer = new StreamWriter(path);
            // Only bound entries are written, so a key read from the file but never bound is
            // dropped on the next save; BepInEx keeps such orphaned entries in the file.
            foreach (var group in entries.GroupBy(e => e.section).OrderBy(g => g.Key))
            {
                writer.WriteLine($"[{group.Key}]");
                writer.WriteLine();
                foreach (var entry in group)
                {
                    // Only the description line is written above each entry here; BepInEx also
                    // writes the setting's type and default value as comment lines.
                    writer.WriteLine($"## {entry.description}");
                    writer.WriteLine($"{entry.key} = {entry.Text}");
                    writer.WriteLine();
                }
            }
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string sourceName;
        public ManualLogSource(string sourceName) { this.sourceName = sourceName; }
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
        private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{sourceName}] {data}");
    }
}
