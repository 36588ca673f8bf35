/*
 * Removes loose dropped items from a set of retiring room rectangles on the host, one small step
 * per call, and stops for good at the first thing it cannot account for. The constructor copies
 * and validates the footprint and turns it into at most 64 zone sectors. Step then loads one
 * sector's records, inspects them, and requests at most one removal per call. Requested removals
 * wait in a queue that Step confirms before it scans further. A pass that requested any removal is
 * followed by another full pass, and only a pass with no requests sets Finished and Clear; every
 * refusal goes through Block, which sets Finished without Clear.
 */
using System;
using System.Collections.Generic;
using Beyond.Core;
using UnityEngine;

namespace Beyond.Plugin.World;

internal sealed class EndlessLooseItemCleanup {
    /// <summary>
    /// Limits checked before any work starts: sectors per footprint, records loaded from one
    /// sector, and pending removals confirmed per call.
    /// </summary>
    private const int MaximumSectors = 64;
    private const int MaximumSectorRecords = 16384;
    private const int MaximumOperations = 8;

    private readonly List<Vector2s> _sectors = new List<Vector2s>();
    private readonly List<ZDO> _nearby = new List<ZDO>();
    private readonly Queue<PendingItem> _pending = new Queue<PendingItem>();
    /// <summary>
    /// Cache from prefab hash to the classification returned by Kind, shared across sectors and
    /// passes.
    /// </summary>
    private readonly Dictionary<int, int> _kinds = new Dictionary<int, int>();
    private readonly RiftWalkRectangle[] _footprint;
    private readonly Func<bool> _stillAuthorized;
    private readonly long _world;
    private readonly ZNetScene _scene;
    private readonly ZDOMan _records;
    /// <summary>
    /// _sector indexes _sectors and _record indexes _nearby; together they are the scan cursor kept
    /// between Step calls, and _loaded says whether _nearby already holds the records of _sector.
    /// </summary>
    private int _sector;
    private int _record;
    /// <summary>
    /// Removals requested since the current pass began; a nonzero count at the end of a pass
    /// restarts the pass instead of finishing.
    /// </summary>
    private int _requestedThisPass;
    private bool _loaded;

    internal bool Finished { get; private set; }
    internal bool Clear { get; private set; }
    internal int Removed { get; private set; }
    internal string Status { get; private set; } = "Checking authorized loose items in the retiring Rift rooms.";
    internal string Rejection { get; private set; } = "";

    /// <summary>
    /// Throws rather than leaving a half-built object when the host world is not loaded, or when
    /// the footprint is empty, has over 4096 rectangles, holds a null entry, fails validation or
    /// spans more than 64 sectors. The world id, scene and record manager captured here are
    /// compared again on every Step.
    /// </summary>
    internal EndlessLooseItemCleanup(int slot, RiftWalkRectangle[] footprint,
        Func<bool> stillAuthorized) {
        _stillAuthorized = stillAuthorized ?? throw new ArgumentNullException(nameof(stillAuthorized));
        if (ZNet.instance == null || !ZNet.instance.IsServer() ||
            ZNet.instance.GetWorld() == null || ZNetScene.instance == null ||
            ZDOMan.instance == null) {
            throw new InvalidOperationException("Loose Rift item cleanup requires a loaded host world.");
        }
        _world = ZNet.instance.GetWorldUID();
        _scene = ZNetScene.instance;
        _records = ZDOMan.instance;
        if (footprint == null || footprint.Length == 0 || footprint.Length > 4096) {
            throw new ArgumentException("Invalid retiring Rift room footprint.", nameof(footprint));
        }
        // Each rectangle is copied field by field, so later changes to the caller's array do not
        // move the area being cleaned.
        _footprint = new RiftWalkRectangle[footprint.Length];
        for (int i = 0; i < footprint.Length; i++) {
            RiftWalkRectangle source = footprint[i] ??
                throw new ArgumentException("Missing retiring Rift room rectangle.", nameof(footprint));
            _footprint[i] = new RiftWalkRectangle {
                x = source.x, z = source.z, halfX = source.halfX, halfZ = source.halfZ,
                minY = source.minY, maxY = source.maxY
            };
        }
        if (!RiftWalkContent.TryValidateFootprint(_footprint, slot, out string error, false)) {
            throw new ArgumentException(error, nameof(footprint));
        }
        // Sector coordinates come from ZoneSystem.GetZone at height zero, so only the x and z of
        // each sampled point decide the sector.
        List<(short x, short z)> sectors = RiftWalkContent.CaptureRecoverySectors(_footprint,
            (x, z) => {
                Vector2s sector = ZoneSystem.GetZone(new Vector3(x, 0f, z));
                return (sector.x, sector.y);
            });
        if (sectors.Count > MaximumSectors) {
            throw new InvalidOperationException("Retiring Rift loose-item cleanup exceeds its small room-sector bound.");
        }
        foreach ((short x, short z) in sectors) _sectors.Add(new Vector2s(x, z));
    }

