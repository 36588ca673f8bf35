using Beyond.Plugin.Integration;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Beyond.Plugin.World;

// Guarded encounter creatures owned by one arena run, and their cleanup.
internal sealed class EncounterActors(PovAdapter pov, Vector3 arena, int floor, Beyond.Core.CreaturePower power)
{
    private readonly PovAdapter _pov = pov;
    private readonly Vector3 _arena = arena;
    private readonly int _floor = floor;
    private readonly Beyond.Core.CreaturePower _power = power;
    private readonly List<ZDOID> _owned = [];
    private readonly int _mask = LayerMask.GetMask("static_solid");
    private bool _stopped;
    private string _run = "";

    public bool Alive(ZDOID id)
    {
        var zdo = ZDOMan.instance?.GetZDO(id);
        // A creature counts as alive only when it belongs to the current run tag and has positive
        // health. A ZDO that is missing or unloaded counts as dead.
        return zdo != null && zdo.GetString("mellarel.beyond.run", "") == _run &&
            zdo.GetFloat(ZDOVars.s_health, 0f) > 0f;
    }

    // Only guarded, living creatures still owned by this arena.
    public int LivingCount
    {
        get
        {
            int n = 0;
            foreach (var id in _owned) if (Alive(id)) n++;
            return n;
        }
    }

    // Tries the reserved point, then a 3x3 grid around it, and accepts the
    // first slot whose capsule is free of static geometry and which leaves
    // room to participants, living characters and this arena's creatures.
    private bool Position(Vector3 local, float radius, bool flying, EncounterParticipants participants, out Vector3 point)
    {
        for (var slot = 0; slot < 9; slot++)
        {
            // Slot 0 is the reserved point. Slots 1 to 8 step ±5 on a 3x3 grid, for example slot 1
            // is (−5,−5) and slot 5 is (0,0). Slot 5 tests the centre a second time, so only 8
            // distinct positions exist.
            var x = local.x + (slot == 0 ? 0 : ((slot - 1) % 3 - 1) * 5);
            var z = local.z + (slot == 0 ? 0 : ((slot - 1) / 3 - 1) * 5);
            // A slot is skipped unless the route clearance there is at most −radius−1, meaning it
            // lies at least radius+1 inside walkable space.
            if (Beyond.Core.FloorRoute.For(_floor).Clearance(x, z) > -radius - 1f) continue;
            point = _arena + NumberedFloorLayout.AtGround(_floor, new Vector3(x, flying ? 12 : 1.5f, z));
            // Ground creatures drop the test capsule by 1.2 so it starts near the floor. Flying
            // creatures are tested at their own height of 12.
            var testCenter = point + Vector3.up * (radius - (flying ? 0 : 1.2f));
            if (Physics.CheckCapsule(
                testCenter, testCenter + Vector3.up * 2f, radius, _mask,
                QueryTriggerInteraction.Ignore)) continue;
            // Participants of the encounter keep their own placement space.
            if (!participants.HasSpace(point, radius + 2f, 10f)) continue;
            var occupied = false;
            foreach (var character in Character.GetAllCharacters())
            {
                if (character == null || character.IsDead()) continue;
                var delta = character.transform.position - point;
                // Characters more than 10 units away vertically, for example on another floor, do
                // not block the slot.
                if (System.Math.Abs(delta.y) > 10f) continue;
                delta.y = 0;
                var required = radius + character.GetRadius() + 1.5f;
                if (delta.sqrMagnitude < required * required) { occupied = true; break; }
            }
            if (!occupied)
            {
                foreach (var other in _owned)
                {
                    if (!Alive(other)) continue;
                    var delta = ZDOMan.instance.GetZDO(other).GetPosition() - point;
                    // Keep a clear gap between encounter creatures.
                    delta.y = 0;
                    var required = radius + 2.5f;
                    if (delta.sqrMagnitude < required * required) { occupied = true; break; }
                }
            }
            if (!occupied) return true;
        }
        point = default;
        return false;
    }

    // Places one creature of this run near a local arena point. The prefab must already be
    // registered for network spawning and the spot must pass Position; the body is tagged with the
    // run, the arena and its home before Beyond's power and modifiers are applied. A champion gets
    // the named-target health.
    public bool Spawn(string run, BossCreature creature, Vector3 local, bool champion,
        EncounterParticipants participants, out ZDOID id)
    {
        id = default;
        if (_stopped) return false;
        _run = run;
        var prefab = EnemyPrefabRegistry.Require(creature.Prefab);
        var capsule = prefab.GetComponent<CapsuleCollider>();
        // The template's own capsule sets the spacing; a body without one is treated as 1 wide.
        var radius = capsule == null ? 1f : capsule.radius * Mathf.Abs(prefab.transform.localScale.x);
        if (!Position(local, radius, prefab.GetComponent<Character>().m_flying, participants, out var point))
            return false;
        var instance = Object.Instantiate(prefab, point, Quaternion.identity);
        try
        {
            var zdo = instance.GetComponent<ZNetView>().GetZDO();
            zdo.Set("mellarel.beyond.run", run);
            zdo.Set("mellarel.beyond.arena", _arena);
            zdo.Set("mellarel.beyond.home", point);
            id = zdo.m_uid;
            _owned.Add(id);
            _pov.ConfigureSpawn(instance.GetComponent<Character>(), creature.Level, creature.Modifiers,
                champion ? _power.ForNamedTarget() : _power, _floor);
            return true;
        }
        catch
        {
            // A spawn that fails after instantiation is removed so it never becomes an untracked
            // enemy.
            if (ZNetScene.instance != null)
            {
                var view = instance.GetComponent<ZNetView>();
                if (view != null && view.IsValid())
                {
                    view.ClaimOwnership();
                    ZNetScene.instance.Destroy(instance);
                }
            }
            throw;
        }
    }

    public void Destroy(ZDOID id)
    {
        var zdo = ZDOMan.instance?.GetZDO(id);
        // Only creatures tagged with this run are destroyed, so a stale ID never removes another
        // run's creature.
        if (zdo == null || zdo.GetString("mellarel.beyond.run", "") != _run) return;
        var instance = ZNetScene.instance.FindInstance(id);
        if (instance != null)
        {
            // Claim the loaded creature without drops and remove it synchronously,
            // so a deferred removal cannot collide with the next creature spawn.
            instance.GetComponent<CharacterDrop>()?.SetDropsEnabled(false);
            instance.GetComponent<ZNetView>().ClaimOwnership();
            ZNetScene.instance.Destroy(instance);
            return;
        }

        // Take over an unloaded creature's saved record before destroying it.
        zdo.SetOwner(ZDOMan.GetSessionID());
        ZDOMan.instance.DestroyZDO(zdo);
    }

    public void Cleanup()
    {
        // The stop flag is set before removal, so later work sees the arena as stopped.
        _stopped = true;
        foreach (var id in _owned) Destroy(id);
        _owned.Clear();
    }
}
