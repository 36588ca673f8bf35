/*
 * Loads, checks and rewrites one world's shared-realm JSON journal, which sits in that world's
 * data folder, for retirement. OpenForRetirement checks the leftover temp and backup files first,
 * then builds the journal, whose constructor reads the file, parses it once as a raw JSON tree and
 * once as a RealmWorldRecord, and rejects any row outside the fixed rules. Callers then trim or
 * flag entries in Data and call Save. Save edits a copy of the raw tree rather than serializing
 * Data, so unknown fields are written back unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Beyond.Plugin.Runtime;

// Journal and return-marker contracts of the shared realm.

internal sealed class RealmWorldRecord
{ // one shared, world-scoped, anchored realm.
    /// <summary>
    /// The constructor accepts only schema 1 or 2 and layout 1, and Save writes Data.schema back
    /// into the file.
    /// </summary>
    public int schema = 1;
    public int layout = 1;
    public long world;
    public double runningSeconds;
    public bool resetPending;
    public string resetEpoch = "";
    public int resetCount;
    /// <summary>
    /// The constructor rejects any anchor other than these exact coordinates.
    /// </summary>
    public float x = -6500f, y = 6000f, z = -6500f;
    public List<Beyond.Core.RealmSpawnSlot> slots = new();
    public List<Beyond.Core.RealmSpawnSlot> basinSlots = new();
    public List<Beyond.Core.RealmSpawnSlot> enclaveSlots = new();
    public List<AuricBountyRecord> enclaveBounties = new();
    public List<RealmVisitRecord> visits = new();
    [Newtonsoft.Json.JsonExtensionDataAttribute] public Dictionary<string, Newtonsoft.Json.Linq.JToken> extra = new();
}

internal sealed class SharedRealmJournal
{
    private readonly string _path;
    /// <summary>
    /// This is the parsed original file, and Save patches a deep clone of it so the copy on disk
    /// keeps fields that Data does not model.
    /// </summary>
    private readonly Newtonsoft.Json.Linq.JObject _retained;
    public RealmWorldRecord Data { get; }
    internal static SharedRealmJournal OpenForRetirement(long world)
    {
        var p = System.IO.Path.Combine(Beyond.Plugin.Integration.BeyondDataPaths.World(world), "shared-realm.json");
        // A leftover .tmp file means a Save stopped before its replace step, so opening is
        // refused.
        if (System.IO.File.Exists(p + ".tmp")) throw new System.IO.InvalidDataException("Realm journal has an interrupted write; all original evidence retained for recovery.");
        // When neither the journal nor a .bak exists, there is nothing to retire and the method
        // returns null. A .bak without a journal makes it throw.
        if (!System.IO.File.Exists(p)) { if (System.IO.File.Exists(p + ".bak")) throw new System.IO.InvalidDataException("Realm journal has unresolved prior evidence; originals retained."); return null; }
        return new SharedRealmJournal(world);
    }
    private SharedRealmJournal(long world) { _path = System.IO.Path.Combine(Beyond.Plugin.Integration.BeyondDataPaths.World(world), "shared-realm.json");
        if (System.IO.File.Exists(_path)) {
            // The limit is 1048576 bytes (1 MiB), checked on the file size before reading and
            // again on the text's character count after reading.
            if (new System.IO.FileInfo(_path).Length > 1048576) throw new System.IO.InvalidDataException("Realm journal exceeds its bound; original retained.");
            var text = System.IO.File.ReadAllText(_path); if (text.Length > 1048576) throw new System.IO.InvalidDataException("Realm journal exceeds its bound; original retained.");
            _retained = Newtonsoft.Json.Linq.JObject.Parse(text);
            Data = Newtonsoft.Json.JsonConvert.DeserializeObject<RealmWorldRecord>(text) ?? throw new System.IO.InvalidDataException("Empty realm journal; original retained.");
            // untrusted durable input: a row must name this world, keep the fixed anchor and bounds, and hold finite values.
            if (!(Data.schema is 1 or 2) || Data.layout != 1 || Data.world != world || Data.x != -6500f || Data.y != 6000f || Data.z != -6500f || double.IsNaN(Data.runningSeconds) || double.IsInfinity(Data.runningSeconds) || Data.runningSeconds < 0 || Data.resetCount < 0 || Data.resetEpoch == null || Data.resetEpoch.Length > 32 || (Data.resetEpoch.Length > 0 && !System.Guid.TryParseExact(Data.resetEpoch, "N", out _)) || (Data.resetPending && Data.resetEpoch.Length == 0) || Data.slots is not { Count: 8 } || Data.slots.Any(s => (object)s == null || !s.Valid(8, false)) || Data.slots.Select(s => s.slot).Distinct().Count() != 8 || Data.basinSlots == null || !Beyond.Core.BasinEncounterCatalog.ValidSlots(Data.basinSlots) || !Beyond.Core.AuricEncounterRules.ValidSlots(Data.enclaveSlots) || Data.enclaveBounties == null || Data.enclaveBounties.Count > 4096 || Data.enclaveBounties.Any(b => b == null || !b.Valid) || Data.enclaveBounties.Select(b => b.death).Distinct().Count() != Data.enclaveBounties.Count || Data.visits == null || Data.visits.Count > 64 || Data.visits.Any(v => v == null || !System.Guid.TryParseExact(v.token, "N", out _) || !System.Guid.TryParseExact(v.preparation, "N", out _) || v.phase is not ("preparing" or "travel" or "inside" or "returning") || (v.basin && !v.preview) || v.basinRevision is < 0 or > 6 || (!v.basin && v.basinRevision != 0) || !long.TryParse(v.character, out _) || float.IsNaN(v.x) || float.IsNaN(v.y) || float.IsNaN(v.z) || float.IsInfinity(v.x) || float.IsInfinity(v.y) || float.IsInfinity(v.z))) throw new System.IO.InvalidDataException("Unsupported/corrupt shared realm state; original retained and entry disabled.");
            // Tokens and characters must each be unique, because Save keys visits by token with
            // ToDictionary, which throws on a duplicate key.
            if (Data.visits.Select(v => v.character).Distinct().Count() != Data.visits.Count || Data.visits.Select(v => v.token).Distinct().Count() != Data.visits.Count) throw new System.IO.InvalidDataException("Duplicate realm visit identities; original retained.");
            return;
        }
        // This is reached only if the file vanished after OpenForRetirement saw it.
        throw new System.IO.InvalidDataException("Realm journal disappeared; restore original evidence before recovery.");
    }
    public void Save()
    {
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(_path));
        // The pre-retirement snapshot is copied only once, so later Saves never overwrite the
        // first state.
        var ex = _path + ".before-realm-retirement"; if (System.IO.File.Exists(_path) && !System.IO.File.Exists(ex)) System.IO.File.Copy(_path, ex);        var clone = (Newtonsoft.Json.Linq.JObject)_retained.DeepClone(); clone["schema"] = Data.schema;
        // Visits are rebuilt from the retained JSON, and an entry survives only if its token is
        // still in Data.visits. Only deathRecorded is carried over, and only as true. Visits found
        // only in Data are not written. For example, retained tokens A, B and C, with Data holding
        // A and a C marked deathRecorded, give [A, C with deathRecorded: true].
        var byToken = Data.visits.ToDictionary(v => v.token); var kept = new Newtonsoft.Json.Linq.JArray();
        foreach (var old in _retained["visits"] as Newtonsoft.Json.Linq.JArray ?? new Newtonsoft.Json.Linq.JArray())
            if (old is Newtonsoft.Json.Linq.JObject obj && byToken.TryGetValue((string)obj["token"] ?? "", out var rec)) { var copy = (Newtonsoft.Json.Linq.JObject)obj.DeepClone(); if (rec.deathRecorded) copy["deathRecorded"] = true; kept.Add(copy); }
        clone["visits"] = kept;
        // Bounties are filtered the same way, keyed by death, with batch copied only when it is
        // non-empty and queued only when it is true.
        var byDeath = Data.enclaveBounties.ToDictionary(b => b.death); var bounties = new Newtonsoft.Json.Linq.JArray();
        foreach (var old in _retained["enclaveBounties"] as Newtonsoft.Json.Linq.JArray ?? new Newtonsoft.Json.Linq.JArray())
            if (old is Newtonsoft.Json.Linq.JObject obj && byDeath.TryGetValue((string)obj["death"] ?? "", out var bounty))
            { var copy = (Newtonsoft.Json.Linq.JObject)obj.DeepClone(); if (bounty.batch.Length > 0) copy["batch"] = bounty.batch; if (bounty.queued) copy["queued"] = true; bounties.Add(copy); }
        // The key is written only if the original file had it, so a file without enclaveBounties
        // stays without it.
        if (_retained["enclaveBounties"] != null) clone["enclaveBounties"] = bounties;
        var payload = clone.ToString(Newtonsoft.Json.Formatting.Indented);
        // Write-through plus Flush(true) push the bytes to disk before the temp file is swapped
        // in.
        using (var output = new System.IO.FileStream(_path + ".tmp", System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.None, 4096, System.IO.FileOptions.WriteThrough)) using (var writer = new System.IO.StreamWriter(output)) { writer.Write(payload); writer.Flush(); output.Flush(true); }
        // File.Replace swaps the new file in and keeps the previous one as .bak, and Move handles
        // the first write when no journal exists yet.
        if (System.IO.File.Exists(_path)) System.IO.File.Replace(_path + ".tmp", _path, _path + ".bak"); else System.IO.File.Move(_path + ".tmp", _path);
    }
}

internal sealed class AuricBountyRecord
{
    /// <summary>
    /// This requires a "N"-format death GUID, a non-zero numeric character, an amount from 1 to
    /// 1000000, and a batch that is empty or an "N" GUID, and queued needs a 32-character batch.
    /// For example, amount 0 or queued with an empty batch fails.
    /// </summary>
    public bool Valid => System.Guid.TryParseExact(death, "N", out _) && long.TryParse(character, out var p) && p != 0 && amount > 0 && amount <= 1000000 && (batch.Length == 0 || System.Guid.TryParseExact(batch, "N", out _)) && (!queued || batch.Length == 32);
    public string death = "";
    public string character = "";
    public int amount;
    public string batch = "";
    public bool queued;
    [Newtonsoft.Json.JsonExtensionDataAttribute] public Dictionary<string, Newtonsoft.Json.Linq.JToken> extra = new();
}

/// <summary>
/// A serializable data holder whose code adds no validation of its own.
/// </summary>
[Serializable]
internal sealed class RealmReturnMarker
{ public long world;
    public UnityEngine.Vector3 origin;
    public string run = "";
    public string preparation = ""; }
