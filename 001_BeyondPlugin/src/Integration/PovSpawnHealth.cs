/*
 * Writes the starting health of freshly spawned creatures through Path of Valheiman's
 * EnemyDifficulty code, which it reaches by reflection. Validate binds the Desired formula as a
 * delegate. ValidateCaveTroll also hashes the loaded assembly against the hash recorded for its
 * version, then caches the HealthPlan struct, its two float fields and WriteHealth. Most entry
 * points follow the same order: check ownership and spawn state, compute a maximum, fill a
 * HealthPlan with equal Maximum and Current, invoke WriteHealth, then reread health and
 * PT_EnemyHealthFactor. The cached members live in static fields shared by every call, and any
 * mismatch throws InvalidOperationException.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace Beyond.Plugin.Integration;

/// <summary>Directly invoke the verified PoV difficulty formula before a component's destructive first update.</summary>
internal static class PovSpawnHealth
{
    /// <summary>
    /// Delegate to EnemyDifficulty.Desired(Character, bool). Once it is non-null, Validate has
    /// succeeded, so later Validate calls return at once.
    /// </summary>
    private static Func<Character, bool, float>? _desired;
    /// <summary>
    /// The assembly whose file hash passed. It is assigned after the other cached members, so a
    /// matching reference means the plan type, fields and writer are all bound.
    /// </summary>
    private static Assembly? _caveTrollAssembly;
    private static Type? _healthPlan;
    /// <summary>
    /// Instance float fields of the boxed HealthPlan. They are filled before each WriteHealth call.
    /// </summary>
    private static FieldInfo? _planMaximum, _planCurrent;
    private static MethodInfo? _writeHealth;

    internal static void Validate()
    {
        if (_desired != null) return;
        Type difficulty = Pov6Compatibility.Require("Beyond birth health", "creatures", "difficulty")
            .GetType("PassiveTree.EnemyDifficulty", true)!;
        MethodInfo desired = Pov6Compatibility.StaticMethod(difficulty, "Desired",
            typeof(float), typeof(Character), typeof(bool));
        // The returned method is discarded. The call only confirms that SetScaledMaxHealth exists
        // with this signature, because InitializeMaximum calls it directly rather than through
        // reflection.
        Pov6Compatibility.StaticMethod(difficulty, "SetScaledMaxHealth", typeof(void), typeof(Character), typeof(float));
        // CreateDelegate throws if the method cannot bind to Func<Character, bool, float>, so a
        // signature mismatch fails here and not on first use.
        _desired = (Func<Character, bool, float>)Delegate.CreateDelegate(typeof(Func<Character, bool, float>), desired);
    }

    internal static void ValidateCaveTroll()
    {
        Assembly assembly = Pov6Compatibility.Require("Quest Cave Troll birth health", "creatures", "difficulty");
        // A repeat call against the same loaded assembly skips the file hash and reflection
        // lookups.
        if (ReferenceEquals(_caveTrollAssembly, assembly)) return;
        // Requires the PoV plugin to be registered, and the required assembly to be the same one
        // this plugin was compiled against. InitializeMaximum calls PassiveTree.EnemyDifficulty
        // directly.
        if (!Chainloader.PluginInfos.TryGetValue("treextr.pathofvalheiman", out PluginInfo? pov)
            || assembly != typeof(PassiveTree.EnemyDifficulty).Assembly)
            throw new InvalidOperationException("Quest Cave Troll health requires an inspected Path of Valheiman build.");
        string version = pov.Metadata.Version.ToString();
        string expect = PovBinaryCompatibility.AssemblyHash(version);
        // An empty expected hash means no inspected build is known for this version, so the writer
        // is refused.
        if (expect.Length == 0) throw new InvalidOperationException("Quest Cave Troll health requires an inspected Path of Valheiman build.");
        // Hashes the assembly file on disk. BitConverter gives dash-separated uppercase hex, and
        // the dashes are stripped before an ordinal comparison, so the expected value must be in
        // the same form.
        using (FileStream file = File.OpenRead(assembly.Location))
        using (SHA256 sha = SHA256.Create())
            if (BitConverter.ToString(sha.ComputeHash(file)).Replace("-", "") != expect)
                throw new InvalidOperationException("Quest Cave Troll health differs from its inspected native writer.");
        Type difficulty = assembly.GetType("PassiveTree.EnemyDifficulty", true)!;
        Type plan = difficulty.GetNestedType("HealthPlan", BindingFlags.Public | BindingFlags.NonPublic)
            ?? throw new MissingMemberException("PoV EnemyDifficulty.HealthPlan");
        // A value type is required because SetValue on the boxed instance from Activator mutates
        // that box in place, and the same box is then passed to WriteHealth.
        if (!plan.IsValueType) throw new InvalidOperationException("Unsupported PoV health plan.");
        FieldInfo? maximum = plan.GetField("Maximum", BindingFlags.Public | BindingFlags.Instance);
        FieldInfo? current = plan.GetField("Current", BindingFlags.Public | BindingFlags.Instance);
        if (maximum == null || current == null || maximum.FieldType != typeof(float) || current.FieldType != typeof(float)
            || maximum.IsInitOnly || current.IsInitOnly)
            throw new InvalidOperationException("Unsupported PoV health plan fields.");
        MethodInfo writeHealth = Pov6Compatibility.StaticMethod(difficulty, "WriteHealth",
            typeof(void), typeof(Character), plan, typeof(float));
        // Ensures _desired is bound as well. Nothing is cached until every check above has passed.
        Validate();
        _healthPlan = plan; _planMaximum = maximum; _planCurrent = current; _writeHealth = writeHealth;
        _caveTrollAssembly = assembly;
    }

    /// <summary>
    /// Requires an owned, valid view, a Cave Troll factor and a spawn that is still settling. It
    /// runs InitializeMaximum first, then writes the final maximum with that factor.
    /// </summary>
    internal static void InitializeCaveTroll(Character body)
    {
        var view = body.GetComponent<ZNetView>();
        if (view == null || !view.IsValid() || !view.IsOwner()
            || !Beyond.Plugin.World.QuestCaveTrollHealth.TryFactor(body, view.GetZDO(), out float factor)
            || !Beyond.Plugin.World.FreshSpawnHealth.IsSettling(view.GetZDO()))
            throw new InvalidOperationException("The exact Cave Troll birth is no longer untouched.");
        ValidateCaveTroll();
        ZDO zdo = view.GetZDO();
        float finalMaximum = BeyondDifficulty.Maximum(zdo, 1e6f);
        // Native maximum before scaling. For example, a base of 800 at level 2 gives a raw value
        // of 1600.
        float raw = body.GetMaxHealthBase() * body.GetLevel();
        InitializeMaximum(body, raw);
        // InitializeMaximum runs native code, so ownership, the ZDO and the settling state are
        // checked again before the plan is written.
        if (!view.IsOwner() || view.GetZDO() != zdo || !Beyond.Plugin.World.FreshSpawnHealth.IsSettling(zdo))
            throw new InvalidOperationException("The Cave Troll birth changed during maximum initialization.");
        object initial = Activator.CreateInstance(_healthPlan!)
            ?? throw new InvalidOperationException("PoV health plan allocation failed.");
        _planMaximum!.SetValue(initial, finalMaximum);
        _planCurrent!.SetValue(initial, finalMaximum);
        _writeHealth!.Invoke(null, new object[] { body, initial, factor });
        // Exact float equality is used. WriteHealth must leave the maximum and current health at
        // exactly the plan values, and the stored factor at exactly the one passed in.
        if (!view.IsOwner() || view.GetZDO() != zdo || body.GetMaxHealth() != finalMaximum
            || body.GetHealth() != finalMaximum || zdo.GetFloat("PT_EnemyHealthFactor", 0f) != factor)
            throw new InvalidOperationException("The Cave Troll initial health result could not be verified.");
    }

    /// <summary>
    /// Host-only initialization for quest guards. The ZDO must prove it is a specific non-boss
    /// actor of the given run, slot and layout.
    /// </summary>
    internal static void InitializeQuestGuard(Character body, string run, int slot, string layoutHash, int quest)
    {
        var view = body.GetComponent<ZNetView>();
        if (ZNet.instance?.IsServer() != true || view == null || !view.IsValid() || !view.IsOwner() || body.IsPlayer()
            || !Beyond.Plugin.World.FreshSpawnHealth.IsSettling(view.GetZDO()))
            throw new InvalidOperationException("Quest guard health requires its exact untouched host-owned birth.");
        ZDO zdo = view.GetZDO();
        int actor = zdo.GetInt("mellarel.beyond.rift.actor", -1);
        // For quest 1, the actor index must be in the ambush plan, but not index 0, and must not
        // be the Butcher. For quest 2, it must be a rescue enemy other than the jailer, and its
        // stored hash must match the plan's content hash. Any other quest value leaves exact
        // false.
        bool exact = quest == 1
            ? Beyond.Plugin.Runtime.QuestAmbushDirector.IsExactActor(zdo, run, slot, layoutHash)
                && actor > 0 && actor < Beyond.Core.QuestAmbushPlan.Actors.Count
                && Beyond.Core.QuestAmbushPlan.Actors[actor].Role != Beyond.Core.QuestAmbushRole.Butcher
            : quest == 2
              && Beyond.Plugin.Runtime.QuestRescueDirector.IsExactActor(zdo, run, slot, layoutHash)
              && Beyond.Core.QuestRescuePlan.IsEnemyIndex(actor) && !Beyond.Core.QuestRescuePlan.IsJailer(actor)
              && zdo.GetString("mellarel.beyond.rift.hash", "")
                  == new Beyond.Core.QuestRescuePlan(layoutHash).ContentHash;
        if (!exact) throw new InvalidOperationException("Quest guard health identity changed before initialization.");
        ValidateCaveTroll();
        // The factor comes straight from Desired. The maximum is then scaled by the preset, with
        // the extended Balrog flag forced off.
        float factor = _desired!(body, true);
        float maximum = Beyond.Core.FreshSpawnHealthRules.ScaledMaximum(
            body.GetMaxHealthBase() * body.GetLevel(), factor, BeyondDifficulty.Preset(zdo), false);
        if (!view.IsOwner() || view.GetZDO() != zdo || !Beyond.Plugin.World.FreshSpawnHealth.IsSettling(zdo))
            throw new InvalidOperationException("Quest guard birth changed during health calculation.");
        object initial = Activator.CreateInstance(_healthPlan!)
            ?? throw new InvalidOperationException("PoV health plan allocation failed.");
        _planMaximum!.SetValue(initial, maximum);
        _planCurrent!.SetValue(initial, maximum);
        _writeHealth!.Invoke(null, new object[] { body, initial, factor });
        if (!view.IsOwner() || view.GetZDO() != zdo || !Beyond.Plugin.World.FreshSpawnHealth.IsSettling(zdo)
            || body.GetMaxHealth() != maximum || body.GetHealth() != maximum
            || zdo.GetFloat("PT_EnemyHealthFactor", 0f) != factor)
            throw new InvalidOperationException("The quest guard initial health result could not be verified.");
        // Only after verification does it stop the pending fresh-spawn handler and record the
        // published values for later loads.
        body.GetComponent<Beyond.Plugin.World.FreshSpawnHealth>().Cancel();
        Beyond.Plugin.World.QuestGuardLoadedHealth.StampPublished(body, zdo, run, slot, layoutHash, quest);
    }

    /// <summary>
    /// Balrog health is set to the director's fresh maximum. The native health scale is calibrated
    /// first, so Desired reproduces that maximum before it is written.
    /// </summary>
    internal static void InitializeQuestBalrog(Character body, string layoutHash)
    {
        var control = body.GetComponent<Beyond.Plugin.World.QuestBalrogControl>();
        var director = control?.Director;
        if (director == null || !director.AllowsFreshHealthPublication(body))
            throw new InvalidOperationException("Quest Balrog health requires its exact untouched staged owner birth.");
        var view = body.GetComponent<ZNetView>();
        ZDO zdo = view.GetZDO();
        ZDOID uid = zdo.m_uid;
        ValidateCaveTroll();
        // At a rift checkpoint on the real Balrog, not a mirror, the director remembers a
        // reference maximum. It reuses a positive one already held, or otherwise computes one from
        // the current native factor.
        if (director.IsRiftCheckpoint && !Beyond.Plugin.World.QuestBalrogControl.IsMirror(zdo))
            director.RememberRiftMaximum(director.RiftReferenceMaximum > 0f ? director.RiftReferenceMaximum
                : Beyond.Core.FreshSpawnHealthRules.ScaledMaximum(body.GetMaxHealthBase() * body.GetLevel(),
                    _desired!(body, true), BeyondDifficulty.Preset(zdo), false));
        float maximum = director.FreshHealthMaximum(body);
        CalibrateQuestHealth(body, maximum);
        // Read after calibration, so the factor reflects the healthScale just written to the ZDO.
        float factor = _desired!(body, true);
        float expected = Beyond.Core.FreshSpawnHealthRules.ScaledMaximum(body.GetMaxHealthBase() * body.GetLevel(),
            factor, BeyondDifficulty.Preset(zdo), RiftBalrogNativeHealth.Extended(zdo));
        // Tolerance is the larger of 1 and 0.1% of the maximum. For example, a maximum of 50000
        // allows 50, and a maximum of 400 allows 1.
        if (control!.Director != director || !view.IsOwner() || view.GetZDO() != zdo || zdo.m_uid != uid
            || !director.AllowsFreshHealthPublication(body)
            || Math.Abs(expected - maximum) > Math.Max(1f, maximum * 0.001f))
            throw new InvalidOperationException("Quest Balrog birth changed during health calculation.");
        object plan = Activator.CreateInstance(_healthPlan!)
            ?? throw new InvalidOperationException("PoV health plan allocation failed.");
        _planMaximum!.SetValue(plan, maximum);
        _planCurrent!.SetValue(plan, maximum);
        _writeHealth!.Invoke(null, new object[] { body, plan, factor });
        if (control.Director != director || !view.IsOwner() || view.GetZDO() != zdo || zdo.m_uid != uid
            || !director.AllowsFreshHealthPublication(body) || body.GetMaxHealth() != maximum
            || body.GetHealth() != maximum || zdo.GetFloat("PT_EnemyHealthFactor", 0f) != factor)
            throw new InvalidOperationException("The quest Balrog's initial native health could not be verified.");
        // The fresh-spawn handler is cancelled only after health and factor are verified.
        body.GetComponent<Beyond.Plugin.World.FreshSpawnHealth>().Cancel();
        Beyond.Plugin.World.QuestBalrogLoadedHealth.Publish(body, zdo, layoutHash, maximum, factor);
    }

    /// <summary>
    /// Recalibrates the precombat Balrog to the party-size maximum and writes it, keeping the
    /// 15-floor XP reference unchanged.
    /// </summary>
    internal static void CommitQuestBalrogParty(Character body, int participants)
    {
        var director = body.GetComponent<Beyond.Plugin.World.QuestBalrogControl>()?.Director;
        if (director == null || !director.AllowsPartyHealthCommit(body))
            throw new InvalidOperationException("Quest party health requires its exact untouched precombat original.");
        var view = body.GetComponent<ZNetView>();
        ZDO zdo = view.GetZDO(); ZDOID uid = zdo.m_uid;
        ValidateCaveTroll();
        float baseHealth = BeyondDifficulty.Health(zdo);
        float maximum = BeyondDifficulty.Maximum(zdo, Beyond.Core.QuestBalrogPlan.PartyMaximumHealth(participants));
        float creature = body.GetMaxHealthBase() * body.GetLevel();
        // The existing scale and XP floor are read before healthScale is overwritten, because
        // PartyXpBaseline derives the baseline from the old scale and the new one.
        float existingScale = zdo.GetFloat("mellarel.beyond.healthScale", 0f);
        float existingXp = zdo.GetFloat("mellarel.beyond.rift.xp-floor15", 0f);
        float xpScale = Beyond.Core.QuestBalrogPlan.CalibratedHealthScale(creature,
            _desired!(body, true) / baseHealth, existingScale, maximum / baseHealth, false, false);
        float xpBaseline = Beyond.Core.QuestBalrogPlan.PartyXpBaseline(existingXp, existingScale, xpScale);
        if (!director.AllowsPartyHealthCommit(body) || view.GetZDO() != zdo || zdo.m_uid != uid)
            throw new InvalidOperationException("Quest party original changed before calibration.");
        zdo.Set("mellarel.beyond.healthScale", xpScale);
        // Desired is called again after the new scale is stored. This value, not the
        // pre-calibration factor, is both checked and passed to WriteHealth.
        float native = _desired!(body, true);
        float expected = Beyond.Core.FreshSpawnHealthRules.ScaledMaximum(creature, native,
            BeyondDifficulty.Preset(zdo), false);
        // Rejects a non-finite or non-positive native factor, or a scaled result outside the
        // tolerance of max(1, 0.1% of maximum).
        if (!director.AllowsPartyHealthCommit(body) || view.GetZDO() != zdo || zdo.m_uid != uid
            || !float.IsFinite(native) || native <= 0f || !float.IsFinite(expected)
            || Math.Abs(expected - maximum) > Math.Max(1f, maximum * 0.001f))
            throw new InvalidOperationException("Quest party native health calibration could not be verified.");
        object plan = Activator.CreateInstance(_healthPlan!)
            ?? throw new InvalidOperationException("PoV health plan allocation failed.");
        _planMaximum!.SetValue(plan, maximum);
        _planCurrent!.SetValue(plan, maximum);
        _writeHealth!.Invoke(null, new object[] { body, plan, native });
        if (body.GetComponent<Beyond.Plugin.World.QuestBalrogControl>()?.Director != director
            || !view.IsOwner() || view.GetZDO() != zdo || zdo.m_uid != uid || !director.MatchesActor(zdo))
            throw new InvalidOperationException("Quest party original changed during native publication.");
        // The XP floor must survive WriteHealth unchanged, since the published baseline was
        // computed from it.
        if (zdo.GetFloat("mellarel.beyond.rift.xp-floor15", 0f) != existingXp)
            throw new InvalidOperationException("Quest party XP reference changed during native publication.");
        Beyond.Plugin.World.QuestBalrogLoadedHealth.PublishPartyCommit(
            body, zdo, participants, native, xpBaseline);
    }

    /// <summary>
    /// Publishes the scaled maximum for a pending dungeon birth through SetScaledMaxHealth, then
    /// stores the Desired factor. Any failure is wrapped with diagnostic context.
    /// </summary>
    internal static void InitializeMaximum(Character body, float rawMaximum)
    {
        var view = body.GetComponent<ZNetView>();
        if (view == null || !view.IsValid() || !view.IsOwner())
            throw new InvalidOperationException("Beyond maximum initialization requires its exact pending owner birth.");
        ZDO zdo = view.GetZDO();
        // Re-evaluated around publication. It confirms the same owned ZDO, that FreshSpawnHealth
        // still allows publication, and that the raw budget still equals base times level.
        bool ExactFresh() => view.IsValid() && view.IsOwner() && view.GetZDO() == zdo
            && body.GetComponent<Beyond.Plugin.World.FreshSpawnHealth>()?.AllowsMaximumPublication == true
            && rawMaximum == body.GetMaxHealthBase() * body.GetLevel();
        // A floor-0, stars-only spawn whose prefab has no boss floor creature counts as a marker.
        // Markers skip the ExactFresh checks below.
        bool marker = zdo.GetInt("mellarel.beyond.floor", -1) == 0
            && zdo.GetBool("mellarel.beyond.starsOnly", false)
            && Beyond.Plugin.World.BossFloorDefinition.CreatureFor(zdo.GetPrefab()) == null;
        if (!PovAdapter.IsManagedCreature(zdo) || !Beyond.Core.FreshSpawnHealthRules.CanInitializeMaximum(
            zdo.GetBool("mellarel.beyond.freshHealthPending", false), Beyond.Plugin.World.RiftCreatures.Owned(zdo), true,
            zdo.GetInt("mellarel.beyond.floor", -1),
            Beyond.Plugin.World.BossFloorDefinition.CreatureFor(zdo.GetPrefab())?.Floor ?? 0, marker))
            throw new InvalidOperationException("Beyond maximum initialization requires its exact pending dungeon birth.");
        // Starts as NaN so the failure description still shows a value when the exception is
        // thrown before Desired runs.
        float difficulty = float.NaN;
        try
        {
            Validate();
            difficulty = _desired!(body, true);
            float maximum = FreshSpawnMaximumRules.Maximum(rawMaximum, difficulty,
                BeyondDifficulty.Preset(zdo), RiftBalrogNativeHealth.Extended(zdo));
            if (!marker && !ExactFresh()) throw new InvalidOperationException(
                "The exact untouched fresh owner/raw budget changed before publication.");
            // The native setter is only called when the current maximum is not already
            // approximately equal to the target.
            if (!Mathf.Approximately(body.GetMaxHealth(), maximum)) PassiveTree.EnemyDifficulty.SetScaledMaxHealth(body, maximum);
            if (!marker && (!ExactFresh() || !Mathf.Approximately(body.GetMaxHealth(), maximum)))
                throw new InvalidOperationException(
                    "The exact untouched fresh maximum/owner/raw budget changed during publication.");
            // The factor is stored only after the maximum is confirmed. Callers compare against
            // this key after writing.
            zdo.Set("PT_EnemyHealthFactor", difficulty);
        }
        catch (Exception exception)
        {
            string run = zdo.GetString("mellarel.beyond.run", "");
            // The run and body name are truncated to 64 and 96 characters to bound the message
            // length.
            if (run.Length > 64) run = run[..64];
            string name = body.name;
            if (name.Length > 96) name = name[..96];
            throw new InvalidOperationException("Beyond fresh maximum publication failed: body=" + name
                + ", native=" + zdo.m_uid + ", run=" + run
                + ", actor=" + zdo.GetInt("mellarel.beyond.rift.actor", -1)
                + ", combatRevision=" + zdo.GetInt("mellarel.beyond.combatRevision", 0)
                + ", level=" + body.GetLevel()
                + ", " + FreshSpawnMaximumRules.Describe(rawMaximum, difficulty,
                    BeyondDifficulty.Preset(zdo), RiftBalrogNativeHealth.Extended(zdo)) + ".",
                exception);
        }
    }

    /// <summary>
    /// Calibrates a mirror image of a player to a target health. A non-mirror ZDO is rejected
    /// before the shared calibration runs.
    /// </summary>
    internal static void CalibratePlayerImage(Character body, float target)
    {
        var view = body.GetComponent<ZNetView>();
        if (view == null || !view.IsValid() || !Beyond.Plugin.World.QuestBalrogControl.IsMirror(view.GetZDO()))
            throw new InvalidOperationException("Player image calibration requires its untouched exact host-owned birth.");
        CalibrateQuestHealth(body, target);
    }

    /// <summary>
    /// Chooses a healthScale for the ZDO so that base times level times Desired lands on the
    /// target. It then verifies this by calling Desired again.
    /// </summary>
    private static void CalibrateQuestHealth(Character body, float target)
    {
        var director = body.GetComponent<Beyond.Plugin.World.QuestBalrogControl>()?.Director;
        if (director == null || !director.AllowsFreshHealthPublication(body))
            throw new InvalidOperationException("Quest health calibration requires its untouched exact host-owned birth.");
        var view = body.GetComponent<ZNetView>();
        Validate();
        ZDO zdo = view.GetZDO();
        float creature = body.GetMaxHealthBase() * body.GetLevel();
        float difficulty = _desired!(body, true);
        float baseMaximum = BeyondDifficulty.Health(zdo);
        float existing = zdo.GetFloat("mellarel.beyond.healthScale", 0f);
        // The current factor and the target are both passed as ratios of the difficulty's base
        // health, along with the mirror and extended flags.
        float desired = Beyond.Core.QuestBalrogPlan.CalibratedHealthScale(creature, difficulty / baseMaximum,
            existing, target / baseMaximum,
            Beyond.Plugin.World.QuestBalrogControl.IsMirror(zdo),
            RiftBalrogNativeHealth.Extended(zdo));
        if (!view.IsOwner() || view.GetZDO() != zdo
            || !director.AllowsFreshHealthPublication(body))
            throw new InvalidOperationException("Quest target exceeds its supported native health scale.");
        zdo.Set("mellarel.beyond.healthScale", desired);
        // For example, a creature budget of 2000 and a target of 30000 need Desired to return
        // about 15, and the tolerance is max(1, 30) = 30.
        float expected = creature * _desired!(body, true);
        if (!view.IsOwner() || view.GetZDO() != zdo
            || !Beyond.Plugin.World.FreshSpawnHealth.IsSettling(zdo)
            || body.GetComponent<Beyond.Plugin.World.QuestBalrogControl>()?.Director != director
            || !director.AllowsFreshHealthPublication(body)
            || !float.IsFinite(expected) || Math.Abs(expected - target) > Math.Max(1f, target * 0.001f))
            throw new InvalidOperationException("Quest native health calibration could not be verified.");
    }
}
