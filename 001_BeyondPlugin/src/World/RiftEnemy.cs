/*
 * Rift creatures here are kept from treating or hurting members of their own run, credit kills,
 * pick targets and get grounded when flying. A postfix on BaseAI.IsEnemy and a prefix on
 * Character.RPC_Damage enforce same-run friendliness. Per-creature components store kill credit,
 * choose a pursuit target every 0.75 s and steer flyers onto checked floor. A death is recorded
 * once through a ZDO flag and reported to the rift walk. Encounter pack prefabs are built one per
 * WarmStep call under a hidden root tied to the current ZNetScene. Native dungeon assets load
 * through a lease that yields small Action steps and releases every lease on Dispose.
 */
using BepInEx;
using Beyond.Core;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using System.Text;

namespace Beyond.Plugin.World;

/// <summary>Same-run friendliness lives on the immutable rift actor, not on a
/// rotating party snapshot. Valheim otherwise treats all respawnable players as
/// one player faction, which allowed inherited monsters to damage each other.</summary>
[HarmonyPatch(typeof(BaseAI), nameof(BaseAI.IsEnemy), typeof(Character), typeof(Character))]
internal static class RiftAllegiance {
    /// <summary>
    /// Last priority lets this see the result other postfixes leave; it can only turn true into
    /// false, never make two characters hostile.
    /// </summary>
    [HarmonyPriority(Priority.Last)]
    static void Postfix(Character a, Character b, ref bool __result) {
        // SameRun is consulted only when IsEnemy already said true.
        if (__result && RiftCreatures.SameRun(a, b)) __result = false;
    }
}

