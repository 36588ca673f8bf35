/*
 * Plans the retirement of a character's pending prophecy packets and its claim and gift receipts,
 * recording each retirement in a per-character JSON marker. Create reads the current progress,
 * claim, gift and marker strings. It uses Scan to strip pending packets that are duplicated or
 * that the state codec rejects, archives packets that are selected or that reappear after an
 * earlier retirement, and swaps affected receipts for hashed discard receipts. It returns a plan
 * holding the four starting values and new values for only the keys it changed. ReadMarker
 * validates every marker on the way in and again before it is emitted.
 */
namespace Beyond.Plugin.Integration;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Beyond.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

internal static class ProphecyDiscardPolicy
{
    /// <summary>
    /// Storage keys for the marker, progress ledger, claim receipt and gift receipt; Create keys
    /// both dictionaries of its plan by these four strings. Prefix marks a receipt that has already
    /// been replaced by a discard receipt.
    /// </summary>
    internal const string MarkerKey = "mellarel.beyond.prophecy.discard.v1";
    internal const string Prefix = "discarded-v1:";
    internal const string ProgressKey = "mellarel.beyond.prophecies.v1";
    internal const string ClaimKey = "mellarel.beyond.prophecy.claim.v1";
    internal const string GiftKey = "mellarel.beyond.prophecy.gift.v1";
    private const string Disposition = "discarded-without-replay-or-compensation";
    /// <summary>
    /// Cap on a marker's size (256 KiB), applied to both UTF-16 characters and UTF-8 bytes, and the
    /// most packet rows a marker may hold.
    /// </summary>
    private const int MarkerMaximum = 256 * 1024;
    private const int RetirementLimit = 1024;

    /// <summary>
    /// Reports whether receipt is exactly the discard receipt stored under kind in the marker. Only
    /// "claim" and "gift" are accepted. A null or empty marker or receipt, or a marker that fails
    /// with one of the listed exceptions, yields false rather than throwing.
    /// </summary>
    internal static bool Matches(string marker, long character, string kind, string receipt)
    {
        try
        {
            if ((kind != "claim" && kind != "gift") || string.IsNullOrEmpty(marker) || string.IsNullOrEmpty(receipt)) return false;
            return ReadMarker(marker, character)[kind] is JObject retired && retired.Value<string>("receipt") == receipt;
        }
        catch (Exception exception) when (exception is JsonException or ArgumentException or
            InvalidDataException or OverflowException or InvalidCastException or FormatException)
        {
            return false;
        }
    }

    /// <summary>
    /// Lists the string ids of pending packets that Scan would retire from a current-schema ledger,
    /// without changing anything. A ledger of another schema is only passed through the codec and
    /// reports nothing. Non-object tokens carry no id and are left out.
    /// </summary>
    internal static IReadOnlyList<string> InvalidPending(string progress)
    {
        if (progress is null) return Array.Empty<string>();
        if (!IsCurrent(progress))
        {
            ProphecyStateCodec.Read(progress, out JObject _);
            return Array.Empty<string>();
        }
        PendingScan scan = Scan(progress);
        return scan.Retired.Select(row => row.Item1["id"]?.Type == JTokenType.String
            ? row.Item1.Value<string>("id")
            : null).Where(id => id is not null).Select(id => id!).Distinct(StringComparer.Ordinal).ToArray();
    }

    /// <summary>
    /// Unlike RetiredPacketIds, this turns marker parse failures into false. It also rejects ids
    /// that fail the catalogue identity check with a limit of 64.
    /// </summary>
    internal static bool PacketRetired(string marker, long character, string id)
    {
        try
        {
            return !string.IsNullOrEmpty(marker) && ProphecyCatalogue.ValidIdentity(id, 64) &&
                KnownPacket(ReadMarker(marker, character), id);
        }
        catch (Exception exception) when (exception is JsonException or ArgumentException or
            InvalidDataException or OverflowException or InvalidCastException or FormatException)
        {
            return false;
        }
    }

