/*
 * Moves BepInEx settings from older section names into a numbered layout. When balance cleanup is
 * enabled, it also keeps selected balance settings in a separate JSON state file instead of the
 * user config. SettingsLayout records which keys the config file on disk literally contains. Each
 * Bind then normalises the section, reads and removes any retired locations, binds the new one,
 * and seeds it from the most specific saved source. CompleteBalanceCleanup archives managed
 * entries and strips them from the config. One-time backups of the config are taken before
 * migrations.
 */
using BepInEx.Configuration;
using Newtonsoft.Json.Linq;

namespace Beyond.Plugin;

/// <summary>
/// Holds archived balance values keyed by normalised definition, kept as serialized strings until a
/// matching entry is bound.
/// </summary>
internal sealed class SettingsBalanceArchive
{
    /// <summary>
    /// This 1 MiB cap applies both to the file read and to the text Save writes.
    /// </summary>
    private const int MaximumBytes = 1024 * 1024;
    private readonly string _path;
    internal readonly Dictionary<ConfigDefinition, string> Values = [];
    internal SettingsBalanceArchive(string path)
    {
        _path = path;
        // A missing state file means an empty archive. A lone .bak is refused because Save leaves
        // that shape if it stops between creating the backup and moving the new file into place.
        if (!File.Exists(path))
        {
            if (File.Exists(path + ".bak"))
                throw new InvalidDataException("Beyond balance state is missing; retained backup requires recovery.");
            return;
        }
        if (new FileInfo(path).Length > MaximumBytes)
            throw new InvalidDataException("Beyond balance state is oversized.");
        // Duplicate property names are rejected, so a repeated key cannot silently replace an
        // earlier one.
        JObject document = JObject.Parse(File.ReadAllText(path), new JsonLoadSettings
        { DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error });
        // Exactly two properties are accepted: schema, set to 1 or 2, and values, with at most
        // 2048 entries. Save always writes schema 2.
        if (document.Count != 2 || document["schema"] is not { Type: JTokenType.Integer }
            || ((int)document["schema"] != 1 && (int)document["schema"] != 2)
            || document["values"] is not JArray values || values.Count > 2048)
            throw new InvalidDataException("Unsupported Beyond balance state; original retained.");
        foreach (JToken token in values)
        {
            if (token is not JObject entry || entry.Count != 3 || entry["section"] is not { Type: JTokenType.String }
                || entry["key"] is not { Type: JTokenType.String } || entry["value"] is not { Type: JTokenType.String })
                throw new InvalidDataException("Invalid Beyond balance state entry.");
            string section = (string)entry["section"]!, key = (string)entry["key"]!;
            // Stored sections are normalised, so a schema 1 entry under Scaling lands in 10 -
            // Scaling. If an entry is unmanaged after normalisation, or collides with an earlier
            // one, the whole load fails.
            ConfigDefinition definition = new(SettingsLayout.Section(section, key), key);
            if (!IsManaged(definition) || !Values.TryAdd(definition, (string)entry["value"]!))
                throw new InvalidDataException("Unknown or duplicate Beyond balance state entry.");
        }
    }

    /// <summary>
    /// Expects normalised section names, so a definition in Scaling is not managed but one in 10 -
    /// Scaling is.
    /// </summary>
    internal static bool IsManaged(ConfigDefinition definition)
    {
        string section = definition.Section, key = definition.Key;
        return section is "99 - Internal" or "06 - Economy" or "10 - Scaling"
            or "30 - Shop prices" or "33 - Shop Trophies"
            || section.StartsWith("20 - Floor ", StringComparison.Ordinal)
            || section.StartsWith("31 - Shop floor ", StringComparison.Ordinal)
            || section.StartsWith("32 - Shop ", StringComparison.Ordinal)
            || section == "Astral Rifts" && key == "ShrineChance"
            || section == "02 - Dungeons" && key is "MaxConcurrentInstances" or "MaxLivingEnemiesPerInstance";
    }

