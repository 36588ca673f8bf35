/*
 * Turns Atlas node effects and accumulated Atlas totals into display strings, split into
 * reward-side and challenge-side text by IsChallenge. Per-node text (Reward, Challenge,
 * NodeEffect) always uses combat rule revision 6, while Effect and both Summary overloads take a
 * revision and check it with RiftCombatRules.ValidRevision. Percentage stats arrive as basis
 * points and count stats as plain integers; Percent divides by 100 and Number prints the integer,
 * both with the invariant culture. Node text joins plain lines with single newlines, while
 * summaries use bulleted, bold CompactEffect rows separated by blank lines. The snapshot Summary
 * builds on the effects Summary and appends rows derived from AtlasRiftModifiers and the
 * snapshot's node ids.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Beyond.Core;

namespace Beyond.Plugin
{
    /// <summary>
    /// Stateless: the class has no fields, so every call builds new strings from its arguments and
    /// the rule helpers it calls.
    /// </summary>
    internal static class AtlasWording
    {
        /// <summary>
        /// Reward-side text for one node: its non-challenge effects, one per line, plus the Forked
        /// Paths bounty line when the node id is depths.11. The result is an empty string when no
        /// effect matches and the id differs.
        /// </summary>
        internal static string Reward(AtlasNode node)
        {
            var result = NodeText(node, false);
            // The depths.11 line is matched by id and not produced from node.Effects, so it
            // appears even when that node lists no reward effects.
            if (node.Id == "depths.11")
                result = Join(result, L.Text("First four side enemies: +50% bounty."));
            return result;
        }

        /// <summary>
        /// Challenge-side text for one node: its challenge effects, then modifier lines from
        /// AtlasRiftModifiers.ForNode. Star chance and per-theme damage are in basis points, so
        /// 1500 prints as 15%.
        /// </summary>
        internal static string Challenge(AtlasNode node)
        {
            var result = NodeText(node, true);
            // Revision 6 is passed literally, matching the fixed revision in NodeText and
            // NodeEffect; changing one of these alone would mix revisions within one node's text.
            var modifiers = AtlasRiftModifiers.ForNode(node, 6);
            if (modifiers.ExtraStarChance > 0)
                result = Join(result,
                    L.Format("Extra enemy star chance: +{0}%.", Percent(modifiers.ExtraStarChance)));
            // Walks every RiftDamageTheme in declaration order and skips themes with no extra
            // damage, so only raised themes are listed. A theme without a case in ThemeName makes
            // this loop throw.
            foreach (RiftDamageTheme theme in Enum.GetValues(typeof(RiftDamageTheme)))
            {
                var amount = modifiers.ExtraDamage(theme);
                if (amount > 0)
                    result = Join(result,
                        L.Format("Extra damage as {0}: {1}%", ThemeName(theme), Percent(amount)));
            }
            return result;
        }

        /// <summary>
        /// Filters node.Effects twice: by whether revision 6 includes the stat, and by whether the
        /// stat's challenge flag matches the requested side. Lines keep the order of node.Effects
        /// and are joined with single newlines; no match gives an empty string, which Join treats
        /// as absent.
        /// </summary>
        private static string NodeText(AtlasNode node, bool challenge)
        {
            // Checked here so both Reward and Challenge fail with an argument exception before
            // node.Effects or node.Id is read.
            if (node == null)
                throw new ArgumentNullException(nameof(node));
            var lines = new List<string>();
            foreach (var effect in node.Effects)
            {
                // The include check runs first and && stops on false, so IsChallenge, which throws
                // for stats it does not list, is only asked about stats that revision 6 includes.
                if (RiftCombatRules.IncludesAtlasEffect(effect.Stat, 6) &&
                    IsChallenge(effect.Stat) == challenge)
                    lines.Add(NodeEffect(effect.Stat, effect.Value));
            }
            return string.Join("\n", lines);
        }

        /// <summary>
        /// Formats one node effect for per-node text. The two Bloodmist reward stats differ from
        /// CompactEffect: there they show a total including the base, here they show only this
        /// node's own contribution.
        /// </summary>
        internal static string NodeEffect(AtlasStat stat, int value)
        {
            // Heart chance values pass through RiftBloodmistRules.ChanceBasisPoints, so the node's
            // gain is the converted value minus the converted zero, both at revision 6. For
            // instance, converted values of 3000 and 2000 would print +10%.
            if (stat == AtlasStat.BloodmistHeartChancePerBoss)
            {
                var percentagePoints = RiftBloodmistRules.ChanceBasisPoints(value, 6) -
                                       RiftBloodmistRules.ChanceBasisPoints(0, 6);
                return L.Format("Bloodmist Heart chance: <b>+{0}%</b>",
                    Percent(percentagePoints));
            }
            // Printed raw here; CompactEffect would add the 2500 basis point base and show a total
            // instead.
            if (stat == AtlasStat.BloodmistKillBountyBoost)
                return L.Format("Bloodmist kill bounty: <b>+{0}%</b>",
                    Percent(value));
            // Every other stat uses the short summary wording at revision 6, and CompactEffect
            // throws for a stat it has no case for.
            return CompactEffect(stat, value, 6);
        }

        /// <summary>
        /// Longer help text for the stats that have an entry. Stats without one fall to the default
        /// and get an empty string rather than an exception, unlike IsChallenge, Effect and
        /// CompactEffect, so callers treat empty as no help text.
        /// </summary>
        internal static string Explanation(AtlasStat stat)
        {
            switch (stat)
            {
                case AtlasStat.StartingPopulationBoost:
                    return L.Text(
                        "Starting population: Adds ordinary enemies where room space allows. Excess makes ordinary enemies tougher.");
                case AtlasStat.BossClearGoldPercent:
                    return L.Text(
                        "Boss clear gold: The bonus applies to the base clear reward, excluding kill bounty.");
                case AtlasStat.BossHealthPercent:
                    return L.Text(
                        "Boss health: Multiplies the all-enemy health bonus.");
                case AtlasStat.NoEliteFallbackChance:
                    return L.Text(
                        "Extra elite chance: Applies only to rooms that would otherwise start without an elite.");
                // The 20% base named here is fixed text, whereas Effect names a 10% base for
                // revisions below 4.
                case AtlasStat.BloodmistHeartChancePerBoss:
                    return L.Text(
                        "Bloodmist Heart chance: Rolled after each cleared boss checkpoint, with a base chance of 20%.");
                // The 25% named here matches the 2500 basis points that CompactEffect and the
                // total form of Effect add to this stat.
                case AtlasStat.BloodmistKillBountyBoost:
                    return L.Text(
                        "Bloodmist kill bounty: Adds to the ordinary 25% Bloodmist bonus.");
                case AtlasStat.UniqueStatRerollPercent:
                    return L.Text(
                        "Extra unique stat rolls improve the same item. You still receive one item, with at most four rolls.");
                case AtlasStat.UniqueStatRerollMinimum:
                    return L.Text(
                        "Minimum unique stat rolls: Keep the best result for the same item, up to four rolls.");
                case AtlasStat.UniqueDropChanceIncrease:
                    return L.Text(
                        "Eligible unique rolls: A relative increase to eligible unique and gem rolls, not a guaranteed drop.");
                case AtlasStat.UniqueItemChance:
                    return L.Text(
                        "Extra unique chance: Each full 100% adds an item; the remainder can add another. Bosses roll a new unique; elites copy the unique type.");
                case AtlasStat.BonusRareChance:
                    return L.Text(
                        "Bonus rare chance: A separate roll for each eligible boss or elite, also improving gem rolls. Each full 100% guarantees another rare attempt.");
                case AtlasStat.FocusAffixChance:
                    return L.Text(
                        "Focus weight: Favours matching bonuses on Rift bonus rares and eligible Prophecy equipment and jewels.");
                case AtlasStat.StrongAffixChance:
                    return L.Text(
                        "Strong affix weight: Favours the two best eligible tiers. Item type and Rift tier still limit the result.");
                case AtlasStat.DeepNorthBrandChance:
                    return L.Text(
                        "Deep North Brand rolls: A relative chance bonus where these Brands are eligible.");
                case AtlasStat.UpgradeLevelChance:
                    return L.Text(
                        "Extra upgrade level chance: Each full 100% guarantees a level; the remainder can add another. Applies to newly dropped upgradeable equipment.");
                case AtlasStat.UpgradeLevelBonus:
                    return L.Text(
                        "Flat upgrade levels: Applies to newly dropped upgradeable equipment. Its affix item level stays unchanged.");
                case AtlasStat.SideRouteCount:
                    return L.Text(
                        "Side enemies: Join the first side room of each ten-room section. No extra rooms are added.");
                case AtlasStat.RouteEnemyGroupCount:
                    return L.Text(
                        "Main groups: Join initial encounters across each ten-room section, with four enemies per group. No extra rooms are added.");
                case AtlasStat.MainRouteElites:
                    return L.Text(
                        "Main elites: Join initial encounters without blocking the boss checkpoint. They retain their usual eligible loot.");
                case AtlasStat.SidePathElites:
                    return L.Text(
                        "Side elites: Appear in the deeper side room and retain their usual eligible loot.");
                case AtlasStat.BossEscortImmortals:
                    return L.Text(
                        "Checkpoint escort: An Immortal joins each boss checkpoint. It has no boss loot.");
                case AtlasStat.BossExtraRareAttempts:
                    return L.Text(
                        "Checkpoint rare attempts: One designated boss makes the extra attempts. A compatible item must be available.");
                // Both focused-affix stats share one explanation, matching the single label
                // CompactEffect gives them.
                case AtlasStat.BossExtraRareFocusedIdentity:
                case AtlasStat.BossRareAffixTier:
                    return L.Text(
                        "Focused affix: One designated boss gives its first bonus rare a matching affix, if a compatible item is generated. Normal item level rules apply.");
                case AtlasStat.BossRareBestAffixTier:
                    return L.Text(
                        "Best eligible affix: One designated boss improves one affix on its first bonus rare, if a compatible item is generated.");
                case AtlasStat.BossBonusDeepNorthBrand:
                    return L.Text(
                        "Checkpoint Brand: One designated boss adds a Deep North Brand allowed by your progression.");
                case AtlasStat.BossExtraUniqueCount:
                    return L.Text(
                        "Extra boss unique: Uses regular uniques allowed by your progression. Womb of Corruption is excluded.");
                case AtlasStat.BossTwinChance:
                    return L.Text(
                        "Twin bosses: Both bosses must die to clear the checkpoint. Each has its own loot rolls.");
                case AtlasStat.TierRequiresSupportBoss:
                    return L.Text(
                        "Heavy escort: The checkpoint gains a Carrier or Colossus when the Rift tier allows it, starting at Tier 8. It drops no items.");
                case AtlasStat.ConclaveSoldierSquadChance:
                    return L.Text(
                        "Conclave squad chance: Adds to the chance of soldier squads in ordinary main-route rooms.");
                case AtlasStat.ConclaveLeaderSquadChance:
                    return L.Text(
                        "Conclave leader chance: Adds to the chance of command squads when a soldier squad is present. Leaders have eligible loot.");
                case AtlasStat.ConclaveSoldierSquadCount:
                    return L.Text(
                        "Conclave squads: Join initial encounters across each ten-room section. These soldiers drop no items.");
                case AtlasStat.ConclaveLeaderSquadCount:
                    return L.Text(
                        "Command squads: Join initial encounters across each ten-room section. Their optional leaders have eligible loot.");
                // Empty rather than throwing, so an unlisted stat simply shows no help text.
                default:
                    return "";
            }
        }

        /// <summary>
        /// Splits stats into challenge (true: more, tougher or extra enemies) and reward (false:
        /// gold, loot, upgrade and Bloodmist reward bonuses). NodeText and the effects Summary
        /// compare this flag with the side they are building, so a listed stat is shown on one side
        /// only.
        /// </summary>
        internal static bool IsChallenge(AtlasStat stat)
        {
            switch (stat)
            {
                case AtlasStat.StartingPopulationBoost:
                case AtlasStat.EnemyHealthPercent:
                case AtlasStat.BossHealthPercent:
                case AtlasStat.EnemyDamagePercent:
                case AtlasStat.NoEliteFallbackChance:
                case AtlasStat.SideRouteCount:
                case AtlasStat.RouteEnemyGroupCount:
                case AtlasStat.MainRouteElites:
                case AtlasStat.SidePathElites:
                case AtlasStat.BossEscortImmortals:
                case AtlasStat.BossExtraEnemies:
                case AtlasStat.ConclaveSoldierSquadChance:
                case AtlasStat.ConclaveLeaderSquadChance:
                case AtlasStat.ConclaveSoldierSquadCount:
                case AtlasStat.ConclaveLeaderSquadCount:
                case AtlasStat.TierRequiresSupportBoss:
                case AtlasStat.BossTwinChance:
                // Counted as a challenge because Effect and CompactEffect word it as added enemy
                // health while Bloodmist is active.
                case AtlasStat.BloodmistBountyBoost:
                    return true;
                case AtlasStat.BossClearGoldPercent:
                case AtlasStat.KillGoldPercent:
                case AtlasStat.EliteKillGoldPercent:
                case AtlasStat.UniqueStatRerollPercent:
                case AtlasStat.UniqueStatRerollMinimum:
                case AtlasStat.UniqueDropChanceIncrease:
                case AtlasStat.UniqueItemChance:
                case AtlasStat.BonusRareChance:
                case AtlasStat.FocusAffixChance:
                case AtlasStat.StrongAffixChance:
                case AtlasStat.DeepNorthBrandChance:
                case AtlasStat.BossExtraRareAttempts:
                case AtlasStat.BossEscortImmortalsWithExtraRareAttempt:
                case AtlasStat.BossExtraRareFocusedIdentity:
                case AtlasStat.BossRareBestAffixTier:
                case AtlasStat.BossBonusDeepNorthBrand:
                case AtlasStat.BossRareAffixTier:
                case AtlasStat.BossExtraUniqueCount:
                case AtlasStat.ConclaveLootBoostPercent:
                case AtlasStat.SidePathGoldBphPercent:
                case AtlasStat.BloodmistHeartChancePerBoss:
                case AtlasStat.BloodmistKillBountyBoost:
                case AtlasStat.UpgradeLevelChance:
                case AtlasStat.UpgradeLevelBonus:
                    return false;
                default:
                    // A stat in neither list throws, so adding an AtlasStat without classifying it
                    // here makes NodeText and Summary throw once such a stat passes the revision
                    // filter.
                    throw new ArgumentOutOfRangeException(nameof(stat));
            }
        }

        /// <summary>
        /// Full-sentence wording for one stat and value. total switches a few stats from describing
        /// an added amount to describing the resulting total, and combatRule picks the Bloodmist
        /// rule revision; the other stats ignore both.
        /// </summary>
        internal static string Effect(AtlasStat stat, int value,
            bool total = false, int combatRule = 6)
        {
            // Negative values are rejected before formatting, so the checked multiplications below
            // only see non-negative input; very large values can still overflow them and throw
            // OverflowException.
            if (value < 0)
                throw new ArgumentOutOfRangeException(nameof(value));
            if (!RiftCombatRules.ValidRevision(combatRule))
                throw new ArgumentOutOfRangeException(nameof(combatRule));
            // Computed for every stat because the heart chance conversion and its total wording
            // both need it; other stats leave it unused.
            var baseBloodmistChance = RiftBloodmistRules.ChanceBasisPoints(0, combatRule);
            // Heart chance becomes a percentage-point gain over the base before percent, count and
            // points are built, so all three describe the gain rather than the raw stat value.
            if (stat == AtlasStat.BloodmistHeartChancePerBoss)
                value = checked(RiftBloodmistRules.ChanceBasisPoints(value, combatRule) - baseBloodmistChance);
            var percent = Percent(value);
            var count = Number(value);
            // Singular only at exactly 100 basis points, the value that prints as 1; 50 prints 0.5
            // percentage points and 200 prints 2 percentage points.
            var points = value == 100
                ? L.Text("percentage point")
                : L.Text("percentage points");
            switch (stat)
            {
                case AtlasStat.BossClearGoldPercent:
                    return L.Format(
                        "Boss clear gold: +{0}% to the base reward, excluding kill bounty.",
                        percent);
                case AtlasStat.KillGoldPercent:
                    return L.Format("Kill bounty: +{0}% gold earned from kills.",
                        percent);
                case AtlasStat.EliteKillGoldPercent:
                    return L.Format(
                        "Elite kill bounty: +{0}% gold earned from elite kills.",
                        percent);
                case AtlasStat.ConclaveLootBoostPercent:
                    return L.Format(
                        "Conclave kill bounty: +{0}% gold earned from Conclave kills.",
                        percent);
                case AtlasStat.SidePathGoldBphPercent:
                    return L.Format("Side route kill bounty: +{0}% gold earned from kills away from the main route.",
                        percent);
                case AtlasStat.StartingPopulationBoost:
                    return L.Format(
                        "Starting enemy population: +{0}% ordinary enemies, where room space allows. Excess makes ordinary enemies tougher.",
                        percent);
                case AtlasStat.EnemyHealthPercent:
                    return L.Format("All enemy health: +{0}%.", percent);
                case AtlasStat.BossHealthPercent:
                    return L.Format(
                        "Boss health: +{0}%. Multiplies the all enemy health bonus.",
                        percent);
                case AtlasStat.EnemyDamagePercent:
                    return L.Format("All enemy damage: +{0}%.", percent);
                case AtlasStat.NoEliteFallbackChance:
                    return L.Format(
                        "Rooms that would otherwise have no elite gain +{0}% chance to start with one.",
                        percent);
                case AtlasStat.UniqueStatRerollPercent:
                    return L.Format(
                        "New unique items: +{0}% chance to roll their stat values again and keep the better values. You still receive one item.",
                        percent);
                case AtlasStat.UniqueStatRerollMinimum:
                    // With total set, value is the whole roll count: 1 reads once and 3 reads 3
                    // times. Otherwise the first roll is taken as given and value minus one is the
                    // extra count: 2 reads one extra time, 3 reads 2 extra times, and 0 or 1 read
                    // 0 extra times because Math.Max stops the count at zero.
                    return total
                        ? value == 1
                            ? L.Text(
                                "Roll each new unique item's stats once.")
                            : L.Format(
                                "Roll each new unique item's stats {0} times and keep the best numeric values on one item.",
                                count)
                        : value == 2
                            ? L.Text(
                                "Roll each new unique item's stats one extra time and keep the best numeric values on one item.")
                            : L.Format(
                                "Roll each new unique item's stats {0} extra times and keep the best numeric values on one item.",
                                Number(Math.Max(0, value - 1)));
                case AtlasStat.UniqueDropChanceIncrease:
                    return L.Format(
                        "Unique drop rolls: +{0}% more eligible rolls. Eligible gem rolls also increase. This is a relative bonus, not a guaranteed drop.",
                        percent);
                case AtlasStat.UniqueItemChance:
                    return L.Format(
                        "Extra unique chance: {0}% for each original unique drop. Boss bonuses roll a new item; elite bonuses copy the unique type.",
                        percent);
                // Percentage-point stats pair percent with points, so 1500 reads +15 percentage
                // points and 100 reads +1 percentage point.
                case AtlasStat.BonusRareChance:
                    return L.Format(
                        "Bonus rare chance: +{0} {1} on a separate item roll for each eligible boss or elite. Eligible gem rolls also increase.",
                        percent, points);
                case AtlasStat.FocusAffixChance:
                    return L.Format(
                        "Chosen affix focus: +{0}% selection weight on Rift bonus rares and eligible Prophecy equipment and jewels. Matching bonuses become more likely.",
                        percent);
                case AtlasStat.StrongAffixChance:
                    return L.Format(
                        "Stronger affixes: +{0}% selection weight for the two best eligible tiers. Item type and Rift tier still limit the result.",
                        percent);
                case AtlasStat.DeepNorthBrandChance:
                    return L.Format(
                        "Deep North Brand rolls: +{0}% relative chance where those Brands are eligible.",
                        percent);
                // The printed enemy count is four times the value, so 2 prints 8; checked turns
                // overflow into an exception instead of a negative number.
                case AtlasStat.SideRouteCount:
                    return L.Format("Extra side route enemies per ten main rooms: {0} ordinary enemies in the first side room. No extra rooms are added.",
                        Number(checked(value * 4)));
                case AtlasStat.RouteEnemyGroupCount:
                    return L.Format(
                        "Extra main route groups per ten rooms: {0}. Each contains four ordinary enemies. No extra rooms are added.",
                        count);
                case AtlasStat.MainRouteElites:
                    return L.Format(
                        "Extra main route elites per ten rooms: {0}. These optional elites do not block the boss checkpoint.",
                        count);
                case AtlasStat.SidePathElites:
                    return L.Format(
                        "Extra elites on side paths per ten main rooms: {0}. They appear in the deeper side room and can drop the usual elite loot.",
                        count);
                case AtlasStat.BossEscortImmortals:
                    return L.Text(
                        "Each boss checkpoint gains an Immortal escort. This escort has no boss loot.");
                case AtlasStat.BossExtraRareAttempts:
                    return L.Format(
                        "Extra rare item attempts from one designated boss at each checkpoint: {0}. A compatible item must be available.",
                        count);
                case AtlasStat.BossExtraRareFocusedIdentity:
                    return L.Text(
                        "One designated boss at each checkpoint favours your focus: its first bonus rare gets one matching affix, if a compatible bonus rare is generated.");
                case AtlasStat.BossRareBestAffixTier:
                    return L.Text(
                        "One designated boss at each checkpoint improves its first bonus rare: one affix uses its best eligible tier, if a compatible bonus rare is generated.");
                case AtlasStat.BossBonusDeepNorthBrand:
                    return L.Text(
                        "One designated boss at each checkpoint adds an eligible Deep North Brand. Your progression must allow that Brand.");
                case AtlasStat.BossRareAffixTier:
                    return L.Text(
                        "One designated boss at each checkpoint favours your focus: its first bonus rare gets one matching affix, if a compatible bonus rare is generated. Normal item level rules apply.");
                // This stat still has wording, stating it is inactive, so a node or total carrying
                // it formats instead of reaching the throwing default.
                case AtlasStat.BossEscortImmortalsWithExtraRareAttempt:
                    return L.Text(
                        "This node's old Brand bonus is inactive in current Rifts.");
                // One value drives two numbers: extra room enemies at twice the value and
                // checkpoint escorts at the value itself, so 3 prints 6 and 3.
                case AtlasStat.BossExtraEnemies:
                    return L.Format(
                        "Extra enemies in each ordinary combat room: {0}, with stronger modifiers. Commander escorts at each boss checkpoint: {1}.",
                        Number(checked(value * 2)), count);
                case AtlasStat.BossExtraUniqueCount:
                    return L.Text(
                        "Each eligible boss drops one extra regular unique item allowed by your progress. Womb of Corruption is excluded.");
                case AtlasStat.ConclaveSoldierSquadChance:
                    return L.Format(
                        "Conclave soldier squads: +{0} {1} to their chance in ordinary main route rooms.",
                        percent, points);
                case AtlasStat.ConclaveLeaderSquadChance:
                    return L.Format(
                        "Conclave command squads: +{0} {1} to their chance when a soldier squad is present. Leaders have eligible loot.",
                        percent, points);
                case AtlasStat.ConclaveSoldierSquadCount:
                    return L.Format(
                        "Extra Conclave soldier squads per ten main rooms: {0}. These squads drop no items.",
                        count);
                case AtlasStat.ConclaveLeaderSquadCount:
                    return L.Format(
                        "Extra Conclave command squads per ten main rooms: {0}. Their optional leaders have eligible loot.",
                        count);
                case AtlasStat.TierRequiresSupportBoss:
                    return L.Text(
                        "Boss checkpoints gain a Carrier or Colossus escort when the Rift tier allows it, starting at Tier 8. This escort drops no items.");
                case AtlasStat.BossTwinChance:
                    return L.Format(
                        "Two bosses at once: +{0} {1} to the chance at each checkpoint. Both must die; each has its own loot rolls.",
                        percent, points);
                case AtlasStat.BloodmistHeartChancePerBoss:
                    // The total form adds the base back to the converted gain to print the full
                    // chance; the base named in the sentence switches at revision 4, while the
                    // printed number comes from ChanceBasisPoints. The non-total form prints only
                    // the gain with its percentage-point unit.
                    return total
                        ? combatRule >= 4
                            ? L.Format(
                                "Bloodmist Heart chance: {0}% per cleared checkpoint, including the base 20%.",
                                Percent(checked(baseBloodmistChance + value)))
                            : L.Format(
                                "Bloodmist Heart chance: {0}% per cleared checkpoint, including the base 10%.",
                                Percent(checked(baseBloodmistChance + value)))
                        : L.Format(
                            "Bloodmist Heart chance: +{0} {1} per cleared checkpoint.",
                            percent, points);
                case AtlasStat.BloodmistKillBountyBoost:
                    // The base bonus is 2500 basis points: with total set, 1000 prints 35%;
                    // otherwise it prints 10% and names the base separately.
                    return total
                        ? L.Format(
                            "Kill bounty while Bloodmist is active: +{0}%, including the base 25% bonus.",
                            Percent(checked(2500 + value)))
                        : L.Format(
                            "Kill bounty while Bloodmist is active: +{0}% in addition to its base 25% bonus.",
                            percent);
                case AtlasStat.BloodmistBountyBoost:
                    return L.Format(
                        "Enemy health while Bloodmist is active: an additional +{0}%.",
                        percent);
                case AtlasStat.UpgradeLevelChance:
                    return L.Format(
                        "New upgradeable equipment: +{0} {1} to the chance of one extra upgrade level. Each full 100% guarantees a level.",
                        percent, points);
                case AtlasStat.UpgradeLevelBonus:
                    // Singular wording only for exactly one level; 0 or 2 and above use the plural
                    // form with count.
                    return value == 1
                        ? L.Text(
                            "New upgradeable equipment: +1 guaranteed upgrade level shown on the item. Its affix item level stays unchanged.")
                        : L.Format(
                            "New upgradeable equipment: +{0} guaranteed upgrade levels shown on the item. Its affix item level stays unchanged.",
                            count);
                default:
                    // No silent fallback here: a stat without a case throws, unlike Explanation.
                    throw new ArgumentOutOfRangeException(nameof(stat));
            }
        }

        /// <summary>
        /// Builds the bulleted list of active stats for one side from accumulated effects, in
        /// AtlasStat declaration order, with rows separated by blank lines. The challenge side
        /// returns an empty string when nothing qualifies.
        /// </summary>
        internal static string Summary(AtlasEffects effects, bool challenge,
            int combatRule = 6)
        {
            if (effects == null)
                throw new ArgumentNullException(nameof(effects));
            if (!RiftCombatRules.ValidRevision(combatRule))
                throw new ArgumentOutOfRangeException(nameof(combatRule));
            var result = new List<string>();
            // Enum.GetValues yields one entry per declared name, so two names sharing a value
            // would give that value twice; Distinct keeps one row per value.
            foreach (AtlasStat stat in Enum.GetValues(typeof(AtlasStat)).Cast<AtlasStat>().Distinct())
            {
                // A row needs the revision to include the stat, the stat to belong to the
                // requested side and a non-zero value; the include check runs first so IsChallenge
                // never sees an excluded stat.
                if (RiftCombatRules.IncludesAtlasEffect(stat, combatRule) &&
                    IsChallenge(stat) == challenge && effects[stat] != 0 &&
                    (stat != AtlasStat.UniqueStatRerollMinimum || effects[stat] != 1))
                    result.Add(Bullet(CompactEffect(stat, effects[stat], combatRule)));
            }
            // On the reward side a zero heart chance still gets a row, showing the base chance
            // that ChanceBasisPoints gives for 0. These zero rows come after the
            // declaration-ordered rows, while non-zero values appear in their usual place.
            if (!challenge && effects[AtlasStat.BloodmistHeartChancePerBoss] == 0)
                result.Add(Bullet(CompactEffect(
                    AtlasStat.BloodmistHeartChancePerBoss, 0, combatRule)));
            // Likewise a zero kill bounty boost still gets a row, which CompactEffect prints as
            // +25% from 2500 + 0.
            if (!challenge && effects[AtlasStat.BloodmistKillBountyBoost] == 0)
                result.Add(Bullet(CompactEffect(
                    AtlasStat.BloodmistKillBountyBoost, 0, combatRule)));
            // The blank-line separator matches JoinRow, so the snapshot overload can append
            // further rows in the same style.
            return string.Join("\n\n", result);
        }

        /// <summary>
        /// Adds snapshot-derived rows to the effects Summary: star and damage modifiers on the
        /// challenge side, the depths.11 bounty and a combined upgrade level row on the reward
        /// side. JoinRow keeps an empty effects summary from starting with blank lines.
        /// </summary>
        internal static string Summary(AtlasSnapshot snapshot, bool challenge,
            int combatRule = 6)
        {
            // Checked before snapshot.Effects is read; a null Effects is then rejected by the
            // inner Summary.
            if (snapshot == null)
                throw new ArgumentNullException(nameof(snapshot));
            // The inner call also validates combatRule, so AtlasRiftModifiers.For below only
            // receives a revision that passed ValidRevision.
            var result = Summary(snapshot.Effects, challenge, combatRule);
            if (challenge)
            {
                // Modifiers come from the whole snapshot at the chosen revision, unlike Challenge,
                // which reads one node at revision 6.
                var modifiers = AtlasRiftModifiers.For(snapshot, combatRule);
                // This row always shows the whole amount, so 25000 prints 250% even when the next
                // row splits it into whole stars.
                if (modifiers.ExtraStarChance > 0)
                    result = JoinRow(result, Bullet(L.Format(
                        "Extra enemy star chance: <b>{0}%</b>",
                        Percent(modifiers.ExtraStarChance))));
                // Each full 10000 basis points is a guaranteed star: 25000 gives 2 guaranteed and
                // another at 50%, 10000 gives 1 guaranteed with no remainder. Below 10000 only the
                // raw chance row appears.
                var guaranteed = modifiers.ExtraStarChance / 10000;
                var extra = modifiers.ExtraStarChance % 10000;
                if (guaranteed > 0)
                    result = JoinRow(result, Bullet(extra == 0
                        ? L.Format("Extra stars: <b>+{0} guaranteed</b>", Number(guaranteed))
                        : L.Format("Extra stars: <b>+{0}</b>; another: <b>{1}%</b>",
                            Number(guaranteed), Percent(extra))));
                // Same theme walk as Challenge, with bold amounts to match the other summary rows.
                foreach (RiftDamageTheme theme in Enum.GetValues(typeof(RiftDamageTheme)))
                {
                    var amount = modifiers.ExtraDamage(theme);
                    if (amount > 0)
                        result = JoinRow(result, Bullet(L.Format(
                            "Extra damage as {0}: <b>{1}%</b>",
                            ThemeName(theme), Percent(amount))));
                }
            }
            else
            {
                // Adds the Forked Paths row once for each depths.11 entry in snapshot.Nodes;
                // ExtraRewards, by contrast, stops at the first match.
                foreach (var id in snapshot.Nodes)
                    if (id == "depths.11")
                        result = JoinRow(result,
                            Bullet(L.Text("First four side enemies: <b>+50% bounty</b>")));
                // Whole upgrade levels are flat levels plus each full 10000 basis points of
                // chance, with the remainder dropped: flat 1 and chance 25000 print +3. The row
                // appears whenever either value is positive, so chance 9999 alone prints +0.
                var flatLevels = snapshot.Effects[AtlasStat.UpgradeLevelBonus];
                var chanceLevels = snapshot.Effects[AtlasStat.UpgradeLevelChance];
                if (flatLevels > 0 || chanceLevels > 0)
                    result = JoinRow(result, Bullet(L.Format(
                        "Guaranteed upgrade levels: <b>+{0}</b>",
                        (flatLevels + chanceLevels / 10000L)
                            .ToString(CultureInfo.InvariantCulture))));
            }
            return result;
        }

        /// <summary>
        /// Short bold label per stat for summaries and node text. Percentage stats print value as
        /// basis points and count stats print the plain integer; the two Bloodmist reward stats
        /// print a total including the base, not the raw value.
        /// </summary>
        private static string CompactEffect(AtlasStat stat, int value, int combatRule)
        {
            var percent = Percent(value);
            var count = Number(value);
            switch (stat)
            {
                case AtlasStat.BossClearGoldPercent:
                    return L.Format("Boss clear gold: <b>+{0}%</b>", percent);
                case AtlasStat.KillGoldPercent:
                    return L.Format("Kill bounty: <b>+{0}%</b>", percent);
                case AtlasStat.EliteKillGoldPercent:
                    return L.Format("Elite kill bounty: <b>+{0}%</b>", percent);
                case AtlasStat.ConclaveLootBoostPercent:
                    return L.Format("Conclave bounty: <b>+{0}%</b>", percent);
                case AtlasStat.SidePathGoldBphPercent:
                    return L.Format("Side path bounty: <b>+{0}%</b>", percent);
                case AtlasStat.StartingPopulationBoost:
                    return L.Format("Starting population: <b>+{0}%</b>", percent);
                case AtlasStat.EnemyHealthPercent:
                    return L.Format("Enemy health: <b>+{0}%</b>", percent);
                case AtlasStat.BossHealthPercent:
                    return L.Format("Boss health: <b>+{0}%</b>", percent);
                case AtlasStat.EnemyDamagePercent:
                    return L.Format("Enemy damage: <b>+{0}%</b>", percent);
                case AtlasStat.NoEliteFallbackChance:
                    return L.Format("Extra elite chance: <b>+{0}%</b>", percent);
                case AtlasStat.UniqueStatRerollPercent:
                    return L.Format("Extra unique stat roll chance: <b>+{0}%</b>", percent);
                case AtlasStat.UniqueStatRerollMinimum:
                    return L.Format("Unique stat rolls: <b>{0}</b>", count);
                case AtlasStat.UniqueDropChanceIncrease:
                    return L.Format("Eligible unique rolls: <b>+{0}%</b>", percent);
                case AtlasStat.UniqueItemChance:
                    return L.Format("Extra unique chance: <b>{0}%</b>", percent);
                case AtlasStat.BonusRareChance:
                    return L.Format("Bonus rare chance: <b>+{0}%</b>", percent);
                case AtlasStat.FocusAffixChance:
                    return L.Format("Focus weight: <b>+{0}%</b>", percent);
                case AtlasStat.StrongAffixChance:
                    return L.Format("Strong affix weight: <b>+{0}%</b>", percent);
                case AtlasStat.DeepNorthBrandChance:
                    return L.Format("Deep North Brand rolls: <b>+{0}%</b>", percent);
                // Four enemies per unit of value, as in Effect: 3 prints +12.
                case AtlasStat.SideRouteCount:
                    return L.Format("Side enemies / 10 rooms: <b>+{0}</b>",
                        Number(checked(value * 4)));
                case AtlasStat.RouteEnemyGroupCount:
                    return L.Format("Main groups / 10 rooms: <b>+{0}</b>", count);
                case AtlasStat.MainRouteElites:
                    return L.Format("Main elites / 10 rooms: <b>+{0}</b>", count);
                case AtlasStat.SidePathElites:
                    return L.Format("Side elites / 10 rooms: <b>+{0}</b>", count);
                case AtlasStat.BossEscortImmortals:
                    return L.Text("Checkpoint escort: <b>Immortal</b>");
                case AtlasStat.BossExtraRareAttempts:
                    return L.Format("Checkpoint rare attempts: <b>+{0}</b>", count);
                case AtlasStat.BossExtraRareFocusedIdentity:
                case AtlasStat.BossRareAffixTier:
                    return L.Text("Checkpoint rare: <b>focused affix</b>");
                case AtlasStat.BossRareBestAffixTier:
                    return L.Text(
                        "Checkpoint rare: <b>best eligible affix</b>");
                case AtlasStat.BossBonusDeepNorthBrand:
                    return L.Text("Checkpoint Brand: <b>+1 eligible</b>");
                case AtlasStat.BossEscortImmortalsWithExtraRareAttempt:
                    return L.Text("Legacy Brand bonus: <b>inactive</b>");
                // Two room specialists and one boss escort per unit of value: 2 prints +4 and +2.
                case AtlasStat.BossExtraEnemies:
                    return L.Format("Room specialists: <b>+{0}</b>; boss escorts: <b>+{1}</b>",
                        Number(checked(value * 2)), count);
                case AtlasStat.BossExtraUniqueCount:
                    return L.Text("Eligible boss unique: <b>+1</b>");
                case AtlasStat.ConclaveSoldierSquadChance:
                    return L.Format("Conclave squad chance: <b>+{0}%</b>", percent);
                case AtlasStat.ConclaveLeaderSquadChance:
                    return L.Format("Conclave leader chance: <b>+{0}%</b>", percent);
                case AtlasStat.ConclaveSoldierSquadCount:
                    return L.Format("Conclave squads / 10 rooms: <b>+{0}</b>", count);
                case AtlasStat.ConclaveLeaderSquadCount:
                    return L.Format("Command squads / 10 rooms: <b>+{0}</b>", count);
                case AtlasStat.TierRequiresSupportBoss:
                    return L.Text("Checkpoint escort: <b>heavy, Tier 8+</b>");
                case AtlasStat.BossTwinChance:
                    return L.Format("Twin boss chance: <b>+{0}%</b>", percent);
                // Prints the full converted chance at the given revision, so value 0 shows the
                // base chance alone.
                case AtlasStat.BloodmistHeartChancePerBoss:
                    return L.Format("Bloodmist Heart chance: <b>{0}%</b>",
                        Percent(RiftBloodmistRules.ChanceBasisPoints(value, combatRule)));
                // Adds the 2500 basis point base, so 500 prints +30%.
                case AtlasStat.BloodmistKillBountyBoost:
                    return L.Format("Bloodmist kill bounty: <b>+{0}%</b>",
                        Percent(checked(2500 + value)));
                case AtlasStat.BloodmistBountyBoost:
                    return L.Format("Bloodmist enemy health: <b>+{0}%</b>", percent);
                case AtlasStat.UpgradeLevelChance:
                    return L.Format("Extra upgrade level chance: <b>+{0}%</b>", percent);
                case AtlasStat.UpgradeLevelBonus:
                    return L.Format("Flat upgrade levels: <b>+{0}</b>", count);
                // Throws for any stat without a case; NodeEffect and the effects Summary both
                // route through here.
                default:
                    throw new ArgumentOutOfRangeException(nameof(stat));
            }
        }

        /// <summary>
        /// Maps each damage theme to its display name. Both modifier loops call this for every enum
        /// value with extra damage, so a theme without a case throws there.
        /// </summary>
        internal static string ThemeName(RiftDamageTheme theme)
        {
            switch (theme)
            {
                case RiftDamageTheme.Blunt: return L.Text("Blunt");
                case RiftDamageTheme.Slash: return L.Text("Slash");
                case RiftDamageTheme.Pierce: return L.Text("Pierce");
                case RiftDamageTheme.Fire: return L.Text("Fire");
                case RiftDamageTheme.Frost: return L.Text("Frost");
                case RiftDamageTheme.Lightning: return L.Text("Lightning");
                case RiftDamageTheme.Poison: return L.Text("Poison");
                case RiftDamageTheme.Spirit: return L.Text("Spirit");
                default: throw new ArgumentOutOfRangeException(nameof(theme));
            }
        }

        /// <summary>
        /// Prefix shared by every summary row.
        /// </summary>
        private static string Bullet(string text) => "• " + text;

        /// <summary>
        /// Joins summary rows with a blank line; an empty first part returns the second unchanged,
        /// so lists never start with a separator.
        /// </summary>
        private static string JoinRow(string first, string second) =>
            first.Length == 0 ? second : first + "\n\n" + second;

        /// <summary>
        /// Fixed reward-side footnote, built by concatenating literals into one string before the
        /// single L.Text call.
        /// </summary>
        internal static string RewardNotes
        {
            get
            {
                return L.Text(
                    "Kill bounty accumulates during combat and is paid with later boss clear rewards." + " Only new eligible rewards change; owned items stay as they are. Unique stat rolls improve one item, with at most four rolls. Normal progression and item rules still apply." +
                    "\n\nWhile Bloodmist is active, each boss attempts one extra corrupted rare; each authored elite has a 25% chance to attempt one." + " Corruption can transform or destroy this bonus item only. Normal rewards stay unchanged. Womb of Corruption has its own separate chance.");
            }
        }
        /// <summary>
        /// Fixed challenge-side footnote that does not depend on the current effects or revision.
        /// </summary>
        internal static string ChallengeNotes
        {
            get
            {
                return L.Text(
                    "Extra groups join the starting encounter; they do not add rooms or later waves. Starting population +400% requests five times the ordinary baseline. Room space can turn excess population into tougher enemies. Atlas effects do not apply to T0 Rifts.");
            }
        }

        /// <summary>
        /// Returns the Forked Paths sentence when depths.11 appears anywhere in Nodes, otherwise an
        /// empty string; unlike the snapshot Summary it yields the text at most once.
        /// </summary>
        internal static string ExtraRewards(AtlasSnapshot atlas)
        {
            if (atlas == null)
                throw new ArgumentNullException(nameof(atlas));
            foreach (var id in atlas.Nodes)
                if (id == "depths.11")
                    return SideGroupReward;
            return "";
        }

        /// <summary>
        /// Longer form of the depths.11 bonus, paired with the shorter lines produced by Reward and
        /// the snapshot Summary.
        /// </summary>
        private static string SideGroupReward
        {
            get
            {
                return L.Text(
                    "Forked Paths: the first four added enemies in the first side room of each ten room section earn 50% more kill bounty.");
            }
        }
        /// <summary>
        /// Single-newline join for per-node text; an empty first part is dropped so a node with no
        /// matching effects does not start with a blank line.
        /// </summary>
        private static string Join(string first, string second) =>
            first.Length == 0 ? second : first + "\n" + second;

        /// <summary>
        /// Basis points to a percent string: 2500 gives 25, 1250 gives 12.5 and 1 gives 0.01, and
        /// the 0.## format drops trailing zeros so 2000 gives 20 rather than 20.00. The invariant
        /// culture keeps the decimal separator a dot in every locale.
        /// </summary>
        private static string Percent(int basisPoints) =>
            (basisPoints / 100d).ToString(
                "0.##",
                CultureInfo.InvariantCulture);

        /// <summary>
        /// Plain integer text with the invariant culture, matching Percent so counts and
        /// percentages format the same way in every locale.
        /// </summary>
        private static string Number(int value) =>
            value.ToString(CultureInfo.InvariantCulture);
    }
}