    /// <summary>
    /// Runs one bounded slice of work, and callers repeat it until Finished. At most 256 records
    /// are inspected per call, and the optional withinBudget delegate is polled before each record
    /// and can end the slice early. Any exception ends the run through Block, with its type and
    /// message kept in Rejection.
    /// </summary>
    internal void Step(Func<bool> withinBudget = null) {
        if (Finished) return;
        try {
            // These checks run first on every call. A changed world, scene or record manager, a
            // withdrawn authorization, or any player inside the footprint ends the run before
            // anything is touched.
            if (ZNet.instance == null || !ZNet.instance.IsServer() ||
                ZNet.instance.GetWorld() == null || ZNet.instance.GetWorldUID() != _world ||
                ZNetScene.instance != _scene || ZDOMan.instance != _records) {
                Block("Native host authority changed; retiring room support is retained.");
                return;
            }
            if (!_stillAuthorized()) {
                Block("Retiring room sealing or peer authorization changed; support is retained.");
                return;
            }
            if (PhysicalPlayer()) {
                Block("A player occupies the retiring room or its corridor; items and support are retained.");
                return;
            }
            // Scanning pauses until the pending queue is empty, so no new removal is requested
            // while an earlier one is still unconfirmed.
            if (_pending.Count > 0) { ConfirmPending(); return; }
            // Example: a pass over three sectors that requested two removals resets the cursor to
            // sector 0 and scans everything again; Finished and Clear are set only when a complete
            // pass requests nothing.
            if (_sector >= _sectors.Count) {
                if (_requestedThisPass == 0) {
                    Finished = Clear = true;
                    Status = "Retiring Rift rooms are clear; removed " + Removed + " loose items.";
                } else {
                    _sector = 0;
                    _record = 0;
                    _requestedThisPass = 0;
                    _loaded = false;
                    _nearby.Clear();
                }
                return;
            }
            // Loading a sector takes a whole call by itself. A sector with more than 16384 records
            // blocks the run instead of being scanned.
            if (!_loaded) {
                _nearby.Clear();
                _records.FindSectorObjects(_sectors[_sector], new SimulationDistance(0, 0, true),
                    _nearby, null);
                if (_nearby.Count > MaximumSectorRecords) {
                    Block("Retiring Rift sector exceeds its record bound; content is retained.");
                    return;
                }
                _record = 0;
                _loaded = true;
                return;
            }
            for (int inspected = 0; inspected < 256 && _record < _nearby.Count &&
                (withinBudget == null || withinBudget()); inspected++) {
                ZDO candidate = _nearby[_record++];
                if (candidate == null || !candidate.IsValid()) continue;
                // The listed record is looked up again by id, so the checks below use the current
                // record. Records outside the footprint are skipped even though their sector was
                // listed.
                ZDO currentZdo = _records.GetZDO(candidate.m_uid);
                if (currentZdo == null || !currentZdo.IsValid() ||
                    !Inside(currentZdo.GetPosition())) continue;
                // A supply chest that is told to wait moves the cursor back, so the same record is
                // checked again on the next call.
                if (currentZdo.GetPrefab() == "Beyond_RiftSupplyChest".GetStableHashCode() &&
                    RiftSupplyChest.DiscardWait(currentZdo, out string wait)) {
                    _record--;
                    Status = wait;
                    return;
                }
                // Classification: 1 is a loose item, 2 a grave, 3 a container, 0 a character or
                // anything else, and -1 a prefab the scene does not know. Kind 0 is passed over
                // with no action, while -1 and 2 end the run.
                int kind = Kind(currentZdo.GetPrefab());
                if (kind < 0) {
                    Block("Unknown native content in retiring Rift rooms is retained.", currentZdo, "unknown-prefab");
                    return;
                }
                if (kind == 2) {
                    Block("A grave remains in the retiring Rift rooms; it and its support are retained.", currentZdo, "grave");
                    return;
                }
                // A container is removed only when the supply chest rules allow discarding it;
                // otherwise the run ends.
                if (kind == 3) {
                    if (!RiftSupplyChest.CanDiscardOwnedSupply(currentZdo, out string reason)) {
                        Block(reason, currentZdo, "container-or-supply");
                        return;
                    }
                    RequestSupplyRemoval(currentZdo);
                    return;
                }
                // Each removal request returns at once, so one call requests at most one removal
                // and the next call goes to ConfirmPending.
                if (kind == 1) { RequestRemoval(currentZdo); return; }
            }
            // A sector counts as done only when its list is exhausted; a budget stop or the 256
            // limit leaves the cursor in place for the next call.
            if (_record >= _nearby.Count) { _sector++; _loaded = false; _nearby.Clear(); }
        } catch (Exception exception) {
            Block("The room cleanup check stopped safely; content and support are retained.",
                null);
            Rejection = "exception=" + exception.GetType().Name + " " +
                exception.Message;
        }
    }