/// <summary>Rift mobs may still harm players, but never their own run.</summary>
[HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
internal static class RiftFriendlyDamage {
    /// <summary>
    /// Returning false skips the damage RPC. Damage proceeds when there is no hit, when the victim
    /// or the attacker has no run, or when their runs differ. For example, two members of one run
    /// give victim == attacker, so the hit is dropped.
    /// </summary>
    [HarmonyPriority(Priority.First)]
    static bool Prefix(Character __instance, HitData hit) => hit == null ||
        !RiftCreatures.TryRun(__instance, out var victim) || !RiftCreatures.TryRun(hit.GetAttacker(), out var attacker) || victim != attacker;
}

/// <summary>
/// Writes last-hitter credit into the creature's ZDO and forwards each accepted hit to
/// death-evidence capture.
/// </summary>
internal sealed class RiftKillCredit : MonoBehaviour {
    Character _body;
    /// <summary>
    /// Subscribing in Awake and unsubscribing in OnDestroy keeps the handler from outliving the
    /// component; without a Character nothing is subscribed.
    /// </summary>
    void Awake() { _body = GetComponent<Character>(); if (_body != null) _body.m_onDamaged += Damaged; }
    void OnDestroy() { if (_body != null) _body.m_onDamaged -= Damaged; }

    void Damaged(float amount, Character attacker) {
        var view = GetComponent<ZNetView>();
        // Zero, negative, NaN or infinite damage is ignored, and only the owning peer of a
        // rift-owned ZDO writes, so one peer decides credit.
        if (amount <= 0f || float.IsNaN(amount) || float.IsInfinity(amount) || view == null || !view.IsValid() || !view.IsOwner() || !RiftCreatures.Owned(view.GetZDO())) return;
        var body = _body;
        if (body == null) return;
        // A null owner leaves any earlier credit in place; otherwise each credited hit overwrites
        // it, so the latest resolved player holds the credit.
        var player = Integration.PovSummonCredit.DamageOwner(body, attacker);
        if (player != null) view.GetZDO().Set("mellarel.beyond.rift.credit", player.GetPlayerID());
        // Every accepted hit is offered to Capture, which itself decides from current health and
        // the death flag whether to record.
        RiftNativeDeathEvidence.Capture(body);
    }
}

/// <summary>Each live mob's MonsterAI target is its provoker, its retained
/// target, or else the nearest eligible player it can sense; without one it
/// wanders near its anchor.</summary>
internal sealed class RiftEnemyAgent : MonoBehaviour {
    /// <summary>
    /// Resolved once so Update can write the AI's target field directly.
    /// </summary>
    static readonly System.Reflection.FieldInfo Target = AccessTools.Field(typeof(MonsterAI), "m_targetCreature");
    float _next;
    Player _pursued;
    void Update() {
        // Retargeting runs at most once per 0.75 s of game time.
        if (Time.time < _next) return; _next = Time.time + .75f;
        var body = GetComponent<Character>(); var view = GetComponent<ZNetView>(); var ai = GetComponent<MonsterAI>();
        // Clearing _pursued means a regained owner starts again from the AI's own target.
        if (body == null || body.IsDead() || view == null || !view.IsValid() || !view.IsOwner() || ai == null || !RiftCreatures.Owned(view.GetZDO()))
        { _pursued = null; return; }
        // Resume the authoritative localized identity if a peer creates a ghost shell.
        var name = view.GetZDO().GetString("mellarel.beyond.rift.name");
        // An empty stored name leaves the current name alone.
        if (name.Length > 0) body.m_name = name;
        // While committed, targeting is left untouched and _pursued keeps its value.
        if (BeyondEnemyAttention.Committed(body)) return;
        var provoked = BeyondEnemyAttention.Provoker(body);
        // A provoker has precedence over line of sight; otherwise the old target
        // is kept only within the retention leash.
        var current = _pursued ?? ai.GetTargetCreature() as Player;
        var best = provoked ?? (BeyondEnemyPursuit.Retain(body, current, 55f) ? current : null);
        // 22 m search radius, compared squared (484) to avoid square roots.
        var bestDistance = 22f * 22f;
        foreach (var p in Player.GetAllPlayers()) {
            // A provoker ends the search before any player can replace it.
            if (provoked != null) break;
            if (BeyondEnemyPursuit.Eligible(body, p)) {
                var d = (p.transform.position - transform.position).sqrMagnitude;
                // bestDistance starts at 484, not at the retained target's distance, so any sensed
                // eligible player within 22 m replaces a retained target; the nearest such player
                // wins. A retained target at 10 m therefore yields to a sensed player at 20 m if
                // the retained one is not itself sensed.
                if (d < bestDistance && EnemyPursuitRules.CanAcquireRiftTarget(true, d, ai.CanSenseTarget(p))) { bestDistance = d; best = p; }
            }
        }
        // Native player hunting is switched off and wander is cut to a 2 m range every 7 s,
        // reapplied on each tick.
        ai.SetHuntPlayer(false); ai.m_randomMoveRange = 2f; ai.m_randomMoveInterval = 7f;
        // A null best is written too, clearing the AI's target; Alert fires only with a target.
        _pursued = best; Target.SetValue(ai, best); if (best != null) ai.Alert();
    }
}

/// <summary>Captures rift death evidence on the owner before native death handling.</summary>
[HarmonyPatch(typeof(Character), nameof(Character.OnDeath))]
internal static class RiftNativeDeathEvidence {
    [HarmonyPriority(Priority.First)]
    static void Prefix(Character __instance) => Capture(__instance);

    /// <summary>
    /// Called both from the OnDeath prefix and from every accepted damage hit, and only the owning
    /// peer proceeds.
    /// </summary>
    internal static void Capture(Character body) {
        var view = body == null ? null : body.GetComponent<ZNetView>();
        if (view == null || !view.IsValid() || !view.IsOwner()) return;
        var z = view.GetZDO();
        // The rules get ownership, current health and the existing death flag; when they decline,
        // nothing is written.
        if (!RiftDeathEvidenceRules.Capture(RiftCreatures.Owned(z), true, body.GetHealth(), z.GetBool("mellarel.beyond.rift.death", false))) return;
        RiftDeathEvidence.Record(z);
    }
}

/// <summary>A durable death marker, recorded once, so a later repeated OnDeath
/// is not reported again.</summary>
[HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.OnDeath))]
internal static class RiftDeathEvidence {
    /// <summary>
    /// Covers deaths that reach drop handling, on the owner of a rift-owned ZDO only.
    /// </summary>
    static void Postfix(CharacterDrop __instance) {
        var view = __instance?.GetComponent<ZNetView>();
        if (view == null || !view.IsValid() || !view.IsOwner() || !RiftCreatures.Owned(view.GetZDO())) return;
        Record(view.GetZDO());
    }

