/*
 * Gives Rift creatures frozen combat modifiers and applies them to their hits, and separately
 * raises the stored item level of eligible Rift drops. Install uses Harmony to hook the character
 * damage RPC, a resistance layer and an enemy-difficulty hit scaler, and every hook does nothing
 * until Ready is true. ConfigureBirth writes rule, tier, theme, stars, per-type damage and scope
 * onto a fresh owned actor's ZDO, and the Inherit methods copy that state to spawned children.
 * When such an actor hits, Incoming adds damage to a hit and tags it with a Packet in a weak
 * table, which Penetration reads and ScaledPacket carries onto scaled copies. RiftItemLevels
 * rewrites a drop's gear envelope only after a full trial round trip on a clone.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace Beyond.Plugin.Integration
{
    internal static class RiftCombatModifiers
    {
        /// <summary>
        /// All ZDO keys share this prefix. A rule value of zero means the ZDO carries no frozen
        /// combat state, so the rule key also serves as the configured marker.
        /// </summary>
        private const string Prefix = "mellarel.beyond.rift.combat.";
        private const string RuleKey = Prefix + "rule";
        private const string TierKey = Prefix + "tier";
        private const string ThemeKey = Prefix + "theme";
        private const string StarsKey = Prefix + "stars";
        private const string ScopeKey = Prefix + "scope";
        private const string DamageKey = Prefix + "damage.";
        /// <summary>
        /// There is one key per damage theme index from 0 to 7, matching slots blunt through spirit
        /// in AddDamage. Each stored value is extra damage in basis points of the hit's total.
        /// </summary>
        private static readonly string[] DamageKeys =
        {
            DamageKey + "0", DamageKey + "1", DamageKey + "2", DamageKey + "3",
            DamageKey + "4", DamageKey + "5", DamageKey + "6", DamageKey + "7"
        };
        /// <summary>
        /// 100000 basis points equals +1000% of the hit total, and both writers and TryRead enforce
        /// this ceiling.
        /// </summary>
        private const int MaximumExtraBasisPoints = 100000;
        /// <summary>
        /// Install is guarded per process, so a failed install is never retried.
        /// </summary>
        private static bool _attempted;
        /// <summary>
        /// Per-hit record with the victim's instance id, the attacker tier used by Penetration, and
        /// tablet penetration captured at hit time.
        /// </summary>
        private sealed class Packet
        {
            internal int Victim; internal int Tier; internal int TabletPenetration;
        }
        /// <summary>
        /// Keyed by HitData identity, so a record lives only as long as its hit. A cloned or
        /// replaced hit has no record until InheritPacket copies one.
        /// </summary>
        private static readonly ConditionalWeakTable<HitData, Packet> Packets = new ConditionalWeakTable<HitData, Packet>();
        internal static bool Ready { get; private set; }
        /// <summary>
        /// Stays non-empty until Install succeeds, and ConfigureBirth uses it as its exception
        /// message.
        /// </summary>
        internal static string FailureReason { get; private set; } = "Rift combat support is still preparing.";

        internal static void Install(HarmonyLib.Harmony harmony)
        {
            if (_attempted) return; _attempted = true;
            System.Reflection.MethodInfo incoming = null, onDamage = null, on = null, scale = null, penetration = null;
            System.Reflection.MethodInfo scalePacket = null;
            try
            {
                // Continues only if the host assembly reports one of the listed versions and its
                // file's SHA-256 matches the pinned hash. BitConverter gives dashed uppercase hex,
                // so the dashes are removed before comparing.
                System.Reflection.Assembly pov = Pov6Compatibility.Require("Rift combat modifiers", "stats", "creatures");
                string version = Chainloader.PluginInfos["treextr.pathofvalheiman"].Metadata.Version.ToString();
                bool supported = version == "6.0.14" || version == "6.0.15" || version == "6.0.16";
                string pinnedAssembly = supported ? PovBinaryCompatibility.AssemblyHash(version) : "";
                if (pinnedAssembly.Length == 0) throw new NotSupportedException("Requires the inspected PoV 6.0.14, 6.0.15 or 6.0.16 build.");
                using (var stream = System.IO.File.OpenRead(pov.Location))
                using (var sha = System.Security.Cryptography.SHA256.Create())
                    if (BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "") != pinnedAssembly) throw new NotSupportedException("The PoV binary differs from its inspected resistance layer.");
                Type resists = pov.GetType("PassiveTree.VanillaResists", true);
                // The nested types are resolved only to build the exact parameter signature used
                // to look up Layer.
                Type marked = resists.GetNestedType("Marked", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic) ?? throw new MissingMemberException("VanillaResists.Marked");
                Type ledger = resists.GetNestedType("Ledger", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic) ?? throw new MissingMemberException("VanillaResists.Ledger");
                on = Pov6Compatibility.StaticMethod(resists, "Layer", typeof(void), typeof(HitData), marked, ledger, typeof(HitData.DamageType), typeof(float));
                scale = Pov6Compatibility.StaticMethod(
                    pov.GetType("PassiveTree.EnemyDifficulty", true),
                    "ScaleHit",
                    typeof(HitData),
                    typeof(HitData),
                    typeof(float));
                onDamage = AccessTools.DeclaredMethod(
                    typeof(Character),
                    "RPC_Damage",
                    new[] { typeof(long), typeof(HitData) },
                    null);
                // Checks the assumptions the hooks rely on. RPC_Damage must be a void instance
                // method, DamageTypes must be a struct so Incoming can edit a value copy, and
                // Clone must return HitData.
                if (onDamage == null || onDamage.ReturnType != typeof(void) || onDamage.IsStatic
                    || !typeof(HitData.DamageTypes).IsValueType
                    || AccessTools.DeclaredMethod(typeof(HitData), "Clone", Type.EmptyTypes, null)?.ReturnType != typeof(HitData))
                    throw new MissingMethodException("Native Rift incoming-hit contract.");
                incoming = AccessTools.DeclaredMethod(typeof(RiftCombatModifiers), nameof(Incoming));
                penetration = AccessTools.DeclaredMethod(typeof(RiftCombatModifiers), nameof(Penetration));
                scalePacket = AccessTools.DeclaredMethod(typeof(RiftCombatModifiers), nameof(ScaledPacket));
                if (incoming == null || penetration == null || scalePacket == null) throw new MissingMethodException("Rift combat callbacks.");
                // Harmony runs prefixes with a higher priority earlier, so 850 places Incoming
                // ahead of default-priority prefixes on the same RPC.
                harmony.Patch(onDamage, prefix: new HarmonyMethod(incoming) { priority = 850 });
                harmony.Patch(on, prefix: new HarmonyMethod(penetration));
                harmony.Patch(scale, postfix: new HarmonyMethod(scalePacket));
                // Ready is set only after all three patches are applied.
                FailureReason = "";
                Ready = true;
            }
            catch (Exception e)
            {
                Ready = false;
                FailureReason = "Rift combat support is unavailable for this Path of Valheiman build.";
                // Rolls back each patch whose target and callback were resolved. Each unpatch has
                // its own guard, so one failed cleanup does not stop the others.
                if (onDamage != null && incoming != null)
                    try { harmony.Unpatch(onDamage, incoming); }
                    catch (Exception c) { Debug.LogWarning("Beyond Rift incoming-hit cleanup: " + c.GetBaseException().Message); }
                if (on != null && penetration != null)
                    try { harmony.Unpatch(on, penetration); }
                    catch (Exception c) { Debug.LogWarning("Beyond Rift penetration cleanup: " + c.GetBaseException().Message); }
                if (scale != null && scalePacket != null)
                    try { harmony.Unpatch(scale, scalePacket); }
                    catch (Exception c) { Debug.LogWarning("Beyond Rift scaled-hit cleanup: " + c.GetBaseException().Message); }
                Debug.LogWarning("Beyond Rift combat modifiers unavailable; new themed Rifts are blocked. " + e.GetBaseException().Message);
            }
        }

        /// <summary>
        /// Returns the level the actor should spawn at. For example, with nativeLevel 3 and
        /// ExtraStarCount 5, stars = min(48, 5) = 5 and the result is 8. With nativeLevel 50 the
        /// cap is min(1, ...), so the result never exceeds 51.
        /// </summary>
        internal static int ConfigureBirth(
            Character body,
            Beyond.Core.RiftPlan plan,
            long encounterOrdinal,
            int actorIndex,
            int nativeLevel,
            bool starless = false)
        {
            Beyond.Core.RiftRequest request = plan.Request;
            // With no combat rule, rank zero, or a quest preview, the native level is returned and
            // nothing is written.
            if (request.CombatRule == 0
                || request.Rank == 0
                || request.QuestPreview != 0)
                return nativeLevel;
            // Throws when the rule revision is unknown or the hooks are not installed, so a themed
            // Rift cannot spawn actors whose modifiers would never apply.
            if (!Beyond.Core.RiftCombatRules.ValidRevision(request.CombatRule) || !Ready)
                throw new InvalidOperationException(FailureReason.Length == 0
                    ? "Unsupported Rift combat rule." : FailureReason);
            ZNetView view = body.GetComponent<ZNetView>();
            ZDO z;
            uint seed;
            Beyond.Core.AtlasRiftModifiers modifiers;
            int stars;
            Beyond.Core.RiftDamageTheme theme;
            // Only the owning client may write the markers, and the actor must be a defined Rift
            // encounter creature that is not tamed.
            if (view == null || !view.IsValid() || !view.IsOwner()
                || !Beyond.Plugin.World.RiftCreatures.TryDefinition(
                    view.GetZDO(), out Beyond.Core.RiftEncounterCreature encounter)
                || body.IsTamed())
                throw new InvalidOperationException("Rift combat modifiers require an exact fresh owned actor.");
            z = view.GetZDO();
            // A non-zero rule means the actor was already configured, and configuring it again
            // would overwrite frozen values.
            if (z.GetInt(RuleKey, 0) != 0)
                throw new InvalidOperationException("Rift combat birth cannot be configured twice.");
            // Endless runs use their own seed, and other runs use the layout seed, as input to
            // star and theme selection.
            seed = plan.IsEndless ? plan.EndlessSeed : request.LayoutSeed;
            modifiers = Beyond.Core.AtlasRiftModifiers.For(request.Atlas, request.CombatRule);
            if (nativeLevel < 1 || nativeLevel > 51)
                throw new InvalidOperationException("Invalid fresh Rift star budget.");
            if (starless && !Beyond.Plugin.Runtime.QuestBalrogDirector.RiftCheckpointOriginal(z))
                throw new InvalidOperationException("Starless typed combat requires the exact fresh Uber boss.");
            // Stars are capped so that nativeLevel + stars never exceeds 51. Starless bosses get
            // zero.
            stars = starless
                ? 0
                : Math.Min(
                    51 - nativeLevel,
                    Beyond.Core.RiftCombatRules.ExtraStarCount(
                        modifiers.ExtraStarChance,
                        seed,
                        encounterOrdinal,
                        actorIndex));
            if (stars < 0)
                throw new InvalidOperationException("Invalid fresh Rift star budget.");
            // Theme is computed from the seed and encounter ordinal only, without the actor index.
            theme = Beyond.Core.RiftCombatRules.Theme(seed, encounterOrdinal);
            z.Set(TierKey, request.Rank);
            z.Set(ThemeKey, (int)theme);
            z.Set(StarsKey, stars);
            // All eight extra-damage values are frozen onto the ZDO, and any out-of-range value
            // aborts the configuration.
            for (int i = 0; i < DamageKeys.Length; ++i)
            {
                int amount = modifiers.ExtraDamage((Beyond.Core.RiftDamageTheme)i);
                if (amount < 0 || amount > MaximumExtraBasisPoints)
                    throw new InvalidOperationException("Invalid frozen Rift typed damage.");
                z.Set(DamageKeys[i], amount);
            }
            // Scope records the current Rift hash. TryRead rejects the actor if the two later
            // differ.
            z.Set(ScopeKey, z.GetString("mellarel.beyond.rift.hash", ""));
            z.Set(RuleKey, request.CombatRule);
            return nativeLevel + stars;
        }

        /// <summary>
        /// Copies a parent's full frozen state onto a carrier-wing child. It requires matching Rift
        /// hash and run strings and an unconfigured child.
        /// </summary>
        internal static void InheritBirth(ZDO parent, ZDO child)
        {
            // A parent without combat state passes nothing down.
            if (parent.GetInt(RuleKey, 0) == 0) return;
            if (!TryRead(parent, out int tier, out int theme))
                throw new InvalidOperationException("Rift combat parent markers are unsupported.");
            if (!Beyond.Plugin.World.RiftCarrierWing.OwnedChild(child)
                || child.GetString("mellarel.beyond.rift.hash", "")
                    != parent.GetString("mellarel.beyond.rift.hash", "")
                || child.GetString("mellarel.beyond.rift.run", "")
                    != parent.GetString("mellarel.beyond.rift.run", "")
                || child.GetInt(RuleKey, 0) != 0)
                throw new InvalidOperationException("Rift combat inheritance lost its exact parent/child identity.");
            child.Set(TierKey, tier);
            child.Set(ThemeKey, theme);
            child.Set(StarsKey, parent.GetInt(StarsKey, 0));
            foreach (string key in DamageKeys) child.Set(key, parent.GetInt(key, 0));
            // Scope is taken from the child's own hash, which the check above makes equal to the
            // parent's.
            child.Set(ScopeKey, child.GetString("mellarel.beyond.rift.hash", ""));
            child.Set(RuleKey, parent.GetInt(RuleKey, 0));
        }

        /// <summary>
        /// Adds frozen stars to a child's native level only if its state validates, capped at 51.
        /// For example, native 49 plus 5 stars gives 51.
        /// </summary>
        internal static int InheritedLevel(ZDO child, int nativeLevel)
        {
            return TryRead(child, out _, out _)
                ? Math.Min(51, nativeLevel + child.GetInt(StarsKey, 0))
                : nativeLevel;
        }

        /// <summary>
        /// Only rule revisions 6 and above support mirror images. Tier, scope and rule are copied,
        /// but theme, stars and damage are not. The mirror therefore fails TryRead, because theme
        /// defaults to -1, and is recognised only through ImageAttacker.
        /// </summary>
        internal static void InheritImageBirth(ZDO parent, ZDO child)
        {
            if (parent.GetInt(RuleKey, 0) < 6) return;
            if (!TryRead(parent, out int tier, out _)
                || !Beyond.Plugin.Runtime.QuestBalrogDirector.RiftCheckpointOriginal(parent)
                || !Beyond.Plugin.Runtime.QuestBalrogDirector.RiftCheckpointTagged(child)
                || !Beyond.Plugin.World.QuestBalrogControl.IsMirror(child)
                || child.GetString("mellarel.beyond.rift.hash", "")
                    != parent.GetString("mellarel.beyond.rift.hash", "")
                || child.GetString("mellarel.beyond.rift.run", "")
                    != parent.GetString("mellarel.beyond.rift.run", "")
                || child.GetLong("mellarel.beyond.quest.balrog.parent-user", 0L)
                    != parent.m_uid.UserID
                || child.GetLong("mellarel.beyond.quest.balrog.parent-id", 0L)
                    != (long)parent.m_uid.ID
                || child.GetInt(RuleKey, 0) != 0)
                throw new InvalidOperationException(
                    "Rift image damage inheritance lost its exact frozen parent identity.");
            child.Set(TierKey, tier);
            child.Set(ScopeKey, child.GetString("mellarel.beyond.rift.hash", ""));
            child.Set(RuleKey, parent.GetInt(RuleKey, 0));
        }

        /// <summary>
        /// Validates every frozen field. It rejects a null or unconfigured ZDO, an unknown
        /// revision, an unowned creature, a tagged non-original checkpoint, and a scope that no
        /// longer matches the hash. It also enforces theme 0–7, stars 0–50 and damage 0 to the
        /// maximum.
        /// </summary>
        private static bool TryRead(ZDO z, out int tier, out int theme)
        {
            tier = 0;
            theme = -1;
            if (z == null || z.GetInt(RuleKey, 0) == 0
                || !Beyond.Core.RiftCombatRules.ValidRevision(z.GetInt(RuleKey, 0))
                || !Beyond.Plugin.World.RiftCreatures.Owned(z)
                || (Beyond.Plugin.World.QuestBalrogControl.Tagged(z)
                    && !Beyond.Plugin.Runtime.QuestBalrogDirector.RiftCheckpointOriginal(z))
                || z.GetString(ScopeKey, "") != z.GetString("mellarel.beyond.rift.hash", ""))
                return false;
            tier = z.GetInt(TierKey, 0);
            theme = z.GetInt(ThemeKey, -1);
            int stars = z.GetInt(StarsKey, -1);
            if (!Beyond.Core.RiftCombatRules.SupportsActorTier(
                    tier,
                    z.GetInt(RuleKey, 0))
                || theme < 0 || theme > 7 || stars < 0 || stars > 50) return false;
            foreach (string key in DamageKeys)
            {
                int amount = z.GetInt(key, -1);
                if (amount < 0 || amount > MaximumExtraBasisPoints) return false;
            }
            return true;
        }

        /// <summary>
        /// Accepts only enemy hits from a non-player, untamed attacker whose ZDO passes TryRead,
        /// and returns that ZDO with its tier and theme.
        /// </summary>
        private static bool Attacker(HitData hit, out ZDO data, out int tier, out int theme)
        {
            data = null;
            tier = 0;
            theme = -1;
            if (!Ready || hit.m_hitType != HitData.HitType.EnemyHit) return false;
            Character attacker = hit.GetAttacker();
            if (attacker == null || attacker.IsPlayer() || attacker.IsTamed()) return false;
            ZNetView view = attacker.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || !TryRead(view.GetZDO(), out tier, out theme)) return false;
            data = view.GetZDO();
            return true;
        }

        /// <summary>
        /// Path for mirror images with rule 6 or above. It checks rule, tier, mirror tag,
        /// checkpoint tag and scope, but not theme or damage values.
        /// </summary>
        private static bool ImageAttacker(HitData hit, out ZDO data, out int tier)
        {
            data = null;
            tier = 0;
            if (!Ready || hit.m_hitType != HitData.HitType.EnemyHit) return false;
            Character attacker = hit.GetAttacker();
            if (attacker == null || attacker.IsPlayer() || attacker.IsTamed()) return false;
            ZNetView view = attacker.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) return false;
            ZDO z = view.GetZDO();
            int rule = z.GetInt(RuleKey, 0);
            tier = z.GetInt(TierKey, 0);
            if (rule < 6
                || !Beyond.Core.RiftCombatRules.SupportsActorTier(tier, rule)
                || !Beyond.Plugin.World.QuestBalrogControl.IsMirror(z)
                || !Beyond.Plugin.Runtime.QuestBalrogDirector.RiftCheckpointTagged(z)
                || z.GetString(ScopeKey, "") != z.GetString("mellarel.beyond.rift.hash", ""))
                return false;
            data = z;
            return true;
        }

        /// <summary>
        /// True only when this hit already carries a packet for this victim. Incoming uses it to
        /// avoid adding damage twice to the same hit object.
        /// </summary>
        internal static bool OwnsPacket(Character victim, HitData hit)
        {
            return Ready && hit != null && Packets.TryGetValue(hit, out Packet packet)
                && packet.Victim == victim.GetInstanceID();
        }

        internal static bool TryFrozenTabletPenetration(HitData hit, out int amount)
        {
            amount = 0;
            if (!Ready || hit is null || !Packets.TryGetValue(hit, out var packet)) return false;
            amount = packet.TabletPenetration;
            return true;
        }

        /// <summary>
        /// GetValue reuses any packet the clone already has or creates one, then overwrites all
        /// three fields from the original.
        /// </summary>
        internal static void InheritPacket(HitData original, HitData clone)
        {
            if (!Ready || !Packets.TryGetValue(original, out Packet packet)) return;
            Packet copy = Packets.GetValue(clone, _ => new Packet());
            copy.Victim = packet.Victim;
            copy.Tier = packet.Tier;
            copy.TabletPenetration = packet.TabletPenetration;
        }

        /// <summary>
        /// Postfix on the difficulty scaler. When the scaler returns a different HitData, the
        /// combat and shrine packets move to it, so later hooks still find them. If the same object
        /// is returned, nothing is needed.
        /// </summary>
        private static void ScaledPacket(HitData __0, HitData __result)
        {
            if (!Ready || __0 == null || __result == null || __0 == __result) return;
            if (!Packets.TryGetValue(__0, out _)) return;
            InheritPacket(__0, __result);
            RiftShrineBuffs.InheritPacket(__0, __result);
        }

        /// <summary>
        /// Prefix on RPC_Damage. The hit parameter is taken by ref, so assigning a clone changes
        /// the hit the original method processes.
        /// </summary>
        private static void Incoming(Character __instance, ref HitData __1)
        {
            if (__instance == null || __1 == null || OwnsPacket(__instance, __1)) return;
            bool camp = Attacker(__1, out ZDO z, out int tier, out int theme);
            // A frozen camp attacker is tried first. Otherwise the attacker must be a mirror
            // image.
            if (!camp && !ImageAttacker(__1, out z, out tier)) return;
            ZNetView view = __instance.GetComponent<ZNetView>();
            // Only the victim's owner modifies the hit. Self-hits and hits between creatures of
            // the same run are left alone.
            if (view == null || !view.IsValid() || !view.IsOwner()
                || __1.GetAttacker() == __instance || Beyond.Plugin.World.RiftCreatures.SameRun(
                    __instance, __1.GetAttacker()))
                return;
            // DamageTypes is a struct, so this is a copy. If AddDamage fails, the hit keeps its
            // original damage.
            HitData.DamageTypes damages = __1.m_damage;
            // Mirror images pass theme -1, which skips per-type bonuses and leaves only tier
            // scaling.
            if (!AddDamage(ref damages, z, camp ? theme : -1, tier)) return;
            // The hit is cloned before editing unless RiftShrineBuffs already holds a packet for
            // it with this victim, in which case that object is edited in place.
            if (!RiftShrineBuffs.OwnsPacket(__instance, __1)) __1 = __1.Clone();
            __1.m_damage = damages;
            // Mirror hits record tier 0 and no tablet penetration. Only camp hits carry their
            // attacker tier into Penetration.
            Packets.Add(__1, new Packet { Victim = __instance.GetInstanceID(), Tier = camp ? tier : 0,
                TabletPenetration =
                    camp ? EmpoweredTabletCombat.CapturePenetration(z) : 0 });
            RiftShrineBuffs.SharePacket(__instance, __1);
        }

        // Simultaneous theme bonuses are snapshotted before scalar mutation.
        private static unsafe bool AddDamage(
            ref HitData.DamageTypes damage, ZDO data, int theme, int tier)
        {
            // Nine slots are used: eight themed types in DamageKeys order, plus the untyped
            // m_damage at index 8, which is counted in the total but never themed.
            float* values = stackalloc float[9];
            values[0] = damage.m_blunt;
            values[1] = damage.m_slash;
            values[2] = damage.m_pierce;
            values[3] = damage.m_fire;
            values[4] = damage.m_frost;
            values[5] = damage.m_lightning;
            values[6] = damage.m_poison;
            values[7] = damage.m_spirit;
            values[8] = damage.m_damage;
            Span<float> types = new Span<float>(values, 9);
            double total = 0;
            foreach (float value in types)
            {
                // Any NaN, infinite or negative component rejects the whole hit, leaving it
                // unmodified.
                if (!float.IsFinite(value) || value < 0f) return false;
                total += value;
            }
            // A zero total has nothing to scale. The total is computed once before the loop, so
            // raising one type does not feed later types.
            if (total <= 0 || total > float.MaxValue) return false;
            // Example: blunt 100 and fire 50 give a total of 150. With theme 3 (fire) and stored
            // fire 2000, fire becomes 50 + 150 × 5000 / 10000 = 125. With blunt stored 0, blunt
            // stays 100.
            for (int i = 0; theme >= 0 && i < DamageKeys.Length; ++i)
            {
                double result = types[i] + total
                    * (data.GetInt(DamageKeys[i]) + (theme == i ? 3000 : 0)) / 10000.0;
                // An overflow aborts before any field is written back.
                if (result > float.MaxValue) return false;
                types[i] = (float)result;
            }
            // Rule revisions 6 and above also scale the span in place by tier, and a failed
            // scaling cancels the whole modification.
            int rule = data.GetInt(RuleKey, 0);
            if (rule >= 6
                && !Beyond.Core.RiftCombatRules.TryScaleTierDamage(
                    types,
                    tier,
                    rule))
                return false;
            damage.m_blunt = types[0];
            damage.m_slash = types[1];
            damage.m_pierce = types[2];
            damage.m_fire = types[3];
            damage.m_frost = types[4];
            damage.m_lightning = types[5];
            damage.m_poison = types[6];
            damage.m_spirit = types[7];
            damage.m_damage = types[8];
            return true;
        }

        /// <summary>
        /// Prefix on the resistance layer. Here __3 is the damage type and __4 is the float
        /// argument, which is lowered by tier penetration and then by tablet penetration.
        /// </summary>
        private static void Penetration(HitData __0, HitData.DamageType __3, ref float __4)
        {
            if (!Ready || __0 == null || !float.IsFinite(__4)) return;
            int tier;
            // The packet's tier is preferred. Hits without a packet fall back to a live attacker
            // lookup.
            if (Packets.TryGetValue(__0, out Packet packet)) tier = packet.Tier;
            else if (!Attacker(__0, out _, out tier, out _)) return;
            // Only the eight combat types are affected, so any other type keeps its value.
            bool applies = __3 == HitData.DamageType.Blunt || __3 == HitData.DamageType.Slash
                || __3 == HitData.DamageType.Pierce || __3 == HitData.DamageType.Fire
                || __3 == HitData.DamageType.Frost || __3 == HitData.DamageType.Lightning
                || __3 == HitData.DamageType.Poison || __3 == HitData.DamageType.Spirit;
            if (!applies) return;
            __4 -= (float)Beyond.Core.RiftCombatRules.ResistancePenetration(tier);
            EmpoweredTabletCombat.ApplyPenetration(__0, __3, ref __4);
        }
    }

    internal static class RiftItemLevels
    {
        /// <summary>
        /// Raises the stored item level of a fresh Rift drop. It skips stacks, tablets, and the
        /// prefab's own shared item data, which would change every later copy.
        /// </summary>
        internal static void ApplyFresh(ItemDrop.ItemData item, Beyond.Core.RiftRequest request)
        {
            if (request.ItemLevelRule == 0
                || request.Rank == 0
                || item?.m_dropPrefab == null || item.m_shared == null
                || item.m_stack != 1 || EmpoweredTabletItem.Is(item)
                || ReferenceEquals(item, item.m_dropPrefab.GetComponent<ItemDrop>()?.m_itemData)) return;
            string original = null;
            bool changed = false;
            try
            {
                // Only common, magic and rare items whose rarity is not capped down are eligible.
                PassiveTree.ItemRarity rarity = PassiveTree.Rarity.Of(item);
                if (rarity != PassiveTree.ItemRarity.Common
                    && rarity != PassiveTree.ItemRarity.Magic
                    && rarity != PassiveTree.ItemRarity.Rare) return;
                // Special jewels, unique gear, items without a gear envelope, and envelopes longer
                // than 32768 characters are skipped.
                if (!PassiveTree.Rarity.CanHave(item)
                    || PassiveTree.Rarity.Capped(item, rarity) != rarity
                    || PassiveTree.Jewels.IsSpecial(item) || PassiveTree.Loot.UniqueGear.Is(item)
                    || PassiveTree.LootAffixes.HasUnique(item.m_dropPrefab.name)
                    || item.m_customData == null || !item.m_customData.TryGetValue("pt.gear", out original)
                    || original.Length > 32768) return;
                var envelope = PassiveTree.Loot.GearEnvelope.Decode(original);
                // The envelope must re-encode byte-for-byte and have a GUID in "N" form, a level
                // of 0–100000, at most 16 affixes, and extensions of exactly "tiers8" followed by
                // null.
                if (envelope is null || envelope.Encode() != original || !Guid.TryParseExact(envelope.Guid, "N", out _) || envelope.ItemLevel is < 0 or > 100000
                    || envelope.Affixes.Count > 16 || envelope.Extensions.Length != 2
                    || envelope.Extensions[0] != "tiers8"
                    || envelope.Extensions[1] is not null) return;
                // An envelope rebuilt from only GUID, origin, level and affixes must encode
                // identically. This shows no other field holds data that the rewrite could lose.
                var preview = new PassiveTree.Loot.GearEnvelope
                {
                    Guid = envelope.Guid,
                    Origin = envelope.Origin,
                    ItemLevel = envelope.ItemLevel
                };
                preview.Affixes.AddRange(envelope.Affixes);
                if (preview.Encode() != original) return;
                int computed = Beyond.Core.RiftItemLevelRules.Apply(request, envelope.ItemLevel);
                if (computed == envelope.ItemLevel) return;
                var tags = PassiveTree.Loot.ItemTags.Of(item);
                // Each affix needs 1–8 known, finite mods and a non-special generated tier that
                // fits the item's tags at both the old and new level. Any failure leaves the item
                // unchanged.
                foreach (var affix in envelope.Affixes)
                {
                    if (affix == null || PassiveTree.Loot.LootRoller.Stale(affix)
                        || affix.Mods.Count is < 1 or > 8
                        || affix.Mods.Exists(mod => !mod.Known || !float.IsFinite(mod.Value)
                            || !float.IsFinite(mod.Rolled))) return;
                    var definition = affix.Definition;
                    var tier = definition?.Tier(affix.Tier);
                    if (definition == null || tier == null || tier.Special || !definition.Generation
                        || !definition.UsableOn(tags) || !definition.Fits(tags, envelope.ItemLevel) || !definition.Fits(tags, computed)) return;
                }
                int oldLevel = envelope.ItemLevel;
                envelope.ItemLevel = computed;
                string replacement = envelope.Encode();
                // The trial runs on a clone with its own ordinal dictionary, so the real item is
                // untouched until the result is verified.
                ItemDrop.ItemData candidate = item.Clone();
                candidate.m_customData = new Dictionary<string, string>(
                    item.m_customData, StringComparer.Ordinal) { ["pt.gear"] = replacement };
                PassiveTree.ItemAffixes.Invalidate(candidate);
                var preparedEnvelope = PassiveTree.Loot.GearEnvelope.Of(candidate);
                if (preparedEnvelope is null || preparedEnvelope.Encode() != replacement
                    || preparedEnvelope.ItemLevel != computed
                    || PassiveTree.Rarity.Of(candidate) != rarity) return;
                // Restoring the old level on the prepared envelope must reproduce the original
                // text, which shows the level is the only change.
                preparedEnvelope.ItemLevel = oldLevel;
                if (preparedEnvelope.Encode() != original) return;
                item.m_customData["pt.gear"] = replacement;
                // changed is set only after the write, so the catch restores the original text
                // only when it was actually replaced.
                changed = true;
                PassiveTree.ItemAffixes.Invalidate(item);
            }
            catch (Exception e)
            {
                if (changed && original != null)
                {
                    item.m_customData["pt.gear"] = original;
                    try { PassiveTree.ItemAffixes.Invalidate(item); } catch { }
                }
                // The log call is guarded as well, so no exception leaves this method.
                try { BeyondPlugin.Instance?.LoggerForWorld(
                    "Rift crafting base kept its original item level: " + e.Message); } catch { }
            }
        }
    }
}
