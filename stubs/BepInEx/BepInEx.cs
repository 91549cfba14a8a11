// Small working replacement for BepInEx (BepInEx, BepInEx.Configuration, BepInEx.Logging): the
// plugin base with its Config and Logger, a real .cfg file of [Section] headers and Key = Value
// lines, and the log source. Written from the plugin's calls; not BepInEx's code.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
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
        /// <summary>Set by the loader before any plugin starts.</summary>
        public static string ConfigPath { get; set; }
    }

    public class BaseUnityPlugin : MonoBehaviour
    {
        private ConfigFile _config;
        private ManualLogSource _logger;
        private BepInPlugin Info => GetType().GetCustomAttribute<BepInPlugin>();

        /// <summary>
        /// Created on first use, so Paths.ConfigPath only has to be set before that; BepInEx's
        /// BaseUnityPlugin creates Config and Logger in its constructor.
        /// </summary>
        public ConfigFile Config => _config ??= new ConfigFile(Path.Combine(Paths.ConfigPath, Info.GUID + ".cfg"), $"{Info.Name} v{Info.Version}", Info.GUID);
        public ManualLogSource Logger => _logger ??= new ManualLogSource(Info.Name);
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string _name;
        public ManualLogSource(string name) { _name = name; }
        /// <summary>
        /// Writes straight to the console, whereas BepInEx's ManualLogSource raises a log event
        /// that the registered listeners handle.
        /// </summary>
        public void LogInfo(object data) => Console.WriteLine($"[Info   : {_name}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        internal string Section, Key, Description, DefaultText;
        internal abstract string ValueText { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile _file;
        private T _value;
        internal ConfigEntry(ConfigFile file, T value) { _file = file; _value = value; }

        public T Value
        {
            get => _value;
            set { _value = value; _file.Save(); }
        }

        internal override string ValueText => ConfigFile.Format(_value);
    }

    public class ConfigFile
    {
        private readonly string _path, _header, _guid;
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        private readonly Dictionary<(string, string), string> _saved = new Dictionary<(string, string), string>();

        public ConfigFile(string path, string header, string guid)
        {
            _path = path; _header = header; _guid = guid;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) _saved[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            T value = defaultValue;
            if (_saved.TryGetValue((section, key), out var text))
            {
                try { value = Parse<T>(text); }
                catch (Exception) { Debug.LogWarning($"[Config] {section}.{key}: '{text}' is not a valid {typeof(T).Name}; using the default."); }
            }
            var entry = new ConfigEntry<T>(this, value) { Section = section, Key = key, Description = description, DefaultText = Format(defaultValue) };
            // Binding the same section and key twice adds a second entry and writes the key twice
            // in the file, whereas BepInEx returns the entry that is already bound.
            _entries.Add(entry);
            Save();
            return entry;
        }

        internal static string Format<T>(T value) => value switch
        {
            bool b => b ? "true" : "false",
            float f => f.ToString(CultureInfo.InvariantCulture),
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value?.ToString() ?? "",
        };

        private static T Parse<T>(string text)
        {
            var type = typeof(T);
            if (type.IsEnum) return (T)Enum.Parse(type, text, true);
            if (type == typeof(string)) return (T)(object)text;
            return (T)Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        internal void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            var sb = new StringBuilder();
            sb.AppendLine($"## Settings file was created by plugin {_header}");
            sb.AppendLine($"## Plugin GUID: {_guid}");
            foreach (var group in _entries.GroupBy(e => e.Section))
            {
                sb.AppendLine().AppendLine($"[{group.Key}]");
                foreach (var e in group)
                {
                    sb.AppendLine().AppendLine($"## {e.Description}");
                    sb.AppendLine($"# Default value: {e.DefaultText}");
                    sb.AppendLine($"{e.Key} = {e.ValueText}");
                }
            }
            File.WriteAllText(_path, sb.ToString());
        }
    }
}
