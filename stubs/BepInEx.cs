// Stand-in for BepInEx 5, the plug-in loader: not the loader, only the plug-in attribute, the
// plug-in base class with its logger, config file and location, and a plain .cfg config file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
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

    public class PluginInfo
    {
        public string Location { get; internal set; }
    }

    /// <summary>
    /// Sets up the logger, the config file BepInEx/config/GUID.cfg under the current directory
    /// (the game's folder) and the plug-in's location from the class's own BepInPlugin attribute.
    /// </summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo { Location = GetType().Assembly.Location };
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config", meta.GUID + ".cfg"));
        }

        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    /// <summary>Writes one line per message to the console, as BepInEx's console log does.</summary>
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogInfo(object data) { Write("Info", data); }
        public void LogWarning(object data) { Write("Warning", data); }
        public void LogError(object data) { Write("Error", data); }

        void Write(string level, object data)
        {
            Console.WriteLine("[" + level.PadRight(7) + ":" + SourceName + "] " + data);
        }
    }
}

namespace BepInEx.Configuration
{
    /// <summary>
    /// A plain BepInEx-style .cfg file ([Section], ## description, Key = value). Values come from
    /// the file when it holds the key; every bind and every change writes the file back, keeping
    /// keys that are not bound.
    /// </summary>
    public class ConfigFile
    {
        sealed class Setting
        {
            public string Value;
            public string Description;
        }

        readonly SortedDictionary<string, SortedDictionary<string, Setting>> _sections = new SortedDictionary<string, SortedDictionary<string, Setting>>(StringComparer.Ordinal);

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            if (!File.Exists(configPath)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(configPath))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (!line.StartsWith("#") && eq > 0) Get(section, line.Substring(0, eq).Trim()).Value = line.Substring(eq + 1).Trim();
            }
        }

        public string ConfigFilePath { get; }

        /// <summary>
        /// Each call makes a new ConfigEntry, even for a key that is already bound, so two binds of
        /// one key hold separate values in this stub; BepInEx instead returns the entry it already
        /// holds for that key.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            Setting s = Get(section, key);
            s.Description = description;
            T value = s.Value != null ? (T)Convert.ChangeType(s.Value, typeof(T), CultureInfo.InvariantCulture) : defaultValue;
            ConfigEntry<T> entry = new ConfigEntry<T>(this, section, key, value);
            Write(section, key, value);
            return entry;
        }

        internal void Write(string section, string key, object value)
        {
            // Convert.ToString writes a bool as True or False, which is why the tests expect "=
            // True"; BepInEx writes true or false.
            Get(section, key).Value = Convert.ToString(value, CultureInfo.InvariantCulture);
            StringBuilder sb = new StringBuilder();
            foreach (KeyValuePair<string, SortedDictionary<string, Setting>> sec in _sections)
            {
                sb.Append('[').Append(sec.Key).Append(']').AppendLine().AppendLine();
                foreach (KeyValuePair<string, Setting> kv in sec.Value)
                {
                    // Only the description goes above a key here; BepInEx also writes the
                    // setting's type and default value as # lines.
                    if (kv.Value.Description != null) sb.Append("## ").AppendLine(kv.Value.Description);
                    sb.Append(kv.Key).Append(" = ").AppendLine(kv.Value.Value).AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        Setting Get(string section, string key)
        {
            SortedDictionary<string, Setting> keys;
            if (!_sections.TryGetValue(section, out keys)) _sections[section] = keys = new SortedDictionary<string, Setting>(StringComparer.Ordinal);
            Setting s;
            if (!keys.TryGetValue(key, out s)) keys[key] = s = new Setting();
            return s;
        }
    }

    public class ConfigEntry<T>
    {
        readonly ConfigFile _file;
        readonly string _section;
        readonly string _key;
        T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T value)
        {
            _file = file;
            _section = section;
            _key = key;
            _value = value;
        }

        public T Value
        {
            get { return _value; }
            set
            {
                _value = value;
                _file.Write(_section, _key, value);
            }
        }
    }
}
