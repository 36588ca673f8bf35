/*
 * Every frame this decides whether a container object should be made invisible and
 * non-interactive, and switches its child renderers, colliders and lights to match. Refresh hides
 * the object only when it has a valid network record that the service check accepts, its inventory
 * is empty, and nothing uses or references it. In any other case, or on any exception, it restores
 * the object. Hide records each part's enabled flag on the first hide, and Show restores those
 * flags, with _hidden keeping the two calls paired. Disabling or destroying the component restores
 * visibility.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Beyond.Plugin.Integration;

internal sealed class PrivateAnvilAccessPresentation : MonoBehaviour
{
    /// <summary>
    /// Each child part with the enabled flag it had when hiding began; null while shown.
    /// </summary>
    private (Renderer Part, bool Enabled)[] _renderers;
    private (Collider Part, bool Enabled)[] _colliders;
    private (Light Part, bool Enabled)[] _lights;
    /// <summary>
    /// True from Hide until the next Show, so the recorded flags are not overwritten by
    /// already-disabled ones.
    /// </summary>
    private bool _hidden;
    /// <summary>
    /// Last logged exception message, so a failure repeating every frame logs only one warning.
    /// </summary>
    private string _warning = "";

    /// <summary>
    /// Private fields read by reflection; if they are missing or mistyped, Refresh throws and keeps
    /// the object shown.
    /// </summary>
    private static readonly FieldInfo InventoryField = AccessTools.DeclaredField(typeof(Container), "m_inventory");
    private static readonly FieldInfo BusyField = AccessTools.DeclaredField(typeof(PassiveTree.RunicCraft.Anvil.Store), "Busy");

    internal void Refresh()
    {
        try
        {
            var container = GetComponent<Container>();
            var netView = GetComponent<ZNetView>();
            var zdo = netView != null && netView.IsValid() ? netView.GetZDO() : null;
            if (container == null || zdo == null || !Pov6IslandServices.ObsoletePrivateAnvilAccessPresentation(zdo))
            {
                Show();
                return;
            }

            if (InventoryField?.FieldType != typeof(Inventory) || BusyField?.FieldType != typeof(bool))
            {
                throw new InvalidOperationException("Native obsolete anvil property checks are unavailable; its original presentation is retained.");
            }

            var inventory = InventoryField.GetValue(container) as Inventory;
            var store = container.GetComponent<PassiveTree.RunicCraft.Anvil.Store>();
            // Empty only if the container is not in use, its store exists and is not busy, no
            // workshop or chest is busy, and it is not active, shown or in a session.
            var emptyHost = !container.IsInUse() && store != null && !(bool)BusyField.GetValue(store) &&
                            !PrivateBeyondAnvil.Busy && !PrivateRunicChest.Busy &&
                            !ReferenceEquals(PrivateBeyondAnvil.Active, container) &&
                            !ReferenceEquals(PrivateRunicChest.Active, container) &&
                            !ReferenceEquals(PrivateBeyondAnvil.Shown, container) &&
                            !ReferenceEquals(PrivateRunicChest.Shown, container) &&
                            !PrivateRunicSession.Active(container);

            if (inventory == null || inventory.NrOfItems() != 0 || !emptyHost)
            {
                Show();
                return;
            }

            // Cleared so a later return of the same failure is logged again.
            _warning = "";
            Hide();
        }
        catch (Exception exception)
        {
            Show();
            var message = exception.GetBaseException().Message;
            if (_warning != message)
            {
                _warning = message;
                Debug.LogWarning("Beyond obsolete private workshop presentation retained: " + message);
            }
        }
    }

    private void Hide()
    {
        if (!_hidden)
        {
            // Flags are recorded only on the first hide, because a later capture would record
            // false and Show could then never re-enable the parts.
            _renderers = GetComponentsInChildren<Renderer>(true).Select(part => (part, part.enabled)).ToArray();
            _colliders = GetComponentsInChildren<Collider>(true).Select(part => (part, part.enabled)).ToArray();
            _lights = GetComponentsInChildren<Light>(true).Select(part => (part, part.enabled)).ToArray();
        }

        // Applied on every call, so parts that other code enables while hidden are switched off
        // again; destroyed parts are skipped.
        foreach (var (part, _) in _renderers) if (part != null) part.enabled = false;
        foreach (var (part, _) in _colliders) if (part != null) part.enabled = false;
        foreach (var (part, _) in _lights) if (part != null) part.enabled = false;
        _hidden = true;
    }

    private void Show()
    {
        // Nothing to restore when not hidden, since the arrays are null.
        if (!_hidden) return;
        foreach (var (part, enabled) in _renderers) if (part != null) part.enabled = enabled;
        foreach (var (part, enabled) in _colliders) if (part != null) part.enabled = enabled;
        foreach (var (part, enabled) in _lights) if (part != null) part.enabled = enabled;
        _renderers = null;
        _colliders = null;
        _lights = null;
        _hidden = false;
    }

    /// <summary>
    /// Re-evaluated each frame after Update.
    /// </summary>
    private void LateUpdate() => Refresh();
    private void OnDisable() => Show();
    private void OnDestroy() => Show();
}