    /// <summary>
    /// The flag check makes repeated calls return at once.
    /// </summary>
    internal static void Record(ZDO z) {
        if (z.GetBool("mellarel.beyond.rift.death", false)) return;
        // The bridge captures before the flag is set, and the flag is set before reporting, so a
        // re-entrant Record during the report returns early.
        Integration.RiftBloodmistBridge.CaptureNativeDeath(z);
        z.Set("mellarel.beyond.rift.death", true);
        // With no plugin instance or rift walk the flag is still set and no report is made.
        BeyondPlugin.Instance?.RiftWalk?.ReportActorDeath(z);
    }
}

/// <summary>Template for one encounter pack, binding its formation to actor prefabs.</summary>
internal sealed class RiftEncounterPackPrefab : MonoBehaviour {
    /// <summary>
    /// Definition, CatalogueHash and ActorPrefabs are set together by Bind; Require compares the
    /// stored hash with the catalogue's current one.
    /// </summary>
    internal RiftEncounterPackTemplate Definition { get; private set; }
    internal string CatalogueHash { get; private set; } = "";
    internal GameObject[] ActorPrefabs { get; private set; } = Array.Empty<GameObject>();
    /// <summary>
    /// ActorPrefabs is in formation order and is assigned only after every member resolves, so a
    /// throwing lookup leaves the previous array.
    /// </summary>
    internal void Bind(RiftEncounterPackTemplate definition) {
        Definition = definition; CatalogueHash = RiftEncounterCatalogue.ContentHash;
        var actors = new GameObject[definition.Formation.Count];
        for (int i = 0; i < actors.Length; i++) actors[i] = EnemyPrefabRegistry.Require(RiftCreatures.PrefabFor(
            RiftEncounterCatalogue.ById[definition.Formation[i].CreatureId]));
        ActorPrefabs = actors;
    }
}

internal static class RiftEncounterPackPrefabs {
    /// <summary>
    /// Keyed by pack id with ordinal comparison; optional bindings sit apart so Ready and Count
    /// ignore them.
    /// </summary>
    static readonly Dictionary<string, RiftEncounterPackPrefab> Templates = new(StringComparer.Ordinal);
    static readonly Dictionary<string, GameObject[]> OptionalActors = new(StringComparer.Ordinal);
    static ZNetScene _scene; static GameObject _root;
    /// <summary>
    /// Ready needs the scene that built the templates plus one template per catalogue pack; Count
    /// reads 0 once the scene has changed.
    /// </summary>
    internal static bool Ready => ZNetScene.instance != null && _scene == ZNetScene.instance && Templates.Count == RiftEncounterCatalogue.Packs.Count;
    internal static int Count => _scene == ZNetScene.instance ? Templates.Count : 0;

    internal static void ClearWorld() {
        // Destroying the root also takes its template children; Unity performs the destroy at
        // frame end.
        if (_root != null) UnityEngine.Object.Destroy(_root);
        _root = null; _scene = null; Templates.Clear(); OptionalActors.Clear();
    }

    /// <summary>
    /// Builds at most one pack per call. The next index is Templates.Count, which holds because
    /// packs are added in catalogue order. With three packs, three calls return false, false, true.
    /// </summary>
    internal static bool WarmStep() {
        if (ZNetScene.instance == null) { ClearWorld(); return false; }
        // A new scene discards every template built for the old one.
        if (_scene != ZNetScene.instance) { ClearWorld(); _scene = ZNetScene.instance; }
        if (Ready) return true;
        if (_root == null) {
            // Hidden, unsaved, inactive and kept across loads, so template children never become
            // active in the hierarchy.
            _root = new GameObject("Beyond Rift encounter pack prefabs"){ hideFlags = HideFlags.HideAndDontSave };
            _root.SetActive(false); UnityEngine.Object.DontDestroyOnLoad(_root);
        }
        var definition = RiftEncounterCatalogue.Packs[Templates.Count];
        var go = new GameObject(definition.Prefab){ hideFlags = HideFlags.HideAndDontSave };
        go.SetActive(false); go.transform.SetParent(_root.transform, false);
        // If Bind throws, or Add meets a duplicate id, the child is destroyed and the exception
        // rethrown; Templates is unchanged, so the next call retries the same pack.
        try { var template = go.AddComponent<RiftEncounterPackPrefab>(); template.Bind(definition); Templates.Add(definition.Id, template); return Ready; }
        catch { UnityEngine.Object.Destroy(go); throw; }
    }
    /// <summary>
    /// Binds an optional formation to its actors' network prefabs. Optional members come from the
    /// optional catalogue, not the encounter catalogue, and their bindings are kept apart, so Ready
    /// and Count still describe the encounter catalogue alone.
    /// </summary>
    internal static void PrepareOptional(RiftEncounterPackTemplate definition) {
        // Not gated on Ready or the scene; a later call with the same id replaces the stored
        // bindings.
        var actors = new GameObject[definition.Formation.Count];
        for (int i = 0; i < actors.Length; i++) {
            string id = definition.Formation[i].CreatureId;
            // FirstOrDefault takes the first entry with a matching id, and an unknown id throws
            // before anything is stored.
            var entry = RiftOptionalEnemyCatalogue.Entries.FirstOrDefault(e => e.Creature.Id == id)
                ?? throw new InvalidOperationException("Unknown optional Rift formation member: " + id);
            actors[i] = EnemyPrefabRegistry.Require(RiftCreatures.PrefabFor(entry.Creature));
        }
        OptionalActors[definition.Id] = actors;
    }
    internal static RiftEncounterPackPrefab Require(string id) {
        // Fails unless warm-up is complete, the template exists and is not a destroyed object, its
        // hash matches the current catalogue, its id matches, and it has one actor per formation
        // slot.
        if (!Ready || !Templates.TryGetValue(id, out var template) || template == null || template.CatalogueHash != RiftEncounterCatalogue.ContentHash || template.Definition.Id != id || template.ActorPrefabs.Length != template.Definition.Formation.Count)
            throw new InvalidOperationException("Rift encounter pack prefab is not ready: " + id);
        return template;
    }
}

