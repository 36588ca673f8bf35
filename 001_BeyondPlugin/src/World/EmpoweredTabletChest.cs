/*
 * Presents an unsaved, interactable treasure chest that borrows the registered rift supply chest
 * prefab's look. Prepare caches that prefab in a static field. Each constructor then builds an
 * inactive root on the "piece" layer and, except when headless, copies the prefab's level-zero
 * meshes. It adds a box collider sized from the placement bounds and an interaction component
 * wired to the callback, then activates the root. Dispose clears the callback before destroying
 * the root.
 */
using System;
using Beyond.Plugin.Integration;
using UnityEngine;

namespace Beyond.Plugin.World;

internal sealed class EmpoweredTabletChest : IDisposable {
    /// <summary>
    /// Shared by all instances and set only by Prepare.
    /// </summary>
    private static GameObject _source;
    private GameObject _root;
    private EmpoweredTabletChestInteraction _interaction;

    /// <summary>
    /// Reports zero after Dispose.
    /// </summary>
    internal Vector3 Position => _root != null ? _root.transform.position : Vector3.zero;
    internal static Bounds PlacementBounds => RiftSupplyChest.PlacementBounds;
    /// <summary>
    /// A reference comparison: if the scene's registered prefab is replaced, Ready stays false
    /// until Prepare runs again.
    /// </summary>
    internal static bool Ready => RiftSupplyChest.Ready && _source != null && ZNetScene.instance != null
        && ZNetScene.instance.GetPrefab("Beyond_RiftSupplyChest".GetStableHashCode()) == _source;

    internal static void Prepare() {
        RiftSupplyChest.Prepare();
        _source = ZNetScene.instance.GetPrefab("Beyond_RiftSupplyChest".GetStableHashCode());
        if (!Ready) throw new InvalidOperationException("The native Tablet treasure chest appearance is unavailable.");
    }

    internal EmpoweredTabletChest(Vector3 position, float yaw, Action interact) {
        // One finite test on sqrMagnitude rejects NaN or infinite coordinates, because NaN
        // propagates and infinity squares to infinity.
        if (!Ready || interact == null || !float.IsFinite(position.sqrMagnitude) || !float.IsFinite(yaw))
            throw new InvalidOperationException("Tablet treasure presentation requires prepared native chest art.");
        try {
            int layer = LayerMask.NameToLayer("piece");
            if (layer < 0) throw new InvalidOperationException("The native chest interaction layer is unavailable.");
            _root = new GameObject("Beyond unsaved Empowered Rift treasure");
            // Built inactive. On any failure, the catch runs Dispose, which destroys the partial
            // root.
            _root.SetActive(false);
            _root.transform.SetPositionAndRotation(position, Quaternion.Euler(0f, yaw, 0f));
            _root.layer = layer;
            // Headless runs get only the collider and the interaction, with no visible meshes.
            if (!ServerPresentation.Headless) CopyMeshes(_source, _root.transform);
            Bounds bounds = PlacementBounds;
            BoxCollider collider = _root.AddComponent<BoxCollider>();
            collider.center = bounds.center;
            collider.size = bounds.size;
            collider.contactOffset = 0.005f;
            _interaction = _root.AddComponent<EmpoweredTabletChestInteraction>();
            _interaction.Initialize(interact);
            _root.SetActive(true);
        } catch {
            Dispose();
            throw;
        }
    }

