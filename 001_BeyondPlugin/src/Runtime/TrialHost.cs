/*
 * Gathers revival contexts, handles private anvil purchases and character bank transfers, recovers
 * floor footprints, sends boundary returns and accepts client-reported character state for the
 * host. Member requests are checked against journal records (recovery records, commerce
 * operations, bank transfers), persisted through _journal.Save and answered with TrialOrder
 * messages through _network.Order. AcceptCharacter has to run before the bank and purchase
 * comparisons, because it refreshes the epoch, balance and revision those comparisons read. The
 * BankLedger wraps the journal's own account and transfer lists, so ledger changes and journal
 * saves act on the same data. TickFloorRecovery checks one slot/floor pair per call and cycles
 * through 84 pairs.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Globalization;
using System.Linq;
using BepInEx.Logging;
using Beyond.Core;
using Beyond.Plugin.Integration;
using Beyond.Plugin.World;
using PassiveTree.RunicCraft;
using UnityEngine;

namespace Beyond.Plugin.Runtime
{
    internal sealed partial class TrialHost : IDisposable
    {
        /// <summary>
        /// Built once on first use of Bank and then reused, so it keeps wrapping the list instances
        /// the journal held at that moment.
        /// </summary>
        private BankLedger _bank;
        private float _nextCompletedRecords;
        private float _nextCompletedWarning;
        private int _completedCharacter;
        private IEnumerator<string> _completedClearFiles;
        private IEnumerator<string> _closedRiftFiles;

        private readonly BeyondSettings _settings;
        private readonly TrialNetwork _network;
        private readonly TrialWorld _world;
        private readonly TrialJournal _journal;
        private readonly PovAdapter _pov;
        private readonly ManualLogSource _log;
        private readonly TrialEnemyRecovery _recovery;
        /// <summary>
        /// Set once TickFloorRecovery has passed through all 84 slot/floor pairs; the shown code
        /// never clears it again.
        /// </summary>
        private bool _initialFloorChecksQueued;
        /// <summary>
        /// Combined cursor where slot is value % 4 and floor is value / 4, so 0 to 83 covers floors
        /// 0 to 20 for each of the 4 slots.
        /// </summary>
        private int _startupLayout;
        private float _nextState;
        private float _nextPlacement;
        private long _sequence;
        private int _spawnCursor;
        private float _nextEntryBlockedLog;
        private readonly IslandPreparationTrace _islandTrace;
        private long _islandSelectedVisitor;
        private double _nextIslandWarningSnapshot;
        private bool _pov6IslandOriginSet;
        private Vector3 _pov6IslandOrigin;
        private long _pov6IslandContextWorld;
        private int _pov6IslandLevel;
        private float _pov6IslandNextLevel;
        /// <summary>
        /// The preparation in progress, if any. Its slot counts as occupied during floor recovery,
        /// and its peer may not change bank coins.
        /// </summary>
        private PendingPreparation _preparing;
        private float _nextHubResetWarning;
        private NumberedShrineJournal _entryShrineJournal;
        private HostStartupStage _startupStage;
        private float _nextStartupLog;
        private float _nextRequestLog;
        private int _placementCursor;
        private bool _supportPersistenceBlocked;
        private bool _landmarkPersistenceBlocked;
        private bool _placementNativeError;
        private HostStartupStage _landmarkStage;
        private float _nextLandmarkLog;
        /// <summary>
        /// Pending coin-paid opening. Its State.Slot also keeps floor recovery away from that slot.
        /// </summary>
        private PendingCoinOpening _pendingOpening;

        /// <summary>
        /// Adds one RevivalContext for each session whose attempt is Placed or Open. Sessions in
        /// any other phase are skipped entirely rather than added with no peers.
        /// </summary>
        internal void AppendRevivalContexts(List<RevivalContext> contexts)
        {
            foreach (Session session in _sessions.Values)
            {
                if (session.Attempt.Phase != FloorPhase.Placed
                    && session.Attempt.Phase != FloorPhase.Open)
                {
                    continue;
                }
                // Checkpoint is 0 only when the floor is Placed and its success was already
                // issued. Every other case, including every Open floor, gets -1.
                RevivalContext context = new RevivalContext{
                    Run=session.Run,
                    Active=session.Attempt.Phase==FloorPhase.Open,
                    Checkpoint=session.Attempt.Phase==FloorPhase.Placed && session.SuccessIssued
                        ? 0
                        : -1
                };
                foreach (Member member in Members(session))
                {
                    // Only Reward or Inseparable members whose peer still resolves to a player are
                    // considered. Other memberships are skipped.
                    if ((member.Membership!=MemberInstance.Reward
                                && member.Membership!=MemberInstance.Inseparable)
                            || !TryPlayer(member.Peer, out string character,
                                out Vector3 position, out bool alive))
                    {
                        continue;
                    }
                    // The peer's current character must be the one stored on the member, so a peer
                    // that switched characters is not listed under the old membership.
                    if (character!=member.Character) continue;
                    // Character ids are kept as invariant-culture integer strings. An id that
                    // fails to parse, or a player standing outside this session's arena, is left
                    // out.
                    if (!long.TryParse(character, NumberStyles.Integer,
                            CultureInfo.InvariantCulture, out long characterValue)
                            || !_world.IsArena(position, session.Slot, session.Floor))
                    {
                        continue;
                    }
                    context.Peers.Add(new RevivalPeer{
                        Peer=member.Peer,
                        Character=characterValue,
                        Position=position,
                        Alive=alive,
                        Token=session.SupportToken
                    });
                }
                // The context is added even when no peer qualified and Peers stays empty.
                contexts.Add(context);
            }
        }

        /// <summary>
        /// Returns false only when the request is not "buyanvil". Every other path returns true
        /// after rejecting, replaying or queuing, or it throws when retained evidence contradicts
        /// the request. A transaction id that already has a commerce record is treated as a retry:
        /// it is checked against the saved binding and answered from the saved state, so no new
        /// charge is made. A new purchase passes rate, balance, early-stock, readiness, visit,
        /// station, authorization, catalogue, busy and history checks in that order before one
        /// CommerceOperation is bound and queued.
        /// </summary>
        private bool HandleAnvilPurchase(Member member, TrialRequest request,
            Vector3 position, bool alive)
        {
            if (request.kind!="buyanvil") return false;
            if (!member.AnvilPurchases)
            {
                RejectPurchase(member, request,
                    "Update Beyond before buying into private anvil stock.");
                return true;
            }
            // The transaction must parse as an N-format GUID other than Guid.Empty. It becomes the
            // commerce record id, so a retry with the same id finds the same record.
            if (!Guid.TryParseExact(request.transaction,"N",out Guid id)
                    || id==Guid.Empty)
            {
                RejectPurchase(member, request,
                    "Private purchase identity is unavailable.");
                return true;
            }
            // Replay path: the existing record must be the only one with this id, belong to this
            // character and be a direct private anvil purchase. Anything else throws rather than
            // touching retained evidence.
            CommerceOperation[] existing=_journal.Data.commerce.Where(
                    op => op.id==request.transaction).ToArray();
            if (existing.Length!=0)
            {
                if (existing.Length!=1 || existing[0].character!=member.Character
                        || !PrivateAnvilPurchasePolicy.IsDirect(existing[0]))
                {
                    throw new InvalidOperationException(
                        "Private purchase ID conflicts with retained commerce evidence.");
                }
                CommerceOperation saved=existing[0];
                AnvilPurchaseStationBinding.Binding bindingValue=
                    AnvilPurchaseStationBinding.ReadBinding(saved);
                // The request must name the same station object the world reports now. A missing
                // station or a different ZDO throws, so a replay never redirects delivery to
                // another anvil.
                ZDO saved_station=_world.CurrentAnvilPurchaseStation();
                ZDO request_station=ZDOMan.instance.GetZDO(new ZDOID(
                    request.targetUser,request.targetId));
                if (saved_station==null || saved_station!=request_station)
                {
                    throw new InvalidOperationException(
                        "Return to the exact saved private anvil; no destination was replaced.");
                }
                // The replay's offer, tab, amount, run and preparation are checked against the
                // saved binding before any answer is sent.
                AnvilPurchaseStationBinding.MatchRequest(bindingValue,saved,
                    request.anvilOffer,request.tab,request.amount,request.run,
                    request.preparation,saved_station);
                // The saved state picks the reply. "waiting" or "done" resends the commerce order,
                // "queued" runs reconciliation again, and any other state ends the purchase with
                // an empty reason.
                if (saved.state=="waiting" || saved.state=="done")
                    SendCommerce(member,saved);
                else if (saved.state=="queued")
                    ReconcileCommerce(member);
                else
                    EndPurchase(member,saved.id,"");
                return true;
            }
            // Requests less than 0.03 s after the member's last accepted one are rejected.
            // LastRequest changes only once this check passes, and the replay path above never
            // touches it.
            if (Time.unscaledTime-member.LastRequest<0.03f)
            {
                RejectPurchase(member, request,
                    "Purchase requested too quickly. No new purchase was authorized.");
                return true;
            }
            member.LastRequest=Time.unscaledTime;
            // Progress recovery is skipped here. The member's revision and balance are refreshed
            // first, so a mismatch that remains means the quote was made against an older saved
            // balance.
            AcceptCharacter(member,request,false);
            if (request.bankRevision!=member.BankRevision
                    || request.characterBalance!=member.BankBalance)
            {
                RejectPurchase(member, request,
                    "The saved balance changed. Reopen the current purchase quote.");
                return true;
            }
            // May be null. The null-propagating Early stock test lets a null record through, and
            // the visit check below then rejects it.
            RecoveryRecord record=HubRecord(member);
            if (record?.hubPrices?.EarlyStock==true)
            {
                RejectPurchase(member, request,
                    "Private anvil purchases are unavailable during an Early Rift trader visit.");
                return true;
            }
            // The station is looked up here so its failure reason is at hand, but the character
            // and visit checks are reported before any station problem.
            ZDO station=_world.CurrentAnvilPurchaseStation(out string stationReason);
            if (!alive || !member.CharacterReady)
            {
                RejectAnvilReadiness(member,request,"character",
                    "Wait for your living character's saved state to be ready.");
                return true;
            }
            if (record==null || !record.hubArrived || request.run!=record.run
                    || request.preparation!=record.hubToken)
            {
                RejectAnvilReadiness(member,request,"visit",
                    "This purchase quote belongs to an earlier or unfinished refuge visit. Reopen it after arrival.");
                return true;
            }
            if (station==null)
            {
                RejectAnvilReadiness(member,request,"station",stationReason);
                return true;
            }
            // The request's targetUser/targetId pair must equal the current station's ZDOID. A
            // station replaced while the quote was open is rejected.
            if (station.m_uid!=new ZDOID(request.targetUser,request.targetId))
            {
                RejectAnvilReadiness(member,request,"actor",
                    "The private anvil access point changed while this quote was open. Reopen the current anvil.");
                return true;
            }
            if (!AuthorizePrivateAnvilPurchasePeer(member.Peer,station))
            {
                RejectAnvilReadiness(member,request,"authorization",
                    "Move close to the current private anvil and reopen it after arrival. If a saved operation remains unresolved, Settings emergency dismissal is available outdoors.");
                return true;
            }
            // The offer must exist, match the tab, be stockable and unlocked for this character's
            // progress, be quoted in this visit at a price of at least 1, and exist in ObjectDB.
            // Totals must also derive a quantity and price from the requested amount. Every
            // failure gets the same rejection.
            ShopOffer offer=ShopCatalogue.ForRequest(request.anvilOffer);
            if (offer==null || request.tab!=offer.Tab || !Defs.Stockable(offer.Prefab)
                    || !ShopCatalogue.UnlockedForCharacter(offer,member.Best,
                        member.HighestRiftTier,member.NativeBossTier,
                        record.hubPrices,member.NativeBossMask,false)
                    || record.hubPrices?.Quoted(offer)!=true
                    || record.hubPrices.Get(offer)<1
                    || ObjectDB.instance.GetItemPrefab(offer.Prefab)==null
                    || !PrivateAnvilPurchasePolicy.Totals(request.amount,offer.Quantity,
                        record.hubPrices.Get(offer),out int quantity,out int price))
            {
                RejectPurchase(member, request,
                    "This exact native material packet is locked or absent from your visit's quote.");
                return true;
            }
            // When this refuses, nothing more is sent from here and the request counts as handled.
            if (!AllowDiscoveredPurchase(member,request,offer))
                return true;
            // Only one coin operation per character at a time. A blocked bank, busy commerce or a
            // pending bank transfer all defer the purchase.
            if (member.BankBlocked || CommerceBusy(member.Character)
                    || Bank.Pending(member.Character)!=null)
            {
                RejectPurchase(member, request,
                    "Wait for the previous saved coin operation to settle.");
                return true;
            }
            // Limits are 512 ids in the member's transaction set, 512 candidate purchases in this
            // run and 16384 candidate purchases across runs. The counts include only this
            // character's records that were not superseded by a reset.
            if (member.Transactions.Count>=512
                    || _journal.Data.commerce.Count(
                        op=>op.character==member.Character && !op.resetSuperseded
                            && op.run==record.run
                            && PrivateAnvilPurchasePolicy.IsCandidate(op))
                        >=512
                    || _journal.Data.commerce.Count(
                        op=>op.character==member.Character && !op.resetSuperseded
                            && PrivateAnvilPurchasePolicy.IsCandidate(op))
                        >=16384)
            {
                RejectPurchase(member, request,
                    "Private purchase history has reached its safety bound; existing property and receipts are retained.");
                return true;
            }
            // No commerce record has this id at this point. If the member's set already holds it,
            // the set and the journal disagree, and the method throws instead of authorizing a
            // purchase.
            if (member.Transactions.Contains(request.transaction))
            {
                throw new InvalidOperationException(
                    "Private purchase identity has retained visit evidence without its authorization.");
            }
            // The lower of the character's shop stock floor and the highest floor allowed by
            // native boss progress is stored. For example, if StockFloor gives 12 and HighestFloor
            // gives 8, the floor saved is 8.
            int privateFloor=Math.Min(ShopAccess.StockFloor(member.Best),
                ServerBossProgression.HighestFloor(member.NativeBossTier));
            CommerceOperation op=new CommerceOperation{
                id=request.transaction,
                character=member.Character,
                kind="purchase",
                world=ZNet.instance.GetWorldUID(),
                source=PrivateAnvilPurchasePolicy.Source(request.transaction),
                product=offer.Prefab,
                quantity=quantity,
                amount=price,
                floor=privateFloor,
                run=record.run,
                epoch=member.CharacterEpoch
            };
            // The order is schema requirement, then binding on op, then recording the id, then
            // queuing. QueueCommerce must return a record that matches op, otherwise the method
            // throws, so the queued operation and its binding cannot differ.
            _journal.RequirePrivateAnvilPurchaseSchema();
            AnvilPurchaseStationBinding.Create(op,station,record.hubToken,
                offer,request.amount,record.hubPrices.Get(offer));
            member.Transactions.Add(request.transaction);
            if (!QueueCommerce(member,"purchase",price,privateFloor,
                        record.run,op.source,op.id,offer.Prefab,quantity,0,0,null)
                    .Matches(op))
            {
                throw new InvalidOperationException(
                    "Private purchase queue differs from its retained binding.");
            }
            // Reconciliation runs right after queuing, and the request counts as handled whatever
            // it does.
            ReconcileCommerce(member);
            return true;
        }

        /// <summary>
        /// Rejects like RejectPurchase but also logs a warning, throttled by character, category
        /// and reason. The same key logs at most once every 10 seconds, while a different key logs
        /// at once. An empty reason is replaced by a generic retry message.
        /// </summary>
        private void RejectAnvilReadiness(Member member, TrialRequest request,
            string category, string reason)
        {
            if (string.IsNullOrEmpty(reason))
                reason="Recovering the private anvil access point. Try again shortly.";
            string key=member.Character+":"+category+":"+reason;
            if (key!=_anvilReadinessWarning
                    || Time.unscaledTime-_anvilReadinessWarningAt>=10f)
            {
                _anvilReadinessWarning=key;
                _anvilReadinessWarningAt=Time.unscaledTime;
                _log.LogWarning(
                    "Private anvil purchase readiness "+category+": "+reason);
            }
            RejectPurchase(member,request,reason);
        }

        /// <summary>
        /// Sends a private anvil commerce order, but only to members that support anvil purchases.
        /// The binding is authorized against the world again on every send, and the order carries
        /// the binding token and the station id. If authorization throws, nothing is sent and a
        /// warning keyed by op id and base message is logged at most every 10 seconds per key. A
        /// successful send clears the key, so a later failure logs at once.
        /// </summary>
        private void SendAnvilCommerce(Member member,CommerceOperation op,
            CommerceOperation copy)
        {
            if (!member.AnvilPurchases) return;
            try
            {
                AnvilPurchaseStationBinding.Binding binding=
                    AnvilPurchaseStationBinding.AuthorizeEnvelope(op,_world,
                        out ZDO station);
                // The kind is "commercedone" once op is done, otherwise "commerce". The copy is
                // what the client receives, while op supplies world, run and state.
                _network.Order(member.Peer, new TrialOrder {
                    kind=op.state=="done" ? "commercedone" : "commerce",
                    commerce=copy,world=op.world,run=op.run,
                    preparation=binding.token,
                    targetUser=station.m_uid.UserID,
                    targetId=station.m_uid.ID
                });
                _anvilPurchaseWait="";
            }
            catch (Exception ex)
            {
                string key=op.id+": "+ex.GetBaseException().Message;
                if (key!=_anvilPurchaseWait
                        || Time.unscaledTime-_anvilPurchaseWaitAt>=10f)
                {
                    _anvilPurchaseWait=key;
                    _anvilPurchaseWaitAt=Time.unscaledTime;
                    _log.LogWarning("Private anvil purchase authorization retained: "
                        +key);
                }
            }
        }

        /// <summary>
        /// True only for slots 0 to 3, once the enemy recovery scan is complete and no pending
        /// recovery position lies inside that slot's rift walk space.
        /// </summary>
        internal bool RiftSlotRecoveryReady(int slot)
        {
            return slot>=0 && slot<4
                && _recovery.ScanComplete
                && !_recovery.PendingAt(position=>RiftWalkSpace.Contains(slot,
                    position.x,position.y,position.z));
        }

        /// <summary>
        /// A slot/floor counts as returning when any member with Rift membership has a recovery
        /// record pointing at that same slot and floor.
        /// </summary>
        private bool FootprintReturning(int slot, int floor)
        {
            return _members.Values.Any(m => m.Membership == MemberInstance.Rift
                && _journal.Find(m.Character) is RecoveryRecord record
                && record.slot == slot && record.floor == floor);
        }

        /// <summary>
        /// Hands the floor reset four signals: whether the scan is complete, whether a player is on
        /// the floor, whether a member is returning, and whether pending enemy recovery lies inside
        /// that floor's arena or shop bounds.
        /// </summary>
        private bool FootprintAvailable(int slot, int floor)
        {
            return _floorReset.Available(slot, floor, _recovery.ScanComplete,
                FloorHasPlayer(slot, floor),
                FootprintReturning(slot, floor),
                _recovery.PendingAt(position => TrialFloorReset.Contains(position,
                    _world.ArenaAt(slot, floor), _world.ShopAt(slot, floor), floor)));
        }

        /// <summary>
        /// Checks one slot/floor pair per call; a cursor of 37 gives floor 9, slot 1. Slots used by
        /// an instance, a preparation or a pending opening are skipped without marking, while pairs
        /// with returning members are marked occupied. Otherwise the layout is released only if
        /// Prepare succeeds and the footprint is still free. An exception marks just that pair
        /// occupied, so the other floors keep being processed.
        /// </summary>
        private void TickFloorRecovery()
        {
            int floor=_startupLayout/4;
            int slot=_startupLayout%4;
            _startupLayout++;
            // After the 84th pair (4 slots × 21 floors) the cursor wraps to zero and the first
            // full pass is recorded.
            if (_startupLayout==84)
            {
                _startupLayout=0;
                _initialFloorChecksQueued=true;
            }
            bool occupied=_directory.Instances.Any(i => i.Slot==slot)
                || (_preparing!=null && _preparing.Slot==slot)
                || (_pendingOpening!=null && _pendingOpening.State.Slot==slot);
            if (occupied)
                return;
            if (FootprintReturning(slot,floor))
            {
                _floorReset.MarkOccupied(slot,floor);
                return;
            }
            try
            {
                // FootprintAvailable is evaluated only when Prepare returns true, because &&
                // short-circuits.
                if (_floorReset.Prepare(slot,floor,_world.ArenaAt(slot,floor),
                            _world.ShopAt(slot,floor), ReturnPoint,
                            _world.StoneReady,"")
                        && FootprintAvailable(slot,floor))
                {
                    _world.ReleaseLayout(slot,floor);
                }
            }
            catch (Exception ex)
            {
                _floorReset.MarkOccupied(slot,floor);
                _log.LogWarning(
                    "Beyond retained floor "+floor+" slot "+slot
                    +" recovery; independent floors remain available: "
                    +ex.Message);
            }
        }

        /// <summary>
        /// Created on first access over the journal's account and transfer lists, then cached in
        /// _bank.
        /// </summary>
        private BankLedger Bank => _bank ??= new BankLedger(
            _journal.Data.characterBankAccounts,
            _journal.Data.characterBankTransfers);

        /// <summary>
        /// Decides whether the local host player may change bank coins directly. Each group of
        /// checks sets reason first, so a false result carries the message of the first group that
        /// failed. The groups are: host and local player ready; no pending reset or dismissal; no
        /// open bank transfer or commerce; no preparation, opening, payment, trader or transfer
        /// activity; and an allowed location. With checkpointOnly the final balance comparison is
        /// skipped.
        /// </summary>
        internal bool CanGrantDeveloperBank(Player player, CharacterAccount account,
            bool checkpointOnly, out string reason)
        {
            reason = "Wait for the local Beyond host and character to finish loading.";
            if (_shutdown.Started || !_world.Ready || ZNet.instance?.IsServer()!=true
                || player==null || player!=Player.m_localPlayer
                || player.GetPlayerID()==0L || account==null || !account.Valid)
            {
                return false;
            }
            // The host's own UID is the member key, so only the player on the host machine can
            // pass.
            long peer=ZNet.GetUID();
            if (!_members.TryGetValue(peer,out Member member)
                || member.Peer!=peer
                || member.Character!=player.GetPlayerID().ToString(
                    CultureInfo.InvariantCulture)
                || !TryPlayer(peer,out string character,out Vector3 position,out bool alive)
                || !alive || character!=member.Character)
            {
                return false;
            }
            reason = "Finish the pending character reset or transaction dismissal before changing bank coins.";
            // Both ResetEpoch and ResetFromEpoch must be empty, and no dismissal save may be
            // pending.
            if (member.ResetEpoch.Length!=0 || member.ResetFromEpoch.Length!=0
                || _dismissalSavePending.Contains(character))
            {
                return false;
            }
            reason = "Finish pending bank transfers, purchases and rewards before changing bank coins.";
            // A transfer counts as open while waiting, or once settled until it is confirmed.
            if (_journal.Data.characterBankTransfers.Any(transfer => transfer.character==character
                    && (transfer.state=="waiting"
                        || (transfer.state=="settled" && !transfer.confirmed)))
                || CommerceBusy(character))
            {
                return false;
            }
            reason = "Finish your current portal preparation, payment or trader transfer before changing bank coins.";
            // Any of these belonging to this character or peer blocks the change: a coin-paid key
            // opening not yet opened or settled, a trader admission preparing or paying, a hub
            // transfer reserved or cancelled, or a busy peer in RiftWalk or Realm.
            if (_preparing?.Peer==peer || _opening?.character==character
                || Admission?.Opener==character || _stoneLease.Owner==peer
                || _journal.Data.keyOpenings.Any(opening => opening.coinPayment
                    && opening.character==character
                    && opening.state!="opened" && opening.state!="settled")
                || _journal.Data.traderAdmissions.Any(admission => admission.character==character
                    && (admission.state=="preparing" || admission.state=="paying"))
                || _journal.Data.hubTransfers.Any(transfer => transfer.character==character
                    && (transfer.state=="reserved" || transfer.state=="cancelled"))
                || BeyondPlugin.Instance?.RiftWalk?.BusyPeer(peer)==true
                || BeyondPlugin.Instance?.Runtime?.Realm?.BusyPeer(peer)==true)
            {
                return false;
            }
            reason = "Finish your visit or arrival, then use safe outdoor ground or the arrived trader refuge.";
            Session session=Owned(member);
            // Hub members must have no owned session and no recovery record, and must stand where
            // OpeningOutside accepts. Refuge members need an arrived, non-departing hub record
            // matching token and epoch. Any other membership is refused.
            if (member.Membership==MemberInstance.Hub)
            {
                if (session!=null || _journal.Find(character)!=null
                    || !OpeningOutside(position))
                {
                    return false;
                }
            }
            else if (member.Membership==MemberInstance.Refuge)
            {
                RecoveryRecord record=HubRecord(member);
                if (record==null || !record.hubArrived || record.hubDeparture.Length!=0
                    || !IsHubPeer(peer) || member.SupportToken!=record.hubToken
                    || (record.epoch.Length!=0 && record.epoch!=account.epoch)
                    || (session!=null && (session.Run!=record.run
                        || !session.Attempt.CanUseShop(character))))
                {
                    return false;
                }
                TraderVisitAdmission direct=DirectAdmission(member);
                // When the visit was paid for, the direct admission must be valid and arrived, and
                // must match payment, token and epoch.
                if (record.hubPayment.Length!=0 && (direct==null || !direct.Valid
                    || direct.state!="arrived"
                    || direct.payment!=record.hubPayment || direct.token!=record.hubToken
                    || direct.epoch!=account.epoch))
                {
                    return false;
                }
            }
            else return false;
            if (checkpointOnly)
            {
                reason="";
                return true;
            }
            reason="Wait for the host to acknowledge this character's current saved bank balance.";
            // The member and the saved journal account must both agree with the given account on
            // revision and balance. The epoch is checked against the member and dismissedBefore
            // against the saved account.
            BankAccount saved=_journal.Data.characterBankAccounts.Find(current =>
                current.character==character);
            if (!member.CharacterReady || member.BankBlocked || member.CharacterEpoch!=account.epoch
                || member.BankRevision!=account.revision || member.BankBalance!=account.balance
                || saved==null || saved.revision!=account.revision
                || saved.balance!=account.balance
                || saved.dismissedBefore!=account.dismissedBefore)
            {
                return false;
            }
            reason="";
            return true;
        }

        /// <summary>
        /// Returns false only for kinds it does not handle, and true otherwise, even when it
        /// ignores an invalid request. A deposit or withdraw is authorized and sent as bankdebit or
        /// bankcredit. The client's bankresult settles it with the amount moved and triggers
        /// banksettled. The client's bankconfirmed then marks it confirmed and trims it.
        /// bankdeclined settles a waiting transfer with nothing moved.
        /// </summary>
        private bool HandleBank(Member member, TrialRequest request,
            Vector3 position, bool alive)
        {
            if (request.kind=="bankdeclined")
            {
                BankTransfer transfer=Bank.Find(member.Character,request.transaction);
                // A decline is honoured only for a waiting transfer, and only when the client
                // reports a ready, unblocked character whose revision is already past the
                // transfer's.
                if (transfer==null || transfer.state!="waiting" || !request.characterReady
                    || request.bankBlocked || request.bankRevision<=transfer.revision) return true;
                if (!Bank.Settle(transfer,0)) return true;
                // Confirmed at once, since nothing moved and no banksettled acknowledgement is
                // needed.
                transfer.confirmed=true;
                AcceptCharacter(member,request,false);
                _journal.Save(true);
                SendState(member);
                Tell(member.Peer,L.Wire("A stale bank request was cancelled without moving coins. Please retry."));
                return true;
            }
            if (request.kind=="bankconfirmed")
            {
                BankTransfer transfer=Bank.Find(member.Character,request.transaction);
                // The confirmation must match the moved amount and can happen only once. The flag
                // is saved before trimming, and the journal is saved again after the "bank:" key
                // is freed.
                if (transfer==null || transfer.state!="settled" || transfer.moved!=request.amount
                    || transfer.confirmed) return true;
                transfer.confirmed=true;
                _journal.Save(true);
                Bank.Trim(member.Character);
                member.Transactions.Remove("bank:"+transfer.transaction);
                _journal.Save(true);
                return true;
            }
            if (request.kind=="bankresult")
            {
                BankTransfer transfer=Bank.Find(member.Character,request.transaction);
                // Settle uses the amount the client reports. On success the character state is
                // refreshed, saved, and the settled order is sent so the client can confirm.
                if (transfer==null || !request.characterReady || !Bank.Settle(transfer,request.amount))
                    return true;
                AcceptCharacter(member,request,false);
                _journal.Save(true);
                SendState(member);
                SendBankOrder(member,transfer);
                return true;
            }
            if (request.kind!="bankdeposit" && request.kind!="bankwithdraw") return false;
            // Only amounts of 500 and 2000 are accepted; any other amount is dropped without a
            // message.
            if (request.amount!=500
                && request.amount!=2000) return true;
            AcceptCharacter(member,request,false);
            // Stale quotes are dropped silently, after AcceptCharacter has had its chance to
            // refresh the member.
            if (request.bankRevision!=member.BankRevision
                || request.characterBalance!=member.BankBalance) return true;
            if (CommerceBusy(member.Character))
            {
                Tell(member.Peer,L.Wire("Waiting for the previous coin operation to finish."));
                return true;
            }
            if (!member.CharacterReady || member.BankBlocked)
            {
                Tell(member.Peer,L.Wire("Character bank needs recovery before coins can move. Evidence retained."));
                return true;
            }
            Session session=Owned(member);
            // Allowed where HubBankAllowed passes, or else only inside an owned refuge session of
            // the same run, with shop access, standing in the shop and within 8 units of the
            // trader.
            if (!HubBankAllowed(member,request,position,alive)
                    && (!alive || session==null || session.Run!=request.run
                        || member.Membership!=MemberInstance.Refuge
                        || !session.Attempt.CanUseShop(member.Character)
                        || !_world.IsShop(position,session.Slot,session.Floor)
                        || Vector3.Distance(position,_world.TraderAt(session.Slot,session.Floor))>8f))
                return true;
            // A new transfer reserves a "bank:" key in the member's transaction set, capped at
            // 512. A duplicate key or a full set drops the request. A retry of an existing
            // transfer skips this and goes to TryAuthorize again.
            if (Bank.Find(member.Character,request.transaction)==null)
            {
                if (member.Transactions.Count>=512
                        || !member.Transactions.Add("bank:"+request.transaction))
                    return true;
            }
            string kind=request.kind=="bankdeposit" ? "deposit" : "withdraw";
            // On failure the player gets the ledger's reason and a state refresh. On success the
            // ledger is trimmed and saved before the state and the debit or credit order go out.
            if (!Bank.TryAuthorize(member.Character,request.transaction,kind,request.amount,
                    out BankTransfer order, out string reason))
            {
                Tell(member.Peer,reason);
                SendState(member);
                return true;
            }
            Bank.Trim(member.Character);
            _journal.Save(true);
            SendState(member);
            SendBankOrder(member,order);
            return true;
        }

        /// <summary>
        /// A settled transfer is sent as banksettled with the coins moved. An unsettled one is sent
        /// as bankdebit for a deposit or bankcredit for a withdrawal, with the requested amount.
        /// For example, a settled 2000 deposit that moved 2000 sends banksettled with coins 2000.
        /// </summary>
        private void SendBankOrder(Member member,BankTransfer transfer)
        {
            _network.Order(member.Peer,new TrialOrder{
                kind=transfer.state=="settled" ? "banksettled"
                    : transfer.kind=="deposit" ? "bankdebit" : "bankcredit",
                transaction=transfer.transaction,
                coins=transfer.state=="settled" ? transfer.moved : transfer.amount,
                world=ZNet.instance.GetWorldUID(),
                bankKind=transfer.kind,bankAmount=transfer.amount,
                bankRevision=transfer.revision
            });
        }

        /// <summary>
        /// Resends the order for the character's pending transfer, or else for the first settled
        /// but unconfirmed one, after saving the journal. Nothing is sent while the character is
        /// not ready or a dismissal save is pending.
        /// </summary>
        private void ReconcileBank(Member member)
        {
            if (!member.CharacterReady || _dismissalSavePending.Contains(member.Character)) return;
            BankTransfer transfer=Bank.Pending(member.Character)
                ?? _journal.Data.characterBankTransfers.FirstOrDefault(t =>
                    t.character==member.Character && t.state=="settled" && !t.confirmed);
            if (transfer==null) return;
            _journal.Save(true);
            SendBankOrder(member,transfer);
        }

        /// <summary>
        /// Orders the client back to the floor's entry position. The boundary tracker is reset
        /// first, even when no order follows. Only a Reward or Inseparable member qualifies, and it
        /// needs no pending reset, the session's support token, a ready layout, an attempt neither
        /// cleared nor exhausted, and a matching non-shared recovery record. State is sent before
        /// the order, and the long.MaxValue check keeps the pre-increment of the sequence from
        /// overflowing.
        /// </summary>
        private void SendBoundaryReturn(Member member, Session session)
        {
            member.ArenaBoundary.Reset();
            if ((member.Membership!=MemberInstance.Reward
                        && member.Membership!=MemberInstance.Inseparable)
                    || member.ResetEpoch.Length!=0
                    || member.SupportToken!=session.SupportToken
                    || !_world.LayoutReady(session.Slot,session.Floor)
                    || session.Attempt.Phase==FloorPhase.Cleared
                    || session.Attempt.Phase==FloorPhase.Exhausted
                    || member.BoundarySequence==long.MaxValue)
            {
                return;
            }
            RecoveryRecord record=_journal.Find(member.Character);
            if (record==null || record.run!=session.Run || record.floor!=session.Floor
                    || record.slot!=session.Slot || record.epoch!=member.CharacterEpoch
                    || record.sharedHub)
            {
                return;
            }
            SendState(member);
            _network.Order(member.Peer, new TrialOrder{
                kind="floorboundary",
                world=ZNet.instance.GetWorldUID(),
                run=session.Run,
                preparation=session.SupportToken,
                floor=session.Floor,
                boundarySlot=session.Slot,
                boundaryCharacter=long.Parse(
                    member.Character,CultureInfo.InvariantCulture),
                characterEpoch=member.CharacterEpoch,
                boundaryMembership=member.Membership,
                boundarySequence=++member.BoundarySequence,
                position=_world.EntryAt(session.Slot,session.Floor)
            });
        }

        /// <summary>
        /// Finds a ready member with no pending reset whose character matches the invariant-culture
        /// string of the id, and returns its epoch. Returns false when no such member exists or its
        /// epoch is empty.
        /// </summary>
        internal bool TryCharacterEpoch(long character, out string epoch)
        {
            Member member=_members.Values.FirstOrDefault(candidate =>
                candidate.Character==character.ToString(CultureInfo.InvariantCulture)
                && candidate.CharacterReady && candidate.ResetEpoch.Length==0);
            epoch=member?.CharacterEpoch??"";
            return epoch.Length!=0;
        }

        /// <summary>
        /// Copies the client's reported character state onto the member after several gates. It
        /// does nothing while a reset is pending, or when the transaction dismissal is not
        /// accepted. A revision below the ledger's blocks the bank instead. If any field fails
        /// validation, CharacterReady becomes false and nothing is copied. With recoverProgress, a
        /// higher saved completion is sent back to the client.
        /// </summary>
        private void AcceptCharacter(Member member,TrialRequest request,
            bool recoverProgress=true)
        {
            if (member.ResetEpoch.Length!=0)
                return;
            if (!AcceptTransactionDismissal(member,request))
                return;
            // For example, with the member at revision 5 and balance 1000, a request at revision 4
            // is ignored. So is one at revision 5 with balance 900, while revision 6 goes on.
            if (member.CharacterReady
                && (request.bankRevision<member.BankRevision
                    || (request.bankRevision==member.BankRevision
                        && request.characterBalance!=member.BankBalance)))
                return;
            // Compared even when the member is not ready yet, so a client behind the saved ledger
            // is blocked rather than accepted.
            if (request.bankRevision<Bank.Revision(member.Character))
            {
                member.BankBlocked=true;
                return;
            }
            // Accepted ranges are an N-format GUID epoch, best from -1 to 20, rift tier from 1 to
            // 10, balance from 0 to 1000000000, and revision from 0 up to but not including
            // long.MaxValue.
            member.CharacterReady=request.characterReady
                && Guid.TryParseExact(request.characterEpoch,"N",out _)
                && request.characterBest>=-1 && request.characterBest<=20 && request.characterRiftTier>=1
                && request.characterRiftTier<=10
                && request.characterBalance>=0 && request.characterBalance<=1000000000
                && request.bankRevision>=0 && request.bankRevision<long.MaxValue;
            if (!member.CharacterReady)
                return;
            member.CharacterEpoch=request.characterEpoch;
            member.Best=request.characterBest;
            member.FullReset=request.characterFullReset;
            member.HighestRiftTier=request.characterRiftTier;
            member.BankBalance=request.characterBalance;
            member.BankRevision=request.bankRevision;
            member.BankBlocked=request.bankBlocked;
            member.Deaths=request.deaths;
            member.BossKills=request.bossKills;
            member.TrackingSince=request.trackingSince;
            // The ledger receives the accepted balance and revision after every successful
            // acceptance, whether or not progress is then recovered.
            Bank.Synchronize(member.Character,member.BankBalance,member.BankRevision);
            if (!recoverProgress)
                return;
            CompletionRecord completion=_journal.Data.completions.Find(
                c => c.character==member.Character);
            // Progress is resent only when the completion is above Best and its epoch matches, or
            // it has no epoch and the client allows legacy progress.
            if (completion!=null && completion.highest>member.Best
                    && (completion.epoch==member.CharacterEpoch
                        || (completion.epoch.Length==0
                            && request.allowLegacyProgress)))
            {
                SendProgress(member,completion.highest);
            }
        }

        /// <summary>
        /// Sends the floor the client should record as progress, tagged with the member's epoch and
        /// the world id.
        /// </summary>
        private void SendProgress(Member member,int floor)
        {
            _network.Order(member.Peer,new TrialOrder{
                kind="characterprogress",
                characterEpoch=member.CharacterEpoch,
                floor=floor,
                world=ZNet.instance.GetWorldUID()
            });
        }

    }
}