/// <summary>Grounds flying rift mobs onto a validated floor once their flight
/// window lapses, or at once when the host forces grounded enemies.</summary>
internal sealed class RiftFlightFairness : MonoBehaviour {
    /// <summary>
    /// This key is written only by the server; the due and hold keys hold times as long ticks.
    /// </summary>
    internal const string GroundedKey = "mellarel.beyond.flight.grounded";
    const string DueKey = "mellarel.beyond.rift.flight.due", HoldKey = "mellarel.beyond.rift.flight.hold";
    /// <summary>
    /// _hits is only a buffer for OverlapCapsuleNonAlloc, and only a count above zero matters.
    /// </summary>
    Character _body; ZNetView _view; CapsuleCollider _capsule; readonly Collider[] _hits = new Collider[8];
    /// <summary>
    /// _probe and _validate are the next search and recheck times; _owner and _revision detect
    /// ownership changes; _wingPhase starts at -1, meaning no phase seen yet.
    /// </summary>
    Vector3 _landing; bool _found, _following; double _probe, _validate; long _owner; ushort _revision; int _wingPhase = -1;
    /// <summary>
    /// Tried in order: the current spot first, then 3 m forward, back, left and right.
    /// </summary>
    static readonly Vector3[] Candidates = { Vector3.zero, Vector3.forward * 3f, Vector3.back * 3f, Vector3.left * 3f, Vector3.right * 3f };
    static readonly Vector3[] Rim = { Vector3.left, Vector3.right, Vector3.forward, Vector3.back };

    internal static void CaptureHostSetting(ZDO z) {
        // Stores false when the plugin instance is missing.
        if (ZNet.instance != null && ZNet.instance.IsServer()) z.Set(GroundedKey, BeyondPlugin.Instance?.Settings.ForceGroundedEnemies.Value ?? false);
    }

