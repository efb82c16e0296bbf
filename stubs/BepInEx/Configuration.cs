// Stand-in for BepInEx.Configuration (ConfigFile, ConfigEntry, ConfigDefinition, ConfigDescription): reads and writes a BepInEx-style .cfg file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigDefinition
    {
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public string Section { get; }
        public string Key { get; }
        public override bool Equals(object o) => o is ConfigDefinition d && d.Section == Section && d.Key == Key;
        public override int GetHashCode() => (Section, Key).GetHashCode();
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description) => Description = description ?? "";
        public string Description { get; }
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigFile file;
        public ConfigDefinition Definition { get; internal set; }
        public ConfigDescription Description { get; internal set; }
        public abstract Type SettingType { get; }
        public object DefaultValue { get; internal set; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => ToText(BoxedValue);

        public void SetSerializedValue(string text)
        {
            try
            {
                Type t = SettingType;
                // BepInEx also parses enum settings by name. Convert.ChangeType here cannot turn
                // text into an enum, so such a value is dropped with the warning below.
                BoxedValue = t == typeof(string) ? text.Replace("\\n", "\n").Replace("\\t", "\t").Replace("\\\\", "\\")
                    : t == typeof(bool) ? bool.Parse(text) : Convert.ChangeType(text, t, CultureInfo.InvariantCulture);
            }
            catch (Exception e) { ConfigFile.Log.LogWarning($"Config value of setting \"{Definition}\" could not be parsed and will be ignored. Reason: {e.Message}; Value: {text}"); }
        }

        internal static string ToText(object v) => v switch
        {
            bool b => b ? "true" : "false",
            string s => s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\t", "\\t"),
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => v?.ToString() ?? "",
        };
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;
        internal ConfigEntry(T defaultValue) => value = defaultValue;
        public override Type SettingType => typeof(T);
        public T Value
        {
            get => value;
            // In BepInEx, setting Value also clamps it to the entry's acceptable values and raises
            // SettingChanged. This stub does neither: it only stores the value and saves the file
            // when SaveOnConfigSet is on.
            set
            {
                if (Equals(this.value, value)) return;
                this.value = value;
                if (file.SaveOnConfigSet) file.Save();
            }
        }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public class ConfigFile
    {
        internal static readonly Logging.ManualLogSource Log = new Logging.ManualLogSource("BepInEx");
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        readonly Dictionary<ConfigDefinition, string> orphans = new Dictionary<ConfigDefinition, string>();
        readonly BepInPlugin owner;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var def = new ConfigDefinition(section, key);
            var old = entries.FirstOrDefault(e => e.Definition.Equals(def));
            if (old != null) return old as ConfigEntry<T> ?? throw new ArgumentException($"The setting {def} is already bound with type {old.SettingType.Name}");
            var entry = new ConfigEntry<T>(defaultValue) { file = this, Definition = def, Description = configDescription ?? new ConfigDescription(""), DefaultValue = defaultValue };
            entries.Add(entry);
            if (orphans.TryGetValue(def, out string text)) Quiet(() => entry.SetSerializedValue(text));
            orphans.Remove(def);
            if (SaveOnConfigSet) Save();
            return entry;
        }

        void Quiet(Action a)
        {
            bool save = SaveOnConfigSet;
            SaveOnConfigSet = false;
            try { a(); } finally { SaveOnConfigSet = save; }
        }

        public void Reload() => Quiet(() =>
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (eq > 0)
                {
                    var def = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                    string text = line.Substring(eq + 1).Trim();
                    var entry = entries.FirstOrDefault(e => e.Definition.Equals(def));
                    if (entry != null) entry.SetSerializedValue(text);
                    else orphans[def] = text;
                }
            }
        });

        public void Save()
        {
            var sb = new StringBuilder();
            if (owner != null) sb.Append($"## Settings file was created by plugin {owner.Name} v{owner.Version}\n## Plugin GUID: {owner.GUID}\n\n");
            var all = entries.Select(e => (e.Definition, e, e.GetSerializedValue())).Concat(orphans.Select(o => (o.Key, (ConfigEntryBase)null, o.Value)));
            foreach (var group in all.GroupBy(x => x.Item1.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                sb.Append($"[{group.Key}]\n\n");
                foreach (var (def, e, text) in group)
                {
                    if (e != null && e.Description.Description.Length > 0) sb.Append("## " + e.Description.Description.Replace("\n", "\n## ") + "\n");
                    if (e != null) sb.Append($"# Setting type: {e.SettingType.Name}\n# Default value: {ConfigEntryBase.ToText(e.DefaultValue)}\n");
                    sb.Append($"{def.Key} = {text}\n\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }
    }
}
