/*
 * Tracks the network objects of an encounter, finds clear spawn points, and cleans up.
 * EncounterActors checks actors by their run tag and health, and Position uses
 * EncounterParticipants.HasSpace together with physics and distance checks, so participants must
 * be filled through Consider first. EncounterMap turns a boss definition into a map dot, either at
 * its territory or at the live actor's position.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using Newtonsoft.Json;
using Beyond.Core;
using Beyond.Plugin.Integration;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Beyond.Plugin.World
{
    internal sealed class EncounterActors
    {
        private readonly PovAdapter _pov;
        private readonly Vector3 _arena;
        private readonly int _floor;
        private readonly CreaturePower _power;
        private readonly List<ZDOID> _owned = new List<ZDOID>();
        /// <summary>
        /// Physics.CheckCapsule tests against this layer only; triggers are ignored.
        /// </summary>
        private readonly int _mask = LayerMask.GetMask("static_solid");
        private string _run = "";
        private bool _stopped;

        public EncounterActors(PovAdapter pov, Vector3 arena, int floor, CreaturePower power)
        {
            _pov = pov; _arena = arena; _floor = floor; _power = power;
        }
        /// <summary>
        /// An actor counts as alive only if its object exists, carries this tracker's run tag, and
        /// has health above zero. Missing health reads as 0, so it counts as dead.
        /// </summary>
        public bool Alive(ZDOID id)
        {
            var z = ZDOMan.instance?.GetZDO(id);
            return z != null && z.GetString("mellarel.beyond.run", "") == _run && z.GetFloat(ZDOVars.s_health, 0) > 0;
        }
        public int LivingCount { get { int n = 0; foreach (var id in _owned) if (Alive(id)) n++; return n; } }
        /// <summary>
        /// Tries the requested spot first, then grid offsets 5 units apart. For example, i = 3
        /// gives x + 5, z - 5. The first candidate that passes every check wins.
        /// </summary>
        private bool Position(Vector3 local, float radius, bool flying, EncounterParticipants participants,
            out Vector3 point)
        {
            for (int i = 0; i < 9; i++)
            {
                var x = local.x + (i == 0 ? 0 : ((i - 1) % 3 - 1) * 5);
                var z = local.z + (i == 0 ? 0 : ((i - 1) / 3 - 1) * 5);
                // A spot is skipped unless its floor clearance is at most -(radius + 1). For
                // example, radius 2 needs clearance of -3 or less.
                if (FloorRoute.For(_floor).Clearance(x, z) > -radius - 1) continue;
                // Flying actors are placed at height 12 and ground actors at 1.5, then mapped
                // through the floor layout and offset by the arena.
                point = _arena + NumberedFloorLayout.AtGround(_floor, new Vector3(x, flying ? 12 : 1.5f, z));
                // For ground actors, the capsule's lower sphere starts 1.2 lower, and the capsule
                // reaches 2 units higher.
                var feet = point + Vector3.up * (radius - (flying ? 0 : 1.2f));
                if (Physics.CheckCapsule(feet, feet + Vector3.up * 2, radius, _mask, QueryTriggerInteraction.Ignore))
                    continue;
                if (!participants.HasSpace(point, radius + 2f, 10f)) continue;
                var clear = true;
                foreach (var character in Character.GetAllCharacters())
                {
                    if (character == null || character.IsDead()) continue;
                    var delta = character.transform.position - point;
                    // Characters more than 10 units above or below are ignored; the rest are
                    // compared by horizontal distance only.
                    if (Math.Abs(delta.y) > 10) continue;
                    delta.y = 0;
                    var minimum = radius + character.GetRadius() + 1.5f;
                    if (delta.sqrMagnitude < minimum * minimum) { clear = false; break; }
                }
                // The point must also be at least radius + 2.5 away horizontally from this
                // tracker's own living actors.
                if (clear)
                    foreach (var id in _owned)
                        if (Alive(id))
                        {
                            var delta = ZDOMan.instance.GetZDO(id).GetPosition() - point; delta.y = 0;
                            if (delta.sqrMagnitude < (radius + 2.5f) * (radius + 2.5f)) { clear = false; break; }
                        }
                if (clear) return true;
            }
            point = default(Vector3);
            return false;
        }
        /// <summary>
        /// Does nothing for objects without this run's tag. A loaded actor has its drops turned
        /// off, is claimed and destroyed through the scene; an unloaded one is taken over and its
        /// record destroyed directly.
        /// </summary>
        public void Destroy(ZDOID id)
        {
            var z = ZDOMan.instance?.GetZDO(id);
            if (z == null || z.GetString("mellarel.beyond.run", "") != _run) return;
            var live = ZNetScene.instance.FindInstance(id);
            if (live != null)
            {
                var drop = live.GetComponent<CharacterDrop>();
                if (drop != null) drop.SetDropsEnabled(false);
                live.GetComponent<ZNetView>().ClaimOwnership();
                ZNetScene.instance.Destroy(live);
            }
            else
            {
                z.SetOwner(ZDOMan.GetSessionID());
                ZDOMan.instance.DestroyZDO(z);
            }
        }
        public void Cleanup()
        {
            // Marks the tracker stopped, destroys every tracked actor and empties the list.
            _stopped = true;
            foreach (var id in _owned) Destroy(id);
            _owned.Clear();
        }
    }

    internal static class EncounterMap
    {
        public static void Add(List<VisitMapDot> dots, int index, Vector3 arena, string run, BossCreature definition,
            Vector3 territory, bool spawned, ZDOID actor)
        {
            // A spawned boss gets a dot only while its record matches the prefab hash and run and
            // still has health. Otherwise no dot is added.
            if (definition.Name == null) return;
            var local = territory;
            VisitMapMark mark = VisitMapMark.Territory;
            if (spawned)
            {
                var zdo = ZDOMan.instance?.GetZDO(actor);
                if (zdo == null || zdo.GetPrefab() != definition.Hash ||
                    zdo.GetString("mellarel.beyond.run", "") != run ||
                    zdo.GetFloat(ZDOVars.s_health, 0) <= 0) return;
                local = zdo.GetPosition() - arena;
                mark = VisitMapMark.Boss;
            }
            // The id is index + 1; for example, index 0 gives dot 1. The position is relative to
            // the arena.
            dots.Add(new VisitMapDot((ushort)(index + 1), local.x, local.y, local.z, mark));
        }
    }

    internal sealed class EncounterParticipants
    {
        private readonly List<Vector3> _positions = new List<Vector3>();
        private readonly List<Vector3> _occupants = new List<Vector3>();

        internal int Count { get { return _positions.Count; } }

        internal void Clear()
        {
            _positions.Clear();
            _occupants.Clear();
        }

        internal void Consider(int membership, bool exactCharacter, bool alive, bool inside, Vector3 position,
            bool fighting = true)
        {
            // && binds tighter than ||, so only membership 2 or 5 passes, and only when every flag
            // is true and the position is finite.
            if (membership != 2 && membership != 5 || !exactCharacter || !alive || !inside ||
                !Finite(position)) return;
            // Every qualifying character takes up space; only fighting ones count for Near.
            _occupants.Add(position);
            if (fighting) _positions.Add(position);
        }

        internal bool Near(Vector3 point, float radius, float verticalLimit = float.PositiveInfinity,
            bool inclusive = true)
        {
            // !(x > 0) also rejects NaN. Any invalid point, radius or limit makes the result
            // false.
            if (!Finite(point) || !(radius > 0) || float.IsInfinity(radius) || !(verticalLimit > 0)) return false;
            var maximum = radius * radius;
            foreach (var candidate in _positions)
            {
                var delta = candidate - point;
                if (Math.Abs(delta.y) >= verticalLimit) continue;
                // inclusive chooses between <= and <, so a point exactly at radius counts only
                // when inclusive is true.
                if (inclusive ? delta.sqrMagnitude <= maximum : delta.sqrMagnitude < maximum) return true;
            }
            return false;
        }

        internal bool HasSpace(Vector3 point, float horizontalRadius, float verticalLimit)
        {
            foreach (var candidate in _occupants)
            {
                var delta = candidate - point;
                // The vertical limit is inclusive here: an occupant exactly at the limit is still
                // checked.
                if (Math.Abs(delta.y) > verticalLimit) continue;
                // Only the horizontal distance is tested, and it is strict; one occupant inside
                // the radius is enough to refuse the point.
                if (delta.x * delta.x + delta.z * delta.z < horizontalRadius * horizontalRadius) return false;
            }
            return true;
        }

        private static bool Finite(Vector3 p)
        {
            return !float.IsNaN(p.x) && !float.IsInfinity(p.x) && !float.IsNaN(p.y) && !float.IsInfinity(p.y) &&
                   !float.IsNaN(p.z) && !float.IsInfinity(p.z);
        }
    }
}
