/*
 * Keeps one Rift room preparation session for the loaded world, keyed by its world UID, and builds
 * room modules in small steps. Callers poll TickWarm each frame to advance a step sequence within
 * a time budget. Meanwhile, blueprint planning runs on a thread-pool task, and the step sequence
 * waits for it before building modules. Acquire hands out counted leases. When the world changes
 * or is cleared, the session is retired at once but disposed only once its last lease is released.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Beyond.Core;
using PathOfValheiman;
using UnityEngine;
using UnityEngine.Rendering;

namespace Beyond.Plugin.World
{
    /// <summary>
    /// Prepares native Rift room modules and a blueprint for every supported socket
    /// layout once per world. Bounded foreground frames drive the asset loads and
    /// module construction while blueprints and snow cover are planned in the background.
    /// </summary>
    internal static partial class RiftRoomSessionCache
    {
        /// <summary>
        /// The single live session; null when no world is loaded or after ClearWorld.
        /// </summary>
        private static Session _current;

        /// <summary>
        /// A retired session reports neither ready nor failed, whatever phase its work reached.
        /// </summary>
        internal static bool WarmReady => _current != null && !_current.Retired && _current.Work.Phase == PreparationPhase.Ready;
        internal static bool WarmFailed => _current != null && !_current.Retired && _current.Work.Phase == PreparationPhase.Failed;
        internal static string WarmStatus => _current?.Status ?? "Rift world warm-up is waiting for a world.";

        internal static Lease Acquire()
        {
            // Resynchronising first means a lease always refers to the session for the world
            // loaded now.
            SynchronizeWorld();
            if (_current == null) throw new InvalidOperationException("Rift rooms require an active world.");
            return Lease.Create(_current);
        }

        internal static void TickWarm(double budgetMilliseconds = 1.5)
        {
            SynchronizeWorld();
            var session = _current;
            // Skips stepping when the work has finished, while the enumerator is parked on the
            // blueprint wait, or when the budget is not positive.
            if (session == null || session.Work.Terminal || session.WaitingForBlueprints || budgetMilliseconds <= 0.0) return;
            var start = Stopwatch.GetTimestamp();
            // The 2048 cap bounds the loop even if every step is shorter than the timer
            // resolution.
            for (var step = 0; step < 2048 && !session.Work.Terminal; step++)
            {
                // Elapsed ticks times 1000 over Frequency gives milliseconds: with Frequency
                // 10,000,000, 15,000 ticks is 1.5 ms, which meets the default budget and ends the
                // slice. The check comes before each step, so one slow step can overrun the
                // budget.
                if ((Stopwatch.GetTimestamp() - start) * 1000.0 / Stopwatch.Frequency >= budgetMilliseconds) break;
                var sliceStart = Stopwatch.GetTimestamp();
                session.Work.Step();
                session.Steps++;
                session.MaximumStepMilliseconds = Math.Max(session.MaximumStepMilliseconds, (Stopwatch.GetTimestamp() - sliceStart) * 1000.0 / Stopwatch.Frequency);
                // Ends the slice once the enumerator starts waiting, so the remaining budget is
                // not spent on no-op steps.
                if (session.WaitingForBlueprints) break;
            }
            // Reported makes the summary log happen once per session.
            if (session.Work.Terminal && !session.Reported)
            {
                session.Reported = true;
                // The difference is clamped at zero; for example 30 modules and 24 completed rooms
                // give 6.
                var remaining = Math.Max(0, session.Modules.Count - session.Completed);
                BeyondPlugin.Instance?.LoggerForWorld(FormattableString.Invariant(
                    $"Rift world kit {session.Work.Phase}: {session.Completed}/{RiftRoomCatalogue.All.Count} rooms, {remaining}/{RiftConnectorLayout.WarmLayouts.Count} passage modules, queued steps {session.Steps} (includes async waits, not object count), wall elapsed {(Stopwatch.GetTimestamp() - session.Started) / (double)Stopwatch.Frequency:0.000}s, largest step {session.MaximumStepMilliseconds:0.000}ms; {session.Work.Error}"));
            }
        }

        private static void SynchronizeWorld()
        {
            // Zero stands for no network instance or no loaded world.
            var world = ZNet.instance != null && ZNet.instance.GetWorld() != null ? ZNet.instance.GetWorldUID() : 0L;
            // Only the same UID keeps the session; any other value, including zero, replaces it.
            if (_current != null && _current.World == world) return;
            ClearWorld();
            if (world != 0L) _current = new Session(world);
        }

        internal static void ClearWorld()
        {
            var old = _current;
            // Detached first so the status properties and new Acquire calls stop seeing the old
            // session.
            _current = null;
            if (old == null) return;
            // Stop warming immediately, but defer disposal while a lease still
            // holds the retired session.
            OwnedResourceCleanup.FinishRetirement(() => old.Retire(), () => old.References == 0, () => old.Dispose());
        }

        internal sealed partial class Session : IDisposable
        {
            internal readonly long World;
            internal readonly NativeScenery Scenery;
            internal readonly PreparationWork Work;
            internal readonly GameObject Sources;
            internal readonly RiftNativeScene Builder;
            /// <summary>
            /// Number of undisposed leases; raised by the Lease constructor and lowered in
            /// Lease.Dispose.
            /// </summary>
            internal int References;
            /// <summary>
            /// Raised by the callback handed to WarmModuleSteps.
            /// </summary>
            internal int Completed;
            internal long Steps;
            internal double MaximumStepMilliseconds;
            internal bool Reported;
            internal bool Retired;
            internal readonly RiftNativeAssetLease Assets = new RiftNativeAssetLease();
            internal readonly Dictionary<string, RiftNativeScene.RoomModule> Modules = new Dictionary<string, RiftNativeScene.RoomModule>(StringComparer.Ordinal);
            internal readonly long Started = Stopwatch.GetTimestamp();

            private readonly OwnedResourceCleanup _disposal = new OwnedResourceCleanup();
            private readonly CancellationTokenSource _cancel = new CancellationTokenSource();
            private readonly Task<Dictionary<string, Dictionary<RiftSocket, RiftRoomBlueprint>>> _blueprints;
            private bool _waitingForBlueprints;
            /// <summary>
            /// Becomes false as soon as the task finishes, even before the enumerator clears the
            /// flag on its next step.
            /// </summary>
            internal bool WaitingForBlueprints => _waitingForBlueprints && !_blueprints.IsCompleted;

            internal Session(long world)
            {
                World = world;
                // Built inactive, so objects created under it are inactive in the hierarchy.
                Sources = new GameObject("Beyond inactive world-session Rift sources");
                Sources.SetActive(false);
                Scenery = new NativeScenery(Sources.transform, true, Assets.Resolve, Assets.ResolveMaterial);
                Builder = RiftNativeScene.CreateModuleBuilder(Assets, Scenery);
                var token = _cancel.Token;
                // Planning starts immediately and overlaps the asset loads; the token is also
                // checked inside PlanBlueprints between variants.
                _blueprints = Task.Run(() => PlanBlueprints(token), token);
                // Warm is an iterator, so none of its body runs until Work steps it.
                Work = new PreparationWork(Warm().GetEnumerator());
            }

            internal string Status
            {
                get
                {
                    var label = Work.Phase == PreparationPhase.Ready ? "Rift world kit ready: "
                        : Work.Phase == PreparationPhase.Failed ? "Rift world preparation stopped: "
                            : Work.Phase == PreparationPhase.Cancelled ? "Rift world preparation cancelled: " : "Rift world warm-up: ";
                    // For example "Rift world warm-up: 12/40 rooms; " followed by the asset status
                    // and, if set, the error.
                    return label + Completed + "/" + RiftRoomCatalogue.All.Count + " rooms; " + Assets.Status + (Work.Error.Length > 0 ? "; " + Work.Error : "");
                }
            }

            private IEnumerable<Action> Warm()
            {
                foreach (var action in Assets.LoadSteps(RiftNativeAssets.Ids.Keys)) yield return action;
                yield return () =>
                {
                    // A Null graphics device, as in headless runs, is exempt from the instancing
                    // requirement.
                    if (!SystemInfo.supportsInstancing && SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null)
                        throw new InvalidOperationException("Native Rift construction requires GPU instancing.");
                    Scenery.CheckRiftFloor();
                };

                Action wait = () => { };
                // The no-op is yielded once per step for as long as the task runs.
                while (!_blueprints.IsCompleted)
                {
                    // Yield a no-op while the background plan runs; the tick stops its slice on it.
                    _waitingForBlueprints = true;
                    yield return wait;
                }
                _waitingForBlueprints = false;
                // Cancellation and faults surface as exceptions thrown from inside a step, so the
                // preparation work sees them like any other step failure.
                if (_blueprints.IsCanceled) throw new OperationCanceledException("Rift world room description was cancelled.");
                if (_blueprints.IsFaulted) throw new InvalidOperationException("Rift world room description failed.", _blueprints.Exception?.GetBaseException());

                // Reading Result here never blocks, because the loop above only exits once the
                // task has completed.
                foreach (var action in Builder.WarmModuleSteps(Modules, _blueprints.Result, () => Completed++)) yield return action;
            }

            private static Dictionary<string, Dictionary<RiftSocket, RiftRoomBlueprint>> PlanBlueprints(CancellationToken token)
            {
                var result = new Dictionary<string, Dictionary<RiftSocket, RiftRoomBlueprint>>(RiftRoomCatalogue.All.Count, StringComparer.Ordinal);
                foreach (var template in RiftRoomCatalogue.All)
                {
                    var variants = new Dictionary<RiftSocket, RiftRoomBlueprint>();
                    // Sixteen values cover every combination of four socket bits.
                    for (var raw = 0; raw < 16; raw++)
                    {
                        token.ThrowIfCancellationRequested();
                        // Skips layouts that use a socket the template lacks: with sockets 5
                        // (0101), raw 2 gives 2 & ~5 = 2, so it is skipped, while raw 4 gives 0
                        // and is kept.
                        if ((raw & ~(int)template.Sockets) != 0) continue;
                        var blueprint = RiftRoomBlueprints.Build(template.Prefab, (RiftSocket)raw);
                        variants.Add((RiftSocket)raw, blueprint);
                        // Outdoor dressing and snow are prepared only for blueprints that have a
                        // Natural part.
                        if (blueprint.Natural != null)
                        {
                            RiftOutdoorDressing.Build(blueprint);
                            RiftSnowCover.Warm(blueprint);
                        }
                    }
                    result.Add(template.Prefab, variants);
                }
                foreach (var layout in RiftConnectorLayout.WarmLayouts)
                {
                    // Checked per layout, so cancellation also stops the connector snow pass.
                    token.ThrowIfCancellationRequested();
                    RiftSnowCover.Warm(layout);
                }
                return result;
            }

            internal void Retire()
            {
                // Set before cleanup so the last Lease.Dispose knows to dispose this session.
                Retired = true;
                // Cancels the background plan, then disposes the step work only if it has not
                // already finished.
                CleanupSequence.Run(() => _cancel.Cancel(), () => { if (!Work.Terminal) Work.Dispose(); });
            }
            private void DestroyOnMainThread() => UnityEngine.Object.Destroy(Sources);
        }

        internal sealed class Lease : IDisposable
        {
            private Session _session;
            private Lease(Session session) { _session = session; session.References++; }
            internal static Lease Create(Session session) => new Lease(session);
            /// <summary>
            /// Every member below throws once the lease has been disposed.
            /// </summary>
            private Session Current => _session ?? throw new ObjectDisposedException(nameof(Lease));
            internal bool Ready => Current.Work.Phase == PreparationPhase.Ready;
            /// <summary>
            /// Counts cancellation as failure, unlike WarmFailed on the cache.
            /// </summary>
            internal bool Failed => Current.Work.Phase == PreparationPhase.Failed || Current.Work.Phase == PreparationPhase.Cancelled;
            internal string Status => Current.Status;
            internal RiftNativeAssetLease Assets => Current.Assets;
            internal NativeScenery Scenery => Current.Scenery;

            internal RiftNativeScene.RoomModule Module(string prefab)
            {
                // Until the kit is ready, the exception message carries the current status.
                if (!Ready) throw new InvalidOperationException(Status);
                if (!Current.Modules.TryGetValue(prefab, out var module))
                    throw new InvalidOperationException("Required Rift room is absent from the session kit: " + prefab);
                return module;
            }
            internal RiftRoomBlueprint Blueprint(string prefab, RiftSocket sockets)
            {
                // The lookup needs the exact socket set; layouts skipped during planning are
                // absent.
                if (!Module(prefab).Blueprints.TryGetValue(sockets, out var blueprint))
                    throw new InvalidOperationException("Rift session room does not support the frozen socket layout.");
                return blueprint;
            }
            public void Dispose()
            {
                var session = _session;
                if (session == null) return;
                // Cleared first, so a second Dispose does nothing and cannot lower the count
                // twice.
                _session = null;
                // A live session whose count drops to zero stays alive; only a retired one is
                // disposed here.
                if (--session.References == 0 && session.Retired) session.Dispose();
            }
        }
    }
}
