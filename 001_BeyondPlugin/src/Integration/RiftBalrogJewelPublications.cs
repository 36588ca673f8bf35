/*
 * Replays the journal entries for one rift's Balrog jewel reward and throws InvalidDataException
 * at the first entry that breaks the expected sequence. Bind fixes the run context once. Track
 * then needs the boss death for the bound actor, followed by started, rolled, three intents, three
 * publications and completed, each checked against the state earlier entries left. The fields keep
 * death details, rolled prefab names, payload hashes and the native item ids already published.
 * Unresolved reports a start without completion, and PendingItems reports how many intent hashes
 * are recorded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Diagnostics.CodeAnalysis;
using Beyond.Core;

namespace Beyond.Plugin.Integration;

[SuppressMessage("Performance", "CA1861:Avoid constant arrays as arguments", Justification = "Independent journal shapes need authoritative field arrays.")]
internal sealed class RiftBalrogJewelPublications
{
    /// <summary>
    /// Upper bound on the decoded item payload carried by an intent entry.
    /// </summary>
    internal const int MaximumItemBytes = 4096;
    private string _run = "";
    private string _layout = "";
    private string _encounters = "";
    private string _snapshot = "";
    private string _identity = "";
    /// <summary>
    /// _intents and _published count the entries accepted so far, and each also gives the next
    /// expected index.
    /// </summary>
    private int _slot, _tier, _actor, _intents, _published;
    private long _room, _bossUser, _credit;
    private uint _bossId;
    private bool _bound, _seen, _complete, _bloodmist;
    private bool _deathSeen, _deathEligible;
    private JObject _deathPosition;
    private string[] _items, _hashes;
    /// <summary>
    /// Each (user, id) pair from published entries; adding the same pair again is rejected.
    /// </summary>
    private readonly HashSet<(long, uint)> _native = [];
    internal bool Unresolved => _seen && !_complete;
    /// <summary>
    /// Zero before any roll and again after completion, when the hash array is dropped.
    /// </summary>
    internal int PendingItems => _hashes?.Count(hash => hash != null) ?? 0;

    /// <summary>
    /// Binding is allowed once; a second call or any out-of-range argument throws.
    /// </summary>
    internal void Bind(int schema, string run, long room, int slot, string layout,
        string encounters, string snapshot, int tier, int actor)
    {
        // The room must decode to an intents flag of 0 or 1 and a level ending in 9, such as 19 or
        // 29; the tier must be 11 or 12.
        if (_bound || schema != 6 || !ServerCharacterCheckpointState.GuidIdentity(run) ||
            !EndlessRiftStreamPlanner.TryDecode(room, out long level, out int intents) || intents is < 0 or > 1 ||
            level is < 9 or > 2305843009213693950L || level % 10 != 9 ||
            slot is < 0 or >= 4 || !RecreationCommit.Digest(layout) ||
            !RecreationCommit.Digest(encounters) || !RecreationCommit.Digest(snapshot) ||
            tier is < 11 or > 12 || actor is < 0 or >= 2000) throw Invalid();
        _run = run; _room = room; _slot = slot; _layout = layout; _encounters = encounters;
        _snapshot = snapshot; _tier = tier; _actor = actor; _bound = true;
    }

    internal void Track(string kind, JObject value, int journalSchema)
    {
        // A death for another actor, or one seen before binding, falls through and is ignored
        // because its kind lacks the jewel prefix.
        if (kind == "death" && _bound && journalSchema == 6 && Integer(value, "actor") == _actor)
        {
            // Only one death per bound actor is accepted, and its encounters and room must match
            // Bind.
            if (_deathSeen || Text(value, "encounters") != _encounters || Integer(value, "logicalRoom") != _room)
                throw Invalid();
            long user = Integer(value, "user"), id = Integer(value, "id");
            if (user == 0 || id <= 0 || id > uint.MaxValue ||
                value["lootPosition"] is not JObject droppedLoot) throw Invalid();
            _deathSeen = true; _bossUser = user; _bossId = (uint)id;
            _credit = Integer(value, "credit"); _bloodmist = Bool(value, "activeDeathProof");
            _deathPosition = (JObject)droppedLoot.DeepClone();
            // Eligibility needs a loot proof, no cheat flag, non-zero credit and a position valid
            // for the bound slot; without it, started throws.
            _deathEligible = Bool(value, "lootProof") && !Bool(value, "lootCheated") && _credit != 0 && Position(droppedLoot);
            return;
        }
        if (!kind.StartsWith("balrog-jewels-", StringComparison.Ordinal)) return;
        // Jewel entries before binding, after completion or with another schema throw.
        if (!_bound || journalSchema != 6 || _complete || Integer(value, "schema") != 1) throw Invalid();
        string identity = Text(value, "identity");
        if (!ServerCharacterCheckpointState.GuidIdentity(identity)) throw Invalid();
        // Every entry after started must carry the identity that started recorded.
        if (kind != "balrog-jewels-started" && (!_seen || identity != _identity)) throw Invalid();
        switch (kind)
        {
        case "balrog-jewels-started":
        {
            Fields(value, "schema", "identity", "run", "layout", "encounters", "snapshot", "actor", "user", "serial", "credit", "cheated", "position", "tier", "activeDeathProof", "bloodmist");
            long user = Integer(value, "user"), serial = Integer(value, "serial"), credit = Integer(value, "credit");
            // Started is accepted once and must repeat the death's user, serial, credit, bloodmist
            // flag and loot position exactly; its identity must equal the one derived from run,
            // encounters, actor, user and serial.
            if (_seen || !_deathSeen || !_deathEligible ||
                Text(value, "run") != _run || Text(value, "layout") != _layout ||
                Text(value, "encounters") != _encounters || Text(value, "snapshot") != _snapshot ||
                user != _bossUser || serial != (long)_bossId || credit != _credit ||
                Bool(value, "bloodmist") != _bloodmist ||
                Integer(value, "actor") != _actor || Integer(value, "tier") != _tier ||
                user == 0 || serial is <= 0 or > uint.MaxValue || credit == 0 || Bool(value, "cheated") ||
                !Bool(value, "activeDeathProof") || identity != RiftBalrogLootRules.Identity(_run, _encounters, _actor, user, (uint)serial) ||
                !JToken.DeepEquals(value["position"], _deathPosition)) throw Invalid();
            _seen = true; _identity = identity; _bossUser = user; _bossId = (uint)serial; _credit = credit;
            _bloodmist = Bool(value, "bloodmist");
            break;
        }
        case "balrog-jewels-rolled":
        {
            Fields(value, "schema", "identity", "bloodmist", "poolSize", "selection", "rewards");
            IReadOnlyList<string> pool = RiftBalrogLootRules.RandomPool(_bloodmist);
            long selection = Integer(value, "selection");
            // Rolled is accepted once, and selection must index the pool that the bloodmist flag
            // picks.
            if (_items != null || Bool(value, "bloodmist") != _bloodmist || Integer(value, "poolSize") != pool.Count ||
                selection < 0 || selection >= pool.Count || value["rewards"] is not JArray rewards ||
                rewards.Count != 3 || rewards.Any(item => item.Type is not JTokenType.String)) throw Invalid();
            // Rewards must be the two fixed hearts followed by the picked pool item, in that order
            // and all distinct.
            string[] expected = { "PT_Jewel_HeartOfFallenRunes", "PT_Jewel_HeartOfElderRunes", RiftBalrogLootRules.PickOther(_bloodmist, (int)selection) };
            if (!rewards.Values<string>().SequenceEqual(expected) || expected.Distinct(StringComparer.Ordinal).Count() != 3) throw Invalid();
            _items = expected; _hashes = new string[3];
            break;
        }
        case "balrog-jewels-intent":
        {
            Fields(value, "schema", "identity", "index", "run", "encounters", "actor", "user", "serial", "credit", "position", "prefab", "itemVersion", "payload", "hash");
            long index = Integer(value, "index");
            // Intents must arrive in index order 0, 1, 2, all before any publication, and each
            // must name the prefab rolled at that index.
            if (_items == null || _hashes == null || _published != 0 || index != _intents ||
                index is < 0 or >= 3 || Text(value, "run") != _run || Text(value, "encounters") != _encounters ||
                Integer(value, "actor") != _actor || Integer(value, "user") != _bossUser ||
                Integer(value, "serial") != _bossId || Integer(value, "credit") != _credit ||
                !JToken.DeepEquals(value["position"], _deathPosition) ||
                Text(value, "prefab") != _items[(int)index] || Integer(value, "itemVersion") != 110) throw Invalid();
            string data = Text(value, "payload"), hash = Text(value, "hash");
            // 5464 is the base64 length of MaximumItemBytes: 4096 bytes make 1366 groups of 4
            // characters.
            if (data.Length > 5464 ||
                !RecreationCommit.Digest(hash)) throw Invalid();
            try
            {
                byte[] bytes = Convert.FromBase64String(data);
                // The payload must decode to 1..4096 bytes, start with the same 110 as
                // itemVersion, re-encode to identical text and hash to the given digest.
                if (bytes.Length is < 1 or > MaximumItemBytes ||
                    bytes[0] != 110 ||
                    Convert.ToBase64String(bytes) != data || Hash(bytes) != hash)
                    throw Invalid();
            }
            catch (FormatException) { throw Invalid(); }
            _hashes[index] = hash; _intents++;
            break;
        }
        case "balrog-jewels-published":
        {
            Fields(value, "schema", "identity", "index", "user", "id", "prefab", "intended", "actual");
            long index = Integer(value, "index"), user = Integer(value, "user"), id = Integer(value, "id");
            // Publications come after all three intents and in index order; intended and actual
            // must both equal the recorded hash, and the id must differ from the boss's own and
            // from every earlier one.
            if (_items == null || _hashes == null || _intents != 3 || index != _published || index is < 0 or >= 3 ||
                Text(value, "prefab") != _items[(int)index] || Text(value, "intended") != _hashes[(int)index] ||
                Text(value, "actual") != _hashes[(int)index] || user == 0 || id <= 0 || id > uint.MaxValue ||
                (user == _bossUser && id == (long)_bossId) || !_native.Add((user, (uint)id))) throw Invalid();
            _published++;
            break;
        }
        case "balrog-jewels-completed":
        {
            Fields(value, "schema", "identity", "outcome", "survivors");
            string outcome = Text(value, "outcome"); long survivors = Integer(value, "survivors");
            // Completion must match one of two exact end states: no roll and zero survivors, or
            // three intents and three publications with three survivors.
            bool zero = outcome == "native-uniques-disabled" && survivors == 0 && _items == null && _intents == 0 && _published == 0;
            bool paid = outcome == "native-attempt-finished" && survivors == 3 && _items != null && _intents == 3 && _published == 3;
            if (!zero && !paid) throw Invalid();
            // Clearing the state and setting _complete makes any further jewel entry throw.
            _items = null; _hashes = null; _native.Clear(); _complete = true;
            break;
        }
        default:
            throw Invalid();
        }
    }

    private bool Position(JObject position)
    {
        // Needs exactly three keys, x, y and z, all finite, and a point the policy accepts for the
        // bound slot.
        return position.Count == 3 && Finite(position, "x", out float x) && Finite(position, "y", out float y) && Finite(position, "z", out float z) &&
            RiftBossUniquePolicy.PositionValid(_slot, x, y, z);
    }

    private static bool Finite(JObject value, string field, out float number)
    {
        number = 0;
        // Accepts integer or float tokens; NaN, infinities and values beyond float range fail.
        if (value[field]?.Type is not JTokenType.Float and not JTokenType.Integer)
            return false;
        double raw = value[field].Value<double>();
        if (!double.IsFinite(raw) || raw is < float.MinValue or > float.MaxValue) return false;
        number = (float)raw;
        return true;
    }
    private static bool Bool(JObject value, string field) { if (value[field]?.Type != JTokenType.Boolean) throw Invalid(); return value[field].Value<bool>(); }
    private static string Text(JObject value, string field) { if (value[field]?.Type != JTokenType.String) throw Invalid(); return value[field].Value<string>(); }
    /// <summary>
    /// Accepts only integer tokens; one too large for long throws Invalid instead of overflowing.
    /// </summary>
    private static long Integer(JObject value, string field)
    {
        if (value[field]?.Type != JTokenType.Integer) throw Invalid();
        try { return value[field].Value<long>(); }
        catch (Exception error) when (error is OverflowException or InvalidCastException or FormatException) { throw Invalid(); }
    }
    /// <summary>
    /// The object must hold exactly the listed keys, with none extra and none missing.
    /// </summary>
    private static void Fields(JObject value, params string[] fields) { if (value.Count != fields.Length || fields.Any(field => value[field] == null)) throw Invalid(); }
    /// <summary>
    /// Lowercase hex SHA-256 without separators, matching the form of the journaled hash.
    /// </summary>
    private static string Hash(byte[] bytes) { using var sha = SHA256.Create(); return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant(); }
    private static InvalidDataException Invalid() => new("Unsupported or incomplete Balrog jewel publication; exact journal retained without replay.");
}
