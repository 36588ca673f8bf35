/*
 * Defines two console commands and a text builder for Atlas nodes. beyond_atlas asks
 * PovAtlasBridge to open the Atlas tab, unless the Beyond client menu holds input.
 * beyond_atlas_points is a cheat for the local host that grants developer points through
 * AtlasProgress and AtlasCharacterSave. When the character lacks local authority, it hands the
 * whole run to ServerCharacterOperations and reports only after the change is durable. AtlasTerms
 * gathers stat explanations and up to three glossary terms for one node, joined with blank lines.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Beyond.Core;
using Beyond.Plugin.Integration;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;

namespace Beyond.Plugin;

internal sealed class AtlasCommand : ConsoleCommand {
    public override string Name { get { return "beyond_atlas"; } }
    public override string Help { get { return "Open the Atlas tab in PoV's tree window. Astral Rift combat is not available in this tree-test build."; } }
    /// <summary>
    /// Without a terminal, the command forwards to Console.instance, and it does nothing if no
    /// console exists.
    /// </summary>
    public override void Run(string[] args) { if (Console.instance != null) Run(args, Console.instance); }
    public override void Run(string[] args, Terminal terminal) {
        // Any argument counts as misuse, so the help text is printed instead of opening the tab.
        if (args.Length != 0) { terminal.AddString(Help); return; }
        // The chain is compared to true, so a missing plugin, runtime or client counts as not
        // owning input and the open goes ahead.
        if (BeyondPlugin.Instance?.Runtime?.Client?.MenuOwnsInput == true) { terminal.AddString("Close the Beyond menu before opening the PoV Atlas tab."); return; }
        string message;
        // The return value is not used; the bridge's message is printed whether or not the tab
        // opened.
        PovAtlasBridge.RequestOpen(out message);
        terminal.AddString(message);
    }
}

internal sealed class AtlasPointsCommand : ConsoleCommand {
    public override string Name { get { return "beyond_atlas_points"; } }
    public override string Help { get { return "Local host, devcommands: beyond_atlas_points <1-100>. Adds test Atlas points to this character, capped at 100. No floor unlocks, bank coins or items."; } }
    public override bool IsCheat { get { return true; } }
    public override void Run(string[] args) { if (Console.instance != null) Run(args, Console.instance); }
    public override void Run(string[] args, Terminal terminal) {
        int amount;
        // NumberStyles.None rejects signs, spaces and separators, so "+5" or " 5" fail just like
        // "0" or "150", and each prints the help text.
        if (args.Length != 1 || !int.TryParse(args[0], NumberStyles.None, CultureInfo.InvariantCulture, out amount) || amount < 1 || amount > 100) { terminal.AddString(Help); return; }
        // The comparison with true also rejects the command when ZNet.instance is null.
        if (ZNet.instance?.IsServer() != true || Player.m_localPlayer == null) { terminal.AddString("Use devcommands as the local host with your character loaded."); return; }
        try {
            Player player = Player.m_localPlayer;
            if (!ServerCharacterOperations.LocalAuthority(player)) {
                // The deferred callback gets its own copy of the arguments to replay the whole
                // command later.
                string[] copied = (string[])args.Clone();
                // If Defer accepts the work, the command runs again through the callback and stops
                // here; if not, it continues without local authority.
                if (ServerCharacterOperations.Defer(player, "atlas-developer", () => Run(copied, terminal))) return;
            }
            string reason;
            if (!AtlasAccess.CanEdit(player, true, out reason)) { terminal.AddString(reason); return; }
            AtlasProgress current = AtlasCharacterSave.Get(player);
            // While a checkpoint is pending, the current values are committed unchanged, as both
            // old and new, and nothing is granted. A retry after a failed commit therefore never
            // adds points twice, as the catch message promises.
            if (AtlasCharacterSave.CheckpointRequired) {
                AtlasCharacterSave.Commit(player, current, current);
                if (ServerCharacterOperations.LocalAuthority(player)) {
                    terminal.AddString("Retained Atlas values checkpointed. No additional points were added; total " + current.Earned.ToString() + "/120.");
                } else {
                    // Without local authority, the message waits for AfterDurable, so it is shown
                    // only once the commit is confirmed.
                    ServerCharacterOperations.AfterDurable(delegate {
                        terminal.AddString("Retained Atlas values checkpointed. No additional points were added; total " + current.Earned.ToString() + "/120.");
                    });
                }
                return;
            }
            int added = 0;
            AtlasProgress next = current.GrantDeveloperPoints(amount, out added);
            // The commit happens only when points were actually added, so a zero grant leaves the
            // save alone but still prints the total.
            if (added > 0) AtlasCharacterSave.Commit(player, current, next);
            if (ServerCharacterOperations.LocalAuthority(player)) {
                terminal.AddString("Added " + added.ToString() + " developer Atlas points. Total " + next.Earned.ToString() + "/120. Use beyond_atlas to open the tree.");
            } else {
                ServerCharacterOperations.AfterDurable(delegate {
                    terminal.AddString("Added " + added.ToString() + " developer Atlas points. Total " + next.Earned.ToString() + "/120. Use beyond_atlas to open the tree.");
                });
            }
        } catch (Exception ex) {
            // The terminal shows only the innermost exception's message, while the full exception,
            // with its stack, goes to the world log.
            terminal.AddString("Atlas grant/checkpoint not confirmed; original or pending values are retained. Retry checkpoints pending values without adding again: " + ex.GetBaseException().Message);
            BeyondPlugin.Instance?.LoggerForWorld("Atlas point command: " + ex.ToString());
        }
    }
}

internal static class AtlasTerms {
    /// <summary>
    /// Collects the node's effect stats that RiftCombatRules accepts for the value 6, and turns
    /// them into explanations plus glossary terms. The result is one string of paragraphs separated
    /// by blank lines, and it is empty when nothing matches.
    /// </summary>
    internal static string For(AtlasNode node) {
        if (node == null) throw new ArgumentNullException("node");
        HashSet<AtlasStat> stats = new HashSet<AtlasStat>();
        // The set removes stats that several effects share, so each stat is checked once.
        foreach (AtlasEffect effect in node.Effects) if (RiftCombatRules.IncludesAtlasEffect(effect.Stat, 6)) stats.Add(effect.Stat);
        List<string> terms = new List<string>(3);
        List<string> explanations = new List<string>();
        foreach (AtlasStat stat in stats) {
            string explanation = AtlasWording.Explanation(stat);
            // Explanations are deduplicated by their text, and empty ones are skipped, because two
            // stats may share one explanation.
            if (explanation.Length > 0 && !explanations.Contains(explanation)) explanations.Add(explanation);
        }
        AtlasRiftModifiers modifiers = AtlasRiftModifiers.ForNode(node, 6);
        if (modifiers.ExtraStarChance > 0) explanations.Add(L.Text("Extra star chance: Each full 100% guarantees an extra star; the remainder can add another."));
        // The loop stops at the first damage theme with extra damage, so the extra-damage line is
        // added at most once.
        foreach (RiftDamageTheme themeChoice in Enum.GetValues(typeof(RiftDamageTheme))) if (modifiers.ExtraDamage(themeChoice) > 0) { explanations.Add(L.Text("Extra damage: Adds the listed damage type on top of enemies' normal damage.")); break; }
        // Any critical stat returns early with the three brand terms, which fill the cap. None of
        // the term checks below are made, but the explanations are still included.
        if (Has(stats, AtlasStat.CriticalRange, AtlasStat.CriticalChance, AtlasStat.CriticalMultiplier)) {
            Add(terms, L.Text("Brand: An item applied to equipment to ascend it only to a higher biome, once per item. It raises item level and eligible built-in stats."));
            Add(terms, L.Text("Deep North Brands: The Fader and Kall Brands ascend eligible equipment from an earlier biome to Deep North."));
            Add(terms, L.Text("Base stats (implicits): Built-in damage, armour or block, separate from rolled affixes. Some equipment gains only item level."));
            return Join(explanations, terms);
        }
        // The order of these checks decides which three terms survive the cap. For a node with
        // UniqueRerollLevel and FocusedAffixes, the terms added are unique stat roll, affix and
        // focus, and unique; the later rare term is dropped.
        if (Has(stats, AtlasStat.UniqueRerollLevel, AtlasStat.UniqueRerollFamily)) Add(terms, L.Text("Unique stat roll: A roll of a unique item's numeric bonuses. Better rolls improve the same item without adding new affixes."));
        if (Has(stats, AtlasStat.AffixFocus, AtlasStat.FocusedAffixes, AtlasStat.FocusedTierChance)) Add(terms, L.Text("Affix and focus: An affix is a rolled item bonus, such as fire damage. Your chosen focus favours compatible bonuses in that family."));
        if (Has(stats, AtlasStat.AffixTierRange, AtlasStat.TopTierChance)) Add(terms, L.Text("Affix tier: The strength range of a rolled bonus. Tier 1 is the strongest normal tier; the item and Rift tier limit the available tiers."));
        if (Has(stats, AtlasStat.UpgradeMaterialSave, AtlasStat.UpgradeStrength)) Add(terms, L.Text("Upgrade level: The equipment level improved at a crafting station. It is separate from the item level used to roll affixes."));
        if (Has(stats, AtlasStat.UniqueRare, AtlasStat.UniqueChance, AtlasStat.UniqueRarity, AtlasStat.UniqueRerollLevel, AtlasStat.UniqueRerollFamily)) Add(terms, L.Text("Unique: An item with a fixed name and special effects. Its numeric bonus values can vary."));
        if (Has(stats, AtlasStat.RareRarity, AtlasStat.RareAffixCount, AtlasStat.FocusedAffixes, AtlasStat.TopTierChance, AtlasStat.FocusedTierChance)) Add(terms, L.Text("Rare: Equipment with several randomly rolled affixes, which are its item bonuses."));
        if (Has(stats, AtlasStat.TrackedActiveElite, AtlasStat.FirstUnseenConclave, AtlasStat.FirstUnseenFaction, AtlasStat.DepartedConclaveChance, AtlasStat.RemainingConclaveChance, AtlasStat.ConclaveChance, AtlasStat.RepeatEliteChance, AtlasStat.RepeatConclaveChance)) Add(terms, L.Text("Conclave: A faction of Rift enemies, including Zealots, Stalkers, Immortals and Carriers."));
        if (Has(stats, AtlasStat.FirstFullBloodmist, AtlasStat.BloodActivationDiscount, AtlasStat.BloodmistEnemyStrength)) Add(terms, L.Text("Bloodmist: An optional challenge activated with a Bloodmist Heart. Enemies become stronger and grant extra rewards."));
        // The node id "depths.11" adds this term whatever its stats.
        if (Has(stats, AtlasStat.OptionalRouteTempo, AtlasStat.RouteSideChance, AtlasStat.RepeatSideEncounter) || node.Id == "depths.11") Add(terms, L.Text("Side path: A branch away from the main route. Exploring it is optional."));
        if (Has(stats, AtlasStat.EliteRarity, AtlasStat.EliteAffixCount, AtlasStat.ActiveEliteAffix, AtlasStat.RepeatSideEncounter)) Add(terms, L.Text("Elite: A stronger named enemy. It can drop equipment, unlike ordinary Rift enemies."));
        // The same node id also adds the kill-bounty term, if the cap allows it.
        if (Has(stats, AtlasStat.KillBounty, AtlasStat.EliteRarity, AtlasStat.FirstUnseenConclave, AtlasStat.OptionalRouteTempo, AtlasStat.BloodActivationDiscount) || node.Id == "depths.11") Add(terms, L.Text("Kill bounty: Gold earned by defeating Rift enemies and paid with boss checkpoint rewards."));
        if (Has(stats, AtlasStat.TraderExit, AtlasStat.DepthsExit, AtlasStat.RepeatEliteChance, AtlasStat.ConclaveChance, AtlasStat.RareAffixCount, AtlasStat.RepeatConclaveChance)) Add(terms, L.Text("Boss checkpoint: A boss encounter about every ten main-route rooms. Clearing it opens trader access and pays rewards."));
        return Join(explanations, terms);
    }
    /// <summary>
    /// Returns true when any one of the given stats is in the set.
    /// </summary>
    private static bool Has(HashSet<AtlasStat> stats, params AtlasStat[] choices) { foreach (AtlasStat choice in choices) if (stats.Contains(choice)) return true; return false; }
    /// <summary>
    /// Terms past the third are silently dropped.
    /// </summary>
    private static void Add(List<string> terms, string text) { if (terms.Count < 3) terms.Add(text); }
    /// <summary>
    /// A blank-line separator goes between the two groups only when both are non-empty, so there is
    /// no leading or trailing gap; two empty lists give an empty string.
    /// </summary>
    private static string Join(List<string> explanations, List<string> terms) { return string.Join("\n\n", explanations) + (explanations.Count > 0 && terms.Count > 0 ? "\n\n" : "") + string.Join("\n\n", terms); }
}
