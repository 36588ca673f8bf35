/*
 * Harmony prefix on the creature-stage lookup. It gives the seventh stage to Conclave-faction
 * creatures, and to void or balrog creatures with a valid network view whose data object the PoV
 * adapter does not report as managed.
 */
using Beyond.Plugin.Runtime;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
namespace Beyond.Plugin.Integration;

/// <summary>
/// Conclave creatures, and void or balrog creatures that PoV does not manage, carry PoV's seventh creature difficulty stage.
/// </summary>
[HarmonyPatch(typeof(global::PassiveTree.EnemyDifficulty), nameof(global::PassiveTree.EnemyDifficulty.CreatureStage))]
internal static class ConclavePov
{
    private static bool Prefix(Character c, ref global::PassiveTree.EnemyDifficulty.Stage __result)
    {
        bool enemy = World.ConclaveFaction.Is(c);
        if (!enemy && World.VoidCreatures.Is(c) && c.GetComponent<ZNetView>() is ZNetView view && view != null && view.IsValid() &&
            !PovAdapter.IsManagedCreature(view.GetZDO())) enemy = true;
        if (!enemy && World.BalrogCreatures.Is(c) && c.GetComponent<ZNetView>() is ZNetView balrog && balrog != null && balrog.IsValid() &&
            !PovAdapter.IsManagedCreature(balrog.GetZDO())) enemy = true;
        if (enemy) __result = global::PassiveTree.EnemyDifficulty.Stage.SeventhTime;
        // Returning false skips the original lookup so the forced stage stands; any other creature
        // runs it unchanged.
        return !enemy;
    }
}