    /// <summary>
    /// Every archived key must still have a bound entry, so the archive never drops a value it
    /// cannot write back. Sorting by section and then key gives deterministic text, which lets an
    /// unchanged archive be detected by a plain string comparison and skipped.
    /// </summary>
    internal void Save(IReadOnlyDictionary<ConfigDefinition, ConfigEntryBase> entries)
    {
        foreach (ConfigDefinition definition in Values.Keys)
            if (!entries.ContainsKey(definition))
                throw new InvalidDataException("Unrecognized retained Beyond balance setting; original retained.");
        JArray values = [];
        List<ConfigDefinition> ordered = new(entries.Keys);
        ordered.Sort((left, right) => string.CompareOrdinal(left.Section, right.Section) is 0
            ? string.CompareOrdinal(left.Key, right.Key) : string.CompareOrdinal(left.Section, right.Section));
        foreach (ConfigDefinition definition in ordered)
            values.Add(new JObject { ["section"] = definition.Section, ["key"] = definition.Key,
                ["value"] = entries[definition].GetSerializedValue()! });
        string serialized = new JObject { ["schema"] = 2, ["values"] = values }.ToString();
        if (System.Text.Encoding.UTF8.GetByteCount(serialized) > MaximumBytes)
            throw new InvalidDataException("Beyond balance state is oversized.");
        if (File.Exists(_path) && File.ReadAllText(_path) == serialized) return;
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        // New content goes to a .tmp file that is flushed to disk and read back before it replaces
        // anything.
        string temporary = _path + ".tmp";
        byte[] bytes = new System.Text.UTF8Encoding(false).GetBytes(serialized);
        using (FileStream stream = new(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            stream.Write(bytes, 0, bytes.Length);
            stream.Flush(true);
        }
        if (File.ReadAllText(temporary) != serialized)
            throw new IOException("Beyond balance state verification failed.");
        // File.Replace moves the temporary file into place and keeps the previous state as .bak.
        if (File.Exists(_path))
            File.Replace(temporary, _path, _path + ".bak");
        else
        {
            // On a first save the backup is created from the new content before the move.
            // File.Copy does not overwrite here, so a .bak already left at this path makes it
            // throw.
            File.Copy(temporary, _path + ".bak");
            if (File.ReadAllText(_path + ".bak") != serialized)
                throw new IOException("Beyond balance recovery copy verification failed.");
            File.Move(temporary, _path);
        }
        if (File.ReadAllText(_path) != serialized)
            throw new IOException("Beyond balance state commit verification failed.");
    }
}

/// <summary>
/// The constructor turns off save-on-set so that the many binds and removals do not each rewrite
/// the file, so an instance must be disposed once binding is done.
/// </summary>
internal sealed class SettingsLayout : IDisposable
{
    private readonly ConfigFile file;
    private readonly bool saveOnSet;
    private readonly string backupDirectory;
    /// <summary>
    /// Holds the section and key pairs written in the config file when this instance was created,
    /// under their original names; retiring or removing entries never changes it.
    /// </summary>
    private readonly HashSet<ConfigDefinition> _saved = [];
    /// <summary>
    /// Once Retire has taken the layout backup, this stays set so later retirements skip the file
    /// checks.
    /// </summary>
    private bool backedUp;
    private SettingsBalanceArchive? balance;
    private bool _requireCompletion;
    private bool _complete;
    private bool _developerControls;
    private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _balanceEntries = [];

    public SettingsLayout(ConfigFile file, string backupDirectory)
    {
        this.file = file;
        this.backupDirectory = backupDirectory;
        string section = "";
        // The file is read by hand because a bound entry cannot show whether its value was saved
        // or defaulted. Comments, lines before the first [section] header, and lines without a key
        // before '=' are ignored.
        if (System.IO.File.Exists(file.ConfigFilePath))
        {
            foreach (string raw in System.IO.File.ReadAllLines(file.ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.StartsWith("#", StringComparison.Ordinal)) continue;
                if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                {
                    section = line[1..^1].Trim();
                    continue;
                }
                int separator = line.IndexOf('=');
                if (section.Length > 0 && separator > 0) _saved.Add(new ConfigDefinition(section, line[..separator].Trim()));
            }
        }
        saveOnSet = file.SaveOnConfigSet;
        file.SaveOnConfigSet = false;
    }