    /// <summary>
    /// Returns the distinct string ids recorded in the marker and skips rows with a null id. A null
    /// marker gives an empty list, but an invalid marker throws.
    /// </summary>
    internal static IReadOnlyList<string> RetiredPacketIds(string marker, long character)
    {
        if (marker is null) return Array.Empty<string>();
        JObject document = ReadMarker(marker, character);
        return document["packets"]!.OfType<JObject>().Select(row => row.Value<string>("id")).Where(id => id is not null).Select(id => id!)
            .Distinct(StringComparer.Ordinal).ToArray();
    }

    /// <summary>
    /// Builds the plan without writing anything. Example: with one pending id selected and a null
    /// marker, a new marker gains that packet's row with reason "requested". The gift receipt is
    /// replaced because a packet was retired, and targets receives the progress, gift and marker
    /// keys.
    /// </summary>
    internal static ProphecyDiscardPlan Create(long character, string progress, string claim, string gift,
        string marker, IEnumerable<string> packetIds, bool discardClaim, bool discardGift)
    {
        if (character == 0) throw new InvalidDataException("Invalid prophecy discard character.");
        if (packetIds is null) throw new ArgumentNullException(nameof(packetIds));
        string[] selected = packetIds.ToArray();
        // The limit of 32 is checked before duplicates are removed, so 33 copies of one id are
        // rejected. Ordinal sorting makes the processing order independent of the caller's order.
        if (selected.Length > 32 || selected.Any(id => !ProphecyCatalogue.ValidIdentity(id, 64)))
            throw new InvalidDataException("Invalid prophecy discard packet selection.");
        selected = selected.Distinct(StringComparer.Ordinal).OrderBy(id => id, StringComparer.Ordinal).ToArray();

        // claims keeps the four values the plan was computed from, nulls included; targets gains
        // an entry only for a key whose value changes.
        Dictionary<string, string> claims = new(StringComparer.Ordinal) { [ProgressKey] = progress, [ClaimKey] = claim, [GiftKey] = gift, [MarkerKey] = marker };
        Dictionary<string, string> targets = new(StringComparer.Ordinal);
        JObject terminal = marker is null ? NewMarker(character) : ReadMarker(marker, character);
        // A receipt that already carries the discard prefix must match the one this marker records
        // for its kind, or no plan is built.
        foreach ((string kind, string receipt) in new[] { ("claim", claim), ("gift", gift) })
            if (receipt?.StartsWith(Prefix, StringComparison.Ordinal) == true && !Matches(marker, character, kind, receipt))
                throw new InvalidDataException("Unbound prophecy discard receipt; original retained.");

        List<(JObject, string)> retired = new();
        if (progress is null)
        {
            // Without a ledger there is nothing to archive, so a packet selection throws, while
            // receipt-only discards still proceed.
            if (selected.Length != 0) throw new InvalidDataException("Missing native prophecy state for packet discard.");
        }
        else
        {
            if (!IsCurrent(progress))
            {
                // An older ledger is only checked for readability and is never rewritten here, so
                // no pending packet can be selected from it.
                ProphecyStateCodec.Read(progress, out JObject _);
                if (selected.Length != 0)
                    throw new InvalidDataException("Promote the supported old prophecy ledger before selecting pending discards.");
            }
            else
            {
                PendingScan scan = Scan(progress);
                retired.AddRange(scan.Retired);
                // Re-reading the scanned document yields the typed progress and the stored JSON
                // whose pending entries are cloned below. When Scan removed packets, the revision
                // rises by one in a checked context, so an overflowing revision throws instead of
                // wrapping.
                Beyond.Core.ProphecyProgress cleaned = ProphecyStateCodec.Read(scan.Document.ToString(Formatting.None), out JObject stored);
                if (scan.Retired.Count != 0)
                    cleaned = Beyond.Core.ProphecyProgress.Restore(4,
                        "beyond-prophecies-4", checked(cleaned.Revision + 1), cleaned.FavorUnits,
                        cleaned.LifetimeFavorUnits, cleaned.XpRemainder, cleaned.Slots, cleaned.Unlocks,
                        cleaned.Recipes, cleaned.Streams, cleaned.Pending);
                // Pending packets whose ids the marker already lists are archived again with
                // reason "reappeared", even when not selected.
                HashSet<string> reappeared = cleaned.Pending.Where(packet => KnownPacket(terminal, packet.PacketId)).Select(packet => packet.PacketId).ToHashSet(StringComparer.Ordinal);
                foreach (string id in selected.Concat(reappeared).Distinct(StringComparer.Ordinal).OrderBy(value => value, StringComparer.Ordinal))
                {
                    // A selected id that is no longer pending is accepted only if Scan just
                    // retired it or the marker already records it, so repeating a request adds no
                    // error.
                    if (cleaned.Pending.SingleOrDefault(value => value.PacketId == id) is null)
                    {
                        if (!retired.Any(row => row.Item1["id"]?.Type == JTokenType.String &&
                            row.Item1.Value<string>("id") == id) && !KnownPacket(terminal, id))
                            throw new InvalidDataException("The exact pending discard packet is missing.");
                        continue;
                    }
                    // The stored JSON of the packet is cloned, so its fingerprint reflects the
                    // entry exactly as it was pending.
                    JObject original = (JObject)stored["pending"]!.Single(value => value.Value<string>("id") == id).DeepClone();
                    retired.Add((original, reappeared.Contains(id) ? "reappeared" : "requested"));
                    cleaned = cleaned.ArchiveBlockedGift(id);
                }
                if (retired.Count != 0) targets[ProgressKey] = ProphecyStateCodec.Write(cleaned, stored);
            }
        }

        // AddPacket skips fingerprints that are already recorded, so retiring the same packet
        // twice adds one row.
        foreach ((JObject packet, string reason) in retired) AddPacket(terminal, packet, reason);

        RetireReceipt(terminal, character, "claim", ClaimKey, claim, discardClaim, targets);
        // Retiring any packet also discards the gift receipt, even when discardGift is false.
        RetireReceipt(terminal, character, "gift", GiftKey, gift, discardGift || retired.Count != 0, targets);
        if (retired.Count != 0 || targets.ContainsKey(ClaimKey) || targets.ContainsKey(GiftKey))
        {
            // The serialized marker is validated again, so the plan never carries a marker that
            // later reads would reject, such as one over the size cap.
            string terminalRaw = terminal.ToString(Formatting.None);
            ReadMarker(terminalRaw, character);
            targets[MarkerKey] = terminalRaw;
        }
        return new ProphecyDiscardPlan(character, claims, targets);
    }

