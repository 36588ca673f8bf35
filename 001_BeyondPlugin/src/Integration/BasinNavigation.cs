/*
 * Harmony patches on Pathfinding that confine navmesh building to basins and add a separate tile
 * layer at rift height. Extent and RayTop replace native vertical limits using x and z offsets
 * from SharedRealmWorld.PreviewOrigin, except at rift height. Three patches keep tile keys
 * consistent. GetTile folds a rift flag into the key's agent slot. GetTilePos derives the centre
 * height from that slot. GetSettings maps the slot back to a native agent type. Two transpilers
 * feed the 6000f constants in BuildTile and FindGround through those helpers, and patching fails
 * if the constant count differs.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using Beyond.Core;
using Beyond.Plugin.World;
using UnityEngine;

namespace Beyond.Plugin.Integration;

// Keep native Pathfinding inside each discovered basin. The terrain ordering
// remains native; only finite route extents, graph links and raycasts differ.
internal static class BasinNavigation
{
    /// <summary>
    /// True only when every link in the chain exists and the flag is set. The rules receive this
    /// value as their last argument.
    /// </summary>
    private static bool Ready => BeyondPlugin.Instance?.Runtime?.Realm?.BasinNavigationReady == true;

    /// <summary>
    /// At rift height the native value is returned unchanged.
    /// </summary>
    private static float Extent(float native, Vector3 center) =>
        RiftNavigationRules.AtRiftHeight(center.y) ? native : BasinNavigationRules.Extent(
            native, center.x - SharedRealmWorld.PreviewOrigin.x,
            center.z - SharedRealmWorld.PreviewOrigin.z, Ready);

    /// <summary>
    /// At rift height the rift rule is used, with true as its second argument.
    /// </summary>
    private static float RayTop(float native, Vector3 point) =>
        RiftNavigationRules.AtRiftHeight(point.y) ? RiftNavigationRules.RayTop(native, true) : BasinNavigationRules.RayTop(
            native, point.x - SharedRealmWorld.PreviewOrigin.x,
            point.z - SharedRealmWorld.PreviewOrigin.z, Ready);

    // Fold the flagged agent into the tile key's agent slot.
    [HarmonyPatch(typeof(Pathfinding), "GetTile", new[] {
        typeof(Vector3), typeof(Pathfinding.AgentType) })]
    private static class RiftTileKeys
    {
        // A missing RiftWalk counts as no rift navigation, so the key's agent slot is computed
        // with false.
        private static void Postfix(Vector3 point, ref Vector3Int __result) =>
            __result.z = RiftNavigationRules.TileAgent(__result.z, point.y,
                BeyondPlugin.Instance?.RiftWalk?.NavigationAt(point) == true);
    }

    [HarmonyPatch(typeof(Pathfinding), "GetTilePos")]
    private static class RiftTileCentres
    {
        /// <summary>
        /// The centre height is recomputed from the folded agent slot, so a tile's position follows
        /// its key.
        /// </summary>
        private static void Postfix(Vector3Int id, ref Vector3 __result) =>
            __result.y = RiftNavigationRules.TileCentre(__result.y, id.z);
    }

    [HarmonyPatch(typeof(Pathfinding), "GetSettings")]
    private static class RiftTileAgents
    {
        /// <summary>
        /// The settings lookup sees a native agent value, even for keys that carry a folded rift
        /// agent.
        /// </summary>
        private static void Prefix(ref Pathfinding.AgentType agentType) =>
            agentType = (Pathfinding.AgentType)RiftNavigationRules.NativeAgent((int)agentType);
    }

    [HarmonyPatch(typeof(Pathfinding), "BuildTile")]
    private static class TileBounds
    {
        // Exactly two BuildTile upper bounds are rebased to the owning basin.
        private static IEnumerable<CodeInstruction> Transpiler(
            IEnumerable<CodeInstruction> input)
        {
            // A missing inner type or field throws while patching, not while building tiles.
            Type tile = AccessTools.Inner(typeof(Pathfinding), "NavMeshTile")
                ?? throw new MissingMemberException("Pathfinding.NavMeshTile");
            FieldInfo center = AccessTools.Field(tile, "m_center")
                ?? throw new MissingFieldException("NavMeshTile.m_center");
            MethodInfo helper = AccessTools.Method(typeof(BasinNavigation), nameof(Extent));
            int count = 0;
            foreach (CodeInstruction instruction in input)
            {
                // The original constant stays on the stack. Argument 1's m_center is then loaded,
                // so Extent(constant, centre) replaces the constant in place.
                yield return instruction;
                if (instruction.opcode == OpCodes.Ldc_R4
                    && instruction.operand is float constant && constant == 6000f)
                {
                    count++;
                    yield return new CodeInstruction(OpCodes.Ldarg_1);
                    yield return new CodeInstruction(OpCodes.Ldfld, center);
                    yield return new CodeInstruction(OpCodes.Call, helper);
                }
            }
            // This runs only after Harmony has consumed every instruction. Any count other than
            // two means the method body is not the expected one, so patching is refused.
            if (count != 2) throw new InvalidOperationException(
                "Unsupported Pathfinding.BuildTile vertical bounds; expected two" +
                " 6000 constants, found " + count + ".");
        }
    }

    [HarmonyPatch(typeof(Pathfinding), "FindGround")]
    private static class EdgeLinks
    {
        // Bound the ground raycast ceiling to the owning basin.
        private static IEnumerable<CodeInstruction> Transpiler(
            IEnumerable<CodeInstruction> input)
        {
            MethodInfo helper = AccessTools.Method(typeof(BasinNavigation), nameof(RayTop));
            int count = 0;
            foreach (CodeInstruction instruction in input)
            {
                // Argument 1, a Vector3 point, is pushed after the constant, so RayTop(constant,
                // point) replaces it.
                yield return instruction;
                if (instruction.opcode == OpCodes.Ldc_R4
                    && instruction.operand is float constant && constant == 6000f)
                {
                    count++;
                    yield return new CodeInstruction(OpCodes.Ldarg_1);
                    yield return new CodeInstruction(OpCodes.Call, helper);
                }
            }
            // Exactly one match is required, otherwise patching is refused.
            if (count != 1) throw new InvalidOperationException(
                "Unsupported Pathfinding.FindGround ray ceiling; expected one" +
                " 6000 constant, found " + count + ".");
        }
    }
}
