// Stand-in for BepInEx, the mod loader that hosts the plugins and is not here: the plugin base class,
// its attribute, the config file and the log source, with only the members that the plugins call.
using System;
using System.Collections.Generic;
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
        /// <summary>
        /// The version argument is dropped in this stub; BepInEx keeps it in the attribute's
        /// Version property.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin)) as BepInPlugin;
            // The path is taken relative to the current folder in this stub; BepInEx puts the file
            // in its config folder under the game's root.
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Configuration
{
    /// <summary>
    /// A config file of sections and "Key = Value" lines under the current folder. A key already in
    /// the file keeps its stored value; a key bound for the first time is written with its default
    /// and description.
    /// </summary>
    public class ConfigFile
    {
        private readonly string _path;
        private readonly List<KeyValuePair<string, string>> _keys = new List<KeyValuePair<string, string>>();
        private readonly Dictionary<KeyValuePair<string, string>, string> _values = new Dictionary<KeyValuePair<string, string>, string>();
        private readonly Dictionary<KeyValuePair<string, string>, string> _comments = new Dictionary<KeyValuePair<string, string>, string>();

        public ConfigFile(string path)
        {
            _path = path;
            if (!File.Exists(path))
            {
                return;
            }
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2);
                }
                else if (!line.StartsWith("#") && equals > 0)
                {
                    var key = new KeyValuePair<string, string>(section, line.Substring(0, equals).Trim());
                    _keys.Add(key);
                    _values[key] = line.Substring(equals + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var id = new KeyValuePair<string, string>(section, key);
            T value = defaultValue;
            if (!_values.TryGetValue(id, out string stored))
            {
                _keys.Add(id);
            }
            else
            {
                try
                {
                    value = (T)Convert.ChangeType(stored, typeof(T), CultureInfo.InvariantCulture);
                }
                catch (FormatException)
                {
                }
            }
            _values[id] = Text(value);
            _comments[id] = "## " + description + Environment.NewLine + "# Setting type: " + typeof(T).Name + Environment.NewLine + "# Default value: " + Text(defaultValue);
            Save();
            // Each call returns a new entry in this stub; BepInEx returns the entry already bound
            // for that section and key.
            return new ConfigEntry<T> { Value = value };
        }

        private static string Text(object value) => value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);

        private void Save()
        {
            var lines = new List<string>();
            foreach (string section in _keys.Select(k => k.Key).Distinct())
            {
                lines.Add("[" + section + "]");
                lines.Add("");
                foreach (KeyValuePair<string, string> key in _keys.Where(k => k.Key == section))
                {
                    if (_comments.TryGetValue(key, out string comment))
                    {
                        lines.Add(comment);
                    }
                    lines.Add(key.Value + " = " + _values[key]);
                    lines.Add("");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllLines(_path, lines);
        }
    }

    public class ConfigEntry<T>
    {
        /// <summary>
        /// This is a plain property in this stub, so setting it neither raises SettingChanged nor
        /// saves the file, which BepInEx does by default.
        /// </summary>
        public T Value { get; set; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string _sourceName;

        public ManualLogSource(string sourceName)
        {
            _sourceName = sourceName;
        }

        public void LogInfo(object data)
        {
            Console.WriteLine("[Info   :" + _sourceName + "] " + data);
        }
    }
}
