/*
 * Keeps a JSON archive of credited Rift clear rewards, held to 1,048,576 characters and 8192
 * entries per table. PrepareOrdered checks a per-source sequence against a stored watermark and
 * can move a matching schema-1 receipt into a schema-2 checkpoint. Prepare records receipts by id
 * in schema-1 archives only. Both return the new serialized archive, or null when the receipt is
 * already recorded, and throw InvalidDataException instead of changing anything when input is
 * invalid or conflicts.
 */
using System;
using System.Globalization;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Beyond.Plugin.Integration;

internal static class RiftClearReceiptArchive {
    /// <summary>
    /// Sets award to true only when the sequence advances and no legacy receipt for the id existed.
    /// </summary>
    internal static string PrepareOrdered(string raw, long world, string generation, long sequence, string id, string proof, out bool award) {
        // Excluding long.MaxValue keeps the through + 1 check below from overflowing.
        if (world == 0 || !Guid.TryParseExact(generation, "N", out _) || sequence <= 0 || sequence == long.MaxValue)
            throw new InvalidDataException("Invalid ordered Rift receipt source.");
        var archive = Read(raw);
        var receipts = (JObject)archive["receipts"]!;
        var streams = archive["streams"] as JObject ?? [];
        // Each source stream is keyed by world and generation, for example world 5 gives "5:"
        // followed by the 32-digit generation.
        var key = world.ToString(CultureInfo.InvariantCulture) + ":" + generation;
        var state = streams[key] as JObject;
        long through = state?.Value<long?>("through") ?? 0;
        if (through < 0 || through == long.MaxValue) throw new InvalidDataException("Invalid Rift receipt watermark.");
        award = false;
        // With through = 3, sequence 3 with the same id and proof returns null, sequence 2 throws,
        // sequence 4 advances, and sequence 5 throws as a gap.
        if (sequence <= through) {
            if (sequence < through) throw new InvalidDataException("Rift host source is behind the saved character checkpoint; exact pending credit retained for recovery.");
            if (state == null || state.Value<string>("id") != id || state.Value<string>("proof") != proof) throw new InvalidDataException("Conflicting latest ordered Rift receipt; original retained.");
            return null!;
        }
        if (sequence != through + 1) throw new InvalidDataException("Rift reward sequence has a gap; earlier credit must finish first.");
        // A legacy receipt with the same proof was already credited, so it is moved into the
        // checkpoint without setting award.
        if (receipts[id] is { } legacy) {
            if (legacy.Type != JTokenType.String || receipts.Value<string>(id) != proof) throw new InvalidDataException("Conflicting legacy Rift receipt; original retained.");
            receipts.Remove(id);
        } else award = true;
        // Only new keys count toward the limit; updating an existing stream is always allowed.
        if (streams[key] == null && streams.Count >= 8192) throw new InvalidDataException("Rift source checkpoint bound reached; original retained.");
        streams[key] = new JObject { ["through"] = sequence, ["id"] = id, ["proof"] = proof };
        // Writing a checkpoint raises the schema to 2, and Prepare rejects schema-2 archives after
        // that.
        archive["schema"] = 2;
        archive["streams"] = streams;
        var output = archive.ToString(Formatting.None);
        return output.Length <= 1048576 ? output : throw new InvalidDataException("Rift receipt checkpoint exceeds its bound; original retained.");
    }
    private static JObject Read(string raw) {
        if (raw == null) return new JObject { ["schema"] = 1, ["receipts"] = new JObject() };
        if (raw.Length > 1048576) throw new InvalidDataException("Rift receipt archive exceeds its native bound; original retained.");
        // Depth is capped at 8, and dates are not parsed, so string values stay exactly as stored.
        using var r = new JsonTextReader(new StringReader(raw)) { MaxDepth = 8, DateParseHandling = DateParseHandling.None };
        var a = JObject.Load(r, new JsonLoadSettings { DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error });
        // A successful r.Read() means content follows the object, and schema 2 must also carry a
        // streams object.
        if (r.Read() || a["schema"]?.Type != JTokenType.Integer || a.Value<int>("schema") is not (1 or 2) || a["receipts"] is not JObject || a.Value<int>("schema") == 2 && a["streams"] is not JObject)
            throw new InvalidDataException("Unsupported Rift receipt archive; original retained.");
        if (a["streams"] is JObject streams) foreach (var item in streams.Properties()) {
            // Each checkpoint needs an integer through from 1 to long.MaxValue - 1, plus string id
            // and proof values.
            if (item.Value is not JObject state || state["through"]?.Type != JTokenType.Integer ||
                state.Value<long>("through") is < 1 or long.MaxValue ||
                state["id"]?.Type != JTokenType.String || state["proof"]?.Type != JTokenType.String)
                throw new InvalidDataException("Invalid ordered Rift source checkpoint; original retained.");
        }
        return a;
    }
    internal static string Prepare(string raw, string id, string proof) {
        JObject archive;
        if (raw != null) {
            if (raw.Length > 1048576) throw new InvalidDataException("Rift receipt archive exceeds its native bound; original retained.");
            using var reader = new JsonTextReader(new StringReader(raw)) { MaxDepth = 8, DateParseHandling = DateParseHandling.None };
            archive = JObject.Load(reader, new JsonLoadSettings { DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error });
            // Only schema 1 is accepted here, unlike Read.
            if (reader.Read() || archive["schema"]?.Type != JTokenType.Integer || archive.Value<int>("schema") != 1 || archive["receipts"] is not JObject)
                throw new InvalidDataException("Unsupported Rift receipt archive; original retained.");
        } else archive = new JObject { ["schema"] = 1, ["receipts"] = new JObject() };
        var receipts = (JObject)archive["receipts"]!;
        // Repeating an id with the same proof is a no-op that returns null, while a different
        // proof throws.
        if (receipts[id] is { } existing) {
            if (existing.Type != JTokenType.String || receipts.Value<string>(id) != proof)
                throw new InvalidDataException("Conflicting Rift clear receipt; original retained.");
            return null!;
        }
        // Adding to a full archive throws, so the receipts table never holds more than 8192
        // entries.
        if (receipts.Count >= 8192) throw new InvalidDataException("Rift receipt archive is full; original retained.");
        receipts[id] = proof;
        var output = archive.ToString(Formatting.None);
        return output.Length <= 1048576 ? output : throw new InvalidDataException("Rift receipt archive would exceed its native bound; original retained.");
    }
}
