// Stand-in for the BepInEx 6 IL2CPP loader, written for this project: a .cfg settings file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace BepInEx.Configuration;

/// <summary>
/// A settings file of "[Section]" headers, "## description" lines and "Key = Value" lines.
/// Bind returns the stored value (or the default) and writes the file. Saving re-reads the file
/// and overlays this object's bound entries, so keys bound elsewhere or not yet bound are kept.
/// </summary>
public class ConfigFile
{
    // One lock for all files: a save's read-merge-write is not interleaved with another's.
    private static readonly object saveLock = new object();

    private readonly Dictionary<(string, string), ConfigEntryBase> entries = new Dictionary<(string, string), ConfigEntryBase>();
    private readonly List<ConfigEntryBase> order = new List<ConfigEntryBase>();
    private readonly Dictionary<(string, string), string> stored = new Dictionary<(string, string), string>();

    public ConfigFile(string configPath, bool saveOnInit)
    {
        ConfigFilePath = configPath ?? throw new ArgumentNullException(nameof(configPath));
        if (File.Exists(configPath))
        {
            foreach (Stored s in Read(configPath))
                stored[(s.Section, s.Key)] = s.Value;
        }
        else if (saveOnInit)
        {
            Save();
        }
    }

    public string ConfigFilePath { get; }

    /// <summary>The entries bound on this object, in bind order.</summary>
    public IReadOnlyList<ConfigEntryBase> Entries => order;

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
    {
        // Only int, float, bool, string and enums are accepted here, while BepInEx converts many
        // more types, such as double, long and KeyCode.
        if (!ConfigEntryBase.IsSupported(typeof(T)))
            throw new NotSupportedException($"Config type {typeof(T)} is not supported (int, float, bool, string and enums are).");
        ConfigEntry<T> entry;
        lock (saveLock)
        {
            if (entries.TryGetValue((section, key), out ConfigEntryBase existing))
                return existing as ConfigEntry<T>
                    ?? throw new InvalidOperationException($"[{section}] {key} is already bound as {existing.SettingType}, not {typeof(T)}.");
            T value = defaultValue;
            if (stored.TryGetValue((section, key), out string text) && ConfigEntryBase.TryParse(typeof(T), text, out object parsed))
                value = (T)parsed;
            entry = new ConfigEntry<T>(this, section, key, defaultValue, value, description);
            entries[(section, key)] = entry;
            order.Add(entry);
        }
        // Every new bind saves here, while BepInEx saves on bind only while SaveOnConfigSet is
        // true.
        Save();
        return entry;
    }

    /// <summary>Writes the file: its current entries with this object's bound entries laid over them.</summary>
    public void Save()
    {
        lock (saveLock)
        {
            // This merges with the file as it is on disk now, while BepInEx writes from its own
            // entries and the orphaned values it last read.
            List<Stored> all = File.Exists(ConfigFilePath) ? Read(ConfigFilePath) : new List<Stored>();
            foreach (ConfigEntryBase e in order)
            {
                Stored s = all.Find(x => x.Section == e.Section && x.Key == e.Key);
                if (s == null)
                    all.Add(s = new Stored { Section = e.Section, Key = e.Key });
                s.Value = e.GetSerializedValue();
                if (!string.IsNullOrEmpty(e.Description))
                    s.Description = e.Description;
            }

            // Sections in order of first appearance, keys in order within each.
            var sections = new List<string>();
            foreach (Stored s in all)
                if (!sections.Contains(s.Section))
                    sections.Add(s.Section);
            var text = new StringBuilder();
            foreach (string section in sections)
            {
                if (text.Length > 0)
                    text.AppendLine();
                text.Append('[').Append(section).Append(']').AppendLine();
                foreach (Stored s in all.FindAll(x => x.Section == section))
                {
                    text.AppendLine();
                    // Only the description is written above each key, while BepInEx also writes a
                    // file header and "# Setting type" and "# Default value" lines for each entry.
                    if (!string.IsNullOrEmpty(s.Description))
                        foreach (string line in s.Description.Replace("\r\n", "\n").Split('\n'))
                            text.Append("## ").AppendLine(line);
                    text.Append(s.Key).Append(" = ").AppendLine(s.Value);
                }
            }

            string dir = Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath));
            Directory.CreateDirectory(dir);
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }

    private class Stored
    {
        public string Section, Key, Value, Description;
    }

    private static List<Stored> Read(string path)
    {
        var result = new List<Stored>();
        string section = "";
        var description = new List<string>();
        foreach (string raw in File.ReadAllLines(path))
        {
            string line = raw.Trim();
            if (line.StartsWith("##"))
            {
                description.Add(line.Substring(2).TrimStart());
                continue;
            }
            if (line.Length == 0 || line.StartsWith("#"))
                continue;
            if (line.StartsWith("[") && line.EndsWith("]"))
            {
                section = line.Substring(1, line.Length - 2).Trim();
                description.Clear();
                continue;
            }
            int eq = line.IndexOf('=');
            if (eq <= 0)
                continue;
            string key = line.Substring(0, eq).Trim();
            Stored s = result.Find(x => x.Section == section && x.Key == key);
            if (s == null)
                result.Add(s = new Stored { Section = section, Key = key });
            s.Value = line.Substring(eq + 1).Trim();
            s.Description = description.Count > 0 ? string.Join("\n", description) : s.Description;
            description.Clear();
        }
        return result;
    }
}
