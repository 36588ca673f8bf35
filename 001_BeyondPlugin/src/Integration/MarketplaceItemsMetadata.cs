/*
 * Converts item metadata between a flat string dictionary and a structured MarketplaceItemsState,
 * decodes a base64 binary gear record, and decides a minimum listing price for gear and jewels.
 * Read checks size limits, parses each recognized key into state, and passes the state through
 * MarketplaceItemsStateCodec. It then rebuilds the dictionary with Append and accepts the input
 * only if every recognized key comes back with the same value. ReadLocal likewise accepts a binary
 * record only if re-encoding it through Envelope gives back the same text. TryMinimum rejects
 * items that fail its family, rarity and state checks, then leaves the pricing itself to
 * MarketplacePriceRules.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Beyond.Core;
using PassiveTree.Loot;

namespace Beyond.Plugin.Integration;

/// <summary>
/// Reads and writes the native item metadata keys; all parsing is strict, so input that is not
/// canonical throws rather than being repaired.
/// </summary>
internal static class MarketplaceItemsMetadata
{
    /// <summary>
    /// Exact keys this adapter owns; "pt.sigil.v2" is the plain key, distinct from the dotted
    /// per-slot keys matched by VersionSlot.
    /// </summary>
    private static readonly string[] Keys = { "pt.unid", "pt.gem.iid", "pt.gem.rev", "pt.scroll", "pt.scroll.for", "pt.corrupt", "pt.corrupt.imp", "pt.rc.quality", "pt.rc.level", "pt.rc.durability", "pt.rc.durability2", "pt.sockets", "pt.sigils", "pt.influence", "pt.sealed", "pt.ascend", "pt.enchant", "pov.defence.base", "pt.unique.rules", "pt.ilvl", "pt.jewel.balance532", "pt.loot", "pt.sigil.v2" };
    private const string VersionPrefix = "pt.sigil.v2.";

    /// <summary>
    /// Returns false with an empty value when the key is absent; a key that is present with a null
    /// value throws instead of counting as absent.
    /// </summary>
    private static bool TryText(Dictionary<string, string> data, string key, out string value)
    {
        if (!data.TryGetValue(key, out string? loaded)) { value = ""; return false; }
        value = loaded ?? throw MarketplaceItemsCodec.Bad();
        return true;
    }

    /// <summary>
    /// A key is recognized if it is listed in Keys, is a valid sigil version slot, or carries a map
    /// prefix; Read counts these keys and Append refuses to write over them.
    /// </summary>
    internal static bool Recognizes(string key) => key != null && (Keys.Contains(key, StringComparer.Ordinal) || VersionSlot(key, out _) || IsMapKey(key));
    private static bool IsMapKey(string key) => key.StartsWith("pt.tmap.", StringComparison.Ordinal) || key.StartsWith("pt.hmap.", StringComparison.Ordinal);
    /// <summary>
    /// Accepts only the prefix followed by a canonical decimal from 0 to 35: "pt.sigil.v2.7" gives
    /// 7, while "pt.sigil.v2.07", "pt.sigil.v2.+7" and "pt.sigil.v2.36" are rejected.
    /// </summary>
    private static bool VersionSlot(string key, out int slot)
    {
        slot = -1;
        if (key == null || !key.StartsWith(VersionPrefix, StringComparison.Ordinal)) return false;
        string text = key.Substring(VersionPrefix.Length);
        return int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out slot) && slot >= 0 && slot <= 35 && text == slot.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Parses a canonical decimal within [minimum, maximum]; NumberStyles.None rejects signs and
    /// spaces, and the round-trip comparison rejects leading zeros. The default minimum of 1
    /// rejects "0", and Integer(x, 2, 2) accepts only "2".
    /// </summary>
    private static int Integer(string value, int minimum = 1, int maximum = int.MaxValue)
    {
        if (!int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out int result) || result < minimum || result > maximum || value != result.ToString(CultureInfo.InvariantCulture)) throw MarketplaceItemsCodec.Bad();
        return result;
    }
    /// <summary>
    /// Allows a sign but must round-trip, so "-5" passes while "+5" and "-0" fail.
    /// </summary>
    private static long Long(string value)
    {
        if (!long.TryParse(value, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out long result) || value != result.ToString(CultureInfo.InvariantCulture)) throw MarketplaceItemsCodec.Bad();
        return result;
    }
    /// <summary>
    /// Returns the raw float bits so values are stored exactly; the text must equal the "R" form of
    /// the parsed float ("1.5" passes, "1.50" fails), and the bits must pass
    /// MarketplaceItemsCodec.Finite with positive set.
    /// </summary>
    private static uint FloatBits(string value)
    {
        if (!float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float result) || !MarketplaceItemsCodec.Finite(MarketplaceItemsCodec.Bits(result), positive: true) || result.ToString("R", CultureInfo.InvariantCulture) != value) throw MarketplaceItemsCodec.Bad();
        return MarketplaceItemsCodec.Bits(result);
    }
    /// <summary>
    /// Inverse of FloatBits used when writing; throws for bits that Finite rejects, so Append
    /// cannot emit a value that Read would refuse.
    /// </summary>
    private static string F(uint value) => MarketplaceItemsCodec.Finite(value, positive: true) ? MarketplaceItemsCodec.Float(value).ToString("R", CultureInfo.InvariantCulture) : throw MarketplaceItemsCodec.Bad();
    private static string I(int value) => value.ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// Null when the key is absent; when present, the value must be an integer from 1 to maximum or
    /// the call throws.
    /// </summary>
    private static int? OptionalInt(Dictionary<string, string> data, string key, int maximum = int.MaxValue) => TryText(data, key, out string? value) ? Integer(value, 1, maximum) : null;
    private static string? OptionalText(Dictionary<string, string> data, string key) => TryText(data, key, out string? value) ? value : null;
    /// <summary>
    /// Presence markers must hold exactly "1".
    /// </summary>
    private static void Marker(string value) { if (value != "1") throw MarketplaceItemsCodec.Bad(); }

    /// <summary>
    /// Parses metadata for one item family into state; throws on malformed, incomplete or
    /// non-canonical data rather than dropping it.
    /// </summary>
    internal static MarketplaceItemsState Read(Dictionary<string, string> data, string family)
    {
        // At most 128 entries; the loop also caps key length at 128, value length at 32K
        // characters, and combined UTF-8 size at 65536 bytes.
        if (data == null || data.Count > 128) throw MarketplaceItemsCodec.Bad();
        int bytes = 0;
        foreach (KeyValuePair<string, string> item in data)
        {
            if (item.Key == null || item.Value == null || item.Key.Length > 128 || item.Value.Length > 32 * 1024) throw MarketplaceItemsCodec.Bad();
            bytes += MarketplaceItemsCodec.Utf8.GetByteCount(item.Key) + MarketplaceItemsCodec.Utf8.GetByteCount(item.Value);
            if (bytes > 65536) throw MarketplaceItemsCodec.Bad();
            // Map keys use InvalidOperationException, so callers can tell a refusal to transfer
            // apart from a format error.
            if (IsMapKey(item.Key)) throw new InvalidOperationException("World-bound maps require their original world authority and cannot be transferred by this item adapter.");
            // A prefixed key that is not a valid slot would not be recognized and would pass as
            // foreign metadata, so it is rejected here.
            if (item.Key.StartsWith(VersionPrefix, StringComparison.Ordinal) && !VersionSlot(item.Key, out _)) throw MarketplaceItemsCodec.Bad();
        }
        if (family == "treasure-map" || family == "hall-map") throw new InvalidOperationException("World-bound maps require their original world authority and cannot be transferred by this item adapter.");
        MarketplaceItemsState state = new() { Family = family };
        if (TryText(data, "pt.unid", out string? marker)) { Marker(marker); state.Unidentified = true; }
        // Gem identity and revision must appear together, and the revision must be exactly "1".
        bool gemId = TryText(data, "pt.gem.iid", out string? gemText), gemRevision = TryText(data, "pt.gem.rev", out string? revisionText);
        if (gemId || gemRevision)
        {
            if (!gemId || !gemRevision) throw new InvalidOperationException("A skill gem with an unfinished instance identity cannot be transferred.");
            state.Gem = new MarketplaceItemsGemState { Iid = gemText, Revision = Integer(revisionText, 1, 1) };
        }
        // Accepted forms are "theme:<id>:<tier 1-5>", "boss:<id>" and "t0:<id>"; "theme:x:3"
        // yields Kind theme with Tier 3, and any other shape throws.
        if (TryText(data, "pt.scroll", out string? scroll))
        {
            string[] scrollParts = scroll.Split(':');
            if (scrollParts.Length == 3 && scrollParts[0] == "theme") state.Scroll = new MarketplaceItemsScrollState { Kind = scrollParts[0], Id = scrollParts[1], Tier = Integer(scrollParts[2], 1, 5) };
            else if (scrollParts.Length == 2 && (scrollParts[0] == "boss" || scrollParts[0] == "t0")) state.Scroll = new MarketplaceItemsScrollState { Kind = scrollParts[0], Id = scrollParts[1] };
            else throw MarketplaceItemsCodec.Bad();
        }
        // The binding needs the scroll to be parsed first, so a binding without a scroll throws.
        if (TryText(data, "pt.scroll.for", out string? binding)) { if (state.Scroll == null) throw MarketplaceItemsCodec.Bad(); state.Scroll.BoundCharacter = Long(binding); }
        // Either key alone creates a corruption state; a trailing "!" on the implicit is stripped
        // and recorded as Overwrite ("abc!" gives Implicit "abc" and Overwrite true), and Append
        // adds it back.
        bool corrupted = TryText(data, "pt.corrupt", out string? corrupt), overwrite = TryText(data, "pt.corrupt.imp", out string? implicitValue);
        if (corrupted || overwrite)
        {
            if (corrupted) Marker(corrupt!);
            state.Corruption = new MarketplaceItemsCorruptionState { Marked = corrupted };
            if (overwrite) { bool lockedText = implicitValue!.EndsWith("!", StringComparison.Ordinal); state.Corruption.Implicit = lockedText ? implicitValue.Substring(0, implicitValue.Length - 1) : implicitValue; state.Corruption.Overwrite = lockedText; }
        }
        // Any one craft key creates the marks object; each missing key stays null.
        if (data.ContainsKey("pt.rc.quality") || data.ContainsKey("pt.rc.level") || data.ContainsKey("pt.rc.durability") || data.ContainsKey("pt.rc.durability2")) state.CraftMarks = new MarketplaceItemsCraftMarksState { Quality = OptionalInt(data, "pt.rc.quality"), Level = OptionalInt(data, "pt.rc.level"), Durability = OptionalInt(data, "pt.rc.durability"), Durability2 = OptionalInt(data, "pt.rc.durability2") };
        List<MarketplaceItemsSigilVersionState> versions = new();
        // Every valid slot key is collected, and its value must be exactly "2".
        foreach (KeyValuePair<string, string> item in data) if (VersionSlot(item.Key, out int slot)) versions.Add(new MarketplaceItemsSigilVersionState { Slot = slot, Version = Integer(item.Value, 2, 2) });
        if (data.ContainsKey("pt.sockets") || data.ContainsKey("pt.sigils") || versions.Count > 0)
        {
            state.Sockets = new MarketplaceItemsSocketsState { StoredKinds = OptionalText(data, "pt.sockets"), Versions = versions.OrderBy(v => v.Slot).ToArray() };
            // Sigils are split on '|' and empty segments become null, so "a||b" gives [a, null,
            // b]; an empty value gives an empty array, not one null.
            if (TryText(data, "pt.sigils", out string? sigils)) state.Sockets.Sigils = sigils.Length == 0 ? Array.Empty<string?>() : sigils.Split('|').Select(v => v.Length == 0 ? null : v).ToArray();
        }
        // An empty influence value gives an empty array rather than one empty string.
        if (TryText(data, "pt.influence", out string? influence)) state.Influences = influence.Length == 0 ? Array.Empty<string>() : influence.Split(',');
        state.SealedAffix = OptionalText(data, "pt.sealed");
        state.DefenceProfile = OptionalText(data, "pov.defence.base");
        state.UniqueRevision = OptionalInt(data, "pt.unique.rules");
        state.UniqueLevel = OptionalInt(data, "pt.ilvl");
        // Jewel balance must fall between 1 and 32.
        state.JewelBalance = OptionalInt(data, "pt.jewel.balance532", 32);
        if (TryText(data, "pt.sigil.v2", out string? sigilVersion)) state.SigilVersion = Integer(sigilVersion, 2, 2);
        if (TryText(data, "pt.enchant", out string? enchant))
        {
            // Text before the first '|' is the definition and the rest is the tier; "d|t" gives
            // tier "t", "d" gives a null tier, and a second '|' throws.
            int at = enchant.IndexOf('|'); state.Enchant = new MarketplaceItemsEnchantState { Definition = at < 0 ? enchant : enchant.Substring(0, at), Tier = at < 0 ? null : enchant.Substring(at + 1) };
            if (at >= 0 && state.Enchant.Tier!.IndexOf('|') >= 0) throw MarketplaceItemsCodec.Bad();
        }
        if (TryText(data, "pt.ascend", out string? ascend)) state.Ascension = Ascension(ascend);
        // Loot rows are "def=value" or "def=value@ref" separated by ';', with at most 128 rows.
        // The definition must be non-empty, each row has exactly one '=' and at most one '@', and
        // the value is read with FloatBits.
        if (TryText(data, "pt.loot", out string? loot))
        {
            if (loot.Length == 0) state.LegacyAffixes = Array.Empty<MarketplaceItemsLegacyAffixState>();
            else
            {
                string[] rows = loot.Split(';');
                if (rows.Length > 128) throw MarketplaceItemsCodec.Bad();
                state.LegacyAffixes = rows.Select(row => { int at = row.IndexOf('='); if (at <= 0 || row.IndexOf('=', at + 1) >= 0) throw MarketplaceItemsCodec.Bad(); string value = row.Substring(at + 1); int roll = value.IndexOf('@'); if (roll >= 0 && value.IndexOf('@', roll + 1) >= 0) throw MarketplaceItemsCodec.Bad(); return new MarketplaceItemsLegacyAffixState { Definition = row.Substring(0, at), ValueBits = FloatBits(roll < 0 ? value : value.Substring(0, roll)), Reference = roll < 0 ? null : value.Substring(roll + 1) }; }).ToArray();
            }
        }
        // Normalizes through the state codec, so any state the codec rejects or reshapes fails
        // here or in the comparison below.
        state = MarketplaceItemsStateCodec.Read(MarketplaceItemsStateCodec.Write(state));
        // Rebuilds the dictionary from the normalized state for an exact comparison with the
        // input.
        Dictionary<string, string> pending = new(StringComparer.Ordinal); Append(state, pending); int recognized = 0;
        // Each recognized input key must reappear with an identical value, which rejects data the
        // state cannot represent losslessly.
        foreach (KeyValuePair<string, string> item in data) if (Recognizes(item.Key) && !(TryText(pending, item.Key, out string value) && value == item.Value)) throw new InvalidOperationException("The item's known native metadata cannot be preserved exactly.");
        foreach (KeyValuePair<string, string> item in data) if (Recognizes(item.Key)) recognized++;
        // Matching counts also rule out keys the rebuild produces that the input lacked, such as
        // an empty key that Append writes back differently.
        if (recognized != pending.Count) throw new InvalidOperationException("The item has incomplete native metadata.");
        return state;
    }

    /// <summary>
    /// Kind 2 is "2|essence|biome". Kind 1 has twelve fields: kind, essence, biome, an optional
    /// reference, two lists of 11 floats, then six single floats. Biome must be between 1 and 512.
    /// </summary>
    private static MarketplaceItemsAscensionState Ascension(string raw)
    {
        // Each damage list must hold exactly 11 comma-separated canonical floats.
        uint[] Damage(string text) { string[] parts = text.Split(','); if (parts.Length != 11) throw MarketplaceItemsCodec.Bad(); return parts.Select(FloatBits).ToArray(); }
        string[] parsed = raw.Split('|');
        if (parsed.Length == 3 && parsed[0] == "2") return new MarketplaceItemsAscensionState { Kind = 2, Essence = parsed[1], Biome = Integer(parsed[2], 1, 512) };
        if (parsed.Length != 12 || parsed[0] != "1") throw MarketplaceItemsCodec.Bad();
        return new MarketplaceItemsAscensionState { Kind = 1, Essence = parsed[1], Biome = Integer(parsed[2], 1, 512), Reference = parsed[3].Length == 0 ? null : parsed[3], DamageBits = Damage(parsed[4]), DamagePerLevelBits = Damage(parsed[5]), DurabilityBits = FloatBits(parsed[6]), DurabilityPerLevelBits = FloatBits(parsed[7]), BlockBits = FloatBits(parsed[8]), BlockPerLevelBits = FloatBits(parsed[9]), DeflectionBits = FloatBits(parsed[10]), DeflectionPerLevelBits = FloatBits(parsed[11]) };
    }
    /// <summary>
    /// Writes the same layout Ascension(string) reads; a null reference becomes an empty field,
    /// which reads back as null.
    /// </summary>
    private static string Ascension(MarketplaceItemsAscensionState state) => state.Kind == 2 ? "2|" + state.Essence + "|" + I(state.Biome) : string.Join("|", new[] { "1", state.Essence, I(state.Biome), state.Reference ?? "", string.Join(",", state.DamageBits.Select(F)), string.Join(",", state.DamagePerLevelBits.Select(F)), F(state.DurabilityBits), F(state.DurabilityPerLevelBits), F(state.BlockBits), F(state.BlockPerLevelBits), F(state.DeflectionBits), F(state.DeflectionPerLevelBits) });
    /// <summary>
    /// Writes the state's metadata into result. The state is normalized first, and all keys are
    /// built in a separate dictionary, so result is changed only after every check has passed.
    /// </summary>
    internal static void Append(MarketplaceItemsState state, Dictionary<string, string> result)
    {
        if (result == null) throw MarketplaceItemsCodec.Bad(); state = MarketplaceItemsStateCodec.Read(MarketplaceItemsStateCodec.Write(state));
        if (state.Family == "treasure-map" || state.Family == "hall-map") throw new InvalidOperationException("World-bound map authority cannot be recreated by an item metadata writer.");
        Dictionary<string, string> pending = new(StringComparer.Ordinal);
        // Null optional integers are skipped, matching OptionalInt, which reads an absent key as
        // null.
        void AddInt(string key, int? value) { if (value.HasValue) pending.Add(key, I(value.Value)); }
        if (state.Unidentified) pending.Add("pt.unid", "1");
        if (state.Gem != null) { pending.Add("pt.gem.iid", state.Gem.Iid); pending.Add("pt.gem.rev", I(state.Gem.Revision)); }
        // The tier segment is written only for theme scrolls, matching the three-part form that
        // Read expects.
        if (state.Scroll != null) { pending.Add("pt.scroll", state.Scroll.Kind + ":" + state.Scroll.Id + (state.Scroll.Kind == "theme" ? ":" + I(state.Scroll.Tier) : "")); if (state.Scroll.BoundCharacter.HasValue) pending.Add("pt.scroll.for", state.Scroll.BoundCharacter.Value.ToString(CultureInfo.InvariantCulture)); }
        if (state.Corruption != null) { if (state.Corruption.Marked) pending.Add("pt.corrupt", "1"); if (state.Corruption.Implicit != null) pending.Add("pt.corrupt.imp", state.Corruption.Implicit + (state.Corruption.Overwrite ? "!" : "")); }
        if (state.CraftMarks != null) { AddInt("pt.rc.quality", state.CraftMarks.Quality); AddInt("pt.rc.level", state.CraftMarks.Level); AddInt("pt.rc.durability", state.CraftMarks.Durability); AddInt("pt.rc.durability2", state.CraftMarks.Durability2); }
        if (state.Sockets != null)
        {
            if (state.Sockets.StoredKinds != null) pending.Add("pt.sockets", state.Sockets.StoredKinds);
            // Null sigils become empty segments, which Read turns back into null.
            if (state.Sockets.Sigils != null) pending.Add("pt.sigils", string.Join("|", state.Sockets.Sigils.Select(v => v ?? "")));
            foreach (MarketplaceItemsSigilVersionState version in state.Sockets.Versions) pending.Add(VersionPrefix + I(version.Slot), I(version.Version));
        }
        if (state.Influences != null) pending.Add("pt.influence", string.Join(",", state.Influences));
        if (state.SealedAffix != null) pending.Add("pt.sealed", state.SealedAffix);
        if (state.Ascension != null) pending.Add("pt.ascend", Ascension(state.Ascension));
        if (state.Enchant != null) pending.Add("pt.enchant", state.Enchant.Definition + (state.Enchant.Tier == null ? "" : "|" + state.Enchant.Tier));
        if (state.DefenceProfile != null) pending.Add("pov.defence.base", state.DefenceProfile);
        AddInt("pt.unique.rules", state.UniqueRevision); AddInt("pt.ilvl", state.UniqueLevel); AddInt("pt.jewel.balance532", state.JewelBalance); AddInt("pt.sigil.v2", state.SigilVersion);
        if (state.LegacyAffixes != null) pending.Add("pt.loot", string.Join(";", state.LegacyAffixes.Select(v => v.Definition + "=" + F(v.ValueBits) + (v.Reference == null ? "" : "@" + v.Reference))));
        // Refuses if result already holds any recognized key, even one this state would not write,
        // so existing native metadata is never mixed with new values.
        if (result.Keys.Any(Recognizes) || pending.Keys.Any(result.ContainsKey)) throw new InvalidOperationException("Known item metadata already exists; originals are retained.");
        foreach (KeyValuePair<string, string> item in pending) result.Add(item.Key, item.Value);
    }
}

/// <summary>
/// Decodes the base64 binary gear record and maps it onto GearEnvelope.
/// </summary>
internal static class MarketplaceItemsNativeFormat
{
    /// <summary>
    /// Input must be non-empty, at most 32K characters and free of whitespace. It must decode to at
    /// most 24K bytes, and re-encoding must match exactly, which rejects non-canonical base64.
    /// </summary>
    internal static MarketplaceItemsGear ReadLocal(string raw)
    {
        if (raw == null || raw.Length == 0 || raw.Length > 32 * 1024 || raw.Any(char.IsWhiteSpace)) throw MarketplaceItemsCodec.Bad();
        byte[] bytes; try { bytes = Convert.FromBase64String(raw); } catch (FormatException) { throw MarketplaceItemsCodec.Bad(); }
        if (bytes.Length > 24 * 1024 || Convert.ToBase64String(bytes) != raw) throw MarketplaceItemsCodec.Bad();
        using System.IO.MemoryStream stream = new(bytes, false); using System.IO.BinaryReader r = new(stream, MarketplaceItemsCodec.Utf8, true);
        try
        {
            // The record starts with the format number 2, read as a little-endian Int32.
            if (r.ReadInt32() != 2) throw MarketplaceItemsCodec.Bad();
            // Layout is guid (up to 32 characters), origin (up to 128), item level, then up to 16
            // affixes. Each affix carries a definition, revision, tier, place byte, target byte
            // and up to 8 modifiers.
            MarketplaceItemsGear item = new() { Guid = Text(r, 32), Origin = Text(r, 128), ItemLevel = r.ReadInt32() };
            int count = Count(r, 16); item.Affixes = new MarketplaceItemsAffix[count];
            for (int i = 0; i < count; i++)
            {
                MarketplaceItemsAffix affix = new() { Definition = Text(r, 128), Revision = r.ReadInt32(), Tier = Text(r, 32), Place = r.ReadByte(), Target = r.ReadByte() };
                int mods = Count(r, 8); affix.Modifiers = new MarketplaceItemsModifier[mods];
                for (int j = 0; j < mods; j++)
                {
                    // Value and Rolled are kept as raw float bits; each modifier ends with up to 8
                    // Int32 subjects.
                    MarketplaceItemsModifier mod = new() { Stat = r.ReadInt32(), Form = r.ReadInt32(), ValueBits = r.ReadUInt32(), RolledBits = r.ReadUInt32() };
                    int subjects = Count(r, 8); mod.Subjects = new int[subjects]; for (int s = 0; s < subjects; s++) mod.Subjects[s] = r.ReadInt32();
                    affix.Modifiers[j] = mod;
                }
                item.Affixes[i] = affix;
            }
            // The trailer must be "tiers8", an empty string and an Int32 zero, with no bytes left
            // over.
            if (Text(r, 128) != "tiers8" || Text(r, 128) != "" || r.ReadInt32() != 0 || stream.Position != stream.Length) throw MarketplaceItemsCodec.Bad();
            // Final canonical check: encoding the envelope must reproduce the input string
            // exactly.
            if (Envelope(item).Encode() != raw) throw MarketplaceItemsCodec.Bad();
            return item;
        }
        catch (System.IO.EndOfStreamException) { throw MarketplaceItemsCodec.Bad(); }
        catch (System.Text.DecoderFallbackException) { throw MarketplaceItemsCodec.Bad(); }
    }
    /// <summary>
    /// Reads an Int32 count and rejects negatives or values above maximum.
    /// </summary>
    private static int Count(System.IO.BinaryReader reader, int maximum) { int value = reader.ReadInt32(); if (value < 0 || value > maximum) throw MarketplaceItemsCodec.Bad(); return value; }
    /// <summary>
    /// Reads a 7-bit variable-length byte count: each byte adds its low 7 bits, and a set high bit
    /// means another byte follows. For example, 0x85 0x01 gives 5 + (1 &lt;&lt; 7) = 133. A fifth
    /// byte may use only its low 4 bits, so the length fits in 32 bits.
    /// </summary>
    private static string Text(System.IO.BinaryReader reader, int maximum)
    {
        uint length = 0; int shift = 0; byte b;
        do { b = reader.ReadByte(); if (shift == 28 && (b & 0xF0) != 0) throw MarketplaceItemsCodec.Bad(); length |= (uint)(b & 0x7F) << shift; if ((b & 0x80) == 0) break; shift += 7; } while (shift <= 28);
        if (shift > 28) throw MarketplaceItemsCodec.Bad();
        // The length is checked against 512 and the remaining bytes before reading, so a short
        // stream cannot yield a silently truncated string.
        if (length > 512 || (ulong)length > (ulong)(reader.BaseStream.Length - reader.BaseStream.Position)) throw MarketplaceItemsCodec.Bad();
        string result = MarketplaceItemsCodec.Utf8.GetString(reader.ReadBytes((int)length));
        // The decoded text must also pass MarketplaceItemsCodec.Plain with the field's own
        // maximum.
        if (!MarketplaceItemsCodec.Plain(result, maximum)) throw MarketplaceItemsCodec.Bad();
        return result;
    }
    /// <summary>
    /// Converts to GearEnvelope, casting place and target bytes to catalog enums and turning bit
    /// patterns back into floats; subject arrays are cloned so the envelope does not share them
    /// with the source.
    /// </summary>
    internal static GearEnvelope Envelope(MarketplaceItemsGear value)
    {
        GearEnvelope result = new() { Guid = value.Guid, Origin = value.Origin, ItemLevel = value.ItemLevel };
        foreach (MarketplaceItemsAffix affix in value.Affixes)
        {
            GearEnvelope.Affix item = new() { Def = affix.Definition, Rev = affix.Revision, Tier = affix.Tier, Place = (LootCatalog.Place)affix.Place, Target = (LootCatalog.Target)affix.Target };
            foreach (MarketplaceItemsModifier mod in affix.Modifiers) item.Mods.Add(new GearEnvelope.RawMod { Stat = mod.Stat, Form = mod.Form, Value = MarketplaceItemsCodec.Float(mod.ValueBits), Rolled = MarketplaceItemsCodec.Float(mod.RolledBits), Overs = (int[])mod.Subjects.Clone() });
            result.Affixes.Add(item);
        }
        return result;
    }
}

/// <summary>
/// Works out the lowest allowed price and rift requirement for gear and jewel items.
/// </summary>
internal static class MarketplaceItemsPricePolicy
{
    /// <summary>
    /// Returns false for any item it cannot price, leaving both outputs at zero.
    /// </summary>
    internal static bool TryMinimum(MarketplaceItemsItem item, string family, string? rarity, out int minimum, out int requiredRift)
    {
        minimum = 0; requiredRift = 0;
        // Family must be gear or jewel, and rarity one of the five listed; a set item.Rarity must
        // agree with it, and Implicits must be non-null.
        if (item == null || (family != "gear" && family != "jewel") || rarity != "common" && rarity != "magic" && rarity != "rare" && rarity != "unique" && rarity != "legendary" || item.Rarity != null && item.Rarity != rarity || item.Implicits == null) return false;
        MarketplaceItemsState? state = item.State;
        bool jewel = family == "jewel", isUnique = rarity == "unique" || rarity == "legendary", organic = state != null;
        // A state must match the family and carry no unidentified flag, gem, scroll or sigil
        // version.
        if (state != null && (state.Family != family || state.Unidentified || state.Gem != null || state.Scroll != null || state.SigilVersion != null)) return false;
        // Uniques, legendaries and all jewels need schema 2 and a state.
        if ((isUnique || jewel) && (item.Schema != 2 || state == null)) return false;
        // This prefab is priced only from its single legacy affix: it must be a unique jewel with
        // no gear. The affix has no reference, a definition of jewel.small-effect or
        // jewel.notable-effect, and a whole-number value from 25 to 100, so 50.0 passes and 50.5
        // fails.
        if (item.Prefab == "PT_Jewel_HeartOfElderRunes")
        {
            MarketplaceItemsLegacyAffixState[]? elder = state?.LegacyAffixes;
            if (!jewel || rarity != "unique" || item.Gear != null || elder == null || elder.Length != 1) return false;
            MarketplaceItemsLegacyAffixState affix = elder[0];
            if (affix == null || affix.Reference != null || affix.Definition != "jewel.small-effect" && affix.Definition != "jewel.notable-effect") return false;
            float configuredCapacity = MarketplaceItemsCodec.Float(affix.ValueBits);
            if (!float.IsFinite(configuredCapacity) || configuredCapacity < 25f || configuredCapacity > 100f || configuredCapacity != (int)configuredCapacity || !MarketplacePriceRules.TryElderMinimum(item.Stack, (int)configuredCapacity, out minimum)) return false;
            requiredRift = 1;
            return true;
        }
        // Legacy affixes are allowed only on uniques or jewels without gear. Without them, the
        // unique, level and jewel-balance fields must be absent, and a defence profile is allowed
        // only on uniques.
        bool legacy = state?.LegacyAffixes != null;
        if (legacy) { if (!isUnique && !jewel || item.Gear != null) return false; }
        else if (state != null && (state.UniqueRevision != null || state.UniqueLevel != null || state.JewelBalance != null || !isUnique && state.DefenceProfile != null)) return false;
        List<int> ranks = new();
        MarketplaceItemsGear? gear = item.Gear;
        if (gear != null)
        {
            if (gear.Affixes == null || gear.Origin == null) return false;
            string expectedTier = "";
            // Gear on a unique requires rarity "unique" (legendary is refused) and 1 to 16
            // affixes, each with the tier given by TryUniqueTier for the origin. Other gear allows
            // at most 6 affixes, a non-"unique:" origin and ranked tiers.
            if (isUnique) { if (rarity != "unique" || gear.Affixes.Length < 1 || gear.Affixes.Length > 16 || !MarketplacePriceRules.TryUniqueTier(gear.Origin, out expectedTier)) return false; }
            else if (gear.Affixes.Length > 6 || gear.Origin.StartsWith("unique:", StringComparison.Ordinal)) return false;
            foreach (MarketplaceItemsAffix affix in gear.Affixes)
            {
                if (affix == null) return false;
                if (isUnique) { if (affix.Tier != expectedTier) return false; }
                else { if (!MarketplacePriceRules.TryTier(affix.Tier, out int rank)) return false; ranks.Add(rank); }
            }
        }
        else if (isUnique && !legacy) return false;
        // Ranks stay empty for uniques; the last flag is set only for unique or legendary jewels.
        return MarketplacePriceRules.TryEquipmentMinimum(item.Stack, ranks, isUnique, jewel && (rarity == "unique" || rarity == "legendary"), out minimum, out requiredRift);
    }
}

/// <summary>
/// Plain data holders; this file defines no behavior for them.
/// </summary>
internal sealed class MarketplaceItemsProvenance
{
    internal MarketplaceItemsOrigin? Origin; internal string? CraftedAt, CraftedId; internal long? PortalSerial; internal bool WindUsed;
}
internal sealed class MarketplaceItemsOrigin { internal string Kind = ""; internal long Owner; internal string? Batch; }
