/*
 * Walks a room blueprint's timber floor tiles and hands out, one at a time, the Action callbacks
 * for each tile, each exposed tile edge and each backing course on that edge, then room-wide
 * actions at the end. The nested enumerator axs keeps its place in a state integer and a few loop
 * fields, so each MoveNext resumes the tile, edge or course loop where the previous call stopped.
 * The actions come from closure objects it fills in and never runs itself. RiftAquaticRoom keeps a
 * static list of live rooms that For searches by ZDO keys, and its water queries convert between
 * world and room-local space. RiftNativeSceneLifetime fires a one-shot callback when its
 * GameObject is destroyed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using Beyond.Core;
using Beyond.Plugin.Authoring;
using Beyond.Plugin.Depot;
using Beyond.Plugin.Presentation;
using Beyond.Plugin.Reality;

namespace Beyond.Plugin.World
{
    internal sealed partial class RiftNativeScene : IDisposable
    {
        /// <summary>
        /// Groups placement data for one room: a proposed position, rotation, integer mask,
        /// blueprint and a low/high foot height pair.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
        private struct aus
        {
            public Room room;
            public Vector3 proposed;
            public Quaternion rotation;
            public int mask;
            public RiftRoomBlueprint blueprint;
            public float footLow;
            public float footHigh;
        }

        /// <summary>
        /// Stored as a byte, with members numbered 0 to 5 in declaration order, so inserting one in
        /// the middle shifts the values of every later member.
        /// </summary>
        internal enum RecipeKind : byte
        {
            Piece,
            Support,
            Detail,
            Terrace,
            NaturalSurface,
            NaturalCollision
        }

        /// <summary>
        /// Pairs a room with the scene instance it belongs to.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
        private struct auz
        {
            public Room room;
            public RiftNativeScene kee;
        }

        private sealed partial class axs : IEnumerable<Action>, IEnumerable, IEnumerator<Action>, IEnumerator, IDisposable
        {
            /// <summary>
            /// If Advance throws, handled stays false and Dispose runs before the exception reaches
            /// the caller.
            /// </summary>
            bool IEnumerator.MoveNext()
            {
                bool handled = false;
                try
                {
                    bool result = Advance();
                    handled = true;
                    return result;
                }
                finally
                {
                    if (!handled)
                    {
                        ((IDisposable)this).Dispose();
                    }
                }
            }

            /// <summary>
            /// Resumes from ksw: 0 starts, 1 opens the edge loop for the current tile, 2 sets up
            /// courses for an edge, 3 continues the course loop, and 4 and 5 finish. States -3 and
            /// -4 mark being inside the tile and course loops. Each step that yields stores the
            /// next Action in ksx and returns true.
            /// </summary>
            private bool Advance()
            {
                switch (ksw)
                {
                    case 0:
                        ksw = -1;
                        ktb = new avb();
                        ktb.kef = ksz;
                        ktb.room = room;
                        // Only timber tiles count, keyed by grid position; two tiles with the same
                        // (X, Z) would make ToDictionary throw.
                        kte = ktb.room.Blueprint.Floor.Where(delegate (RiftFloorTile t)
                        {
                            return t.Timber;
                        }).ToDictionary(delegate (RiftFloorTile t)
                        {
                            return (X: t.X, Z: t.Z);
                        });
                        // A room without timber tiles yields nothing, not even the final room-wide
                        // actions.
                        if (kte.Count == 0)
                        {
                            return false;
                        }
                        ktb.vertices = new List<Vector3>();
                        ktb.triangles = new List<int>();
                        ktf = kte.GetEnumerator();
                        ksw = -3;
                        return NextTile();
                    case 1:
                        ksw = -3;
                        // Tiles sit two units apart, so these offsets reach the four neighbours;
                        // an edge counts only where the neighbour is not a timber tile.
                        ktg = new (int, int)[4]
                        {
                            (-2, 0),
                            (2, 0),
                            (0, -2),
                            (0, 2)
                        };
                        kth = 0;
                        return NextEdge();
                    case 2:
                        ksw = -3;
                        // Top of the edge just under the surface: Height 3, Slope 0.5 and dz 2
                        // give 3 + 0.5 - 0.04 = 3.46, dz -2 gives 2.46, and x-facing edges (dz 0)
                        // give 2.96.
                        float e = ktd.kel.tile.Height + ktd.dz * 0.5f * ktd.kel.tile.Slope - 0.04f;
                        // Edges crossed along x are pitched by the slope angle (57.29578 turns
                        // radians into degrees) and turned 90 degrees about Y; edges crossed along
                        // z keep identity, since height varies only with z.
                        ktd.rotation = ((ktd.dx != 0)
                            ? (Quaternion.Euler(0f - Mathf.Atan(ktd.kel.tile.Slope) * 57.29578f, 0f, 0f) * Quaternion.Euler(0f, 90f, 0f))
                            : Quaternion.identity);
                        // Only x-facing edges get the slope, because their top rises along the
                        // edge; z-facing edges have a level top.
                        kti = RiftTerraceBacking.CourseTops(e, (ktd.dx != 0) ? ktd.kel.tile.Slope : 0f).GetEnumerator();
                        ksw = -4;
                        return NextCourse();
                    case 3:
                        ksw = -4;
                        return NextCourse();
                    case 4:
                        ksw = -1;
                        // On a headless server the final action kei is skipped, while keh has
                        // already been yielded.
                        if (ServerPresentation.Headless)
                        {
                            return false;
                        }
                        ksx = ktb.kei;
                        ksw = 5;
                        return true;
                    case 5:
                        ksw = -1;
                        return false;
                    default:
                        return false;
                }
            }

            private bool NextTile()
            {
                if (ktf.MoveNext())
                {
                    // low and high are the surface at the tile's two z ends, 0.02 under it: Height
                    // 3 and Slope 0.5 give 2.48 and 3.48.
                    KeyValuePair<(int, int), RiftFloorTile> c = ktf.Current;
                    ktc = new avc();
                    ktc.kej = ktb;
                    ktc.tile = c.Value;
                    ktc.low = ktc.tile.Height - ktc.tile.Slope - 0.02f;
                    ktc.high = ktc.tile.Height + ktc.tile.Slope - 0.02f;
                    ksx = ktc.kek;
                    ksw = 1;
                    return true;
                }
                // All tiles done: ktj sets state -1 and disposes the dictionary enumerator before
                // the room-wide action keh is yielded.
                ktj();
                ktf = default(Dictionary<(int, int), RiftFloorTile>.Enumerator);
                ksx = ktb.keh;
                ksw = 4;
                return true;
            }

            private bool NextEdge()
            {
                while (kth < ktg.Length)
                {
                    (int, int) d = ktg[kth];
                    ktd = new avd();
                    ktd.kel = ktc;
                    ktd.dx = d.Item1;
                    ktd.dz = d.Item2;
                    // The edge midpoint lies one unit from the tile centre, half the two-unit
                    // step.
                    if (!kte.ContainsKey((X: ktd.kel.tile.X + ktd.dx, Z: ktd.kel.tile.Z + ktd.dz)))
                    {
                        ktd.x = ktd.kel.tile.X + ktd.dx * 0.5f;
                        ktd.z = ktd.kel.tile.Z + ktd.dz * 0.5f;
                        ksx = ktd.kem;
                        ksw = 2;
                        return true;
                    }
                    // Covered edges advance kth without yielding anything.
                    kth++;
                }
                // NextEdge calls NextTile only after the last direction, and NextTile never calls
                // back, so call depth stays small.
                ktg = null;
                ktc = null;
                return NextTile();
            }

            private bool NextCourse()
            {
                if (kti.MoveNext())
                {
                    // Each course top gets its own closure object, so actions yielded earlier keep
                    // their own height after the loop moves on.
                    float f = kti.Current;
                    ave ave = new ave();
                    ave.ken = ktd;
                    ave.yy = f;
                    ksx = ave.keo;
                    ksw = 3;
                    return true;
                }
                // ktk returns to state -3 and disposes the course enumerator; kth++ then moves on
                // to the next direction.
                ktk();
                kti = null;
                ktd = null;
                kth++;
                return NextEdge();
            }

            private void ktj()
            {
                ksw = -1;
                ktf.Dispose();
            }

            private void ktk()
            {
                ksw = -3;
                if (kti != null)
                {
                    kti.Dispose();
                }
            }

            Action IEnumerator<Action>.Current
            {
                [System.Diagnostics.DebuggerHidden]
                get
                {
                    return ksx;
                }
            }

            [System.Diagnostics.DebuggerHidden]
            void IEnumerator.Reset()
            {
                throw new NotSupportedException();
            }

            object IEnumerator.Current
            {
                [System.Diagnostics.DebuggerHidden]
                get
                {
                    return ksx;
                }
            }

            [System.Diagnostics.DebuggerHidden]
            IEnumerator<Action> IEnumerable<Action>.GetEnumerator()
            {
                axs a;
                // The object serves as its own first enumerator only while still in state -2 on
                // the creating thread; otherwise a fresh copy starts at state 0, so each
                // enumeration has separate progress. room is taken from kta in both cases.
                if (ksw == -2 && ksy == Environment.CurrentManagedThreadId)
                {
                    ksw = 0;
                    a = this;
                }
                else
                {
                    a = new axs(0);
                    a.ksz = ksz;
                }
                a.room = kta;
                return a;
            }

            [System.Diagnostics.DebuggerHidden]
            IEnumerator IEnumerable.GetEnumerator()
            {
                return ((IEnumerable<Action>)this).GetEnumerator();
            }
        }
    }

    /// <summary>
    /// Marks a room with water pools; live instances sit in a static list so ZDO records can be
    /// matched back to them.
    /// </summary>
    internal sealed class RiftAquaticRoom : MonoBehaviour
    {
        internal const string LayoutKey = "mellarel.beyond.rift.layout";
        internal const string RoomKey = "mellarel.beyond.rift.room";

        internal RiftRoomBlueprint Blueprint;

        /// <summary>
        /// Shared by all instances; entries join only through Bind with live set and leave through
        /// Close.
        /// </summary>
        private static readonly List<RiftAquaticRoom> Owned = new List<RiftAquaticRoom>();

        internal string Run = "";

        private string _layout = "";

        private int _room;

        private bool _registered;

        internal void Bind(RiftRoomBlueprint blueprint, string layout, int room, bool live)
        {
            Blueprint = blueprint;
            _layout = layout;
            _room = room;
            // Non-live binds still set blueprint and keys but stay out of Owned, so For never
            // returns them.
            if (!live) return;
            Owned.Add(this);
            _registered = true;
        }

        internal bool HasLayout(string layout) => _layout == layout;

        /// <summary>
        /// A repeat call, or one on an unregistered room, returns at once.
        /// </summary>
        internal void Close()
        {
            if (!_registered) return;
            Owned.Remove(this);
            _registered = false;
        }

        /// <summary>
        /// Disabling takes the room out of lookup; enabling again does not restore it without
        /// another Bind.
        /// </summary>
        private void OnDisable() => Close();

        internal static RiftAquaticRoom For(ZDO record)
        {
            string layout = record.GetString(LayoutKey, "");
            int room = record.GetInt(RoomKey, -1);
            int slot = record.GetInt("mellarel.beyond.rift.slot", -1);
            // Rejects slots outside 0 to 3, a missing room (default -1) and layouts not exactly 64
            // characters long, which includes the empty default.
            if (slot < 0 || slot >= 4 || room < 0
                || layout.Length != 64) return null;
            foreach (RiftAquaticRoom v in Owned)
            {
                // A match needs the record's run string to equal a 32-character Run, the same
                // layout and room, and this component's world position inside the walk space of
                // that slot; the first match in Owned wins.
                if (v != null && v.Run == record.GetString("mellarel.beyond.rift.run", "")
                    && v.Run.Length == 32
                    && v._layout == layout && v._room == room
                    && RiftWalkSpace.Contains(slot, v.transform.position.x, v.transform.position.y, v.transform.position.z)) return v;
            }
            return null;
        }

        internal bool WaterAt(Vector3 world, float radius, float depth, out float level)
        {
            level = 0f;
            // Blueprint water is described in room-local coordinates; the found level is turned
            // back into a world height at the same point.
            Vector3 local = transform.InverseTransformPoint(world);
            RiftAquaticLayout aquatic = Blueprint.Aquatic;
            // Returns false with level 0 when there is no aquatic layout, the point with its
            // radius and depth lies outside it, or no water surface is found there.
            if (aquatic == null || !aquatic.Contains(local.x, local.z, radius, depth)
                || !aquatic.TryWater(local.x, local.z, out float localLevel)) return false;
            level = transform.TransformPoint(new Vector3(local.x, localLevel, local.z)).y;
            return true;
        }

        internal Vector3 NearestWater(Vector3 world)
        {
            Vector3 nearest = world;
            float best = float.MaxValue;
            // Compares squared distances to pool centres set 0.3 below each pool's level; with no
            // pools the input point comes back unchanged.
            foreach (RiftAquaticPool pool in Blueprint.Aquatic.Pools)
            {
                Vector3 center = transform.TransformPoint(new Vector3(pool.X, pool.Level - 0.3f, pool.Z));
                float distance = (center - world).sqrMagnitude;
                // On equal distance the earlier pool is kept.
                if (distance >= best) continue;
                best = distance;
                nearest = center;
            }
            return nearest;
        }
    }

    internal sealed class RiftNativeSceneLifetime : MonoBehaviour
    {
        internal Action Destroyed;

        private void OnDestroy()
        {
            // Clearing Destroyed before invoking makes the callback run at most once and drops the
            // reference.
            Action destroyed = Destroyed;
            Destroyed = null;
            if (destroyed == null) return;
            destroyed();
        }
    }
}
