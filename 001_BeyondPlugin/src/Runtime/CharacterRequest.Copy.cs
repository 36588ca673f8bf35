/*
 * Fills a TrialRequest with the local character's saved account, checkpoint state and bank-block
 * status. It returns early with characterReady false when there is no player, the character cannot
 * be saved, or a client is not yet ready. When a client has no loaded, checkpointed account, it
 * tries to defer initialization to ServerCharacterOperations, which commits the save and refreshes
 * the character later. Otherwise it loads the account, commits it if needed, and copies the
 * account fields into the request. The time spent is recorded in the Hello performance bucket.
 */
using System;
using System.IO;
using Beyond.Core;
using Beyond.Plugin.Integration;

namespace Beyond.Plugin.Runtime;

static class CharacterRequest
{
    /// <summary>
    /// Earliest unscaled time for the next recovery warning. This limits that log to once every 15
    /// seconds.
    /// </summary>
    static float _nextRecoveryWarning;
    /// <summary>
    /// The player that last got the long recovery notice. This keeps the notice to once per player
    /// while the bank stays blocked.
    /// </summary>
    static Player _intentRecoveryNoticeOwner;
    public static TrialRequest WithCharacter(this TrialRequest request)
    {
        bool server = ServerCharacterOperations.LocalAuthority(Player.m_localPlayer);
        // Cleared first, so every early return reports the character as not ready.
        request.characterReady = false;
        long started = BeyondPerformance.Begin(PerformanceBucket.Hello);
        try {
        Player player = Player.m_localPlayer;
        if (player == null || player.GetPlayerID() == 0) return request;
        if (!BankCharacterCheckpoint.CanSave(player)) return request;
        if (!server && !ServerCharacterOperations.Ready(player) && !ServerCharacterOperations.LocalCheckpointed(player)) return request;
        CharacterAccount account;
        if (!server && !(CharacterSave.TryGetLoadedAccount(player, out CharacterAccount loaded) &&
            CharacterSave.Checkpointed))
        {
            // If Defer accepts the work, the request goes out without character data and the
            // callback refreshes the character once the save is durable. If it refuses, the code
            // below loads the account right away.
            if (ServerCharacterOperations.Defer(player, "character-initialize", () => {
                    CharacterSave.Get(player);
                    if(!CharacterSave.Checkpointed)CharacterSave.Commit(player);
                    ServerCharacterOperations.AfterDurable(() => BeyondPlugin.Instance?.Runtime?.Client?.RefreshCharacter());
                })) return request;
        }
        account = CharacterSave.Get(player);
        if (!CharacterSave.Checkpointed) CharacterSave.Commit(player);
        TransactionDismissal.Resume(player);
        BeyondProgressReset.NotifyCheckpoint(player);
        request.characterReady = CharacterSave.Checkpointed &&
            (server || ServerCharacterOperations.Ready(player));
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
        // A stale dismissal fence throws, so the catch below always marks the bank blocked and
        // logs the reason. Otherwise any one of the intent, commerce, prophecy or island journals
        // being blocked is enough to block the bank.
        try { request.bankBlocked = !CharacterSave.DismissalFenceCurrent(player)
            ? throw new InvalidDataException("This character predates a completed transaction dismissal in this profile. Settings emergency dismissal remains available; no operations were replayed.")
            : BankIntentFile.Blocked(player) ||
                CommerceOwner.Blocked(player) || ProphecyService.InventoryBlocked(player) ||
                Pov6IslandTransactions.JournalBlocked(player); }
        catch (Exception e) {
            request.bankBlocked = true;
            // Example: a warning at t=100 moves the next allowed time to 115, so a failure at
            // t=110 is only marked blocked and not logged.
            if (UnityEngine.Time.unscaledTime >= _nextRecoveryWarning) { _nextRecoveryWarning = UnityEngine.Time.unscaledTime + 15f;
                UnityEngine.Debug.LogWarning("Beyond transaction recovery blocked; Settings remains available: " + e.GetBaseException().Message); }
        }
        // Clearing the owner once the bank unblocks lets the notice show again if this player
        // becomes blocked later.
        if (!request.bankBlocked) _intentRecoveryNoticeOwner = null;
        else if (_intentRecoveryNoticeOwner != player && CharacterIntentRecovery.PassiveBlocked(BeyondDataPaths.Character(player.GetPlayerID()), account.dismissedBefore)) {
            _intentRecoveryNoticeOwner = player; UnityEngine.Debug.LogWarning("Beyond kept its recovery controls available because character transaction evidence is missing or interrupted. Banking and purchases remain blocked. Review the Settings transaction-dismissal warning to abandon unresolved actions; no old intent, refund or reward is replayed automatically.");
        }
        request.deaths = account.deaths;
        request.bossKills = account.bossKills;
        request.trackingSince = account.trackingSince;
        return request;
        } finally { BeyondPerformance.End(PerformanceBucket.Hello,started); }
    }
}
