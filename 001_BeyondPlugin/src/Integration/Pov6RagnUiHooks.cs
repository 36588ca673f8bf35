/*
 * Diverts the native Ragn merchant stall to the island service for stalls tagged ragn. The static
 * constructor resolves the merchant UI type, its Mode enum and the static Ragn and Now getters. If
 * Mode is not an enum or lacks Gamble, it throws during type initialization. Three prefixes then
 * seal the talk interaction, reroute OpenRagn, and intercept Buy while the UI is in Gamble mode.
 */
using System;
using System.Reflection;
using HarmonyLib;
using PassiveTree.Encounters;
using UnityEngine;
using Object = UnityEngine.Object;
namespace Beyond.Plugin.Integration;
internal static class Pov6RagnUiHooks
{
	private static readonly Type Ui;

	private static readonly Type Mode;

	private static readonly MethodInfo ReadRagn;

	private static readonly MethodInfo ReadMode;

	/// <summary>
	/// Boxed Gamble value; object.Equals compares the boxed enums by type and value.
	/// </summary>
	private static readonly object RagnMode;

	static Pov6RagnUiHooks()
	{
		Ui = Native("PassiveTree.Encounters.MerchantsUi");
		Mode = Native("PassiveTree.Encounters.MerchantsUi+Mode");
		ReadRagn = Pov6Compatibility.StaticMethod(Ui, "get_Ragn", typeof(RagnStall));
		ReadMode = Pov6Compatibility.StaticMethod(Ui, "get_Now", Mode);
		if (!Mode.IsEnum || !Enum.IsDefined(Mode, "Gamble"))
		{
			throw new MissingFieldException("Unsupported native merchant Ragn UI mode.");
		}
		RagnMode = Enum.Parse(Mode, "Gamble");
	}

	private static Type Native(string name)
	{
		return typeof(Merchants).Assembly.GetType(name, throwOnError: true);
	}

	[HarmonyPatch]
	private static class SealNativeInteraction
	{
		private static MethodBase TargetMethod()
		{
			return Pov6Compatibility.StaticMethod(Native("PassiveTree.Encounters.MerchantsUi+TalkToRagn"), "Prefix", typeof(bool), typeof(Trader), typeof(bool), typeof(bool).MakeByRefType());
		}

		[HarmonyPriority(800)]
		private static bool Prefix(Trader __0, ref bool __result)
		{
			// Null or untagged traders fall through to native behavior.
			if ((Object)__0 == (Object)null || Pov6IslandServices.Service((Component)__0) != "ragn")
			{
				return true;
			}
			__result = false;
			return false;
		}
	}

	[HarmonyPatch]
	private static class RouteDirectOpen
	{
		private static MethodBase TargetMethod()
		{
			return Pov6Compatibility.StaticMethod(Native("PassiveTree.Encounters.MerchantsUi"), "OpenRagn", typeof(void), typeof(RagnStall));
		}

		[HarmonyPriority(800)]
		private static bool Prefix(RagnStall __0)
		{
			if ((Object)__0 == (Object)null || Pov6IslandServices.Service((Component)__0) != "ragn")
			{
				return true;
			}
			// Skipping the original means the native Ragn UI is not opened for tagged stalls.
			Pov6IslandServices.Open((Component)__0);
			return false;
		}
	}

	[HarmonyPatch]
	private static class RouteNativeBuy
	{
		private static MethodBase TargetMethod()
		{
			return Pov6Compatibility.StaticMethod(Ui, "Buy", typeof(bool), typeof(int));
		}

		[HarmonyPriority(800)]
		private static bool Prefix(ref bool __result)
		{
			// Both getters are read on every Buy. Other modes, and stalls without the ragn tag,
			// buy natively.
			if (!object.Equals(ReadMode.Invoke(null, null), RagnMode))
			{
				return true;
			}
			RagnStall stall = ReadRagn.Invoke(null, null) as RagnStall;
			if ((Object)stall == (Object)null || Pov6IslandServices.Service((Component)stall) != "ragn")
			{
				return true;
			}
			__result = false;
			Pov6IslandServices.Open((Component)stall);
			return false;
		}
	}
}
