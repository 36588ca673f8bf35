using System;
using System.Collections.Generic;
using System.Linq;
using Beyond.Core;
using Beyond.Plugin.Integration;
using Beyond.Plugin.World;
using UnityEngine;

namespace Beyond.Plugin.Runtime
{
    /// <summary>
    /// The director's host tick: settles held death reports, watches born actors for lost records,
    /// advances each room's waves, warms navigation ahead of the players and births at most one
    /// planned actor per tick, then ticks the Carrier wing and the Uber Balrog.
    /// </summary>
    internal sealed partial class RiftCombatDirector
    {
        /// <param name="players">Fighters near this encounter; births happen only near them.</param>
        /// <param name="requiredOverride">Living actors outside this director that share its population limit (0 for a single-room Rift).</param>
        /// <param name="isHost">False holds every birth this tick; deaths and cleanup still run.</param>
        /// <param name="eligiblePlayers">Players credited with deaths settled by this tick.</param>
        /// <param name="reservedForRequired">Population slots that only required actors may use.</param>
        /// <param name="cleanupStepped">True when the caller steps wing cleanup itself (StepWingCleanup).</param>
        internal void Tick(IReadOnlyList<(long User, Vector3 Position)> players, int requiredOverride, bool isHost,
            IReadOnlyList<(long User, Vector3 Position)> eligiblePlayers, int reservedForRequired = 0,
            bool cleanupStepped = false)
        {
            if (Stopped || ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null ||
                ZNetScene.instance == null) return;
            double now = Time.unscaledTimeAsDouble;
            SettlePendingDeaths(now);
            bool missing = ObserveBorn(now, eligiblePlayers ?? Array.Empty<(long, Vector3)>());
            CloseClearedInitialEncounter(missing);
            _wings.Tick(players, !cleanupStepped);
            bool allowBirth = isHost && !Dormant && players.Count > 0 && _scene.Ready && RiftCreatures.Ready;
            TickUberBalrog(allowBirth);
            if (Stopped) return;
            UpdateWaves();
            UpdateApproach(players);
            if (!allowBirth) return;
            WarmNavigation();
            if (now < _next || Pathfinding.instance == null || !UberReady()) return;
            _instanceLiving = LivingCount + Math.Max(0, requiredOverride);
            int limit = PopulationLimit;
            int reserve = Math.Max(0, Math.Min(limit, reservedForRequired));
            CollectBirthCandidates(players, now, limit, reserve);
            int attempts = 0;
            foreach (var candidate in _birthCandidates)
            {
                // Two placement attempts per tick bound the physics and path queries of a frame.
                if (attempts++ == 2) break;
                RiftEncounterActor d = candidate.Actor.Definition;
                GameObject prefab = EnemyPrefabRegistry.Require(RiftCreatures.PrefabFor(d.Creature));
                if (!TryBirthPosition(d, prefab, candidate.Point, candidate.Approach, out Vector3 point))
                {
                    // A refused spot is retried one second later, so other actors get their turn.
                    _placementRetry[d.Slot] = now + 1;
                    continue;
                }
                _placementRetry.Remove(d.Slot);
                // One birth per tick, at least 0.15 s apart.
                _next = now + .15;
                Birth(candidate.Actor, prefab, point);
                return;
            }
        }

        /// <summary>
        /// Death reports held for native proof are applied once the record shows it, or once the
        /// record is gone (the owner destroyed its dead body). After their 5 s deadline without
        /// either, they are dropped and the actor stays alive.
        /// </summary>
        private void SettlePendingDeaths(double now)
        {
            if (_deathReports.Count == 0) return;
            foreach (int slot in _deathReports.Keys.ToArray())
            {
                PendingDeath pending = _deathReports[slot];
                Actor actor = _actors[slot];
                if (actor.Death || actor.Retired) { _deathReports.Remove(slot); continue; }
                ZDO z = ZDOMan.instance.GetZDO(actor.Id);
                bool proof = z != null && RiftDeathEvidenceRules.NativeProof(
                    z.GetFloat(ZDOVars.s_health, 1f), z.GetBool("mellarel.beyond.rift.death", false));
                if (z == null || proof)
                {
                    _deathReports.Remove(slot);
                    Death(actor, z?.GetLong("mellarel.beyond.rift.credit", pending.Credit) ?? pending.Credit,
                        pending.Players, pending.LootProof, pending.LootCheated, pending.LootPosition,
                        pending.BloodmistDeathProof, pending.BloodmistDeathProof);
                    continue;
                }
                if (now < pending.Until) continue;
                _deathReports.Remove(slot);
                _journal.Append("owner-death-unproven", new
                {
                    actor = slot, room = _logicalRoom, contentHash = Plan.ContentHash,
                    user = actor.Id.UserID, serial = actor.Id.ID, peer = pending.Peer
                });
            }
        }

