/*
 * Keeps one marketplace account record per character in the player's custom data under Key, next
 * to evidence files in the character folder, and moves an operation through begin, ticket binding,
 * applied or unused checkpoint, service confirmation and retirement. The custom-data slot holds
 * one of three encodings (a receipt head, a fence, or a rejected fence), and Reconcile compares it
 * with the intent, binding, result and completion files to name a phase, answering Ambiguous when
 * they disagree. Apply and PersistRaw commit the character save after writing the slot. The static
 * awaiting and durable fields record which owner still waits for its after-durable callback and
 * which raw value is known to be saved. Public steps first check the actor, account epoch,
 * blocking operations, legacy records and replay order; several wrap their work in an action that
 * ServerCharacterOperations.Defer may queue, and run it inline when Defer returns false.
 */
using System;
using System.Globalization;
using System.IO;
using Beyond.Core;
using HarmonyLib;
using Newtonsoft.Json;
using Steamworks;
using UnityEngine;

namespace Beyond.Plugin.Integration;

internal static class MarketplaceAccountLedger
{
    /// <summary>
    /// The one custom-data slot for this ledger; ReadHead, ReadFence and ReadRejected tell its
    /// three encodings apart by trying the fence and rejected decoders first.
    /// </summary>
    internal const string Key = "mellarel.beyond.market.v2";
    /// <summary>
    /// True while Apply or PersistRaw is writing the slot and committing; both clear it in their
    /// finally blocks and again in the after-durable callback, so it only covers the synchronous
    /// part of a write.
    /// </summary>
    static bool _mutating;
    /// <summary>
    /// Set by Await just before a commit and cleared by ClearAwaiting once the after-durable
    /// callback has verified the saved value, or by NativeLoaded for the same owner. While it
    /// points at a player, RequireSaveReady and BindTicket refuse that player and Reconcile reports
    /// AwaitingDurable.
    /// </summary>
    static Player _awaitingOwner;
    /// <summary>
    /// Owner of _durableRaw, the last raw slot value known to be on disk; it is set by
    /// NativeLoaded, RecordDurable and the ObserveCompletion snapshot callback, and read by
    /// EnsureCompletion and RequireDurableProof.
    /// </summary>
    static Player _durableOwner;
    /// <summary>
    /// _durableRaw is null when the loaded character had no value under Key; _awaitingOperation is
    /// reset to an empty string, never to null, so ClearAwaiting compares plain strings.
    /// </summary>
    static string _durableRaw, _awaitingOperation = "";
    /// <summary>
    /// True during a synchronous write or while the local player still awaits a durable callback;
    /// the Unity object conversion means a destroyed awaiting player no longer counts.
    /// </summary>
    internal static bool Mutating =>
        _mutating || (_awaitingOwner && ReferenceEquals(_awaitingOwner, Player.m_localPlayer));
    /// <summary>
    /// Called with a freshly loaded native character; it records the loaded slot value as the
    /// durable baseline for later completion and proof checks.
    /// </summary>
    internal static void NativeLoaded(Player owner)
    {
        // A new native charlist load supersedes any older in-memory save result.
        if (ReferenceEquals(_awaitingOwner, owner)) { _awaitingOwner = null; _awaitingOperation = ""; }
        _durableOwner = owner;
        _durableRaw = owner.m_customData.TryGetValue(Key, out var raw) ? raw : null;
    }
    /// <summary>
    /// Records a new intent file only; the custom-data slot is not touched here. The checks run in
    /// order: actor and authority, account epoch, idle operations, settled legacy records, then the
    /// completion identity.
    /// </summary>
    internal static void Begin(Player owner, MarketplaceAccountIntent intent)
    {
        RequireOwner(owner, intent.Scope);
        RequireEffectEpoch(owner, intent);
        RequireMutationReady(owner);
        RequireLegacySettled(owner);
        RequireCompletionIdentity(owner, intent.Scope);
        // Any unretired head blocks, and so does any record of the same operation id, even a
        // retired one. Example: a retired head for operation A refuses a new intent A, so a
        // settled id cannot be started again.
        var head = ReadHead(owner);
        if ((head != null && (!head.Retired || head.Intent.OperationId == intent.OperationId)) ||
            ReadFence(owner)?.OperationId == intent.OperationId ||
            ReadRejected(owner)?.OperationId == intent.OperationId)
            throw new InvalidOperationException("Reconcile the earlier account marketplace operation first.");
        // Refuses an intent that is not later than the floor derived from the head, the fence and
        // the rejected fence, so a restored older preparation cannot be run again.
        RequireReplayLater(owner, intent);
        // The live inventory and bank snapshot must still equal the one the intent was built from.
        if (!MarketplaceLedger.Capture(owner).Matches(intent.Before))
            throw new InvalidOperationException("The selected inventory or bank changed. Review the trade again.");
        MarketplaceAccountLedgerFiles.Begin(Folder(owner), intent);
    }
    /// <summary>
    /// Attaches a service ticket binding to the prepared intent on disk. Unlike Begin, it checks
    /// only pending saves and writes, not the account epoch, blocking operations or legacy records.
    /// </summary>
    internal static void BindTicket(Player owner, MarketplaceAccountIntent intent, MarketplaceAccountBinding binding)
    {
        RequireOwner(owner, intent.Scope);
        if (_mutating || MarketplaceLedger.Mutating || ReferenceEquals(_awaitingOwner, owner))
            throw new InvalidOperationException("The account marketplace native save is still pending.");
        RequireCompletionIdentity(owner, intent.Scope);
        // Here only an unretired head blocks; fence and rejected records still block by matching
        // operation id.
        var head = ReadHead(owner);
        if ((head != null && !head.Retired) ||
            ReadFence(owner)?.OperationId == intent.OperationId ||
            ReadRejected(owner)?.OperationId == intent.OperationId)
            throw new InvalidOperationException("The earlier account marketplace native result needs reconciliation.");
        // The replay floor check here also covers the binding, so a ticket older than the floor is
        // refused.
        RequireReplayLater(owner, intent, binding);
        MarketplaceAccountLedgerFiles.Bind(Folder(owner), intent, binding);
    }
    /// <summary>
    /// Classifies the current operation from the slot and the files without changing the slot,
    /// except that a retired head is compacted into a fence. Rejected fences are checked first,
    /// then fences, then receipt heads. Output parameters may be filled even when Ambiguous is
    /// returned.
    /// </summary>
    internal static MarketplaceAccountPhase Reconcile(Player owner, MarketplaceAccountScope scope,
        out MarketplaceAccountIntent intent, out MarketplaceAccountBinding binding, out MarketplaceAccountProof proof)
    {
        intent = null; binding = null; proof = null;
        // allowAwaiting lets the actor check pass for an owner whose commit is still pending, so
        // this case reaches the AwaitingDurable answer below instead of throwing.
        RequireOwner(owner, scope, false, true);
        if (ReferenceEquals(_awaitingOwner, owner)) return MarketplaceAccountPhase.AwaitingDurable;
        try
        {
            string folder = Folder(owner);
            // Any file the ledger files helper reports as unknown evidence makes the state
            // unclassifiable.
            if (MarketplaceAccountLedgerFiles.HasUnknownEvidence(folder))
                return MarketplaceAccountPhase.Ambiguous;
            // May retire a completion file already covered by the durable raw value. It throws
            // InvalidDataException when a completion matches no native proof, and that type is not
            // one of the exceptions caught at the end of this method.
            var completion = EnsureCompletion(owner);
            var head = ReadHead(owner);
            var disk = MarketplaceAccountLedgerFiles.ReadIntent(folder);
            var diskBinding = MarketplaceAccountLedgerFiles.ReadBinding(folder);
            var diskReceipt = MarketplaceAccountLedgerFiles.ReadResult(folder);
            var rejected = ReadRejected(owner);
            // A rejected fence in the slot means the prepared operation was refused before it was
            // bound.
            if (rejected != null)
            {
                // The intent file still carries the rejected operation id, so the files are
                // retired to match the slot.
                if (disk?.OperationId == rejected.OperationId)
                {
                    MarketplaceAccountLedgerFiles.RetireRejected(folder, rejected);
                    return MarketplaceAccountPhase.Retired;
                }
                // With a rejected fence, a result file, a binding not matching the intent file, or
                // an intent for another identity cannot be explained.
                if (diskReceipt != null || (diskBinding != null &&
                        (disk == null || diskBinding.OperationId != disk.OperationId)) ||
                    (disk != null && !disk.Scope.MatchesIdentity(scope)))
                    return MarketplaceAccountPhase.Ambiguous;
                if (disk != null &&
                    !MarketplaceAccountReplay.Allows(rejected.Floor, disk, diskBinding))
                    return MarketplaceAccountPhase.Ambiguous;
                intent = disk; binding = diskBinding;
                // No intent file gives Retired when the rejected fence belongs to this scope and
                // None otherwise; an intent without a binding is UnusedPrepared and one with a
                // binding is Bound.
                return disk == null ? rejected.Scope.MatchesIdentity(scope)
                        ? MarketplaceAccountPhase.Retired
                        : MarketplaceAccountPhase.None
                    : diskBinding == null
                        ? MarketplaceAccountPhase.UnusedPrepared
                        : MarketplaceAccountPhase.Bound;
            }
            // A fence in the slot is a compacted, retired, acknowledged result; files naming its
            // operation id are leftovers and are retired.
            var fence = ReadFence(owner);
            if (fence != null)
            {
                if (disk?.OperationId == fence.OperationId ||
                    diskBinding?.OperationId == fence.OperationId ||
                    diskReceipt?.Intent.OperationId == fence.OperationId)
                {
                    MarketplaceAccountLedgerFiles.Retire(folder, fence);
                    return MarketplaceAccountPhase.Retired;
                }
                if (diskReceipt != null || (diskBinding != null &&
                        (disk == null || diskBinding.OperationId != disk.OperationId)) ||
                    (disk != null && !disk.Scope.MatchesIdentity(scope)))
                    return MarketplaceAccountPhase.Ambiguous;
                // A newer prepared intent must still be later than the floor taken from the fence
                // alone.
                if (disk != null &&
                    !MarketplaceAccountReplay.Allows(MarketplaceAccountReplay.Floor(null, fence, null),
                        disk, diskBinding))
                    return MarketplaceAccountPhase.Ambiguous;
                intent = disk; binding = diskBinding;
                return disk == null ? fence.Scope.MatchesIdentity(scope)
                        ? MarketplaceAccountPhase.Retired
                        : MarketplaceAccountPhase.None
                    : diskBinding == null
                        ? MarketplaceAccountPhase.UnusedPrepared
                        : MarketplaceAccountPhase.Bound;
            }
            // No fence of either kind is in the slot: an intent file for another identity, or a
            // binding without a matching intent, cannot be classified.
            if ((disk != null && !disk.Scope.MatchesIdentity(scope)) ||
                (diskBinding != null && (disk == null || diskBinding.OperationId != disk.OperationId)))
                return MarketplaceAccountPhase.Ambiguous;
            // Either no head exists, or the head is retired and a differing intent file is on
            // disk; in both cases the files describe a fresh preparation, not the head.
            if (head == null || (head.Retired && disk != null && !disk.Matches(head.Intent)))
            {
                // A result file, or a binding without an intent, makes no sense without an active
                // head.
                if (diskReceipt != null || (disk == null && diskBinding != null))
                    return MarketplaceAccountPhase.Ambiguous;
                if (disk != null &&
                    !MarketplaceAccountReplay.Allows(MarketplaceAccountReplay.Floor(head, null, null),
                        disk, diskBinding))
                    return MarketplaceAccountPhase.Ambiguous;
                intent = disk; binding = diskBinding;
                // Example: retired head for operation A and an intent file for A whose content
                // differs (it failed Matches above) is a conflict, so it is Ambiguous rather than
                // a fresh preparation.
                if (head != null && disk?.OperationId == head.Intent.OperationId)
                    return MarketplaceAccountPhase.Ambiguous;
                return disk == null ? MarketplaceAccountPhase.None :
                    diskBinding == null ? MarketplaceAccountPhase.UnusedPrepared : MarketplaceAccountPhase.Bound;
            }
            // A head for another identity is harmless only once it is retired and no files remain.
            if (!head.Intent.Scope.MatchesIdentity(scope))
                return head.Retired && disk == null && diskBinding == null && diskReceipt == null
                    ? MarketplaceAccountPhase.None
                    : MarketplaceAccountPhase.Ambiguous;
            // The head is now the authority, so its intent, binding and proof are returned even if
            // the checks below make the answer Ambiguous.
            intent = head.Intent;
            binding = head.Binding;
            proof = head.Proof;
            // Every file present must agree with the head. A result file must be an
            // unacknowledged, unretired copy with the same intent, binding and checkpoint hash,
            // since files are written before the slot is acknowledged.
            if ((disk != null && !disk.Matches(head.Intent)) ||
                (diskBinding != null && (head.Binding == null || !head.Binding.Matches(diskBinding))) ||
                (diskReceipt != null && (diskReceipt.ServiceAcknowledged || diskReceipt.Retired ||
                    !diskReceipt.Intent.Matches(head.Intent) ||
                    diskReceipt.Binding?.Matches(head.Binding) != true ||
                    diskReceipt.Proof?.CheckpointHash != head.Proof?.CheckpointHash)))
                return MarketplaceAccountPhase.Ambiguous;
            // A committed head must carry both proof and binding, and the native save must be
            // checkpointed.
            if (head.Proof == null || head.Binding == null || !CharacterSave.Checkpointed)
                return MarketplaceAccountPhase.Ambiguous;
            if (head.Retired)
            {
                // A retired head is compacted into a fence with an empty callback. When server
                // operations are required the compaction goes through Defer or runs inline, so
                // Retiring is reported; otherwise StageRetirement ran synchronously.
                CompactRetired(owner, head, Game.instance?.GetPlayerProfile(), ZNet.instance.GetWorldUID(), () => { });
                return ServerCharacterOperations.Required
                    ? MarketplaceAccountPhase.Retiring
                    : MarketplaceAccountPhase.Retired;
            }
            // Completed when the head itself is acknowledged or a completion file pairs with it;
            // otherwise the result is saved but not yet confirmed by the service.
            return head.ServiceAcknowledged || completion?.Pairs(head) == true
                ? MarketplaceAccountPhase.Completed
                : MarketplaceAccountPhase.Committed;
        }
        catch (IOException) { return MarketplaceAccountPhase.Ambiguous; }
        catch (ArgumentException) { return MarketplaceAccountPhase.Ambiguous; }
        catch (JsonException) { return MarketplaceAccountPhase.Ambiguous; }
        catch (OverflowException) { return MarketplaceAccountPhase.Ambiguous; }
    }
    /// <summary>
    /// Runs the caller's mutation inside a guarded native save: it writes a pending receipt,
    /// mutates, verifies the before and after snapshots, writes the result file, writes the receipt
    /// with proof, commits, and calls afterDurable once the save is confirmed. Refusals before the
    /// mutation go to refused after a durable point rather than throwing.
    /// </summary>
    internal static void Apply(Player owner, MarketplaceAccountIntent intent, Action mutation,
        Func<MarketplaceNativeSnapshot, MarketplaceNativeSnapshot, bool> verify,
        Action<MarketplaceAccountProof> afterDurable, Func<bool> operationCurrent = null, Action refused = null)
    {
        if (mutation == null || verify == null || afterDurable == null) throw new ArgumentNullException(nameof(mutation));
        // An intent with no effect has nothing to mutate; CheckpointUnused records it instead.
        if (intent.Effect == MarketplaceAccountEffect.None)
            throw new InvalidOperationException("Server-only cancellation uses an unused checkpoint.");
        RequireOwner(owner, intent.Scope);
        RequireEffectEpoch(owner, intent);
        // Profile and world are captured now so RequireContext can detect a character or world
        // switch before a deferred effect runs or completes.
        var profile = Game.instance?.GetPlayerProfile();
        var world = ZNet.instance.GetWorldUID();
        Action effect = () =>
        {
            RequireContext(owner, intent.Scope, profile, world);
            // The caller can cancel a deferred effect; a cancelled effect is refused, not thrown.
            if (operationCurrent != null && !operationCurrent())
            {
                Refuse(refused);
                return;
            }
            // Only InvalidOperationException readiness failures become a refusal; the
            // InvalidDataException from RequireUnusedBinding below still propagates.
            try
            {
                RequireMutationReady(owner);
                RequireLegacySettled(owner);
                RequireEffectEpoch(owner, intent);
            }
            catch (InvalidOperationException) { Refuse(refused); return; }
            var binding = RequireUnusedBinding(owner, intent);
            var before = MarketplaceLedger.Capture(owner);
            if (!before.Matches(intent.Before)) { Refuse(refused); return; }
            // The pending receipt has no proof, so a save taken during or after a failed mutation
            // records that an attempt was in progress.
            string pending = MarketplaceAccountLedgerCodec.Encode(
                new MarketplaceAccountReceipt(intent, binding, null, false, false));
            bool durable = false;
            _mutating = true;
            try
            {
                owner.m_customData[Key] = pending;
                // The mutation runs while the pending receipt is in the slot and _mutating is set.
                mutation();
                RequireContext(owner, intent.Scope, profile, world);
                var after = MarketplaceLedger.Capture(owner);
                var proof = new MarketplaceAccountProof(intent, binding, before, after, false);
                // The proof is built before verification but is only stored once verify accepts
                // the snapshots.
                if (!verify(before, after))
                    throw new InvalidDataException("Account marketplace native result changed unexpectedly; property and evidence retained.");
                RequireContext(owner, intent.Scope, profile, world);
                var receipt = new MarketplaceAccountReceipt(intent, binding, proof, false, false);
                // The result file is written before the slot changes, which is why Reconcile
                // accepts an unacknowledged result file that matches the head.
                MarketplaceAccountLedgerFiles.Result(Folder(owner), receipt);
                string raw = MarketplaceAccountLedgerCodec.Encode(receipt);
                owner.m_customData[Key] = raw;
                // Await runs before Commit so that Mutating and RequireSaveReady already block
                // this owner if the commit returns before its durable callback.
                Await(owner, intent.OperationId);
                CharacterSave.Commit(owner);
                durable = true;
                // The callback rechecks that the exact raw value is visible and checkpointed, then
                // clears the awaiting state, records the durable baseline and notifies the caller.
                ServerCharacterOperations.AfterDurable(() =>
                {
                    VerifyDurable(owner, intent.Scope, profile, world, raw);
                    ClearAwaiting(owner, intent.OperationId);
                    _mutating = false;
                    RecordDurable(owner, raw);
                    Notify(() => afterDurable(proof));
                });
            }
            catch
            {
                // A failure before the commit leaves the pending receipt in the slot, not the
                // older value, so the interrupted attempt stays visible to Reconcile.
                if (!durable) owner.m_customData[Key] = pending;
                throw;
            }
            finally { _mutating = false; }
        };
        // Defer returns false when it does not take the work, and the effect then runs immediately
        // on this call.
        if (!ServerCharacterOperations.Defer(owner, "account-marketplace-native-effect", effect)) effect();
    }
    /// <summary>
    /// Records that a bound ticket was consumed without any inventory change: the proof has equal
    /// before and after snapshots and the unused flag set.
    /// </summary>
    internal static void CheckpointUnused(Player owner, MarketplaceAccountIntent intent,
        Action<MarketplaceAccountProof> afterDurable)
    {
        if (afterDurable == null) throw new ArgumentNullException(nameof(afterDurable));
        RequireOwner(owner, intent.Scope);
        var profile = Game.instance?.GetPlayerProfile();
        var world = ZNet.instance.GetWorldUID();
        Action checkpoint = () =>
        {
            RequireContext(owner, intent.Scope, profile, world);
            RequireMutationReady(owner);
            var head = ReadHead(owner);
            // A repeat call for an unused checkpoint already at the head only notifies again,
            // provided the save is checkpointed.
            if (head != null && !head.Retired && head.Intent.Matches(intent) && head.Proof?.Unused == true)
            {
                if (!CharacterSave.Checkpointed)
                    throw new InvalidOperationException("The unused account checkpoint is not durable.");
                var proof = head.Proof;
                ServerCharacterOperations.AfterDurable(() =>
                {
                    RequireContext(owner, intent.Scope, profile, world);
                    Notify(() => afterDurable(proof));
                });
                return;
            }
            var binding = RequireUnusedBinding(owner, intent);
            var before = MarketplaceLedger.Capture(owner);
            var unusedProof = new MarketplaceAccountProof(intent, binding, before, before, true);
            var unused = new MarketplaceAccountReceipt(intent, binding, unusedProof, false, false);
            // As in Apply, the result file is written before the slot is persisted.
            MarketplaceAccountLedgerFiles.Result(Folder(owner), unused);
            Persist(owner, unused, profile, world, () => afterDurable(unusedProof));
        };
        if (!ServerCharacterOperations.Defer(owner, "account-marketplace-unused-checkpoint", checkpoint)) checkpoint();
    }
    /// <summary>
    /// Records that the service acknowledged a saved result. Without required server operations it
    /// writes a completion file and leaves the slot unchanged; otherwise it persists an
    /// acknowledged receipt into the slot through a deferred action.
    /// </summary>
    internal static void ConfirmService(Player owner, MarketplaceAccountProof proof,
        MarketplaceAccountAcknowledgement acknowledgement, Action afterDurable)
    {
        RequireAcknowledgement(proof, acknowledgement, afterDurable);
        RequireOwner(owner, proof.Intent.Scope);
        var profile = Game.instance?.GetPlayerProfile();
        var world = ZNet.instance.GetWorldUID();
        if (!ServerCharacterOperations.Required)
        {
            RequireContext(owner, proof.Intent.Scope, profile, world);
            RequireSaveReady(owner);
            // Run for its side effects: a covered completion is retired and an orphaned one throws
            // before anything is written.
            EnsureCompletion(owner);
            var fence = ReadFence(owner);
            var fenced = new MarketplaceAccountReceipt(proof.Intent, proof.Binding, proof,
                true, true);
            // A fence already built from this proof means the acknowledgement and retirement are
            // both done, so the caller is only notified.
            if (fence != null && fence.Matches(fenced))
            {
                Notify(afterDurable);
                return;
            }
            // The proof must match both the live head and the last raw value known to be saved.
            var native = RequireDurableProof(owner, proof);
            var completion = new MarketplaceAccountCompletion(new MarketplaceAccountReceipt(
                proof.Intent, proof.Binding, proof, true, false));
            // The completion carries acknowledged true and retired false; ObserveCompletion
            // retires the file once a native save contains a value that covers it.
            MarketplaceAccountLedgerFiles.Completion(Folder(owner), completion, native);
            ObserveCompletion(owner, profile, world);
            Notify(afterDurable);
        }
        else
        {
            Action acknowledge = () =>
            {
                RequireContext(owner, proof.Intent.Scope, profile, world);
                RequireSaveReady(owner);
                var fence = ReadFence(owner);
                var fenced = new MarketplaceAccountReceipt(proof.Intent, proof.Binding, proof,
                    true, true);
                if (fence != null && fence.Matches(fenced))
                {
                    ServerCharacterOperations.AfterDurable(() =>
                    {
                        RequireContext(owner, proof.Intent.Scope, profile, world);
                        Notify(afterDurable);
                    });
                    return;
                }
                // An already acknowledged head makes a repeat call idempotent; the notification
                // still waits for a durable point.
                if (RequireProof(owner, proof).ServiceAcknowledged)
                {
                    ServerCharacterOperations.AfterDurable(() =>
                    {
                        RequireContext(owner, proof.Intent.Scope, profile, world);
                        Notify(afterDurable);
                    });
                    return;
                }
                Persist(owner, new MarketplaceAccountReceipt(proof.Intent, proof.Binding, proof, true, false),
                    profile, world, afterDurable);
            };
            if (!ServerCharacterOperations.Defer(owner, "account-marketplace-service-acknowledgement", acknowledge))
                acknowledge();
        }
    }
    /// <summary>
    /// Retires an acknowledged result: without required server operations via StageRetirement,
    /// otherwise by persisting a fence built from the proof and then retiring the files.
    /// </summary>
    internal static void ConfirmRetired(Player owner, MarketplaceAccountProof proof,
        MarketplaceAccountAcknowledgement acknowledgement, Action completed)
    {
        RequireAcknowledgement(proof, acknowledgement, completed);
        RequireOwner(owner, proof.Intent.Scope);
        var profile = Game.instance?.GetPlayerProfile();
        var world = ZNet.instance.GetWorldUID();
        if (!ServerCharacterOperations.Required)
        {
            RequireContext(owner, proof.Intent.Scope, profile, world);
            RequireSaveReady(owner);
            var completion = EnsureCompletion(owner);
            var fence = ReadFence(owner);
            var fenced = new MarketplaceAccountReceipt(proof.Intent, proof.Binding, proof,
                true, true);
            // An existing matching fence means only the file cleanup and notification remain.
            if (fence != null && fence.Matches(fenced))
            {
                MarketplaceAccountLedgerFiles.Retire(Folder(owner), fence);
                Notify(completed);
                return;
            }
            var native = RequireDurableProof(owner, proof);
            // Acknowledgement may live in the head itself or only in a completion file from
            // ConfirmService's non-server path.
            if (!native.ServiceAcknowledged &&
                completion?.Pairs(native) != true)
                throw new InvalidDataException("Account retirement requires its exact durable service acknowledgement.");
            StageRetirement(owner, native, profile, world, completed);
        }
        else
        {
            Action retire = () =>
            {
                RequireContext(owner, proof.Intent.Scope, profile, world);
                RequireSaveReady(owner);
                var existing = ReadFence(owner);
                var fenced = new MarketplaceAccountReceipt(proof.Intent, proof.Binding, proof,
                    true, true);
                if (existing != null && existing.Matches(fenced))
                {
                    MarketplaceAccountLedgerFiles.Retire(Folder(owner), existing);
                    ServerCharacterOperations.AfterDurable(() =>
                    {
                        RequireContext(owner, proof.Intent.Scope, profile, world);
                        Notify(completed);
                    });
                    return;
                }
                // In the server path acknowledgement has to be in the head, because ConfirmService
                // persisted it there.
                if (!RequireProof(owner, proof).ServiceAcknowledged)
                    throw new InvalidDataException("Account retirement requires its durable service acknowledgement.");
                var fence = new MarketplaceAccountFence(new MarketplaceAccountReceipt(
                    proof.Intent, proof.Binding, proof, true, true));
                PersistRaw(owner, proof.Intent.Scope, proof.Intent.OperationId,
                    MarketplaceAccountLedgerCodec.Encode(fence), profile, world,
                    () =>
                    {
                        // Files are retired only after the fence is durable, so a crash in between
                        // leaves files that Reconcile retires when it sees the fence.
                        MarketplaceAccountLedgerFiles.Retire(Folder(owner), fence);
                        Notify(completed);
                    });
            };
            if (!ServerCharacterOperations.Defer(owner, "account-marketplace-retirement", retire))
                retire();
        }
    }
    /// <summary>
    /// Turns a prepared but unbound intent into a rejected fence in the slot, carrying the current
    /// replay floor, then retires the files.
    /// </summary>
    internal static void RejectUnbound(Player owner, MarketplaceAccountIntent intent, Action afterDurable)
    {
        if (afterDurable == null) throw new ArgumentNullException(nameof(afterDurable));
        RequireOwner(owner, intent.Scope);
        var profile = Game.instance?.GetPlayerProfile();
        var world = ZNet.instance.GetWorldUID();
        Action reject = () =>
        {
            RequireContext(owner, intent.Scope, profile, world);
            RequireSaveReady(owner);
            string folder = Folder(owner);
            var rejected = ReadRejected(owner);
            // A repeat call whose rejected fence already matches only retires files and notifies.
            if (rejected != null && rejected.Matches(intent))
            {
                MarketplaceAccountLedgerFiles.RetireRejected(folder, rejected);
                ServerCharacterOperations.AfterDurable(() =>
                {
                    RequireContext(owner, intent.Scope, profile, world);
                    Notify(afterDurable);
                });
                return;
            }
            var head = ReadHead(owner);
            var fence = ReadFence(owner);
            // Only an intent file matching exactly, with no binding or result file and no unknown
            // evidence, may be rejected; an active head, or any head or fence for the same
            // operation id, also refuses.
            if (MarketplaceAccountLedgerFiles.HasUnknownEvidence(folder) ||
                MarketplaceAccountLedgerFiles.ReadIntent(folder)?.Matches(intent) != true ||
                MarketplaceAccountLedgerFiles.ReadBinding(folder) != null ||
                MarketplaceAccountLedgerFiles.ReadResult(folder) != null ||
                (head != null && (!head.Retired || head.Intent.OperationId == intent.OperationId)) ||
                fence?.OperationId == intent.OperationId)
                throw new InvalidDataException("Only an exact unbound account preparation can receive a rejected fence.");
            // The floor is taken from all three slot encodings and saved inside the rejected
            // fence, so Reconcile can later check newer intents against it.
            var floor = MarketplaceAccountReplay.Floor(head, fence, rejected);
            if (!MarketplaceAccountReplay.Allows(floor, intent, null))
                throw new InvalidDataException("A restored stale account preparation cannot erase its settled native floor.");
            var fenced = new MarketplaceAccountRejectedFence(intent, floor);
            PersistRaw(owner, intent.Scope, intent.OperationId,
                MarketplaceAccountLedgerCodec.Encode(fenced), profile, world,
                () =>
                {
                    MarketplaceAccountLedgerFiles.RetireRejected(folder, fenced);
                    Notify(afterDurable);
                });
        };
        if (!ServerCharacterOperations.Defer(owner, "account-marketplace-rejected-preparation", reject)) reject();
    }
    /// <summary>
    /// Synchronous cleanup for an unused checkpoint that has already been retired, either as a
    /// fence or as a retired head; the slot itself is left as is.
    /// </summary>
    internal static void AbandonUnused(Player owner, MarketplaceAccountIntent intent)
    {
        RequireOwner(owner, intent.Scope);
        RequireSaveReady(owner);
        var fence = ReadFence(owner);
        if (fence != null && fence.Unused && fence.Matches(intent))
        {
            MarketplaceAccountLedgerFiles.Retire(Folder(owner), fence);
            return;
        }
        var head = ReadHead(owner);
        if (head?.Retired != true || head.Proof?.Unused != true || !head.Intent.Matches(intent))
            throw new InvalidDataException("Only an exact retired unused preparation can be removed.");
        MarketplaceAccountLedgerFiles.Retire(Folder(owner), head);
    }
    /// <summary>
    /// Returns the binding for an intent that is prepared and bound but has no result yet, refusing
    /// when any slot or file record could conflict with applying it.
    /// </summary>
    static MarketplaceAccountBinding RequireUnusedBinding(Player owner, MarketplaceAccountIntent intent)
    {
        RequireCompletionIdentity(owner, intent.Scope);
        string folder = Folder(owner);
        var head = ReadHead(owner);
        if (MarketplaceAccountLedgerFiles.HasUnknownEvidence(folder) ||
            (head != null && (!head.Retired || head.Intent.OperationId == intent.OperationId)) ||
            ReadFence(owner)?.OperationId == intent.OperationId ||
            ReadRejected(owner)?.OperationId == intent.OperationId ||
            MarketplaceAccountLedgerFiles.ReadIntent(folder)?.Matches(intent) != true ||
            MarketplaceAccountLedgerFiles.ReadResult(folder) != null)
            throw new InvalidDataException("Account application needs its exact unused preparation; ambiguous evidence is retained.");
        var binding = MarketplaceAccountLedgerFiles.ReadBinding(folder);
        // Example: an intent file for operation B with a binding for operation A is refused,
        // because the ticket belongs to another preparation.
        if (binding == null || binding.OperationId != intent.OperationId)
            throw new InvalidDataException("Account preparation has no bound service ticket.");
        RequireReplayLater(owner, intent, binding);
        return binding;
    }
    /// <summary>
    /// The floor is computed from whichever of the three encodings is in the slot; binding is
    /// optional so the same check serves preparation and binding.
    /// </summary>
    static void RequireReplayLater(
        Player owner,
        MarketplaceAccountIntent intent,
        MarketplaceAccountBinding binding = null)
    {
        var floor = MarketplaceAccountReplay.Floor(ReadHead(owner), ReadFence(owner),
            ReadRejected(owner));
        if (!MarketplaceAccountReplay.Allows(floor, intent, binding))
            throw new InvalidDataException(
                "A restored account preparation is not later than its settled native floor; exact evidence is retained.");
    }
    /// <summary>
    /// Replaces a retired, acknowledged head with a fence. Without required server operations it
    /// stages immediately using the durable proof; otherwise it persists the fence and retires the
    /// files after the save is confirmed.
    /// </summary>
    static void CompactRetired(Player owner, MarketplaceAccountReceipt retired, PlayerProfile profile,
        long world, Action completed)
    {
        if (!ServerCharacterOperations.Required)
        {
            RequireContext(owner, retired.Intent.Scope, profile, world);
            RequireSaveReady(owner);
            var native = RequireDurableProof(owner, retired.Proof);
            if (!native.Retired || !native.ServiceAcknowledged)
                throw new InvalidDataException("Account compact fence requires durable retirement.");
            StageRetirement(owner, native, profile, world, completed);
        }
        else
        {
            Action compact = () =>
            {
                RequireContext(owner, retired.Intent.Scope, profile, world);
                RequireSaveReady(owner);
                var native = RequireProof(owner, retired.Proof);
                if (!native.Retired || !native.ServiceAcknowledged)
                    throw new InvalidDataException("Account compact fence requires durable retirement.");
                var fence = new MarketplaceAccountFence(native);
                PersistRaw(owner, native.Intent.Scope, native.Intent.OperationId,
                    MarketplaceAccountLedgerCodec.Encode(fence), profile, world,
                    () =>
                    {
                        MarketplaceAccountLedgerFiles.Retire(Folder(owner), fence);
                        Notify(completed);
                    });
            };
            if (!ServerCharacterOperations.Defer(owner, "account-marketplace-compact-retirement", compact))
                compact();
        }
    }
    /// <summary>
    /// Encodes a receipt and persists it under its own scope and operation id.
    /// </summary>
    static void Persist(
        Player owner,
        MarketplaceAccountReceipt receipt,
        PlayerProfile profile,
        long world,
        Action completed)
    {
        PersistRaw(owner, receipt.Intent.Scope, receipt.Intent.OperationId,
            MarketplaceAccountLedgerCodec.Encode(receipt), profile, world, completed);
    }
    /// <summary>
    /// Writes raw into the slot, marks the owner as awaiting, commits, and finishes in the
    /// after-durable callback. RequireSaveReady first ensures no other write or wait is in progress
    /// for this owner.
    /// </summary>
    static void PersistRaw(Player owner, MarketplaceAccountScope scope, string operation, string raw,
        PlayerProfile profile, long world, Action completed)
    {
        RequireSaveReady(owner);
        bool existed = owner.m_customData.TryGetValue(Key, out var old);
        bool durable = false;
        _mutating = true;
        try
        {
            owner.m_customData[Key] = raw;
            Await(owner, operation);
            CharacterSave.Commit(owner);
            durable = true;
            ServerCharacterOperations.AfterDurable(() =>
            {
                VerifyDurable(owner, scope, profile, world, raw);
                ClearAwaiting(owner, operation);
                _mutating = false;
                RecordDurable(owner, raw);
                Notify(completed);
            });
        }
        catch
        {
            // A failure before the commit puts back the prior slot value, or removes the key when
            // none existed, so nothing uncommitted remains visible.
            if (!durable)
            {
                if (existed) owner.m_customData[Key] = old;
                else owner.m_customData.Remove(Key);
            }
            throw;
        }
        finally { _mutating = false; }
    }
    /// <summary>
    /// Returns the completion file that still needs a native save, or null. A completion covered by
    /// the durable raw value is retired and treated as absent; one matching neither the head nor
    /// the fence throws.
    /// </summary>
    static MarketplaceAccountCompletion EnsureCompletion(Player owner)
    {
        string folder = Folder(owner);
        var completion = MarketplaceAccountLedgerFiles.ReadCompletion(folder);
        if (completion == null) return null;
        if (ReferenceEquals(_durableOwner, owner) && _durableRaw != null &&
            completion.CoveredBy(_durableRaw))
        {
            MarketplaceAccountLedgerFiles.RetireCompletion(folder, completion, _durableRaw);
            return null;
        }
        if (!completion.Pairs(ReadHead(owner)) &&
            !completion.Pairs(ReadFence(owner)))
            throw new InvalidDataException(
                "Account completion has no matching native proof; exact evidence is retained.");
        return completion;
    }
    /// <summary>
    /// A pending completion for another identity blocks work under a new scope until a save covers
    /// it.
    /// </summary>
    static void RequireCompletionIdentity(Player owner, MarketplaceAccountScope scope)
    {
        var completion = EnsureCompletion(owner);
        if (completion != null && !completion.Receipt.Intent.Scope
                .MatchesIdentity(scope))
            throw new InvalidOperationException(
                "Save this character's earlier marketplace completion before changing account authority.");
    }
    /// <summary>
    /// Writes the completion file, starts observing saves, then puts the fence into the slot
    /// without committing; the completion file remains the evidence until a native save covers it.
    /// </summary>
    static void StageRetirement(Player owner, MarketplaceAccountReceipt native, PlayerProfile profile,
        long world, Action completed)
    {
        var completion = new MarketplaceAccountCompletion(new MarketplaceAccountReceipt(
            native.Intent, native.Binding, native.Proof, true, false));
        MarketplaceAccountLedgerFiles.Completion(Folder(owner), completion, native);
        ObserveCompletion(owner, profile, world);
        var fence = new MarketplaceAccountFence(new MarketplaceAccountReceipt(
            native.Intent, native.Binding, native.Proof, true, true));
        owner.m_customData[Key] = MarketplaceAccountLedgerCodec.Encode(fence);
        MarketplaceAccountLedgerFiles.Retire(Folder(owner), fence);
        Notify(completed);
    }
    /// <summary>
    /// Registers at most one snapshot observer for this owner and key. Each saved snapshot updates
    /// the durable baseline when it equals the visible slot value, and retires the completion once
    /// the saved value covers it.
    /// </summary>
    static void ObserveCompletion(Player owner, PlayerProfile profile, long world)
    {
        if (NativeCharacterSaveObserver.ObservingSnapshots(owner, Key)) return;
        NativeCharacterSaveObserver.ObserveSnapshots(owner, Key, Array.Empty<string>(),
            (saved, _) =>
            {
                var completion = MarketplaceAccountLedgerFiles.ReadCompletion(Folder(owner));
                if (completion == null) return;
                RequireContext(owner, completion.Receipt.Intent.Scope, profile, world);
                if (owner.m_customData.TryGetValue(Key, out var visible) && visible == saved)
                {
                    _durableOwner = owner; _durableRaw = saved;
                }
                if (completion.CoveredBy(saved))
                    MarketplaceAccountLedgerFiles.RetireCompletion(Folder(owner), completion, saved);
            });
    }
    /// <summary>
    /// Called after a verified commit: the raw value becomes the durable baseline, and any
    /// completion it covers is retired.
    /// </summary>
    static void RecordDurable(Player owner, string raw)
    {
        _durableOwner = owner; _durableRaw = raw;
        var completion = MarketplaceAccountLedgerFiles.ReadCompletion(Folder(owner));
        if (completion?.CoveredBy(raw) == true)
            MarketplaceAccountLedgerFiles.RetireCompletion(Folder(owner), completion, raw);
    }
    /// <summary>
    /// The save must be checkpointed and the slot must still hold exactly the committed string; a
    /// later write under the same key fails this check.
    /// </summary>
    static void VerifyDurable(Player owner, MarketplaceAccountScope scope, PlayerProfile profile,
        long world, string expected)
    {
        RequireContext(owner, scope, profile, world);
        if (!CharacterSave.Checkpointed ||
            !owner.m_customData.TryGetValue(Key, out var visible) || visible != expected)
            throw new InvalidDataException("Account marketplace witness has not reached its exact durable native checkpoint.");
    }
    /// <summary>
    /// The head must have the same checkpoint hash, intent and binding as the proof; a missing head
    /// or binding fails.
    /// </summary>
    static MarketplaceAccountReceipt RequireProof(Player owner, MarketplaceAccountProof proof)
    {
        var native = ReadHead(owner);
        if (native?.Proof?.CheckpointHash != proof.CheckpointHash ||
            !native.Intent.Matches(proof.Intent) || native.Binding?.Matches(proof.Binding) != true)
            throw new InvalidDataException("Account acknowledgement has no exact native result; evidence retained.");
        return native;
    }
    /// <summary>
    /// Besides matching the live head, the last durable raw value must decode to a receipt that
    /// pairs with an acknowledged completion built from this proof, so an unsaved head cannot be
    /// confirmed.
    /// </summary>
    static MarketplaceAccountReceipt RequireDurableProof(Player owner, MarketplaceAccountProof proof)
    {
        var native = RequireProof(owner, proof);
        if (!ReferenceEquals(_durableOwner, owner) || _durableRaw == null ||
            !new MarketplaceAccountCompletion(new MarketplaceAccountReceipt(
                proof.Intent, proof.Binding, proof, true, false))
                .Pairs(MarketplaceAccountLedgerCodec.ReadReceipt(_durableRaw)))
            throw new InvalidDataException("Account completion requires its actual saved native proof.");
        return native;
    }
    /// <summary>
    /// Also rejects a null callback, so later Notify calls always have a target.
    /// </summary>
    static void RequireAcknowledgement(MarketplaceAccountProof proof,
        MarketplaceAccountAcknowledgement acknowledgement, Action completed)
    {
        if (proof == null || acknowledgement == null || !acknowledgement.Matches(proof) ||
            completed == null)
            throw new InvalidDataException("Account acknowledgement does not cover this exact native result.");
    }
    /// <summary>
    /// A value that decodes as neither fence nor rejected fence is read as a receipt; a missing key
    /// gives null.
    /// </summary>
    static MarketplaceAccountReceipt ReadHead(Player owner)
    {
        return owner.m_customData.TryGetValue(Key, out string raw) &&
               !MarketplaceAccountLedgerCodec.TryReadFence(raw, out _) &&
               !MarketplaceAccountLedgerCodec.TryReadRejected(raw, out _)
            ? MarketplaceAccountLedgerCodec.ReadReceipt(raw)
            : null;
    }
    static MarketplaceAccountFence ReadFence(Player owner)
    {
        return owner.m_customData.TryGetValue(Key, out string raw) &&
               MarketplaceAccountLedgerCodec.TryReadFence(raw, out var fence)
            ? fence
            : null;
    }
    static MarketplaceAccountRejectedFence ReadRejected(Player owner)
    {
        return owner.m_customData.TryGetValue(Key, out string raw) &&
               MarketplaceAccountLedgerCodec.TryReadRejected(raw, out var fence)
            ? fence
            : null;
    }
    static string Folder(Player owner)
    {
        return BeyondDataPaths.Character(owner.GetPlayerID());
    }
    /// <summary>
    /// Await and ClearAwaiting track one owner and operation at a time.
    /// </summary>
    static void Await(Player owner, string operation)
    {
        _awaitingOwner = owner;
        _awaitingOperation = operation;
    }
    static void ClearAwaiting(Player owner, string operation)
    {
        // Clearing only the matching operation keeps a late callback from ending a newer wait.
        if (ReferenceEquals(_awaitingOwner, owner) && _awaitingOperation == operation)
        {
            _awaitingOwner = null;
            _awaitingOperation = "";
        }
    }
    /// <summary>
    /// The state is already saved when callbacks run, so a callback failure is logged instead of
    /// undoing the durable write.
    /// </summary>
    static void Notify(Action completed)
    {
        try { completed(); }
        catch
        {
            Debug.LogWarning("Beyond account marketplace witness is saved; its outward callback needs reconciliation.");
        }
    }
    /// <summary>
    /// The refused callback, if any, waits for the next durable point and is run through Notify.
    /// </summary>
    static void Refuse(Action refused) =>
        ServerCharacterOperations.AfterDurable(() => { if (refused != null) Notify(refused); });
    /// <summary>
    /// The loaded account must be valid and on the same epoch as the intent's scope.
    /// </summary>
    static void RequireEffectEpoch(Player owner, MarketplaceAccountIntent intent)
    {
        if (!CharacterSave.TryGetLoadedAccount(owner, out var account) || !account.Valid ||
            account.epoch != intent.Scope.Epoch)
            throw new InvalidOperationException(
                "This marketplace effect belongs to an earlier character account. Recover its frozen ticket before another effect.");
    }
    /// <summary>
    /// The actor must be the live local player, its id must match the scope and the profile, a
    /// world must be loaded, and Steam must be logged on with the scope's id. It must also hold
    /// local authority or be ready (checkpointed when executing), and its normalized authority
    /// (empty under local authority, else the recovery key) must equal the scope's.
    /// </summary>
    static void RequireOwner(
        Player owner,
        MarketplaceAccountScope scope,
        bool executing = false,
        bool allowAwaiting = false)
    {
        if (!owner || owner != Player.m_localPlayer ||
            owner.GetPlayerID() != scope.Character ||
            Game.instance?.GetPlayerProfile()?.GetPlayerID() != scope.Character ||
            ZNet.instance?.GetWorld() == null || !SteamManager.Initialized ||
            !SteamUser.BLoggedOn() ||
            SteamUser.GetSteamID().m_SteamID.ToString(CultureInfo.InvariantCulture) != scope.SteamId ||
            !(ServerCharacterOperations.LocalAuthority(owner) ||
              (executing
                  ? ServerCharacterOperations.LocalCheckpointed(owner)
                  : ServerCharacterOperations.Ready(owner) ||
                    (allowAwaiting && ReferenceEquals(_awaitingOwner, owner)))) ||
            MarketplaceAccountScope.NormalizeAuthority(
                ServerCharacterOperations.LocalAuthority(owner) ? ""
                    : ServerCharacterOperations.RecoveryKey(scope.Character)) !=
            scope.Authority)
            throw new InvalidOperationException("The exact native account marketplace actor is not ready.");
    }
    /// <summary>
    /// Adds to the actor check that the profile object and world id captured before deferral are
    /// unchanged.
    /// </summary>
    static void RequireContext(
        Player owner,
        MarketplaceAccountScope scope,
        PlayerProfile profile,
        long world)
    {
        RequireOwner(owner, scope, ServerCharacterOperations.Executing);
        if (Game.instance?.GetPlayerProfile() != profile || ZNet.instance.GetWorldUID() != world)
            throw new InvalidOperationException("Account marketplace character or world changed; pending evidence retained.");
    }
    /// <summary>
    /// No write in progress here or in the item ledger, no awaited commit for this owner, a
    /// checkpointed save and a bank checkpoint that can save.
    /// </summary>
    static void RequireSaveReady(Player owner)
    {
        if (_mutating || MarketplaceLedger.Mutating || ReferenceEquals(_awaitingOwner, owner) ||
            !CharacterSave.Checkpointed || !BankCharacterCheckpoint.CanSave(owner))
            throw new InvalidOperationException("Finish the current native save before account marketplace acknowledgement.");
    }
    static void RequireMutationReady(Player owner)
    {
        RequireSaveReady(owner);
        // Any listed busy or blocked inventory, coin or recovery operation, or a dead player,
        // refuses the effect.
        if (owner.IsDead() || AtlasCharacterSave.CheckpointRequired || AtlasRespecIntent.Blocked(owner) ||
            BankIntentFile.Blocked(owner) || CommerceOwner.Blocked(owner) ||
            ProphecyService.InventoryBlocked(owner) || Pov6IslandTransactions.InFlight ||
            Pov6IslandTransactions.Blocked(owner) || PrivateRunicChest.Busy ||
            PrivateRunicChest.Blocked(owner) || PrivateBeyondAnvil.Busy ||
            PrivateBeyondAnvil.Blocked(owner) || MirrorTransaction.Blocked(owner) ||
            RecreationTransaction.Blocked(owner))
            throw new InvalidOperationException("Finish the current item, coin or recovery operation before this account marketplace effect.");
    }
    /// <summary>
    /// Non-throwing check of the legacy records: false for a missing, non-local or zero-id player,
    /// a profile mismatch, or any of the listed exceptions.
    /// </summary>
    internal static bool LegacyLaneClear(Player owner)
    {
        if (!owner || owner != Player.m_localPlayer || owner.GetPlayerID() == 0 ||
            Game.instance?.GetPlayerProfile()?.GetPlayerID() != owner.GetPlayerID()) return false;
        try { RequireLegacySettled(owner); return true; }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
        catch (InvalidOperationException) { return false; }
        catch (ArgumentException) { return false; }
        catch (JsonException) { return false; }
        catch (OverflowException) { return false; }
    }
    static void RequireLegacySettled(Player owner)
    {
        const string legacyKey = "mellarel.beyond.market.v1";
        string folder = Folder(owner);
        if (MarketplaceLedgerFiles.HasUnknownEvidence(folder))
            throw new InvalidOperationException("This character has unresolved legacy marketplace evidence.");
        // The legacy slot is decoded with the legacy codec; a missing key leaves no head.
        var head = owner.m_customData.TryGetValue(legacyKey, out string raw)
            ? MarketplaceLedgerCodec.ReadReceipt(raw)
            : null;
        var intent = MarketplaceLedgerFiles.ReadIntent(folder);
        var receipt = MarketplaceLedgerFiles.ReadResult(folder);
        // A legacy head must be acknowledged with a proof, a legacy intent file must match it, and
        // a legacy result file must be an unacknowledged copy with the same intent and checkpoint
        // hash.
        if ((head != null && (!head.Acknowledged || head.Proof == null)) ||
            (intent != null && (head == null || !intent.Matches(head.Intent))) ||
            (receipt != null && (head?.Proof == null || receipt.Acknowledged ||
                !receipt.Intent.Matches(head.Intent) ||
                receipt.Proof?.CheckpointHash != head.Proof.CheckpointHash)))
            throw new InvalidOperationException("This character must reconcile its existing legacy marketplace operation.");
        // A legacy item file needs a settled head; ReadItem is then called with the head intent,
        // and any exception it raises reaches the caller.
        if (MarketplaceLedgerFiles.HasItem(folder))
        {
            if (head == null || !head.Acknowledged || head.Proof == null)
                throw new InvalidOperationException("This character has an unresolved legacy marketplace item.");
            MarketplaceLedgerFiles.ReadItem(folder, head.Intent);
        }
    }
}
