/*
 * Counts the coins a player carries by matching each item's shared name against the name on the
 * Coins prefab, and checks whether a refund would fit in the inventory. CoinStackRules does the
 * arithmetic in long and rejects negative stacks, so oversized totals surface as failures rather
 * than wrapping.
 */
using System;
using System.Linq;

namespace Beyond.Plugin.Integration
{
    /// <summary>
    /// Observes Valheim's coins by their stable item name.
    /// </summary>
    internal static class CoinInventory
    {
        internal static int Count(Player player)
        {
            string coin = PovAdapter.Item("Coins").GetComponent<ItemDrop>()
                .m_itemData.m_shared.m_name;
            // A negative stack or a total above int.MaxValue throws rather than returning a
            // partial count.
            if (!CoinStackRules.TryTotal(((Humanoid)player).GetInventory().GetAllItems()
                .Where(item => item.m_shared.m_name == coin).Select(item => item.m_stack),
                out int total))
                throw new InvalidOperationException(
                    "Carried coin stacks exceed the supported balance or contain invalid data; inventory retained.");
            return total;
        }

        /// <summary>
        /// First checks that the new total stays within int, then that ordinary capacity covers the
        /// amount: 2 empty slots at stack size 50 plus coin stacks of 30 and 50 give 100 + 20 + 0 =
        /// 120.
        /// </summary>
        internal static bool CanReceiveRefund(Player player, int amount)
        {
            if (!CoinStackRules.CanCredit(Count(player), amount)) return false;
            var inventory = ((Humanoid)player).GetInventory();
            var coin = PovAdapter.Item("Coins").GetComponent<ItemDrop>().m_itemData;
            return CoinStackRules.OrdinaryCapacity(inventory.GetEmptySlots(),
                coin.m_shared.m_maxStackSize, inventory.GetAllItems()
                    .Where(item => item.m_shared.m_name == coin.m_shared.m_name)
                    .Select(item => item.m_stack)) >= amount;
        }
    }

    internal static class CoinStackRules
    {
        internal static bool TryTotal(System.Collections.Generic.IEnumerable<int> stacks,
            out int total)
        {
            long sum = 0;
            foreach (int stack in stacks)
            {
                // Stacks of int.MaxValue and 1 overflow the sum and fail, reporting a total of 0.
                if (stack < 0 || (sum += stack) > int.MaxValue)
                {
                    total = 0;
                    return false;
                }
            }
            total = (int)sum;
            return true;
        }

        internal static bool CanCredit(int total, int amount)
        {
            return total >= 0 && amount >= 0 && (long)total + amount <= int.MaxValue;
        }

        /// <summary>
        /// A stack already at or above the maximum adds no room; capacity is clamped to
        /// int.MaxValue after every stack.
        /// </summary>
        internal static long OrdinaryCapacity(int emptySlots, int maximumStack,
            System.Collections.Generic.IEnumerable<int> stacks)
        {
            if (emptySlots < 0 || maximumStack < 1) throw new ArgumentOutOfRangeException("emptySlots");
            long capacity = (long)emptySlots * maximumStack;
            foreach (int stack in stacks)
            {
                if (stack < 0) throw new ArgumentOutOfRangeException("stacks");
                capacity += Math.Max(0L, (long)maximumStack - stack);
                capacity = Math.Min(capacity, int.MaxValue);
            }
            return Math.Min(capacity, int.MaxValue);
        }
    }
}