    /// <summary>
    /// If the marker already holds original as its receipt, that receipt was discarded earlier and
    /// nothing changes. Otherwise the new receipt is Prefix plus the digest of
    /// "character:kind:hash". Here hash is the digest of "string:" plus the original, or of "null"
    /// when there is none. For character 42 and a gift, the digest input is "42:gift:" followed by
    /// that hash, which ReadMarker recomputes to check.
    /// </summary>
    private static void RetireReceipt(JObject marker, long character, string kind, string key, string? original,
        bool enabled, Dictionary<string, string> targets)
    {
        if (!enabled) return;
        if (marker[kind] is JObject existing && existing.Value<string>("receipt") == original) return;
        string originalHash = Digest(original is null ? "null" : "string:" + original);
        string destructive = Prefix + Digest(character.ToString(CultureInfo.InvariantCulture) + ":" + kind + ":" + originalHash);
        // Other fields of an existing entry are kept; only receipt and original are overwritten.
        JObject replacement = marker[kind] is JObject existing2 ? (JObject)existing2.DeepClone()! : new JObject();
        replacement["receipt"] = destructive;
        replacement["original"] = originalHash;
        marker[kind] = replacement;
        targets[key] = destructive;
    }

    private static JObject NewMarker(long character) => new()
    {
        ["schema"] = 1,
        ["policy"] = 1,
        ["character"] = character,
        ["disposition"] = Disposition,
        ["packets"] = new JArray()
    };

