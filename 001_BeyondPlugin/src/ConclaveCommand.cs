/*
 * Handles the beyond_conclave console command, which reports scene readiness or queues and clears
 * test groups through ConclaveArmy. The subcommand comes from the first argument, lowercased and
 * defaulting to status. Each branch must pass a chain of guards before it reaches ConclaveRoster
 * or ConclaveArmy.
 */
namespace Beyond.Plugin;
using Beyond.Core;
using Beyond.Plugin.World;

internal sealed class ConclaveCommand : Jotunn.Entities.ConsoleCommand {
    public override string Name => "beyond_conclave";
    public override string Help => "status | spawn <creature> | army [54..100] | clear. Local host; copied outdoor test world. Default38 adults +16 wing slots;8 per Carrier, losses replaced one per5s per Carrier. Extra slots add normal units. Clear removes your groups without death/reward.";
    /// <summary>
    /// The single-argument overload forwards to the shared console and does nothing when no console
    /// exists.
    /// </summary>
    public override void Run(string[] args) { if (Console.instance != null) Run(args, Console.instance); }    public override void Run(string[] args, Terminal terminal) {
        string command = args.Length == 0 ? "status" : args[0].ToLowerInvariant();
        // Status runs before the host check, so any peer can read the scene report.
        if (command == "status") { ConclavePrefabs.CheckScene(out var x); terminal.AddString(x + " Raw base combo=" + ConclavePrefabs.ComboDamage + ". Matching package required on every peer. " + Help); return; }
        if (ZNet.instance == null || !ZNet.instance.IsServer() || Player.m_localPlayer == null) { terminal.AddString("Use the local host in a copied test world."); return; }
        var p = Player.m_localPlayer;
        // Clear sits ahead of the Beyond-position and scene checks, so groups can still be removed
        // when those checks would refuse a spawn.
        if (command == "clear") { ConclaveArmy.Clear(p); terminal.AddString("Clearing your exact test groups, including unloaded members. No death/XP/items from technical removal."); return; }
        if (BeyondPlugin.Instance?.Runtime?.IsBeyondPosition(p.transform.position) == true) { terminal.AddString("Use open outdoor test ground. Developer groups cannot bypass Beyond encounter ownership."); return; }
        if (!ConclavePrefabs.CheckScene(out var reason)) { terminal.AddString(reason); return; }
        if (command == "army") {
            var size = 54;
            // size stays 54 when no count is given. A second argument must parse inside 54..100,
            // and any third argument prints help instead.
            if (args.Length > 2 || (args.Length == 2 && (!int.TryParse(args[1], out size) || size < 54 || size > 100))) { terminal.AddString(Help); return; }
            var interceptors = 16;
            // The 16 Interceptor slots come out of the total, so 54 gives 38 adults and 100 gives
            // 84.
            var battle = size - interceptors;
            ConclaveArmy.Create(p, ConclaveRoster.Army(size), size); terminal.AddString("Queued Conclave army: " + battle + " adults +" + interceptors + " reserved living Interceptors,8 per Carrier. Normal enemies remain the majority. Spawn pacing .35s; use beyond_conclave clear afterwards."); return;
        }
        // Launch-role units are refused here. The last argument, which the army path fills with
        // the total size, is 9 for a Carrier and 1 for anything else.
        if (command == "spawn" && args.Length == 2 && ConclaveRoster.TryFind(args[1], out var unit)) { if (unit.Role == ConclaveRole.Launch) { terminal.AddString("Interceptors launch from a living Carrier. Use spawn carrier or army."); return; } ConclaveArmy.Create(p, new[] { unit.Kind }, unit.Kind == ConclaveKind.Carrier ? 9 : 1);
            terminal.AddString("Queued " + unit.Kind + " on supported clear ground. Native XP/kill credit; no item or Beyond progression rewards."); return; }
        terminal.AddString(Help);
    }
}