    /// <summary>
    /// Renderers that belong to no LOD group are always copied, while LOD renderers are copied only
    /// from level 0. No LODGroup is recreated, so only the most detailed level appears. Meshes and
    /// materials are shared, not duplicated.
    /// </summary>
    private static void CopyMeshes(GameObject source, UnityEngine.Transform parent) {
        var allLods = new System.Collections.Generic.HashSet<Renderer>();
        var allowedLods = new System.Collections.Generic.HashSet<Renderer>();
        foreach (LODGroup group in source.GetComponentsInChildren<LODGroup>(true)) {
            var levels = group.GetLODs();
            for (int i = 0; i < levels.Length; i++)
                foreach (Renderer item in levels[i].renderers) {
                    if (item == null) continue;
                    allLods.Add(item);
                    if (i == 0) allowedLods.Add(item);
                }
        }
        int nodes = 0, meshes = 0;
        void Copy(UnityEngine.Transform from, UnityEngine.Transform target, bool isRoot) {
            // The 128-node and 32-mesh caps throw, and the constructor's catch then disposes
            // whatever was already copied.
            if (++nodes > 128) throw new InvalidOperationException("Native chest art exceeds its bounded hierarchy.");
            // The source root is not duplicated: its own mesh goes directly onto the parent.
            if (!isRoot) {
                GameObject child = new(from.name);
                child.transform.SetParent(target, false);
                child.transform.localPosition = from.localPosition;
                child.transform.localRotation = from.localRotation;
                child.transform.localScale = from.localScale;
                // Preserves each node's own active flag, so children that were hidden stay hidden.
                child.SetActive(from.gameObject.activeSelf);
                target = child.transform;
            }
            MeshFilter filter = from.GetComponent<MeshFilter>();
            MeshRenderer renderer = from.GetComponent<MeshRenderer>();
            if (filter?.sharedMesh != null && renderer != null && (!allLods.Contains(renderer) || allowedLods.Contains(renderer))) {
                if (++meshes > 32) throw new InvalidOperationException("Native chest art exceeds its bounded mesh count.");
                target.gameObject.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
                Renderer copy = target.gameObject.AddComponent<MeshRenderer>();
                copy.sharedMaterials = renderer.sharedMaterials;
                copy.shadowCastingMode = renderer.shadowCastingMode;
                copy.receiveShadows = renderer.receiveShadows;
            }
            for (int i = 0; i < from.childCount; i++) Copy(from.GetChild(i), target, false);
        }
        Copy(source.transform, parent, true);
        // A prefab that yields no copyable mesh counts as a failure rather than an invisible
        // chest.
        if (meshes == 0) throw new InvalidOperationException("The native chest has no supported static appearance.");
    }

    internal void SetClaimed(bool claimed) {
        if (_interaction != null) _interaction.Claimed = claimed;
    }

    internal void SetVisible(bool visible) {
        if (_root != null) _root.SetActive(visible);
    }

    public void Dispose() {
        // Clearing the callback first makes the interaction refuse use until the deferred Destroy
        // removes it.
        if (_interaction != null) _interaction.Initialize(null);
        if (_root != null) UnityEngine.Object.Destroy(_root);
        _root = null;
        _interaction = null;
    }
}

/// <summary>
/// Hover text and use handling for the chest. It never sets Claimed itself; that happens only
/// through SetClaimed.
/// </summary>
internal sealed class EmpoweredTabletChestInteraction : MonoBehaviour, Hoverable, Interactable {
    private Action _interact;
    internal bool Claimed { get; set; }

    internal void Initialize(Action interact) => _interact = interact;

    public string GetHoverName() => L.Resolve("Empowered Rift treasure");
    /// <summary>
    /// Only the unclaimed text carries the $KEY_Use prompt, so only that text is passed through
    /// Localize.
    /// </summary>
    public string GetHoverText() => Claimed
        ? L.Resolve("Empowered Rift treasure (opened)")
        : Localization.instance.Localize(
            L.Resolve("Empowered Rift treasure") + "\n[<color=yellow><b>$KEY_Use</b></color>] " + L.Resolve("Open"));
    public float GetHoverOffset() => 0f;
    public bool Interact(Humanoid user, bool hold, bool alt) {
        // Returns true only when the callback actually runs. It rejects held presses, users other
        // than the local player, an already-claimed chest, and a cleared callback.
        if (hold || Claimed || user != Player.m_localPlayer || _interact == null) return false;
        _interact();
        return true;
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
