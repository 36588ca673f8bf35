/*
 * Defines the plugin's console commands as subclasses of the console command base class. Each Run
 * checks its argument count and ranges, then calls a service taken from BeyondPlugin.Instance and
 * prints the string it returns to the terminal. Bad arguments print the command's Help text
 * instead. StatusCommand gets its text and its logger as delegates. The two Rift command classes
 * take an action word that becomes the name suffix, selects the help text and picks the service
 * call. Exceptions from a service are caught and printed as a single terminal line.
 */
using System;
using Beyond.Core;
using Beyond.Plugin.Runtime;
using Jotunn.Entities;

namespace Beyond.Plugin
{
    internal sealed class StatusCommand : ConsoleCommand
    {
        private readonly Func<string> _describe;
        private readonly Action<string> _writeLog;
        public StatusCommand(Func<string> describe, Action<string> writeLog) { _describe = describe; _writeLog = writeLog; }
        public override string Name => "beyond_status";
        public override string Help => "Show Beyond version, island preparation and asset status, and write it to the log; makes no world changes.";
        public override void Run(string[] args) => _writeLog(_describe());
        /// <summary>
        /// The terminal overload calls the describe delegate once and sends that same string to the
        /// terminal and the log. The overload without a terminal only logs it.
        /// </summary>
        public override void Run(string[] args, Terminal terminal) { string status = _describe(); terminal.AddString(status); _writeLog(status); }
    }

    /// <summary>
    /// One instance is created per action word, so this class serves prepare, review/view, export,
    /// cancel and catalogue. Any other word gets the progress-report help text and calls Status.
    /// </summary>
    internal sealed class RiftConstructionCommand : ConsoleCommand
    {
        private readonly string _action;
        internal RiftConstructionCommand(string action) { _action = action; }
        public override string Name => "beyond_rift_" + _action;
        public override string Help => _action == "prepare"
            ? "beyond_rift_prepare <seed> [tier1-10]: queue native rooms using your saved Atlas; inspection only, no travel/charge/enemies."
            : (_action == "review" || _action == "view")
                ? "Open the live in-game room viewer; close the console to orbit/pan and browse rooms."
            : _action == "export" ? "beyond_rift_export [indoor]: export native PNGs; indoor captures all fixed roof-on views of the three pilots with metadata outside the shared profile. Debug readback may pause frames."
            : _action == "cancel" ? "Release only the unoccupied Rift inspection scene."
            : _action == "catalogue" ? "Queue all62 room assemblies in a separated unoccupied review gallery."
            : "Report native Rift construction progress.";
        /// <summary>
        /// Every action of this class is a cheat. RiftWalkCommand marks only some of its actions as
        /// cheats.
        /// </summary>
        public override bool IsCheat => true;
        /// <summary>
        /// Without a terminal, the command runs only when a console instance exists and prints to
        /// that console. Otherwise it does nothing.
        /// </summary>
        public override void Run(string[] args) { if (Console.instance != null) Run(args, Console.instance); }

        public override void Run(string[] args, Terminal terminal)
        {
            // Because of the null-conditional, `!= true` also rejects the call when ZNet.instance
            // is null. A non-server process and a missing local player are rejected the same way.
            if (ZNet.instance?.IsServer() != true || Player.m_localPlayer == null) { terminal.AddString("Use devcommands as the loaded local host."); return; }
            var service = BeyondPlugin.Instance?.RiftConstruction;
            if (service is null) { terminal.AddString("Rift construction service unavailable."); return; }
            try
            {
                if (_action == "prepare")
                {
                    // The command takes one or two arguments. NumberStyles.None rejects signs and
                    // surrounding whitespace, so "17021" parses but "+17021", " 17021" and values
                    // beyond uint range do not.
                    if (args.Length is < 1 or > 2 || !uint.TryParse(args[0], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out uint seed)) { terminal.AddString(Help); return; }
                    // The tier defaults to 1. A second argument must parse and fall in 1–10. For
                    // example, "5 11" gives tier 11 and prints Help.
                    int tier = 1; if (args.Length == 2 && (!int.TryParse(args[1], out tier) || tier is < 1 or > 10)) { terminal.AddString(Help); return; }
                    terminal.AddString(service.Prepare(seed, tier));
                }
                else if (_action == "export")
                {
                    // The only accepted argument is "indoor", in any case. Export receives true
                    // exactly when it is given.
                    if (args.Length > 1 || (args.Length == 1 && !string.Equals(args[0], "indoor", StringComparison.OrdinalIgnoreCase))) { terminal.AddString(Help); return; }
                    terminal.AddString(service.Export(args.Length == 1));
                }
                else
                {
                    if (args.Length != 0) { terminal.AddString(Help); return; }
                    // Catalogue reuses Prepare with a fixed seed, tier 1 and a third flag set to
                    // true. Action words not matched here fall through to the Status property.
                    terminal.AddString(_action == "catalogue" ? service.Prepare(17021u, 1, true)
                        : _action is "review" or "view" ? service.Review() : _action == "export" ? service.Export() : _action == "cancel" ? service.Cancel() : service.Status);
                }
            }
            catch (Exception ex) { terminal.AddString("Rift inspection failed without admission/payment: " + ex.GetBaseException().Message); }
        }
    }

