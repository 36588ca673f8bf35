/*
 * Supports the rift walk service with small nested helpers, each holding the data its one or two
 * methods read. The tablet-open action checks that the local player owns the tablet. On the hub
 * path it also checks the launch record against the stored hub token, run and origin. It then
 * sends a "tabletopen" request and closes the native inventory. The other classes hold a session,
 * position, area or run for filtering offers, trader nodes, rooms and streams, and `ul` yields
 * room ids around a travel spine.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using BepInEx.Logging;
using Jotunn.Managers;
using Jotunn.Utils;
using TMPro;
using Beyond.Core;
using Beyond.Plugin.World;
using Beyond.Plugin.VFX;
using Beyond.Plugin.Content;
using Beyond.Plugin.Network;
namespace Beyond.Plugin.Runtime
{
    internal sealed partial class RiftWalkService : IDisposable
    {
        private sealed partial class rh
        {
            internal void fur()
            {
                // Returns without any feedback unless the owner is the local player and the
                // snapshot shows them as the tablet owner.
                if ((UnityEngine.Object)fuq.owner != (UnityEngine.Object)Player.m_localPlayer || !RiftWalkService.TabletOwner(fuq.owner, snapshot)) return;
                if (fuq.hub)
                {
                    // On the hub path a missing client ends the call without feedback.
                    if (fuq.client == null) return;
                    Beyond.Plugin.Integration.VisitChainMarker.Record rec; string refusal;
                    // A refused hub launch reports the refusal text to the player and sends
                    // nothing.
                    if (!fuq.client.TryTabletHubLaunch(out rec, out refusal)) { fuq.fun.Feedback(fuq.fun.TabletRefused(fuq.owner, refusal)); return; }
                    // The record's token must equal the stored hub token, and its run and origin
                    // must pass `HubReturnContext.Matches`. The origin is given as a squared
                    // distance from the stored hub origin. Any mismatch refuses the open.
                    if (rec.Token != fuq.hubToken || !HubReturnContext.Matches(fuq.hubRun, rec.Run, false, (rec.Origin - fuq.hubOrigin).sqrMagnitude))
                    { fuq.fun.Feedback(fuq.fun.TabletRefused(fuq.owner, L.Wire("Your refuge visit changed before opening. The unused Tablet will be released."))); return; }
                }
                // Clears earlier refusal text before the new request is dispatched.
                fuq.fun._tabletRefusal = "";
                // The snapshot is captured and the allocation nodes are copied into a new array at
                // dispatch time. The focus enum is sent as an int.
                fuq.fun.Request(new RiftWalkPacket { kind="tabletopen", rank=fuq.rank, tablet=snapshot.Capture(), tabletSequence=sequence, nodes=new List<string>(fuq.atlas.Allocation.Nodes).ToArray(), focus=(int)fuq.atlas.Allocation.Focus, origin=fuq.gate, yaw=fuq.yaw });
                // Runs after the request is sent, so a failure to close the inventory cannot stop
                // the opening. The exception is only logged, and the inner try keeps a logging
                // failure from escaping too.
                try { if ((UnityEngine.Object)InventoryGui.instance != (UnityEngine.Object)null && InventoryGui.IsVisible()) InventoryGui.instance.Hide(); } catch (Exception e) { try { fuq.fun._log.LogWarning("Tablet opening dispatched; native inventory could not close: "+e.GetBaseException().Message); } catch {} }
            }
        }
        private sealed class rn
        {
            public EndlessSession e;
            public RiftWalkService fvg;
            public Session s;
            public Func<(long, int), bool> fvh;

            public rn()
            {
            }

            /// <summary>
            /// The second key element is ignored. The result is true only when the key's spine
            /// ordinal is below the session's minimum spine and the stream no longer holds that
            /// room. For example, with minimum spine 5 and ordinal 3, the result is true if the
            /// room is gone and false if the stream still has it.
            /// </summary>
            internal bool fvi((long seed, int item3) key) => EndlessRiftStreamPlanner.TravelSpineOrdinal(key.seed) < e.MinimumSpine && !e.Stream.HasRoom(key.seed);
        }
        private sealed class ro
        {
            public TabletTreasureOffer offer;
            public rn fvj;

            public ro()
            {
            }

            /// <summary>
            /// Asks for the chest using the session run, the offer's room id and the placement
            /// index.
            /// </summary>
            internal void fvk() => fvj.fvg.RequestTabletChest(fvj.s.Run, offer.Room.Id, offer.Placement.Index);
        }
        private sealed class rp
        {
            public Vector3 position;

            public rp()
            {
            }
            /// <summary>
            /// 16 is a squared distance, so matches must lie strictly within 4 units. An offset of
            /// (3,0,2) gives 13 and matches, while (4,0,0) gives 16 and does not. Only offered
            /// treasure counts.
            /// </summary>
            internal bool fvl(TabletTreasureOffer other) => other.Offered && (other.Position - position).sqrMagnitude < 16f;
            /// <summary>
            /// Uses the same radius, with no readiness condition.
            /// </summary>
            internal bool fvm(RiftBloodmistOfferState other) => (other.position - position).sqrMagnitude < 16f;
            /// <summary>
            /// Skips shrines with no offer before it measures the distance.
            /// </summary>
            internal bool fvn(ShrineRoom other) => other.Offer != null && (other.Offer.position - position).sqrMagnitude < 16f;
            /// <summary>
            /// Only ready trader nodes within the radius match.
            /// </summary>
            internal bool fvo(EndlessTraderNode other) => other.Ready && (other.Point - position).sqrMagnitude < 16f;
        }
        private sealed class sc
        {
            public EndlessSession e;
            public Func<KeyValuePair<long, EndlessTraderNode>, bool> fwp;

            public sc()
            {
            }

            /// <summary>
            /// Keeps trader nodes that are ready and whose room is still held by the session's
            /// stream.
            /// </summary>
            internal bool fwq(KeyValuePair<long, EndlessTraderNode> p) => p.Value.Ready && e.Stream.HasRoom(p.Value.RoomId);
        }
        private sealed class so
        {
            public RiftWalkRectangle[] area;

            public so()
            {
            }
            /// <summary>
            /// Passes the point's coordinates to `RiftWalkContent.Contains` together with the
            /// captured rectangles.
            /// </summary>
            internal bool fxp(Vector3 p) => RiftWalkContent.Contains(area, p.x, p.y, p.z);
        }
        private sealed class su
        {
            public HashSet<long> siblingIds;
            public RiftWalkRectangle[] area;

            public su()
            {
            }
            /// <summary>
            /// Keeps only the combat entries whose room id is in the sibling set.
            /// </summary>
            internal bool fxw(KeyValuePair<long, StreamRoomCombat> pair) => siblingIds.Contains(pair.Key);
            internal bool fxx(Vector3 p) => RiftWalkContent.Contains(area, p.x, p.y, p.z);
        }
        private sealed class sv
        {
            public string run;
            public long logicalRoom;
            public RiftWalkService fxy;
            public Func<(string, long), bool> fxz;

            public sv()
            {
            }

            /// <summary>
            /// Matches on the run and on the stream holding the logical room; the middle element is
            /// ignored.
            /// </summary>
            internal bool fya((string item1, int item2, RiftNativeStreamScene item3) s) => s.item1 == run && s.item3.HasRoom(logicalRoom);
            /// <summary>
            /// True when the run matches and no retained stream of that run holds the room. For the
            /// current run, the live endless session must not hold it either. A null
            /// `_endlessLocal` counts as not holding the room.
            /// </summary>
            internal bool fyb((string item1, long item2) key) => key.item1 == run && (!(run == fxy._run) || !(fxy._endlessLocal?.HasRoom(key.item2) ?? false)) && !fxy._retainedStreams.Any(s => s.Item1 == run && s.Item3.HasRoom(key.item2));
        }
        private sealed class sz
        {
            public StreamCombatState combat;

            public sz()
            {
            }
            internal bool fyf(EndlessRiftStreamRoom r)
            {
                // Room id 0 is never pending. A room with no combat entry counts as pending.
                // Otherwise a room is pending while it is not retired and its navigation is not
                // prepared.
                StreamRoomCombat state; return r.Id != 0 && (!combat.Rooms.TryGetValue(r.Id, out state) || !state.Retired && !state.Director.NavigationPrepared);
            }
            internal string fyg(EndlessRiftStreamRoom r)
            {
                // Builds text such as "12:status", or "12:missing-director" when the room has no
                // combat entry.
                StreamRoomCombat state; return r.Id+":"+(combat.Rooms.TryGetValue(r.Id, out state) ? state.Director.NavigationStatus : "missing-director");
            }
        }
        /// <summary>
        /// Yields the spine id for `gbb` first. Then it yields either the valid rooms along a boss
        /// route or up to two decodable ids just after the spine.
        /// </summary>
        private sealed class ul : IEnumerable<long>, IEnumerable, IEnumerator<long>, IEnumerator, IDisposable
        {
            /// <summary>
            /// `state` 0 means ready to start; 1, 2 and 3 mean resume after the spine, a route room
            /// or a side room; -1 means running or finished; -2 means not yet handed out or
            /// disposed.
            /// </summary>
            private int state; private long current; private int initialThreadId; private long id;
            public long gbb;
            private long ordinal; private long spine; private long routeEnd; private long routeCursor; private int offset;

            [DebuggerHidden]
            public ul(int initialState)
            {
                state = initialState;
                initialThreadId = Environment.CurrentManagedThreadId;
            }

            [DebuggerHidden]
            void IDisposable.Dispose()
            {
                // State -2 lets `GetEnumerator` hand this same instance out again on the creating
                // thread.
                state = -2;
            }

            bool IEnumerator.MoveNext()
            {
                switch (state)
                {
                    case 0:
                        state = -1;
                        ordinal = EndlessRiftStreamPlanner.TravelSpineOrdinal(id);
                        spine = EndlessRiftStreamPlanner.SpineId(ordinal);
                        current = spine;
                        state = 1;
                        return true;
                    case 1:
                        state = -1;
                        long routeStart = 0L, routeFirst = 0L;
                        // The route start is filled in but not used. Walking runs from the first
                        // route ordinal to the end.
                        if (EndlessRiftStreamPlanner.TryBossRoute(ordinal, ref routeStart, ref routeFirst, ref routeEnd))
                        {
                            routeCursor = routeFirst;
                            return NextOnRoute();
                        }
                        // Without a boss route, side ids are tried from offset 1.
                        offset = 1;
                        return NextBeside();
                    case 2:
                        state = -1;
                        // Steps past the room just yielded before the scan resumes.
                        routeCursor++;
                        return NextOnRoute();
                    case 3:
                        state = -1;
                        offset++;
                        return NextBeside();
                    default:
                        return false;
                }
            }

            private bool NextOnRoute()
            {
                for (; routeCursor <= routeEnd; routeCursor++)
                {
                    // A candidate is the route spine's id plus one. It is kept only if it decodes
                    // and maps back to this spine's ordinal.
                    long candidate = EndlessRiftStreamPlanner.SpineId(routeCursor) + 1L;
                    if (EndlessRiftStreamPlanner.TryDecode(candidate, out long _, out int _) && EndlessRiftStreamPlanner.TravelSpineOrdinal(candidate) == ordinal)
                    {
                        current = candidate;
                        state = 2;
                        return true;
                    }
                }
                return false;
            }

            private bool NextBeside()
            {
                // Checks only offsets 1 and 2. For spine 100 it tries 101 and then 102, yielding
                // each one that decodes.
                for (; offset <= 2; offset++)
                {
                    if (EndlessRiftStreamPlanner.TryDecode(spine + offset, out long _, out int _))
                    {
                        current = spine + offset;
                        state = 3;
                        return true;
                    }
                }
                return false;
            }

            long IEnumerator<long>.Current
            {
                [DebuggerHidden]
                get => current;
            }

            [DebuggerHidden]
            void IEnumerator.Reset() => throw new NotSupportedException();

            object IEnumerator.Current
            {
                [DebuggerHidden]
                get => current;
            }

            [DebuggerHidden]
            IEnumerator<long> IEnumerable<long>.GetEnumerator()
            {
                RiftWalkService.ul a;
                // Reuses this instance only when it is unused and on the thread that created it.
                // Otherwise it starts a fresh enumerator at state 0. In both cases `gbb` is read
                // now, so a change made before enumeration takes effect.
                if (state == -2 && initialThreadId == Environment.CurrentManagedThreadId)
                {
                    state = 0;
                    a = this;
                }
                else
                    a = new ul(0);
                a.id = gbb;
                return a;
            }

            [DebuggerHidden]
            IEnumerator IEnumerable.GetEnumerator() => ((IEnumerable<long>)this).GetEnumerator();
        }
        [StructLayout(LayoutKind.Auto)]
        private struct th
        {
            public int count;
        }
    }
    /// <summary>
    /// Immutable map marker holding a position and whether the friendly player is downed.
    /// </summary>
    internal readonly struct FriendlyMapPoint { internal readonly Vector3 Position; internal readonly bool Downed; internal FriendlyMapPoint(Vector3 position,bool downed) { Position=position; Downed=downed; } }
}
