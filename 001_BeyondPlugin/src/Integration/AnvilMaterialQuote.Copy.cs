/*
 * Holds one material quote as plain mutable fields with no behavior; the three string fields start
 * empty rather than null.
 */
namespace Beyond.Plugin.Integration
{
    internal sealed class AnvilMaterialQuote
    {
        internal string Item = "";
        internal string Name = "";
        internal UnityEngine.Sprite Icon;
        internal int PacketQuantity;
        internal int PacketPrice;
        internal int MaximumSets;
        internal int Bank;
        internal int Carried;
        internal long Stored;
        internal bool Available;
        internal string Status = "";
    }
}
