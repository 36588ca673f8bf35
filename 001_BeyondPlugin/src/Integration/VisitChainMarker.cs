/*
 * Keeps a per-world, per-character JSON record in the local player's custom data that tracks a
 * chain of refuge visits: the run, a token, a phase of "hub" or "combat", and the outdoor origin
 * where the chain began. Each Begin or Resume method first calls its matching Validate method,
 * then ServerCharacterOperations.BeforeCheckpoint, writes the new record and saves a
 * BankCharacterCheckpoint, so the record changes only after its checks pass. Reads go through
 * TryRead, which caches the last parsed record keyed by owner, world and exact raw text.
 * ClearAtOrigin removes the record once the player stands outdoors near the origin, and puts it
 * back if the save throws.
 */
using System;
using System.Globalization;
using System.IO;
using Beyond.Plugin.World;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Beyond.Plugin.Integration;

internal static class VisitChainMarker
{
    /// <summary>
    /// _keyWorld and _key cache the custom-data key together with the world UID it was built for.
    /// </summary>
    private static long _keyWorld;
    private static string _key = "";
    /// <summary>
    /// Cache for TryRead, used only while owner, world and raw text all still match. A failed parse
    /// is cached as null, so repeated reads of the same bad text return false without parsing
    /// again.
    /// </summary>
    private static Player _cachedOwner;
    private static long _cachedWorld;
    private static string _cachedRaw = "";
    private static Record _cachedRecord;

    private static string World => ZNet.instance.GetWorldUID().ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Key is rebuilt as "mellarel.beyond.chain.&lt;worldUID&gt;" whenever the world UID changes;
    /// for example, world 42 gives "mellarel.beyond.chain.42". The empty-length check covers the
    /// first call, because _keyWorld starts at 0 and a world UID of 0 would otherwise keep the
    /// empty key.
    /// </summary>
    private static string Key
    {
        get
        {
            long world = ZNet.instance.GetWorldUID();
            if (_key.Length == 0 || world != _keyWorld)
            {
                _keyWorld = world;
                _key = "mellarel.beyond.chain." + world.ToString(CultureInfo.InvariantCulture);
            }

            return _key;
        }
    }

    /// <summary>
    /// Has only checks that the key exists, not that its value parses. ValidateBeginHub uses the
    /// gap between Has and TryRead to detect a stored record that cannot be read.
    /// </summary>
    internal static bool Has(Player p)
    {
        return p != null && ZNet.instance != null && p.m_customData.ContainsKey(Key);
    }

    /// <summary>
    /// Only the local player's record is read; any other player gives false.
    /// </summary>
    internal static bool TryRead(Player p, out Record record)
    {
        record = null;
        if (p == null || p != Player.m_localPlayer || ZNet.instance == null || !p.m_customData.TryGetValue(Key, out string raw))
            return false;

        long world = ZNet.instance.GetWorldUID();
        // The ordinal comparison of raw text means any rewrite of the stored value forces a fresh
        // parse.
        if (_cachedOwner == p && _cachedWorld == world && string.Equals(_cachedRaw, raw, StringComparison.Ordinal))
        {
            record = _cachedRecord;
            return _cachedRecord != null;
        }

        _cachedOwner = p;
        _cachedWorld = world;
        _cachedRaw = raw;
        bool ok = Read(p, out record);
        _cachedRecord = ok ? record : null;
        return ok;
    }

