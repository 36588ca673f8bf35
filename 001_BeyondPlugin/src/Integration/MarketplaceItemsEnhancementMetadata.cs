/*
 * Converts item enhancement data between a string-keyed metadata dictionary and a
 * MarketplaceItemsEnhancements object, in both directions. ReadKnown enforces size limits, parses
 * each recognized key in a strict canonical form, then passes the result through
 * MarketplaceItemsEnhancementCodec and Append to confirm that re-emitting it reproduces the
 * input's recognized entries exactly. Append first normalizes its value through the same codec and
 * builds its entries in a separate dictionary. It merges them into the target only when the target
 * holds no recognized keys and the combined limits hold. Craft and quiver affixes are stored as
 * Base64 of a BinaryWriter layout, and ReadBinary accepts only text that WriteBinary reproduces
 * character for character. Provenance keys are handled by MarketplaceItemsProvenanceMetadata.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Beyond.Plugin.Integration;

internal static class MarketplaceItemsEnhancementMetadata
{
    /// <summary>
    /// Keys this class reads and writes itself, matched ordinally and so case-sensitively;
    /// Recognizes also accepts provenance keys.
    /// </summary>
    private static readonly string[] Keys =
    {
        "PathOfValheiman.ItemAffixes.v1", "pt.quiver.affixes", "pt.quiver.u",
        "pt.dur", "pt.food", "pt.fooddur", "pt.foodfresh", "pt.brew", "pt.keep",
        "pt.potionPower", "pt.oilbrew", "pt.oilkeep", "pt.brewKind",
        "pt_fg_mx", "pt.trinket.id", "PathOfValheiman.WeaponKind", "valheiman.ring",
        "valheiman.equipment.foodCapacity", "valheiman.equipment.arrowCapacity",
        "valheiman.equipment.v1.look", "pt.bonus", "pt.fish.caught", "pt.aged"
    };

    private static bool TryText(
        Dictionary<string, string> data,
        string key,
        out string value)
    {
        // A missing key reports false with an empty string, while a key that is present with a
        // null value is treated as malformed.
        if (!data.TryGetValue(key, out var text)) { value = ""; return false; }
        value = text ?? throw MarketplaceItemsCodec.Bad();
        return true;
    }

    internal static bool Recognizes(string key) =>
        key != null && (Keys.Contains(key, StringComparer.Ordinal)
            || MarketplaceItemsProvenanceMetadata.Recognizes(key));

    /// <summary>
    /// Returns the raw float bits, or null when the key is absent. The text must be exactly what
    /// round-trip "R" formatting produces: "1.5" passes, but "1.50" or "01.5" parse to 1.5 and
    /// format back as "1.5", so they throw.
    /// </summary>
    private static uint? Number(
        Dictionary<string, string> data,
        string key)
    {
        if (!TryText(data, key, out var text)) return null;
        if (!float.TryParse(
                text,
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out var value) ||
            !MarketplaceItemsCodec.Finite(MarketplaceItemsCodec.Bits(value), true)
            || value.ToString("R", CultureInfo.InvariantCulture) != text)
        {
            throw MarketplaceItemsCodec.Bad();
        }
        return MarketplaceItemsCodec.Bits(value);
    }

    private static string? Text(
        Dictionary<string, string> data,
        string key) =>
        TryText(data, key, out var text) ? text : null;

    /// <summary>
    /// Absence means false, and the only accepted value is "1"; "0" or "true" throw rather than
    /// reading as false.
    /// </summary>
    private static bool Marker(
        Dictionary<string, string> data,
        string key)
    {
        if (!TryText(data, key, out var text)) return false;
        if (text != "1") throw MarketplaceItemsCodec.Bad();
        return true;
    }

    /// <summary>
    /// NumberStyles.None rejects signs and whitespace, and the round-trip comparison rejects
    /// leading zeros: "07" parses to 7 but formats as "7", so it throws. Both bounds are inclusive.
    /// </summary>
    private static int Integer(
        string value,
        int minimum,
        int maximum)
    {
        if (!int.TryParse(
                value,
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out var result) ||
            result < minimum || result > maximum ||
            result.ToString(CultureInfo.InvariantCulture) != value)
        {
            throw MarketplaceItemsCodec.Bad();
        }
        return result;
    }

    /// <summary>
    /// Null when absent; otherwise the value must be 1, 2 or 3.
    /// </summary>
    private static int? Capacity(
        Dictionary<string, string> data,
        string key) =>
        TryText(data, key, out var text)
            ? Integer(text, 1, 3)
            : null;

    /// <summary>
    /// Returns null when no recognized key is present. The size checks still run first over every
    /// entry, recognized or not: at most 128 entries, keys up to 128 chars, values up to 32768
    /// chars, and at most 65536 UTF-8 bytes of keys and values in total.
    /// </summary>
    internal static MarketplaceItemsEnhancements? ReadKnown(
        Dictionary<string, string> data)
    {
        if (data == null || data.Count > 128) throw MarketplaceItemsCodec.Bad();
        var bytes = 0;
        foreach (var pair in data)
        {
            if (pair.Key == null || pair.Value == null ||
                pair.Key.Length > 128 || pair.Value.Length > 32768)
            {
                throw MarketplaceItemsCodec.Bad();
            }
            // The running byte total is checked after each entry, so an oversized dictionary fails
            // as soon as it crosses the limit.
            bytes += MarketplaceItemsCodec.Utf8.GetByteCount(pair.Key) +
                MarketplaceItemsCodec.Utf8.GetByteCount(pair.Value);
            if (bytes > 65536) throw MarketplaceItemsCodec.Bad();
        }
        if (!data.Keys.Any(Recognizes)) return null;
        var result = new MarketplaceItemsEnhancements
        {
            CraftAffixes = TryText(
                data,
                "PathOfValheiman.ItemAffixes.v1",
                out var affixes)
                ? ReadBinary(affixes) : null,
            QuiverAffixes = TryText(
                data,
                "pt.quiver.affixes",
                out var quiverAffixes)
                ? ReadBinary(quiverAffixes) : null,
            QuiverRollBits = Number(
                data,
                "pt.quiver.u"),
            DurabilityBonusBits = Number(
                data,
                "pt.dur"),
            FoodPowerBits = Number(
                data,
                "pt.food"),
            FoodDurationBits = Number(
                data,
                "pt.fooddur"),
            FoodFreshBits = Number(
                data,
                "pt.foodfresh"),
            BrewPowerBits = Number(
                data,
                "pt.brew"),
            BrewKeepBits = Number(
                data,
                "pt.keep"),
            PotionPowerBits = Number(
                data,
                "pt.potionPower"),
            OilPowerBits = Number(
                data,
                "pt.oilbrew"),
            OilKeepBits = Number(
                data,
                "pt.oilkeep"),
            BrewKind = Text(
                data,
                "pt.brewKind"),
            DurabilityShareCheckpointBits = Number(
                data,
                "pt_fg_mx"),
            TrinketId = Text(
                data,
                "pt.trinket.id"),
            WeaponKind = Text(
                data,
                "PathOfValheiman.WeaponKind"),
            Ring = Marker(data, "valheiman.ring"),
            FoodCapacity = Capacity(
                data,
                "valheiman.equipment.foodCapacity"),
            ArrowCapacity = Capacity(
                data,
                "valheiman.equipment.arrowCapacity"),
            Bonus = Marker(
                data,
                "pt.bonus"),
            FishCaught = Marker(
                data,
                "pt.fish.caught"),
            Provenance = MarketplaceItemsProvenanceMetadata.ReadKnown(
                data),
            Aged = TryText(
                data,
                "pt.aged",
                out _)
                ? Marker(data, "pt.aged")
                : null
        };
        // The look is either the literal "hidden" or "prefab:variant" with exactly one colon that
        // is not first. For example, "abc:3" gives Prefab "abc" and Variant 3, while ":3" and
        // "a:b:1" throw. The variant goes through Integer with range 0 to 1024.
        if (TryText(
                data,
                "valheiman.equipment.v1.look",
                out var look))
        {
            if (look == "hidden") result.Look = new MarketplaceItemsLook {
                Hidden = true
            };
            else
            {
                var colon = look.IndexOf(':');
                if (colon < 1 || colon != look.LastIndexOf(':')) throw MarketplaceItemsCodec.Bad();
                result.Look = new MarketplaceItemsLook {
                    Prefab = look[..colon],
                    Variant = Integer(look[(colon + 1)..], 0, 1024)
                };
            }
        }
        // Write followed by Read normalizes the parsed value. Append then re-emits it into an
        // empty dictionary, so Append's collision check cannot fail here.
        var canonical = MarketplaceItemsEnhancementCodec.Write(result);
        var reparsed = MarketplaceItemsEnhancementCodec.Read(canonical);
        var pending = new Dictionary<string, string>(StringComparer.Ordinal);
        Append(reparsed, pending);
        // The re-emitted entries must match the recognized input keys one to one with identical
        // values. Any key the codec drops or any value that re-emits differently raises
        // InvalidOperationException instead of a format error, so the caller can tell
        // unpreservable data from malformed data.
        if (pending.Count != data.Keys.Count(Recognizes) ||
            pending.Any(pair => !TryText(
                data,
                pair.Key,
                out var text) || pair.Value != text))
        {
            throw new InvalidOperationException(
                "Enhancement metadata cannot be preserved exactly.");
        }
        return reparsed;
    }

    /// <summary>
    /// A null value adds nothing. Otherwise the value is normalized through the codec, so what is
    /// written matches what ReadKnown would return. Entries are collected in a separate dictionary
    /// and copied into result only after every check passes, so a throw leaves result untouched.
    /// </summary>
    internal static void Append(
        MarketplaceItemsEnhancements? value,
        Dictionary<string, string> result)
    {
        if (result == null) throw MarketplaceItemsCodec.Bad();
        if (value == null) return;
        var value2 = MarketplaceItemsEnhancementCodec.Read(
            MarketplaceItemsEnhancementCodec.Write(value));
        var pending = new Dictionary<string, string>(StringComparer.Ordinal);
        if (value2.CraftAffixes != null)
            pending.Add(
                "PathOfValheiman.ItemAffixes.v1",
                WriteBinary(value2.CraftAffixes));
        if (value2.QuiverAffixes != null)
            pending.Add(
                "pt.quiver.affixes",
                WriteBinary(value2.QuiverAffixes));
        // Floats are written with "R" formatting, the same form Number requires when reading back.
        void Bits(string key, uint? bits)
        {
            if (bits != null)
                pending.Add(
                    key,
                    MarketplaceItemsCodec.Float(bits.Value).ToString(
                        "R",
                        CultureInfo.InvariantCulture));
        }
        void Text(string key, string? text)
        {
            if (text != null) pending.Add(key, text);
        }
        Bits("pt.quiver.u", value2.QuiverRollBits);
        Bits("pt.dur", value2.DurabilityBonusBits);
        Bits("pt.food", value2.FoodPowerBits);
        Bits("pt.fooddur", value2.FoodDurationBits);
        Bits("pt.foodfresh", value2.FoodFreshBits);
        Bits("pt.brew", value2.BrewPowerBits);
        Bits("pt.keep", value2.BrewKeepBits);
        Bits("pt.potionPower", value2.PotionPowerBits);
        Bits("pt.oilbrew", value2.OilPowerBits);
        Bits("pt.oilkeep", value2.OilKeepBits);
        Text("pt.brewKind", value2.BrewKind);
        Bits("pt_fg_mx", value2.DurabilityShareCheckpointBits);
        Text("pt.trinket.id", value2.TrinketId);
        Text("PathOfValheiman.WeaponKind", value2.WeaponKind);
        // Booleans are written as "1" only when true, and nothing is written when false, matching
        // Marker's rule that absence means false.
        if (value2.Ring) pending.Add("valheiman.ring", "1");
        if (value2.FoodCapacity != null) pending.Add(
            "valheiman.equipment.foodCapacity",
            value2.FoodCapacity.Value.ToString(
                CultureInfo.InvariantCulture));
        if (value2.ArrowCapacity != null) pending.Add(
            "valheiman.equipment.arrowCapacity",
            value2.ArrowCapacity.Value.ToString(
                CultureInfo.InvariantCulture));
        if (value2.Look != null)
            pending.Add(
                "valheiman.equipment.v1.look",
                value2.Look.Hidden
                    ? "hidden"
                    : value2.Look.Prefab + ":" +
                        value2.Look.Variant.ToString(
                            CultureInfo.InvariantCulture));
        if (value2.Bonus) pending.Add("pt.bonus", "1");
        if (value2.FishCaught) pending.Add("pt.fish.caught", "1");
        MarketplaceItemsProvenanceMetadata.Append(
            value2.Provenance, pending);
        // Aged is written only when true; false and null both produce no entry.
        if (value2.Aged == true) pending.Add("pt.aged", "1");
        var combined = 0;
        // These are the same per-entry and total byte limits ReadKnown enforces, applied to
        // existing plus new entries, so the merged dictionary stays within what ReadKnown accepts.
        foreach (var pair in result.Concat(pending))
        {
            if (pair.Key == null || pair.Value == null ||
                pair.Key.Length > 128 || pair.Value.Length > 32768)
            {
                throw MarketplaceItemsCodec.Bad();
            }
            combined += MarketplaceItemsCodec.Utf8.GetByteCount(pair.Key) +
                MarketplaceItemsCodec.Utf8.GetByteCount(pair.Value);
            if (combined > 65536) throw MarketplaceItemsCodec.Bad();
        }
        // Refuses to merge when the combined count would exceed 128, when result already holds any
        // recognized key, or when any new key already exists in result. Existing data is never
        // overwritten or mixed with a second set.
        if (result.Count + pending.Count > 128 ||
            result.Keys.Any(Recognizes) ||
            pending.Keys.Any(result.ContainsKey))
        {
            throw new InvalidOperationException(
                "Existing enhancement metadata cannot be overwritten.");
        }
        foreach (var pair in pending) result.Add(pair.Key, pair.Value);
    }

    /// <summary>
    /// Element counts are limited to 0 through 64 inclusive.
    /// </summary>
    private static int Count(BinaryReader reader)
    {
        var value = reader.ReadInt32();
        if (value < 0 || value > 64) throw MarketplaceItemsCodec.Bad();
        return value;
    }

    /// <summary>
    /// Enumeration values only have to be non-negative; there is no upper bound here.
    /// </summary>
    private static int EnumNumber(BinaryReader reader)
    {
        var value = reader.ReadInt32();
        if (value < 0) throw MarketplaceItemsCodec.Bad();
        return value;
    }

    /// <summary>
    /// Reads a float as its raw bits and rejects values that fail MarketplaceItemsCodec.Finite,
    /// without converting them.
    /// </summary>
    private static uint RawBits(BinaryReader reader)
    {
        var bits = reader.ReadUInt32();
        if (!MarketplaceItemsCodec.Finite(bits, false))
            throw MarketplaceItemsCodec.Bad();
        return bits;
    }

    /// <summary>
    /// Decodes the 7-bit variable-length prefix that BinaryWriter.Write(string) emits: low bits
    /// come first, and a set high bit means another byte follows. A fifth byte may use only its low
    /// 3 bits, keeping the length within 32 bits.
    /// </summary>
    private static string Source(BinaryReader reader)
    {
        uint length = 0;
        for (var index = 0; index < 5; index++)
        {
            var value = reader.ReadByte();
            if (index == 4 && (value & 0xF8) != 0)
                throw MarketplaceItemsCodec.Bad();
            length |= (uint)(value & 127) << (index * 7);
            if ((value & 128) != 0) continue;
            // Non-minimal prefixes are rejected: length 5 sent as 0x85 0x00 ends in a zero byte
            // after the first, so it throws, and only 0x05 is accepted. The length is also capped
            // at 512 bytes and at the bytes left in the stream.
            if (index > 0 && value == 0 || length > 512 ||
                length > reader.BaseStream.Length -
                reader.BaseStream.Position)
            {
                throw MarketplaceItemsCodec.Bad();
            }
            var bytes = reader.ReadBytes((int)length);
            if (bytes.Length != length) throw MarketplaceItemsCodec.Bad();
            var text = MarketplaceItemsCodec.Utf8.GetString(bytes);
            // The decoded text must also pass MarketplaceItemsCodec.Plain with limit 128, the same
            // check WriteBinary applies before writing a source.
            if (!MarketplaceItemsCodec.Plain(
                    text,
                    128))
            {
                throw MarketplaceItemsCodec.Bad();
            }
            return text;
        }
        throw MarketplaceItemsCodec.Bad();
    }

    /// <summary>
    /// The layout is: an int32 version equal to 1, then a row count. Each row holds a source
    /// string, Stat, ValueBits, Form, SourceStat, PerBits and From, then a counted list of subject
    /// ints, then a counted list of gates, each with When, ThresholdBits, After and Over.
    /// </summary>
    private static MarketplaceItemsCraftAffix[] ReadBinary(string text)
    {
        if (text == null || text.Length == 0 || text.Length > 32768)
            throw MarketplaceItemsCodec.Bad();
        try
        {
            var bytes = Convert.FromBase64String(text);
            // Re-encoding must reproduce the input, so Base64 with non-canonical padding or
            // trailing bits is rejected.
            if (Convert.ToBase64String(bytes) != text)
                throw MarketplaceItemsCodec.Bad();
            using var stream = new MemoryStream(bytes, false);
            using var reader = new BinaryReader(
                stream,
                MarketplaceItemsCodec.Utf8,
                true);
            if (reader.ReadInt32() != 1) throw MarketplaceItemsCodec.Bad();
            var count = Count(reader);
            var result = new MarketplaceItemsCraftAffix[count];
            var sources = new HashSet<string>(StringComparer.Ordinal);
            for (var index = 0; index < count; index++)
            {
                var row = new MarketplaceItemsCraftAffix
                {
                    Source = Source(reader),
                    Stat = EnumNumber(reader),
                    ValueBits = RawBits(reader),
                    Form = EnumNumber(reader),
                    SourceStat = EnumNumber(reader),
                    PerBits = RawBits(reader),
                    From = EnumNumber(reader)
                };
                // Sources must be unique within one affix list under ordinal comparison.
                if (!sources.Add(row.Source))
                    throw MarketplaceItemsCodec.Bad();
                row.Subjects = new int[Count(reader)];
                for (var i = 0; i < row.Subjects.Length; i++)
                    row.Subjects[i] = EnumNumber(reader);
                row.Gates = new MarketplaceItemsCraftGate[Count(reader)];
                for (var i = 0; i < row.Gates.Length; i++)
                    row.Gates[i] = new MarketplaceItemsCraftGate
                    {
                        When = EnumNumber(reader),
                        ThresholdBits = RawBits(reader),
                        After = EnumNumber(reader),
                        Over = EnumNumber(reader)
                    };
                result[index] = row;
            }
            // Trailing bytes are rejected. The rewrite comparison then requires the text to be
            // exactly what WriteBinary would produce for the decoded rows.
            if (stream.Position != stream.Length ||
                WriteBinary(result) != text)
                throw MarketplaceItemsCodec.Bad();
            return result;
        }
        catch (Exception ex) when (
            ex is IOException or FormatException or OverflowException or
                ArgumentException)
        {
            throw MarketplaceItemsCodec.Bad();
        }
    }

    /// <summary>
    /// Applies the same field rules ReadBinary enforces, so anything it writes can be read back.
    /// The leaveOpen flag keeps the stream usable after the writer block disposes and flushes the
    /// writer, which has to happen before ToArray.
    /// </summary>
    private static string WriteBinary(
        MarketplaceItemsCraftAffix[] rows)
    {
        if (rows == null || rows.Length > 64)
            throw MarketplaceItemsCodec.Bad();
        using var stream = new MemoryStream();
        using (var writer = new BinaryWriter(
                   stream,
                   MarketplaceItemsCodec.Utf8,
                   true))
        {
            writer.Write(1);
            writer.Write(rows.Length);
            var sources = new HashSet<string>(StringComparer.Ordinal);
            foreach (var row in rows)
            {
                if (row == null ||
                    !MarketplaceItemsCodec.Plain(
                        row.Source,
                        128) ||
                    !sources.Add(row.Source) || row.Stat < 0 ||
                    row.Form < 0 || row.SourceStat < 0 || row.From < 0 ||
                    !MarketplaceItemsCodec.Finite(row.ValueBits, false) ||
                    !MarketplaceItemsCodec.Finite(row.PerBits, false) ||
                    row.Subjects == null || row.Subjects.Length > 64 ||
                    row.Subjects.Any(s => s < 0) || row.Gates == null ||
                    row.Gates.Length > 64)
                {
                    throw MarketplaceItemsCodec.Bad();
                }
                writer.Write(row.Source);
                writer.Write(row.Stat);
                writer.Write(row.ValueBits);
                writer.Write(row.Form);
                writer.Write(row.SourceStat);
                writer.Write(row.PerBits);
                writer.Write(row.From);
                writer.Write(row.Subjects.Length);
                foreach (var subject in row.Subjects) writer.Write(subject);
                writer.Write(row.Gates.Length);
                foreach (var gate in row.Gates)
                {
                    if (gate == null || gate.When < 0 || gate.After < 0 ||
                        gate.Over < 0 ||
                        !MarketplaceItemsCodec.Finite(gate.ThresholdBits, false))
                    {
                        throw MarketplaceItemsCodec.Bad();
                    }
                    writer.Write(gate.When);
                    writer.Write(gate.ThresholdBits);
                    writer.Write(gate.After);
                    writer.Write(gate.Over);
                }
                // 24576 bytes is the most that fits in 32768 Base64 chars (24576 / 3 × 4 = 32768).
                // Checking after each row stops an oversized list early, and the length check
                // below backs it up.
                if (stream.Length > 24576) {
                    throw MarketplaceItemsCodec.Bad();
                }
            }
        }
        var result = Convert.ToBase64String(stream.ToArray());
        if (result.Length > 32768) throw MarketplaceItemsCodec.Bad();
        return result;
    }
}
