/*
 * Runs coin operations for the local character: debits, purchases, refunds, rewards, bounties and
 * Rift entry payments. Each operation is first written to disk as an intent file. A receipt for it
 * is then kept in player custom data under a prefixed transaction key, with a financial completion
 * checkpoint as the fallback store. Handle takes an incoming order and does one of two things. If
 * a receipt already exists, it replays the result; otherwise it writes the intent, sets the
 * receipt to "pending", moves coins and items, applies the account, marks the receipt "done" and
 * commits. Blocked holds back new work while an intent or another subsystem is unresolved. Static
 * timestamps throttle warnings, and static fields remember which player and transaction last
 * failed a supply checkpoint.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Beyond.Plugin;
using Beyond.Plugin.Integration;
using Beyond.Plugin.Runtime;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Beyond.Plugin.Integration
{
    internal static class CommerceOwner
    {
        /// <summary>
        /// Key prefix for receipts in player custom data. Receipt counting, old-receipt pruning and
        /// the verified-delivery cleanup all scan keys that start with this string.
        /// </summary>
        private const string Prefix = "mellarel.beyond.commerce.";
        /// <summary>
        /// Used two ways: as the cap on rift and hub receipts counted in Handle, and as the largest
        /// character length Read accepts for any receipt or intent JSON.
        /// </summary>
        private const int MaximumRiftReceipts = 16384;
        /// <summary>
        /// Each throttle field holds the Time.unscaledTime after which its warning may be logged
        /// again. Every logging path pushes it 15 seconds ahead, so a warning that keeps repeating
        /// appears at most once per 15 seconds.
        /// </summary>
        private static float _nextSupplyEvidenceWarning;
        private static float _nextCreditRecoveryWarning;
        private static float _nextRewardWaitLog;
        private static float _nextRiftPaymentDeclineLog;
        /// <summary>
        /// Together with the next field, records the transaction whose supply completion checkpoint
        /// threw, so verification can take that failure into account. An empty id with a null owner
        /// means no failure is recorded; a later successful commit for the same pair resets them.
        /// </summary>
        private static string _failedSupplyCheckpointId = "";
        private static Player _failedSupplyCheckpointOwner;
        internal static string ReceiptKey(string id) { return Prefix + id; }
        /// <summary>
        /// True only when an on-disk intent exists and Matches the operation. CurrentIntent throws
        /// on a damaged or leftover intent file, so this can throw instead of returning false.
        /// </summary>
        internal static bool IntentMatches(Player player, Beyond.Core.CommerceOperation op)
        {
            Beyond.Core.CommerceOperation intent = CurrentIntent(player);
            return intent != null && intent.Matches(op);
        }
        /// <summary>
        /// Custom data is checked first, then the completion checkpoint for the operation's world.
        /// A raw value of "pending" is a sentinel, not JSON, so callers must test for it before
        /// calling Read.
        /// </summary>
        internal static bool TryReceipt(Player player, Beyond.Core.CommerceOperation operation, out string raw)
        {
            return player.m_customData.TryGetValue(ReceiptKey(operation.id), out raw) ||
                FinancialCompletionCheckpoint.TryCommerce(player, operation.world, operation.id, out raw);
        }
        /// <summary>
        /// Builds a one-line status for diagnostics. The "native" part is "missing", "pending" or
        /// the parsed receipt's state, and "exact" is false whenever no receipt could be parsed.
        /// Exceptions from CurrentIntent or Read are not caught here.
        /// </summary>
        internal static string DiagnosticStatus()
        {
            Player player = Player.m_localPlayer;
            if (player == null) return "Owner receipt: no local character.";
            Beyond.Core.CommerceOperation op = CurrentIntent(player);
            if (op == null)
                return "Owner receipt: no commerce intent; serverCharacterPending=" +
                    ServerCharacterOperations.Pending;
            string raw;
            bool present = TryReceipt(player, op, out raw);
            // The pending sentinel is never parsed, so receipt stays null and the optional
            // accesses below print empty or false.
            Beyond.Core.CommerceOperation receipt = present && raw != "pending" ? Read(raw) : null;
            return "Owner receipt: transaction=" + op.id + "; source=" + op.source +
                "; intent=" + op.state + "; revision=" + op.revision +
                "; native=" + (!present ? "missing" : raw == "pending" ? "pending" : receipt.state) +
                "; exact=" + (receipt?.Matches(op) ?? false).ToString() +
                "; confirmed=" + receipt?.confirmed +
                "; serverCharacterPending=" + ServerCharacterOperations.Pending;
        }
        /// <summary>
        /// A plain substring test on the stored JSON rather than a parse. It counts a receipt as
        /// travel evidence when its source value begins with "rift:" or "hub:".
        /// </summary>
        private static bool RiftReceipt(string json)
        {
            return json.IndexOf("\"source\":\"rift:", StringComparison.Ordinal) >= 0 ||
                json.IndexOf("\"source\":\"hub:", StringComparison.Ordinal) >= 0;
        }
        /// <summary>
        /// Confirms that a Rift entry payment completed for exactly this run, floor, world and
        /// character. The payment id must be a 32-hex-digit GUID in "N" format, and a non-pending
        /// receipt must exist in either store. A missing or pending receipt returns false, but an
        /// oversized receipt still throws from Read.
        /// </summary>
        internal static bool DirectTraderPaid(Player player, string payment, string run, int floor)
        {
            string raw;
            Guid _;
            if (!Guid.TryParseExact(payment, "N", out _) ||
                (!player.m_customData.TryGetValue(Prefix + payment, out raw) &&
                !FinancialCompletionCheckpoint.TryCommerce(player, ZNet.instance.GetWorldUID(), payment, out raw)) ||
                raw == "pending")
                return false;
            Beyond.Core.CommerceOperation op = Read(raw);
            return op.Valid && op.state == "done" && op.kind == "entry" &&
                op.id == payment && op.run == run && op.floor == floor &&
                op.source == "hub:entry:" + run && op.world == ZNet.instance.GetWorldUID() &&
                op.character == player.GetPlayerID().ToString(
                    System.Globalization.CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// One intent file per character, stored in that character's data directory. Begin writes
        /// it, and CurrentIntent reads it along with its .tmp and .bak siblings.
        /// </summary>
        private static string IntentPath(Player player)
        {
            return System.IO.Path.Combine(
                BeyondDataPaths.Character(player.GetPlayerID()),
                "commerce-intent.json");
        }
        /// <summary>
        /// Rejects JSON longer than the bound before parsing and turns a null parse result into an
        /// exception. Errors raised by JsonUtility itself propagate unchanged.
        /// </summary>
        private static Beyond.Core.CommerceOperation Read(string json)
        {
            if (json.Length > MaximumRiftReceipts)
                throw new System.IO.InvalidDataException("Beyond transaction evidence exceeds its bound.");
            return UnityEngine.JsonUtility.FromJson<Beyond.Core.CommerceOperation>(json) ??
                throw new System.IO.InvalidDataException("Missing Beyond transaction evidence.");
        }
        /// <summary>
        /// Returns null only when there is no primary intent and no leftover .tmp or .bak. A
        /// leftover .tmp means a Begin write was interrupted. A file over 16384 bytes, unparsable,
        /// not in the "waiting" state or owned by another character throws instead of returning.
        /// The files are never deleted here, so the evidence stays for recovery.
        /// </summary>
        private static Beyond.Core.CommerceOperation CurrentIntent(Player player)
        {
            string path = IntentPath(player);
            if (System.IO.File.Exists(path + ".tmp"))
                throw new System.IO.InvalidDataException("Interrupted commerce intent write; original retained.");
            if (!System.IO.File.Exists(path))
            {
                if (System.IO.File.Exists(path + ".bak") || System.IO.File.Exists(path + ".tmp"))
                    throw new System.IO.InvalidDataException("Commerce intent primary missing; originals retained.");
                return null;
            }
            System.IO.FileInfo info = new System.IO.FileInfo(path);
            if (info.Length > 16384) throw new System.IO.InvalidDataException("Commerce intent is too large; original retained.");
            Beyond.Core.CommerceOperation result = Read(System.IO.File.ReadAllText(path));
            // Intents are only ever stored as "waiting"; completion is recorded in the receipt,
            // never in the intent file.
            if (!result.Valid || result.state != "waiting" ||
                result.character != player.GetPlayerID().ToString(
                    System.Globalization.CultureInfo.InvariantCulture))
                throw new System.IO.InvalidDataException("Invalid commerce intent; original retained.");
            return result;
        }
        /// <summary>
        /// Other subsystems (mirror, dismissal fence, intent recovery, private anvil and runic
        /// chest) are checked first, and any of them blocks. After that the current intent is
        /// resolved only by a matching "done" receipt. Private chest and anvil purchases, and shop
        /// supply purchases that have a stored payload, let their own policy decide. Every other
        /// intent blocks until it is resolved.
        /// </summary>
        public static bool Blocked(Player player)
        {
            if (MirrorTransaction.Blocked(player)) return true;
            if (!CharacterSave.DismissalFenceCurrent(player)) return true;
            if (CharacterIntentRecovery.PassiveBlocked(BeyondDataPaths.Character(player.GetPlayerID()),
                CharacterSave.Get(player).dismissedBefore, player.GetPlayerID()))
                return true;
            if (PrivateAnvilCommerce.PortableBlocked(player) ||
                PrivateRunicChestCommerce.PortableBlocked(player) ||
                PrivateRunicChest.Blocked(player)) return true;
            Beyond.Core.CommerceOperation op = CurrentIntent(player);
            if (op == null) return false;
            bool resolved = false;
            string raw;
            bool present = TryReceipt(player, op, out raw);
            if (present && raw != "pending")
            {
                Beyond.Core.CommerceOperation receipt = Read(raw);
                resolved = receipt.Matches(op) && receipt.state == "done";
            }
            // Recovery is consulted only when there is no receipt at all. A "pending" receipt
            // leaves resolved false, so it keeps blocking until it is recovered.
            if (!present)
                try { resolved = CommerceIntentRecovery.Resolved(player, op); }
                catch (Exception error)
                {
                    // If recovery itself throws, the throttled warning is logged and the character
                    // stays blocked rather than proceeding without knowing the outcome.
                    if (Time.unscaledTime >= _nextCreditRecoveryWarning)
                    {
                        _nextCreditRecoveryWarning = Time.unscaledTime + 15.0f;
                        Debug.LogWarning("Beyond completed-credit recovery remains blocked; originals retained: " +
                            error.GetBaseException().Message);
                    }
                    return true;
                }
            if (PrivateRunicChestPurchasePolicy.IsCandidate(op))
                return PrivateRunicChestCommerce.Blocked(player, op, resolved);
            if (PrivateAnvilPurchasePolicy.IsCandidate(op))
                return PrivateAnvilCommerce.Blocked(player, op, resolved);
            // A supply purchase with no stored payload falls through to the plain !resolved result
            // at the end.
            if (op.kind == "purchase" && Pov6SupplyRewards.Handles(op.product))
                try { if (Pov6ShopPayloads.Exists(player, op)) return Pov6ShopPayloads.Blocks(player, op, resolved); }
                catch (Exception error)
                {
                    if (Time.unscaledTime >= _nextSupplyEvidenceWarning)
                    {
                        _nextSupplyEvidenceWarning = Time.unscaledTime + 15.0f;
                        Debug.LogWarning("Beyond shop supply evidence is blocked and preserved: " +
                            error.GetBaseException().Message);
                    }
                    return true;
                }
            return !resolved;
        }
        /// <summary>
        /// Records a new intent before any mutation. It throws while an item action is mutating the
        /// ledger, or while any commerce or bank operation is unresolved. When the intent it
        /// replaces already has a receipt, that receipt is handed to
        /// CommerceIntentRecovery.Remember first, so its outcome stays known after the file is
        /// overwritten.
        /// </summary>
        internal static void Begin(Player player, Beyond.Core.CommerceOperation op)
        {
            if (MarketplaceLedger.Mutating)
                throw new InvalidOperationException("Finish the current item action before starting another coin operation.");
            // Remote clients checkpoint their server character before a new intent is written.
            if (!ServerCharacterOperations.LocalAuthority(player))
                ServerCharacterOperations.BeforeCheckpoint(player);
            if (Blocked(player) || BankIntentFile.Blocked(player))
                throw new InvalidOperationException("Unresolved coin operation; evidence retained.");
            Beyond.Core.CommerceOperation current = CurrentIntent(player);
            string raw;
            if (current != null && TryReceipt(player, current, out raw) && raw != "pending")
                CommerceIntentRecovery.Remember(player, current, Read(raw));
            string path = IntentPath(player);
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(UnityEngine.JsonUtility.ToJson(op));
            // The intent-generation bookkeeping gets the exact bytes that are about to be written.
            CharacterIntentRecovery.BeforeWrite(BeyondDataPaths.Character(player.GetPlayerID()),
                "commerce-intent.json", bytes, CharacterSave.Get(player).dismissedBefore, player.GetPlayerID());
            // CreateNew fails if a .tmp already exists, and Flush(true) pushes the bytes to disk
            // before the rename. If a crash leaves the .tmp behind, CurrentIntent refuses to
            // continue.
            using (System.IO.FileStream stream = new System.IO.FileStream(path + ".tmp", System.IO.FileMode.CreateNew, System.IO.FileAccess.Write, System.IO.FileShare.None))
            {
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush(true);
            }
            // Replace keeps the previous primary as .bak. CurrentIntent treats a .bak or .tmp
            // without a primary as damage and throws.
            if (System.IO.File.Exists(path)) System.IO.File.Replace(path + ".tmp", path, path + ".bak");
            else System.IO.File.Move(path + ".tmp", path);
        }
        /// <summary>
        /// Returns 0 when the operation is not a shop supply purchase, does not match the current
        /// intent, or any related subsystem is blocked. Otherwise
        /// Pov6ShopPayloads.VerifiedCompletion supplies the phase. CompleteVerifiedSupply applies
        /// the account only for phase 1.
        /// </summary>
        private static int VerifiedSupplyPhase(Player player, Beyond.Core.CommerceOperation op)
        {
            if (op.kind != "purchase" || !Pov6SupplyRewards.Handles(op.product) ||
                !IntentMatches(player, op) || BankIntentFile.Blocked(player) ||
                ProphecyService.InventoryBlocked(player) || PrivateBeyondAnvil.Blocked(player) ||
                PrivateAnvilCommerce.PortableBlocked(player) ||
                PrivateRunicChestCommerce.PortableBlocked(player) ||
                PrivateRunicChest.Blocked(player) || Pov6IslandTransactions.Blocked(player))
                return 0;
            Beyond.Core.CharacterAccount account = CharacterSave.Get(player);
            // Compares the player by reference and the transaction id, so the recorded failure
            // only counts for the same character object and operation.
            bool failedCheckpoint = _failedSupplyCheckpointOwner == player &&
                _failedSupplyCheckpointId == op.id;
            return Pov6ShopPayloads.VerifiedCompletion(player, op, account, failedCheckpoint);
        }
        /// <summary>
        /// Finishes a supply purchase whose receipt is still "pending" but whose delivery can be
        /// proved. It writes a "done" receipt, stages the checkpoint and commits the character. If
        /// any of that throws, the checkpoint is restored, the receipt goes back to "pending", the
        /// failure is recorded and the exception is rethrown. Returns false without any change when
        /// verification gives phase 0.
        /// </summary>
        private static bool CompleteVerifiedSupply(Player player, Beyond.Core.CommerceOperation op)
        {
            int phase = VerifiedSupplyPhase(player, op);
            if (phase == 0) return false;
            if (!ServerCharacterOperations.LocalAuthority(player))
                ServerCharacterOperations.BeforeCheckpoint(player);
            Beyond.Core.CharacterAccount account = CharacterSave.Get(player);
            bool failedCheckpoint = _failedSupplyCheckpointOwner == player &&
                _failedSupplyCheckpointId == op.id;
            // Phase 1 means the account has not absorbed this purchase yet. If Apply refuses, the
            // balance or revision moved after verification, and the evidence is kept.
            if (phase == 1 && !op.Apply(account))
                throw new InvalidOperationException("Verified purchase account changed before completion; evidence retained.");
            string key = ReceiptKey(op.id);
            // Round-trips through JSON to get a separate copy, so setting its state to "done" does
            // not change the caller's op.
            Beyond.Core.CommerceOperation done = Read(UnityEngine.JsonUtility.ToJson(op));
            done.state = "done";
            player.m_customData[key] = UnityEngine.JsonUtility.ToJson(done);
            FinancialCompletionCheckpoint.Change checkpoint = null;
            // The receipt is set to "done" before staging, so the commit persists the completed
            // state. The catch puts the in-memory receipt back to "pending" to match what was
            // actually saved.
            try { checkpoint = FinancialCompletionCheckpoint.StageCommerce(player, done); CharacterSave.Commit(player); }
            catch { checkpoint?.Restore(); player.m_customData[key] = "pending"; _failedSupplyCheckpointOwner = player; _failedSupplyCheckpointId = op.id; throw; }
            if (failedCheckpoint) { _failedSupplyCheckpointOwner = null; _failedSupplyCheckpointId = ""; }
            if (ServerCharacterOperations.LocalAuthority(player))
                Pov6ShopPayloads.NativeDone(player, op);
            else
                ServerCharacterOperations.AfterDurable(() => Pov6ShopPayloads.NativeDone(player, op));
            return true;
        }
        /// <summary>
        /// Returns false only for orders that are not commerce orders. Every other path returns
        /// true, meaning the order is consumed, including waits that send no reply. An existing
        /// receipt is replayed or confirmed; otherwise the operation is checked, mutated once and
        /// committed.
        /// </summary>
        public static bool Handle(TrialOrder order, TrialState state, Action<TrialRequest> reply)
        {
            if (order.kind != "commerce" && order.kind != "commercedone") return false;
            Player player = Player.m_localPlayer;
            Beyond.Core.CommerceOperation op = order.commerce;
            // Invalid operations, ones not in the waiting state, and ones for another world or
            // character are consumed silently with no reply.
            if (player == null || op == null || !op.Valid || op.state != "waiting" || op.world != ZNet.instance.GetWorldUID() ||
                op.character != player.GetPlayerID().ToString(
                    System.Globalization.CultureInfo.InvariantCulture)) return true;
            bool remoteClient = !ServerCharacterOperations.LocalAuthority(player);
            Action<TrialRequest> originalReply = reply;
            // On a remote client, replies are held until server persistence is durable. The
            // unwrapped reply is kept so deferred re-entry does not wrap it twice.
            if (remoteClient) reply = request => ServerCharacterOperations.AfterDurable(() => originalReply(request));
            if (remoteClient && !ServerCharacterOperations.Ready(player) && !ServerCharacterOperations.LocalCheckpointed(player))
                return Wait("server character checkpoint unavailable");
            // An authorization older than the character's dismissal floor is not executed; the
            // order waits with no reply.
            if (op.revision < CharacterSave.Get(player).dismissedBefore)
                return Wait("authorization precedes native dismissal floor");
            if (!CharacterSave.DismissalFenceCurrent(player)) return Wait("native dismissal fence not current");
            if (CharacterIntentRecovery.Blocked(BeyondDataPaths.Character(player.GetPlayerID()), CharacterSave.Get(player).dismissedBefore, player.GetPlayerID()))
                return Wait("intent generation evidence blocked");
            if (PrivateRunicChestPurchasePolicy.IsCandidate(op))
                return PrivateRunicChestCommerce.Handle(order, state, reply);
            if (PrivateAnvilPurchasePolicy.IsCandidate(op))
                return PrivateAnvilCommerce.Handle(order, state, reply);
            // A rift clear sent with the order must match this exact operation, or nothing
            // proceeds.
            if (order.riftClear != null && !order.riftClear.Matches(op))
                throw new System.IO.InvalidDataException("Rift clear attachment conflicts with its exact gold authorization; evidence retained.");
            string key = Prefix + op.id;
            string raw;
            // A receipt already exists in one of the stores: this is a replay or a confirmation,
            // never a second mutation.
            if (TryReceipt(player, op, out raw))
            {
                if (raw == "pending")
                {
                    // On the host, when supply recovery is possible and Defer accepts the
                    // callback, this call ends and Handle runs again later with the unwrapped
                    // reply.
                    if (!remoteClient && VerifiedSupplyPhase(player, op) != 0 &&
                        ServerCharacterOperations.Defer(player, "commerce-supply-recovery",
                            () => CommerceOwner.Handle(order, state, originalReply)))
                        return true;
                    if (CompleteVerifiedSupply(player, op))
                    {
                        // After a successful completion the receipt is read again, so raw now
                        // holds the "done" JSON.
                        if (!TryReceipt(player, op, out raw))
                            throw new System.IO.InvalidDataException("Saved supply completion checkpoint is missing.");
                    }
                    else
                    {
                        if (Time.unscaledTime >= _nextSupplyEvidenceWarning)
                        {
                            _nextSupplyEvidenceWarning = Time.unscaledTime + 15.0f;
                            player.Message(MessageHud.MessageType.TopLeft,
                                op.kind == "purchase" && Pov6SupplyRewards.Handles(op.product)
                                    ? L.Text("Purchase needs recovery: delivery is unproved or its saved evidence changed. Nothing is charged or delivered again.")
                                    : L.Text("Interrupted coin operation needs recovery; evidence retained."));
                        }
                        // Neither completion nor proof is available: the receipt stays pending,
                        // the player sees a throttled message, and no reply is sent.
                        return Wait("native receipt pending; delivery has not been proved");
                    }
                }
                Beyond.Core.CommerceOperation receipt = Read(raw);
                // A receipt that differs from the order or is not "done" is never replayed
                // automatically; the player is told it needs recovery.
                if (!receipt.Matches(op) || receipt.state != "done")
                {
                    player.Message(MessageHud.MessageType.TopLeft, L.Text("Coin operation needs recovery; no automatic replay."));
                    return true;
                }
                // The host does not acknowledge until the character save checkpoint is confirmed;
                // the next delivery of the order tries again.
                if (!remoteClient && !CharacterSave.Checkpointed) return true;
                bool backendClearStable = true;
                // Reconciles the rift clear award for a completed receipt. A passively pending
                // award, or a change that only needs migration (staged here), marks the clear
                // unstable. Any other change is assigned and committed, after an optional host
                // deferral. An unchanged award keeps it stable.
                if (order.riftClear != null && op.AcceptsEpoch(CharacterSave.Get(player)))
                {
                    if (RiftClearAward.PassivePending(player, order.riftClear))
                        backendClearStable = false;
                    else
                    {
                        RiftClearAward.Prepared passive = RiftClearAward.Prepare(player, op, order.riftClear);
                        if (passive.Changed)
                        {
                            if (passive.MigrationOnly)
                            {
                                passive.StagePassive();
                                backendClearStable = false;
                            }
                            else
                            {
                                if (!remoteClient && ServerCharacterOperations.Defer(player, "commerce-rift-remainder",
                                        () => CommerceOwner.Handle(order, state, originalReply)))
                        return true;
                                passive.Assign();
                                CharacterSave.Commit(player);
                                passive.CheckpointSucceeded();
                            }
                        }
                    }
                }
                // The clear grant is reported only once the award state is stable; remote clients
                // report it after durability.
                if (order.riftClear != null && backendClearStable)
                {
                    if (!remoteClient)
                        BeyondPlugin.Instance?.RiftWalk?.ClearGrantCheckpointed(order.riftClear);
                    else
                        ServerCharacterOperations.AfterDurable(() => BeyondPlugin.Instance?.RiftWalk?.ClearGrantCheckpointed(order.riftClear));
                }
                if (op.kind == "purchase" && Pov6SupplyRewards.Handles(op.product))
                {
                    if (!remoteClient)
                        Pov6ShopPayloads.NativeDone(player, op);
                    else
                        ServerCharacterOperations.AfterDurable(() => Pov6ShopPayloads.NativeDone(player, op));
                }
                // "commercedone" marks the receipt confirmed in whichever store holds it and
                // replies "commerceconfirmed". A plain "commerce" order just replies "done" again,
                // which makes repeated orders idempotent.
                if (order.kind == "commercedone")
                {
                    receipt.confirmed = true;
                    if (player.m_customData.ContainsKey(key))
                        player.m_customData[key] = UnityEngine.JsonUtility.ToJson(receipt);
                    else
                        FinancialCompletionCheckpoint.ConfirmCommerce(player, receipt);
                    reply(new TrialRequest { kind = "commerceconfirmed", transaction = op.id });
                }
                else reply(new TrialRequest { kind = "commerceresult", transaction = op.id, result = "done" });
                return true;
            }
            // Below here no receipt exists. A confirmation for an unknown transaction has nothing
            // to confirm, and a ledger mutation in progress defers the order silently.
            if (order.kind == "commercedone") return true;
            if (MarketplaceLedger.Mutating) return true;
            Beyond.Core.CharacterAccount account = CharacterSave.Get(player);
            // An operation from another account epoch is answered "reset" and never executed.
            if (!op.AcceptsEpoch(account)) { reply(new TrialRequest { kind = "commerceresult", transaction = op.id, result = "reset" }); return true; }
            bool supply = op.kind == "purchase" && Pov6SupplyRewards.Handles(op.product);
            bool retainFrozenSupply = false;
            // A supply payload already frozen for this transaction must belong to the active
            // intent. When it can resume, retainFrozenSupply lets the order pass Blocked and skips
            // Begin, and the decline replies below are suppressed so the frozen evidence is not
            // abandoned.
            if (supply && Pov6ShopPayloads.Exists(player, op))
            {
                Beyond.Core.CommerceOperation frozenIntent = CurrentIntent(player);
                if (frozenIntent == null || !frozenIntent.Matches(op))
                    throw new System.IO.InvalidDataException("Frozen shop supply differs from the active owner intent; no automatic replay.");
                retainFrozenSupply = Pov6ShopPayloads.CanResume(player, op);
            }
            if (!CharacterSave.Checkpointed) return Wait("native account checkpoint unconfirmed");
            if (Blocked(player) && !retainFrozenSupply) return Wait("another commerce intent or native receipt is unresolved");
            if (BankIntentFile.Blocked(player)) return Wait("bank transfer intent unresolved");
            if (ProphecyService.InventoryBlocked(player)) return Wait("Prophecy inventory operation unresolved");
            if (PrivateBeyondAnvil.Blocked(player)) return Wait("private anvil operation unresolved");
            if (op.kind == "purchase" && Pov6IslandTransactions.Blocked(player))
                return Wait("island purchase operation unresolved");
            // The operation was authorized against an exact balance and revision. Any difference
            // is logged through Wait, whose return value is ignored here, and answered "stale".
            if (account.balance != op.beforeBalance || account.revision != op.revision)
            {
                Wait("native balance/revision differs: balance=" + account.balance +
                    "; revision=" + account.revision);
                reply(new TrialRequest { kind = "commerceresult", transaction = op.id, result = "stale" });
                return true;
            }
            // Rift entry is checked with the walk service unless the state already shows this
            // transaction as the pending payment. A permanent refusal waits without a reply; a
            // transient one is logged on a throttle and declined.
            if (op.kind == "entry" && (state == null || !state.paymentPending || state.paymentTransaction != op.id))
            {
                bool permanent = false; string reason = "the current Rift opening is unavailable";
                RiftWalkService walk = BeyondPlugin.Instance?.RiftWalk;
                if (walk == null || !walk.AcceptsPayment(op, out permanent, out reason))
                {
                    if (permanent) return Wait("Rift entry: " + reason);
                    if (Time.unscaledTime >= _nextRiftPaymentDeclineLog)
                    {
                        _nextRiftPaymentDeclineLog = Time.unscaledTime + 15.0f;
                        Debug.LogWarning("Beyond Rift entry declined before mutation: transaction=" + op.id + "; run=" + op.run + "; reason=" + reason);
                    }
                    reply(new TrialRequest { kind = "commerceresult", transaction = op.id, result = "declined" });
                    return true;
                }
            }
            // A purchase needs the state's membership value 3 and the same run as the operation.
            if (op.kind == "purchase" && (state == null || state.membership != 3 || state.run != op.run))
            {
                if (!retainFrozenSupply)
                    reply(new TrialRequest { kind = "commerceresult", transaction = op.id, result = "declined" });
                return true;
            }
            // Counts stored travel receipts. For example, with the bound 16384, a hub entry is
            // refused at 16382 receipts and other rift or hub sources at 16384. Only debits get a
            // "declined" reply; credits stay unanswered so the earned amount is not lost.
            if (op.source.StartsWith("rift:", StringComparison.Ordinal) || op.source.StartsWith("hub:", StringComparison.Ordinal))
            {
                int receipts = 0;
                foreach (KeyValuePair<string, string> item in player.m_customData)
                    if (item.Key.StartsWith(Prefix, StringComparison.Ordinal) && RiftReceipt(item.Value)) receipts++;
                if (receipts >= MaximumRiftReceipts || (op.source.StartsWith("hub:entry:", StringComparison.Ordinal) && receipts >= MaximumRiftReceipts - 2))
                {
                    player.Message(MessageHud.MessageType.TopLeft, L.Text("Travel coin receipts require archival/recovery. Existing evidence and earned credits are retained."));
                    if (op.IsDebit) reply(new TrialRequest { kind = "commerceresult", transaction = op.id, result = "declined" });
                    return true;
                }
            }
            // Debits are refused while the character is dead or teleporting, and refunds silently
            // wait for the next delivery.
            if (op.IsDebit && (player.IsDead() || player.IsTeleporting()))
            {
                if (!retainFrozenSupply)
                    reply(new TrialRequest { kind = "commerceresult", transaction = op.id, result = "declined" });
                return true;
            }
            if (op.kind == "refund" && (player.IsDead() || player.IsTeleporting())) return true;
            // The coin total from PovAdapter must cover the carried part of the debit, or the
            // order is declined.
            if (op.IsDebit && PovAdapter.Coins(player) < op.carriedPart)
            {
                player.Message(MessageHud.MessageType.Center, L.Text("Not enough coins in bank and inventory combined."));
                if (!retainFrozenSupply)
                    reply(new TrialRequest { kind = "commerceresult", transaction = op.id, result = "declined" });
                return true;
            }
            ItemDrop.ItemData packet = null;
            System.Collections.Generic.List<ItemDrop.ItemData> supplyItems = null;
            System.Collections.Generic.List<ItemDrop.ItemData> batch = null;
            if (op.kind == "purchase")
            {
                // A product that cannot be matched to the authorized floor, quantity, amount and
                // prices is consumed with no reply.
                ShopOffer item = ShopCatalogue.ForAuthorizedPurchase(
                    op.product,
                    op.floor,
                    op.quantity,
                    op.amount,
                    state.prices);
                if (item == null) return true;
                if (supply)
                {
                    // A resumed frozen supply must fit exactly as prepared. It is not declined,
                    // because the purchase evidence must stay.
                    if (retainFrozenSupply)
                    {
                        supplyItems = Pov6ShopPayloads.FrozenItems(player, op);
                        if (!Pov6ShopPayloads.RoomForFrozen(player, op, supplyItems))
                        {
                            player.Message(MessageHud.MessageType.Center, L.Text("Make room for the exact prepared supplies. Purchase evidence is retained."));
                            return true;
                        }
                    }
                    else
                    {
                        // A non-empty result is a localizable reason shown to the player before
                        // declining.
                        string unavailable = Pov6ShopPayloads.Unavailable(player, op, state.prices.balanceStockRevision);
                        if (unavailable.Length != 0)
                        {
                            player.Message(MessageHud.MessageType.Center, L.Resolve(unavailable));
                            reply(new TrialRequest { kind = "commerceresult", transaction = op.id, result = "declined" });
                            return true;
                        }
                        if (!Pov6ShopPayloads.RoomBeforePreparation(player, op, state.prices.balanceStockRevision))
                        {
                            player.Message(MessageHud.MessageType.Center, L.Text("Make room for the whole supply packet first."));
                            reply(new TrialRequest { kind = "commerceresult", transaction = op.id, result = "declined" });
                            return true;
                        }
                    }
                }
                else
                {
                    // A tablet tier of zero or less falls back to 10.
                    int tabletTier = item.TabletTier > 0 ? item.TabletTier : 10;
                    if (item.StockId == "mellarel.beyond.rune-recreation")
                        packet = RecreationRune.Create();
                    else if (item.StockId == "mellarel.beyond.rune-mirroring")
                        packet = MirrorRune.Create();
                    else if (Beyond.Core.EmpoweredTabletShopRules.IsTablet(item.StockId))
                        packet = EmpoweredTabletItem.Create(false, tabletTier);
                    else
                    {
                        GameObject prefab = PovAdapter.Item(item.Prefab);
                        packet = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
                        packet.m_dropPrefab = prefab;
                    }
                    if (!ShopCatalogue.PacketStackCompatible(item, packet.m_shared.m_maxStackSize))
                    {
                        player.Message(MessageHud.MessageType.Center, L.Text("This bomb's stack size is incompatible with this build. Nothing was charged."));
                        reply(new TrialRequest { kind = "commerceresult", transaction = op.id, result = "declined" });
                        return true;
                    }
                    packet.m_worldLevel = (byte)Game.m_worldLevel;
                    // This first stack is capped at the item's maximum stack; the delivery loop
                    // resizes each instance later.
                    packet.m_stack = Math.Min(op.quantity, packet.m_shared.m_maxStackSize);
                    BeyondItemOrigin.Created(packet, "shop", op.id);
                    Inventory inventory = player.GetInventory();
                    // A non-positive maximum stack is refused outright. CanAddItem checks room for
                    // the whole quantity before anything is charged.
                    if (packet.m_shared.m_maxStackSize < 1 || !inventory.CanAddItem(packet, op.quantity))
                    {
                        player.Message(MessageHud.MessageType.Center, L.Text("Make room for the whole packet first."));
                        reply(new TrialRequest { kind = "commerceresult", transaction = op.id, result = "declined" });
                        return true;
                    }
                    if (Beyond.Core.EmpoweredTabletShopRules.IsTablet(item.StockId))
                    {
                        // Tablets are single-item stacks delivered one per loop pass, and the loop
                        // runs at most 20 passes, so more than 20 is refused. For example,
                        // quantity 5 builds the packet plus 4 fresh copies, each with its own
                        // origin record.
                        if (op.quantity > 20 ||
                            packet.m_shared.m_maxStackSize != 1)
                            throw new InvalidOperationException("Tablet purchase exceeds its native one-item batch bound.");
                        batch = new System.Collections.Generic.List<ItemDrop.ItemData>(op.quantity) { packet };
                        for (int copyIndex = 1; copyIndex < op.quantity; copyIndex++)
                        {
                            ItemDrop.ItemData copy = EmpoweredTabletItem.Create(false, tabletTier);
                            copy.m_worldLevel = (byte)Game.m_worldLevel;
                            copy.m_stack = 1;
                            BeyondItemOrigin.Created(copy, "shop", op.id);
                            batch.Add(copy);
                        }
                    }
                }
            }
            if (op.kind == "refund" && op.carriedPart > 0 &&
                !CoinInventory.CanReceiveRefund(player, op.carriedPart))
            {
                player.Message(MessageHud.MessageType.Center, L.Text("Make room for the carried part of your portal refund."));
                return true;
            }
            // Host deferral happens before any mutation, so when Handle re-enters every check
            // above runs again.
            if (!remoteClient && ServerCharacterOperations.Defer(player, "commerce-order", () => CommerceOwner.Handle(order, state, originalReply)))
                return true;
            // The rift clear award is prepared before the intent is written, and it is assigned
            // only after the account applies.
            RiftClearAward.Prepared riftClear = order.riftClear == null
                ? null : RiftClearAward.Prepare(player, op, order.riftClear);
            if (!retainFrozenSupply)
                Begin(player, op);
            if (supply)
            {
                if (supplyItems == null)
                    supplyItems = Pov6ShopPayloads.Prepare(player, op, state.prices.balanceStockRevision);
                // Room is checked again after Prepare because the prepared items may differ from
                // the earlier estimate.
                if (!Pov6ShopPayloads.RoomForFrozen(player, op, supplyItems))
                {
                    player.Message(MessageHud.MessageType.Center, L.Text("Make room for the exact prepared supplies. Purchase evidence is retained."));
                    return true;
                }
                Pov6ShopPayloads.AssertNoPriorDelivery(player, op);
                Pov6ShopPayloads.Mutating(player, op, supplyItems);
            }
            // Collects confirmed receipts that are not travel, anvil or runic chest evidence.
            string[] old = player.m_customData.Where(p => p.Key.StartsWith(Prefix, StringComparison.Ordinal) && p.Value.Contains("\"confirmed\":true") && !RiftReceipt(p.Value) && !p.Value.Contains("anvil:") && !p.Value.Contains("runechest:")).Select(p => p.Key).ToArray();
            // Removes all but 256 of them, chosen in dictionary enumeration order. For example,
            // 300 candidates remove 44. Each removal also drops that transaction's
            // verified-delivery key.
            foreach (string stale in old.Take(Math.Max(0, old.Length - 256)))
            {
                player.m_customData.Remove(stale); player.m_customData.Remove(Pov6ShopPayloads.VerifiedKey(stale.Substring(Prefix.Length)));
            }
            // The receipt becomes "pending" before any coin or item moves. After an interruption,
            // later attempts therefore recover instead of charging or delivering again.
            player.m_customData[key] = "pending";
            if (op.IsDebit && op.carriedPart > 0) BankInventory.TakeCoins(player, op.carriedPart);
            if (packet != null)
            {
                int remaining = op.quantity;
                // Delivers at most 20 stacks. For example, quantity 45 with a maximum stack of 20
                // adds 20, 20 and 5. A larger batch leaves remaining above zero and throws with
                // the pending receipt kept.
                for (int batchItem = 0; batchItem < 20 && remaining > 0; batchItem++)
                {
                    ItemDrop.ItemData instance = batch == null ? packet.Clone() : batch[batchItem];
                    instance.m_stack = Math.Min(remaining, packet.m_shared.m_maxStackSize);
                    int stackAmount = instance.m_stack;
                    if (!player.GetInventory().AddItem(instance)) throw new InvalidOperationException("Batch mutation failed; pending evidence retained.");
                    remaining -= stackAmount;
                }
                if (remaining != 0) throw new InvalidOperationException("Batch exceeds its bounded delivery; pending evidence retained.");
            }
            if (supplyItems != null)
            {
                Pov6ShopPayloads.Deliver(player, op, supplyItems);
                // A verified-delivery record is stored next to the receipt once the supplies are
                // delivered.
                player.m_customData[Pov6ShopPayloads.VerifiedKey(op.id)] = Pov6ShopPayloads.VerifyDelivered(player, op, supplyItems);
            }
            if (op.kind == "refund" && op.carriedPart > 0)
            {
                int refundAmount = op.carriedPart;
                // Coins are added repeatedly, at most 1024 times, until the refund is paid or a
                // call adds nothing; any shortfall throws with the evidence kept.
                for (int coin = 0; coin < 1024 && refundAmount > 0; coin++)
                {
                    int added = PovAdapter.GiveCoins(player, refundAmount, op.id);
                    if (added == 0) break;
                    refundAmount -= added;
                }
                if (refundAmount != 0) throw new InvalidOperationException("Refund inventory space/mutation needs recovery; no replay.");
            }
            // The account is applied last, after all inventory changes. A revision mismatch throws
            // while the receipt is still "pending".
            if (!op.Apply(account)) throw new InvalidOperationException("Coin/account revision mismatch; pending evidence retained.");
            riftClear?.Assign();
            Beyond.Core.CommerceOperation done = Read(UnityEngine.JsonUtility.ToJson(op)); done.state = "done";
            player.m_customData[key] = UnityEngine.JsonUtility.ToJson(done);
            FinancialCompletionCheckpoint.Change financialCheckpoint = null;
            // Same commit order as supply completion: a failure restores the checkpoint, reverts
            // the receipt to "pending" and, for supplies, records the failed pair before
            // rethrowing.
            try { financialCheckpoint = FinancialCompletionCheckpoint.StageCommerce(player, done); CharacterSave.Commit(player); riftClear?.CheckpointSucceeded(); }
            catch { financialCheckpoint?.Restore(); player.m_customData[key] = "pending"; if (supply) { _failedSupplyCheckpointOwner = player; _failedSupplyCheckpointId = op.id; } throw; }
            if (supply && _failedSupplyCheckpointOwner == player && _failedSupplyCheckpointId == op.id)
            {
                _failedSupplyCheckpointOwner = null;
                _failedSupplyCheckpointId = "";
            }
            // Player-facing effects run now on the host, but only after durability on a remote
            // client.
            if (!remoteClient)
                Complete();
            else
                ServerCharacterOperations.AfterDurable(Complete);
            reply(new TrialRequest { kind = "commerceresult", transaction = op.id, result = "done" });
            return true;
            // Runs after the commit. It reports the rift clear grant, marks supply delivery done
            // and shows a message for the operation kind. A purchase message names the first
            // supply item or the packet.
            void Complete()
            {
                if (order.riftClear != null) BeyondPlugin.Instance?.RiftWalk?.ClearGrantCheckpointed(order.riftClear);
                if (supply) Pov6ShopPayloads.NativeDone(player, op);
                if (op.kind == "reward") player.Message(MessageHud.MessageType.Center, L.Format("Floor complete! {0} coins banked.", op.amount));
                if (op.kind == "bounty") player.Message(MessageHud.MessageType.TopLeft, L.Format("+{0} Conclave coins banked.", op.amount));
                if (op.kind == "purchase") player.Message(MessageHud.MessageType.TopLeft, L.Format("Bought {0} {1}.", op.quantity, Localization.instance.Localize((supplyItems?[0] ?? packet).m_shared.m_name)));
            }
            // Logs the reason at most once per 15 seconds and always returns true. Callers write
            // "return Wait(...)" to consume the order without replying.
            bool Wait(string reason)
            {
                if (Time.unscaledTime >= _nextRewardWaitLog)
                {
                    _nextRewardWaitLog = Time.unscaledTime + 15.0f;
                    Debug.LogWarning("Beyond reward wait: transaction=" + op.id + "; source=" + op.source +
                        "; revision=" + op.revision + "; reason=" + reason);
                }
                return true;
            }
        }
    }
}
