// Plain stand-in for the mod "Path of Valheiman" (treextr.pathofvalheiman 6.0.16), written from this project's calls.
// Members as the project calls them; values set are the values read back.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
namespace PassiveTree.Encounters.HallMaps
{
    public partial class HallMapDefs
    {
        public static PassiveTree.Encounters.HallMaps.RoomDef Get(string id) { return null; }
    }
    public partial class HallMapShop
    {
        public static int Price(PassiveTree.Encounters.HallMaps.RoomDef room) { return 0; }
        public static List<PassiveTree.Encounters.HallMaps.RoomDef> Offerable(int level) { return new List<PassiveTree.Encounters.HallMaps.RoomDef>(); }
        public static List<PassiveTree.Encounters.HallMaps.RoomDef> Make(string eventId, int seed, int level) { return new List<PassiveTree.Encounters.HallMaps.RoomDef>(); }
        [MethodImpl(MethodImplOptions.NoInlining)] public static string UseRenewal(Player p) { return null; }
        [MethodImpl(MethodImplOptions.NoInlining)] public static bool ServerRenew(string requester, string target, ref string why) { return false; }
        [MethodImpl(MethodImplOptions.NoInlining)] public static string RenewNow(Player player, string target) { return null; }
    }
    public partial class ShopRow
    {
        public ItemDrop.ItemData Item { get; set; }
        public UnityEngine.Sprite Icon { get; set; }
        public string Name { get; set; }
        public int Cost { get; set; }
        public string Price { get; set; }
        public bool Sold { get; set; }
    }
    public partial class RoomDef
    {
        public int Biome { get; set; }
        public object Type { get; set; }
        public Newtonsoft.Json.Linq.JToken Unique { get; set; }
        public int MinLevel { get; set; }
        public string Id { get; set; }
    }
    public partial class HallMapShop
    {
        public partial class OnHaldor
        {
            [MethodImpl(MethodImplOptions.NoInlining)] public static bool Prefix(Trader trader, Humanoid humanoid, bool flag, bool flag2, ref bool flag22) { return default; }
        }
    }
    public partial class HallMapShop
    {
        public partial class HaldorHover
        {
            [MethodImpl(MethodImplOptions.NoInlining)] public static void Postfix(Trader trader, ref string id) {  }
        }
    }
}
