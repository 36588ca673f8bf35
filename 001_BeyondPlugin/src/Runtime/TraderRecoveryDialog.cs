/*
 * Shows a recovery dialog for one of four island service traders when the local player and the
 * trader are both inside the shared trader hub. It snapshots the world, character, profile,
 * client, island epoch, visit-chain marker and loaded account. Stable re-checks all of them, plus
 * an 8-unit distance, before and inside every button action, so an open dialog cannot act on
 * changed state. Recover retries opening the service and reshows the dialog if that fails. Abandon
 * is offered only when a confirmed personal transaction exists and dismisses transactions after
 * its own confirmation.
 */
using System;
using Beyond.Plugin.Integration;
using Beyond.Plugin.World;
using UnityEngine;

namespace Beyond.Plugin.Runtime;

internal static class TraderRecoveryDialog
{
    internal static bool TryShow(Component source)
    {
        var owner = Player.m_localPlayer;
        var view = source == null ? null : source.GetComponent<ZNetView>();
        var actor = view != null && view.IsValid() ? view.GetZDO() : null;
        var service = source == null ? "" : Pov6IslandServices.Service(source);
        var client = BeyondPlugin.Instance?.Runtime?.Client;
        // Returns false, showing nothing, for any other service, a retired trader, or either party
        // outside the hub space.
        if (owner == null || actor == null || client == null || ZNet.instance == null
            || service is not ("ragn" or "sigrid" or "hallvard" or "keeper")
            || Pov6IslandServices.Retired(actor) || !SharedTraderHubSpace.Contains(owner.transform.position)
            || !SharedTraderHubSpace.Contains(actor.GetPosition()))
            return false;
        var world = ZNet.instance.GetWorldUID();
        var character = owner.GetPlayerID();
        var islandEpoch = actor.GetInt("mellarel.beyond.pov6.island.epoch");
        var profile = Game.instance?.GetPlayerProfile();
        // The active profile must belong to the same character, or nothing is shown.
        if (profile == null || profile.GetPlayerID() != character)
            return false;
        var hadVisit = VisitChainMarker.TryRead(owner, out var visit);
        var hadAccount = CharacterSave.TryGetLoadedAccount(owner, out var account);
        // A missing account is recorded as an empty epoch and 0 so CharacterUnchanged can compare
        // against the same defaults.
        var epoch = hadAccount ? account.epoch : "";
        var dismissedBefore = hadAccount ? account.dismissedBefore : 0L;
        bool Stable() => owner == Player.m_localPlayer && source != null
            && view != null && view.IsValid() && view.GetZDO() == actor
            && ZDOMan.instance != null && ZDOMan.instance.GetZDO(actor.m_uid) == actor
            && ZNet.instance != null && ZNet.instance.GetWorldUID() == world && owner.GetPlayerID() == character
            && Game.instance?.GetPlayerProfile() == profile
            && BeyondPlugin.Instance?.Runtime?.Client == client && Pov6IslandServices.Matches(actor, service)
            && !Pov6IslandServices.Retired(actor) && actor.GetInt("mellarel.beyond.pov6.island.epoch") == islandEpoch
            && Vector3.Distance(owner.transform.position, actor.GetPosition()) < 8f
            && VisitChainUnchanged()
            && CharacterUnchanged();
        // Unchanged when the marker's presence is the same and, if present, its phase, run, token
        // and origin all match the snapshot.
        bool VisitChainUnchanged() => VisitChainMarker.TryRead(owner, out var current) == hadVisit
            && (!hadVisit || (current.Phase == visit.Phase && current.Run == visit.Run
                && current.Token == visit.Token && current.Origin == visit.Origin));
        bool CharacterUnchanged() => CharacterSave.TryGetLoadedAccount(owner, out var fresh) == hadAccount
            && (!hadAccount || (fresh.epoch == epoch && fresh.dismissedBefore == dismissedBefore));
        string AbandonBlockReason()
        {
            // Returns an empty string when abandonment is allowed; any other text is the reason it
            // is disabled.
            if (!Stable()) return L.Text("Speak to this trader again.");
            try
            {
                // The island must be in phase "ready" and the save loaded, checkpointed, past the
                // current dismissal fence and not passively blocked.
                if (actor.GetString("mellarel.beyond.pov6.island.phase") != "ready"
                    || !CharacterSave.TryGetLoadedAccount(owner, out var saved) || !CharacterSave.Checkpointed
                    || !CharacterSave.DismissalFenceCurrent(owner)
                    || CharacterIntentRecovery.PassiveBlocked(BeyondDataPaths.Character(character),
                        saved.dismissedBefore, character))
                    return L.Text("The trader or saved character data is not ready. Your saved data has been kept.");
                var bankLocal = BankIntentFile.Blocked(owner);
                var commerceLocal = CommerceOwner.Blocked(owner);
                var state = client.ApiState(owner, saved.epoch);
                // Requires a ready API state with membership 3, arrival at the hub, and a hub
                // marker matching the state's run and token. At least one of these must also hold:
                // an island journal entry, a bank transaction while the local bank is blocked,
                // pending commerce while local commerce is blocked, or a pending payment.
                if (state?.characterReady != true || !state.sharedHub || state.membership != 3 || !state.hubArrived
                    || !VisitChainMarker.TryRead(owner, out var marker) || marker.Phase != "hub" || marker.Run != state.run || marker.Token != state.hubToken
                    || (!Pov6IslandTransactions.PendingForRecoveryDialog(owner, actor)
                        && !(bankLocal && state.bankTransaction.Length != 0)
                        && !(commerceLocal && state.commercePending) && !state.paymentPending))
                    return L.Text("There is no confirmed personal transaction to abandon here. This does not repair shared trader records.");
                // After every local check passes, the client's own dismissal block reason has the
                // last word.
                return client.TransactionDismissalBlockReason;
            }
            catch (Exception)
            {
                // Any failure while reading saved data disables abandonment rather than risking a
                // wrong dismissal.
                return L.Text("Saved transaction data could not be validated. Your saved data has been kept.");
            }
        }

        if (!Stable()) return false;
        // Evaluated once to choose the message and whether to offer the choice; the same function
        // is passed as the choice's live block reason and checked again inside the action.
        var abandonmentAvailable = AbandonBlockReason().Length == 0;
        var abandon = abandonmentAvailable
            ? new RecoveryDialog.Choice(L.Text("Abandon pending transaction"),
                AbandonBlockReason,
                () =>
                {
                    if (Stable() && AbandonBlockReason().Length == 0)
                        client.DismissTransactions();
                },
                L.Text("Abandon all your pending Beyond transactions? Your current inventory, bank balance and earned progress stay. Unresolved payments, rewards and gifts may be lost. You may be returned safely outside first. This does not repair shared trader records."))
            : null;
        RecoveryDialog.Show(
            owner,
            L.Text("Trader unavailable"),
            abandonmentAvailable
                ? L.Text("You have an unfinished personal transaction. Recover retries the normal trader checks without repeating a purchase. Your saved items and coins are kept. Abandonment is a separate choice with another confirmation.")
                : L.Text("This trader or your character's saved data is not ready. Recover retries the normal checks. Your saved data has been kept. If it remains blocked, send the log for help."),
            Stable,
            new RecoveryDialog.Choice(L.Text("Recover"),
                () => !Stable() ? L.Text("Speak to this trader again.")
                    : TransactionDismissal.LocalBusy || Pov6IslandTransactions.AwaitingReply
                    ? L.Text("Let the current item action or trader reply finish first.") : "",
                () =>
                {
                    if (!Stable()) return;
                    // A non-ready phase, or OpenService not returning true (including a missing
                    // delegate), reopens this dialog, but only while the snapshot is still stable.
                    if (actor.GetString("mellarel.beyond.pov6.island.phase") != "ready"
                        || Pov6IslandServices.OpenService?.Invoke(service, actor) != true)
                    {
                        if (Stable())
                            TryShow(source);
                    }
                }),
            abandon);
        // True once the dialog has been shown.
        return true;
    }
}
