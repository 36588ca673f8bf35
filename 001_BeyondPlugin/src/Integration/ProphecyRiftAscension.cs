/*
 * Turns an eligible dropped item into a Deep North ascended copy through the PassiveTree ascension
 * API, then rejects the copy unless every readback check passes. Apply filters the input, runs a
 * one-time check of the API and brand, ascends a detached clone and compares it with the original.
 * Only the clone is returned, so the passed item is never modified. ProphecySequenceFrontier
 * tracks which numbered publications are complete, using a contiguous acknowledgement plus a
 * bounded set of out-of-order completions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PassiveTree;
using PassiveTree.Loot;

namespace Beyond.Plugin.Integration;

internal static class ProphecyRiftAscension {
    private const string Brand = "PT_BrandFader";
    private static bool _validated;

    /// <summary>
    /// Returns the input item unchanged for any rank, lens or item it does not handle, and throws
    /// once ascension has been attempted and fails. Only ranks 9 and 10 with the lenses focused,
    /// convergence or destiny are handled.
    /// </summary>
    internal static ItemDrop.ItemData Apply(ItemDrop.ItemData item, int rank, string lens) {
        // The final test skips an item that is the same object as its prefab's own item data, so
        // the shared template is never ascended.
        if (rank < 9 || rank > 10 || lens != "focused" && lens != "convergence" && lens != "destiny" ||
            item?.m_dropPrefab == null || item.m_shared == null || item.m_customData == null ||
            item.m_stack != 1 || item.m_cheated || item == item.m_dropPrefab.GetComponent<ItemDrop>()?.m_itemData)
            return item;
        var rarity = Rarity.Of(item);
        if (rarity == ItemRarity.Unique || rarity == ItemRarity.Set) return item;
        if (!Rarity.CanHave(item) || Rarity.Capped(item, rarity) != rarity ||
            Jewels.Is(item) || ItemAscension.Has(item) || ItemCorruption.Is(item) ||
            Identify.Unidentified(item)) return item;
        // Validate runs only after the cheap filters, so ineligible items never trigger the API
        // checks.
        Validate();
        string why = "";
        if (!RuneActions.CanTarget(Brand, item) || !ItemAscension.CanApply(Brand, item, ref why)) return item;
        // The candidate gets its own ordinal copy of the metadata, so ascension writes cannot
        // reach the original dictionary; that dictionary is also the baseline for the later
        // comparisons.
        var original = new Dictionary<string, string>(item.m_customData, StringComparer.Ordinal);
        var candidate = item.Clone();
        candidate.m_customData = new Dictionary<string, string>(original, StringComparer.Ordinal);
        if (candidate == item || candidate == item.m_dropPrefab.GetComponent<ItemDrop>()?.m_itemData)
            throw new InvalidOperationException("Native Prophecy ascension did not create a detached candidate; preparation retained.");
        if (!ItemAscension.Apply(Brand, candidate, ref why))
            throw new InvalidOperationException("Native Prophecy ascension could not complete; preparation retained: " + why);
        var tag = ItemAscension.Of(candidate);
        // Quality must stay the same when the tag is level-only, and otherwise must be reset to 1.
        if (tag == null || tag.Essence != Brand || tag.Biome != Heightmap.Biome.DeepNorth ||
            !candidate.m_customData.ContainsKey("pt.ascend") ||
            ItemAscension.BiomeOf(candidate) != Heightmap.Biome.DeepNorth ||
            ItemAscension.Level(candidate) <= 0 || candidate.m_dropPrefab != item.m_dropPrefab ||
            candidate.m_stack != item.m_stack || candidate.m_cheated != item.m_cheated ||
            candidate.m_worldLevel != item.m_worldLevel ||
            Rarity.Of(candidate) != rarity || candidate.m_quality != (tag.LevelOnly ? item.m_quality : 1))
            throw new InvalidOperationException("Native Prophecy ascension identity/readback differs; preparation retained.");
        var maxDurability = candidate.GetMaxDurability();
        var armor = candidate.GetArmor();
        var blockPower = candidate.GetBlockPower(0f);
        var damage = candidate.GetDamage();
        // Durability must be positive only when the item uses durability; the other values must be
        // finite and non-negative.
        if (!float.IsFinite(maxDurability) || maxDurability < 0 ||
            candidate.m_shared.m_useDurability && maxDurability <= 0 ||
            !float.IsFinite(candidate.m_durability) || candidate.m_durability < 0 ||
            !float.IsFinite(armor) || armor < 0 || !float.IsFinite(blockPower) || blockPower < 0 ||
            !Finite(damage))
            throw new InvalidOperationException("Native Prophecy ascension returned unsupported combat values; preparation retained.");
        // Together with the next loop, this requires every key other than pt.ascend and pt.gear to
        // exist on both sides with equal values. For example, original {a:1} and candidate {a:1,
        // pt.ascend:x} pass, while a candidate that adds {b:2} fails the second loop.
        foreach (var value in original)
            if (!Mutable(value.Key) && (!candidate.m_customData.TryGetValue(value.Key, out var got) || got != value.Value))
                throw new InvalidOperationException("Native Prophecy ascension changed unrelated metadata; preparation retained.");
        foreach (var value in candidate.m_customData)
            if (!Mutable(value.Key) && (!original.TryGetValue(value.Key, out var expected) || expected != value.Value))
                throw new InvalidOperationException("Native Prophecy ascension added unrelated metadata; preparation retained.");
        // The stored envelope must decode and re-encode to the same text, and its item level may
        // only rise.
        if (original.TryGetValue("pt.gear", out var before)) {
            var left = GearEnvelope.Decode(before);
            var right = GearEnvelope.Of(candidate);
            if (left == null || right == null || left.Encode() != before || right.ItemLevel < left.ItemLevel)
                throw new InvalidOperationException("Native Prophecy ascension equipment envelope is unsupported; preparation retained.");
            // Copying the new level into the old envelope means any remaining encoding difference
            // lies in the affixes. For example, with levels 20 and 25, left becomes 25 and the two
            // encodings must then match exactly.
            left.ItemLevel = right.ItemLevel;
            if (left.Encode() != right.Encode())
                throw new InvalidOperationException("Native Prophecy ascension changed existing affixes; preparation retained.");
        } else if (GearEnvelope.Has(candidate))
            throw new InvalidOperationException("Native Prophecy ascension introduced an unexpected equipment envelope; preparation retained.");
        return candidate;
    }

    private static bool Mutable(string key) => key == "pt.ascend" || key == "pt.gear";

    private static bool Finite(HitData.DamageTypes damage) =>
        float.IsFinite(damage.m_damage) && float.IsFinite(damage.m_blunt) &&
        float.IsFinite(damage.m_slash) && float.IsFinite(damage.m_pierce) &&
        float.IsFinite(damage.m_chop) && float.IsFinite(damage.m_pickaxe) &&
        float.IsFinite(damage.m_fire) && float.IsFinite(damage.m_frost) &&
        float.IsFinite(damage.m_lightning) && float.IsFinite(damage.m_poison) &&
        float.IsFinite(damage.m_spirit) && float.IsFinite(damage.GetTotalDamage());

    /// <summary>
    /// The flag is set only after every check passes, so a throw leaves it false and the next call
    /// repeats the checks.
    /// </summary>
    private static void Validate() {
        if (_validated) return;
        Pov6Compatibility.Require("Fresh Prophecy native ascension");
        Pov6Compatibility.StaticMethod(typeof(RuneActions), nameof(RuneActions.CanTarget), typeof(bool),
            typeof(string), typeof(ItemDrop.ItemData));
        foreach (var name in new[] { nameof(ItemAscension.CanApply), nameof(ItemAscension.Apply) })
            Pov6Compatibility.StaticMethod(typeof(ItemAscension), name, typeof(bool),
                typeof(string), typeof(ItemDrop.ItemData), typeof(string).MakeByRefType());
        Pov6Compatibility.StaticMethod(typeof(ItemAscension), nameof(ItemAscension.Of),
            typeof(ItemAscension.Data), typeof(ItemDrop.ItemData));
        Pov6Compatibility.StaticMethod(typeof(ItemAscension), nameof(ItemAscension.BiomeOf),
            typeof(Heightmap.Biome), typeof(ItemDrop.ItemData));
        Pov6Compatibility.StaticMethod(typeof(ItemAscension), nameof(ItemAscension.Level), typeof(int),
            typeof(ItemDrop.ItemData));
        // A null ObjectDB instance also fails this check, because the prefab lookup then yields
        // null.
        if (!ItemAscension.Targets.TryGetValue(Brand, out var biome) ||
            biome != Heightmap.Biome.DeepNorth ||
            ObjectDB.instance?.GetItemPrefab(Brand)?.GetComponent<ItemDrop>() == null)
            throw new InvalidOperationException("The inspected native Deep North brand is unavailable; Prophecy preparation retained.");
        _validated = true;
    }
}

/// <summary>
/// Ack is the highest sequence below which every sequence is complete. _completed holds finished
/// sequences above Ack that still have a gap before them.
/// </summary>
internal sealed class ProphecySequenceFrontier {
    internal const int Window = 32;
    internal long Ack { get; private set; }
    private readonly SortedSet<long> _completed = new();
    internal IEnumerable<long> Completed => _completed;
    /// <summary>
    /// Each restored completion must lie in the window, must not be Ack+1 (which would already have
    /// been folded into Ack) and must not repeat. With ack 10, {12, 15} is accepted, while {11} or
    /// {43} is rejected.
    /// </summary>
    internal ProphecySequenceFrontier(long ack = 0, IEnumerable<long> completed = null) {
        if (ack < 0) throw new System.IO.InvalidDataException("Invalid prophecy publication frontier.");
        Ack = ack;
        if (completed == null) return;
        foreach (var sequence in completed)
            if (!InWindow(sequence) || sequence == Ack + 1 || !_completed.Add(sequence))
                throw new System.IO.InvalidDataException("Invalid prophecy publication completion gap.");
    }
    /// <summary>
    /// With Ack 10, sequences 11 through 42 are in the window.
    /// </summary>
    internal bool InWindow(long sequence) => sequence > Ack && sequence - Ack <= Window;
    internal bool Done(long sequence) => sequence <= Ack || _completed.Contains(sequence);
    /// <summary>
    /// Repeats are harmless: values at or below Ack return early and duplicates inside the set are
    /// ignored. With Ack 10 and pending {12, 13}, completing 11 advances Ack to 13 and empties the
    /// set; the MaxValue guard keeps Ack+1 from overflowing.
    /// </summary>
    internal void Complete(long sequence) {
        if (sequence <= Ack) return;
        if (!InWindow(sequence)) throw new System.IO.InvalidDataException("Prophecy publication completion is outside its bounded window.");
        _completed.Add(sequence);
        while (Ack < long.MaxValue && _completed.Remove(Ack + 1)) Ack++;
    }
    /// <summary>
    /// The ascending pending list, together with Ack, is the input the constructor accepts for
    /// restoring this state.
    /// </summary>
    internal long[] Snapshot() => _completed.ToArray();
}
