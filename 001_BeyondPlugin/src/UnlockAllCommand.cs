/*
 * Console cheat command that works only for the host's loaded character: it calls Complete on the
 * character's Beyond save record with the record's epoch and 20, commits when needed, refreshes
 * the client, and reports the result in the terminal.
 */
using Jotunn.Entities;

namespace Beyond.Plugin;

/// <summary>Test affordance; grants no coins, items or lifetime statistics.</summary>
internal sealed class UnlockAllCommand : ConsoleCommand
{
    public override string Name => "beyond_unlockall";
    public override string Help => "Local host, devcommands: record Trial through Floor20 completion for your current character. Host-configured boss entry gates and separate trader stock requirements still apply; grants no coins/items or kill/death statistics.";
    public override bool IsCheat => true;

    public override void Run(string[] args)
    {
        // Does nothing when no console exists.
        if (Console.instance != null) Run(args, Console.instance);
    }

    public override void Run(string[] args, Terminal terminal)
    {
        // Any argument prints the help text instead of running.
        if (args.Length != 0) { terminal.AddString(Help); return; }
        // Requires this process to be the server and a local player with a nonzero ID.
        if (ZNet.instance?.IsServer() != true || Player.m_localPlayer == null || Player.m_localPlayer.GetPlayerID() == 0L)
        { terminal.AddString("Use devcommands as the local host with your character loaded."); return; }
        try
        {
            var player = Player.m_localPlayer;
            var account = Beyond.Plugin.Integration.CharacterSave.Get(player);
            // Commits when Complete returns true or no checkpoint exists yet; otherwise nothing is
            // written.
            if (account.Complete(account.epoch, 20) || !Beyond.Plugin.Integration.CharacterSave.Checkpointed)
                Beyond.Plugin.Integration.CharacterSave.Commit(player);
            BeyondPlugin.Instance?.Runtime?.Client?.RefreshCharacter();
            terminal.AddString("Saved Beyond completion through Floor20 for this character. Boss entry locks follow the host config; trader stock keeps its own requirements. Coins, items and lifetime statistics are unchanged.");
        }
        catch (System.Exception ex)
        {
            // Any failure is reported in the terminal and logged with the full exception.
            terminal.AddString("Beyond could not confirm the character checkpoint. Preserve the save and retry after resolving: " + ex.Message);
            BeyondPlugin.Instance?.LoggerForWorld("Unlock-all checkpoint was not confirmed: " + ex);
        }
    }
}
