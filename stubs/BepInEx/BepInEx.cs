// A small replacement of the mod loader's plugin surface: the plugin attribute, the plugin base
// class with its logger and config file, and the config entries the plugin binds.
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
    public class BepInPlugin : Attribute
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

    /// <summary>
    /// ConfigPath can be set by any code here; BepInEx exposes it read-only and sets it from the
    /// game's folder.
    /// </summary>
    public static class Paths
    {
        /// <summary>The loader's config folder: BepInEx/config under the working directory.</summary>
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true);
        }
        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string _source;
        public ManualLogSource(string sourceName) => _source = sourceName;
        public void LogInfo(object data) => Log("Info   ", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error  ", data);
        /// <summary>
        /// Lines go straight to standard output here; BepInEx passes them to its log listeners,
        /// such as its console and log file.
        /// </summary>
        private void Log(string level, object data) => System.Console.WriteLine($"[{level}:{_source}] {data}");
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

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition def, Type type, object defaultValue, string description)
        {
            ConfigFile = file;
            Definition = def;
            SettingType = type;
            DefaultValue = defaultValue;
            Description = description;
        }
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public string Description { get; }
        public abstract object BoxedValue { get; set; }
        public string GetSerializedValue() => Toml.Write(BoxedValue, SettingType);
        public void SetSerializedValue(string value) => BoxedValue = Toml.Read(value, SettingType);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition def, T defaultValue, string description)
            : base(file, def, typeof(T), defaultValue, description) => _value = defaultValue;

        public T Value
        {
            get => _value;
            // Every assignment saves the file here, even of an unchanged value, and there is no
            // SettingChanged event; BepInEx skips equal values and raises SettingChanged.
            set
            {
                _value = value;
                ConfigFile.Save();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        // Values read from the file, by section and key, including those no plugin has bound yet.
        private readonly Dictionary<(string, string), string> _stored = new Dictionary<(string, string), string>();
        private bool _loading;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var existing = _entries.FirstOrDefault(e => e.Definition.Section == section && e.Definition.Key == key);
            if (existing != null) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, description);
            _entries.Add(entry);
            if (_stored.TryGetValue((section, key), out var text))
            {
                // A value the file cannot parse leaves the default in place.
                _loading = true;
                try { entry.SetSerializedValue(text); } catch (Exception) { } finally { _loading = false; }
            }
            Save();
            return entry;
        }

        /// <summary>
        /// Reload only refills the stored text here, and bound entries keep their values; BepInEx's
        /// Reload applies the file to bound entries and raises ConfigReloaded.
        /// </summary>
        public void Reload()
        {
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains("="))
                {
                    var i = line.IndexOf('=');
                    _stored[(section, line.Substring(0, i).Trim())] = line.Substring(i + 1).Trim();
                }
            }
        }

        public void Save()
        {
            if (_loading) return;
            foreach (var e in _entries) _stored[(e.Definition.Section, e.Definition.Key)] = e.GetSerializedValue();
            var sb = new StringBuilder();
            foreach (var section in _stored.Keys.Select(k => k.Item1).Distinct().OrderBy(s => s, StringComparer.Ordinal))
            {
                sb.Append('[').Append(section).Append("]\n\n");
                foreach (var kv in _stored.Where(kv => kv.Key.Item1 == section))
                {
                    var e = _entries.FirstOrDefault(x => x.Definition.Section == section && x.Definition.Key == kv.Key.Item2);
                    if (e != null)
                        sb.Append("## ").Append(e.Description).Append("\n# Setting type: ").Append(e.SettingType.Name)
                          .Append("\n# Default value: ").Append(Toml.Write(e.DefaultValue, e.SettingType)).Append('\n');
                    sb.Append(kv.Key.Item2).Append(" = ").Append(kv.Value).Append("\n\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }
    }

    internal static class Toml
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        internal static string Write(object v, Type t) => v switch
        {
            bool b => b ? "true" : "false",
            float f => f.ToString(Inv),
            Vector3 x => string.Join(", ", x.x.ToString(Inv), x.y.ToString(Inv), x.z.ToString(Inv)),
            IFormattable f => f.ToString(null, Inv),
            _ => v?.ToString() ?? "",
        };

        internal static object Read(string s, Type t)
        {
            if (t == typeof(string)) return s;
            if (t == typeof(bool)) return bool.Parse(s);
            if (t == typeof(int)) return int.Parse(s, Inv);
            if (t == typeof(float)) return float.Parse(s, Inv);
            if (t.IsEnum) return Enum.Parse(t, s);
            if (t == typeof(Vector3))
            {
                var p = s.Split(',').Select(x => float.Parse(x, Inv)).ToArray();
                if (p.Length != 3) throw new FormatException("Vector3 needs three numbers");
                return new Vector3(p[0], p[1], p[2]);
            }
            throw new FormatException("Unsupported setting type " + t);
        }
    }
}
