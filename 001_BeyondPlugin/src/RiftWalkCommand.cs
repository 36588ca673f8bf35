/*
 * Console command family for walking Rifts, whose name, help and behaviour are set by the
 * constructor's action: open, enter, exit, heart, shrine, walk_cancel, and a status report for any
 * other action. Each run needs the walk service and a network instance, but unlike the
 * construction commands it does not check for the host here. It checks the arguments for its
 * action, shows Help on bad input, and prints the service's reply string. An exception becomes one
 * terminal line carrying its innermost message.
 */
using Jotunn.Entities;
using Beyond.Core;
using Beyond.Plugin.Runtime;

namespace Beyond.Plugin;

internal sealed class RiftWalkCommand(string action) : ConsoleCommand
{
    public override string Name => "beyond_rift_" + action;
    public override string Help => action == "open" ? "beyond_rift_open [tier1-10]: free host developer walk using your confirmed Atlas and a fresh random seed; no enemies/rewards."
        : action == "enter" ? "beyond_rift_enter [slot1-4]: join a prepared Rift entrance from within6 metres during the host-configured group entry window."
        : action == "exit" ? "Return from your Astral Rift to this character's saved outdoor entry position."
        : action == "heart" ? "beyond_rift_heart: host devcommand; queue a Bloodmist Heart at the latest cleared, loaded Rift boss checkpoint."
        : action == "shrine" ? "beyond_rift_shrine <Xp|Haste|Regeneration|Aegis|Frenzy|Attribute|Might|Ward|Endurance|Wellspring>: host devcommand; queue one shrine near the current paid Rift room's centre."
        : action == "walk_cancel" ? "Cancel the host's unoccupied Rift preparation; pending arrivals/returns retain support."
        : "Show walking Rift preparation, instance and return status.";
    /// <summary>
    /// Only open, heart and shrine are marked as cheats; enter, exit, walk_cancel and the status
    /// action are not.
    /// </summary>
    public override bool IsCheat => action is "open" or "heart" or "shrine";

    public override void Run(string[] args)
    {
        if (Console.instance != null) Run(args, Console.instance);
    }

    public override void Run(string[] args, Terminal terminal)
    {
        RiftWalkService? service = BeyondPlugin.Instance?.RiftWalk;
        if (service is null || ZNet.instance == null) { terminal.AddString("Astral Rift walking service is not available in this world."); return; }
        try
        {
            if (action == "shrine")
            {
                RiftShrineKind kind;
                // Parsing ignores case, and ValidKind is checked as well because Enum.TryParse
                // also accepts numeric text that need not name a defined member.
                if (args.Length != 1 || !Enum.TryParse(args[0], true, out kind) || !RiftShrineRules.ValidKind((int)kind))
                {
                    terminal.AddString(Help);
                    return;
                }
                terminal.AddString(service.ForceShrine(kind));
                return;
            }
            if (action is "open" or "enter")
            {
                // The default differs by action. open without an argument uses tier 1; enter
                // without one keeps 0. A given argument must be 1 to 10 for open or 1 to 4 for
                // enter.
                int requested = action == "open" ? 1 : 0;
                if (args.Length > 1 || args.Length == 1
                    && (!int.TryParse(args[0], out requested) || requested < 1 || requested > (action == "open" ? 10 : 4)))
                {
                    terminal.AddString(Help);
                    return;
                }
                // enter passes a zero-based slot, so beyond_rift_enter 2 calls Enter(1, false),
                // and a bare beyond_rift_enter calls Enter(-1, false).
                terminal.AddString(action == "open" ? service.Open(requested) : service.Enter(requested - 1, false));
            }
            else if (args.Length != 0) terminal.AddString(Help);
            else terminal.AddString(action == "exit" ? service.Exit()
                : action == "heart" ? service.ForceBloodmistHeart()
                : action == "walk_cancel" ? service.Cancel()
                : service.WalkStatus());
        }
        catch (Exception exception)
        {
            terminal.AddString("Astral Rift walk retained recovery/support after an error: " + exception.GetBaseException().Message);
        }
    }
}
