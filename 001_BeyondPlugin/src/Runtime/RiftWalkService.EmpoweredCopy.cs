/*
 * Tracks an empowered Tablet through a two-sided phase exchange. FreezeTablet fixes the rules
 * digest and modifiers and stores the first host record. TabletHostPacket and the session hooks
 * (TabletReady, TabletTravel, TabletEntered, TabletUnused) move that record from offered through
 * reserved, travel, entered or unused to a settled phase, and send each state to the owning peer.
 * TabletClientPacket applies each state to the local player's reserved item, saves a character
 * checkpoint and only then acknowledges. TabletTick throttles probes, retries failed saves and
 * rotates host resends, so either side can recover after a dropped packet.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Logging;
using Beyond.Core;
using Beyond.Plugin;
using Beyond.Plugin.Integration;
using Beyond.Plugin.World;
using UnityEngine;

namespace Beyond.Plugin.Runtime
{
    internal sealed partial class RiftWalkService
    {
        /// <summary>
        /// Validates the draft, fixes the rules digest and modifiers, stores the first host
        /// operation for the session slot and binds the session's run and the opener's admission
        /// token. It throws instead of returning a partial snapshot, so a failed freeze leaves
        /// nothing stored.
        /// </summary>
        private EmpoweredRiftSnapshot FreezeTablet(
            Session s,
            EmpoweredRiftSnapshot draft,
            int rank,
            long sequence,
            uint seed,
            AtlasSnapshot atlas)
        {
            // Comma-joins one power profile, using round-trip "R" formatting and the invariant
            // culture. The same baseline therefore always produces the same text, and so the same
            // rules hash.
            string Power(CreaturePower p) => string.Join(
                ",",
                p.Health.ToString("R", CultureInfo.InvariantCulture),
                p.Damage.ToString("R", CultureInfo.InvariantCulture),
                p.NamedHealth.ToString("R", CultureInfo.InvariantCulture),
                p.BalanceRule,
                (int)p.Difficulty);
            // The tier computed now must agree with the one the draft was opened at. A mismatch
            // aborts before any session baseline is overwritten.
            if (!TryAdmissionTier(rank, draft, out int tier))
                throw new InvalidOperationException("The Tablet's frozen tier does not match its opening.");

            var binding = draft.Binding;
            // The combat baseline uses the Tablet's rank. The XP baseline below passes 1 in that
            // same position, so XP scaling does not follow the rank.
            s.TabletBaseline = _settings.SnapshotRiftScaling(
                rank,
                1,
                s.Difficulty);
            s.TabletXpBaseline = _settings.SnapshotRiftScaling(
                1,
                1,
                s.Difficulty);
            // Every input that affects the frozen rules is joined with "|" and hashed: the
            // versioned tag, seed, atlas hash, difficulty, shrine chance, the literal constants
            // and both baselines. A change to any of them, including the constants, gives a
            // different rules digest.
            string rules = TabletHash(System.Text.Encoding.UTF8.GetBytes(string.Join(
                "|",
                "beyond-empowered-tablet-rules-1",
                seed.ToString(CultureInfo.InvariantCulture),
                atlas.ContentHash,
                ((int)s.Difficulty).ToString(CultureInfo.InvariantCulture),
                s.Shrines.Chance.ToString(CultureInfo.InvariantCulture),
                6,
                1,
                1,
                1,
                2,
                Power(s.TabletBaseline.Value),
                Power(s.TabletXpBaseline.Value))));
            // Modifiers that only mark eligibility are dropped from the captured list. Above rank
            // 10 the checkpoint intrinsic is added: rank 11 gets it, rank 10 does not.
            var modifiers = draft.Capture().modifiers
                .Where(x => !EmpoweredUberBossRules.EligibilityId(x.id))
                .ToList();
            if (rank > 10)
                modifiers.Add(EmpoweredUberBossRules.IntrinsicForCheckpoints());
            if (!EmpoweredRiftSnapshot.TryCreate(
                    binding,
                    draft.Prefab,
                    draft.MetadataDigest,
                    rules,
                    modifiers.ToArray(),
                    out EmpoweredRiftSnapshot frozen,
                    out string why))
                throw new InvalidOperationException(why);

            // The host record is written before the session is bound to the run. Later phase
            // lookups by run therefore find it.
            _tablets.Put(new EmpoweredTabletOperation
            {
                slot = s.Slot,
                sequence = sequence,
                snapshot = frozen.Capture()
            });
            s.Run = binding.Run;
            s.Members[s.Opener].Token = binding.Admission;
            return frozen;
        }

        /// <summary>
        /// Returns false only for packet kinds it does not own, so other handlers can take them.
        /// Every tablet packet that fails a check is swallowed with true and gets no reply.
        /// </summary>
        private bool TabletHostPacket(long peer, RiftWalkPacket packet)
        {
            switch (packet.kind)
            {
                case "tabletopen": case "tabletprobe": case "tabletack": break;
                default: return false;
            }
            // The packet must come from a known player, restore and decode cleanly, and match that
            // player's owner, world, prefab, dismissal floor and character epoch. Any mismatch
            // ends handling silently.
            if (!PlayerFor(peer, out long owner, out _, out _) ||
                !EmpoweredRiftSnapshot.TryRestore(packet.tablet, out EmpoweredRiftSnapshot incoming, out string why) ||
                !EmpoweredTabletRules.TryDecode(incoming, out _, out why) ||
                incoming.Binding.Owner != owner ||
                incoming.Binding.World != World ||
                incoming.Prefab != "DragonEgg" ||
                packet.tabletSequence <= 0 ||
                incoming.Binding.DismissedBefore != CurrentDismissalFloor(owner) ||
                BeyondPlugin.Instance?.Runtime?.TryCharacterEpoch(owner, out string epoch) != true ||
                epoch != incoming.Binding.CharacterEpoch)
                return true;
            // A null store means tablet recovery failed to initialise. The peer is told why
            // instead of being left waiting.
            if (_tablets == null)
            {
                Notice(peer, L.Wire("Tablet recovery is unavailable: {0}", _tabletFailure));
                return true;
            }
            string run = incoming.Binding.Run;
            // A host record exists for this run. Sequence, binding and metadata must all match it,
            // or the packet is ignored.
            if (_tablets.TryGet(run, out EmpoweredTabletOperation operation))
            {
                EmpoweredRiftSnapshot known = operation.Frozen();
                if (operation.sequence != packet.tabletSequence || !known.Binding.Matches(incoming.Binding) ||
                    known.MetadataDigest != incoming.MetadataDigest)
                    return true;
                // An ack advances the host record only along one of four transitions: offered to
                // reserved, entered to settled-consumed, unused to settled-released, or settled to
                // removed. Any other ack, or any probe, just resends the current state.
                if (packet.kind == "tabletack" && known.ContentHash == incoming.ContentHash)
                {
                    if (packet.tabletPhase == "reserved" && operation.phase == "offered")
                        _tablets.Put(operation = operation.Copy("reserved"));
                    else if (packet.tabletPhase == "consumed" && operation.phase == "entered")
                        _tablets.Put(operation = operation.Copy("settled-consumed"));
                    else if (packet.tabletPhase == "released" && operation.phase == "unused")
                        _tablets.Put(operation = operation.Copy("settled-released"));
                    else if (packet.tabletPhase == "retired" &&
                             operation.phase is "settled-consumed" or "settled-released")
                    {
                        // Retirement is the last step of the exchange. After removal, a later
                        // probe for this run goes through the recordless branches below.
                        _tablets.Remove(run);
                        return true;
                    }
                }
                SendTabletState(peer, operation);
                return true;
            }
            if (packet.kind == "tabletopen")
            {
                // An open is accepted only with no quest preview, a valid admission tier, a valid
                // atlas allocation and the expected settings digest. It fails silently otherwise.
                if (incoming.SettingsDigest != new string('0', 64) ||
                    !TryAdmissionTier(packet.rank, incoming, out _) ||
                    packet.questPreview != 0 ||
                    !AtlasAllocation.TryCreate(
                        packet.nodes,
                        120,
                        (AtlasAffixFocus)packet.focus,
                        out AtlasSnapshot atlas,
                        out string atlasWhy))
                    return true;
                try
                {
                    string answer = StartOpen(
                        peer,
                        packet.rank,
                        atlas,
                        true,
                        packet.origin,
                        packet.yaw,
                        false,
                        0,
                        incoming,
                        packet.tabletSequence);
                    Notice(peer, answer);
                }
                catch (Exception error)
                {
                    // When preparation throws and no session took the run, an offered or reserved
                    // record is marked unused. The client then releases its item reservation
                    // instead of holding it.
                    if (!_sessions.Values.Any(x => x.Run == run) &&
                        _tablets.TryGet(run, out EmpoweredTabletOperation unused) &&
                        unused.phase is "offered" or "reserved")
                        _tablets.Put(unused.Copy("unused"));
                    Notice(peer, L.Wire("Tablet preparation failed; the unused Tablet will be released."));
                    _log.LogError(error);
                }
                // When no record was ever stored for the run, an unused state is sent without
                // storing it, so the client can still release its reservation.
                if (!_tablets.TryGet(run, out _))
                    SendTabletState(peer, new EmpoweredTabletOperation
                    {
                        sequence = packet.tabletSequence,
                        phase = "unused",
                        snapshot = incoming.Capture()
                    });
                return true;
            }
            // With no host record, a probe is answered from the client's own phase. Offered
            // becomes unused, consumed or released becomes its settled form, and reserved or
            // travel is stored as abandoned. Any other phase gets no reply.
            if (packet.kind == "tabletprobe" && packet.tabletPhase == "offered" &&
                incoming.SettingsDigest == new string('0', 64))
                SendTabletState(peer, new EmpoweredTabletOperation
                {
                    sequence = packet.tabletSequence,
                    phase = "unused",
                    snapshot = incoming.Capture()
                });
            else if (packet.kind == "tabletprobe" && packet.tabletPhase is "consumed" or "released")
                SendTabletState(peer, new EmpoweredTabletOperation
                {
                    sequence = packet.tabletSequence,
                    phase = "settled-" + packet.tabletPhase,
                    snapshot = incoming.Capture()
                });
            else if (packet.kind == "tabletprobe" && packet.tabletPhase is "reserved" or "travel")
            {
                // Storing the abandoned record makes repeated probes for this run hit the record
                // branch above and get the same answer.
                var abandoned = new EmpoweredTabletOperation
                {
                    sequence = packet.tabletSequence,
                    phase = "abandoned",
                    snapshot = incoming.Capture()
                };
                _tablets.Put(abandoned);
                SendTabletState(peer, abandoned);
            }
            return true;
        }

        /// <summary>
        /// Builds the state packet from the frozen snapshot, so the binding fields sent always
        /// agree with the snapshot bytes in the same packet.
        /// </summary>
        private void SendTabletState(
            long peer,
            EmpoweredTabletOperation operation)
        {
            EmpoweredRiftSnapshot frozen = operation.Frozen();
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
        /// Sessions that are not empowered never wait. An empowered session opens its entrance only
        /// once the host record has reached reserved or a later phase. Until then the current state
        /// is resent to the opener, asking it to reserve.
        /// </summary>
        private bool TabletReady(Session session)
        {
            if (session.Plan?.Request.Empowered == null)
                return true;
            if (_tablets?.TryGet(session.Run, out var operation) != true)
                return false;
            if (operation.phase is "reserved" or "travel" or "entered" or "settled-consumed")
                return true;
            SendTabletState(session.Opener, operation);
            _status = L.Wire("Confirming the reserved Tablet before opening the entrance.");
            return false;
        }

        /// <summary>
        /// Moves a reserved record to travel and allows travel from travel, entered or
        /// settled-consumed. A missing record or any other phase blocks travel. The store is
        /// written only on the reserved-to-travel change.
        /// </summary>
        private bool TabletTravel(Session session)
        {
            if (session.Plan?.Request.Empowered == null)
                return true;
            if (_tablets?.TryGet(session.Run, out var operation) != true)
                return false;
            if (operation.phase is "entered" or "settled-consumed")
                return true;
            if (operation.phase is not ("reserved" or "travel"))
                return false;
            if (operation.phase != "travel")
                _tablets.Put(operation.Copy("travel"));
            return true;
        }

        /// <summary>
        /// Marks a reserved or travel record entered and tells the opener, which then removes the
        /// reserved item. A record that is already settled is left alone and nothing is sent.
        /// </summary>
        private void TabletEntered(Session session)
        {
            if (session.Plan?.Request.Empowered == null ||
                _tablets?.TryGet(session.Run, out var operation) != true)
                return;
            if (operation.phase is "reserved" or "travel")
                _tablets.Put(operation = operation.Copy("entered"));
            if (operation.phase == "entered")
                SendTabletState(session.Opener, operation);
        }

        /// <summary>
        /// Only runs that were never entered are released. Offered, reserved and travel records
        /// become unused, and the opener is sent the resulting state even when the phase did not
        /// change.
        /// </summary>
        private void TabletUnused(Session session)
        {
            if (session.EverEntered ||
                _tablets?.TryGet(session.Run, out var operation) != true)
                return;
            if (operation.phase is "offered" or "reserved" or "travel")
                _tablets.Put(operation = operation.Copy("unused"));
            SendTabletState(session.Opener, operation);
        }

        /// <summary>
        /// Applies a host state to the local player's reserved Tablet. The phase change is saved in
        /// a character checkpoint before any ack is sent, so the host never settles a phase the
        /// character has not saved.
        /// </summary>
        private bool TabletClientPacket(RiftWalkPacket packet)
        {
            if (packet.kind != "tabletstate")
                return false;
            Player owner = Player.m_localPlayer;
            if (owner == null || packet.character != owner.GetPlayerID() ||
                !EmpoweredRiftSnapshot.TryRestore(packet.tablet, out EmpoweredRiftSnapshot incoming, out string why) ||
                !TabletOwner(owner, incoming) || packet.tabletSequence <= 0)
                return true;
            try
            {
                // With no active operation, a matching entry from the unresolved list is promoted.
                // It must match on sequence, binding and metadata, and on either its content hash
                // or an offered draft.
                EmpoweredTabletOperation known = ReadTabletOperation(owner);
                if (known == null && packet.tabletPhase is "entered" or "unused" or "settled-consumed" or "settled-released")
                {
                    List<EmpoweredTabletOperation> pending = TabletUnresolved(owner);
                    EmpoweredTabletOperation restore = pending.FirstOrDefault(
                        x => x.sequence == packet.tabletSequence &&
                             x.Frozen().Binding.Matches(incoming.Binding) &&
                             x.Frozen().MetadataDigest == incoming.MetadataDigest &&
                             (x.snapshot.digest == incoming.ContentHash ||
                              x.phase == "offered" &&
                              EmpoweredUberBossRules.MatchesOfferedDraft(x.Frozen(), incoming)));
                    if (restore != null)
                    {
                        // When Defer returns true, it has taken the retry callback and this pass
                        // stops. When the character cannot be saved, the packet is dropped, and
                        // the host's periodic resend gives another chance.
                        if (ServerCharacterOperations.Defer(owner, "empowered-tablet", () => TabletClientPacket(packet)) ||
                            !BankCharacterCheckpoint.CanSave(owner))
                            return true;
                        pending.Remove(restore);
                        // The dirty marker is set before the save and cleared after it. If Save
                        // throws, TabletTick sees the marker and retries the checkpoint.
                        _tabletPendingDirty = owner;
                        owner.m_customData[TabletPending] = ProtocolJson.Write(pending.ToArray());
                        owner.m_customData[TabletOperation] = ProtocolJson.Write(restore);
                        BankCharacterCheckpoint.Save(
                            owner,
                            "C:\\Users\\Mellarel\\Documents\\ValheimModding\\Beyond.worktrees\\use-your-own-branch-profile-im-not-worried\\src\\Beyond.Plugin\\Runtime\\RiftWalkService.Empowered.cs");
                        _tabletPendingDirty = null;
                        _tabletCheckpoint = owner.m_customData[TabletOperation];
                        known = restore;
                    }
                }
                if (known == null)
                {
                    // A settled state for a sequence that is already behind the local counter, and
                    // no longer pending, was retired locally. Any head record that was never saved
                    // is flushed first, then retirement is acknowledged.
                    if (packet.tabletPhase is "settled-consumed" or "settled-released" &&
                        TabletSequence(owner) >= packet.tabletSequence &&
                        !TabletUnresolved(owner).Any(
                            x => x.sequence == packet.tabletSequence &&
                                 x.Frozen().Binding.Matches(incoming.Binding)))
                    {
                        if (owner == _tabletHeadOwner && _tabletHeadPending.Length > 0)
                        {
                            if (ServerCharacterOperations.Defer(owner, "empowered-tablet", () => TabletClientPacket(packet)) ||
                                !BankCharacterCheckpoint.CanSave(owner))
                                return true;
                            BankCharacterCheckpoint.Save(
                                owner,
                                "C:\\Users\\Mellarel\\Documents\\ValheimModding\\Beyond.worktrees\\use-your-own-branch-profile-im-not-worried\\src\\Beyond.Plugin\\Runtime\\RiftWalkService.Empowered.cs");
                            _tabletHeadPending = "";
                        }
                        ServerCharacterOperations.AfterDurable(
                            () => TabletAck(packet, "retired"));
                    }
                    return true;
                }
                EmpoweredRiftSnapshot frozen = known.Frozen();
                // Before offered, the content hash must match exactly. At offered, the incoming
                // snapshot only has to match the draft under the offered-draft rule, because the
                // frozen modifiers can differ from the draft.
                if (known.sequence != packet.tabletSequence ||
                    !frozen.Binding.Matches(incoming.Binding) ||
                    frozen.MetadataDigest != incoming.MetadataDigest ||
                    known.phase != "offered" && frozen.ContentHash != incoming.ContentHash ||
                    known.phase == "offered" &&
                    !EmpoweredUberBossRules.MatchesOfferedDraft(frozen, incoming))
                    return true;
                if (ServerCharacterOperations.Defer(owner, "empowered-tablet", () => TabletClientPacket(packet)) ||
                    !BankCharacterCheckpoint.CanSave(owner))
                    return true;
                if (packet.tabletPhase == "abandoned")
                {
                    AbandonTabletAttempt(owner, known);
                    return true;
                }

                string next = known.phase;
                Inventory inventory = owner.GetInventory();
                // Only inventory items whose reservation marker names this binding's item count.
                // Every transition below needs exactly one such item.
                ItemDrop.ItemData[] reserved = inventory.GetAllItems()
                    .Where(x => x.m_customData.TryGetValue(TabletReservation, out string item)
                                && item == frozen.Binding.Item)
                    .ToArray();
                if (packet.tabletPhase == "offered" && known.phase == "offered")
                {
                    // Reserving needs one marked item with a matching fingerprint and readable
                    // modifiers. The local record then moves to reserved.
                    if (reserved.Length != 1 ||
                        TabletFingerprint(reserved[0]) != incoming.MetadataDigest ||
                        !EmpoweredTabletItem.TryCaptureModifiers(
                            reserved[0],
                            out var reservedModifiers,
                            out _,
                            capabilityRequired: false))
                        return true;
                    next = "reserved";
                }
                else if (packet.tabletPhase == "entered" &&
                         known.phase is "reserved" or "travel")
                {
                    // Consumption removes the exact reserved item inside an AllowConsumption
                    // scope. A dead player or a missing item ends handling without any change.
                    if (owner.IsDead() || reserved.Length != 1 ||
                        TabletFingerprint(reserved[0]) != incoming.MetadataDigest)
                        return true;
                    bool removed;
                    try
                    {
                        using (EmpoweredTabletLocks.AllowConsumption(reserved[0]))
                            removed = inventory.RemoveItem(reserved[0]);
                    }
                    catch (Exception error)
                    {
                        // When removal throws but the item is already gone, the removal counts as
                        // done. While the item is still present, the error goes to the outer
                        // catch, which keeps the reservation.
                        if (inventory.ContainsItem(reserved[0]))
                            throw;
                        removed = true;
                        _log.LogWarning(
                            "Exact Tablet removal completed before an inventory observer failed; native result checkpoint follows: " +
                            error.GetBaseException().Message);
                    }
                    if (!removed)
                        return true;
                    next = "consumed";
                }
                else if (packet.tabletPhase == "unused" &&
                         known.phase is "offered" or "reserved" or "travel")
                {
                    if (reserved.Length != 1 ||
                        TabletFingerprint(reserved[0]) != incoming.MetadataDigest)
                        return true;
                    // Releasing only clears the reservation marker, so the item stays in the
                    // inventory and can be used normally.
                    reserved[0].m_customData.Remove(TabletReservation);
                    next = "released";
                }
                else if (packet.tabletPhase is "settled-consumed" or "settled-released")
                {
                    // A settled state must name the local phase: local "consumed" accepts only
                    // "settled-consumed".
                    if (packet.tabletPhase != "settled-" + known.phase)
                        return true;
                    _tabletHeadOwner = owner;
                    // The head record is "sequence:item:phase" using the higher sequence. For
                    // example, known sequence 7 with a local counter of 9 gives
                    // "9:<item>:consumed".
                    _tabletHeadPending = Math.Max(
                        known.sequence,
                        TabletSequence(owner)).ToString(CultureInfo.InvariantCulture) +
                        ":" + frozen.Binding.Item + ":" + known.phase;
                    owner.m_customData[TabletHead] = _tabletHeadPending;
                    owner.m_customData.Remove(TabletOperation);
                    BankCharacterCheckpoint.Save(
                        owner,
                        "C:\\Users\\Mellarel\\Documents\\ValheimModding\\Beyond.worktrees\\use-your-own-branch-profile-im-not-worried\\src\\Beyond.Plugin\\Runtime\\RiftWalkService.Empowered.cs");
                    _tabletCheckpoint = "";
                    _tabletHeadPending = "";
                    ServerCharacterOperations.AfterDurable(
                        () => TabletAck(packet, "retired"));
                    return true;
                }
                // The snapshot is rewritten with the new phase and saved when it differs from
                // either the stored value or the last saved checkpoint. A combination not handled
                // above keeps the old phase and sends no ack.
                string updated = ProtocolJson.Write(known.Copy(next, incoming));
                if (updated != owner.m_customData[TabletOperation] ||
                    _tabletCheckpoint != updated)
                {
                    owner.m_customData[TabletOperation] = updated;
                    BankCharacterCheckpoint.Save(
                        owner,
                        "C:\\Users\\Mellarel\\Documents\\ValheimModding\\Beyond.worktrees\\use-your-own-branch-profile-im-not-worried\\src\\Beyond.Plugin\\Runtime\\RiftWalkService.Empowered.cs");
                    _tabletCheckpoint = updated;
                }
                if (next is "reserved" or "consumed" or "released")
                    ServerCharacterOperations.AfterDurable(
                        () => TabletAck(packet, next));
            }
            catch (Exception error)
            {
                // Any failure leaves the reservation and the stored operation as they were. The
                // next host state or probe retries.
                _log.LogWarning("Exact Tablet reservation retained; no replacement item was consumed: " + error.GetBaseException().Message);
            }
            return true;
        }

        /// <summary>
        /// Echoes the host's own snapshot bytes and sequence, so the host can match the ack to its
        /// record by content hash.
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
        /// Returns up to four host records per call, starting at a rotating cursor. With six
        /// records and cursor 4 it returns indices 4, 5, 0, 1, and the cursor becomes (4+4)%6 = 2.
        /// </summary>
        private EmpoweredTabletOperation[] NextTabletHostStates()
        {
            EmpoweredTabletOperation[] all = _tablets.Operations.ToArray();
            if (all.Length == 0) return all;
            var selected = new EmpoweredTabletOperation[Math.Min(4, all.Length)];
            for (int i = 0; i < selected.Length; i++)
                selected[i] = all[(_tabletHostCursor + i) % all.Length];
            _tabletHostCursor = (_tabletHostCursor + selected.Length) % all.Length;
            return selected;
        }

        private void TabletTick()
        {
            // Item hooks are reassigned on every tick before the throttle. The heavier work below
            // runs at most once every 2 seconds.
            EmpoweredTabletItem.Tick();
            EmpoweredTabletItem.Open = RequestTablet;
            EmpoweredTabletItem.IsReserved = item =>
                item.m_customData.ContainsKey(TabletReservation);
            if (Now < _nextTablet) return;
            _nextTablet = Now + 2.0;

            Player owner = Player.m_localPlayer;
            if (owner != null)
            try
            {
                EmpoweredTabletOperation active = ReadTabletOperation(owner);
                // Retries a pending-list save that failed inside TabletClientPacket.
                if (_tabletPendingDirty == owner && BankCharacterCheckpoint.CanSave(owner) &&
                    !ServerCharacterOperations.Defer(owner, "empowered-tablet", TabletTick))
                {
                    BankCharacterCheckpoint.Save(
                        owner,
                        "C:\\Users\\Mellarel\\Documents\\ValheimModding\\Beyond.worktrees\\use-your-own-branch-profile-im-not-worried\\src\\Beyond.Plugin\\Runtime\\RiftWalkService.Empowered.cs");
                    _tabletPendingDirty = null;
                }
                // An active operation no longer owned by this character is abandoned rather than
                // probed.
                if (active != null && !TabletOwner(owner, active.Frozen()))
                {
                    AbandonTabletAttempt(owner, active);
                    active = null;
                }
                if (active != null && TabletOwner(owner, active.Frozen()))
                {
                    string checkpoint = owner.m_customData[TabletOperation];
                    // A probe is sent only once the stored operation matches the last saved
                    // checkpoint, so the host sees only phases that are already saved.
                    if (_tabletCheckpoint != checkpoint &&
                        BankCharacterCheckpoint.CanSave(owner) &&
                        !ServerCharacterOperations.Defer(owner, "empowered-tablet", TabletTick))
                    {
                        BankCharacterCheckpoint.Save(
                            owner,
                            "C:\\Users\\Mellarel\\Documents\\ValheimModding\\Beyond.worktrees\\use-your-own-branch-profile-im-not-worried\\src\\Beyond.Plugin\\Runtime\\RiftWalkService.Empowered.cs");
                        _tabletCheckpoint = checkpoint;
                    }
                    if (_tabletCheckpoint == checkpoint)
                        Request(new RiftWalkPacket
                        {
                            kind = "tabletprobe",
                            tablet = active.snapshot,
                            tabletSequence = active.sequence,
                            tabletPhase = active.phase
                        });
                }
                EmpoweredTabletOperation[] pending = TabletUnresolved(owner)
                    .Where(x => TabletOwner(owner, x.Frozen())).ToArray();
                // Up to four unresolved entries are probed per tick. With three pending and cursor
                // 0, entries 0, 1 and 2 are sent and the cursor becomes (0+4)%3 = 1.
                for (int i = 0; i < Math.Min(4, pending.Length); i++)
                {
                    EmpoweredTabletOperation operation = pending[
                        (_tabletPendingCursor + i) % pending.Length];
                    Request(new RiftWalkPacket
                    {
                        kind = "tabletprobe",
                        tablet = operation.snapshot,
                        tabletSequence = operation.sequence,
                        tabletPhase = operation.phase
                    });
                }
                if (pending.Length > 0)
                    _tabletPendingCursor = (_tabletPendingCursor + 4) % pending.Length;
            }
            catch (Exception error)
            {
                _log.LogWarning("Tablet settlement remains isolated from ordinary play: " + error.GetBaseException().Message);
            }
            // On the server, each selected record is sent to every peer, plus the local UID, whose
            // character owns it. A lost state packet is therefore repeated on a later tick.
            if (ZNet.instance.IsServer() && _tablets != null)
                foreach (EmpoweredTabletOperation operation in NextTabletHostStates())
                    foreach (long peer in ZNet.instance.GetPeers().Select(x => x.m_uid)
                        .Concat(new[] { ZNet.GetUID() }))
                        if (PlayerFor(peer, out long character, out _, out _) &&
                            character == operation.snapshot.owner)
                            SendTabletState(peer, operation);
        }

        /// <summary>
        /// Rejects counts outside 0 to MaximumTabletChestItems, and prepares chest support only
        /// when at least one extra chest is needed and it is not ready yet.
        /// </summary>
        private static void PrepareTabletChestSupport(
            int extraChests)
        {
            if (extraChests < 0 || extraChests > MaximumTabletChestItems)
                throw new InvalidOperationException("Tablet treasure count exceeds its supported allocation bound.");
            if (extraChests > 0 && !EmpoweredTabletChest.Ready)
                EmpoweredTabletChest.Prepare();
        }

        /// <summary>
        /// Gives out the room's combat journal only for an empowered session whose live, unretired
        /// room can still append, matches the descriptor hash, and was frozen from the same
        /// empowered request.
        /// </summary>
        private bool TryTabletChestJournal(
            Session session,
            EndlessRiftStreamRoom descriptor,
            out RiftCombatJournal journal)
        {
            journal = null;
            if (session.Plan?.Request.Empowered == null ||
                !_streamCombats.TryGetValue(session.Run, out StreamCombatState state) ||
                !state.Rooms.TryGetValue(descriptor.Id, out StreamRoomCombat room) ||
                room.Retired || !room.Journal.CanAppend ||
                room.Descriptor.ContentHash != descriptor.ContentHash ||
                room.Frozen.Layout.Request.Empowered?.ContentHash !=
                    session.Plan.Request.Empowered.ContentHash)
                return false;
            journal = room.Journal;
            return true;
        }
    }
}
