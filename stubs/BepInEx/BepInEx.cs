// Stand-in for the BepInEx 5 mod loader's API: the plug-in attribute, the plug-in base class,
// config files and log sources, as the plug-in calls them.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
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

    // Where the loader keeps config files; the host may point it elsewhere.
    public static class Paths
    {
        /// <summary>
        /// Settable here by the host; in BepInEx the loader fixes the config path from its install
        /// folder and gives it no public setter.
        /// </summary>
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)GetType().GetCustomAttributes(typeof(BepInPlugin), false).First();
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true);
            Logger = new ManualLogSource(info.Name);
        }
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        internal ConfigFile File;
        public string Section, Key, Description;
        public object DefaultValue { get; protected set; }
        public abstract object BoxedValue { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;
        internal ConfigEntry(T defaultValue) { DefaultValue = defaultValue; value = defaultValue; }

        // Setting a new value saves the file.
        public T Value
        {
            get { return value; }
            set { if (EqualityComparer<T>.Default.Equals(this.value, value)) return; this.value = value; File.Save(); }
        }

        public override object BoxedValue
        {
            get { return value; }
            set { this.value = (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture); }
        }
    }

    // A <GUID>.cfg file: [Section] headers, "## description" comments and "Key = value" lines.
    public class ConfigFile
    {
        readonly string path;
        readonly Dictionary<string, string> stored = new Dictionary<string, string>();
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            path = configPath;
            if (!System.IO.File.Exists(path)) { if (saveOnInit) Save(); return; }
            string section = "";
            foreach (string raw in System.IO.File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (line.Length > 0 && !line.StartsWith("#") && line.Contains("="))
                {
                    int eq = line.IndexOf('=');
                    stored[section + "\n" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }
        }

        /// <summary>
        /// Unlike BepInEx, which returns the existing entry when a section and key are bound again,
        /// this stub adds a second entry, so the saved file lists the key twice.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var e = new ConfigEntry<T>(defaultValue) { File = this, Section = section, Key = key, Description = description };
            if (stored.TryGetValue(section + "\n" + key, out string text))
            {
                try { e.BoxedValue = text; } catch (FormatException) { }
            }
            entries.Add(e);
            Save();
            return e;
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var w = new StreamWriter(path))
            {
                foreach (var group in entries.GroupBy(e => e.Section))
                {
                    w.WriteLine("[" + group.Key + "]");
                    foreach (var e in group)
                    {
                        w.WriteLine();
                        w.WriteLine("## " + e.Description);
                        w.WriteLine("# Default value: " + Text(e.DefaultValue));
                        w.WriteLine(e.Key + " = " + Text(e.BoxedValue));
                    }
                    w.WriteLine();
                }
            }
        }

        static string Text(object v)
        {
            if (v is bool b) return b ? "true" : "false";
            return Convert.ToString(v, CultureInfo.InvariantCulture);
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void LogInfo(object data) { Write("Info", data); }
        public void LogWarning(object data) { Write("Warning", data); }
        public void LogError(object data) { Write("Error", data); }

        /// <summary>
        /// Writes straight to the console; BepInEx hands the message to its registered log
        /// listeners instead.
        /// </summary>
        void Write(string level, object data) { Console.WriteLine("[" + level.PadRight(7) + ":" + SourceName + "] " + data); }
    }
}
