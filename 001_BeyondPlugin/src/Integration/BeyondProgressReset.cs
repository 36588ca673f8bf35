/*
 * Resets a character's Beyond progress to a new epoch by rewriting its Beyond custom-data entries,
 * then shows a confirmation once that rewrite is checkpointed. Apply checks readiness and hands
 * the work to ServerCharacterOperations when the player lacks local authority. It records old and
 * new values through FullResetEvidence before committing the save. A single pending owner and
 * epoch, shared across calls, link Apply to NotifyCheckpoint, which can run again later when a
 * checkpoint completes; DismissalCheckpointed drops that pending state.
 */
using System;
using System.Collections.Generic;
using Beyond.Core;
using UnityEngine;

namespace Beyond.Plugin.Integration
{
    internal static class BeyondProgressReset
    {
        /// <summary>
        /// Player and target epoch of the reset still awaiting its confirmation. Only one reset is
        /// tracked at a time, and both fields are always cleared together.
        /// </summary>
        private static Player _pendingOwner;
        private static string _pendingEpoch = "";

        internal static void RequireReady(Player player)
        {
            // Each failed check throws, so the caller gets a message instead of a partial reset.
            // FullResetAllowed must be exactly true, so a missing plugin instance, runtime or
            // client also fails.
            if (player != Player.m_localPlayer || player.GetPlayerID() == 0L ||
                player.IsDead() || player.IsTeleporting() || player.InCutscene() ||
                BeyondPlugin.Instance?.Runtime?.Client?.FullResetAllowed != true)
                throw new InvalidOperationException(
                    "Finish your visit or travel, then reset from Settings on safe outdoor ground.");
            if (!CharacterSave.Checkpointed || AtlasCharacterSave.CheckpointRequired ||
                BankIntentFile.Blocked(player) || CommerceOwner.Blocked(player) ||
                AtlasRespecIntent.Blocked(player) || Pov6IslandTransactions.Blocked(player))
                throw new InvalidOperationException(
                    "Finish pending saves and coin operations before resetting Beyond.");
        }

        internal static void Apply(Player player, string epoch, long revision,
            string nextEpoch)
        {
            var account = CharacterSave.Get(player);
            // A save already at nextEpoch with fullReset set means this reset was applied before,
            // so the call only finishes committing and notifying instead of resetting again.
            if (account.epoch == nextEpoch && account.fullReset)
            {
                if (!ServerCharacterOperations.LocalAuthority(player) &&
                    !CharacterSave.Checkpointed &&
                    ServerCharacterOperations.Defer(player, "full-progress-reset",
                        () => Apply(player, epoch, revision, nextEpoch)))
                    return;
                if (!CharacterSave.Checkpointed) CharacterSave.Commit(player);
                NotifyCheckpoint(player);
                return;
            }
            if (MarketplaceLedger.Mutating)
                throw new InvalidOperationException(
                    "Finish the current item action before resetting Beyond.");
            RequireReady(player);
            // Without local authority, the reset is handed to Defer, which later re-enters Apply
            // with the same arguments. When Defer returns false, the reset runs here.
            if (!ServerCharacterOperations.LocalAuthority(player) &&
                ServerCharacterOperations.Defer(player, "full-progress-reset",
                    () => Apply(player, epoch, revision, nextEpoch)))
                return;
            var updates = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["mellarel.beyond.character.v1"] = CharacterSave.PrepareReset(
                    player, epoch, revision, nextEpoch),
                ["mellarel.beyond.atlas.v1"] = AtlasCharacterSave.PrepareReset(player)
            };
            PrepareAdditional(player, updates);
            // A character holding prophecy data is refused unless updates also carries a
            // replacement for that entry.
            if (player.m_customData.ContainsKey("mellarel.beyond.prophecies.v1") &&
                !updates.ContainsKey("mellarel.beyond.prophecies.v1"))
                throw new InvalidOperationException(
                    "Use a Beyond build with Prophecies support to reset this character.");
            // Old values are captured before any write, with null for keys the character never
            // had, so the evidence holds both sides.
            var removed = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (string key in updates.Keys)
                removed[key] = player.m_customData.TryGetValue(key, out string value)
                    ? value : null;
            FullResetEvidence.Preserve(BeyondDataPaths.Character(player.GetPlayerID()),
                nextEpoch, removed, updates);
            CharacterSave.AssignReset(player, updates["mellarel.beyond.character.v1"]);
            AtlasCharacterSave.AssignReset(player, updates["mellarel.beyond.atlas.v1"]);
            foreach (var item in updates) player.m_customData[item.Key] = item.Value;
            // Pending state is set before Commit so that NotifyCheckpoint, now or after a later
            // checkpoint, can match this player and epoch.
            _pendingOwner = player;
            _pendingEpoch = nextEpoch;
            CharacterSave.Commit(player);
            NotifyCheckpoint(player);
        }

        internal static void NotifyCheckpoint(Player player)
        {
            // Returns quietly unless this player owns the pending reset, the save is checkpointed,
            // and its epoch is the pending one.
            if (_pendingOwner != player || !CharacterSave.Checkpointed ||
                CharacterSave.Get(player).epoch != _pendingEpoch) return;
            if (ServerCharacterOperations.LocalAuthority(player))
            {
                _pendingOwner = null;
                _pendingEpoch = "";
                player.Message(MessageHud.MessageType.Center,
                    L.Text("Beyond progress reset. Carried coins and items are unchanged."));
                return;
            }

            // The epoch is copied so the deferred callback can tell whether a newer reset or a
            // dismissal replaced this one before it runs.
            string epoch = _pendingEpoch;
            ServerCharacterOperations.AfterDurable(() =>
            {
                if (_pendingOwner != player || _pendingEpoch != epoch ||
                    !ServerCharacterOperations.Ready(player)) return;
                _pendingOwner = null;
                _pendingEpoch = "";
                player.Message(MessageHud.MessageType.Center,
                    L.Text("Beyond progress reset. Carried coins and items are unchanged."));
            });
        }

        private static void PrepareAdditional(Player player,
            Dictionary<string, string> updates)
        {
            // Dictionary.Add throws if the key is already present.
            updates.Add("mellarel.beyond.prophecies.v1", ProphecyService.PrepareReset(player));
        }

        /// <summary>
        /// Clears the pending confirmation without showing a message. Another player's pending
        /// reset is left untouched.
        /// </summary>
        internal static void DismissalCheckpointed(Player player)
        {
            if (_pendingOwner != player) return;
            _pendingOwner = null;
            _pendingEpoch = "";
        }
    }
}
