/*
 * Fills an outgoing TrialRequest with the local character's checkpointed bank and progress values,
 * or leaves characterReady false when the player or save is not usable yet. When this client is
 * not the local authority and the account is unloaded or not checkpointed, initialization may be
 * deferred to ServerCharacterOperations, which refreshes the client character once the work is
 * durable. The method then decides whether banking is blocked by a stale dismissal fence or any
 * transaction journal, and rate-limits the resulting warnings.
 */
using System;
using System.IO;
using Beyond.Core;
using Beyond.Plugin.Integration;
using HarmonyLib;
using UnityEngine;

namespace Beyond.Plugin.Runtime;

internal static class CharacterRequest
{
    /// <summary>
    /// Unscaled time before which another blocked-recovery warning is suppressed.
    /// </summary>
    static float _nextRecoveryWarning;
    /// <summary>
    /// Player already given the passive intent-recovery notice; cleared on any unblocked request so
    /// a later block logs again.
    /// </summary>
    static Player _intentRecoveryNoticeOwner;

    public static TrialRequest WithCharacter(this TrialRequest request)
    {
        var service = ServerCharacterOperations.LocalAuthority(Player.m_localPlayer);
        // Cleared first so every early return reports the character as not ready.
        request.characterReady = false;
        // The matching End sits in the finally block, so every return path is timed.
        var token = BeyondPerformance.Begin(PerformanceBucket.Hello);
        try
        {
        var player = Player.m_localPlayer;
        // A missing player or player ID 0 is treated as not loaded yet.
        if (player == null || player.GetPlayerID() == 0) return request;
        if (!BankCharacterCheckpoint.CanSave(player)) return request;
        if (!service && !ServerCharacterOperations.Ready(player)
            && !ServerCharacterOperations.LocalCheckpointed(player)) return request;
        if (!service)
        {
            if (!CharacterSave.TryGetLoadedAccount(player, out _) || !CharacterSave.Checkpointed)
            {
                // When Defer accepts the work, the request returns unready now and the refresh
                // sends it later; when it declines, the same load and commit run inline below.
                if (ServerCharacterOperations.Defer(player, "character-initialize", () =>
                {
                    CharacterSave.Get(player);
                    if (!CharacterSave.Checkpointed) CharacterSave.Commit(player);
                    ServerCharacterOperations.AfterDurable(() =>
                        BeyondPlugin.Instance?.Runtime?.Client?.RefreshCharacter());
                })) return request;
            }
        }
        var account = CharacterSave.Get(player);
        // CharacterSave.Get may still be the exact one-time progress reset. Do not arm transaction dismissal
        // or start the reconciler/pending timer until the durable checkpoint context inside that operation is complete.
        if (!CharacterSave.Checkpointed) CharacterSave.Commit(player);
        TransactionDismissal.Resume(player);
        BeyondProgressReset.NotifyCheckpoint(player);
        // Ready needs a completed checkpoint plus either local authority or ready server
        // operations.
        request.characterReady = CharacterSave.Checkpointed && (service || ServerCharacterOperations.Ready(player));
        request.anvilPurchases = 1;
        request.runicChestPurchases = 1;
        request.characterEpoch = account.epoch;
        request.characterBest = account.highest;
        request.characterRiftTier = account.HighestRiftTier;
        request.characterBalance = account.balance;
        request.bankRevision = account.revision;
        request.dismissedBefore = account.dismissedBefore;
        request.allowLegacyProgress = account.allowLegacyProgress;
        request.characterFullReset = account.fullReset;
        try
        {
            // A complete transaction dismissal advances the fence revision, so an older file is no longer authoritative.
            // Keep the normal clean client playable and let explicit recovery continue; never replay old work.
            if (!CharacterSave.DismissalFenceCurrent(player))
                throw new InvalidDataException("This character predates a completed transaction dismissal in this profile. Settings emergency dismissal remains available; no operations were replayed.");
            // Any one of the four journal checks blocks banking and purchases.
            request.bankBlocked = BankIntentFile.Blocked(player)
                || CommerceOwner.Blocked(player) || ProphecyService.InventoryBlocked(player)
                || Pov6IslandTransactions.JournalBlocked(player);
        }
        catch (Exception blocked)
        {
            // Every exception, including the fence failure thrown above, is treated as blocked;
            // for example a warning at time 100 suppresses further ones until 115.
            request.bankBlocked = true;
            if (Time.unscaledTime >= _nextRecoveryWarning)
            {
                _nextRecoveryWarning = Time.unscaledTime + 15;
                Debug.LogWarning("Beyond transaction recovery blocked; Settings remains available: "
                    + blocked.GetBaseException().Message);
            }
        }
        if (!request.bankBlocked)
        {
            _intentRecoveryNoticeOwner = null;
        }
        else if (_intentRecoveryNoticeOwner != player
            && CharacterIntentRecovery.PassiveBlocked(BeyondDataPaths.Character(player.GetPlayerID()),
                account.dismissedBefore, player.GetPlayerID()))
        {
            _intentRecoveryNoticeOwner = player;
            Debug.LogWarning("Beyond kept its recovery controls available because character transaction evidence is missing or interrupted. "
                + "Banking and purchases remain blocked. Review the Settings transaction-dismissal warning to abandon unresolved actions; "
                + "no old intent, refund or reward is replayed automatically.");
        }
        request.deaths = account.deaths;
        request.bossKills = account.bossKills;
        request.trackingSince = account.trackingSince;
        return request;
        }
        finally
        {
            BeyondPerformance.End(PerformanceBucket.Hello, token);
        }
    }
}