    /// <summary>
    /// Parses and checks a marker for one character, throwing InvalidDataException on any mismatch;
    /// character 0 is always rejected.
    /// </summary>
    private static JObject ReadMarker(string json, long character)
    {
        if (character == 0 || json.Length > MarkerMaximum || Encoding.UTF8.GetByteCount(json) > MarkerMaximum)
            throw new InvalidDataException("Invalid prophecy discard marker bound.");
        JObject document = ProphecyStateCodec.ReadDocument(json);
        if (!Integer(document, "schema", 1) || !Integer(document, "policy", 1) || !Integer(document, "character", character) ||
            document["disposition"] is not null && document["disposition"]!.Type != JTokenType.String ||
            document.Value<string>("disposition") != Disposition || document["packets"] is not JArray packets ||
            packets.Count > RetirementLimit) throw new InvalidDataException("Unsupported prophecy discard marker.");
        foreach (string kind in new[] { "claim", "gift" })
        {
            if (document[kind] is null) continue;
            // A claim or gift entry is optional, but when present its original must be a
            // 64-character lowercase hex digest and its receipt must equal the value RetireReceipt
            // derives from it.
            if (document[kind] is not JObject retired || retired["receipt"] is not null && retired["receipt"]!.Type != JTokenType.String ||
                retired["original"] is not null && retired["original"]!.Type != JTokenType.String ||
                !Hash(retired.Value<string>("original")) || retired.Value<string>("receipt") !=
                Prefix + Digest(character.ToString(CultureInfo.InvariantCulture) + ":" + kind + ":" + retired.Value<string>("original")))
                throw new InvalidDataException("Invalid exact prophecy discard receipt.");
        }
        HashSet<string> fingerprints = new(StringComparer.Ordinal);
        foreach (JToken value in packets)
        {
            // Each row needs a unique fingerprint digest, an id that is an explicit null or a
            // string of at most 8192 characters, and one of the four reasons that Create and Scan
            // assign.
            if (value is not JObject row || row["fingerprint"] is not null && row["fingerprint"]!.Type != JTokenType.String ||
                !Hash(row.Value<string>("fingerprint")) || !fingerprints.Add(row.Value<string>("fingerprint")!) ||
                row["id"] is null || row["id"]!.Type is not JTokenType.String and not JTokenType.Null ||
                row.Value<string>("id")?.Length > 8192 || row["reason"] is not null && row["reason"]!.Type != JTokenType.String ||
                row.Value<string>("reason") is not ("requested" or "invalid" or "duplicate" or "reappeared"))
                throw new InvalidDataException("Invalid retired prophecy packet fingerprint.");
        }
        return document;
    }

    /// <summary>
    /// Matches by id only; rows with a null id never match a string id.
    /// </summary>
    private static bool KnownPacket(JObject marker, string id) =>
        marker["packets"]!.OfType<JObject>().Any(row => row.Value<string>("id") == id);

    private static void AddPacket(JObject marker, JObject packet, string reason)
    {
        JArray packets = (JArray)marker["packets"]!;
        // The fingerprint covers the packet's compact JSON, so two packets sharing an id but
        // differing in content get separate rows.
        string fingerprint = Digest(packet.ToString(Formatting.None));
        if (packets.OfType<JObject>().Any(row => row.Value<string>("fingerprint") == fingerprint)) return;
        // A full history throws, which aborts the whole plan so no value is replaced.
        if (packets.Count >= RetirementLimit) throw new InvalidDataException("Prophecy discard history is full; originals retained.");
        packets.Add(new JObject { ["id"] = packet["id"]?.Type == JTokenType.String ? packet["id"]!.DeepClone() : JValue.CreateNull(),
            ["fingerprint"] = fingerprint, ["reason"] = reason });
    }

    /// <summary>
    /// Document is the ledger with offending pending entries removed; Retired pairs each removed
    /// entry with its reason.
    /// </summary>
    private sealed class PendingScan
    {
        internal readonly JObject Document;
        internal readonly List<(JObject, string)> Retired = new();
        internal PendingScan(JObject document) => Document = document;
    }