        /// <summary>
        /// Born, living actors must keep their exact record. A record that vanishes without a death
        /// report gets 5 s of grace; after that an optional actor is retired without credit, and a
        /// required one stops the encounter for ordinary Rift recovery. Returns true while any
        /// record is missing.
        /// </summary>
        private bool ObserveBorn(double now, IReadOnlyList<(long User, Vector3 Position)> eligiblePlayers)
        {
            bool missing = false;
            foreach (Actor actor in _actors)
            {
                if (!actor.Born || actor.Death || actor.Retired) continue;
                int slot = actor.Definition.Slot;
                ZDO z = ZDOMan.instance.GetZDO(actor.Id);
                if (z != null)
                {
                    _missingUntil.Remove(slot);
                    if (!Exact(actor, z)) throw new InvalidOperationException("A Rift population record changed its exact actor identity.");
                    actor.Authority = RiftDeathEvidenceRules.RememberAuthority(actor.Authority, z.GetOwner());
                    // A death the host itself holds native proof of, on a body it owns, needs no
                    // report from another peer.
                    if (z.GetOwner() == ZDOMan.GetSessionID() && !_deathReports.ContainsKey(slot) &&
                        RiftDeathEvidenceRules.NativeProof(z.GetFloat(ZDOVars.s_health, 1f), z.GetBool("mellarel.beyond.rift.death", false)))
                        Death(actor, z.GetLong("mellarel.beyond.rift.credit", 0L), eligiblePlayers);
                    continue;
                }
                if (_deathReports.ContainsKey(slot)) continue;
                missing = true;
                if (!_missingUntil.TryGetValue(slot, out double until)) { _missingUntil[slot] = now + 5; continue; }
                if (now < until) continue;
                _missingUntil.Remove(slot);
                if (actor.Definition.Required)
                    throw new InvalidOperationException("A required Rift actor disappeared without death evidence; its exact evidence is retained.");
                _journal.Append("missing", new { slot, room = _logicalRoom, user = actor.Id.UserID, serial = actor.Id.ID });
                actor.Retired = true;
                ProphecyXpBridge.RetireRiftBirth(_run, actor.Id);
                _wings.RetireParent(slot);
            }
            return missing;
        }

        /// <summary>
        /// A room's current wave is its lowest wave that still has an actor neither dead nor retired;
        /// a later wave opens only once every earlier one in the room is cleared.
        /// </summary>
        private void UpdateWaves()
        {
            _currentWaves.Clear();
            foreach (Actor actor in _actors)
            {
                if (actor.Death || actor.Retired) continue;
                RiftEncounterActor d = actor.Definition;
                if (!_currentWaves.TryGetValue(d.RoomIndex, out int wave) || d.Wave < wave)
                    _currentWaves[d.RoomIndex] = d.Wave;
            }
        }

        /// <summary>
        /// Records the room each player stands in (or nearest), so births and navigation warming
        /// follow the players into that room and the rooms linked to it.
        /// </summary>
        private void UpdateApproach(IReadOnlyList<(long User, Vector3 Position)> players)
        {
            _approaching.Clear();
            foreach ((long _, Vector3 position) in players)
            {
                if (!float.IsFinite(position.x) || !float.IsFinite(position.y) || !float.IsFinite(position.z)) continue;
                int room = _scene.RoomAtOrNearest(position);
                if (room >= 0) _approaching.Add((position, room));
            }
        }

