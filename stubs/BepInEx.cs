// Stand-in for BepInEx (not BepInEx): plug-in attributes, BaseUnityPlugin with its config file and
// logger, Paths, a chainloader that starts one plug-in, and HarmonyX's UnpatchSelf on plain Harmony.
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
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    [Flags]
    public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        /// <summary>
        /// The arguments are dropped here, whereas real BepInEx keeps the GUID and flags and its
        /// chainloader checks them.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { }
    }

    public static class Paths
    {
        /// <summary>The BepInEx/config folder; the host points it where it likes.</summary>
        public static string ConfigPath { get; set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static GameObject ManagerObject { get; private set; }

        /// <summary>Adds the plug-in to the manager object, which wakes it, as the chainloader does.</summary>
        public static BaseUnityPlugin Start(Type plugin)
        {
            if (!ManagerObject) ManagerObject = new GameObject("BepInEx_Manager");
            return (BaseUnityPlugin)ManagerObject.AddComponent(plugin);
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        private readonly string m_source;
        public ManualLogSource(string source) => m_source = source;
        public void LogInfo(object data) => Write("Info   ", data);
        public void LogWarning(object data) => Write("Warning", data);
        private void Write(string level, object data) => System.Console.WriteLine("[" + level + ":" + m_source + "] " + data);
    }
}

namespace BepInEx.Configuration
{
    /// <summary>
    /// Reads and writes one .cfg file: "[Section]" lines, then "Key = Value", with "## " description
    /// lines above each key.
    /// </summary>
    public sealed class ConfigFile
    {
        private readonly string m_path;
        private readonly Dictionary<(string, string), string> m_stored = new Dictionary<(string, string), string>();
        private readonly List<ConfigEntryBase> m_entries = new List<ConfigEntryBase>();

        public ConfigFile(string path)
        {
            m_path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string line in File.ReadAllLines(path).Select(row => row.Trim()))
            {
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.IndexOf('=') > 0)
                    m_stored[(section, line.Substring(0, line.IndexOf('=')).Trim())] = line.Substring(line.IndexOf('=') + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            ConfigEntry<T> entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            if (m_stored.TryGetValue((section, key), out string text))
            {
                try { entry.m_value = (T)(typeof(T).IsEnum ? Enum.Parse(typeof(T), text, true) : Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture)); }
                catch (Exception ex) when (ex is FormatException || ex is ArgumentException || ex is OverflowException) { }
            }
            m_entries.Add(entry);
            // Each Bind rewrites the file with bound entries only, so keys read from it but not
            // yet bound are dropped; real BepInEx keeps such orphaned entries when it saves.
            Save();
            return entry;
        }

        internal void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(m_path));
            List<string> lines = new List<string>();
            foreach (IGrouping<string, ConfigEntryBase> section in m_entries.GroupBy(entry => entry.Section))
            {
                lines.Add("[" + section.Key + "]");
                foreach (ConfigEntryBase entry in section)
                    lines.AddRange(new[] { "", "## " + entry.Description, entry.Key + " = " + entry.Text, "" });
            }
            File.WriteAllLines(m_path, lines);
        }
    }

    public abstract class ConfigEntryBase
    {
        public string Section { get; protected set; }
        public string Key { get; protected set; }
        public string Description { get; protected set; }
        internal abstract string Text { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile m_file;
        internal T m_value;

        internal ConfigEntry(ConfigFile file, string section, string key, T value, string description)
        {
            m_file = file; Section = section; Key = key; m_value = value; Description = description;
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get => m_value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(m_value, value)) return;
                m_value = value;
                m_file.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        internal override string Text => Convert.ToString(m_value, CultureInfo.InvariantCulture);
    }
}

namespace HarmonyLib
{
    /// <summary>HarmonyX, which BepInEx ships, has UnpatchSelf; the served Harmony names it UnpatchAll(id).</summary>
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
