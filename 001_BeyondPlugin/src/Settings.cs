/*
 * Rearranges the plugin's BepInEx config file into a new section layout. SettingsLayout.Section
 * maps old section names to current ones. Bind retires the old entries by reading each value and
 * then removing it, and copies that value into the current binding when the current location has
 * no saved value. Before each kind of move, the config file is copied once to a backup. Balance
 * entries, selected by SettingsBalanceArchive.IsManaged, can be moved into a separate JSON state
 * file. EnableBalanceCleanup loads that file, BindCurrent seeds unsaved entries from it, and
 * CompleteBalanceCleanup writes it and strips those entries from the config. Dispose restores
 * save-on-set and saves once. SharedRealmSettings retires a fixed set of shared-realm and enclave
 * keys.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using Beyond.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Beyond.Plugin
{
    /// <summary>
    /// Holds the balance values as serialized strings keyed by their current-layout definition. It
    /// loads them from the state file in the constructor and writes them back in Save.
    /// </summary>
    internal sealed class SettingsBalanceArchive
    {
        /// <summary>
        /// The same 1 MiB cap applies to the file read here and to the JSON produced by Save.
        /// </summary>
        private const int MaximumBytes = 1024 * 1024;
        private readonly string _path;
        internal readonly Dictionary<ConfigDefinition, string> Values = new();
        internal SettingsBalanceArchive(string path)
        {
            _path = path;
            if (!File.Exists(path))
            {
                // Every committed Save leaves a .bak beside the main file. A .bak without its main
                // file is therefore raised as damage instead of loading as an empty archive.
                if (File.Exists(path + ".bak")) throw new InvalidDataException("Beyond balance state is missing; retained backup requires recovery.");
                return;
            }
            if (new FileInfo(path).Length > MaximumBytes) throw new InvalidDataException("Beyond balance state is oversized.");
            // Duplicate property names throw here instead of the last value silently winning.
            var root = JObject.Parse(File.ReadAllText(path), new JsonLoadSettings { DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error });
            // The root must have exactly two properties: an integer schema of 1 or 2, and a values
            // array of at most 2048 entries.
            if (root.Count != 2 || root["schema"]?.Type != JTokenType.Integer || ((int)root["schema"] != 1 && (int)root["schema"] != 2)
                || root["values"] is not JArray values || values.Count > 2048) throw new InvalidDataException("Unsupported Beyond balance state; original retained.");
            foreach (JToken token in values)
            {
                // Each entry must have exactly three string properties: section, key and value.
                if (token is not JObject entry || entry.Count != 3 || entry["section"]?.Type != JTokenType.String || entry["key"]?.Type != JTokenType.String || entry["value"]?.Type != JTokenType.String)
                    throw new InvalidDataException("Invalid Beyond balance state entry.");
                string section = (string)entry["section"]!, key = (string)entry["key"]!;
                // Stored section names are passed through Section, so an entry saved under
                // "Scaling" is keyed as "10 - Scaling". Two entries that map to the same
                // definition hit the duplicate check below.
                var definition = new ConfigDefinition(SettingsLayout.Section(section, key), key);
                if (!IsManaged(definition) || Values.ContainsKey(definition)) throw new InvalidDataException("Unknown or duplicate Beyond balance state entry.");
                Values.Add(definition, (string)entry["value"]!);
            }
        }

        /// <summary>
        /// Decides which settings belong in the balance archive. Whole sections match by exact name
        /// or prefix; for example, "20 - Floor 07" matches. Two sections match only for listed
        /// keys, so "02 - Dungeons"/"ParticipantLimit" is not managed.
        /// </summary>
        internal static bool IsManaged(ConfigDefinition definition)
        {
            string s = definition.Section, k = definition.Key;
            return s == "99 - Internal" || s == "06 - Economy" || s == "10 - Scaling" || s.StartsWith("20 - Floor ", StringComparison.Ordinal)
                || s == "30 - Shop prices" || s.StartsWith("31 - Shop floor ", StringComparison.Ordinal) || s.StartsWith("32 - Shop ", StringComparison.Ordinal)
                || s == "33 - Shop Trophies" || (s == "Astral Rifts" && k == "ShrineChance") || (s == "02 - Dungeons" && (k == "MaxConcurrentInstances" || k == "MaxLivingEnemiesPerInstance"));
        }

        internal void Save(IReadOnlyDictionary<ConfigDefinition, ConfigEntryBase> entries)
        {
            // Any loaded value whose definition is not in entries aborts before writing, leaving
            // the existing file untouched.
            foreach (var definition in Values.Keys)
                if (!entries.ContainsKey(definition)) throw new InvalidDataException("Unrecognized retained Beyond balance setting; original retained.");
            var values = new JArray();
            // Entries are sorted ordinally by section, then by key. This keeps the output stable,
            // so an unchanged set serializes identically and the equality check below skips the
            // write.
            var ordered = new List<ConfigDefinition>(entries.Keys);
            ordered.Sort((left, right) =>
            {
                int comparison = string.CompareOrdinal(left.Section, right.Section);
                return comparison != 0 ? comparison : string.CompareOrdinal(left.Key, right.Key);
            });
            foreach (var definition in ordered)
                values.Add(new JObject { ["section"] = definition.Section, ["key"] = definition.Key, ["value"] = entries[definition].GetSerializedValue() });
            // The output always uses schema 2, whatever schema was loaded.
            string json = new JObject { ["schema"] = 2, ["values"] = values }.ToString();
            if (System.Text.Encoding.UTF8.GetByteCount(json) > MaximumBytes) throw new InvalidDataException("Beyond balance state is oversized.");
            if (File.Exists(_path) && File.ReadAllText(_path) == json) return;
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            string temporary = _path + ".tmp";
            byte[] bytes = new System.Text.UTF8Encoding(false).GetBytes(json);
            // The data is written to a .tmp file as UTF-8 without a BOM and flushed to disk. It is
            // read back and compared before it replaces anything.
            using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None)) { stream.Write(bytes, 0, bytes.Length); stream.Flush(true); }
            if (File.ReadAllText(temporary) != json) throw new IOException("Beyond balance state verification failed.");
            // File.Replace moves the temp file into place and keeps the previous file as .bak.
            if (File.Exists(_path)) File.Replace(temporary, _path, _path + ".bak");
            else
            {
                // On the first save, the .bak is created and verified before the main file
                // appears. This preserves the constructor's rule that a lone .bak signals a
                // missing file.
                File.Copy(temporary, _path + ".bak", false);
                if (File.ReadAllText(_path + ".bak") != json) throw new IOException("Beyond balance recovery copy verification failed.");
                File.Move(temporary, _path);
            }
            if (File.ReadAllText(_path) != json) throw new IOException("Beyond balance state commit verification failed.");
        }
    }

    /// <summary>
    /// Wraps a ConfigFile for the whole binding pass. It must be disposed to restore save-on-set
    /// and to write the file.
    /// </summary>
    internal sealed class SettingsLayout : IDisposable
    {
        private readonly ConfigFile _file;
        private readonly bool _saveOnSet;
        /// <summary>
        /// Holds the definitions found on disk when the object was built. These are what separate
        /// values the user had written from defaults supplied by Bind.
        /// </summary>
        private readonly HashSet<ConfigDefinition> _saved = new();
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _balanceEntries = new();
        private readonly string _backupDirectory;
        private bool _backedUp, _requireCompletion, _complete, _developerControls;
        private SettingsBalanceArchive? _balance;
        public SettingsLayout(ConfigFile file, string backupDirectory)
        {
            _file = file; _backupDirectory = backupDirectory;
            string section = "";
            if (File.Exists(file.ConfigFilePath))
            {
                // Comment lines are skipped and "[name]" lines set the current section. For "key =
                // value" lines, the text before the first '=' is recorded. For example,
                // "[Scaling]" followed by "Health = 2" records ("Scaling", "Health"). Lines before
                // any header, or with no key, are ignored.
                foreach (string raw in File.ReadAllLines(file.ConfigFilePath))
                {
                    string line = raw.Trim();
                    if (line.StartsWith("#", StringComparison.Ordinal)) continue;
                    if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal)) section = line.Substring(1, line.Length - 2).Trim();
                    else { int split = line.IndexOf('='); if (section.Length > 0 && split > 0) _saved.Add(new ConfigDefinition(section, line.Substring(0, split).Trim())); }
                }
            }
            _saveOnSet = file.SaveOnConfigSet;
            // Turning off save-on-set stops every Bind and Remove from rewriting the file; Dispose
            // saves once at the end.
            file.SaveOnConfigSet = false;
        }

        public bool HasSaved(string section, string key)
        {
            var current = new ConfigDefinition(section, key);
            var migrated = new ConfigDefinition(Section(section, key), key);
            // Checks the disk for the given section and for its mapped section. The archive is
            // checked only under the mapped definition, because that is how its keys are stored.
            return _saved.Contains(current) || _saved.Contains(migrated) || (_balance?.Values.ContainsKey(migrated) ?? false);
        }

        internal void EnableBalanceCleanup(string statePath, bool developerControls)
        {
            // Building the archive can throw on a bad state file. Only entries bound after this
            // call are tracked, because BindCurrent checks _balance. Setting _requireCompletion
            // makes Dispose skip saving unless CompleteBalanceCleanup finishes.
            _requireCompletion = true; _developerControls = developerControls; _balance = new SettingsBalanceArchive(statePath);
        }

        internal void CompleteBalanceCleanup()
        {
            if (_balance is null) throw new InvalidOperationException("Balance cleanup is not initialized.");
            string original = Path.Combine(_backupDirectory, Path.GetFileName(_file.ConfigFilePath) + ".before-player-settings-0.106.0.bak");
            // The config file is copied and verified only the first time; an existing backup is
            // never overwritten.
            if (File.Exists(_file.ConfigFilePath) && !File.Exists(original)) { Directory.CreateDirectory(_backupDirectory); File.Copy(_file.ConfigFilePath, original, false); if (File.ReadAllText(original) != File.ReadAllText(_file.ConfigFilePath)) throw new IOException("Beyond settings original verification failed."); }
            // Tracked entries that were later removed from the config are dropped, so Save neither
            // writes them nor rejects archived values on their account.
            foreach (var definition in new List<ConfigDefinition>(_balanceEntries.Keys)) if (!_file.ContainsKey(definition)) _balanceEntries.Remove(definition);
            // The archive is saved before anything is removed from the config. If Save throws,
            // _complete stays false and Dispose leaves the config file unwritten.
            _balance.Save(_balanceEntries);
            // With developer controls on, only "99 - Internal" entries leave the config and the
            // other balance entries stay editable there. Without them, every tracked entry is
            // removed.
            foreach (var definition in _balanceEntries.Keys) if (!_developerControls || definition.Section == "99 - Internal") _file.Remove(definition);
            _complete = true;
        }

        private ConfigEntry<T> BindCurrent<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            var entry = _file.Bind(section, key, defaultValue, description);
            if (_balance is not null && SettingsBalanceArchive.IsManaged(entry.Definition))
            {
                // A value on disk in the config wins. The archived string is used only when the
                // config file lacked the key, and it is converted to T with BepInEx's TOML
                // converter.
                if (!_saved.Contains(entry.Definition) && _balance.Values.TryGetValue(entry.Definition, out string? previous))
                    entry.Value = (T)TomlTypeConverter.ConvertToValue(previous, typeof(T));
                _balanceEntries[entry.Definition] = entry;
            }
            return entry;
        }

        /// <summary>
        /// This method and the two similar backup methods each copy the config once to their own
        /// named backup, keeping the first copy if one exists.
        /// </summary>
        internal void PreserveRecreationPriceMigration()
        {
            if (!File.Exists(_file.ConfigFilePath)) return;
            Directory.CreateDirectory(_backupDirectory);
            string backup = Path.Combine(_backupDirectory, Path.GetFileName(_file.ConfigFilePath) + ".before-recreation-price-0.99.3.bak");
            if (!File.Exists(backup)) File.Copy(_file.ConfigFilePath, backup, false);
        }

        internal void PreserveEntryPriceMigration()
        {
            if (!File.Exists(_file.ConfigFilePath)) return;
            Directory.CreateDirectory(_backupDirectory);
            string backup = Path.Combine(_backupDirectory, Path.GetFileName(_file.ConfigFilePath) + ".before-entry-prices-0.99.1.bak");
            if (!File.Exists(backup)) File.Copy(_file.ConfigFilePath, backup, false);
        }

        public T Retire<T>(string section, string key, T defaultValue)
        {
            // The first retired key with a saved value triggers one layout backup per
            // SettingsLayout instance.
            if (!_backedUp && HasSaved(section, key))
            {
                Directory.CreateDirectory(_backupDirectory);
                string backup = Path.Combine(_backupDirectory, Path.GetFileName(_file.ConfigFilePath) + ".before-layout-0.50.1.bak");
                if (!File.Exists(backup) && File.Exists(_file.ConfigFilePath)) File.Copy(_file.ConfigFilePath, backup, false);
                _backedUp = true;
            }
            // Binding the old location reads any value BepInEx loaded for it, or the given
            // default. Removing the entry afterwards keeps it from being written back.
            var entry = _file.Bind(section, key, defaultValue, $"Retired configuration location.");
            T value = entry.Value;
            _file.Remove(entry.Definition);
            return value;
        }

        private void PreserveGeneralMigration()
        {
            if (!File.Exists(_file.ConfigFilePath)) return;
            Directory.CreateDirectory(_backupDirectory);
            string backup = Path.Combine(_backupDirectory, Path.GetFileName(_file.ConfigFilePath) + ".before-general-settings.bak");
            if (!File.Exists(backup)) File.Copy(_file.ConfigFilePath, backup, false);
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            string newSection = Section(section, key);
            // Keys whose section does not change under Section bind directly, with no retiring or
            // backup.
            if (newSection == section) return BindCurrent(section, key, defaultValue, description);
            // Moves involving these sections first take a verified one-time copy of the config
            // file.
            if (File.Exists(_file.ConfigFilePath) && (section == "00 - Interface" || section == "00 - Music" || section == "00 - Developer" || newSection == "01 - Chat" || newSection == "02 - Dungeons" || newSection == "05 - Developer" || newSection == "06 - Economy"))
            {
                string original = Path.Combine(_backupDirectory, Path.GetFileName(_file.ConfigFilePath) + ".before-chat-order-0.106.2.bak");
                if (!File.Exists(original)) { Directory.CreateDirectory(_backupDirectory); File.Copy(_file.ConfigFilePath, original, false); if (File.ReadAllText(original) != File.ReadAllText(_file.ConfigFilePath)) throw new IOException("Beyond section migration original verification failed."); }
            }
            // These two keys can have three earlier homes. The saved value is preferred from "01 -
            // Dungeons", then "General", then the older Trial or Dungeons section. For example,
            // EntryWindowSeconds saved only under "General" makes wasGeneral true, so generalValue
            // is used.
            if ((key == "EntryWindowSeconds" || key == "ParticipantLimit") && newSection == "00 - General")
            {
                bool wasDungeons = HasSaved("01 - Dungeons", key), wasGeneral = HasSaved("General", key); string previousSection = key == "ParticipantLimit" ? "Dungeons" : "Trial";
                if (wasDungeons || wasGeneral || HasSaved(previousSection, key)) PreserveGeneralMigration();
                T trialValue = Retire(previousSection, key, defaultValue), generalValue = Retire("General", key, trialValue), dungeonValue = Retire("01 - Dungeons", key, trialValue);
                var migrated = BindCurrent(newSection, key, defaultValue, description);
                // The value is only copied when the new location has no saved value, in the config
                // or in the archive.
                if (!HasSaved(newSection, key)) migrated.Value = wasDungeons ? dungeonValue : wasGeneral ? generalValue : trialValue;
                return migrated;
            }
            T value = Retire(section, key, defaultValue); bool wasSaved = _saved.Contains(new ConfigDefinition(section, key));
            // Some current sections had an intermediate name, such as "01 - Dungeons" before "02 -
            // Dungeons". That older location is retired as well.
            string? fallback = newSection == "02 - Dungeons" ? "01 - Dungeons" : newSection == "06 - Economy" ? "02 - Economy" : newSection == "05 - Developer" ? "09 - Developer" : (newSection == "01 - Chat" && key == "Global chat shortcut") ? "03 - Interface" : null;
            if (fallback is not null && fallback != section)
            {
                T originalValue = Retire(fallback, key, value);
                // A value saved on disk under the intermediate name overrides the one read from
                // section. Its existence also counts as a saved legacy value.
                if (_saved.Contains(new ConfigDefinition(fallback, key))) { value = originalValue; wasSaved = true; }
            }
            var migratedEntry = BindCurrent(newSection, key, defaultValue, description);
            // The legacy value is copied when the new location is unsaved. It is also copied when
            // the new location exists only in the archive while an old location was on disk, so a
            // value on disk beats an archived one.
            if (!HasSaved(newSection, key) || (!_saved.Contains(migratedEntry.Definition) && wasSaved)) migratedEntry.Value = value;
            return migratedEntry;
        }

        /// <summary>
        /// The first matching rule wins, so order matters. "Global chat shortcut" under "00 -
        /// Interface" goes to "01 - Chat" before the generic Interface rule. Trial/CoinPool goes to
        /// Economy before the Trial floor rule. Unmatched names come back unchanged, which Bind
        /// treats as already current.
        /// </summary>
        internal static string Section(string section, string key)
        {
            if (key == "Global chat shortcut" && (section == "00 - Interface" || section == "03 - Interface")) return "01 - Chat";
            if (section == "Beyond Global Chat") return "01 - Chat";
            if (section == "00 - Interface") return "03 - Interface";
            if (section == "00 - Music") return "04 - Music";
            if (section == "00 - Developer" || section == "09 - Developer") return "05 - Developer";
            if (key == "EntryWindowSeconds" && (section == "Trial" || section == "General" || section == "01 - Dungeons")) return "00 - General";
            if (section == "Dungeons" && key == "ParticipantLimit") return "00 - General";
            if (section == "General" || section == "Dungeons" || section == "01 - Dungeons") return "02 - Dungeons";
            if (section == "01 - Economy" || section == "02 - Economy" || (section == "Trial" && key == "CoinPool")) return "06 - Economy";
            if (section == "Shared realm") return key == "RespawnSeconds" ? "90 - Recovery" : "03 - Shared realm";
            if (section == "Auric Enclave") return "04 - Auric Enclave";
            if (section == "Scaling") return "10 - Scaling";
            if (section == "Trial") return "20 - Floor 00 - Trial";
            // int.TryParse allows surrounding whitespace, so "Floor7" and "Floor 7" both become
            // "20 - Floor 07". A bare "Floor" parses nothing and stays unchanged.
            if (section.StartsWith("Floor", StringComparison.Ordinal) && int.TryParse(section.Substring(5), out int numbered)) return "20 - Floor " + numbered.ToString("00"); 
            if (section == "Shop") return "30 - Shop prices";
            if (section.StartsWith("Shop.Floor", StringComparison.Ordinal) && int.TryParse(section.Substring(10), out int stock)) return "31 - Shop floor " + stock.ToString("00");
            if (section == "Migration") return "99 - Internal";
            return section;
        }
        /// <summary>
        /// If balance cleanup was enabled but never completed, the file is not saved, so the config
        /// on disk keeps the entries that were not archived.
        /// </summary>
        public void Dispose() { _file.SaveOnConfigSet = _saveOnSet; if (!_requireCompletion || _complete) _file.Save(); }
    }

    internal static class SharedRealmSettings
    {
        /// <summary>
        /// This enum is the type for the retired ArchivedLandscape entry, so a saved enum name can
        /// be read before the entry is removed.
        /// </summary>
        private enum ArchivedLocation { CurrentBasin, Basin033, Basin034, Basin035, Basin036, Basin037, Basin038, OriginalRealm, BiomeShowcase }

        public static void Retire(SettingsLayout file)
        {
            // Retires the key under its given section and also under the section Section maps it
            // to. For example, "Shared realm"/"RespawnSeconds" is also retired from "90 -
            // Recovery".
            void Current<T>(string section, string key, T value)
            {
                file.Retire(section, key, value);
                string migrated = SettingsLayout.Section(section, key);
                if (migrated != section) file.Retire(migrated, key, value);
            }
            Current("Shared realm", "Enabled", true); Current("Shared realm", "MinimumCompletedFloor", 14); Current("Shared realm", "RespawnSeconds", 600); Current("Shared realm", "HealthMultiplier", 1.0f); Current("Shared realm", "DamageMultiplier", 1.0f); Current("Shared realm", "MaxLivingEnemies", 50);
            foreach (string retired in new[] { "LandscapePreview", "BasinPreview" }) Current("Shared realm", retired, true);
            foreach (string retired in new[] { "LegacyBasinPreview", "PreviousBasinPreview" }) Current("Shared realm", retired, false);
            Current("Shared realm", "ReviewBasinRevision", 0);
            file.Retire("90 - Recovery", "ArchivedLandscape", ArchivedLocation.CurrentBasin);
            // Integers 0 through 10 are cast to ConclaveKind to build each key name and default.
            // Section maps these keys to "04 - Auric Enclave", which is retired too.
            for (int coinfluence = 0; coinfluence < 11; coinfluence++) Current("Auric Enclave", "Bounty" + ((ConclaveKind)coinfluence), AuricEnclaveLayout.Bounty((ConclaveKind)coinfluence));
        }
    }
}
