/*
 * Builds and runs a quest captive from the native Dverger prefab. Prepare clones the template into
 * an isolated prefab without weapons, drops or spawning behaviours, adds QuestRescueEscort, and
 * records the scene so that Ready holds only for that scene. ZDO keys tie each captive to a run
 * GUID, a slot from 0 to 3, actor index 12 and a 64-character lowercase hex encounter hash, and
 * Owned and Matches check these keys. Harmony patches hand MonsterAI updates to the escort's
 * Drive, block its attacks, and keep players, tamed creatures and player-spawned creatures from
 * being its enemies or damaging it. Escorts register in a small list that TryMapPosition searches,
 * QuestRescueNpcHealth publishes a fixed maximum health at first server birth and restores it on
 * reload, and RefugeSeatCollision adjusts seat attachment.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Valheiman.Api;
using Beyond.Plugin.Integration;

namespace Beyond.Plugin.World;

internal static class QuestRescueNpc
{
    /// <summary>
    /// Serves both as the ZDO key holding the encounter hash and as the captive's humanoid group.
    /// </summary>
    internal const string Key = "mellarel.beyond.quest.rescue";
    /// <summary>
    /// ZDO bool that Drive and TryMapPoint read; until it is set the captive stays put and is left
    /// out of map lookups.
    /// </summary>
    internal const string ReleasedKey = "mellarel.beyond.quest.rescue.released";
    /// <summary>
    /// Owned requires the ZDO's rift actor value to equal this index.
    /// </summary>
    internal const int ActorIndex = 12;
    /// <summary>
    /// Holds at most eight escorts. Destroyed Unity objects compare equal to null, so the sweeps
    /// below can find and drop them.
    /// </summary>
    private static readonly List<QuestRescueEscort> MapActors = new(8);
    /// <summary>
    /// Assigned only after Prepare succeeds; Ready compares it with the live scene, so a new
    /// ZNetScene needs Prepare again.
    /// </summary>
    private static ZNetScene _scene;

    /// <summary>
    /// Sweeps destroyed entries first so they don't use up the eight places. Once eight live
    /// escorts are listed, any further escort is not registered and TryMapPosition never finds it.
    /// </summary>
    internal static void RegisterMapActor(QuestRescueEscort actor)
    {
        // Walks backwards so RemoveAt doesn't shift an unchecked entry into the current index.
        for (var a = MapActors.Count - 1; a >= 0; a--)
        {
            if (MapActors[a] == null) MapActors.RemoveAt(a);
        }
        if (actor != null && MapActors.Count < 8 && !MapActors.Contains(actor)) MapActors.Add(actor);
    }

    internal static void UnregisterMapActor(QuestRescueEscort actor) => MapActors.Remove(actor);

    /// <summary>
    /// Reports a position only when exactly one registered escort matches. The extra hashes are
    /// optional: empty means not tried, and non-empty ones must be valid digests. Example: escort A
    /// matches the current hash and escort B matches the legacy hash, so the second hit returns
    /// false with a default position.
    /// </summary>
    internal static bool TryMapPosition(string run, int slot, string encounterHash, out Vector3 position,
        string legacyEncounterHash = "", string previousEncounterHash = "", string cavePackEncounterHash = "")
    {
        position = default;
        // The run must be a GUID in "N" format, meaning 32 hex digits with no hyphens.
        if (!Ready || ZNet.instance?.GetWorld() == null || ZDOMan.instance == null ||
            !Guid.TryParseExact(run, "N", out _) || slot is < 0 or > 3 || !Digest(encounterHash) ||
            (legacyEncounterHash.Length > 0 && !Digest(legacyEncounterHash)) ||
            (previousEncounterHash.Length > 0 && !Digest(previousEncounterHash)) ||
            (cavePackEncounterHash.Length > 0 && !Digest(cavePackEncounterHash))) return false;
        var found = false;
        for (var a = MapActors.Count - 1; a >= 0; a--)
        {
            var actor = MapActors[a];
            if (actor == null) { MapActors.RemoveAt(a); continue; }
            Vector3 planned;
            // Tries the current hash first, then the legacy, previous and cave-pack hashes. Each
            // escort counts at most once, whichever hash matched.
            if (!actor.TryMapPoint(run, slot, encounterHash, out planned) &&
                !(legacyEncounterHash.Length > 0 && actor.TryMapPoint(run, slot, legacyEncounterHash, out planned)) &&
                !(previousEncounterHash.Length > 0 && actor.TryMapPoint(run, slot, previousEncounterHash, out planned)) &&
                !(cavePackEncounterHash.Length > 0 && actor.TryMapPoint(run, slot, cavePackEncounterHash, out planned)))
                continue;
            // A second match makes the result ambiguous, so nothing is reported.
            if (found) { position = default; return false; }
            found = true;
            position = planned;
        }
        return found;
    }

    /// <summary>
    /// Also needs the prepared prefab to be registered with the current scene.
    /// </summary>
    internal static bool Ready => ZNetScene.instance != null && ReferenceEquals(_scene, ZNetScene.instance)
        && ZNetScene.instance.GetPrefab("mellarel.beyond.quest.rescued_dverger".GetStableHashCode()) != null;
    internal static bool IsPrefab(int hash) => hash == "mellarel.beyond.quest.rescued_dverger".GetStableHashCode();

    /// <summary>
    /// Besides the prefab and key formats, the run must equal the rift run and the rescue hash must
    /// equal the rift hash, so a ZDO half-written by another system fails.
    /// </summary>
    internal static bool Owned(ZDO z)
    {
        return z != null && z.IsValid() && IsPrefab(z.GetPrefab()) && Guid.TryParseExact(z.GetString("mellarel.beyond.run", ""), "N", out _)
            && z.GetString("mellarel.beyond.rift.run", "") == z.GetString("mellarel.beyond.run", "")
            && z.GetInt("mellarel.beyond.rift.actor", -1) == ActorIndex && z.GetInt("mellarel.beyond.rift.slot", -1) is >= 0 and <= 3
            && Digest(z.GetString(Key, "")) && z.GetString(Key, "") == z.GetString("mellarel.beyond.rift.hash", "");
    }

    /// <summary>
    /// Accepts exactly 64 characters of lowercase hex; uppercase letters fail.
    /// </summary>
    private static bool Digest(string value)
    {
        if (value.Length != 64) return false;
        foreach (var c in value) if (c is not (>= '0' and <= '9' or >= 'a' and <= 'f')) return false;
        return true;
    }

    /// <summary>
    /// Narrows Owned to one exact run, slot and encounter hash.
    /// </summary>
    internal static bool Matches(ZDO z, string run, int slot, string encounterHash)
        => Owned(z) && z.GetString("mellarel.beyond.run", "") == run && z.GetInt("mellarel.beyond.rift.slot", -1) == slot
            && z.GetString(Key, "") == encounterHash;
    /// <summary>
    /// Requires the escort component. When the network view is missing or invalid, it falls back to
    /// the object's prefab name instead of the ZDO prefab hash.
    /// </summary>
    internal static bool Is(Character body)
    {
        if (body == null || body.GetComponent<QuestRescueEscort>() == null) return false;
        var viewComponent = body.GetComponent<ZNetView>();
        if (viewComponent == null || !viewComponent.IsValid()) return Utils.GetPrefabName(body.gameObject) == "mellarel.beyond.quest.rescued_dverger";
        return IsPrefab(viewComponent.GetZDO().GetPrefab());
    }

    /// <summary>
    /// Returns false when there is no scene and true at once if the prefab is already prepared for
    /// this scene. Otherwise it builds the prefab and throws on a template it can't use, which
    /// leaves Ready false.
    /// </summary>
    internal static bool Prepare()
    {
        if (ZNetScene.instance == null) return false;
        if (Ready) return true;

        // The captive reuses the native Dverger body; keep other mods from converting or healing it.
        Pov6Compatibility.Require("Quest rescue captive", "creatures.leave-alone");
        Creatures.LeaveAlone("mellarel.beyond.quest.rescued_dverger", "mellarel.beyond");
        var escort = EnemyPrefabRegistry.Prepare("mellarel.beyond.quest.rescued_dverger", "Dverger", clone =>
        {
            // Edits must land on an inactive template; an active clone's components would already
            // have woken with the native Dverger settings.
            if (clone.activeInHierarchy)
                throw new InvalidOperationException("Rescue NPC preparation requires an inactive native template.");
            var humanoid = clone.GetComponent<Humanoid>()
                ?? throw new InvalidOperationException("Native Dverger Humanoid is unavailable.");
            var ai = clone.GetComponent<MonsterAI>()
                ?? throw new InvalidOperationException("Native Dverger navigation is unavailable.");
            humanoid.m_name = L.Text("Captive miner");
            humanoid.m_group = Key;
            // FriendlyCaptive and AlliedCaptiveHit also count the PlayerSpawned faction as an
            // ally.
            humanoid.m_faction = Character.Faction.PlayerSpawned;
            humanoid.m_boss = false;
            humanoid.m_bossEvent = "";
            humanoid.m_defeatSetGlobalKey = "";
            humanoid.m_dreamCinematic = "";
            // Starts untargetable; Drive later sets this to the opposite of the released flag on
            // every update.
            humanoid.m_aiSkipTarget = true;
            humanoid.m_flying = false;
            // The escort is a captive, not a loot chest. Keep the unarmed body and remove the native
            // weapons and inventory that would otherwise make it belligerent.
            humanoid.m_defaultItems = (humanoid.m_defaultItems ?? Array.Empty<GameObject>())
                .Where(item => item != null && item.GetComponent<ItemDrop>()?.m_itemData.IsWeapon() != true).ToArray();
            humanoid.m_randomWeapon = Array.Empty<GameObject>();
            humanoid.m_randomShield = Array.Empty<GameObject>();
            humanoid.m_randomSets = Array.Empty<Humanoid.ItemSet>();
            humanoid.m_randomItems = Array.Empty<Humanoid.RandomItem>();
            humanoid.m_unarmedWeapon = null;

            ai.m_sleeping = false;
            ai.m_enableHuntPlayer = false;
            ai.m_attackPlayerObjects = false;
            ai.m_randomMoveRange = 0f;
            ai.m_consumeItems = new List<ItemDrop>();
            ai.m_alertedMessage = ai.m_deathMessage = ai.m_spawnMessage = "";
            // Includes inactive children. Matching by type name also catches components the plugin
            // does not reference directly.
            foreach (var behavior in clone.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (behavior is CharacterDrop or SpawnAbility || behavior.GetType().Name is "Tameable" or "Procreation" or "Growup" or "Trader"
                    or "SpawnOnDeath" or "SpawnOnDamaged" or "CreatureSpawner" or "SpawnArea" or "NpcTalk")
                    UnityEngine.Object.DestroyImmediate(behavior);
            }
            // Makes the captive's ZDO persist with the world.
            clone.GetComponent<ZNetView>().m_persistent = true;
            clone.AddComponent<QuestRescueEscort>();
        });
        var body = RiftCreatures.MeasureBody(escort);
        if (body.Radius > 0.8f || body.Height > 2.8f)
            throw new InvalidOperationException("The native captive exceeds its supported route body reserve.");
        // Re-checks the finished prefab so a template that kept its drops or lost the escort is
        // rejected before Ready can become true.
        if (escort.GetComponent<CharacterDrop>() != null || escort.GetComponent<QuestRescueEscort>() == null)
            throw new InvalidOperationException("The isolated rescue NPC source is incomplete.");
        _scene = ZNetScene.instance;
        return true;
    }

    /// <summary>
    /// Replaces MonsterAI.UpdateAI completely for captives. Is guarantees the escort component
    /// exists, and the original is skipped with a true result.
    /// </summary>
    [HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.UpdateAI))]
    private static class NativeEscortAi
    {
        private static bool Prefix(MonsterAI __instance, float dt, ref bool __result)
        {
            if (!Is(__instance.GetComponent<Character>())) return true;
            __instance.GetComponent<QuestRescueEscort>().Drive(dt);
            __result = true;
            return false;
        }
    }

    /// <summary>
    /// Captives never start an attack; the original is skipped and false is returned.
    /// </summary>
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
    private static class NoCaptiveAttack
    {
        private static bool Prefix(Humanoid __instance, ref bool __result)
        {
            if (!Is(__instance)) return true;
            __result = false;
            return false;
        }
    }

    /// <summary>
    /// Runs last so it has the final say over other postfixes. Two captives are never enemies, and
    /// a captive is never the enemy of a player, a tamed creature or a player-spawned creature;
    /// against others the computed result stands.
    /// </summary>
    [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.IsEnemy), new[] { typeof(Character), typeof(Character) })]
    private static class FriendlyCaptive
    {
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(Character a, Character b, ref bool __result)
        {
            var aCaptive = Is(a);
            var bCaptive = Is(b);
            if (!aCaptive && !bCaptive) return;
            if (aCaptive && bCaptive) { __result = false; return; }
            var other = aCaptive ? b : a;
            if (other != null && (other is Player || other.IsTamed() || other.GetFaction() == Character.Faction.PlayerSpawned))
                __result = false;
        }
    }

    /// <summary>
    /// Priority 1000 puts this ahead of prefixes with the usual priorities. Any prefixes that still
    /// run see a blank HitData instead of the original hit.
    /// </summary>
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    private static class NoCaptiveFriendlyFire
    {
        [HarmonyPriority(1000)]
        private static bool Prefix(Character __instance, ref HitData hit)
        {
            if (!AlliedCaptiveHit(__instance, hit)) return true;
            hit = new HitData();
            return false;
        }
    }

    /// <summary>
    /// Guards the direct damage path with the same rule as RPC_Damage.
    /// </summary>
    [HarmonyPatch(typeof(Character), nameof(Character.ApplyDamage))]
    private static class NoCaptiveDirectFriendlyFire
    {
        [HarmonyPriority(1000)]
        private static bool Prefix(Character __instance, ref HitData hit)
        {
            if (!AlliedCaptiveHit(__instance, hit)) return true;
            hit = new HitData();
            return false;
        }
    }

    /// <summary>
    /// Decides only on the owner of a valid view whose ZDO passes Owned; every other instance falls
    /// through to native damage handling.
    /// </summary>
    private static bool AlliedCaptiveHit(Character body, HitData hit)
    {
        if (hit == null || !Is(body)) return false;
        var view = body.GetComponent<ZNetView>();
        if (view == null || !view.IsValid() || !view.IsOwner() || !Owned(view.GetZDO())) return false;
        var attacker = hit.GetAttacker();
        return attacker != null && (attacker is Player || attacker.IsTamed() || attacker.GetFaction() == Character.Faction.PlayerSpawned);
    }
}

/// <summary>
/// Added to the prefab by Prepare. Every instance registers itself in Awake for map lookups and is
/// driven in place of MonsterAI.
/// </summary>
internal sealed class QuestRescueEscort : MonoBehaviour
{
    /// <summary>
    /// Open delegate to the four-argument BaseAI.MoveTo, resolved once when the type is first used.
    /// </summary>
    private static readonly MoveCall Move = AccessTools.MethodDelegate<MoveCall>(
        AccessTools.Method(typeof(BaseAI), nameof(BaseAI.MoveTo), new[] { typeof(float), typeof(Vector3), typeof(float), typeof(bool) }));
    private delegate bool MoveCall(BaseAI ai, float dt, Vector3 point, float distance, bool run);
    private Character _body;
    private MonsterAI _ai;
    private ZNetView _view;
    private Vector3 _goal;
    /// <summary>
    /// Stop distance. Destination clamps it to between 0.1 and 0.8.
    /// </summary>
    private float _distance = 0.8f;
    /// <summary>
    /// Unscaled time until which Drive keeps moving; Stop sets it to zero.
    /// </summary>
    private double _lease;
    /// <summary>
    /// Callback set by Bind and invoked by Died only on the owner of an owned captive.
    /// </summary>
    private Action _died;

    /// <summary>
    /// OnDestroy undoes both the death subscription and the registration.
    /// </summary>
    private void Awake()
    {
        _body = GetComponent<Character>();
        _ai = GetComponent<MonsterAI>();
        _view = GetComponent<ZNetView>();
        if (_body != null) _body.m_onDeath += Died;
        QuestRescueNpc.RegisterMapActor(this);
    }

    private void OnDestroy()
    {
        QuestRescueNpc.UnregisterMapActor(this);
        if (_body != null) _body.m_onDeath -= Died;
        _died = null;
    }

    /// <summary>
    /// Succeeds only for a live, released escort whose ZDO matches this exact hash. ZDOMan must
    /// also map its uid to that same ZDO and ZNetScene to this same GameObject, so a stale
    /// duplicate instance is rejected. Non-finite positions are refused.
    /// </summary>
    internal bool TryMapPoint(string run, int slot, string encounterHash, out Vector3 point)
    {
        point = default;
        if (!isActiveAndEnabled || _body == null || _body.IsDead() || _body.GetHealth() <= 0f
            || _view == null || !_view.IsValid() || ZNetScene.instance == null || ZDOMan.instance == null) return false;
        var z = _view.GetZDO();
        if (!QuestRescueNpc.Matches(z, run, slot, encounterHash) || !z.GetBool(QuestRescueNpc.ReleasedKey)
            || !ReferenceEquals(ZDOMan.instance.GetZDO(z.m_uid), z)
            || !ReferenceEquals(ZNetScene.instance.FindInstance(z.m_uid), gameObject)) return false;
        var current = transform.position;
        if (!float.IsFinite(current.x) || !float.IsFinite(current.y) || !float.IsFinite(current.z)) return false;
        point = current;
        return true;
    }

    /// <summary>
    /// Records the death on the ZDO before invoking the callback, so code reading the flag from the
    /// callback sees it set.
    /// </summary>
    private void Died()
    {
        if (_view != null && _view.IsValid() && _view.IsOwner() && QuestRescueNpc.Owned(_view.GetZDO()))
        {
            _view.GetZDO().Set("mellarel.beyond.rift.death", true);
            _died?.Invoke();
        }
    }

    internal void Bind(Action died) => _died = died;

    /// <summary>
    /// Gives a one-second lease, so callers must renew it or Drive stops. Example: a distance of 2
    /// becomes 0.8 and 0.05 becomes 0.1.
    /// </summary>
    internal void Destination(Vector3 goal, float distance = 0.8f)
    {
        _goal = goal;
        _distance = Mathf.Clamp(distance, 0.1f, 0.8f);
        _lease = Time.unscaledTimeAsDouble + 1d;
    }

    internal void Stop()
    {
        _lease = 0d;
        if (_ai != null) _ai.StopMoving();
    }

    /// <summary>
    /// Called from NativeEscortAi instead of UpdateAI. The skip-target flag and name are refreshed
    /// on every instance, but only the owner running on the server moves the body.
    /// </summary>
    internal void Drive(float dt)
    {
        if (_body == null || _ai == null || _view == null || !_view.IsValid()) return;
        var z = _view.GetZDO();
        if (!QuestRescueNpc.Owned(z))
        {
            _ai.StopMoving();
            return;
        }
        // Until released, the captive is skipped as a target.
        var released = z.GetBool(QuestRescueNpc.ReleasedKey);
        _body.m_aiSkipTarget = !released;
        // Re-applied on every update, so a name changed elsewhere is restored.
        _body.m_name = L.Text("Captive miner");
        if (!_view.IsOwner()) return;
        // Ownership alone is not enough; a client owner stands still.
        if (ZNet.instance == null || !ZNet.instance.IsServer())
        {
            _ai.StopMoving();
            return;
        }
        // Example: with Destination called at time 10, the captive moves until 11 and then stops
        // unless the lease is renewed.
        if (!released || _body.IsDead() || _body.GetHealth() <= 0f || _body.IsStaggering()
            || Time.unscaledTimeAsDouble > _lease)
        {
            _ai.StopMoving();
            return;
        }
        // Passes true for the run flag, so the captive runs toward the goal.
        Move(_ai, dt, _goal, _distance, true);
    }
}

// Publish an exact health budget only when the native captive has its first server birth.
internal static class QuestRescueNpcHealth
{
    /// <summary>
    /// Written last after a verified publication; Published requires it to equal Revision.
    /// </summary>
    private const string RevisionKey = "mellarel.beyond.quest.captiveHealthPublished";
    /// <summary>
    /// Set before any health change, and Initialize refuses ZDOs that carry it, so a failed attempt
    /// is never retried on the same ZDO.
    /// </summary>
    private const string AttemptKey = "mellarel.beyond.quest.captiveHealthAttempted";
    private const string TargetKey = "mellarel.beyond.quest.captiveHealthTarget";
    /// <summary>
    /// Layout digest from which Exact rebuilds the accepted encounter hashes when a reload is
    /// checked.
    /// </summary>
    private const string LayoutKey = "mellarel.beyond.quest.captiveHealthLayout";
    private const int Revision = 1;
    /// <summary>
    /// Upper bound for every health value Budget accepts.
    /// </summary>
    private const float Maximum = 100_000_000f;
    /// <summary>
    /// Set by the Awake prefix for the body being built and read by the SetupMaxHealth prefix; the
    /// finalizer restores the previous values.
    /// </summary>
    [ThreadStatic] private static Character _loadedBody;
    [ThreadStatic] private static ZDO _loadedNative;

    /// <summary>
    /// Throws unless called on the server owner for a fresh, full-health, level-1 captive at its
    /// current encounter hash that has never been attempted, published, released or killed.
    /// </summary>
    internal static void Initialize(Character body, ZDO native, string run, int slot, string layout, float ordinaryMinimum)
    {
        var view = body == null ? null : body.GetComponent<ZNetView>();
        if (ZNet.instance?.IsServer() != true || view == null || !view.IsValid() || !view.IsOwner()
            || !ReferenceEquals(view.GetZDO(), native) || !Exact(native, layout, true)
            || native.GetString("mellarel.beyond.rift.run", "") != run
            || native.GetInt("mellarel.beyond.rift.slot", -1) != slot || body.IsPlayer() || body.IsDead()
            || body.GetLevel() != 1 || native.GetInt(ZDOVars.s_level, 1) != 1
            || body.GetComponent<QuestRescueEscort>() == null
            || native.GetBool(AttemptKey) || native.GetInt(RevisionKey, 0) != 0
            || native.GetBool("mellarel.beyond.quest.rescue.released")
            || native.GetBool("mellarel.beyond.rift.death") || !Budget(ordinaryMinimum)
            || !Budget(body.GetMaxHealth()) || body.GetHealth() != body.GetMaxHealth())
            throw new InvalidOperationException("The captive health budget requires its exact untouched new native birth.");
        // Example: native maximum 300 and ordinary minimum 900 give a target of 900. A minimum
        // below the native maximum never lowers it.
        var target = Math.Max(body.GetMaxHealth(), ordinaryMinimum);
        if (!TryBase(body, target, out var sourceBase))
            throw new InvalidOperationException("The native captive world-level health factor is unsupported.");

        native.Set(AttemptKey, true);
        // Stores the base that rescales to the target, so later maximum recalculations reproduce
        // it.
        body.m_health = sourceBase;
        body.SetMaxHealth(target);
        body.SetHealth(target);
        // Re-reads both the body and its ZDO after the change, so a publication that did not take
        // is not recorded.
        if (!view.IsValid() || !view.IsOwner() || !ReferenceEquals(view.GetZDO(), native)
            || !Exact(native, layout, true) || body.GetLevel() != 1 || body.GetMaxHealth() != target
            || body.GetHealth() != target || native.GetFloat(ZDOVars.s_maxHealth, 0f) != target
            || native.GetFloat(ZDOVars.s_health, target) != target)
            throw new InvalidOperationException("The captive's native health publication could not be verified.");
        // Revision is written last, so Published never accepts a half-written record.
        native.Set(LayoutKey, layout);
        native.Set(TargetKey, target);
        native.Set(RevisionKey, Revision);
    }

    private static bool Budget(float value) => float.IsFinite(value) && value > 0f && value <= Maximum;

    /// <summary>
    /// Hash cache for the last layout seen; Exact rebuilds it from QuestRescuePlan only when the
    /// layout changes.
    /// </summary>
    private static string _layout = "";
    private static string _encounter = "";
    private static string _previous = "";
    private static string _legacy = "";
    private static string _cavePack = "";

    /// <summary>
    /// With currentOnly, only the plan's current content hash is accepted; otherwise the previous,
    /// legacy and cave-pack hashes also count.
    /// </summary>
    private static bool Exact(ZDO native, string layout, bool currentOnly = false)
    {
        if (native == null || !native.IsValid() || !QuestRescueNpc.Owned(native) || !Digest(layout)
            || native.GetInt(ZDOVars.s_level, 1) != 1) return false;
        if (!string.Equals(layout, _layout, StringComparison.Ordinal))
        {
            var plan = new Core.QuestRescuePlan(layout);
            _encounter = plan.ContentHash;
            _previous = plan.PreviousContentHash;
            _legacy = plan.LegacyContentHash;
            _cavePack = plan.CavePackContentHash;
            _layout = layout;
        }
        var hash = native.GetString("mellarel.beyond.rift.hash", "");
        return string.Equals(native.GetString("mellarel.beyond.quest.rescue", ""), hash, StringComparison.Ordinal)
            && (string.Equals(hash, _encounter, StringComparison.Ordinal) || !currentOnly && (string.Equals(hash, _previous, StringComparison.Ordinal)
                || string.Equals(hash, _legacy, StringComparison.Ordinal) || string.Equals(hash, _cavePack, StringComparison.Ordinal)));
    }

    private static bool Digest(string value)
    {
        if (value.Length != 64) return false;
        foreach (var c in value) if (c is not (>= '0' and <= '9' or >= 'a' and <= 'f')) return false;
        return true;
    }

    /// <summary>
    /// Validates against the stored layout. Health falls back to the maximum when absent and must
    /// lie between zero and that maximum.
    /// </summary>
    internal static bool Published(ZDO native)
    {
        if (native == null || !native.IsValid() || native.GetInt(RevisionKey, 0) != Revision
            || !native.GetBool(AttemptKey) || !Exact(native, native.GetString(LayoutKey, ""))) return false;
        var target = native.GetFloat(TargetKey, 0f);
        var max = native.GetFloat(ZDOVars.s_maxHealth, 0f);
        var health = native.GetFloat(ZDOVars.s_health, max);
        return Budget(target) && max == target && float.IsFinite(health) && health >= 0f && health <= max;
    }

    /// <summary>
    /// Example: m_health 200 and GetMaxHealthBase 300 give a factor of 1.5, so a target of 900
    /// needs a base of 600, assuming the same ratio holds for the new base.
    /// </summary>
    private static bool TryBase(Character body, float target, out float sourceBase)
    {
        sourceBase = 0f;
        var maximum = body.m_health;
        var baseMaximum = body.GetMaxHealthBase();
        if (!Budget(target) || !Budget(maximum) || !Budget(baseMaximum)) return false;
        var factor = baseMaximum / maximum;
        sourceBase = target / factor;
        return float.IsFinite(factor) && factor > 0f && Budget(sourceBase);
    }

    // Keep the published base only while the same captive is constructing, so that SetupMaxHealth
    // leaves its published maximum in place.
    private readonly struct Scope
    {
        internal readonly Character Body;
        internal readonly ZDO Native;
        internal Scope(Character body, ZDO native) { Body = body; Native = native; }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.Awake))]
    private static class RestoreLoadedBase
    {
        private static void Prefix(Character __instance, bool __runOriginal, out Scope __state)
        {
            // Saves the outer pair and clears it, so a nested Awake never sees another body's
            // values.
            __state = new Scope(_loadedBody, _loadedNative);
            _loadedBody = null;
            _loadedNative = null;
            // Skips captives whose Awake was cancelled by another prefix.
            if (!__runOriginal || __instance.IsPlayer() || __instance.GetComponent<QuestRescueEscort>() == null
                || Utils.GetPrefabName(__instance.gameObject) != "mellarel.beyond.quest.rescued_dverger") return;
            var view = __instance.GetComponent<ZNetView>();
            if (view == null) return;
            var native = view.IsValid() ? view.GetZDO() : null;
            // Before the init ZDO is installed, accept it only at the exact spawn position.
            if (native == null && ZNetView.m_useInitZDO && ZNetView.m_initZDO != null && QuestRescueNpc.IsPrefab(ZNetView.m_initZDO.GetPrefab())
                && (__instance.transform.position - ZNetView.m_initZDO.GetPosition()).sqrMagnitude < 0.0001f)
                native = ZNetView.m_initZDO;
            // Only a published ZDO gets its base restored and is flagged for the SetupMaxHealth
            // prefix.
            if (native == null || !Published(native) || !TryBase(__instance, native.GetFloat(TargetKey, 0f), out var sourceBase)) return;
            __instance.m_health = sourceBase;
            _loadedBody = __instance;
            _loadedNative = native;
        }

        /// <summary>
        /// Restores the outer values even when Awake throws and passes any exception through
        /// unchanged.
        /// </summary>
        private static Exception Finalizer(Exception __exception, Scope __state)
        {
            _loadedBody = __state.Body;
            _loadedNative = __state.Native;
            return __exception;
        }
    }

    /// <summary>
    /// Skips SetupMaxHealth only for the body flagged during Awake whose view holds the same
    /// published ZDO at level 1; in every other case the native setup runs.
    /// </summary>
    [HarmonyPatch(typeof(Character), nameof(Character.SetupMaxHealth))]
    private static class PreserveLoadedMaximum
    {
        private static bool Prefix(Character __instance)
        {
            if (!ReferenceEquals(_loadedBody, __instance) || _loadedNative == null) return true;
            var view = __instance.GetComponent<ZNetView>();
            return view == null || !view.IsValid() || !ReferenceEquals(view.GetZDO(), _loadedNative)
                || !Published(_loadedNative) || __instance.GetLevel() != 1;
        }
    }
}

// Use the seat's own collider root when the local player attaches to it, and keep the attach point above its ground.
internal sealed class RefugeSeatCollision : MonoBehaviour
{
    /// <summary>
    /// Collider root used while the local player is attached to this seat.
    /// </summary>
    public GameObject Root;
    /// <summary>
    /// World height the attached player's collider bottom must stay above.
    /// </summary>
    public float GroundY;

    [HarmonyPatch(typeof(Player), nameof(Player.AttachStart))]
    private static class Attachment
    {
        private static void Prefix(Player __instance, Transform attachPoint, ref GameObject colliderRoot)
        {
            // Applies only when the local player first attaches, not while already attached.
            if (!ReferenceEquals(__instance, Player.m_localPlayer) || attachPoint == null || __instance.IsAttached()) return;
            var seat = attachPoint.GetComponent<RefugeSeatCollision>();
            if (seat == null || seat.Root == null) return;
            colliderRoot = seat.Root;
            // Offset from the character position to the bottom of its live collider.
            var floor = (__instance.GetCollider().bounds.min.y - __instance.transform.position.y);
            // Example: with GroundY 10 and the collider bottom 0.05 above the character position,
            // the attach point is raised to at least 9.985, putting the collider bottom at 10.035.
            if (!float.IsNaN(floor) && !float.IsInfinity(floor)) { var p = attachPoint.position;
                p.y = Mathf.Max(p.y, seat.GroundY + 0.035f - floor); attachPoint.position = p;
            }
        }
    }
}
