/*
 * Tracks shrine grants per run from validated snapshots and turns them into buffs through Harmony
 * patches: doubled XP, added attributes, attack speed, healing, damage scaling and an expiring
 * shield pool. Sync merges snapshots and bumps _revision on change, and TryGrant caches each
 * body's matching run in a weak per-character scope keyed on frame and revision. Tick expires
 * grants, revokes recipients, attaches a hidden status effect and refreshes each owned body's
 * Aegis pool, which is mirrored into ZDO fields for other clients. Damage prefixes stamp cloned
 * hit packets per victim so each multiplier applies once. EnsureWorld clears everything when the
 * scene or world changes.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using Beyond.Core;
using BepInEx.Logging;
using HarmonyLib;
using Valheiman.Api;
using UnityEngine;

namespace Beyond.Plugin.Integration;

internal static class RiftShrineBuffs
{
    /// <summary>
    /// Caps how many distinct runs Sync will accept; a snapshot for a new run beyond this count is
    /// dropped, while already known runs still update.
    /// </summary>
    private const int MaximumRuns = 8;
    /// <summary>
    /// Bound on remembered grant ids plus grants new in one snapshot; reaching it refuses the whole
    /// snapshot.
    /// </summary>
    private const int MaximumRunEvents = 16384;
    /// <summary>
    /// Cap on tracked bodies; Attach and AbsorbAegis skip new bodies once it is reached.
    /// </summary>
    private const int MaximumBodies = 512;
    /// <summary>
    /// ZDO keys that mirror the owner's Aegis run, event id, deadline in milliseconds and remaining
    /// pool, read by non-owners in HasAegis.
    /// </summary>
    private const string AegisRunKey = "mellarel.beyond.shrine.aegis.run";
    private const string AegisEventKey = "mellarel.beyond.shrine.aegis.event";
    private const string AegisDeadlineKey = "mellarel.beyond.shrine.aegis.deadline-ms";
    private const string AegisRemainingKey = "mellarel.beyond.shrine.aegis.remaining";
    private static Harmony? _patches;
    private static ManualLogSource? _log;
    private static ZNetScene? _scene;
    /// <summary>
    /// World UID paired with _scene; EnsureWorld clears all state when either differs from the live
    /// values.
    /// </summary>
    private static long _world;
    /// <summary>
    /// Incremented whenever grants, revocations or runs change; each BodyScope compares against it
    /// to know when its cached match is stale.
    /// </summary>
    private static int _revision;
    /// <summary>
    /// Rolling index into the character list so each Tick scan inspects at most 32 characters and
    /// resumes where the last scan stopped.
    /// </summary>
    private static int _scan;
    /// <summary>
    /// Unscaled time of the next full Tick scan; setting it to 0 forces a scan on the next Tick.
    /// </summary>
    private static float _nextScan;
    /// <summary>
    /// Whether the local player's stats were last recomputed with Focus active; UpdateAttributes
    /// compares against it so stats are only rebuilt on a change.
    /// </summary>
    private static bool _attributeApplied;
    /// <summary>
    /// True during Clear so TryGrant and StatPrefix report no grant while stats are rebuilt without
    /// the bonus.
    /// </summary>
    private static bool _clearing;
    /// <summary>
    /// Limits Warn to one log line until Dispose resets it.
    /// </summary>
    private static bool _warned;
    private static Player? _attributeOwner;
    private static RiftShrineStatus? _statusTemplate;
    /// <summary>
    /// Runs keyed by their id string, compared ordinally.
    /// </summary>
    private static readonly Dictionary<string, Run> Runs = new(StringComparer.Ordinal);
    /// <summary>
    /// Per-network-object state for bodies given the status effect or an Aegis pool, keyed by ZDO
    /// id.
    /// </summary>
    private static readonly Dictionary<ZDOID, BodyState> Bodies = [];
    /// <summary>
    /// Reusable buffer of keys to remove after enumerating Bodies, since the dictionary cannot
    /// change during enumeration.
    /// </summary>
    private static readonly List<ZDOID> Retire = [];
    /// <summary>
    /// Weakly keyed per Character so entries vanish with destroyed bodies; Clear replaces the whole
    /// table.
    /// </summary>
    private static ConditionalWeakTable<Character, BodyScope> _scopes = new();
    internal static bool Ready { get; private set; }
    internal static string UnavailableReason { get; private set; } =
        "Rift shrine bonuses have not initialized.";
    /// <summary>
    /// Per-thread marker set around the animation postfix so StatReadPostfix knows a Haste-boosted
    /// read is in progress; the prefix saves the previous value and the finalizer restores it,
    /// allowing nesting.
    /// </summary>
    [ThreadStatic]
    private static AnimationRead _animation;
    /// <summary>
    /// Per-thread marker for the stat build in progress, saved by StatPrefix into its state and
    /// restored by StatFinalizer.
    /// </summary>
    [ThreadStatic]
    private static StatBuild? _building;
    /// <summary>
    /// Stamps per HitData object recording which victim owns the packet and which bonuses already
    /// applied, so repeated prefixes on one packet apply each bonus once.
    /// </summary>
    private static ConditionalWeakTable<HitData, HitStamp> _hits = new();
    /// <summary>
    /// Flat +1 to Strength, Agility and Wisdom, added by DerivePrefix while Focus is active.
    /// </summary>
    private static readonly PassiveTree.Mod[] AttributeMods =
        [
            new(PassiveTree.Stat.Strength, 1f, false) { Form = PassiveTree.Form.Added },
            new(PassiveTree.Stat.Agility, 1f, false) { Form = PassiveTree.Form.Added },
            new(PassiveTree.Stat.Wisdom, 1f, false) { Form = PassiveTree.Form.Added }
        ];
    private const string StatusName = "mellarel.beyond.rift.shrine.transient";
    /// <summary>
    /// Stable hash used to find the status effect in each body's SEMan.
    /// </summary>
    private static readonly int StatusHash = StatusName.GetStableHashCode();

    /// <summary>
    /// Network time in seconds, or 0 before a network instance exists; every grant expiry is
    /// compared against this clock.
    /// </summary>
    private static double Now => ZNet.instance?.GetTimeSeconds() ?? 0;

    internal static void Initialize(ManualLogSource log)
    {
        // Starting with Dispose makes repeated initialization begin from an empty, unpatched
        // state.
        Dispose();
        _log = log;
        try
        {
            // Any missing or mismatched member throws here, leaving Ready false.
            InitializeHooks();
            Ready = true;
            UnavailableReason = "";
            log.LogInfo(
                "Rift shrine bonuses initialized: transient exact-run party grants, native XP/Favor observation, separate expiring Aegis pool.");
        }
        catch (Exception error)
        {
            // Patches applied before the failure are removed so no hook runs while Ready is false.
            _patches?.UnpatchSelf();
            _patches = null;
            UnavailableReason =
                "Rift shrine bonuses unavailable: " + error.GetBaseException().Message;
            log.LogWarning(UnavailableReason);
        }
    }

    /// <summary>
    /// Merges one run's full snapshot of grants. Each entry must pass Valid and no kind may repeat,
    /// or the whole snapshot is refused. A known grant id must keep its kind and expiry and may
    /// only keep or lose recipients; a new id creates a fresh Grant. Kinds absent from the snapshot
    /// become null in Active. Example: a known grant with recipients {1,2} arriving as {1} revokes
    /// 2, while arriving as {1,3} is refused.
    /// </summary>
    internal static void Sync(string run, Runtime.RiftShrineBuffState[]? buffs)
    {
        // Run ids must parse as a 32-digit GUID in "N" format and not be all zeros; snapshots
        // longer than the ten kind slots are ignored.
        if (!Ready ||
            !Guid.TryParseExact(run, "N", out Guid parsed) ||
            parsed == Guid.Empty ||
            buffs == null ||
            buffs.Length > 10 ||
            ZNet.instance is null ||
            ZNetScene.instance is null)
        {
            return;
        }
        // A changed world or scene clears all state before merging.
        if (!EnsureWorld()) return;
        bool hadRun = Runs.TryGetValue(run, out Run? saved);
        if (!hadRun)
        {
            // An unknown run with no grants is not recorded, and no new run is added once
            // MaximumRuns are held.
            if (buffs.Length == 0 || Runs.Count >= MaximumRuns) return;
            saved = new Run { Id = run };
        }
        Run next = saved!;
        double now = Now;
        // Built apart from the run and copied into it only after every entry passes, so a refused
        // snapshot leaves the stored run untouched.
        Grant?[] active = new Grant[10];
        // Marks kind slots already used, including by expired entries, so a duplicate kind refuses
        // the snapshot.
        bool[] kinds = new bool[10];
        int events = 0;
        // Recipient sets reported now for already known grants, used after the loop to revoke
        // recipients that disappeared.
        Dictionary<Grant, HashSet<long>> snapshots = [];
        foreach (Runtime.RiftShrineBuffState? data in buffs)
        {
            // Valid rejects a null entry before its kind is read.
            if (!Valid(data!, now) || kinds[data!.kind])
            {
                Warn("Malformed shrine snapshot refused.");
                return;
            }
            kinds[data.kind] = true;
            // An expired entry still claims its kind slot but leaves that slot empty.
            if (data.expires <= now) continue;
            // Known ids stay in Seen even after expiry or removal from Active, so an old id always
            // takes this path.
            if (next.Seen.TryGetValue(data.id, out Grant? existing))
            {
                // Same compares only kind and expiry; recipient changes are handled by the checks
                // below.
                if (!Same(existing.Data, data))
                {
                    Warn("Conflicting shrine grant identity refused.");
                    return;
                }
                HashSet<long> scoped = [];
                foreach (long recipient in data.recipients)
                {
                    if (!existing.Recipients.Contains(recipient))
                    {
                        Warn("A removed shrine recipient cannot be re-added.");
                        return;
                    }
                    scoped.Add(recipient);
                }
                snapshots.Add(existing, scoped);
                // A known grant stays active only if it already occupies this slot; one that was
                // cleared from Active is not restored.
                if (ReferenceEquals(next.Active[data.kind], existing) &&
                    data.expires > now)
                    active[data.kind] = existing;
                continue;
            }
            // ++events counts new grants in this snapshot so the bound includes those not yet
            // stored; e.g. with 16383 ids seen, the second new grant exceeds 16384 and the
            // snapshot is refused.
            if (next.Seen.Count + ++events > MaximumRunEvents)
            {
                Warn("Shrine transient event bound reached; new grants refused.");
                return;
            }
            // Copying detaches the stored grant from the caller's recipient array.
            Grant fresh = new() { Data = Copy(data) };
            foreach (long recipient in data.recipients)
                fresh.Recipients.Add(recipient);
            active[data.kind] = fresh;
        }

        // A new run is stored only after its snapshot passed every check.
        if (!hadRun) Runs.Add(run, next);
        bool changed = false;
        for (int index = 0; index < active.Length; index++)
        {
            Grant? next_grant = active[index];
            // For grants reported again, each earlier recipient missing from the new list is
            // revoked and dropped from Recipients.
            if (next_grant != null &&
                snapshots.TryGetValue(next_grant, out HashSet<long>? current))
            {
                foreach (long recipient in next_grant.Recipients)
                {
                    if (!current.Contains(recipient))
                    {
                        next_grant.Revoked.Add(recipient);
                        changed = true;
                    }
                }

                // Revoked keeps the removed ids, so TryGrant and Snapshot exclude them, and
                // because they leave Recipients, the check above refuses any later attempt to
                // re-add them.
                next_grant.Recipients.IntersectWith(current);
            }
            // New grants enter Seen here, making their ids permanent identities for this run.
            if (next_grant != null && !next.Seen.ContainsKey(next_grant.Data.id))
                next.Seen.Add(next_grant.Data.id, next_grant);
            // Any slot whose grant object changed, including to null, counts as a change.
            if (!ReferenceEquals(next.Active[index], next_grant)) changed = true;
            next.Active[index] = next_grant;
        }
        if (changed)
        {
            // Bumping the revision invalidates every cached BodyScope; zeroing _nextScan makes the
            // next Tick scan at once.
            _revision++;
            _nextScan = 0;
        }
    }

    /// <summary>
    /// Rejects an entry with an empty or over-192-character id, a kind outside 0..9, a non-finite
    /// or non-positive expiry, an expiry more than 121 seconds after now, over 32 recipients, or
    /// any zero or duplicate recipient. Example: with now 1000, expiry 1121 passes and 1121.5
    /// fails.
    /// </summary>
    private static bool Valid(
        Runtime.RiftShrineBuffState data,
        double now)
    {
        if (data == null ||
            string.IsNullOrEmpty(data.id) ||
            data.id.Length > 192 ||
            data.kind is < 0 or >= 10 ||
            !Finite(data.expires) ||
            data.expires <= 0 ||
            data.expires > now + 2 * 60 + 1 ||
            data.recipients == null ||
            data.recipients.Length > 32)
        {
            return false;
        }
        HashSet<long> ids = [];
        foreach (long recipient in data.recipients)
        {
            if (recipient == 0 || !ids.Add(recipient)) return false;
        }
        return true;
    }

    /// <summary>
    /// Identity check for a repeated grant id: only kind and expiry must match.
    /// </summary>
    private static bool Same(
        Runtime.RiftShrineBuffState left,
        Runtime.RiftShrineBuffState right) =>
        left.kind == right.kind &&
        left.expires == right.expires;

    /// <summary>
    /// Clones the recipient array so stored and returned copies never share it.
    /// </summary>
    private static Runtime.RiftShrineBuffState Copy(
        Runtime.RiftShrineBuffState value)
        => new()
        {
            id = value.id,
            kind = value.kind,
            expires = value.expires,
            recipients = (long[])value.recipients.Clone()
        };

    /// <summary>
    /// Returns copies of every unexpired active grant across all runs with revoked recipients left
    /// out, or an empty array when not ready or no world is loaded; EnsureWorld may clear all runs
    /// first.
    /// </summary>
    internal static Runtime.RiftShrineBuffState[] Snapshot()
    {
        if (!Ready || !EnsureWorld()) return [];
        List<Runtime.RiftShrineBuffState> values = [];
        double now = Now;
        foreach (Run run in Runs.Values)
        {
            foreach (Grant? grant in run.Active)
            {
                if (grant == null || grant.Data.expires <= now) continue;
                Runtime.RiftShrineBuffState data = Copy(grant.Data);
                List<long> recipients = [];
                foreach (long character in grant.Recipients)
                {
                    if (!grant.Revoked.Contains(character)) recipients.Add(character);
                }
                data.recipients = recipients.ToArray();
                values.Add(data);
            }
        }
        return values.ToArray();
    }

    /// <summary>
    /// True when the body holds an unexpired grant of the kind, with remaining set to seconds until
    /// expiry. Aegis also needs a live pool from HasAegis, so an emptied pool ends that effect
    /// before the grant expires.
    /// </summary>
    internal static bool TryEffect(
        Character body,
        RiftShrineKind kind,
        out double remaining)
    {
        remaining = 0;
        if (!TryGrant(body, kind, out Run? run, out Grant? grant, out _) ||
            run == null ||
            grant == null)
            return false;
        if (kind == RiftShrineKind.Aegis && !HasAegis(body, run, grant)) return false;
        remaining = Math.Max(0, grant.Data.expires - Now);
        return remaining > 0;
    }

    /// <summary>
    /// Resolves which run and grant apply to a body. The body must be alive, not teleporting and in
    /// the recorded world. Its run match is cached in a BodyScope and recomputed after a revision
    /// change or, within a revision, after 0.1 seconds or a move of 2 units; players match by
    /// player id, minions by keeper id. Grant expiry, revocation and shrine membership are
    /// rechecked on every call.
    /// </summary>
    private static bool TryGrant(
        Character body,
        RiftShrineKind kind,
        out Run? run,
        out Grant? grant,
        out long recipient)
    {
        run = null;
        grant = null;
        recipient = 0;
        // The scene must be the instance EnsureWorld recorded and the world UID must match, so
        // runs from another world never apply.
        if (!Ready ||
            _clearing ||
            (int)kind is < 0 or >= 10 ||
            body == null ||
            body.IsDead() ||
            !(body.GetHealth() > 0) ||
            body.IsTeleporting() ||
            ZNet.instance is null ||
            ZNetScene.instance != _scene ||
            ZNet.instance.GetWorld() is null ||
            ZNet.instance.GetWorldUID() != _world)
        {
            return false;
        }
        // The scope is created on first use for this body.
        BodyScope scope = _scopes.GetValue(
            body,
            static _ => new BodyScope());
        // A minion whose component went inactive or changed keeper loses its cached frame and
        // revision, forcing a full recompute below.
        if (scope.Run != null && scope.Minion)
        {
            if (scope.NativeMinion == null ||
                !scope.NativeMinion.Active ||
                scope.NativeMinion.KeeperId != scope.Recipient)
            {
                scope.Frame = -1;
                scope.Revision = -1;
            }
        }
        // Work is needed only when the cached frame or revision differs.
        if (scope.Frame != Time.frameCount || scope.Revision != _revision)
        {
            // Same revision, under 0.1 seconds since the last full check and moved less than 2
            // units (squared distance 4): the cached match is reused for this frame. Example: a
            // 1.5-unit move gives 2.25, so it is reused.
            if (scope.Revision == _revision &&
                Time.unscaledTime < scope.NextCheck &&
                (body.transform.position - scope.Position).sqrMagnitude < 4)
            {
                scope.Frame = Time.frameCount;
            }
            else
            {
            // Full recompute; the old match is cleared first so every early return below leaves no
            // run cached.
            scope.Frame = Time.frameCount;
            scope.Revision = _revision;
            scope.NextCheck = Time.unscaledTime + 0.1f;
            scope.Position = body.transform.position;
            scope.Run = null;
            scope.Recipient = 0;
            scope.Minion = false;
            scope.NativeMinion = null;
            ZNetView? view = body.GetComponent<ZNetView>();
            // An invalid view leaves an empty match cached for this frame and revision, reused
            // until NextCheck passes or the body moves.
            if (view is null || !view.IsValid()) return false;
            long character;
            if (body is Player player)
            {
                character = player.GetPlayerID();
            }
            else if (body.GetComponent<PassiveTree.MinionLife>() is
                     { Active: true } minion &&
                     minion.KeeperId is var keeper &&
                     keeper != 0 &&
                     view.GetZDO().GetLong("pt_minion_keeper") == keeper &&
                     view.GetZDO().GetLong("pt_minion_born") != 0)
            {
                scope.Minion = true;
                scope.NativeMinion = minion;
                character = keeper;
            }
            else return false;
            // A player id of 0 matches nothing.
            if (character == 0) return false;
            // The first run in dictionary order where the character holds a live grant, the body
            // stands in the shrine and the shrine accepts the character wins.
            foreach (Run candidate in Runs.Values)
            {
                if (HasRecipient(candidate, character) &&
                    ShrineContains(candidate.Id, body.transform.position) &&
                    ShrineRecipient(candidate.Id, character))
                {
                    scope.Run = candidate;
                    scope.Recipient = character;
                    break;
                }
            }
            }
        }
        // Minions receive only the kinds MinionCompatible allows.
        if (scope.Run == null ||
            scope.Minion && !MinionCompatible(kind))
            return false;
        // Expiry is checked on every call because time passes without a revision change.
        Grant? candidateGrant = scope.Run.Active[(int)kind];
        if (candidateGrant == null ||
            candidateGrant.Data.expires <= Now ||
            !candidateGrant.Recipients.Contains(scope.Recipient) ||
            candidateGrant.Revoked.Contains(scope.Recipient))
            return false;
        // A failed shrine check also drops the cached match so the next call recomputes it.
        if (!ShrineContains(scope.Run.Id, body.transform.position) ||
            !ShrineRecipient(scope.Run.Id, scope.Recipient))
        {
            scope.Frame = -1;
            scope.Revision = -1;
            scope.Run = null;
            scope.Recipient = 0;
            return false;
        }
        run = scope.Run;
        grant = candidateGrant;
        recipient = scope.Recipient;
        return true;
    }

    /// <summary>
    /// True if any slot of the run has the character as an unrevoked recipient; expiry is not
    /// checked here.
    /// </summary>
    private static bool HasRecipient(Run run, long character)
    {
        foreach (Grant? grant in run.Active)
        {
            if (grant != null &&
                grant.Recipients.Contains(character) &&
                !grant.Revoked.Contains(character))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Kinds a minion may receive; Focus and Insight are not among them.
    /// </summary>
    private static bool MinionCompatible(RiftShrineKind kind) =>
        kind is RiftShrineKind.Ember or RiftShrineKind.Vitality or
            RiftShrineKind.Aegis or RiftShrineKind.Haste or
            RiftShrineKind.Menace or RiftShrineKind.Ward;

    /// <summary>
    /// Either provider may confirm the position is inside the run's shrine; a missing instance
    /// counts as no.
    /// </summary>
    private static bool ShrineContains(string run, Vector3 position) =>
        BeyondPlugin.Instance?.RiftWalk?.ShrineContains(run, position) == true ||
        BeyondPlugin.Instance?.Runtime?.ShrineContains(run, position) == true;

    /// <summary>
    /// The same either-provider rule for whether the shrine still accepts the character.
    /// </summary>
    private static bool ShrineRecipient(string run, long character) =>
        BeyondPlugin.Instance?.RiftWalk?.ShrineRecipient(run, character) == true ||
        BeyondPlugin.Instance?.Runtime?.ShrineRecipient(run, character) == true;

    /// <summary>
    /// Per-frame driver: Focus state is checked every frame, while expiry, revocation and body
    /// attachment run at most once per 0.1 unscaled seconds.
    /// </summary>
    internal static void Tick()
    {
        if (!Ready) return;
        if (!EnsureWorld()) return;
        UpdateAttributes();
        if (Time.unscaledTime < _nextScan) return;
        _nextScan = Time.unscaledTime + 0.1f;
        double now = Now;
        bool changed = false;
        foreach (Run run in Runs.Values)
        {
            for (int index = 0; index < run.Active.Length; index++)
            {
                Grant? grant = run.Active[index];
                if (grant == null) continue;
                // Expired grants leave Active but stay in Seen, so their ids cannot return.
                if (grant.Data.expires <= now)
                {
                    run.Active[index] = null;
                    changed = true;
                    continue;
                }
                // Recipients the shrine no longer accepts are revoked for the rest of the grant's
                // life.
                foreach (long character in grant.Recipients)
                {
                    if (!grant.Revoked.Contains(character) &&
                        !ShrineRecipient(run.Id, character))
                    {
                        grant.Revoked.Add(character);
                        changed = true;
                    }
                }
            }
        }
        if (changed) _revision++;
        // A second call picks up Focus grants expired or revoked during this scan.
        UpdateAttributes();
        Retire.Clear();
        foreach (KeyValuePair<ZDOID, BodyState> pair in Bodies)
        {
            BodyState state = pair.Value;
            // Bodies that were destroyed, are no longer owned here or hold no grant lose the
            // status effect and Aegis pool and are dropped.
            if (state.Body == null ||
                !Owned(state.Body) ||
                !AnyCompatible(state.Body))
            {
                Release(state);
                Retire.Add(pair.Key);
            }
            else UpdateAegis(state);
        }
        foreach (ZDOID key in Retire)
            Bodies.Remove(key);
        // Every player is checked each scan; other characters are visited 32 per scan in a rolling
        // window, e.g. 100 characters with _scan at 90 visit 90..99 then 0..21.
        foreach (Player player in Player.GetAllPlayers())
        {
            if (player != null && Owned(player) && AnyCompatible(player))
                Attach(player);
        }
        List<Character> characters = Character.GetAllCharacters();
        int count = characters.Count;
        for (int index = 0; index < Math.Min(32, count); index++)
        {
            // The wrap also handles the list shrinking between scans.
            if (_scan >= count) _scan = 0;
            Character body = characters[_scan++];
            if (body != null && Owned(body) && AnyCompatible(body))
                Attach(body);
        }
    }

    /// <summary>
    /// Ensures a BodyState for the body, copies its cached run and recipient, refreshes the Aegis
    /// pool and gives the body the hidden status effect once. A RiftShrineStatus already found
    /// under the same hash is reused; another type under that hash is refused.
    /// </summary>
    private static void Attach(Character body)
    {
        ZNetView? view = body.GetComponent<ZNetView>();
        if (view is null || !view.IsValid()) return;
        ZDOID id = view.GetZDO().m_uid;
        if (!Bodies.TryGetValue(id, out BodyState? state))
        {
            // New bodies are ignored once MaximumBodies are tracked.
            if (Bodies.Count >= MaximumBodies) return;
            state = new BodyState { Body = body };
            Bodies.Add(id, state);
        }
        if (_scopes.TryGetValue(body, out BodyScope scope) &&
            scope.Run != null)
        {
            state.Run = scope.Run.Id;
            state.Recipient = scope.Recipient;
        }
        UpdateAegis(state);
        SEMan manager = body.GetSEMan();
        if (state.Status == null ||
            !ReferenceEquals(manager.GetStatusEffect(StatusHash), state.Status))
        {
            // One template is created lazily and passed for every body.
            _statusTemplate ??= CreateStatus();
            StatusEffect? existing = manager.GetStatusEffect(StatusHash);
            if (existing != null && existing is not RiftShrineStatus)
            {
                Warn("Conflicting shrine status identity refused.");
                return;
            }
            state.Status = (existing as RiftShrineStatus) ??
                (manager.AddStatusEffect(_statusTemplate, false) as RiftShrineStatus);
        }
    }

    /// <summary>
    /// Tries all ten kinds; as a side effect this refreshes the body's cached scope.
    /// </summary>
    internal static bool AnyCompatible(Character body)
    {
        for (int kind = 0; kind < 10; kind++)
        {
            if (TryGrant(body, (RiftShrineKind)kind, out _, out _, out _))
                return true;
        }
        return false;
    }

    /// <summary>
    /// True when a network, scene and world are loaded. Without them, remaining state is cleared; a
    /// different scene instance or world UID also clears all state before the new pair is recorded.
    /// </summary>
    private static bool EnsureWorld()
    {
        ZNet? network = ZNet.instance;
        ZNetScene? scene = ZNetScene.instance;
        if (network is null || scene is null || network.GetWorld() is null)
        {
            if (_scene is not null || Runs.Count != 0 || Bodies.Count != 0 ||
                _attributeApplied)
                Clear();
            return false;
        }
        long world = network.GetWorldUID();
        if (ReferenceEquals(_scene, scene) && _world == world) return true;
        Clear();
        _scene = scene;
        _world = world;
        return true;
    }

    /// <summary>
    /// Tracks whether the local player holds Focus; only when the player or that flag changes are
    /// the passive-tree stats rebuilt, during which StatPrefix and DerivePrefix add or leave out
    /// the attribute bonus.
    /// </summary>
    private static void UpdateAttributes()
    {
        Player? player = Player.m_localPlayer;
        bool active = player != null && TryEffect(player, RiftShrineKind.Focus, out _);
        if (_attributeOwner == player && _attributeApplied == active)
            return;
        _attributeOwner = player;
        _attributeApplied = active;
        if (player != null &&
            PassiveTree.Progress.Current is { } current &&
            ReferenceEquals(current.Owner, player))
        {
            current.RecomputeStats();
            PassiveTree.Effects.Refresh(player);
        }
    }

    /// <summary>
    /// Rejects NaN and both infinities.
    /// </summary>
    private static bool Finite(double value) =>
        !double.IsNaN(value) && !double.IsInfinity(value);

    /// <summary>
    /// Only the first warning after initialization is logged.
    /// </summary>
    private static void Warn(string message)
    {
        if (_warned) return;
        _warned = true;
        _log?.LogWarning(message);
    }

    /// <summary>
    /// Drops all runs, bodies, scopes and hit stamps and bumps the revision so any surviving
    /// references miss. If Focus had been applied, the local stats are rebuilt with _clearing set
    /// so the bonus is left out; finally resets the flag even if the rebuild throws.
    /// </summary>
    internal static void Clear()
    {
        // Read before _attributeApplied is reset below.
        bool attributed = _attributeApplied;
        _clearing = true;
        foreach (BodyState state in Bodies.Values) Release(state);
        Bodies.Clear();
        Runs.Clear();
        Retire.Clear();
        // Fresh weak tables discard every cached scope and hit stamp at once.
        _scopes = new();
        _hits = new();
        _revision++;
        _scan = 0;
        _nextScan = 0;
        _attributeApplied = false;
        _attributeOwner = null;
        _scene = null;
        _world = 0;
        try
        {
            if (attributed && Player.m_localPlayer is { } player &&
                PassiveTree.Progress.Current is { } current &&
                ReferenceEquals(current.Owner, player))
            {
                current.RecomputeStats();
                PassiveTree.Effects.Refresh(player);
            }
        }
        finally
        {
            _clearing = false;
        }
    }

    /// <summary>
    /// Removes one run, strips its bodies of the status effect and Aegis pool, forces a scan and
    /// updates Focus; an empty or unknown id does nothing.
    /// </summary>
    internal static void Release(string run)
    {
        if (string.IsNullOrEmpty(run) || !Runs.Remove(run)) return;
        _revision++;
        _nextScan = 0;
        Retire.Clear();
        foreach (KeyValuePair<ZDOID, BodyState> pair in Bodies)
        {
            // Only bodies whose last recorded run matches are released here; others are handled by
            // the next Tick.
            if (pair.Value.Run != run) continue;
            Release(pair.Value);
            Retire.Add(pair.Key);
        }
        foreach (ZDOID key in Retire) Bodies.Remove(key);
        UpdateAttributes();
    }

    /// <summary>
    /// Removes the status effect only if the body still carries this same instance, then resets the
    /// local pool fields.
    /// </summary>
    private static void Release(BodyState state)
    {
        if (state.Body != null)
        {
            // Only the owner empties the networked Aegis amount, keeping its run and event.
            if (Owned(state.Body) && state.AegisEvent.Length > 0)
                PublishAegis(state.Body, state.Run, state.AegisEvent, state.Expires, 0);
            SEMan manager = state.Body.GetSEMan();
            if (state.Status != null &&
                ReferenceEquals(manager.GetStatusEffect(StatusHash), state.Status))
                manager.RemoveStatusEffect(state.Status, true);
        }
        state.Status = null;
        state.Shield = 0;
        state.AegisEvent = "";
    }

    /// <summary>
    /// Clears state, unpatches, destroys the status template and restores the default reason,
    /// leaving Ready false until Initialize succeeds again.
    /// </summary>
    internal static void Dispose()
    {
        Clear();
        Ready = false;
        _patches?.UnpatchSelf();
        _patches = null;
        if (_statusTemplate != null) UnityEngine.Object.Destroy(_statusTemplate);
        _statusTemplate = null;
        _log = null;
        _warned = false;
        UnavailableReason = "Rift shrine bonuses have not initialized.";
    }

    /// <summary>
    /// Recipients holds current receivers; Revoked keeps ids removed by a snapshot or by Tick,
    /// excluded for the grant's whole life.
    /// </summary>
    private sealed class Grant
    {
        internal Runtime.RiftShrineBuffState Data = null!;
        internal readonly HashSet<long> Recipients = [];
        internal readonly HashSet<long> Revoked = [];
    }

    /// <summary>
    /// Active holds one grant per kind, indexed by kind; Seen remembers every grant id accepted for
    /// the run.
    /// </summary>
    private sealed class Run
    {
        internal string Id = "";
        internal readonly Grant?[] Active = new Grant[10];
        internal readonly Dictionary<string, Grant> Seen =
            new(StringComparer.Ordinal);
    }

    /// <summary>
    /// Cached run match for one character, current for Frame and Revision; NextCheck and Position
    /// allow reuse across frames until 0.1 seconds pass or the body moves 2 units.
    /// </summary>
    private sealed class BodyScope
    {
        internal int Frame = -1;
        internal int Revision = -1;
        internal float NextCheck;
        internal Vector3 Position;
        internal Run? Run;
        internal long Recipient;
        internal bool Minion;
        internal PassiveTree.MinionLife? NativeMinion;
    }

    /// <summary>
    /// Owner-side Aegis bookkeeping: Shield is the remaining pool, AegisEvent the grant id it
    /// belongs to and Expires that grant's expiry.
    /// </summary>
    private sealed class BodyState
    {
        internal Character? Body;
        internal long Recipient;
        internal float Shield;
        internal double Expires;
        internal string Run = "";
        internal string AegisEvent = "";
        internal RiftShrineStatus? Status;
    }

    /// <summary>
    /// Marks a stat build for the local player with Focus; Added ensures the mods are added once
    /// per build.
    /// </summary>
    private sealed class StatBuild
    {
        internal PassiveTree.StatSet? Target;
        internal bool Attribute;
        internal bool Added;
    }

    /// <summary>
    /// Victim is the instance id of the character owning the packet; the flags mark bonuses already
    /// applied to it.
    /// </summary>
    private sealed class HitStamp
    {
        internal int Victim;
        internal bool Might;
        internal bool Ward;
        internal bool Aegis;
    }

    /// <summary>
    /// Active marks a Haste-boosted animation update; Used is a bit mask, 1 for AttackSpeed and 2
    /// for BaseAttackSpeed, so each gains +0.5 once per update.
    /// </summary>
    private struct AnimationRead
    {
        internal bool Active;
        internal int Used;
    }

    /// <summary>
    /// Finds a declared method by exact parameter types and requires the given return type and
    /// static-ness; any mismatch throws MissingMethodException, which Initialize turns into the
    /// unavailable reason.
    /// </summary>
    internal static MethodInfo Method(
        Type type,
        string name,
        Type result,
        bool isStatic,
        params Type[] parameters)
    {
        MethodInfo? method = AccessTools.DeclaredMethod(type, name, parameters, null);
        return method == null || method.ReturnType != result ||
            method.IsStatic != isStatic
            ? throw new MissingMethodException(
                "Unsupported shrine contract: " + type.FullName + "." + name)
            : method;
    }

    /// <summary>
    /// Wraps a handler of this class, looked up by name, as a Harmony patch method with the given
    /// priority.
    /// </summary>
    internal static HarmonyMethod By(
        string name,
        int priority = Priority.Normal) =>
        new(typeof(RiftShrineBuffs), name) { priority = priority };

    /// <summary>
    /// Checks every external member the hooks rely on before patching anything, so a mismatch fails
    /// initialization with no patch applied. Then XP, stat build, stat read, animation, minion
    /// speed, minion damage and character damage methods get prefixes, postfixes and finalizers.
    /// </summary>
    private static void InitializeHooks()
    {
        Assembly pov = Pov6Compatibility.Require("Rift shrines", "progress", "stats");
        // GetType with throwOnError true throws when the named type is absent.
        Type Pov(string name) => pov.GetType(name, true)!;
        MethodInfo xp = Method(typeof(PassiveTree.Progress), "AddXp", typeof(void), false,
            typeof(float), typeof(string), typeof(bool), typeof(Vector3?), typeof(bool),
            typeof(string));
        MethodInfo stats = Method(typeof(PassiveTree.Progress), "FinishStats",
            typeof(void), true, typeof(PassiveTree.StatSet),
            typeof(PassiveTree.Progress));
        MethodInfo derived = Method(typeof(PassiveTree.Progress), "DeriveAttributes",
            typeof(void), true, typeof(PassiveTree.StatSet));
        MethodInfo read = Method(typeof(PassiveTree.StatSet), "Get", typeof(float),
            false, typeof(PassiveTree.Stat));
        // Only checked, not patched; UpdateAttributes and Clear call these directly.
        Method(typeof(PassiveTree.Progress), nameof(PassiveTree.Progress.RecomputeStats),
            typeof(void), false);
        Method(typeof(PassiveTree.Effects), nameof(PassiveTree.Effects.Refresh),
            typeof(void), true, typeof(Player));
        MethodInfo animation = Method(
            Pov("PassiveTree.Effects+CharacterAnimEvent_CustomFixedUpdate"),
            "Postfix", typeof(void), true, typeof(CharacterAnimEvent));
        MethodInfo minionSpeed = Method(
            typeof(PassiveTree.CreatureBonuses), nameof(
                PassiveTree.CreatureBonuses.MinionAttackSpeed), typeof(float),
            true, typeof(Character));
        MethodInfo minionWardTarget = Method(
            typeof(PassiveTree.MinionLife),
            nameof(PassiveTree.MinionLife.Take), typeof(void), false,
            typeof(HitData));
        MethodInfo direct = Method(typeof(Character), "RPC_Damage", typeof(void),
            false, typeof(long), typeof(HitData));
        MethodInfo apply = Method(typeof(Character), "ApplyDamage", typeof(void),
            false, typeof(HitData), typeof(bool), typeof(bool),
            typeof(HitData.DamageModifier));
        Method(typeof(HitData), "Clone", typeof(HitData), false);
        if (!typeof(HitData.DamageTypes).IsValueType)
        {
            throw new InvalidOperationException(
                "Shrine hit cloning requires native value-type damage fields.");
        }
        Method(typeof(ZNet), nameof(ZNet.GetTimeSeconds), typeof(double), false);
        Method(typeof(StatusEffect), nameof(StatusEffect.ModifySpeed),
            typeof(void), false, typeof(float), typeof(float).MakeByRefType(),
            typeof(Character), typeof(Vector3));
        Method(typeof(StatusEffect), nameof(StatusEffect.ModifyStaminaRegen),
            typeof(void), false, typeof(float).MakeByRefType());
        Method(typeof(StatusEffect), nameof(StatusEffect.ModifyEitrRegen),
            typeof(void), false, typeof(float).MakeByRefType());
        // Property types are checked by reflection because the code reads KeeperId, Active and
        // Owner directly.
        if (typeof(PassiveTree.MinionLife).GetProperty(nameof(
                    PassiveTree.MinionLife.KeeperId))?.PropertyType != typeof(long) ||
            typeof(PassiveTree.MinionLife).GetProperty(nameof(
                    PassiveTree.MinionLife.Active))?.PropertyType != typeof(bool) ||
            typeof(PassiveTree.Progress).GetProperty(nameof(
                    PassiveTree.Progress.Owner))?.PropertyType != typeof(Player))
        {
            throw new MissingMemberException("Unsupported shrine player/minion ownership contract.");
        }
        _patches = new Harmony("mellarel.beyond.rift-shrines");
        _patches.Patch(xp, prefix: By(nameof(XpPrefix)));
        _patches.Patch(stats, prefix: By(nameof(StatPrefix)),
            finalizer: By(nameof(StatFinalizer)));
        _patches.Patch(derived, prefix: By(nameof(DerivePrefix)));
        _patches.Patch(animation, prefix: By(nameof(AnimationPrefix)),
            finalizer: By(nameof(AnimationFinalizer)));
        _patches.Patch(read,
            postfix: By(nameof(StatReadPostfix)));
        _patches.Patch(minionSpeed,
            postfix: By(nameof(MinionSpeedPostfix)));
        _patches.Patch(minionWardTarget,
            prefix: By(nameof(MinionWardPrefix)));
        // DamagePrefix runs first on the RPC so the packet is made private before other prefixes
        // see it.
        _patches.Patch(direct, prefix: By(nameof(DamagePrefix), Priority.First));
        // Three prefixes on ApplyDamage run in priority order: cloning first, Ward at Low + 1,
        // then Aegis at VeryLow, so absorption sees damage already reduced by Ward.
        _patches.Patch(apply,
            prefix: By(nameof(PrepareDefensiveHitPrefix), Priority.First));
        _patches.Patch(apply,
            prefix: By(nameof(WardPrefix), Priority.Low + 1));
        _patches.Patch(apply,
            prefix: By(nameof(AegisPrefix), Priority.VeryLow));
    }

    /// <summary>
    /// Doubles positive, finite XP for the local player's current progress when Insight applies,
    /// the XP carries a position inside the same shrine, the third flag is set, the fifth is not,
    /// and the source string equals the fixed tag. Example: 40 becomes 80; a result above
    /// float.MaxValue leaves the amount unchanged.
    /// </summary>
    private static void XpPrefix(
        PassiveTree.Progress __instance,
        ref float __0,
        bool __2,
        Vector3? __3,
        bool __4,
        string __5)
    {
        Player? player = Player.m_localPlayer;
        if (__4 || !__2 || __5 != "убийства" || !__3.HasValue ||
            player is null || !ReferenceEquals(__instance.Owner, player) ||
            !ReferenceEquals(__instance, PassiveTree.Progress.Current) ||
            !TryGrant(player, RiftShrineKind.Insight, out Run? run, out _, out _) ||
            !ShrineContains(run!.Id, __3.Value) || __0 <= 0 ||
            !Finite(__0)) return;
        double boosted = __0 * 2;
        if (boosted <= float.MaxValue) __0 = (float)boosted;
    }

    /// <summary>
    /// Saves any outer build marker into __state and sets a new one only for the local player's
    /// current progress with Focus, so DerivePrefix can recognize the StatSet being finished.
    /// </summary>
    private static void StatPrefix(
        PassiveTree.StatSet __0,
        PassiveTree.Progress __1,
        out StatBuild? __state)
    {
        __state = _building;
        Player? player = Player.m_localPlayer;
        _building = null;
        if (!Ready || _clearing || player is null || __1 is null ||
            !ReferenceEquals(__1.Owner, player) ||
            !ReferenceEquals(__1, PassiveTree.Progress.Current) ||
            !TryEffect(player, RiftShrineKind.Focus, out _))
            return;
        _building = new StatBuild { Target = __0, Attribute = true };
    }

    /// <summary>
    /// Adds the attribute mods only to the marked StatSet and only once per build, even if
    /// DeriveAttributes runs more than once.
    /// </summary>
    private static void DerivePrefix(PassiveTree.StatSet __0)
    {
        StatBuild? build = _building;
        if (build is not { Attribute: true, Added: false } ||
            !ReferenceEquals(build.Target, __0)) return;
        build.Added = true;
        __0.AddAll(AttributeMods);
    }

    /// <summary>
    /// Restores the outer marker even when FinishStats throws; returning the exception unchanged
    /// lets it propagate.
    /// </summary>
    private static Exception? StatFinalizer(
        StatBuild? __state,
        Exception? __exception)
    {
        _building = __state;
        return __exception;
    }

    /// <summary>
    /// Marks the update as Haste-boosted when it belongs to the local player while attacking with
    /// Haste; the previous marker goes into __state for AnimationFinalizer to restore.
    /// </summary>
    private static void AnimationPrefix(
        CharacterAnimEvent __0,
        out AnimationRead __state)
    {
        __state = _animation;
        Player? player = Player.m_localPlayer;
        _animation = new AnimationRead
        {
            Active = player != null && __0 != null &&
                ReferenceEquals(__0.GetComponentInParent<Character>(), player) &&
                player.InAttack() &&
                TryEffect(player, RiftShrineKind.Haste, out _)
        };
    }

    private static Exception? AnimationFinalizer(
        AnimationRead __state,
        Exception? __exception)
    {
        _animation = __state;
        return __exception;
    }

    /// <summary>
    /// During a marked animation update, the first read of AttackSpeed and of BaseAttackSpeed from
    /// the current player's stats each gain +0.5; later reads in the same update return the plain
    /// value. Example: reading AttackSpeed 1.2 twice yields 1.7 then 1.2.
    /// </summary>
    private static void StatReadPostfix(
        PassiveTree.StatSet __instance,
        PassiveTree.Stat __0,
        ref float __result)
    {
        if (!_animation.Active ||
            !ReferenceEquals(__instance, PassiveTree.Progress.Current?.Stats) ||
            !Finite(__result))
            return;
        int bit = __0 switch
        {
            PassiveTree.Stat.BaseAttackSpeed => 2,
            PassiveTree.Stat.AttackSpeed => 1,
            _ => 0
        };
        if (bit == 0 || (_animation.Used & bit) != 0) return;
        _animation.Used |= bit;
        __result += .5f;
    }

    /// <summary>
    /// Non-players holding Haste get +0.5 added to their minion attack speed.
    /// </summary>
    private static void MinionSpeedPostfix(Character __0, ref float __result)
    {
        if (__0 != null && !__0.IsPlayer() &&
            TryEffect(__0, RiftShrineKind.Haste, out _) && Finite(__result))
            __result += .5f;
    }

    /// <summary>
    /// Gives the victim its own packet: a hit already stamped for this victim is reused; otherwise
    /// the hit is cloned, marks are carried over through RiftCombatModifiers.InheritPacket, and the
    /// clone is stamped with the victim. Through the ref parameter the clone replaces the caller's
    /// packet, so later prefixes and the patched method see it.
    /// </summary>
    private static HitStamp PrivateHit(Character victim, ref HitData hit)
    {
        int identity = victim.GetInstanceID();
        if (_hits.TryGetValue(hit, out HitStamp existing) &&
            existing.Victim == identity)
            return existing;
        HitData original = hit;
        hit = hit.Clone();
        RiftCombatModifiers.InheritPacket(original, hit);
        HitStamp created = _hits.GetValue(hit, static _ => new HitStamp());
        created.Victim = identity;
        return created;
    }

    /// <summary>
    /// True when the packet carries a stamp for this victim.
    /// </summary>
    internal static bool OwnsPacket(Character victim, HitData? hit) =>
        hit is not null &&
        _hits.TryGetValue(hit, out HitStamp stamp) &&
        stamp.Victim == victim.GetInstanceID();

    /// <summary>
    /// Stamps a packet for the victim without cloning, keeping any flags an existing stamp already
    /// has.
    /// </summary>
    internal static void SharePacket(Character victim, HitData hit)
    {
        _hits.GetValue(hit, static _ => new HitStamp()).Victim =
            victim.GetInstanceID();
    }

    /// <summary>
    /// Copies the victim and applied-bonus flags from the original's stamp to the clone so no bonus
    /// applies twice; an unstamped original leaves the clone untouched.
    /// </summary>
    internal static void InheritPacket(HitData original, HitData clone)
    {
        if (!_hits.TryGetValue(original, out HitStamp stamp)) return;
        HitStamp next = _hits.GetValue(clone, static _ => new HitStamp());
        next.Victim = stamp.Victim;
        next.Might = stamp.Might;
        next.Ward = stamp.Ward;
        next.Aegis = stamp.Aegis;
    }

    /// <summary>
    /// On the owner's damage RPC, a hit from an attacker holding Menace whose shrine contains the
    /// victim is multiplied by 1.5 once. Victims with Ward or Aegis also get a private packet for
    /// the later prefixes to stamp; edge-of-world and self hits are ignored.
    /// </summary>
    private static void DamagePrefix(Character __instance, ref HitData __1)
    {
        if (!Ready || __1 is null || !Owned(__instance) ||
            __1.m_hitType is HitData.HitType.EdgeOfWorld or HitData.HitType.Self)
            return;
        Character? attacker = __1.GetAttacker();
        bool damage = attacker is not null && !ReferenceEquals(attacker, __instance) &&
            TryGrant(attacker, RiftShrineKind.Menace, out Run? menace, out _, out _) &&
            ShrineContains(menace!.Id, __instance.transform.position);
        bool defend = TryGrant(__instance, RiftShrineKind.Ward, out _, out _, out _) ||
            TryGrant(__instance, RiftShrineKind.Aegis, out _, out _, out _);
        if (!damage && !defend) return;
        HitStamp stamp = PrivateHit(__instance, ref __1);
        // Defense-only packets are made private but not scaled here.
        if (!damage) return;
        // The Might flag stops a second 1.5 multiplier on the same packet.
        if (stamp.Might) return;
        stamp.Might = true;
        __1.m_damage.Modify(1.5f);
    }

    /// <summary>
    /// Runs first on ApplyDamage so Ward and Aegis act on a packet private to this victim.
    /// </summary>
    private static void PrepareDefensiveHitPrefix(
        Character __instance,
        ref HitData __0)
    {
        if (__0 is not null && Owned(__instance) &&
            (TryGrant(__instance, RiftShrineKind.Ward, out _, out _, out _) ||
            TryGrant(__instance, RiftShrineKind.Aegis, out _, out _, out _)))
            PrivateHit(__instance, ref __0);
    }

    /// <summary>
    /// Scales the packet's damage by 0.7 once per packet while Ward is active; e.g. 100 becomes 70.
    /// </summary>
    private static void WardPrefix(Character __instance, HitData __0)
    {
        if (__0 is null || !Owned(__instance) ||
            __0.m_hitType is HitData.HitType.EdgeOfWorld or HitData.HitType.Self ||
            !TryEffect(__instance, RiftShrineKind.Ward, out _)) return;
        HitStamp stamp = _hits.GetValue(__0, static _ => new HitStamp());
        if (stamp.Ward) return;
        stamp.Ward = true;
        __0.m_damage.Modify(.7f);
    }

    /// <summary>
    /// Applies Ward to minion damage only for packets already stamped with this minion's body, so a
    /// shared packet is reduced only for its owner.
    /// </summary>
    private static void MinionWardPrefix(
        PassiveTree.MinionLife __instance,
        HitData __0)
    {
        if (__instance == null || __0 is null)
            return;
        Character? body = __instance.GetComponent<Character>();
        if (body != null && _hits.TryGetValue(__0,
                out HitStamp stamp) && stamp.Victim == body.GetInstanceID())
            WardPrefix(body, __0);
    }

    /// <summary>
    /// The Aegis flag makes absorption happen once per packet; AbsorbAegis then draws from the
    /// pool.
    /// </summary>
    private static void AegisPrefix(Character __instance, HitData __0)
    {
        if (__0 is null || !Owned(__instance) ||
            !TryGrant(__instance, RiftShrineKind.Aegis, out Run? run, out Grant? grant,
                out _))
            return;
        HitStamp stamp = _hits.GetValue(__0, static _ => new HitStamp());
        if (stamp.Aegis) return;
        stamp.Aegis = true;
        AbsorbAegis(__instance, __0);
    }

    /// <summary>
    /// Builds the hidden marker status: unsaved with the scene, with empty messages and a fixed
    /// display name.
    /// </summary>
    private static RiftShrineStatus CreateStatus()
    {
        RiftShrineStatus status = ScriptableObject.CreateInstance<RiftShrineStatus>();
        status.name = StatusName;
        status.hideFlags = HideFlags.DontSave;
        status.m_name = "Rift shrine";
        status.m_hidden = true;
        status.m_ttl = 0;
        status.m_startMessage = status.m_stopMessage = status.m_repeatMessage = "";
        return status;
    }

    /// <summary>
    /// True only for a valid network view owned by this client; a null body fails.
    /// </summary>
    private static bool Owned(Character? body)
    {
        ZNetView? view = body == null ? null : body.GetComponent<ZNetView>();
        return view is { } && view.IsValid() && view.IsOwner();
    }

    /// <summary>
    /// With Vitality, heals 5% of max health per second, counting at most 0.25 seconds per call and
    /// never above max. Example: max 200 and dt 0.5 heals 200 × 0.05 × 0.25 = 2.5.
    /// </summary>
    internal static void HealTick(Character body, float dt)
    {
        if (!Owned(body) || !(dt > 0) ||
            !TryEffect(body, RiftShrineKind.Vitality, out _)) return;
        float max = body.GetMaxHealth();
        if (!(max > 0) || !Finite(max) || body.GetHealth() >= max) return;
        body.Heal(
            Math.Min(max - body.GetHealth(), max * .05f * Math.Min(dt, .25f)), false);
    }

    /// <summary>
    /// Keeps the owner's pool in step with its Aegis grant. Without a grant the pool empties and
    /// zero is published. A new event fills the pool from RiftShrineRules.AegisShield using max
    /// health and, for the local player, the shield maximum when available; if the ZDO already
    /// names this run and event while nothing is tracked locally, the pool starts at zero, so that
    /// event gives no second pool.
    /// </summary>
    private static void UpdateAegis(BodyState state)
    {
        if (!Owned(state.Body)) return;
        if (!TryGrant(
                state.Body,
                RiftShrineKind.Aegis,
                out Run? run,
                out Grant? grant,
                out long recipient))
        {
            if (state.AegisEvent.Length > 0)
                PublishAegis(state.Body, state.Run, state.AegisEvent, state.Expires, 0);
            state.AegisEvent = "";
            state.Shield = 0;
            state.Expires = 0;
            return;
        }
        // For the same event and run only a recipient change matters, and it empties the pool.
        if (state.AegisEvent == grant!.Data.id && state.Run == run!.Id)
        {
            if (state.Recipient != recipient)
            {
                state.Recipient = recipient;
                state.Shield = 0;
                PublishAegis(state.Body, state.Run, state.AegisEvent, state.Expires, 0);
            }
            return;
        }
        ZNetView view = state.Body.GetComponent<ZNetView>();
        bool synchronized = state.AegisEvent.Length == 0 &&
            view.GetZDO().GetString(AegisRunKey) == run!.Id &&
            view.GetZDO().GetString(AegisEventKey) == grant.Data.id;
        state.AegisEvent = grant.Data.id;
        state.Run = run!.Id;
        state.Recipient = recipient;
        state.Expires = grant.Data.expires;
        // Shield.Max counts only for the local player when the "shield" feature is present and
        // enabled; other bodies use 0.
        float helm = ReferenceEquals(state.Body, Player.m_localPlayer) &&
                Pov.Has("shield") && Shield.Enabled
            ? Shield.Max
            : 0;
        state.Shield = synchronized
            ? 0
            : RiftShrineRules.AegisShield(state.Body.GetMaxHealth(), helm);
        PublishAegis(state.Body, state.Run, state.AegisEvent, state.Expires, state.Shield);
    }

    /// <summary>
    /// The owner reads its own BodyState, requiring matching run, event and expiry and a positive
    /// pool. Other clients read the ZDO mirror: matching run and event, a deadline equal to the
    /// grant expiry in milliseconds, and a finite remaining value above 0 and at most 500,000,000.
    /// </summary>
    private static bool HasAegis(
        Character body,
        Run? run,
        Grant? grant)
    {
        if (run is null || grant is null) return false;
        ZNetView view = body.GetComponent<ZNetView>();
        if (view is null || !view.IsValid()) return false;
        ZDO zdo = view.GetZDO();
        if (view.IsOwner())
        {
            return Bodies.TryGetValue(zdo.m_uid, out BodyState? state) &&
                ReferenceEquals(state.Body, body) &&
                state.Run == run.Id && state.AegisEvent == grant.Data.id &&
                state.Expires == grant.Data.expires && state.Shield > 0;
        }
        float remaining = zdo.GetFloat(AegisRemainingKey, 0);
        return zdo.GetString(AegisRunKey) == run.Id &&
            zdo.GetString(AegisEventKey) == grant.Data.id &&
            zdo.GetLong(AegisDeadlineKey) == Deadline(grant.Data.expires) &&
            remaining > 0 && remaining <= 500_000_000 && Finite(remaining);
    }

    /// <summary>
    /// Expiry in whole milliseconds, e.g. 1234.5678 seconds gives 1234567; non-positive or huge
    /// values map to 0.
    /// </summary>
    private static long Deadline(double expires) =>
        expires > 0 && expires < 9_223_372_036_854_776d
            ? (long)(expires * 1000)
            : 0;

    /// <summary>
    /// Writes the four mirror fields only when this client owns the body's view.
    /// </summary>
    private static void PublishAegis(
        Character? body,
        string run,
        string id,
        double expires,
        float remaining)
    {
        ZNetView? view = body == null ? null : body.GetComponent<ZNetView>();
        if (view is null || !view.IsValid() || !view.IsOwner()) return;
        ZDO zdo = view.GetZDO();
        zdo.Set(AegisRunKey, run);
        zdo.Set(AegisEventKey, id);
        zdo.Set(AegisDeadlineKey, Deadline(expires));
        zdo.Set(AegisRemainingKey, remaining);
    }

    /// <summary>
    /// Ensures a BodyState, refreshes the pool, then absorbs only the part of the hit that is
    /// neither spirit nor poison. Example: total 100 with 20 spirit and a 50 pool gives 80
    /// absorbable, 50 absorbed, scale 30/80 = 0.375, leaving 30 plus the 20 spirit and a pool of 0.
    /// </summary>
    private static void AbsorbAegis(Character body, HitData hit)
    {
        if (!Owned(body) || hit is null ||
            hit.m_hitType is HitData.HitType.EdgeOfWorld or
                HitData.HitType.Self ||
            !TryGrant(body, RiftShrineKind.Aegis, out _, out _, out _))
            return;
        ZNetView view = body.GetComponent<ZNetView>();
        if (!Bodies.TryGetValue(view.GetZDO().m_uid, out BodyState? state))
        {
            if (Bodies.Count >= MaximumBodies) return;
            state = new BodyState { Body = body };
            Bodies.Add(view.GetZDO().m_uid, state);
        }
        UpdateAegis(state);
        float spirit = Math.Max(0, hit.m_damage.m_spirit);
        float poison = Math.Max(0, hit.m_damage.m_poison);
        // Everything in the total except spirit and poison counts as absorbable.
        float physical = hit.GetTotalDamage() - spirit - poison;
        if (physical <= 0 || !Finite(physical) || state.Shield <= 0) return;
        float absorbed = Math.Min(state.Shield, physical);
        state.Shield -= absorbed;
        // Preserve Spirit/Poison exactly.
        hit.m_damage.m_spirit = 0;
        hit.m_damage.m_poison = 0;
        hit.m_damage.Modify(Math.Max(0, (physical - absorbed) / physical));
        hit.m_damage.m_spirit = spirit;
        hit.m_damage.m_poison = poison;
        // The shrunken pool is published so other clients see when it runs out.
        PublishAegis(body, state.Run, state.AegisEvent, state.Expires, state.Shield);
    }
}
