/*
 * Derives shop stock, direct-visit floor and tab list from the highest completed floor, where -1
 * means none and 20 is the maximum.
 */
using System;
using System.Collections.Generic;

namespace Beyond.Core
{
    public static class ShopAccess
    {
        /// <summary>
        /// The value passes through unchanged after the range check, so -1 still means nothing
        /// completed.
        /// </summary>
        public static int StockFloor(int highestCompleted)
        {
            if (highestCompleted < -1 || highestCompleted > 20) throw new ArgumentOutOfRangeException(nameof(highestCompleted));
            return highestCompleted;
        }

        /// <summary>
        /// For example, 7 gives 8, 20 stays 20 because of the cap, and -1 gives -1.
        /// </summary>
        public static int DirectVisitFloor(int highestCompleted)
        {
            int stock = StockFloor(highestCompleted);
            return stock >= 0 ? Math.Min(stock + 1, 20) : -1;
        }

        public static bool CanVisit(int highestCompleted) { return StockFloor(highestCompleted) >= 0; }

        /// <summary>
        /// The tabs are floors 0 through stockCeiling. For example, 2 gives [0, 1, 2] and -1 gives
        /// an empty list.
        /// </summary>
        public static IReadOnlyList<int> TabsFor(int stockCeiling)
        {
            if (stockCeiling < -1 || stockCeiling > 20) throw new ArgumentOutOfRangeException(nameof(stockCeiling));
            if (stockCeiling < 0) return Array.Empty<int>();
            var tabs = new int[stockCeiling + 1];
            for (int floor = 0; floor < tabs.Length; floor++) tabs[floor] = floor;
            return Array.AsReadOnly(tabs);
        }
    }
}
