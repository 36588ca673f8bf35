/*
 * TrophyStock holds one catalogue entry and derives its opening price from boss tier and rarity.
 * TrophyShopRules checks 8-bit boss masks, tests whether a tier's bit is set, and builds the
 * read-only list of entries once, when the class is initialised. Entries can only be created
 * inside this assembly and expose getters only.
 */
using System;
using System.Collections.Generic;

namespace Beyond.Core {
    /// <summary>One world trophy and its boss-tier opening price.</summary>
    public sealed class TrophyStock {
        public string Prefab { get; }
        public string Name { get; }
        /// <summary>
        /// Each catalogue entry uses a tier from 1 to 8, the same range HasBoss accepts.
        /// </summary>
        public int BossTier { get; }
        public bool Rare { get; }
        /// <summary>
        /// The base price is 50 for rare entries and 25 otherwise, multiplied by the odd factor 2 ×
        /// tier − 1. A common tier 1 entry costs 25, a rare tier 3 entry costs 50 × 5 = 250, and a
        /// rare tier 8 entry costs 50 × 15 = 750.
        /// </summary>
        public int DefaultPrice => (Rare ? 50 : 25) * (2 * BossTier - 1);
        /// <summary>
        /// The constructor stores its values without validation. The catalogue below supplies every
        /// value.
        /// </summary>
        internal TrophyStock(string prefab, string name, int bossTier, bool rare) {
            Prefab = prefab;
            Name = name;
            BossTier = bossTier;
            Rare = rare;
        }
    }

    /// <summary>Validated boss masks and the immutable trophy catalogue.</summary>
    public static class TrophyShopRules {
        /// <summary>The save schema of the character-journal trophy catalogue.</summary>
        public const int JournalSchema = 11;

        /// <summary>Valid masks use only the eight boss-tier bits.</summary>
        public static bool ValidMask(int mask) => mask >= 0 && mask <= 255;
        /// <summary>
        /// Tier n maps to bit n − 1. Mask 5 (binary 101) holds tiers 1 and 3. An invalid mask or an
        /// out-of-range tier gives false rather than an exception.
        /// </summary>
        public static bool HasBoss(int mask, int tier) => ValidMask(mask) && tier >= 1 && tier <= 8 && (mask & (1 << (tier - 1))) != 0;

        /// <summary>
        /// Array.AsReadOnly stops callers from replacing elements through the list. Entries are
        /// listed in ascending boss tier, from 1 through 8.
        /// </summary>
        public static readonly IReadOnlyList<TrophyStock> All = Array.AsReadOnly(new TrophyStock[] {
            new TrophyStock("TrophyBoar", "Boar Trophy", 1, false), new TrophyStock("TrophyDeer", "Deer Trophy", 1, false), new TrophyStock("TrophyNeck", "Neck Trophy", 1, true),
            new TrophyStock("TrophyBjorn", "Bear Trophy", 2, true), new TrophyStock("TrophyFrostTroll", "Troll Trophy", 2, false), new TrophyStock("TrophyGreydwarf", "Greydwarf Trophy", 2, true),
            new TrophyStock("TrophyGreydwarfBrute", "Greydwarf Brute Trophy", 2, true), new TrophyStock("TrophyGreydwarfShaman", "Greydwarf Shaman Trophy", 2, true), new TrophyStock("TrophySkeleton", "Skeleton Trophy", 2, true),
            new TrophyStock("TrophySkeletonPoison", "Rancid Remains Trophy", 2, true), new TrophyStock("TrophyGhost", "Ghost Trophy", 2, true), new TrophyStock("TrophyAbomination", "Abomination Trophy", 3, false),
            new TrophyStock("TrophyBlob", "Blob Trophy", 3, true), new TrophyStock("TrophyDraugr", "Draugr Trophy", 3, true), new TrophyStock("TrophyDraugrElite", "Draugr Elite Trophy", 3, true),
            new TrophyStock("TrophyLeech", "Leech Trophy", 3, true), new TrophyStock("TrophySurtling", "Surtling Trophy", 3, true), new TrophyStock("TrophyWraith", "Wraith Trophy", 3, true),
            new TrophyStock("TrophyWrithan", "Writhan Trophy", 3, true), new TrophyStock("TrophyKvastur", "Kvastur", 3, false), new TrophyStock("TrophySerpent", "Serpent Trophy", 3, true),
            new TrophyStock("TrophyWolf", "Wolf Trophy", 4, true), new TrophyStock("TrophyHatchling", "Drake Trophy", 4, true), new TrophyStock("TrophyFenring", "Fenring Trophy", 4, true),
            new TrophyStock("TrophyCultist", "Cultist Trophy", 4, true), new TrophyStock("TrophyUlv", "Ulv Trophy", 4, true), new TrophyStock("TrophySGolem", "Stone Golem Trophy", 4, true),
            new TrophyStock("TrophyBlob_Frost", "Frost Blob Trophy", 4, true), new TrophyStock("TrophyDeathsquito", "Deathsquito Trophy", 5, true), new TrophyStock("TrophyGoblin", "Fuling Trophy", 5, true),
            new TrophyStock("TrophyGoblinBrute", "Fuling Berserker Trophy", 5, true), new TrophyStock("TrophyGoblinShaman", "Fuling Shaman Trophy", 5, true), new TrophyStock("TrophyGrowth", "Growth Trophy", 5, true),
            new TrophyStock("TrophyLox", "Lox Trophy", 5, true), new TrophyStock("TrophyBjornUndead", "Vile Trophy", 5, true), new TrophyStock("TrophyDvergr", "Dvergr Trophy", 6, true),
            new TrophyStock("TrophyGjall", "Gjall Trophy", 6, false), new TrophyStock("TrophyHare", "Hare Trophy", 6, true), new TrophyStock("TrophySeeker", "Seeker Trophy", 6, true),
            new TrophyStock("TrophySeekerBrute", "Seeker Soldier Trophy", 6, true), new TrophyStock("TrophyTick", "Tick Trophy", 6, true), new TrophyStock("TrophyAsksvin", "Asksvin Trophy", 7, true),
            new TrophyStock("TrophyBlob_Lava", "Lava Blob Trophy", 7, true), new TrophyStock("TrophyBonemawSerpent", "Bonemaw Trophy", 7, false), new TrophyStock("TrophyCharredArcher", "Marksman Trophy", 7, true),
            new TrophyStock("TrophyCharredMage", "Warlock Trophy", 7, true), new TrophyStock("TrophyCharredMelee", "Warrior Trophy", 7, true), new TrophyStock("TrophyFallenValkyrie", "Fallen Valkyrie Trophy", 7, true),
            new TrophyStock("TrophyMorgen", "Morgen Trophy", 7, true), new TrophyStock("TrophyVolture", "Volture Trophy", 7, true), new TrophyStock("TrophyBarka", "Barka Trophy", 8, true),
            new TrophyStock("TrophyBlob_Morkhalla", "Pulp Trophy", 8, true), new TrophyStock("TrophyElaking", "Elaking Trophy", 8, true), new TrophyStock("TrophyJotunWarrior", "Krigen Trophy", 8, true),
            new TrophyStock("TrophyJotunWitch", "Hexen Trophy", 8, true), new TrophyStock("TrophyMole", "Eyeless One Trophy", 8, true), new TrophyStock("TrophyMoose", "Moose Trophy", 8, true),
            new TrophyStock("TrophySeal", "Seal Trophy", 8, true)});
    }
}
