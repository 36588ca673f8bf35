/*
 * Handles Rift work that sits beside the main session loop: dropping a client's outdoor Rift
 * state, routing the mirror-weapon exchange for the uber Balrog fight, deciding whether a dying
 * creature grants XP and bloodmist bonus, and logging pending reward outcomes; it also declares
 * the nested state types used by sessions, gates, members, endless streams and tablet treasure.
 * Host checks read `_sessions` and `_streamCombats` keyed by session run, while client checks read
 * `_admissionPlan`, `_run`, `_slot` and `_endlessChoices`. On the host, `RequestUberMirrorWeapon`
 * sends a "mirrorrequest" packet stamped with checkpoint, room, encounter hash and selection
 * epoch. The client tests such packets with `IsUberMirrorRequest`. The host re-checks every stamp
 * in `AcceptUberMirrorWeapon` before passing weapon data to the director. `UberFighters` is the
 * shared host gate for who may take part.
 */
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Extensions;
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Beyond.Plugin.Integration;
using Beyond.Plugin.World;
using Beyond.Core;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace Beyond.Plugin.Runtime
{
    internal sealed partial class RiftWalkService : IDisposable
    {
        /// <summary>
        /// Bitmask of the terrain, piece, static_solid and Default layers, computed once when the
        /// type initialises.
        /// </summary>
        private static readonly int GateApproachLayers = LayerMask.GetMask("terrain", "piece", "static_solid", "Default");

        /// <summary>
        /// One static set of room ids shared by every instance of the service.
        /// </summary>
        private static readonly HashSet<long> NoShrineExcludedRooms = new();

        /// <summary>
        /// Runs only when the local player exists, is not teleporting, is not in an interior and
        /// stands at an outdoor position; otherwise it throws and changes nothing. On success it
        /// releases the client, resets opener, payment-plan, hub and restored-trader fields to
        /// their empty values, and removes the gates belonging to the old opener run.
        /// </summary>
        internal void DismissLocalOutdoorActions()
        {
            var self = Player.m_localPlayer;
            if (self == null || self.IsTeleporting() || self.InInterior() || !Outdoor(self.transform.position))
                throw new InvalidOperationException("Finish returning outdoors before abandoning Rift movement.");
            var opener = _openerRun;
            ReleaseClient(false);
            _openerRun = _openerToken = "";
            _openerSlot = 0;
            _paymentPlanRun = _paymentPlanToken = _paymentPlanHash = "";
            _paymentPlanOrigin = default;
            _nextClient = _nextHubRequest = 0;
            _hubDone = false;
            _restoredTraderRun = "";
            _restoredTraderCharacter = 0;
            // The empty value for this field is long.MinValue, not the -1 used by
            // `EndlessSession.TraderBoss`.
            _restoredTraderBoss = long.MinValue;
            // ToArray snapshots the matching keys, because removing from `_gates` while
            // enumerating it would throw. Gates for any other run stay in place.
            foreach (var entry in _gates.Where(pair => pair.Value.Packet.run == opener).Select(pair => pair.Key).ToArray())
            {
                // A gate may have no portal; when it has one, it is disposed before the entry is
                // dropped.
                _gates[entry].Portal?.Dispose();
                _gates.Remove(entry);
            }
            _status = L.Wire("Abandoned previous Rift actions; ready for a new request.");
        }

        /// <summary>
        /// A room counts as an uber checkpoint only when it decodes to a stream run with index 0 or
        /// 1, and only when the empowered rules replace that run's checkpoint. The checkpoint is
        /// the decoded run value. For example, a room decoding to run 5 and index 1, with run 5
        /// replaced, gives checkpoint 5. Any failure returns false with -1.
        /// </summary>
        private static bool TryUberCheckpoint(EmpoweredRiftSnapshot snapshot, long room,
            out long checkpoint)
        {
            checkpoint = -1;
            if (!EndlessRiftStreamPlanner.TryDecode(room, out var run, out var index) || (index != 0 && index != 1)
                || !EmpoweredUberBossRules.ReplacesCheckpoint(snapshot, run))
                return false;
            checkpoint = run;
            return true;
        }

        /// <summary>
        /// Client-side test against the local endless choices. The epoch must be positive and no
        /// later than `_endlessBossEpoch`, and an uncleared choice must match both checkpoint and
        /// room. With epoch 4, `_endlessBossEpoch` 5 and a choice made at epoch 3, the call returns
        /// true by default and false when exactEpoch is set.
        /// </summary>
        private bool LocalUberChoice(long checkpoint, long room, long epoch,
            bool exactEpoch = false)
            => epoch > 0 && epoch <= _endlessBossEpoch && _endlessChoices.Any(choice =>
                choice.Checkpoint == checkpoint && choice.RoomId == room && !choice.Cleared
                && (exactEpoch ? choice.Epoch == epoch : choice.Epoch <= epoch));

        /// <summary>
        /// Host list of characters allowed to fight in a room. It stays empty unless the session is
        /// live, streamed, empowered and host-ready, and the room's combat is the selected
        /// candidate. The combat must also use the session's empowered content hash, sit on an uber
        /// checkpoint, and own that checkpoint's uncleared boss choice.
        /// </summary>
        private IReadOnlyList<(long Character, Vector3 Origin)> UberFighters(Session session, long room)
        {
            var fighters = new List<(long Character, Vector3 Origin)>();
            if (session.Closing || session.Resetting || session.Endless?.Stream == null
                || session.Plan?.Request.Empowered == null || !HostReady(session)
                || !_streamCombats.TryGetValue(session.Run, out var stream)
                || !stream.Rooms.TryGetValue(room, out var combat)
                || !EndlessCandidateSelected(stream, combat)
                || combat.Frozen.Layout.Request.Empowered?.ContentHash != session.Plan.Request.Empowered.ContentHash
                || !TryUberCheckpoint(combat.Frozen.Layout.Request.Empowered,
                    combat.Frozen.RoomId, out var checkpoint)
                || !stream.BossChoices.TryGetValue(checkpoint, out var choice)
                || choice.RoomId != room || choice.Cleared)
                return fighters;
            // Only members that pass `QuestFighter` and whose origin resolves, at or nearest, to
            // this room are listed, each with that origin.
            foreach (var member in session.Members.Values)
                if (QuestFighter(session, member, out var origin)
                    && session.Endless.Stream.RoomAtOrNearest(origin) == room)
                    fighters.Add((member.Character, origin));
            return fighters;
        }

        /// <summary>
        /// Sends a mirror request to one fighter only, and only while the room's director has an
        /// uber Balrog. The stamps written here are the values `AcceptUberMirrorWeapon` later
        /// requires to match.
        /// </summary>
        private void RequestUberMirrorWeapon(Session session, long room, long character, string nonce)
        {
            if (!_streamCombats.TryGetValue(session.Run, out var stream)
                || !stream.Rooms.TryGetValue(room, out var combat)
                || combat.Director.UberBalrog == null
                || !TryUberCheckpoint(combat.Frozen.Layout.Request.Empowered,
                    combat.Frozen.RoomId, out var checkpoint)
                || !UberFighters(session, room).Any(fighter => fighter.Character == character)) return;
            foreach (var member in session.Members.Values)
            {
                if (member.Character != character || !QuestFighter(session, member, out _)) continue;
                // `Bound` supplies the member-specific base packet; the loop returns after the
                // first matching fighter, so a call sends at most one packet.
                var request = Bound(session, member, "mirrorrequest");
                request.questMirrorNonce = nonce;
                request.streamBoss = checkpoint;
                request.streamDrop = room;
                request.streamHash = combat.Frozen.Encounters.ContentHash;
                // The selection epoch is stamped so that the packet goes stale as soon as the
                // stream selects again.
                request.streamBossEpoch = stream.SelectionEpoch;
                Send(member.Peer, request);
                return;
            }
        }

        /// <summary>
        /// Host check of a member's mirror packet. The packet must be endless and not a preview,
        /// and must match the member's character, character epoch and dismissal mark. Its nonce
        /// must be exactly 32 characters. Its selection epoch, checkpoint and encounter hash must
        /// equal the current stream values, and the member must still be a fighter in that room.
        /// </summary>
        private bool AcceptUberMirrorWeapon(Session session, Member member, RiftWalkPacket packet)
        {
            if (session.Plan?.Request.Empowered == null || session.QuestPreview != 0 || packet.questPreview != 0
                || !packet.endless || packet.character != member.Character
                || packet.characterEpoch != member.CharacterEpoch || packet.dismissedBefore != member.DismissedBefore
                || packet.questMirrorNonce.Length != 32
                || !_streamCombats.TryGetValue(session.Run, out var stream)
                || packet.streamBossEpoch != stream.SelectionEpoch
                || !stream.Rooms.TryGetValue(packet.streamDrop, out var combat)
                || !TryUberCheckpoint(combat.Frozen.Layout.Request.Empowered,
                    combat.Frozen.RoomId, out var checkpoint) || packet.streamBoss != checkpoint
                || combat.Frozen.Encounters.ContentHash != packet.streamHash
                || !UberFighters(session, packet.streamDrop).Any(fighter => fighter.Character == member.Character))
                return false;
            // The final word belongs to the Balrog director; with no uber Balrog in the room, the
            // null result compares unequal to true and the packet is rejected.
            return combat.Director.UberBalrog?.AcceptMirrorWeapon(
                member.Character, packet.questMirrorNonce, packet.questMirrorWeapon,
                packet.questMirrorDamage, packet.questMirrorBuild) == true;
        }

        /// <summary>
        /// Client check of an incoming mirror request against its own admission plan rather than
        /// host sessions. The epoch test here is not exact, so a choice made at or before the
        /// packet's epoch passes. The loot plan rebuilt from run, hash and room must carry the same
        /// empowered content hash and contain a "uber_balrog" actor.
        /// </summary>
        private bool IsUberMirrorRequest(RiftWalkPacket packet)
        {
            if (packet.questPreview != 0 || !packet.endless || _admissionPlan?.Request.Empowered == null
                || !Matches(packet) || !TryUberCheckpoint(_admissionPlan.Request.Empowered,
                    packet.streamDrop, out var checkpoint)
                || packet.streamBoss != checkpoint
                || !LocalUberChoice(checkpoint, packet.streamDrop, packet.streamBossEpoch)
                || !TryEndlessLootPlan(packet.run, packet.streamHash, packet.streamDrop, out var generation, out var room))
                return false;
            return generation.Request.Empowered?.ContentHash == _admissionPlan.Request.Empowered.ContentHash
                && room.Actors.Any(actor => actor.Creature.Id == "uber_balrog");
        }

        /// <summary>
        /// Decides whether a player may hit a mirror image. The image must carry the Rift
        /// checkpoint tag, be a mirror and be at Balrog stage 2, and the player must be alive with
        /// positive health. The remaining checks split by role: the host branch uses sessions and
        /// the director, the client branch uses the local plan.
        /// </summary>
        private bool CanFightUberImage(ZDO image, Player player)
        {
            if (!QuestBalrogDirector.RiftCheckpointTagged(image) || !QuestBalrogControl.IsMirror(image)
                || player == null || player.IsDead() || player.GetHealth() <= 0f
                || image.GetInt("mellarel.beyond.quest.balrog.stage", 0) != 2)
                return false;
            // Missing keys read as room -1 and an empty run.
            var room = image.GetLong("mellarel.beyond.rift.logical-room", -1);
            var run = image.GetString("mellarel.beyond.rift.run", "");
            // With no ZNet instance the code takes the client branch.
            if (ZNet.instance?.IsServer() ?? false)
            {
                // On the host, the slot stored on the image must lead to a session of the same run
                // and to a combat whose checkpoint equals the image's stored checkpoint. The
                // director must then allow the target, and the player must be among the room's
                // fighters.
                if (!_sessions.TryGetValue(image.GetInt("mellarel.beyond.rift.slot", -1), out var session)
                    || session.Run != run || !_streamCombats.TryGetValue(run, out var stream)
                    || !stream.Rooms.TryGetValue(room, out var combat)
                    || !TryUberCheckpoint(combat.Frozen.Layout.Request.Empowered, room, out var checkpoint)
                    || image.GetLong("mellarel.beyond.rift.checkpoint", -1) != checkpoint)
                    return false;
                return combat.Director.UberBalrog?.AllowsMirrorTarget(image, player) == true
                    && UberFighters(session, room).Any(fighter => fighter.Character == player.GetPlayerID());
            }
            // On the client, only the local player counts, and only while inside with the marker
            // present and matching run and slot. Unlike `IsUberMirrorRequest`, the choice epoch
            // stored on the image must match exactly, and the image layout must match the
            // generation's content hash.
            if (player != Player.m_localPlayer || _phase != "inside" || !HasMarker || !Inside || run != _run
                || _admissionPlan?.Request.Empowered == null
                || image.GetInt("mellarel.beyond.rift.slot", -1) != _slot
                || !TryEndlessLootPlan(run, image.GetString("mellarel.beyond.rift.hash", ""), room,
                    out var generation, out var encounter))
                return false;
            return generation.Request.Empowered?.ContentHash == _admissionPlan.Request.Empowered.ContentHash
                && QuestBalrogDirector.RiftCheckpointLayout(image, generation.ContentHash)
                && TryUberCheckpoint(generation.Request.Empowered, room, out var localCheckpoint)
                && image.GetLong("mellarel.beyond.rift.checkpoint", -1) == localCheckpoint
                && LocalUberChoice(localCheckpoint, room, image.GetLong("mellarel.beyond.rift.selection-epoch", 0), true)
                && encounter.Actors.Any(actor => actor.Creature.Id == "uber_balrog");
        }

        /// <summary>
        /// Decides whether an actor's death is worth XP and whether bloodmist applies. It first
        /// rejects invalid or stale ZDOs, ZDOs not held under their own uid, actors not owned by
        /// the Rift, and actors whose cheated flag is 2. It then tries four sources in order: a
        /// host quest session, a client quest admission, a finished quest journey, and finally a
        /// paid Rift plan. Only the last path can set bloodmist.
        /// </summary>
        internal bool TryActorXpContext(ZDO actor, out bool bloodmist)
        {
            bloodmist = false;
            if (actor == null || ZNet.instance == null || !actor.IsValid()
                || ZDOMan.instance?.GetZDO(actor.m_uid) != actor || !RiftCreatures.Owned(actor)
                || actor.GetInt(ZDOVars.s_cheated, 0) == 2)
                return false;
            var slot = actor.GetInt("mellarel.beyond.rift.slot", -1);
            var run = actor.GetString("mellarel.beyond.rift.run", "");
            // Quest previews 1, 2 and 3 use the ambush, rescue and Balrog directors. A closing
            // session still counts an actor whose health is zero or below (missing health reads as
            // 1), while a resetting session never counts.
            if (_sessions.TryGetValue(slot, out var entered) && entered.Run == run && entered.QuestPreview is >= 1 and <= 3
                && (!entered.Closing || actor.GetFloat(ZDOVars.s_health, 1) <= 0)
                && !entered.Resetting && (entered.QuestPreview switch
                {
                    1 => entered.Ambush?.MatchesActor(actor) == true,
                    2 => entered.Rescue?.MatchesActor(actor) == true,
                    _ => entered.Balrog?.MatchesActor(actor) == true
                })) return true;
            if (run == _run && slot == _slot && HasMarker && _admissionPlan?.Request.QuestPreview is >= 1 and <= 3
                && ExactQuestXpActor(actor, _admissionPlan.Request.QuestPreview, run, slot,
                    _admissionPlan.ContentHash)) return true;
            // After a quest's objectives reach the required count, dead actors still grant XP to
            // the local player recorded as the quest client. The layout hash is recreated from the
            // quest number.
            if (actor.GetFloat(ZDOVars.s_health, 1) <= 0 && _questJourney.quest is >= 1 and <= 3
                && _questJourney.objectives == QuestExpeditionProgress.Required(_questJourney.quest)
                && _questJourney.run == run
                && _questClientCharacter == Player.m_localPlayer?.GetPlayerID()
                && ExactQuestXpActor(actor, _questJourney.quest, run, slot,
                    QuestPreviewPlan.Create(_questJourney.quest).ContentHash)) return true;
            // The host's paid, live session plan wins; `??=` uses the client admission plan only
            // when no host plan was found.
            RiftPlan plan = null;
            if (_sessions.TryGetValue(slot, out var session) && session.Run == run && session.Paid
                && !session.Resetting && !session.Closing) plan = session.Plan;
            if (run == _run && slot == _slot && _paidLocal && HasMarker) plan ??= _admissionPlan;
            if (plan == null) return false;
            // Carrier-wing children skip the loot-profile check; every other actor needs a profile
            // whose tier equals the plan's rank.
            if (!RiftCarrierWing.OwnedChild(actor))
            {
                if (!RiftLootBridge.TryProfile(actor, out var expected) || expected.Tier != plan.Request.Rank)
                    return false;
            }
            // Bloodmist needs a non-early rank and an active bloodmist XP state keyed by the plan
            // and atlas hashes.
            bloodmist = !RiftTierProfile.IsEarly(plan.Request.Rank)
                && RiftBloodmistBridge.XpActive(actor, plan.ContentHash, plan.Request.Atlas.ContentHash);
            return true;
        }

        /// <summary>
        /// Quest numbers outside 1 to 3 never match an actor.
        /// </summary>
        private static bool ExactQuestXpActor(ZDO actor, int quest, string run, int slot, string layoutHash)
            => quest switch
            {
                1 => QuestAmbushDirector.IsExactActor(actor, run, slot, layoutHash),
                2 => QuestRescueDirector.IsExactActor(actor, run, slot, layoutHash),
                3 => QuestBalrogDirector.IsExactActor(actor, run, slot, layoutHash),
                _ => false
            };

        /// <summary>
        /// Diagnostic text listing at most 8 outcome records with at most 4 shares each, so at most
        /// 32 detail lines. A share with no recipient prints empty values, because concatenating a
        /// null nullable gives an empty string.
        /// </summary>
        internal string RewardStatus => _outcomes == null ? "Rift outcomes: no local host store."
            : "Rift outcomes: healthy=" + _outcomes.Healthy + "; loaded="
                + _outcomes.RetirementReady + "; generation=" + _outcomes.Generation + "\n"
                + string.Join("\n", _outcomes.Records.Take(8).SelectMany(outcome =>
                    outcome.shares.Take(4).Select(share =>
                    {
                        var recipient = _outcomes.RecipientFor(outcome, share.character);
                        return "event=" + outcome.Key + "; character=" + share.character + "; epoch="
                            + share.epoch + "; transaction=" + share.transaction
                            + "; goldResolved=" + recipient?.goldDone + "; point=" + recipient?.pointSequence
                            + "/" + recipient?.pointDone + "; tier=" + recipient?.tierSequence + "/"
                            + recipient?.tierDone + "; pointReady=" + _outcomes.CanDeliver(outcome, share.character, false)
                            + "; tierReady=" + _outcomes.CanDeliver(outcome, share.character, true);
                    })));

        /// <summary>
        /// Throttled so that each call at or after `_nextRewardDiagnostic` moves the next slot 30
        /// units of `Now` ahead, even when there are no records to log.
        /// </summary>
        private void TracePendingRewards()
        {
            if (Now < _nextRewardDiagnostic) return;
            _nextRewardDiagnostic = Now + 30;
            if (_outcomes?.Records.Any() == true) _log.LogInfo(RewardStatus);
        }

        /// <summary>
        /// Plain record of one chosen bloodmist spot: the checkpoint, room and selection epoch,
        /// plus the blueprint candidate index it came from.
        /// </summary>
        private sealed class BloodmistPlacement
        {
            internal long Checkpoint;
            internal long Room;
            internal long Epoch;
            internal RiftRoomBlueprint Blueprint;
            internal int Candidate;
            internal string Id = "";
        }

        /// <summary>
        /// Per-gate client state; `Expires` and `PortalRetryAt` are compared against `Now`-style
        /// times, and `Packet.run` ties the gate to an opener run.
        /// </summary>
        private sealed class Gate
        {
            internal RiftWalkPacket Packet;
            internal double Expires;
            internal RiftWalkPortal Portal;
            internal RiftPortalStyle PortalStyle;
            internal double PortalRetryAt;
            internal string QuestReadyPresentedToken = "";
        }

        /// <summary>
        /// Per-character membership in a host session. Each member gets its own fresh 32-hex-digit
        /// token, starts in the "support" phase and starts eligible.
        /// </summary>
        private sealed class Member
        {
            internal long Peer;
            internal long Character;
            internal long DismissedBefore;
            internal Vector3 Origin;
            internal float Yaw;
            internal int Participant;
            internal bool Requested;
            internal bool Ready;
            internal bool FromHub;
            internal bool PointGranted;
            internal bool UiBlocked;
            internal bool Arrived;
            internal bool QuestRecovery;
            internal bool QuestAdmitted;
            internal long EndlessGeneration;
            internal long EndlessDropGeneration;
            internal long EndlessBossEpoch;
            internal bool EndlessDropReady;
            internal bool EndlessRemoved;
            internal double Deadline;
            internal double NextSend;
            internal string Token = Guid.NewGuid().ToString("N");
            internal string Phase = "support";
            internal string CharacterEpoch = "";
            internal bool Eligible = true;
        }

        /// <summary>
        /// Host state for one opened Rift slot. Members are keyed by long id, and the combat, quest
        /// and endless parts hang off the same object, so the guards above test `Closing` and
        /// `Resetting` here.
        /// </summary>
        private sealed class Session
        {
            internal int Slot;
            internal int QuestPreview;
            internal BeyondDifficultyPreset Difficulty;
            internal CreaturePower? TabletBaseline;
            internal CreaturePower? TabletXpBaseline;
            internal RiftPlan Plan;
            internal RiftWalkPlanData Data;
            internal RiftNativeScene Scene;
            internal Task<(RiftPlan, string)> Planning;
            internal long Opener;
            internal long TabletSequence;
            internal long LeaderPeer;
            internal long LeaderCharacter;
            internal long ClearLeaderCharacter;
            internal int TraderProbe;
            internal Vector3 ClearLeaderPosition;
            internal Vector3 TraderPosition;
            internal bool TraderReady;
            internal double NextTraderProbe;
            internal Vector3 Gate;
            internal float GateYaw;
            internal double PreparationDeadline;
            internal double PreparationStarted;
            internal double GateUntil;
            internal double NextGate;
            internal RiftGatePlacementProof GateProof;
            internal double NextGateProofSend;
            internal double NextGateProofNotice;
            internal bool Published;
            internal bool EverEntered;
            internal bool Closing;
            internal bool Resetting;
            internal bool Tracked;
            internal bool Paid;
            internal bool PaymentQueued;
            internal bool PaymentComplete;
            internal bool Cleared;
            internal bool NoEntryClosed;
            internal bool OwnerAbandoned;
            internal Vector3 OpeningPosition;
            internal RiftCombatJournal Journal;
            internal RiftCombatDirector Combat;
            internal QuestAmbushDirector Ambush;
            internal QuestRescueDirector Rescue;
            internal QuestBalrogDirector Balrog;
            internal bool QuestBossPublished;
            internal bool QuestRecoveryOnly;
            internal bool QuestInteractionUsed;
            internal QuestDiscardConsent QuestDiscardConsent;
            internal double NextQuestScene;
            internal RiftEncounterPlan Encounters;
            internal double NextPlay;
            internal EndlessSession Endless;
            internal long BloodmistRevision;
            /// <summary>
            /// Each session gets a fresh hex GUID run id, which is the key into `_streamCombats`
            /// and the value stamped on Rift ZDOs.
            /// </summary>
            internal string Run = Guid.NewGuid().ToString("N");
            internal CancellationTokenSource Cancel = new();
            internal readonly Dictionary<long, Member> Members = new();
            internal int TraderRoom = -1;
            internal string Payment = "";
            internal int QuestPreparationFrame = -1;
            internal string ClosingReason = "";
            internal readonly RiftBloodmistLedger Bloodmist = new();
            internal readonly Dictionary<long, RiftBloodmistOfferState> BloodmistOffers = new();
            internal readonly ShrineSession Shrines = new();
        }

        /// <summary>
        /// Host-side tablet chest offer. Its collision helpers compare squared distances against
        /// the squared minimum spacing, so no square root is taken. With a spacing of 10, any offer
        /// closer than 10 units, meaning a squared distance under 100, collides.
        /// </summary>
        private sealed class TabletTreasureOffer
        {
            internal EmpoweredTabletChestPlacement Placement;
            internal EndlessRiftStreamRoom Room;
            internal RiftCombatJournal Journal;
            internal int Probe;
            internal bool Offered;
            internal bool Skipped;
            internal bool Attempted;
            internal bool Published;
            internal Vector3 Position;
            internal float Yaw;
            internal double NextSend;
            internal EmpoweredTabletChest Art;
            internal string Identity = "";
            // A chest keeps the same spacing from bloodmist offers, shrine offers and traders as
            // from other chests.
            private bool Near(Vector3 other) => (Position - other).sqrMagnitude <
                EmpoweredTabletChestRules.MinimumSpacing * EmpoweredTabletChestRules.MinimumSpacing;
            internal bool BloodmistCollides(IEnumerable<RiftBloodmistOfferState> offers) => offers.Any(o => o != null && Near(o.position));
            internal bool ShrineCollides(IEnumerable<ShrineRoom> rooms) => rooms.Any(r => r?.Offer != null && Near(r.Offer.position));
            /// <summary>
            /// Null entries are skipped, and only traders marked Ready block a chest.
            /// </summary>
            internal bool TraderCollides(IEnumerable<EndlessTraderNode> traders) => traders.Any(t => t != null && t.Ready && Near(t.Point));
        }

        /// <summary>
        /// Offers are keyed by room and per-room index, so one room can hold several chests.
        /// </summary>
        private sealed class TabletTreasureState
        {
            internal int Count;
            internal readonly Dictionary<(long Room, int Index), TabletTreasureOffer> Offers = new();
        }

        /// <summary>
        /// Client copy of a chest offer; `OwnsArt` records whether this client created the `Art`
        /// object it holds.
        /// </summary>
        private sealed class TabletTreasureClientOffer
        {
            internal long Room;
            internal int Index;
            internal Vector3 Position;
            internal float Yaw;
            internal bool Claimed;
            internal bool OwnsArt;
            internal EmpoweredTabletChest Art;
            internal string Identity = "";
        }

        /// <summary>
        /// Endless-stream progress for one session. Several fields start at -1 and `Generation`
        /// starts at 1, while the wanted window starts at rooms 0 through 3.
        /// </summary>
        private sealed class EndlessSession
        {
            internal uint Seed;
            internal RiftNativeStreamScene Stream;
            internal EndlessRiftStreamPlan Window;
            internal Task<EndlessRiftStreamPlan> Planning;
            internal long WantedFirst;
            internal long WalkGeneration;
            internal long WalkBossEpoch;
            internal long Forward;
            internal long MinimumSpine;
            internal bool InitialReady;
            internal bool Failed;
            internal bool TraderReady;
            internal bool DropActorsCleared;
            internal Vector3 TraderPoint;
            internal long DropGeneration;
            internal int TraderProbe;
            internal int DropStage;
            internal int PreparationTurn;
            internal long PreparationVisits;
            internal long GeometrySteps;
            internal long PropertySteps;
            internal EndlessPropertyProbe Probe;
            internal EndlessLooseItemCleanup DropCleanup;
            internal EndlessPropertyProbe PinProbe;
            internal double NextState;
            internal double NextDropSend;
            internal double NextDropProbe;
            internal double NextRewardRetry;
            internal double NextStallLog;
            internal double DropStarted;
            internal double NextDropWarning;
            internal long WantedLast = 3;
            internal long Generation = 1;
            internal long CompletedBoss = -1;
            internal long TraderBoss = -1;
            internal long DropId = -1;
            internal readonly HashSet<long> Pins = new();
            internal readonly Dictionary<long, string> PinReasons = new();
            internal readonly Dictionary<long, EndlessTraderNode> Traders = new();
            internal readonly Dictionary<long, SupplyRoom> Supplies = new();
            internal long PinProbeId = -1;
            internal long[] Party = Array.Empty<long>();
            internal string Status = L.Wire("Preparing connected rooms; walk forward to explore.");
            internal string StallReason = "";
            internal string WindowStall = "";
            internal string DropWait = "";
        }

        /// <summary>
        /// Trader spot in a stream room; `Ready` controls whether it is offered and whether it
        /// blocks nearby chests.
        /// </summary>
        private sealed class EndlessTraderNode
        {
            internal long RoomId;
            internal Vector3 Point;
            internal int Probe;
            internal bool Ready;
        }

        /// <summary>
        /// Combat state for one stream room, stored in `stream.Rooms`. The layout request, room id
        /// and encounter hash held in `Frozen` are the values the mirror checks compare against.
        /// </summary>
        private sealed class StreamRoomCombat
        {
            internal RiftStreamEncounter Frozen;
            internal EndlessRiftStreamRoom Descriptor;
            internal RiftCombatDirector Director;
            internal RiftCombatJournal Journal;
            internal int AccountedBounty;
            internal bool Retired;
        }
    }
}
