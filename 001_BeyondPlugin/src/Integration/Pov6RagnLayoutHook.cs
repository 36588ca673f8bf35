/*
 * After every native trader Update, passes the trader to Pov6IslandServices.SynchronizeRagn; the
 * target is the declared parameterless instance Update returning void, and a
 * MissingMethodException is raised when it differs.
 */
using HarmonyLib;
using System;

namespace Beyond.Plugin.Integration {
  [HarmonyPatch]
  internal static class Pov6RagnLayoutHook {
    static System.Reflection.MethodBase TargetMethod() {
      var m = AccessTools.DeclaredMethod(typeof(Trader), "Update", Type.EmptyTypes);
      if (m == null || m.IsStatic || m.ReturnType != typeof(void)) throw new MissingMethodException("Native trader layout update contract changed.");
      return m;
    }
    static void Postfix(Trader __instance) { Pov6IslandServices.SynchronizeRagn(__instance); }
  }
}
