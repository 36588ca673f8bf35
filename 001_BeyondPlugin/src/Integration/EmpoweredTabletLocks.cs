/*
 * Stops reserved tablet items from leaving the local player's inventory by adding high-priority
 * Harmony prefixes to inventory removal, transfer and drop methods. Those prefixes skip the
 * original call and report false when Blocked holds. A thread-static exemption, opened with
 * AllowConsumption, lets one exact item through. Other prefixes stop reserved items from being
 * picked as targets by the plugin's own selection modes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;

namespace Beyond.Plugin.Integration;

internal static class EmpoweredTabletLocks
{
	/// <summary>
	/// Per-thread exemption; changed only by RemovalScope.
	/// </summary>
	[ThreadStatic]
	private static ItemDrop.ItemData _consuming;
	/// <summary>
	/// Reads the private loading flag so nothing is blocked while the player loads.
	/// </summary>
	private static readonly AccessTools.FieldRef<Player, bool> Loading =
		AccessTools.FieldRefAccess<Player, bool>("m_isLoading");

	/// <summary>
	/// Dispose the returned scope once the intended removal is done; until then, Blocked ignores
	/// this exact item reference.
	/// </summary>
	internal static IDisposable AllowConsumption(ItemDrop.ItemData item) => new RemovalScope(item);

	private static bool LocalAlive(Inventory inventory)
	{
		var player = Player.m_localPlayer;
		return player != null && !player.IsDead() && !Loading(player) && ReferenceEquals(inventory, player.GetInventory());
	}

	/// <summary>
	/// Blocks only a non-null reserved item in the inventory of a live, loaded local player, unless
	/// it is the exempted reference.
	/// </summary>
	private static bool Blocked(Inventory inventory, ItemDrop.ItemData item) =>
		item != null && LocalAlive(inventory) && !ReferenceEquals(item, _consuming) &&
		EmpoweredTabletItem.Reserved(item);

	private sealed class RemovalScope : IDisposable
	{
		private readonly ItemDrop.ItemData _previous;
		private bool _disposed;

		internal RemovalScope(ItemDrop.ItemData item)
		{
			// Saving the outer exemption lets nested scopes unwind; disposing them out of order
			// restores the wrong item.
			_previous = _consuming;
			_consuming = item;
		}

		public void Dispose()
		{
			// A repeat Dispose does nothing, so it cannot undo a newer scope.
			if (_disposed)
			{
				return;
			}
			_disposed = true;
			_consuming = _previous;
		}
	}

	[HarmonyPatch]
	private static class ExactRemoval
	{
		/// <summary>
		/// Matches each public RemoveItem or RemoveOneItem overload that returns bool and takes an
		/// item first; __0 binds that first argument by position.
		/// </summary>
		private static IEnumerable<MethodBase> TargetMethods()
		{
			return typeof(Inventory).GetMethods(BindingFlags.Instance | BindingFlags.Public)
				.Where(method => (method.Name == "RemoveItem" || method.Name == "RemoveOneItem") &&
					method.ReturnType == typeof(bool) && method.GetParameters().Length != 0 &&
					method.GetParameters()[0].ParameterType == typeof(ItemDrop.ItemData));
		}

		[HarmonyPriority(2000)]
		private static bool Prefix(Inventory __instance, ItemDrop.ItemData __0, ref bool __result)
		{
			if (!Blocked(__instance, __0))
			{
				return true;
			}
			// Skipping the original and returning false tells callers nothing was removed.
			__result = false;
			return false;
		}
	}

	[HarmonyPatch(typeof(Inventory), "RemoveItem", new[] { typeof(int) })]
	private static class ExactIndexRemoval
	{
		[HarmonyPriority(2000)]
		private static bool Prefix(Inventory __instance, int index, ref bool __result)
		{
			var items = __instance.GetAllItems();
			// Indices out of range go to the original unchanged.
			if (index < 0 || index >= items.Count || !Blocked(__instance, items[index]))
			{
				return true;
			}
			__result = false;
			return false;
		}
	}

	[HarmonyPatch(typeof(Inventory), "MoveItemToThis", new[] { typeof(Inventory), typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int) })]
	private static class ExactTransfer
	{
		[HarmonyPriority(2000)]
		private static bool Prefix(Inventory __instance, Inventory fromInventory, ItemDrop.ItemData item, ref bool __result)
		{
			// Moves inside one inventory keep the item, so they are allowed.
			if (ReferenceEquals(__instance, fromInventory) || !Blocked(fromInventory, item))
			{
				return true;
			}
			__result = false;
			return false;
		}
	}

	[HarmonyPatch(typeof(Inventory), "MoveItemToThis", new[] { typeof(Inventory), typeof(ItemDrop.ItemData) })]
	private static class ExactWholeTransfer
	{
		[HarmonyPriority(2000)]
		private static bool Prefix(Inventory __instance, Inventory fromInventory, ItemDrop.ItemData item) =>
			ReferenceEquals(__instance, fromInventory) || !Blocked(fromInventory, item);
	}

	[HarmonyPatch(typeof(Humanoid), "DropItem")]
	private static class ExactDrop
	{
		[HarmonyPriority(2000)]
		private static bool Prefix(Humanoid __instance, Inventory inventory, ItemDrop.ItemData item, ref bool __result)
		{
			// Only drops made by the local player are checked.
			if (__instance != Player.m_localPlayer || !Blocked(inventory, item))
			{
				return true;
			}
			__result = false;
			return false;
		}
	}

	[HarmonyPatch(typeof(InventoryGui), "OnSelectedItem")]
	private static class ExactArmedTarget
	{
		[HarmonyPriority(2100)]
		private static bool Prefix(ItemDrop.ItemData item) =>
			!PassiveTree.Identify.Armed || !EmpoweredTabletItem.Reserved(item);
	}

	[HarmonyPatch]
	private static class ExactNativeModes
	{
		private static IEnumerable<MethodBase> TargetMethods()
		{
			var assembly = typeof(PassiveTree.Identify).Assembly;
			foreach (var method in new[]
			{
				("PassiveTree.Identify", "RuneTarget"),
				("PassiveTree.Identify", "RuneRightClick"),
				("PassiveTree.UI.EnchantWindow", "Select"),
				("PassiveTree.UI.TrashMode", "InventoryGui_OnSelectedItem"),
			})
			{
				// Passing true makes GetType throw if an outer type is missing.
				var type = assembly.GetType(method.Item1, true).GetNestedType(method.Item2, BindingFlags.NonPublic);
				yield return AccessTools.DeclaredMethod(type, "Prefix");
			}
		}

		[HarmonyPriority(3000)]
		private static bool Prefix(object[] __args, ref bool __result)
		{
			// Any item argument that is reserved skips the target prefix with a false result.
			if (!__args.OfType<ItemDrop.ItemData>().Any(EmpoweredTabletItem.Reserved))
			{
				return true;
			}
			__result = false;
			return false;
		}
	}
}
