/*
 * Carries prophecy XP evidence between owners and the host and turns it into sequenced credits.
 * Deaths and floor clears are recorded as ledger evidence, and packets pass through Send, Outbox
 * or PublishTransport, then Receive, Inbox and Dispatch. On the server, HostPacket gathers
 * per-source manifests and observations, and Join, JoinClears and Issue turn them into
 * per-character credit streams. ProtocolTick drives each step in a fixed order: register the RPC,
 * drain Inbox, forward queued deaths, accept and acknowledge contiguous staged credits, then on a
 * 0.25 second cadence announce owner state and, on the server, join proofs and clears and resend
 * unacknowledged credits. Ledger File appends always come before the matching in-memory changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Beyond.Plugin.Runtime;
using UnityEngine;

namespace Beyond.Plugin.Integration
{
    internal static partial class ProphecyXpBridge
    {
        /// <summary>
        /// Records a clear fence once per world and event id. A repeat with identical run, floor,
        /// rank and roster returns silently; any difference throws and keeps the stored fence.
        /// Before stores the ledger's NextProof, so JoinClears later waits only for proofs ordered
        /// ahead of this fence.
        /// </summary>
        private static void QueueClear(string eventId, string run, int floor, int rank, long[] characters)
        {
            // Runs before NextProof is read below, so the Before bound is taken after any deaths
            // this call drains for the run.
            DrainNumberedDeaths(run);
            HostLedger ledger = Host();
            // Example: world 42 and event "e1" give the fence id "clear:42:e1".
            string fenceId = "clear:" + CurrentWorld.ToString(CultureInfo.InvariantCulture) + ":" + eventId;
            ClearFence existing = ledger.Clears.FirstOrDefault(c => c.EventId == fenceId);
            if (existing != null)
            {
                // SequenceEqual compares in order, so the same characters listed in a different
                // order count as a changed roster.
                if (existing.Run != run || existing.Floor != floor || existing.Rank != rank
                    || !existing.Characters.SequenceEqual(characters))
                {
                    throw new InvalidDataException("Prophecy clear roster changed; original retained.");
                }
                return;
            }
            if (!ActiveRun(run)) return;
            // Only rank 0 lists requirements: the named birth events of this run, sorted ordinally
            // so the stored list is stable. In JoinClears a rank 0 clear whose list is empty never
            // leaves the waiting state.
            string[] requiredKeys = rank == 0
                ? Births.Values.Where(b => b.Run == run && b.Named).Select(b => b.Event)
                    .OrderBy(e => e, StringComparer.Ordinal).ToArray() : Array.Empty<string>();
            ClearFence clear = new ClearFence { EventId = fenceId, Run = run, Floor = floor, Rank = rank,
                Characters = characters, CharacterEpochs = CaptureEpochs(characters), Before = ledger.NextProof,
                Required = requiredKeys };
            // The capacity and validation checks run before the append, so a rejected clear leaves
            // nothing in the file or the lists.
            if (ledger.PendingClears.Count >= 256)
                throw new InvalidDataException("Prophecy clear proof capacity reached; existing barriers retained.");
            ValidateClear(clear);
            ledger.File.Append("clear", clear);
            ledger.Clears.Add(clear);
            ledger.Dirty = true;
            // A clear with no characters is recorded as a fence but never queued for joining.
            if (clear.Characters.Length != 0) ledger.PendingClears.Enqueue(clear);
        }

        /// <summary>
        /// Publishes a death notice to the local owner ledger once per event id, then delivers the
        /// packet to the server. A client with a live registration sends it directly. Otherwise the
        /// packet waits in NativeDeaths, capped at 128, and ProtocolTick forwards it.
        /// </summary>
        private static void QueueNumberedDeath(ProphecyPacket packet)
        {
            OwnerLedger owner = Owner();
            if (owner != null)
            {
                // This returns from the whole method, so a duplicate notice is neither republished
                // nor sent again.
                if (owner.Deaths.ContainsKey(packet.EventId)) return;
                if (owner.Deaths.Count >= 32768)
                    throw new InvalidDataException("Prophecy death-notice evidence capacity reached; originals retained.");
                // Stamps the caller's packet with this owner's character and network uid before it
                // is published and sent.
                packet.Character = owner.Identity.Character;
                packet.Source = ZNet.GetUID();
                PublishOwner(owner, new ProphecyPublication { Kind = "death", Death = packet },
                    persist: true);
            }
            // When ZNet.instance is null the comparison is false, so the packet goes to the native
            // queue instead.
            if (ZNet.instance?.IsServer() == false && ReferenceEquals(_registered, ZRoutedRpc.instance))
            {
                Send(Server, packet);
                return;
            }
            if (NativeDeaths.Count >= 128)
                throw new InvalidOperationException("Prophecy death queue is full; no guessed credit was issued.");
            NativeDeaths.Enqueue(packet);
        }

        /// <summary>
        /// Host-side check of a reported death. The birth must exist, must not be a rift, and must
        /// match the run, the ZDOID and the prefab. Any failing check drops the report without a
        /// reply.
        /// </summary>
        private static void AcceptNumberedDeath(long sender, ProphecyPacket p)
        {
            if (!Births.TryGetValue(p.EventId, out Birth birth) || birth.Rift || birth.Run != p.Run
                || birth.Id != new ZDOID(p.ActorUser, p.ActorId) || birth.Prefab != p.Prefab) return;
            // A Source of 0 means the sender reports its own death. A relayed report is accepted
            // only from a known peer whose nonzero character equals the packet's Character.
            long physicalOwner = p.Source == 0L ? sender : p.Source;
            if (physicalOwner != sender && (!Peer(sender, out long attributedSender) || attributedSender == 0L
                || attributedSender != p.Character)) return;
            ZDO source = ZDOMan.instance?.GetZDO(birth.Id);
            // If the ZDO still exists it must be owned by the physical owner, keep the prefab and
            // run tag, have no cheated value of 2, and show health at or below zero.
            if (source != null && (source.GetOwner() != physicalOwner || source.GetPrefab() != birth.Prefab
                || source.GetString("mellarel.beyond.run", "") != birth.Run || source.GetInt(ZDOVars.s_cheated, 0) == 2
                || source.GetFloat(ZDOVars.s_health, 1f) > 0f)) return;
            // If the ZDO is gone, the Authority that ProtocolTick last refreshed from the ZDO
            // owner must match instead.
            if (source == null && birth.Authority != physicalOwner) return;
            long[] party = null;
            // No credit is proven unless the runtime reports the surviving party for this run and
            // floor.
            if (!(BeyondPlugin.Instance?.Runtime?.TryProphecySurvivors(birth.Run, birth.Floor,
                out party) ?? false)) return;
            ConfirmDeath(NewProof(birth.Run, birth.Id, birth.Floor, 0, birth.Named, birth.Named, party, false));
        }

        /// <summary>
        /// Stamps the current world and serializes the packet. The ZPackage is built only to
        /// measure the wire size against the 8192 bound.
        /// </summary>
        private static void Send(long peer, ProphecyPacket packet)
        {
            packet.World = CurrentWorld;
            string json = ProtocolJson.Write(packet);
            ZPackage package = new ZPackage();
            package.Write(json);
            if (package.Size() > 8192) throw new InvalidOperationException("Prophecy packet exceeds its bound.");
            // During a batching tick the Outbox keeps the message. Otherwise the protocol evidence
            // is flushed first and the packet is then published directly.
            if (Outbox.TryQueue(peer, packet.World, json)) return;
            FlushProtocolEvidence();
            PublishTransport(new ProphecyOutbox.Message(peer, packet.World, json));
        }

        /// <summary>
        /// Drops messages addressed to another world or sent while networking is down. A message
        /// addressed to this machine skips RPC and is parsed straight into the Inbox. When the
        /// Inbox already holds 128 entries it is silently dropped; unreadable JSON throws.
        /// </summary>
        private static void PublishTransport(ProphecyOutbox.Message message)
        {
            if (ZNet.instance == null || ZRoutedRpc.instance == null || message.World != CurrentWorld) return;
            if (message.Peer == ZNet.GetUID())
            {
                if (Inbox.Count < 128) Inbox.Enqueue((message.Peer,
                    ProtocolJson.Read<ProphecyPacket>(message.Json) ?? throw new InvalidDataException(
                        "A frozen Prophecy transport packet could not be read.")));
                return;
            }
            ZPackage package = new ZPackage();
            package.Write(message.Json);
            ZRoutedRpc.instance.InvokeRoutedRPC(message.Peer, Channel, package);
        }

        /// <summary>
        /// Routed RPC handler. It rejects packets before readiness, oversize packets and packets
        /// arriving while the Inbox is full. A server accepts only known peers, and a client
        /// accepts only the server.
        /// </summary>
        private static void Receive(long sender, ZPackage package)
        {
            if (!_ready || ZNet.instance == null || package.Size() > 8192 || Inbox.Count >= 128) return;
            bool authorized = ZNet.instance.IsServer()
                ? Peer(sender, out _)
                : sender == Server;
            if (!authorized) return;
            double now = Time.unscaledTimeAsDouble;
            ReceiveRates.TryGetValue(sender, out var rate);
            // Rate window of one second per sender. Example: the window opens at 10.0 and the
            // 256th packet is counted at 10.5, so any later packet before 11.0 is dropped; at 11.0
            // or later the window restarts with a count of 0.
            if (now - rate.Start >= 1d) rate = (now, 0);
            // Once Window senders are tracked, packets from a sender not yet tracked are refused.
            if (rate.Count >= 256 || (ReceiveRates.Count >= Window && !ReceiveRates.ContainsKey(sender))) return;
            // The count rises before parsing, so malformed packets also use up the sender's quota.
            ReceiveRates[sender] = (rate.Start, rate.Count + 1);
            try
            {
                string json = package.ReadString();
                if (json.Length > 8000) return;
                ProphecyPacket packet = ProtocolJson.Read<ProphecyPacket>(json);
                // Structural limits shared by all kinds: version 3, the current world, bounded
                // string lengths, non-negative counters, and AbandonBefore not above
                // DismissedBefore.
                if (packet == null || packet.Version != 3 || packet.World != CurrentWorld
                    || packet.Kind == null || packet.Kind.Length > 12 || packet.EventId == null
                    || packet.EventId.Length > 160 || packet.Run == null || packet.Run.Length > Window
                    || packet.Stream == null || packet.Stream.Length > 80
                    || packet.Generation < 0L || packet.DismissedBefore < 0L || packet.AbandonBefore < 0L
                    || packet.AbandonBefore > packet.DismissedBefore || packet.Epoch == null
                    || packet.Epoch.Length > Window) return;
                // Per-kind checks. Unknown kinds are dropped. The Validate calls can throw, and
                // the catch below only logs, so an invalid packet is never enqueued.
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
                    case "death":
                    case "manifest?":
                        if (!ValidEvent(packet.EventId)) return;
                        break;
                    case "ack":
                        if (packet.Sequence < 1L || packet.Stream.Length == 0) return;
                        break;
                    case "baseline":
                    case "published":
                    case "ownerhello":
                        // Stream must parse as a GUID in "N" form, 32 hex digits without dashes.
                        if (packet.Sequence < 0L || !Guid.TryParseExact(packet.Stream, "N", out _)) return;
                        break;
                    case "publish":
                        if (packet.Publication == null) return;
                        ValidatePublication(packet.Publication);
                        break;
                    default:
                        return;
                }
                Inbox.Enqueue((sender, packet));
            }
            catch (Exception ex) { _log?.LogWarning("Rejected malformed prophecy packet: " + ex.Message); }
        }

        /// <summary>
        /// Routes a queued packet. Baseline, published, manifest request and credit packets are
        /// honoured only from the server and are handled on the receiving machine. All other kinds
        /// reach HostPacket, and only on a server.
        /// </summary>
        private static void Dispatch(long sender, ProphecyPacket p)
        {
            if (p.Kind == "baseline")
            {
                if (sender != Server) return;
                OwnerLedger localBaseline = Owner();
                // Rotates the local owner stream when the server's baseline names this character
                // with a different epoch and a generation that is not lower.
                if (localBaseline != null && p.Character == localBaseline.Identity.Character
                    && p.Stream != localBaseline.Identity.Epoch && p.Generation >= localBaseline.Identity.Generation)
                    RotateOwner(localBaseline, "rebase", discardAll: false, generationFloor: p.Generation);
                return;
            }
            if (p.Kind == "published")
            {
                if (sender != Server) return;
                OwnerLedger published = Owner();
                // A published confirmation must fall in the range (Ack, Last] of the current
                // epoch. The record is appended before the confirmed publication prefix is
                // removed.
                if (published == null || p.Stream != published.Identity.Epoch || p.Sequence <= published.Ack
                    || p.Sequence > published.Last) return;
                published.File.Append("published", new Done { Sequence = p.Sequence });
                RemoveOwnerPrefix(published, p.Sequence);
                return;
            }
            if (p.Kind is "manifest?" or "credit")
            {
                if (sender != Server) return;
                if (p.Kind == "manifest?")
                {
                    if (!ValidEvent(p.EventId)) return;
                    OwnerLedger mirror = Owner();
                    if (p.Character != (mirror?.Identity.Character ?? 0L)) return;
                    if (p.Source == 0L) return;
                    ProphecySourceCompletion completion;
                    if (mirror != null && mirror.Sources.TryGetValue(SourceKey(p.EventId, p.Source), out var mirrored))
                        completion = mirrored;
                    else if (p.Source == ZNet.GetUID() && DecodeEvent(p.EventId, out _, out _, out ZDOID actor)
                        && TerminalActors.Contains(actor))
                    {
                        completion = new ProphecySourceCompletion { EventId = p.EventId, World = CurrentWorld,
                            Source = ZNet.GetUID() };
                        if (mirror != null) StoreSource(completion);
                    }
                    else
                    {
                        // At most 256 distinct events wait. A request for an event already waiting
                        // still overwrites its entry.
                        if (AwaitingManifest.Count < 256 || AwaitingManifest.ContainsKey(p.EventId))
                        {
                            AwaitingManifest[p.EventId] = (p.Character, p.Source);
                            if (p.Source == ZNet.GetUID() && DecodeEvent(p.EventId, out _, out _, out ZDOID missing))
                                RequestedTerminalActors.Add(missing);
                        }
                        return;
                    }
                    // After an answer is found, the waiting entry and the requested actor are
                    // cleared so the retry loop stops.
                    AwaitingManifest.Remove(p.EventId);
                    if (DecodeEvent(p.EventId, out _, out _, out ZDOID cached)) RequestedTerminalActors.Remove(cached);
                    Send(Server, new ProphecyPacket { Kind = "manifest", Completion = completion });
                }
                else if (p.Kind == "credit" && p.Credit != null)
                {
                    ValidateCredit(p.Credit);
                    OwnerLedger owner = Owner();
                    // Here p.Sequence is the server's acknowledged base. Example: with base 10,
                    // credit sequences 11 through 10 + Window are accepted, and anything else is
                    // dropped.
                    if (owner == null || p.Credit.Character != owner.Identity.Character || p.Sequence < 0L
                        || p.Credit.Sequence <= p.Sequence || p.Credit.Sequence > p.Sequence + Window) return;
                    // A new delivery stream is adopted only when nothing is staged, and it starts
                    // from the server's base.
                    if (_incomingStream != p.Credit.Stream)
                    {
                        if (Incoming.Count != 0) throw new InvalidDataException("Conflicting prophecy delivery streams retained.");
                        _incomingStream = p.Credit.Stream;
                        _incomingBase = p.Sequence;
                    }
                    // A credit at or below the local base was already accepted, so the base is
                    // re-acknowledged to let the server advance.
                    if (p.Credit.Sequence <= _incomingBase)
                    {
                        Send(Server, new ProphecyPacket { Kind = "ack", Stream = _incomingStream, Sequence = _incomingBase });
                        return;
                    }
                    // If the server's base is ahead of ours, staged entries up to it are discarded
                    // and the local base jumps forward.
                    if (p.Sequence > _incomingBase)
                    {
                        foreach (long stale in Incoming.Keys.Where(s => s <= p.Sequence).ToArray())
                        {
                            Incoming.Remove(stale);
                            AcceptedCredits.Remove(stale);
                        }
                        _incomingBase = p.Sequence;
                    }
                    // Re-sent credits must serialize identically; one sequence number can never
                    // carry two payloads.
                    if (Incoming.TryGetValue(p.Credit.Sequence, out ProphecyCredit prior)
                        && ProtocolJson.Write(prior) != ProtocolJson.Write(p.Credit))
                        throw new InvalidDataException("A prophecy authorization changed its exact payload.");
                    Incoming[p.Credit.Sequence] = p.Credit;
                }
                return;
            }
            if (ZNet.instance.IsServer()) HostPacket(sender, p);
        }

        /// <summary>
        /// Server handling of owner-sent packets. The sender must be a known peer, and its current
        /// character is passed on for attribution.
        /// </summary>
        private static void HostPacket(long sender, ProphecyPacket p)
        {
            if (!Peer(sender, out long peerCharacter)) return;
            HostLedger host = Host();
            if (p.Kind == "ownerhello")
            {
                OwnerHello(sender, peerCharacter, p);
                return;
            }
            if (p.Kind == "publish" && p.Publication != null)
            {
                AcceptPublication(sender, peerCharacter, p.Publication);
                return;
            }
            if (p.Kind == "death")
            {
                // Deaths already proven are ignored, so duplicate reports cannot build a second
                // proof.
                if (!host.Proofs.ContainsKey(p.EventId)) AcceptNumberedDeath(sender, p);
            }
            else if (p.Kind == "manifest" && p.Completion != null)
            {
                ProphecySourceCompletion completion = p.Completion;
                ValidateSource(completion);
                if (!host.Proofs.TryGetValue(completion.EventId, out HostProof proof)) return;
                int sourceIndex = Array.IndexOf(proof.Proof.Sources, completion.Source);
                // The manifest's source must be listed in the proof with the sender's character.
                // When the peer has no character, only the source itself may send its manifest.
                if (sourceIndex < 0 || proof.Proof.SourceCharacters[sourceIndex] != peerCharacter
                    || (completion.Source != sender && peerCharacter == 0L)) return;
                string key = SourceKey(completion.EventId, completion.Source);
                // The first manifest per event and source is kept. An identical resend is ignored,
                // and any difference in Broadcast or LocalDone throws.
                if (host.Sources.TryGetValue(key, out ProphecySourceCompletion existing))
                {
                    if (existing.Broadcast != completion.Broadcast || existing.LocalDone != completion.LocalDone)
                        throw new InvalidDataException("Conflicting prophecy native source manifest retained.");
                    return;
                }
                host.File.Append("source", completion);
                host.Sources.Add(key, completion);
                host.Dirty = true;
            }
            else if (p.Kind == "ack" && peerCharacter != 0L
                && host.Streams.TryGetValue(peerCharacter, out StreamState stream)
                && p.Stream == stream.Id && p.Sequence > stream.Ack && p.Sequence <= stream.Last)
            {
                // The ack is accepted only within (Ack, Last] of this character's current stream,
                // and it is appended before the stream ack advances.
                host.File.Append("ack", new Done { Character = peerCharacter, Sequence = p.Sequence });
                AdvanceCreditAck(host, stream, p.Sequence);
                host.Dirty = true;
            }
        }

        /// <summary>
        /// Joins one pending proof. The first source still lacking a manifest is asked for it,
        /// through its original uid if that uid still plays the same character, or else through any
        /// peer now playing that character. The call then returns, so no credit is issued until
        /// every source has a manifest.
        /// </summary>
        private static void Join(HostProof state)
        {
            HostLedger host = Host();
            ProphecyDeathProof proof = state.Proof;
            for (int source = 0; source < proof.Sources.Length; source++)
            {
                if (host.Sources.ContainsKey(SourceKey(proof.EventId, proof.Sources[source]))) continue;
                long current = 0L;
                if (Peer(proof.Sources[source], out long currentCharacter)
                    && currentCharacter == proof.SourceCharacters[source]) current = proof.Sources[source];
                else if (proof.SourceCharacters[source] != 0L)
                {
                    foreach (long peer in Peers())
                        if (Peer(peer, out long character) && character == proof.SourceCharacters[source])
                        {
                            current = peer;
                            break;
                        }
                }
                if (current != 0L)
                    Send(current, new ProphecyPacket { Kind = "manifest?", EventId = proof.EventId,
                        Character = proof.SourceCharacters[source], Source = proof.Sources[source] });
                return;
            }
            foreach (long character in proof.Characters)
            {
                // Characters already finished, waiting on a shrine, or still missing observations
                // are retried on a later tick.
                if (state.Finished.Contains(character) || WaitsForShrine(host, state, character)
                    || !JoinedAmount(host, proof, character, out double amount)) continue;
                if (!ValidXp(amount))
                    throw new InvalidDataException("The accepted native XP sum exceeds its bound; exact parts retained.");
                // A zero total writes a skip record instead of a credit. Either way the character
                // is marked finished, so it is never joined again.
                if (amount > 0d)
                {
                    Issue(new ProphecyCredit { EventId = proof.EventId, World = proof.World, Character = character,
                        Run = proof.Run, ActorUser = proof.ActorUser, ActorId = proof.ActorId, ActualXp = amount,
                        Floor = proof.Floor, RewardTier = proof.RewardTier, Named = proof.Named, Boss = proof.Boss,
                        EarlyRift = proof.EarlyRift, PaidRift = proof.PaidRift,
                        HalfFavor = proof.HalfFavor,
                        Epoch = EpochFor(proof.Characters, proof.CharacterEpochs, character) });
                }
                else
                {
                    host.File.Append("skip", new Done { EventId = proof.EventId, Character = character });
                }
                state.Finished.Add(character);
                host.Dirty = true;
            }
        }

        /// <summary>
        /// Sums the observed XP that each source's manifest attributes to this character. It
        /// returns false if any manifest or any attributed observation is missing. Example: if
        /// source A belongs to character 1 with Broadcast set, A's observation counts for character
        /// 2 but not for character 1. If source B belongs to character 2 with only LocalDone set, B
        /// counts only for character 2.
        /// </summary>
        private static bool JoinedAmount(HostLedger host, ProphecyDeathProof proof, long character, out double amount)
        {
            amount = 0d;
            for (int source = 0; source < proof.Sources.Length; source++)
            {
                long sourceCharacter = proof.Sources[source];
                if (!host.Sources.TryGetValue(SourceKey(proof.EventId, sourceCharacter), out ProphecySourceCompletion completion))
                    return false;
                bool attributed = (completion.Broadcast && proof.SourceCharacters[source] != character)
                    || (completion.LocalDone && proof.SourceCharacters[source] == character);
                if (!attributed) continue;
                if (!host.Observations.TryGetValue(ObservationKey(proof.EventId, character, sourceCharacter),
                    out ProphecyObservation observation)) return false;
                amount += observation.ActualXp;
            }
            return true;
        }

        /// <summary>
        /// Issues each event and character pair at most once. The credit takes the next sequence on
        /// the character's stream and the current favor rate. Every rate marker is appended once,
        /// ahead of the first credit that needs it, then the credit is appended, and only
        /// afterwards do the in-memory lists and counters change.
        /// </summary>
        private static void Issue(ProphecyCredit credit)
        {
            HostLedger host = Host();
            if (host.Issued.Contains(IssueKey(credit.EventId, credit.Character))) return;
            StreamState stream = host.Stream(credit.Character);
            // Old receipts are never pruned here, so a full stream stops all issuing to it by
            // throwing.
            if (stream.Credits.Count >= 32768)
                throw new InvalidOperationException("Prophecy stream evidence capacity reached; no old receipt was pruned.");
            if (stream.Last == long.MaxValue)
                throw new InvalidDataException("Prophecy reward sequence reached its bound; pending evidence retained.");
            credit.Stream = stream.Id;
            credit.Sequence = stream.Last + 1L;
            credit.XpPerFavor = global::Beyond.Core.ProphecyFavorConversion.CurrentRate(credit.Floor, credit.RewardTier,
                credit.EarlyRift, credit.PaidRift, credit.HalfFavor);
            ValidateCredit(credit);
            ValidatePaidRiftCredit(host, credit);
            if (!host.RateV2)
            {
                host.File.Append("rate-v2", new RateMarker());
                host.RateV2 = true;
            }
            if (!host.RateV3)
            {
                host.File.Append("rate-v3", new EarlyRateMarker());
                host.RateV3 = true;
            }
            if (!host.RateV4)
            {
                host.File.Append("rate-v4", new TenfoldRateMarker());
                host.RateV4 = true;
            }
            if (!host.RateV5)
            {
                host.File.Append("rate-v5", new EndgameRateMarker());
                host.RateV5 = true;
            }
            if (!host.RateV6)
            {
                host.File.Append("rate-v6", new NormalizedRateMarker());
                host.RateV6 = true;
            }
            host.File.Append("credit", credit);
            stream.Credits.Add(credit);
            TrackPendingCredit(host, credit.EventId, +1);
            stream.Last = credit.Sequence;
            host.Issued.Add(IssueKey(credit.EventId, credit.Character));
            host.Dirty = true;
        }

        /// <summary>
        /// Picks the highest recorded rate level. Levels 8 and 7 also need the matching policy flag
        /// together with RateV6. Example: RateV6 with the paid rift policy but no half favor policy
        /// gives 7, and only RateV3 gives 3.
        /// </summary>
        private static int RatePolicy(HostLedger host)
            => host.HalfFavorPolicy && host.RateV6 ? 8 : host.PaidRiftPolicy && host.RateV6 ? 7
                : host.RateV6 ? 6 : host.RateV5 ? 5 : host.RateV4 ? 4 : host.RateV3 ? 3 : host.RateV2 ? 2 : 0;

        /// <summary>
        /// Handles at most four queued clears per call. A clear is requeued while any of its
        /// characters still lacks an issued credit.
        /// </summary>
        private static void JoinClears()
        {
            HostLedger host = Host();
            int pending = Math.Min(4, host.PendingClears.Count);
            for (int i = 0; i < pending; i++)
            {
                ClearFence clear = host.PendingClears.Dequeue();
                foreach (long character in clear.Characters)
                {
                    if (host.Issued.Contains(IssueKey(clear.EventId, character))) continue;
                    bool waiting = clear.Rank == 0 && clear.Required.Length == 0;
                    foreach (string event_ in clear.Required)
                    {
                        // The character waits while a required proof has not been recorded yet, or
                        // while that proof includes the character and has not finished it.
                        if (!host.Proofs.TryGetValue(event_, out HostProof proof) || proof.Proof.Characters.Contains(character)
                            && !proof.Finished.Contains(character)) { waiting = true; break; }
                    }
                    // The character also waits for any pending proof of the same run ordered
                    // before the fence that still owes it XP, so death credits are issued before
                    // the clear credit.
                    foreach (HostProof proof in host.Pending)
                        if (proof.Order < clear.Before && proof.Proof.Run == clear.Run
                            && proof.Proof.Characters.Contains(character) && !proof.Finished.Contains(character))
                        {
                            waiting = true;
                            break;
                        }
                    if (waiting) continue;
                    // Clear credits carry the floor and the rank as reward tier, with no ActualXp.
                    Issue(new ProphecyCredit { EventId = clear.EventId, World = CurrentWorld, Character = character,
                        Run = clear.Run, Floor = clear.Floor, RewardTier = clear.Rank, Clear = true,
                        Epoch = EpochFor(clear.Characters, clear.CharacterEpochs, character) });
                }
                if (clear.Characters.Any(character => !host.Issued.Contains(IssueKey(clear.EventId, character))))
                    host.PendingClears.Enqueue(clear);
            }
        }

        private static void ProtocolTick()
        {
            long performanceToken = BeyondPerformance.Begin(PerformanceBucket.XpProtocol);
            try
            {
            // When networking or the world is gone, protocol state is disposed once and the tick
            // stops.
            if (ZNet.instance == null || ZRoutedRpc.instance == null || ZNetScene.instance == null || CurrentWorld == 0L)
            {
                if (_protocolWorld != 0L) ProtocolDispose();
                return;
            }
            // A world change disposes all state left from the previous world before this world is
            // used.
            if (_protocolWorld != CurrentWorld)
            {
                ProtocolDispose();
                _protocolWorld = CurrentWorld;
            }
            // From here on, sends are batched in the Outbox until the finally block flushes them
            // or the catch block cancels them.
            Outbox.Begin(CurrentWorld);
            // Registers again whenever the routed RPC instance is replaced, so Receive stays
            // attached.
            if (!ReferenceEquals(_registered, ZRoutedRpc.instance))
            {
                _registered = ZRoutedRpc.instance;
                _registered.Register<ZPackage>(Channel, Receive);
            }
            Owner();
            if (ZNet.instance.IsServer()) Host();
            // Retries up to 16 parked manifest requests whose actors are now terminal, as if the
            // server had asked again. The list is copied first because Dispatch removes entries
            // from AwaitingManifest.
            foreach (var awaiting in AwaitingManifest.Take(16).ToArray())
                if (DecodeEvent(awaiting.Key, out _, out _, out ZDOID actor) && TerminalActors.Contains(actor))
                    Dispatch(Server, new ProphecyPacket { Kind = "manifest?", EventId = awaiting.Key,
                        Character = awaiting.Value.Character, Source = awaiting.Value.Source });

            // Handles at most Window queued packets per tick and skips any that belong to another
            // world.
            for (int received = 0; Inbox.Count > 0 && received++ < Window;)
            {
                (long sender, ProphecyPacket packet) = Inbox.Dequeue();
                if (packet.World == CurrentWorld) Dispatch(sender, packet);
            }
            while (NativeDeaths.Count > 0) Send(Server, NativeDeaths.Dequeue());
            // Offers staged credits to _accept in sequence order from base + 1, stopping at the
            // first gap. Example: with base 5 and staged credits 6, 7 and 9, only 6 and 7 are
            // offered.
            long expected = _incomingBase + 1L;
            foreach (KeyValuePair<long, ProphecyCredit> staged in Incoming)
            {
                if (staged.Key != expected++) break;
                if (!AcceptedCredits.Contains(staged.Key) && (_accept?.Invoke(staged.Value) ?? false))
                    AcceptedCredits.Add(staged.Key);
            }
            // The acknowledgement extends only through consecutive accepted sequences. If 6 and 7
            // were accepted, 7 is acknowledged, becomes the new base, and 9 stays staged.
            long acknowledged = _incomingBase;
            while (AcceptedCredits.Contains(acknowledged + 1L)) acknowledged++;
            if (acknowledged > _incomingBase)
            {
                Send(Server, new ProphecyPacket { Kind = "ack", Stream = _incomingStream, Sequence = acknowledged });
                foreach (long completed in Incoming.Keys.Where(s => s <= acknowledged).ToArray())
                {
                    Incoming.Remove(completed);
                    AcceptedCredits.Remove(completed);
                }
                _incomingBase = acknowledged;
            }
            // The rest of the tick runs at most once every 0.25 seconds of unscaled time.
            if (Time.unscaledTimeAsDouble < _nextProtocol) return;
            _nextProtocol = Time.unscaledTimeAsDouble + 0.25d;
            if (_ownerEvidence != null && Player.m_localPlayer != null)
            {
                OwnerLedger ledger = _ownerEvidence;
                global::Beyond.Core.CharacterAccount account = CharacterSave.Get(Player.m_localPlayer);
                // Announces this owner's epoch, generation and dismissal bounds. Unconfirmed
                // publications are then resent: at most Window of them, and none more than Window
                // past the last Ack.
                Send(Server, new ProphecyPacket { Kind = "ownerhello", Stream = ledger.Identity.Epoch,
                    Sequence = ledger.LegacyLast, Generation = ledger.Identity.Generation,
                    DismissedBefore = ledger.Identity.DismissedBefore,
                    AbandonBefore = ledger.Identity.AbandonBefore, Epoch = account.epoch });
                int rePublished = 0;
                foreach (ProphecyPublication unconfirmed in ledger.Publications.Values)
                {
                    if (unconfirmed.Sequence - ledger.Ack > Window) break;
                    if (rePublished++ >= Window) break;
                    Send(Server, new ProphecyPacket { Kind = "publish", Publication = unconfirmed });
                }
            }
            // Everything below runs only on the server.
            if (!ZNet.instance.IsServer()) return;
            // Refreshes Authority from the live ZDO owner for births without a proof.
            // AcceptNumberedDeath relies on this value once the ZDO is gone.
            foreach (var pending in Births.Values)
                if (_hostEvidence?.Proofs.ContainsKey(pending.Event) != true
                    && ZDOMan.instance?.GetZDO(pending.Id) is ZDO source)
                    pending.Authority = source.GetOwner();
            HostLedger host = Host();
            TickPublications(host);
            // Joins at most eight proofs per tick and requeues each one until every character on
            // it is finished.
            int finish = Math.Min(8, host.Pending.Count);
            for (int i = 0; i < finish; i++)
            {
                HostProof state = host.Pending.Dequeue();
                Join(state);
                if (state.Finished.Count < state.Proof.Characters.Length) host.Pending.Enqueue(state);
            }
            JoinClears();
            JoinShrines();
            RetireCompleted(host);
            long[] peers = Peers().ToArray();
            // Round-robin delivery through _deliveryCursor, limited to 64 packets per tick across
            // all peers. Each peer gets credits from Ack + 1 up to Ack + Window, together with Ack
            // as the base. The index expression assumes Credits begins at sequence Ack + 1.
            for (int sent = 0, inspected = 64; sent < peers.Length && inspected > 0; sent++)
            {
                long peer = peers[_deliveryCursor++ % peers.Length];
                if (!Peer(peer, out long character) || character == 0L
                    || !host.Streams.TryGetValue(character, out StreamState stream)) continue;
                for (long sequence = stream.Ack + 1L; sequence <= Math.Min(stream.Last, stream.Ack + Window) && inspected > 0; sequence++, inspected--)
                    Send(peer, new ProphecyPacket { Kind = "credit", Credit = stream.Credits[(int)(sequence - stream.Ack - 1L)],
                        Sequence = stream.Ack });
            }
            }
            catch
            {
                // On failure the batched messages are discarded before the exception propagates.
                Outbox.Cancel();
                throw;
            }
            finally
            {
                try
                {
                    // Batched messages are flushed together with their evidence. Without a batch,
                    // only the evidence is flushed. Slices are checkpointed next, and the
                    // performance timer is always closed.
                    if (Outbox.IsBatching) Outbox.FlushAndPublish(CurrentWorld, FlushProtocolEvidence, PublishTransport);
                    else FlushProtocolEvidence();
                    CheckpointSlices();
                }
                finally
                {
                    BeyondPerformance.End(PerformanceBucket.XpProtocol, performanceToken, 0, 0L);
                }
            }
        }
    }
}