        /// <summary>
        /// Unborn actors of their room's current wave, in a room a player stands in or next to, and
        /// admitted by the population limit, sorted required first, then named, then elite, then
        /// by the distance to the nearest player.
        /// </summary>
        private void CollectBirthCandidates(IReadOnlyList<(long User, Vector3 Position)> players, double now, int limit, int reserve)
        {
            _birthCandidates.Clear();
            foreach (Actor actor in _actors)
            {
                RiftEncounterActor d = actor.Definition;
                if (actor.Born || actor.Death || actor.Retired) continue;
                if (!_currentWaves.TryGetValue(d.RoomIndex, out int wave) || wave != d.Wave) continue;
                if (_placementRetry.TryGetValue(d.Slot, out double retry) && now < retry) continue;
                bool near = false;
                foreach ((Vector3 _, int room) in _approaching)
                    if (room == d.RoomIndex || AdjacentRooms(room, d.RoomIndex)) { near = true; break; }
                if (!near) continue;
                if (!RiftBirthPlacement.PopulationAllows(_instanceLiving, limit, d.Required, reserve) ||
                    !_wings.CanAdmit(d, AdultLivingCount, reserve))
                {
                    CapacityWaiting(d, limit);
                    continue;
                }
                Vector3 point = _scene.ActorPoint(d.RoomIndex, d.X, d.Y, d.Z);
                Vector3 approach = point;
                float best = float.MaxValue;
                foreach ((long _, Vector3 position) in players)
                {
                    float distance = (position - point).sqrMagnitude;
                    if (distance < best) { best = distance; approach = position; }
                }
                int priority = d.Required ? 0 : d.Named ? 1 : d.Elite ? 2 : 3;
                _birthCandidates.Add((actor, point, approach, priority, point.y));
            }
            _birthCandidates.Sort((a, b) => a.Priority != b.Priority ? a.Priority.CompareTo(b.Priority)
                : (a.Point - a.Approach).sqrMagnitude.CompareTo((b.Point - b.Approach).sqrMagnitude) is var c and not 0 ? c
                : a.Actor.Definition.Slot.CompareTo(b.Actor.Definition.Slot));
        }

        private void CapacityWaiting(RiftEncounterActor d, int limit)
        {
            double now = Time.unscaledTimeAsDouble;
            // A full population is logged at most once every 30 s.
            if (now < _capacityWarning) return;
            _capacityWarning = now + 30;
            BeyondPlugin.Instance?.LoggerForWorld(FormattableString.Invariant(
                $"Rift encounter birth waits for capacity: run {_run}, logical room {_logicalRoom}, actor {d.Slot} ({d.Creature.Id}), required {d.Required}, living {_instanceLiving}/{limit}, wing population {_wings.PopulationCount}."));
        }