    /// <summary>
    /// Separates bad pending packets from a bad ledger. If the codec accepts the whole ledger,
    /// nothing is retired. Otherwise the ledger is read with an empty pending list, so failures
    /// outside pending propagate, and then each entry is tested on its own.
    /// </summary>
    private static PendingScan Scan(string raw)
    {
        JObject document = ProphecyStateCodec.ReadDocument(raw);
        if (!Integer(document, "schema", 4) ||
            document["catalogue"] is not null && document["catalogue"]!.Type != JTokenType.String ||
            document.Value<string>("catalogue") != "beyond-prophecies-4" ||
            document["pending"] is not JArray pending || pending.Count > 32)
            throw new InvalidDataException("Unsupported native prophecy state; no automatic whole-ledger reset.");

        try
        {
            ProphecyStateCodec.Read(raw, out JObject parsed);
            return new PendingScan(parsed);
        }
        catch (Exception exception) when (exception is InvalidDataException or ArgumentException or OverflowException) { }
        JToken[] original = pending.Select(value => value.DeepClone()).ToArray();
        document["pending"] = new JArray();
        ProphecyStateCodec.Read(document.ToString(Formatting.None), out _);
        PendingScan scan = new(document);
        // Every copy of an id that occurs more than once is retired as "duplicate"; for ids "x",
        // "x", "y" both "x" rows go and only "y" is tested.
        HashSet<string> duplicate = original.OfType<JObject>().Where(row => row["id"]?.Type == JTokenType.String)
            .GroupBy(row => row.Value<string>("id")!, StringComparer.Ordinal).Where(group => group.Count() > 1).Select(group => group.Key).ToHashSet(StringComparer.Ordinal);
        foreach (JToken packet in original)
        {
            // Non-object entries have no id and are wrapped so they can still be fingerprinted and
            // recorded.
            if (packet is not JObject row) { scan.Retired.Add((new JObject { ["invalidPendingToken"] = packet }, "invalid")); continue; }
            if (row["id"]?.Type == JTokenType.String && duplicate.Contains(row.Value<string>("id")!)) { scan.Retired.Add((row, "duplicate")); continue; }
            // Each entry is tested as the only pending packet, so one bad packet does not cause
            // the others to be retired.
            document["pending"] = new JArray(row.DeepClone());
            try { ProphecyStateCodec.Read(document.ToString(Formatting.None), out _); }
            catch (Exception exception) when (exception is InvalidDataException or ArgumentException or OverflowException)
            { scan.Retired.Add((row, "invalid")); }
        }
        JObject[] removed = scan.Retired.Select(row => row.Item1).ToArray();
        // Survivors are the entries not deep-equal to a retired row. The final read throws if they
        // fail together even though each passed alone.
        document["pending"] = new JArray(original.OfType<JObject>().Where(row => !removed.Any(value => JToken.DeepEquals(value, row)))
            .Select(row => row.DeepClone()));
        ProphecyStateCodec.Read(document.ToString(Formatting.None), out _);
        return scan;
    }

    /// <summary>
    /// Requires an integer token, so a value such as 4.0 or "4" does not match.
    /// </summary>
    private static bool Integer(JObject document, string field, long expected) =>
        document[field] is not null && document[field]!.Type == JTokenType.Integer && document[field]!.Value<long>() == expected;

    /// <summary>
    /// Only schema 4 with the "beyond-prophecies-4" catalogue counts as current; anything else
    /// takes the older-ledger path in Create and InvalidPending.
    /// </summary>
    private static bool IsCurrent(string raw)
    {
        JObject document = ProphecyStateCodec.ReadDocument(raw);
        return Integer(document, "schema", 4) && document["catalogue"] is not null &&
            document["catalogue"]!.Type == JTokenType.String && document.Value<string>("catalogue") == "beyond-prophecies-4";
    }

    /// <summary>
    /// Accepts exactly the form Digest produces: 64 lowercase hex characters.
    /// </summary>
    private static bool Hash(string? value) => value is not null && value.Length == 64 && value.All(character =>
        character is >= '0' and <= '9' or >= 'a' and <= 'f');

    /// <summary>
    /// SHA-256 of the UTF-8 bytes, rendered as lowercase hex without separators.
    /// </summary>
    internal static string Digest(string value)
    {
        using SHA256 sha = SHA256.Create();
        return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(value))).Replace("-", string.Empty).ToLowerInvariant();
    }
}
