/*
 * Hides a legacy rune chest's visual and physical parts while it sits inside the shared trader hub
 * and LegacyRuneChestPolicy allows it, and restores them otherwise. Update re-evaluates at most
 * every two seconds of unscaled time. It validates the networked record, derives legacy access
 * from the stored identity values and a canonical flag from use and UI state, then asks CanHide.
 * Hide snapshots each child renderer, collider and light with its enabled state before disabling
 * it, and Show replays that snapshot, so _hidden keeps the two paired. Any exception falls back to
 * Show.
 */
using System;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using PassiveTree;
using static PassiveTree.RuneChest;
using UnityEngine;
using Object = UnityEngine.Object;
namespace Beyond.Plugin.Integration;
internal sealed class LegacyRuneChestPresentation : MonoBehaviour
{
	/// <summary>
	/// Snapshot filled by Hide. Each entry pairs a part with the enabled state it had, so Show can
	/// leave a part off if it was already off. Null while the chest is not hidden.
	/// </summary>
	private (Renderer Renderer, bool Enabled)[] _renderers;

	private (Collider Collider, bool Enabled)[] _colliders;

	private (Light Light, bool Enabled)[] _lights;

	private float _next;

	private bool _hidden;

	/// <summary>
	/// The last warning that was logged. The same text is not logged twice in a row, and Hide
	/// clears it so a later condition logs again.
	/// </summary>
	private string _warning = "";

	/// <summary>
	/// Resolved once. Update checks the expected field types before any read, and throws into the
	/// fallback path if either field is absent or has a different type.
	/// </summary>
	private static readonly FieldInfo InventoryField = AccessTools.DeclaredField(typeof(Container), "m_inventory");

	private static readonly FieldInfo BusyField = AccessTools.DeclaredField(typeof(Store), "Busy");

	private void Update()
	{
		// _next starts at 0, so the first frame evaluates. After that there is one pass every 2
		// seconds: a pass at 10.0 skips frames until 12.0.
		if (!(Time.unscaledTime < _next))
		{
			_next = Time.unscaledTime + 2f;
			try
			{
				Container container = GetComponent<Container>();
				ZNetView view = GetComponent<ZNetView>();
				ZDO zdo = ((!(view != null) || !view.IsValid()) ? null : view.GetZDO());
				// A chest keeps or regains its presentation if ZDOMan does not track this exact
				// ZDO instance, or if it is not tagged runechest, not persistent or outside the
				// hub.
				if (container == null || zdo == null || ZNet.instance == null || ZDOMan.instance == null || ZDOMan.instance.GetZDO(zdo.m_uid) != zdo || !Pov6IslandServices.Matches(zdo, "runechest") || !zdo.Persistent || !global::Beyond.Plugin.World.SharedTraderHubSpace.Contains(zdo.GetPosition()))
				{
					Show();
					return;
				}
				int epoch = zdo.GetInt("mellarel.beyond.pov6.island.epoch");
				// The stored epoch is supplied for both epoch arguments.
				bool legacyAccess = Pov6IslandIdentityRules.NativePrivateCanonical(ZNet.instance.GetWorldUID(), epoch, epoch, zdo.GetInt("mellarel.beyond.pov6.island.identity.schema"), zdo.GetLong("mellarel.beyond.pov6.island.identity.world"), zdo.GetLong("mellarel.beyond.pov6.island.identity.user"), zdo.GetLong("mellarel.beyond.pov6.island.identity.id"));
				if ((object)InventoryField == null || InventoryField.FieldType != typeof(Inventory) || (object)BusyField == null || BusyField.FieldType != typeof(bool))
				{
					throw new InvalidOperationException("Native legacy chest property checks are unavailable; its original presentation is retained.");
				}
				Inventory inventory = InventoryField.GetValue(container) as Inventory;
				Store store = ((Component)container).GetComponent<Store>();
				// Canonical only when the ZDO and the container both report no use and the Store
				// exists and is not busy. The chest must also not be the active private runic
				// chest or anvil, nor the private chest shown while an InventoryGui instance
				// exists.
				bool canonical = zdo.GetInt(ZDOVars.s_inUse) == 0 && !container.IsInUse() && store != null && !(bool)BusyField.GetValue(store) && (object)PrivateRunicChest.Active != container && (object)PrivateBeyondAnvil.Active != container && ((Object)InventoryGui.instance == (Object)null || (object)PrivateRunicChest.Shown != container);
				// The policy receives the live item count, the serialized item byte length,
				// whether the item string and rune vault are empty, and the recovered flag. A null
				// inventory never hides.
				if (inventory != null && global::Beyond.Core.LegacyRuneChestPolicy.CanHide(legacyAccess, canonical, inventory.NrOfItems(), zdo.GetByteArray(ZDOVars.s_items)?.Length ?? 0, zdo.GetString(ZDOVars.s_items, "").Length == 0, zdo.GetString("pt.runevault.v1", "").Length == 0, zdo.GetBool("pt.runevault.recovered")))
				{
					_warning = "";
					Hide();
					return;
				}
				Show();
				// Logged only once per hide cycle, for the case where access and canonical state
				// both held but CanHide still refused.
				if (legacyAccess && canonical && _warning.Length == 0)
				{
					_warning = "Legacy personal rune chest contains native or unsupported property; original actor, property and presentation retained.";
					Debug.LogWarning((object)("Beyond: " + _warning));
				}
			}
			catch (Exception ex)
			{
				Show();
				string baseException = ex.GetBaseException().Message;
				if (_warning != baseException)
				{
					_warning = baseException;
					Debug.LogWarning((object)("Beyond legacy chest presentation retained: " + baseException));
				}
			}
		}
	}

