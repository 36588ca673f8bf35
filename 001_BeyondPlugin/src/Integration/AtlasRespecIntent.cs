/*
 * Guards an Atlas respec payment with evidence on disk. Begin snapshots the inventory and writes a
 * per-transaction intent file plus active.json before payment. Result or Declined then writes a
 * matching result or declined file and stores a receipt string in the player's custom data.
 * Blocked treats active.json as unresolved until that receipt matches, so Begin refuses a second
 * respec while one is open. Result and Declined also write a completion fence under CompletedKey
 * and trim older receipts, and that fence must be checkpointed before Begin proceeds again.
 * NextCompletedRetirement and AuthorizeCompletedRetirement use the fence to offer older intent
 * records for retirement, one per call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Beyond.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Beyond.Plugin.Integration;

internal static class AtlasRespecIntent
{
    /// <summary>
    /// Serialized shape of both the intent file and active.json. ReadCompleted requires exactly
    /// nine fields, so adding a field here makes every new intent file fail that check.
    /// </summary>
    internal sealed class Intent
    {
        public int schema = 1;
        public string transaction = "";
        public string currency = "";
        public long character;
        public int cost;
        public string from = "";
        public string to = "";
        /// <summary>
        /// Target Atlas revision, taken from to.Revision by Begin; fences compare older records
        /// against it.
        /// </summary>
        public long revision;
        /// <summary>
        /// Base64 inventory snapshot taken before payment, which Declined compares exactly. It is
        /// capped at 3L &lt;&lt; 20 = 3,145,728 characters.
        /// </summary>
        public string inventoryBefore = "";
    }

    /// <summary>
    /// Custom-data key prefix, followed by the transaction id in N format. The value is the
    /// receipt, or the receipt prefixed with "declined|".
    /// </summary>
    private const string ReceiptPrefix = "mellarel.beyond.atlas.respec.";
    /// <summary>
    /// Custom-data key holding the completion fence, a four-field JSON object with schema,
    /// character, revision and id.
    /// </summary>
    private const string CompletedKey = "mellarel.beyond.atlas-respec.completed.v1";
    /// <summary>
    /// Set by PrepareCompletedFence and cleared once that player's checkpoint is durable. While it
    /// holds the player, Begin throws and CompletedFence reports no fence.
    /// </summary>
    private static Player _completedCheckpointOwner;
    /// <summary>
    /// Blocked's parse cache of active.json, keyed on its path and last UTC write time; Begin and
    /// DismissalCheckpointed reset it.
    /// </summary>
    private static string _cachedPath = "";
    private static DateTime _stamp;
    private static Intent _cached;
    /// <summary>
    /// Lazy scan of intent files for NextCompletedRetirement, kept across calls together with the
    /// player id and fence text it was started for.
    /// </summary>
    private static IEnumerator<string> _completedRecords;
    private static long _completedOwner;
    private static string _completedScanFence;
    /// <summary>
    /// Clears the pending-checkpoint mark only for the same player, but always drops Blocked's
    /// cache so the next check re-reads active.json.
    /// </summary>
    internal static void DismissalCheckpointed(Player player)
    { if (_completedCheckpointOwner == player) _completedCheckpointOwner = null; _cached = null; _cachedPath = ""; _stamp = default; }

    private static string Folder(Player player)
        => Path.Combine(BeyondDataPaths.Character(player.GetPlayerID()), "atlas-respec");

    /// <summary>
    /// Serializes the inventory through ZPackage to Base64, so two snapshots compare equal only
    /// when the saved bytes match.
    /// </summary>
    private static string Inventory(Player player)
    {
        ZPackage package = new();
        player.GetInventory().Save(package);
        return package.GetBase64();
    }

    /// <summary>
    /// Binds character, transaction, cost, currency and target hash into one string. For example,
    /// character 42 paying 500 Coins gives "1|42|&lt;id&gt;|500|Coins|&lt;to hash&gt;". Invariant
    /// culture keeps the digits identical on any locale, so stored receipts keep comparing equal.
    /// </summary>
    private static string Receipt(Intent intent) =>
        $"1|{intent.character.ToString(CultureInfo.InvariantCulture)}|{intent.transaction}|{intent.cost.ToString(CultureInfo.InvariantCulture)}|{intent.currency}|{intent.to}";

    /// <summary>
    /// Writes to path.tmp, flushes to disk, then swaps the file in. File.Replace keeps the previous
    /// file as path.bak, and File.Move handles a first write because Replace needs an existing
    /// target.
    /// </summary>
    private static void Write(string path, string text)
    {
        byte[] bytes = System.Text.Encoding.UTF8.GetBytes(text);
        string temporary = path + ".tmp";
        using (FileStream file = new(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
        { file.Write(bytes, 0, bytes.Length); file.Flush(true); }
        if (File.Exists(path))
            File.Replace(temporary, path, path + ".bak");
        else File.Move(temporary, path);
    }

    /// <summary>
    /// Returns true while active.json names a transaction whose receipt is absent or matches
    /// neither the accepted nor the declined form; with no active.json nothing is blocked. Corrupt,
    /// oversized or foreign evidence throws instead of returning false.
    /// </summary>
    internal static bool Blocked(Player player)
    {
        string path = Path.Combine(Folder(player), "active.json");
        if (!File.Exists(path)) return false;
        DateTime stamp = File.GetLastWriteTimeUtc(path);
        // Re-parses only when the path, the write time or the cache changed. Begin clears _cached
        // after rewriting, so a new file is read even if its write time equals the old stamp.
        if (_cachedPath != path || _stamp != stamp || _cached == null)
        {
            // 4L << 20 is 4,194,304 bytes, and the size check runs before any parsing.
            if (new FileInfo(path).Length > 4L << 20) throw new InvalidDataException("Atlas respec evidence exceeds its bound; retained.");
            using StreamReader file = File.OpenText(path);
            using JsonTextReader reader = new(file)
            { MaxDepth = 8, DateParseHandling = DateParseHandling.None };
            // Duplicate property names fail the load instead of letting the last value win.
            JObject document = JObject.Load(reader, new JsonLoadSettings { DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error });
            // A further successful Read means content follows the object, which is rejected.
            if (reader.Read()) throw new InvalidDataException("Trailing Atlas respec evidence; retained.");
            // TypeNameHandling.None and ignored metadata stop $type-style properties from steering
            // deserialization.
            Intent record = document.ToObject<Intent>(JsonSerializer.Create(new JsonSerializerSettings
            { TypeNameHandling = TypeNameHandling.None, MetadataPropertyHandling = MetadataPropertyHandling.Ignore, MaxDepth = 8 }));
            // The record must belong to this character and carry an N-format GUID, a positive
            // cost, a non-negative revision, 64-character hashes and a Coins or Eyes currency.
            if (record == null || record.schema != 1 || record.character != player.GetPlayerID()
                || !Guid.TryParseExact(record.transaction, "N", out _)
                || record.cost <= 0 || record.revision < 0 || record.from == null || record.to == null
                || record.inventoryBefore == null || record.from.Length != 64 || record.to.Length != 64
                || record.currency is not ("Coins" or "Eyes") || record.inventoryBefore.Length > 3L << 20)
                throw new InvalidDataException("Atlas respec evidence is unsupported or corrupt; retained.");
            _cached = record;
            _stamp = stamp;
            _cachedPath = path;
        }
        Intent intent = _cached;
        // Unblocked only when the stored receipt equals Receipt(intent) or "declined|" followed by
        // it.
        return !player.m_customData.TryGetValue(ReceiptPrefix + intent.transaction, out string current)
            || (current != Receipt(intent) && current != "declined|" + Receipt(intent));
    }
    /// <summary>
    /// Must be followed by Result or Declined for the same intent. Until one of them stores the
    /// receipt, Blocked keeps returning true and the next Begin throws.
    /// </summary>
    internal static Intent Begin(Player player, AtlasProgress from, AtlasProgress to,
        int cost, string currency)
    {
        if (_completedCheckpointOwner == player || Blocked(player))
            throw new InvalidOperationException("Atlas respec evidence is unresolved; no inventory replay.");
        // A fence that is present must be well-formed; a malformed one throws, so no new intent is
        // written.
        if (player.m_customData.TryGetValue(CompletedKey, out string completedJson))
        {
            if (completedJson.Length > 1024) throw new InvalidDataException("Atlas completion checkpoint is oversized; retained.");
            JObject completed = JObject.Parse(completedJson);
            if (completed.Count != 4 || (int?)completed["schema"] != 1 || (long?)completed["character"] != player.GetPlayerID()
                || completed["revision"]?.Type != JTokenType.Integer || (long)completed["revision"] < 0
                || !Guid.TryParseExact((string)completed["id"], "N", out _))
                throw new InvalidDataException("Atlas completion checkpoint is unsupported; retained.");
        }
        // The inventory snapshot is taken before any payment, and revision records the target
        // progress that later fences compare against.
        Intent intent = new()
        { character = player.GetPlayerID(), transaction = Guid.NewGuid().ToString("N"),
          currency = currency, cost = cost, from = from.Allocation.ContentHash,
          to = to.Allocation.ContentHash, revision = to.Revision,
          inventoryBefore = Inventory(player) };
        if (intent.inventoryBefore.Length > 3L << 20)
            throw new InvalidOperationException("Inventory evidence exceeds Atlas respec bound.");
        string folder = Folder(player); Directory.CreateDirectory(folder);
        string json = JsonConvert.SerializeObject(intent);
        // The per-transaction intent file is written before active.json, so active.json only names
        // a transaction after its intent file exists.
        Write(Path.Combine(folder, intent.transaction + "-intent.json"), json);
        Write(Path.Combine(folder, "active.json"), json);
        _cached = null;
        return intent;
    }

    /// <summary>
    /// Records a successful payment. The result file carries the after-inventory and receipt, the
    /// custom-data receipt unblocks Blocked, and the fence takes the intent's target revision.
    /// </summary>
    internal static void Result(Player player, Intent intent)
    {
        string after = Inventory(player);
        Write(Path.Combine(Folder(player), intent.transaction + "-result.json"),
            JsonConvert.SerializeObject(new { schema = 1, transaction = intent.transaction,
                character = intent.character, cost = intent.cost, currency = intent.currency,
                to = intent.to, inventoryAfter = after, receipt = Receipt(intent) }));
        player.m_customData[ReceiptPrefix + intent.transaction] = Receipt(intent);
        PrepareCompletedFence(player, intent.revision, intent.transaction);
    }

    /// <summary>
    /// Valid only while the inventory is still byte-identical to the snapshot; otherwise it throws
    /// and active.json keeps blocking. The fence uses the current saved Atlas revision rather than
    /// the intent's target. The checkpoint is saved here before CheckpointSucceeded clears the
    /// pending mark.
    /// </summary>
    internal static void Declined(Player player, Intent intent)
    {
        if (Inventory(player) != intent.inventoryBefore)
            throw new InvalidOperationException("PoV payment declined after an inventory change; evidence retained for recovery.");
        Write(Path.Combine(Folder(player), intent.transaction + "-declined.json"),
            "Native payment declined; exact inventory bytes unchanged.");
        player.m_customData[ReceiptPrefix + intent.transaction] = "declined|" + Receipt(intent);
        PrepareCompletedFence(player, AtlasCharacterSave.Get(player).Revision, intent.transaction);
        BankCharacterCheckpoint.Save(player);
        CheckpointSucceeded(player);
    }

    /// <summary>
    /// Marks the player as awaiting a checkpoint, prunes older receipts, then writes the fence
    /// naming current at the given revision.
    /// </summary>
    private static void PrepareCompletedFence(Player player, long revision,
        string current)
    {
        _completedCheckpointOwner = player;
        int remaining = 8;
        // ToArray snapshots the keys because the loop removes entries from the same dictionary. At
        // most 32 receipt keys are examined and at most 8 removed per call.
        foreach (string key in player.m_customData.Keys.Where(key => key.StartsWith(ReceiptPrefix, StringComparison.Ordinal)).Take(32).ToArray())
        {
            if (remaining == 0) break;
            string id = key.Substring(ReceiptPrefix.Length);
            // The current transaction's receipt and keys that are not GUIDs are never removed.
            if (id == current || !Guid.TryParseExact(id, "N", out _)) continue;
            try
            {
                Intent record = ReadCompleted(player, id, out _, out string receipt);
                // A receipt is dropped only when its completed record on disk is valid, older than
                // the new revision, and still equal to the stored value.
                if (record != null && record.revision < revision
                    && player.m_customData[key] == receipt)
                { player.m_customData.Remove(key); remaining--; }
            }
            catch (Exception) { }
        }
        player.m_customData[CompletedKey] = new JObject { ["schema"] = 1,
            ["character"] = player.GetPlayerID(), ["revision"] = revision,
            ["id"] = current }.ToString(Formatting.None);
    }

    /// <summary>
    /// Locally authoritative players are released at once; otherwise release waits for the callback
    /// passed to ServerCharacterOperations.AfterDurable. The owner check keeps a later fence for
    /// another player from being cleared.
    /// </summary>
    internal static void CheckpointSucceeded(Player player)
    {
        if (ServerCharacterOperations.LocalAuthority(player))
        { if (_completedCheckpointOwner == player) _completedCheckpointOwner = null; }
        else ServerCharacterOperations.AfterDurable(
            () => { if (_completedCheckpointOwner == player) _completedCheckpointOwner = null; });
    }

    /// <summary>
    /// Returns null unless the intent file exists, the three NoSidecars checks pass, and exactly
    /// one of the result or declined files exists. On success it outputs both file paths and the
    /// receipt that custom data should hold.
    /// </summary>
    private static Intent ReadCompleted(Player player, string id, out string[] paths,
        out string receipt)
    {
        string folder = Folder(player);
        string intentPath = Path.Combine(folder, id + "-intent.json");
        string resultPath = Path.Combine(folder, id + "-result.json");
        string declinedPath = Path.Combine(folder, id + "-declined.json");
        paths = Array.Empty<string>(); receipt = "";
        if (!File.Exists(intentPath) || !CompletedRecordRetirementFiles.NoSidecars(intentPath)
            || !CompletedRecordRetirementFiles.NoSidecars(resultPath) || !CompletedRecordRetirementFiles.NoSidecars(declinedPath)
            || File.Exists(resultPath) == File.Exists(declinedPath)) return null;
        CompletedRecordRetirementFiles.Guard(intentPath);
        JObject document = ReadDocument(intentPath);
        // Requires exactly nine fields with the expected JSON token types, so numbers stored as
        // strings or extra fields are rejected before ToObject.
        if (document.Count != 9
            || new[] { "schema", "character", "revision", "cost" }.Any(field => document[field]?.Type != JTokenType.Integer)
            || new[] { "transaction", "currency", "from", "to", "inventoryBefore" }.Any(field => document[field]?.Type != JTokenType.String)) return null;
        Intent record = document.ToObject<Intent>();
        if (record == null || record.schema != 1 || record.character != player.GetPlayerID()
            || record.transaction != id || !Guid.TryParseExact(id, "N", out _) || record.cost <= 0
            || record.revision < 0 || record.from?.Length != 64 || record.to?.Length != 64
            || record.currency is not ("Coins" or "Eyes")
            || record.inventoryBefore == null || record.inventoryBefore.Length > 3L << 20)
            return null;
        if (File.Exists(resultPath))
        {
            JObject result = ReadDocument(resultPath);
            // The result needs eight fields agreeing with the intent, including the receipt
            // recomputed from it.
            if (result.Count != 8 || (int?)result["schema"] != 1
                || (long?)result["character"] != record.character || (string)result["transaction"] != id
                || (int?)result["cost"] != record.cost || (string)result["currency"] != record.currency
                || (string)result["to"] != record.to || (string)result["receipt"] != Receipt(record)
                || result["inventoryAfter"]?.Type != JTokenType.String) return null;
            receipt = Receipt(record); paths = new[] { intentPath, resultPath };
        }
        else
        {
            CompletedRecordRetirementFiles.Guard(declinedPath);
            // The declined marker must be at most 256 bytes and exactly the sentence Declined
            // writes.
            if (new FileInfo(declinedPath).Length > 256
                || File.ReadAllText(declinedPath) != "Native payment declined; exact inventory bytes unchanged.") return null;
            receipt = "declined|" + Receipt(record); paths = new[] { intentPath, declinedPath };
        }
        return record;
    }

    /// <summary>
    /// Uses the same bounded, duplicate-rejecting, single-object parse as Blocked, but returns the
    /// raw JObject so callers can count fields.
    /// </summary>
    private static JObject ReadDocument(string path)
    {
        CompletedRecordRetirementFiles.Guard(path);
        if (new FileInfo(path).Length > 4L << 20)
            throw new InvalidDataException("Atlas completed record exceeds its bound; retained.");
        using StreamReader file = File.OpenText(path);
        using JsonTextReader reader = new(file)
        { MaxDepth = 8, DateParseHandling = DateParseHandling.None };
        JObject document = JObject.Load(reader, new JsonLoadSettings
        { DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error });
        if (reader.Read()) throw new InvalidDataException("Trailing Atlas completed record; retained.");
        return document;
    }

    /// <summary>
    /// Advances the scan by one intent file per call. A null result does not by itself mean the
    /// scan has finished, since skipped files also return null.
    /// </summary>
    internal static CompletedRecordRetirementFiles.Candidate NextCompletedRetirement(Player player)
    {
        player.m_customData.TryGetValue(CompletedKey, out string fenceText);
        // The scan restarts when the player changes, or once a finished scan sees different fence
        // text; with unchanged fence text, a finished scan stays finished.
        if (_completedOwner != player.GetPlayerID()
            || (_completedRecords == null && _completedScanFence != fenceText))
        { _completedRecords?.Dispose(); _completedRecords = null;
          _completedOwner = player.GetPlayerID(); _completedScanFence = fenceText;
          if (fenceText != null && Directory.Exists(Folder(player)))
              _completedRecords = Directory.EnumerateFiles(Folder(player), "*-intent.json").GetEnumerator(); }
        if (_completedRecords == null) return null;
        if (!_completedRecords.MoveNext())
        { _completedRecords.Dispose(); _completedRecords = null; return null; }
        string file = Path.GetFileName(_completedRecords.Current);
        string id = file.Substring(0, file.Length - "-intent.json".Length);
        // The file name minus "-intent.json" must be an N-format GUID.
        if (!Guid.TryParseExact(id, "N", out _) || fenceText == null || !CompletedFence(player, out var fence)) return null;
        Intent record = ReadCompleted(player, id, out string[] paths, out _);
        // A record becomes a candidate only if it is strictly older than the fence, is not the
        // fenced transaction, and has no receipt left in custom data.
        if (record == null || record.revision >= (long)fence["revision"]
            || id == (string)fence["id"] || player.m_customData.ContainsKey(ReceiptPrefix + id)) return null;
        return new CompletedRecordRetirementFiles.Candidate("atlas", id, fence, paths);
    }

    /// <summary>
    /// Rechecks a candidate against the current fence, whose revision must be at least the
    /// candidate's. Its paths must be exactly intent plus result or intent plus declined, with the
    /// other file absent.
    /// </summary>
    internal static bool AuthorizeCompletedRetirement(Player player,
        CompletedRecordRetirementFiles.Candidate candidate)
    {
        if (candidate.Kind != "atlas" || !Guid.TryParseExact(candidate.Id, "N", out _)
            || !CompletedFence(player, out var fence) || candidate.Fence["revision"]?.Type != JTokenType.Integer
            || (long?)candidate.Fence["character"] != player.GetPlayerID()
            || (long)fence["revision"] < (long)candidate.Fence["revision"]
            || candidate.Id == (string)fence["id"] || player.m_customData.ContainsKey(ReceiptPrefix + candidate.Id)) return false;
        string intentPath = Path.Combine(Folder(player), candidate.Id + "-intent.json");
        string resultPath = Path.Combine(Folder(player), candidate.Id + "-result.json");
        string declinedPath = Path.Combine(Folder(player), candidate.Id + "-declined.json");
        return CompletedRecordRetirementFiles.NoSidecars(intentPath) && CompletedRecordRetirementFiles.NoSidecars(resultPath) && CompletedRecordRetirementFiles.NoSidecars(declinedPath)
            && ((CompletedRecordRetirementFiles.ExactPaths(candidate, new[] { intentPath, resultPath }) && !File.Exists(declinedPath))
                || (CompletedRecordRetirementFiles.ExactPaths(candidate, new[] { intentPath, declinedPath }) && !File.Exists(resultPath)));
    }

    /// <summary>
    /// True only when the character is checkpointed, no fence is pending or blocked, and the saved
    /// Atlas revision has reached the fence revision. The fence's transaction must also be the one
    /// in active.json, with a valid completed record whose receipt matches custom data.
    /// </summary>
    private static bool CompletedFence(Player player, out JObject fence)
    {
        fence = new JObject();
        if ((!ServerCharacterOperations.LocalAuthority(player) && !ServerCharacterOperations.Ready(player))
            || _completedCheckpointOwner == player || AtlasCharacterSave.CheckpointRequired
            || !CharacterSave.Checkpointed || Blocked(player)
            || !player.m_customData.TryGetValue(CompletedKey, out string text)
            || text.Length > 1024) return false;
        fence = JObject.Parse(text);
        string id = (string)fence["id"] ?? "";
        if ((int?)fence["schema"] != 1 || (long?)fence["character"] != player.GetPlayerID()
            || fence["revision"]?.Type != JTokenType.Integer || (long)fence["revision"] < 0
            || !Guid.TryParseExact(id, "N", out _)
            || AtlasCharacterSave.Get(player).Revision < (long)fence["revision"]) return false;
        string active = Path.Combine(Folder(player), "active.json");
        // An active.json.tmp beside it is left by an unfinished Write, so no fence is reported.
        if (!File.Exists(active) || File.Exists(active + ".tmp")
            || (string)ReadDocument(active)["transaction"] != id
            || ReadCompleted(player, id, out _, out string receipt) == null
            || !player.m_customData.TryGetValue(ReceiptPrefix + id, out string current)
            || receipt != current) return false;
        return true;
    }
}
