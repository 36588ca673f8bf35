/*
 * Builds the encounter table for floors 7 to 20 once, when the class is first used, and serves it
 * by floor number. Each floor gets a list of stages. A stage pairs an objective text and a guard
 * count with the floor's shared pack of guard creatures and an optional champion. A FloorSet made
 * for each floor carries the floor number, so every creature key it makes includes that floor, and
 * it holds the pack that the stage builders read. Creatures flattens every stage of every floor
 * into one list of distinct guards and champions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Beyond.Core;

namespace Beyond.Plugin.World;

internal static class ExpansionEncounters
{
    /// <summary>
    /// Static initializers run in textual order, so Floors must stay above Creatures. If they were
    /// swapped, Creatures would read a null dictionary and the type initializer would fail.
    /// </summary>
    private static readonly Dictionary<int, EncounterStage[]> Floors = Build();
    /// <summary>
    /// All stages of one floor share the same Pack array, so its guards appear several times before
    /// Distinct. A stage with no champion adds only its guards.
    /// </summary>
    public static readonly IReadOnlyList<BossCreature> Creatures =
        Floors.Values.SelectMany(stages => stages)
            .SelectMany(s => s.Champion == null ? s.Guards : s.Guards.Concat(new[] { s.Champion }))
            .Distinct().ToArray();
    /// <summary>
    /// Only floors 7 to 20 exist, and any other number makes the dictionary indexer throw
    /// KeyNotFoundException. The stored array itself is returned, not a copy.
    /// </summary>
    public static EncounterStage[] ForFloor(int floor) => Floors[floor];

    private static Dictionary<int, EncounterStage[]> Build()
    {
        Dictionary<int, EncounterStage[]> floors = new();
        for (int floor = 7; floor <= 20; floor++)
        {
            // A fresh FloorSet for each floor keeps keys and the pack from leaking between floors.
            // Pack must be set before the stages are built, because One and Assault read it at
            // that moment.
            FloorSet f = new() { FloorNumber = floor };
            switch (floor)
            {
                case 7:
                    f.Pack = new[] { f.B("fuling", "Goblin"), f.B("brute", "GoblinBrute", 1, 1), f.B("lox", "Lox") };
                    // Range 0 to 2 feeds Assault, which gives the roles captain0, captain1 and
                    // captain2 named Thresher Captain 1 to 3, so the three stage keys differ.
                    floors[floor] = Enumerable.Range(0, 3).Select(f.Assault).ToArray();
                    break;
                case 8:
                    f.Pack = new[] { f.B("fuling", "Goblin", 2), f.B("shaman", "GoblinShaman", 1, 1) };
                    // The first two stages pass no champion, so they hold only the pack with a
                    // guard count of 10. The third has a count of 0 and adds the Cinder Oracle.
                    floors[floor] = new[] { One("BREAK THE ASSAULT", 10, f.Pack), One("BREAK THE ASSAULT", 10, f.Pack),
                        One("DEFEAT THE ORACLE", 0, f.Pack, f.B("oracle", "GoblinShaman", 3, 3, "Cinder Oracle", 7f, "Dragon")) };
                    break;
                case 9:
                    f.Pack = new[] { f.B("seeker", "Seeker"), f.B("tick", "Tick", 1, 1) };
                    // The Sky Hunter stage passes false for clearing first, unlike the two stages
                    // before it.
                    floors[floor] = new[] {
                        One("HUNT THE CRAG CHAMPIONS", 4, f.Pack, f.B("cragwarden", "SeekerBrute", 2, 1, "Crag Warden", 1f)),
                        One("HUNT THE CRAG CHAMPIONS", 4, f.Pack, f.B("nestkeeper", "Seeker", 2, 1, "Nest Keeper", 2f)),
                        One("BRING DOWN THE SKY HUNTER", 6, f.Pack, f.B("hunter", "Gjall", 2, 2, "Sky Hunter", 4f), false) };
                    break;
                case 10:
                    f.Pack = new[] { f.B("seeker", "Seeker", 2), f.B("soldier", "SeekerBrute", 1, 1), f.B("tick", "Tick") };
                    floors[floor] = new[] {
                        One("BREAK THE BROOD", 8, f.Pack, f.B("brood1", "SeekerBrute", 2, 1, "Amber Sentinel", 2f)),
                        One("BREAK THE BROOD", 8, f.Pack, f.B("brood2", "SeekerBrute", 2, 1, "Vault Sentinel", 2f)),
                        One("DEFEAT THE VAULT MOTHER", 8, f.Pack,
                            f.B("mother", "SeekerBrute", 3, 3, "Vault Mother", 5f, "GoblinKing")) };
                    break;
                case 11:
                    f.Pack = new[] { f.B("charred", "Charred_Melee"), f.B("archer", "Charred_Archer", 1, 1), f.B("asksvin", "Asksvin") };
                    floors[floor] = new[] {
                        One("HUNT THE DELTA SENTRIES", 6, f.Pack, f.B("sentry1", "Asksvin", 2, 1, "Ash Sentry", 2f)),
                        One("HUNT THE DELTA SENTRIES", 6, f.Pack, f.B("sentry2", "Charred_Melee", 2, 1, "Cinder Sentry", 2f)),
                        One("DEFEAT EMBERHORN", 8, f.Pack, f.B("emberhorn", "Asksvin", 3, 3, "Emberhorn", 5f)) };
                    break;
                case 12:
                    f.Pack = new[] { f.B("charred", "Charred_Melee", 2), f.B("archer", "Charred_Archer", 1, 1), f.B("morgen", "Morgen") };
                    floors[floor] = new[] {
                        One("HUNT THE ASH OFFICERS", 4, f.Pack, f.B("officer1", "Charred_Melee", 2, 1, "Blackguard Captain", 2f)),
                        One("HUNT THE ASH OFFICERS", 4, f.Pack, f.B("officer2", "Charred_Archer", 2, 1, "Ember Marksman", 2f)),
                        One("DEFEAT THE ASH COMMANDER", 8, f.Pack, f.B("commander", "Charred_Mage", 3, 3, "The Ash Commander", 6f, "SeekerQueen")) };
                    break;
                case 13:
                    f.Pack = new[] { f.B("frysling", "Frysling"), f.B("warrior", "JotunWarrior", 1, 1), f.B("frozen", "Greydwarf_Frozen") };
                    floors[floor] = new[] {
                        One("HUNT THE NORTHERN CHAMPIONS", 6, f.Pack, f.B("scout", "JotunWarrior", 2, 1, "Ravine Sentinel", 2f)),
                        One("HUNT THE NORTHERN CHAMPIONS", 6, f.Pack, f.B("sentinel", "JotunWarrior", 2, 2, "Icebound Sentinel", 2f)),
                        One("DEFEAT THE WHITE MAW", 8, f.Pack, f.B("maw", "TrollFrost", 3, 3, "The White Maw", 4f)) };
                    break;
                case 14:
                    f.Pack = new[] { f.B("warrior", "JotunWarrior", 2), f.B("witch", "JotunWitch", 1, 1), f.B("frysling", "Frysling") };
                    floors[floor] = new[] {
                        One("BREAK THE AURORA GUARDIANS", 6, f.Pack, f.B("guardian1", "JotunWarrior", 2, 1, "Western Guardian", 2f)),
                        One("BREAK THE AURORA GUARDIANS", 6, f.Pack, f.B("guardian2", "TrollFrost", 2, 1, "Eastern Guardian", 2f)),
                        One("DEFEAT THE AURORA HERALD", 8, f.Pack, f.B("herald", "JotunWitch", 3, 3, "Aurora Herald", 5f, "Fader")) };
                    break;
                case 15:
                    f.Pack = new[] { f.B("fenring", "Fenring", 2), f.B("golem", "StoneGolem", 1, 1) };
                    floors[floor] = new[] {
                        One("DEFEAT THE RUNE CHAMPIONS", 6, f.Pack, f.B("rune1", "StoneGolem", 2, 1, "Rune Champion", 2f)),
                        One("DEFEAT THE RUNE CHAMPIONS", 6, f.Pack, f.B("rune2", "StoneGolem", 2, 2, "Warden Champion", 2f)),
                        One("DEFEAT RUNGARD'S ECHO", 6, f.Pack, f.B("rungard", "StoneGolem", 3, 3, "Echo of Rungard", 7f, "PT_Rungard")) };
                    break;
                case 16:
                    // Passing corrupt as true needs every positional argument before it, so the
                    // defaults for name, health and alias are written out as null, 1 and null.
                    f.Pack = new[] { f.B("charred", "Charred_Melee", 2, 0, null, 1f, null, true),
                        f.B("cultist", "Fenring_Cultist", 2, 1, null, 1f, null, true) };
                    // Floor 16 has two stages rather than three, and Morgrim's stage does not
                    // require the pack to be cleared.
                    floors[floor] = new[] {
                        One("HUNT THE OATHBOUND", 4, f.Pack, f.B("oathwarden", "Fenring_Cultist", 3, 2, "Oathbound Warden", 2f, null, true)),
                        One("DEFEAT MORGRIM'S ECHO", 8, f.Pack, f.B("morgrim", "StoneGolem", 4, 4, "Echo of Morgrim", 9f, "PT_Morgrim", true), false) };
                    break;
                case 17:
                    f.Pack = new[] { f.B("seeker", "Seeker", 2, 0, null, 1f, null, true),
                        f.B("fenring", "Fenring", 2, 1, null, 1f, null, true), f.B("tick", "Tick", 1, 0, null, 1f, null, true) };
                    floors[floor] = new[] {
                        One("HUNT THE GROVE WARDENS", 4, f.Pack, f.B("grove1", "Fenring", 3, 1, "Thorn Warden", 2f, null, true)),
                        One("HUNT THE GROVE WARDENS", 4, f.Pack, f.B("grove2", "Seeker", 3, 1, "Root Warden", 2f, null, true)),
                        One("CONFRONT THE MOTHER'S ECHO", 8, f.Pack, f.B("mother", "SeekerBrute", 4, 3, "Echo of the Mist Mother", 7f, "PT_MistMother", true)) };
                    break;
                case 18:
                    f.Pack = new[] { f.B("asksvin", "Asksvin", 2, 0, null, 1f, null, true),
                        f.B("seeker", "Seeker", 2, 1, null, 1f, null, true) };
                    floors[floor] = new[] {
                        One("HARVEST THE CHAMPIONS", 6, f.Pack, f.B("champion1", "GoblinBrute", 3, 2, "Crimson Champion", 4f, null, true)),
                        One("HARVEST THE CHAMPIONS", 6, f.Pack, f.B("champion2", "SeekerBrute", 3, 2, "Blighted Champion", 3f, null, true)),
                        One("DEFEAT THE EMPOWERED ECHO", 6, f.Pack, f.B("harvest", "Charred_Mage", 4, 4, "Crimson Oracle", 8f, "Fader", true)) };
                    break;
                case 19:
                    // With an empty pack and a count of 0, each procession stage consists of its
                    // champion alone.
                    f.Pack = Array.Empty<BossCreature>();
                    floors[floor] = new[] {
                        One("SURVIVE THE PROCESSION", 0, f.Pack, f.B("moder", "StoneGolem", 3, 3, "Echo of the Mountain", 8f, "Dragon")),
                        One("SURVIVE THE PROCESSION", 0, f.Pack, f.B("yagluth", "GoblinShaman", 4, 3, "Echo of the Plains", 10f, "GoblinKing")),
                        One("SURVIVE THE PROCESSION", 0, f.Pack, f.B("fader", "Charred_Mage", 4, 4, "Echo of the Last Flame", 9f, "Fader")) };
                    break;
                // Only floor 20 reaches this branch, since the loop stops there. Like floor 19, it
                // has no pack and each stage holds only its champion.
                default:
                    f.Pack = Array.Empty<BossCreature>();
                    floors[floor] = new[] {
                        One("THE LAST CONVERGENCE", 0, f.Pack, f.B("rungard", "StoneGolem", 4, 3, "Echo of Rungard", 9f, "PT_Rungard")),
                        One("THE LAST CONVERGENCE", 0, f.Pack, f.B("mother", "SeekerBrute", 4, 4, "Echo of the Mist Mother", 9f, "PT_MistMother", true)),
                        One("THE LAST CONVERGENCE", 0, f.Pack, f.B("morgrim", "StoneGolem", 5, 4, "Echo of Morgrim", 11f, "PT_Morgrim", true)) };
                    break;
            }
        }
        return floors;
    }

    /// <summary>
    /// Builds one stage. Leaving boss out makes a stage with only guards and a null Champion. Clear
    /// defaults to true, so the champion waits for the guards unless false is passed.
    /// </summary>
    private static EncounterStage One(string objective, int count, BossCreature[] guards, BossCreature boss = null, bool clear = true)
        => new()
        {
            Objective = objective,
            GuardCount = count,
            Guards = guards,
            Champion = boss,
            ClearBeforeChampion = clear
        };

    /// <summary>
    /// Helper made for each floor: it binds FloorNumber into every key B makes and holds the pack
    /// that Assault attaches to its stages.
    /// </summary>
    private sealed class FloorSet
    {
        public int FloorNumber;
        public BossCreature[] Pack;

        /// <summary>
        /// Creates a creature whose key is built from the floor and role, for example
        /// "mellarel.beyond.f9_cragwarden" on floor 9. Roles must be unique within a floor, or two
        /// creatures share one key.
        /// </summary>
        public BossCreature B(string role, string source, int stars = 1, int mods = 0, string name = null,
            float health = 1, string alias = null, bool corrupt = false, string drops = null)
        {
            // The floor number keeps a repeated role apart across floors: role mother gives
            // mellarel.beyond.f10_mother on floor 10 and mellarel.beyond.f17_mother on floor 17.
            string key = "mellarel.beyond.f" + FloorNumber + "_" + role;
            // When an appearance is found for the key, its Source and PreviousBody replace source
            // and drops. A null result keeps the arguments as given.
            PinnacleAppearance appearance = PinnacleAppearances.ForTarget(key);
            // The star count passed on is one above the argument, so the default of 1 becomes 2
            // and floor 20's Morgrim at 5 becomes 6. The 1f after health is the same for every
            // creature.
            BossCreature creature = new(key, appearance?.Source ?? source, stars + 1, mods, name, health, 1f,
                appearance?.PreviousBody ?? drops) { Floor = FloorNumber, LootAlias = alias, Corrupted = corrupt };
            return creature;
        }

        /// <summary>
        /// Builds floor 7's stages from a captain index i. An i of 0 yields role captain0 and the
        /// name Thresher Captain 1, with a guard count of 6 and no clearing before the captain.
        /// </summary>
        public EncounterStage Assault(int i) =>
            One("HUNT THE CAPTAINS", 6, Pack, B("captain" + i, "GoblinBrute", 2, 1, "Thresher Captain " + (i + 1), 2, null, false), false);
    }
}
