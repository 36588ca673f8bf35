/*
 * Maps shop stock ids to native item ids and checks item markers against the stock row.
 */
namespace Beyond.Core
{
    /// <summary>Canonical stock rows shared by the shop service and patch.</summary>
    public static class RuneShopIdentity
    {
        /// <summary>
        /// The recreation and mirroring rows both sell the same native item and are told apart only
        /// by markers; any other id passes through unchanged.
        /// </summary>
        public static string NativeItemId(string stock) =>
            stock == "mellarel.beyond.rune-recreation" || stock == "mellarel.beyond.rune-mirroring"
                ? "PT_GreatRuneOfFate" : stock;

        /// <summary>
        /// Each rune row needs exactly its own marker, and every other stock needs neither marker.
        /// </summary>
        public static bool MatchesMarkers(string stock, bool recreation, bool mirror)
        {
            switch (stock)
            {
                case "mellarel.beyond.rune-recreation":
                    return recreation && !mirror;
                case "mellarel.beyond.rune-mirroring":
                    return mirror && !recreation;
                default:
                    return !recreation && !mirror;
            }
        }
    }
}