    void Drive(float dt) {
        _body ??= GetComponent<Character>(); _view ??= GetComponent<ZNetView>(); _capsule ??= GetComponent<CapsuleCollider>();
        if (_body == null || _view == null || _capsule == null || !_view.IsValid() || !_view.IsOwner() || _body.IsDead() ||
            _body.GetHealth() <= 0f || !Owned(_view.GetZDO())) return;
        var z = _view.GetZDO();
        double now = ConclaveAgent.Now;
        // An ownership change resets the local search, so the new owner rebuilds its landing
        // choice from scratch.
        if (_owner != z.GetOwner() || _revision != z.OwnerRevision) { _owner = z.GetOwner(); _revision = z.OwnerRevision; _found = false; _following = false; _probe = 0; _validate = 0; }
        if (RiftCarrierWing.OwnedChild(z)) {
            int phase = z.GetInt("mellarel.beyond.conclave.childPhase", 0);
            if (phase != 2 || !_capsule.enabled) {
                // On each wing phase change the hold is cleared and the window rearmed 12 s ahead;
                // only phase 2 with an enabled capsule continues.
                if (_wingPhase != phase) { z.Set(HoldKey, 0L); z.Set(DueKey, ConclaveAgent.Ticks(now + 12)); _found = false; }
                _wingPhase = phase; return;
            }
            _wingPhase = phase;
        }
        if (!_body.m_flying || !_capsule.enabled) return;
        bool grounded = z.GetBool(GroundedKey, false);
        // Ticks are converted back to seconds at 10,000,000 per second for comparison with now.
        double due = z.GetLong(DueKey, 0L) / 10000000.0, hold = z.GetLong(HoldKey, 0L) / 10000000.0;
        // The first flying sighting only arms the window 12 s ahead.
        if (!grounded && due == 0) { z.Set(DueKey, ConclaveAgent.Ticks(now + 12)); return; }
        // Ungrounded mode with no hold waits until the window lapses.
        if (!grounded && hold == 0 && now < due) return;
        // A held landing is rechecked once per second, and the refreshed floor height replaces it.
        if (_found && now >= _validate) { _validate = now + 1; if (!TryFloor(_landing, out var refreshed)) _found = false; else _landing = refreshed; }
        if (!_found && now >= _probe) {
            _probe = now + 0.35;
            // A search runs at most every 0.35 s, and the first candidate that passes TryFloor is
            // kept.
            foreach (var offset in Candidates) if (TryFloor(transform.position + offset, out _landing)) { _found = true; _validate = now + 1; break; }
        }
        Capsule(out var low, out var high, out float r);
        // Feet are the lowest capsule endpoint minus the radius.
        float feet = Math.Min(low.y, high.y) - r;
        Vector3 move = _body.GetMoveDir(); move.y = 0;
        float horizontal = Vector2.Distance(new Vector2(transform.position.x, transform.position.z), new Vector2(_landing.x, _landing.z));
        // Following needs forced grounding and a vertically reachable landing; it starts within
        // 0.5 m horizontally and then persists.
        _following = grounded && _found && RiftFlightWindow.Reachable(feet - _landing.y, 0) && (_following || horizontal <= .5f);
        if (_following && now >= _probe) {
            _probe = now + 0.35;
            // Looks ahead along the move intent by min(1.5, flySlowSpeed·0.35+0.25); a speed of 2
            // gives 0.95 m. If the spot ahead fails, the current spot is tried.
            Vector3 horizon = transform.position + Vector3.ClampMagnitude(move, 1f) * Math.Min(1.5f, _body.m_flySlowSpeed * .35f + .25f);
            if (TryFloor(horizon, out var next) || TryFloor(transform.position, out next)) { _landing = next; _validate = now + 1; } else { _found = false; _following = false; }
        }
        // Aims for 1.5 m above the landing, measured from the feet.
        Vector3 v = _found ? new Vector3(_landing.x - transform.position.x, _landing.y + 1.5f - feet, _landing.z - transform.position.z) : Vector3.zero;
        // While following, horizontal pull against the move intent is dropped, leaving only
        // vertical correction.
        if (_following && Vector3.Dot(new Vector3(v.x, 0, v.z), move) <= 0) { v.x = 0; v.z = 0; }
        bool reachable = _found && RiftFlightWindow.Reachable(feet - _landing.y, new Vector2(v.x, v.z).magnitude);
        var step = RiftFlightWindow.Advance(now, due, hold, reachable, grounded);
        // Advance returns the new due time, the new hold time and whether to steer; ZDO values are
        // written only when they change.
        long nextHold = ConclaveAgent.Ticks(step.Item2), nextDue = ConclaveAgent.Ticks(step.Item1);
        if (z.GetLong(HoldKey, 0L) != nextHold) z.Set(HoldKey, nextHold);
        if (z.GetLong(DueKey, 0L) != nextDue) z.Set(DueKey, nextDue);
        if (!step.Item3) { _found = false; return; }
        // Without a landing, the creature drifts horizontally toward the stored home, which
        // defaults to its own position.
        _body.SetRun(false); if (!_found) { v = z.GetVec3("mellarel.beyond.home", transform.position) - transform.position; v.y = 0; }
        var velocity = RiftFlightWindow.Approach(new System.Numerics.Vector3(v.x, v.y, v.z), _body.m_flySlowSpeed, dt);
        Vector3 direction = new(velocity.X, velocity.Y, velocity.Z);
        // Sweep length is capped by the remaining distance and floored at 0.1; a speed of 4 with
        // dt 0.02 gives 0.16 m.
        float distance = Math.Min(v.magnitude, Math.Max(.1f, _body.m_flySlowSpeed * dt + .08f));
        if (direction.sqrMagnitude > 1e-6f && Physics.CapsuleCast(low, high, r, direction.normalized, distance, ConclaveFaction.SolidMask, QueryTriggerInteraction.Ignore)) {
            // A blocked sweep drops the landing and the hold and stops movement.
            _found = false; _following = false; if (nextHold != 0) z.Set(HoldKey, 0L); _body.SetMoveDir(Vector3.zero); return;
        }
        _body.SetMoveDir(direction);
    }

