// Stand-in for the BepInEx plugin loader's API, with only the members that the plugins call, and
// for the one HarmonyX member (UnpatchSelf) that Lib.Harmony lacks.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
            Version = version;
        }

        public string GUID { get; }

        public string Name { get; }

        public string Version { get; }
    }

    public abstract class BaseUnityPlugin
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info != null ? info.Name : GetType().Name);
        }

        protected ManualLogSource Logger { get; }
    }

    public static class Paths
    {
        // Set by the host at start, as the loader sets it from the game folder.
        public static string ConfigPath { get; set; }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        private readonly string _sourceName;

        public ManualLogSource(string sourceName)
        {
            _sourceName = sourceName;
        }

        /// <summary>
        /// Writes straight to standard output, whereas BepInEx passes the message to its log
        /// listeners.
        /// </summary>
        public void LogInfo(object data)
        {
            Console.WriteLine("[Info   :" + _sourceName + "] " + data);
        }

        public void LogWarning(object data)
        {
            Console.WriteLine("[Warning:" + _sourceName + "] " + data);
        }
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(string section, string key, string description)
        {
            Section = section;
            Key = key;
            Description = description;
        }

        internal string Section { get; }

        internal string Key { get; }

        internal string Description { get; }

        internal abstract string ValueText();
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        internal ConfigEntry(string section, string key, T value, string description)
            : base(section, key, description)
        {
            Value = value;
        }

        /// <summary>
        /// A plain property here: BepInEx raises SettingChanged on set and, by default, saves the
        /// file.
        /// </summary>
        public T Value { get; set; }

        internal override string ValueText()
        {
            // Booleans are written in lower case, as users write them.
            string text = Convert.ToString(Value, CultureInfo.InvariantCulture);
            return Value is bool ? text.ToLowerInvariant() : text;
        }
    }

    public sealed class ConfigFile
    {
        private readonly string _path;
        // Values read from the file, by "section/key"; they win over the defaults given to Bind.
        private readonly Dictionary<string, string> _fileValues = new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            _path = configPath;
            if (File.Exists(configPath))
            {
                string section = string.Empty;
                foreach (string rawLine in File.ReadAllLines(configPath))
                {
                    string line = rawLine.Trim();
                    int equals = line.IndexOf('=');
                    if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                    {
                        section = line.Substring(1, line.Length - 2).Trim();
                    }
                    else if (!line.StartsWith("#", StringComparison.Ordinal) && equals > 0)
                    {
                        _fileValues[section + "/" + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
                    }
                }
            }

            if (saveOnInit)
            {
                Save();
            }
        }

        /// <summary>
        /// Each call adds a new entry, even for a section and key already bound, and saves nothing;
        /// BepInEx returns the existing entry and by default saves.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            T value = defaultValue;
            string text;
            if (_fileValues.TryGetValue(section + "/" + key, out text))
            {
                try
                {
                    value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                }
                catch (FormatException)
                {
                    // An unreadable value falls back to the default, which Save then writes.
                }
            }

            ConfigEntry<T> entry = new ConfigEntry<T>(section, key, value, description);
            _entries.Add(entry);
            return entry;
        }

        /// <summary>
        /// Only bound entries are written, so file values no Bind asked for are dropped; BepInEx
        /// writes those back too.
        /// </summary>
        public void Save()
        {
            List<string> lines = new List<string>();
            List<string> sections = new List<string>();
            foreach (ConfigEntryBase entry in _entries)
            {
                if (!sections.Contains(entry.Section))
                {
                    sections.Add(entry.Section);
                }
            }

            foreach (string section in sections)
            {
                lines.Add("[" + section + "]");
                foreach (ConfigEntryBase entry in _entries)
                {
                    if (string.Equals(entry.Section, section, StringComparison.Ordinal))
                    {
                        lines.Add(string.Empty);
                        lines.Add("## " + entry.Description);
                        lines.Add(entry.Key + " = " + entry.ValueText());
                    }
                }

                lines.Add(string.Empty);
            }

            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path)));
            File.WriteAllLines(_path, lines);
        }
    }
}

namespace HarmonyLib
{
    public static class HarmonyUnpatchSelf
    {
        // Removes only the patches made under this instance's id, never other plugins'.
        public static void UnpatchSelf(this Harmony harmony)
        {
            harmony.UnpatchAll(harmony.Id);
        }
    }
}