	private void Hide()
	{
		if (_hidden)
		{
			return;
		}
		// includeInactive also gathers parts under inactive children, so their enabled flags are
		// recorded and cleared like the rest.
		_renderers = Array.ConvertAll(GetComponentsInChildren<Renderer>(includeInactive: true), (Renderer part) => (part, part.enabled));
		_colliders = Array.ConvertAll(GetComponentsInChildren<Collider>(includeInactive: true), (Collider part) => (part, part.enabled));
		_lights = Array.ConvertAll(GetComponentsInChildren<Light>(includeInactive: true), (Light part) => (part, part.enabled));
		(Renderer, bool)[] renderers = _renderers;
		for (int i = 0; i < renderers.Length; i++)
		{
			renderers[i].Item1.enabled = false;
		}
		(Collider, bool)[] colliders = _colliders;
		for (int i = 0; i < colliders.Length; i++)
		{
			colliders[i].Item1.enabled = false;
		}
		(Light, bool)[] lights = _lights;
		for (int i = 0; i < lights.Length; i++)
		{
			lights[i].Item1.enabled = false;
		}
		_hidden = true;
	}

	private void Show()
	{
		if (!_hidden)
		{
			return;
		}
		(Renderer, bool)[] renderers = _renderers;
		for (int i = 0; i < renderers.Length; i++)
		{
			var (renderer, enabled) = renderers[i];
			// A part destroyed while hidden compares equal to null through Unity's overloaded
			// operator and is skipped.
			if ((Object)renderer != (Object)null)
			{
				renderer.enabled = enabled;
			}
		}
		(Collider, bool)[] colliders = _colliders;
		for (int i = 0; i < colliders.Length; i++)
		{
			var (collider, enabled) = colliders[i];
			if ((Object)collider != (Object)null)
			{
				collider.enabled = enabled;
			}
		}
		(Light, bool)[] lights = _lights;
		for (int i = 0; i < lights.Length; i++)
		{
			var (light, enabled) = lights[i];
			if ((Object)light != (Object)null)
			{
				light.enabled = enabled;
			}
		}
		// Dropping the snapshot makes the next Hide record fresh states.
		_renderers = null;
		_colliders = null;
		_lights = null;
		_hidden = false;
	}

	private void OnDestroy()
	{
		// Puts back the recorded states when this component goes away; Show does nothing if
		// nothing is hidden.
		Show();
	}
}
