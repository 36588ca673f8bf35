/*
 * Plain data holder with no behaviour of its own. The string fields start empty rather than null,
 * the icon starts null, and the numeric and flag fields start at zero or false.
 */
using UnityEngine;

namespace Beyond.Plugin.Integration
{
    internal sealed class AnvilMaterialQuote
    {
        internal string Item = "";
        internal string Name = "";
        internal Sprite Icon;
        internal string Status = "";
        internal int PacketQuantity;
        internal int PacketPrice;
        internal int MaximumSets;
        internal int Bank;
        internal int Carried;
        internal long Stored;
        internal bool Available;
    }
}
