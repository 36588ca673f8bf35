/*
 * Checks whether a point can hold the priest or the hovering boss, and returns a corrected height
 * when it can. TrySite and TryHoverHeight cast rays down at five foot points around the point and
 * reject ground that is steep, uneven, missing or under water. From the hits they derive a height,
 * and Clear then tests a capsule there against colliders and against cached render bounds of
 * nearby NPCs. The hit buffers are reused by every call, so each call overwrites the results of
 * the one before. Ignore excludes one character, with all its child colliders, from every check.
 */
using System.Collections.Generic;
using UnityEngine;
using Beyond.Core;

namespace Beyond.Plugin.World;
internal sealed class OdinPlacement
{
    /// <summary>
    /// Holds 256 results. A query that fills it may have dropped hits, so Clear fails and
    /// RefreshNpcs marks the whole area as blocked.
    /// </summary>
    private readonly Collider[] _overlap = new Collider[256];
    /// <summary>
    /// Holds 64 hits. A ray that fills it is treated as unreliable and the placement fails.
    /// </summary>
    private readonly RaycastHit[] _rays = new RaycastHit[64];
    /// <summary>
    /// Holds enlarged render bounds of nearby non-player characters, traders and hoverables.
    /// RefreshNpcs rebuilds it and Clear reads it.
    /// </summary>
    private readonly List<Bounds> _npcs = new();
    /// <summary>
    /// Sample points are the centre and four diagonal corners. Callers scale them by .455 or by
    /// radius*.65, which is also .455 for the priest's .7 radius.
    /// </summary>
    private static readonly Vector3[] Feet = { Vector3.zero, new Vector3(-1,0,-1), new Vector3(1,0,-1), new Vector3(-1,0,1), new Vector3(1,0,1) };
    /// <summary>
    /// Sets when the NPC cache expires; _npcCentre is where that cache was built.
    /// </summary>
    private double _nextNpcs;
    private Vector3 _npcCentre;
    internal Character Ignore;
    internal static bool Finite(Vector3 p) => float.IsFinite(p.x) && float.IsFinite(p.y) && float.IsFinite(p.z);
    /// <summary>
    /// Uses a .7 radius and a 2.2 high capsule with no lift, plus the strict priest rules: flatter
    /// ground, no water, and players don't block.
    /// </summary>
    internal bool TryPriest(Vector3 point, out Vector3 position) => TrySite(point, .7f, 2.2f, 0, true, out position);
    /// <summary>
    /// Unlike the priest, the boss floats: its height comes from TryHoverHeight, and the taller 3.1
    /// capsule is tested with players counting as obstacles.
    /// </summary>
    internal bool TryBoss(Vector3 point, out Vector3 position)
    {
        position = point; if (!TryHoverHeight(point, out var height)) return false;
        position.y = height;
        return Clear(position, .7f, 3.1f, false);
    }
    internal bool TryHoverHeight(Vector3 point, out float height)
    {
        height = 0; if (!Finite(point) || ZoneSystem.instance==null || Heightmap.FindHeightmap(point)==null) return false;
        float ground = ZoneSystem.instance.GetGroundHeight(point), water = ZoneSystem.instance.m_waterLevel;
        if (!float.IsFinite(ground) || !float.IsFinite(water)) return false;
        // Any hit above this level is ignored, so roofs or branches high over the ground are
        // skipped. With ground 30 and water 31, the limit is 32.5.
        float surface = Mathf.Max(ground, water) + 1.5f;
        float lowest = float.MaxValue, highest = float.MinValue;
        foreach (var offset in Feet)
        {
            // Each ray starts 12 above terrain height and runs 32 down, so it reaches 20 below the
            // terrain.
            int count = Physics.RaycastNonAlloc(new Vector3(point.x + offset.x * .455f, ground + 12f, point.z + offset.z * .455f), Vector3.down, _rays, 32f, OdinAgent.SolidMask, QueryTriggerInteraction.Ignore);
            if (count == _rays.Length) return false;
            float best = float.MinValue;
            for (int i = 0; i < count; i++)
            {
                var hit = _rays[i];
                // Skips creatures, priests, dropped items, hits above the limit, and faces steeper
                // than about 60 degrees (normal.y under .5).
                if (hit.collider.GetComponentInParent<Character>() || hit.collider.GetComponentInParent<OdinPriest>() || hit.collider.GetComponentInParent<ItemDrop>() || hit.point.y > surface || hit.normal.y < .5f) continue;
                best = Mathf.Max(best, hit.point.y);
            }
            // Fails the whole placement if any one foot found no usable standing surface.
            if (best == float.MinValue) return false;
            lowest = Mathf.Min(lowest, best); highest = Mathf.Max(highest, best);
        }
        // Fails when the feet differ by more than 1.1 in height.
        if (highest-lowest > 1.1f) return false;
        // Hovers .26 above the higher of the ground or the water. With highest 10 and water 9, the
        // height is 10.26.
        height = Mathf.Max(highest, water) + .08f + .18f;
        return true;
    }
    internal static bool AttackLine(Vector3 position, Vector3 target)
    {
        // Line of sight runs from 2.6 above the position to 1 above the target, with triggers
        // ignored.
        return !Physics.Linecast(position + Vector3.up * 2.6f, target + Vector3.up, OdinAgent.SolidMask, QueryTriggerInteraction.Ignore);
    }
    /// <summary>
    /// Keeps the nearest hit at each foot, which is the topmost one because all rays start at the
    /// same height. Unlike TryHoverHeight, it has no height limit and does not skip items.
    /// </summary>
    private bool TrySite(Vector3 point, float radius, float height, float lift, bool priest, out Vector3 position)
    {
        position = point;
        if (!Finite(point) || ZoneSystem.instance==null || Heightmap.FindHeightmap(point)==null) return false;
        float ground = ZoneSystem.instance.GetGroundHeight(point), lowest = float.MaxValue, highest = float.MinValue;
        if (!float.IsFinite(ground)) return false;
        foreach (var offset in Feet)
        {
            int count = Physics.RaycastNonAlloc(new Vector3(point.x+offset.x*radius*.65f, ground+12f, point.z+offset.z*radius*.65f), Vector3.down, _rays, 32f, OdinAgent.SolidMask, QueryTriggerInteraction.Ignore);
            if (count == _rays.Length) return false;
            float best = float.MaxValue; RaycastHit hit = default;
            for (int i=0;i<count;i++)
            {
                var candidate=_rays[i]; if(candidate.collider.GetComponentInParent<Character>()||candidate.collider.GetComponentInParent<OdinPriest>()) continue;
                if(candidate.distance<best){best=candidate.distance;hit=candidate;}
            }
            // With no lift, the priest needs normal.y of at least .8 and any other caller needs at
            // least .5.
            if (best==float.MaxValue || (lift==0 && hit.normal.y < (priest ? .8f : .5f))) return false;
            lowest=Mathf.Min(lowest,hit.point.y); highest=Mathf.Max(highest,hit.point.y);
        }
        // The priest needs feet within .4 of each other, no foot more than 1.5 above terrain, and
        // every foot at least .05 above water.
        if (priest && (highest-lowest>.4f || highest>ground+1.5f || lowest<ZoneSystem.instance.m_waterLevel+.05f)) return false;
        if (!priest && lift==0 && (highest-lowest>1.1f || lowest<ZoneSystem.instance.m_waterLevel+.05f)) return false;
        // TryPriest passes lift 0, so for it the height is the highest foot plus .08.
        position.y = (lift>0?Mathf.Max(highest,ZoneSystem.instance.m_waterLevel):highest) + .08f + lift;
        return Clear(position,radius,height,priest);
    }
    internal bool Clear(Vector3 position, float radius, float height, bool priest)
    {
        // The capsule runs from .04 above the position up to the full height, so the ground under
        // it is not counted. Mask -1 with Collide includes every layer and all triggers.
        int count = Physics.OverlapCapsuleNonAlloc(position + Vector3.up * (radius + .04f), position + Vector3.up * (height - radius), radius, _overlap, -1, QueryTriggerInteraction.Collide);
        if (count == _overlap.Length) return false;
        for (int i=0;i<count;i++)
        {
            // Skips colliders of the ignored character itself.
            var hit=_overlap[i]; if(Ignore!=null&&hit.transform.IsChildOf(Ignore.transform)) continue;
            if(hit.GetComponentInParent<OdinPriest>()||hit.GetComponentInParent<ItemDrop>()) continue;
            // For the priest, players may stand inside the space.
            if(priest&&hit.GetComponentInParent<Player>()) continue;
            if(hit.GetComponentInParent<Character>()||hit.GetComponentInParent<Trader>()) return false; // never evict a living creature or human NPC
            // Any solid non-trigger collider on the agent's solid layers blocks the spot.
            if(!hit.isTrigger && ((1<<hit.gameObject.layer)&OdinAgent.SolidMask)!=0) return false;
            // Blocks on any other hoverable object that Npc classifies as an NPC.
            if(Npc(hit)!=null) return false;
        }
        RefreshNpcs(position);
        // Box matching the capsule's footprint, 2*radius wide and height tall, tested against the
        // cached NPC bounds.
        var bounds=new Bounds(position+Vector3.up*(height*.5f), new Vector3(radius*2,height,radius*2));
        foreach(var npc in _npcs) if(npc.Intersects(bounds)) return false;
        return true;
    }
    /// <summary>
    /// Counts a collider as an NPC when a parent is Hoverable but is not a priest, player, item,
    /// building piece or destructible.
    /// </summary>
    private static Component Npc(Collider hit)
    {
        if(hit.GetComponentInParent<OdinPriest>()||hit.GetComponentInParent<Player>()||hit.GetComponentInParent<ItemDrop>()||hit.GetComponentInParent<Piece>()||hit.GetComponentInParent<Destructible>()) return null;
        return hit.GetComponentInParent<Hoverable>() as Component;
    }
    private void RefreshNpcs(Vector3 centre)
    {
        // Reuses the cache for up to 1 second while the centre stays within 4 units (16 is 4
        // squared).
        if(Time.unscaledTimeAsDouble<_nextNpcs&&(centre-_npcCentre).sqrMagnitude<16f)return;
        _nextNpcs=Time.unscaledTimeAsDouble+1;_npcCentre=centre;_npcs.Clear();
        // Adds characters within 24 units, excluding players and the ignored character.
        foreach(var character in Character.GetAllCharacters()) if(character!=Ignore&&character is not Player&&(character.transform.position-centre).sqrMagnitude<24f*24f)AddBounds(character);
        int count=Physics.OverlapSphereNonAlloc(centre,14f,_overlap,-1,QueryTriggerInteraction.Collide);
        for(int i=0;i<count;i++){if(Ignore!=null&&_overlap[i].transform.IsChildOf(Ignore.transform))continue;var npc=_overlap[i].GetComponentInParent<Trader>()??Npc(_overlap[i]);if(npc)AddBounds(npc);}
        // A full buffer adds a box 100 wide around the centre, so every nearby spot then fails
        // Clear.
        if(count==_overlap.Length)_npcs.Add(new Bounds(centre,Vector3.one*100f));
    }
    private void AddBounds(Component npc)
    {
        // Only enabled mesh renderers count. Expand(.6) grows each box's size by .6, which is .3
        // on each side.
        foreach(var renderer in npc.GetComponentsInChildren<Renderer>())
            if(renderer.enabled&&(renderer is MeshRenderer||renderer is SkinnedMeshRenderer))
            {var bounds=renderer.bounds; bounds.Expand(.6f); _npcs.Add(bounds);}
    }
}