    /// <summary>
    /// Also accepts boss creatures on floors 1–20 whose prefab maps to the same floor, which are
    /// not shared-realm prefabs and whose run string parses as an "N"-format Guid.
    /// </summary>
    bool Owned(ZDO z) {
        if (RiftCreatures.Owned(z)) return true;
        var spawned = GetComponent<BossEnemyAgent>();
        var boss = BossFloorDefinition.CreatureFor(z.GetPrefab());
        return spawned != null && spawned.Floor >= 1 && spawned.Floor <= 20 && boss != null &&
            !SharedRealmCreatures.Is(z.GetPrefab()) &&
            boss.Floor == spawned.Floor && Guid.TryParseExact(z.GetString("mellarel.beyond.run"), "N", out _);
    }

    void Capsule(out Vector3 low, out Vector3 high, out float radius) {
        // Capsule direction 0, 1 and 2 map to the x, y and z axes.
        var cap = _capsule; var t = cap.transform; var scale = t.lossyScale; var axis = cap.direction == 0 ? t.right : cap.direction == 2 ? t.forward : t.up;
        float height = cap.height * Math.Abs(cap.direction == 0 ? scale.x : cap.direction == 2 ? scale.z : scale.y);
        // Radius scales by the larger of the two cross-axis scales.
        radius = cap.radius * Math.Max(Math.Abs(cap.direction == 0 ? scale.y : scale.x), Math.Abs(cap.direction == 2 ? scale.y : scale.z));
        // Endpoints are inset by the radius; a height of 2 with radius 0.5 puts each end 0.5 from
        // the center, and a height under 2r gives one point.
        var center = t.TransformPoint(cap.center); var offset = axis * Math.Max(0, height * .5f - radius); low = center - offset; high = center + offset;
    }

    bool TryFloor(Vector3 candidate, out Vector3 landing) {
        landing = default; var mask = ConclaveFaction.SolidMask;
        // Casts down from 2 m above the creature's own height, up to 96 m, and rejects surfaces
        // steeper than a normal.y of 0.8.
        if (!Physics.Raycast(new Vector3(candidate.x, transform.position.y + 2f, candidate.z), Vector3.down, out var hit, 96f, mask, QueryTriggerInteraction.Ignore) || hit.normal.y < .8f) return false;
        Capsule(out var low, out var high, out float r);
        float feet = Math.Min(low.y, high.y) - r, low9 = hit.point.y, high9 = low9;
        var offset = new Vector3(candidate.x - transform.position.x, 0, candidate.z - transform.position.z);
        foreach (var center in new[] { low + offset, high + offset })
            foreach (var dir in Rim) {
                // Eight rim rays around both capsule ends must each hit flat ground within 4 m.
                if (!Physics.Raycast(new Vector3(center.x + dir.x * r, hit.point.y + 2, center.z + dir.z * r), Vector3.down, out var rim, 4f, mask, QueryTriggerInteraction.Ignore) || rim.normal.y < .8f) return false;
                low9 = Math.Min(low9, rim.point.y); high9 = Math.Max(high9, rim.point.y);
            }
        // The rim heights may spread by at most 1 m; the landing uses the lowest.
        if (high9 - low9 > 1) return false;
        var candidateOffset = offset + Vector3.up * (low9 + 1.5f - feet);
        // The hover pose must be clear, and the sweep from the current pose to it must be
        // unobstructed.
        if (Physics.OverlapCapsuleNonAlloc(low + candidateOffset, high + candidateOffset, r, _hits, mask, QueryTriggerInteraction.Ignore) > 0) return false;
        if (candidateOffset.sqrMagnitude > 1e-6f && Physics.CapsuleCast(low, high, r, candidateOffset.normalized, candidateOffset.magnitude, mask, QueryTriggerInteraction.Ignore)) return false;
        var home = _view.GetZDO().GetVec3("mellarel.beyond.home", transform.position);
        var apex = hit.point + Vector3.up * .12f;
        // The floor point must lie within 0.5 m of a valid navmesh point with a non-swimming
        // humanoid path from the ground under home.
        if (!Physics.Raycast(home + Vector3.up * 2f, Vector3.down, out var homeHit, 96f, mask, QueryTriggerInteraction.Ignore) || Pathfinding.instance == null ||
            !Pathfinding.instance.FindValidPoint(out var homeFloor, apex, .5f, Pathfinding.AgentType.HumanoidNoSwim) || Vector3.Distance(homeFloor, apex) > .5f ||
            !Pathfinding.instance.HavePath(homeHit.point + Vector3.up * .12f, homeFloor, Pathfinding.AgentType.HumanoidNoSwim)) return false;
        landing = new Vector3(candidate.x, low9, candidate.z);
        return true;
    }

