// Stand-in for BepInEx, the game's mod loader, not its code: settings bound to
// BepInEx/config/<GUID>.cfg under the working folder. A value found there is read; the file is
// written again with every setting, its description and its default.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        public string Section;
        public string Key;
        public string Description;
        public abstract string DefaultText { get; }
        public abstract string ValueText { get; }
        public abstract Type SettingType { get; }
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        public T DefaultValue;

        /// <summary>
        /// Setting Value here neither saves the file nor raises an event, unlike BepInEx, whose
        /// setter raises SettingChanged and saves when SaveOnConfigSet is on.
        /// </summary>
        public T Value { get; set; }
        public override string DefaultText => Format(DefaultValue);
        public override string ValueText => Format(Value);
        public override Type SettingType => typeof(T);

        internal static string Format(T value) => Convert.ToString(value, CultureInfo.InvariantCulture);

        internal static T Parse(string text) => typeof(T).IsEnum
            ? (T)Enum.Parse(typeof(T), text, true)
            : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
    }

    public class ConfigFile
    {
        private readonly BepInPlugin m_owner;
        private readonly List<ConfigEntryBase> m_entries = new List<ConfigEntryBase>();
        private readonly Dictionary<string, string> m_values;

        public ConfigFile(BepInPlugin owner)
        {
            m_owner = owner;
            ConfigFilePath = Path.Combine("BepInEx", "config", owner.GUID + ".cfg");
            m_values = ReadValues();
        }

        public string ConfigFilePath { get; }

        /// <summary>
        /// Binding the same section and key twice adds a second entry and writes the setting twice,
        /// unlike BepInEx, which returns the entry already bound.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T> { Section = section, Key = key, Description = description, DefaultValue = defaultValue, Value = defaultValue };
            if (m_values.TryGetValue(section + "." + key, out string text))
            {
                try
                {
                    entry.Value = ConfigEntry<T>.Parse(text);
                }
                catch (Exception ex) when (ex is FormatException || ex is ArgumentException || ex is InvalidCastException)
                {
                }
            }
            m_entries.Add(entry);
            Save();
            return entry;
        }

        private Dictionary<string, string> ReadValues()
        {
            var values = new Dictionary<string, string>();
            if (!File.Exists(ConfigFilePath))
            {
                return values;
            }
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2);
                }
                else if (!line.StartsWith("#") && eq > 0)
                {
                    values[section + "." + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }
            return values;
        }

        private void Save()
        {
            var sb = new StringBuilder();
            sb.AppendLine($"## Settings file was created by plugin {m_owner.Name} v{m_owner.Version}");
            sb.AppendLine($"## Plugin GUID: {m_owner.GUID}");
            foreach (IGrouping<string, ConfigEntryBase> section in m_entries.GroupBy(e => e.Section))
            {
                sb.AppendLine().AppendLine($"[{section.Key}]");
                foreach (ConfigEntryBase entry in section)
                {
                    sb.AppendLine().AppendLine("## " + entry.Description);
                    sb.AppendLine("# Setting type: " + entry.SettingType.Name);
                    sb.AppendLine("# Default value: " + entry.DefaultText);
                    sb.AppendLine($"{entry.Key} = {entry.ValueText}");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }
    }
}
