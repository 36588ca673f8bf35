/*
 * Enumerates shop categories, with None as the final member, and the product kinds the shop
 * catalogue names, from ores and woods through runes, azurite and boss items to chests and
 * sentences.
 */
namespace Beyond.Plugin.Integration;

internal enum ShopCategory { Floor, Arrows, Bolts, Runes, Azurite, Supplies, Glyphs, Ores,
    Alloys, Gems, Tools, Scrolls, Materials, Trophies, Tablets, Bombs, Boss, Event, None }

internal enum ShopProduct { Tin, Copper, Bronze, Iron, SurtlingCore, CoreWood, FineWood,
    AncientBark, Guck, Silver, Obsidian, Crystal, SimpleRune, Extended, Azurite,
    DivineAzurite, CorruptedAzurite, NativeBoss, Trophy, Tablet, DeathCounter, DeathCounterRefill,
    RuneChest, RunicChestTablet, Catalyst, Empowered, FlameSentence, FrostSentence }
