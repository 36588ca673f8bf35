/*
 * Swaps a tablet item drop's own colliders for a single box fitted to the tablet outline, and
 * restores the original colliders and rigidbody mass settings on release. Refresh adds the
 * component only to tablet items and syncs at once. After that, LateUpdate syncs every 0.5 s. Sync
 * rebuilds only when the rigidbody or the fractured state changes; otherwise it just keeps the
 * native colliders disabled. A failure releases everything, waits 3 s before retrying, and logs
 * each distinct message once. EmpoweredTabletShape supplies the box bounds and the tilt.
 */
using System.Collections.Generic;
using Beyond.Plugin.Integration;
using UnityEngine;

namespace Beyond.Plugin.World;

/// <summary>Gives every Tablet the same applied, bounded collision addition to the golden orb's stone shape.</summary>
internal sealed class EmpoweredTabletPhysics : MonoBehaviour {
    private ItemDrop _drop;
    private Rigidbody _body;
    private GameObject _root;
    private PhysicsMaterial _material;
    /// <summary>
    /// Each non-trigger collider on the body, with its original enabled flag, so Release can
    /// restore it exactly.
    /// </summary>
    private readonly List<(Collider Collider, bool Enabled)> _native = new();
    /// <summary>
    /// The body's own mass settings, captured before the box changes them.
    /// </summary>
    private Vector3 _center, _inertia;
    private Quaternion _inertiaRotation;
    private bool _fractured, _automaticCenter, _automaticInertia;
    private float _next;
    /// <summary>
    /// Holds the last failure message, and empty means no failure is pending. It suppresses
    /// repeated warnings and makes Refresh wait out the retry delay.
    /// </summary>
    private string _failure = "";

    internal static void Refresh(ItemDrop drop) {
        if (drop == null) return;
        EmpoweredTabletPhysics physics = drop.GetComponent<EmpoweredTabletPhysics>();
        // An existing component is kept even after the item stops being a tablet, so Sync can
        // release it.
        if (physics == null && !EmpoweredTabletItem.Is(drop.m_itemData)) return;
        try {
            physics ??= drop.gameObject.AddComponent<EmpoweredTabletPhysics>();
            physics._drop = drop;
            // While a failure's delay is running, Refresh does nothing. LateUpdate also waits,
            // because Fail pushed _next 3 s ahead.
            if (physics._failure.Length != 0 && Time.unscaledTime < physics._next) return;
            physics.SafeSync();
        } catch (System.Exception error) {
            // physics is null here only if AddComponent itself threw.
            if (physics != null) physics.Fail(error);
            else Debug.LogWarning("Beyond Tablet collision was unavailable; the native item was retained. "
                + error.GetBaseException().Message);
        }
    }

    private void LateUpdate() {
        if (Time.unscaledTime >= _next) { _next = Time.unscaledTime + 0.5f; SafeSync(); }
    }

    private void SafeSync() {
        try { Sync(); } catch (System.Exception error) { Fail(error); }
    }

    private void Fail(System.Exception error) {
        // A cleanup error is logged separately so it does not replace the original failure.
        try { Release(); } catch (System.Exception cleanup) {
            Debug.LogWarning("Beyond Tablet collision cleanup: " + cleanup.GetBaseException().Message);
        }
        _next = Time.unscaledTime + 3f;
        string message = error.GetBaseException().Message;
        // A repeated message is not logged again, but the retry is still delayed.
        if (_failure == message) return;
        _failure = message;
        Debug.LogWarning("Beyond Tablet collision setup failed; native physics retained. " + message);
    }

