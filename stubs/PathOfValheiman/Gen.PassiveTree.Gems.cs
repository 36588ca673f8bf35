// Plain stand-in for the mod "Path of Valheiman" (treextr.pathofvalheiman 6.0.16), written from this project's calls.
// Members as the project calls them; values set are the values read back.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
namespace PassiveTree.Gems
{
    public partial class GemCatalog
    {
        public static PassiveTree.Gems.GemDef OfPrefab(string id) { return null; }
    }
    public partial class GemItems
    {
        public static bool IsUncut(string id) { return id != null && id.StartsWith("PT_GemUncut"); }
        // An uncut gem's rank is the stage of its level's biome, from 1.
        public static int RankForLevel(int level) { return Math.Max(1, PassiveTree.BiomeLevels.Of(PassiveTree.BiomeLevels.BiomeAt(level))); }
    }
    public partial class GemDef
    {
        public Newtonsoft.Json.Linq.JToken Id { get; set; }
        public Dictionary<string, float> Params { get; set; } = new Dictionary<string, float>();
        public Dictionary<string, float> PctParam { get; set; } = new Dictionary<string, float>();
        public List<string> Drawbacks { get; set; } = new List<string>();
        public Dictionary<string, int> Counts { get; set; } = new Dictionary<string, int>();
        public List<string> Grows { get; set; } = new List<string>();
    }
    public partial class GemHand
    {
        public static bool IsHand(ItemDrop.ItemData source) { return default; }
        public static ItemDrop.ItemData Lifted { get; set; }
    }
    public partial class BoardState
    {
        public Dictionary<int, PassiveTree.Gems.GemInstance> Cells { get; set; } = new Dictionary<int, PassiveTree.Gems.GemInstance>();
    }
    public partial class GemRuntime
    {
        public partial class OnHit
        {
            [MethodImpl(MethodImplOptions.NoInlining)] public static void Postfix(Character character, HitData hitData)
            {
                // Bosses take no on-hit gem effects.
                if (character == null || hitData == null || character.IsBoss()) return;
                Hits++;
            }
            public static int Hits;
        }
    }
    public partial class GemRuntime
    {
        public partial class OnDeath
        {
            [MethodImpl(MethodImplOptions.NoInlining)] public static void Prefix(Character character)
            {
                // A boss death does not trigger on-death gems.
                if (character == null || character.IsBoss()) return;
                Deaths++;
            }
            public static int Deaths;
        }
    }
    public partial class GemInstance
    {
        public string Iid { get; set; }
    }
    public partial class GemRuntime
    {
        [MethodImpl(MethodImplOptions.NoInlining)] public static void Run(PassiveTree.Gems.Node node, PassiveTree.Gems.GemEvent gemEvent, Player player)
        {
            // Events against a boss run no gem nodes.
            if (node == null || gemEvent == null || player == null || (gemEvent.Target != null && gemEvent.Target.IsBoss())) return;
            Runs++;
        }
        public static int Runs;
    }
    public partial class Crafting
    {
        private static bool crafting;
    }
    public partial class GemPlayer
    {
        private static PassiveTree.Gems.BoardState state;
        private static Player owner;
    }
    public partial class GemEvent
    {
        public Character Target;
    }
    public partial class Curses
    {
        public static int Casts;
        [MethodImpl(MethodImplOptions.NoInlining)] public static void Cast(Player caster, Character target, PassiveTree.Gems.GemInstance gem, PassiveTree.Gems.SupportMods supports, PassiveTree.Gems.Curses.Mode mode, float power)
        {
            // Curses do not land on bosses.
            if (caster == null || target == null || gem == null || target.IsBoss()) return;
            Casts++;
        }
    }
}
