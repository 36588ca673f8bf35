/*
 * Tracks, for one player at a time, requests to discard abandoned Prophecy claim, gift-receipt and
 * delivery-packet records, and applies them in throttled ticks. The request methods set the owner
 * and queue work. Tick reads four custom-data entries and asks ProphecyDiscardPolicy for a plan.
 * It then preserves the affected record files as evidence and writes the plan's target values with
 * a bank checkpoint, either directly under local authority or through ServerCharacterOperations.
 * All state is static and belongs to the current owner: a different player resets it, and
 * DismissalCheckpointed clears it. A plan that changes nothing is remembered with its inputs, so
 * identical later ticks return early.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Beyond.Core;
using Beyond.Plugin.Runtime;
using UnityEngine;

namespace Beyond.Plugin.Integration {
    internal static class ProphecyDiscardRecovery {
        /// <summary>
        /// Packet ids queued by RequestPacket, compared ordinally; cleared when a plan completes or
        /// turns out to change nothing.
        /// </summary>
        private static readonly HashSet<string> Packets = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Player that all the static state belongs to; Owner replaces it and resets everything
        /// else.
        /// </summary>
        private static Player? _owner;
        /// <summary>
        /// Plan whose evidence is already preserved but whose completion is outstanding; it lives
        /// across ticks, so a deferred or failed write resumes with the same plan instead of
        /// building a new one.
        /// </summary>
        private static Pending? _pending;
        /// <summary>
        /// Queued claim and gift-receipt requests, passed to the policy as flags and cleared
        /// together with Packets.
        /// </summary>
        private static bool _claim;
        private static bool _gift;
        /// <summary>
        /// Unscaled time before which Tick does no work; moved 3 seconds ahead on each unthrottled
        /// tick.
        /// </summary>
        private static float _next;
        /// <summary>
        /// Inputs of the last plan that changed nothing. When _checked is set, nothing is queued
        /// and all four match the current entries, Tick skips the policy entirely.
        /// </summary>
        private static string? _checkedRaw;
        private static string? _checkedMarker;
        private static string? _checkedClaim;
        private static string? _checkedGift;
        private static bool _checked;

        /// <summary>
        /// Clears all state, owner included, but only when the given player is the owner, so a call
        /// for another player leaves queued work alone.
        /// </summary>
        internal static void DismissalCheckpointed(Player player) {
            if (_owner != player) {
                return;
            }

            _owner = null;
            _pending = null;
            _checked = _gift = _claim = false;
            Packets.Clear();
            _next = 0;
            _checkedGift = _checkedClaim = _checkedMarker = _checkedRaw = null;
        }

        /// <summary>
        /// Switching to a different player drops the previous player's queue and any pending plan
        /// without completing it; repeat calls for the same player keep everything.
        /// </summary>
        private static void Owner(Player player) {
            if (_owner == player) {
                return;
            }

            _owner = player;
            _pending = null;
            _checked = _gift = _claim = false;
            Packets.Clear();
            _next = 0;
            _checkedGift = _checkedClaim = _checkedMarker = _checkedRaw = null;
        }

        internal static void RequestClaim(Player player) {
            Owner(player);
            _claim = true;
        }

        internal static void RequestGiftReceipt(Player player) {
            Owner(player);
            _gift = true;
        }

        internal static void RequestPacket(Player player, string id) {
            Owner(player);
            Packets.Add(id);
        }

        /// <summary>
        /// True for the owner while a plan awaits its save, or while no plan exists yet but claim,
        /// gift or packet requests are queued; a plan already saved and waiting for its completion
        /// callback does not count.
        /// </summary>
        internal static bool CheckpointPending(Player player) {
            return _owner == player && (_pending is { Checkpointed: false } || _pending is null && (_claim || _gift || Packets.Count > 0));
        }

        /// <summary>
        /// Delegates to the policy with the stored discard marker, which is null when that entry is
        /// absent.
        /// </summary>
        internal static bool Matches(Player player, string kind, string receipt) {
            player.m_customData.TryGetValue("mellarel.beyond.prophecy.discard.v1", out var marker);
            return ProphecyDiscardPolicy.Matches(marker, player.GetPlayerID(), kind, receipt);
        }

        /// <summary>
        /// Returns true while discard work is queued, pending or deferred. Returns false once the
        /// work has finished, when another Prophecy checkpoint is running, or when nothing needs
        /// changing. Throttled calls only report whether work is queued.
        /// </summary>
        internal static bool Tick(Player player, bool otherProphecyCheckpoint) {
            Owner(player);
            bool stopRefresh = _claim || _gift || Packets.Count > 0 || _pending is not null;
            if (Time.unscaledTime < _next) {
                return stopRefresh;
            }

            // The throttle advances before the other-checkpoint test, so yielding to another
            // checkpoint still waits a full 3 seconds before retrying.
            _next = Time.unscaledTime + 3f;
            if (otherProphecyCheckpoint) {
                return false;
            }

            player.m_customData.TryGetValue("mellarel.beyond.prophecies.v1", out var raw);
            player.m_customData.TryGetValue("mellarel.beyond.prophecy.claim.v1", out var claim);
            player.m_customData.TryGetValue("mellarel.beyond.prophecy.gift.v1", out var gift);
            player.m_customData.TryGetValue("mellarel.beyond.prophecy.discard.v1", out var marker);
            // With no requests and no plan, inputs identical to the last no-op plan cannot produce
            // a different result, so the policy and file work are skipped.
            if (!stopRefresh && _checked && _checkedRaw == raw && _checkedMarker == marker && _checkedClaim == claim && _checkedGift == gift) {
                return false;
            }
            // While writing is blocked the queue is kept and the result still reflects it, so the
            // next unthrottled tick retries.
            if (!CanWrite(player)) {
                return stopRefresh;
            }

            try {
                if (_pending is null) {
                    // A copy, so the gift receipt can join this plan without entering the queued
                    // set.
                    var packets = new HashSet<string>(Packets, StringComparer.Ordinal);
                    // A gift value such as "done:abc" gives receipt id "abc". It joins the plan
                    // only when that id is still among the pending packets in the stored state.
                    if (_gift && raw is not null && gift is not null && (gift.StartsWith("done:", StringComparison.Ordinal) || gift.StartsWith("retired:", StringComparison.Ordinal))) {
                        string receiptId = gift[(gift.IndexOf(':') + 1)..];
                        try {
                            if (ProphecyStateCodec.Read(raw, out _).Pending.Any(packet => packet.PacketId == receiptId)) {
                                packets.Add(receiptId);
                            }
                        } catch (InvalidDataException) {
                            // An unreadable state leaves the receipt out of the plan.
                        }
                    }

                    ProphecyDiscardPlan plan = ProphecyDiscardPolicy.Create(player.GetPlayerID(), raw, claim, gift, marker, packets, _claim, _gift);
                    // Nothing to discard: remember these inputs for the shortcut above and drop
                    // the queued requests, since they have been answered.
                    if (!plan.Changed) {
                        _checkedRaw = raw;
                        _checkedMarker = marker;
                        _checkedClaim = claim;
                        _checkedGift = gift;
                        _checked = true;
                        _claim = _gift = false;
                        Packets.Clear();
                        return false;
                    }

                    string folder = BeyondDataPaths.Character(player.GetPlayerID());
                    // Evidence is taken before any entry is rewritten: the claim intent, plus
                    // delivery and retirement files for queued packets, the gift receipt and every
                    // packet the plan removes. Sources and RemovedPacketIds run lazily inside
                    // Preserve, so their exceptions land in the catch below.
                    string directory = ProphecyDiscardEvidence.Preserve(folder, plan, Sources(folder, gift, packets.Concat(RemovedPacketIds(plan))));
                    _pending = new Pending(plan, directory);
                }
                Pending pending = _pending;

                if (ServerCharacterOperations.LocalAuthority(player)) {
                    if (!pending.Checkpointed) {
                        // Each target must still hold its original value or already hold the new
                        // one; the second case allows a retry after partial writes. For original
                        // "A" and target "B", a current value of "A" or "B" passes, and "C" aborts
                        // before anything is written.
                        foreach (var target in pending.Plan.Targets) {
                            player.m_customData.TryGetValue(target.Key, out var current);
                            pending.Plan.Originals.TryGetValue(target.Key, out var original);
                            if (current != original && current != target.Value) {
                                throw new InvalidDataException("Prophecy discard target changed before its checkpoint; originals retained.");
                            }
                        }

                        foreach (var target in pending.Plan.Targets) {
                            player.m_customData[target.Key] = target.Value;
                        }

                        // Checkpointed is set only after the save returns, so a failing save
                        // leaves the plan to be retried on a later tick.
                        BankCharacterCheckpoint.Save(player);
                        pending.Checkpointed = true;
                        ProphecyService.DiscardCheckpointed(player);
                        BeyondPlugin.Instance?.Runtime?.Client?.RefreshCharacter();
                    }

                    // The evidence directory is marked complete and the state reset; _checked is
                    // cleared because the entries have just changed.
                    ProphecyDiscardEvidence.Complete(pending.Directory, pending.Plan.Id);
                    BeyondPlugin.Instance?.LoggerForWorld("Discarded abandoned Prophecy delivery records without replay or compensation: " + pending.Plan.Id);
                    _pending = null;
                    _claim = _gift = false;
                    Packets.Clear();
                    _checked = false;
                    return false;
                }

                // When Defer takes the operation, ApplyPending runs later and Tick reports work as
                // outstanding. Otherwise ApplyPending runs now, and the result depends on whether
                // its durable callback has already cleared _pending.
                if (ServerCharacterOperations.Defer(player, "prophecy-discard", () => ApplyPending(player, pending))) {
                    return true;
                }

                ApplyPending(player, pending);
                return _pending is not null;
            } catch (Exception ex) {
                ProphecyFeedback.Report(ex, "Saving an abandoned Prophecy delivery record.");
                return _pending?.Checkpointed != true;
            }
        }

        /// <summary>
        /// Does nothing if the owner changed, the plan was replaced or writing is blocked.
        /// Otherwise it checks and writes the targets and saves, unless that already happened, and
        /// leaves completion to ServerCharacterOperations.AfterDurable.
        /// </summary>
        private static void ApplyPending(Player player, Pending pending) {
            if (_owner != player || !ReferenceEquals(_pending, pending) || !CanWrite(player)) {
                return;
            }

            if (!pending.Checkpointed) {
                foreach (var target in pending.Plan.Targets) {
                    player.m_customData.TryGetValue(target.Key, out var ownerCurrent);
                    pending.Plan.Originals.TryGetValue(target.Key, out var ownerOriginal);
                    if (ownerCurrent != ownerOriginal && ownerCurrent != target.Value) {
                        throw new InvalidDataException("Prophecy discard target changed before its checkpoint; originals retained.");
                    }
                }

                foreach (var target in pending.Plan.Targets) {
                    player.m_customData[target.Key] = target.Value;
                }

                BankCharacterCheckpoint.Save(player);
            }

            // The callback re-checks owner and plan identity because it may run after the state
            // was reset or a new plan began. It then finishes with the same steps as the
            // local-authority branch of Tick.
            ServerCharacterOperations.AfterDurable(() => {
                if (_owner != player || !ReferenceEquals(_pending, pending)) {
                    return;
                }

                pending.Checkpointed = true;
                ProphecyService.DiscardCheckpointed(player);
                BeyondPlugin.Instance?.Runtime?.Client?.RefreshCharacter();
                ProphecyDiscardEvidence.Complete(pending.Directory, pending.Plan.Id);
                BeyondPlugin.Instance?.LoggerForWorld("Discarded abandoned Prophecy delivery records without replay or compensation: " + pending.Plan.Id);
                _pending = null;
                _claim = _gift = false;
                Packets.Clear();
                _checked = false;
            });
        }

        /// <summary>
        /// Writing requires all of these: the local, living, non-teleporting player with a nonzero
        /// id outside a cutscene, and a running game and network. It also needs one of the three
        /// server-operation states, a completed character checkpoint, and no block from the atlas
        /// checkpoint, bank, commerce, respec or island transactions.
        /// </summary>
        private static bool CanWrite(Player player) {
            if (player != Player.m_localPlayer || player.GetPlayerID() == 0 || Game.instance == null || ZNet.instance == null || player.IsDead() || player.IsTeleporting() || player.InCutscene()) {
                return false;
            }

            CharacterSave.Get(player);
            return (ServerCharacterOperations.LocalAuthority(player) || ServerCharacterOperations.Ready(player) || ServerCharacterOperations.LocalCheckpointed(player)) && CharacterSave.Checkpointed && !AtlasCharacterSave.CheckpointRequired && !BankIntentFile.Blocked(player) && !CommerceOwner.Blocked(player) && !AtlasRespecIntent.Blocked(player) && !Pov6IslandTransactions.Blocked(player);
        }

        /// <summary>
        /// Lazily lists candidate evidence paths: the claim intent file with its .bak and .tmp
        /// variants, then delivery and retirement files for each id. Only ids of exactly 64
        /// lowercase hex characters produce paths, so one such id adds six paths to the three fixed
        /// ones and other ids add none.
        /// </summary>
        private static IEnumerable<string> Sources(string folder, string? gift, IEnumerable<string> packets) {
            string root = Path.Combine(folder, "prophecies");
            foreach (string suffix in new[] { "", ".bak", ".tmp" }) {
                yield return Path.Combine(root, "claim-intent.json") + suffix;
            }

            var ids = new HashSet<string>(packets, StringComparer.Ordinal);
            if (gift is not null && (gift.StartsWith("done:", StringComparison.Ordinal) || gift.StartsWith("retired:", StringComparison.Ordinal))) {
                ids.Add(gift[(gift.IndexOf(':') + 1)..]);
            }

            foreach (string id in ids.Where(value => value.Length == 64 && value.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f'))) {
                foreach (string type in new[] { "deliveries", "retirements" }) {
                    foreach (string suffix in new[] { "", ".bak", ".tmp" }) {
                        yield return Path.Combine(root, type, id) + suffix;
                    }
                }
            }
        }

        /// <summary>
        /// Yields ids in the original state's "pending" array that are missing from the updated
        /// state. This happens only when the plan rewrites the prophecies entry and has a non-null
        /// original; entries without a string id are skipped.
        /// </summary>
        private static IEnumerable<string> RemovedPacketIds(ProphecyDiscardPlan plan) {
            if (plan.Targets.TryGetValue("mellarel.beyond.prophecies.v1", out string? updated) && plan.Originals.TryGetValue("mellarel.beyond.prophecies.v1", out string? original)) {
                if (original is null) {
                    yield break;
                }

                HashSet<string> remaining = ProphecyStateCodec.Read(updated, out _).Pending.Select(packet => packet.PacketId).ToHashSet(StringComparer.Ordinal);
                var document = ProphecyStateCodec.ReadDocument(original);
                foreach (var entry in (Newtonsoft.Json.Linq.JArray)document["pending"]!) {
                    if (entry is Newtonsoft.Json.Linq.JObject packet && packet["id"] is { Type: Newtonsoft.Json.Linq.JTokenType.String } && packet.Value<string>("id") is { } id && !remaining.Contains(id)) {
                        yield return id;
                    }
                }
            }
        }

        /// <summary>
        /// A plan paired with its evidence directory. Checkpointed becomes true once the target
        /// values are saved, after which only completion remains.
        /// </summary>
        private sealed class Pending {
            internal readonly ProphecyDiscardPlan Plan;
            internal readonly string Directory;
            internal bool Checkpointed;

            internal Pending(ProphecyDiscardPlan plan, string directory) {
                Plan = plan;
                Directory = directory;
            }
        }
    }
}
