// Stands in for the BepInEx mod loader's plug-in, config and logging API: a small working
// replacement with only the members that the plug-in, the example and the tests call.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID, Name;

        // The version is only shown by the real loader.
        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid; Name = name;
        }
    }

    public static class Paths
    {
        /// <summary>
        /// Folder of the plug-ins' config files; a host or a test may point it elsewhere before
        /// the plug-in is loaded.
        /// </summary>
        public static string ConfigPath = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly string path;
        // "Section.Key" -> value text read from the file, used in place of the default on Bind.
        private readonly Dictionary<string, string> saved = new Dictionary<string, string>();
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        public event EventHandler SettingChanged;

        public ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (var line in File.ReadAllLines(path).Select(l => l.Trim()))
            {
                if (line.StartsWith("[")) section = line.Trim('[', ']');
                else if (!line.StartsWith("#") && line.Contains('='))
                    saved[section + "." + line.Substring(0, line.IndexOf('=')).Trim()] = line.Substring(line.IndexOf('=') + 1).Trim();
            }
        }

        /// <summary>
        /// Binding the same section and key again returns the entry that was made the first time.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description = null)
        {
            var found = entries.FirstOrDefault(e => e.Section == section && e.Key == key);
            if (found != null) return (ConfigEntry<T>)found;
            var entry = new ConfigEntry<T> { File = this, Section = section, Key = key, Description = description, BoxedValue = defaultValue };
            string text;
            if (saved.TryGetValue(section + "." + key, out text))
                entry.BoxedValue = typeof(T).IsEnum ? Enum.Parse(typeof(T), text) : Convert.ChangeType(text, typeof(T));
            entries.Add(entry);
            Save();
            return entry;
        }

        internal void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var lines = new List<string>();
            foreach (var group in entries.GroupBy(e => e.Section))
            {
                lines.Add("[" + group.Key + "]");
                foreach (var e in group)
                {
                    lines.Add("");
                    lines.Add("# " + e.Description);
                    lines.Add(e.Key + " = " + (e.BoxedValue is bool b ? (b ? "true" : "false") : e.BoxedValue));
                }
                lines.Add("");
            }
            File.WriteAllLines(path, lines);
        }

        internal void Changed() => SettingChanged?.Invoke(this, EventArgs.Empty);
    }

    public class ConfigEntryBase
    {
        public string Section, Key, Description;
        public object BoxedValue;
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        internal ConfigFile File;

        /// <summary>
        /// Setting it saves the file and raises the file's SettingChanged.
        /// </summary>
        public T Value
        {
            get => (T)BoxedValue;
            set { BoxedValue = value; File.Save(); File.Changed(); }
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string name;

        public ManualLogSource(string name) { this.name = name; }

        public void LogInfo(object data) => Console.WriteLine("[Info   : " + name + "] " + data);
        public void LogWarning(object data) => Console.WriteLine("[Warning: " + name + "] " + data);
        public void LogError(object data) => Console.WriteLine("[Error  : " + name + "] " + data);
    }
}