        /// <summary>
        /// Instantiates one planned actor, stamps the exact identity that Exact and the loot, XP and
        /// death bridges read back, then applies its frozen combat theme, power, level and
        /// modifiers, registers its Prophecy birth and attaches its Carrier wing or Uber Balrog.
        /// The actor is marked born before any configuration, so a failure never replays it.
        /// </summary>
        private void Birth(Actor actor, GameObject prefab, Vector3 point)
        {
            RiftEncounterActor d = actor.Definition;
            RiftRequest request = _layout.Request;
            bool uber = d.Creature.Id == "uber_balrog";
            GameObject instance = UnityEngine.Object.Instantiate(prefab, point, _scene.RoomRotation(d.RoomIndex));
            ZNetView view = instance.GetComponent<ZNetView>();
            if (view == null || !view.IsValid())
            {
                UnityEngine.Object.Destroy(instance);
                throw new InvalidOperationException("A Rift actor birth has no native network record.");
            }
            ZDO z = view.GetZDO();
            actor.Id = z.m_uid; actor.Born = true; actor.Authority = z.GetOwner();
            ++BirthCount;
            _wings.RecordAdultBirth();
            z.Set("mellarel.beyond.run", _run);
            z.Set(RiftCreatures.RunKey, _run);
            z.Set(RiftCreatures.ActorKey, d.Slot);
            z.Set(RiftCreatures.HashKey, Plan.ContentHash);
            z.Set("mellarel.beyond.rift.slot", _slot);
            if (_logicalRoom.HasValue) z.Set(LogicalRoomKey, _logicalRoom.Value);
            if (_checkpoint >= 0) { z.Set(CheckpointKey, _checkpoint); z.Set(SelectionEpochKey, _selectionEpoch); }
            z.Set("mellarel.beyond.home", point);
            z.Set("mellarel.beyond.rift.name", d.DisplayName ?? "");
            z.Set("pt.loot.event", true);
            _journal.Append("birth", new
            {
                actor = d.Slot, room = _logicalRoom, roomIndex = d.RoomIndex, wave = d.Wave, checkpoint = _checkpoint,
                selectionEpoch = _selectionEpoch, contentHash = Plan.ContentHash, creature = d.Creature.Id,
                user = z.m_uid.UserID, serial = z.m_uid.ID, point
            });
            Character body = instance.GetComponent<Character>() ?? throw new InvalidOperationException("A Rift actor has no native body.");
            if (uber) AttachUberBalrog(d, body);
            StampExperience(d, z);
            // The Uber Balrog is starless: its level stays at its native 1 and it has no modifiers,
            // because its health is published by the Balrog's own fresh-birth route.
            int level = RiftCombatModifiers.ConfigureBirth(body, _layout, CombatOrdinal(d.RoomIndex), d.Slot,
                uber ? EmpoweredUberBossRules.NativeLevel : Math.Max(1, d.NativeLevel), uber);
            // The Balrog's fresh quest configuration is bound to the tier-10 loot floor.
            int floor = uber ? RiftTierProgression.LootFloor(10, 1) : RiftTierProgression.LootFloor(request.Rank, _baseline.BalanceRule);
            _pov.ConfigureSpawn(body, level, uber ? 0 : d.ModifierCount, Power(d), floor,
                initializeRiftHealth: true, riftBoss: d.Named, earlyRift: RiftTierProfile.IsEarly(request.Rank),
                questBalrogBirth: uber);
            if (uber)
            {
                PovSpawnHealth.InitializeQuestBalrog(body, _layout.ContentHash);
                _uberBalrog.ActivateRiftCheckpoint();
            }
            // Prophecy XP follows ordinary tiers only; its bridge refuses other tiers and rules.
            if (request.QuestPreview == 0 && RiftTierProfile.IsValidTier(request.Rank) &&
                RiftCombatRules.ValidRevision(request.CombatRule))
                ProphecyXpBridge.RegisterRiftBirth(z, _run, request.Rank, request.CombatRule);
            _wings.Attach(body, d);
        }

        /// <summary>
        /// The actor's power is the frozen tier baseline (named actors take its named health), scaled
        /// by the plan's health and damage factors and kept within 0.01..10000.
        /// </summary>
        private CreaturePower Power(RiftEncounterActor d)
        {
            CreaturePower basis = d.Named ? _baseline.ForNamedTarget() : _baseline;
            return new CreaturePower(Clamp(basis.Health * d.HealthFactor), Clamp(basis.Damage * d.DamageFactor),
                Clamp(basis.NamedHealth * d.HealthFactor), basis.BalanceRule, basis.Difficulty);
        }

