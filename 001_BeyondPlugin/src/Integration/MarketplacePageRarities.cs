/*
 * Decides whether an item's rarity agrees with a summary rarity. Items that match the configured
 * adapter, versions and catalogue, and a known prefab with its fingerprint, are checked against
 * that row. All other items fall back to a plain comparison in which a missing rarity counts as
 * "common".
 */
using System;
using System.Collections.Generic;

namespace Beyond.Plugin.Integration
{
    internal sealed class MarketplacePageRarities
    {
        private readonly string _adapter;
        private readonly string _pov;
        private readonly string _catalogue;
        private readonly int _native;
        private readonly Dictionary<string,(string,string,string)> _rows=new Dictionary<string,(string,string,string)>(StringComparer.Ordinal);
        /// <summary>
        /// Rows are keyed by their first element, so a repeated key makes Dictionary.Add throw.
        /// </summary>
        internal MarketplacePageRarities(string adapter,string pov,int native,string catalogue,IEnumerable<(string,string,string,string)> rows) { _adapter=adapter; _pov=pov; _native=native; _catalogue=catalogue; foreach(var row in rows) _rows.Add(row.Item1,(row.Item2,row.Item3,row.Item4)); }
        /// <summary>
        /// For a matched row, the state family must equal the second value and the summary must
        /// equal the third, and the item's own rarity must be absent or equal to it.
        /// </summary>
        internal bool Matches(MarketplaceItemsItem item,string summaryRarity) {
            (string,string,string) expected; if(item.Schema==2&&item.Adapter==_adapter&&item.PovVersion==_pov&&item.NativeVersion==_native&&item.Catalogue==_catalogue&&_rows.TryGetValue(item.Prefab,out expected)&&item.Fingerprint==expected.Item1&&expected.Item3!=null) return item.State?.Family==expected.Item2&&(item.Rarity==null||item.Rarity==expected.Item3)&&summaryRarity==expected.Item3;
            return (item.Rarity??"common")==summaryRarity;
        }
    }
}
