/*
 * Adds coins to the local host character's Beyond bank as a developer console command. Run
 * validates the single amount argument, then checks cheats, host role, character readiness and any
 * pending Beyond transaction or recovery. It then asks the runtime whether a grant is allowed. If
 * the character save is not yet checkpointed, it commits the existing balance and adds nothing.
 * Otherwise it adds the amount, commits, and reports through Saved, which also refreshes the live
 * display.
 */
using System;
using System.Globalization;
using Beyond.Plugin.Integration;
using Beyond.Plugin.Runtime;
using Jotunn.Entities;
using UnityEngine;

namespace Beyond.Plugin
{
    internal sealed class BankAddCommand : ConsoleCommand
    {
        public override string Name => "beyond_bank_add";
        public override string Help => "Local host, devcommands: beyond_bank_add <amount>. Add a positive whole number of coins directly to this character's Beyond bank. The full amount must fit the 1,000,000,000-coin limit.";
        public override bool IsCheat => true;

        /// <summary>
        /// This overload has no terminal of its own, so it borrows Console.instance; when no
        /// console exists the command silently does nothing.
        /// </summary>
        public override void Run(string[] args)
        {
            // Native Jotunn commands provide Terminal, but only thread it through
            // Run(args, terminal). Never forward through the no-terminal wrapper.
            if (Console.instance != null) Run(args, Console.instance);
        }

        public override void Run(string[] args, Terminal terminal)
        {
            // NumberStyles.None rejects signs, spaces and group separators, so "-5", " 5" and
            // "1,000" all print Help, as do 0 and anything above 1,000,000,000.
            if (args.Length != 1 ||
                !int.TryParse(args[0], NumberStyles.None, CultureInfo.InvariantCulture, out int amount) ||
                amount < 1 || amount > 1000000000)
            {
                terminal.AddString(Help);
                return;
            }
            Player player = Player.m_localPlayer;
            TrialRuntime runtime = BeyondPlugin.Instance?.Runtime;
            // A player id of 0 is rejected with the same message as a missing player.
            if (!terminal.IsCheatsEnabled() || ZNet.instance?.IsServer() != true ||
                player == null || player.GetPlayerID() == 0L)
            {
                terminal.AddString("Use devcommands as the local host with your character loaded.");
                return;
            }
            if (player.IsDead() || !ServerCharacterOperations.LocalAuthority(player) ||
                !BankCharacterCheckpoint.CanSave(player))
            {
                terminal.AddString("Wait for your living local character and native save to be ready.");
                return;
            }
            if (runtime?.Client == null)
            {
                terminal.AddString("Beyond is not ready in this world yet.");
                return;
            }

            try
            {
                // Intent evidence must first be resolved and cleared deliberately;
                // hidden token deletion is outside this developer command's role.
                if (MarketplaceLedger.Mutating || BankIntentFile.Blocked(player) ||
                    CommerceOwner.Blocked(player) || Pov6IslandTransactions.Blocked(player) ||
                    Beyond.Plugin.Integration.ProphecyService.InventoryBlocked(player) ||
                    PrivateBeyondAnvil.Blocked(player) ||
                    AtlasRespecIntent.Blocked(player))
                {
                    terminal.AddString("Finish the pending Beyond transaction or recovery before changing the bank. Existing evidence is retained.");
                    return;
                }
                Beyond.Core.CharacterAccount account = CharacterSave.Get(player);
                // The checkpoint flag is read once here, and the same value drives both the
                // runtime check and the commit-only branch below.
                bool uncommitted = !CharacterSave.Checkpointed;
                if (!runtime.CanGrantDeveloperBank(player, account, uncommitted, out string reason))
                {
                    terminal.AddString(reason);
                    return;
                }
                // An uncommitted save is only committed, never credited. For example, with a
                // retained balance of 500 and a request for 100, this branch saves 500 and the
                // user must run the command again to add the 100.
                if (uncommitted)
                {
                    CharacterSave.Commit(player);
                    Saved(runtime, terminal,
                        "Saved the retained bank balance: " +
                        account.balance.ToString("N0", CultureInfo.InvariantCulture) +
                        ". No additional coins were added.");
                    return;
                }
                // Atlas client changes in flight remain blocked.
                if (!runtime.Client.AtlasChangesAllowed)
                {
                    terminal.AddString("Stay outdoors or finish arriving at the trader refuge, and finish preparation, payment, purchases or travel first.");
                    return;
                }
                // A false result leaves the account unchanged, and nothing is committed.
                if (!account.TryAddDeveloperBank(amount))
                {
                    terminal.AddString("The full amount does not fit the bank limit, or this character's bank revision cannot advance. No coins were added.");
                    return;
                }
                // The commit follows the in-memory add. If it throws, the catch below reports it
                // and Saved is never reached.
                CharacterSave.Commit(player);
                Saved(runtime, terminal,
                    "Added " + amount.ToString("N0", CultureInfo.InvariantCulture) +
                    " coins. Beyond bank: " +
                    account.balance.ToString("N0", CultureInfo.InvariantCulture) + ".");
            }
            catch (Exception exception)
            {
                // GetBaseException surfaces the innermost cause's message rather than a wrapper's.
                terminal.AddString("Beyond could not confirm the bank checkpoint. " +
                    "Retained values are not credited again while their save is pending. " +
                    "Check the bank balance before another request after a restart: " +
                    exception.GetBaseException().Message);
                BeyondPlugin.Instance?.LoggerForWorld(
                    "Developer bank checkpoint was not confirmed: " + exception);
            }
        }

        // The account is already committed before the optional, best-effort
        // live write-path refresh; post-commit display issues must not hide it.
        private static void Saved(TrialRuntime runtime, Terminal terminal, string message)
        {
            terminal.AddString(message);
            // A refresh failure is reported as a display problem only, because the commit has
            // already succeeded; a null Client skips the refresh.
            try { runtime.Client?.RefreshCharacter(); }
            catch (Exception exception)
            {
                terminal.AddString("The bank is saved; its displayed balance will refresh when Beyond reconnects.");
                BeyondPlugin.Instance?.LoggerForWorld(
                    "Developer bank display refresh: " + exception);
            }
        }
    }
}
