/*
 * Groups repeated purchases of one packet into a single batch and decides when the batch is ready.
 * PurchaseBatchRules checks set counts and totals against fixed caps. PurchaseBatch accumulates
 * sets for one key, size and price, and reports the batch due when it is full, has been quiet for
 * 0.35 s, or is 2 s old. Once a batch is due, Add refuses further sets, so the caller acts on the
 * batch and calls Clear before a new one can start.
 */
namespace Beyond.Core
{
    public static class PurchaseBatchRules
    {
        public const int MaximumSets = 20;
        public const double QuietSeconds = 0.35;
        public const double MaximumSeconds = 2;

        public static bool Totals(
            int sets,
            int packetSize,
            int packetPrice,
            out int quantity,
            out int price)
        {
            quantity = price = 0;
            if (sets < 1 || sets > MaximumSets ||
                packetSize < 1 || packetPrice < 0)
                return false;
            // Multiplying in long keeps sets * packetSize from overflowing int before the caps are
            // checked.
            long totalQuantity = (long)sets * packetSize;
            long totalPrice = (long)sets * packetPrice;
            // For example, 20 sets of a 600-item packet give 12,000, which exceeds the 9,999
            // quantity cap and fails.
            if (totalQuantity > 9999 || totalPrice > 1000000)
                return false;
            quantity = (int)totalQuantity;
            price = (int)totalPrice;
            return true;
        }

        public static bool Matches(
            int quantity,
            int price,
            int packetSize,
            int packetPrice)
        {
            // Rebuilds the set count as quantity / packetSize and rechecks it through Totals. So a
            // quantity of 30 with packet size 10 and packet price 5 matches only a price of 15.
            return packetSize > 0 &&
                quantity > 0 &&
                quantity % packetSize == 0 &&
                Totals(
                    quantity / packetSize,
                    packetSize,
                    packetPrice,
                    out int expectedQuantity,
                    out int expectedPrice) &&
                quantity == expectedQuantity &&
                price == expectedPrice;
        }
    }

    public sealed class PurchaseBatch
    {
        /// <summary>
        /// Time of the first add; Due measures the 2 s maximum age from it, while _last, the time
        /// of the latest add, drives the 0.35 s quiet window.
        /// </summary>
        private double _first;
        private double _last;

        public string Key { get; private set; } = "";

        public int Sets { get; private set; }

        public int PacketSize { get; private set; }

        public int PacketPrice { get; private set; }

        /// <summary>
        /// Add only accepts set counts that pass Totals, so these int products stay within 9,999
        /// and 1,000,000.
        /// </summary>
        public int Quantity => Sets * PacketSize;

        public int Price => Sets * PacketPrice;

        public bool Matches(string key, int size, int price) =>
            Sets > 0 &&
            Key == key &&
            PacketSize == size &&
            PacketPrice == price;

        /// <summary>
        /// A time earlier than the last add is never due, so a clock that moves backwards cannot
        /// flush the batch.
        /// </summary>
        public bool Due(double now) =>
            Sets > 0 &&
            !double.IsNaN(now) &&
            !double.IsInfinity(now) &&
            now >= _last &&
            (Sets == PurchaseBatchRules.MaximumSets ||
             now - _last >= PurchaseBatchRules.QuietSeconds ||
             now - _first >= PurchaseBatchRules.MaximumSeconds);

        public bool CanAdd(
            string key,
            int size,
            int price,
            double now,
            long funds,
            int sets = 1)
        {
            if (sets < 1 || sets > PurchaseBatchRules.MaximumSets ||
                string.IsNullOrEmpty(key) || key.Length > 256 ||
                double.IsNaN(now) || double.IsInfinity(now) ||
                now < 0 || funds < 0)
                return false;
            // An open batch only takes the same key, size and price, at a time not before the last
            // add, and takes nothing once it is due.
            if (Sets > 0 &&
                (!Matches(key, size, price) || now < _last || Due(now)))
                return false;
            // Totals runs on the combined set count, so the price of the whole batch, not just the
            // new sets, must fit within funds.
            return PurchaseBatchRules.Totals(
                    Sets + sets,
                    size,
                    price,
                    out _,
                    out int total) &&
                total <= funds;
        }

        public bool Add(
            string key,
            int size,
            int price,
            double now,
            long funds,
            int sets = 1)
        {
            if (!CanAdd(key, size, price, now, funds, sets))
                return false;
            // The first add fixes the batch's key, packet and start time; later adds only extend
            // Sets and move _last.
            if (Sets == 0)
            {
                Key = key;
                PacketSize = size;
                PacketPrice = price;
                _first = now;
            }
            Sets += sets;
            _last = now;
            return true;
        }

        public void Clear()
        {
            Key = "";
            PacketSize = PacketPrice = 0;
            Sets = 0;
            _first = _last = 0;
        }
    }
}
