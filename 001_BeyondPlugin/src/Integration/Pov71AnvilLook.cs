/*
 * Attaches the purple anvil appearance through Harmony: a postfix on the static AnvilLook.Refresh
 * and a prefix on the instance Update both route into Apply. Apply adds or removes a
 * Pov71AnvilVisual depending on whether the container is a private station. Views records the
 * visuals this class adds, so Dispose can restore and destroy them. Each visual removes itself
 * through Forget when it is destroyed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using PassiveTree.RunicCraft;
using UnityEngine;
using UnityEngine.Rendering;

namespace Beyond.Plugin.Integration;

internal static class Pov71AnvilLook
{
    private static readonly HashSet<Pov71AnvilVisual> Views = new();

    internal static void Forget(Pov71AnvilVisual view)
    {
        Views.Remove(view);
    }

    internal static void Dispose()
    {
        // Iterates a snapshot. The null check skips visuals Unity has already destroyed.
        foreach (var view in Views.ToArray())
        {
            if (view == null) continue;
            view.Release();
            UnityEngine.Object.Destroy(view);
        }
        Views.Clear();
    }

    private static bool Apply(Container container)
    {
        // Headless servers render nothing, so no visual is created there.
        if (World.ServerPresentation.Headless) return false;
        var view = container.GetComponent<Pov71AnvilVisual>();
        if (!PrivateBeyondAnvil.IsStation(container))
        {
            // A container that no longer qualifies has its visual restored and removed.
            if (view != null)
            {
                view.Release();
                UnityEngine.Object.Destroy(view);
            }
            return false;
        }

        if (view == null)
        {
            view = container.gameObject.AddComponent<Pov71AnvilVisual>();
            Views.Add(view);
        }
        // True only once the visual's Create has succeeded.
        return view.Apply(container);
    }

    [HarmonyPatch]
    private static class Refresh
    {
        private static MethodBase TargetMethod() =>
            Pov6Compatibility.StaticMethod(
                typeof(AnvilLook),
                "Refresh",
                typeof(void),
                new[] { typeof(Container) });

        private static void Postfix(Container c)
        {
            if (c != null) Apply(c);
        }
    }

    [HarmonyPatch]
    private static class KeepPurple
    {
        // Skips the native anvil visual update while this private anvil
        // appearance is active so the purple look is kept.
        private static MethodBase TargetMethod()
        {
            var method = AccessTools.DeclaredMethod(typeof(AnvilLook), "Update", Type.EmptyTypes, null);
            if (method == null || method.IsStatic || method.ReturnType != typeof(void))
            {
                throw new MissingMethodException("Native anvil visual update changed.");
            }
            return method;
        }

        private static bool Prefix(AnvilLook __instance)
        {
            var container = __instance.GetComponent<Container>();
            // Returning false skips the native Update. The native Update therefore still runs when
            // there is no Container or when the visual is not ready.
            return container == null || !Apply(container);
        }
    }
}
