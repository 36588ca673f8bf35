/*
 * Installs optional Harmony timing patches around selected game methods and, when an optional
 * plugin is loaded, around methods found by reflection in its assembly. Initialize first removes
 * earlier patches. A local helper then resolves each target by exact signature and wraps it with a
 * bucket-specific prefix that starts a Timing and the shared Finish postfix that ends it, with the
 * Timing passed through Harmony's __state. Counts of installed and unavailable targets are
 * reported; an unexpected failure removes every patch under this owner.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace Beyond.Plugin.Integration;

internal static class NativePerformanceHooks
{
    /// <summary>
    /// Harmony id for every patch here; Dispose and the per-method rollback remove only patches
    /// registered under it.
    /// </summary>
    private const string Owner = "mellarel.beyond.performance";
    private static Harmony _patches;

    internal static void Initialize(Action<string> report)
    {
        try
        {
            Dispose();
            _patches = new Harmony(Owner);
            var unavailable = 0;
            var installed = 0;
            // Resolves one target and patches it. Each failure increments unavailable instead of
            // throwing, so one missing or changed method does not stop the rest. A null type
            // yields a null method and also counts as unavailable.
            void Native(Type type, string name, Type result, string prefix, bool isStatic, Type[] arguments)
            {
                MethodInfo method = null;
                try
                {
                    // DeclaredOnly with exact argument types excludes inherited members and other
                    // overloads.
                    method = type?.GetMethod(name, BindingFlags.Public | BindingFlags.NonPublic
                        | (isStatic ? BindingFlags.Static : BindingFlags.Instance)
                        | BindingFlags.DeclaredOnly, null, arguments, null);
                    // Rejects a method whose staticness or return type differs from what was asked
                    // for, or that is still generic.
                    if (method == null || method.IsStatic != isStatic
                        || method.ReturnType != result || method.ContainsGenericParameters)
                    {
                        ++unavailable;
                        return;
                    }
                    // The prefix runs first and the postfix last among all patches on the method,
                    // so the measured span encloses other patches too.
                    var started = new HarmonyMethod(typeof(NativePerformanceHooks), prefix)
                    {
                        priority = Priority.First
                    };
                    var stopped = new HarmonyMethod(typeof(NativePerformanceHooks), nameof(Finish))
                    {
                        priority = Priority.Last
                    };
                    _patches.Patch(method, prefix: started, postfix: stopped);
                    ++installed;
                }
                catch (Exception)
                {
                    ++unavailable;
                    // If Patch threw after the method was resolved, any partial patch from this
                    // owner is removed; a failure of that removal is ignored.
                    if (method != null)
                    {
                        try { _patches?.Unpatch(method, HarmonyPatchType.All, Owner); }
                        catch (Exception) { }
                    }
                }
            }
            Native(typeof(ZNetScene), nameof(ZNetScene.Update), typeof(void), nameof(Scene), false, Type.EmptyTypes);
            Native(typeof(ZNetScene), nameof(ZNetScene.CreateObjects), typeof(void), nameof(SceneCreate), false,
                new[] { typeof(System.Collections.Generic.List<ZDO>), typeof(System.Collections.Generic.List<ZDO>) });
            Native(typeof(ZNetScene), nameof(ZNetScene.RemoveObjects), typeof(void), nameof(SceneRemove), false,
                new[] { typeof(System.Collections.Generic.List<ZDO>), typeof(System.Collections.Generic.List<ZDO>) });
            // FixedUpdate, Update and LateUpdate share one prefix, so their times add into one
            // bucket.
            Native(typeof(Projectile), nameof(Projectile.FixedUpdate), typeof(void), nameof(ProjectileStep), false, Type.EmptyTypes);
            Native(typeof(Projectile), nameof(Projectile.Update), typeof(void), nameof(ProjectileStep), false, Type.EmptyTypes);
            Native(typeof(Projectile), nameof(Projectile.LateUpdate), typeof(void), nameof(ProjectileStep), false, Type.EmptyTypes);
            Native(typeof(Projectile), nameof(Projectile.OnHit), typeof(void), nameof(ProjectileHit), false,
                new[] { typeof(Collider), typeof(Vector3), typeof(bool), typeof(Vector3) });
            Native(typeof(Attack), nameof(Attack.OnAttackTrigger), typeof(void), nameof(AttackTrigger), false, Type.EmptyTypes);
            Native(typeof(Attack), nameof(Attack.FireProjectileBurst), typeof(void), nameof(AttackBurst), false, Type.EmptyTypes);
            Native(typeof(Attack), nameof(Attack.Update), typeof(void), nameof(AttackUpdate), false, new[] { typeof(float) });
            Native(typeof(InventoryGui), nameof(InventoryGui.Update), typeof(void), nameof(InventoryUpdate), false, Type.EmptyTypes);
            Native(typeof(Game), nameof(Game.SavePlayerProfile), typeof(void), nameof(GameSave), false, new[] { typeof(bool), typeof(bool) });
            Native(typeof(PlayerProfile), nameof(PlayerProfile.SavePlayerData), typeof(void), nameof(PlayerSerialize), false, new[] { typeof(Player) });
            Native(typeof(PlayerProfile), nameof(PlayerProfile.Save), typeof(bool), nameof(ProfileWrite), false, Type.EmptyTypes);

            // When the optional plugin is not loaded, plugin is null and the three targets below
            // count as unavailable.
            var plugin = Chainloader.PluginInfos.TryGetValue("treextr.pathofvalheiman", out var info)
                ? info.Instance?.GetType().Assembly : null;
            Native(plugin?.GetType("PassiveTree.ProjMods", false), "Update",
                typeof(void), nameof(PovProjectiles), false, Type.EmptyTypes);
            Native(plugin?.GetType("PassiveTree.ChainLightning", false), "Cast",
                typeof(void), nameof(PovChain), true, new[]
                {
                    typeof(Character), typeof(Player), typeof(float), typeof(int)
                });
            var jump = plugin?.GetType("PassiveTree.LightningChain", false)?.GetMethod(
                "Jump", BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.DeclaredOnly,
                null, new[] { typeof(Player), typeof(Character), typeof(Character),
                    typeof(float), typeof(Skills.SkillType), typeof(int) }, null);
            // Jump returns an enumerator, so its body runs in a nested state-machine type, which
            // this attribute names.
            var stateMachine = jump?.ReturnType == typeof(System.Collections.IEnumerator)
                ? jump.GetCustomAttribute<System.Runtime.CompilerServices.IteratorStateMachineAttribute>()?.StateMachineType : null;
            // Fallback when the attribute is absent: accept exactly one nested enumerator type
            // whose name starts with the marker, and none if two match.
            if (stateMachine == null && jump?.ReturnType == typeof(System.Collections.IEnumerator)
                && plugin?.GetType("PassiveTree.LightningChain", false) is { } helper)
            {
                const string markerName = "<Jump>d__";
                Type found = null;
                var ambiguous = false;
                foreach (var nested in helper.GetNestedTypes(BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (!nested.Name.StartsWith(markerName, StringComparison.Ordinal)
                        || !typeof(System.Collections.IEnumerator).IsAssignableFrom(nested)) continue;
                    if (found != null) { ambiguous = true; break; }
                    found = nested;
                }
                stateMachine = ambiguous ? null : found;
            }
            // Patches MoveNext, so each resumption of the Jump enumerator is timed separately.
            Native(stateMachine, nameof(System.Collections.IEnumerator.MoveNext), typeof(bool), nameof(PovJump), false, Type.EmptyTypes);

            SafeReport(report, "Beyond optional performance scopes installed="
                + installed + " unavailable=" + unavailable
                + ". Timings run only during beyond_perf on the gameplay thread; native worker saves are not sampled.");
        }
        catch (Exception)
        {
            Dispose();
            SafeReport(report, "Beyond optional performance scopes are unavailable; normal gameplay hooks remain active.");
        }
    }

    /// <summary>
    /// Can be called repeatedly; Initialize calls it first so a second Initialize does not stack
    /// patches.
    /// </summary>
    internal static void Dispose()
    {
        try { _patches?.UnpatchSelf(); } catch (Exception) { }
        _patches = null;
    }

    /// <summary>
    /// A throwing or null report is swallowed here, so it cannot reach Initialize's outer catch and
    /// remove the installed patches.
    /// </summary>
    private static void SafeReport(Action<string> report, string message)
    {
        try { report(message); } catch (Exception) { }
    }

    /// <summary>
    /// Carries the bucket and start value from a prefix to Finish through Harmony's __state.
    /// </summary>
    private readonly struct Timing
    {
        internal readonly PerformanceBucket Bucket;
        internal readonly long Started;

        internal Timing(PerformanceBucket bucket)
        {
            Bucket = bucket;
            Started = BeyondPerformance.Begin(bucket);
        }
    }

    /// <summary>
    /// Shared postfix for every target; it closes the timing opened by the matching prefix and
    /// records one call.
    /// </summary>
    private static void Finish(Timing __state)
    {
        BeyondPerformance.End(__state.Bucket, __state.Started, 1);
    }

    private static void Scene(out Timing __state) { __state = new Timing(PerformanceBucket.NativeSceneUpdate); }
    private static void SceneCreate(out Timing __state) { __state = new Timing(PerformanceBucket.NativeSceneCreate); }
    private static void SceneRemove(out Timing __state) { __state = new Timing(PerformanceBucket.NativeSceneRemove); }
    private static void ProjectileStep(out Timing __state) { __state = new Timing(PerformanceBucket.NativeProjectileStep); }
    private static void ProjectileHit(out Timing __state) { __state = new Timing(PerformanceBucket.NativeProjectileHit); }
    private static void AttackTrigger(out Timing __state) { __state = new Timing(PerformanceBucket.NativeAttackTrigger); }
    private static void AttackBurst(out Timing __state) { __state = new Timing(PerformanceBucket.NativeAttackBurst); }
    private static void AttackUpdate(out Timing __state) { __state = new Timing(PerformanceBucket.NativeAttackUpdate); }
    private static void InventoryUpdate(out Timing __state) { __state = new Timing(PerformanceBucket.NativeInventoryUpdate); }
    private static void GameSave(out Timing __state) { __state = new Timing(PerformanceBucket.NativeGameSave); }
    private static void PlayerSerialize(out Timing __state) { __state = new Timing(PerformanceBucket.NativePlayerSerialize); }
    private static void ProfileWrite(out Timing __state) { __state = new Timing(PerformanceBucket.NativeProfileWrite); }
    private static void PovProjectiles(out Timing __state) { __state = new Timing(PerformanceBucket.PovProjectileUpdate); }
    private static void PovChain(out Timing __state) { __state = new Timing(PerformanceBucket.PovChainLightning); }
    private static void PovJump(out Timing __state) { __state = new Timing(PerformanceBucket.PovLightningJump); }
}