    private void Sync() {
        _drop ??= GetComponent<ItemDrop>();
        // Release restores the native physics once the item is no longer a tablet.
        if (_drop == null || !EmpoweredTabletItem.Is(_drop.m_itemData)) { Release(); return; }
        Rigidbody body = _drop.GetComponent<Rigidbody>();
        // Without a rigidbody, the current state is left as it is.
        if (body == null) return;
        bool fractured = EmpoweredTabletItem.UsesFracturedArtwork(_drop.m_itemData);
        // This fast path re-disables the recorded native colliders each pass, so they stay off if
        // anything enables them again.
        if (_root != null && _body == body && _fractured == fractured) { HideNative(); return; }

        // Releasing first means the captured values are the body's own, not ones computed from an
        // earlier box.
        Release();
        _center = body.centerOfMass;
        _inertia = body.inertiaTensor;
        _inertiaRotation = body.inertiaTensorRotation;
        _automaticCenter = body.automaticCenterOfMass;
        _automaticInertia = body.automaticInertiaTensor;
        _body = body;
        _fractured = fractured;

        int layer = gameObject.layer;
        foreach (Collider collider in _drop.GetComponentsInChildren<Collider>(true)) {
            // Only solid colliders attached to this body are recorded, and triggers are left
            // alone. The layer comes from the last enabled native collider, or from the object's
            // own layer if none is enabled.
            if (collider.isTrigger || collider.attachedRigidbody != body) continue;
            _native.Add((collider, collider.enabled));
            if (collider.enabled) layer = collider.gameObject.layer;
        }

        _root = new GameObject("Beyond Tablet collision") { hideFlags = HideFlags.DontSave, layer = layer };
        // Stays inactive while it is positioned and fitted.
        _root.SetActive(false);
        EmpoweredTabletShape.Place(_root.transform, transform, fractured);
        Bounds bounds = EmpoweredTabletShape.Bounds(fractured);
        BoxCollider box = _root.AddComponent<BoxCollider>();
        box.center = bounds.center;
        box.size = bounds.size;
        box.contactOffset = 0.002f;
        _material = new PhysicsMaterial("Beyond Tablet stone contact") {
            hideFlags = HideFlags.DontSave, staticFriction = 0.7f, dynamicFriction = 0.6f,
            bounciness = 0f, frictionCombine = PhysicsMaterialCombine.Average, bounceCombine = PhysicsMaterialCombine.Minimum,
        };
        box.sharedMaterial = _material;
        HideNative();
        _root.SetActive(true);
        // Recomputes the center of mass and inertia now that the box is the only active collider.
        body.ResetCenterOfMass();
        body.ResetInertiaTensor();
        // A successful build clears the failure, so later failures are logged again.
        _failure = "";
    }

    private void HideNative() {
        foreach (var item in _native) if (item.Collider != null) item.Collider.enabled = false;
    }

    private void Release() {
        // Deactivated before the deferred Destroy so the box stops colliding immediately.
        if (_root != null) { _root.SetActive(false); Object.Destroy(_root); _root = null; }
        foreach (var item in _native) if (item.Collider != null) item.Collider.enabled = item.Enabled;
        _native.Clear();
        if (_body != null) {
            _body.centerOfMass = _center;
            _body.inertiaTensor = _inertia;
            _body.inertiaTensorRotation = _inertiaRotation;
            _body.automaticCenterOfMass = _automaticCenter;
            _body.automaticInertiaTensor = _automaticInertia;
            _body = null;
        }
        if (_material != null) { Object.Destroy(_material); _material = null; }
    }

    /// <summary>
    /// Disabling or destroying the component always hands physics back to the native setup.
    /// </summary>
    private void OnDisable() => Release();
    private void OnDestroy() => Release();
}

internal static class EmpoweredTabletShape {
    internal static Vector3 Size(bool fractured) => fractured
        ? new Vector3(0.36f, 0.46f, 0.075f) : new Vector3(0.32f, 0.42f, 0.06f);
    /// <summary>
    /// Points are in normalized units, with x around ±0.5 and y from 0 to 1, and are later scaled
    /// by Size.
    /// </summary>
    internal static Vector2[] Outline(bool fractured) => fractured
        ? [new(-0.44f, .02f), new(.30f, 0), new(.5f, .2f), new(.44f, .56f), new(.5f, .82f), new(.23f, 1),
            new(-.25f, .95f), new(-.49f, .73f), new(-.4f, .55f), new(-.51f, .32f)]
        : [new(-0.43f, .02f), new(.33f, 0), new(.5f, .16f), new(.46f, .78f), new(.25f, 1),
            new(-.28f, .96f), new(-.52f, .68f), new(-.5f, .2f)];

    internal static Bounds Bounds(bool fractured) {
        Vector3 size = Size(fractured);
        // Starts with zero x/y extent and a depth of size.z, so the outline sets the x/y extent.
        // For the intact tablet with Size (0.32, 0.42, 0.06), the result is x from −0.1664 to
        // 0.16, y from 0 to 0.42, and z from −0.03 to 0.03.
        Bounds bounds = new(new Vector3(0f, size.y * .5f, 0f), new Vector3(0f, 0f, size.z));
        foreach (Vector2 point in Outline(fractured)) bounds.Encapsulate(new Vector3(point.x * size.x, point.y * size.y, 0f));
        return bounds;
    }

    internal static void Place(UnityEngine.Transform child, UnityEngine.Transform parent, bool fractured) {
        // The tilt differs between the intact and fractured shapes. Setting localPosition to
        // rotation × −center moves the rotated box's center onto the parent's origin.
        Quaternion rotation = Quaternion.Euler(64f, 0f, fractured ? -8f : 7f);
        child.SetParent(parent, false);
        child.localRotation = rotation;
        child.localPosition = rotation * -Bounds(fractured).center;
    }
}