    /// <summary>
    /// Read accepts a record only if every check passes: 1 to 2048 characters; a single JSON object
    /// at most 8 levels deep, with no duplicate property names and nothing after it; schema 1;
    /// world and character ids equal to the current ones; a valid run; phase "hub" with a run-form
    /// token or "combat" with an empty token; and a finite outdoor origin. Any failure returns
    /// false instead of throwing.
    /// </summary>
    private static bool Read(Player p, out Record record)
    {
        record = null;
        if (p == null || p != Player.m_localPlayer || ZNet.instance == null || !p.m_customData.TryGetValue(Key, out string raw) || raw == null || raw.Length == 0 || raw.Length > 2048)
            return false;

        try
        {
            using var stringReader = new StringReader(raw);
            // DateParseHandling.None keeps date-like text as strings, so the JTokenType.String
            // checks below still hold for it.
            using var jsonReader = new JsonTextReader(stringReader)
            {
                MaxDepth = 8,
                DateParseHandling = DateParseHandling.None
            };
            JObject root = JObject.Load(jsonReader, new JsonLoadSettings { DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error });
            // jsonReader.Read() returns true when more content follows the object, and that record
            // is rejected. Integer throws JsonException on a missing or non-integer field, and the
            // catch turns that into false.
            if (jsonReader.Read() || Integer(root["schema"]) != 1L || Integer(root["world"]) != ZNet.instance.GetWorldUID() || Integer(root["character"]) != p.GetPlayerID())
                return false;
            if (root["run"]?.Type != JTokenType.String || !SharedTraderHubSpace.ValidRun(root.Value<string>("run")))
                return false;
            if (root["token"]?.Type != JTokenType.String || root["phase"]?.Type != JTokenType.String)
                return false;

            string phase = root.Value<string>("phase");
            string token = root.Value<string>("token");
            if (phase != "hub" && phase != "combat")
                return false;
            if (phase == "hub" && !SharedTraderHubSpace.ValidRun(token))
                return false;
            if (phase == "combat" && token.Length != 0)
                return false;
            if (root["origin"] is not JObject origin)
                return false;

            // Number throws on a missing, non-numeric or non-finite coordinate.
            var position = new Vector3(Number(origin["x"]), Number(origin["y"]), Number(origin["z"]));
            if (!SharedTraderHubSpace.Outdoor(position))
                return false;

            record = new Record { Run = root.Value<string>("run"), Token = token, Phase = phase, Origin = position };
            return true;
        }
        catch (Exception e) when (e is JsonException || e is InvalidCastException || e is FormatException || e is OverflowException)
        {
            return false;
        }
    }

    /// <summary>
    /// True only when the stored record is a hub entry for exactly this run, token and origin
    /// (within 0.01 units), and there is neither a rift visit marker nor a normal return key for
    /// this world.
    /// </summary>
    internal static bool CurrentHub(Player p, string run, string token, Vector3 origin)
    {
        return TryRead(p, out Record record) && record.Phase == "hub" && record.Run == run && record.Token == token && Vector3.Distance(record.Origin, origin) < 0.01f && !RiftVisitMarker.Has(p) && !p.m_customData.ContainsKey("mellarel.beyond.return." + World);
    }

    /// <summary>
    /// Matches against the normal and rift return evidence are computed before Write, and the
    /// matching keys are removed only after it. The new chain record therefore exists before older
    /// evidence is dropped, and the checkpoint save then persists all of it.
    /// </summary>
    internal static void BeginHub(Player p, string run, string token, Vector3 origin)
    {
        ValidateBeginHub(p, run, token, origin);
        string normalKey = "mellarel.beyond.return." + World;
        string riftKey = "mellarel.beyond.rift.return." + World;
        bool normalMatches = NormalMatches(p, normalKey, run, origin);
        bool riftMatches = RiftVisitMarker.TryRead(p, out RiftVisitMarker.Record rift, out string _) && rift.Run == run && Vector3.Distance(rift.Origin, origin) < 0.01f;
        ServerCharacterOperations.BeforeCheckpoint(p);
        Write(p, new Record { Run = run, Token = token, Phase = "hub", Origin = origin });
        if (normalMatches)
            p.m_customData.Remove(normalKey);
        if (riftMatches)
            p.m_customData.Remove(riftKey);
        BankCharacterCheckpoint.Save(p);
    }

    /// <summary>
    /// Entry to a shared hub needs matching evidence: a normal return key or rift marker for the
    /// same run and origin, or an existing chain record with the same run. A stored record that
    /// cannot be read blocks travel. An existing record whose origin is more than 0.01 away cannot
    /// be replaced, so the first entry point is kept for the whole chain.
    /// </summary>
    internal static void ValidateBeginHub(Player p, string run, string token, Vector3 origin)
    {
        if (p != Player.m_localPlayer || p.IsDead() || p.IsTeleporting() || !SharedTraderHubSpace.ValidRun(run) || !SharedTraderHubSpace.ValidRun(token) || !SharedTraderHubSpace.Outdoor(origin))
            throw new InvalidOperationException("Shared refuge travel needs exact character, visit and outdoor-origin evidence.");

        bool hasRecord = TryRead(p, out Record record);
        if (Has(p) && !hasRecord)
            throw new InvalidOperationException("Unsupported visit-chain evidence retained; recover it before travelling.");
        if (hasRecord && Vector3.Distance(record.Origin, origin) > 0.01f)
            throw new InvalidOperationException("Shared refuge travel cannot replace the initial entry point.");

        string normalKey = "mellarel.beyond.return." + World;
        bool normalMatches = NormalMatches(p, normalKey, run, origin);
        bool riftMatches = RiftVisitMarker.TryRead(p, out RiftVisitMarker.Record rift, out string _) && rift.Run == run && Vector3.Distance(rift.Origin, origin) < 0.01f;
        if (!normalMatches && !riftMatches && (!hasRecord || record.Run != run))
            throw new InvalidOperationException("Shared refuge entitlement lacks this character's matching native visit evidence.");
    }