    /// <summary>
    /// A value counts as saved under the raw section, under its normalised form, or in the archive
    /// under the normalised form.
    /// </summary>
    public bool HasSaved(string section, string key)
        => _saved.Contains(new ConfigDefinition(section, key))
            || _saved.Contains(new ConfigDefinition(Section(section, key), key))
            || balance?.Values.ContainsKey(new ConfigDefinition(Section(section, key), key)) is true;

    /// <summary>
    /// Must run before the managed settings are bound, since BindCurrent consults the archive only
    /// once it is set; a corrupt or refused state file throws here.
    /// </summary>
    internal void EnableBalanceCleanup(string statePath, bool developerControls)
    {
        _requireCompletion = true;
        _developerControls = developerControls;
        balance = new(statePath);
    }

    /// <summary>
    /// The order protects values. The config is first copied once to a verified backup, then the
    /// archive is saved, and only then are entries removed from the config, so a failed archive
    /// save leaves them in place. With developer controls on, only 99 - Internal entries leave the
    /// config.
    /// </summary>
    internal void CompleteBalanceCleanup()
    {
        if (balance is null) throw new InvalidOperationException("Balance cleanup is not initialized.");
        string original = Path.Combine(backupDirectory,
            Path.GetFileName(file.ConfigFilePath) + ".before-player-settings-0.106.0.bak");
        if (File.Exists(file.ConfigFilePath) && !File.Exists(original))
        {
            Directory.CreateDirectory(backupDirectory);
            File.Copy(file.ConfigFilePath, original);
            if (File.ReadAllText(original) != File.ReadAllText(file.ConfigFilePath))
                throw new IOException("Beyond settings original verification failed.");
        }
        // Entries the config no longer contains are dropped before saving. If one of them still
        // has an archived value, Save then throws.
        foreach (ConfigDefinition definition in new List<ConfigDefinition>(_balanceEntries.Keys))
            if (!file.ContainsKey(definition)) _balanceEntries.Remove(definition);
        balance.Save(_balanceEntries);
        foreach (ConfigDefinition definition in _balanceEntries.Keys)
            if (!_developerControls || definition.Section == "99 - Internal") file.Remove(definition);
        _complete = true;
    }

    /// <summary>
    /// A value written in the config file wins over the archived one, which is applied only when
    /// the file lacks the key. Every managed entry is tracked for the final save, whether or not it
    /// was archived.
    /// </summary>
    private ConfigEntry<T> BindCurrent<T>(string section, string key, T defaultValue, ConfigDescription description)
    {
        ConfigEntry<T> entry = file.Bind(section, key, defaultValue, description);
        if (balance is not null && SettingsBalanceArchive.IsManaged(entry.Definition))
        {
            if (!_saved.Contains(entry.Definition)
                && balance.Values.TryGetValue(entry.Definition, out string? hidden))
                entry.Value = (T)TomlTypeConverter.ConvertToValue(hidden, typeof(T))!;
            _balanceEntries[entry.Definition] = entry;
        }
        return entry;
    }

    /// <summary>
    /// One-time copy of the config before this migration. An existing backup is kept, so repeated
    /// runs never replace the first copy; the same pattern follows below.
    /// </summary>
    internal void PreserveRecreationPriceMigration()
    {
        if (!File.Exists(file.ConfigFilePath)) return;
        Directory.CreateDirectory(backupDirectory);
        string backup = Path.Combine(backupDirectory,
            Path.GetFileName(file.ConfigFilePath) + ".before-recreation-price-0.99.3.bak");
        if (!File.Exists(backup)) File.Copy(file.ConfigFilePath, backup, false);
    }

