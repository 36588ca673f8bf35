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
        // The hall's rooms: two kinds in each biome of the progression, each opening at the biome's first level, each sold
        // as a map item whose prefab is the room's id (the content adds them).
        internal static readonly List<RoomDef> All = new List<RoomDef>();
        static HallMapDefs()
        {
            foreach (int level in PassiveTree.BiomeLevels.FirstLevels)
            {
                Heightmap.Biome biome = PassiveTree.BiomeLevels.BiomeAt(level);
                foreach (string kind in new[] { "Barracks", "Vault" })
                    All.Add(new RoomDef { Id = "PoV_HallRoom_" + biome + "_" + kind, Biome = (int)biome, Type = kind, Unique = false, MinLevel = level });
            }
        }
        public static PassiveTree.Encounters.HallMaps.RoomDef Get(string id) { return All.Find(room => room.Id == id); }
    }
    public partial class HallMapShop
    {
        // A room's map costs more the later it opens.
        public static int Price(PassiveTree.Encounters.HallMaps.RoomDef room) { return 100 + 10 * room.MinLevel; }
        public static List<PassiveTree.Encounters.HallMaps.RoomDef> Offerable(int level) { return HallMapDefs.All.FindAll(room => room.MinLevel <= level); }
        // Up to three of the open rooms, in an order drawn from the event and the seed, so one event always offers the same.
        public static List<PassiveTree.Encounters.HallMaps.RoomDef> Make(string eventId, int seed, int level)
        {
            var random = new System.Random(eventId.GetStableHashCode() ^ seed);
            List<RoomDef> rooms = Offerable(level);
            for (int n = rooms.Count - 1; n > 0; n--) { int k = random.Next(n + 1); (rooms[n], rooms[k]) = (rooms[k], rooms[n]); }
            return rooms.GetRange(0, Math.Min(3, rooms.Count));
        }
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
