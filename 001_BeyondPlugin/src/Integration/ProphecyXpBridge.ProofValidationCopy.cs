/*
 * Keeps the prophecy XP evidence ledgers, checks retained records, and moves protocol packets
 * between peers. CheckpointSlices advances snapshots of the owner and host append-only evidence
 * files a little at a time, and pauses a ledger's maintenance after any failure. The Validate
 * methods throw InvalidDataException when a record's world, run, actor, floor, tier, roster or
 * epochs fall outside fixed bounds. The Store, Confirm and Queue methods check for duplicates and
 * capacity before they append new evidence to a ledger, so the file write always comes before the
 * in-memory insert. Send, PublishTransport and Receive carry ProphecyPacket JSON over routed RPC,
 * or straight into Inbox for the local peer, and Receive filters packets by size, sender, rate and
 * kind before queueing them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Beyond.Core;
using Beyond.Plugin.Runtime;
using UnityEngine;

namespace Beyond.Plugin.Integration
{
    internal static partial class ProphecyXpBridge
    {
        /// <summary>
        /// Ledger for the local character in the current world; Owner() disposes and replaces it
        /// when either changes, and CheckpointSlices maintains it only while it is non-null.
        /// </summary>
        private static OwnerLedger? _ownerEvidence;
        /// <summary>Checkpoint slices so a finite evidence file cannot grow into loading-time compaction spikes.</summary>
        private static void CheckpointSlices()
        {
            // Retention work runs on every call, even when neither ledger exists.
            ArchiveRetentionTick();
            var now = Time.unscaledTimeAsDouble;
            if (_ownerEvidence != null)
            {
                var owner = _ownerEvidence;
                // A new file revision means records were appended, so the quiet timer restarts. A
                // checkpoint then waits for 0.5 s with no new revision, unless appended bytes
                // reach 8 MiB. For example, appends at t=10.0 and t=10.3 move QuietSince to 10.3,
                // so the earliest start is 10.8.
                if (owner.MaintenanceRevision != owner.File.Revision) { owner.MaintenanceRevision = owner.File.Revision; owner.QuietSince = now; }
                try
                {
                    // Only snapshot at a quiet boundary.
                    if (!owner.MaintenancePaused && !owner.File.IsCheckpointing && owner.Dirty && now >= owner.NextMaintenance &&
                        (now - owner.QuietSince >= 0.5 || owner.File.AppendedBytes >= 8388608L) &&
                        ProphecyMaintenancePolicy.ShouldCheckpoint(owner.File.AppendedRecordCount, owner.File.AppendedBytes, 0))
                    {
                        // The snapshot is built from the owner's in-memory records; starting it
                        // also sets IsCheckpointing, which keeps a second checkpoint from starting
                        // until this one finishes.
                        owner.File.BeginCheckpoint(OwnerRecords(owner));
                        // Two seconds must pass between checkpoint starts, even when the policy
                        // would allow another sooner.
                        owner.NextMaintenance = now + 2d;
                    }
                    if (owner.File.IsCheckpointing)
                    {
                        var timer = BeyondPerformance.Begin(PerformanceBucket.OwnerCompact);
                        try
                        {
                            // Each call does one bounded step (64, 0.5); Dirty is cleared only
                            // when the step reports completion, so appends during an unfinished
                            // checkpoint keep the ledger dirty.
                            if (owner.File.StepCheckpoint(64, 0.5)) owner.Dirty = false;
                        }
                        finally { BeyondPerformance.End(PerformanceBucket.OwnerCompact, timer); }
                    }
                }
                catch (Exception exception)
                {
                    // Snapshot maintenance is optional; pausing it keeps the appended evidence in place.
                    owner.MaintenancePaused = true;
                    // No new checkpoint starts after this, because the start condition needs
                    // MaintenancePaused to be false.
                    _log?.LogWarning("Beyond optional owner XP compaction paused; primary and interrupted evidence retained, durable event appends remain active: " + exception.Message);
                }
            }
            // The host ledger follows the same cycle, but it gives its Reclaimable count to the
            // policy (the owner passes 0) and resets that count when a checkpoint completes.
            if (_hostEvidence != null)
            {
                var host = _hostEvidence;
                if (host.MaintenanceRevision != host.File.Revision) { host.MaintenanceRevision = host.File.Revision; host.QuietSince = now; }
                try
                {
                    if (!host.MaintenancePaused && !host.File.IsCheckpointing && host.Dirty && now >= host.NextMaintenance &&
                        (now - host.QuietSince >= 0.5 || host.File.AppendedBytes >= 8388608L) &&
                        ProphecyMaintenancePolicy.ShouldCheckpoint(host.File.AppendedRecordCount, host.File.AppendedBytes, host.Reclaimable))
                    {
                        host.File.BeginCheckpoint(HostRecords(host));
                        host.NextMaintenance = now + 2d;
                    }
                    if (host.File.IsCheckpointing)
                    {
                        var timer = BeyondPerformance.Begin(PerformanceBucket.HostCompact);
                        try
                        {
                            if (host.File.StepCheckpoint(64, 0.5)) { host.Dirty = false; host.Reclaimable = 0; }
                        }
                        finally { BeyondPerformance.End(PerformanceBucket.HostCompact, timer); }
                    }
                }
                catch (Exception exception)
                {
                    host.MaintenancePaused = true;
                    _log?.LogWarning("Beyond optional host XP compaction paused; primary and interrupted evidence retained, durable event appends remain active: " + exception.Message);
                }
            }
        }

        /// <summary>
        /// The header kind must match exactly before the JSON is parsed; a null parse result counts
        /// as missing evidence rather than an empty record.
        /// </summary>
        private static T Read<T>(ProphecyEvidence.Record r, string kind) where T : class
        {
            if (r.Kind != kind) throw new InvalidDataException("Missing prophecy evidence header.");
            return ProtocolJson.Read<T>(r.Json) ?? throw new InvalidDataException("Missing prophecy " + kind + " evidence.");
        }

        /// <summary>
        /// Invariant culture makes keys independent of locale: id "e1" with source 42 gives
        /// "e1/42", and ObservationKey adds character 7 to give "e1/42/7".
        /// </summary>
        private static string SourceKey(string id, long source) =>
            id + "/" + source.ToString(CultureInfo.InvariantCulture);

        private static string ObservationKey(string id, long character, long source) =>
            SourceKey(id, source) + "/" + character.ToString(CultureInfo.InvariantCulture);

        private static string ObservationKey(ProphecyObservation o) =>
            ObservationKey(o.EventId, o.Character, o.Source);

        private static string IssueKey(string id, long character) =>
            id + "/" + character.ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// Null is rejected and an empty array is accepted (no epochs captured). Otherwise there
        /// must be exactly one "N"-format GUID per character, so 3 characters with 2 epochs fails.
        /// </summary>
        private static bool ValidEpochs(long[] characters, string[]? epochs) =>
            epochs != null && (epochs.Length == 0 ||
                epochs.Length == characters.Length &&
                epochs.All(epoch => Guid.TryParseExact(epoch, "N", out _)));

        /// <summary>
        /// Returns "" when no epochs were captured; otherwise it reads the epoch at the character's
        /// roster index, which relies on ValidEpochs having matched the two lengths.
        /// </summary>
        private static string EpochFor(long[] characters, string[] epochs, long character) =>
            epochs.Length == 0 ? "" : epochs[Array.IndexOf(characters, character)];

        /// <summary>
        /// All or nothing: if the runtime is missing or any character has no epoch yet, it throws,
        /// so no proof or clear fence is built with partial epochs.
        /// </summary>
        private static string[] CaptureEpochs(long[] characters)
        {
            var epochs = new string[characters.Length];
            var runtime = BeyondPlugin.Instance?.Runtime;
            for (var i = 0; i < characters.Length; i++)
                if (runtime == null || !runtime.TryCharacterEpoch(characters[i], out epochs[i]))
                    throw new InvalidOperationException("Wait for character progress before confirming prophecy rewards.");
            return epochs;
        }

        private static void ValidateSource(ProphecySourceCompletion s)
        {
            // The event id must decode to the current world, and the record's own World must agree
            // with it; source 0 is never valid.
            if (!DecodeEvent(s.EventId, out var world, out _, out _) || world != CurrentWorld || s.World != world || s.Source == 0L)
                throw new InvalidDataException("Invalid prophecy source completion retained.");
        }

        private static void ValidateObservation(ProphecyObservation o)
        {
            // Same world checks as sources, plus the run must match the decoded run, character and
            // source must be non-zero, and the XP must pass ValidXp.
            if (!DecodeEvent(o.EventId, out var event_world, out var run, out _) ||
                event_world != CurrentWorld || o.World != event_world || o.Run != run ||
                o.Character == 0L || o.Source == 0L || !ValidXp(o.ActualXp))
                throw new InvalidDataException("Invalid prophecy XP observation retained.");
        }

        private static void RequireEarlyRiftPolicy(HostLedger host)
        {
            // The marker is appended once per ledger; setting Dirty puts it into the next
            // checkpoint.
            if (host.EarlyRiftPolicy) return;
            host.File.Append("early-rift-v1", new EarlyRiftPolicyMarker());
            host.EarlyRiftPolicy = host.Dirty = true;
        }

        private static void ValidateEarlyRiftProof(HostLedger host, ProphecyDeathProof proof)
        {
            // Any proof, early or not, must keep the EarlyRift flag its birth already has.
            if (Births.TryGetValue(proof.EventId, out var prior) && prior.EarlyRift != proof.EarlyRift)
                throw new InvalidDataException("Prophecy proof changed its frozen early Rift source.");
            // An early Rift proof also needs the policy marker and a Rift birth with the same run,
            // floor and actor.
            if (proof.EarlyRift &&
                (!host.EarlyRiftPolicy || prior == null || !prior.Rift || !prior.EarlyRift ||
                 prior.Run != proof.Run || prior.Floor != proof.Floor ||
                 prior.Id.UserID != proof.ActorUser || prior.Id.ID != proof.ActorId))
                throw new InvalidDataException("Early Rift Prophecy proof lacks its exact policy/birth authority.");
        }

        private static void ValidateProof(ProphecyDeathProof p)
        {
            // Accepted ranges are floor 1–20 and tier 0–10. Boss requires Named, and early Rift
            // fixes the floor to LootFloor(0) and the tier to 0. The roster may hold at most 16
            // distinct non-zero characters. Sources must number from 1 up to Window, be distinct
            // and non-zero, and SourceCharacters must have the same length.
            if (!DecodeEvent(p.EventId, out var world, out var run, out ZDOID actor) || world != CurrentWorld || p.World != world ||
                p.Run != run || actor.UserID != p.ActorUser || actor.ID != p.ActorId || p.Floor < 1 || p.Floor > 20 || p.RewardTier < 0 || p.RewardTier > 10 ||
                p.Boss && !p.Named || p.EarlyRift && (p.Floor != RiftTierProfile.LootFloor(0) || p.RewardTier != 0) ||
                p.Characters == null || p.Characters.Length > 16 || p.Characters.Any(c => c == 0L) ||
                p.Characters.Distinct().Count() != p.Characters.Length ||
                !ValidEpochs(p.Characters, p.CharacterEpochs) ||
                p.Sources == null || p.SourceCharacters == null || p.Sources.Length == 0 || p.Sources.Length > Window ||
                p.SourceCharacters.Length != p.Sources.Length || p.Sources.Any(s => s == 0L) || p.Sources.Distinct().Count() != p.Sources.Length)
                throw new InvalidDataException("Invalid exact prophecy death proof retained.");
        }

        private static void ValidateClear(ClearFence c)
        {
            // A clear id must start with "clear:" and stay within 160 characters. Run must be an
            // "N" GUID, and Required may list up to 128 distinct events, each decoding to this
            // world and this run.
            if (string.IsNullOrEmpty(c.EventId) || c.EventId.Length > 160 || !c.EventId.StartsWith("clear:", StringComparison.Ordinal) ||
                !Guid.TryParseExact(c.Run, "N", out _) || c.Floor < 1 || c.Floor > 20 || c.Rank < 0 || c.Rank > 10 || c.Before < 0 ||
                c.Characters == null || c.Characters.Length > 16 || c.Characters.Any(id => id == 0L) || c.Characters.Distinct().Count() != c.Characters.Length ||
                !ValidEpochs(c.Characters, c.CharacterEpochs) ||
                c.Required == null || c.Required.Length > 128 ||
                c.Required.Any(id => !DecodeEvent(id, out var w, out var r, out _) || w != CurrentWorld || r != c.Run) ||
                c.Required.Distinct(StringComparer.Ordinal).Count() != c.Required.Length)
                throw new InvalidDataException("Invalid prophecy clear barrier retained.");
        }

        private static void ValidateCredit(ProphecyCredit c)
        {
            // A credit has one of three shapes. A shrine credit has zero XP, no actor and no clear
            // flag. A clear credit has zero XP, no actor and a "clear:" id. Any other credit must
            // decode to its own world, run and actor and carry positive XP.
            if (c == null || string.IsNullOrEmpty(c.EventId) || c.EventId.Length > 160 || string.IsNullOrEmpty(c.Stream) || c.Stream.Length > 80 ||
                c.Sequence < 1 || c.Character == 0 || c.World != CurrentWorld || !Guid.TryParseExact(c.Run, "N", out _) ||
                c.Floor < 1 || c.Floor > 20 || c.RewardTier < 0 || c.RewardTier > 10 || !ValidXp(c.ActualXp) ||
                c.EarlyRift && (c.Floor != RiftTierProfile.LootFloor(0) || c.RewardTier != 0 || c.Clear || c.Shrine) ||
                c.XpPerFavor != 0 && !ProphecyCatalogue.IsFavorXpRate(c.XpPerFavor) ||
                c.Epoch == null || c.Epoch.Length != 0 && !Guid.TryParseExact(c.Epoch, "N", out _) ||
                c.Boss && !c.Named ||
                (c.Shrine
                    ? c.Clear || c.ActualXp != 0 || c.Named || c.Boss || c.ActorUser != 0 || c.ActorId != 0 || c.Floor == 0 || !ShrineEvent(c.EventId)
                    : c.Clear
                        ? c.ActualXp != 0 || c.Named || c.Boss || c.ActorUser != 0 || c.ActorId != 0 || !c.EventId.StartsWith("clear:", StringComparison.Ordinal)
                        : !DecodeEvent(c.EventId, out var w, out var r, out ZDOID actor) || w != c.World || r != c.Run || actor.UserID != c.ActorUser ||
                          actor.ID != c.ActorId || c.ActualXp <= 0))
                throw new InvalidDataException("Invalid prophecy stream credit retained.");
        }

        internal static long AcceptedPrefix(ProphecyCredit credit)
        {
            // Returns _incomingBase only if the credit is the exact retained instance (checked by
            // reference) on this player's incoming stream and its sequence lies above the base;
            // otherwise 0. With base 5, a retained sequence 6 gives 5, and sequence 5 gives 0.
            var player = Player.m_localPlayer;
            if (!_ready || player == null || ZNet.instance == null || credit.World != CurrentWorld || _protocolWorld != credit.World ||
                credit.Character != player.GetPlayerID() || credit.Stream != _incomingStream ||
                _incomingBase < 0 || _incomingBase >= credit.Sequence ||
                !Incoming.TryGetValue(credit.Sequence, out var retained) || !ReferenceEquals(retained, credit)) return 0L;
            return _incomingBase;
        }

        /// <summary>
        /// Pending host proofs, clears or publications, or any owner publications, take priority
        /// ("Waiting…"). Next come incoming credits or pending shrines ("Saving…"), and otherwise
        /// the status is empty.
        /// </summary>
        private static string ProtocolStatus =>
            (_hostEvidence?.Pending.Count ?? 0) > 0 || (_hostEvidence?.PendingClears.Count ?? 0) > 0 ||
                (_hostEvidence?.PendingPublications.Count ?? 0) > 0 || (_ownerEvidence?.Publications.Count ?? 0) > 0
                ? "Waiting for combat XP confirmation."
                : Incoming.Count > 0 || (_hostEvidence?.PendingShrines.Count ?? 0) > 0
                    ? "Saving prophecy progress."
                    : "";

        /// <summary>
        /// The local peer always returns true, even when the character is 0 because there is no
        /// local player. A remote peer must be ready, and its character comes from its character
        /// ZDO (0 if that ZDO is absent).
        /// </summary>
        private static bool Peer(long peer, out long character)
        {
            character = 0;
            if (peer == ZNet.GetUID()) { character = Player.m_localPlayer == null ? 0L : Player.m_localPlayer.GetPlayerID(); return true; }
            var zp = ZNet.instance.GetPeer(peer);
            if (zp == null || !zp.IsReady()) return false;
            var z = ZDOMan.instance?.GetZDO(zp.m_characterID);
            character = z?.GetLong(ZDOVars.s_playerID, 0L) ?? 0L;
            return true;
        }

        private static IEnumerable<long> Peers()
        {
            // The local peer comes first, then only remote peers that are ready.
            yield return ZNet.GetUID();
            foreach (var p in ZNet.instance.GetPeers())
                if (p.IsReady()) yield return p.m_uid;
        }

        /// <summary>
        /// On the server this is its own UID; on a client it is the server peer's UID, or 0 when
        /// there is no server peer.
        /// </summary>
        private static long Server => ZNet.instance.IsServer() ? ZNet.GetUID() : ZNet.instance.GetServerPeer()?.m_uid ?? 0L;

        private static OwnerLedger? Owner()
        {
            var p = Player.m_localPlayer;
            // Returns null until a player with a non-zero id exists in a known world.
            if (p == null || p.GetPlayerID() == 0L || CurrentWorld == 0L) return null;
            if (_ownerEvidence?.Identity.World == CurrentWorld && _ownerEvidence.Identity.Character == p.GetPlayerID()) return _ownerEvidence;
            _ownerEvidence?.Dispose();
            _ownerEvidence = new OwnerLedger(CurrentWorld, p.GetPlayerID());
            return _ownerEvidence;
        }

        /// <summary>
        /// Created lazily with the current world and not recreated here when the world changes.
        /// </summary>
        private static HostLedger Host() => _hostEvidence ??= new HostLedger(CurrentWorld);

        private static void StoreObservation(string id, string run, long source, double amount)
        {
            var owner = Owner();
            if (owner == null) return;
            var observation = new ProphecyObservation
            {
                EventId = id, Run = run, World = CurrentWorld, Character = owner.Identity.Character,
                Source = source, ActualXp = amount
            };
            ValidateObservation(observation);
            var key = ObservationKey(observation);
            // With a retained observation, a zero amount is ignored, an equal amount does nothing,
            // and a different amount throws. Retained 12.5 with new 0 or 12.5 returns; new 13
            // throws. A first zero amount is still stored.
            if (owner.Observations.TryGetValue(key, out var retained))
            {
                // A compact recovery marker never averages or overwrites a proving positive amount.
                if (amount == 0.0) return;
                if (retained.ActualXp != amount)
                    throw new InvalidDataException("Conflicting native XP observations retained without choosing an amount.");
                return;
            }

            // This is conservative capacity failure: original slots remain the only evidence.
            if (owner.Observations.Count >= 32768) throw new InvalidDataException("Native prophecy observation capacity reached; original evidence retained.");
            PublishOwner(owner, new ProphecyPublication { Kind = "observed", Observation = observation }, true);
        }

        private static void StoreSource(ProphecySourceCompletion completion)
        {
            var owner = Owner();
            if (owner == null) return;
            ValidateSource(completion);
            var key = SourceKey(completion.EventId, completion.Source);
            if (owner.Sources.TryGetValue(key, out var retained))
            {
                // An absent final marker cannot erase a positive claim; a changed claim flag conflicts.
                if (!completion.LocalDone && !completion.Broadcast) return;
                if (retained.LocalDone != completion.LocalDone || retained.Broadcast != completion.Broadcast)
                    throw new InvalidDataException("Conflicting native XP source completion retained.");
                return;
            }
            if (owner.Sources.Count >= 32768)
                throw new InvalidDataException("Prophecy source manifest capacity reached; evidence retained.");
            PublishOwner(owner, new ProphecyPublication { Kind = "manifest", Completion = completion }, true);
        }

        private static ProphecyDeathProof NewProof(string run, ZDOID id, int floor, int tier, bool named, bool boss,
                                                   long[] characters, bool earlyRift = false)
        {
            if (earlyRift)
            {
                // An early Rift proof needs a frozen Rift birth recorded under this exact run and
                // actor.
                if (!Births.TryGetValue(EventId(CurrentWorld, run, id), out var requested) || !requested.Rift ||
                    !requested.EarlyRift || requested.Run != run || requested.Id != id)
                    throw new InvalidDataException("Early Rift Prophecy proof lacks its exact frozen Rift birth.");
            }
            // Sources and roster are sorted (the roster is also deduplicated), so the same group
            // yields the same arrays; SourceCharacters lines up with sources and holds 0 for peers
            // that are not ready.
            var sources = Peers().OrderBy(p => p).ToArray(); var roster = characters.Distinct().OrderBy(c=>c).ToArray();
            return new ProphecyDeathProof { EventId = EventId(CurrentWorld, run, id), Run = run, World = CurrentWorld,
                ActorUser = id.UserID, ActorId = id.ID, Floor = floor, RewardTier = tier, Named = named, Boss = boss,
                EarlyRift = earlyRift, Characters = roster,
                CharacterEpochs = CaptureEpochs(roster),
                Sources = sources, SourceCharacters = sources.Select(p => Peer(p, out var c) ? c : 0L).ToArray() };
        }

        private static void ConfirmDeath(ProphecyDeathProof proof)
        {
            ValidateProof(proof);
            var host = Host();
            // Proofs are idempotent per event id. Deaths with no recorded birth, or in a run that
            // is no longer active, are dropped silently.
            if (host.Proofs.ContainsKey(proof.EventId)) return;
            if (!Births.ContainsKey(proof.EventId) || !ActiveRun(proof.Run)) return;
            ValidateEarlyRiftProof(host, proof);
            // Capacity and order bounds are checked before the append, so a rejected proof leaves
            // no file record.
            if (host.Proofs.Count >= 32768 || host.Pending.Count >= 1024) throw new InvalidDataException("Prophecy death evidence capacity reached; originals retained.");
            if (host.NextProof == int.MaxValue) throw new InvalidDataException("Prophecy proof order reached its bound; pending evidence retained.");
            host.File.Append("death", proof);
            var item = new HostProof { Proof = proof, Order = host.NextProof++ };
            host.Proofs.Add(proof.EventId, item); host.ProofOrder.Add(item); host.Dirty = true;
            // A proof with an empty roster is still recorded and ordered but never queued for
            // crediting.
            if (proof.Characters.Length != 0) host.Pending.Enqueue(item);
        }

        private static void QueueClear(string eventId, string run, int floor, int rank, long[] characters)
        {
            while (NativeDeaths.Count > 0) AcceptNumberedDeath(ZNet.GetUID(), NativeDeaths.Dequeue());
            // The count is taken first so that packets put back are not visited again in this
            // pass.
            var count = Inbox.Count;
            for (var i = 0; i < count; i++)
            {
                // Settle death notices for the current world; every other packet is kept in order.
                var packet = Inbox.Dequeue();
                if (packet.Packet.Kind == "death" && packet.Packet.World == CurrentWorld) AcceptNumberedDeath(packet.Sender, packet.Packet);
                else Inbox.Enqueue(packet);
            }
            var host = Host();
            // World 42 and event "x" give "clear:42:x".
            var event_id = "clear:" + CurrentWorld.ToString(CultureInfo.InvariantCulture) + ":" + eventId;
            var existing = host.Clears.FirstOrDefault(c => c.EventId == event_id);
            if (existing != null)
            {
                // The match check runs before ActiveRun, so replaying a clear with a different
                // roster throws even after its run has ended.
                if (existing.Run != run || existing.Floor != floor || existing.Rank != rank || !existing.Characters.SequenceEqual(characters))
                    throw new InvalidDataException("Prophecy clear roster changed; original retained.");
                return;
            }
            if (!ActiveRun(run)) return;
            // A rank 0 clear must wait for every named birth of the run, sorted ordinally; other
            // ranks wait for none.
            var required = rank == 0
                ? Births.Values.Where(b => b.Run == run && b.Named).Select(b => b.Event).OrderBy(e => e, StringComparer.Ordinal).ToArray()
                : Array.Empty<string>();
            var fence = new ClearFence
            {
                EventId = event_id,
                Run = run,
                Floor = floor,
                Rank = rank,
                Characters = characters,
                CharacterEpochs = CaptureEpochs(characters),
                Before = host.NextProof,
                Required = required
            };
            // Capacity is checked before validation and the append, so a full queue writes
            // nothing.
            if (host.PendingClears.Count >= 256)
                throw new InvalidDataException("Prophecy clear proof capacity reached; existing barriers retained.");
            ValidateClear(fence);
            host.File.Append("clear", fence);
            host.Clears.Add(fence);
            host.Dirty = true;
            if (fence.Characters.Length != 0) host.PendingClears.Enqueue(fence);
        }

        private static void QueueNumberedDeath(ProphecyPacket packet)
        {
            var owner = Owner();
            if (owner != null)
            {
                if (owner.Deaths.ContainsKey(packet.EventId)) return;
                if (owner.Deaths.Count >= 32768) throw new InvalidDataException("Prophecy death-notice evidence capacity reached; originals retained.");
                // The sending client is the only local identity proof.
                packet.Character = owner.Identity.Character;
                packet.Source = ZNet.GetUID();
                PublishOwner(owner, new ProphecyPublication { Kind = "death", Death = packet }, true);
            }

            // A client with current RPC registration sends to the server; the server, or a client
            // that is not registered, settles locally through NativeDeaths, which holds at most
            // 128.
            if (ZNet.instance?.IsServer() == false && _registered == ZRoutedRpc.instance) Send(Server, packet);
            else
            {
                if (NativeDeaths.Count >= 128) throw new InvalidOperationException("Prophecy death queue is full; no guessed credit was issued.");
                NativeDeaths.Enqueue(packet);
            }
        }

        private static void AcceptNumberedDeath(long sender, ProphecyPacket p)
        {
            // Only non-Rift births whose run, actor and prefab match the packet exactly are
            // eligible.
            if (!Births.TryGetValue(p.EventId, out var born) || born.Rift || born.Run != p.Run ||
                born.Id != new ZDOID(p.ActorUser, p.ActorId) || born.Prefab != p.Prefab) return;
            var actual = p.Source == 0L ? sender : p.Source;
            // When the claimed source differs from the sender, the sender must be a known peer
            // whose non-zero character equals the packet's.
            if (actual != sender && (!Peer(sender, out var character) || character == 0L || character != p.Character)) return;
            var z = ZDOMan.instance?.GetZDO(born.Id);
            // A live ZDO must belong to the source, have the born prefab and run tag, not carry a
            // cheated value of 2, and show health at or below zero.
            if (z != null && (z.GetOwner() != actual || z.GetPrefab() != born.Prefab || z.GetString("mellarel.beyond.run", "") != born.Run || z.GetInt(ZDOVars.s_cheated, 0) == 2 || z.GetFloat(ZDOVars.s_health, 1f) > 0f)) return;
            // Without a ZDO, the birth's recorded authority must be the source.
            if (z == null && born.Authority != actual) return;
            if (BeyondPlugin.Instance?.Runtime?.TryProphecySurvivors(born.Run, born.Floor, out var survivors) != true) return;
            // Numbered deaths always produce tier 0 proofs, with Boss set equal to Named.
            ConfirmDeath(NewProof(born.Run, born.Id, born.Floor, 0, born.Named, born.Named, survivors));
        }

        private static void Send(long peer, ProphecyPacket packet)
        {
            packet.World = CurrentWorld; var json = ProtocolJson.Write(packet); var package = new ZPackage(); package.Write(json);
            // The 8192-byte bound matches the one Receive enforces.
            if (package.Size() > 8192) throw new InvalidOperationException("Prophecy packet exceeds its bound.");
            // Preserve, in memory, the exact destination, world and bytes before attempting routed
            // transport. A synchronous transport or ZDO failure cannot consume this claim.
            if (Outbox.TryQueue(peer, packet.World, json)) return;
            // When the outbox does not take the message, evidence is flushed before the message is
            // published directly.
            FlushProtocolEvidence();
            PublishTransport(new ProphecyOutbox.Message(peer, packet.World, json));
        }

        private static void PublishTransport(ProphecyOutbox.Message message)
        {
            // Messages frozen for another world are dropped.
            if (ZNet.instance == null || ZRoutedRpc.instance == null || message.World != CurrentWorld) return;
            if (message.Peer == ZNet.GetUID())
            {
                // Self-addressed messages skip RPC and go into Inbox, and are dropped silently
                // when it holds 128.
                if (Inbox.Count < 128)
                    Inbox.Enqueue((message.Peer, ProtocolJson.Read<ProphecyPacket>(message.Json)
                        ?? throw new InvalidDataException("A frozen Prophecy transport packet could not be read.")));
                return;
            }
            var out_package = new ZPackage(); out_package.Write(message.Json);
            ZRoutedRpc.instance.InvokeRoutedRPC(message.Peer, Channel, out_package);
        }

        private static void Receive(long sender, ZPackage package)
        {
            if (!_ready || ZNet.instance == null || package.Size() > 8192 || Inbox.Count >= 128) return;
            // The server accepts any ready peer, while a client accepts only the server.
            if (ZNet.instance.IsServer() ? !Peer(sender, out _) : sender != Server) return;
            var now = Time.unscaledTimeAsDouble;
            ReceiveRates.TryGetValue(sender, out var rate);
            // Each sender gets 16 packets per one-second window: a window opened at t=3.2 drops
            // the 17th packet before 4.2 and resets at 4.2 or later. The count rises before
            // parsing, so malformed packets count too.
            if (now - rate.Window >= 1d) rate = (now, 0);
            // At most Window senders are tracked; new senders beyond that are dropped.
            if (rate.Count >= 16 || ReceiveRates.Count >= Window && !ReceiveRates.ContainsKey(sender)) return;
            ReceiveRates[sender] = (rate.Window, rate.Count + 1);
            try
            {
                var text = package.ReadString();
                if (text.Length > 8000) return;
                var packet = ProtocolJson.Read<ProphecyPacket>(text);
                // Header bounds come before any per-kind work, and the version must be exactly 3.
                if (packet == null || packet.Version != 3 || packet.World != CurrentWorld || packet.Kind == null || packet.Kind.Length > 12 || packet.EventId == null || packet.EventId.Length > 160 ||
                    packet.Run == null || packet.Run.Length > 32 || packet.Stream == null || packet.Stream.Length > 80) return;
                if (packet.Generation < 0 || packet.DismissedBefore < 0 || packet.AbandonBefore < 0 ||
                    packet.AbandonBefore > packet.DismissedBefore || packet.Epoch == null || packet.Epoch.Length > 32) return;
                // Validators throw on bad content, which is logged below; unknown kinds are
                // dropped silently.
                switch (packet.Kind)
                {
                    case "manifest":
                        if (packet.Completion == null) return;
                        ValidateSource(packet.Completion);
                        break;
                    case "credit":
                        if (packet.Credit == null) return;
                        ValidateCredit(packet.Credit);
                        break;
                    case "death": case "manifest?":
                        if (!ValidEvent(packet.EventId)) return;
                        break;
                    case "ack":
                        // Stream was already checked non-null above, so only its emptiness matters
                        // here.
                        if (packet.Sequence < 1 || packet.Stream!.Length == 0) return;
                        break;
                    case "baseline": case "published": case "ownerhello":
                        if (packet.Sequence < 0 || !Guid.TryParseExact(packet.Stream, "N", out _)) return;
                        break;
                    case "publish":
                        if (packet.Publication == null) return;
                        ValidatePublication(packet.Publication);
                        break;
                    default: return;
                }
                Inbox.Enqueue((sender, packet));
            }
            catch (Exception exception) { _log?.LogWarning("Rejected malformed prophecy packet: " + exception.Message); }
        }
    }
}
