/*
 * Splits a 100,000 XP pool evenly among 1–16 recipients and hands the remainder out one point each
 * to the lowest sorted indices; three recipients get 33,334, 33,333 and 33,333.
 */
using System;

namespace Beyond.Core
{
    public static class QuestBalrogRewards
    {
        public const int XpPool = 100000;
        public const int MirrorPhases = 2;

        public static int XpShare(int recipients, int sortedIndex)
        {
            if (recipients < 1 || recipients > 16 ||
                sortedIndex < 0 || sortedIndex >= recipients)
                throw new ArgumentOutOfRangeException(nameof(recipients));
            return XpPool / recipients +
                (sortedIndex < XpPool % recipients ? 1 : 0);
        }
    }
}
