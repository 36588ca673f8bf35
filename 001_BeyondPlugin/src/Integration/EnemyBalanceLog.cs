/*
 * Records bounded, local-only combat observations between players and managed enemies and hands
 * each one as a row to a background log worker. Harmony hooks on Character.RPC_Damage capture a
 * hit's state before the damage in a prefix and write a hit row from a finalizer. The OnDeath
 * hooks mark deaths, and either the hit finalizer or the next Tick turns each marked death into an
 * enemy-death row. The static hooks reach the instance through _active. Tick must be called
 * regularly to close deaths, prune idle encounters, report drops and reset state when the scene
 * changes. An exception in a hook or in Tick disposes the log.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Beyond.Plugin.World;
using Valheiman.Api;

namespace Beyond.Plugin.Integration;

/// <summary>Bounded, local-only observations of combat with managed enemies.</summary>
internal sealed class EnemyBalanceLog : IDisposable
{
  /// <summary>
  /// Per-enemy tracking record. FirstPlayerDamage stays NaN until a player hit is seen to lower the
  /// enemy's health, and while it is NaN End writes a null kill time.
  /// </summary>
  private sealed class Encounter { internal int Id; internal double Last; internal bool Died; internal double DeathTime; internal double FirstPlayerDamage = double.NaN; }
  /// <summary>
  /// Snapshot taken in Before and passed to After through Harmony's __state. Channels holds eight
  /// damage types in the order named in each hit row.
  /// </summary>
  private sealed class Observation
  {
    internal Character Victim, Enemy; internal Encounter Encounter; internal bool Incoming;
    internal float Health, Shield, Damage, MaximumHealth, Armour; internal double Time; internal float[] Channels = Array.Empty<float>(); internal string Kind = "";
  }
  /// <summary>
  /// The single live instance the static hooks use. Dispose clears it, so hooks that stay installed
  /// become no-ops.
  /// </summary>
  private static EnemyBalanceLog _active;
  private readonly CombatLogWorker _worker;
  private readonly Action<string> _notice;
  private readonly Dictionary<Character, Encounter> _encounters = new();
  private readonly List<Character> _expired = new(); private readonly List<Character> _deaths = new();
  /// <summary>
  /// Recent hits on the local player, at most 32 and at most 10 seconds old, kept for the death
  /// summary row.
  /// </summary>
  private readonly Queue<(double Time, object Row)> _recentIncoming = new();
  /// <summary>
  /// Set by Died when the local player dies and consumed by the next Tick.
  /// </summary>
  private bool _playerDied;
  private ZNetScene _scene;
  private int _nextId, _admitted;
  private double _window, _prune;
  /// <summary>
  /// _limited counts rows refused by the rate and encounter caps. _reportedDrops is the last total
  /// announced, so a notice is only emitted when the total changes.
  /// </summary>
  private long _limited, _reportedDrops;
  private bool _reportedFailure, _disposed;

  internal EnemyBalanceLog(Harmony harmony, Action<string> notice)
  {
    _notice = notice;
    // The path is validated before the worker exists, so a bad path throws before any hook is
    // installed.
    CombatLogFile.ValidatePath(System.IO.Path.Combine(BeyondDataPaths.CombatLogs, "c3.jsonl"));
    _worker = new CombatLogWorker(BeyondDataPaths.CombatLogs);
    // Assigned before patching so the hooks find this instance as soon as they can run.
    _active = this;
    try
    {
      harmony.Patch(AccessTools.Method(typeof(Character), nameof(Character.RPC_Damage)),
        prefix: new HarmonyMethod(typeof(EnemyBalanceLog), nameof(Before)) { priority = Priority.First },
        finalizer: new HarmonyMethod(typeof(EnemyBalanceLog), nameof(After)) { priority = Priority.Last });
      harmony.Patch(AccessTools.Method(typeof(Character), nameof(Character.OnDeath)),
        prefix: new HarmonyMethod(typeof(EnemyBalanceLog), nameof(DeathBefore)) { priority = Priority.First },
        postfix: new HarmonyMethod(typeof(EnemyBalanceLog), nameof(Died)) { priority = Priority.Last });
      // Player declares its own OnDeath, and the Character.OnDeath patch does not cover an
      // override's body, so the player method is patched separately to catch local player deaths.
      harmony.Patch(AccessTools.DeclaredMethod(typeof(Player), nameof(Player.OnDeath)),
        prefix: new HarmonyMethod(typeof(EnemyBalanceLog), nameof(DeathBefore)) { priority = Priority.First },
        postfix: new HarmonyMethod(typeof(EnemyBalanceLog), nameof(Died)) { priority = Priority.Last });
      _worker.Add(new { kind = "capture", version = "0.128.1", utc = DateTime.UtcNow,
        provenance = "local owner RPC observations; immediate health/shield deltas, not a mitigation breakdown; no delayed damage attribution" });
      Notice("Beyond enemy balance logging enabled (local only, 16 MiB cap): " + BeyondDataPaths.CombatLogs);
    }
    catch { Dispose(); throw; }
  }

  internal void Tick()
  {
    if (_disposed) return;
    try { TickCore(); } catch (Exception error) { Fault(error); }
  }

  private void TickCore()
  {
    // A new ZNetScene means every tracked Character belongs to the old scene, so all per-scene
    // state is dropped before it is used.
    if (_scene != ZNetScene.instance) { _encounters.Clear(); _deaths.Clear(); _recentIncoming.Clear(); _playerDied = false; _scene = ZNetScene.instance; }
    double now = UnityEngine.Time.realtimeSinceStartupAsDouble;
    // Closes deaths recorded by Died. An encounter that After has already closed is no longer in
    // the dictionary, so it gets no second enemy-death row.
    foreach (Character dead in _deaths) if (_encounters.TryGetValue(dead, out Encounter e)) End(dead, e, e.DeathTime);
    _deaths.Clear();
    while (_recentIncoming.Count > 0 && now - _recentIncoming.Peek().Time > 10d) _recentIncoming.Dequeue();
    // Drains the recent hits into one summary row. For example, if the player dies at 108s, queued
    // hits from 100s and 106s are included, while a hit from 97s was dequeued above because 11 is
    // more than 10.
    if (_playerDied)
    {
      _playerDied = false;
      List<object> rows = new();
      foreach ((_, object row) in _recentIncoming) rows.Add(row);
      if (rows.Count > 0) _worker.Add(new { kind = "local-player-death", utc = now, recentDamage = rows,
        provenance = "up to 32 admitted Beyond RPC hits in the last 10 seconds; other damage and delayed effects may be absent" });
      _recentIncoming.Clear();
    }
    // Runs at most once every 10 seconds of real time. _prune starts at 0, so the first Tick
    // always prunes.
    if (now >= _prune)
    {
      _prune = now + 10d; _expired.Clear();
      foreach (var pair in _encounters)
        if (pair.Key == null || now - pair.Value.Last >= 300d) _expired.Add(pair.Key);
      foreach (Character candidate in _expired) _encounters.Remove(candidate);
      _expired.Clear();
      long total = _worker.Dropped + _limited;
      if (total != _reportedDrops) { Notice("Beyond combat logging dropped " + total + " observations to stay within its limits."); _reportedDrops = total; }
    }
    // A worker failure is announced once and clears the encounters. Admit and Before refuse new
    // rows while Failure is set.
    if (!_reportedFailure && _worker.Failure is { } failure) { _reportedFailure = true; _encounters.Clear(); Notice(failure); }
  }
  /// <summary>
  /// A character counts as an enemy only if it is not a player, is untamed, has a valid network
  /// view, and its ZDO or prefab matches one of the managed creature groups.
  /// </summary>
  private static bool Enemy(Character c)
  {
    if (c == null || c.IsPlayer() || c.IsTamed()) return false;
    ZNetView view = c.GetComponent<ZNetView>();
    if (view == null || !view.IsValid()) return false;
    ZDO zdo = view.GetZDO();
    return PovAdapter.IsManagedCreature(zdo) || VoidCreatures.Is(c) || OdinCreatures.Is(c) || BalrogCreatures.Is(c) || ConclavePrefabs.IsPrefab(zdo.GetPrefab()) || MirrorCreatures.IsPrefab(zdo.GetPrefab());
  }
  /// <summary>
  /// Fixed-window rate limit of 32 rows per second; the window restarts once a second has passed
  /// since it opened. For example, with the window opened at 5.0, a 33rd call at 5.4 is refused and
  /// counted in _limited, and a call at 6.0 opens a new window.
  /// </summary>
  private bool Admit(double now)
  {
    if (_worker.Failure != null) return false;
    if (now - _window >= 1d) { _window = now; _admitted = 0; }
    if (_admitted++ < 32) return true;
    _limited++;
    return false;
  }
  /// <summary>
  /// Returns the existing encounter with its time refreshed, or opens a new one and writes its
  /// enemy row. When 512 encounters are already open, a new enemy is refused and null is returned,
  /// so the hit is dropped.
  /// </summary>
  private Encounter Track(Character enemy, double now)
  {
    if (_encounters.TryGetValue(enemy, out Encounter existing)) { existing.Last = now; return existing; }
    if (_encounters.Count >= 512) { _limited++; return null; }
    var entry = new Encounter { Id = ++_nextId, Last = now };
    _encounters.Add(enemy, entry);
    ZNetView view = enemy.GetComponent<ZNetView>();
    string name = enemy.gameObject.name; if (name.Length > 96) name = name.Substring(0, 96);
    // Fields tied to the creatures and difficulty features are null when Pov.Has reports that
    // feature as off.
    _worker.Add(new { kind = "enemy", utc = now, encounter = entry.Id, name,
      vanillaHealth = enemy.GetMaxHealth(), vanillaArmour = enemy.GetBodyArmor(), baseLevel = enemy.GetLevel(),
      pathLevel = Pov.Has("creatures") ? Creatures.Level(enemy) : (int?)null,
      rarity = Pov.Has("creatures") ? Creatures.RarityOf(enemy).ToString() : null,
      modifiers = Pov.Has("creatures") ? string.Join(",", Creatures.ModifiersOf(enemy)) : null,
      damageFactor = Pov.Has("creatures") ? Creatures.DamageFactor(enemy) : (float?)null,
      difficulty = Pov.Has("difficulty") ? Difficulty.Preset : (int?)null,
      vanillaCombat = Pov.Has("difficulty") ? Difficulty.VanillaCombat : (int?)null,
      rewardRoute = view != null && RiftCreatures.Owned(view.GetZDO()) ? "rift-or-quest" : "numbered-trial-or-authored" });
    return entry;
  }
  /// <summary>
  /// The shield is only read for the local player with the shield feature on, and reads 0 in every
  /// other case.
  /// </summary>
  private static float ShieldValue(Character c) => c != null && c == Player.m_localPlayer && Pov.Has("shield") ? Shield.Current : 0f;
  /// <summary>
  /// Harmony prefix ordered first, so it reads health before other prefixes run. It leaves __state
  /// null for hits that are not logged, which tells After to do nothing.
  /// </summary>
  private static void Before(Character __instance, HitData hit, out Observation __state)
  {
    __state = null;
    EnemyBalanceLog log = _active;
    if (log == null || log._worker.Failure != null || hit == null || __instance == null) return;
    try
    {
      ZNetView view = __instance.GetComponent<ZNetView>();
      // Only the owner applies damage, so only owned, living victims are observed.
      if (view == null || !view.IsValid() || !view.IsOwner() || __instance.IsDead()) return;
      Character attacker = hit.GetAttacker();
      if (attacker == null) return;
      // Incoming means an enemy hit the local player. Otherwise the hit must be a player hitting
      // an enemy, and any other pair is ignored.
      bool incoming = __instance == Player.m_localPlayer && Enemy(attacker);
      if (!incoming && !(attacker.IsPlayer() && Enemy(__instance))) return;
      double now = UnityEngine.Time.realtimeSinceStartupAsDouble;
      // The rate limit is checked before Track, so a refused hit does not open an encounter.
      if (!log.Admit(now)) return;
      Character enemy = incoming ? attacker : __instance;
      Encounter entry = log.Track(enemy, now);
      if (entry == null) return;
      __state = new Observation { Victim = __instance, Enemy = enemy, Encounter = entry, Incoming = incoming,
        Health = __instance.GetHealth(), Shield = ShieldValue(__instance), MaximumHealth = __instance.GetMaxHealth(), Armour = __instance.GetBodyArmor(),
        Channels = new[] { hit.m_damage.m_blunt, hit.m_damage.m_slash, hit.m_damage.m_pierce, hit.m_damage.m_fire, hit.m_damage.m_frost,
          hit.m_damage.m_lightning, hit.m_damage.m_poison, hit.m_damage.m_spirit },
        Damage = hit.m_damage.GetTotalDamage(), Time = now, Kind = hit.m_hitType.ToString() };
    }
    catch (Exception error) { log.Fault(error); }
  }
  /// <summary>
  /// Harmony finalizer ordered last, so it still runs when RPC_Damage throws, and the row's
  /// exception flag records that it did.
  /// </summary>
  private static void After(Observation __state, Exception __exception)
  {
    EnemyBalanceLog log = _active;
    if (log == null || __state == null) return;
    try
    {
      Observation state = __state;
      ZNetView view = state.Victim != null ? state.Victim.GetComponent<ZNetView>() : null;
      // Health after the hit is 0 when a death was already recorded during this call: the player
      // flag for incoming hits, or Encounter.Died for outgoing ones. Otherwise it is the live
      // health if the victim is still owned, and null if not. For example, an enemy at 120 health
      // killed by this hit gives 0 and a loss of 120.
      float? health = state.Incoming ? log._playerDied ? 0f : view != null && view.IsValid() && view.IsOwner() ? state.Victim.GetHealth() : (float?)null
        : state.Encounter.Died ? 0f : view != null && view.IsValid() && view.IsOwner() ? state.Victim.GetHealth() : (float?)null;
      // A rise in health clamps the loss to 0, and the loss stays null when the health after the
      // hit is unknown.
      float? loss = health.HasValue ? Math.Max(0f, state.Health - health.Value) : (float?)null;
      if (!state.Incoming && loss > 0f && double.IsNaN(state.Encounter.FirstPlayerDamage)) state.Encounter.FirstPlayerDamage = state.Time;
      object row = new { kind = "hit", utc = state.Time, encounter = state.Encounter.Id,
        direction = state.Incoming ? "enemy-to-local-player" : "player-to-enemy-owner",
        type = state.Kind, total = state.Damage, healthBefore = state.Health,
        healthAfter = health, channels = state.Channels, channelOrder = "blunt,slash,pierce,fire,frost,lightning,poison,spirit (other channels only in total)",
        maxHealth = state.MaximumHealth, armour = state.Armour, shieldHealthLoss = loss,
        shieldLoss = state.Incoming ? state.Victim == null ? (float?)null : Math.Max(0f, state.Shield - ShieldValue(state.Victim)) : null,
        exception = __exception != null, dropped = log._limited };
      log._worker.Add(row);
      // The oldest entry is evicted so the queue stays at 32.
      if (state.Incoming) { if (log._recentIncoming.Count >= 32) log._recentIncoming.Dequeue();
        log._recentIncoming.Enqueue((state.Time, new { utc = state.Time, encounter = state.Encounter.Id, total = state.Damage,
          shieldHealthLoss = loss, shieldLoss = state.Victim == null ? (float?)null : Math.Max(0f, state.Shield - ShieldValue(state.Victim)) })); }
      // When the enemy died inside this RPC, its encounter closes now with the recorded death
      // time, and the Tick pass then finds nothing to close.
      if (state.Encounter.Died) log.End(state.Enemy, state.Encounter, state.Encounter.DeathTime);
    }
    catch (Exception error) { log.Fault(error); }
  }
  /// <summary>
  /// Captures whether this peer owns the dying character before OnDeath runs, so Died acts on the
  /// ownership at the start of the death.
  /// </summary>
  private static void DeathBefore(Character __instance, out bool __state)
  {
    __state = false;
    if (_active == null || __instance == null) return;
    try { ZNetView view = __instance.GetComponent<ZNetView>(); __state = view != null && view.IsValid() && view.IsOwner(); }
    catch (Exception error) { _active?.Fault(error); }
  }
  private static void Died(Character __instance, bool __state, bool __runOriginal)
  {
    EnemyBalanceLog log = _active;
    // __runOriginal is false when another prefix skipped OnDeath, and then no death is recorded.
    if (log == null || !__state || !__runOriginal) return;
    try
    {
      if (__instance == Player.m_localPlayer) { log._playerDied = true; return; }
      if (!log._encounters.TryGetValue(__instance, out Encounter entry)) return;
      // Died is set once, so repeated OnDeath calls queue the death only once.
      if (!entry.Died) { entry.Died = true; entry.DeathTime = UnityEngine.Time.realtimeSinceStartupAsDouble; log._deaths.Add(__instance); }
    }
    catch (Exception error) { log.Fault(error); }
  }
  /// <summary>
  /// Kill time is the death time minus the first observed player damage, clamped at 0, or null if
  /// no player damage was seen. For example, first damage at 40.0 and death at 52.5 gives 12.5.
  /// </summary>
  private void End(Character enemy, Encounter entry, double now)
  {
    _worker.Add(new { kind = "enemy-death", utc = now, encounter = entry.Id, finalDamageToKillSeconds = double.IsNaN(entry.FirstPlayerDamage) ? (double?)null : Math.Max(0, now - entry.FirstPlayerDamage),
      provenance = "first owner-observed player RPC health loss to death; unloading is not death" });
    _encounters.Remove(enemy);
  }
  /// <summary>
  /// Only the first failure is announced; the log then disposes itself and stays off.
  /// </summary>
  private void Fault(Exception error) { if (!_reportedFailure) Notice("Beyond enemy balance observation stopped: " + error.Message); _reportedFailure = true; Dispose(); }
  /// <summary>
  /// Exceptions from the notice callback are swallowed so that reporting cannot fault the log.
  /// </summary>
  private void Notice(string text) { try { _notice(text); } catch { } }
  /// <summary>
  /// Calling this again does nothing. The hooks stay installed but return early once _active is
  /// cleared.
  /// </summary>
  public void Dispose()
  {
    if (_disposed) return;
    _disposed = true; if (ReferenceEquals(_active, this)) _active = null;
    _encounters.Clear(); _expired.Clear(); _deaths.Clear(); _recentIncoming.Clear();
    _worker.Dispose();
  }
}