    /// <summary>
    /// Checks the record again with a fresh classification that bypasses the cache, and also checks
    /// the loaded instance if one exists, before removing it. A record that became invalid, left
    /// the footprint or now classifies as kind 0 is skipped quietly. A change to an unknown, grave
    /// or container kind ends the run.
    /// </summary>
    private void RequestRemoval(ZDO zdo) {
        if (!zdo.IsValid() || !Inside(zdo.GetPosition())) return;
        int kind = Kind(zdo.GetPrefab(), true);
        if (kind < 0 || kind == 2 || kind == 3) {
            Block("Item source became unknown or protected; remaining content and support are retained.", zdo, "changed-item-source");
            return;
        }
        if (kind != 1) return;
        GameObject loaded = _scene.FindInstance(zdo.m_uid);
        if (loaded != null && (loaded.GetComponent<TombStone>() != null ||
            loaded.GetComponent<Container>() != null ||
            loaded.GetComponent<Character>() != null ||
            loaded.GetComponent<ItemDrop>() == null || !Inside(loaded.transform.position))) {
            Block("Loaded item classification or position changed; content is retained.", zdo, "changed-loaded-item");
            return;
        }
        // Id and prefab are captured before destruction, so ConfirmPending can tell a vanished
        // record from one that was replaced.
        PendingItem original = new PendingItem(zdo.m_uid, zdo.GetPrefab());
        // This session takes ownership before destroying. A loaded instance is destroyed through
        // the scene; otherwise the record is destroyed directly.
        zdo.SetOwner(ZDOMan.GetSessionID());
        if (loaded != null) _scene.Destroy(loaded);
        else _records.DestroyZDO(zdo);
        _pending.Enqueue(original);
        _requestedThisPass++;
        Status = "Removing authorized loose Rift items; confirmed " + Removed + ".";
    }

    /// <summary>
    /// Unlike RequestRemoval, an invalid or moved supply record ends the run instead of being
    /// skipped. A supply that cannot be discarded yet but is waiting moves the cursor back as in
    /// Step. The discard is recorded before the record is queued and destroyed.
    /// </summary>
    private void RequestSupplyRemoval(ZDO zdo) {
        if (!zdo.IsValid() || !Inside(zdo.GetPosition()))
        { Block("Supply identity or position changed; content and support are retained.", zdo, "changed-supply"); return; }
        if (!RiftSupplyChest.CanDiscardOwnedSupply(zdo, out string reason)) {
            if (RiftSupplyChest.DiscardWait(zdo, out string wait)) {
                _record--;
                Status = wait;
                return;
            }
            Block(reason, zdo, "changed-supply"); return;
        }
        GameObject loaded = _scene.FindInstance(zdo.m_uid);
        if (loaded != null && (loaded.GetComponent<RiftSupplyChest>() == null ||
            !Inside(loaded.transform.position)))
        { Block("Loaded supply identity changed; content and support are retained.", zdo, "changed-loaded-supply"); return; }
        RiftSupplyChest.RecordDiscard(zdo, "retirement");
        _pending.Enqueue(new PendingItem(zdo.m_uid, zdo.GetPrefab()));
        _requestedThisPass++;
        zdo.SetOwner(ZDOMan.GetSessionID());
        if (loaded != null) _scene.Destroy(loaded); else _records.DestroyZDO(zdo);
    }

