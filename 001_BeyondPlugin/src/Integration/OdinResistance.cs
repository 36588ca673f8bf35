/*
 * Harmony patches and helpers for the Allfather boss. OdinResistance marks a hit while the locally
 * owned Allfather handles a damage RPC. It then swaps eight damage channels on that hit for a
 * private marker modifier, which the penetration math, the native damage step and the tooltip each
 * turn into a fixed 80 % reduction. OdinTributeAffixes rolls and reads back a rare level-130 item
 * with four T4/T5 affixes. OdinTributeCompatibility rewrites legacy tribute items to their native
 * prefab after inventories load and before items are saved.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using BepInEx.Bootstrap;
using Beyond.Plugin.World;
using Jotunn.Managers;
using PassiveTree;
using PassiveTree.Loot;
using UnityEngine;
using Beyond.Core;
using ItemData = ItemDrop.ItemData;

namespace Beyond.Plugin.Integration;

/// <summary>Projects the PoV-approved 80 % boundary through its active
/// Penetration and eight native channels.</summary>
internal static class OdinResistance
{
    /// <summary>
    /// A value outside the declared DamageModifier members; Install refuses to run if the game ever
    /// defines it, so it can only come from Modifiers.
    /// </summary>
    private const HitData.DamageModifier Marker = (HitData.DamageModifier)127;
    /// <summary>
    /// Set on the first call, so Install patches at most once even if it failed.
    /// </summary>
    private static bool _attempted;
    /// <summary>
    /// Set only after every patch succeeded; each callback is a no-op while it is false.
    /// </summary>
    private static bool _ready;
    /// <summary>
    /// The hit currently handled by the Allfather's damage RPC on this thread. Thread-static so
    /// concurrent RPCs on other threads never see it.
    /// </summary>
    [System.ThreadStatic] private static HitData _hit;

    internal static void Install(Harmony harmony)
    {
        // The guard returns before the try, so a failed install is never retried.
        if (_attempted) return; _attempted = true;
        // Records each applied patch so the catch block can undo exactly those on failure.
        var patched = new List<(MethodBase Target, MethodInfo Callback)>();
        try
        {
            var pov = Pov6Compatibility.Require("Allfather resistance", "stats");
            // Exact version and SHA-256 checks on both assemblies ensure the patched method shapes
            // and semantics match what the callbacks assume; any mismatch throws and leaves the
            // game unpatched.
            if (Chainloader.PluginInfos["treextr.pathofvalheiman"].Metadata.Version.ToString() != "6.0.16")
                throw new System.NotSupportedException("Requires the inspected PoV 6.0.16 implementation.");
            using (var stream = System.IO.File.OpenRead(pov.Location)) using (var sha256 = System.Security.Cryptography.SHA256.Create())
                if (System.BitConverter.ToString(sha256.ComputeHash(stream)).Replace("-", "") !=
                    PovBinaryCompatibility.AssemblyHash("6.0.16"))
                    throw new System.NotSupportedException("PoV differs from its inspected resistance binary.");
            using (var stream = System.IO.File.OpenRead(typeof(Character).Assembly.Location)) using (var sha256 = System.Security.Cryptography.SHA256.Create())
                if (!NativeGameCompatibility.Resistance(System.BitConverter.ToString(sha256.ComputeHash(stream)).Replace("-", "")))
                    throw new System.NotSupportedException("Requires the inspected Valheim client/server resistance implementation.");
            var penetrationType = pov.GetType("PassiveTree.Penetration", true);
            var apply = Pov6Compatibility.StaticMethod(penetrationType, "Apply", typeof(void), typeof(HitData), typeof(HitData.DamageModifiers), typeof(HitData.DamageModifier).MakeByRefType());
            var resistance = Pov6Compatibility.StaticMethod(pov.GetType("PassiveTree.PenetrationMath", true), "Resistance", typeof(bool), typeof(HitData.DamageModifier), typeof(float).MakeByRefType());
            var display = Pov6Compatibility.StaticMethod(penetrationType, "Display", typeof(HitData.DamageModifier), typeof(HitData), typeof(HitData.DamageType), typeof(HitData.DamageModifier));
            var byRef = typeof(float).MakeByRefType();
            var native = AccessTools.DeclaredMethod(typeof(HitData), "ApplyModifier", new[] { typeof(float), typeof(HitData.DamageModifier), byRef, byRef, byRef, byRef }, null)
                ?? throw new System.MissingMethodException("Native typed resistance boundary.");
            // Besides instance and return-type checks, this rejects the marker value if the enum
            // has grown to include it.
            if (native.IsStatic || native.ReturnType != typeof(float) || System.Enum.IsDefined(typeof(HitData.DamageModifier), Marker)) throw new System.NotSupportedException("Native resistance representation changed.");
            var owner = AccessTools.DeclaredMethod(typeof(Character), "RPC_Damage", new[] { typeof(long), typeof(HitData) }, null)
                ?? throw new System.MissingMethodException("Native victim-owner damage RPC.");
            // The owner-RPC prefix and finalizer go in first, so the per-hit scope exists before
            // the modifier hooks that read _hit are live.
            Patch(owner, "Enter", false, false, ref patched, harmony); Patch(owner, "Leave", false, true, ref patched, harmony);
            Patch(apply, "Modifiers", false, false, ref patched, harmony); Patch(resistance, "Numeric", false, false, ref patched, harmony); Patch(native, "Native", false, false, ref patched, harmony); Patch(display, "Display", true, false, ref patched, harmony);
            // Ready only after all patches apply; an exception in any Patch call skips this.
            _ready = true;
            Debug.Log("Beyond Allfather 80% eight-channel resistance prepared; native PoV penetration retained.");
        }
        catch (System.Exception exception)
        {
            _ready = false;
            // Cleanup failures are logged per patch and do not stop removal of the rest.
            foreach (var (target, callback) in patched) try { harmony.Unpatch(target, callback); } catch (System.Exception cleanup) { Debug.LogWarning($"Beyond Allfather resistance cleanup: {cleanup.GetBaseException().Message}"); }
            Debug.LogWarning($"Beyond Allfather 80% resistance unavailable; prior defences retained. {exception.GetBaseException().Message}");
        }
    }

    /// <summary>
    /// Prefix on Character.RPC_Damage. It saves the outer _hit in __state and clears it, so a
    /// nested RPC never inherits another victim's hit. It sets _hit only when the victim is the
    /// Allfather agent with a valid, locally owned view whose ZDO prefab hash matches the Allfather
    /// prefab.
    /// </summary>
    private static void Enter(Character __instance, HitData hit, out (bool Entered, HitData Previous) __state)
    {
        __state = (true, _hit); _hit = null;
        if (!_ready || hit == null) return;
        var agent = __instance.GetComponent<OdinAgent>(); var view = __instance.GetComponent<ZNetView>();
        if (agent != null && agent.Actor == OdinActor.AllFather && view != null && view.IsValid() && view.IsOwner() && view.GetZDO()!.GetPrefab() == OdinCombatRules.Prefab(OdinActor.AllFather).GetStableHashCode()) _hit = hit;
    }
    /// <summary>
    /// Finalizer, so _hit is restored even when the RPC throws. If Enter did not run, __state stays
    /// default (Entered false) and _hit is left alone. The exception is returned unchanged.
    /// </summary>
    private static System.Exception Leave(System.Exception __exception, (bool Entered, HitData Previous) __state) { if (__state.Entered) _hit = __state.Previous; return __exception; }
    /// <summary>
    /// Remembers which hits were marked, for the display postfix. Weak keys let a HitData be
    /// collected without removing its entry.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<HitData, object> MarkedHits = new();
    private static readonly object Provenance = new();
    /// <summary>
    /// Prefix on the penetration Apply. For the current Allfather hit only, it replaces the
    /// modifier set with a clone whose eight channels are all the marker, leaving the caller's
    /// original set untouched, and records the hit in MarkedHits.
    /// </summary>
    private static void Modifiers(HitData __0, ref HitData.DamageModifiers __1) { if (!_ready || !ReferenceEquals(_hit, __0)) return; var clone = __1.Clone(); clone.m_spirit = clone.m_blunt = clone.m_slash = clone.m_pierce = clone.m_fire = clone.m_frost = clone.m_lightning = clone.m_poison = Marker; MarkedHits.GetValue(__0, _ => Provenance); __1 = clone; }
    /// <summary>
    /// Prefix on the numeric resistance lookup. For the marker during an Allfather hit it reports
    /// 0.8 resistance and true, skipping the original; any other modifier falls through.
    /// </summary>
    private static bool Numeric(HitData.DamageModifier __0, ref float __1, ref bool __result) { if (!_ready || _hit == null || __0 != Marker) return true; __1 = 0.8f; __result = true; return false; }
    /// <summary>
    /// Prefix on the native ApplyModifier. For the marker on the current hit it adds the incoming
    /// damage to the second by-ref argument and returns 20 % of it, e.g. 100 damage returns about
    /// 20, skipping the original.
    /// </summary>
    private static bool Native(HitData __instance, float __0, HitData.DamageModifier __1, ref float __3, ref float __result) { if (!_ready || !ReferenceEquals(_hit, __instance) || __1 != Marker) return true; __3 += __0; __result = __0 * (1f - 0.8f); return false; }
    /// <summary>
    /// Postfix, so it runs after the penetration display. A marker shown for a marked hit becomes
    /// VeryResistant instead of an undefined enum value.
    /// </summary>
    private static void Display(HitData __0, ref HitData.DamageModifier __result) { if (_ready && __0 != null && MarkedHits.TryGetValue(__0, out _) && __result == Marker) __result = HitData.DamageModifier.VeryResistant; }
    private static void Patch(MethodBase target, string callback, bool postfix, bool finalizer, ref List<(MethodBase Target, MethodInfo Callback)> patched, Harmony harmony)
    {
        var method = AccessTools.DeclaredMethod(typeof(OdinResistance), callback) ?? throw new System.MissingMethodException(callback);
        // Enter runs at Priority.Last, after other prefixes on RPC_Damage. The rest use 800, the
        // value of Priority.First.
        var harmonyMethod = new HarmonyMethod(method) { priority = callback == nameof(Enter) ? Priority.Last : 800 };
        // Exactly one of prefix, postfix or finalizer is set from the two flags; both flags false
        // means prefix.
        harmony.Patch(target, prefix: !postfix && !finalizer ? harmonyMethod : null, postfix: postfix ? harmonyMethod : null, finalizer: finalizer ? harmonyMethod : null);
        // Added only after harmony.Patch returns, so a patch that threw is not unpatched later.
        patched.Add((target, method));
    }
}

internal static class OdinTributeAffixes
{
    /// <summary>
    /// Needs an item that can hold rarity and has no custom data yet. It rolls two prefixes and two
    /// suffixes from filtered pools, writes them at item level 130, marks the item Rare and then
    /// verifies the stored result, throwing at any failed step.
    /// </summary>
    internal static void Apply(ItemData item, System.Random rng)
    {
        RequireCatalogue();
        if (!Rarity.CanHave(item) || item.m_customData.Count != 0) throw new System.InvalidOperationException("Tribute requires clean detached PoV-compatible equipment.");
        // Selection assumes four slots, so a Rare limit below two on either side aborts before any
        // roll.
        if (Valheiman.Api.Items.AffixLimit(Valheiman.Api.Rarity.Rare, Valheiman.Api.AffixPlace.Prefix) < 2 || Valheiman.Api.Items.AffixLimit(Valheiman.Api.Rarity.Rare, Valheiman.Api.AffixPlace.Suffix) < 2) throw new System.InvalidOperationException("PoV rare tribute needs two prefix and two suffix slots.");
        var picks = OdinTributeAffixRules.Select(Pool(item, true), Pool(item, false), rng);
        var envelope = new GearEnvelope { Guid = System.Guid.NewGuid().ToString("N"), Origin = "Beyond:Allfather:tribute-v2", ItemLevel = 130 };
        var tags = ItemTags.Of(item);
        foreach (var pick in picks)
        {
            // Picks carry legacy tiers; NativeTier maps T1 to T4 and T2 to T5 before the tier is
            // resolved.
            var def = LootCatalog.Find(pick.Id); var tier = def.Tier(NativeTier(pick.Tier));
            var authoritative = LootRoller.Rematerialize(def, tier, tags, rng);
            // Each rerolled affix must have at least one mod, and every mod must be known with a
            // finite value; otherwise the whole tribute aborts before the item is written.
            if (authoritative == null || authoritative.Mods.Count == 0 || authoritative.Mods.Exists(m => !m.Known || float.IsNaN(m.Value) || float.IsInfinity(m.Value)))
                throw new System.InvalidOperationException("Invalid PoV tribute roll: " + pick.Id);
            envelope.Affixes.Add(authoritative);
        }
        // Invalidate runs before Verify so the readback reflects the newly written envelope.
        envelope.Write(item); Rarity.Set(item, ItemRarity.Rare); ItemAffixes.Invalidate(item); Verify(item);
    }

    /// <summary>
    /// Read-back check through the public API: Rare, level 130 and exactly four affixes. Positions
    /// 0 and 1 are checked as prefixes and 2 and 3 as suffixes, each with tier T4 or T5, still
    /// eligible, holding a valid tier and a group distinct from the other three.
    /// </summary>
    internal static void Verify(ItemData item)
    {
        RequireCatalogue();
        if (Valheiman.Api.Items.RarityOf(item) != Valheiman.Api.Rarity.Rare || Valheiman.Api.Items.ItemLevel(item) != 130) throw new System.InvalidOperationException("PoV did not retain the yellow tribute rarity/level.");
        var affixes = Valheiman.Api.Items.Affixes(item);
        if (affixes.Count != 4) throw new System.InvalidOperationException("PoV did not retain all four tribute affixes.");
        var groups = new HashSet<string>(System.StringComparer.Ordinal);
        for (var i = 0; i < affixes.Count; i++)
        {
            var def = Valheiman.Api.AffixCatalog.Get(affixes[i].Id);
            if (!OdinTributeAffixRules.Allowed(affixes[i].Id, i < 2)
                || (affixes[i].Tier != "T4" && affixes[i].Tier != "T5")
                || !Eligible(def, item, i < 2) || !TierValid(Tier(def, affixes[i].Tier)) || !groups.Add(def.Group))
                throw new System.InvalidOperationException("PoV tribute affix readback differs from the compatible T4/T5 strength contract.");
        }
    }

    private static void RequireCatalogue() => Pov6Compatibility.Require("Allfather tribute catalogue", "affixes.catalog");

    /// <summary>
    /// Builds candidates whose tier mask has bit 1 when T4 is usable at level 130 and bit 2 when T5
    /// is, e.g. 3 when both are. Affixes with neither are dropped.
    /// </summary>
    private static List<OdinTributeAffixRules.Candidate> Pool(ItemData item, bool prefix)
    {
        var pool = new List<OdinTributeAffixRules.Candidate>();
        foreach (var id in prefix ? OdinTributeAffixRules.Prefixes : OdinTributeAffixRules.Suffixes)
        {
            var def = Valheiman.Api.AffixCatalog.Get(id);
            if (!Eligible(def, item, prefix)) continue;
            var tiers = (TierValid(Tier(def, NativeTier("T1"))) ? 1 : 0) | (TierValid(Tier(def, NativeTier("T2"))) ? 2 : 0);
            if (tiers != 0) pool.Add(new(id, def.Group, tiers));
        }
        return pool;
    }
    /// <summary>
    /// Any tier other than T1 or T2 throws rather than falling back.
    /// </summary>
    private static string NativeTier(string legacy) => legacy switch { "T1" => "T4", "T2" => "T5", _ => throw new System.InvalidOperationException("Unsupported tribute strength tier.") };
    private static Valheiman.Api.AffixTierInfo Tier(Valheiman.Api.AffixDefinition def, string id) { foreach (var tier in def.Tiers) if (tier.Id == id) return tier; return null; }
    /// <summary>
    /// A tier is usable only if level 130 lies within its inclusive range, it is neither special
    /// nor endgame, its minimum is positive, its maximum is finite and at least the minimum, and
    /// its weight is positive and finite.
    /// </summary>
    private static bool TierValid(Valheiman.Api.AffixTierInfo tier) => tier != null && !tier.Special && !tier.Endgame && 130 >= tier.MinLevel && 130 <= tier.MaxLevel && tier.Min > 0f && tier.Max >= tier.Min && float.IsFinite(tier.Max) && tier.Weight > 0f && float.IsFinite(tier.Weight);
    private static bool Eligible(Valheiman.Api.AffixDefinition def, ItemData item, bool prefix)
        => def is { Rolls: true, Weight: > 0f } && float.IsFinite(def.Weight) && def.Place == (prefix ? Valheiman.Api.AffixPlace.Prefix : Valheiman.Api.AffixPlace.Suffix)
           && Valheiman.Api.AffixCatalog.CanRollOn(def.Id, item, 130) && Theme(def) && NativeScopeMatches(def);
    private static bool Theme(Valheiman.Api.AffixDefinition def)
    {
        // Only single-stat affixes are considered; the theme check reads that one stat.
        if (def.Stats.Count != 1) return false;
        var stat = def.Stats[0];
        return OdinTributeAffixRules.MatchesTheme(def.Id, stat.Stat, stat.Form, stat.Subjects, def.Local, stat.Scale);
    }
    /// <summary>
    /// The native catalogue entry must share the definition's local/global target, have exactly one
    /// mod, and list the same subjects in the same order, compared as strings. A missing overs
    /// array counts as zero subjects.
    /// </summary>
    private static bool NativeScopeMatches(Valheiman.Api.AffixDefinition def)
    {
        var native = LootCatalog.Find(def.Id);
        if (native == null || native.Target != (def.Local ? AffixTarget.Local : AffixTarget.Global) || native.Mods.Count != 1) return false;
        var overs = native.Mods[0].Overs;
        var subjects = def.Stats[0].Subjects;
        if ((overs?.Length ?? 0) != subjects.Count) return false;
        for (var i = 0; i < subjects.Count; i++) if (overs[i].ToString() != subjects[i]) return false;
        return true;
    }
}

internal static class OdinTributeCompatibility
{
    private static bool _warned;

    /// <summary>
    /// Only items whose drop prefab name maps to a native id are touched. The prefab and custom
    /// data are replaced together, only after the native prefab resolves with an ItemDrop and the
    /// exact name, and after conversion succeeds.
    /// </summary>
    private static void Normalize(ItemData item)
    {
        if (item == null || item.m_dropPrefab == null) return;
        var legacy = Utils.GetPrefabName(item.m_dropPrefab);
        if (!OdinTributeIdentity.TryNative(legacy, out var native)) return;
        try
        {
            var required = ObjectDB.instance?.GetItemPrefab(native) ?? PrefabManager.Instance.GetPrefab(native);
            if (required == null || !required.TryGetComponent<ItemDrop>(out _) || required.name != native)
                throw new System.InvalidOperationException("Native tribute base unavailable: " + native);
            var converted = OdinTributeIdentity.ConvertedMetadata(legacy, native, item.m_customData);
            item.m_dropPrefab = required; item.m_customData = converted;
        }
        catch (System.Exception exception)
        {
            // Only the first failure is logged; later failures leave their items unchanged without
            // a message.
            if (_warned) return;
            _warned = true;
            BeyondPlugin.Instance?.LoggerForWorld("Allfather legacy item retained without conversion. Keep Beyond installed; preserve saves and inspect this compatibility error: " + exception.Message);
        }
    }
    private static void Normalize(Inventory inventory) { foreach (var item in inventory.GetAllItems()) Normalize(item); }

    /// <summary>
    /// Both Load overloads normalise after loading, and Save normalises first, so legacy items are
    /// converted before they are written out again.
    /// </summary>
    [HarmonyPatch(typeof(Inventory), "Load", typeof(ZPackage))] private static class InventoryLoad { private static void Postfix(Inventory __instance) => Normalize(__instance); }
    [HarmonyPatch(typeof(Inventory), "Load", typeof(ZPackage), typeof(bool))] private static class InventoryLoadWithFlag { private static void Postfix(Inventory __instance) => Normalize(__instance); }
    [HarmonyPatch(typeof(ItemData), "Save", typeof(ZPackage))] private static class SaveNativeIdentity { private static void Prefix(ItemData __instance) => Normalize(__instance); }
}
