/*
 * Defines a take-only supply chest for Rift rooms: the server spawns it with a fixed, rolled
 * stock, stores its identity in the network object, and later decides whether it may be removed.
 * Prepare must run first. It checks the supply item prefabs, builds and registers the chest prefab
 * by cloning a native chest, and measures the chest's footprint, which TryPosition then uses to
 * test a floor spot. Publish spawns the chest and writes its identity and stock, and moves the
 * state from 1 to 2 only after the stored items match. Every live instance registers its inventory
 * in a static map. The Harmony patches use that map to block deposits, moves and stacking, and to
 * refuse access until the chest is published. CanDiscardOwnedSupply recomputes the room identity
 * to allow retirement, and RecordDiscard writes a receipt file named by its content hash.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Beyond.Core;
using Beyond.Plugin.Integration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Beyond.Plugin.World;

/// <summary>
/// Added as a component to the cloned chest prefab, so every spawned supply chest carries one
/// alongside its root Container and ZNetView.
/// </summary>
internal sealed class RiftSupplyChest : MonoBehaviour
{
    internal const string Prefab = "Beyond_RiftSupplyChest";
    internal const string Source = "piece_chest_grausten";
    /// <summary>
    /// Prefix for every ZDO key this class reads or writes, such as state, run, room, world, slot,
    /// hash, revision, seed, tier, players, stock, rows, columns and opened.
    /// </summary>
    const string Key = "mellarel.beyond.supplies.";
    /// <summary>
    /// Built once by Prepare; Ready compares it with what ZNetScene returns for the prefab hash.
    /// </summary>
    static GameObject _prefab;
    /// <summary>
    /// Collider footprint in prefab-local space, read once and then cached; it stays null until
    /// Prepare succeeds.
    /// </summary>
    static Bounds? _placementBounds;
    /// <summary>
    /// Grid size used to validate new stock. It comes from the donor chest and falls back to 8x8
    /// when the width field cannot be written.
    /// </summary>
    static int _freshWidth = 8, _freshHeight = 8;
    /// <summary>
    /// Null unless the reflected field exists, is an instance field and is an int; when null, width
    /// changes are skipped instead of failing.
    /// </summary>
    static readonly FieldInfo InventoryWidth = AccessTools.Field(typeof(Inventory), "m_width") is { IsStatic: false, FieldType: var fieldType } field && fieldType == typeof(int) ? field : null;
    /// <summary>
    /// Filled in Awake and emptied in OnDestroy; the inventory patches look up an Inventory here to
    /// decide whether it belongs to a supply chest.
    /// </summary>
    static readonly Dictionary<Inventory, RiftSupplyChest> Inventories = new();
    /// <summary>
    /// _openedPending records a request to set the opened flag while this client was not the owner;
    /// Update retries it every frame.
    /// </summary>
    ZNetView _view; Container _container; bool _openedPending;
    /// <summary>
    /// Resolved during type initialization, so a changed InventoryGui layout makes the class fail
    /// to initialize instead of letting the patches misidentify the open container.
    /// </summary>
    static readonly FieldInfo CurrentContainer = CurrentContainerField();
    static FieldInfo CurrentContainerField()
    {
        var field = AccessTools.Field(typeof(InventoryGui), "m_currentContainer");
        if (field == null || field.IsStatic || field.FieldType != typeof(Container)) throw new MissingFieldException("Native inventory container identity changed.");
        return field;
    }
    internal static IEnumerable<RiftSupplyChest> Loaded => Inventories.Values;
    /// <summary>
    /// Returns the open container only when the visible, current GUI shows a registered chest whose
    /// own container is that object and which is published; otherwise it returns null.
    /// </summary>
    internal static Container CurrentSupplyContainer(InventoryGui gui)
    {
        if (gui == null || gui != InventoryGui.instance || !InventoryGui.IsVisible()) return null;
        if (CurrentContainer.GetValue(gui) is not Container current || current == null || !Inventories.TryGetValue(current.GetInventory(), out var chest) || chest == null || chest._container != current || !chest.Published) return null;
        return current;
    }
    /// <summary>
    /// State 1 is written during Publish before the stock checkpoint, and 2 only after it passes,
    /// so a chest left at 1 never counts as published.
    /// </summary>
    internal bool Published => _view != null && _view.IsValid() && _view.GetZDO().GetInt(Key + "state") == 2;
    internal bool Opened => _view != null && _view.IsValid() && _view.GetZDO().GetBool(Key + "opened");
    /// <summary>
    /// Fills the outputs only when the chest is published and its prefab hash, run, world UID and
    /// revision all match; it reports success only for a non-negative room, a non-empty descriptor
    /// and a finite position.
    /// </summary>
    internal bool TryMapMarker(string run, out long room, out string descriptor, out Vector3 position, out bool opened)
    {
        room = -1; descriptor = ""; position = default; opened = false;
        if (!Published || ZNet.instance == null) return false;
        var data = _view.GetZDO();
        if (data.GetPrefab() != Prefab.GetStableHashCode() || data.GetString(Key + "run", "") != run
            || data.GetLong(Key + "world", 0) != ZNet.instance.GetWorldUID()
            || !RiftSupplyRules.SupportsRevision(data.GetString(Key + "revision", ""))) return false;
        room = data.GetLong(Key + "room", -1); descriptor = data.GetString(Key + "hash", ""); position = transform.position; opened = Opened;
        return room >= 0 && descriptor.Length > 0 && float.IsFinite(position.sqrMagnitude);
    }
    /// <summary>
    /// Registers the inventory so patches can recognise it even before the chest is published.
    /// </summary>
    void Awake()
    {
        _view = GetComponent<ZNetView>(); _container = GetComponent<Container>();
        var inventory = _container.GetInventory(); if (inventory != null) Inventories[inventory] = this;
    }
    void OnDestroy()
    {
        if (_container != null) { var inventory = _container.GetInventory(); if (inventory != null) Inventories.Remove(inventory); }
    }
    /// <summary>
    /// Runs every frame, so clients apply the size stored in the ZDO once it arrives and keep
    /// retrying a pending opened mark.
    /// </summary>
    void Update()
    {
        ApplyInventoryRows();
        if (_openedPending) MarkOpened();
    }
    /// <summary>
    /// Resizes the live grid to the rows and columns stored in the ZDO, which default to 8.
    /// Example: the ZDO asks for 6 rows and an 8x8 grid holds an item at y=7; since 7 &gt;= 6 the
    /// method returns and the grid stays 8x8, so shrinking never strands an item.
    /// </summary>
    void ApplyInventoryRows()
    {
        if (_view == null || !_view.IsValid() || _container?.GetInventory() is not { } inventory) return;
        var wantedRows = _view.GetZDO().GetInt(Key + "rows", 8);
        var wantedColumns = _view.GetZDO().GetInt(Key + "columns", 8);
        var safeSize = RiftSupplyRules.NativeInventorySize(wantedColumns, wantedRows);
        // Applies a size only if NativeInventorySize accepts it unchanged; any size the rule would
        // adjust is ignored.
        if (safeSize != (wantedColumns, wantedRows)) return;
        if (inventory.GetHeight() == wantedRows && inventory.GetWidth() == wantedColumns) return;
        foreach (var item in inventory.GetAllItems()) if (item.m_gridPos.x >= wantedColumns || item.m_gridPos.y >= wantedRows) return;
        // The width is written first, through reflection, and any failure returns before the
        // height or the container fields change, so the grid is never half resized.
        if (inventory.GetWidth() != wantedColumns)
        {
            if (InventoryWidth == null) return;
            try { InventoryWidth.SetValue(inventory, wantedColumns); }
            catch { return; }
        }
        inventory.SetHeight(wantedRows); _container.m_width = wantedColumns; _container.m_height = wantedRows;
    }
    static bool SupplyInventory(Inventory inventory) => inventory != null && Inventories.TryGetValue(inventory, out var chest) && chest != null;
    internal static bool Ready => ZNetScene.instance != null && ObjectDB.instance != null && _prefab != null && ZNetScene.instance.GetPrefab(Prefab.GetStableHashCode()) == _prefab && _placementBounds.HasValue;
    /// <summary>
    /// Throws unless every required, early and enhancement item exists as an ItemDrop with a stack
    /// size of at least 1 and is a Consumable; only enhancement items may instead be a Material.
    /// </summary>
    internal static void Prepare()
    {
        if (ZNetScene.instance == null || ObjectDB.instance == null) throw new InvalidOperationException("Rift supply registries unavailable.");
        foreach (var id in RiftSupplyRules.RequiredPrefabs.Concat(RiftSupplyRules.EarlyRequiredPrefabs).Concat(RiftSupplyRules.EnhancementPrefabs))
        {
            var item = ObjectDB.instance.GetItemPrefab(id)?.GetComponent<ItemDrop>(); var enhancement = RiftSupplyRules.EnhancementPrefabs.Contains(id, StringComparer.Ordinal);
            if (item == null || ((item.m_itemData.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Consumable
                && (!enhancement || item.m_itemData.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Material)) || item.m_itemData.m_shared.m_maxStackSize < 1)) throw new InvalidOperationException($"Finished Rift supply is unavailable: {id}");
        }
        if (_prefab == null)
        {
            // The donor chest's size goes through NativeInventorySize; a missing donor passes 0x0
            // to the rule.
            var template = (PrefabManager.Instance.GetPrefab("piece_chest") ?? ZNetScene.instance.GetPrefab("piece_chest"))?.GetComponent<Container>();
            (_freshWidth, _freshHeight) = RiftSupplyRules.NativeInventorySize(template?.m_width ?? 0, template?.m_height ?? 0);
            // Writes the width on a throwaway 8x8 inventory to confirm that reflection takes
            // effect; any failure resets the fresh size to 8x8.
            try
            {
                if (InventoryWidth == null) throw new MissingFieldException("Optional inventory width unavailable.");
                var probe = new Inventory("Rift supply layout probe", null, 8, 8); InventoryWidth.SetValue(probe, _freshWidth);
                if (probe.GetWidth() != _freshWidth) throw new InvalidOperationException("Optional inventory width did not apply.");
            }
            catch { _freshWidth = 8; _freshHeight = 8; }
            Debug.Log($"Beyond Rift supply inventory: donor={(template == null ? "unavailable" : $"{template.m_width}x{template.m_height}")}; fresh={_freshWidth}x{_freshHeight}; legacy capacity retained; no inventory preparation gate.");
            if (PrefabManager.Instance.GetPrefab(Prefab) != null) throw new InvalidOperationException("Conflicting Rift supply chest prefab.");
            var source = PrefabManager.Instance.GetPrefab(Source) ?? ZNetScene.instance.GetPrefab(Source);
            if (source == null || source.GetComponent<Container>() == null || source.GetComponent<ZNetView>() == null) throw new InvalidOperationException($"Native pale Grausten chest unavailable: {Source}");
            var clone = PrefabManager.Instance.CreateClonedPrefab(Prefab, source);
            // Destroys every MonoBehaviour except the Container and the ZNetView on the clone's
            // root object, including all behaviours on child objects.
            foreach (var behaviour in clone.GetComponentsInChildren<MonoBehaviour>(true))
                if ((behaviour is not Container || behaviour.gameObject != clone) && (behaviour is not ZNetView || behaviour.gameObject != clone)) UnityEngine.Object.DestroyImmediate(behaviour);
            var container = clone.GetComponent<Container>(); container.m_name = "Rift supplies — take only";
            // An empty DropTable leaves the chest without default loot; its stock comes only from
            // Publish.
            container.m_width = 8; container.m_height = 8; container.m_privacy = Container.PrivacySetting.Public; container.m_checkGuardStone = false; container.m_autoDestroyEmpty = false; container.m_defaultItems = new DropTable();
            clone.GetComponent<ZNetView>().m_persistent = true; clone.AddComponent<RiftSupplyChest>();
            clone.AddComponent<RiftSupplyChestVisual>();
            var custom = new CustomPrefab(clone, false); if (!custom.IsValid()) throw new InvalidOperationException("Invalid Rift supply chest prefab.");
            PrefabManager.Instance.AddPrefab(custom); _prefab = clone;
        }
        // Runs on every Prepare, even when _prefab already exists, so a ZNetScene that lacks the
        // hash is given the prefab again.
        if (ZNetScene.instance.GetPrefab(Prefab.GetStableHashCode()) == null) PrefabManager.Instance.RegisterToZNetScene(_prefab);
        _placementBounds ??= ReadPlacementBounds();
        if (!Ready) throw new InvalidOperationException("Rift supply chest network registration differs.");
    }
    internal static Bounds PlacementBounds => _placementBounds ?? throw new InvalidOperationException("Supply chest footprint is not prepared.");
    /// <summary>
    /// Merges the eight corners of every non-trigger BoxCollider, converted into the prefab root's
    /// local space. Bits of i pick the sign on each axis: i=5 (binary 101) gives the corner at +x,
    /// -y, +z.
    /// </summary>
    static Bounds ReadPlacementBounds()
    {
        var bounds = default(Bounds);
        var found = false;
        foreach (var collider in _prefab.GetComponentsInChildren<BoxCollider>(true))
        {
            if (collider.isTrigger) continue;
            var corners = _prefab.transform.worldToLocalMatrix * collider.transform.localToWorldMatrix;
            for (var i = 0; i < 8; i++)
            {
                var local = collider.center + Vector3.Scale(collider.size * .5f, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                var point = corners.MultiplyPoint3x4(local);
                if (!found) { bounds = new Bounds(point, Vector3.zero); found = true; }
                else bounds.Encapsulate(point);
            }
        }
        // Rejects a footprint with no colliders or non-finite values, a height of 0.1 or less, a
        // zero width or depth, or any size above 8.
        if (!found || !float.IsFinite(bounds.center.sqrMagnitude) || !float.IsFinite(bounds.size.sqrMagnitude)
            || bounds.size.x <= 0 || bounds.size.z <= 0 || bounds.size.y <= .1f || bounds.size.x > 8 || bounds.size.z > 8 || bounds.size.y > 8)
            throw new InvalidOperationException("Supply chest has no bounded native box footprint.");
        return bounds;
    }
    /// <summary>
    /// Tests whether the chest can stand at the proposed spot on the given support. On success it
    /// returns the proposed x and z with a corrected y.
    /// </summary>
    internal static bool TryPosition(Vector3 proposed, Quaternion rotation, Transform support, out Vector3 position)
    {
        position = proposed; if (!Ready) return false;
        var bounds = PlacementBounds; var lowest = float.MaxValue; var highest = float.MinValue;
        var mask = LayerMask.GetMask("static_solid", "piece", "Default");
        // A sample succeeds only if a ray cast down 2 units from 1 unit above hits a non-rigidbody
        // collider under support that is nearly flat (normal.y >= 0.95), at a height between
        // proposed.y - 0.2 and proposed.y + 0.1.
        bool Ground(Vector3 offset, out RaycastHit hit)
        {
            return Physics.Raycast(proposed + rotation * offset + Vector3.up, Vector3.down, out hit, 2, mask, QueryTriggerInteraction.Ignore)
                && hit.rigidbody == null && hit.normal.y >= .95f && hit.transform.IsChildOf(support)
                && Mathf.Abs(hit.point.y - (proposed.y - .05f)) <= .15f;
        }
        // Samples the centre and the four footprint corners; the hits may differ in height by at
        // most 0.12.
        foreach (var x in new[] { new Vector3(bounds.center.x, 0, bounds.center.z), new Vector3(bounds.min.x, 0, bounds.min.z),
            new Vector3(bounds.max.x, 0, bounds.min.z), new Vector3(bounds.min.x, 0, bounds.max.z), new Vector3(bounds.max.x, 0, bounds.max.z) })
            if (!Ground(x, out var hit)) return false; else { lowest = Mathf.Min(lowest, hit.point.y); highest = Mathf.Max(highest, hit.point.y); }
        if (highest - lowest > .12f) return false;
        // Example: with the lowest hit at 10.00 and bounds.min.y at -0.1, y becomes 10.075, so the
        // chest's bottom sits at 9.975, 0.025 below the floor.
        position.y = lowest - bounds.min.y - .025f;
        var hitMask = mask | LayerMask.GetMask("character", "character_net");
        // The clearance box starts 0.04 above the highest floor hit, so the floor itself is not
        // detected, and ends 0.04 above the chest's top. It is padded by 0.04 on each side, and
        // any solid, piece or character collider inside it fails the spot.
        var supportTop = highest + .04f; var supportBottom = position.y + bounds.max.y + .04f;
        if (supportBottom <= supportTop || Physics.CheckBox(new Vector3(position.x, (supportTop + supportBottom) * .5f, position.z) + rotation * new Vector3(bounds.center.x, 0, bounds.center.z),
            new Vector3(bounds.extents.x + .04f, (supportBottom - supportTop) * .5f, bounds.extents.z + .04f), rotation, hitMask, QueryTriggerInteraction.Ignore)) return false;
        // A spot 0.8 past the front face needs floor, plus four points 0.4 away along world axes
        // within 0.12 of its height. A 0.4-radius capsule from 0.55 to 1.45 above that floor must
        // also touch nothing.
        var frontCenter = new Vector3(bounds.center.x, 0, bounds.max.z + .8f);
        if (!Ground(frontCenter, out var frontHit)) return false;
        foreach (var side in new[] { Vector3.right * .4f, Vector3.left * .4f, Vector3.forward * .4f, Vector3.back * .4f })
            if (!Ground(frontCenter + side, out var sideHit) || Mathf.Abs(sideHit.point.y - frontHit.point.y) > .12f) return false;
        return !Physics.CheckCapsule(frontHit.point + Vector3.up * .55f, frontHit.point + Vector3.up * 1.45f, .4f, hitMask, QueryTriggerInteraction.Ignore);
    }
    /// <summary>
    /// Only the server may call this, and only when ready, with a 32-digit hex GUID run, a terminal
    /// room and items equal to a fresh Roll for the same inputs; any mismatch throws before
    /// anything is spawned.
    /// </summary>
    internal static ZDOID Publish(string run, int slot, uint seed, EndlessRiftStreamRoom room, int tier, int players, IReadOnlyList<string> items, Vector3 position, Quaternion rotation)
    {
        if (ZNet.instance?.IsServer() != true || !Ready || !Guid.TryParseExact(run, "N", out _) || !RiftSupplyRules.IsTerminal(room)
            || !RiftSupplyRules.Roll(seed, room.Id, tier, players, "rift-terminal-supplies-2").SequenceEqual(items)) throw new InvalidOperationException("Invalid exact Rift supply birth.");
        var validation = new Inventory("Rift supply validation", null, _freshWidth, _freshHeight);
        foreach (var id in items)
        {
            var source = ObjectDB.instance.GetItemPrefab(id); var data = source.GetComponent<ItemDrop>().m_itemData.Clone();
            // Each item is a single-stack clone stamped with the world level; marking its origin
            // keeps any cheated flag set before the call, because the old value is ORed back.
            data.m_dropPrefab = source; data.m_stack = 1; data.m_worldLevel = (byte)Game.m_worldLevel; var cheated = data.m_cheated; BeyondItemOrigin.Created(data, "loot", run); data.m_cheated |= cheated;
            // When the fresh-size grid fills, all stored items are copied into an 8x8 grid and the
            // item is retried there. Example: with a 5x4 fresh size, the 21st item triggers the
            // copy and lands in the 8x8 grid.
            if (!validation.AddItem(data))
            {
                var expanded = new Inventory("Rift supply validation", null, 8, 8);
                foreach (var stored in validation.GetAllItems()) if (!expanded.AddItem(stored.Clone())) throw new InvalidOperationException("Rift supply expansion could not preserve frozen stock.");
                if (!expanded.AddItem(data)) throw new InvalidOperationException("Rift supplies exceed the fixed inventory.");
                validation = expanded;
            }
        }
        // The serialized stock is limited to 32768 bytes, the same limit up to which
        // SupplyEvidence embeds it as base64.
        var package = new ZPackage(); validation.Save(package); var bytes = package.GetArray();
        if (bytes.Length > 32768) throw new InvalidOperationException("Rift supply inventory exceeds its bound.");
        var chest = UnityEngine.Object.Instantiate(_prefab, position, rotation).GetComponent<RiftSupplyChest>();
        // Any throw from here on leaves the spawned chest in place at state 0 or 1, so it never
        // counts as published.
        if (!chest._view.IsValid() || !chest._view.IsOwner()) throw new InvalidOperationException("Rift supply birth lost native authority; evidence retained.");
        var data2 = chest._view.GetZDO(); data2.Set(Key + "state", 1); data2.Set(Key + "run", run); data2.Set(Key + "room", room.Id);
        data2.Set(Key + "world", ZNet.instance.GetWorldUID()); data2.Set(Key + "slot", slot); data2.Set(Key + "hash", room.ContentHash);
        data2.Set(Key + "revision", "rift-terminal-supplies-2"); data2.Set(Key + "seed", (long)seed); data2.Set(Key + "tier", tier); data2.Set(Key + "players", players);
        data2.Set(Key + "stock", bytes);
        data2.Set(Key + "rows", validation.GetHeight()); data2.Set(Key + "columns", validation.GetWidth());
        // The size is applied before Load, so items positioned beyond 8x8 rows or columns in the
        // saved grid fit.
        chest.ApplyInventoryRows();
        chest._container.GetInventory().Load(new ZPackage(bytes));
        // The checkpoint requires the ZDO's native item array to equal the serialized stock byte
        // for byte; only then does the state become 2.
        var persisted = data2.GetByteArray(ZDOVars.s_items);
        if (persisted == null || !persisted.SequenceEqual(bytes)) throw new InvalidOperationException("Rift supply inventory checkpoint differs; retained.");
        data2.Set(Key + "state", 2); return data2.m_uid;
    }
    internal static bool CanRetire(ZDO data, string run = null) => CanDiscardOwnedSupply(data, out _, run);
    internal static bool CanRetire(ZDO data, out string reason, string run = null) => CanDiscardOwnedSupply(data, out reason, run);
    /// <summary>
    /// Returns true, with a message, when removal should wait: while the registry is not ready, or
    /// while the live chest is in use. It returns false for other prefabs, with an empty reason.
    /// </summary>
    internal static bool DiscardWait(ZDO data, out string reason)
    {
        reason = "";
        if (data.GetPrefab() != Prefab.GetStableHashCode()) return false;
        if (!Ready) { reason = "Preparing the exact Rift supply recovery registry."; return true; }
        var instance = ZNetScene.instance?.FindInstance(data.m_uid);
        if (instance != null && instance.GetComponent<Container>() is { } container && container.IsInUse()) { reason = "A supply chest is being used; close it before leaving this room."; return true; }
        return false;
    }
    /// <summary>
    /// Decides whether a supply chest may be removed. Every false result carries a reason, and the
    /// default covers a non-server call or an invalid ZDO.
    /// </summary>
    internal static bool CanDiscardOwnedSupply(ZDO data, out string reason, string run = null)
    {
        reason = "Supply evidence is unavailable; its room is retained.";
        if (data.GetPrefab() != Prefab.GetStableHashCode()) { reason = "A container remains in this section; its contents and room are retained."; return false; }
        if (ZNet.instance?.IsServer() != true || !data.IsValid()) return false;
        if (DiscardWait(data, out reason)) return false;
        try
        {
            var chestRun = data.GetString(Key + "run", ""); var room = data.GetLong(Key + "room", -1); var players = data.GetInt(Key + "players", -1);
            var tier = data.GetInt(Key + "tier", 0); var seed = data.GetLong(Key + "seed", -1); var slot = data.GetInt(Key + "slot", -1);
            if (!RiftSupplyRules.SupportsIdentity(chestRun, run, data.GetLong(Key + "world", 0), ZNet.instance.GetWorldUID(), data.GetInt(Key + "state", 0),
                data.GetString(Key + "revision", ""), slot, seed, players, tier))
            { reason = "Supply identity, world or revision is unsupported; its room is retained."; return false; }
            // Rebuilds the room descriptor from the stored seed XORed with the first 8 hex digits
            // of the run. For example, a run starting 0000000a gives seed ^ 10. The rebuilt
            // content hash must then equal the one stored at birth.
            var descriptor = EndlessRiftStreamPlanner.GetRoom(unchecked((uint)seed ^ Convert.ToUInt32(chestRun[..8], 16)), room);
            if (!RiftSupplyRules.IsTerminal(descriptor) || descriptor.ContentHash != data.GetString(Key + "hash", "")) { reason = "Supply room identity differs from its original; its room is retained."; return false; }
            var origin = RiftWalkSpace.Origin(slot); var position = data.GetPosition();
            // The expected room centre is the slot origin plus the layout cell times 72 on x and
            // z. Example: layout X=2 gives origin.x + 144, accepting 116 to 172; y must lie
            // between origin.y - 4 and origin.y + 80.
            if (!float.IsFinite(position.x) || !float.IsFinite(position.y) || !float.IsFinite(position.z)
                || Math.Abs(position.x - origin.Item1 - descriptor.Layout.X * 72) > 28f || Math.Abs(position.z - origin.Item3 - descriptor.Layout.Z * 72) > 28f
                || position.y < origin.Item2 - 4 || position.y > origin.Item2 + 80)
            { reason = "Supply position is outside its original room; its support is retained."; return false; }
            reason = ""; return true;
        }
        catch { reason = "Supply ownership evidence is corrupt or unsupported; its room is retained."; return false; }
    }
    internal static void RecordDiscard(ZDO data, string context, string run = null)
    {
        // Resolves the path and requires it to sit under the data root plus a trailing separator,
        // compared case-insensitively, so a sibling folder that only shares the prefix fails. It
        // also rejects links.
        void Safe(string file) { var full = Path.GetFullPath(file); var containment = Path.GetFullPath(BeyondDataPaths.Root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar; if (!full.StartsWith(containment, StringComparison.OrdinalIgnoreCase)) throw new IOException("Supply disposal evidence escaped its local store."); StoragePathGuard.RejectLinks(full); }
        if (!CanDiscardOwnedSupply(data, out var reason, run)) throw new InvalidDataException(reason);
        if (context != "reset" && context != "retirement") throw new InvalidDataException("Unknown temporary supply disposal context.");
        var world = data.GetLong(Key + "world", 0);
        var position = data.GetPosition();
        // The receipt records the chest's identity, position and revision, plus both the birth
        // stock and the current native items, each as length, SHA-256 and, when small enough,
        // base64.
        var evidence = new JObject { ["schema"] = 1, ["policy"] = "SUP04", ["context"] = context, ["world"] = world, ["run"] = data.GetString(Key + "run", ""), ["slot"] = data.GetInt(Key + "slot", 0), ["room"] = data.GetLong(Key + "room", 0), ["descriptor"] = data.GetString(Key + "hash", ""), ["user"] = data.m_uid.UserID, ["id"] = data.m_uid.ID, ["prefab"] = data.GetPrefab(),
            ["position"] = new JObject { ["x"] = position.x, ["y"] = position.y, ["z"] = position.z }, ["revision"] = data.GetString(Key + "revision", ""), ["stock"] = SupplyEvidence(data.GetByteArray(Key + "stock")), ["items"] = SupplyEvidence(data.GetByteArray(ZDOVars.s_items)) };
        var bytes = System.Text.Encoding.UTF8.GetBytes(evidence.ToString(Newtonsoft.Json.Formatting.None)); if (bytes.Length > 100000) throw new InvalidDataException("Temporary supply disposal receipt exceeds its bound.");
        // The file is named by the SHA-256 of its own bytes, so recording the same disposal twice
        // maps to the same file.
        var file = Path.Combine(BeyondDataPaths.World(world), "sd", SupplyEvidenceHash(bytes) + ".json"); Safe(file);
        // An existing receipt must match byte for byte, in which case the call returns without
        // writing; a different one throws and is left untouched.
        if (File.Exists(file))
        {
            if (new FileInfo(file).Length != bytes.Length || !File.ReadAllBytes(file).SequenceEqual(bytes)) throw new InvalidDataException("Supply disposal receipt differs; its original was retained.");
            return;
        }
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        // Writes a uniquely named temporary file with CreateNew and flushes it to disk, then moves
        // it into place, so the final name never holds a partial receipt.
        var temporary = file + "." + Guid.NewGuid().ToString("N")[..8] + ".tmp"; Safe(temporary);
        using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { output.Write(bytes, 0, bytes.Length); output.Flush(true); }
        File.Move(temporary, file);
    }
    bool Accessible => _view.IsValid() && _view.GetZDO().GetInt(Key + "state") == 2;
    /// <summary>
    /// Only the owner can write the flag. A non-owner leaves _openedPending set so that Update
    /// retries, and the retry stops once the chest is unpublished or the flag is seen.
    /// </summary>
    void MarkOpened()
    {
        if (!Published) { _openedPending = false; return; }
        if (Opened) { _openedPending = false; return; }
        _openedPending = true; if (!_view.IsOwner()) return;
        _view.GetZDO().Set(Key + "opened", true); _openedPending = false;
    }
    /// <summary>
    /// Produces 64 lowercase hex characters with no separators.
    /// </summary>
    internal static string SupplyEvidenceHash(byte[] bytes) { using var sha = SHA256.Create(); return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant(); }
    /// <summary>
    /// A null array is recorded as missing; arrays over 32 KiB keep their length and hash but store
    /// null instead of base64.
    /// </summary>
    internal static JObject SupplyEvidence(byte[] bytes) => bytes == null
        ? new JObject { ["missing"] = true }
        : new JObject { ["length"] = bytes.Length, ["sha256"] = SupplyEvidenceHash(bytes), ["base64"] = bytes.Length <= 32 * 1024 ? Convert.ToBase64String(bytes) : null };
    /// <summary>
    /// Marks the chest opened only when the response's bool argument is true and the GUI's current
    /// container is this one.
    /// </summary>
    [HarmonyPatch(typeof(Container), "RPC_OpenResponse")] private static class FirstOpen
    { static void Postfix(Container __instance, bool __1) { if (__1 && Player.m_localPlayer != null && InventoryGui.instance != null && CurrentContainer.GetValue(InventoryGui.instance) == __instance) __instance.GetComponent<RiftSupplyChest>()?.MarkOpened(); } }
    /// <summary>
    /// The take-all response marks the chest opened under the same bool without checking the GUI,
    /// so taking everything counts as opening.
    /// </summary>
    [HarmonyPatch(typeof(Container), "RPC_TakeAllResponse")] private static class FirstTakeAll
    { static void Postfix(Container __instance, bool __1) { if (__1 && Player.m_localPlayer != null) __instance.GetComponent<RiftSupplyChest>()?.MarkOpened(); } }
    [HarmonyPatch(typeof(Container), nameof(Container.Interact))] private static class Access
    {
        /// <summary>
        /// An unpublished supply chest reports false and skips native Interact; other containers
        /// run normally.
        /// </summary>
        static bool Prefix(Container __instance, ref bool __result)
        {
            var chest = __instance.GetComponent<RiftSupplyChest>(); if (chest == null || chest.Accessible) return true; __result = false; return false;
        }
    }
    [HarmonyPatch] private static class OpenRequests
    {
        static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(Container), "RPC_RequestOpen");
            yield return AccessTools.Method(typeof(Container), "RPC_RequestTakeAll");
        }
        /// <summary>
        /// Skips the native open and take-all request handlers for a supply chest that is not yet
        /// published.
        /// </summary>
        static bool Prefix(Container __instance) => __instance.GetComponent<RiftSupplyChest>() is not { } chest || chest.Accessible;
    }
    [HarmonyPatch] private static class NoContainerStack
    {
        static IEnumerable<MethodBase> TargetMethods()
        {
            foreach (var name in new[] { "StackAll", "RPC_RequestStack", "RPC_StackResponse" })
                yield return AccessTools.Method(typeof(Container), name);
        }
        /// <summary>
        /// Stacking into a container is skipped entirely for any supply chest, published or not.
        /// </summary>
        static bool Prefix(Container __instance) => __instance.GetComponent<RiftSupplyChest>() == null;
    }
    /// <summary>
    /// These prefixes skip every move, move-all and stack into a registered supply inventory; the
    /// positioned move reports false and StackAll reports 0.
    /// </summary>
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveItemToThis), [typeof(Inventory), typeof(ItemDrop.ItemData)])] private static class NoMove { static bool Prefix(Inventory __instance) => !SupplyInventory(__instance); }
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveItemToThis), [typeof(Inventory), typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int)])] private static class NoPositionMove { static bool Prefix(Inventory __instance, ref bool __result) { if (!SupplyInventory(__instance)) return true; __result = false; return false; } }
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveAll))] private static class NoMoveAll { static bool Prefix(Inventory __instance) => !SupplyInventory(__instance); }
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.StackAll))] private static class NoInventoryStack { static bool Prefix(Inventory __instance, ref int __result) { if (!SupplyInventory(__instance)) return true; __result = 0; return false; } }
    [HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.DropItem))] private static class NoDragDepositOrSwap
    {
        /// <summary>
        /// Refuses any drop onto a supply grid. A drag out of a supply grid is allowed only onto an
        /// empty slot, because swapping with an occupied slot would put the other item into the
        /// chest.
        /// </summary>
        static bool Prefix(InventoryGrid __instance, Inventory fromInventory, Vector2i pos, ref bool __result)
        {
            var target = __instance.GetInventory();
            if (!SupplyInventory(target))
            {
                if (!SupplyInventory(fromInventory) || target.GetItemAt(pos.x, pos.y) == null) return true;
            }
            __result = false; return false;
        }
    }
    [HarmonyPatch(typeof(Container), nameof(Container.GetHoverText))] private static class TemporaryText
    { static void Postfix(Container __instance, ref string __result) { if (__instance.GetComponent<RiftSupplyChest>() != null) __result += "\n" + L.Text("Take only. Unclaimed supplies vanish when this room retires."); } }
}
