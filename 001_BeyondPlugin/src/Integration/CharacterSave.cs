/*
 * Keeps one cached character account per process, parsed and strictly validated from the JSON
 * string stored under Key in the player's custom data. The parsed JObject is retained alongside
 * the typed account, so Write copies known fields back into it and leaves any other properties
 * intact. Get loads or returns the cache, Write persists it into custom data, and Commit adds a
 * bank checkpoint save. Reset and dismissal build merged JSON strings without touching the cache;
 * AssignReset installs a result. NativeLoaded drops the cache, and _checkpointRequired tracks
 * whether the stored text still awaits a confirmed checkpoint.
 */
using System;
using System.Globalization;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Beyond.Plugin.Integration
{
    internal static class CharacterSave
    {
        /// <summary>
        /// Custom-data key holding the account JSON; Get, Write, PrepareServerFence,
        /// ServerCheckpointed and AssignReset all read or write it.
        /// </summary>
        public const string Key = "mellarel.beyond.character.v1";
        public const string BankPrefix = "mellarel.beyond.bank.character.";
        /// <summary>
        /// Owner, profile, account and document form one cache that Get fills together and
        /// NativeLoaded clears together.
        /// </summary>
        private static Player _owner;
        private static PlayerProfile _profile;
        private static Beyond.Core.CharacterAccount _account;
        private static JObject _document;
        /// <summary>
        /// True while account text has been written to custom data but not yet confirmed saved;
        /// TryGetLocalBankBalance refuses to report a balance while it is set.
        /// </summary>
        private static bool _checkpointRequired;
        public static bool Checkpointed { get { return !_checkpointRequired; } }

        /// <summary>
        /// Never loads anything: it succeeds only for the cached owner with a valid account, and
        /// for a non-authoritative player only while the active profile is still the one cached at
        /// load.
        /// </summary>
        internal static bool TryGetLoadedAccount(Player player,
            out Beyond.Core.CharacterAccount account)
        {
            account = null;
            if (!ReferenceEquals(_owner, player) || (!ServerCharacterOperations.LocalAuthority(player)
                && _profile != Game.instance?.GetPlayerProfile()) || _account == null
                || !_account.Valid)
                return false;
            account = _account;
            return true;
        }

        /// <summary>
        /// Reports a balance only when networking and scene exist, the local player has a nonzero
        /// ID, is either authoritative or ready, has a loaded account, and has no pending
        /// checkpoint.
        /// </summary>
        internal static bool TryGetLocalBankBalance(out int balance)
        {
            balance = 0;
            if (ZNet.instance == null || ZNetScene.instance == null)
                return false;
            Player player = Player.m_localPlayer;
            if (player == null || player.GetPlayerID() == 0
                || (!ServerCharacterOperations.LocalAuthority(player)
                    && !ServerCharacterOperations.Ready(player))
                || !TryGetLoadedAccount(player, out Beyond.Core.CharacterAccount account)
                || _checkpointRequired)
                return false;
            balance = account.balance;
            return true;
        }

        public static Beyond.Core.CharacterAccount Get(Player player)
        {
            // A non-server session refuses a character carrying a saved server fence instead of
            // loading local records over it.
            if (!ServerCharacterOperations.Required
                && ServerCharacterOperations.SavedServerFence(player))
                throw new InvalidOperationException(
                    "This server character needs its compatible authenticated server connection. " +
                    "Local Beyond records were not imported.");
            PlayerProfile profile = Game.instance?.GetPlayerProfile();
            // Cache hit; the profile comparison is skipped for locally authoritative players,
            // matching TryGetLoadedAccount.
            if (_owner == player && _account != null
                && (ServerCharacterOperations.LocalAuthority(player) || _profile == profile))
                return _account;
            Beyond.Core.CharacterAccount account;
            JObject document;
            if (player.m_customData.TryGetValue(Key, out string value))
            {
                // Strings longer than 16384 characters are rejected before parsing; every throw in
                // this branch leaves the stored string untouched.
                if (value.Length > 16384)
                    throw new InvalidDataException("Beyond character data exceeds its bound; original retained.");
                document = JObject.Parse(value);
                // First-open identity must never be invented from absent
                // fields; that would reset an existing character to Zero.
                foreach (string marker in new[] { "schema", "epoch", "highest", "allowLegacyProgress", "balance", "revision" })
                    if (document[marker] == null)
                        throw new InvalidDataException("Incomplete Beyond character data; original retained.");
                // Type checks run before conversion so a value such as "balance": "5" is rejected
                // rather than coerced into a number.
                foreach (string marker in new[] { "schema", "highest", "balance", "revision" })
                    if (document[marker].Type != JTokenType.Integer)
                        throw new InvalidDataException("Invalid Beyond character number; original retained.");
                if (document["epoch"].Type != JTokenType.String || document["allowLegacyProgress"].Type != JTokenType.Boolean)
                    throw new InvalidDataException("Invalid Beyond character identity; original retained.");
                // fullReset and HighestRiftTier may be absent, but when present must have the
                // exact JSON type.
                if (document["fullReset"] != null && document["fullReset"].Type != JTokenType.Boolean)
                    throw new InvalidDataException("Invalid Beyond reset identity; original retained.");
                if (document["HighestRiftTier"] != null && document["HighestRiftTier"].Type != JTokenType.Integer)
                    throw new InvalidDataException("Invalid Rift tier progress; original retained.");
                // Ignores $type and other metadata properties and caps nesting at 32, so the
                // stored text can only fill the account's plain fields.
                var serializer = JsonSerializer.Create(new JsonSerializerSettings {
                    TypeNameHandling = TypeNameHandling.None,
                    MetadataPropertyHandling = MetadataPropertyHandling.Ignore,
                    MaxDepth = 32
                });
                account = document.ToObject<Beyond.Core.CharacterAccount>(serializer)
                    ?? throw new InvalidDataException("Missing Beyond character account.");
                // deaths and bossKills are optional; a present value of any non-integer type is
                // rejected.
                foreach (string marker in new[] { "deaths", "bossKills" })
                    if (document[marker] != null && document[marker].Type != JTokenType.Integer)
                        throw new InvalidDataException("Invalid character statistic; originals retained.");
                if (document["trackingSince"] != null
                    && document["trackingSince"].Type != JTokenType.String)
                    throw new InvalidDataException("Invalid tracking marker; originals retained.");
                // The account's own Valid check is the last gate before the cache is replaced.
                if (!account.Valid)
                    throw new InvalidDataException("Unsupported/corrupt Beyond character account; original retained.");
            }
            else
            {
                // With no stored account, the starting tier is the highest legacy "best" entry
                // whose key suffix parses as a long and whose value is an integer from 0 to 20;
                // entries of 3 and 7 give 7, and no usable entry gives -1.
                int best = -1;
                foreach (var entry in player.m_customData)
                    if (entry.Key.StartsWith("mellarel.beyond.best.", StringComparison.Ordinal)
                        && long.TryParse(entry.Key.Substring("mellarel.beyond.best.".Length), NumberStyles.Integer, CultureInfo.InvariantCulture, out _)
                        && int.TryParse(entry.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int tier) && tier >= 0 && tier <= 20)
                        best = Math.Max(best, tier);
                // A fresh empty document means Write later adds only the known fields.
                account = Beyond.Core.CharacterAccount.Create(best); document = new JObject();
            }
            // Only non-server characters archive their intent files for this player ID.
            if (!ServerCharacterOperations.Required)
                BeyondDataPaths.ArchiveCharacterIntents(player.GetPlayerID());
            // The cache is set before the tracking step, so Commit's Write calls back into Get and
            // hits this cache instead of reparsing.
            _owner = player; _profile = profile; _account = account; _document = document; _checkpointRequired = false;
            // An empty trackingSince marks the first tracked load; it is stamped with the UTC day
            // as yyyy-MM-dd.
            if (account.trackingSince.Length == 0)
            {
                account.trackingSince = DateTime.UtcNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                // If the bank checkpoint cannot save yet, the flag stays set until a later Commit,
                // and the local balance remains unreported until then.
                if (ServerCharacterOperations.LocalAuthority(player))
                {
                    _checkpointRequired = true;
                    // During startup Game.m_instance can be unavailable.
                    // Player.OnSpawned retries after the local host bank exists.
                    if (BankCharacterCheckpoint.CanSave(player)) Commit(player);
                }
                else
                {
                    // Defer registers the commit under "character-initialization"; when it returns
                    // false the commit runs immediately.
                    _checkpointRequired = true;
                    if (!ServerCharacterOperations.Defer(player,
                        "character-initialization", () => Commit(player)))
                        Commit(player);
                }
            }
            return account;
        }

        /// <summary>
        /// Loads through Get, so the first Write may parse and validate the stored string; the
        /// result is the retained document with each known field overwritten, stored in compact
        /// form.
        /// </summary>
        public static void Write(Player player)
        {
            var account = Get(player);
            if (!account.Valid) throw new InvalidDataException("Invalid Beyond account; previous native data retained.");
            // Math.Max only ever raises schema to 4, never lowers a higher value.
            if (ServerCharacterOperations.Required
                && ServerCharacterOperations.LocalCheckpointed(player))
                account.schema = Math.Max(account.schema, 4);
            _document["schema"] = account.schema; _document["epoch"] = account.epoch; _document["highest"] = account.highest;
            _document["allowLegacyProgress"] = account.allowLegacyProgress; _document["fullReset"] = account.fullReset;
            _document["HighestRiftTier"] = account.HighestRiftTier;
            _document["balance"] = account.balance; _document["revision"] = account.revision; _document["dismissedBefore"] = account.dismissedBefore;
            _document["deaths"] = account.deaths; _document["bossKills"] = account.bossKills;
            _document["trackingSince"] = account.trackingSince;
            player.m_customData[Key] = _document.ToString(Formatting.None);
        }

        /// <summary>
        /// The flag is set before writing, so if Write or Save throws it stays set and the account
        /// counts as unsaved.
        /// </summary>
        public static void Commit(Player player)
        {
            _checkpointRequired = true;
            Write(player);
            BankCharacterCheckpoint.Save(player);
            _checkpointRequired = false;
        }

        /// <summary>
        /// Any refused condition throws before anything is written; on success the account is
        /// written to custom data but left pending until a later checkpoint.
        /// </summary>
        internal static void ApplyMarketplaceDelta(Player player,
            string epoch, int before, long revision, int delta)
        {
            if (player != Player.m_localPlayer || !TryGetLoadedAccount(player, out Beyond.Core.CharacterAccount account)
                || !Checkpointed || !account.ApplyMarketplace(epoch, before, revision, delta))
                throw new InvalidOperationException(
                    "Marketplace account changed. No bank delta was authorized.");
            _checkpointRequired = true;
            Write(player);
        }

        /// <summary>
        /// Snapshots the stored string before Get and Write; if rewriting with schema at least 4
        /// changes the text, or no text existed, a checkpoint becomes pending, otherwise the flag
        /// is left as it was.
        /// </summary>
        internal static void PrepareServerFence(Player player)
        {
            if (!ServerCharacterOperations.Required
                || player != Player.m_localPlayer)
                throw new InvalidOperationException(
                    "A loaded server character is required for its reader fence.");
            player.m_customData.TryGetValue(Key, out string survivedAccount);
            var account = Get(player);
            account.schema = Math.Max(account.schema, 4);
            Write(player);
            // Compare the character's strict serialization, not its retained
            // intent lineage.
            if (player.m_customData[Key] != survivedAccount)
                _checkpointRequired = true;
        }

        /// <summary>
        /// Clears the pending flag only when the confirmed text equals both the stored string and
        /// the retained document exactly, so a confirmation of older text cannot clear a newer
        /// write.
        /// </summary>
        internal static void ServerCheckpointed(Player player,
            string savedAccount)
        {
            if (!ReferenceEquals(_owner, player)
                || _profile != Game.instance?.GetPlayerProfile()
                || _document == null
                || !player.m_customData.TryGetValue(Key, out string current)
                || current != savedAccount
                || _document.ToString(Formatting.None) != savedAccount)
                return;
            _checkpointRequired = false;
        }

        /// <summary>
        /// Overlays the current account on a clone of the document, with arrays replaced and Valid
        /// dropped, and applies ResetAll; the cache and custom data are not changed, and a refused
        /// reset throws.
        /// </summary>
        internal static string PrepareReset(Player player,
            string epoch, long revision, string nextEpoch)
        {
            var merged = JObject.FromObject(Get(player));
            var document = (JObject)_document.DeepClone();
            merged.Remove("Valid");
            document.Merge(merged, new JsonMergeSettings {
                MergeArrayHandling = MergeArrayHandling.Replace
            });
            var account = document.ToObject<Beyond.Core.CharacterAccount>();
            if (!account.ResetAll(epoch, revision, nextEpoch,
                DateTime.UtcNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)))
                throw new InvalidOperationException(
                    "Beyond progress changed. Reopen the reset warning.");
            merged = JObject.FromObject(account);
            merged.Remove("Valid");
            document.Merge(merged);
            return document.ToString(Formatting.None);
        }

        /// <summary>
        /// Installs the given JSON as both cache and stored text without validating it, leaving a
        /// checkpoint pending.
        /// </summary>
        internal static void AssignReset(Player player, string json)
        {
            _document = JObject.Parse(json);
            _account = _document.ToObject<Beyond.Core.CharacterAccount>();
            _owner = player;
            _profile = Game.instance?.GetPlayerProfile();
            _checkpointRequired = true;
            player.m_customData[Key] = json;
        }

        /// <summary>
        /// The revision is raised to the larger of the migration fence and the recovery floor; host
        /// 5, fence 8 and floor 6 give 8.
        /// </summary>
        internal static string PrepareDismissal(Player player, long hostRevision)
        {
            hostRevision = Math.Max(hostRevision, LocalMigrationFence(player));
            hostRevision = Math.Max(hostRevision,
                CharacterIntentRecovery.DismissalFloor(
                    BeyondDataPaths.Character(player.GetPlayerID())));
            // Dismissal can arrive during gameplay. Merge fields written by
            // the still-open native save rather than overwrite on follow-up.
            Write(player);
            var document = (JObject)_document.DeepClone();
            var account = document.ToObject<Beyond.Core.CharacterAccount>();
            if (!account.DismissTransactions(hostRevision))
                throw new InvalidOperationException(
                    "Beyond account cannot advance its recovery revision.");
            var merged = JObject.FromObject(account);
            merged.Remove("Valid");
            document.Merge(merged, new JsonMergeSettings {
                MergeArrayHandling = MergeArrayHandling.Replace
            });
            return document.ToString(Formatting.None);
        }

        /// <summary>
        /// For server characters the fence is 0, so any non-negative dismissedBefore counts as
        /// current.
        /// </summary>
        internal static bool DismissalFenceCurrent(Player player)
        {
            return Get(player).dismissedBefore >= LocalMigrationFence(player);
        }

        /// <summary>
        /// Returns the profile store's required dismissal fence for local characters.
        /// </summary>
        private static long LocalMigrationFence(Player player)
        {
            // Server characters use the server's separate startup migration.
            return ServerCharacterOperations.Required
                ? 0L
                : ProfileDataStore.RequiredDismissalFence(
                    BeyondDataPaths.Root, player.GetPlayerID());
        }

        /// <summary>
        /// Drops the cache only for its owner, so the next Get reparses the natively loaded text;
        /// other players leave it untouched.
        /// </summary>
        internal static void NativeLoaded(Player player)
        {
            if (!ReferenceEquals(_owner, player))
                return;
            _owner = null;
            _profile = null;
            _account = null;
            _document = null;
            _checkpointRequired = false;
        }
    }
}
