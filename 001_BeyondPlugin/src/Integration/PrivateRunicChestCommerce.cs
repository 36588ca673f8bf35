/*
 * Carries out a direct purchase of rune currency into the player's personal runic chest as a
 * crash-recoverable sequence, and later finds and authorizes the retirement of finished evidence.
 * Handle validates the order, resolves the chest station and admits the purchase against the saved
 * account and catalogue. It then writes write-once evidence files in order: started (.s), frozen
 * payload (.f), mutation (.m) and done (.d), each tied to the earlier ones by SHA-256 hashes,
 * while mirroring the operation as waiting in two custom-data keys. The debit, delivery and
 * account change run inside one chest action, whose checkpoint result decides whether the receipt
 * goes back to waiting or is proven complete. NextCompletedRetirement examines one started file
 * per call, and AuthorizeCompletedRetirement rechecks the hash fence it produced before the files
 * may be retired.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Beyond.Core;
using Beyond.Plugin.Runtime;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Beyond.Plugin.Integration;

internal static class PrivateRunicChestCommerce
{
    /// <summary>
    /// Binds the player, chest ZDO, trial state and operation of the purchase Handle is running, so
    /// OwnContext can recognize that purchase; Handle sets all four together.
    /// </summary>
    private sealed class HandlerScope
    {
        internal Player Player;
        internal ZDO Actor;
        internal TrialState State;
        internal CommerceOperation Operation;
    }

    /// <summary>
    /// Non-null only from the station lookup in Handle until its finally block; while set, Handle
    /// refuses a second purchase and DismissalBusy is true.
    /// </summary>
    private static HandlerScope _scope;
    /// <summary>
    /// Unscaled time before which Warn stays silent; each shown warning pushes it 10 seconds ahead.
    /// </summary>
    private static float _warningAt;
    /// <summary>
    /// Custom-data key holding the portable copy of the waiting operation; Waiting writes it with
    /// the same text as the per-operation receipt key.
    /// </summary>
    private const string PortableKey = "mellarel.beyond.runic-chest-purchase.v1";
    /// <summary>
    /// Upper bound for each evidence file and its JSON text: 16 × 1024 × 1024 = 16,777,216 bytes.
    /// </summary>
    private const int EvidenceBytes = 16 * 1024 * 1024;
    /// <summary>
    /// Kind tag stamped on retirement candidates and required back by AuthorizeCompletedRetirement.
    /// </summary>
    private const string RetirementKind = "runic-chest-purchase-owner";
    /// <summary>
    /// Enumerator over the started (.s) files of one character's purchase folder, advanced by one
    /// file per NextCompletedRetirement call.
    /// </summary>
    private static IEnumerator<string> _purchaseRetirementScan;
    /// <summary>
    /// Owner and the two custom-data snapshots the current or last scan was started against; a
    /// finished scan restarts only when one of them changes.
    /// </summary>
    private static long _purchaseRetirementOwner;
    private static string _purchaseRetirementCheckpoint;
    private static string _purchaseRetirementProperty;

    /// <summary>
    /// True while Handle holds a purchase scope, which also makes RetirementAuthority refuse.
    /// </summary>
    internal static bool DismissalBusy { get { return _scope != null; } }
    /// <summary>
    /// Player id as an invariant-culture decimal string, the form compared with op.character.
    /// </summary>
    private static string Owner(Player player) { return player.GetPlayerID().ToString(CultureInfo.InvariantCulture); }

    /// <summary>
    /// Tells callers whether they run inside the current Handle call for the same player object,
    /// trial state object, chest ZDO, world and run; the live world id must also still equal the
    /// operation's world.
    /// </summary>
    internal static bool OwnContext(Player player, ZDO actor, TrialState state)
    {
        HandlerScope scope = _scope;
        return scope != null && ReferenceEquals(scope.Player, player) && ReferenceEquals(scope.State, state)
            && actor != null && actor.m_uid == scope.Actor.m_uid && state.world == scope.Operation.world && state.run == scope.Operation.run
            && ZNet.instance != null && ZNet.instance.GetWorldUID() == scope.Operation.world && PrivateRunicChestPurchasePolicy.IsDirect(scope.Operation);
    }

    /// <summary>
    /// Reads the receipt CommerceOwner holds for this operation, and no receipt means not done. A
    /// receipt that no longer matches the authorization, or whose state is neither waiting nor
    /// done, throws, so Handle lands in its catch path before any debit.
    /// </summary>
    private static bool NativeDone(Player player, CommerceOperation op)
    {
        if (!CommerceOwner.TryReceipt(player, op, out string raw)) { return false; }
        var receipt = Operation(raw);
        if (!receipt.Matches(op)) { throw new InvalidDataException("Private purchase native receipt differs from its exact authorization."); }
        if (receipt.state is not "waiting" and not "done") { throw new InvalidDataException("Private purchase receipt is unsupported; originals retained."); }
        return receipt.state == "done";
    }

    /// <summary>
    /// A resumed purchase needs both custom-data copies, the portable key and the receipt key, each
    /// matching op and each still waiting; if either is missing the result is false.
    /// </summary>
    private static bool WaitingMatches(Player player, CommerceOperation op)
    {
        if (!player.m_customData.TryGetValue(PortableKey, out string portable)
            || !player.m_customData.TryGetValue(CommerceOwner.ReceiptKey(op.id), out string native)) { return false; }
        var portableOperation = Operation(portable);
        var nativeOperation = Operation(native);
        return portableOperation.Matches(op) && nativeOperation.Matches(op)
            && portableOperation.state == "waiting" && nativeOperation.state == "waiting";
    }

    /// <summary>
    /// Resolves the order's target ZDOID to its live Container and requires that the container's
    /// own network view points back to the same ZDO and that it is a runic chest station, so a
    /// purchase goes ahead only while that exact chest is loaded.
    /// </summary>
    private static Container Station(TrialOrder order)
    {
        ZDO actor = ZDOMan.instance?.GetZDO(new ZDOID(order.targetUser, order.targetId));
        GameObject instance = actor == null ? null : ZNetScene.instance?.FindInstance(actor.m_uid);
        var station = instance == null ? null : instance.GetComponent<Container>();
        if (station == null || actor == null || station.GetComponent<ZNetView>()?.GetZDO()?.m_uid != actor.m_uid || !PrivateRunicChest.IsStation(station))
        {
            throw new InvalidOperationException("Return to the current Personal Runic Chest before completing this purchase.");
        }
        return station;
    }

    /// <summary>
    /// Throws unless every blocking service is idle, the trial state belongs to this world and run
    /// with membership 3 and a matching character epoch, and the player is alive, not teleporting
    /// and not in a cutscene.
    /// </summary>
    private static void Admission(Player player, CommerceOperation op, TrialState state)
    {
        if (!CharacterSave.Checkpointed || BankIntentFile.Blocked(player) || ProphecyService.InventoryBlocked(player) || PrivateRunicChest.Blocked(player)
            || PrivateBeyondAnvil.Blocked(player) || Pov6IslandTransactions.Blocked(player)
            || state.world != op.world || state.run != op.run || !state.characterReady || !state.sharedHub || !state.hubArrived
            || state.membership != 3 || CharacterSave.Get(player).epoch != state.characterEpoch || player.IsDead() || player.IsTeleporting() || player.InCutscene())
        {
            throw new InvalidOperationException("Finish the current saved operation and return to your personal runic chest.");
        }
        // The split of the price must still be the authorized one: bankPart = min(beforeBalance,
        // amount) and carriedPart is the rest. For beforeBalance 30 and amount 50, bankPart is 30
        // and carriedPart is 20, so the saved balance must still be 30 at the same revision and
        // the player must still carry at least 20 coins.
        var account = CharacterSave.Get(player);
        if (account.balance != op.beforeBalance || account.revision != op.revision || op.bankPart != Math.Min(op.beforeBalance, op.amount)
            || op.carriedPart != op.amount - op.bankPart || PovAdapter.Coins(player) < op.carriedPart)
        {
            throw new InvalidOperationException("The authorized bank or carried coin balance changed before purchase.");
        }
        // An offer no longer in the catalogue is accepted only when it is a retired supply that is
        // still quoted and unlocked for this character.
        ShopOffer offer = RuneChestShopCatalogue.OfferFor(op.product, state);
        if (offer == null && Pov6ShopSupplies.Retired(op.product))
        {
            var retired = ShopCatalogue.ForAuthorizedPrivatePurchase(op, state.prices);
            if (retired != null && state.prices.Quoted(retired) && ShopCatalogue.UnlockedForCharacter(retired, state.best, state.shopRiftTier, state.LocalBossTier, state.prices, 0, false))
            {
                offer = retired;
            }
        }
        // The packet count is op.quantity / offer.Quantity with integer division, and Totals must
        // turn it back into exactly op.quantity items and op.amount coins at the current price;
        // with packets of 5, an order of 15 items gives 3 packets. The offer looked up for the
        // authorization must also be the same object reference chosen above.
        if (!RuneChestShopCatalogue.IsCurrency(op.product) || offer == null
            || !ReferenceEquals(ShopCatalogue.ForAuthorizedPrivatePurchase(op, state.prices), offer)
            || !PrivateRunicChestPurchasePolicy.Totals(op.quantity / offer.Quantity, offer.Quantity, state.prices.Get(offer), out int items, out int amount)
            || items != op.quantity || amount != op.amount)
        {
            throw new InvalidOperationException("This exact rune packet is no longer eligible at its quoted price.");
        }
    }

    /// <summary>
    /// Counts custom-data entries under the commerce prefix whose text mentions a runic chest
    /// operation. Each must parse as a direct purchase or the check throws, and finding the
    /// 16,384th such entry (16 × 1024) refuses a new purchase.
    /// </summary>
    private static void ReceiptCapacity(Player player)
    {
        int receipts = 0;
        foreach (var item in player.m_customData)
        {
            if (item.Key.StartsWith("mellarel.beyond.commerce.", StringComparison.Ordinal) && item.Value.IndexOf("runechest:", StringComparison.Ordinal) >= 0
                && !PrivateRunicChestPurchasePolicy.IsDirect(Operation(item.Value))) { throw new InvalidDataException("Retained private purchase evidence is invalid."); }
            if (item.Key.StartsWith("mellarel.beyond.commerce.", StringComparison.Ordinal) && item.Value.IndexOf("runechest:", StringComparison.Ordinal) >= 0
                && ++receipts >= 16 * 1024)
            {
                throw new InvalidOperationException("Private purchase receipts have reached their safety bound; stored property can still be withdrawn.");
            }
        }
    }

    /// <summary>
    /// Builds the one item this purchase delivers and returns it serialized by
    /// ProphecyRewards.Save; Handle calls it only on a fresh start and freezes the result in the .f
    /// file.
    /// </summary>
    private static string FreshPayload(Player player, CommerceOperation op, int balanceStockRevision)
    {
        ItemDrop.ItemData item;
        // There are three sources: the recreation rune, supply rewards with a random generator
        // seeded from four bytes of a new Guid, or a single-stack clone of the native currency
        // template stamped with the current world level.
        if (op.product == "mellarel.beyond.rune-recreation") { item = RecreationRune.Create(); }
        else if (Pov6SupplyRewards.Handles(op.product))
        {
            item = Pov6SupplyRewards.Create(Pov6ShopPayloads.Context(player, op, balanceStockRevision), op.product, new System.Random(BitConverter.ToInt32(Guid.NewGuid().ToByteArray(), 0)));
        }
        else
        {
            if (!RuneChestShopCatalogue.IsCurrency(op.product)) { throw new InvalidDataException("Unsupported direct rune constructor."); }
            GameObject template = PovAdapter.Item(op.product);
            var templateItem = template == null ? null : template.GetComponent<ItemDrop>()?.m_itemData;
            if (template == null || templateItem?.m_shared == null) { throw new InvalidDataException("The native rune template is unavailable."); }
            item = templateItem.Clone();
            item.m_dropPrefab = template;
            item.m_worldLevel = (byte)Game.m_worldLevel;
            item.m_stack = 1;
        }
        // Tagging the origin must leave the cheated flag unchanged, so it is saved and put back
        // around the call.
        bool cheated = item.m_cheated;
        BeyondItemOrigin.Created(item, "shop", op.id);
        item.m_cheated = cheated;
        return ProphecyRewards.Save(item);
    }

    /// <summary>
    /// Returns false only when the order carries no runic chest purchase candidate; every other
    /// case counts as handled, including orders silently dropped for the wrong player, world, state
    /// or kind.
    /// </summary>
    internal static bool Handle(TrialOrder order, TrialState state, Action<TrialRequest> reply)
    {
        var op = order.commerce;
        if (op == null || !PrivateRunicChestPurchasePolicy.IsCandidate(op)) { return false; }
        Player player = Player.m_localPlayer;
        if (player == null || ZNet.instance == null || !PrivateRunicChestPurchasePolicy.IsDirect(op) || op.state != "waiting" || order.riftClear != null
            || op.character != Owner(player) || op.world != ZNet.instance.GetWorldUID() || order.world != op.world || order.kind is not ("commerce" or "commercedone"))
        {
            return true;
        }
        // Without local authority, the purchase goes ahead only when the server side is ready or
        // locally checkpointed and the character save is checkpointed.
        if (!ServerCharacterOperations.LocalAuthority(player) && (!ServerCharacterOperations.Ready(player) && !ServerCharacterOperations.LocalCheckpointed(player) || !CharacterSave.Checkpointed)) { return true; }

        // visitOpen records whether the chest projection must be closed afterwards. ownsVisit
        // decides whether a failure replies declined (false) or stays silent because evidence
        // exists and is left to resume (true).
        bool visitOpen = false;
        bool ownsVisit = true;
        // Sends a commerceresult reply with the given status; it is used for both done and
        // declined.
        void Declined(string status) { reply(new TrialRequest { kind = "commerceresult", transaction = op.id, result = status }); }
        try
        {
            // A done native receipt means the goods were already delivered: only the completion
            // proof is finished and the result reported, with no second delivery.
            if (NativeDone(player, op))
            {
                if (!Complete(player, op)) { throw new InvalidDataException("Private purchase completion needs its retained native/evidence proof; no delivery was repeated."); }
                // For commercedone, the receipt kept in custom data gets confirmed set to true and
                // is rewritten in compact form. Without that key, a receipt found through
                // CommerceOwner is confirmed through the financial checkpoint instead.
                if (order.kind == "commercedone")
                {
                    if (player.m_customData.TryGetValue(CommerceOwner.ReceiptKey(op.id), out string confirmed))
                    {
                        var document = Parse(confirmed, 16 * 1024);
                        document["confirmed"] = true;
                        player.m_customData[CommerceOwner.ReceiptKey(op.id)] = Canonical(document);
                    }
                    else if (CommerceOwner.TryReceipt(player, op, out string receipt)) { FinancialCompletionCheckpoint.ConfirmCommerce(player, Operation(receipt)); }
                    reply(new TrialRequest { kind = "commerceconfirmed", transaction = op.id });
                }
                else { Declined("done"); }
                return true;
            }
            // An unfinished purchase ignores confirmation orders and is not started while the
            // marketplace ledger is mutating.
            if (order.kind == "commercedone") { return true; }
            if (MarketplaceLedger.Mutating) { return true; }
            // Only one purchase may run at a time, and the order must belong to the operation's
            // run.
            if (_scope != null || state == null || order.run != op.run) { throw new InvalidOperationException("The private purchase has no current authenticated visit."); }
            // Any evidence file means an earlier attempt got past preparation. It may resume only
            // with a matching intent, both waiting copies and no .m file, since a .m file means
            // the debit and delivery may already have begun.
            bool evidence = Exists(player, op);
            if (evidence)
            {
                if (!CommerceOwner.IntentMatches(player, op) || !WaitingMatches(player, op) || Has(player, op, ".m")) { throw new InvalidDataException("A prepared private purchase is ambiguous; exact originals retained without replay."); }
                ownsVisit = true;
            }
            else
            {
                // No evidence means a fresh start, so any leftover intent, blocking state or
                // receipt for this id is refused before a new payload could be created.
                if (CommerceOwner.IntentMatches(player, op) || CommerceOwner.Blocked(player) || PortableBlocked(player) || player.m_customData.ContainsKey(CommerceOwner.ReceiptKey(op.id))) { throw new InvalidDataException("A previous private purchase preparation needs recovery; no payload was regenerated."); }
                ownsVisit = false;
            }
            // When the server must run the operation, Defer may queue a rerun of Handle with the
            // same arguments; a true result ends this call.
            if (!ServerCharacterOperations.LocalAuthority(player) && ServerCharacterOperations.Defer(player, "private-runes-purchase", () => Handle(order, state, reply))) { return true; }
            var station = Station(order);
            var actor = station.GetComponent<ZNetView>().GetZDO();
            // Set before Admission and the chest calls below, so OwnContext answers true for the
            // rest of this attempt; the outer finally clears it.
            _scope = new HandlerScope { Player = player, Actor = actor, State = state, Operation = op };
            Admission(player, op, state);
            // The result is remembered so the finally block closes the projection only if this
            // call opened it.
            visitOpen = PrivateRunicChest.PurchaseProjection(player, station);
            if (string.IsNullOrEmpty(Pov6IslandTransactions.LocalContext?.Invoke(actor))) { throw new InvalidOperationException("The personal runic chest visit is not ready for this operation."); }
            string unavailable = PrivateRunicChest.PurchaseUnavailable(player, op.product, op.quantity);
            if (unavailable.Length > 0) { throw new InvalidOperationException(unavailable); }

            JObject started;
            JObject frozen;
            if (evidence)
            {
                // Resume the committed checkpoint, authorization, delivery payload, and financial transition only.
                started = Started(player, op);
                // The resumed attempt must see exactly the before-state recorded at start, so a
                // changed chest or account aborts before any debit.
                frozen = Frozen(player, op, started);
                if (!JToken.DeepEquals(started["before"], PrivateRunicChest.PurchaseBefore(player))) { throw new InvalidDataException("Prepared private purchase before-state changed; no debit or delivery was attempted."); }
            }
            else
            {
                // A fresh purchase writes in a fixed order: intent, both waiting copies, started
                // (.s), then the frozen payload (.f) hashed against started. ownsVisit turns true
                // before the first write, because from then on a failure leaves evidence to resume
                // rather than a request to decline.
                ReceiptCapacity(player);
                if (Pov6SupplyRewards.Handles(op.product))
                {
                    string supplyCapacity = Pov6SupplyRewards.Unavailable(Pov6ShopPayloads.Context(player, op, state.prices.balanceStockRevision), op.product, false);
                    if (supplyCapacity.Length > 0) { throw new InvalidOperationException(supplyCapacity); }
                }
                // started holds schema 1, the operation as parsed JSON, and the purchase
                // before-state.
                started = new JObject { ["schema"] = 1, ["op"] = Parse(JsonUtility.ToJson(op), 16 * 1024), ["before"] = PrivateRunicChest.PurchaseBefore(player) };
                ownsVisit = true;
                CommerceOwner.Begin(player, op);
                Waiting(player, op);
                Write(player, op, ".s", started);
                string payload = FreshPayload(player, op, state.prices.balanceStockRevision);
                frozen = new JObject { ["schema"] = 1, ["started"] = Hash(Canonical(started)), ["payload"] = payload, ["payloadHash"] = Hash(payload) };
                Write(player, op, ".f", frozen);
                frozen = Frozen(player, op, started); // compare native identity through the durable representation
            }

            // The chest action keyed by purchase:id must be a new outer action. The mutation runs
            // inside it, and End receives any captured failure.
            var action = PrivateRunicChest.Begin(station, "purchase:" + op.id);
            if (action == null || !action.Outer) { throw new InvalidOperationException("The private purchase could not acquire its exact saved action."); }
            Exception failure = null;
            FinancialCompletionCheckpoint.Change pendingFinancial = null;
            try
            {
                // The .m record binds the started and frozen hashes to the action id; once it
                // exists, Handle refuses to resume this operation.
                var mutation = new JObject { ["schema"] = 1, ["started"] = Hash(Canonical(started)), ["frozen"] = Hash(Canonical(frozen)), ["action"] = action.Id };
                Write(player, op, ".m", mutation);
                // Only the carried part of the price is taken from the inventory; op.Apply must
                // then succeed against the current account, or the action ends with a failure.
                if (op.carriedPart > 0) { BankInventory.TakeCoins(player, op.carriedPart); }
                PrivateRunicChest.AddPurchased(action, frozen["payload"].Value<string>(), op.id, op.quantity);
                if (!op.Apply(CharacterSave.Get(player))) { throw new InvalidOperationException("Private purchase account changed during mutation; actual property retained."); }
                var final = Operation(JsonUtility.ToJson(op));
                final.state = "done";
                // The done receipt is a copy of the operation with state done, written over the
                // waiting copy under the receipt key, and the financial change is staged so it can
                // be restored.
                player.m_customData[CommerceOwner.ReceiptKey(op.id)] = JsonUtility.ToJson(final);
                pendingFinancial = FinancialCompletionCheckpoint.StageCommerce(player, final);
            }
            catch (Exception error) { failure = error; }
            finally { PrivateRunicChest.End(action, failure); }
            // A failed checkpoint restores the staged financial change and rewrites both waiting
            // copies, leaving the evidence files in place.
            if (!action.CheckpointSucceeded)
            {
                pendingFinancial?.Restore();
                Waiting(player, op);
                throw new InvalidDataException("Private purchase did not finish its character checkpoint; actual property and pending evidence retained. " + action.Error);
            }
            // A saved action without its completion record, or without a .d proof from Complete,
            // throws without delivering again.
            if (!action.CompletionWritten || !Complete(player, op))
            {
                throw new InvalidDataException("Private purchase was saved but its completion proof is pending; no automatic delivery was repeated.");
            }
            // Without local authority, the message waits until the server-side change is durable.
            if (ServerCharacterOperations.LocalAuthority(player))
            {
                player.Message(MessageHud.MessageType.TopLeft, L.Format("Bought {0} runes into your Personal Runic Chest.", op.quantity));
            }
            else
            {
                ServerCharacterOperations.AfterDurable(() => player.Message(MessageHud.MessageType.TopLeft, L.Format("Bought {0} runes into your Personal Runic Chest.", op.quantity)));
            }
            // Reports done as the commerceresult status.
            Declined("done");
        }
        catch (Exception error)
        {
            // Every failure is warned, and only a failure before any evidence was written is
            // answered with declined.
            Warn(error);
            if (!ownsVisit) { Declined("declined"); }
        }
        finally
        {
            // The scope is cleared even if closing throws; the projection is left open while the
            // chest is busy.
            try { if (visitOpen && !PrivateRunicChest.Busy) { PrivateRunicChest.Close(); } }
            finally { _scope = null; }
        }
        return true;
    }

    /// <summary>
    /// Shows at most one warning per 10 seconds of unscaled time, logging and displaying the
    /// innermost exception message; errors inside that window are dropped.
    /// </summary>
    private static void Warn(Exception error)
    {
        if (Time.unscaledTime < _warningAt) { return; }
        _warningAt = Time.unscaledTime + 10f;
        string message = error.GetBaseException().Message;
        Debug.LogWarning("Personal Runic Chest purchase paused; originals retained: " + message);
        Player.m_localPlayer?.Message(MessageHud.MessageType.Center, L.Resolve(message));
    }

    internal static void Tick() { }
    /// <summary>
    /// Leaves the scope in place while the chest is busy with an action.
    /// </summary>
    internal static void Dispose() { if (!PrivateRunicChest.Busy) { _scope = null; } }

    /// <summary>
    /// Every evidence file lives in the character's runic-chest-purchases folder, named by the
    /// operation id plus a suffix; the operation must be direct and owned by this player before a
    /// path is given out.
    /// </summary>
    private static string PathFor(Player player, CommerceOperation op, string suffix)
    {
        if (!PrivateRunicChestPurchasePolicy.IsDirect(op) || op.character != Owner(player)) { throw new InvalidDataException("Private purchase evidence has a different owner or operation."); }
        return Path.Combine(BeyondDataPaths.Character(player.GetPlayerID()), "runic-chest-purchases", op.id + suffix);
    }
    /// <summary>
    /// SHA-256 of the UTF-8 text as 64 uppercase hex digits, the form AuthorizeCompletedRetirement
    /// checks. Canonical is compact JSON in the object's own property order, so a hash is only
    /// reproduced when that order is unchanged.
    /// </summary>
    private static string Hash(string value) { using var sha = SHA256.Create(); return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(value))).Replace("-", ""); }
    private static string Canonical(JObject value) { return value.ToString(Formatting.None); }
    /// <summary>
    /// Strict reader for evidence. Size is checked in UTF-8 bytes before reading, nesting is
    /// limited to 32, dates stay strings so the text round-trips unchanged, duplicate property
    /// names are rejected, and any token after the root object is rejected.
    /// </summary>
    private static JObject Parse(string raw, int maximum = EvidenceBytes)
    {
        if (Encoding.UTF8.GetByteCount(raw) > maximum) { throw new InvalidDataException("Private purchase evidence exceeds its bound."); }
        using var reader = new JsonTextReader(new StringReader(raw)) { MaxDepth = 32, DateParseHandling = DateParseHandling.None };
        var value = JObject.Load(reader, new JsonLoadSettings { DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error });
        if (reader.Read()) { throw new InvalidDataException("Private purchase evidence has trailing data."); }
        return value;
    }

    /// <summary>
    /// Requires all 18 fields with exact JSON types (8 strings, 8 integers, 2 booleans) before
    /// JsonUtility fills the object, so a missing field cannot silently become a default value; the
    /// result must also pass IsDirect.
    /// </summary>
    private static CommerceOperation Operation(string raw)
    {
        var root = Parse(raw, 16 * 1024);
        foreach (string required in new[] { "id", "character", "kind", "run", "product", "source", "state", "epoch" })
        { if (root[required] is not JValue { Type: JTokenType.String }) { throw new InvalidDataException("Private purchase native identity is incomplete; original retained."); } }
        foreach (string required in new[] { "world", "revision", "floor", "amount", "bankPart", "carriedPart", "quantity", "beforeBalance" })
        { if (root[required] is not JValue { Type: JTokenType.Integer }) { throw new InvalidDataException("Private purchase native amount is invalid; original retained."); } }
        foreach (string required in new[] { "confirmed", "resetSuperseded" })
        { if (root[required] is not JValue { Type: JTokenType.Boolean }) { throw new InvalidDataException("Private purchase native status is invalid; original retained."); } }
        var result = JsonUtility.FromJson<CommerceOperation>(raw);
        if (result == null || !PrivateRunicChestPurchasePolicy.IsDirect(result)) { throw new InvalidDataException("Private purchase native authorization is invalid; originals retained."); }
        return result;
    }

    private static void SafePath(string path) { StoragePathGuard.RejectLinks(path); }
    /// <summary>
    /// A .tmp or .bak sibling means a write was interrupted, and every read, write and existence
    /// check then refuses the operation rather than pick a copy.
    /// </summary>
    private static void Family(string path)
    {
        SafePath(path);
        if (File.Exists(path + ".tmp") || File.Exists(path + ".bak")) { throw new InvalidDataException("Interrupted private purchase evidence retained; no replay."); }
    }
    /// <summary>
    /// True when any of the four evidence files exists; all four paths are still checked for links
    /// and interrupted writes.
    /// </summary>
    private static bool Exists(Player player, CommerceOperation op)
    {
        bool found = false;
        foreach (string suffix in new[] { ".s", ".f", ".m", ".d" }) { string path = PathFor(player, op, suffix); Family(path); found |= File.Exists(path); }
        return found;
    }
    /// <summary>
    /// Missing or oversized files throw; the text is decoded as UTF-8 that throws on invalid bytes
    /// and is then parsed strictly.
    /// </summary>
    private static JObject Read(Player player, CommerceOperation op, string suffix)
    {
        string path = PathFor(player, op, suffix); Family(path);
        if (!File.Exists(path) || new FileInfo(path).Length > EvidenceBytes) { throw new InvalidDataException("Private purchase evidence is missing or oversized; originals retained."); }
        return Parse(File.ReadAllText(path, new UTF8Encoding(false, true)));
    }
    /// <summary>
    /// Evidence is write-once: an existing file must already hold equal JSON, so repeating a write
    /// on resume does nothing. New files go to a .tmp opened with CreateNew, are flushed to disk,
    /// moved into place and read back for an exact comparison; a crash midway leaves the .tmp that
    /// Family then refuses.
    /// </summary>
    private static void Write(Player player, CommerceOperation op, string suffix, JObject value)
    {
        string path = PathFor(player, op, suffix); Family(path);
        if (File.Exists(path)) { if (!JToken.DeepEquals(Read(player, op, suffix), value)) { throw new InvalidDataException("Immutable private purchase evidence differs; originals retained."); } return; }
        byte[] bytes = Encoding.UTF8.GetBytes(Canonical(value));
        if (bytes.Length > EvidenceBytes) { throw new InvalidDataException("Private purchase evidence exceeds its bound."); }
        Directory.CreateDirectory(Path.GetDirectoryName(path)); SafePath(path);
        using (var stream = new FileStream(path + ".tmp", FileMode.CreateNew, FileAccess.Write, FileShare.None)) { stream.Write(bytes, 0, bytes.Length); stream.Flush(true); }
        File.Move(path + ".tmp", path);
        if (!JToken.DeepEquals(Read(player, op, suffix), value)) { throw new InvalidDataException("Private purchase evidence failed exact readback."); }
    }
    /// <summary>
    /// The started record must be schema 1 with an op object and a before object, and that op must
    /// match the current operation and still be waiting.
    /// </summary>
    private static JObject Started(Player player, CommerceOperation op)
    {
        var value = Read(player, op, ".s");
        if ((int?)value["schema"] != 1 || !(value["op"] is JObject expected) || !(value["before"] is JObject) || !Operation(Canonical(expected)).Matches(op) || Operation(Canonical(expected)).state != "waiting") { throw new InvalidDataException("Private purchase started authorization differs; originals retained."); }
        return value;
    }
    /// <summary>
    /// Checks the payload chain: the started hash, the payload hash, text of 1 to 8000 characters
    /// decoding to at most 6000 bytes, and a restore-then-save that reproduces the same text.
    /// </summary>
    private static JObject Frozen(Player player, CommerceOperation op, JObject started)
    {
        var value = Read(player, op, ".f"); string payload = (string)value["payload"] ?? "";
        if ((int?)value["schema"] != 1 || (string)value["started"] != Hash(Canonical(started)) || (string)value["payloadHash"] != Hash(payload) || payload.Length == 0 || payload.Length > 8000) { throw new InvalidDataException("Frozen private purchase differs; no reroll or substitute is allowed."); }
        var item = ProphecyRewards.Restore(payload);
        // The restored item must be one stack of the product's item id. It must be a supported
        // recreation rune only for the recreation product and not a recreation rune otherwise, and
        // carry the shop origin for this operation id.
        if (Convert.FromBase64String(payload).Length > 6000 || ProphecyRewards.Save(item) != payload || ((UnityEngine.Object)item.m_dropPrefab).name != RuneChestShopCatalogue.ItemId(op.product) || ((op.product == "mellarel.beyond.rune-recreation" ? !RecreationRune.IsSupported(item) : RecreationRune.Is(item)) || item.m_stack != 1
            || item.m_customData == null || !item.m_customData.TryGetValue("mellarel.beyond.origin.v1", out string origin) || origin != ItemOrigin.Create("shop", op.id, RuneChestShopCatalogue.ItemId(op.product)))) { throw new InvalidDataException("Frozen private purchase native identity/origin differs."); }
        return value;
    }
    /// <summary>
    /// The mutation record must hash back to both earlier records and name its action as a
    /// non-empty Guid in format N, 32 hex digits without dashes.
    /// </summary>
    private static JObject Mutating(Player player, CommerceOperation op, JObject started, JObject frozen)
    {
        var value = Read(player, op, ".m"); string action = (string)value["action"] ?? "";
        if ((int?)value["schema"] != 1 || (string)value["started"] != Hash(Canonical(started)) || (string)value["frozen"] != Hash(Canonical(frozen)) || !Guid.TryParseExact(action, "N", out Guid id) || id == Guid.Empty) { throw new InvalidDataException("Private purchase mutation evidence differs; no automatic replay."); }
        return value;
    }
    private static bool Has(Player player, CommerceOperation op, string suffix) { var p = PathFor(player, op, suffix); Family(p); return File.Exists(p); }
    /// <summary>
    /// The expected .d content is schema 1, the mutation hash and the same action id, so a .d file
    /// can be rechecked from .m alone.
    /// </summary>
    private static JObject DoneFor(JObject mutation) { return new JObject { ["schema"] = 1, ["mutating"] = Hash(Canonical(mutation)), ["action"] = mutation["action"] }; }
    /// <summary>
    /// Requires the chest to report its purchase complete. With no evidence files there is nothing
    /// more to prove. Otherwise the chain is revalidated, the chest must accept the action's proof,
    /// and .d is written, or matched if it already exists.
    /// </summary>
    private static bool Complete(Player player, CommerceOperation op)
    {
        if (!PrivateRunicChest.PurchaseNativeComplete(player)) { return false; }
        if (!Exists(player, op)) { return true; }
        var started = Started(player, op); var frozen = Frozen(player, op, started); var mutation = Mutating(player, op, started, frozen);
        if (!PrivateRunicChest.CompletePurchaseProof(player, (string)mutation["action"])) { return false; }
        Write(player, op, ".d", DoneFor(mutation));
        return true;
    }
    /// <summary>
    /// A portable copy blocks new purchases unless it belongs to this player, is waiting and its
    /// native receipt is done; any parse or validation error also blocks, after a warning.
    /// </summary>
    internal static bool PortableBlocked(Player player)
    {
        try
        {
            if (!player.m_customData.TryGetValue(PortableKey, out string raw)) { return false; }
            var operation = Operation(raw);
            return operation.character != Owner(player) || operation.state != "waiting" || !NativeDone(player, operation);
        }
        catch (Exception error) { Warn(error); return true; }
    }

    /// <summary>
    /// Blocks until the native receipt and the chest both report completion and, when evidence
    /// exists, a .d file equals DoneFor of the validated mutation; errors block.
    /// </summary>
    internal static bool Blocked(Player player, CommerceOperation op, bool nativeDone)
    {
        try
        {
            if (!nativeDone) { return true; }
            if (!PrivateRunicChest.PurchaseNativeComplete(player)) { return true; }
            if (!Exists(player, op)) { return false; }
            var started = Started(player, op); var frozen = Frozen(player, op, started); var mutation = Mutating(player, op, started, frozen);
            return !Has(player, op, ".d") || !JToken.DeepEquals(Read(player, op, ".d"), DoneFor(mutation));
        }
        catch (Exception error) { Warn(error); return true; }
    }

    /// <summary>
    /// Both keys get the same serialization, which WaitingMatches later requires.
    /// </summary>
    private static void Waiting(Player player, CommerceOperation op)
    {
        string serialized = JsonUtility.ToJson(op);
        player.m_customData[PortableKey] = serialized;
        player.m_customData[CommerceOwner.ReceiptKey(op.id)] = serialized;
    }

    /// <summary>
    /// The order .s, .f, .m, .d matters, because AuthorizeCompletedRetirement pairs it by index
    /// with its fence names.
    /// </summary>
    private static string[] RetirementFiles(Player player, CommerceOperation operation)
    {
        return new string[] { PathFor(player, operation, ".s"), PathFor(player, operation, ".f"), PathFor(player, operation, ".m"), PathFor(player, operation, ".d") };
    }

    /// <summary>
    /// Accepts only when no file has sidecars, the folder exists and no other entry starts with the
    /// operation id and a dot, compared without case; for id abc, a stray abc.x rejects the family.
    /// </summary>
    private static bool KnownRetirementFamily(string[] files)
    {
        if (files.Any(path => !CompletedRecordRetirementFiles.NoSidecars(path))) { return false; }
        string folder = Path.GetDirectoryName(files[0]); SafePath(folder);
        if (!Directory.Exists(folder)) { return false; }
        string prefix = Path.GetFileNameWithoutExtension(files[0]) + ".";
        return !Directory.EnumerateFileSystemEntries(folder).Any(path => Path.GetFileName(path).StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
            && !files.Contains(path, StringComparer.Ordinal));
    }

    /// <summary>
    /// Decides whether a completed purchase's evidence may be retired. Failed conditions return
    /// false, while errors thrown by Parse and Operation propagate to the caller.
    /// </summary>
    private static bool RetirementAuthority(Player player, CommerceOperation operation, string action)
    {
        if (!ServerCharacterOperations.LocalAuthority(player) && !ServerCharacterOperations.Ready(player)) { return false; }
        if (!CharacterSave.Checkpointed || DismissalBusy || PrivateRunicChest.Busy || PrivateRunicChest.Blocked(player) || player != Player.m_localPlayer
            || player.IsDead() || player.IsTeleporting() || player.InCutscene() || !PrivateRunicChestPurchasePolicy.IsDirect(operation) || operation.state != "waiting"
            || operation.character != Owner(player) || operation.world == 0 || !Guid.TryParseExact(operation.epoch, "N", out Guid epoch) || epoch == Guid.Empty
            || !Guid.TryParseExact(action, "N", out Guid node) || node == Guid.Empty)
        { return false; }
        // A later confirmed, done runic chest checkpoint for the same character and world must
        // exist, with the account's epoch and a revision strictly between the operation's and the
        // account's. For operation revision 4 and account revision 9, checkpoint revisions 5 to 8
        // qualify; the operation must also not be below dismissedBefore.
        var account = CharacterSave.Get(player);
        var checkpoint = FinancialCompletionCheckpoint.CurrentRunicChest(player, operation.world);
        if (checkpoint == null || !PrivateRunicChestPurchasePolicy.IsDirect(checkpoint) || checkpoint.state != "done" || !checkpoint.confirmed || checkpoint.id == operation.id
            || checkpoint.character != operation.character || checkpoint.world != operation.world
            || checkpoint.revision <= operation.revision || checkpoint.revision >= account.revision || checkpoint.epoch != account.epoch || operation.revision < account.dismissedBefore) { return false; }
        // The operation must not be protected or still hold a receipt key, and any portable copy
        // must be a different waiting operation.
        if (FinancialCompletionCheckpoint.ProtectedPrivateOperations(player).Any(current => current.id == operation.id)
            || player.m_customData.ContainsKey(CommerceOwner.ReceiptKey(operation.id))) { return false; }
        if (player.m_customData.TryGetValue(PortableKey, out string portable))
        {
            var current = Operation(portable);
            if (current.character != Owner(player) || current.state != "waiting" || current.id == operation.id) { return false; }
        }

        // Any commerce intent variant (main, .bak, .tmp) that is a directory, a .tmp, oversized,
        // malformed, owned by another player or for this operation refuses retirement.
        string folder = BeyondDataPaths.Character(player.GetPlayerID());
        foreach (string suffix in new[] { "", ".bak", ".tmp" })
        {
            string path = Path.Combine(folder, "commerce-intent.json" + suffix); SafePath(path);
            if (Directory.Exists(path)) { return false; }
            if (File.Exists(path))
            {
                if (suffix == ".tmp" || new FileInfo(path).Length > 16 * 1024) { return false; }
                string raw = File.ReadAllText(path, new UTF8Encoding(false, true));
                Parse(raw, 16 * 1024);
                var current = JsonUtility.FromJson<CommerceOperation>(raw);
                if (current == null || !current.Valid || current.character != Owner(player) || current.id == operation.id) { return false; }
            }
        }
        // Each existing variant of prc/p.json must name a Guid id for this player that differs
        // from the action id; anything else refuses retirement.
        foreach (string suffix in new[] { "", ".bak", ".tmp" })
        {
            string path = Path.Combine(folder, "prc", "p.json" + suffix); SafePath(path);
            if (Directory.Exists(path)) { return false; }
            if (!File.Exists(path)) { continue; }
            if (suffix == ".tmp" || new FileInfo(path).Length > EvidenceBytes) { return false; }
            var document = Parse(File.ReadAllText(path, new UTF8Encoding(false, true)), EvidenceBytes);
            if (document["id"] is JValue { Type: JTokenType.String } && Guid.TryParseExact((string)document["id"], "N", out Guid owner)
                && document["character"] is JValue { Type: JTokenType.Integer } && (long?)document["character"] == player.GetPlayerID()
                && (string)document["id"] != action) { continue; }
            return false;
        }
        return true;
    }

    /// <summary>
    /// Advances the scan by one started file per call and returns a candidate only when that file's
    /// whole family is complete and authorized; a null result does not by itself mean the scan
    /// ended.
    /// </summary>
    internal static CompletedRecordRetirementFiles.Candidate NextCompletedRetirement(Player player)
    {
        long owner = player.GetPlayerID(); player.m_customData.TryGetValue("mellarel.beyond.finance.v2", out string checkpoint); player.m_customData.TryGetValue("mellarel.beyond.private-runic-chest.v1", out string property);
        // A new scan starts when the player changes, or when the last scan has run out and the
        // finance checkpoint or chest property text has changed; otherwise a finished scan stays
        // finished.
        if (_purchaseRetirementOwner != owner || (_purchaseRetirementScan == null && (_purchaseRetirementCheckpoint != checkpoint || _purchaseRetirementProperty != property)))
        {
            _purchaseRetirementScan?.Dispose(); _purchaseRetirementScan = null; _purchaseRetirementOwner = owner; _purchaseRetirementCheckpoint = checkpoint; _purchaseRetirementProperty = property;
            string folder = Path.Combine(BeyondDataPaths.Character(owner), "runic-chest-purchases"); SafePath(folder);
            if (Directory.Exists(folder)) { _purchaseRetirementScan = Directory.EnumerateFiles(folder, "*.s").GetEnumerator(); }
        }
        if (_purchaseRetirementScan == null) { return null; }
        if (!_purchaseRetirementScan.MoveNext()) { _purchaseRetirementScan.Dispose(); _purchaseRetirementScan = null; return null; }

        // The file stem must be a non-empty Guid in format N and equal the id inside its own
        // started record.
        string stem = Path.GetFileNameWithoutExtension(_purchaseRetirementScan.Current);
        if (!Guid.TryParseExact(stem, "N", out Guid id) || id == Guid.Empty) { return null; }
        SafePath(_purchaseRetirementScan.Current);
        if (new FileInfo(_purchaseRetirementScan.Current).Length > EvidenceBytes) { return null; }
        if (!(Parse(File.ReadAllText(_purchaseRetirementScan.Current, new UTF8Encoding(false, true)))["op"] is JObject wire)) { return null; }
        CommerceOperation operation = Operation(Canonical(wire));
        if (operation.id != stem) { return null; }
        string[] files = RetirementFiles(player, operation);
        if (!KnownRetirementFamily(files) || files.Any(path => !File.Exists(path) || Directory.Exists(path))) { return null; }
        JObject started = Started(player, operation), frozen = Frozen(player, operation, started), mutation = Mutating(player, operation, started, frozen);
        JObject completion = Read(player, operation, ".d");
        // Exact key counts reject extra fields: started 3 (schema, op, before), the operation 18,
        // frozen 4 and mutation 4; the .d file must equal DoneFor of the mutation.
        if (started.Count != 3 || wire.Count != 18 || frozen.Count != 4 || mutation.Count != 4 || !JToken.DeepEquals(completion, DoneFor(mutation))) { return null; }
        string action = (string)mutation["action"];
        if (!RetirementAuthority(player, operation, action)) { return null; }
        // The fence holds 8 entries: schema, character, the operation JSON, the action id and the
        // four file hashes.
        return new CompletedRecordRetirementFiles.Candidate(RetirementKind, stem, new JObject { ["schema"] = 1, ["character"] = owner,
            ["operation"] = wire.DeepClone(), ["action"] = action,
            ["started"] = Hash(Canonical(started)), ["frozen"] = Hash(Canonical(frozen)), ["mutating"] = Hash(Canonical(mutation)), ["done"] = Hash(Canonical(completion)) }, files);
    }

    /// <summary>
    /// Rechecks a candidate just before retirement: fence shape, retirement authority, exact paths
    /// and family, then each recorded hash.
    /// </summary>
    internal static bool AuthorizeCompletedRetirement(Player player, CompletedRecordRetirementFiles.Candidate candidate)
    {
        JObject fence = candidate.Fence;
        if (candidate.Kind != RetirementKind || fence.Count != 8 || fence["schema"] is not JValue { Type: JTokenType.Integer } || fence["schema"].Value<int?>() != 1
            || fence["character"] is not JValue { Type: JTokenType.Integer } || fence["character"].Value<long?>() != player.GetPlayerID()
            || fence["operation"] is not JObject wire || wire.Count != 18 || fence["action"] is not JValue { Type: JTokenType.String })
        { return false; }
        CommerceOperation operation = Operation(Canonical(wire));
        string action = (string)fence["action"];
        if (operation.id != candidate.Id || !RetirementAuthority(player, operation, action)) { return false; }
        string[] files = RetirementFiles(player, operation);
        if (!CompletedRecordRetirementFiles.ExactPaths(candidate, files)
            || !KnownRetirementFamily(files)) { return false; }
        // Each hash must be 64 hex digits. A file already gone passes, while one still present
        // must hash to its recorded value.
        string[] fenceNames = { "started", "frozen", "mutating", "done" };
        for (int index = 0; index < files.Length; index++)
        {
            if (fence[fenceNames[index]] is not JValue { Type: JTokenType.String } || (string)fence[fenceNames[index]] is not
                { Length: 64 } expected || expected.Any(character => !Uri.IsHexDigit(character)) || Directory.Exists(files[index])) { return false; }
            if (File.Exists(files[index]) && Hash(Canonical(Read(player, operation, new[] { ".s", ".f", ".m", ".d" }[index]))) != expected) { return false; }
        }
        return true;
    }
}
