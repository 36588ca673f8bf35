/*
 * Adds extra typed damage and resistance penetration to hits from Rift creatures by freezing a
 * combat tuple (rule, tier, theme, extra stars, eight per-type damage bonuses, scope) into each
 * creature's ZDO at birth and reading it back when it hits. Install must run first: it checks the
 * host assembly's SHA-256 hash, then patches Character.RPC_Damage (Incoming), the resistance Layer
 * method (Penetration) and ScaleHit (ScaledPacket). Incoming swaps the victim's HitData for a
 * clone with boosted damage and records a Packet for it in a weak table. ScaledPacket and
 * InheritPacket carry that Packet onto later clones, so Penetration still finds the frozen tier.
 */
using System;
using System.IO;
using Beyond.Core;
using Beyond.Plugin.World;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using PassiveTree;
using UnityEngine;

namespace Beyond.Plugin.Integration;

/// <summary>Applies themed actor effects through PoV's native incoming-hit and resistance layers.</summary>
internal static class RiftCombatModifiers
{
    /// <summary>
    /// All per-actor tuple keys share this prefix; RuleKey is written last, so a non-zero rule
    /// marks a finished tuple and zero means the actor is unthemed.
    /// </summary>
    const string Prefix = "mellarel.beyond.rift.combat.";
    const string RuleKey = Prefix + "rule";
    const string TierKey = Prefix + "tier";
    const string ThemeKey = Prefix + "theme";
    const string StarsKey = Prefix + "stars";
    const string ScopeKey = Prefix + "scope";
    const string DamageKey = Prefix + "damage.";
    /// <summary>
    /// HashKey and RunKey are set outside this class; ScopeKey stores a copy of HashKey at birth,
    /// and readers reject an actor whose two values no longer match.
    /// </summary>
    const string HashKey = "mellarel.beyond.rift.hash";
    const string RunKey = "mellarel.beyond.rift.run";
    /// <summary>
    /// Cap for native level plus extra stars; a native level of 51 leaves no room for extra stars.
    /// </summary>
    const int MaximumLevel = 51;
    const int MaximumExtraStars = 50;
    /// <summary>
    /// Basis points of the hit's total damage, where 10000 adds an amount equal to that total.
    /// </summary>
    const int MaximumExtraBasisPoints = 100000;
    /// <summary>
    /// Index i holds the bonus for RiftDamageTheme i and for channel i in AddDamage (blunt, slash,
    /// pierce, fire, frost, lightning, poison, spirit); the generic m_damage channel has no key.
    /// </summary>
    static readonly string[] DamageKeys =
    {
        DamageKey + "0", DamageKey + "1", DamageKey + "2", DamageKey + "3",
        DamageKey + "4", DamageKey + "5", DamageKey + "6", DamageKey + "7",
    };
    /// <summary>
    /// Install runs at most once, even when the first attempt failed.
    /// </summary>
    static bool _attempted;
    /// <summary>
    /// Keyed by HitData identity, so an entry disappears with its packet and needs no removal.
    /// </summary>
    static readonly ConditionalWeakTable<HitData, Packet> Packets = new();

    /// <summary>True only when PoV's native incoming-hit and scaling layers and the fixed damage contracts exist.</summary>
    internal static bool Ready { get; private set; }

    /// <summary>Reason reported when themed combat integration is unavailable.</summary>
    internal static string FailureReason { get; private set; } = "Rift combat support is still preparing.";