    /// <summary>
    /// Follows the same action-word pattern as the construction command, with the prefix also being
    /// "beyond_rift_". It does not check for a server or a local player here; it only checks that
    /// the service and ZNet exist.
    /// </summary>
    internal sealed class RiftWalkCommand : ConsoleCommand
    {
        private readonly string _action;
        internal RiftWalkCommand(string action) { _action = action; }
        public override string Name => "beyond_rift_" + _action;
        public override string Help => _action == "open"
            ? "beyond_rift_open [tier1-10]: free host developer walk using your confirmed Atlas and a fresh random seed; no enemies/rewards."
            : _action == "enter"
                ? "beyond_rift_enter [slot1-4]: join a prepared Rift entrance from within6 metres during the host-configured group entry window."
            : _action == "exit" ? "Return from your Astral Rift to this character's saved outdoor entry position."
            : _action == "heart" ? "beyond_rift_heart: host devcommand; queue a Bloodmist Heart at the latest cleared, loaded Rift boss checkpoint."
            : _action == "shrine" ? "beyond_rift_shrine <Xp|Haste|Regeneration|Aegis|Frenzy|Attribute|Might|Ward|Endurance|Wellspring>: host devcommand; queue one shrine near the current paid Rift room's centre."
            : _action == "walk_cancel" ? "Cancel the host's unoccupied Rift preparation; pending arrivals/returns retain support."
            : "Show walking Rift preparation, instance and return status.";
        public override bool IsCheat => _action is "open" or "heart" or "shrine";
        public override void Run(string[] args) { if (Console.instance != null) Run(args, Console.instance); }

        public override void Run(string[] args, Terminal terminal)
        {
            var service = BeyondPlugin.Instance?.RiftWalk;
            if (service is null || ZNet.instance == null) { terminal.AddString("Astral Rift walking service is not available in this world."); return; }
            try
            {
                if (_action == "shrine")
                {
                    // Enum.TryParse ignores case but also accepts numeric strings, even for
                    // undefined values. The parsed kind is therefore also filtered through
                    // RiftShrineRules.ValidKind.
                    if (args.Length != 1 || !Enum.TryParse(args[0], true, out RiftShrineKind kind) || !RiftShrineRules.ValidKind((int)kind)) { terminal.AddString(Help); return; }
                    terminal.AddString(service.ForceShrine(kind));
                }
                else if (_action is "open" or "enter")
                {
                    // With no argument, open uses tier 1. Enter uses 0, which the `value - 1`
                    // below turns into -1.
                    int value = _action == "open" ? 1 : 0;
                    // Open accepts 1–10 and enter accepts 1–4. For enter, slot 3 becomes index 2
                    // in the call below.
                    if (args.Length > 1 || (args.Length == 1 && (!int.TryParse(args[0], out value) || value < 1 || value > (_action == "open" ? 10 : 4)))) { terminal.AddString(Help); return; }
                    terminal.AddString(_action == "open" ? service.Open(value) : service.Enter(value - 1));
                }
                else
                {
                    if (args.Length != 0) { terminal.AddString(Help); return; }
                    // These actions take no arguments. Any action word not named here, such as
                    // "status", reports WalkStatus.
                    terminal.AddString(_action == "exit" ? service.Exit() : _action == "heart" ? service.ForceBloodmistHeart() : _action == "walk_cancel" ? service.Cancel() : service.WalkStatus());
                }
            }
            catch (Exception ex) { terminal.AddString("Astral Rift walk retained recovery/support after an error: " + ex.GetBaseException().Message); }
        }
    }
}