    /// <summary>Client NPC AI is the input authority. After a membership change,
    /// the new owner drives the same native grounding patch.</summary>
    [HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.UpdateAI))]
    static class NativeFlight {
        [HarmonyPriority(Priority.Last)]
        static void Postfix(MonsterAI __instance, float dt) => __instance.GetComponent<RiftFlightFairness>()?.Drive(dt);
    }
}

/// <summary>Leases the native Rift prefab and material sources declared by
/// RiftNativeAssets and releases them together on dispose. A timeout or a
/// missing source fails the load.</summary>
internal sealed class RiftNativeAssetLease : IDisposable {
    sealed class Slot<T> where T : UnityEngine.Object {
        internal string Name = "";
        internal SoftReferenceableAssets.SoftReference<T> Reference;
        /// <summary>
        /// Done is written by the load callback and polled by wait steps, so it is volatile; Result
        /// is set before it.
        /// </summary>
        internal volatile bool Done;
        internal SoftReferenceableAssets.LoadResult Result;
        internal bool Leased;
        internal float Deadline;
    }

    readonly List<Slot<GameObject>> _slots = new();
    readonly List<Slot<Material>> _materialSlots = new();
    readonly HashSet<string> _requested = new(StringComparer.Ordinal);
    readonly HashSet<string> _requestedMaterials = new(StringComparer.Ordinal);
    readonly Dictionary<string, GameObject> _loaded = new(StringComparer.Ordinal);
    readonly Dictionary<string, Material> _loadedMaterials = new(StringComparer.Ordinal);
    readonly IReadOnlyDictionary<string, string> _prefabIds;
    readonly IReadOnlyDictionary<string, string> _materialIds;
    string _waiting = "";
    bool _disposed;

    /// <summary>Injectable seam for failure-injection tests.</summary>
    internal RiftNativeAssetLease(IReadOnlyDictionary<string, string> prefabIds = null, IReadOnlyDictionary<string, string> materialIds = null) {
        // Null arguments fall back to the catalogue maps.
        _prefabIds = prefabIds ?? RiftNativeAssets.Ids;
        _materialIds = materialIds ?? RiftNativeAssets.MaterialIds;
    }

    /// <summary>
    /// Counts loaded sources against requested ones and names the most recently begun load.
    /// </summary>
    internal string Status => _loaded.Count + _loadedMaterials.Count + " / " + (_slots.Count + _materialSlots.Count) + " native dungeon sources" +
        (_waiting.Length > 0 ? "; loading " + _waiting : "");

    internal GameObject Resolve(string name) { return _loaded.TryGetValue(name, out var loaded) ? loaded : null; }
    internal Material ResolveMaterial(string name) { return _loadedMaterials.TryGetValue(name, out var loaded) ? loaded : null; }

