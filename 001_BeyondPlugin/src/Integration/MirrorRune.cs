/*
 * Adds a mirroring rune that reuses the PT_GreatRuneOfFate prefab and is told apart by a
 * custom-data marker. Register checks reflected Identify internals, loads an embedded icon and
 * builds renamed shared data; Tick retries it every two seconds until it succeeds. Decorate places
 * that shared data on marked items when they are cloned, drawn, added to an inventory or hovered.
 * When Identify has the rune armed, SelectTarget takes over the next inventory click, validates it
 * and passes it to MirrorTransaction.Use. _handledSelection makes the native rune-target prefix
 * skip that same click.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using HarmonyLib;
using PassiveTree;
using Splatform;
using UnityEngine;

namespace Beyond.Plugin.Integration;

internal static class MirrorRune
{
	internal const string CarrierId = "PT_GreatRuneOfFate";
	internal const string Marker = "mellarel.beyond.mirroring";
	internal const string DisplayName = "Rune of Mirroring";
	internal const string Action =
		"Creates an exact copy of an item, including potential, affixes and their rolls, sockets and their contents. Works with unique and corrupted items. Consumes one rune. Both items can be mirrored again without limit.";
	internal const string Flavor = "One truth. Another reflection.";

	/// <summary>
	/// Invoked on the carrier's shared data, so renaming the shallow copy leaves the prefab's own
	/// name and description unchanged.
	/// </summary>
	private static readonly MethodInfo CopyShared = typeof(object).GetMethod(
		"MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic)!;
	/// <summary>
	/// Register accepts these reflected members only after checking their field and return types.
	/// </summary>
	private static readonly FieldInfo? ArmedField =
		typeof(Identify).GetField("armed", BindingFlags.NonPublic | BindingFlags.Static);
	private static readonly MethodInfo? Cancel =
		typeof(Identify).GetMethod("CancelRune", BindingFlags.NonPublic | BindingFlags.Static);
	private static readonly MethodInfo? MarkHandled =
		typeof(Identify).GetMethod("MarkHandled", BindingFlags.NonPublic | BindingFlags.Static);

	/// <summary>
	/// Shown by RequireReady; it is set from the last Register exception and cleared on success.
	/// </summary>
	private static string _failure = "Rune of Mirroring is still preparing.";
	/// <summary>
	/// Holds the click being handled by SelectTarget; its Finalizer restores the outer value, so
	/// nested calls see their own selection.
	/// </summary>
	private static HandledSelection? _handledSelection;
	private static Sprite? _icon;
	private static ItemDrop.ItemData.SharedData? _display;
	private static bool _ready;
	private static float _retryAfter;

	private readonly struct HandledSelection
	{
		internal readonly InventoryGui Gui;
		internal readonly InventoryGrid Grid;
		internal readonly ItemDrop.ItemData Item;

		internal HandledSelection(InventoryGui gui, InventoryGrid grid, ItemDrop.ItemData item)
			=> (Gui, Grid, Item) = (gui, grid, item);
	}

	internal static bool Is(ItemDrop.ItemData? item)
		=> item?.m_dropPrefab != null && item.m_dropPrefab.name == CarrierId
			&& item.m_customData != null && item.m_customData.ContainsKey(Marker);

	/// <summary>
	/// Is matches any marker value, so patches still intercept carriers whose value is not "1", but
	/// only "1" can be used.
	/// </summary>
	internal static bool IsSupported(ItemDrop.ItemData? item)
		=> Is(item) && item!.m_customData[Marker] == "1";

	internal static bool IsRune(ItemDrop.ItemData? item) => IsSupported(item);

	internal static void Register()
	{
		// Idempotent: once ready, later calls do nothing.
		if (_ready) return;
		try
		{
			Pov6Compatibility.Require(DisplayName);
			if (ArmedField?.FieldType != typeof(ItemDrop.ItemData) || Cancel?.ReturnType != typeof(void)
				|| MarkHandled?.ReturnType != typeof(void))
			{
				throw new MissingMethodException("PoV inventory rune controls changed.");
			}
			ItemDrop.ItemData? carrier = ObjectDB.instance?.GetItemPrefab(CarrierId)
				?.GetComponent<ItemDrop>()?.m_itemData;
			// With ObjectDB not yet loaded, this returns without recording a failure, and Tick
			// retries later.
			if (carrier?.m_shared == null) return;
			if (_icon == null)
			{
				using Stream manifest = typeof(MirrorRune).Assembly.GetManifestResourceStream(
					"Beyond.Mirroring.Icon.png") ?? throw new InvalidOperationException("Rune of Mirroring icon is missing.");
				using MemoryStream bytes = new();
				manifest.CopyTo(bytes);
				// The 2x2 size is a placeholder; LoadImage resizes the texture to the decoded
				// image.
				Texture2D texture = new(2, 2, TextureFormat.RGBA32, false) { name = "Beyond_Mirror_Icon" };
				if (!ImageConversion.LoadImage(texture, bytes.ToArray(), true))
				{
					UnityEngine.Object.Destroy(texture);
					throw new InvalidOperationException("Rune icon could not be decoded.");
				}
				texture.filterMode = FilterMode.Bilinear;
				_icon = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new(.5f, .5f), 100);
				_icon.name = "Beyond_Mirror_Icon";
				// The cached sprite and texture must outlive scene loads because the icon is never
				// rebuilt once set.
				UnityEngine.Object.DontDestroyOnLoad(texture);
				UnityEngine.Object.DontDestroyOnLoad(_icon);
			}
			_display = (ItemDrop.ItemData.SharedData)CopyShared.Invoke(carrier.m_shared, null);
			_display.m_name = L.Text(DisplayName);
			_display.m_description = L.Text(Flavor);
			// A fresh array replaces the shallow-copied one, so the carrier's icon array is
			// untouched.
			_display.m_icons = new[] { _icon };
			_ready = true;
			_failure = "";
		}
		catch (Exception error)
		{
			_ready = false;
			// GetBaseException unwraps failures raised inside reflected invocations.
			_failure = error.GetBaseException().Message;
		}
	}

	internal static void RequireReady()
	{
		// The prefab lookup fails readiness whenever ObjectDB is missing or lacks the carrier,
		// even after a successful Register.
		if (!_ready || _display == null || _icon == null
			|| ObjectDB.instance?.GetItemPrefab(CarrierId) == null)
		{
			throw new InvalidOperationException(
				_failure.Length > 0 ? _failure : "Rune of Mirroring is unavailable.");
		}
	}

	internal static ItemDrop.ItemData Create()
	{
		RequireReady();
		GameObject prefab = ObjectDB.instance.GetItemPrefab(CarrierId);
		// When Clone returns, the template has no marker yet, so the Clone postfix cannot decorate
		// it; the explicit Decorate after marking is what applies the display data.
		ItemDrop.ItemData rune = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
		rune.m_dropPrefab = prefab;
		rune.m_stack = 1;
		// Copying into a new dictionary keeps the marker off the prefab template's custom data.
		rune.m_customData = new Dictionary<string, string>(rune.m_customData, StringComparer.Ordinal) { [Marker] = "1" };
		Decorate(rune);
		return rune;
	}

	internal static void Tick()
	{
		if (!_ready && Time.unscaledTime >= _retryAfter)
		{
			// Unscaled time keeps retries at one every two seconds, whatever the game's time
			// scale.
			_retryAfter = Time.unscaledTime + 2;
			Register();
		}
	}

	private static void Decorate(ItemDrop.ItemData? item)
	{
		// All marked items share the single _display instance.
		if (Is(item) && _display != null) item!.m_shared = _display;
	}

	private static ItemDrop.ItemData? Armed => ArmedField?.GetValue(null) as ItemDrop.ItemData;

	private static void Tell(Player? player, string message)
	{
		if (player != null)
			player.Message(MessageHud.MessageType.Center, L.Resolve(message), 0, null);
	}

	[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UseItem))]
	private static class UseFromHotbar
	{
		/// <summary>
		/// Blocks native use for any humanoid holding a marked carrier; only the local player gets
		/// the hint.
		/// </summary>
		[HarmonyPriority(1000)]
		private static bool Prefix(Humanoid __instance, Inventory inventory, ItemDrop.ItemData item)
		{
			if (!Is(item)) return true;
			if (ReferenceEquals(__instance, Player.m_localPlayer))
				Tell(Player.m_localPlayer, L.Text("Open your inventory and right-click the Rune of Mirroring."));
			return false;
		}
	}

	[HarmonyPatch(typeof(InventoryGui), "OnSelectedItem")]
	private static class SelectTarget
	{
		[HarmonyPriority(1000)]
		private static bool Prefix(InventoryGui __instance, InventoryGrid grid, ItemDrop.ItemData item,
			out HandledSelection? __state)
		{
			// The outer selection is saved in __state and restored by the Finalizer.
			__state = _handledSelection;
			_handledSelection = null;
			ItemDrop.ItemData? rune = Armed;
			if (!Is(rune)) return true;
			// Recorded before any return, so the native target prefix also skips this exact click.
			_handledSelection = new(__instance, grid, item);
			try
			{
				// Marking handled and canceling come first, so the rune is disarmed whatever the
				// checks below decide.
				MarkHandled!.Invoke(null, null);
				Cancel!.Invoke(null, null);
				RequireReady();
				Player? player = Player.m_localPlayer;
				// Clicking empty space or the rune itself ends silently.
				if (player == null || item == null || ReferenceEquals(item, rune)) return false;
				if (!IsSupported(rune) || rune!.m_stack < 1 || player.IsDead() || player.IsTeleporting())
				{
					Tell(player, L.Text("This rune cannot be used right now.")); return false;
				}
				Inventory inventory = player.GetInventory();
				if (grid == null || !ReferenceEquals(grid.GetInventory(), inventory)
					|| !inventory.ContainsItem(rune) || !inventory.ContainsItem(item))
				{
					Tell(player, L.Text("Select an item in your own inventory.")); return false;
				}
				if (!MirrorItemFactory.CanMirror(item, out string reason))
				{
					Tell(player, reason); return false;
				}
				// While a popup is open the click is dropped, and the rune stays disarmed.
				if (UnifiedPopup.IsVisible()) return false;
				MirrorTransaction.Use(player, inventory, rune, item);
				return false;
			}
			catch (Exception error)
			{
				// Cancel runs again here because the exception may have come before or during the
				// first call.
				Cancel?.Invoke(null, null);
				Tell(Player.m_localPlayer, L.Format("Mirror selection was canceled: {0}", error.GetBaseException().Message));
				return false;
			}
		}

		/// <summary>
		/// Runs even when the prefix throws, and passes the exception through unchanged.
		/// </summary>
		private static Exception? Finalizer(Exception? __exception, HandledSelection? __state)
		{
			_handledSelection = __state;
			return __exception;
		}
	}

	[HarmonyPatch]
	private static class NoNativeFateAfterMirroring
	{
		private static MethodBase TargetMethod()
			=> Pov6Compatibility.StaticMethod(typeof(Identify).GetNestedType(
				"RuneTarget", BindingFlags.NonPublic)
				?? throw new MissingMemberException(typeof(Identify).FullName, "RuneTarget"),
				"Prefix", typeof(bool), new[] { typeof(InventoryGui), typeof(InventoryGrid), typeof(ItemDrop.ItemData) });

		/// <summary>
		/// Skips the native prefix, forcing false, only when all three arguments are the same
		/// objects SelectTarget recorded.
		/// </summary>
		private static bool Prefix(InventoryGui __0, InventoryGrid __1, ItemDrop.ItemData __2, ref bool __result)
		{
			HandledSelection? state = _handledSelection;
			if (state is not { } selection || !ReferenceEquals(selection.Gui, __0)
				|| !ReferenceEquals(selection.Grid, __1) || !ReferenceEquals(selection.Item, __2))
			{
				return true;
			}
			__result = false;
			return false;
		}
	}

	[HarmonyPatch(typeof(Identify), nameof(Identify.CanTarget))]
	private static class TargetDimming
	{
		private static bool Prefix(ItemDrop.ItemData rune, ItemDrop.ItemData item, ref bool __result)
		{
			if (!Is(rune)) return true;
			// A marked carrier targets only items that pass CanMirror and are not the rune itself.
			__result = IsSupported(rune) && !ReferenceEquals(item, rune)
				&& MirrorItemFactory.CanMirror(item, out _);
			return false;
		}
	}

	[HarmonyPatch(typeof(Runes), nameof(Runes.ActionOf))]
	private static class NativeAction
	{
		private static bool Prefix(ItemDrop.ItemData it, ref string __result)
		{
			if (!Is(it)) return true;
			// Decorating here gives marked items the renamed display data before their action text
			// is shown.
			Decorate(it);
			__result = L.Text(Action);
			return false;
		}
	}

	[HarmonyPatch(typeof(RuneChest), nameof(RuneChest.Currency))]
	private static class NoPrefabOnlyVault
	{
		private static bool Prefix(ItemDrop.ItemData it, ref bool __result)
		{
			if (!Is(it)) return true;
			// Marked carriers never count as RuneChest currency, even though they share the
			// carrier prefab.
			__result = false;
			return false;
		}
	}

	[HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.Clone))]
	private static class ClonedDisplay
	{
		/// <summary>
		/// Copies of marked items get the display data back after cloning.
		/// </summary>
		private static void Postfix(ItemDrop.ItemData __result) => Decorate(__result);
	}

	[HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetIcon))]
	private static class IconDisplay
	{
		private static void Prefix(ItemDrop.ItemData __instance) => Decorate(__instance);
	}

	[HarmonyPatch]
	private static class IncomingDisplay
	{
		private static IEnumerable<MethodBase> TargetMethods()
		{
			// Covers every AddItem and CanAddItem overload whose first parameter is item data.
			foreach (MethodInfo method in typeof(Inventory).GetMethods(
				BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
			{
				if ((method.Name == nameof(Inventory.AddItem)
					|| method.Name == nameof(Inventory.CanAddItem))
					&& method.GetParameters() is { Length: > 0 } parameters
					&& parameters[0].ParameterType == typeof(ItemDrop.ItemData)) yield return method;
			}
		}

		/// <summary>
		/// Priority 1100 runs before Harmony prefixes at lower priority, such as this class's
		/// 1000-priority prefixes.
		/// </summary>
		[HarmonyPriority(1100)]
		private static void Prefix(ItemDrop.ItemData __0) => Decorate(__0);
	}

	[HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.GetHoverName))]
	private static class LooseDisplay
	{
		/// <summary>
		/// Dropped items in the world are decorated before their hover name is built.
		/// </summary>
		private static void Prefix(ItemDrop __instance) => Decorate(__instance.m_itemData);
	}
}
