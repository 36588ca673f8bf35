/*
 * Restores an equipment item's forging potential at an altar, deciding everything on detached
 * clones and Base64 snapshots before the live item is touched. Inspect checks the character and
 * item, simulates the refill on a copy and returns a Preview. TryPrepare adds serialized before
 * and expected snapshots of the item and the whole inventory, packed into a Prepared. TryApply
 * needs that Prepared on the same thread, character, world and inventory, repeats the checks,
 * refills the live item once and verifies it with CheckCurrentAfter. The static _applying flag
 * blocks overlapping work, and native reads and writes go through one shared provider that first
 * confirms the loaded PassiveTree assembly by SHA-256 hash and method signatures.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Bootstrap;
using Beyond.Core;
using HarmonyLib;
using UnityEngine;
using Valheiman.Api;

namespace Beyond.Plugin.Integration;

internal static class QuestForgingPotential
{
    /// <summary>
    /// Upper bound for one packed item: 64 * 1024 = 65,536 bytes; PackItem throws past it, and each
    /// Try method turns that throw into a failure reason.
    /// </summary>
    private const int MaximumItemBytes = 64 * 1024;
    /// <summary>
    /// Upper bound for one packed inventory: 3 &lt;&lt; 20 = 3,145,728 bytes (3 MiB), enforced by
    /// PackInventory the same way.
    /// </summary>
    private const int MaximumInventoryBytes = 3 << 20;
    /// <summary>
    /// True only while TryApply is between its final checks and its finally block; TryPrepare and
    /// TryApply both refuse to start while it is set.
    /// </summary>
    private static bool _applying;
    /// <summary>
    /// Unscaled time before which Report drops new warnings.
    /// </summary>
    private static float _nextDiagnostic;

    private static IQuestPotentialProvider Potential => QuestPotentialProvider.Current;

    /// <summary>
    /// Potential numbers before restoration (Current, Maximum, BaseMaximum) and after it
    /// (ResultMaximum, ResultBaseMaximum), plus whether this is a repeated restoration.
    /// </summary>
    internal readonly struct Preview
    {
        internal Preview(int current, int maximum, int baseMaximum, int resultMaximum,
            int resultBaseMaximum, bool repeated)
        {
            Current = current;
            Maximum = maximum;
            BaseMaximum = baseMaximum;
            ResultMaximum = resultMaximum;
            ResultBaseMaximum = resultBaseMaximum;
            Repeated = repeated;
        }

        internal int Current { get; }
        internal int Maximum { get; }
        internal int BaseMaximum { get; }
        internal int ResultMaximum { get; }
        internal int ResultBaseMaximum { get; }
        internal bool Repeated { get; }

        /// <summary>
        /// Field-by-field equality across all six values; TryApply uses it to require that a fresh
        /// inspection still gives exactly the prepared plan.
        /// </summary>
        internal bool Same(Preview other)
        {
            return Current == other.Current && Maximum == other.Maximum &&
                BaseMaximum == other.BaseMaximum &&
                ResultMaximum == other.ResultMaximum &&
                ResultBaseMaximum == other.ResultBaseMaximum && Repeated == other.Repeated;
        }
    }

    /// <summary>
    /// Everything TryApply and CheckCurrentAfter compare against: the live objects, the reference
    /// order of the inventory list, packed item and inventory strings before and after, and the
    /// character, world, grid size and thread captured when it is built.
    /// </summary>
    internal sealed class Prepared
    {
        internal Prepared(Player owner, Inventory inventory, ItemDrop.ItemData item,
            ItemDrop.ItemData[] items, Preview preview,
            string original, string expected, string inventoryBefore, string inventoryExpected)
        {
            Owner = owner;
            Inventory = inventory;
            Item = item;
            Items = items;
            Plan = preview;
            Original = original;
            Expected = expected;
            InventoryBefore = inventoryBefore;
            InventoryExpected = inventoryExpected;
            Character = owner.GetPlayerID();
            World = ZNet.instance.GetWorldUID();
            Width = inventory.GetWidth();
            Height = inventory.GetHeight();
            Thread = System.Threading.Thread.CurrentThread.ManagedThreadId;
        }

        internal Player Owner { get; }
        internal Inventory Inventory { get; }
        internal ItemDrop.ItemData Item { get; }
        internal Preview Plan { get; }
        internal string Original { get; }
        internal string Expected { get; }
        internal string InventoryBefore { get; }
        internal string InventoryExpected { get; }
        /// <summary>
        /// Set by TryApply just before the live item is changed; once true, TryApply rejects this
        /// Prepared, so one plan can mutate an item at most once.
        /// </summary>
        internal bool MutationStarted { get; set; }
        internal bool Applied { get; set; }
        internal ItemDrop.ItemData[] Items { get; }
        internal long Character { get; }
        internal long World { get; }
        internal int Thread { get; }
        internal int Width { get; }
        internal int Height { get; }
    }

    /// <summary>
    /// Same as TryPreview but exposes only the current and maximum values, which are zero when
    /// inspection fails before any preview is built.
    /// </summary>
    internal static bool TryInspect(Player owner, ItemDrop.ItemData item,
        out int current, out int maximum, out string reason)
    {
        bool result = TryPreview(owner, item, out Preview preview, out reason);
        current = preview.Current;
        maximum = preview.Maximum;
        return result;
    }

    /// <summary>
    /// Never throws: any exception from Inspect is reported and turned into a false result with a
    /// generic reason.
    /// </summary>
    internal static bool TryPreview(Player owner, ItemDrop.ItemData item,
        out Preview preview, out string reason)
    {
        preview = default;
        try
        {
            return Inspect(owner, item, out _, out preview, out reason);
        }
        catch (Exception error)
        {
            Report("inspect", error);
            reason = L.Text("This item's forging potential cannot be inspected safely.");
            return false;
        }
    }

    /// <summary>
    /// Builds a Prepared only after the simulated result has been checked to differ from the item
    /// in its potential record and marker alone, and after re-confirming nothing changed while the
    /// snapshots were taken.
    /// </summary>
    internal static bool TryPrepare(Player owner, ItemDrop.ItemData item,
        out Prepared? prepared, out string reason)
    {
        prepared = null;
        try
        {
            // Refused while an application is running, so snapshots are never taken of an
            // inventory that is half-changed.
            if (_applying)
            {
                reason = L.Text("Another altar restoration is still running.");
                return false;
            }
            if (!Inspect(owner, item, out ItemDrop.ItemData? copy, out Preview plan, out reason))
            {
                return false;
            }
            Inventory inventory = owner.GetInventory();
            // Snapshot of the list's references in their current order; SameReferences later
            // requires the same count and order.
            ItemDrop.ItemData[] items = inventory.GetAllItems().ToArray();
            string original = PackItem(item);
            string inventoryBefore = PackInventory(inventory);
            // Throws if the simulated copy differs from the live item anywhere but its potential
            // record and restoration marker; the catch below turns that into a failure with
            // nothing changed.
            VerifyOnlyPotential(item, copy!, plan);
            string expected = PackItem(copy!);
            // A throwaway inventory with the live grid size, filled to produce the inventory
            // snapshot expected after restoration.
            Inventory simulated = new Inventory("Beyond altar result preview", null,
                inventory.GetWidth(), inventory.GetHeight());
            foreach (ItemDrop.ItemData entry in items)
            {
                // Keeps the live order, puts the simulated copy in place of the selected item and
                // clones every other entry, so the simulated inventory holds no live item object.
                simulated.GetAllItems().Add(ReferenceEquals(entry, item) ? copy! : Detached(entry));
            }
            string inventoryExpected = PackInventory(simulated);
            // Re-checks that packing and simulation left the live item and inventory as they were,
            // and that the selected item is still listed exactly once.
            if (PackItem(item) != original || PackInventory(inventory) != inventoryBefore ||
                !SameReferences(inventory, items) || !OwnsExactly(inventory, item))
            {
                reason = L.Text("Your inventory changed. Select the item again.");
                return false;
            }
            prepared = new Prepared(owner, inventory, item, items, plan, original,
                expected, inventoryBefore, inventoryExpected);
            reason = "";
            return true;
        }
        catch (Exception error)
        {
            Report("prepare", error);
            reason = L.Text("The altar could not prepare an exact restoration. No item was changed.");
            return false;
        }
    }

    /// <summary>
    /// Applies a Prepared once: checks context, authority and that the packed item, inventory and a
    /// fresh plan still match, then refills the live item and verifies it. A false result after
    /// MutationStarted is set means the item may already be changed.
    /// </summary>
    internal static bool TryApply(Prepared? prepared, out string reason)
    {
        reason = L.Text("The altar restoration is not ready.");
        // This guard sits outside the try, so a call rejected because _applying is set returns
        // without reaching the finally that would clear another call's flag.
        if (prepared is null || prepared.MutationStarted || _applying)
        {
            return false;
        }
        try
        {
            if (!Context(prepared, out reason) || !CanAct(prepared.Owner, out reason))
            {
                return false;
            }
            // Either this client holds authority for the character or it has a local checkpoint;
            // without one of them nothing is changed.
            if (!ServerCharacterOperations.LocalAuthority(prepared.Owner) &&
                !ServerCharacterOperations.LocalCheckpointed(prepared.Owner))
            {
                reason = L.Text("Wait for this server character's prepared action before restoring forging potential.");
                return false;
            }
            Potential.RequireSupported();
            // The inventory must still hold the same references in the same order and pack to the
            // same bytes as when prepared.
            if (!SameReferences(prepared.Inventory, prepared.Items) ||
                PackItem(prepared.Item) != prepared.Original ||
                PackInventory(prepared.Inventory) != prepared.InventoryBefore)
            {
                reason = L.Text("Your inventory changed. Select the item again.");
                return false;
            }
            // A fresh inspection must reproduce both the six preview values and the exact packed
            // result, so a change to the item's potential since preparation is caught.
            if (!Inspect(prepared.Owner, prepared.Item, out ItemDrop.ItemData? copy, out Preview current, out reason))
            {
                return false;
            }
            if (!current.Same(prepared.Plan) ||
                PackItem(copy!) != prepared.Expected)
            {
                reason = L.Text("The selected item's forging potential changed. Select it again.");
                return false;
            }

            // Both flags are set before the first write, so an exception from here on is reported
            // as a started mutation rather than a validation failure.
            _applying = true;
            prepared.MutationStarted = true;
            // Writes a full potential record with the planned base maximum into the live item; the
            // marker is then added so the live item matches the copy simulated in Inspect.
            Potential.Refill(prepared.Item, prepared.Plan.ResultBaseMaximum);
            prepared.Item.m_customData["beyond.restored"] = "1";
            // Fires the inventory's change callback only after both writes, so its listeners see
            // the finished item.
            prepared.Inventory.m_onChanged?.Invoke();
            // On failure here MutationStarted stays true and Applied stays false, and reason comes
            // from CheckCurrentAfter.
            if (!CheckCurrentAfter(prepared, out reason)) return false;
            prepared.Applied = true;
            reason = "";
            return true;
        }
        catch (Exception error)
        {
            // The stage name and message depend on whether a write may already have happened;
            // after it started, the text asks to keep evidence and not repeat the restoration.
            Report(prepared.MutationStarted ? "apply-started" : "validate", error);
            reason = prepared.MutationStarted
                ? L.Text("Restoration needs recovery. Its exact item and inventory evidence must be kept; do not repeat it.")
                : L.Text("The altar could not validate this restoration. No item was changed.");
            return false;
        }
        finally
        {
            // Cleared on every path that entered the try, including early returns and exceptions.
            _applying = false;
        }
    }

    /// <summary>
    /// Verifies a Prepared whose mutation has started: context, unchanged list references, live
    /// item and inventory packing to their expected strings, and potential read back as full at the
    /// planned cap. Never throws; errors become a false result.
    /// </summary>
    internal static bool CheckCurrentAfter(Prepared? prepared, out string reason)
    {
        reason = L.Text("The restored item has not been verified.");
        try
        {
            if (prepared is null || !prepared.MutationStarted ||
                !Context(prepared, out reason))
            {
                return false;
            }
            // Compares with the promised results, not the before snapshots, so any drift after the
            // write is reported as a differing result.
            if (!SameReferences(prepared.Inventory, prepared.Items) ||
                PackItem(prepared.Item) != prepared.Expected ||
                PackInventory(prepared.Inventory) != prepared.InventoryExpected)
            {
                reason = L.Text("The restored item or inventory differs from its promised result. Keep the unfinished restoration evidence.");
                return false;
            }
            // Reads from a detached clone and re-packs it afterwards, so a read that changed the
            // item would also fail the check below.
            ItemDrop.ItemData copy = Detached(prepared.Item);
            if (!Potential.TryRead(copy, out int current, out int maximum,
                out int baseMaximum, out reason))
            {
                return false;
            }
            // Current and maximum must both equal ResultMaximum, meaning the potential was
            // refilled completely to the planned cap.
            if (current != prepared.Plan.ResultMaximum ||
                maximum != prepared.Plan.ResultMaximum ||
                baseMaximum != prepared.Plan.ResultBaseMaximum ||
                PackItem(copy) != prepared.Expected)
            {
                reason = L.Text("The restored forging potential or its maximum could not be verified.");
                return false;
            }
            reason = "";
            return true;
        }
        catch (Exception error)
        {
            Report("verify", error);
            reason = L.Text("The restored item cannot be verified safely. Keep the unfinished restoration evidence.");
            return false;
        }
    }

    /// <summary>
    /// Runs all eligibility checks, then performs the planned refill on a detached copy and reads
    /// it back. Returns the copy and a Preview; some failures (already full, no gain) still leave a
    /// filled preview, and plan inconsistencies throw instead of returning false.
    /// </summary>
    private static bool Inspect(Player owner, ItemDrop.ItemData item,
        out ItemDrop.ItemData? copy, out Preview preview, out string reason)
    {
        copy = null;
        preview = default;
        if (!CanAct(owner, out reason))
        {
            return false;
        }
        // Support problems are turned into a shown reason here rather than left for the caller's
        // generic catch.
        try
        {
            Potential.RequireSupported();
        }
        catch (Exception error)
        {
            Report("contract", error);
            reason = L.Format("Forging-potential restoration is unavailable: {0}",
                error.GetBaseException().Message);
            return false;
        }
        Inventory inventory = owner.GetInventory();
        reason = L.Text("Select one item from your own inventory.");
        // The item must be listed exactly once in the owner's inventory by reference and must not
        // be the prefab's own template item data.
        if (item is null || item.m_dropPrefab == null || item.m_shared is null ||
            !OwnsExactly(inventory, item) ||
            ReferenceEquals(item, item.m_dropPrefab.GetComponent<ItemDrop>()?.m_itemData))
        {
            return false;
        }
        // Both the stack count and the shared maximum stack size must be 1, so stackable items are
        // refused even as a single piece.
        if (item.m_stack != 1 || item.m_shared.m_maxStackSize != 1)
        {
            reason = L.Text("Select a single piece of equipment.");
            return false;
        }
        if (Worn(owner, item))
        {
            reason = L.Text("Unequip the item before restoring its forging potential.");
            return false;
        }
        if (item.m_shared.m_questItem)
        {
            reason = L.Text("Quest items cannot have their forging potential restored.");
            return false;
        }
        // All later reads and the simulated refill use this copy, leaving the live item as it was.
        copy = Detached(item);
        string original = PackItem(item);
        if (!Valheiman.Api.Items.IsIdentified(copy))
        {
            reason = L.Text("Identify the item before restoring its forging potential.");
            return false;
        }
        if (Valheiman.Api.Items.IsCorrupted(copy))
        {
            reason = L.Text("Corrupted items cannot be modified.");
            return false;
        }
        if (!Potential.Eligible(copy))
        {
            reason = L.Text("This item is not eligible for native forging potential. Unique, fixed and special items are excluded.");
            return false;
        }
        if (PassiveTree.Loot.LootSystem.Disabled)
        {
            reason = L.Text("The native loot system is disabled on this server.");
            return false;
        }
        if (!Potential.TryRead(copy, out int current, out int maximum,
            out int baseMaximum, out reason))
        {
            return false;
        }
        // Packing the copy must equal packing the live item, and packing the live item again must
        // give the same string; otherwise the saved form is not stable and later comparisons would
        // fail.
        if (PackItem(copy) != original || PackItem(item) != original)
        {
            reason = L.Text("This item needs its native format update before the altar can use it.");
            return false;
        }
        // Provisional preview with no change, so callers still get numbers when the item is
        // already full.
        preview = new Preview(current, maximum, baseMaximum, maximum, baseMaximum, false);
        if (current == maximum)
        {
            reason = L.Text("This item already has full forging potential.");
            return false;
        }
        // A present marker must be exactly "1"; a missing marker counts as a first restoration and
        // null is passed to the planner.
        bool restored = copy.m_customData.TryGetValue("beyond.restored", out string? marker);
        if (restored && marker != "1")
        {
            reason = L.Text("This item's restoration history is unsupported or damaged. Its original data was kept.");
            return false;
        }
        // The planner gives the new base maximum and whether this is a repeat; a false result is
        // reported as the item having reached its minimum maximum.
        if (!QuestRestorationRules.TryPlan(baseMaximum, restored ? marker : null,
            out int restoredBaseMaximum, out bool repeated))
        {
            reason = L.Text("This item has reached its minimum forging-potential maximum and cannot be restored again.");
            return false;
        }
        // Simulated refill on the copy only, mirroring the steps TryApply later performs on the
        // live item.
        Potential.Refill(copy, restoredBaseMaximum);
        copy.m_customData["beyond.restored"] = "1";
        if (!Potential.TryRead(copy, out int repairedCurrent, out int repairedMaximum,
            out int repairedBaseMaximum, out reason))
        {
            return false;
        }
        // The refilled copy must be full at the planned base, never above the old maximum, and on
        // a first restoration exactly at the old maximum; anything else throws.
        if (repairedCurrent != repairedMaximum ||
            repairedBaseMaximum != restoredBaseMaximum ||
            repairedMaximum > maximum || (!repeated && repairedMaximum != maximum))
        {
            throw new InvalidDataException("Native potential restoration differs from its planned cap.");
        }
        preview = new Preview(current, maximum, baseMaximum, repairedMaximum,
            restoredBaseMaximum, repeated);
        // Refuses a restoration that would not raise current potential; for example current 40
        // with a reduced maximum of 35 refills to 35, and 35 <= 40 fails.
        if (repairedCurrent <= current)
        {
            reason = L.Text("Spend more forging potential before restoring this item; its reduced maximum would not refill any potential.");
            return false;
        }
        // Confirms the whole simulation left the live item's packed form untouched.
        if (PackItem(item) != original)
        {
            throw new InvalidDataException("Restoration preview changed the original item.");
        }
        return true;
    }

    /// <summary>
    /// Throws unless result differs from original only in its potential record and restoration
    /// marker, and that record shows full potential at the preview's planned values with marker
    /// "1".
    /// </summary>
    private static void VerifyOnlyPotential(ItemDrop.ItemData original, ItemDrop.ItemData result,
        Preview preview)
    {
        // Result and original must be separate objects with separate custom-data dictionaries, or
        // the comparisons below would compare one object with itself.
        if (ReferenceEquals(original, result) || ReferenceEquals(original.m_customData, result.m_customData))
        {
            throw new InvalidOperationException("Native restoration did not use detached item data.");
        }
        // Gives a clone of the result the original's custom data; if it then packs the same as the
        // original, the two can differ only in custom data.
        ItemDrop.ItemData normalized = Detached(result);
        normalized.m_customData = new Dictionary<string, string>(original.m_customData,
            StringComparer.Ordinal);
        if (PackItem(normalized) != PackItem(original))
        {
            throw new InvalidDataException("Native restoration changed protected item fields.");
        }
        // Every original key other than the record key and marker must survive in result with the
        // same value, so removal or change of other metadata throws.
        foreach (KeyValuePair<string, string> pair in original.m_customData)
        {
            if (pair.Key == Potential.RecordKey || pair.Key == "beyond.restored")
            {
                continue;
            }
            if (!result.m_customData.TryGetValue(pair.Key, out string? value) ||
                value != pair.Value)
            {
                throw new InvalidDataException("Native restoration changed protected metadata.");
            }
        }
        // Result may not add keys beyond the record key and marker.
        foreach (KeyValuePair<string, string> pair in result.m_customData)
        {
            if (pair.Key == Potential.RecordKey || pair.Key == "beyond.restored")
            {
                continue;
            }
            if (!original.m_customData.ContainsKey(pair.Key))
            {
                throw new InvalidDataException("Native restoration added protected metadata.");
            }
        }
        if (!Potential.TryRead(result, out int current, out int maximum, out int baseMaximum,
            out _) || current != preview.ResultMaximum ||
            maximum != preview.ResultMaximum || baseMaximum != preview.ResultBaseMaximum ||
            !result.m_customData.TryGetValue("beyond.restored", out string? marker) ||
            marker != "1")
        {
            throw new InvalidDataException("Native restoration did not preserve its exact planned potential and first-use evidence.");
        }
    }

    /// <summary>
    /// Requires a loaded, living, non-travelling local player whose non-zero id matches the loaded
    /// profile, and a session where saving is enabled.
    /// </summary>
    private static bool CanAct(Player owner, out string reason)
    {
        reason = L.Text("Wait until your living character has finished loading or travelling.");
        // Player derives from a Unity object, so == null also matches a destroyed player.
        if (owner == null || owner != Player.m_localPlayer || owner.GetPlayerID() == 0 ||
            owner.IsDead() || owner.IsTeleporting() || Game.instance == null || ZNet.instance == null)
        {
            return false;
        }
        if (SaveSystem.HasSessionFlag(SaveSystemSessionFlags.NoSaving))
        {
            reason = L.Text("Character saving is disabled for this session.");
            return false;
        }
        // A missing profile gives null, which also fails this comparison.
        if (Game.instance.GetPlayerProfile()?.GetPlayerID() != owner.GetPlayerID())
        {
            reason = L.Text("The loaded native character does not match this inventory owner.");
            return false;
        }
        reason = "";
        return true;
    }

    /// <summary>
    /// Checks that everything captured in Prepared still holds: same thread, local player,
    /// character id, world UID, profile id, inventory object and grid size, and the item listed
    /// exactly once.
    /// </summary>
    private static bool Context(Prepared prepared, out string reason)
    {
        reason = L.Text("The selected character, world or inventory changed. Keep any unfinished restoration evidence.");
        if (System.Threading.Thread.CurrentThread.ManagedThreadId != prepared.Thread ||
            prepared.Owner == null || prepared.Owner != Player.m_localPlayer ||
            Game.instance == null || ZNet.instance == null ||
            prepared.Owner.GetPlayerID() != prepared.Character ||
            ZNet.instance.GetWorldUID() != prepared.World ||
            Game.instance.GetPlayerProfile()?.GetPlayerID() != prepared.Character ||
            !ReferenceEquals(prepared.Owner.GetInventory(), prepared.Inventory) ||
            prepared.Inventory.GetWidth() != prepared.Width ||
            prepared.Inventory.GetHeight() != prepared.Height)
        {
            return false;
        }
        return OwnsExactly(prepared.Inventory, prepared.Item);
    }

    /// <summary>
    /// True if the item is flagged equipped, or, when the equipment API is on, any worn cell holds
    /// this exact item reference.
    /// </summary>
    private static bool Worn(Player owner, ItemDrop.ItemData item)
    {
        if (item.m_equipped) return true;
        if (Valheiman.Api.Equipment.On)
        {
            foreach (CellInfo cell in Valheiman.Api.Equipment.Cells)
            {
                if (cell.Worn && ReferenceEquals(Valheiman.Api.Equipment.ItemIn(owner, cell.Id), item))
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// True only for exactly one reference match; zero or a duplicated reference both fail.
    /// </summary>
    private static bool OwnsExactly(Inventory inventory, ItemDrop.ItemData selected)
    {
        int count = 0;
        foreach (ItemDrop.ItemData entry in inventory.GetAllItems())
        {
            if (ReferenceEquals(entry, selected)) count++;
        }
        return count == 1;
    }

    /// <summary>
    /// Requires the same count and the same object at each index, so a reordered list fails even
    /// when it holds the same items.
    /// </summary>
    private static bool SameReferences(Inventory inventory, ItemDrop.ItemData[] captured)
    {
        List<ItemDrop.ItemData> current = inventory.GetAllItems();
        if (current.Count != captured.Length) return false;
        for (int i = 0; i < captured.Length; i++)
        {
            if (!ReferenceEquals(current[i], captured[i])) return false;
        }
        return true;
    }

    /// <summary>
    /// Clones the item with a fresh ordinal-comparer dictionary of its custom data; null custom
    /// data becomes an empty dictionary.
    /// </summary>
    private static ItemDrop.ItemData Detached(ItemDrop.ItemData item)
    {
        ItemDrop.ItemData copy = item.Clone();
        copy.m_customData = item.m_customData is null
            ? new Dictionary<string, string>()
            : new Dictionary<string, string>(item.m_customData, StringComparer.Ordinal);
        return copy;
    }

    /// <summary>
    /// Serializes an item to a Base64 string used purely for exact equality comparisons.
    /// </summary>
    private static string PackItem(ItemDrop.ItemData item)
    {
        ZPackage package = new ZPackage();
        package.Write(110);
        item.Save(package);
        // Throws InvalidDataException past 65,536 bytes rather than keeping oversized evidence.
        if (package.Size() > MaximumItemBytes)
        {
            throw new InvalidDataException("Item evidence exceeds its bound.");
        }
        return package.GetBase64();
    }

    /// <summary>
    /// Serializes the whole inventory to Base64 for equality checks, bounded at 3,145,728 bytes.
    /// </summary>
    private static string PackInventory(Inventory inventory)
    {
        ZPackage package = new ZPackage();
        inventory.Save(package);
        if (package.Size() > MaximumInventoryBytes)
        {
            throw new InvalidDataException("Inventory evidence exceeds its bound.");
        }
        return package.GetBase64();
    }

    /// <summary>
    /// Sends at most one warning per 15 seconds of unscaled time; warnings in between are dropped.
    /// </summary>
    private static void Report(string stage, Exception error)
    {
        // _nextDiagnostic starts at 0, so the first report always passes.
        if (Time.unscaledTime < _nextDiagnostic) return;
        _nextDiagnostic = Time.unscaledTime + 15f;
        Exception root = error.GetBaseException();
        string message = root.Message.Replace('\r', ' ').Replace('\n', ' ');
        // Flattened to one line above and cut to 384 characters here.
        if (message.Length > 384) message = message[..384];
        BeyondPlugin.Instance?.WarnForWorld(
            $"Quest forging-potential adapter [{stage}]: {root.GetType().Name}: {message}");
    }
}

/// <summary>
/// Holds the single provider instance all restoration code uses, created once when the type is
/// first used.
/// </summary>
internal static class QuestPotentialProvider
{
    internal static IQuestPotentialProvider Current { get; } =
        new InspectedQuestPotentialProvider();
}

/// <summary>
/// Reads and writes the native forging-potential record through PassiveTree, after confirming the
/// exact assembly in RequireSupported.
/// </summary>
internal sealed class InspectedQuestPotentialProvider : IQuestPotentialProvider
{
    /// <summary>
    /// The assembly that last passed every check; only a call returning the same assembly skips the
    /// checks.
    /// </summary>
    private Assembly? _reviewedAssembly;

    public string RecordKey => "pt.potential";

    /// <summary>
    /// Throws unless the loaded assembly is registered under the expected plugin id, matches a
    /// known SHA-256 hash for its version and exposes the expected static method signatures.
    /// </summary>
    public void RequireSupported()
    {
        Assembly assembly = Pov6Compatibility.Require("Quest forging-potential restoration",
            "items.details",
            "equipment");
        // Pov6Compatibility.Require still runs on every call; only the hash and signature checks
        // are skipped for an assembly already accepted.
        if (ReferenceEquals(_reviewedAssembly, assembly))
        {
            return;
        }
        // The assembly returned must be the same one that defines the Potential type this code
        // calls directly.
        if (!Chainloader.PluginInfos.TryGetValue(
            "treextr.pathofvalheiman", out BepInEx.PluginInfo? info) ||
            assembly != typeof(PassiveTree.RunicCraft.Potential).Assembly)
        {
            throw new InvalidOperationException(L.Text("Altar restoration requires an inspected Path of Valheiman build."));
        }
        string expected = PovBinaryCompatibility.AssemblyHash(info.Metadata.Version.ToString());
        if (expected.Length == 0)
        {
            throw new InvalidOperationException(L.Text("Altar restoration requires an inspected Path of Valheiman build."));
        }
        // Hashes the assembly file on disk; an empty expected hash for this version has already
        // been refused.
        using (FileStream stream = File.OpenRead(assembly.Location))
        using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create())
        {
            // BitConverter produces uppercase hex with dashes, removed here, so expected must be
            // uppercase hex of the same length to match.
            if (BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "") != expected)
            {
                throw new InvalidOperationException(L.Text("PoV forging-potential implementation differs from its inspected build."));
            }
        }
        if (RecordKey != "pt.potential") throw new InvalidOperationException("Unsupported PoV native potential key.");
        // Each call names a static method, its return type and its parameter types; Of takes two
        // int by-ref parameters for current and maximum.
        Pov6Compatibility.StaticMethod(typeof(PassiveTree.RunicCraft.Potential),
            nameof(PassiveTree.RunicCraft.Potential.Eligible), typeof(bool), typeof(ItemDrop.ItemData));
        Pov6Compatibility.StaticMethod(typeof(PassiveTree.RunicCraft.Potential),
            nameof(PassiveTree.RunicCraft.Potential.Bonus), typeof(float), typeof(ItemDrop.ItemData));
        Pov6Compatibility.StaticMethod(typeof(PassiveTree.RunicCraft.Potential),
            nameof(PassiveTree.RunicCraft.Potential.Of), typeof(void), typeof(ItemDrop.ItemData),
            typeof(int).MakeByRefType(), typeof(int).MakeByRefType());
        Pov6Compatibility.StaticMethod(typeof(PassiveTree.RunicCraft.Potential),
            nameof(PassiveTree.RunicCraft.Potential.Set), typeof(void), typeof(ItemDrop.ItemData),
            typeof(int), typeof(int));
        Pov6Compatibility.StaticMethod(typeof(PassiveTree.ItemAffixes),
            nameof(PassiveTree.ItemAffixes.Invalidate), typeof(void), typeof(ItemDrop.ItemData));
        // Cached only after every check above succeeded, so a failed check is repeated on the next
        // call.
        _reviewedAssembly = assembly;
    }

    public bool Eligible(ItemDrop.ItemData item)
    {
        return PassiveTree.RunicCraft.Potential.Eligible(item);
    }

    /// <summary>
    /// Needs a parseable record under RecordKey and a finite bonus; base maximum comes from the
    /// record, current and maximum from Potential.Of, with maximum above zero and current between 0
    /// and maximum.
    /// </summary>
    public bool TryRead(ItemDrop.ItemData item, out int current, out int maximum,
        out int baseMaximum, out string reason)
    {
        current = maximum = baseMaximum = 0;
        reason = "";
        if (item.m_customData is null || !item.m_customData.TryGetValue(RecordKey, out string? value))
        {
            reason = L.Text("This item has no saved forging-potential record. Use native crafting before restoring it.");
            return false;
        }
        if (!NativeForgingPotentialRecord.TryRead(value, out NativeForgingPotentialRecord record))
        {
            reason = L.Text("This item's forging-potential record is unsupported or damaged. Its original data was kept.");
            return false;
        }
        // The bonus is read only to reject NaN or infinite values before the record is trusted.
        float bonus = PassiveTree.RunicCraft.Potential.Bonus(item);
        if (float.IsNaN(bonus) || float.IsInfinity(bonus))
        {
            reason = L.Text("This item's forging-potential bonus cannot be read safely.");
            return false;
        }
        baseMaximum = record.BaseMaximum;
        PassiveTree.RunicCraft.Potential.Of(item, out current, out maximum);
        if (maximum <= 0 || current < 0 || current > maximum)
        {
            reason = L.Text("This item's forging-potential maximum cannot be read safely.");
            return false;
        }
        return true;
    }

    /// <summary>
    /// Rewrites the item's record as full at the given base maximum; the new base may equal or be
    /// lower than the saved one but never higher.
    /// </summary>
    public void Refill(ItemDrop.ItemData item, int baseMaximum)
    {
        RequireSupported();
        // A missing or unparseable record also throws, so a refill never starts from a guessed
        // base.
        if (item.m_customData is null || !item.m_customData.TryGetValue(RecordKey, out string? value) ||
            !NativeForgingPotentialRecord.TryRead(value, out NativeForgingPotentialRecord existing) ||
            baseMaximum > existing.BaseMaximum)
        {
            throw new InvalidDataException("Native restoration cannot increase or guess the saved base maximum.");
        }
        // The record is written before ItemAffixes.Invalidate is called on the item.
        item.m_customData[RecordKey] = NativeForgingPotentialRecord.Full(baseMaximum);
        PassiveTree.ItemAffixes.Invalidate(item);
    }
}
