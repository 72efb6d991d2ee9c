// Stand-in for the BepInEx mod loader: plug-in metadata, the plug-in base class, the loaded
// plug-ins, its folder, console logging and the .cfg configuration files.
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
        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
            Version = new Version(version);
        }

        public string GUID { get; private set; }
        public string Name { get; private set; }
        public Version Version { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1 }

        /// <summary>
        /// Both constructors drop their arguments; BepInEx keeps the GUID, flags and minimum
        /// version, and uses them to order plug-ins and to skip those whose dependencies are
        /// missing.
        /// </summary>
        public BepInDependency(string dependencyGUID, DependencyFlags flags)
        {
        }

        public BepInDependency(string dependencyGUID, string minimumVersion)
        {
        }
    }

    public class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.BepInExRootPath, "config", metadata.GUID + ".cfg"));
        }

        public ManualLogSource Logger { get; private set; }
        public ConfigFile Config { get; private set; }
    }

    public class PluginInfo
    {
        public BaseUnityPlugin Instance;
        public BepInPlugin Metadata;
    }

    public static class Paths
    {
        public static string BepInExRootPath = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx");
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>The loaded plug-ins, by GUID.</summary>
        public static readonly Dictionary<string, PluginInfo> PluginInfos = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string m_source;

        public ManualLogSource(string sourceName)
        {
            m_source = sourceName;
        }

        public void LogMessage(object data) { Log("Message", data); }
        public void LogWarning(object data) { Log("Warning", data); }
        public void LogError(object data) { Log("Error", data); }

        private void Log(string level, object data)
        {
            Console.WriteLine("[" + level + ":" + m_source + "] " + data);
        }
    }
}

namespace BepInEx.Configuration
{
    /// <summary>A .cfg file: values saved in it are read when an entry is bound, and it is
    /// written again whenever an entry is bound or set.</summary>
    public class ConfigFile
    {
        private readonly string m_path;
        private readonly Dictionary<string, string> m_saved = new Dictionary<string, string>();
        private readonly List<ConfigEntryBase> m_entries = new List<ConfigEntryBase>();

        public ConfigFile(string path)
        {
            m_path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && equals > 0)
                    m_saved[section + "." + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
            }
        }

        /// <summary>The entry bound under this section and key, or null.</summary>
        public ConfigEntryBase this[string section, string key]
        {
            // A section and key that were never bound give null in this stub, unlike BepInEx,
            // whose indexer throws KeyNotFoundException.
            get { return m_entries.FirstOrDefault(entry => entry.Section == section && entry.Key == key); }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description, null));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            // Binding the same section and key a second time adds a second entry in this stub;
            // BepInEx instead returns the entry already bound.
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            string saved;
            if (m_saved.TryGetValue(section + "." + key, out saved)) entry.SetSerializedValue(saved);
            m_entries.Add(entry);
            Save();
            return entry;
        }

        /// <summary>
        /// Only bound entries are written, so values read from the file for keys that were never
        /// bound are lost; BepInEx writes those orphaned values back as well.
        /// </summary>
        internal void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(m_path));
            var lines = new List<string>();
            foreach (var section in m_entries.GroupBy(entry => entry.Section))
            {
                lines.Add("[" + section.Key + "]");
                foreach (ConfigEntryBase entry in section)
                {
                    lines.Add("");
                    lines.Add("## " + entry.Description.Description);
                    lines.Add(entry.Key + " = " + entry.GetSerializedValue());
                }
                lines.Add("");
            }
            File.WriteAllLines(m_path, lines);
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, string section, string key, ConfigDescription description)
        {
            ConfigFile = file;
            Section = section;
            Key = key;
            Description = description;
        }

        public ConfigFile ConfigFile { get; private set; }
        public string Section { get; private set; }
        public string Key { get; private set; }
        public ConfigDescription Description { get; private set; }
        public abstract Type SettingType { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue()
        {
            if (SettingType != typeof(Vector3)) return Convert.ToString(BoxedValue, CultureInfo.InvariantCulture);
            var vector = (Vector3)BoxedValue;
            return string.Join(", ", new[] { vector.x, vector.y, vector.z }.Select(part => part.ToString(CultureInfo.InvariantCulture)));
        }

        /// <summary>Set the value from its text, as it stands in the .cfg file.</summary>
        public void SetSerializedValue(string text)
        {
            // A text that does not parse throws here; BepInEx catches the failure, logs a warning
            // and leaves the value as it was.
            if (SettingType == typeof(KeyboardShortcut)) BoxedValue = KeyboardShortcut.Deserialize(text);
            else if (SettingType == typeof(Vector3))
            {
                float[] parts = text.Split(',').Select(part => float.Parse(part, CultureInfo.InvariantCulture)).ToArray();
                BoxedValue = new Vector3(parts[0], parts[1], parts[2]);
            }
            else BoxedValue = Convert.ChangeType(text, SettingType, CultureInfo.InvariantCulture);
        }
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        private T m_value;
        private bool m_bound;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(file, section, key, description)
        {
            Value = defaultValue;
            m_bound = true;
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get { return m_value; }
            set
            {
                if (Description.AcceptableValues != null) value = (T)Description.AcceptableValues.Clamp(value);
                if (Equals(m_value, value)) return;
                m_value = value;
                if (!m_bound) return;
                ConfigFile.Save();
                if (SettingChanged != null) SettingChanged(this, EventArgs.Empty);
            }
        }

        public override Type SettingType
        {
            get { return typeof(T); }
        }

        public override object BoxedValue
        {
            get { return Value; }
            set { Value = (T)value; }
        }
    }

    public class ConfigDescription
    {
        /// <summary>
        /// The tags are dropped here, while BepInEx keeps them in a Tags property.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; private set; }
        public AcceptableValueBase AcceptableValues { get; private set; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T m_min;
        private readonly T m_max;

        public AcceptableValueRange(T minValue, T maxValue)
        {
            m_min = minValue;
            m_max = maxValue;
        }

        public override object Clamp(object value)
        {
            if (m_min.CompareTo(value) > 0) return m_min;
            if (m_max.CompareTo(value) < 0) return m_max;
            return value;
        }
    }

    /// <summary>A main key and the modifiers held with it.</summary>
    public struct KeyboardShortcut
    {
        private readonly KeyCode[] m_keys;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            m_keys = new[] { mainKey }.Concat(modifiers).ToArray();
        }

        /// <summary>True in the frame the main key goes down while every modifier is held,
        /// whatever else is held.</summary>
        public bool IsDown()
        {
            return m_keys != null && Input.GetKeyDown(m_keys[0]) && m_keys.Skip(1).All(Input.GetKey);
        }

        public override string ToString()
        {
            return string.Join(" + ", m_keys ?? new KeyCode[0]);
        }

        public static KeyboardShortcut Deserialize(string text)
        {
            // A text that does not parse throws here; BepInEx logs the error and returns an empty
            // shortcut instead.
            KeyCode[] keys = text.Split('+').Select(key => (KeyCode)Enum.Parse(typeof(KeyCode), key.Trim())).ToArray();
            return new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }
    }
}