    /// <summary>
    /// Writes a hub record without removing other return keys; validation has already ensured none
    /// exist unless a matching hub record is present.
    /// </summary>
    internal static void BeginDirectHub(Player p, string run, string token, Vector3 origin, string payment, int floor)
    {
        ValidateBeginDirectHub(p, run, token, origin, payment, floor);
        ServerCharacterOperations.BeforeCheckpoint(p);
        Write(p, new Record { Run = run, Token = token, Phase = "hub", Origin = origin });
        BankCharacterCheckpoint.Save(p);
    }

    /// <summary>
    /// The paid check runs first in both branches. If a record exists, the only accepted case is
    /// re-entering the same hub with identical run, token and origin. If none exists, there must be
    /// no rift, normal or realm return marker, and the player must be outdoors within 12 units of
    /// the origin.
    /// </summary>
    internal static void ValidateBeginDirectHub(Player p, string run, string token, Vector3 origin, string payment, int floor)
    {
        if (p != Player.m_localPlayer || p.IsDead() || p.IsTeleporting() || !SharedTraderHubSpace.ValidRun(run) || !SharedTraderHubSpace.ValidRun(token) || !SharedTraderHubSpace.Outdoor(origin) || !CommerceOwner.DirectTraderPaid(p, payment, run, floor))
            throw new InvalidOperationException("Direct trader travel needs its committed native payment and exact return evidence.");

        if (Has(p))
        {
            if (!TryRead(p, out Record record) || record.Phase != "hub" || record.Run != run || record.Token != token || Vector3.Distance(record.Origin, origin) > 0.01f)
                throw new InvalidOperationException("Existing visit evidence cannot be replaced by direct trader travel.");
        }
        else if (RiftVisitMarker.Has(p) || p.m_customData.ContainsKey("mellarel.beyond.return." + World) || p.m_customData.ContainsKey("mellarel.beyond.realm.return." + World) || !SharedTraderHubSpace.Outdoor(p.transform.position) || Vector3.Distance(p.transform.position, origin) > 12f)
        {
            throw new InvalidOperationException("Finish existing travel and stay near the authenticated outdoor trader entry point.");
        }
    }

    /// <summary>
    /// Keeps the stored origin instead of the passed one, which validation required to be within
    /// 0.01 units. It writes an empty Token, which is what Read requires for the combat phase.
    /// </summary>
    internal static void BeginCombat(Player p, string run, Vector3 origin)
    {
        ValidateBeginCombat(p, run, origin);
        TryRead(p, out Record record);
        ServerCharacterOperations.BeforeCheckpoint(p);
        Write(p, new Record { Run = run, Phase = "combat", Origin = record.Origin });
        BankCharacterCheckpoint.Save(p);
    }

    /// <summary>
    /// Passes from a hub record while the player stands inside the hub space, or to repeat combat
    /// for the same run. For example, a combat record for run A passes for run A from anywhere but
    /// fails for run B.
    /// </summary>
    internal static void ValidateBeginCombat(Player p, string run, Vector3 origin)
    {
        if (!TryRead(p, out Record record) || !SharedTraderHubSpace.ValidRun(run) || Vector3.Distance(record.Origin, origin) > 0.01f || p.IsDead() || p.IsTeleporting()
            || (!SharedTraderHubSpace.Contains(p.transform.position) || record.Phase != "hub") && (record.Phase != "combat" || record.Run != run))
            throw new InvalidOperationException("Chained combat travel must retain the authenticated refuge origin.");
    }

    /// <summary>
    /// Writes a hub record for the source run and token while keeping the stored origin, returning
    /// the chain to the source refuge.
    /// </summary>
    internal static void ResumeHubAtSource(Player p, string destination, string sourceRun, string sourceToken, Vector3 origin)
    {
        ValidateResumeHubAtSource(p, destination, sourceRun, sourceToken, origin);
        TryRead(p, out Record record);
        ServerCharacterOperations.BeforeCheckpoint(p);
        Write(p, new Record { Run = sourceRun, Token = sourceToken, Phase = "hub", Origin = record.Origin });
        BankCharacterCheckpoint.Save(p);
    }

