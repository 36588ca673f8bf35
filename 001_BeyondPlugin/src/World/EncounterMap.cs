using System.Collections.Generic;
using UnityEngine;

namespace Beyond.Plugin.World;

// Keep coordinate translation and stale-actor protection together and apart
// from native creature construction. An unspawned creature is marked at its
// territory; a spawned one at its living position relative to the arena.
internal static class EncounterMap
{
    public static void Add(List<Beyond.Core.VisitMapDot> dots, int index, Vector3 arena,
        string run, BossCreature definition, Vector3 territory, bool spawned, ZDOID actor)
    {
        // Definitions without a name get no marker.
        if (definition.Name == null) return;
        var point = territory;
        var mark = Beyond.Core.VisitMapMark.Bleed;
        if (spawned)
        {
            var creature = ZDOMan.instance?.GetZDO(actor);
            // A stale ID is rejected when the prefab does not match, the run differs, or the
            // health is zero. This keeps another creature from being marked in its place.
            if (creature == null || creature.GetPrefab() != definition.Hash ||
                creature.GetString("mellarel.beyond.run", "") != run ||
                creature.GetFloat(ZDOVars.s_health, 0f) <= 0f)
            {
                return;
            }
            point = creature.GetPosition() - arena;
            mark = Beyond.Core.VisitMapMark.Creature;
        }

        // The dot IDs are 1-based. Casting to ushort wraps when the index is 65535 or more.
        dots.Add(new Beyond.Core.VisitMapDot(
            (ushort)(index + 1), point.x, point.y, point.z, mark));
    }
}
