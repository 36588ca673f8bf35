/*
 * Keeps one warm-up session per loaded world, replaced whenever the world UID reported by ZNet
 * changes, and hands out reference-counted leases to it. Each session starts a background task
 * that plans room blueprints for every allowed socket layout. Meanwhile a step enumerator loads
 * assets on the calling thread, waits for that task, then builds room modules. TickWarm drives the
 * enumerator in short time slices and logs one summary when it ends. A session is disposed only
 * once it is retired and no lease holds it, so whichever of ClearWorld or the last Lease.Dispose
 * comes second frees it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Beyond.Core;
using UnityEngine;

namespace Beyond.Plugin.World;

/// <summary>One warm-up per resolved world. A live access keeps its snapshot independent of ours.</summary>
internal static class RiftRoomSessionCache
{
    private static Session _current;
    internal static bool WarmReady => _current is { Retired: false, Work.Phase: PreparationPhase.Ready };
    internal static bool WarmFailed => _current is { Retired: false, Work.Phase: PreparationPhase.Failed };
    internal static string WarmStatus => _current?.Status ?? "Rift world warm-up is waiting for a world.";

    internal static Lease Acquire()
    {
        // Syncing first means a lease always targets the current world's session; with no world
        // loaded, _current is null and the call throws.
        SynchronizeWorld();
        if (_current == null) throw new InvalidOperationException("Rift rooms require an active world.");
        return Lease.Create(_current);
    }

    internal static void TickWarm(double budgetMilliseconds = 1.5)
    {
        SynchronizeWorld();
        Session session = _current;
        // Ticks do nothing without a world, after a terminal phase, while the blueprint task is
        // still pending, or with a non-positive budget, so no slice is spent on empty wait steps.
        if (session == null || session.Work.Terminal || session.WaitingForBlueprints || budgetMilliseconds <= 0) return;
        long startedAt = Stopwatch.GetTimestamp();
        // The budget is checked before each step, so one slow step can overrun it. For example,
        // with the default 1.5 ms budget and 0.4 ms steps, checks at 0, 0.4, 0.8 and 1.2 ms let
        // four steps run, and the check at 1.6 ms stops the loop.
        for (int i = 0; i < 2048 && !session.Work.Terminal; i++)
        {
            if ((Stopwatch.GetTimestamp() - startedAt) * 1000.0 / Stopwatch.Frequency >= budgetMilliseconds) break;
            long step = Stopwatch.GetTimestamp();
            session.Work.Step(); session.Steps++;
            // Records the slowest single step in milliseconds for the summary log.
            session.MaximumStepMilliseconds = Math.Max(
                session.MaximumStepMilliseconds,
                (Stopwatch.GetTimestamp() - step) * 1000.0 / Stopwatch.Frequency);
            // A step that parks on the blueprint wait ends this tick; later ticks return early
            // until the task completes.
            if (session.WaitingForBlueprints) break;
        }
        // Reported limits the summary log to once per session.
        if (session.Work.Terminal && !session.Reported)
        {
            session.Reported = true;
            // The passage-module count is inferred as the Modules entries beyond the completed
            // room count.
            BeyondPlugin.Instance?.LoggerForWorld(FormattableString.Invariant($"Rift world kit {session.Work.Phase}: {session.Completed}/{RiftRoomCatalogue.All.Count} rooms, {Math.Max(0, session.Modules.Count - session.Completed)}/{RiftConnectorLayout.WarmLayouts.Count} passage modules, queued steps {session.Steps} (includes async waits, not object count), wall elapsed {(Stopwatch.GetTimestamp() - session.Started) / (double)Stopwatch.Frequency:0.000}s, largest step {session.MaximumStepMilliseconds:0.000}ms; {session.Work.Error}"));
        }
    }

    private static void SynchronizeWorld()
    {
        // A UID of 0 stands for no world; any change of UID clears the old session and starts a
        // fresh one.
        long world = ZNet.instance != null && ZNet.instance.GetWorld() != null ? ZNet.instance.GetWorldUID() : 0;
        if (_current != null && _current.World == world) return;
        ClearWorld();
        if (world != 0) _current = new Session(world);
    }

    internal static void ClearWorld()
    {
        // The session is detached before retiring so Acquire and TickWarm cannot reach it. It is
        // disposed here only when no lease holds it; otherwise the last Lease.Dispose does it.
        Session current = _current;
        _current = null;
        if (current == null) return;
        current.Retire();
        if (current.References == 0) current.Dispose();
    }

    internal sealed class Session : IDisposable
    {
        internal readonly long World;
        internal readonly NativeScenery Scenery;
        internal readonly PreparationWork Work;
        internal readonly RiftNativeAssetLease Assets = new(null, null);
        internal readonly Dictionary<string, RiftNativeScene.RoomModule> Modules =
            new(StringComparer.Ordinal);
        /// <summary>
        /// Shared by the blueprint task, and cancelled by both Retire and Dispose.
        /// </summary>
        private readonly CancellationTokenSource _cancel = new();
        private readonly Task<Dictionary<string, Dictionary<RiftSocket, RiftRoomBlueprint>>> _blueprints;
        private bool _waitingForBlueprints;
        /// <summary>
        /// This turns false as soon as the task completes, even before the enumerator clears the
        /// flag, so TickWarm resumes on the next call.
        /// </summary>
        internal bool WaitingForBlueprints => _waitingForBlueprints && !_blueprints.IsCompleted;
        internal readonly GameObject Sources;
        internal readonly RiftNativeScene Builder;
        /// <summary>
        /// References counts live leases, and Completed is raised by the callback passed to
        /// WarmModuleSteps.
        /// </summary>
        internal int References;
        internal int Completed;
        internal long Steps;
        internal double MaximumStepMilliseconds;
        internal bool Reported;
        internal readonly long Started = Stopwatch.GetTimestamp();
        internal bool Retired;
        private bool _disposed;

        internal Session(long world)
        {
            World = world;
            // Sources is inactive, so anything Scenery parents under its transform stays inactive
            // in the hierarchy.
            Sources = new GameObject("Beyond inactive world-session Rift sources");
            Sources.SetActive(false);
            Scenery = new NativeScenery(Sources.transform, true, Assets.Resolve, Assets.ResolveMaterial);
            Builder = RiftNativeScene.CreateModuleBuilder(Assets, Scenery);
            CancellationToken token = _cancel.Token;
            // Passing the token to Task.Run as well means a cancel before the task starts leaves
            // it cancelled rather than run.
            _blueprints = Task.Run(() => PlanBlueprints(token), token);
            // Warm is lazy, so none of its steps run until Work steps the enumerator.
            Work = new PreparationWork(Warm().GetEnumerator());
        }

        /// <summary>
        /// Builds a phase prefix, the completed/total room count and the asset status, appending
        /// the error only when it is non-empty.
        /// </summary>
        internal string Status => $"{Work.Phase switch {
            PreparationPhase.Ready => "Rift world kit ready: ",
            PreparationPhase.Failed => "Rift world preparation stopped: ",
            PreparationPhase.Cancelled => "Rift world preparation cancelled: ",
            _ => "Rift world warm-up: "
        }}{Completed}/{RiftRoomCatalogue.All.Count} rooms; {Assets.Status}{(Work.Error.Length > 0 ? $"; {Work.Error}" : "")}";

        private System.Collections.Generic.IEnumerable<Action> Warm()
        {
            // Asset loads come first. One step then checks GPU instancing, which is skipped on a
            // Null graphics device, and the Rift floor before waiting on blueprints.
            foreach (Action step in Assets.LoadSteps(RiftNativeAssets.Ids.Keys)) yield return step;
            yield return () =>
            {
                if (!SystemInfo.supportsInstancing && SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null)
                    throw new InvalidOperationException("Native Rift construction requires GPU instancing.");
                Scenery.CheckRiftFloor();
            };
            Action wait = () => { };
            // The same no-op is yielded repeatedly while the task is pending, and each one counts
            // as a step, hence the note in the log.
            while (!_blueprints.IsCompleted) { _waitingForBlueprints = true; yield return wait; }
            _waitingForBlueprints = false;
            // A cancelled or faulted task becomes an exception thrown from this step, with the
            // task's base exception as the inner cause.
            if (_blueprints.IsCanceled) throw new OperationCanceledException("Rift world room description was cancelled.");
            if (_blueprints.IsFaulted) throw new InvalidOperationException("Rift world room description failed.", _blueprints.Exception?.GetBaseException());
            foreach (Action step in Builder.WarmModuleSteps(Modules, _blueprints.Result, () => Completed++))
                yield return step;
        }

        private static Dictionary<string, Dictionary<RiftSocket, RiftRoomBlueprint>> PlanBlueprints(CancellationToken token)
        {
            var modules = new Dictionary<string, Dictionary<RiftSocket, RiftRoomBlueprint>>(
                RiftRoomCatalogue.All.Count, StringComparer.Ordinal);
            foreach (RiftRoomTemplate template in RiftRoomCatalogue.All)
            {
                var layouts = new Dictionary<RiftSocket, RiftRoomBlueprint>();
                // Values 0–15 cover every combination of the four low socket bits, and a layout is
                // kept only when all its bits lie within template.Sockets. For example, Sockets
                // 0b0101 keeps 0, 1, 4 and 5.
                for (int value = 0; value < 16; value++)
                {
                    token.ThrowIfCancellationRequested();
                    if (((RiftSocket)value & ~template.Sockets) != 0) continue;
                    RiftRoomBlueprint blueprint = RiftRoomBlueprints.Build(template.Prefab, (RiftSocket)value);
                    layouts.Add((RiftSocket)value, blueprint);
                    // Layouts with a Natural part also get outdoor dressing and snow warmed, still
                    // on the background thread.
                    if (blueprint.Natural != null)
                    {
                        RiftOutdoorDressing.Build(blueprint);
                        RiftSnowCover.Warm(blueprint);
                    }
                }
                modules.Add(template.Prefab, layouts);
            }
            // Passages only warm snow cover and add nothing to the returned map.
            foreach (RiftConnectorLayout passage in RiftConnectorLayout.WarmLayouts)
            {
                token.ThrowIfCancellationRequested();
                RiftSnowCover.Warm(passage);
            }
            return modules;
        }

        public void Dispose()
        {
            // The guard makes repeated calls no-ops. Planning is cancelled first, then the work,
            // builder, scenery, source object, assets and modules are released.
            if (_disposed) return;
            _disposed = true;
            _cancel.Cancel();
            Work.Dispose(); Builder.Dispose(); Scenery.Dispose(); UnityEngine.Object.Destroy(Sources); Assets.Dispose(); Modules.Clear();
            _cancel.Dispose();
        }

        internal void Retire()
        {
            // Retire stops planning and any unfinished enumerator but keeps built modules, so
            // leases that still hold the session can read them until the last one is disposed.
            Retired = true;
            _cancel.Cancel();
            if (!Work.Terminal) Work.Dispose();
        }
    }

    internal sealed class Lease : IDisposable
    {
        /// <summary>
        /// Nulled on Dispose, so any later member access throws ObjectDisposedException.
        /// </summary>
        private Session _session;
        private Lease(Session session) { _session = session; session.References++; }
        private Session Current => _session ?? throw new ObjectDisposedException(nameof(Lease));
        internal bool Ready => Current.Work.Phase == PreparationPhase.Ready;
        /// <summary>
        /// Unlike WarmFailed, this also treats Cancelled as failure.
        /// </summary>
        internal bool Failed => Current.Work.Phase is PreparationPhase.Failed or PreparationPhase.Cancelled;
        internal string Status => Current.Status;
        internal RiftNativeAssetLease Assets => Current.Assets;
        internal NativeScenery Scenery => Current.Scenery;
        internal RiftNativeScene.RoomModule Module(string prefab)
        {
            // Modules are handed out only after Ready, so callers never see a partly built kit.
            if (!Ready) throw new InvalidOperationException(Status);
            if (!Current.Modules.TryGetValue(prefab, out RiftNativeScene.RoomModule module))
                throw new InvalidOperationException("Required Rift room is absent from the session kit: " + prefab);
            return module;
        }
        /// <summary>
        /// The sockets value must match one of the layouts planned for that prefab's template.
        /// </summary>
        internal RiftRoomBlueprint Blueprint(string prefab, RiftSocket sockets)
        {
            if (!Module(prefab).Blueprints.TryGetValue(sockets, out RiftRoomBlueprint blueprint))
                throw new InvalidOperationException("Rift session room does not support the frozen socket layout.");
            return blueprint;
        }
        public void Dispose()
        {
            Session session = _session;
            if (session == null) return;
            _session = null;
            // Only the last lease on a retired session disposes it; a lease on the current session
            // just decrements the count.
            if (--session.References == 0 && session.Retired) session.Dispose();
        }
        internal static Lease Create(Session session) => new(session);
    }
}
