// Stand-in for the BepInEx mod loader: the plug-in attribute and base class, a config file that
// really writes and rereads a .cfg file, and a log source that prints to the console.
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
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public string Location { get; internal set; }
        public object Instance { get; internal set; }
    }

    public static class Paths
    {
        // The loader's config folder; a host may point it elsewhere before creating a plug-in.
        public static string ConfigPath = Path.Combine(Environment.CurrentDirectory, "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Info = new PluginInfo { Metadata = meta, Location = GetType().Assembly.Location, Instance = this };
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true);
            Bootstrap.Chainloader.PluginInfos[meta.GUID] = Info;
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { Fatal, Error, Warning, Message, Info, Debug }

    public class ManualLogSource
    {
        // Every line written by any source, in order; a host may read it as well as the console.
        public static event Action<string> LineWritten;
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void Log(LogLevel level, object data)
        {
            // This stub prints each line straight to the console, while BepInEx passes a log event
            // to its registered listeners, which choose where it goes.
            string line = string.Format("[{0,-7}:{1}] {2}", level, SourceName, data);
            Console.WriteLine(line);
            LineWritten?.Invoke(line);
        }
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        internal ConfigFile File;
        public string Section { get; internal set; }
        public string Key { get; internal set; }
        public string Description { get; internal set; }
        public Type SettingType { get; internal set; }
        public abstract object BoxedValue { get; set; }

        internal string Serialize()
        {
            object v = BoxedValue;
            // Vector3 is written here as three comma-separated numbers, which Parse reads back the
            // same way, whereas BepInEx stores it as a JSON object with x, y and z fields.
            if (v is Vector3 x) return string.Join(", ", new[] { x.x, x.y, x.z }.Select(f => f.ToString(CultureInfo.InvariantCulture)));
            return Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        internal object Parse(string text)
        {
            if (SettingType.IsEnum) return Enum.Parse(SettingType, text.Trim(), true);
            if (SettingType == typeof(Vector3))
            {
                float[] f = text.Split(',').Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray();
                return new Vector3(f[0], f[1], f[2]);
            }
            if (SettingType == typeof(string)) return text;
            return Convert.ChangeType(text.Trim(), SettingType, CultureInfo.InvariantCulture);
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;
        public T DefaultValue { get; internal set; }
        public T Value
        {
            get => value;
            // Setting the value here only saves the file; BepInEx also clamps it to the entry's
            // acceptable values and raises SettingChanged, and neither exists in this stub.
            set { this.value = value; if (File != null && File.SaveOnConfigSet) File.Save(); }
        }
        public override object BoxedValue { get => value; set => Value = (T)value; }
    }

    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        private readonly Dictionary<string, string> stored = new Dictionary<string, string>();
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string path, bool saveOnInit)
        {
            ConfigFilePath = path;
            Reload();
            if (saveOnInit) Save();
        }

        // Reads the file's "Key = Value" lines under their "[Section]" headers.
        public void Reload()
        {
            stored.Clear();
            if (!System.IO.File.Exists(ConfigFilePath)) return;
            string section = "";
            foreach (string raw in System.IO.File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) stored[section + "." + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
            foreach (ConfigEntryBase e in entries) Load(e);
        }

        private void Load(ConfigEntryBase e)
        {
            if (!stored.TryGetValue(e.Section + "." + e.Key, out string text)) return;
            bool save = SaveOnConfigSet;
            SaveOnConfigSet = false;
            try { e.BoxedValue = e.Parse(text); } catch (Exception) { }
            SaveOnConfigSet = save;
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            ConfigEntry<T> e = (ConfigEntry<T>)entries.FirstOrDefault(x => x.Section == section && x.Key == key);
            if (e != null) return e;
            e = new ConfigEntry<T> { Section = section, Key = key, Description = description, SettingType = typeof(T), DefaultValue = defaultValue };
            bool save = SaveOnConfigSet;
            SaveOnConfigSet = false;
            e.Value = defaultValue;
            SaveOnConfigSet = save;
            entries.Add(e);
            Load(e);
            e.File = this;
            if (SaveOnConfigSet) Save();
            return e;
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            List<string> lines = new List<string>();
            // Sections come out sorted and each entry gets only its description line, whereas
            // BepInEx also writes a file header and setting-type and default-value comments.
            foreach (IGrouping<string, ConfigEntryBase> g in entries.GroupBy(e => e.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                lines.Add("[" + g.Key + "]");
                lines.Add("");
                foreach (ConfigEntryBase e in g)
                {
                    if (!string.IsNullOrEmpty(e.Description)) lines.Add("## " + e.Description);
                    lines.Add(e.Key + " = " + e.Serialize());
                    lines.Add("");
                }
            }
            System.IO.File.WriteAllLines(ConfigFilePath, lines);
        }
    }
}