    /// <summary>
    /// Every MethodInfo is declared before the try so the catch block can unpatch whichever patches
    /// were applied before an exception.
    /// </summary>
    internal static void Install(Harmony harmony)
    {
        if (_attempted) return;
        _attempted = true;
        MethodInfo? original = null, pov = null, scale = null, damagePrefix = null, penetrationPrefix = null, scalePrefix = null;
        try
        {
            var assembly = Pov6Compatibility.Require("Rift combat modifiers", "stats", "creatures");
            var version = BepInEx.Bootstrap.Chainloader.PluginInfos["treextr.pathofvalheiman"].Metadata.Version.ToString();
            // Any host version outside these three maps to an empty hash and is rejected on the
            // next line.
            var expected = version is "6.0.14" or "6.0.15" or "6.0.16" ? PovBinaryCompatibility.AssemblyHash(version) : "";
            if (expected.Length == 0) throw new NotSupportedException("Requires the inspected PoV 6.0.14, 6.0.15 or 6.0.16 build.");
            using (var stream = File.OpenRead(assembly.Location))
            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                // BitConverter gives dash-separated uppercase hex; removing the dashes gives the
                // form compared with the expected hash.
                if (BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "") != expected)
                    throw new NotSupportedException("The PoV binary differs from its inspected resistance layer.");
            }
            var resists = assembly.GetType("PassiveTree.VanillaResists", true)!;
            var marked = resists.GetNestedType("Marked", BindingFlags.Public | BindingFlags.NonPublic) ?? throw new MissingMemberException("VanillaResists.Marked");
            var ledger = resists.GetNestedType("Ledger", BindingFlags.Public | BindingFlags.NonPublic) ?? throw new MissingMemberException("VanillaResists.Ledger");
            // The nested Marked and Ledger types must exist first because they form part of the
            // exact Layer signature.
            pov = Pov6Compatibility.StaticMethod(resists, "Layer", typeof(void), typeof(HitData), marked, ledger, typeof(HitData.DamageType), typeof(float));
            scale = Pov6Compatibility.StaticMethod(assembly.GetType("PassiveTree.EnemyDifficulty", true)!, "ScaleHit", typeof(HitData), typeof(HitData), typeof(float));
            // Exact native incoming-hit contract: void Character.RPC_Damage(long sender, HitData hit).
            original = AccessTools.DeclaredMethod(typeof(Character), "RPC_Damage", new[] { typeof(long), typeof(HitData) });
            if (original == null || original.ReturnType != typeof(void) || original.IsStatic || !typeof(HitData.DamageTypes).IsValueType ||
                AccessTools.DeclaredMethod(typeof(HitData), nameof(HitData.Clone), Type.EmptyTypes)?.ReturnType != typeof(HitData))
                throw new MissingMethodException("Native Rift incoming-hit contract.");
            damagePrefix = AccessTools.DeclaredMethod(typeof(RiftCombatModifiers), nameof(Incoming));
            penetrationPrefix = AccessTools.DeclaredMethod(typeof(RiftCombatModifiers), nameof(Penetration));
            scalePrefix = AccessTools.DeclaredMethod(typeof(RiftCombatModifiers), nameof(ScaledPacket));
            if (damagePrefix == null || penetrationPrefix == null || scalePrefix == null) throw new MissingMethodException("Rift combat callbacks.");
            // Priority.First + 50 places this prefix ahead of other RPC_Damage prefixes registered
            // at Priority.First or lower, so they see the replacement packet.
            harmony.Patch(original, prefix: new HarmonyMethod(damagePrefix) { priority = Priority.First + 50 });
            harmony.Patch(pov, prefix: new HarmonyMethod(penetrationPrefix));
            harmony.Patch(scale, postfix: new HarmonyMethod(scalePrefix));
            // Ready becomes true only after all three patches succeed; the callbacks and
            // ConfigureBirth check it.
            FailureReason = "";
            Ready = true;
        }
        catch (Exception exception)
        {
            Ready = false;
            FailureReason = "Rift combat support is unavailable for this Path of Valheiman build.";
            // Each cleanup is attempted on its own, so one failed unpatch does not stop the
            // others.
            if (original != null && damagePrefix != null) try { harmony.Unpatch(original, damagePrefix); } catch (Exception cleanup) { UnityEngine.Debug.LogWarning("Beyond Rift incoming-hit cleanup: " + cleanup.GetBaseException().Message); }
            if (pov != null && penetrationPrefix != null) try { harmony.Unpatch(pov, penetrationPrefix); } catch (Exception cleanup) { UnityEngine.Debug.LogWarning("Beyond Rift penetration cleanup: " + cleanup.GetBaseException().Message); }
            if (scale != null && scalePrefix != null) try { harmony.Unpatch(scale, scalePrefix); } catch (Exception cleanup) { UnityEngine.Debug.LogWarning("Beyond Rift scaled-hit cleanup: " + cleanup.GetBaseException().Message); }
            UnityEngine.Debug.LogWarning("Beyond Rift combat modifiers unavailable; new themed Rifts are blocked. " + exception.GetBaseException().Message);
        }
    }

    /// <summary>Persists one immutable shared Rift combat theme on a fresh owned creature.</summary>
    internal static int ConfigureBirth(Character body, RiftPlan plan, long encounterOrdinal, int actorIndex, int nativeLevel, bool starless = false)
    {
        var request = plan.Request;
        // Unthemed or quest-preview Rifts write nothing and keep the native level.
        if (request.CombatRule == 0 || request.Rank == 0 || request.QuestPreview != 0) return nativeLevel;
        // A themed Rift whose rule is unknown or whose patches are missing throws instead of
        // spawning an unthemed creature.
        if (!RiftCombatRules.ValidRevision(request.CombatRule) || !Ready)
            throw new InvalidOperationException(FailureReason.Length == 0 ? "Unsupported Rift combat rule." : FailureReason);
        var view = body.GetComponent<ZNetView>();
        if (view == null || !view.IsValid() || !view.IsOwner() || !RiftCreatures.TryDefinition(view.GetZDO(), out _) || body.IsTamed())
            throw new InvalidOperationException("Rift combat modifiers require an exact fresh owned actor.");
        var z = view.GetZDO();
        // A non-zero rule means birth already ran; the tuple is written once.
        if (z.GetInt(RuleKey, 0) != 0) throw new InvalidOperationException("Rift combat birth cannot be configured twice.");
        // Endless Rifts draw theme and stars from their endless seed, other Rifts from the layout
        // seed.
        uint seed = plan.IsEndless ? plan.EndlessSeed : request.LayoutSeed;
        var modifiers = AtlasRiftModifiers.For(request.Atlas, request.CombatRule);
        if (nativeLevel < 1 || nativeLevel > MaximumLevel) throw new InvalidOperationException("Invalid fresh Rift star budget.");
        if (starless && !Beyond.Plugin.Runtime.QuestBalrogDirector.RiftCheckpointOriginal(z))
            throw new InvalidOperationException("Starless typed combat requires the exact fresh Uber boss.");
        // Extra stars are clamped to the headroom below MaximumLevel: native level 48 with 5
        // rolled stars gives min(3, 5) = 3, and the method returns 51.
        int extra = starless ? 0 : Math.Min(MaximumLevel - nativeLevel, RiftCombatRules.ExtraStarCount(modifiers.ExtraStarChance, seed, encounterOrdinal, actorIndex));
        if (extra < 0) throw new InvalidOperationException("Invalid fresh Rift star budget.");
        var theme = RiftCombatRules.Theme(seed, encounterOrdinal);
        z.Set(TierKey, request.Rank);
        z.Set(ThemeKey, (int)theme);
        z.Set(StarsKey, extra);
        for (int index = 0; index < DamageKeys.Length; index++)
        {
            // Per-type bonuses come from the atlas modifiers for this rule and are frozen now, so
            // later changes to the modifiers do not reach living actors.
            int amount = modifiers.ExtraDamage((RiftDamageTheme)index);
            // Reject corruption before it can flow into HitData; 1000% is the ceiling.
            if (amount < 0 || amount > MaximumExtraBasisPoints) throw new InvalidOperationException("Invalid frozen Rift typed damage.");
            z.Set(DamageKeys[index], amount);
        }
        // Scope is pinned to the current hash; if HashKey later changes, TryRead rejects the
        // actor.
        z.Set(ScopeKey, z.GetString(HashKey));
        z.Set(RuleKey, request.CombatRule);
        return nativeLevel + extra;
    }

    /// <summary>Copies the immutable Rift combat tuple from a matching parent to its owned morph child.</summary>
    internal static void InheritBirth(ZDO parent, ZDO child)
    {
        // Unthemed parents pass nothing to the child.
        if (parent.GetInt(RuleKey, 0) == 0) return;
        if (!TryRead(parent, out var tier, out var theme))
            throw new InvalidOperationException("Rift combat parent markers are unsupported.");
        // The child must be a carrier-wing owned child sharing the parent's hash and run, and must
        // not already hold a rule.
        if (!RiftCarrierWing.OwnedChild(child) || child.GetString(HashKey) != parent.GetString(HashKey) ||
            child.GetString(RunKey) != parent.GetString(RunKey) || child.GetInt(RuleKey, 0) != 0)
            throw new InvalidOperationException("Rift combat inheritance lost its exact parent/child identity.");
        child.Set(TierKey, tier);
        child.Set(ThemeKey, theme);
        child.Set(StarsKey, parent.GetInt(StarsKey, 0));
        foreach (var key in DamageKeys) child.Set(key, parent.GetInt(key, 0));
        // Scope comes from the child's own hash, which the check above proved equal to the
        // parent's.
        child.Set(ScopeKey, child.GetString(HashKey));
        child.Set(RuleKey, parent.GetInt(RuleKey, 0));
    }

    /// <summary>Adds stored extra stars to a child's native level, capped at the maximum level.</summary>
    internal static int InheritedLevel(ZDO child, int nativeLevel)
    {
        // Older morph spawns have no tuple and are correctly skipped without forcing a level.
        if (!TryRead(child, out _, out _)) return nativeLevel;
        // Example: native level 10 with 3 stored stars gives 13; native 50 with 3 gives 51.
        return Math.Min(MaximumLevel, nativeLevel + child.GetInt(StarsKey, 0));
    }

    /// <summary>Copies parent combat data to one exact frozen reflection child before ownership is completed.</summary>
    internal static void InheritImageBirth(ZDO parent, ZDO child)
    {
        // Rule revisions below 6 carry no reflection damage; older images remain neutral.
        if (parent.GetInt(RuleKey, 0) < 6) return;
        // The child must be a tagged mirror whose recorded parent user and id match this exact
        // parent ZDO.
        if (!TryRead(parent, out var tier, out _) || !Beyond.Plugin.Runtime.QuestBalrogDirector.RiftCheckpointOriginal(parent)
            || !Beyond.Plugin.Runtime.QuestBalrogDirector.RiftCheckpointTagged(child) || !QuestBalrogControl.IsMirror(child)
            || child.GetString(HashKey) != parent.GetString(HashKey) || child.GetString(RunKey) != parent.GetString(RunKey)
            || child.GetLong("mellarel.beyond.quest.balrog.parent-user", 0) != parent.m_uid.UserID || child.GetLong("mellarel.beyond.quest.balrog.parent-id", 0) != (long)parent.m_uid.ID
            || child.GetInt(RuleKey, 0) != 0) throw new InvalidOperationException("Rift image damage inheritance lost its exact frozen parent identity.");
        // Only tier, scope and rule are copied; without theme or damage keys the image fails
        // TryRead and is recognised only by ImageAttacker, which gives tier scaling but no themed
        // damage.
        child.Set(TierKey, tier);
        child.Set(ScopeKey, child.GetString(HashKey));
        child.Set(RuleKey, parent.GetInt(RuleKey, 0));
    }

    /// <summary>
    /// An out-of-range or missing marker makes the actor count as unthemed instead of throwing;
    /// quest-tagged actors pass only when they are the checkpoint original.
    /// </summary>
    static bool TryRead(ZDO? z, out int tier, out int theme)
    {
        tier = 0; theme = -1;
        if (z == null || z.GetInt(RuleKey, 0) == 0 || !RiftCombatRules.ValidRevision(z.GetInt(RuleKey, 0)) || !RiftCreatures.Owned(z) || (QuestBalrogControl.Tagged(z) && !Beyond.Plugin.Runtime.QuestBalrogDirector.RiftCheckpointOriginal(z)) ||
            z.GetString(ScopeKey, "") != z.GetString(HashKey)) return false;
        // Stars default to -1, so a missing key fails the range check below.
        tier = z.GetInt(TierKey, 0); theme = z.GetInt(ThemeKey, -1); int stars = z.GetInt(StarsKey, -1);
        if (!RiftCombatRules.SupportsActorTier(tier, z.GetInt(RuleKey, 0)) || theme < 0 || theme > 7 || stars < 0 || stars > MaximumExtraStars) return false;
        // Non-negative totals are validated as a complete tuple immediately before use by the damage prefix.
        foreach (var key in DamageKeys) { int value = z.GetInt(key, -1); if (value < 0 || value > MaximumExtraBasisPoints) return false; }
        return true;
    }

    /// <summary>
    /// Only enemy hits from a non-player, untamed attacker with a complete tuple qualify.
    /// </summary>
    static bool Attacker(HitData hit, out ZDO? data, out int tier, out int theme)
    {
        data = null; tier = 0; theme = -1;
        if (!Ready || hit.m_hitType != HitData.HitType.EnemyHit) return false;
        Character attacker = hit.GetAttacker();
        if (attacker == null || attacker.IsPlayer() || attacker.IsTamed()) return false;
        ZNetView view = attacker.GetComponent<ZNetView>();
        if (view == null || !view.IsValid() || !TryRead(view.GetZDO(), out tier, out theme)) return false;
        data = view.GetZDO(); return true;
    }


    /// <summary>
    /// Reflection images lack theme and damage keys, so instead of TryRead this requires rule 6 or
    /// higher, a supported tier, the mirror and checkpoint tags and a matching scope.
    /// </summary>
    static bool ImageAttacker(HitData hit, out ZDO? data, out int tier)
    {
        data = null; tier = 0;
        if (!Ready || hit.m_hitType != HitData.HitType.EnemyHit) return false;
        Character attacker = hit.GetAttacker();
        if (attacker == null || attacker.IsPlayer() || attacker.IsTamed()) return false;
        var view = attacker.GetComponent<ZNetView>();
        if (view == null || !view.IsValid()) return false;
        ZDO z = view.GetZDO();
        int rule = z.GetInt(RuleKey, 0);
        tier = z.GetInt(TierKey, 0);
        if (rule < 6 || !RiftCombatRules.SupportsActorTier(tier, rule) || !QuestBalrogControl.IsMirror(z) ||
            !Beyond.Plugin.Runtime.QuestBalrogDirector.RiftCheckpointTagged(z) || z.GetString(ScopeKey, "") != z.GetString(HashKey)) return false;
        data = z; return true;
    }

    /// <summary>Returns whether this replacement packet still carries the frozen target actor.</summary>
    internal static bool OwnsPacket(Character victim, HitData hit)
        => Ready && hit != null && Packets.TryGetValue(hit, out var packet) && packet.Victim == victim.GetInstanceID();

    /// <summary>Replays the exact actor tablet contribution consumed when our scaled replacement packet was created.</summary>
    internal static bool TryFrozenTabletPenetration(HitData hit, out int amount)
    {
        // With no recorded Packet the method returns false and amount stays 0.
        amount = 0;
        if (!Ready || hit == null || !Packets.TryGetValue(hit, out var packet)) return false;
        amount = packet.TabletPenetration;
        return true;
    }

    /// <summary>Preserves parent ownership and frozen theme tier through PoV or another layer's native clone step.</summary>
    internal static void InheritPacket(HitData original, HitData clone)
    {
        if (!Ready || !Packets.TryGetValue(original, out var packet)) return;
        // GetValue reuses a Packet already on the clone and overwrites its fields, so repeat calls
        // do not hit the duplicate-key error that Add would raise.
        var copy = Packets.GetValue(clone, _ => new Packet());
        copy.Victim = packet.Victim; copy.Tier = packet.Tier; copy.TabletPenetration = packet.TabletPenetration;
    }

    static void ScaledPacket(HitData __0, HitData __result)
    {
        // Acts only when ScaleHit returned a new HitData derived from a recorded packet; the
        // Packet and shrine data then follow to the new object.
        if (!Ready || __0 == null || __result == null || ReferenceEquals(__0, __result) || !Packets.TryGetValue(__0, out _)) return;
        InheritPacket(__0, __result);
        RiftShrineBuffs.InheritPacket(__0, __result);
    }

    /// <summary>Adds frozen Rift damage to an incoming enemy hit through a replacement packet.</summary>
    static void Incoming(Character __instance, ref HitData? __1)
    {
        // A hit that already carries this victim's Packet is skipped, so the bonus is added once
        // even if the same packet passes through again.
        if (__instance == null || __1 == null || OwnsPacket(__instance, __1)) return;
        // Themed attackers are tried first; reflection images are checked only when Attacker
        // fails.
        bool assignedBoss = Attacker(__1, out var data, out int tier, out int theme);
        if (!assignedBoss && !ImageAttacker(__1, out data, out tier)) return;
        var view = __instance.GetComponent<ZNetView>();
        // Only the victim's owner applies the bonus; self-hits and hits between actors of the same
        // run are ignored.
        if (view == null || !view.IsValid() || !view.IsOwner() || __1.GetAttacker() == __instance ||
            RiftCreatures.SameRun(__instance, __1.GetAttacker())) return;
        var packed = __1.m_damage;
        // DamageTypes is a value type (checked in Install), so AddDamage edits a copy and a
        // rejected hit leaves the packet's damage unchanged.
        if (!AddDamage(ref packed, data!, assignedBoss ? theme : -1, tier)) return;
        // Reuse an existing shrine replacement packet instead of cloning again.
        if (!RiftShrineBuffs.OwnsPacket(__instance, __1)) __1 = __1.Clone();
        __1.m_damage = packed;
        // Image hits record tier 0 and no tablet penetration, so Penetration later uses the tier-0
        // amount for them.
        Packets.Add(__1, new Packet { Victim = __instance.GetInstanceID(), Tier = assignedBoss ? tier : 0,
            TabletPenetration = assignedBoss ? EmpoweredTabletCombat.CapturePenetration(data!) : 0 });
        RiftShrineBuffs.SharePacket(__instance, __1);
    }

    /// <summary>
    /// Rejects NaN, infinite or negative channels and a zero total, then adds total × (stored
    /// points, plus 3000 on the theme channel) / 10000 to each keyed channel. Example: blunt 60,
    /// fire 40, total 100, theme 3 (fire), fire key 500: fire becomes 40 + 100 × 3500 / 10000 = 75
    /// and blunt stays 60. Damage is written back only after every step succeeds.
    /// </summary>
    static unsafe bool AddDamage(ref HitData.DamageTypes damage, ZDO data, int theme, int tier)
    {
        var values = stackalloc float[9] { damage.m_blunt, damage.m_slash, damage.m_pierce, damage.m_fire, damage.m_frost, damage.m_lightning, damage.m_poison, damage.m_spirit, damage.m_damage };
        var span = new Span<float>(values, 9); double total = 0;
        foreach (var value in span) { if (!float.IsFinite(value) || value < 0) return false; total += value; }
        if (total <= 0 || total > float.MaxValue) return false;
        // Theme -1 (image hits) skips this loop, leaving only tier scaling.
        for (int index = 0; theme >= 0 && index < DamageKeys.Length; index++)
        {
            // The total comes from the original channel values and is not updated inside this
            // loop, so bonuses on earlier channels do not raise those on later ones.
            double final = span[index] + total * (data.GetInt(DamageKeys[index], 0) + (theme == index ? 3000 : 0)) / 10000d;
            if (final > float.MaxValue) return false;
            span[index] = (float)final;
        }
        int rule = data.GetInt(RuleKey, 0);
        // Rules 6 and above pass all nine channels to tier scaling; a failure there also leaves
        // the damage untouched.
        if (rule >= 6 && !RiftCombatRules.TryScaleTierDamage(span, tier, rule)) return false;
        damage.m_blunt = span[0];
        damage.m_slash = span[1];
        damage.m_pierce = span[2];
        damage.m_fire = span[3];
        damage.m_frost = span[4];
        damage.m_lightning = span[5];
        damage.m_poison = span[6];
        damage.m_spirit = span[7];
        damage.m_damage = span[8];
        return true;
    }

    /// <summary>
    /// Lowers the resistance value given to the Layer method. The tier comes from the recorded
    /// Packet when there is one, otherwise from a live tuple on the attacker.
    /// </summary>
    static void Penetration(HitData __0, HitData.DamageType __3, ref float __4)
    {
        if (!Ready || __0 == null || !float.IsFinite(__4)) return;
        int tier;
        if (Packets.TryGetValue(__0, out var packet)) tier = packet.Tier;
        else if (!Attacker(__0, out _, out tier, out _)) return;
        // Every damaging type receives penetration; chop and pickaxe stay untouched.
        bool physical = __3 is HitData.DamageType.Blunt or HitData.DamageType.Slash or HitData.DamageType.Pierce;
        bool elemental = __3 is HitData.DamageType.Fire or HitData.DamageType.Frost or HitData.DamageType.Lightning or HitData.DamageType.Poison or HitData.DamageType.Spirit;
        if (physical || elemental)
        {
            __4 -= RiftCombatRules.ResistancePenetration(tier);
            EmpoweredTabletCombat.ApplyPenetration(__0, __3, ref __4);
        }
    }

    /// <summary>
    /// Victim is the Unity instance ID of the target, matched by OwnsPacket; Tier and
    /// TabletPenetration are fixed when Incoming builds the replacement.
    /// </summary>
    sealed class Packet { internal int Victim; internal int Tier; internal int TabletPenetration; }
}
