/*
 * Runs "beyond_market capture". It checks the argument, the copied-save test environment and that
 * the item and prefab databases exist. It then captures a marketplace catalogue candidate, writes
 * it with its environment description under the plugin data root, and prints the paths and
 * SHA-256. Failures are printed, not thrown.
 */
using Beyond.Plugin.Integration;
using Jotunn.Entities;
using System;

namespace Beyond.Plugin;

// Developer-only raw data capture; it deliberately has no transaction or gameplay mutation path.
internal sealed class MarketplaceCommand : ConsoleCommand {
    public override string Name => "beyond_market";
    public override string Help => "beyond_market capture: save a bounded marketplace catalogue review outside the shared profile, using copied test saves. Does not approve a catalogue or move items or coins.";

    /// <summary>
    /// Without a terminal the command uses the game console, and does nothing if there is none.
    /// </summary>
    public override void Run(string[] args) { if (Console.instance != null) Run(args, Console.instance); }
    public override void Run(string[] args, Terminal terminal) {
        if (args.Length != 1 || !string.Equals(args[0], "capture", StringComparison.OrdinalIgnoreCase)) { terminal.AddString(Help); return; }
        if (!TestSaveDirectory.Active) { terminal.AddString("Catalogue capture requires the dedicated copied-save test environment."); return; }
        if (ObjectDB.instance == null || ZNetScene.instance == null) { terminal.AddString("Enter the copied test world and wait for native item registration before capturing the catalogue."); return; }
        try {
            var capture = MarketplaceItems.CaptureCandidate();
            // The hash passed to Write is the same one printed below with the paths.
            var paths = MarketplaceCatalogueCaptureFiles.Write(BeyondDataPaths.Root, capture.Sha256, capture.Json, capture.EnvironmentJson, capture.CurrentCapture);
            terminal.AddString("Catalogue captured: " + paths.Catalogue + "\nReview context: " + paths.Environment + "\nSHA-256: " + capture.Sha256);
        } catch (Exception error) { terminal.AddString("Catalogue capture refused: " + error.GetBaseException().Message); }
    }
}
