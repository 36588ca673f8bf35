/*
 * Server-side cleanup for trial floors, plus the interaction and effect assets those floors use.
 * TrialEnemyRecovery walks the native ZDO sector arrays and then the portal lists in scans limited
 * by time and budget. It queues records whose run has no live runtime and destroys them at most 16
 * per tick. TrialFloorReset keeps one job per floor and slot pair, and its index is floor*4+slot.
 * Each job captures content inside the arena or shop footprint, destroys drops and run-tagged
 * records, relocates graves, and waits while players stand inside. TrialInteractable forwards
 * interactions by the local player to the plugin runtime, and VoidAttackAssets builds shared atlas
 * materials and meshes that one Dispose call destroys together.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Reflection;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using Beyond.Core;
using Beyond.Plugin.Integration;

namespace Beyond.Plugin.World;

/// <summary>
/// Tick must be called repeatedly; it returns true only after the whole scan is finished and the
/// destroy queue has drained.
/// </summary>
internal sealed class TrialEnemyRecovery {
    /// <summary>
    /// Both reflected fields are resolved once, when the type is first used, so a missing native
    /// field fails immediately rather than during a scan.
    /// </summary>
    private static readonly FieldInfo Sectors = AccessTools.Field(typeof(ZDOMan), "m_objectsBySector")
        ?? throw new MissingFieldException("ZDOMan.m_objectsBySector");
    private static readonly FieldInfo Portals = AccessTools.Field(typeof(ZDOMan), "m_portalObjects")
        ?? throw new MissingFieldException("ZDOMan.m_portalObjects");
    /// <summary>
    /// Callback that takes a run id and reports whether that run still has a live runtime; Orphan
    /// treats a false result as reclaimable.
    /// </summary>
    private readonly Func<string, bool> _isLiveRun;
    /// <summary>
    /// Portal lists are collected on the first tick and scanned after the sectors, as extra virtual
    /// sectors.
    /// </summary>
    private readonly List<List<ZDO>> _portals = new();
    /// <summary>
    /// Each id is re-enqueued after every destroy attempt and leaves the queue only when a later
    /// check finds the record gone or no longer orphaned.
    /// </summary>
    private readonly Queue<ZDOID> _destroying = new();
    /// <summary>
    /// Deduplicates discovery, so a record reached through more than one list is queued once.
    /// </summary>
    private readonly HashSet<ZDOID> _captured = new();
    private readonly RecoveryDiscoveryBudget _discoveryBudget = new();
    /// <summary>
    /// Holds the base message of the latest destroy failure and is never cleared.
    /// </summary>
    public string Failure { get; private set; } = "";
    private List<ZDO>[] _sectors;
    /// <summary>
    /// _sector runs over sector indexes and then portal indexes, and _item is the read position
    /// inside the current list.
    /// </summary>
    private int _sector, _item;
    private bool _finished;
    public bool ScanComplete => _finished;

    public TrialEnemyRecovery(Func<string, bool> isLiveRun) => _isLiveRun = isLiveRun;

    public bool Tick() {
        if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null) return false;
        if (_sectors == null) {
            // If the storage is not a List<ZDO>[], _sectors stays null, so the next tick repeats
            // the lookup and throws again.
            _sectors = Sectors.GetValue(ZDOMan.instance) as List<ZDO>[] ?? throw new InvalidOperationException("Unsupported native ZDO sector storage.");
            if (Portals.GetValue(ZDOMan.instance) is System.Collections.IDictionary values)
                foreach (object portal in values.Values) if (portal is List<ZDO> zdos) _portals.Add(zdos);
        }
        // Destruction runs only while _item is 0, which is between lists or after the scan
        // finishes, so destroy calls never happen while the scan is partway through a list.
        if (_destroying.Count > 0 && _item == 0) {
            // The batch size is fixed before the loop. With 20 queued ids, 16 are handled; with 5,
            // each is handled once, because re-enqueued ids go behind the rest.
            for (int n = Math.Min(16, _destroying.Count); n-- > 0;) {
                ZDOID id = _destroying.Dequeue();
                try {
                    ZDO zdo = ZDOMan.instance.GetZDO(id);
                    // A record that has vanished or stopped being orphaned also leaves _captured,
                    // so a later scan could queue it again.
                    if (zdo == null || !Orphan(zdo)) {
                        _captured.Remove(id);
                        continue;
                    }
                    // The server takes ownership before destroying, and it destroys a live
                    // instance through ZNetScene so peers drop it too.
                    zdo.SetOwner(ZDOMan.GetSessionID());
                    GameObject instance = ZNetScene.instance.FindInstance(id);
                    if (instance != null) ZNetScene.instance.Destroy(instance);
                    else ZDOMan.instance.DestroyZDO(zdo);
                }
                catch (Exception error) { Failure = error.GetBaseException().Message; }
                _destroying.Enqueue(id);
            }
        }
        // Once the scan is done, each tick only drains the destroy queue.
        if (_finished) return _destroying.Count == 0;

        // The loop is limited to Frequency/500 timestamp units, which is 2 ms; at a frequency of
        // 10,000,000 that is 20,000 units.
        long guard = System.Diagnostics.Stopwatch.GetTimestamp();
        _discoveryBudget.BeginTick();
        while (_discoveryBudget.Available
            && System.Diagnostics.Stopwatch.GetTimestamp() - guard <
                System.Diagnostics.Stopwatch.Frequency / 500L) {
            // Virtual index: with 10,000 sectors and 3 portal lists, indexes 0 to 10,002 are read
            // and 10,003 ends the scan.
            if (_sector >= _sectors.Length + _portals.Count) {
                _finished = true;
                _item = 0;
                return _destroying.Count == 0;
            }
            List<ZDO> zdos = _sector < _sectors.Length ? _sectors[_sector]
                : _portals[_sector - _sectors.Length];
            // A null or exhausted list advances to the next one, and a true result from
            // FinishSector ends this tick early.
            if (zdos == null || _item >= zdos.Count) {
                _sector++;
                _item = 0;
                // An exhausted tick's bounded queue stays in authority order;
                // recovery consumes it before the next batch in its segment.
                if (_discoveryBudget.FinishSector()) return false;
                continue;
            }
            // _item advances before the check, so the next tick resumes at the following record.
            ZDO zdo = zdos[_item++];
            // Because of short-circuiting, only orphans reach _captured.Add; an already captured
            // orphan counts as not newly orphaned.
            bool orphaned = Orphan(zdo) && _captured.Add(zdo.m_uid);
            _discoveryBudget.ReadRecord(orphaned);
            if (orphaned) _destroying.Enqueue(zdo.m_uid);
        }
        // Budget or time ran out, so more scanning remains.
        return false;
    }

    /// <summary>
    /// Reports whether any queued record is still orphaned and at a position the predicate accepts.
    /// </summary>
    public bool PendingAt(Func<Vector3, bool> contains) {
        foreach (ZDOID id in _destroying) {
            ZDO zdo = ZDOMan.instance.GetZDO(id);
            if (zdo != null && Orphan(zdo) && contains(zdo.GetPosition())) return true;
        }
        return false;
    }
    /// <summary>
    /// The tests run in priority order: rescue NPCs, rift wing groups, realm-tagged shared
    /// creatures, managed creatures, then effect-run projectiles. The first test that matches
    /// decides the result.
    /// </summary>
    private bool Orphan(ZDO zdo) {
        if (zdo == null || !zdo.IsValid()) return false;
        // Quest rescue symbols and defenders retain an exact run.  Reclaim
        // only records whose run has no live runtime; owner 0 is ordinary
        // while the combat area is unloaded and cannot identify an orphan.
        if (QuestRescueNpc.Owned(zdo))
            return !_isLiveRun(zdo.GetString("mellarel.beyond.run", ""));
        if (RiftCarrierWing.IsGroup(zdo))
            return !_isLiveRun(zdo.GetString("mellarel.beyond.rift.run", ""));
        // A shared realm creature with a non-empty realm tag is never reclaimed, whatever its run.
        if (SharedRealmCreatures.Is(zdo.GetPrefab()) && zdo.GetString("mellarel.beyond.realm", "").Length > 0) return false;
        if (PovAdapter.IsManagedCreature(zdo))
            return !_isLiveRun(zdo.GetString("mellarel.beyond.run", ""));
        // Owner alone is not runtime authority: physically resolved combat
        // effects may retain a stable predecessor's run into a later same-slot
        // endless session. The run is the live wall-resolution authority.
        string effectRunId = zdo.GetString("mellarel.beyond.effectRun", "");
        // A record with no effect run tag, or one whose effect run is live, is kept.
        if (effectRunId.Length == 0 || _isLiveRun(effectRunId))
            return false;
        // Only a prototype whose name starts with the projectile prefix and that has a Projectile
        // component qualifies; an unknown prefab is kept.
        GameObject prototype = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
        return prototype != null && prototype.name.StartsWith("mellarel.beyond.projectile.", StringComparison.Ordinal)
            && prototype.GetComponent<Projectile>() != null;
    }
}

// Restores only this slot's fixed floors and its reserved shop footprint.
// The dropped-loot cap, hall, exit gate and authored exhibits stay out of scope.
internal sealed class TrialFloorReset {
    /// <summary>
    /// Pending holds ids still to audit, and Destroying holds ids whose destroy call has been
    /// issued. NextPropertyCheck is a realtime point before which Tick skips the job.
    /// </summary>
    private sealed class Job {
        public Vector3 Arena, Shop, ReturnPoint;
        public bool FallbackReady;
        public float NextPropertyCheck;
        public int Floor, Slot;
        public readonly Queue<ZDOID> Pending = new();
        public readonly HashSet<ZDOID> Destroying = new();
        public string BlockedReason = "";
        public string Run = "";
    }
    private int _cursor;
    /// <summary>
    /// With four slots per floor in Index, the 84 entries cover floors 0 to 20; any other pair
    /// throws on access.
    /// </summary>
    private readonly Job[] _jobs = new Job[84];
    private readonly FootprintRecoveryProgress[] _progress = new FootprintRecoveryProgress[84];
    /// <summary>
    /// Caches the kind of each prefab; an unknown prefab (-1) is not cached, so the lookup is
    /// retried later.
    /// </summary>
    private readonly Dictionary<int, int> _kinds = new();
    /// <summary>
    /// Returns the first non-empty reason in index order, or "" if none.
    /// </summary>
    public string BlockedReason {
        get {
            foreach (Job job in _jobs)
                if (job != null && job.BlockedReason.Length > 0)
                    return job.BlockedReason;
            return "";
        }
    }
    public TrialFloorReset() {
        for (int i = 0; i < _progress.Length; i++)
            _progress[i] = new FootprintRecoveryProgress();
    }
    /// <summary>
    /// For example, slot 2 on floor 3 maps to index 14.
    /// </summary>
    private static int Index(int slot, int floor) => floor * 4 + slot;
    public void MarkUsed(int slot, int floor) => _progress[Index(slot, floor)].MarkUsed();
    public void MarkOccupied(int slot, int floor) => _progress[Index(slot, floor)].Occupied();
    public bool Available(int slot, int floor, bool discoveryComplete, bool occupied, bool returning, bool nativeRemovalPending)
        => _progress[Index(slot, floor)].Available(discoveryComplete, occupied, returning, nativeRemovalPending);

    /// <summary>
    /// Returns true only when the floor is clean now: either progress already reports Clean, or a
    /// fresh capture finds nothing and TryComplete succeeds. While a job exists, it returns false.
    /// </summary>
    public bool Prepare(int slot, int floor, Vector3 arena, Vector3 shop, Vector3 returnPoint,
        bool fallbackReady = true, string run = "") {
        int progressIndex = Index(slot, floor);
        Job existing = _jobs[progressIndex];
        if (existing != null) {
            // A job left by another run blocks this run from reusing the floor.
            if (existing.Run != run) {
                existing.BlockedReason = "This floor retains a different run's unfinished recovery.";
                return false;
            }
            // A same-run call refreshes the return point and clears the block only when the
            // fallback has just become ready.
            bool confirmed = fallbackReady && !existing.FallbackReady;
            existing.ReturnPoint = returnPoint;
            existing.FallbackReady = fallbackReady;
            if (confirmed) existing.BlockedReason = "";
            return false;
        }
        Job job = new() { Arena = arena, Shop = shop, ReturnPoint = returnPoint,
            FallbackReady = fallbackReady, Floor = floor, Slot = slot, Run = run };
        // When players are inside, the job is stored without a capture, and Tick takes over from
        // there.
        if (PhysicalPlayer(job)) {
            _progress[progressIndex].Occupied();
            job.BlockedReason = "Waiting for players to leave the floor before reset.";
            _jobs[progressIndex] = job;
            return false;
        }
        // The Clean check comes after the player check, so a clean floor returns true without
        // storing a job.
        if (_progress[progressIndex].Clean) return true;
        _jobs[progressIndex] = job;
        try { Capture(job); }
        catch (Exception error) {
            _progress[progressIndex].Occupied();
            Block(job, error);
            return false;
        }
        // If TryComplete accepts, the job is dropped at once; otherwise Tick continues draining
        // it.
        if (_progress[progressIndex].TryComplete(job.Pending.Count > 0)) {
            _jobs[progressIndex] = null;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Each call visits 32 consecutive entries of the 84-entry ring, so a full pass takes three
    /// calls. A visited job does at most one step: one queued id, or one capture that ends the
    /// whole call.
    /// </summary>
    public void Tick() {
        for (int n = 0; n < 32; n++) {
            int floorIndex = _cursor;
            _cursor = (_cursor + 1) % _jobs.Length;
            Job job = _jobs[floorIndex];
            if (job == null) continue;
            try {
                if (PhysicalPlayer(job)) {
                    _progress[floorIndex].Occupied();
                    job.BlockedReason = "Waiting for players to leave the floor before reset.";
                    continue;
                }
            }
            catch (Exception error) { Block(job, error); continue; }
            // Only the player-wait reason is cleared here; other reasons stay until they are
            // overwritten.
            if (job.BlockedReason == "Waiting for players to leave the floor before reset.")
                job.BlockedReason = "";
            // Backoff set by Block (3 s) or by unknown content (1 s).
            if (Time.realtimeSinceStartup < job.NextPropertyCheck) continue;
            // A rescan happens only once the queue is empty.
            if (job.Pending.Count == 0 && _progress[floorIndex].RescanRequired) {
                try {
                    Capture(job);
                }
                catch (Exception error) { Block(job, error); }
                // The bounded scan intentionally consumes the rest of this
                // dispatch; no destructible is audited in the same tick.
                return;
            }
            // With an empty queue and no rescan needed, a successful TryComplete frees the slot
            // for a new job.
            if (job.Pending.Count == 0) {
                if (_progress[floorIndex].TryComplete(false)) _jobs[floorIndex] = null;
                continue;
            }
            ZDOID id = job.Pending.Dequeue();
            try {
                ZDO zdo = ZDOMan.instance.GetZDO(id);
                // Records that have vanished or left the footprint are dropped from both the queue
                // and Destroying.
                if (zdo == null) { job.Destroying.Remove(id); continue; }
                if (!InInstance(zdo.GetPosition(), job)) { job.Destroying.Remove(id); continue; }
                int kind = ContentKind(zdo, job);
                // An unknown prefab (-1) is kept and retried after a one-second pause.
                if (kind < 0) {
                    job.BlockedReason = "Unknown floor content is retained for recovery.";
                    job.NextPropertyCheck = Time.realtimeSinceStartup + 1f;
                    job.Pending.Enqueue(id);
                    continue;
                }
                // Graves are moved, never destroyed. They are re-queued if the move is refused, or
                // if the destination still lies inside the footprint.
                if (kind == 2) {
                    if (!TryMoveGrave(zdo, job.ReturnPoint, job.FallbackReady)) {
                        job.BlockedReason = "An interior grave needs a confirmed return landmark.";
                        job.Pending.Enqueue(id);
                        continue;
                    }
                    if (InInstance(zdo.GetPosition(), job)) {
                        job.BlockedReason = "An interior grave's safe relocation remains unresolved.";
                        job.Pending.Enqueue(id);
                    }
                    continue;
                }
                // Drops (1) and run-owned records (3) get one destroy call per id, because
                // Destroying.Add succeeds once. CharacterDrop is disabled first so the destruction
                // spawns no loot, and a failure removes the id again so a retry can reissue the
                // call.
                if ((kind == 1 || kind == 3) && job.Destroying.Add(id)) {
                    try {
                        GameObject instance = ZNetScene.instance.FindInstance(id);
                        if (instance != null)
                            instance.GetComponent<CharacterDrop>()?.SetDropsEnabled(false);
                        zdo.SetOwner(ZDOMan.GetSessionID());
                        if (instance != null) ZNetScene.instance.Destroy(instance);
                        else ZDOMan.instance.DestroyZDO(zdo);
                    }
                    catch { job.Destroying.Remove(id); throw; }
                }
                // Destroyed ids are re-queued; a later visit finds the ZDO null and drops them.
                // Kind 0 falls through and leaves the queue.
                if (kind == 1 || kind == 3) {
                    job.Pending.Enqueue(id);
                }
            }
            catch (Exception error) { job.Pending.Enqueue(id); Block(job, error); }
        }
    }
    /// <summary>
    /// Records the base message and delays the job by three seconds.
    /// </summary>
    private static void Block(Job job, Exception error) {
        job.BlockedReason = "This floor's recovery is retrying: " + error.GetBaseException().Message;
        job.NextPropertyCheck = Time.realtimeSinceStartup + 3f;
    }

    /// <summary>
    /// Appends every record in the footprint whose kind is non-zero, including unknown (-1), and
    /// marks the progress entry as scanned.
    /// </summary>
    private void Capture(Job job) {
        List<ZDO> objects = new();
        ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(job.Arena),
            new SimulationDistance(2, 0, true), objects);
        foreach (ZDO zdo in objects) {
            if (zdo != null && zdo.IsValid() && InInstance(zdo.GetPosition(), job)
                && ContentKind(zdo, job) != 0)
                job.Pending.Enqueue(zdo.m_uid);
        }
        _progress[Index(job.Slot, job.Floor)].Scanned();
    }
    /// <summary>
    /// Prefab kind wins first, so drops and graves are never reclassified. After that come numbered
    /// summons, run-owned managed creatures that are not rift creatures, and finally projectiles
    /// tagged with the effect run.
    /// </summary>
    private int ContentKind(ZDO zdo, Job job) {
        int kind = Kind(zdo.GetPrefab());
        if (kind != 0) return kind;
        if (PovSummonCleanup.Numbered(zdo, job.Slot, job.Floor)) return 3;
        bool runOwnedCreature = PovAdapter.IsManagedCreature(zdo)
            && !RiftCreatures.Owned(zdo);
        if (RunCleanupEvidence.Matches(job.Run, zdo.GetString("mellarel.beyond.run", ""),
                runOwnedCreature))
            return 3;
        GameObject instance = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
        bool projectile = instance != null
            && instance.name.StartsWith("mellarel.beyond.projectile.", StringComparison.Ordinal)
            && (instance.GetComponent<Projectile>() != null
                || instance.GetComponent<BeyondMirrorImpact>() != null);
        return RunCleanupEvidence.Matches(job.Run, zdo.GetString("mellarel.beyond.effectRun", ""), projectile) ? 3 : 0;
    }
    /// <summary>
    /// TombStone maps to 2, and ItemDrop without a Container maps to 1; everything else is 0.
    /// </summary>
    private int Kind(int prefab) {
        if (_kinds.TryGetValue(prefab, out int kind)) return kind;
        GameObject instance = ZNetScene.instance.GetPrefab(prefab);
        if (instance == null) return -1;
        kind = instance.GetComponent<TombStone>() != null ? 2
            : instance.GetComponent<ItemDrop>() != null
            && instance.GetComponent<Container>() == null ? 1 : 0;
        _kinds[prefab] = kind;
        return kind;
    }
    /// <summary>
    /// Positions more than 40 above or below the arena are excluded. Floor 0 and below use a circle
    /// of radius 60, and higher floors use a ±60 by ±115 rectangle. For example, an offset of (50,
    /// 0, 100) is inside on floor 1, but on floor 0 its squared distance of 12,500 exceeds 3,600.
    /// </summary>
    private static bool OnFloor(Vector3 position, Vector3 arena, int floor) {
        if (Math.Abs(position.y - arena.y) > 40f) return false;
        if (floor <= 0) return (new Vector2(position.x - arena.x, position.z - arena.z)).sqrMagnitude <= 60f * 60f;
        return Math.Abs(position.x - arena.x) <= 60f && Math.Abs(position.z - arena.z) <= 115f;
    }
    /// <summary>
    /// The instance is the union of the floor area and the shop footprint, which is tested with
    /// offsets relative to the shop.
    /// </summary>
    internal static bool Contains(Vector3 position, Vector3 arena, Vector3 shop, int floor)
        => OnFloor(position, arena, floor)
        || ShopFootprint.Contains(position.x - shop.x, position.y - shop.y, position.z - shop.z);
    private static bool InInstance(Vector3 position, Job job) => Contains(position, job.Arena, job.Shop, job.Floor);
    /// <summary>
    /// Checks locally known Player objects and every ready peer. A peer's position comes from its
    /// character ZDO, or from m_refPos when that ZDO is missing.
    /// </summary>
    private static bool PhysicalPlayer(Job job) {
        if (Player.GetAllPlayers().Any(p => p != null && InInstance(p.transform.position, job)))
            return true;
        if (ZNet.instance != null && ZNet.instance.GetPeers().Any(peer => peer.IsReady()
            && InInstance(ZDOMan.instance.GetZDO(peer.m_characterID)?.GetPosition()
                ?? peer.m_refPos, job)))
            return true;
        return false;
    }
    internal static void MoveGrave(ZDO zdo, Vector3 destination)
        => TryMoveGrave(zdo, destination, true);
    /// <summary>
    /// A personal return destination takes precedence. The fallback destination is used only when
    /// fallbackReady is true; otherwise the method returns false and changes nothing.
    /// </summary>
    internal static bool TryMoveGrave(ZDO zdo, Vector3 destination,
            bool fallbackReady = true) {
        if (BeyondTombstonePatch.TryPersonalReturnDestination(zdo, out Vector3 personal))
            destination = personal;
        else if (!fallbackReady) return false;
        // The server normally owns the owner-list entry. Even a stale claim
        // must move the same object peers are already rendering.
        zdo.SetOwner(ZDOMan.GetSessionID());
        GameObject instance = ZNetScene.instance.FindInstance(zdo.m_uid);
        if (instance != null) {
            // Moves the transform and rigidbody of the live instance and zeroes its velocity, then
            // updates the ZDO so the stored position and spawn point agree.
            instance.transform.position = destination;
            Rigidbody body = instance.GetComponent<Rigidbody>();
            if (body != null) {
                body.position = destination;
                body.linearVelocity = Vector3.zero;
            }
        }
        zdo.SetPosition(destination);
        zdo.Set(ZDOVars.s_spawnPoint, destination);
        return true;
    }
}

/// <summary>
/// Unlisted kinds fall back to the "Dungeon exit" label.
/// </summary>
internal sealed class TrialInteractable : MonoBehaviour, Hoverable, Interactable {
    public InteractionKind Kind;
    public string GetHoverName() => Kind switch {
        InteractionKind.Stone => L.Text("Beyond stone"),
        InteractionKind.Gate => L.Text("Beyond gate"),
        InteractionKind.Trader => L.Text("Beyond trader"),
        InteractionKind.Exit => L.Text("Return to Midgard"),
        InteractionKind.ShopPortal => L.Text("Portal to the trader"),
        InteractionKind.RealmExit => L.Text("Leave The Other Side"),
        InteractionKind.Prophecy => L.Text("Völva, the Threadseer"),
        _ => L.Text("Dungeon exit")
    };
    /// <summary>
    /// Only the stone shows the preparing line, and only while the client is preparing. Gates say
    /// Enter and every other kind says Interact, with $KEY_Use localized.
    /// </summary>
    public string GetHoverText()
        => GetHoverName()
            + (Kind != InteractionKind.Stone ? ""
                : BeyondPlugin.Instance?.Runtime?.Client?.Preparing ?? false
                    ? L.Text("\nPreparing Beyond...")
                    : "")
            + Localization.instance.Localize("\n" + (Kind == InteractionKind.Gate
                ? L.Text("[<color=yellow><b>$KEY_Use</b></color>] Enter")
                : L.Text("[<color=yellow><b>$KEY_Use</b></color>] Interact")));
    public float GetHoverOffset() => 0f;
    /// <summary>
    /// Ignores held use and users other than the local player; it returns true even when no runtime
    /// is present.
    /// </summary>
    public bool Interact(Humanoid user, bool hold, bool alt) {
        if (hold || user != Player.m_localPlayer) return false;
        BeyondPlugin.Instance?.Runtime?.Interact(Kind);
        return true;
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}


// Generated assets are owned by Beyond while spawned.  Keeping one immutable
// mesh/material set avoids per-skill GPU residency.
internal static class VoidAttackAssets {
    private static readonly List<UnityEngine.Object> Assets = new();
    internal static Mesh Bolt, BoltCore, Seed, SeedCore;
    internal static Mesh Impact, Bloom;
    internal static Material Stone, Energy, Slash, Flare, BloomEnergy;
    /// <summary>
    /// Loads the embedded atlas, clones base materials, each showing one quarter of the atlas, then
    /// builds meshes whose UVs are baked into matching quarters. Every created object is tracked
    /// for Dispose.
    /// </summary>
    internal static void Prepare() {
        using System.IO.Stream atlasBytes = typeof(VoidAttackAssets).Assembly
            .GetManifestResourceStream("Beyond.VoidEffects.Atlas.png")
            ?? throw new InvalidOperationException("Missing painted void attack atlas.");
        using System.IO.MemoryStream copy = new();
        atlasBytes.CopyTo(copy);
        // A 2x2 placeholder with mipmaps; LoadImage below replaces its size and contents.
        Texture2D atlas = new(2, 2, TextureFormat.RGBA32, true) { name = "Beyond painted void attack atlas" };
        atlas.wrapMode = TextureWrapMode.Clamp;
        atlas.filterMode = FilterMode.Bilinear;
        atlas.anisoLevel = 2;
        // Clones the basis and shows one atlas quadrant: scale 0.5 with offset (0,0.5), (0.5,0.5),
        // (0,0) or (0.5,0). The colour is tinted white. Additive materials blend SrcAlpha/One with
        // no depth write and no culling.
        Material Material(string name, Material basis, Vector2 offset, bool additive) {
            Material material = new(basis) { name = name, mainTexture = atlas,
                mainTextureScale = new Vector2(0.5f, 0.5f), mainTextureOffset = offset };
            foreach (string colorName in new[] { "_Color", "_TintColor" }) {
                if (material.HasProperty(colorName)) material.SetColor(colorName, Color.white);
            }
            if (material.HasProperty("_EmissionMap")) {
                material.SetTexture("_EmissionMap", atlas);
                material.SetTextureScale("_EmissionMap", new Vector2(0.5f, 0.5f));
                material.SetTextureOffset("_EmissionMap", offset);
            }
            if (material.HasProperty("_EmissionColor"))
                material.SetColor("_EmissionColor", additive
                    ? Color.white : new Color(0.6f, 0.3f, 1f) * 1.2f);
            if (additive) {
                if (material.HasProperty("_SrcBlend"))
                    material.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
                if (material.HasProperty("_DstBlend"))
                    material.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.One);
                if (material.HasProperty("_ZWrite")) material.SetInt("_ZWrite", 0);
                if (material.HasProperty("_Cull"))
                    material.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
            }
            Assets.Add(material);
            return material;
        }
        // The image is loaded before the first Material call, so every material samples the filled
        // atlas.
        if (!ImageConversion.LoadImage(atlas, copy.ToArray(), true))
            throw new InvalidOperationException("Invalid painted void attack atlas.");
        Assets.Add(atlas);
        Stone = Material("Beyond fractured painted obsidian", VoidModels.Materials[0],
            new Vector2(0f, 0.5f), false);
        Energy = Material("Beyond curling void heart", VoidModels.Materials[2],
            new Vector2(0.5f, 0.5f), false);
        Slash = Material("Beyond painted cutting wake", VoidModels.Warning,
            Vector2.zero, true);
        Flare = Material("Beyond painted impact corona", VoidModels.Warning,
            new Vector2(0.5f, 0f), true);
        BloomEnergy = Material("Beyond volumetric fractured energy",
            VoidModels.Warning, new Vector2(0.5f, 0.5f), true);
        // These volumetric props deliberately cross the painted card; their
        // own mesh UVs own the atlas lookup.
        foreach (Material material in new[] { Stone, Energy }) {
            material.mainTextureScale = Vector2.one;
            material.mainTextureOffset = Vector2.zero;
            if (material.HasProperty("_EmissionMap")) {
                material.SetTextureScale("_EmissionMap", Vector2.one);
                material.SetTextureOffset("_EmissionMap", Vector2.zero);
            }
        }
        if (Stone.HasProperty("_EmissionColor"))
            Stone.SetColor("_EmissionColor", new Color(0.3f, 0.15f, 0.5f));

        Bolt = Mesh("Beyond curved split bolt", VoidAttackGeometry.Shell(false),
            new Vector2(0f, 0.5f));
        BoltCore = Mesh("Beyond bolt heart", VoidAttackGeometry.Core(false),
            new Vector2(0.5f, 0.5f));
        Seed = Mesh("Beyond fractured brood husk", VoidAttackGeometry.Shell(true),
            new Vector2(0f, 0.5f));
        SeedCore = Mesh("Beyond brood heart", VoidAttackGeometry.Core(true),
            new Vector2(0.5f, 0.5f));
        Impact = Mesh("Beyond impact flare dome", VoidAttackGeometry.Impact());
        Bloom = Mesh("Beyond rising fractured impact bloom", VoidAttackGeometry.ImpactBloom());
        // Triangle counts are index counts divided by three.
        Debug.Log($"Beyond void attack art: painted {atlas.width}x{atlas.height} atlas; split bolt {Bolt.triangles.Length / 3} triangles, brood husk {Seed.triangles.Length / 3}; shared textured wakes/contact domes.");
    }
    /// <summary>
    /// p holds flat xyz triples, u holds flat uv pairs and i holds triangle indices. A p array of
    /// length 12 gives 4 vertices and reads u[0..7].
    /// </summary>
    private static Mesh Mesh(string name, (float[] p, int[] i, float[] u) data, Vector2? tile = null) {
        Vector3[] vertices = new Vector3[data.p.Length / 3];
        Vector2[] uv = new Vector2[vertices.Length];
        Color[] colors = new Color[vertices.Length];
        for (int n = 0; n < vertices.Length; n++) {
            vertices[n] = new Vector3(data.p[n * 3], data.p[n * 3 + 1], data.p[n * 3 + 2]);
            uv[n] = new Vector2(data.u[n * 2], data.u[n * 2 + 1]);
            colors[n] = Color.white;
        }
        // The tile halves each UV and then shifts it; for example (1,1) with tile (0,0.5) becomes
        // (0.5,1).
        if (tile.HasValue) for (int n = 0; n < uv.Length; n++) uv[n] = uv[n] * 0.5f + tile.Value;
        Mesh mesh = new() { name = name, vertices = vertices, triangles = data.i, uv = uv, colors = colors };
        mesh.RecalculateNormals();
        mesh.RecalculateTangents();
        mesh.RecalculateBounds();
        Assets.Add(mesh);
        return mesh;
    }
    /// <summary>
    /// Destroys every tracked asset and empties the list; the static fields still point at
    /// destroyed objects until Prepare runs again.
    /// </summary>
    internal static void Dispose() {
        foreach (UnityEngine.Object asset in Assets) if (asset != null) UnityEngine.Object.Destroy(asset);
        Assets.Clear();
    }
}
