/*
 * Routes wear on the Covenant chest item through CovenantDurabilityRules.Spend while the local
 * player is confined with durability loss disabled. A transpiler on PoV's shield-wear method swaps
 * its single durability write for Store, which applies Spend only when the item being written is
 * the local player's equipped, owned Covenant; any other item gets the requested value. After each
 * shield-wear call and before each equipment update, Deactivate unequips a Covenant at or below 1
 * durability. An EquipItem prefix then refuses to re-equip it until it is repaired.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using Beyond.Core;
using HarmonyLib;
namespace Beyond.Plugin.Integration;

/// <summary>Covenant's per-wear durability owner, scoped to the exact Expedition body item.</summary>
internal static class CovenantDurability
{
    private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> Chest =
        AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_chestItem");
    /// <summary>
    /// Set only for the duration of the UnequipItem call, so a nested Deactivate returns at once
    /// instead of unequipping a second time.
    /// </summary>
    private static bool _unequipping;

    private static bool Scoped(Player player) =>
        player != null && player == Player.m_localPlayer && BeyondPlugin.Instance?.Runtime?.Client is { } client &&
        client.NoDurabilityLoss && client.IsConfined(player);

    private static bool Covenant(ItemDrop.ItemData item) =>
        item?.m_dropPrefab != null && item.m_dropPrefab.name == "PT_Unique_ForgedBody";

    private static bool Owned(Player player, ItemDrop.ItemData item) =>
        Covenant(item) && player.GetInventory().ContainsItem(item);

    [HarmonyPatch]
    private static class ShieldCost
    {
        private static MethodBase TargetMethod() =>
            Pov6Compatibility.StaticMethod(typeof(global::PassiveTree.UniqueOps), "ShieldWore",
                typeof(void), typeof(float));

        [HarmonyPriority(Priority.Last)]
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            FieldInfo durability = AccessTools.Field(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.m_durability));
            MethodInfo store = AccessTools.Method(typeof(CovenantDurability), nameof(Store))!;
            List<CodeInstruction> copy = new();
            int stores = 0;
            foreach (CodeInstruction instruction in instructions)
            {
                // Stfld pops the object and then the value; a static call to Store(item,
                // requested) consumes the same two stack operands in the same order, so the swap
                // keeps the IL balanced.
                if (instruction.opcode == OpCodes.Stfld && durability.Equals(instruction.operand))
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = store;
                    stores++;
                }
                copy.Add(instruction);
            }
            // Patching fails unless exactly one write matched, so a changed target body is neither
            // left unrouted nor routed twice.
            if (stores != 1) throw new InvalidOperationException("Unsupported PoV Covenant shield-wear write contract; expected exactly one store.");
            return copy;
        }

        private static void Postfix() => Deactivate(Player.m_localPlayer);
    }
    private static void Store(ItemDrop.ItemData item, float requested)
    {
        Player player = Player.m_localPlayer;
        // ReferenceEquals ties the rule to the exact equipped instance, and Owned also requires it
        // in the inventory; any other Covenant instance takes the plain requested value.
        if (Scoped(player) && ReferenceEquals(Chest(player), item) && Owned(player, item))
            item.m_durability = CovenantDurabilityRules.Spend(item.m_durability, requested);
        else item.m_durability = requested;
    }

    private static void Deactivate(Player? player)
    {
        if (_unequipping || !Scoped(player!)) return;
        ItemDrop.ItemData chest = Chest(player!);
        // The negated comparison also returns early when durability is NaN.
        if (!Owned(player!, chest) || !(chest.m_durability <= 1f)) return;
        _unequipping = true;
        try { player!.UnequipItem(chest, false); }
        finally { _unequipping = false; }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UpdateEquipment))]
    private static class EquippedFloor
    {
        private static void Prefix(Humanoid __instance) { if (__instance is Player player) Deactivate(player); }
    }

    /// <summary>Fail closed before re-equipping an already retained zero-durability Covenant.</summary>
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
    private static class RequireRepair
    {
        private static bool Prefix(Humanoid __instance, ItemDrop.ItemData __0, ref bool __result)
        {
            if (__instance is not Player player || !Scoped(player) || !Owned(player, __0) || !(__0.m_durability <= 1f)) return true;
            __result = false;
            player.Message(MessageHud.MessageType.Center, L.Text("Repair Covenant of the Unbroken before equipping it."));
            return false;
        }
    }
}
