/*
 * Builds the shop's offer tables once, when the type initializes, and answers lookup, visibility,
 * unlock and settlement questions against them. BuildExtended appends extended offers one by one,
 * so each offer's list position is both its PriceIndex and the number in its "buyx" request. The
 * fixed offers, derived single-unit rune copies, dust, boss, trophy and tablet offers are then
 * chained into two lists. Offers drops retired entries and backs the player-facing lookups, while
 * SettlementOffers keeps them so purchases priced from a ShopPrices snapshot can still be matched.
 * RequiredFloor takes stock tabs from the snapshot when one is given and falls back to each
 * offer's own Tab otherwise.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Beyond.Core;

namespace Beyond.Plugin.Integration
{
    /// <summary>
    /// Static fields initialize in textual order: ExtendedOffers must precede HistoricalOffers,
    /// which must precede UnitRuneOffers, and SettlementOffers and Offers must follow every list
    /// they concatenate, or they would read null.
    /// </summary>
    internal static class ShopCatalogue
    {
        /// <summary>
        /// Count of every Supply arrow and bolt packet and of the wood and stone packets; many Raw
        /// calls also pass it in a price or old-price slot, where it is simply the number 100.
        /// </summary>
        public const int MaximumPacketQuantity = 100;
        /// <summary>
        /// Initialized first so HistoricalOffers can concatenate it; ValidSnapshot compares its
        /// Count against the length of the snapshot's extended price array.
        /// </summary>
        public static readonly IReadOnlyList<ShopOffer> ExtendedOffers = BuildExtended();

        /// <summary>
        /// Selects simple runes and the listed great runes, which get single-unit copies in
        /// UnitRuneOffers and are kept out of the Materials view; the mirroring rune is excluded by
        /// stock ID even though its prefab is one of the listed great runes.
        /// </summary>
        static bool HistoricalRune(ShopOffer offer) => offer.StockId != "mellarel.beyond.rune-mirroring"
            && (offer.Product == ShopProduct.SimpleRune
            || offer.Prefab is "PT_GreatRuneOfReturn" or "PT_RuneOfCrimsonSeal" or "PT_GreatRuneOfAwakening" or "PT_RuneOfBloodChallenge" or "PT_RuneOfJarl" or "PT_GreatRuneOfOblivion" or "PT_RuneOfCorruption" or "PT_GreatRuneOfFate" or "PT_GreatRuneOfFirstEssence" or "PT_RuneOfAscent");
        /// <summary>
        /// Retired offers stay in SettlementOffers but are left out of Offers; index 218 counts as
        /// retired only when the supply table also retires its prefab.
        /// </summary>
        internal static bool Retired(ShopOffer offer) => offer.Prefab
            is "BronzeNails" or "IronNails" || (offer.PriceIndex == 218 && Pov6ShopSupplies.Retired(offer.Prefab));
        /// <summary>
        /// Lowest floor a settlement may claim for the offer: the supply progression floor when
        /// positive, capped by the snapshot's stock tab, otherwise the stock tab alone; a
        /// progression floor of 12 with stock tab 9 gives 9.
        /// </summary>
        static int SettlementFloor(ShopOffer offer, ShopPrices prices)
        {
            // The pattern "is A or B or C" is applied to Request before && combines it, so this
            // means revision 0 and one of the three requests; such offers settle from floor 1
            // whatever their tab.
            bool retired = prices.balanceStockRevision == 0 && offer.Request is "buytin" or "buycopper" or "buycore";
            if (retired) return 1;
            int floor = Pov6SupplyDefinitions.SupplyProgressionFloor(offer.Prefab);
            return floor <= 0 ? prices.StockTab(offer) : Math.Min(floor, prices.StockTab(offer));
        }
        /// <summary>
        /// Returns the first settlement offer, retired ones included, whose stock ID equals the
        /// prefab, whose settlement floor is at or below the claimed floor, whose settlement price
        /// is positive and whose packet size and price fit the batch rules for the quantity and
        /// amount; null when none match. When several entries share a stock ID, SettlementOffers
        /// order decides the winner.
        /// </summary>
        internal static ShopOffer ForAuthorizedPurchase(string prefab, int floor, int quantity, int amount, ShopPrices prices)
            => SettlementOffers.FirstOrDefault(offer => offer.StockId == prefab && SettlementFloor(offer, prices) <= floor && SettlementPrice(offer, prefab, prices) > 0 && PurchaseBatchRules.Matches(quantity, amount, offer.Quantity, SettlementPrice(offer, prefab, prices)));
        /// <summary>
        /// Same matching as ForAuthorizedPurchase, but the operation picks the matcher: anvil
        /// operations use the anvil policy and runic chest operations the chest policy. Anything
        /// neither policy reports as direct returns null before any offer is scanned.
        /// </summary>
        internal static ShopOffer ForAuthorizedPrivatePurchase(CommerceOperation operation, ShopPrices prices)
        {
            // Computed once and reused inside the matcher to choose which policy's Matches runs.
            bool anvil = PrivateAnvilPurchasePolicy.IsDirect(operation);
            if (!anvil && !PrivateRunicChestPurchasePolicy.IsDirect(operation)) return null;
            return SettlementOffers.FirstOrDefault(offer => offer.StockId == operation.product && SettlementFloor(offer, prices) <= operation.floor && SettlementPrice(offer, operation.product, prices) > 0 && (anvil ? PrivateAnvilPurchasePolicy.Matches(operation.quantity, operation.amount, offer.Quantity, SettlementPrice(offer, operation.product, prices)) : PrivateRunicChestPurchasePolicy.Matches(operation.quantity, operation.amount, offer.Quantity, SettlementPrice(offer, operation.product, prices))));
        }
        /// <summary>
        /// With an extended array of exactly 226 entries, the index-225 offer sold under the
        /// mirroring stock ID and the index-226 offer sold as the chisel both read slot 225, since
        /// index 226 lies past the end of such an array; every other case goes through prices.Get.
        /// </summary>
        static int SettlementPrice(ShopOffer offer, string product, ShopPrices prices) => prices.extended?.Length == 226 && offer.StockId == product && ((offer.PriceIndex == 225 && product == "mellarel.beyond.rune-mirroring") || (offer.PriceIndex == 226 && product == "PT_GemPatternChisel")) ? prices.extended[225] : prices.Get(offer);

        static IReadOnlyList<ShopOffer> BuildExtended()
        {
            var offers = new List<ShopOffer>();
            // Each call appends one offer whose PriceIndex and "buyx" suffix are its position at
            // that moment, so inserting or reordering calls shifts every later index and request.
            // ConfigTab defaults to the floor unless a non-negative override is passed. The first
            // call yields "buyx0", PriceIndex 0: 50 bone fragments for 50, previous default 100.
            void Raw(int floor, string prefab, int count, string name, int price = 100, int? oldPrice = null, int configTab = -1)
                => offers.Add(new ShopOffer(ShopProduct.Extended, "buyx" + offers.Count, prefab, floor, count, name) { PriceIndex = offers.Count, DefaultPrice = price, PreviousDefaultPrice = oldPrice, ConfigTab = configTab < 0 ? floor : configTab });
            // Packets always hold MaximumPacketQuantity items and the third argument is the price,
            // not the count: Supply(0, "ArrowWood", 25, ...) sells 100 wood arrows for 25.
            void Supply(int floor, string prefab, int price, string name, ShopCategory category) { Raw(floor, prefab, MaximumPacketQuantity, name, price); offers[offers.Count - 1].Category = category; }
            // After the name come price, old price and config tab; MaximumPacketQuantity in the
            // old-price slot records a previous default of 100.
            Raw(1, "BoneFragments", 50, "Bone fragments", 50, MaximumPacketQuantity);
            Raw(1, "Resin", 50, "Resin", 50, MaximumPacketQuantity);
            // Here MaximumPacketQuantity fills the price slot, so 20 eyes cost 100 and the old
            // price stays null.
            Raw(2, "GreydwarfEye", 20, "Greydwarf eyes", MaximumPacketQuantity);
            // Stocked from floor 4 but configured under tab 3, as is the bloodbag entry below.
            Raw(4, "Entrails", 20, "Entrails", MaximumPacketQuantity, null, 3);
            Raw(4, "Bloodbag", 10, "Bloodbags", MaximumPacketQuantity, null, 3);
            Raw(4, "Ooze", 20, "Ooze", MaximumPacketQuantity);
            Raw(5, "WolfPelt", 10, "Wolf pelts", 150, MaximumPacketQuantity);
            Raw(5, "WolfFang", 10, "Wolf fangs", 150, MaximumPacketQuantity);
            Raw(6, "FreezeGland", 10, "Freeze glands", MaximumPacketQuantity);
            Raw(7, "BlackMetal", 10, "Black metal", 300, MaximumPacketQuantity);
            Raw(7, "Flax", 25, "Flax", MaximumPacketQuantity);
            Raw(7, "LoxPelt", 10, "Lox pelts", 150, MaximumPacketQuantity);
            Raw(8, "Barley", 25, "Barley", MaximumPacketQuantity);
            Raw(8, "Cloudberry", 25, "Cloudberries", MaximumPacketQuantity);
            Raw(8, "Needle", 50, "Needles", MaximumPacketQuantity);
            Raw(9, "BlackMarble", 50, "Black marble", MaximumPacketQuantity);
            Raw(9, "Softtissue", 10, "Soft tissue", MaximumPacketQuantity);
            Raw(9, "Carapace", 10, "Carapace", 150, MaximumPacketQuantity);
            Raw(10, "Sap", 20, "Sap", MaximumPacketQuantity);
            Raw(10, "Eitr", 10, "Refined eitr", 400, MaximumPacketQuantity);
            Raw(10, "ScaleHide", 10, "Scale hide", 150, MaximumPacketQuantity);
            Raw(11, "FlametalNew", 10, "Flametal", 500, MaximumPacketQuantity);
            Raw(11, "CharredBone", 25, "Charred bones", MaximumPacketQuantity);
            Raw(11, "AskHide", 10, "Asksvin hide", 150, MaximumPacketQuantity);
            Raw(12, "Blackwood", 50, "Ashwood", 150, MaximumPacketQuantity);
            Raw(12, "SulfurStone", 25, "Sulfur", MaximumPacketQuantity);
            // Sits among the floor-12 entries with floor 11 and config tab 12; moving the line
            // would change its index and request.
            Raw(11, "AsksvinMeat", 10, "Asksvin tails", 150, MaximumPacketQuantity, 12);
            Raw(13, "Gold", 10, "Bloodgold", 500, MaximumPacketQuantity);
            Raw(13, "Frostwood", 50, "Timberwood", 150, MaximumPacketQuantity);
            Raw(13, "MooseHide", 10, "Moose hide", 200, MaximumPacketQuantity);
            Raw(14, "FrozenFuel", 10, "Liquid frost", 150, MaximumPacketQuantity);
            Raw(14, "MooseSinew", 10, "Moose sinew", 200, MaximumPacketQuantity);
            // Floor 13 with config tab 14, placed after the floor-14 entries.
            Raw(13, "MooseMeat", 10, "Moose meat", 150, MaximumPacketQuantity, 14);
            // Single great runes with current and previous default prices; HistoricalRune gives
            // each a single-unit copy in the Runes view.
            Raw(15, "PT_GreatRuneOfReturn", 1, "Great Rune of Return", 250, 500);
            Raw(15, "PT_GreatRuneOfAwakening", 1, "Great Rune of Awakening", 500, 1000);
            Raw(15, "PT_RuneOfJarl", 1, "Great Rune of the Jarl", 500, 1000);
            Raw(15, "PT_GreatRuneOfOblivion", 1, "Great Rune of Oblivion", 750, 1500);
            Raw(16, "PT_RuneOfCorruption", 1, "Rune of Corruption", 1000, 2000);
            Raw(17, "PT_GreatRuneOfFate", 1, "Great Rune of Fate", 2000, 5000);
            Raw(17, "PT_GreatRuneOfFirstEssence", 1, "Great Rune of First Essence", 2000, 5000);
            Raw(17, "PT_RuneOfBloodChallenge", 1, "Rune of the Blood Challenge", 1000, 2000);
            Raw(18, "PT_RuneOfCrimsonSeal", 1, "Rune of the Crimson Seal", 2000, 4000);
            // Larger packets of runes already sold singly at lower floors; their unit copies carry
            // the packet size as UnitPriceDivisor and, in Visible, hide the lower-tab copies once
            // their floor is completed.
            Raw(19, "PT_RuneOfJarl", 3, "Great Rune of the Jarl", 1350, 2400);
            Raw(19, "PT_GreatRuneOfOblivion", 3, "Great Rune of Oblivion", 2025, 3600);
            Raw(20, "PT_RuneOfCorruption", 3, "Rune of Corruption", 2700, 4800);
            Raw(20, "PT_RuneOfCrimsonSeal", 2, "Rune of the Crimson Seal", 3600, 7200);
            // No old-price argument, so PreviousDefaultPrice stays null.
            Raw(16, "PT_RuneOfAscent", 1, "Great Rune of Ascent", 600);
            Raw(20, "PT_GreatRuneOfFate", 5, "Great Rune of Fate", 4000);
            // Entries without an old price: the fifth argument is still the price, so 100 wood
            // cost 50.
            Raw(1, "Wood", MaximumPacketQuantity, "Wood", 50);
            Raw(1, "Stone", MaximumPacketQuantity, "Stone", 50);
            Raw(1, "Flint", 25, "Flint", 50);
            Raw(1, "Coal", 50, "Coal", MaximumPacketQuantity);
            Raw(1, "LeatherScraps", 20, "Leather scraps", MaximumPacketQuantity);
            Raw(1, "DeerHide", 10, "Deer hide", MaximumPacketQuantity);
            Raw(1, "Feathers", 25, "Feathers", MaximumPacketQuantity);
            Raw(2, "TrollHide", 10, "Troll hide", MaximumPacketQuantity);
            Raw(2, "BjornHide", 10, "Bear hide", 150);
            Raw(2, "BjornPaw", 5, "Bear paws", 150);
            // Both nail offers match Retired by prefab, so they keep their indices and can settle
            // but never appear in Offers.
            Raw(2, "BronzeNails", MaximumPacketQuantity, "Bronze nails", 150);
            Raw(3, "IronNails", MaximumPacketQuantity, "Iron nails", 300);
            Raw(3, "Chain", 5, "Chains", 150);
            Raw(3, "SharpeningStone", 5, "Sharpening stones", 50);
            Raw(3, "Chitin", 10, "Chitin", 150);
            Raw(3, "SerpentScale", 10, "Serpent scales", 250);
            Raw(4, "Root", 10, "Roots", 150);
            Raw(4, "BlobVial", 5, "Blob vials", 200);
            Raw(6, "JuteRed", 20, "Red jute", 150);
            Raw(6, "WolfHairBundle", 10, "Fenris hair", 250);
            Raw(6, "WolfClaw", 5, "Fenris claws", 200);
            Raw(7, "LinenThread", 25, "Linen thread", 150);
            Raw(7, "UndeadBjornRibcage", 5, "Undead bear ribcages", 300);
            Raw(7, "WrithanRoots", 10, "Writhing roots", 200);
            Raw(8, "Tar", 50, "Tar", 200);
            Raw(8, "BarleyFlour", 25, "Barley flour", 150);
            Raw(9, "YggdrasilWood", 50, "Yggdrasil wood", 150);
            Raw(9, "Mandible", 5, "Mandibles", 200);
            Raw(9, "BlackCore", 5, "Black cores", 1000);
            Raw(9, "DvergrNeedle", 1, "Dvergr extractor", 500);
            Raw(10, "Bilebag", 10, "Bilebags", 150);
            Raw(10, "GiantBloodSack", 10, "Blood clots", MaximumPacketQuantity);
            Raw(10, "JuteBlue", 20, "Blue jute", 150);
            Raw(10, "Wisp", 10, "Wisps", MaximumPacketQuantity);
            Raw(11, "Grausten", 50, "Grausten", MaximumPacketQuantity);
            Raw(11, "MorgenSinew", 5, "Morgen sinew", 250);
            Raw(11, "MorgenHeart", 2, "Morgen hearts", 300);
            Raw(11, "CelestialFeather", 5, "Celestial feathers", 250);
            Raw(12, "AskBladder", 5, "Asksvin bladders", 200);
            Raw(12, "BonemawSerpentTooth", 5, "Bonemaw teeth", 300);
            Raw(12, "MoltenCore", 1, "Molten cores", 750);
            Raw(12, "ShieldCore", 1, "Shield cores", 500);
            Raw(12, "CeramicPlate", 10, "Ceramic plates", 200);
            Raw(12, "ProustitePowder", 10, "Proustite powder", 200);
            Raw(12, "Charredskull", 10, "Charred skulls", MaximumPacketQuantity);
            Raw(13, "SealHide", 10, "Seal hide", 200);
            Raw(13, "Ice", 50, "Ice", MaximumPacketQuantity);
            Raw(13, "FrostCore", 2, "Frost cores", 500);
            Raw(13, "Leatherstraps", 10, "Leather straps", 250);
            Raw(14, "NornThread", 10, "Norn thread", 400);
            Raw(14, "ElakingHairBundle", 10, "Elaking hair", 300);
            Raw(14, "MoleClaws", 5, "Mole claws", 250);
            Raw(14, "BarkaBranch", 5, "Barka branches", 300);
            Raw(14, "Ectoplasm", 5, "Ectoplasm", 300);
            Raw(14, "Voidplasm", 5, "Voidplasm", 300);
            Raw(14, "OozeMork", 10, "Dark ooze", 150);
            Raw(1, "Honey", 20, "Honey", MaximumPacketQuantity);
            Raw(1, "Raspberry", 20, "Raspberries", MaximumPacketQuantity);
            Raw(1, "Mushroom", 20, "Mushrooms", MaximumPacketQuantity);
            Raw(1, "Dandelion", 20, "Dandelions", 50);
            Raw(1, "RawMeat", 10, "Boar meat", MaximumPacketQuantity);
            Raw(1, "DeerMeat", 10, "Deer meat", MaximumPacketQuantity);
            Raw(1, "NeckTail", 10, "Neck tails", MaximumPacketQuantity);
            Raw(2, "Blueberries", 20, "Blueberries", MaximumPacketQuantity);
            Raw(2, "MushroomYellow", 20, "Yellow mushrooms", MaximumPacketQuantity);
            Raw(2, "Thistle", 20, "Thistle", MaximumPacketQuantity);
            Raw(2, "Carrot", 20, "Carrots", MaximumPacketQuantity);
            Raw(2, "CarrotSeeds", 10, "Carrot seeds", 50);
            Raw(3, "Turnip", 20, "Turnips", MaximumPacketQuantity);
            Raw(3, "TurnipSeeds", 10, "Turnip seeds", 75);
            Raw(3, "FishRaw", 10, "Raw fish", 150);
            Raw(5, "WolfMeat", 10, "Wolf meat", 150);
            Raw(5, "Onion", 20, "Onions", MaximumPacketQuantity);
            Raw(5, "OnionSeeds", 10, "Onion seeds", MaximumPacketQuantity);
            Raw(5, "BjornMeat", 10, "Bear meat", 150);
            Raw(6, "SerpentMeat", 5, "Serpent meat", 200);
            Raw(7, "LoxMeat", 10, "Lox meat", 150);
            Raw(7, "ChickenMeat", 10, "Chicken meat", 150);
            Raw(9, "BugMeat", 10, "Seeker meat", 150);
            Raw(9, "HareMeat", 10, "Hare meat", 150);
            Raw(9, "MushroomJotunPuffs", 20, "Jotun puffs", MaximumPacketQuantity);
            Raw(9, "MushroomMagecap", 20, "Magecaps", MaximumPacketQuantity);
            Raw(10, "RoyalJelly", 10, "Royal jelly", 200);
            Raw(11, "VoltureMeat", 10, "Volture meat", 150);
            Raw(11, "VoltureEgg", 5, "Volture eggs", 150);
            Raw(11, "Vineberry", 20, "Vineberries", 150);
            Raw(12, "Fiddleheadfern", 20, "Fiddleheads", MaximumPacketQuantity);
            Raw(12, "MushroomSmokePuff", 20, "Smoke puffs", 150);
            Raw(12, "BoneMawSerpentMeat", 5, "Bonemaw meat", 250);
            Raw(13, "Kale", 20, "Kale", 150);
            Raw(13, "KaleSeeds", 10, "Kale seeds", MaximumPacketQuantity);
            Raw(13, "Lingonberry", 20, "Lingonberries", 150);
            Raw(13, "SealBlubber", 10, "Seal blubber", 200);
            Raw(14, "Oat", 20, "Oats", 150);
            Raw(14, "OatFlour", 20, "Oat flour", 200);
            Raw(14, "OatSeeds", 10, "Oat seeds", MaximumPacketQuantity);
            Raw(14, "Poteitr", 20, "Poteitr", 150);
            Raw(14, "PoteitrSeeds", 10, "Poteitr seeds", MaximumPacketQuantity);
            Raw(2, "BeechSeeds", 5, "Beech seeds", 50);
            Raw(2, "FirCone", 5, "Fir cones", 50);
            Raw(2, "PineCone", 5, "Pine cones", 50);
            Raw(2, "BirchSeeds", 5, "Birch seeds", MaximumPacketQuantity);
            Raw(2, "Acorn", 5, "Acorns", 150);
            Raw(2, "QueenBee", 1, "Queen bee", 250);
            Raw(13, "FirConeFrost", 5, "Northern fir cones", 150);
            Raw(13, "Snowball", 20, "Snowballs", 50);
            Raw(10, "MechanicalSpring", 5, "Mechanical springs", 750);
            Raw(10, "Lantern", 1, "Dvergr lantern", 150);
            // Category is set right after Raw, so arrows appear under Arrows rather than in the
            // Materials view, which takes only uncategorized offers.
            Supply(0, "ArrowWood", 25, "Wood arrows", ShopCategory.Arrows);
            Supply(1, "ArrowFlint", 50, "Flinthead arrows", ShopCategory.Arrows);
            Supply(1, "ArrowFire", MaximumPacketQuantity, "Fire arrows", ShopCategory.Arrows);
            Supply(2, "ArrowBronze", 75, "Bronzehead arrows", ShopCategory.Arrows);
            Supply(3, "ArrowIron", MaximumPacketQuantity, "Ironhead arrows", ShopCategory.Arrows);
            Supply(5, "ArrowObsidian", MaximumPacketQuantity, "Obsidian arrows", ShopCategory.Arrows);
            Supply(6, "ArrowPoison", 125, "Poison arrows", ShopCategory.Arrows);
            Supply(6, "ArrowFrost", 125, "Frost arrows", ShopCategory.Arrows);
            Supply(6, "ArrowSilver", 125, "Silver arrows", ShopCategory.Arrows);
            Supply(7, "ArrowNeedle", 75, "Needle arrows", ShopCategory.Arrows);
            Supply(9, "ArrowCarapace", MaximumPacketQuantity, "Carapace arrows", ShopCategory.Arrows);
            Supply(11, "ArrowCharred", 150, "Charred arrows", ShopCategory.Arrows);
            Supply(13, "ArrowBloodGold", 200, "Bloodgold arrows", ShopCategory.Arrows);
            // Bolts are built the same way and filed under Bolts.
            Supply(0, "VABoltWood", 25, "Wooden bolts", ShopCategory.Bolts);
            Supply(1, "BoltBone", 75, "Bone bolts", ShopCategory.Bolts);
            Supply(2, "VAbolt_bronze", 50, "Bronze bolts", ShopCategory.Bolts);
            Supply(3, "BoltIron", MaximumPacketQuantity, "Iron bolts", ShopCategory.Bolts);
            Supply(7, "BoltBlackmetal", 150, "Black metal bolts", ShopCategory.Bolts);
            Supply(9, "BoltCarapace", 150, "Carapace bolts", ShopCategory.Bolts);
            Supply(11, "BoltCharred", 175, "Charred bolts", ShopCategory.Bolts);
            Supply(13, "BoltBloodGold", 200, "Bloodgold bolts", ShopCategory.Bolts);
            // Appends the external supply table in its own order. Entries below index 221 are
            // filed under Supplies while later ones keep the table's category; each records that
            // category as CraftingCategory and copies its AlsoOnFloor flag.
            foreach (Pov6ShopSupplies.Supply supply in Pov6ShopSupplies.All)
            {
                Raw(supply.Floor, supply.Prefab, supply.Count, supply.Name, supply.Price);
                var offer = offers[offers.Count - 1];
                offer.Category = offer.PriceIndex < 221 ? ShopCategory.Supplies : supply.Category;
                offer.CraftingCategory = supply.Category;
                offer.AlsoOnFloor = supply.AlsoOnFloor;
            }
            // Shares the fate rune prefab but gets its own stock identity, so stock-ID matching
            // treats it as a separate item.
            Raw(20, "PT_GreatRuneOfFate", 1, "Rune of Recreation", 10000);
            offers[offers.Count - 1].StockIdentity = "mellarel.beyond.rune-recreation";
            // Floor 0 and a default price of 1,000,000, the highest extended value ValidSnapshot
            // accepts; UnlockedForCharacter also requires balrogQuestDefeated for this stock ID,
            // and HistoricalRune keeps it out of the unit copies.
            Raw(0, "PT_GreatRuneOfFate", 1, "Rune of Mirroring", 1000000);
            offers[offers.Count - 1].StockIdentity = "mellarel.beyond.rune-mirroring";
            offers[offers.Count - 1].Category = ShopCategory.Runes;
            offers[offers.Count - 1].RuneColumn = 1;
            // Uses the config key of index 225 instead of its own, in line with SettlementPrice
            // reading slot 225 for it.
            Raw(0, "PT_GemPatternChisel", 1, "Awakening Chisel", 5000);
            offers[offers.Count - 1].Category = ShopCategory.Tools;
            offers[offers.Count - 1].ConfigPriceKey = "buyx225Price";
            // Shares the DragonEgg prefab with the tablet tiers; Visible hides it whenever the
            // snapshot has tablet prices, and UnlockedForCharacter gates it on the quest flag.
            Raw(0, "DragonEgg", 1, "Empowered Rift", 1000);
            offers[offers.Count - 1].StockIdentity = "mellarel.beyond.empowered-tablet";
            offers[offers.Count - 1].Category = ShopCategory.Tools;
            // Returned as a read-only wrapper so the list cannot be appended to through this
            // field, which would shift indices.
            return offers.AsReadOnly();
        }
        /// <summary>
        /// Packet size is 100 divided by the dust cost, rounded half away from zero: Spark at 15
        /// gives 6.67, so 7; Change at 25 gives 4. Requests become "buyrune" plus the lowercased
        /// name.
        /// </summary>
        static ShopOffer Rune(string name, int dustCost)
            => new ShopOffer(ShopProduct.SimpleRune, "buyrune" + name.ToLowerInvariant(), "PT_RuneOf" + name, 0, (int)Math.Round(100.0 / dustCost, MidpointRounding.AwayFromZero), "Rune of " + name);
        /// <summary>
        /// Searches Offers only, so retired offers are not found by request.
        /// </summary>
        public static ShopOffer ForRequest(string request)
            => Offers.FirstOrDefault(offer => offer.Request == request);

        /// <summary>
        /// Without a tab the first offer with the prefab wins, which for prefabs sold in several
        /// packets is the earliest one in Offers order.
        /// </summary>
        public static ShopOffer ForPrefab(string prefab, int? tab = null) => Offers.FirstOrDefault(offer => offer.Prefab == prefab && (!tab.HasValue || offer.Tab == tab.Value));
        /// <summary>
        /// The fixed offers come before the extended ones, so first-match lookups see them first.
        /// </summary>
        static readonly IReadOnlyList<ShopOffer> HistoricalOffers = Array.AsReadOnly(new[]
        {
            new ShopOffer(ShopProduct.Tin, "buytin", "Tin", 2, 10),
            new ShopOffer(ShopProduct.Copper, "buycopper", "Copper", 2, 10),
            new ShopOffer(ShopProduct.Bronze, "buybronze", "Bronze", 2, 5),
            Rune("Insight", 10),
            Rune("Guise", 10),
            Rune("Spark", 15),
            Rune("Weaving", 20),
            Rune("Change", 25),
            new ShopOffer(ShopProduct.SurtlingCore, "buycore", "SurtlingCore", 2, 2),
            new ShopOffer(ShopProduct.CoreWood, "buycorewood", "RoundLog", 2, 50),
            new ShopOffer(ShopProduct.FineWood, "buyfinewood", "FineWood", 2, 50),
            new ShopOffer(ShopProduct.Iron, "buyiron", "Iron", 3, 10),
            new ShopOffer(ShopProduct.AncientBark, "buybark", "ElderBark", 4, 50),
            new ShopOffer(ShopProduct.Guck, "buyguck", "Guck", 4, 10),
            new ShopOffer(ShopProduct.Silver, "buysilver", "Silver", 5, 10),
            new ShopOffer(ShopProduct.Obsidian, "buyobsidian", "Obsidian", 6, 50),
            new ShopOffer(ShopProduct.Crystal, "buycrystal", "Crystal", 6, 50),
        }.Concat(ExtendedOffers).ToArray());
        /// <summary>
        /// Single-unit copy of each selected rune. The first three characters of the request are
        /// replaced by "buyone" ("buyruneinsight" becomes "buyoneruneinsight", "buyx33" becomes
        /// "buyonex33"); PriceIndex is shared with the source and UnitPriceDivisor holds the source
        /// packet size.
        /// </summary>
        static readonly IReadOnlyList<ShopOffer> UnitRuneOffers = Array.AsReadOnly(HistoricalOffers
            .Where(HistoricalRune).Select(source =>
            {
                // RuneColumn is 0 for simple runes, 2 for corruption, blood challenge and crimson
                // seal, and 1 for the other great runes; Tab is copied so the Runes view can
                // compare copies by floor.
                var offer = new ShopOffer(source.Product, "buyone" + source.Request.Substring(3), source.Prefab, source.Tab, 1, source.DisplayName)
                {
                    Category = ShopCategory.Runes,
                    PriceIndex = source.PriceIndex,
                    UnitPriceDivisor = source.Quantity,
                    StockIdentity = source.StockIdentity,
                    RuneColumn = source.Product == ShopProduct.SimpleRune ? 0 : (source.Prefab is "PT_RuneOfCorruption" or "PT_RuneOfBloodChallenge" or "PT_RuneOfCrimsonSeal" ? 2 : 1),
                };
                return offer;
            }).ToArray());
        /// <summary>
        /// Three 100-unit dust offers; only the divine dust starts at tab 15. Corrupted dust has
        /// its own unlock rule in Unlocked and BossUnlocked.
        /// </summary>
        static readonly IReadOnlyList<ShopOffer> DustOffers = Array.AsReadOnly(new[]
        {
            new ShopOffer(ShopProduct.Azurite, "buyazurite", "PT_AzuriteDust", 0, 100, "Azurite Dust") { Category = ShopCategory.Azurite },
            new ShopOffer(ShopProduct.DivineAzurite, "buydivineazurite", "PT_DivineAzuriteDust", 15, 100, "Divine Azurite Dust") { Category = ShopCategory.Azurite },
            new ShopOffer(ShopProduct.CorruptedAzurite, "buycorruptedazurite", "PT_CorruptedAzuriteDust", 0, 100, "Corrupted Azurite Dust") { Category = ShopCategory.Azurite },
        });
        /// <summary>
        /// One offer per native boss packet; the packet's list position becomes both BossPriceIndex
        /// and the request suffix, and ConfigTab follows the packet's floor.
        /// </summary>
        public static readonly IReadOnlyList<ShopOffer> BossOffers = Array.AsReadOnly(NativeBossTrader.Packets.Select((packet, index) => new ShopOffer(ShopProduct.NativeBoss, "buyboss" + index, packet.Prefab, packet.Floor, packet.Quantity, packet.Name) { BossPriceIndex = index, DefaultPrice = packet.DefaultPrice, ConfigTab = packet.Floor }).ToArray());
        /// <summary>
        /// Trophies are single units at tab 0; they unlock through the recorded boss tier, not
        /// through floors.
        /// </summary>
        public static readonly IReadOnlyList<ShopOffer> TrophyOffers = Array.AsReadOnly(TrophyShopRules.All.Select((trophy, index) => new ShopOffer(ShopProduct.Trophy, "buytrophy" + index, trophy.Prefab, 0, 1, trophy.Name) { Category = ShopCategory.Trophies, TrophyPriceIndex = index, TrophyBossTier = trophy.BossTier, DefaultPrice = trophy.DefaultPrice }).ToArray());
        /// <summary>
        /// Ten tiers with requests "buytablet1" to "buytablet10" and TabletPriceIndex 0 to 9;
        /// invariant culture keeps the tier digits independent of the current culture.
        /// </summary>
        public static readonly IReadOnlyList<ShopOffer> TabletOffers = Array.AsReadOnly(Enumerable.Range(1, 10).Select(tier => new ShopOffer(ShopProduct.Tablet, "buytablet" + tier.ToString(CultureInfo.InvariantCulture), "DragonEgg", 0, 1, "Rift Tablet T" + tier.ToString(CultureInfo.InvariantCulture)) { Category = ShopCategory.Tablets, StockIdentity = EmpoweredTabletShopRules.TierStockId(tier), TabletTier = tier, TabletPriceIndex = tier - 1, DefaultPrice = EmpoweredTabletShopRules.Price(tier, 1, 1) }).ToArray());
        /// <summary>
        /// Keeps retired offers so that settlement and ValidSnapshot still cover them.
        /// </summary>
        static readonly IReadOnlyList<ShopOffer> SettlementOffers = Array.AsReadOnly(HistoricalOffers
            .Concat(UnitRuneOffers).Concat(DustOffers).Concat(BossOffers).Concat(TrophyOffers).Concat(TabletOffers).ToArray());
        /// <summary>
        /// The player-facing list: the same sequence as SettlementOffers, minus Retired entries.
        /// </summary>
        public static readonly IReadOnlyList<ShopOffer> Offers = Array.AsReadOnly(HistoricalOffers
            .Where(offer => !Retired(offer))
            .Concat(UnitRuneOffers).Concat(DustOffers).Concat(BossOffers).Concat(TrophyOffers).Concat(TabletOffers).ToArray());

        /// <summary>
        /// A positive supply progression floor wins outright; otherwise the snapshot's stock tab is
        /// used, or the offer's own Tab when there is no snapshot.
        /// </summary>
        internal static int RequiredFloor(ShopOffer offer, ShopPrices prices = null)
        {
            int floor = Pov6SupplyDefinitions.SupplyProgressionFloor(offer.Prefab);
            return floor > 0 ? floor : prices?.StockTab(offer) ?? offer.Tab;
        }

        /// <summary>
        /// Decides whether an offer shows in a category view, given the selected floor and the
        /// highest completed floor.
        /// </summary>
        internal static bool Visible(ShopOffer offer, ShopCategory category, int selectedFloor, int completedFloor, ShopPrices prices = null)
        {
            // The empowered tablet is hidden while the snapshot has tablet prices. Materials takes
            // uncategorized offers that are neither boss packets nor selected runes, Floor takes
            // uncategorized offers plus those flagged AlsoOnFloor, and other categories compare
            // DisplayCategory.
            bool visible = offer.StockId == "mellarel.beyond.empowered-tablet" && prices?.HasTabletPrices == true ? false
                : category == ShopCategory.Materials ? offer.Category == ShopCategory.None && offer.Product != ShopProduct.NativeBoss && !HistoricalRune(offer)
                : category == ShopCategory.Floor ? offer.Category == ShopCategory.None || offer.AlsoOnFloor
                : offer.DisplayCategory == category;
            // Tablets and trophies skip the floor gate; other offers need their required floor
            // completed.
            if (visible) visible = offer.Product == ShopProduct.Tablet || offer.Product == ShopProduct.Trophy || RequiredFloor(offer, prices) <= completedFloor;
            // Materials lists each floor separately: an offer requiring floor 7 is hidden when
            // floor 8 is selected, even though 8 is completed.
            if (visible && category == ShopCategory.Materials && RequiredFloor(offer, prices) != selectedFloor) visible = false;
            // In Runes an offer is hidden when a unit copy with the same stock ID sits on a higher
            // tab that is completed and priced (or unpriced checks are skipped), so only the
            // highest reached packet shows.
            if (visible && category == ShopCategory.Runes && UnitRuneOffers.Any(later => later.StockId == offer.StockId && later.Tab > offer.Tab && later.Tab <= completedFloor && (prices == null || prices.Get(later) > 0))) visible = false;
            return visible;
        }

        /// <summary>
        /// Floor-based unlock; tablets instead depend on the rift tier and, when a snapshot is
        /// given, on a positive price.
        /// </summary>
        internal static bool Unlocked(ShopOffer offer, int highestCompleted, int highestRiftTier, ShopPrices prices = null)
        {
            if (offer.Product == ShopProduct.Tablet) return EmpoweredTabletShopRules.Unlocked(offer.TabletTier, highestRiftTier) && (prices == null || prices.Get(offer) > 0);
            // Nothing unlocks when CanVisit fails. Corrupted dust then needs 20 completed floors
            // or rift tier 2; other offers compare their required floor with the stock floor
            // ShopAccess derives from progress.
            return ShopAccess.CanVisit(highestCompleted) && (offer.Product == ShopProduct.CorruptedAzurite ? highestCompleted >= 20 || highestRiftTier >= 2 : RequiredFloor(offer, prices) <= ShopAccess.StockFloor(highestCompleted));
        }

        /// <summary>
        /// Tablets skip the boss gate, and corrupted dust is checked as if it required floor 20.
        /// </summary>
        internal static bool BossUnlocked(ShopOffer offer, int characterBossTier, ShopPrices prices = null)
            => offer.Product == ShopProduct.Tablet || ServerBossProgression.AllowsFloor(characterBossTier, offer.Product == ShopProduct.CorruptedAzurite ? 20 : RequiredFloor(offer, prices), true);
        /// <summary>
        /// Only native boss packets have a personal unlock, looked up by their packet index.
        /// </summary>
        internal static bool PersonalBossUnlocked(ShopOffer offer, int characterBossTier) => offer.Product != ShopProduct.NativeBoss || NativeBossTrader.PersonalUnlocked(offer.BossPriceIndex, characterBossTier);

        /// <summary>
        /// &amp;&amp; binds tighter than ||, giving three branches. Ordinary offers need the quest
        /// flag for mirroring and the empowered tablet, the floor unlock, the supply boss mask or
        /// boss tier gate, and the personal boss gate. Tablets need only Unlocked. Trophies need
        /// the boss bit and a positive price, which is false when prices is null.
        /// </summary>
        internal static bool UnlockedForCharacter(ShopOffer offer, int highestCompleted, int highestRiftTier, int characterBossTier, ShopPrices prices = null, int characterBossMask = 0, bool balrogQuestDefeated = false)
            => offer.Product != ShopProduct.Tablet && offer.Product != ShopProduct.Trophy
            && (offer.StockId != "mellarel.beyond.rune-mirroring" || balrogQuestDefeated)
            && (offer.StockId != "mellarel.beyond.empowered-tablet" || EmpoweredTabletShopRules.Unlocked(balrogQuestDefeated))
            && Unlocked(offer, highestCompleted, highestRiftTier, prices) && (Pov6SupplyDefinitions.SupplyProgressionFloor(offer.Prefab) > 0 ? Pov6SupplyDefinitions.SupplyBossUnlocked(offer.Prefab, characterBossMask) : BossUnlocked(offer, characterBossTier, prices)) && PersonalBossUnlocked(offer, characterBossTier)
            || offer.Product == ShopProduct.Tablet && Unlocked(offer, highestCompleted, highestRiftTier, prices)
            || offer.Product == ShopProduct.Trophy && TrophyShopRules.HasBoss(characterBossMask, offer.TrophyBossTier) && prices?.Get(offer) > 0;

        /// <summary>
        /// Searches Offers only, so retired offers are never returned; a null snapshot skips the
        /// price check.
        /// </summary>
        internal static ShopOffer ForVisiblePrefab(string prefab, ShopCategory category, int selectedFloor, int completedFloor, ShopPrices prices = null)
            => Offers.FirstOrDefault(offer => offer.StockId == prefab && Visible(offer, category, selectedFloor, completedFloor, prices) && (prices == null || prices.Get(offer) > 0));
        /// <summary>
        /// Optional offers need their bit in both masks: host 0b0110 and local 0b0011 share only
        /// 0b0010, so bit 0b0010 is available and 0b0100 is not.
        /// </summary>
        internal static bool Available(ShopOffer offer, int hostMask, int localMask) => !offer.OptionalPrefab || (hostMask & localMask & offer.OptionalBit) != 0;
        /// <summary>
        /// One purchase packet of the offer must fit in a single native stack of its prefab; a
        /// missing prefab reads as stack size 0 and is refused.
        /// </summary>
        internal static bool PacketStackCompatible(ShopOffer offer, int packetStack) =>
            offer != null && packetStack >= 1 && offer.Quantity >= 1 && offer.Quantity <= packetStack;
        /// <summary>
        /// Rejects a price snapshot before use unless it is complete and in range.
        /// </summary>
        internal static bool ValidSnapshot(ShopPrices prices)
        {
            // Only stock revisions 0 and 1 pass; revision 0 also affects SettlementFloor.
            if (prices?.extended == null || prices.balanceStockRevision < 0 || prices.balanceStockRevision > 1) return false;
            // Every sub-table must validate, the extended length must be supported for the current
            // ExtendedOffers count, and each extended value must lie between 1 and 1,000,000.
            if (!prices.ValidStockLimit || !prices.ValidDust || !prices.ValidBoss || !prices.ValidTrophies || !prices.ValidTablets || !ShopQuoteRules.Supports(prices.extended.Length, ExtendedOffers.Count) || prices.extended.Any(value => value < 1 || value > 1000000)) return false;
            // Each quoted settlement offer, retired ones included, must price above 0 and at most
            // 10,000,000, with azurite dust also allowed at 0; an overflow or argument error while
            // pricing marks the snapshot invalid instead of propagating.
            try { return SettlementOffers.Where(prices.Quoted).All(offer => (prices.Get(offer) > 0 || offer.Category == ShopCategory.Azurite && prices.Get(offer) == 0) && prices.Get(offer) <= 10000000); }
            catch (Exception error) when (error is OverflowException || error is ArgumentException) { return false; }
        }
    }
}
