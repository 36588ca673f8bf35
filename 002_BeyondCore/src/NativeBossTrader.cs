/*
 * Holds a fixed, read-only table of trader stock entries and answers three questions about it:
 * whether a character's boss tier unlocks an entry chosen by index, whether a prefab name appears
 * in the table, and what hint text to show for a floor. Each entry pairs a boss tier with a floor,
 * prefab, quantity and display name. Both the unlock check and the hint first pass the character's
 * tier through ServerBossProgression.ValidTier, then compare it with the entry's BossTier.
 */
using System;
using System.Collections.Generic;

namespace Beyond.Core;

public static class NativeBossTrader
{
    public const int LegacyPacketCount = 8;

    public sealed class Packet
    {
        internal Packet(int bossTier, int floor, string prefab, int quantity, string name)
        {
            BossTier = bossTier;
            Floor = floor;
            Prefab = prefab;
            Quantity = quantity;
            Name = name;
        }
        public int BossTier { get; }
        public int Floor { get; }
        public string Prefab { get; }
        public int Quantity { get; }
        public string Name { get; }
        /// <summary>
        /// The price scales with the floor, so floor 7 gives 700 and floor 15 gives 1500.
        /// </summary>
        public int DefaultPrice => Floor * 100;
    }

    public static IReadOnlyList<Packet> Packets { get; } = Array.AsReadOnly(new[]
    {
        new Packet(2, 3, "CryptKey", 1, "Swamp Key"),
        new Packet(3, 5, "Wishbone", 1, "Wishbone"),
        new Packet(4, 7, "DragonTear", 10, "Dragon tears"),
        new Packet(5, 9, "YagluthDrop", 3, "Torn spirits"),
        new Packet(6, 11, "QueenDrop", 5, "Majestic carapaces"),
        new Packet(7, 13, "FaderDrop", 5, "Bell fragments"),
        new Packet(8, 15, "FrozenKingDrop", 1, "Kall's victory relic"),
        new Packet(8, 15, "CrownJewel", 1, "Crown jewel"),
        new Packet(1, 1, "HardAntler", 1, "Hard antler"),
    });

    /// <summary>
    /// Returns false for an out-of-range index or an invalid tier, so raw input can be passed in.
    /// For example, index 2 (BossTier 4) unlocks only at tier 4 or higher.
    /// </summary>
    public static bool PersonalUnlocked(int index, int characterBossTier) =>
        index >= 0 && index < Packets.Count && ServerBossProgression.ValidTier(characterBossTier) &&
        characterBossTier >= Packets[index].BossTier;

    public static bool IsPrefab(string prefab)
    {
        // This is a linear scan with an exact, case-sensitive string match, so a name with
        // different casing is not found.
        foreach (var packet in Packets) if (packet.Prefab == prefab) return true;
        return false;
    }

    public static string StockHint(int floor, int characterBossTier, bool hasQuote)
    {
        foreach (var packet in Packets)
        {
            // Floor 15 has two entries. Only the first one matched on a floor is used, so its
            // label names both items.
            if (packet.Floor != floor) continue;
            var label = floor == 15 ? "Kall's relic and crown jewel" : packet.Name;
            if (!ServerBossProgression.ValidTier(characterBossTier) || characterBossTier < packet.BossTier)
                return label + ": defeat " + ServerBossProgression.BossName(packet.BossTier) + " with this character.";
            return hasQuote ? label + " unlocked by this character's native boss progress." :
                label + ": start a new trader visit for this stock.";
        }
        // A floor with no entry in the table gets an empty hint.
        return "";
    }
}
