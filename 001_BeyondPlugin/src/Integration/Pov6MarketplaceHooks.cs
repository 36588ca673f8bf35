/*
 * Redirects the trader tagged with island service hallvard away from the native merchant logic
 * using Harmony patches. Its hover name and prompt are replaced, the native renewal interaction
 * and hover patches are suppressed for it, and opening its StoreGui routes to
 * Pov6IslandServices.Open instead. The routing remembers the blocked GUI in _blockedShow so the
 * native OnShow postfix can tell that Show was cancelled. SayRefusal lets other code make that
 * trader speak through the native Say method.
 */
using System;
using System.Reflection;
using HarmonyLib;
using PassiveTree.Encounters;
using UnityEngine;
using Object = UnityEngine.Object;
namespace Beyond.Plugin.Integration;
internal static class Pov6MarketplaceHooks
{
	/// <summary>
	/// Non-null only during a routed StoreGui.Show. It is saved and restored around each call so
	/// nested shows unwind correctly.
	/// </summary>
	private static StoreGui _blockedShow;

	private static Action<Trader, string, string> _say;

	internal static string DisplayName => global::Beyond.Plugin.L.Text("Kvasir — Traveller between worlds");

	/// <summary>
	/// throwOnError makes a missing native type fail patch resolution instead of returning null.
	/// </summary>
	private static Type Native(string name)
	{
		return typeof(Merchants).Assembly.GetType(name, throwOnError: true);
	}

	private static bool Owned(Component actor)
	{
		if ((Object)actor != (Object)null)
		{
			return Pov6IslandServices.Service(actor) == "hallvard";
		}
		return false;
	}

	/// <summary>
	/// Declared-only lookup that rejects static methods and any return type other than the expected
	/// one.
	/// </summary>
	private static MethodInfo Instance(Type owner, string name, Type result, params Type[] parameters)
	{
		MethodInfo methodInfo = AccessTools.DeclaredMethod(owner, name, parameters);
		if (methodInfo == null || methodInfo.IsStatic || methodInfo.ReturnType != result)
		{
			throw new MissingMethodException("Unsupported marketplace native method: " + owner.FullName + "." + name);
		}
		return methodInfo;
	}

	/// <summary>
	/// Returns false instead of throwing when the ZDO has no live instance, when it is not the
	/// owned trader's current record, when chat isn't up, or when the call fails.
	/// </summary>
	internal static bool SayRefusal(ZDO actor, string message)
	{
		try
		{
			GameObject found = ZNetScene.instance?.FindInstance(actor.m_uid);
			Trader trader = ((!((Object)found != (Object)null)) ? null : found.GetComponent<Trader>());
			ZNetView view = (((Object)trader != (Object)null) ? ((Component)trader).GetComponent<ZNetView>() : null);
			if ((Object)trader == (Object)null || !Owned(trader) || (Object)view == (Object)null || !view.IsValid() || view.GetZDO() != actor || (Object)Chat.instance == (Object)null)
			{
				return false;
			}
			// Bound once and reused. A failed binding leaves it null, so a later call tries again.
			if (_say == null)
			{
				_say = AccessTools.MethodDelegate<Action<Trader, string, string>>(Instance(typeof(Trader), "Say", typeof(void), typeof(string), typeof(string)));
			}
			_say(trader, message, "");
			return true;
		}
		catch (Exception)
		{
			return false;
		}
	}

	[HarmonyPatch(typeof(Trader), "GetHoverName")]
	private static class MarketplaceName
	{
		private static bool Prefix(Trader __instance, ref string __result)
		{
			if (!Owned((Component)(object)__instance))
			{
				return true;
			}
			__result = DisplayName;
			return false;
		}
	}

	[HarmonyPatch(typeof(Trader), "GetHoverText")]
	private static class MarketplacePrompt
	{
		private static bool Prefix(Trader __instance, ref string __result)
		{
			if (!Owned((Component)(object)__instance))
			{
				return true;
			}
			// Localize expands the $KEY_Use token into the bound key.
			__result = Localization.instance.Localize(DisplayName + "\n" + global::Beyond.Plugin.L.Text("[<color=yellow><b>$KEY_Use</b></color>] Marketplace"));
			return false;
		}
	}

	[HarmonyPatch]
	private static class SealNativeRenewalInteraction
	{
		private static MethodBase TargetMethod()
		{
			return Pov6Compatibility.StaticMethod(Native("PassiveTree.Encounters.HallMaps.HallMapShop+OnHaldor"), "Prefix", typeof(bool), typeof(Trader), typeof(Humanoid), typeof(bool), typeof(bool), typeof(bool).MakeByRefType());
		}

		/// <summary>
		/// Priority 800 runs this ahead of normal-priority prefixes and forces the native prefix's
		/// result to false for the owned trader.
		/// </summary>
		[HarmonyPriority(800)]
		private static bool Prefix(Trader __0, ref bool __result)
		{
			if (!Owned((Component)(object)__0))
			{
				return true;
			}
			__result = false;
			return false;
		}
	}

	[HarmonyPatch]
	private static class SealNativeRenewalHover
	{
		private static MethodBase TargetMethod()
		{
			return Pov6Compatibility.StaticMethod(Native("PassiveTree.Encounters.HallMaps.HallMapShop+HaldorHover"), "Postfix", typeof(void), typeof(Trader), typeof(string).MakeByRefType());
		}

		private static bool Prefix(Trader __0)
		{
			// Skips the native hover postfix only for the owned trader.
			return !Owned((Component)(object)__0);
		}
	}

	[HarmonyPatch(typeof(StoreGui), "Show")]
	private static class RouteDirectNativeShop
	{
		[HarmonyPriority(800)]
		private static bool Prefix(StoreGui __instance, Trader __0, out StoreGui __state)
		{
			// The previous value is stashed in __state and the field is cleared, so a block left
			// by an earlier show never applies to this one.
			__state = _blockedShow;
			_blockedShow = null;
			if (!Owned((Component)(object)__0))
			{
				return true;
			}
			_blockedShow = __instance;
			Pov6IslandServices.Open((Component)(object)__0);
			return false;
		}

		/// <summary>
		/// Runs even when Show throws, restoring the outer value and passing the exception on.
		/// </summary>
		private static Exception Finalizer(Exception __exception, StoreGui __state)
		{
			_blockedShow = __state;
			return __exception;
		}
	}

	[HarmonyPatch]
	private static class SealNativeStoreSetup
	{
		private static MethodBase TargetMethod()
		{
			return Pov6Compatibility.StaticMethod(Native("PassiveTree.Encounters.MerchantsUi+OnShow"), "Prefix", typeof(void), typeof(StoreGui), typeof(Trader));
		}

		private static bool Prefix(Trader __1)
		{
			// The native setup prefix is skipped for the owned trader only.
			return !Owned((Component)(object)__1);
		}
	}

	[HarmonyPatch]
	private static class SealNativeStorePostfix
	{
		private static MethodBase TargetMethod()
		{
			return Pov6Compatibility.StaticMethod(Native("PassiveTree.Encounters.MerchantsUi+OnShow"), "Postfix", typeof(void), typeof(StoreGui));
		}

		private static bool Prefix(StoreGui __0)
		{
			// Skips the native postfix for the StoreGui whose Show was routed away. Harmony still
			// runs postfixes when a prefix skips the original.
			return !((object)_blockedShow == (object)__0);
		}
	}
}
