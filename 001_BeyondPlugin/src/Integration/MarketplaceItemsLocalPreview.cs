/*
 * Builds read-only previews of an item in the local player's backpack for the marketplace: a short
 * Summary for listings, a longer text description with damage, socket and affix lines, and a
 * SHA-256 fingerprint of the item's stored fields. Read and Describe both go through Require
 * first, so they throw unless the item passes OwnedCell and the needed API features are checked.
 * All text taken from the item or the Valheiman API passes through Plain, which removes tags and
 * control characters and caps length. Failures in optional sections are caught and replaced by a
 * short notice line.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using UnityEngine;

namespace Beyond.Plugin.Integration;

/// <summary>Reads one item from the local player's backpack for a local marketplace preview.</summary>
internal static class MarketplaceItemsLocalPreview
{
    /// <summary>
    /// Returns true only when owner is the local player, the item has shared data and a drop
    /// prefab, and its stored grid position equals (x, y). The inventory must contain this item, x
    /// must be inside the inventory width, y must be below BackpackRows, and IsCellPosition must
    /// report false for that position.
    /// </summary>
    internal static bool OwnedCell(Player? owner, ItemDrop.ItemData item, int x, int y)
    {
        if (owner == null || owner != Player.m_localPlayer || item?.m_shared == null ||
            item.m_dropPrefab == null || item.m_gridPos.x != x || item.m_gridPos.y != y) return false;
        Inventory? inventory = owner.GetInventory();
        // Inventories holding more than 512 items are rejected before the Any scan runs, which
        // keeps that scan bounded.
        return inventory != null && inventory.GetAllItems().Count <= 512 &&
            inventory.GetAllItems().Any(value => value == item) &&
            x >= 0 && x < inventory.GetWidth() && y >= 0 && y < Valheiman.Api.Equipment.BackpackRows(owner) &&
            !Valheiman.Api.Equipment.IsCellPosition(owner, item.m_gridPos);
    }

    /// <summary>
    /// All three checks share one exception message. The synchronization context is matched by its
    /// full type name, so a call made off Unity's context fails even while the game is playing.
    /// </summary>
    private static void Require(Player? owner, ItemDrop.ItemData item)
    {
        if (!Application.isPlaying || SynchronizationContext.Current
            ?.GetType().FullName != "UnityEngine.UnitySynchronizationContext" ||
            !OwnedCell(owner, item, item.m_gridPos.x, item.m_gridPos.y))
            throw new InvalidOperationException("Select an item from the local backpack.");
        Pov6Compatibility.Require("Marketplace local item previews",
            "equipment", "items.details", "items.kinds");
    }

    /// <summary>
    /// Returns null instead of a hash when shared data, the drop prefab or the custom data is
    /// missing, or when there are more than 128 custom entries. It also returns null when a string
    /// is too long or the total UTF-8 size would pass 64 KiB. Otherwise it hashes the fields in a
    /// fixed order and returns 64 lowercase hex characters.
    /// </summary>
    internal static string? Fingerprint(ItemDrop.ItemData? item)
    {
        try
        {
            if (item?.m_shared == null || item.m_dropPrefab == null ||
                item.m_customData == null || item.m_customData.Count > 128) return null;
            int bytes = 0;
            // Within adds to the same running byte total on each call, so the 64 KiB cap covers
            // the prefab name, crafter name and all custom pairs together.
            if (!Within(item.m_dropPrefab.name, 128, ref bytes) ||
                !Within(item.m_crafterName, 1024, ref bytes)) return null;
            foreach (KeyValuePair<string, string> pair in item.m_customData)
            {
                if (!Within(pair.Key, 128, ref bytes) || !Within(pair.Value, 32 * 1024, ref bytes)) return null;
            }

            using var material = new MemoryStream();
            // leaveOpen is true so the stream survives disposal of the writer and can still be
            // hashed afterwards.
            using (var writer = new BinaryWriter(material, Utf8, true))
            {
                // A presence flag comes before each string, so null and empty give different
                // bytes. BinaryWriter length-prefixes strings, so neighbouring strings cannot run
                // together.
                void Text(string? value)
                {
                    writer.Write(value != null);
                    if (value != null) writer.Write(value);
                }

                Text(item.m_dropPrefab.name);
                writer.Write(item.m_stack);
                writer.Write(item.m_quality);
                writer.Write(item.m_variant);
                writer.Write(item.m_worldLevel);
                writer.Write(MarketplaceItemsCodec.Bits(item.m_durability));
                writer.Write(item.m_pickedUp);
                writer.Write(item.m_cheated);
                writer.Write(item.m_equipped);
                writer.Write(item.m_crafterID);
                Text(item.m_crafterName);
                writer.Write(item.m_gridPos.x);
                writer.Write(item.m_gridPos.y);
                writer.Write(item.m_customData.Count);
                // Pairs are sorted by ordinal key, so the dictionary's enumeration order cannot
                // change the hash.
                foreach (KeyValuePair<string, string> pair in item.m_customData.OrderBy(
                    value => value.Key, StringComparer.Ordinal))
                {
                    Text(pair.Key);
                    Text(pair.Value);
                }
            }

            // ComputeHash reads from the current position; without the rewind it would hash an
            // empty tail.
            material.Position = 0;
            using var hash = SHA256.Create();
            return BitConverter.ToString(hash.ComputeHash(material)).Replace("-", "").ToLowerInvariant();
        }
        catch (Exception exception) when (exception is ArgumentException or OverflowException)
        {
            // ArgumentException covers invalid UTF-16 rejected by the throwing encoder, and
            // OverflowException covers the checked byte sum in Within.
            return null;
        }
    }

    internal static Summary Read(Player? owner, ItemDrop.ItemData item)
    {
        return Read(owner, item, true);
    }

    private static Summary Read(Player? owner, ItemDrop.ItemData item, bool socketSummary)
    {
        Require(owner, item);
        // Quality outside 0..1000 becomes 0 and a stack outside 1..1,000,000 becomes 1. ShopStock
        // is true when any catalogue offer names the same prefab.
        var summary = new Summary
        {
            Name = Plain(
                Localization.instance == null ? item.m_shared.m_name : Localization.instance.Localize(item.m_shared.m_name),
                96),
            Quality = item.m_quality is >= 0 and <= 1000 ? item.m_quality : 0,
            Stack = item.m_stack is >= 1 and <= 1_000_000 ? item.m_stack : 1,
            ShopStock = ShopCatalogue.Offers.Any(offer => offer.Prefab == item.m_dropPrefab.name)
        };
        if (summary.Name.Length == 0) summary.Name = L.Text("Unnamed item");
        // If GetIcon throws, the first shared icon is used, or null when there are none.
        try { summary.Icon = item.GetIcon(); }
        catch (Exception) { summary.Icon = item.m_shared.m_icons?.FirstOrDefault(); }
        // A throw anywhere in this block blanks Rarity and sets ItemType to "other". Level and
        // AffixType keep whatever value they held when it happened.
        try
        {
            summary.Rarity = Valheiman.Api.Items.RarityOf(item).ToString().ToLowerInvariant();
            // A rarity name outside these five lowercase values is stored as empty.
            if (summary.Rarity is not ("common" or "magic" or "rare" or "unique" or "legendary"))
                summary.Rarity = "";
            summary.Level = Valheiman.Api.Items.ItemLevel(item);
            summary.Level = summary.Level is >= 0 and <= 100_000 ? summary.Level : 0;
            string kind = Valheiman.Api.Items.Kind(item);
            summary.AffixType = kind is "gear" or "jewel";
            summary.ItemType = Type(item, kind);
        }
        catch (Exception) { summary.Rarity = ""; summary.ItemType = "other"; }
        summary.Description = L.Format("Quality {0}\nItem level {1}",
            item.m_quality.ToString(CultureInfo.InvariantCulture),
            summary.Level.ToString(CultureInfo.InvariantCulture));
        if (item.m_stack != 1) summary.Description += "\n" +
            L.Format("Stack quantity: {0}", item.m_stack.ToString(CultureInfo.InvariantCulture));
        if (socketSummary)
        {
            try
            {
                string[] sockets = MarketplaceItems.LocalSocketDescriptions(owner, item);
                string more = Plain(L.Text("More socket details appear in the item information."), 96);
                foreach (string socket in sockets)
                {
                    string line = Plain(socket, 192);
                    if (summary.Description.Length + line.Length + more.Length + 2 > 600)
                    {
                        if (summary.Description.Length + more.Length + 1 <= 600)
                            summary.Description += "\n" + more;
                        break;
                    }
                    summary.Description += "\n" + line;
                }
            }
            catch (Exception)
            {
                // The failure notice is added only if it fits within the same 600-character cap.
                string text = Plain(L.Text("Socket details could not be read."), 96);
                if (summary.Description.Length + text.Length + 1 <= 600)
                    summary.Description += "\n" + text;
            }
        }
        return summary;
    }

    internal static string Describe(Player? owner, ItemDrop.ItemData item)
    {
        return Describe(owner, item, out _);
    }

    /// <summary>
    /// Calls Read without socket lines because full socket lines are added below. Damage text comes
    /// first, then the summary description, sockets and affix lines. damage is whatever
    /// LocalDamageDescriptions returns.
    /// </summary>
    internal static string Describe(Player? owner, ItemDrop.ItemData item, out MarketplaceDamageProjection.Result damage)
    {
        Summary summary = Read(owner, item, false);
        string[] weapon = MarketplaceItems.LocalDamageDescriptions(owner, item, out damage);
        var text = new StringBuilder();
        void Line(string value)
        {
            string clean = Plain(value, 768, true);
            // A line that would push the text past 6000 characters is skipped rather than
            // truncated, so a later, shorter line can still be added.
            if (clean.Length == 0 || text.Length + clean.Length + 1 > 6000) return;
            text.Append('\n').Append(clean);
        }
        // Damage lines are cut to 192 characters each and are not counted against the 6000 limit.
        foreach (string value in weapon) text.Append(Plain(value, 192)).Append('\n');
        text.Append(summary.Description);
        try
        {
            foreach (string socket in MarketplaceItems.LocalSocketDescriptions(owner, item))
                Line(socket);
        }
        catch (Exception)
        {
            Line(L.Text("Socket details could not be read."));
        }
        try
        {
            // Unidentified items return early, so their affixes are never read.
            if (!Valheiman.Api.Items.IsIdentified(item))
            {
                Line(L.Text("Unidentified. Its affixes remain hidden."));
                return text.ToString();
            }
            if (Valheiman.Api.Items.IsCorrupted(item)) Line(L.Text("Corrupted"));
            // Fingerprint serves here as a size gate: stored data beyond its limits stops the
            // preview before any affixes are read.
            if (Fingerprint(item) == null)
            {
                Line(L.Text("Additional properties exceed the supported local preview size."));
                return text.ToString();
            }
            Pov6Compatibility.Require("Marketplace local affix previews", "items.details", "attributes");
            IReadOnlyList<Valheiman.Api.AffixInfo> affixes = Valheiman.Api.Items.Affixes(item);
            foreach (Valheiman.Api.AffixInfo affix in affixes.Take(128))
            {
                string text1 = Plain(affix.Text, 512);
                if (text1.Length == 0) text1 = L.Text("Affix");
                string tier = Plain(affix.Tier, 32);
                Line(tier.Length == 0 ? text1 : L.Format("{0} [{1}]", text1, tier));
                Line(L.Format("Range: {0}–{1}", Number(affix.Min), Number(affix.Max)));
                // Individual stats are listed only for affixes with no text of their own.
                IReadOnlyList<Valheiman.Api.AffixStat> stats = string.IsNullOrEmpty(affix.Text)
                    ? affix.Stats : Array.Empty<Valheiman.Api.AffixStat>();
                foreach (Valheiman.Api.AffixStat stat in stats.Take(64))
                {
                    // Stats with a non-finite value, an empty or over-long name, or null or more
                    // than 32 subjects are skipped. Unknown forms are skipped just below.
                    if (!float.IsFinite(stat.Value) || string.IsNullOrEmpty(stat.Stat) ||
                        stat.Stat.Length > 128 || stat.Subjects == null || stat.Subjects.Count > 32) continue;
                    string form = stat.Form switch
                    {
                        "Native" => "native",
                        "Flat" => "flat",
                        "Inc" => "increased",
                        "More" => "more",
                        _ => ""
                    };
                    if (form.Length == 0) continue;
                    var row = new Valheiman.Api.AttributeRow
                    {
                        Attribute = stat.Stat,
                        Form = form,
                        Value = stat.Value
                    };
                    row.Chips.AddRange(stat.Subjects);
                    Line(Valheiman.Api.Attributes.Describe(row));
                }
            }
            // Only the first 128 affixes are shown, followed by this notice.
            if (affixes.Count > 128)
                Line(L.Text("Additional properties exceed the supported local preview size."));
            Line(L.Text("Base implicit properties are omitted from this local preview."));
        }
        catch (Exception) { Line(L.Text("Additional local properties could not be read.")); }
        return text.ToString();
    }

    /// <summary>
    /// "R" gives a round-trip invariant form, for example 2.5 becomes "2.5". NaN and infinities
    /// show as "Unavailable".
    /// </summary>
    private static string Number(float value) => float.IsFinite(value)
        ? value.ToString("R", CultureInfo.InvariantCulture) : L.Text("Unavailable");

    /// <summary>
    /// Reads at most 32K characters and drops everything from '&lt;' through '&gt;', so an unclosed
    /// '&lt;' drops the rest. It also drops surrogates, format characters and control characters,
    /// keeping '\n' only when lines is true. It stops at maximum and then trims. Example:
    /// "&lt;b&gt;Iron&lt;/b&gt;\tSword" gives "IronSword".
    /// </summary>
    internal static string Plain(string? source, int maximum, bool lines = false)
    {
        if (source == null) return "";
        var text = new StringBuilder();
        bool rich = false;
        foreach (char c in source.Take(32 * 1024))
        {
            if (c == '<') { rich = true; continue; }
            if (c == '>') { rich = false; continue; }
            if (rich || char.IsSurrogate(c) || char.GetUnicodeCategory(c) == UnicodeCategory.Format ||
                char.IsControl(c) && !(lines && c == '\n')) continue;
            text.Append(c);
            if (text.Length >= maximum) break;
        }
        return text.ToString().Trim();
    }

    /// <summary>
    /// Maps an item kind to a category name. Gear needs the "affixes.catalog" feature, or it
    /// becomes "other". The tag checks run in order and the first match wins, so an item tagged
    /// both kind.Swords and shield counts as a sword. In Melee, "paired" wins over "two_handed".
    /// </summary>
    private static string Type(ItemDrop.ItemData item, string kind)
    {
        if (kind == "jewel") return "jewels";
        if (kind == "rune") return "runes";
        if (kind == "gem") return "gems";
        if (kind == "uncut-gem") return "uncut_gems";
        if (kind != "gear") return "other";
        if (!Valheiman.Api.Pov.Has("affixes.catalog")) return "other";
        var tags = new HashSet<string>(Valheiman.Api.AffixCatalog.TagsOf(item), StringComparer.Ordinal);
        bool Has(string value) => tags.Contains(value);
        string Melee(string one, string two, string pair) => Has("paired") ? pair : Has("two_handed") ? two : one;
        if (Has("kind.Swords")) return Melee("arming_swords", "greatswords", "dual_swords");
        if (Has("kind.Knives")) return Has("paired") ? "dual_knives" : "daggers";
        if (Has("kind.Axes")) return Melee("hand_axes", "battleaxes", "dual_axes");
        if (Has("kind.Clubs")) return Has("two_handed") ? "sledgehammers" : "hand_clubs";
        if (Has("kind.Polearms")) return "polearms";
        if (Has("kind.Spears")) return "spears";
        if (Has("kind.Unarmed") || Has("kind.BareHands")) return "fist_weapons";
        if (Has("kind.Bows")) return "bows_only";
        if (Has("kind.Crossbows")) return "crossbows";
        if (Has("kind.ElementalMagic")) return "elemental_staves";
        if (Has("kind.BloodMagic")) return "blood_staves";
        if (Has("kind.Scepters")) return "sceptres";
        if (Has("kind.Pickaxes")) return "pickaxes";
        if (Has("kind.Bombs")) return "bombs";
        if (Has("kind.Traps")) return "traps";
        if (Has("kind.Torch")) return "torches";
        if (Has("shield.buckler")) return "bucklers";
        if (Has("shield.tower")) return "tower_shields";
        if (Has("shield")) return "round_shields";
        if (Has("slot.helmet")) return "helmets";
        if (Has("slot.chest")) return "chest_armour";
        if (Has("slot.legs")) return "leg_armour";
        if (Has("slot.cape")) return "capes";
        if (Has("trinket")) return "trinkets";
        if (Has("ring")) return "rings";
        if (Has("belt")) return "belts";
        if (Has("quiver")) return "quivers";
        if (Has("utility")) return "utility";
        return "other";
    }

    /// <summary>
    /// Holds the listing preview. Its defaults, an empty name, "other" type and a stack of 1, match
    /// the fallbacks Read uses for bad input.
    /// </summary>
    internal sealed class Summary
    {
        internal string Name = "";
        internal string Description = "";
        internal string Rarity = "";
        internal string ItemType = "other";
        internal int Quality;
        internal int Level;
        internal int Stack = 1;
        internal bool AffixType;
        internal bool ShopStock;
        internal Sprite? Icon;
    }

    /// <summary>
    /// Emits no byte-order mark and throws on invalid UTF-16. Within and the writer share it, so
    /// the bytes counted match the bytes hashed.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false, true);
    /// <summary>
    /// A null value adds nothing and passes. maximum limits characters per string, and the running
    /// total is limited to 64 KiB. The checked sum throws OverflowException instead of wrapping.
    /// </summary>
    private static bool Within(string? value, int maximum, ref int bytes)
    {
        if (value == null) return true;
        if (value.Length > maximum) return false;
        bytes = checked(bytes + Utf8.GetByteCount(value));
        return bytes <= 64 * 1024;
    }
}
