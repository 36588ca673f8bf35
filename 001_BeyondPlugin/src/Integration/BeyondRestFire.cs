/*
 * Extends an optional plugin, found by its GUID through the BepInEx chainloader, so that its
 * rest-fire checks also count Beyond refuge fires. Each nested Harmony patch resolves its target
 * and fields by reflection in Prepare. A patch is skipped with a warning when those members are
 * missing or have other shapes. One postfix widens a fire-proximity test, and the other resets a
 * stored sleep-offer flag near a refuge fire.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using Beyond.Plugin.World;

namespace Beyond.Plugin.Integration
{
    internal static class BeyondRestFire
    {
        /// <summary>
        /// Returns null when the plugin is not loaded or its assembly has no type of that name.
        /// </summary>
        private static Type Pov(string name) =>
            Chainloader.PluginInfos.TryGetValue("treextr.pathofvalheiman", out PluginInfo info)
                ? info.Instance.GetType().Assembly.GetType(name) : null;

        [HarmonyPatch]
        private static class FireIdentity
        {
            private static MethodInfo _target;
            /// <summary>
            /// Returning false makes Harmony skip this patch. That happens when the plugin is
            /// absent or NearFire is not a static bool method taking one Vector3.
            /// </summary>
            static bool Prepare()
            {
                Type type = Pov("PassiveTree.Effects");
                _target = type == null ? null : AccessTools.Method(type,
                    "NearFire", new[] { typeof(Vector3) });
                if (_target?.IsStatic == true && _target.ReturnType == typeof(bool)) return true;
                Debug.LogWarning("Beyond optional PoV rest-fire recognition unavailable: " +
                    "NearFire signature changed.");
                return false;
            }

            static MethodBase TargetMethod() => _target;

            static void Postfix(Vector3 __0, ref bool __result)
            {
                // Only widens the answer: a true result from the plugin is kept, and a false one
                // becomes whether the position is near a refuge fire.
                if (!__result) __result = RefugeRestFire.IsNear(__0);
            }
        }

        [HarmonyPatch]
        private static class RetryBlockedSleepOffer
        {
            private static MethodInfo _target;
            private static FieldInfo _asked;
            private static FieldInfo _refused;
            private static Func<bool> _promptOpen;

            /// <summary>
            /// All four members must be static, with bool fields and a bool Open getter, because
            /// Postfix uses them without null checks.
            /// </summary>
            static bool Prepare()
            {
                Type conveniences = Pov("PassiveTree.Conveniences");
                Type prompt = Pov("PassiveTree.UI.SleepPrompt");
                _target = conveniences == null ? null : AccessTools.Method(conveniences,
                    "FireSleep", new[] { typeof(Player) });
                _asked = conveniences == null ? null : AccessTools.Field(conveniences, "asked");
                _refused = conveniences == null ? null : AccessTools.Field(conveniences, "refused");
                MethodInfo getter = prompt == null ? null : AccessTools.PropertyGetter(prompt, "Open");
                if (_target?.IsStatic == true && _target.ReturnType == typeof(void) &&
                    _asked?.IsStatic == true && _asked.FieldType == typeof(bool) &&
                    _refused?.IsStatic == true && _refused.FieldType == typeof(bool) &&
                    getter?.IsStatic == true && getter.ReturnType == typeof(bool))
                {
                    // The getter is bound to a delegate once, so each postfix call avoids a
                    // reflection invoke.
                    _promptOpen = (Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>), getter);
                    return true;
                }
                Debug.LogWarning("Beyond optional PoV sleep-offer retry unavailable: " +
                    "sleep signatures changed.");
                return false;
            }

            static MethodBase TargetMethod() => _target;

            static void Postfix(Player __0)
            {
                // Acts only for the local player standing near a refuge fire who is not in bed,
                // while no sleep prompt or popup is showing and the environment allows sleep.
                if (__0 == null || __0 != Player.m_localPlayer ||
                    !RefugeRestFire.IsNear(__0.transform.position) ||
                    _promptOpen() || UnifiedPopup.IsVisible() || __0.InBed() ||
                    !EnvMan.CanSleep()) return;
                var netView = __0.GetComponent<ZNetView>();
                if (netView == null || !netView.IsValid() || !netView.IsOwner()) return;
                // Resets asked only when the offer was asked and not refused. A refused offer
                // stays refused, while an unanswered one can be asked again.
                if (_asked.GetValue(null) is bool asked && asked &&
                    _refused.GetValue(null) is bool refused && !refused)
                    _asked.SetValue(null, false);
            }
        }
    }
}
