/*
 * Uses Path of Valheiman's enemy-difficulty code through reflection to set the birth health of
 * Beyond-managed creatures on the owning peer. Validate binds the Desired health-factor method.
 * ValidateCaveTroll also checks the loaded assembly's SHA-256 and caches the nested HealthPlan
 * type, its two fields and WriteHealth, all in static state that every other method reads. The
 * quest and Cave Troll methods check ownership, ZDO identity and settling state, compute a target,
 * then fill a boxed HealthPlan and call WriteHealth. They re-read the results and throw
 * InvalidOperationException on any mismatch. InitializeMaximum instead calls SetScaledMaxHealth
 * directly and stamps PT_EnemyHealthFactor.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using Beyond.Core;
using Beyond.Plugin.Runtime;
using Beyond.Plugin.World;
using BepInEx.Bootstrap;
using PassiveTree;
using UnityEngine;

namespace Beyond.Plugin.Integration;

internal static class PovSpawnHealth
{
    /// <summary>
    /// Bound to EnemyDifficulty.Desired(Character, bool). It stays null until Validate succeeds, is
    /// never cleared, and a non-null value makes Validate return at once.
    /// </summary>
    static Func<Character, bool, float>? _desired;
    /// <summary>
    /// Assembly for which ValidateCaveTroll last finished. It is assigned last, so a throw partway
    /// through leaves it unchanged and the next call repeats every check, including the hash.
    /// </summary>
    static Assembly? _caveTrollAssembly;
    /// <summary>
    /// HealthPlan is required to be a value type, so Activator.CreateInstance returns a box and
    /// FieldInfo.SetValue writes into that box; the box is what WriteHealth receives.
    /// </summary>
    static Type? _healthPlan;
    static FieldInfo? _planMaximum;
    static FieldInfo? _planCurrent;
    static MethodInfo? _writeHealth;

    internal static void Validate()
    {
        if (_desired != null) return;
        Type enemy = Pov6Compatibility.Require("Beyond birth health", "creatures", "difficulty")
            .GetType("PassiveTree.EnemyDifficulty", true)!;
        // Resolving through the typed signature means a Desired overload with other parameters or
        // another return type is not accepted.
        MethodInfo desired = Pov6Compatibility.StaticMethod(enemy, "Desired", typeof(float), typeof(Character), typeof(bool));
        // The lookup result is discarded; it checks the signature that InitializeMaximum later
        // calls directly as EnemyDifficulty.SetScaledMaxHealth.
        Pov6Compatibility.StaticMethod(enemy, "SetScaledMaxHealth", typeof(void), typeof(Character), typeof(float));
        // A typed delegate lets later calls pass Character and bool directly, without building an
        // argument array as MethodInfo.Invoke needs.
        _desired = (Func<Character, bool, float>)Delegate.CreateDelegate(typeof(Func<Character, bool, float>), desired);
    }

    internal static void ValidateCaveTroll()
    {
        Assembly assembly = Pov6Compatibility.Require("Quest Cave Troll birth health", "creatures", "difficulty");
        // Same assembly as the last success means the hash and member checks already passed, so
        // they are skipped.
        if (_caveTrollAssembly == assembly) return;
        // The plugin must be registered under this GUID, and the assembly Require returned must be
        // the one this plugin was compiled against through typeof(EnemyDifficulty).
        if (!Chainloader.PluginInfos.TryGetValue("treextr.pathofvalheiman", out var pov) ||
            assembly != typeof(EnemyDifficulty).Assembly)
            throw new InvalidOperationException("Quest Cave Troll health requires an inspected Path of Valheiman build.");
        // The expected hash is looked up by the installed plugin's version string, so each version
        // is matched against its own value.
        string expected = PovBinaryCompatibility.AssemblyHash(pov.Metadata.Version.ToString());
        if (expected.Length == 0)
            throw new InvalidOperationException("Quest Cave Troll health requires an inspected Path of Valheiman build.");
        using (FileStream stream = File.OpenRead(assembly.Location))
        using (SHA256 sha = SHA256.Create())
        {
            // BitConverter writes uppercase hex pairs separated by hyphens; removing them gives 64
            // characters, and the ordinal comparison means the expected value must use the same
            // uppercase form.
            string actual = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
            if (!string.Equals(actual, expected, StringComparison.Ordinal))
                throw new InvalidOperationException("Quest Cave Troll health differs from its inspected native writer.");
        }
        Type enemy = assembly.GetType("PassiveTree.EnemyDifficulty", true)!;
        Type healthPlan = enemy.GetNestedType("HealthPlan", BindingFlags.Public | BindingFlags.NonPublic)
            ?? throw new MissingMemberException("PoV EnemyDifficulty.HealthPlan");
        if (!healthPlan.IsValueType) throw new InvalidOperationException("Unsupported PoV health plan.");
        FieldInfo? maximum = healthPlan.GetField("Maximum", BindingFlags.Public | BindingFlags.Instance);
        FieldInfo? current = healthPlan.GetField("Current", BindingFlags.Public | BindingFlags.Instance);
        // Both fields must be public, writable instance floats, because the plan is filled through
        // SetValue with float targets.
        if (maximum == null || current == null || maximum.FieldType != typeof(float) ||
            current.FieldType != typeof(float) || maximum.IsInitOnly || current.IsInitOnly)
            throw new InvalidOperationException("Unsupported PoV health plan fields.");
        MethodInfo write = Pov6Compatibility.StaticMethod(enemy, "WriteHealth", typeof(void), typeof(Character),
            healthPlan, typeof(float));
        // Validate runs before any cached member is stored, so _desired is bound whenever
        // _healthPlan is set.
        Validate();
        _healthPlan = healthPlan;
        _planMaximum = maximum;
        _planCurrent = current;
        _writeHealth = write;
        _caveTrollAssembly = assembly;
    }

    /// <summary>
    /// Sets a Cave Troll's birth health on its owner. It first runs InitializeMaximum to stamp the
    /// native factor, then publishes the difficulty maximum through WriteHealth with the quest
    /// factor.
    /// </summary>
    internal static void InitializeCaveTroll(Character body)
    {
        var view = body.GetComponent<ZNetView>();
        if (view == null || !view.IsValid() || !view.IsOwner() || !QuestCaveTrollHealth.TryFactor(body, view.GetZDO(), out float factor) ||
            !FreshSpawnHealth.IsSettling(view.GetZDO()))
            throw new InvalidOperationException("The exact Cave Troll birth is no longer untouched.");
        ValidateCaveTroll();
        ZDO zdo = view.GetZDO();
        // The maximum comes from BeyondDifficulty.Maximum with 1000000f as its argument, not from
        // the body's base health.
        float maximum = BeyondDifficulty.Maximum(zdo, 1000000f);
        // InitializeMaximum may change max health and stamps PT_EnemyHealthFactor, so ownership,
        // ZDO and settling state are checked again before the plan is written.
        InitializeMaximum(body, body.GetMaxHealthBase() * body.GetLevel());
        if (!view.IsOwner() || view.GetZDO() != zdo || !FreshSpawnHealth.IsSettling(zdo))
            throw new InvalidOperationException("The Cave Troll birth changed during maximum initialization.");
        object plan = Activator.CreateInstance(_healthPlan!)
            ?? throw new InvalidOperationException("PoV health plan allocation failed.");
        _planMaximum!.SetValue(plan, maximum);
        _planCurrent!.SetValue(plan, maximum);
        _writeHealth!.Invoke(null, new object[] { body, plan, factor });
        // The float comparisons are exact, so the publication is accepted only if WriteHealth
        // stores the plan values and the factor unchanged.
        if (!view.IsOwner() || view.GetZDO() != zdo || body.GetMaxHealth() != maximum ||
            body.GetHealth() != maximum || zdo.GetFloat("PT_EnemyHealthFactor", 0f) != factor)
            throw new InvalidOperationException("The Cave Troll initial health result could not be verified.");
    }

    internal static void InitializeQuestGuard(Character body, string run, int slot, string layoutHash, int quest)
    {
        var view = body.GetComponent<ZNetView>();
        // Runs only on the server, on a non-player body whose owned ZDO is still settling.
        if (ZNet.instance?.IsServer() != true || view == null || !view.IsValid() || !view.IsOwner() ||
            body.IsPlayer() || !FreshSpawnHealth.IsSettling(view.GetZDO()))
            throw new InvalidOperationException("Quest guard health requires its exact untouched host-owned birth.");
        ZDO zdo = view.GetZDO();
        // The actor index defaults to -1. For quest 1 it must fall between 1 and Actors.Count - 1
        // and must not be a Platform role. For quest 2 it must be a rescue enemy index that is not
        // the jailer.
        int instance = zdo.GetInt("mellarel.beyond.rift.actor", -1);
        // Any quest value other than 1 or 2 makes exact false and throws.
        bool exact = quest == 1
            ? QuestAmbushDirector.IsExactActor(zdo, run, slot, layoutHash) &&
                instance > 0 && instance < QuestAmbushPlan.Actors.Count && QuestAmbushPlan.Actors[instance].Role != QuestAmbushRole.Platform
            : quest == 2 && QuestRescueDirector.IsExactActor(zdo, run, slot, layoutHash) &&
                QuestRescuePlan.IsEnemyIndex(instance) && !QuestRescuePlan.IsJailer(instance) &&
                zdo.GetString("mellarel.beyond.rift.hash", "") == new QuestRescuePlan(layoutHash).ContentHash;
        if (!exact) throw new InvalidOperationException("Quest guard health identity changed before initialization.");
        ValidateCaveTroll();
        float factor = _desired!(body, true);
        float rawMaximum = body.GetMaxHealthBase() * body.GetLevel();
        // Passing false skips the extended-health form that InitializeMaximum requests for rift
        // Balrogs.
        float maximum = FreshSpawnHealthRules.ScaledMaximum(rawMaximum, factor, BeyondDifficulty.Preset(zdo), false);
        if (!view.IsOwner() || view.GetZDO() != zdo || !FreshSpawnHealth.IsSettling(zdo))
            throw new InvalidOperationException("Quest guard birth changed during health calculation.");
        object plan = Activator.CreateInstance(_healthPlan!)
            ?? throw new InvalidOperationException("PoV health plan allocation failed.");
        _planMaximum!.SetValue(plan, maximum);
        _planCurrent!.SetValue(plan, maximum);
        _writeHealth!.Invoke(null, new object[] { body, plan, factor });
        if (!view.IsOwner() || view.GetZDO() != zdo || !FreshSpawnHealth.IsSettling(zdo) ||
            body.GetMaxHealth() != maximum || body.GetHealth() != maximum ||
            zdo.GetFloat("PT_EnemyHealthFactor", 0f) != factor)
            throw new InvalidOperationException("The quest guard initial health result could not be verified.");
        // The pending fresh-spawn work is cancelled only after verification, then the published
        // values are stamped for later reloads.
        body.GetComponent<FreshSpawnHealth>().Cancel();
        QuestGuardLoadedHealth.StampPublished(body, zdo, run, slot, layoutHash, quest);
    }

    /// <summary>
    /// Calibrates healthScale so the native factor yields the director's target, then publishes
    /// that target. The stored UID is compared at each checkpoint to detect a swapped ZDO.
    /// </summary>
    internal static void InitializeQuestBalrog(Character body, string layoutHash)
    {
        var control = body.GetComponent<QuestBalrogControl>();
        QuestBalrogDirector director = control?.Director!;
        if (director == null || !director.AllowsFreshHealthPublication(body))
            throw new InvalidOperationException("Quest Balrog health requires its exact untouched staged owner birth.");
        var view = body.GetComponent<ZNetView>();
        var zdo = view.GetZDO();
        var initialUid = zdo.m_uid;
        ValidateCaveTroll();
        // A non-mirror rift checkpoint records its reference maximum once. An existing positive
        // value is kept; otherwise the uncalibrated native maximum is used.
        if (director.IsRiftCheckpoint && !QuestBalrogControl.IsMirror(zdo))
            director.RememberRiftMaximum(director.RiftReferenceMaximum > 0f ? director.RiftReferenceMaximum
                : FreshSpawnHealthRules.ScaledMaximum(body.GetMaxHealthBase() * body.GetLevel(), _desired!(body, true), BeyondDifficulty.Preset(zdo), false));
        float target = director.FreshHealthMaximum(body);
        CalibrateQuestHealth(body, target);
        // The factor is read after CalibrateQuestHealth has written the new scale, so it reflects
        // the calibrated value.
        float factor = _desired!(body, true);
        // Cross-check tolerance is max(1, 0.1% of target). A target of 50000 allows a difference
        // of 50; a target of 500 allows 1.
        float optionalMaximum = FreshSpawnHealthRules.ScaledMaximum(
            body.GetMaxHealthBase() * body.GetLevel(), factor, BeyondDifficulty.Preset(zdo), RiftBalrogNativeHealth.Extended(zdo));
        if (control!.Director != director || !view.IsOwner() ||
            view.GetZDO() != zdo || zdo.m_uid != initialUid || !director.AllowsFreshHealthPublication(body) ||
            Math.Abs(optionalMaximum - target) > Math.Max(1f, target * 0.001f))
            throw new InvalidOperationException("Quest Balrog birth changed during health calculation.");
        object plan = Activator.CreateInstance(_healthPlan!)
            ?? throw new InvalidOperationException("PoV health plan allocation failed.");
        _planMaximum!.SetValue(plan, target);
        _planCurrent!.SetValue(plan, target);
        _writeHealth!.Invoke(null, new object[] { body, plan, factor });
        if (control.Director != director || !view.IsOwner() ||
            view.GetZDO() != zdo || zdo.m_uid != initialUid || !director.AllowsFreshHealthPublication(body) ||
            body.GetMaxHealth() != target || body.GetHealth() != target ||
            zdo.GetFloat("PT_EnemyHealthFactor", 0f) != factor)
            throw new InvalidOperationException("The quest Balrog's initial native health could not be verified.");
        body.GetComponent<FreshSpawnHealth>().Cancel();
        QuestBalrogLoadedHealth.Publish(body, zdo, layoutHash, target, factor);
    }

    /// <summary>
    /// Re-scales an already published precombat Balrog for a party size. It keeps its XP baseline
    /// consistent with the scale change and verifies that the XP reference was not touched by
    /// WriteHealth.
    /// </summary>
    internal static void CommitQuestBalrogParty(Character body, int participants)
    {
        var control = body.GetComponent<QuestBalrogControl>();
        QuestBalrogDirector director = control?.Director!;
        if (director == null || !director.AllowsPartyHealthCommit(body))
            throw new InvalidOperationException("Quest party health requires its exact untouched precombat original.");
        var view = body.GetComponent<ZNetView>();
        var zdo = view.GetZDO();
        var uid = zdo.m_uid;
        ValidateCaveTroll();
        float before = BeyondDifficulty.Health(zdo);
        float target = BeyondDifficulty.Maximum(zdo, QuestBalrogPlan.PartyMaximumHealth(participants));
        float rawMaximum = body.GetMaxHealthBase() * body.GetLevel();
        float priorScale = zdo.GetFloat("mellarel.beyond.healthScale", 0f);
        float priorXp = zdo.GetFloat("mellarel.beyond.rift.xp-floor15", 0f);
        float factorBeforeCalibration = _desired!(body, true);
        // Dividing both the factor and the target by the difficulty health value removes that
        // multiplier before calibrating, the same way CalibrateQuestHealth does.
        float scale = QuestBalrogPlan.CalibratedHealthScale(rawMaximum, factorBeforeCalibration / before,
            priorScale, target / before, false, false);
        // The XP baseline is derived from the prior value and the old and new scales, and it is
        // computed before healthScale is overwritten.
        float xp = QuestBalrogPlan.PartyXpBaseline(priorXp, priorScale, scale);
        if (!director.AllowsPartyHealthCommit(body) || view.GetZDO() != zdo || zdo.m_uid != uid)
            throw new InvalidOperationException("Quest party original changed before calibration.");
        zdo.Set("mellarel.beyond.healthScale", scale);
        // The factor is read again after the scale write, and the resulting maximum must land
        // within tolerance of the party target; that is how the new scale is confirmed.
        float factor = _desired!(body, true);
        float maximum = FreshSpawnHealthRules.ScaledMaximum(rawMaximum, factor, BeyondDifficulty.Preset(zdo), false);
        if (!director.AllowsPartyHealthCommit(body) || view.GetZDO() != zdo || zdo.m_uid != uid || !float.IsFinite(factor) || factor <= 0f ||
            !float.IsFinite(maximum) || Math.Abs(maximum - target) > Math.Max(1f, target * 0.001f))
            throw new InvalidOperationException("Quest party native health calibration could not be verified.");
        object plan = Activator.CreateInstance(_healthPlan!)
            ?? throw new InvalidOperationException("PoV health plan allocation failed.");
        _planMaximum!.SetValue(plan, target);
        _planCurrent!.SetValue(plan, target);
        _writeHealth!.Invoke(null, new object[] { body, plan, factor });
        if (body.GetComponent<QuestBalrogControl>()?.Director != director || !view.IsOwner() ||
            view.GetZDO() != zdo || zdo.m_uid != uid || !director.MatchesActor(zdo))
            throw new InvalidOperationException("Quest party original changed during native publication.");
        if (zdo.GetFloat("mellarel.beyond.rift.xp-floor15", 0f) != priorXp)
            throw new InvalidOperationException("Quest party XP reference changed during native publication.");
        QuestBalrogLoadedHealth.PublishPartyCommit(body, zdo, participants, factor, xp);
    }

    /// <summary>
    /// Sets the native scaled maximum for a pending Beyond dungeon birth and stamps the factor
    /// used, with no HealthPlan involved.
    /// </summary>
    internal static void InitializeMaximum(Character body, float rawMaximum)
    {
        var entity = body.GetComponent<ZNetView>();
        if (entity == null || !entity.IsValid() || !entity.IsOwner())
            throw new InvalidOperationException("Beyond maximum initialization requires its exact pending owner birth.");
        var zdo = entity.GetZDO();
        // Stars-only applies only on floor 0 with the starsOnly flag set and a prefab that is not
        // a boss-floor creature.
        bool starsOnly = zdo.GetInt("mellarel.beyond.floor", -1) == 0 && zdo.GetBool("mellarel.beyond.starsOnly", false) &&
            BossFloorDefinition.CreatureFor(zdo.GetPrefab()) == null;
        if (!PovAdapter.IsManagedCreature(zdo) || !FreshSpawnHealthRules.CanInitializeMaximum(
            zdo.GetBool("mellarel.beyond.freshHealthPending", false), RiftCreatures.Owned(zdo), true,
            zdo.GetInt("mellarel.beyond.floor", -1), BossFloorDefinition.CreatureFor(zdo.GetPrefab())?.Floor ?? 0, starsOnly))
            throw new InvalidOperationException("Beyond maximum initialization requires its exact pending dungeon birth.");
        Validate();
        float factor = _desired!(body, true);
        float target = FreshSpawnHealthRules.ScaledMaximum(rawMaximum, factor,
            BeyondDifficulty.Preset(zdo), RiftBalrogNativeHealth.Extended(zdo));
        // Max health is rewritten only when it differs from target beyond Mathf.Approximately, but
        // the factor is stamped in every case.
        if (!Mathf.Approximately(body.GetMaxHealth(), target)) EnemyDifficulty.SetScaledMaxHealth(body, target);
        entity.GetZDO().Set("PT_EnemyHealthFactor", factor);
    }

    /// <summary>
    /// Accepts only mirror ZDOs here. Ownership and the director's publication checks are enforced
    /// inside CalibrateQuestHealth.
    /// </summary>
    internal static void CalibratePlayerImage(Character body, float target)
    {
        var view = body.GetComponent<ZNetView>();
        if (view == null || !view.IsValid() || !QuestBalrogControl.IsMirror(view.GetZDO()))
            throw new InvalidOperationException("Player image calibration requires its untouched exact host-owned birth.");
        CalibrateQuestHealth(body, target);
    }

    /// <summary>
    /// Writes a healthScale chosen so that raw maximum times the Desired factor lands on target. It
    /// then measures the result with the new factor.
    /// </summary>
    static void CalibrateQuestHealth(Character body, float target)
    {
        QuestBalrogDirector director = body.GetComponent<QuestBalrogControl>()?.Director!;
        if (director == null || !director.AllowsFreshHealthPublication(body))
            throw new InvalidOperationException("Quest health calibration requires its untouched exact host-owned birth.");
        var view = body.GetComponent<ZNetView>();
        Validate();
        var zdo = view.GetZDO();
        float raw = body.GetMaxHealthBase() * body.GetLevel(), factor = _desired!(body, true);
        float difficulty = BeyondDifficulty.Health(zdo);
        float calibrated = QuestBalrogPlan.CalibratedHealthScale(raw, factor / difficulty,
            zdo.GetFloat("mellarel.beyond.healthScale", 0f), target / difficulty, QuestBalrogControl.IsMirror(zdo),
            RiftBalrogNativeHealth.Extended(zdo));
        if (!view.IsOwner() || view.GetZDO() != zdo || !director.AllowsFreshHealthPublication(body))
            throw new InvalidOperationException("Quest target exceeds its supported native health scale.");
        zdo.Set("mellarel.beyond.healthScale", calibrated);
        // For example, with a raw maximum of 2000 and a target of 60000, the recalculated factor
        // must be about 30, and measured may differ from 60000 by at most 60.
        float measured = raw * _desired!(body, true);
        if (!view.IsOwner() || view.GetZDO() != zdo || !FreshSpawnHealth.IsSettling(zdo) || (
            body.GetComponent<QuestBalrogControl>()?.Director != director || !director.AllowsFreshHealthPublication(body) ||
            !float.IsFinite(measured) || Math.Abs(measured - target) > Math.Max(1f, target * 0.001f)))
            throw new InvalidOperationException("Quest native health calibration could not be verified.");
    }
}
