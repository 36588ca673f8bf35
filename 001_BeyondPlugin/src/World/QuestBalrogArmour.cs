/*
 * Patches one armour lookup in another plugin at most once per run. The postfix sets the result to
 * 50 for characters that QuestBalrogLoadedHealth.PublishedOriginal accepts and leaves all others
 * unchanged. Patching happens only when that plugin's version string is exactly 6.0.15 or 6.0.16
 * and the compatibility checks complete. Any exception is logged as a warning, and the postfix is
 * removed if it was installed.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using Beyond.Plugin.Integration;
namespace Beyond.Plugin.World {
    internal static class QuestBalrogArmour {
        internal const float BaseArmour=50f; static bool _attempted;
        internal static void Prepare() {
            // _attempted is set before any work, so a version mismatch or failure is never
            // retried.
            if(_attempted) return; _attempted=true; MethodInfo original=null, callback=null; var harmony=new Harmony("mellarel.beyond"); try {
                PluginInfo plugin; if(!Chainloader.PluginInfos.TryGetValue("treextr.pathofvalheiman",out plugin) || plugin.Metadata.Version.ToString()!="6.0.15" && plugin.Metadata.Version.ToString()!="6.0.16") { UnityEngine.Debug.LogWarning("Beyond quest Balrog armour: authored 50 base armour requires inspected PoV 6.0.15 or 6.0.16. This build's existing defences are retained; quest admission is unchanged."); return; }
                // Runs before anything is patched, so an exception here or in later lookups
                // reaches the catch with no hook to remove.
                PovSpawnHealth.ValidateCaveTroll();
                var difficulty=Pov6Compatibility.Require("Quest Balrog base armour","creatures","difficulty");
                Type creatureArmour=difficulty.GetType("PassiveTree.CreatureArmour",true); original=Pov6Compatibility.StaticMethod(creatureArmour,"Of",typeof(float),typeof(Character));
                callback=AccessTools.DeclaredMethod(typeof(QuestBalrogArmour),nameof(Base)); if(callback==null) throw new MissingMethodException("Quest Balrog armour callback is unavailable.");
                harmony.Patch(original,postfix:new HarmonyMethod(callback));
                UnityEngine.Debug.Log("Beyond quest Balrog armour prepared: exact published quest original only; base50 before native global defence, physical mitigation and armour break.");
            } catch(Exception e) { if(original!=null && callback!=null) try { harmony.Unpatch(original,callback); } catch(Exception x) { UnityEngine.Debug.LogWarning("Beyond quest Balrog armour hook cleanup: "+x.GetBaseException().Message); } UnityEngine.Debug.LogWarning("Beyond quest Balrog armour unavailable: "+e.GetBaseException().Message+" Existing defences retained; no runtime retry."); }
        }
        /// <summary>
        /// Harmony postfix: the native result is computed first, then replaced only for accepted
        /// characters.
        /// </summary>
        static void Base(Character c, ref float __result) { if(QuestBalrogLoadedHealth.PublishedOriginal(c)) __result=BaseArmour; }
    }
}
