/*
 * Runs bank orders against the local player's carried coins and portable account. Handle returns
 * false for orders whose kind does not start with "bank", and true for every bank order, including
 * those it drops without a reply. An order first passes identity, world, authority and fence
 * checks. A recorded completion is then re-acknowledged, a banksettled order confirms an existing
 * receipt, and an existing receipt is re-answered without moving coins. Only a fresh, matching
 * order writes an intent file, moves coins, applies and commits the account, and replies. The
 * receipt under the transaction key goes from "pending:kind:coins" to "done:n", and later to
 * "settled:n". Without local authority, replies wait for AfterDurable.
 */
using HarmonyLib;
using System; using System.Collections.Generic; using System.Globalization; using Beyond.Core;
using Beyond.Plugin.Runtime; using Beyond.Plugin.World; using Jotunn.Managers; using UnityEngine;
namespace Beyond.Plugin.Integration;

// Owner-thread finishing of stateless bank results.
internal static class BankInventory
{
    const string Prefix = "mellarel.beyond.bank.character.";
    public static bool Handle(TrialOrder order, TrialState state, Action<TrialRequest> reply)
    {
        // Returning false lets other handlers take non-bank orders.
        if (!order.kind.StartsWith("bank", StringComparison.Ordinal)) return false;
        var player = Player.m_localPlayer;
        // Orders without a local player, with a malformed transaction or for another world are
        // consumed silently.
        if (player == null || !Guid.TryParseExact(order.transaction, "N", out _)) return true;
        if (order.world != ZNet.instance.GetWorldUID()) return true;
        bool authoritative = ServerCharacterOperations.LocalAuthority(player);
        Action<TrialRequest> originalReply = reply;
        // originalReply is kept unwrapped so the deferred re-entry below does not wrap it twice.
        if (!authoritative) reply = request => ServerCharacterOperations.AfterDurable(() => originalReply(request));
        if (!authoritative && !ServerCharacterOperations.Ready(player)
            && !ServerCharacterOperations.LocalCheckpointed(player)) return true;
        // Orders whose revision is older than the account's dismissedBefore are dropped.
        if (order.bankRevision < CharacterSave.Get(player).dismissedBefore) return true;
        if (!authoritative && !CharacterSave.Checkpointed) return true;
        if (!CharacterSave.DismissalFenceCurrent(player)) return true;
        string block = Prefix + order.transaction;
        // A recorded completion is never re-executed. A conflicting record throws. banksettled is
        // confirmed only when the completed amount equals the order's coins. A debit or credit is
        // re-answered with the recorded amount.
        if (FinancialCompletionCheckpoint.TryBank(player, order.world, order.transaction, out int completed))
        {
            if (!FinancialCompletionCheckpoint.MatchesBank(player, order.world, order.transaction,
                order.bankKind, order.bankAmount, order.bankRevision))
                throw new InvalidOperationException("Conflicting bank completion authorization; no movement or acknowledgement.");
            if (order.kind == "banksettled" && completed == order.coins)
                reply(new TrialRequest { kind = "bankconfirmed", transaction = order.transaction, amount = completed });
            else if (order.kind is "bankdebit" or "bankcredit")
                reply(new TrialRequest { kind = "bankresult", transaction = order.transaction, amount = completed });
            return true;
        }
        // Without a completion record, banksettled only promotes a receipt whose parsed result
        // equals the order's coins to "settled:n". Otherwise there is no reply.
        if (order.kind == "banksettled")
        {
            if (player.m_customData.TryGetValue(block, out string registered)
                && BankReceipt.TryResult(registered, out int settled) && settled == order.coins)
            { player.m_customData[block] = "settled:" + settled.ToString(CultureInfo.InvariantCulture);
                reply(new TrialRequest { kind = "bankconfirmed", transaction = order.transaction, amount = settled }); }
            return true;
        }
        // The order must match the pending state's transaction and amount. bankdebit maps to
        // deposit and bankcredit to withdraw, and only 500 or 2000 coins are accepted.
        if (state == null || state.bankTransaction != order.transaction || state.bankAmount != order.coins
            || (order.kind != "bankdebit" && order.kind != "bankcredit")
            || state.bankKind != (order.kind == "bankdebit" ? "deposit" : "withdraw")
            || (order.coins is not 500 and not 2000)) return true;
        // An existing receipt means the transfer already started, so coins are never moved again.
        // Without authority, the receipt must also resolve the intent before it is answered.
        if (player.m_customData.TryGetValue(block, out string receipt))
        {
            if ((authoritative || BankReceipt.ResolvesIntent(receipt, state.bankKind, order.coins))
                && BankReceipt.TryResult(receipt, out int amount))
                reply(new TrialRequest { kind = "bankresult", transaction = order.transaction, amount = amount });
            else player.Message(MessageHud.MessageType.TopLeft,
                L.Text("Bank transfer needs recovery; saved evidence retained. No coins reissued."));
            return true;
        }
        // Transient states are consumed without a reply, leaving the order to be sent again.
        if (MarketplaceLedger.Mutating) return true;
        if (player.IsDead() || player.IsTeleporting()) return true;
        var account = CharacterSave.Get(player);
        if (!CharacterSave.Checkpointed || BankIntentFile.Blocked(player)
            || CommerceOwner.Blocked(player) || ProphecyService.InventoryBlocked(player)
            || Pov6IslandTransactions.Blocked(player))
        { player.Message(MessageHud.MessageType.TopLeft,
            L.Text("Character bank needs recovery. Evidence retained; no coins moved.")); return true; }
        // If the balance or revision has drifted since the state was recorded, the order is
        // declined and nothing moves.
        if (account.balance != state.bankBeforeBalance || account.revision != state.bankRevision)
        { reply(new TrialRequest { kind = "bankdeclined", transaction = order.transaction }); return true; }
        // When Defer accepts the order, it will call Handle again later with the unwrapped reply.
        if (!authoritative && ServerCharacterOperations.Defer(
            player, "bank-order", () => Handle(order, state, originalReply))) return true;
        // The intent is on disk before the pending receipt is written and before any coin moves.
        BankIntentFile.Begin(player, ZNet.instance.GetWorldUID(), order.transaction,
            state.bankKind, order.coins, account.balance, account.revision);
        int actual = 0; bool deposit = order.kind == "bankdebit";
        // A deposit larger than the carried coins moves nothing. For example, a 2000 deposit with
        // 1500 carried leaves actual at 0, stores "done:0" and shows "No coins moved".
        if (!deposit || PovAdapter.Coins(player) >= order.coins)
        {
            player.m_customData[block] = "pending:" + state.bankKind + ":" + order.coins.ToString(CultureInfo.InvariantCulture);
            if (deposit)
            {
                int before = PovAdapter.Coins(player);
                TakeCoins(player, order.coins);
                // The amount moved is taken from the before and after counts, not assumed from
                // TakeCoins.
                actual = before - PovAdapter.Coins(player);
                if (actual != order.coins) throw new InvalidOperationException("Bank debit mismatch; pending receipt retained for recovery.");
            }
            else
            {
                // Up to four grants, each asking for the remainder. For example, 1500 then 500
                // gives 2000. A zero grant stops the loop, so a partial credit is recorded as is.
                for (int attempt = 0; attempt < 4 && actual < order.coins; attempt++)
                {
                    int gained = PovAdapter.GiveCoins(player, order.coins - actual, order.transaction);
                    actual += gained; if (gained == 0) break;
                }
                if (actual < 0 || actual > order.coins) throw new InvalidOperationException("Bank credit mismatch; pending receipt retained.");
            }
        }
        // "done" is written before ApplyBank. If the account rejects the result, the receipt goes
        // back to pending.
        player.m_customData[block] = "done:" + actual.ToString(CultureInfo.InvariantCulture);
        if (!account.ApplyBank(state.bankBeforeBalance, state.bankRevision, state.bankKind, order.coins, actual))
        {
            player.m_customData[block] = "pending:" + state.bankKind + ":"
                + order.coins.ToString();
            throw new InvalidOperationException("Portable bank result mismatch; evidence retained.");
        }
        FinancialCompletionCheckpoint.Change rollback = null;
        // Staging and commit succeed together. Any failure restores the staged checkpoint, resets
        // the receipt to pending and rethrows.
        try
        {
            rollback = FinancialCompletionCheckpoint.StageBank(player, order.world,
                order.transaction, state.bankKind, order.coins, actual, state.bankRevision);
            CharacterSave.Commit(player);
        }
        catch
        {
            rollback?.Restore();
            player.m_customData[block] = "pending:" + state.bankKind + ":"
                + order.coins.ToString(CultureInfo.InvariantCulture);
            throw;
        }
        void completeBankFeedback()
        {
            player.Message(MessageHud.MessageType.TopLeft,
                actual == 0 ? L.Text("No coins moved. Check funds or inventory space.") : deposit
                    ? L.Format("Deposited {0} coins.", actual) : L.Format("Withdrew {0} coins.", actual));
        }
        // Without authority, the message waits until the result is durable.
        if (authoritative) completeBankFeedback(); else ServerCharacterOperations.AfterDurable(completeBankFeedback);
        // The final account is durable before acknowledgement; recovery may
        // acknowledge this already-complete outcome, never retransfer it.
        reply(new TrialRequest { kind = "bankresult", transaction = order.transaction, amount = actual });
        return true;
    }
    /// <summary>
    /// Removes coins stack by stack. It prefers the lowest grid row, then the largest stack in that
    /// row. For example, taking 500 from 300 coins in row 0 and 999 in row 1 takes 300 from row 0,
    /// then 200 from row 1. Each removal is checked against the change in the coin count, and the
    /// loop stops after 1000 passes.
    /// </summary>
    internal static void TakeCoins(Player player, int amount)
    {
        if (!ServerCharacterOperations.LocalAuthority(player)) ServerCharacterOperations.BeforeCheckpoint(player);
        if (amount < 0) throw new ArgumentOutOfRangeException(nameof(amount));
        if (CoinInventory.Count(player) < amount)
            throw new InvalidOperationException("Not enough carried coins; inventory retained.");
        Inventory inv = player.GetInventory();
        string coin = PovAdapter.Item("Coins").GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
        for (int filled = 0; filled < 1000 && amount > 0; filled++)
        {
            ItemDrop.ItemData target = null;
            foreach (ItemDrop.ItemData item in inv.GetAllItems())
                if (item.m_shared.m_name == coin && item.m_stack > 0 && (target == null
                    || item.m_gridPos.y < target.m_gridPos.y
                    || item.m_gridPos.y == target.m_gridPos.y && item.m_stack > target.m_stack))
                    target = item;
            if (target == null) throw new InvalidOperationException("Bank coins disappeared during debit.");
            int removal = Math.Min(amount, target.m_stack);
            int before = CoinInventory.Count(player);
            if (!inv.RemoveItem(target, removal))
                throw new InvalidOperationException("Native bank debit failed.");
            if (before - CoinInventory.Count(player) != removal)
                throw new InvalidOperationException("Native coin debit changed unexpectedly; pending evidence retained.");
            amount -= removal;
        }
        // Coins still left after 1000 passes throw instead of returning a partial debit.
        if (amount != 0) throw new InvalidOperationException("Bank debit exceeded its bounded item work.");
    }
}
