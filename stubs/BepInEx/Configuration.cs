/*
 * Small working replacement for the mod loader's config file: it reads and writes a real .cfg
 * file of [Section] headers, "Key = Value" lines and "#" comments.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        private readonly string path;
        /// <summary>
        /// The values found in the file when it was opened, by section and key.
        /// </summary>
        private readonly Dictionary<(string, string), string> read = new Dictionary<(string, string), string>();
        /// <summary>
        /// Every bound entry as it is written: section, key, description and value.
        /// </summary>
        private readonly List<(string Section, string Key, string Description, string Value)> entries =
            new List<(string, string, string, string)>();

        public ConfigFile(string configPath)
        {
            path = configPath;
            if (!File.Exists(path))
            {
                return;
            }

            string section = "";
            foreach (var line in File.ReadAllLines(path).Select(l => l.Trim()))
            {
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                }
                else if (!line.StartsWith("#") && equals > 0)
                {
                    read[(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
                }
            }
        }

        /// <summary>
        /// Whether setting an entry's value saves the file at once. Entries here take their values
        /// from the file alone, so only Save writes it.
        /// </summary>
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>
        /// The entry takes the file's value for the key when it parses as T, else the default, and
        /// an acceptable-value range brings it within bounds.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            T value = defaultValue;
            string text;
            if (read.TryGetValue((section, key), out text))
            {
                try
                {
                    value = typeof(T).IsEnum
                        ? (T)Enum.Parse(typeof(T), text, true)
                        : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                }
                catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException)
                {
                    // A value that does not parse leaves the default.
                }
            }

            var range = configDescription.AcceptableValues;
            if (range != null)
            {
                value = (T)range.Clamp(value);
            }

            entries.Add((section, key, configDescription.Description, Convert.ToString(value, CultureInfo.InvariantCulture)));
            return new ConfigEntry<T>(value);
        }

        /// <summary>
        /// Writes every bound entry under its section, in the order the sections were first bound.
        /// </summary>
        public void Save()
        {
            var lines = new List<string>();
            foreach (var section in entries.GroupBy(e => e.Section))
            {
                lines.Add($"[{section.Key}]");
                foreach (var entry in section)
                {
                    lines.Add("");
                    lines.Add("# " + entry.Description);
                    lines.Add($"{entry.Key} = {entry.Value}");
                }

                lines.Add("");
            }

            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, lines);
        }
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }

        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        /// <summary>
        /// The nearest acceptable value to the one given.
        /// </summary>
        public abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T min, max;

        public AcceptableValueRange(T minValue, T maxValue)
        {
            min = minValue;
            max = maxValue;
        }

        public override object Clamp(object value) =>
            min.CompareTo(value) > 0 ? min : max.CompareTo(value) < 0 ? max : value;
    }

    public sealed class ConfigEntry<T>
    {
        internal ConfigEntry(T value) => Value = value;

        public T Value { get; }
    }
}
