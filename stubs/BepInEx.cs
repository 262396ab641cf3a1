/*
 * Stand-in for the BepInEx mod loader: what it hands a plugin when it creates it (logger, config
 * file, plugin info) and the folders it lays out under a root folder that the host sets.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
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
        /// <summary>The BepInEx folder of the game, set by the host.</summary>
        public static string BepInExRootPath { get; set; }

        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");

        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
    }

    public class PluginInfo
    {
        public string Location { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        // Does what the loader does when it creates a plugin.
        protected BaseUnityPlugin()
        {
            var plugin = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(plugin.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, plugin.GUID + ".cfg"));
            Info = new PluginInfo { Location = GetType().Assembly.Location };
        }

        protected ManualLogSource Logger { get; }

        public ConfigFile Config { get; }

        public PluginInfo Info { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }

        public void LogInfo(object data) => Log("Info", data);

        public void LogError(object data) => Log("Error", data);

        private void Log(string level, object data) =>
            Console.WriteLine("[" + level + " : " + SourceName + "] " + data);
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        internal ConfigEntry(T value) { Value = value; }

        public T Value { get; }
    }

    /// <summary>
    /// A file of "key = value" lines under "[section]" headers, "#" starting a comment.
    /// </summary>
    public class ConfigFile
    {
        private readonly string path;
        private readonly List<(string section, string key, string value, string description)> entries =
            new List<(string, string, string, string)>();

        public ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path))
                return;
            string section = "";
            foreach (string line in File.ReadAllLines(path).Select(line => line.Trim()))
            {
                if (line.StartsWith("[") && line.EndsWith("]"))
                    section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains('='))
                {
                    string[] parts = line.Split('=', 2);
                    entries.Add((section, parts[0].Trim(), parts[1].Trim(), null));
                }
            }
        }

        /// <summary>
        /// Gives the value stored under section and key; when none is stored, the default is
        /// written to the file, with the description as a comment, and given.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            int index = entries.FindIndex(entry => entry.section == section && entry.key == key);
            if (index >= 0)
            {
                string stored = entries[index].value;
                entries[index] = (section, key, stored, description);
                return new ConfigEntry<T>(
                    (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(stored));
            }
            entries.Add((section, key, Convert.ToString(defaultValue, CultureInfo.InvariantCulture), description));
            Save();
            return new ConfigEntry<T>(defaultValue);
        }

        private void Save()
        {
            var lines = new List<string>();
            foreach (var group in entries.GroupBy(entry => entry.section))
            {
                lines.Add("[" + group.Key + "]");
                foreach (var entry in group)
                {
                    lines.Add("");
                    if (entry.description != null)
                        lines.Add("# " + entry.description);
                    lines.Add(entry.key + " = " + entry.value);
                }
                lines.Add("");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, lines);
        }
    }
}
