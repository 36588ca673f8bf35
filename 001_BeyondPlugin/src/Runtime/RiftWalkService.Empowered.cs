/*
 * Carries an empowered Tablet through its lifecycle between the host, which keeps one record per
 * run in the _tablets store, and the owning client, which keeps its copy in the player's
 * m_customData and checkpoints it before acknowledging. The client sends tabletopen, tabletprobe
 * and tabletack packets, and the host answers with tabletstate. Phases move offered → reserved →
 * travel → entered → consumed → settled-consumed, or to unused → released → settled-released, with
 * abandoned as a side exit. A retired ack removes the host record. TabletTick drives the periodic
 * client probes, retries unsaved checkpoints and rebroadcasts host records in rotating batches of
 * at most four.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Beyond.Core;
using Beyond.Plugin.Integration;
using Beyond.Plugin.World;

namespace Beyond.Plugin.Runtime
{
    internal sealed partial class RiftWalkService
    {
        /// <summary>
        /// Freezes a draft into the snapshot a session will run with. A tier mismatch throws before
        /// the session is touched. A snapshot creation error throws after the baselines are already
        /// written, but before the store, run or token change.
        /// </summary>
        private EmpoweredRiftSnapshot FreezeTablet(
            Session session,
            EmpoweredRiftSnapshot draft,
            int rank,
            long sequence,
            uint seed,
            AtlasSnapshot atlas)
        {
            // The "R" round-trip format and the invariant culture give the same text for the same
            // power values on every machine, so the rules hash depends only on the values.
            string Power(CreaturePower power)
            {
                return string.Join(
                    ",",
                    power.Health.ToString("R", CultureInfo.InvariantCulture),
                    power.Damage.ToString("R", CultureInfo.InvariantCulture),
                    power.NamedHealth.ToString("R", CultureInfo.InvariantCulture),
                    power.BalanceRule,
                    (int)power.Difficulty);
            }
            if (!TryAdmissionTier(rank, draft, out var tier))
                throw new InvalidOperationException("The Tablet's frozen tier does not match its opening.");
            var draftBinding = draft.Binding;
            // Two baselines are recorded on the session at its difficulty: one at the chosen rank
            // and one at rank 1 for experience. Both also feed the rules hash below.
            session.TabletBaseline = _settings.SnapshotRiftScaling(
                rank, 1, session.Difficulty);
            session.TabletXpBaseline = _settings.SnapshotRiftScaling(
                1, 1, session.Difficulty);
            // The rules value hashes a pipe-joined, UTF-8 string built from a version tag, the
            // seed, the atlas content hash, difficulty, shrine chance, fixed integers and both
            // baseline strings. A change in any of these gives a different rules value on the
            // snapshot.
            var rules = TabletHash(System.Text.Encoding.UTF8.GetBytes(string.Join(
                "|",
                "beyond-empowered-tablet-rules-1",
                seed.ToString(CultureInfo.InvariantCulture),
                atlas.ContentHash,
                ((int)session.Difficulty).ToString(CultureInfo.InvariantCulture),
                session.Shrines.Chance.ToString(CultureInfo.InvariantCulture),
                7,
                1,
                1,
                1,
                2,
                Power(session.TabletBaseline.Value),
                Power(session.TabletXpBaseline.Value))));
            // Modifiers that EligibilityId accepts are removed from the draft's list. Above rank
            // 10 one intrinsic checkpoint modifier is appended: rank 10 adds nothing, rank 11 adds
            // one. This is why an offered client copy can differ from the frozen content.
            var modifiers = draft.Capture().modifiers.Where(x =>
                !EmpoweredUberBossRules.EligibilityId(x.id)).ToList();
            if (rank > 10)
                modifiers.Add(EmpoweredUberBossRules.IntrinsicForCheckpoints());
            if (!EmpoweredRiftSnapshot.TryCreate(
                draftBinding,
                draft.Prefab,
                draft.MetadataDigest,
                rules,
                modifiers.ToArray(),
                out var snapshot,
                out var error))
                throw new InvalidOperationException(error);
            // The record stores the capture, slot and sequence. A sequence mismatch later makes
            // the host ignore the client's packets for this run.
            _tablets.Put(new EmpoweredTabletOperation
            {
                slot = session.Slot,
                sequence = sequence,
                snapshot = snapshot.Capture()
            });
            // After this, session.Run equals the snapshot's binding run, which is the key that
            // TabletReady, TabletTravel, TabletEntered and TabletUnused use to find the record.
            session.Run = draftBinding.Run;
            session.Members[session.Opener].Token = draftBinding.Admission;
            return snapshot;
        }

        /// <summary>
        /// Returns false only for packet kinds that are not Tablet kinds, so the caller can route
        /// them elsewhere. Every Tablet packet returns true, even when it is dropped without a
        /// reply.
        /// </summary>
        private bool TabletHostPacket(long peer, RiftWalkPacket packet)
        {
            if (packet.kind != "tabletopen" && packet.kind != "tabletprobe" &&
                packet.kind != "tabletack")
                return false;
            // A packet is dropped silently unless the peer maps to a player and the tablet
            // restores and decodes. It must also be bound to that player and this world, be a
            // DragonEgg, carry a positive sequence, and match the owner's current dismissal floor
            // and character epoch.
            if (!PlayerFor(peer, out var owner, out _, out _) ||
                !EmpoweredRiftSnapshot.TryRestore(packet.tablet, out var incoming, out _) ||
                !EmpoweredTabletRules.TryDecode(incoming, out _, out _) ||
                incoming.Binding.Owner != owner || incoming.Binding.World != World ||
                incoming.Prefab != "DragonEgg" || packet.tabletSequence <= 0 ||
                incoming.Binding.DismissedBefore != CurrentDismissalFloor(owner) ||
                BeyondPlugin.Instance?.Runtime?.TryCharacterEpoch(owner, out var epoch) != true ||
                epoch != incoming.Binding.CharacterEpoch)
                return true;
            if (_tablets == null)
            {
                Notice(peer, L.Wire(
                    "Tablet recovery is unavailable: {0}", _tabletFailure));
                return true;
            }
            var run = incoming.Binding.Run;
            // A known run needs the same sequence, binding and metadata digest. Only an ack whose
            // content hash equals the frozen one can advance the record.
            if (_tablets.TryGet(run, out var stored))
            {
                var frozen = stored.Frozen();
                if (stored.sequence != packet.tabletSequence ||
                    !frozen.Binding.Matches(incoming.Binding) ||
                    frozen.MetadataDigest != incoming.MetadataDigest)
                    return true;
                if (packet.kind == "tabletack" &&
                    frozen.ContentHash == incoming.ContentHash)
                {
                    // Each ack advances the record from exactly one phase. For example, a second
                    // "reserved" ack finds "reserved" already stored and only resends the state. A
                    // "retired" ack deletes the record from either settled phase and is the one
                    // case that sends no reply.
                    if (packet.tabletPhase == "reserved" && stored.phase == "offered")
                        _tablets.Put(stored = stored.Copy("reserved"));
                    else if (packet.tabletPhase == "consumed" && stored.phase == "entered")
                        _tablets.Put(stored = stored.Copy("settled-consumed"));
                    else if (packet.tabletPhase == "released" && stored.phase == "unused")
                        _tablets.Put(stored = stored.Copy("settled-released"));
                    else if (packet.tabletPhase == "retired" &&
                        (stored.phase == "settled-consumed" ||
                            stored.phase == "settled-released"))
                    {
                        _tablets.Remove(run);
                        return true;
                    }
                }
                // Opens, probes and ignored acks for a known run all get the current stored state
                // back.
                SendTabletState(peer, stored);
                return true;
            }
            // An unknown run can be opened only when the settings digest, tier, zero quest preview
            // and a 120-point atlas allocation all check out. StartOpen receives the incoming
            // tablet and its sequence.
            if (packet.kind == "tabletopen")
            {
                if (incoming.SettingsDigest != new string('0', 64) ||
                    !TryAdmissionTier(packet.rank, incoming, out _) ||
                    packet.questPreview != 0 ||
                    !AtlasAllocation.TryCreate(packet.nodes, 120,
                        (AtlasAffixFocus)packet.focus, out var atlas, out _))
                    return true;
                try
                {
                    var result = StartOpen(peer, packet.rank, atlas, true, packet.origin, packet.yaw,
                        false, 0, incoming, packet.tabletSequence);
                    Notice(peer, result);
                }
                catch (Exception error)
                {
                    // When the open fails and no session holds the run, a record still in
                    // "offered" or "reserved" is marked "unused" so the client can release its
                    // reserved item.
                    if (!_sessions.Values.Any(x => x.Run == run) &&
                        _tablets.TryGet(run, out var settlement) &&
                        (settlement.phase == "offered" || settlement.phase == "reserved"))
                        _tablets.Put(settlement.Copy("unused"));
                    Notice(peer, L.Wire(
                        "Tablet preparation failed; the unused Tablet will be released."));
                    _log.LogError(error);
                }
                // If no record exists for the run after the attempt, the client is told "unused"
                // with its own snapshot. This lets the client release its item, because no other
                // host state exists for it.
                if (!_tablets.TryGet(run, out _))
                    SendTabletState(peer, new EmpoweredTabletOperation
                    {
                        sequence = packet.tabletSequence,
                        phase = "unused",
                        snapshot = incoming.Capture()
                    });
                return true;
            }
            // Probes for an unknown run are answered from the client's own snapshot. A pre-open
            // offer that passes the same settings-digest test as tabletopen becomes "unused".
            // Consumed or released become their settled form. Any other combination gets no reply.
            if (packet.kind == "tabletprobe" && packet.tabletPhase == "offered" &&
                incoming.SettingsDigest == new string('0', 64))
                SendTabletState(peer, new EmpoweredTabletOperation
                {
                    sequence = packet.tabletSequence,
                    phase = "unused",
                    snapshot = incoming.Capture()
                });
            else if (packet.kind == "tabletprobe" &&
                (packet.tabletPhase == "consumed" || packet.tabletPhase == "released"))
                SendTabletState(peer, new EmpoweredTabletOperation
                {
                    sequence = packet.tabletSequence,
                    phase = "settled-" + packet.tabletPhase,
                    snapshot = incoming.Capture()
                });
            else if (packet.kind == "tabletprobe" &&
                (packet.tabletPhase == "reserved" || packet.tabletPhase == "travel"))
            {
                // A client that reports "reserved" or "travel" for a run the host no longer knows
                // gets a stored "abandoned" record. Later probes then hit the known-run branch and
                // receive the same "abandoned" state.
                var lost = new EmpoweredTabletOperation
                {
                    sequence = packet.tabletSequence,
                    phase = "abandoned",
                    snapshot = incoming.Capture()
                };
                _tablets.Put(lost);
                SendTabletState(peer, lost);
            }
            return true;
        }

        /// <summary>
        /// Copies the binding fields out of the frozen snapshot so the client can check run, token,
        /// owner, epoch and dismissal floor without decoding the tablet.
        /// </summary>
        private void SendTabletState(long peer, EmpoweredTabletOperation operation)
        {
            var frozen = operation.Frozen();
            Send(peer, new RiftWalkPacket
            {
                kind = "tabletstate",
                slot = operation.slot,
                run = frozen.Binding.Run,
                token = frozen.Binding.Admission,
                character = frozen.Binding.Owner,
                characterEpoch = frozen.Binding.CharacterEpoch,
                dismissedBefore = frozen.Binding.DismissedBefore,
                tablet = frozen.Capture(),
                tabletSequence = operation.sequence,
                tabletPhase = operation.phase
            });
        }

        /// <summary>
        /// Sessions without an empowered request are always ready. An empowered session waits
        /// (returns false) until its record reaches "reserved" or a later phase. Until then, each
        /// call resends the state to the opener so the client can reserve its item.
        /// </summary>
        private bool TabletReady(Session session)
        {
            if (session.Plan?.Request.Empowered == null) return true;
            if (_tablets?.TryGet(session.Run, out var operation) != true) return false;
            if (operation.phase == "reserved" || operation.phase == "travel" ||
                operation.phase == "entered" || operation.phase == "settled-consumed")
                return true;
            SendTabletState(session.Opener, operation);
            _status = L.Wire("Confirming the reserved Tablet before opening the entrance.");
            return false;
        }

        /// <summary>
        /// Travel is allowed from "reserved" or "travel", and also once the Tablet is already
        /// entered or settled-consumed. The first pass from "reserved" is stored as "travel". Any
        /// other phase, or a missing record, blocks travel.
        /// </summary>
        private bool TabletTravel(Session session)
        {
            if (session.Plan?.Request.Empowered == null) return true;
            if (_tablets?.TryGet(session.Run, out var operation) != true) return false;
            if (operation.phase == "entered" || operation.phase == "settled-consumed") return true;
            if (operation.phase != "reserved" && operation.phase != "travel") return false;
            if (operation.phase != "travel") _tablets.Put(operation.Copy("travel"));
            return true;
        }

        /// <summary>
        /// "reserved" or "travel" becomes "entered", and the opener is then told so the client
        /// consumes the item. Records already settled are not resent from here.
        /// </summary>
        private void TabletEntered(Session session)
        {
            if (session.Plan?.Request.Empowered == null ||
                _tablets?.TryGet(session.Run, out var operation) != true) return;
            if (operation.phase == "reserved" || operation.phase == "travel")
                _tablets.Put(operation = operation.Copy("entered"));
            if (operation.phase == "entered") SendTabletState(session.Opener, operation);
        }

        /// <summary>
        /// Does nothing once the session was ever entered. Earlier phases become "unused". The
        /// current state is then sent to the opener whatever the phase is, so repeated calls repeat
        /// the notice.
        /// </summary>
        private void TabletUnused(Session session)
        {
            if (session.EverEntered || _tablets?.TryGet(session.Run, out var operation) != true) return;
            if (operation.phase == "offered" || operation.phase == "reserved" || operation.phase == "travel")
                _tablets.Put(operation = operation.Copy("unused"));
            SendTabletState(session.Opener, operation);
        }

        /// <summary>
        /// Handles only tabletstate and returns false for other kinds. Packets for another
        /// character, an unreadable tablet, a non-owned snapshot or a non-positive sequence are
        /// consumed and ignored.
        /// </summary>
        private bool TabletClientPacket(RiftWalkPacket packet)
        {
            if (packet.kind != "tabletstate") return false;
            var owner = Player.m_localPlayer;
            if (owner == null || packet.character != owner.GetPlayerID() ||
                !EmpoweredRiftSnapshot.TryRestore(packet.tablet, out var incoming, out _) ||
                !TabletOwner(owner, incoming) || packet.tabletSequence <= 0)
                return true;
            try
            {
                // With no current operation, a later-phase state can promote a matching entry from
                // the unresolved list. The entry must match on sequence, binding and metadata
                // digest, and on either the content digest or, while still offered, the
                // offered-draft rule.
                var operation = ReadTabletOperation(owner);
                if (operation == null && (packet.tabletPhase == "entered" ||
                    packet.tabletPhase == "unused" || packet.tabletPhase == "settled-consumed" ||
                    packet.tabletPhase == "settled-released"))
                {
                    var unresolved = TabletUnresolved(owner);
                    var offered = unresolved.FirstOrDefault(x =>
                        x.sequence == packet.tabletSequence &&
                        x.Frozen().Binding.Matches(incoming.Binding) &&
                        x.Frozen().MetadataDigest == incoming.MetadataDigest &&
                        (x.snapshot.digest == incoming.ContentHash ||
                            (x.phase == "offered" &&
                                EmpoweredUberBossRules.MatchesOfferedDraft(x.Frozen(), incoming))));
                    if (offered != null)
                    {
                        // If Defer returns true or the checkpoint cannot be saved now, the packet
                        // is left unhandled with nothing changed. The same guard comes before each
                        // save below.
                        if (ServerCharacterOperations.Defer(owner, "empowered-tablet",
                            () => TabletClientPacket(packet)) ||
                            !BankCharacterCheckpoint.CanSave(owner))
                            return true;
                        unresolved.Remove(offered);
                        // _tabletPendingDirty is set before the two custom-data writes. If Save
                        // throws, TabletTick still sees the dirty owner and retries the save.
                        _tabletPendingDirty = owner;
                        owner.m_customData[TabletPending] =
                            ProtocolJson.Write(unresolved.ToArray());
                        owner.m_customData[TabletOperation] =
                            ProtocolJson.Write(offered);
                        BankCharacterCheckpoint.Save(owner);
                        _tabletPendingDirty = null;
                        _tabletCheckpoint = owner.m_customData[TabletOperation];
                        operation = offered;
                    }
                }
                if (operation == null)
                {
                    // With no operation, a settled state is acknowledged as "retired" only when
                    // its sequence is at or below the stored Tablet sequence and no unresolved
                    // entry matches it. For example, a stored sequence of 5 retires a settled
                    // state with sequence 4.
                    if ((packet.tabletPhase == "settled-consumed" ||
                        packet.tabletPhase == "settled-released") &&
                        TabletSequence(owner) >= packet.tabletSequence &&
                        !TabletUnresolved(owner).Any(x =>
                            x.sequence == packet.tabletSequence &&
                            x.Frozen().Binding.Matches(incoming.Binding)))
                    {
                        // A non-empty _tabletHeadPending for this owner means a head write whose
                        // save failed earlier. It is saved before the retire ack is queued.
                        if (owner == _tabletHeadOwner && _tabletHeadPending.Length > 0)
                        {
                            if (ServerCharacterOperations.Defer(owner, "empowered-tablet",
                                () => TabletClientPacket(packet)) ||
                                !BankCharacterCheckpoint.CanSave(owner))
                                return true;
                            BankCharacterCheckpoint.Save(owner);
                            _tabletHeadPending = "";
                        }
                        ServerCharacterOperations.AfterDurable(() => TabletAck(packet, "retired"));
                    }
                    return true;
                }
                var frozen = operation.Frozen();
                // An offered operation is compared through MatchesOfferedDraft instead of the
                // content hash, because freezing on the host can change the modifier list.
                if (operation.sequence != packet.tabletSequence ||
                    !frozen.Binding.Matches(incoming.Binding) ||
                    frozen.MetadataDigest != incoming.MetadataDigest ||
                    (operation.phase != "offered" &&
                        frozen.ContentHash != incoming.ContentHash) ||
                    (operation.phase == "offered" &&
                        !EmpoweredUberBossRules.MatchesOfferedDraft(frozen, incoming)))
                    return true;
                if (ServerCharacterOperations.Defer(owner, "empowered-tablet",
                    () => TabletClientPacket(packet)) ||
                    !BankCharacterCheckpoint.CanSave(owner))
                    return true;
                // An "abandoned" state ends the local attempt through AbandonTabletAttempt and
                // writes no new phase here.
                if (packet.tabletPhase == "abandoned")
                {
                    AbandonTabletAttempt(owner, operation);
                    return true;
                }
                // next starts as the current phase. The reservations are the inventory items
                // tagged with this binding's item id, and each branch below needs exactly one of
                // them.
                var next = operation.phase;
                var reservations = ((Humanoid)owner).GetInventory().GetAllItems()
                    .Where(x => x.m_customData.TryGetValue(TabletReservation, out var id) &&
                        id == frozen.Binding.Item).ToArray();
                if (packet.tabletPhase == "offered" && operation.phase == "offered")
                {
                    // Reserving also requires that the item's fingerprint matches the metadata
                    // digest and that its modifiers can still be captured.
                    if (reservations.Length != 1 ||
                        TabletFingerprint(reservations[0]) != incoming.MetadataDigest ||
                        !EmpoweredTabletItem.TryCaptureModifiers(
                            reservations[0], out _, out _, false)) return true;
                    next = "reserved";
                }
                else if (packet.tabletPhase == "entered" && (operation.phase == "reserved" ||
                    operation.phase == "travel"))
                {
                    // Consumption is refused while the player is dead. The exact item is removed
                    // inside the consumption lock.
                    if (((Character)owner).IsDead() || reservations.Length != 1 ||
                        TabletFingerprint(reservations[0]) != incoming.MetadataDigest) return true;
                    bool removed;
                    try
                    {
                        using (EmpoweredTabletLocks.AllowConsumption(reservations[0]))
                            removed = ((Humanoid)owner).GetInventory().RemoveItem(reservations[0]);
                    }
                    catch (Exception error)
                    {
                        // If removal threw but the item is already gone, it counts as removed and
                        // a warning is logged. If the item is still present, the exception goes to
                        // the outer catch and the reservation stays.
                        if (((Humanoid)owner).GetInventory().ContainsItem(reservations[0])) throw;
                        removed = true;
                        _log.LogWarning(
                            "Exact Tablet removal completed before an inventory observer failed; " +
                            "native result checkpoint follows: " +
                            error.GetBaseException().Message);
                    }
                    if (!removed) return true;
                    next = "consumed";
                }
                else if (packet.tabletPhase == "unused" &&
                    (operation.phase == "offered" || operation.phase == "reserved" ||
                    operation.phase == "travel"))
                {
                    if (reservations.Length != 1 ||
                        TabletFingerprint(reservations[0]) != incoming.MetadataDigest) return true;
                    // Releasing only removes the reservation tag. The item stays in the inventory.
                    reservations[0].m_customData.Remove(TabletReservation);
                    next = "released";
                }
                else if (packet.tabletPhase == "settled-consumed" ||
                    packet.tabletPhase == "settled-released")
                {
                    // The settled phase must match the stored phase: for example, settled-consumed
                    // is accepted only for "consumed". The head string is "sequence:item:phase"
                    // with the larger sequence, so an operation at 7 with a stored 9 writes
                    // "9:<item>:consumed".
                    if (packet.tabletPhase != "settled-" + operation.phase) return true;
                    _tabletHeadOwner = owner;
                    _tabletHeadPending = Math.Max(operation.sequence, TabletSequence(owner))
                        .ToString(CultureInfo.InvariantCulture) + ":" + frozen.Binding.Item +
                        ":" + operation.phase;
                    owner.m_customData[TabletHead] = _tabletHeadPending;
                    owner.m_customData.Remove(TabletOperation);
                    BankCharacterCheckpoint.Save(owner);
                    _tabletCheckpoint = "";
                    // _tabletHeadPending is cleared only after Save returns. If Save throws, the
                    // head write stays pending and the no-operation branch above saves it before
                    // retiring.
                    _tabletHeadPending = "";
                    ServerCharacterOperations.AfterDurable(() => TabletAck(packet, "retired"));
                    return true;
                }
                // Saves only when the serialized operation differs from custom data or from the
                // last saved checkpoint. Reserved, consumed and released are acknowledged to the
                // host only after the save is durable.
                var json = ProtocolJson.Write(operation.Copy(next, incoming));
                if (json != owner.m_customData[TabletOperation] || _tabletCheckpoint != json)
                {
                    owner.m_customData[TabletOperation] = json;
                    BankCharacterCheckpoint.Save(owner);
                    _tabletCheckpoint = json;
                }
                if (next == "reserved" || next == "consumed" || next == "released")
                    ServerCharacterOperations.AfterDurable(() => TabletAck(packet, next));
            }
            catch (Exception error)
            {
                // Any failure leaves the stored operation and the reserved item as they are, and
                // the next state or probe retries.
                _log.LogWarning("Exact Tablet reservation retained; " +
                    "no replacement item was consumed: " +
                    error.GetBaseException().Message);
            }
            return true;
        }

        /// <summary>
        /// Echoes the host's own tablet and sequence. The host advances a phase only when the
        /// content hash in the ack equals its frozen one.
        /// </summary>
        private void TabletAck(RiftWalkPacket packet, string phase)
        {
            Request(new RiftWalkPacket
            {
                kind = "tabletack",
                tablet = packet.tablet,
                tabletSequence = packet.tabletSequence,
                tabletPhase = phase
            });
        }

        /// <summary>
        /// Returns at most four host records per call in round-robin order. For example, with 6
        /// records and the cursor at 4, it picks indices 4, 5, 0 and 1, and the cursor becomes 2.
        /// </summary>
        private EmpoweredTabletOperation[] NextTabletHostStates()
        {
            var operations = _tablets.Operations.ToArray();
            if (operations.Length == 0) return operations;
            var selection = new EmpoweredTabletOperation[Math.Min(
                4, operations.Length)];
            for (var offset = 0; offset < selection.Length; offset++)
                selection[offset] = operations[(_tabletHostCursor + offset) % operations.Length];
            _tabletHostCursor = (_tabletHostCursor + selection.Length) % operations.Length;
            return selection;
        }

        private void TabletTick()
        {
            // The item hooks are installed on every tick. The rest runs at most once every 2
            // seconds.
            EmpoweredTabletItem.Tick();
            EmpoweredTabletItem.Open = RequestTablet;
            EmpoweredTabletItem.IsReserved = item => item.m_customData.ContainsKey(TabletReservation);
            if (Now < _nextTablet) return;
            _nextTablet = Now + 2.0;
            var owner = Player.m_localPlayer;
            if (owner != null)
            {
                try
                {
                    var operation = ReadTabletOperation(owner);
                    // Retries a pending-list save that failed while an entry was being promoted in
                    // TabletClientPacket.
                    if (ReferenceEquals(_tabletPendingDirty, owner) &&
                        BankCharacterCheckpoint.CanSave(owner) &&
                        !ServerCharacterOperations.Defer(owner, "empowered-tablet", TabletTick))
                    {
                        BankCharacterCheckpoint.Save(owner);
                        _tabletPendingDirty = null;
                    }
                    // An operation that no longer belongs to this player is abandoned locally
                    // instead of being probed.
                    if (operation != null && !TabletOwner(owner, operation.Frozen()))
                    {
                        AbandonTabletAttempt(owner, operation);
                        operation = null;
                    }
                    if (operation != null && TabletOwner(owner, operation.Frozen()))
                    {
                        var checkpoint = owner.m_customData[TabletOperation];
                        // The operation is probed only once its current custom-data value has been
                        // saved. This way the host never acts on a phase the client could lose.
                        if (_tabletCheckpoint != checkpoint &&
                            BankCharacterCheckpoint.CanSave(owner) &&
                            !ServerCharacterOperations.Defer(owner, "empowered-tablet", TabletTick))
                        {
                            BankCharacterCheckpoint.Save(owner);
                            _tabletCheckpoint = checkpoint;
                        }
                        if (_tabletCheckpoint == checkpoint)
                            Request(new RiftWalkPacket
                            {
                                kind = "tabletprobe",
                                tablet = operation.snapshot,
                                tabletSequence = operation.sequence,
                                tabletPhase = operation.phase
                            });
                    }
                    var unresolved = TabletUnresolved(owner)
                        .Where(x => TabletOwner(owner, x.Frozen())).ToArray();
                    // Probes at most four unresolved entries per tick. The cursor always advances
                    // by 4 modulo the count: with 3 entries and cursor 0, entries 0, 1 and 2 are
                    // probed and the cursor becomes 1.
                    for (var offset = 0; offset < Math.Min(4, unresolved.Length); offset++)
                    {
                        var pending = unresolved[(_tabletPendingCursor + offset) % unresolved.Length];
                        Request(new RiftWalkPacket
                        {
                            kind = "tabletprobe",
                            tablet = pending.snapshot,
                            tabletSequence = pending.sequence,
                            tabletPhase = pending.phase
                        });
                    }
                    if (unresolved.Length > 0)
                        _tabletPendingCursor = (_tabletPendingCursor + 4) % unresolved.Length;
                }
                catch (Exception error)
                {
                    _log.LogWarning("Tablet settlement remains isolated from ordinary play: " +
                        error.GetBaseException().Message);
                }
            }
            // On the server, each selected record is sent to every connected peer, and to the
            // local UID, whose player is the record's owner.
            if (!ZNet.instance.IsServer() || _tablets == null) return;
            foreach (var operation in NextTabletHostStates())
            {
                foreach (var peer in ZNet.instance.GetPeers()
                    .Select(x => x.m_uid).Concat(new[] { ZNet.GetUID() }))
                    if (PlayerFor(peer, out var character, out _, out _) &&
                        character == operation.snapshot.owner)
                        SendTabletState(peer, operation);
            }
        }

        private static void PrepareTabletChestSupport(int extraChests)
        {
            // Accepts 0 to MaximumTabletChestItems extra chests and prepares chest support only
            // when at least one is needed and it is not ready yet.
            if (extraChests < 0 || extraChests > MaximumTabletChestItems)
                throw new InvalidOperationException(
                    "Tablet treasure count exceeds its supported allocation bound.");
            if (extraChests > 0 && !EmpoweredTabletChest.Ready) EmpoweredTabletChest.Prepare();
        }

        private bool TryTabletChestJournal(Session session,
            EndlessRiftStreamRoom descriptor, out RiftCombatJournal journal)
        {
            journal = null;
            // A journal is returned only for an empowered session whose stream room is present,
            // not retired and appendable. The room's descriptor hash and empowered content hash
            // must both match the session plan. Otherwise the journal is null and the method
            // returns false.
            if (session.Plan?.Request.Empowered == null ||
                !_streamCombats.TryGetValue(session.Run, out var state) ||
                !state.Rooms.TryGetValue(descriptor.Id, out var frozen) || frozen.Retired ||
                !frozen.Journal.CanAppend ||
                frozen.Descriptor.ContentHash != descriptor.ContentHash ||
                frozen.Frozen.Layout.Request.Empowered?.ContentHash !=
                    session.Plan.Request.Empowered.ContentHash)
                return false;
            journal = frozen.Journal;
            return true;
        }
    }
}
