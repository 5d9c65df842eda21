// Stand-in for the host mod loader's config (ConfigFile, ConfigEntry<T>): Bind keeps one entry per section and key,
// takes the value already saved in the plain .cfg file (section headers, "## description", "key = value") if it
// parses, and the file is written again when it is created and whenever a value changes.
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
        public string Section { get; }
        public string Key { get; }
        public string Description { get; }
        public ConfigFile ConfigFile { get; }
        public abstract object BoxedValue { get; }
        internal abstract void Load(string text);

        protected ConfigEntryBase(ConfigFile file, string section, string key, string description)
        {
            ConfigFile = file;
            Section = section;
            Key = key;
            Description = description;
        }

        internal string Text => ToText(BoxedValue);

        internal static string ToText(object value) =>
            value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);

        internal static bool TryParse(string text, Type type, out object value)
        {
            value = null;
            try
            {
                value = type.IsEnum ? Enum.Parse(type, text.Trim(), true)
                    : type == typeof(string) ? text
                    : Convert.ChangeType(text.Trim(), type, CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is InvalidCastException || e is OverflowException)
            {
                return false;
            }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description)
            : base(file, section, key, description)
        {
            value = defaultValue;
        }

        public override object BoxedValue => value;

        public T Value
        {
            get => value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(this.value, value)) return;
                this.value = value;
                if (ConfigFile.SaveOnConfigSet) ConfigFile.Save();
            }
        }

        internal override void Load(string text)
        {
            if (TryParse(text, typeof(T), out var v)) value = (T)v;
        }
    }

    public class ConfigFile
    {
        readonly Dictionary<(string, string), ConfigEntryBase> entries = new Dictionary<(string, string), ConfigEntryBase>();
        // Values read from the file whose entry is not bound (yet); they are written back unchanged.
        readonly Dictionary<(string, string), string> orphans = new Dictionary<(string, string), string>();
        readonly BepInPlugin owner;

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            if (entries.TryGetValue((section, key), out var had))
                return had as ConfigEntry<T> ?? throw new ArgumentException("The setting " + section + " / " + key + " is already bound with type " + had.BoxedValue?.GetType().Name);
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            if (orphans.Remove((section, key), out var text)) entry.Load(text);
            entries[(section, key)] = entry;
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public void Reload()
        {
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                var id = (section, line.Substring(0, eq).Trim());
                var text = line.Substring(eq + 1).Trim();
                if (entries.TryGetValue(id, out var entry)) entry.Load(text);
                else orphans[id] = text;
            }
        }

        public void Save()
        {
            var sb = new StringBuilder();
            if (owner != null)
                sb.Append("## Settings file was created by plugin ").Append(owner.Name).Append(' ').Append(owner.Version).AppendLine()
                  .Append("## Plugin GUID: ").Append(owner.GUID).AppendLine().AppendLine();
            var all = entries.Values.Select(e => (e.Section, e.Key, e.Text, e))
                .Concat(orphans.Select(o => (o.Key.Item1, o.Key.Item2, o.Value, (ConfigEntryBase)null)));
            foreach (var group in all.GroupBy(x => x.Item1).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                sb.Append('[').Append(group.Key).Append(']').AppendLine().AppendLine();
                foreach (var (_, key, text, entry) in group)
                {
                    if (entry != null)
                    {
                        if (!string.IsNullOrEmpty(entry.Description))
                            foreach (var d in entry.Description.Split('\n')) sb.Append("## ").Append(d.TrimEnd('\r')).AppendLine();
                        sb.Append("# Setting type: ").Append(entry.BoxedValue?.GetType().Name).AppendLine();
                    }
                    sb.Append(key).Append(" = ").Append(text).AppendLine().AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }
    }
}
