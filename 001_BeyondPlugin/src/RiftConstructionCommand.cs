/*
 * Console command family whose name, help and behaviour are set by the action given to the
 * constructor. It drives the host's Rift construction service for inspection: prepare, export,
 * catalogue, review or view, cancel, and a status report for any other action. Each run needs the
 * local host with a loaded player and an available service. It checks the arguments for that
 * action, prints Help on bad input, and otherwise prints the service's reply; any exception
 * becomes a single terminal line.
 */
using Jotunn.Entities;

namespace Beyond.Plugin;

internal sealed class RiftConstructionCommand(string action) : ConsoleCommand
{
    public override string Name => "beyond_rift_" + action;
    public override string Help => action == "prepare"
        ? "beyond_rift_prepare <seed> [tier1-10]: queue native rooms using your saved Atlas; inspection only, no travel/charge/enemies."
        : action is "review" or "view" ? "Open the live in-game room viewer; close the console to orbit/pan and browse rooms."
            : action == "export" ? "beyond_rift_export [indoor]: export native PNGs; indoor captures all fixed roof-on views of the three pilots with metadata outside the shared profile. Debug readback may pause frames."
            : action == "cancel" ? "Release only the unoccupied Rift inspection scene."
            : action == "catalogue" ? "Queue all62 room assemblies in a separated unoccupied review gallery." : "Report native Rift construction progress.";
    /// <summary>
    /// Every action of this command is marked as a cheat.
    /// </summary>
    public override bool IsCheat => true;

    public override void Run(string[] args)
    {
        if (Console.instance != null)
        {
            Run(args, Console.instance);
        }
    }

    public override void Run(string[] args, Terminal terminal)
    {
        // Only a server that also has a local player, meaning the host playing in this client, may
        // go on.
        if (ZNet.instance?.IsServer() != true || Player.m_localPlayer == null)
        {
            terminal.AddString("Use devcommands as the loaded local host.");
            return;
        }
        Runtime.RiftConstructionService? service = BeyondPlugin.Instance?.RiftConstruction;
        if (service is null)
        {
            terminal.AddString("Rift construction service unavailable.");
            return;
        }
        try
        {
            // Every action except prepare and export takes no arguments. catalogue calls Prepare
            // with a fixed seed, tier 1 and its third flag set to true, while prepare passes
            // false.
            if (action == "prepare")
            {
                // The seed must be plain digits because NumberStyles.None rejects signs, spaces
                // and separators, so 123 parses but +123 or 1,234 shows Help.
                if (args.Length is < 1 or > 2 || !uint.TryParse(args[0], System.Globalization.NumberStyles.None,
                        System.Globalization.CultureInfo.InvariantCulture, out uint seed))
                {
                    terminal.AddString(Help); return;
                }
                int tier = 1;
                // With only the seed given, the tier stays 1; a second argument must parse to 1 to
                // 10, so 0 or 11 shows Help.
                if (args.Length == 2 && (!int.TryParse(args[1], out tier) || tier is < 1 or > 10))
                {
                    terminal.AddString(Help); return;
                }
                terminal.AddString(service.Prepare(seed, tier, false));
            }
            else if (action == "export")
            {
                if (args.Length > 1 || args.Length == 1 && !string.Equals(args[0], "indoor", StringComparison.OrdinalIgnoreCase))
                {
                    terminal.AddString(Help);
                    return;
                }
                // The only argument export accepts is indoor, in any letter case, and it turns the
                // service's flag on.
                terminal.AddString(service.Export(args.Length == 1));
            }
            else if (args.Length != 0) terminal.AddString(Help);
            else terminal.AddString(action is "catalogue" ? service.Prepare(17021, 1, true)
                : action is "review" or "view" ? service.Review() : action == "export" ? service.Export(false) : action == "cancel" ? service.Cancel()
                : service.Status);
        }
        catch (Exception exception)
        {
            // Only the innermost exception's message is shown.
            terminal.AddString("Rift inspection failed without admission/payment: " + exception.GetBaseException().Message);
        }
    }
}