    /// <summary>
    /// Requires the player to be inside the hub space, with no rift marker or normal return key and
    /// a matching origin. The record must be either the combat record for the destination or
    /// already the hub record for the source run and token, so a repeated call is also accepted.
    /// </summary>
    internal static void ValidateResumeHubAtSource(Player p, string destination, string sourceRun, string sourceToken, Vector3 origin)
    {
        if (p != Player.m_localPlayer || p.IsDead() || p.IsTeleporting() || !SharedTraderHubSpace.Contains(p.transform.position) || !SharedTraderHubSpace.ValidRun(destination) || !SharedTraderHubSpace.ValidRun(sourceRun) || !SharedTraderHubSpace.ValidRun(sourceToken)
            || RiftVisitMarker.Has(p) || p.m_customData.ContainsKey("mellarel.beyond.return." + World) || !TryRead(p, out Record record) || Vector3.Distance(record.Origin, origin) > 0.01f
            || (record.Phase != "combat" || record.Run != destination) && (record.Phase != "hub" || record.Run != sourceRun || record.Token != sourceToken))
            throw new InvalidOperationException("Only this cancelled departure's authenticated source refuge may be resumed.");
    }

    /// <summary>
    /// Does nothing unless a readable record exists and the player is alive, not teleporting,
    /// outdoors and within 10 units of its origin.
    /// </summary>
    internal static void ClearAtOrigin(Player p)
    {
        if (!TryRead(p, out Record record) || p.IsDead() || p.IsTeleporting() || !SharedTraderHubSpace.Outdoor(p.transform.position) || Vector3.Distance(p.transform.position, record.Origin) > 10f)
            return;

        ServerCharacterOperations.BeforeCheckpoint(p);
        // The previous raw value is kept so that a failing save can restore it before rethrowing,
        // leaving custom data as it was.
        string previous = p.m_customData[Key];
        p.m_customData.Remove(Key);
        try
        {
            BankCharacterCheckpoint.Save(p);
        }
        catch
        {
            p.m_customData[Key] = previous;
            throw;
        }
    }

    /// <summary>
    /// Serializes the record in the field layout Read checks, stamping the current world UID and
    /// player id.
    /// </summary>
    private static void Write(Player p, Record r)
    {
        p.m_customData[Key] = new JObject
        {
            ["schema"] = 1,
            ["world"] = ZNet.instance.GetWorldUID(),
            ["character"] = p.GetPlayerID(),
            ["run"] = r.Run,
            ["token"] = r.Token,
            ["phase"] = r.Phase,
            ["origin"] = new JObject
            {
                ["x"] = r.Origin.x,
                ["y"] = r.Origin.y,
                ["z"] = r.Origin.z
            }
        }.ToString(Formatting.None);
    }

    /// <summary>
    /// Parses the normal return record loosely, with no depth, duplicate or schema rules. It checks
    /// only that run is equal and the origin is within 0.01 units. Any parse or coordinate failure
    /// counts as no match.
    /// </summary>
    private static bool NormalMatches(Player p, string key, string run, Vector3 origin)
    {
        if (!p.m_customData.TryGetValue(key, out string raw) || raw == null || raw.Length > 2048)
            return false;

        try
        {
            JObject root = JObject.Parse(raw);
            if (root["origin"] is not JObject position)
                return false;
            return root.Value<string>("run") == run && Vector3.Distance(origin, new Vector3(Number(position["x"]), Number(position["y"]), Number(position["z"]))) < 0.01f;
        }
        catch (Exception e) when (e is JsonException || e is InvalidCastException || e is FormatException || e is OverflowException)
        {
            return false;
        }
    }

    /// <summary>
    /// Accepts integer or float tokens. For example, 3 and 3.5 pass, while the string "3" or a NaN
    /// value throws JsonException, which callers catch.
    /// </summary>
    private static float Number(JToken token)
    {
        if (token == null || token.Type != JTokenType.Integer && token.Type != JTokenType.Float)
            throw new JsonException("Invalid visit coordinate.");

        float value = token.Value<float>();
        if (float.IsNaN(value) || float.IsInfinity(value))
            throw new JsonException("Nonfinite visit coordinate.");
        return value;
    }

    /// <summary>
    /// Only JTokenType.Integer passes, so a value written as 1.0 for schema throws.
    /// </summary>
    private static long Integer(JToken token)
    {
        if (token == null || token.Type != JTokenType.Integer)
            throw new JsonException("Invalid visit identity.");
        return token.Value<long>();
    }

    /// <summary>
    /// Parsed chain entry; its string fields default to empty rather than null.
    /// </summary>
    internal sealed class Record
    {
        internal Vector3 Origin;
        internal string Run = "";
        internal string Token = "";
        internal string Phase = "";
    }
}
