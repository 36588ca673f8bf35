// Plain stand-in for BepInEx's configuration (settings bound to a .cfg file), written from this
// project's calls. The file is plain text: "[Section]" lines, then "Key = Value" lines, with "#"
// comment lines for each setting's description. Reload reads it back; Save writes every bound
// setting and every line read from the file that no setting has claimed yet.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    /// <summary>Where a setting lives: its section and key.</summary>
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public ConfigDefinition(string section, string key)
        {
            // Names are only checked for null in this stub; BepInEx also rejects a section or key
            // with leading or trailing whitespace or with characters such as '=', '[', ']' or a
            // newline.
            Section = section ?? throw new ArgumentNullException(nameof(section));
            Key = key ?? throw new ArgumentNullException(nameof(key));
        }

        public string Section { get; }
        public string Key { get; }

        public bool Equals(ConfigDefinition other) => other is not null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => unchecked(Section.GetHashCode() * 397 ^ Key.GetHashCode());
        public static bool operator ==(ConfigDefinition left, ConfigDefinition right) => left is null ? right is null : left.Equals(right);
        public static bool operator !=(ConfigDefinition left, ConfigDefinition right) => !(left == right);
        public override string ToString() => Section + "." + Key;
    }

    /// <summary>A setting's description text, its allowed values and free tags for editors.</summary>
    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            // A null description becomes empty text in this stub, unlike BepInEx, which throws
            // ArgumentNullException.
            Description = description ?? "";
            AcceptableValues = acceptableValues;
            Tags = tags ?? Array.Empty<object>();
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
        public static ConfigDescription Empty { get; } = new ConfigDescription("");
    }

    /// <summary>The values a setting accepts.</summary>
    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType) => ValueType = valueType;
        public Type ValueType { get; }
        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
        public abstract string ToDescriptionString();
    }

    /// <summary>Accepts values from MinValue to MaxValue; others are clamped into the range.</summary>
    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (maxValue == null) throw new ArgumentNullException(nameof(maxValue));
            if (minValue == null) throw new ArgumentNullException(nameof(minValue));
            if (minValue.CompareTo(maxValue) >= 0) throw new ArgumentException("minValue has to be lower than maxValue");
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public virtual T MinValue { get; }
        public virtual T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override bool IsValid(object value) => MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;
        public override string ToDescriptionString() => "# Acceptable value range: From " + TomlTypeConverter.ConvertToString(MinValue, typeof(T))
            + " to " + TomlTypeConverter.ConvertToString(MaxValue, typeof(T));
    }

    /// <summary>Accepts only the listed values; others become the first one.</summary>
    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public AcceptableValueList(params T[] acceptableValues) : base(typeof(T))
        {
            if (acceptableValues == null || acceptableValues.Length == 0) throw new ArgumentException("At least one acceptable value is needed", nameof(acceptableValues));
            AcceptableValues = acceptableValues;
        }

        public virtual T[] AcceptableValues { get; }

        public override object Clamp(object value) => IsValid(value) ? value : AcceptableValues[0];
        public override bool IsValid(object value) => value is T v && AcceptableValues.Any(x => x.Equals(v));
        public override string ToDescriptionString() => "# Acceptable values: "
            + string.Join(", ", AcceptableValues.Select(x => TomlTypeConverter.ConvertToString(x, typeof(T))));
    }

    /// <summary>Sent when a setting's value changes.</summary>
    public sealed class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) => ChangedSetting = changedSetting;
        public ConfigEntryBase ChangedSetting { get; }
    }

    /// <summary>One bound setting, without its value type.</summary>
    public abstract class ConfigEntryBase
    {
        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription configDescription)
        {
            ConfigFile = configFile ?? throw new ArgumentNullException(nameof(configFile));
            Definition = definition ?? throw new ArgumentNullException(nameof(definition));
            SettingType = settingType ?? throw new ArgumentNullException(nameof(settingType));
            Description = configDescription ?? ConfigDescription.Empty;
            if (Description.AcceptableValues != null && !SettingType.IsAssignableFrom(Description.AcceptableValues.ValueType))
                throw new ArgumentException("The acceptable values are of another type than the setting");
            DefaultValue = defaultValue;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);

        public void SetSerializedValue(string value)
        {
            try { BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType); }
            catch (Exception e) { Logging.Logger.Write(Logging.LogLevel.Warning, "BepInEx", $"Config value of setting \"{Definition}\" could not be read and will be ignored. Reason: {e.Message}; Value: {value}"); }
        }

        protected T ClampValue<T>(T value) => Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;

        protected void OnSettingChanged(object sender) => ConfigFile.OnSettingChanged(sender, this);

        /// <summary>Writes this setting's comment lines and its "Key = Value" line.</summary>
        public void WriteDescription(StreamWriter writer)
        {
            // Description lines start with "# " in this stub; BepInEx writes them with "## " and
            // keeps "# " for the type, default and acceptable-value lines.
            if (!string.IsNullOrEmpty(Description.Description))
                foreach (string line in Description.Description.Replace("\r", "").Split('\n'))
                    writer.WriteLine("# " + line);
            writer.WriteLine("# Setting type: " + SettingType.Name);
            writer.WriteLine("# Default value: " + TomlTypeConverter.ConvertToString(DefaultValue, SettingType));
            if (Description.AcceptableValues != null) writer.WriteLine(Description.AcceptableValues.ToDescriptionString());
            else if (SettingType.IsEnum) writer.WriteLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(SettingType)));
        }
    }

    /// <summary>One bound setting of type T.</summary>
    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _typedValue;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            _typedValue = ClampValue(defaultValue);
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get => _typedValue;
            set
            {
                value = ClampValue(value);
                if (Equals(_typedValue, value)) return;
                _typedValue = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                OnSettingChanged(this);
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    /// <summary>
    /// A configuration file: the settings bound to it and the values read from disk. Binding a setting
    /// whose line was read gives it the saved value.
    /// </summary>
    public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        private readonly object _ioLock = new object();
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, string> _orphans = new Dictionary<ConfigDefinition, string>();
        private readonly BepInPlugin _owner;
        private bool _disableSaving;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            if (configPath == null) throw new ArgumentNullException(nameof(configPath));
            ConfigFilePath = Path.GetFullPath(configPath);
            _owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public int Count { get { lock (_ioLock) return _entries.Count; } }
        public ICollection<ConfigDefinition> Keys { get { lock (_ioLock) return _entries.Keys.ToList(); } }

        public event EventHandler<SettingChangedEventArgs> SettingChanged;
        public event EventHandler ConfigReloaded;

        public ConfigEntryBase this[ConfigDefinition key] { get { lock (_ioLock) return _entries[key]; } }
        public ConfigEntryBase this[string section, string key] => this[new ConfigDefinition(section, key)];

        public bool ContainsKey(ConfigDefinition key) { lock (_ioLock) return _entries.ContainsKey(key); }

        /// <summary>Forgets a bound setting; the next Save no longer writes it.</summary>
        public bool Remove(ConfigDefinition key) { lock (_ioLock) return _entries.Remove(key); }

        public bool TryGetEntry<T>(ConfigDefinition configDefinition, out ConfigEntry<T> entry)
        {
            lock (_ioLock)
            {
                if (_entries.TryGetValue(configDefinition, out ConfigEntryBase found) && found is ConfigEntry<T> typed) { entry = typed; return true; }
                entry = null;
                return false;
            }
        }

        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry) => TryGetEntry(new ConfigDefinition(section, key), out entry);

        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!TomlTypeConverter.CanConvert(typeof(T)))
                throw new ArgumentException($"Type {typeof(T)} is not supported by the config system.");
            lock (_ioLock)
            {
                if (_entries.TryGetValue(configDefinition, out ConfigEntryBase existing))
                    return existing as ConfigEntry<T> ?? throw new InvalidOperationException($"Setting {configDefinition} is already bound with type {existing.SettingType}.");
                var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
                _entries[configDefinition] = entry;
                if (_orphans.TryGetValue(configDefinition, out string saved))
                {
                    _disableSaving = true;
                    try { entry.SetSerializedValue(saved); }
                    finally { _disableSaving = false; }
                    _orphans.Remove(configDefinition);
                }
                if (SaveOnConfigSet) Save();
                return entry;
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
            => Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));

        /// <summary>Reads the file again: bound settings take the saved values, other lines are kept for later binds.</summary>
        public void Reload()
        {
            lock (_ioLock)
            {
                _orphans.Clear();
                string section = "";
                foreach (string raw in File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
                    if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                    {
                        section = line.Substring(1, line.Length - 2).Trim();
                        continue;
                    }
                    int separator = line.IndexOf('=');
                    if (separator <= 0) continue;
                    var definition = new ConfigDefinition(section, line.Substring(0, separator).Trim());
                    string value = line.Substring(separator + 1).Trim();
                    if (_entries.TryGetValue(definition, out ConfigEntryBase entry))
                    {
                        _disableSaving = true;
                        try { entry.SetSerializedValue(value); }
                        finally { _disableSaving = false; }
                    }
                    else _orphans[definition] = value;
                }
            }
            ConfigReloaded?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Writes every setting, by section, and the read lines no setting has claimed.</summary>
        public void Save()
        {
            lock (_ioLock)
            {
                string directory = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
                using var writer = new StreamWriter(ConfigFilePath, false, new UTF8Encoding(false));
                if (_owner != null)
                {
                    writer.WriteLine($"## Settings file was created by plugin {_owner.Name} v{_owner.Version}");
                    writer.WriteLine($"## Plugin GUID: {_owner.GUID}");
                    writer.WriteLine();
                }
                var all = _entries.Select(x => new { x.Key, Entry = x.Value, Value = x.Value.GetSerializedValue() })
                    .Concat(_orphans.Select(x => new { x.Key, Entry = (ConfigEntryBase)null, x.Value }));
                foreach (var group in all.GroupBy(x => x.Key.Section).OrderBy(x => x.Key, StringComparer.Ordinal))
                {
                    writer.WriteLine("[" + group.Key + "]");
                    foreach (var setting in group)
                    {
                        writer.WriteLine();
                        setting.Entry?.WriteDescription(writer);
                        writer.WriteLine(setting.Key.Key + " = " + setting.Value);
                    }
                    writer.WriteLine();
                }
            }
        }

        internal void OnSettingChanged(object sender, ConfigEntryBase changedEntry)
        {
            SettingChanged?.Invoke(sender, new SettingChangedEventArgs(changedEntry));
            if (SaveOnConfigSet && !_disableSaving) Save();
        }

        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator()
        {
            lock (_ioLock) return _entries.ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>A key with optional modifier keys, e.g. "K + LeftControl".</summary>
    public struct KeyboardShortcut
    {
        private readonly KeyCode[] _allKeys;

        public static readonly KeyboardShortcut Empty = new KeyboardShortcut();

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            if (mainKey == KeyCode.None && modifiers != null && modifiers.Length > 0)
                throw new ArgumentException("Cannot set modifiers without a main key");
            var keys = new List<KeyCode> { mainKey };
            // Modifiers keep the order given in this stub, so two shortcuts listing the same
            // modifiers in a different order are not Equal; BepInEx sorts the modifiers by key
            // code.
            if (modifiers != null) keys.AddRange(modifiers.Where(x => x != mainKey && x != KeyCode.None).Distinct());
            _allKeys = keys.ToArray();
        }

        public KeyCode MainKey => _allKeys != null && _allKeys.Length > 0 ? _allKeys[0] : KeyCode.None;
        public IEnumerable<KeyCode> Modifiers => _allKeys?.Skip(1) ?? Enumerable.Empty<KeyCode>();

        /// <summary>True on the frame the main key goes down while exactly the modifiers are held.</summary>
        public bool IsDown()
        {
            KeyCode main = MainKey;
            return main != KeyCode.None && UnityInput.Current.GetKeyDown(main) && ModifiersHeld();
        }

        public bool IsPressed()
        {
            KeyCode main = MainKey;
            return main != KeyCode.None && UnityInput.Current.GetKey(main) && ModifiersHeld();
        }

        public bool IsUp()
        {
            KeyCode main = MainKey;
            return main != KeyCode.None && UnityInput.Current.GetKeyUp(main) && ModifiersHeld();
        }

        /// <summary>
        /// Only checks that the listed modifiers are held, so extra held keys do not stop a match
        /// in this stub, unlike BepInEx, which also requires every other key to be up.
        /// </summary>
        private bool ModifiersHeld()
        {
            foreach (KeyCode modifier in Modifiers)
                if (!UnityInput.Current.GetKey(modifier)) return false;
            return true;
        }

        public string Serialize() => _allKeys == null ? KeyCode.None.ToString() : string.Join(" + ", _allKeys.Select(x => x.ToString()));

        public static KeyboardShortcut Deserialize(string str)
        {
            try
            {
                KeyCode[] parts = str.Split(new[] { ' ', '+', ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(x => (KeyCode)Enum.Parse(typeof(KeyCode), x, true)).ToArray();
                return parts.Length == 0 ? Empty : new KeyboardShortcut(parts[0], parts.Skip(1).ToArray());
            }
            catch (Exception e)
            {
                Logging.Logger.Write(Logging.LogLevel.Error, "BepInEx", "Failed to read keybind from settings: " + e.Message);
                return Empty;
            }
        }

        public override string ToString() => MainKey == KeyCode.None ? "Not set" : string.Join(" + ", _allKeys.Select(x => x.ToString()));
        public override bool Equals(object obj) => obj is KeyboardShortcut other && MainKey == other.MainKey && Modifiers.SequenceEqual(other.Modifiers);
        public override int GetHashCode() => MainKey == KeyCode.None ? 0 : _allKeys.Aggregate(17, (h, k) => h * 31 + (int)k);
    }

    /// <summary>Turns setting values into the text saved in the file and back.</summary>
    public static class TomlTypeConverter
    {
        private static readonly Type[] Numbers =
        {
            typeof(sbyte), typeof(byte), typeof(short), typeof(ushort), typeof(int), typeof(uint),
            typeof(long), typeof(ulong), typeof(float), typeof(double), typeof(decimal),
        };

        /// <summary>
        /// Only strings, bools, enums, the listed number types and KeyboardShortcut pass in this
        /// stub, so Bind throws for Unity's Color, Vector2, Vector3, Vector4 and Quaternion, which
        /// BepInEx converts.
        /// </summary>
        public static bool CanConvert(Type type) => type == typeof(string) || type == typeof(bool) || type.IsEnum
            || Numbers.Contains(type) || type == typeof(KeyboardShortcut);

        public static string ConvertToString(object value, Type valueType)
        {
            if (valueType == typeof(string)) return Escape((string)value ?? "");
            if (valueType == typeof(bool)) return ((bool)value) ? "true" : "false";
            if (valueType == typeof(KeyboardShortcut)) return ((KeyboardShortcut)value).Serialize();
            if (valueType.IsEnum) return value.ToString();
            if (value is float f) return f.ToString("R", CultureInfo.InvariantCulture);
            if (value is double d) return d.ToString("R", CultureInfo.InvariantCulture);
            if (Numbers.Contains(valueType)) return Convert.ToString(value, CultureInfo.InvariantCulture);
            throw new InvalidOperationException($"Cannot convert from type {valueType}");
        }

        public static object ConvertToValue(string value, Type valueType)
        {
            if (value == null) throw new ArgumentNullException(nameof(value));
            // Every string is unescaped in this stub, so "C:\new" would turn its "\n" into a
            // newline; BepInEx returns a value that starts like a drive path with single
            // backslashes unchanged.
            if (valueType == typeof(string)) return Unescape(value);
            if (valueType == typeof(bool)) return bool.Parse(value);
            if (valueType == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(value);
            if (valueType.IsEnum) return Enum.Parse(valueType, value, true);
            if (Numbers.Contains(valueType)) return Convert.ChangeType(value, valueType, CultureInfo.InvariantCulture);
            throw new InvalidOperationException($"Cannot convert to type {valueType}");
        }

        public static T ConvertToValue<T>(string value) => (T)ConvertToValue(value, typeof(T));
        public static string ConvertToString<T>(T value) => ConvertToString(value, typeof(T));

        private static string Escape(string text)
        {
            var sb = new StringBuilder(text.Length);
            foreach (char c in text)
            {
                switch (c)
                {
                    case '\\': sb.Append(@"\\"); break;
                    case '\n': sb.Append(@"\n"); break;
                    case '\r': sb.Append(@"\r"); break;
                    case '\t': sb.Append(@"\t"); break;
                    case '"': sb.Append("\\\""); break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }

        private static string Unescape(string text)
        {
            if (text.Length >= 2 && text[0] == '"' && text[text.Length - 1] == '"') text = text.Substring(1, text.Length - 2);
            var sb = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c != '\\' || i + 1 >= text.Length) { sb.Append(c); continue; }
                char n = text[++i];
                switch (n)
                {
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case '"': sb.Append('"'); break;
                    case '\\': sb.Append('\\'); break;
                    default: sb.Append('\\').Append(n); break;
                }
            }
            return sb.ToString();
        }
    }
}