    /// <summary>
    /// As an iterator, the disposed check and the identity validation run only when enumeration
    /// begins. Names already requested are skipped, so repeated calls do not duplicate slots.
    /// </summary>
    internal IEnumerable<Action> LoadSteps(IEnumerable<string> required) {
        if (_disposed) throw new ObjectDisposedException(nameof(RiftNativeAssetLease));
        foreach (string name in required) if (!_requested.Contains(name)) {
            if (!_prefabIds.TryGetValue(name, out string text) || !SoftReferenceableAssets.AssetID.TryParse(text, out SoftReferenceableAssets.AssetID id))
                throw new InvalidOperationException("Invalid Rift native asset identity: " + name);
            _slots.Add(new Slot<GameObject> { Name = name, Reference = new SoftReferenceableAssets.SoftReference<GameObject>(id) });
            _requested.Add(name);
        }
        // Materials come from the whole map, not from required, and are skipped entirely when
        // headless.
        foreach (var material in _materialIds) if (!ServerPresentation.Headless && !_requestedMaterials.Contains(material.Key)) {
            if (!SoftReferenceableAssets.AssetID.TryParse(material.Value, out SoftReferenceableAssets.AssetID id))
                throw new InvalidOperationException("Invalid Rift native material identity: " + material.Key);
            _materialSlots.Add(new Slot<Material> { Name = material.Key, Reference = new SoftReferenceableAssets.SoftReference<Material>(id) });
            _requestedMaterials.Add(material.Key);
        }
        // Every material load starts before any material is awaited.
        foreach (var slot in _materialSlots) if (!slot.Leased) yield return () => BeginLoad(slot);
        foreach (var slot in _materialSlots) foreach (var step in LoadSlotSteps(slot, _loadedMaterials)) yield return step;
        // Bound concurrent large-scene sources while still overlapping some I/O.
        const int window = 4;
        // With 10 prefab slots the batches are 0–3, 4–7 and 8–9; each batch is begun and then
        // awaited in order.
        for (int first = 0; first < _slots.Count; first += window) {
            int end = Math.Min(first + window, _slots.Count);
            for (int i = first; i < end; i++) { var slot = _slots[i]; if (!slot.Leased) yield return () => BeginLoad(slot); }
            for (int i = first; i < end; i++) foreach (var step in LoadSlotSteps(_slots[i], _loaded)) yield return step;
        }
    }

    void BeginLoad<T>(Slot<T> slot) where T : UnityEngine.Object {
        if (_disposed) throw new ObjectDisposedException(nameof(RiftNativeAssetLease));
        if (slot.Leased) return;
        // _waiting is set before the validity check, so Status names a source that fails.
        _waiting = slot.Name;
        if (!slot.Reference.IsValid) throw new InvalidOperationException("Required native dungeon source unavailable: " + slot.Name);
        // Each slot gets 45 s of real time from when its load begins.
        slot.Leased = true; slot.Deadline = Time.realtimeSinceStartup + 45f;
        slot.Reference.LoadAsync((_, result) => { slot.Result = result; slot.Done = true; });
    }

    IEnumerable<Action> LoadSlotSteps<T>(Slot<T> slot, Dictionary<string, T> loaded) where T : UnityEngine.Object {
        // Sources already loaded in earlier passes yield no steps.
        if (loaded.ContainsKey(slot.Name)) yield break;
        if (!slot.Leased) yield return () => BeginLoad(slot);
        Action wait = () => {
            if (_disposed) throw new ObjectDisposedException(nameof(RiftNativeAssetLease));
            if (Time.realtimeSinceStartup > slot.Deadline) throw new TimeoutException("Native dungeon asset loading timed out: " + slot.Name); };
        while (!slot.Done) yield return wait;
        yield return () => {
            if (_disposed) throw new ObjectDisposedException(nameof(RiftNativeAssetLease));
            if (slot.Result != SoftReferenceableAssets.LoadResult.Success || slot.Reference.Asset == null)
                throw new InvalidOperationException("Native dungeon source failed: " + slot.Name);
            // On success the asset is stored and _waiting cleared; a failed result or a null asset
            // throws.
            loaded[slot.Name] = slot.Reference.Asset; _waiting = ""; };
    }

    public void Dispose() {
        // Disposal is idempotent; afterwards any pending step throws ObjectDisposedException.
        if (_disposed) return; _disposed = true;
        foreach (var slot in _slots) if (slot.Leased) { slot.Reference.Release(); slot.Leased = false; }
        foreach (var slot in _materialSlots) if (slot.Leased) { slot.Reference.Release(); slot.Leased = false; }
        _loaded.Clear(); _loadedMaterials.Clear(); _waiting = "";
    }
}