        /// <summary>
        /// Freezes the XP facts the Rift XP bridge reads: the rank-1 baseline health, and, where pack
        /// XP normalization applies, the pack's normalization factor (its budget over the neutral XP
        /// of every member of the same room and wave) and the neutral health ratio of this tier.
        /// </summary>
        private void StampExperience(RiftEncounterActor d, ZDO z)
        {
            z.Set(RiftXpBridge.Floor15BaselineKey, Clamp(_xpFloor15.Health));
            RiftRequest request = _layout.Request;
            if (request.QuestPreview != 0 || !RiftPackXpRules.Applies(request.Rank, request.CombatRule)) return;
            List<double> members = new();
            foreach (RiftEncounterActor peer in Plan.Actors)
            {
                if (peer.RoomIndex != d.RoomIndex || peer.Wave != d.Wave) continue;
                Character source = EnemyPrefabRegistry.Require(RiftCreatures.PrefabFor(peer.Creature)).GetComponent<Character>();
                if (source == null || !RiftPackXpRules.TryNeutralMemberXp(source.m_health, Math.Max(0, peer.NativeLevel - 1),
                        peer.ModifierCount, out double xp))
                    throw new InvalidOperationException("A Rift pack member has no neutral XP value.");
                members.Add(xp);
            }
            bool guardian = RiftEncounterCatalogue.Packs.FirstOrDefault(pack => pack.Id == d.PackId)?.Guardian ?? false;
            if (!RiftPackXpRules.TryFormationXp(members.ToArray(), out double formation) ||
                !RiftPackXpRules.TryNormalizationFactor(RiftPackXpRules.BudgetTarget(guardian), formation, out float factor))
                throw new InvalidOperationException("A Rift pack has no finite XP normalization.");
            float neutral = (d.Named ? _baseline.NamedHealth : _baseline.Health) / Clamp(_xpFloor15.Health);
            if (!float.IsFinite(neutral) || neutral <= 0) throw new InvalidOperationException("A Rift actor has no neutral health ratio.");
            z.Set(RiftXpBridge.PackMultiplierKey, factor);
            z.Set(RiftXpBridge.NeutralHealthKey, neutral);
        }

        /// <summary>
        /// Binds the checkpoint Uber Balrog director to the freshly born original before its power is
        /// configured; it is activated once its health is published.
        /// </summary>
        private void AttachUberBalrog(RiftEncounterActor d, Character body)
        {
            if (_uberBalrog != null || _uberFighters == null || !_logicalRoom.HasValue)
                throw new InvalidOperationException("The Uber Balrog birth has no complete frozen room.");
            RiftRequest request = _layout.Request;
            float reference = 0f;
            if (EmpoweredUberBossRules.IsCheckpointRule(request.Empowered))
                reference = RiftBalrogHealthRules.WithDifficulty(RiftBalrogHealthRules.NormalMaximum(true, request.Rank,
                    (float)(1 + request.Atlas.Effects.Fraction(AtlasStat.Health)),
                    (float)(1 + request.Atlas.Effects.Fraction(AtlasStat.NamedHealth)),
                    EmpoweredTabletCombat.Factor(_layout, EmpoweredTabletStat.Health),
                    EmpoweredTabletCombat.Factor(_layout, EmpoweredTabletStat.BossHealth)), _baseline.Difficulty);
            _uberBalrog = QuestBalrogDirector.AttachRiftCheckpoint(_run, _slot, _layout, Plan.ContentHash,
                _logicalRoom.Value, _checkpoint, _selectionEpoch, d, _scene, body, _uberPads, _baseline, _xpFloor15,
                _uberFighters, _uberWeapon, (kind, evidence) => _journal.Append(kind, evidence),
                _uberPopulation ?? (() => LivingCount), message => BeyondPlugin.Instance?.LoggerForWorld(message), reference);
        }

        /// <summary>
        /// Configures one Carrier wing child: the child has already inherited its parent's combat
        /// tuple, so it takes the parent's stored extra stars on a plain minion level, no modifiers,
        /// and the ordinary (unnamed) tier power.
        /// </summary>
        private void ConfigureWingChild(Character child, RiftEncounterActor parent)
        {
            ZNetView view = child != null ? child.GetComponent<ZNetView>() : null;
            if (view == null || !view.IsValid() || !RiftCarrierWing.OwnedChild(view.GetZDO()) ||
                view.GetZDO().GetInt("mellarel.beyond.rift.wing.parentActor", -1) != parent.Slot ||
                view.GetZDO().GetString(RiftCreatures.HashKey, "") != Plan.ContentHash)
                throw new InvalidOperationException("A Rift wing child has no exact native record.");
            ZDO z = view.GetZDO();
            z.Set(RiftXpBridge.Floor15BaselineKey, Clamp(_xpFloor15.Health));
            RiftRequest request = _layout.Request;
            int level = RiftCombatModifiers.InheritedLevel(z, 2);
            _pov.ConfigureSpawn(child, level, 0, _baseline, RiftTierProgression.LootFloor(request.Rank, _baseline.BalanceRule),
                initializeRiftHealth: true, riftBoss: false, earlyRift: false, questBalrogBirth: false);
        }
    }
}
