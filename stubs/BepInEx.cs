// Stand-in for the BepInEx 5 loader's plug-in API: the BepInPlugin attribute, BaseUnityPlugin
// with its Logger and Config, Paths, the settings file (ConfigFile, ConfigEntry, ranges) and the
// log to the console.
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
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public static class Paths
    {
        /// <summary>
        /// The folder here is under the current working directory; in BepInEx it is the config
        /// folder under the BepInEx root, which is found from the game's location.
        /// </summary>
        public static string ConfigPath => Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), info);
        }

        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }

        public void LogInfo(object data) => Console.WriteLine("[Info   :" + SourceName.PadLeft(9) + "] " + data);
        public void LogWarning(object data) => Console.WriteLine("[Warning:" + SourceName.PadLeft(9) + "] " + data);
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        internal abstract object Clamp(object value);
        internal abstract string Describe();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public T MinValue { get; }
        public T MaxValue { get; }

        internal override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        internal override string Describe() => "# Acceptable value range: From " + ConfigFile.Write(MinValue) + " to " + ConfigFile.Write(MaxValue);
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

    public abstract class ConfigEntryBase
    {
        internal string Section, Key;
        internal ConfigDescription Description;
        internal object Default;
        internal abstract object Boxed { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        internal ConfigFile File;
        T _value;

        /// <summary>Setting it keeps it inside its range and saves the file.</summary>
        public T Value
        {
            get => _value;
            set { Boxed = value; File.Save(); }
        }

        internal override object Boxed
        {
            get => _value;
            set => _value = (T)(Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value);
        }
    }

    /// <summary>
    /// The plug-in's settings file: read when it is made, a value already in the file is taken at
    /// Bind, and the file is written again with each entry's section, key, description and value.
    /// </summary>
    public class ConfigFile
    {
        readonly string _path;
        readonly BepInPlugin _owner;
        readonly Dictionary<(string, string), string> _read = new Dictionary<(string, string), string>();
        readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        public ConfigFile(string configPath, BepInPlugin owner)
        {
            _path = configPath;
            _owner = owner;
            if (!System.IO.File.Exists(_path)) return;
            string section = "";
            foreach (var raw in System.IO.File.ReadAllLines(_path))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (line.Length > 0 && !line.StartsWith("#") && line.Contains('='))
                {
                    int eq = line.IndexOf('=');
                    _read[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            // Every call here makes and stores a new entry; BepInEx returns the entry already
            // bound for the same section and key.
            var e = new ConfigEntry<T> { File = this, Section = section, Key = key, Description = configDescription, Default = defaultValue };
            e.Boxed = defaultValue;
            if (_read.TryGetValue((section, key), out var text))
            {
                try { e.Boxed = Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
                catch (FormatException) { }
            }
            _entries.Add(e);
            Save();
            return e;
        }

        internal static string Write(object v) => v is bool b ? (b ? "true" : "false") : Convert.ToString(v, CultureInfo.InvariantCulture);

        public void Save()
        {
            var sb = new StringBuilder();
            sb.Append("## Settings file was created by plugin ").Append(_owner.Name).Append(" v").Append(_owner.Version).AppendLine();
            sb.Append("## Plugin GUID: ").Append(_owner.GUID).AppendLine();
            // Only bound entries are written here; BepInEx also writes back values it read from
            // the file that no Bind has claimed.
            foreach (var section in _entries.GroupBy(e => e.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                sb.AppendLine().Append('[').Append(section.Key).Append(']').AppendLine();
                foreach (var e in section)
                {
                    sb.AppendLine().Append("## ").Append(e.Description.Description).AppendLine();
                    sb.Append("# Setting type: ").Append(e.Default.GetType().Name).AppendLine();
                    sb.Append("# Default value: ").Append(Write(e.Default)).AppendLine();
                    if (e.Description.AcceptableValues != null) sb.Append(e.Description.AcceptableValues.Describe()).AppendLine();
                    sb.Append(e.Key).Append(" = ").Append(Write(e.Boxed)).AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            System.IO.File.WriteAllText(_path, sb.ToString());
        }
    }
}