    /// <summary>
    /// Examines up to eight queued removals per call, and each queued item at most once per call. A
    /// record that no longer exists counts as removed. A record still present with the same prefab,
    /// inside the footprint, and still a loose item or a discardable supply goes back to the end of
    /// the queue to be checked later. A waiting supply chest ends the call early, and any other
    /// change of identity or position ends the run.
    /// </summary>
    private void ConfirmPending() {
        int confirmed = Math.Min(MaximumOperations, _pending.Count);
        for (int i = 0; i < confirmed; i++) {
            PendingItem pending = _pending.Dequeue();
            ZDO current = _records.GetZDO(pending.Id);
            if (current == null || !current.IsValid()) { Removed++; continue; }
            if (current.GetPrefab() == pending.Prefab && Inside(current.GetPosition()) &&
                current.GetPrefab() == "Beyond_RiftSupplyChest".GetStableHashCode() &&
                RiftSupplyChest.DiscardWait(current, out string wait)) {
                _pending.Enqueue(pending);
                Status = wait;
                return;
            }
            if (current.GetPrefab() != pending.Prefab || (Kind(current.GetPrefab(), true) != 1 &&
                !RiftSupplyChest.CanDiscardOwnedSupply(current, out _)) ||
                !Inside(current.GetPosition())) {
                Block("Pending Rift item changed identity; remaining content is retained.",
                    current, "changed-pending-item");
                return;
            }
            _pending.Enqueue(pending);
        }
    }

    /// <summary>
    /// Takes the first matching component in the order grave, container, character, loose item, so
    /// a prefab with both a Container and an ItemDrop counts as a container. Unknown prefabs return
    /// -1 without being cached, so a later lookup can still succeed. The cache holds at most 4096
    /// prefabs; adding a new one past that throws, and Step turns that into a Block.
    /// </summary>
    private int Kind(int prefab, bool refresh = false) {
        if (!refresh && _kinds.TryGetValue(prefab, out int cached)) return cached;
        GameObject asset = _scene.GetPrefab(prefab);
        if (asset == null) return -1;
        int kind = asset.GetComponent<TombStone>() != null ? 2 :
            asset.GetComponent<Container>() != null ? 3 :
            asset.GetComponent<Character>() != null ? 0 :
            asset.GetComponent<ItemDrop>() != null ? 1 : 0;
        if (_kinds.Count >= 4096 && !_kinds.ContainsKey(prefab))
            throw new InvalidOperationException("Retiring Rift prefab classification exceeds its bound.");
        _kinds[prefab] = kind;
        return kind;
    }

    /// <summary>
    /// Checks both the players known locally and every connected peer. A peer's position comes from
    /// its character record when that record is found, and otherwise from its reference position.
    /// </summary>
    private bool PhysicalPlayer() {
        foreach (Player player in Player.GetAllPlayers()) {
            if (player != null && Inside(player.transform.position)) return true;
        }
        foreach (ZNetPeer peer in ZNet.instance.GetPeers()) {
            ZDO character = _records.GetZDO(peer.m_characterID);
            Vector3 point = character != null ? character.GetPosition() : peer.m_refPos;
            if (Inside(point)) return true;
        }
        return false;
    }

    private bool Inside(Vector3 point) {
        return RiftWalkContent.Contains(_footprint, point.x, point.y, point.z);
    }

    /// <summary>
    /// Ends the run without Clear. Rejection records the classification label and, when a record is
    /// given, its id, prefab hash and position.
    /// </summary>
    private void Block(string status, ZDO data = null, string kind = "cleanup-authority") {
        Finished = true;
        Clear = false;
        Status = status;
        Rejection = "classification=" + kind + (data != null ? " native=" + data.m_uid + " prefab=" + data.GetPrefab() + " position=" + data.GetPosition() : "");
    }

    /// <summary>
    /// Identity of a requested removal as it was when the removal was requested.
    /// </summary>
    private readonly struct PendingItem {
        internal readonly ZDOID Id;
        internal readonly int Prefab;

        internal PendingItem(ZDOID id, int prefab) { Id = id; Prefab = prefab; }
    }
}
