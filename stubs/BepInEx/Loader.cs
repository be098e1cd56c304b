// Stand-in for the BepInEx mod loader's API (BepInEx.dll), which no registry serves here: the plug-in
// base class with its info, logger and config file, and nothing of the loader itself.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        /// <summary>
        /// BepInEx keeps the Version argument as the plug-in's Version; this stub drops it.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    public class PluginInfo
    {
        public string Location { get; internal set; }
    }

    public class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo { Location = GetType().Assembly.Location };
            Logger = new ManualLogSource(metadata.Name);
            Config = new Configuration.ConfigFile(Path.Combine("BepInEx", "config", metadata.GUID + ".cfg"));
        }

        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public Configuration.ConfigFile Config { get; }
    }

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

namespace BepInEx.Configuration
{
    // An ini-style file: "[section]" lines, then "key = value" lines, each after its "# description".
    public class ConfigFile
    {
        private readonly string path;
        private readonly List<string> lines;

        public ConfigFile(string path)
        {
            this.path = Path.GetFullPath(path);
            lines = File.Exists(this.path) ? File.ReadAllLines(this.path).ToList() : new List<string>();
        }

        /// <summary>
        /// An entry already in the file is read back through Convert.ChangeType, while BepInEx
        /// parses it with its own type converters.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            int last = lines.IndexOf("[" + section + "]");
            if (last < 0)
            {
                lines.AddRange(new[] { "", "[" + section + "]" });
                last = lines.Count - 1;
            }
            else
            {
                for (int i = last + 1; i < lines.Count && !lines[i].StartsWith("["); i++)
                {
                    string[] pair = lines[i].Split(new[] { '=' }, 2);
                    if (pair.Length == 2 && pair[0].Trim() == key)
                    {
                        return new ConfigEntry<T>((T)Convert.ChangeType(pair[1].Trim(), typeof(T), CultureInfo.InvariantCulture));
                    }
                    if (lines[i].Trim() != "") { last = i; }
                }
            }
            lines.InsertRange(last + 1, new[] { "# " + description, key + " = " + Convert.ToString(defaultValue, CultureInfo.InvariantCulture) });
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, lines);
            return new ConfigEntry<T>(defaultValue);
        }
    }

    public class ConfigEntry<T>
    {
        /// <summary>
        /// Value has no setter here, unlike BepInEx, where setting Value updates the entry and
        /// saves the file.
        /// </summary>
        public ConfigEntry(T value) { Value = value; }
        public T Value { get; }
    }
}
