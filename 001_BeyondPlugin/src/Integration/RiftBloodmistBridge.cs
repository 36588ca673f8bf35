/*
 * Scales rift creatures' health and damage, and one kind of Archon shield, while a Bloodmist
 * expedition is active. It also records base and target values on each creature's ZDO so the
 * multiplication happens only once. Activate registers up to four run contexts, and ContextFor
 * matches a creature's ZDO to one of them by run, slot, world and position. A RiftBloodmistActor
 * component calls Step on the owning peer, which writes the values, verifies them with
 * RequireReceipt and then applies them. A Harmony prefix on the Blighted check answers from those
 * fields, and the death patches snapshot admission, atlas and bounty for the later bounty and
 * export checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Beyond.Core;
using Beyond.Plugin.Runtime;
using Beyond.Plugin.World;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace Beyond.Plugin.Integration;

internal static class RiftBloodmistBridge
{
    /// <summary>
    /// Identity of one activated expedition, plus the health multiplier and bounty derived from its
    /// atlas at activation time.
    /// </summary>
    private sealed class Context
    {
        internal string Run = "";
        internal int Slot;
        internal string Admission = "";
        internal string Atlas = "";
        internal long World;
        internal float Health;
        internal double Bounty;
    }

    /// <summary>
    /// Keyed by run id with ordinal comparison; Activate keeps it at four entries or fewer.
    /// </summary>
    private static readonly Dictionary<string, Context> Active = new(StringComparer.Ordinal);
    private static Harmony? _patches;
    private static bool _initialized;
    /// <summary>
    /// Becomes empty only after Initialize succeeds; otherwise it holds the base exception message
    /// shown by UnavailableReason.
    /// </summary>
    private static string _unavailable = "Bloodmist integration is not initialized.";
    /// <summary>
    /// Frame number and count used by Step to limit fresh applications across all actors to two per
    /// frame.
    /// </summary>
    private static int _frame = -1;
    private static int _appliedThisFrame;
    private const string Key = "mellarel.beyond.rift.bloodmist.";
    private const string HealthScale = "mellarel.beyond.healthScale";
    private const string DamageScale = "mellarel.beyond.damageScale";

    /// <summary>
    /// Reading this runs the one-time initialization, and it is true only if the Blighted patch was
    /// installed.
    /// </summary>
    internal static bool Ready
    {
        get
        {
            Initialize();
            return _patches is not null;
        }
    }

    internal static string UnavailableReason
    {
        get
        {
            Initialize();
            return _unavailable;
        }
    }

    /// <summary>
    /// The flag is set before the try, so a failed initialization is not retried. Ensure and
    /// IsBlighted are only resolved, never patched, so a missing signature still makes the whole
    /// bridge unavailable. On failure any partial patch is removed and combat keeps its existing
    /// behaviour.
    /// </summary>
    private static void Initialize()
    {
        if (_initialized) return;
        _initialized = true;
        try
        {
            var bloodmist = Pov6Compatibility.Require("Bloodmist combat bridge", "creatures", "difficulty");
            var blight = bloodmist.GetType("PassiveTree.BlightBlood", true);
            var difficulty = bloodmist.GetType("PassiveTree.EnemyDifficulty", true);
            var mist = bloodmist.GetType("PassiveTree.BlightMist", true);
            var blighted = Pov6Compatibility.StaticMethod(blight, "Blighted", typeof(bool), typeof(Character));
            _ = Pov6Compatibility.StaticMethod(difficulty, "Ensure", typeof(void), typeof(Character));
            _ = Pov6Compatibility.StaticMethod(mist, "IsBlighted", typeof(bool), typeof(Character));
            _patches = new Harmony("mellarel.beyond.rift-bloodmist");
            _patches.Patch(blighted,
                prefix: new HarmonyMethod(AccessTools.Method(typeof(RiftBloodmistBridge),
                    nameof(NativeBloodAttack))));
            _unavailable = "";
        }
        catch (Exception error)
        {
            _patches?.UnpatchSelf();
            _patches = null;
            _unavailable = error.GetBaseException().Message;
            BeyondPlugin.Instance?.LoggerForWorld("Rift Bloodmist is unavailable; existing combat remains unchanged: "
                                                  + _unavailable);
        }
    }

    /// <summary>
    /// The run must be a 32-digit hex GUID in "N" format, the slot 0 to 3, and the admission 64 hex
    /// characters. For example, ExtraHealthFraction 0.5 gives Health = 1.3 * 1.5 = 1.95.
    /// </summary>
    internal static void Activate(string run, int slot, string admissionHash, AtlasSnapshot atlas)
    {
        if (!Ready) throw new InvalidOperationException(UnavailableReason);
        if (!Guid.TryParseExact(run, "N", out _) || slot < 0 || slot >= 4
            || !Digest(admissionHash) || atlas is null || ZNet.instance == null)
            throw new ArgumentException("Bloodmist activation needs the exact authenticated expedition.");
        var context = new Context
        {
            Run = run, Slot = slot, Admission = admissionHash, Atlas = atlas.ContentHash,
            World = ZNet.instance.GetWorldUID(),
            Health = 1.3f * (1f + (float)Beyond.Core.RiftBloodmistRules.ExtraHealthFraction(atlas)),
            Bounty = Beyond.Core.RiftBloodmistRules.BountyMultiplier(atlas)
        };
        // Re-activating the same run with an identical slot, admission, atlas and world is a
        // no-op, and the existing Health and Bounty are kept. Any difference throws.
        if (Active.TryGetValue(run, out var existing))
        {
            if (existing.Slot != slot || existing.Admission != admissionHash
                || existing.Atlas != context.Atlas || existing.World != context.World)
                throw new InvalidOperationException("An active Bloodmist expedition changed its frozen identity.");
            return;
        }
        // The capacity check applies only to runs not already present.
        if (Active.Count >= 4)
            throw new InvalidOperationException("Bloodmist context capacity is occupied.");
        Active.Add(run, context);
    }

    internal static void Close(string run)
    {
        Active.Remove(run);
    }

    /// <summary>
    /// Also resets the per-frame budget, so the next Step starts counting from zero.
    /// </summary>
    internal static void Clear()
    {
        Active.Clear();
        _frame = -1;
        _appliedThisFrame = 0;
    }

    /// <summary>
    /// True only while the stored world UID still matches the loaded world.
    /// </summary>
    internal static bool IsActive(string run, int slot)
    {
        return Active.TryGetValue(run, out var context) && context.Slot == slot
               && ZNet.instance != null && context.World == ZNet.instance.GetWorldUID();
    }

    internal static bool XpActive(ZDO actor, string admission, string atlas)
    {
        return _patches is not null && ContextFor(actor, out var context)
               && context.Admission == admission && context.Atlas == atlas;
    }

    /// <summary>
    /// Accepts exactly 64 hex characters of either case; null and other lengths fail.
    /// </summary>
    private static bool Digest(string value)
    {
        return value is not null && value.Length == 64 && value.All(ch =>
            ch is >= '0' and <= '9' or >= 'a' and <= 'f' or >= 'A' and <= 'F');
    }

    /// <summary>
    /// A creature matches only if it is rift-owned, its run and slot fields name an active context
    /// in this world, and its position passes the slot's boss position rule.
    /// </summary>
    private static bool ContextFor(ZDO? z, out Context context)
    {
        context = null!;
        if (z is null || ZNet.instance == null || !RiftCreatures.Owned(z)
            || !Active.TryGetValue(z.GetString("mellarel.beyond.rift.run"), out var active)
            || active.World != ZNet.instance.GetWorldUID()
            || z.GetInt("mellarel.beyond.rift.slot", -1) != active.Slot
            || !RiftBossUniquePolicy.PositionValid(active.Slot, z.GetPosition().x,
                z.GetPosition().y, z.GetPosition().z)) return false;
        context = active;
        return true;
    }

    /// <summary>
    /// Carrier-wing children are accepted at once with nativeBlood false. Other actors must appear
    /// in the admitted plan at their stored index, and that entry must agree in slot, creature id,
    /// content hash and prefab hash.
    /// </summary>
    private static bool ExactActor(ZDO z, Context context, out bool nativeBlood)
    {
        nativeBlood = false;
        if (RiftCarrierWing.OwnedChild(z)) return true;
        var walk = BeyondPlugin.Instance?.RiftWalk;
        if (!RiftCreatures.TryDefinition(z, out var definition) || walk is null
            || !walk.TryActorLootPlan(z, out var plan, out var admitted)
            || plan.Request.Atlas.ContentHash != context.Atlas) return false;
        var index = z.GetInt("mellarel.beyond.rift.actor", -1);
        var actors = admitted.Actors;
        if (index < 0 || index >= actors.Count) return false;
        var actor = actors[index];
        if (actor.Slot != index || actor.Creature.Id != definition.Id
            || z.GetString("mellarel.beyond.rift.hash") != admitted.ContentHash
            || z.GetPrefab() != RiftCreatures.PrefabFor(actor.Creature).GetStableHashCode()) return false;
        // Native blood is allowed only for unnamed, non-conclave creatures whose id does not start
        // with "void_".
        nativeBlood = !actor.Named && definition.Conclave is null
                                   && !definition.Id.StartsWith("void_", StringComparison.Ordinal);
        return true;
    }

    /// <summary>
    /// Idempotent: a second call finds the existing component and adds nothing.
    /// </summary>
    internal static void Attach(GameObject body)
    {
        if (body.GetComponent<RiftBloodmistActor>() == null) body.AddComponent<RiftBloodmistActor>();
    }

    /// <summary>
    /// Calls Step with bounded false, so a newly born creature is scaled at once regardless of the
    /// per-frame budget.
    /// </summary>
    internal static void ConfigureBirth(Character body)
    {
        Attach(body.gameObject);
        Step(body, false);
    }

    /// <summary>
    /// A return of true means done or nothing to do, and the caller waits before trying again.
    /// False means the frame budget is used up and the caller should retry next frame. Non-owners,
    /// dead bodies and unmatched creatures return true without writing anything.
    /// </summary>
    internal static bool Step(Character body, bool bounded = true)
    {
        var view = body == null ? null : body.GetComponent<ZNetView>();
        if (body == null || body.IsDead() || view == null || !view.IsValid() || !view.IsOwner()
            || !ContextFor(view.GetZDO(), out var context)) return true;
        var z = view.GetZDO();
        // An already completed creature is only re-verified, so a tampered or mismatched record
        // throws instead of being scaled again.
        if (z.GetString(Key + "admission") == context.Admission && z.GetBool(Key + "complete", false))
        {
            RequireReceipt(z, context);
            return true;
        }
        if (_frame != Time.frameCount)
        {
            _frame = Time.frameCount;
            _appliedThisFrame = 0;
        }
        // The budget is shared by every actor, so at most two unbounded-free applications happen
        // per frame.
        if (bounded && _appliedThisFrame >= 2) return false;
        if (!ExactActor(z, context, out var nativeBlood)) return true;
        // Base and target values are written only once, before the live scales change. A retry
        // after an interruption therefore reuses the same base. Example: native health 2 with
        // Health 1.95 gives a target of 3.9, and damage 2 gives 2.2.
        if (string.IsNullOrEmpty(z.GetString(Key + "admission")))
        {
            var nativeHealth = z.GetFloat(HealthScale, 1f);
            var nativeDamage = z.GetFloat(DamageScale, 1f);
            if (!FiniteScale(nativeHealth, HealthScaleLimit(z)) || !FiniteScale(nativeDamage, 10000f))
                throw new InvalidOperationException("Bloodmist retained an invalid authored actor scale.");
            z.Set(Key + "base-health", nativeHealth);
            z.Set(Key + "base-damage", nativeDamage);
            z.Set(Key + "target-health", nativeHealth * context.Health);
            z.Set(Key + "target-damage", nativeDamage * 1.1f);
            z.Set(Key + "native-blood", nativeBlood);
            z.Set(Key + "atlas", context.Atlas);
            z.Set(Key + "admission", context.Admission);
        }
        // This accepts live scales equal to either base or target, so a half-applied state passes
        // and is finished below.
        RequireReceipt(z, context);
        var targetHealth = z.GetFloat(Key + "target-health");
        var targetDamage = z.GetFloat(Key + "target-damage");
        z.Set(HealthScale, targetHealth); z.Set(DamageScale, targetDamage);
        PassiveTree.EnemyDifficulty.Ensure(body);
        ScaleExistingShield(body, z, context.Health);
        // Written last, so complete is set only after the scales, difficulty and shield have been
        // applied.
        z.Set(Key + "complete", true);
        _appliedThisFrame++;
        return true;
    }

    /// <summary>
    /// Only the ArchonOfIfrit kind is handled. An uninitialized shield is marked complete without
    /// creating one. Example: max 500, current 200 and factor 1.95 become 975 and 390.
    /// </summary>
    private static void ScaleExistingShield(Character body, ZDO z, float factor)
    {
        var agent = body.GetComponent<ConclaveAgent>();
        if (agent is null || agent.Kind != ConclaveKind.ArchonOfIfrit) return;
        if (!z.GetBool("mellarel.beyond.conclave.shieldInitialized"))
        {
            z.Set(Key + "shield-complete", true);
            return;
        }
        if (z.GetBool(Key + "shield-complete")) return;
        if (!z.GetBool(Key + "shield-intent"))
        {
            if (!z.GetFloat("mellarel.beyond.conclave.shieldMax", out var max)
                || !z.GetFloat("mellarel.beyond.conclave.shield", out var current)
                || !FiniteScale(max, BeyondDifficulty.Maximum(z, 100000000f)) || float.IsNaN(current) || float.IsInfinity(current)
                || current < 0f || current > max)
                throw new InvalidOperationException("Bloodmist retained ambiguous Archon shield evidence without manufacturing a shield.");
            z.Set(Key + "base-shield-max", max);
            z.Set(Key + "base-shield", current);
            z.Set(Key + "target-shield-max", max * factor);
            z.Set(Key + "target-shield", current * factor);
            z.Set(Key + "shield-intent", true);
        }
        var baseMax = z.GetFloat(Key + "base-shield-max");
        var baseShield = z.GetFloat(Key + "base-shield");
        var targetMax = z.GetFloat(Key + "target-shield-max");
        var targetShield = z.GetFloat(Key + "target-shield");
        // The live shield values must still equal either the recorded base or the target; anything
        // else throws rather than multiplying a value of unknown origin.
        if (!FiniteScale(baseMax, BeyondDifficulty.Maximum(z, 100000000f)) || !Mathf.Approximately(targetMax, baseMax * factor)
            || !Mathf.Approximately(targetShield, baseShield * factor)
            || !(Mathf.Approximately(z.GetFloat("mellarel.beyond.conclave.shieldMax"), baseMax)
                 || Mathf.Approximately(z.GetFloat("mellarel.beyond.conclave.shieldMax"), targetMax))
            || !(Mathf.Approximately(z.GetFloat("mellarel.beyond.conclave.shield"), baseShield)
                 || Mathf.Approximately(z.GetFloat("mellarel.beyond.conclave.shield"), targetShield)))
            throw new InvalidOperationException("Bloodmist Archon shield application is ambiguous; exact evidence retained.");
        z.Set("mellarel.beyond.conclave.shieldMax", targetMax);
        z.Set("mellarel.beyond.conclave.shield", targetShield);
        z.Set(Key + "shield-complete", true);
    }

    /// <summary>
    /// Zero, negative, NaN, infinite and above-maximum values are all rejected.
    /// </summary>
    private static bool FiniteScale(float value, float maximum)
    {
        return !float.IsNaN(value) && !float.IsInfinity(value) && value > 0f && value <= maximum;
    }

    private static float HealthScaleLimit(ZDO native)
    {
        // Actors using the extended health scheme get the technical maximum instead of the normal
        // 10000 limit.
        return RiftBalrogNativeHealth.Extended(native)
            ? RiftBalrogHealthRules.TechnicalMaximumScale
            : 10000f;
    }

    /// <summary>
    /// Throws unless the record matches this context, the targets equal base times Health and base
    /// times 1.1, and each live scale equals its base or target.
    /// </summary>
    private static void RequireReceipt(ZDO z, Context context)
    {
        var baseHealth = z.GetFloat(Key + "base-health"); var baseDamage = z.GetFloat(Key + "base-damage");
        var targetHealth = z.GetFloat(Key + "target-health"); var targetDamage = z.GetFloat(Key + "target-damage");
        if (z.GetString(Key + "admission") != context.Admission || z.GetString(Key + "atlas") != context.Atlas
            || !FiniteScale(baseHealth, HealthScaleLimit(z)) || !FiniteScale(baseDamage, 10000f)
            || !FiniteScale(targetHealth, RiftBalrogNativeHealth.Extended(z)
                ? RiftBalrogHealthRules.TechnicalMaximumScale
                : float.MaxValue)
            || !Mathf.Approximately(targetHealth, baseHealth * context.Health)
            || !Mathf.Approximately(targetDamage, baseDamage * 1.1f)
            || !(Mathf.Approximately(z.GetFloat(HealthScale), baseHealth) || Mathf.Approximately(z.GetFloat(HealthScale), targetHealth))
            || !(Mathf.Approximately(z.GetFloat(DamageScale), baseDamage) || Mathf.Approximately(z.GetFloat(DamageScale), targetDamage)))
            throw new InvalidOperationException("Bloodmist actor scale evidence is ambiguous; original values are retained without another multiplication.");
    }

    /// <summary>
    /// Lets a scale clamp exceed its normal maximum only for a verified Bloodmist target. Example:
    /// normalMaximum 10000, base health 6000 and Health 1.95 return 11700. A base above the normal
    /// maximum or a mismatched target returns the normal maximum unchanged.
    /// </summary>
    internal static float ScaleMaximum(ZDO? z, bool hp, float normalMaximum)
    {
        if (!ContextFor(z, out var context) || z!.GetString(Key + "admission") != context.Admission
            || z.GetString(Key + "atlas") != context.Atlas) return normalMaximum;
        var key = Key + (hp ? "base-health" : "base-damage");
        var baseValue = z.GetFloat(key);
        var targetValue = z.GetFloat(Key + (hp ? "target-health" : "target-damage"));
        if (hp && RiftBalrogNativeHealth.Extended(z)
               && !FiniteScale(targetValue, RiftBalrogHealthRules.TechnicalMaximumScale))
            return normalMaximum;
        return !FiniteScale(baseValue, normalMaximum)
               || !Mathf.Approximately(targetValue, baseValue * (hp ? context.Health : 1.1f))
            ? normalMaximum
            : Math.Max(normalMaximum, targetValue);
    }

    /// <summary>
    /// Returns 1 when there is no completed Bloodmist record and 0 when the record is inconsistent.
    /// Otherwise it returns target divided by base, for example 3.9 / 2 = 1.95. The live health
    /// scale must already equal the target.
    /// </summary>
    internal static float PublishedCheckpointHealthMultiplier(ZDO z)
    {
        if (!QuestBalrogDirector.RiftCheckpointOriginal(z)
            || !z.GetBool(Key + "complete", false)) return 1f;
        var baseHealth = z.GetFloat(Key + "base-health");
        var targetHealth = z.GetFloat(Key + "target-health");
        if (!Digest(z.GetString(Key + "admission")) || !Digest(z.GetString(Key + "atlas"))
            || !FiniteScale(baseHealth, HealthScaleLimit(z))
            || !FiniteScale(targetHealth, HealthScaleLimit(z))
            || targetHealth < baseHealth
            || !Mathf.Approximately(z.GetFloat(HealthScale), targetHealth)) return 0f;
        var multiplier = targetHealth / baseHealth;
        return float.IsFinite(multiplier) && multiplier >= 1f ? multiplier : 0f;
    }

    /// <summary>
    /// This is a Harmony prefix on Blighted. For creatures that are not rift-owned it returns true,
    /// and the original check runs. For rift-owned creatures it supplies the result and returns
    /// false, which skips the original. The result is true only for a fully applied record flagged
    /// as native blood.
    /// </summary>
    private static bool NativeBloodAttack(Character? c, ref bool __result)
    {
        var view = c == null ? null : c.GetComponent<ZNetView>();
        if (view == null || !view.IsValid() || !RiftCreatures.Owned(view.GetZDO())) return true;
        var z = view.GetZDO();
        __result = ContextFor(z, out var context)
                   && z.GetString(Key + "admission") == context.Admission
                   && z.GetString(Key + "atlas") == context.Atlas
                   && z.GetBool(Key + "complete")
                   && z.GetBool(Key + "native-blood");
        return false;
    }

    /// <summary>
    /// Only the first call records anything. Without a matching context it stores empty strings and
    /// a bounty of 1, which later fail the bounty and export checks.
    /// </summary>
    internal static void CaptureNativeDeath(ZDO? z)
    {
        if (!RiftCreatures.Owned(z) || z!.GetBool(Key + "death-observed")) return;
        var observed = ContextFor(z, out var context);
        z.Set(Key + "death-admission", observed ? context.Admission : "");
        z.Set(Key + "death-atlas", observed ? context.Atlas : "");
        z.Set(Key + "death-bounty", observed ? (float)context.Bounty : 1f);
        z.Set(Key + "death-observed", true);
    }

    /// <summary>
    /// The recorded death snapshot must match the live context and the given atlas, including the
    /// stored bounty. The multiplier is then recomputed from the atlas.
    /// </summary>
    internal static bool TryDeathBounty(ZDO? z, AtlasSnapshot atlas, out double multiplier)
    {
        multiplier = 1;
        if (z is null || !ContextFor(z, out var context) || !z.GetBool(Key + "death-observed")
            || z.GetString(Key + "death-admission") != context.Admission
            || z.GetString(Key + "death-atlas") != atlas.ContentHash
            || context.Atlas != atlas.ContentHash
            || !Mathf.Approximately(z.GetFloat(Key + "death-bounty", 1f), (float)context.Bounty)) return false;
        multiplier = Beyond.Core.RiftBloodmistRules.BountyMultiplier(atlas);
        return true;
    }

    internal static bool TryActiveDeath(ZDO? z, AtlasSnapshot atlas)
    {
        return TryDeathBounty(z, atlas, out _);
    }

    /// <summary>
    /// Reads only the stored death snapshot, so it works after the run's context is closed. Empty
    /// recorded strings fail Digest and return false.
    /// </summary>
    internal static bool ExportActiveDeath(ZDO? z, out string admission, out string atlas)
    {
        admission = atlas = "";
        if (!RiftCreatures.Owned(z) || !z!.GetBool(Key + "death-observed", false)
            || !Digest(z.GetString(Key + "death-admission")) || !Digest(z.GetString(Key + "death-atlas"))) return false;
        admission = z.GetString(Key + "death-admission");
        atlas = z.GetString(Key + "death-atlas");
        return true;
    }
}

[HarmonyPatch(typeof(global::Character), nameof(global::Character.SetHealth), new[] { typeof(float) })]
internal static class RiftBloodmistHealthDeathCapture
{
    // Captures the death when health is set to zero or below on the owning peer, which can happen
    // before OnDeath runs.
    private static void Postfix(global::Character __instance, float health)
    {
        if (health > 0f || __instance == null) return;
        var view = __instance.GetComponent<ZNetView>();
        if (view != null && view.IsValid() && view.IsOwner() && __instance.GetHealth() <= 0f)
            RiftBloodmistBridge.CaptureNativeDeath(view.GetZDO());
    }
}

[HarmonyPatch(typeof(global::Character), "OnDeath")]
internal static class RiftBloodmistDeathCapture
{
    /// <summary>
    /// First priority makes the capture run before other prefixes on OnDeath.
    /// </summary>
    [HarmonyPriority(Priority.First)]
    private static void Prefix(global::Character __instance)
    {
        var view = __instance == null ? null : __instance.GetComponent<ZNetView>();
        if (view != null && view.IsValid() && view.IsOwner())
            RiftBloodmistBridge.CaptureNativeDeath(view.GetZDO());
    }
}

internal sealed class RiftBloodmistActor : MonoBehaviour
{
    private Character? _body;
    private float _next;
    /// <summary>
    /// Once Step throws, this component stops stepping permanently and leaves the creature's
    /// recorded values as they are.
    /// </summary>
    private bool _failed;

    private void Awake()
    {
        _body = GetComponent<Character>();
    }

    private void Update()
    {
        if (_failed || Time.time < _next || _body == null) return;
        try
        {
            // A quarter-second wait follows a true result. A false result sets no delay, so the
            // component retries on the next frame.
            _next = Time.time + (RiftBloodmistBridge.Step(_body) ? .25f : 0);
        }
        catch (Exception error)
        {
            _failed = true;
            BeyondPlugin.Instance?.LoggerForWorld("Bloodmist actor preparation retained ambiguous evidence: "
                                                  + error.Message);
        }
    }
}