    internal void PreserveEntryPriceMigration()
    {
        if (!File.Exists(file.ConfigFilePath)) return;
        Directory.CreateDirectory(backupDirectory);
        string backup = Path.Combine(backupDirectory,
            Path.GetFileName(file.ConfigFilePath) + ".before-entry-prices-0.99.1.bak");
        if (!File.Exists(backup)) File.Copy(file.ConfigFilePath, backup, false);
    }

    /// <summary>
    /// Binding the old definition picks up any value still left in the file, or defaultValue when
    /// there is none, and Remove then deletes that location. The first retirement of a saved key
    /// copies the config to the layout backup.
    /// </summary>
    public T Retire<T>(string section, string key, T defaultValue)
    {
        if (!backedUp && HasSaved(section, key) && File.Exists(file.ConfigFilePath))
        {
            Directory.CreateDirectory(backupDirectory);
            string backup = Path.Combine(backupDirectory,
                Path.GetFileName(file.ConfigFilePath) + ".before-layout-0.50.1.bak");
            if (!File.Exists(backup)) File.Copy(file.ConfigFilePath, backup, false);
            backedUp = true;
        }

        ConfigEntry<T> old = file.Bind(section, key, defaultValue, "Retired configuration location.");
        T value = old.Value;
        file.Remove(old.Definition);
        return value;
    }

    private void PreserveGeneralMigration()
    {
        if (!File.Exists(file.ConfigFilePath)) return;
        Directory.CreateDirectory(backupDirectory);
        string backup = Path.Combine(backupDirectory,
            Path.GetFileName(file.ConfigFilePath) + ".before-general-settings.bak");
        if (!File.Exists(backup)) File.Copy(file.ConfigFilePath, backup, false);
    }

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        => Bind(section, key, defaultValue, new ConfigDescription(description));

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
    {
        // Sections that need no move bind directly; every other path retires the old location
        // first.
        string target = Section(section, key);
        if (target == section) return BindCurrent(section, key, defaultValue, description);

        // The first section move preserves an unnormalised copy of the original file.
        if (System.IO.File.Exists(file.ConfigFilePath)
            && (section is "00 - Interface" or "00 - Music" or "00 - Developer"
                || target is "01 - Chat" or "02 - Dungeons" or "05 - Developer" or "06 - Economy"))
        {
            string original = System.IO.Path.Combine(backupDirectory,
                System.IO.Path.GetFileName(file.ConfigFilePath) + ".before-chat-order-0.106.2.bak");
            if (!System.IO.File.Exists(original))
            {
                System.IO.Directory.CreateDirectory(backupDirectory);
                System.IO.File.Copy(file.ConfigFilePath, original, false);
                if (System.IO.File.ReadAllText(original) != System.IO.File.ReadAllText(file.ConfigFilePath))
                    throw new System.IO.IOException("Beyond section migration original verification failed.");
            }
        }

        // These two keys were spread over three legacy sections. When the new key is not yet
        // saved, the priority is 01 - Dungeons, then General, then the trial section, whose value
        // is also the default for the other two. ParticipantLimit saved as 6 under Dungeons and 8
        // under General gives 8.
        if ((key is "EntryWindowSeconds" or "ParticipantLimit")
            && target == "00 - General")
        {
            bool savedGeneralCounterpart = HasSaved("01 - Dungeons", key);
            bool savedGeneral = HasSaved("General", key);
            string trialSection = key is "ParticipantLimit" ? "Dungeons" : "Trial";
            if (savedGeneralCounterpart || savedGeneral || HasSaved(trialSection, key))
                PreserveGeneralMigration();
            T oldTrial = Retire(trialSection, key, defaultValue);
            T generalLegacy = Retire("General", key, oldTrial);
            T dungeonLegacy = Retire("01 - Dungeons", key, oldTrial);
            ConfigEntry<T> general = BindCurrent(target, key, defaultValue, description);
            if (!HasSaved(target, key))
                general.Value = savedGeneralCounterpart ? dungeonLegacy
                    : savedGeneral ? generalLegacy : oldTrial;
            return general;
        }

        // The value starts as the caller's old-section value, or defaultValue when it was never
        // saved.
        T value = Retire(section, key, defaultValue);
        bool savedInOldSection = _saved.Contains(new ConfigDefinition(section, key));

        // A value explicitly saved in the older source section owns the upgrade.
        string? sourceSection = target switch
        {
            "02 - Dungeons" => "01 - Dungeons",
            "06 - Economy" => "02 - Economy",
            "05 - Developer" => "09 - Developer",
            "01 - Chat" when key == "Global chat shortcut" => "03 - Interface",
            _ => null,
        };
        // The legacy source is consulted only when it differs from the caller's section. For
        // example, Bind(General, X) targets 02 - Dungeons, so 01 - Dungeons.X is retired too and,
        // if saved there, replaces the General value.
        if (sourceSection is not null && sourceSection != section)
        {
            T legacy = Retire(sourceSection, key, value);
            if (_saved.Contains(new ConfigDefinition(sourceSection, key)))
            {
                value = legacy;
                savedInOldSection = true;
            }
        }

        ConfigEntry<T> entry = BindCurrent(target, key, defaultValue, description);
        // The migrated value is applied when the target is saved nowhere, or when the target is
        // missing from the file while the old section was saved there; so a value written in the
        // old file beats an archived one.
        if (!HasSaved(target, key)
            || !_saved.Contains(entry.Definition) && savedInOldSection)
            entry.Value = value;
        return entry;
    }

