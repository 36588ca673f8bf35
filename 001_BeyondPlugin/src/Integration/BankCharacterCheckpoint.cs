/*
 * Saves the local player's character profile synchronously as a checkpoint for a bank transfer,
 * and confirms the native file write actually finished. CanSave collects game and player facts for
 * CharacterCheckpointReadiness. Save runs that check, copies the inventory into the profile and
 * writes it. While Save is active, a Harmony postfix on FileWriter.Finish records whether a writer
 * finished on this thread and whether it closed successfully. Save throws unless the profile write
 * returned true, a writer finished and none failed. Timing goes to performance buckets, and slow
 * checkpoints are logged.
 */
using System;
using System.Diagnostics;
using HarmonyLib;
using Beyond.Core;
using Beyond.Plugin.Runtime;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Beyond.Plugin.Integration;

internal static class BankCharacterCheckpoint
{
    /// <summary>
    /// Thread-static, so only writers finishing on the thread running Save are counted. It gates
    /// the postfix and is also passed to the readiness check.
    /// </summary>
    [ThreadStatic] static bool _srmCheckpointActive;
    /// <summary>
    /// Written is set when any FileWriter.Finish runs during the active window. Failed is set when
    /// any of them does not report CloseSucceeded. Both are reset at the start of each Save.
    /// </summary>
    [ThreadStatic] static bool _srmCheckpointWritten, _srmCheckpointFailed;

    /// <summary>
    /// A null player yields id 0 and false for every player fact. The profile-match fact compares
    /// player IDs, not object identity.
    /// </summary>
    internal static bool CanSave(Player player)
    {
        Game game = Game.instance;
        PlayerProfile current = game == null ? null : game.GetPlayerProfile();
        return CharacterCheckpointReadiness.CanSave(
            _srmCheckpointActive, game != null, player != null && player == Player.m_localPlayer,
            player == null ? 0 : player.GetPlayerID(),
            player != null && current != null && current.GetPlayerID() == player.GetPlayerID(),
            player != null && player.IsTeleporting(), player != null && player.InCutscene(),
            SaveSystem.HasSessionFlag(SaveSystemSessionFlags.EmergencySave));
    }

    public static void Save(Player player, [System.Runtime.CompilerServices.CallerFilePath] string source = "")
    {
        // Without local authority, BeforeCheckpoint runs before readiness is judged.
        if (!ServerCharacterOperations.LocalAuthority(player)) ServerCharacterOperations.BeforeCheckpoint(player);
        if (!CanSave(player)) throw new InvalidOperationException("Cannot checkpoint this Beyond bank transfer in the current save session.");
        var profile = Game.instance.GetPlayerProfile();
        if (profile == null || profile.GetPlayerID() != player.GetPlayerID())
            throw new InvalidOperationException("Beyond bank character profile does not match its inventory owner.");
        var watch = Stopwatch.StartNew();
        long token = BeyondPerformance.Begin(PerformanceBucket.CharacterCheckpoint);
        // The caller's file path is only resolved into a checkpoint source when performance
        // tracking returned a nonzero token.
        var checkpointSource = token == 0 ? CheckpointReason.Other : BeyondPerformance.CheckpointSource(source);
        try
        {
            // The flags are set before any write, so the postfix sees this window and no result
            // from an earlier Save carries over.
            _srmCheckpointActive = true; _srmCheckpointWritten = _srmCheckpointFailed = false;
            long serialize = BeyondPerformance.Begin(PerformanceBucket.CharacterSerialize);
            try
            {
                profile.SavePlayerData(player);  // inventory -> PlayerProfile.m_playerData, synchronous
            }
            finally
            {
                BeyondPerformance.End(PerformanceBucket.CharacterSerialize, serialize, 1);
            }
            // Focused seam around only the native profile write.
            bool ok;
            long nativeWrite = BeyondPerformance.Begin(PerformanceBucket.CharacterNativeWrite);
            try
            {
                ok = profile.Save();
            }
            finally
            {
                BeyondPerformance.End(PerformanceBucket.CharacterNativeWrite, nativeWrite, 1);
            }
            // A true return from profile.Save is not enough on its own. If no FileWriter.Finish
            // ran, Written stays false and this throws.
            if (!ok || !_srmCheckpointWritten || _srmCheckpointFailed)
                throw new System.IO.IOException("Beyond bank character checkpoint failed; do not acknowledge or replay the pending transfer.");
            // The server is only notified after the write has been confirmed.
            if (!ServerCharacterOperations.LocalAuthority(player)) ServerCharacterOperations.NotifyLocalCheckpoint(player);
        }
        finally
        {
            // Cleared in finally, even when an exception is thrown, so later unrelated writes on
            // this thread are not counted.
            _srmCheckpointActive = false; watch.Stop();
            BeyondPerformance.EndCheckpoint(token, checkpointSource);
            if (watch.ElapsedMilliseconds >= 250) UnityEngine.Debug.Log("Beyond bank character checkpoint took " + watch.ElapsedMilliseconds + "ms (character/cloud, not world save).");
        }
    }

    [HarmonyPatch(typeof(FileWriter), nameof(FileWriter.Finish))]
    private static class WriterResult
    {
        private static void Postfix(FileWriter __instance)
        { if (!_srmCheckpointActive) return;
          _srmCheckpointWritten = true;
          // Failure is sticky: a later writer that succeeds does not clear it.
          if (__instance.Status != FileWriter.WriterStatus.CloseSucceeded) _srmCheckpointFailed = true; }
    }
}