    /// <summary>
    /// Arms are tried in order, so the key-specific arms (Global chat shortcut, EntryWindowSeconds,
    /// ParticipantLimit, Trial CoinPool) must stay above the broader ones. Floor7 or Floor 7
    /// becomes 20 - Floor 07, and Shop.Floor2 becomes 31 - Shop floor 02, while a bare Floor fails
    /// the parse and stays unchanged. Numbered sections come back unchanged, except Global chat
    /// shortcut in 03 - Interface, which moves to 01 - Chat.
    /// </summary>
    internal static string Section(string section, string key) => key switch
    {
        "Global chat shortcut" when section is "00 - Interface" or "03 - Interface" => "01 - Chat",
        _ when section == "Beyond Global Chat" => "01 - Chat",
        _ when section == "00 - Interface" => "03 - Interface",
        _ when section == "00 - Music" => "04 - Music",
        _ when section is "00 - Developer" or "09 - Developer" => "05 - Developer",
        "EntryWindowSeconds" when section is "Trial" or "General" or "01 - Dungeons" => "00 - General",
        "ParticipantLimit" when section == "Dungeons" => "00 - General",
        _ when section is "General" or "Dungeons" or "01 - Dungeons" => "02 - Dungeons",
        _ when section is "01 - Economy" or "02 - Economy"
            || section == "Trial" && key == "CoinPool" => "06 - Economy",
        _ when section == "Shared realm" => key == "RespawnSeconds"
            ? "90 - Recovery" : "03 - Shared realm",
        _ when section == "Auric Enclave" => "04 - Auric Enclave",
        _ when section == "Scaling" => "10 - Scaling",
        _ when section == "Trial" => "20 - Floor 00 - Trial",
        _ when section.StartsWith("Floor", StringComparison.Ordinal)
            && int.TryParse(section[5..], out int floor) => "20 - Floor " + floor.ToString("00"),
        _ when section == "Shop" => "30 - Shop prices",
        _ when section.StartsWith("Shop.Floor", StringComparison.Ordinal)
            && int.TryParse(section[10..], out int floor) => "31 - Shop floor " + floor.ToString("00"),
        _ when section == "Migration" => "99 - Internal",
        _ => section,
    };

    /// <summary>
    /// Restores the original save-on-set behaviour and saves the configuration
    /// unless a required balance cleanup has not completed.
    /// </summary>
    public void Dispose()
    {
        file.SaveOnConfigSet = saveOnSet;
        // When cleanup was enabled but CompleteBalanceCleanup has not finished, nothing is saved,
        // so values taken from the archive into memory are not written into the config file.
        if (!_requireCompletion || _complete) file.Save();
    }
}
