// Plain stand-in for the mod "Path of Valheiman" (treextr.pathofvalheiman 6.0.16), written from this project's calls.
// Members as the project calls them; values set are the values read back.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
namespace Valheiman.Api
{
    public partial class CustomAttribute
    {
        public string Id { get; set; }
        public string Text { get; set; }
        public bool Percent { get; set; }
        public bool Flag { get; set; }
    }
    public partial class Attributes
    {
        public static readonly Dictionary<string, Valheiman.Api.CustomAttribute> Registered = new Dictionary<string, Valheiman.Api.CustomAttribute>(StringComparer.Ordinal);
        public static readonly Dictionary<string, Valheiman.Api.CustomAffix> RegisteredAffixes = new Dictionary<string, Valheiman.Api.CustomAffix>(StringComparer.Ordinal);
        // A registered attribute gets the next stat number after the mod's own; CustomStats.Find reads it back.
        public static bool Register(Valheiman.Api.CustomAttribute attribute) { if (attribute == null || string.IsNullOrEmpty(attribute.Id) || Registered.ContainsKey(attribute.Id)) return false; Registered[attribute.Id] = attribute; PassiveTree.CustomStats.Ids[attribute.Id] = (PassiveTree.Stat)(1000 + PassiveTree.CustomStats.Ids.Count); return true; }
        // An added affix becomes the catalogue row "ext.<id>": one mod of its attribute's stat, on armour, one tier from Min to Max.
        public static bool AddAffix(Valheiman.Api.CustomAffix affix)
        {
            PassiveTree.Stat stat;
            if (affix == null || string.IsNullOrEmpty(affix.Id) || RegisteredAffixes.ContainsKey(affix.Id) || !PassiveTree.CustomStats.Find(affix.Attribute, out stat)) return false;
            RegisteredAffixes[affix.Id] = affix;
            var row = new PassiveTree.Loot.LootCatalog.AffixDef { Id = "ext." + affix.Id, Rev = 1, Target = PassiveTree.Loot.LootCatalog.Target.Armour, AllowAny = affix.ItemTags.ToArray(),
                Place = affix.Prefix ? PassiveTree.Loot.LootCatalog.Place.Prefix : PassiveTree.Loot.LootCatalog.Place.Suffix, Weight = affix.Weight, MinLevel = affix.MinLevel, MaxLevel = affix.MaxLevel, Generation = true };
            row.Mods.Add(new PassiveTree.Loot.LootCatalog.ModTemplate { Stat = (int)stat, Scale = Registered[affix.Attribute].Percent ? .01f : 1f });
            row.Tiers.Add(new PassiveTree.Loot.LootCatalog.TierDef { Id = "1", Min = affix.Min, Max = affix.Max, Step = affix.Step, MinLevel = affix.MinLevel, MaxLevel = affix.MaxLevel, Weight = affix.Weight });
            PassiveTree.Loot.LootCatalog.Affixes.Add(row);
            return true;
        }
        public static string Describe(Valheiman.Api.AttributeRow row) { return row == null ? "" : string.Join(" ", row.Chips); }
    }
    public partial class CustomAffix
    {
        public string Id { get; set; }
        public string Attribute { get; set; }
        public bool Prefix { get; set; }
        public float Min { get; set; }
        public float Max { get; set; }
        public float Step { get; set; }
        public int Weight { get; set; }
        public int MinLevel { get; set; }
        public int MaxLevel { get; set; }
        public System.Collections.Generic.List<string> ItemTags { get; set; } = new System.Collections.Generic.List<string>();
    }
    public partial class Creatures
    {
        // The creature's rarity and modifiers as the mod keeps them on its network object.
        public static PassiveTree.ItemRarity RarityOf(Character enemy) { return (PassiveTree.ItemRarity)(Zdo(enemy)?.GetInt("pt.crar", 0) ?? 0); }
        public static List<string> ModifiersOf(Character enemy)
        {
            var mods = PassiveTree.RarityMods.Read(Zdo(enemy));
            var ids = new List<string>();
            foreach (PassiveTree.RarityMods.Mod mod in Enum.GetValues(typeof(PassiveTree.RarityMods.Mod)))
                if (mod != PassiveTree.RarityMods.Mod.None && mods.HasFlag(mod)) ids.Add(mod.ToString().ToLowerInvariant());
            return ids;
        }
        private static ZDO Zdo(Character enemy) { ZNetView view = enemy != null ? enemy.GetComponent<ZNetView>() : null; return view != null && view.IsValid() ? view.GetZDO() : null; }
        public static int Level(Character enemy) { return enemy == null ? 0 : enemy.GetLevel(); }
        public static float DamageFactor(Character enemy) { return 1f; }
    }
    public partial class Difficulty
    {
        public static int Preset { get; set; }
        public static int VanillaCombat { get; set; }
    }
    public partial class Shield
    {
        public static float Current { get; set; }
        public static bool Enabled { get; set; }
        public static int Max { get; set; }
    }
    public partial class Equipment
    {
        // The equipment cells hold no place in the inventory's grid here, so the normal backpack is all of its rows.
        public static int BackpackRows(Player player) { return player == null ? 0 : player.GetInventory().GetHeight(); }
        public static bool IsCellPosition(Player player, Vector2i cell) { return default; }
        public static bool On { get; set; }
        public static string HostedBy { get; set; }
        public static bool Accepts(string id, ItemDrop.ItemData item) { return default; }
        public static bool IsRing(ItemDrop.ItemData item) { return default; }
        public static System.Collections.Generic.List<Valheiman.Api.CellInfo> Cells { get; set; } = new System.Collections.Generic.List<Valheiman.Api.CellInfo>();
        public static ItemDrop.ItemData ItemIn(Player owner, string id) { return null; }
    }
    public partial class Items
    {
        public static string Kind(ItemDrop.ItemData donor) { return default; }
        // How many affixes of one place a rarity holds: the loot roller's capacity for it (none on normal items).
        public static int AffixLimit(Valheiman.Api.Rarity magic, Valheiman.Api.AffixPlace prefix)
        {
            if (magic == Valheiman.Api.Rarity.Normal) return 0;
            return PassiveTree.Loot.LootRoller.Capacity(magic == Valheiman.Api.Rarity.Magic ? PassiveTree.ItemRarity.Magic : PassiveTree.ItemRarity.Rare,
                prefix == Valheiman.Api.AffixPlace.Prefix ? PassiveTree.Loot.LootCatalog.Place.Prefix : PassiveTree.Loot.LootCatalog.Place.Suffix);
        }
        public static IReadOnlyList<Valheiman.Api.SocketInfo> Sockets(ItemDrop.ItemData item) { return new List<Valheiman.Api.SocketInfo>(); }
        // The affixes the item's gear envelope holds, in order, with their tier's range and each rolled stat.
        public static IReadOnlyList<Valheiman.Api.AffixInfo> Affixes(ItemDrop.ItemData item)
        {
            var affixes = new List<Valheiman.Api.AffixInfo>();
            if (!PassiveTree.Loot.GearEnvelope.Has(item)) return affixes;
            foreach (PassiveTree.Loot.GearEnvelope.Affix affix in PassiveTree.Loot.GearEnvelope.Of(item).Affixes)
            {
                if (affix == null) continue;
                PassiveTree.Loot.LootCatalog.AffixDef def = affix.Definition;
                PassiveTree.Loot.LootCatalog.TierDef tier = def?.Tier(affix.Tier);
                affixes.Add(new Valheiman.Api.AffixInfo
                {
                    Id = affix.Def, Tier = affix.Tier, Text = def?.Text, Min = tier?.Min ?? 0f, Max = tier?.Max ?? 0f,
                    Stats = affix.Mods.ConvertAll(mod => AffixCatalog.StatOf(mod.Stat, mod.Form, mod.Overs, mod.Value, mod.Rolled != 0f ? mod.Value / mod.Rolled : 1f)).ToArray(),
                });
            }
            return affixes;
        }
        public static bool IsCorrupted(ItemDrop.ItemData item) { return PassiveTree.ItemCorruption.Is(item); }
        public static bool IsIdentified(ItemDrop.ItemData item) { return item != null && !PassiveTree.Identify.Unidentified(item); }
        public static Valheiman.Api.Rarity RarityOf(ItemDrop.ItemData item) { var r = PassiveTree.Rarity.Of(item); return r == PassiveTree.ItemRarity.Magic ? Valheiman.Api.Rarity.Magic : r == PassiveTree.ItemRarity.Common ? Valheiman.Api.Rarity.Normal : Valheiman.Api.Rarity.Rare; }
        public static int ItemLevel(ItemDrop.ItemData item) { return PassiveTree.Loot.GearEnvelope.Has(item) ? PassiveTree.Loot.GearEnvelope.Of(item).ItemLevel : 0; }
        public static IReadOnlyList<Valheiman.Api.ImplicitInfo> Implicits(ItemDrop.ItemData item) { return new List<Valheiman.Api.ImplicitInfo>(); }
    }
    public partial class SocketInfo
    {
        public string Kind { get; set; }
        public string Sigil { get; set; }
    }
    public partial class AffixCatalog
    {
        public static List<string> TagsOf(ItemDrop.ItemData donor) { return new List<string>(PassiveTree.Loot.ItemTags.Of(donor).All); }
        // The mod's catalogue entry as the API shows it: local when it targets the item itself, one stat per mod.
        public static Valheiman.Api.AffixDefinition Get(string id)
        {
            PassiveTree.Loot.LootCatalog.AffixDef def = PassiveTree.Loot.LootCatalog.Find(id);
            if (def == null) return null;
            var result = new Valheiman.Api.AffixDefinition
            {
                Id = def.Id, Group = def.Group, Weight = def.Weight, Rolls = def.Generation, Local = def.Target == PassiveTree.Loot.LootCatalog.Target.Local,
                Place = def.Place == PassiveTree.Loot.LootCatalog.Place.Prefix ? Valheiman.Api.AffixPlace.Prefix : Valheiman.Api.AffixPlace.Suffix,
            };
            foreach (PassiveTree.Loot.LootCatalog.TierDef tier in def.Tiers)
                if (tier != null) result.Tiers.Add(new Valheiman.Api.AffixTierInfo { Id = tier.Id, Min = tier.Min, Max = tier.Max, MinLevel = tier.MinLevel, MaxLevel = tier.MaxLevel, Weight = tier.Weight, Special = tier.Special });
            foreach (PassiveTree.Loot.LootCatalog.ModTemplate mod in def.Mods)
                if (mod != null) result.Stats.Add(StatOf(mod.Stat, mod.Form, mod.Overs == null ? null : Array.ConvertAll(mod.Overs, subject => (int)subject), 0f, mod.Scale));
            return result;
        }
        // An affix rolls on the item when it generates, its level range holds the level, the item's tags fit and one of its tiers allows the level.
        public static bool CanRollOn(string id, ItemDrop.ItemData donor, int level)
        {
            PassiveTree.Loot.LootCatalog.AffixDef def = PassiveTree.Loot.LootCatalog.Find(id);
            if (def == null || donor == null || !def.Generation || level < def.MinLevel || def.MaxLevel > 0 && level > def.MaxLevel) return false;
            return def.Fits(PassiveTree.Loot.ItemTags.Of(donor), level) && def.Tiers.Exists(tier => tier != null && tier.Allows(level));
        }
        // Stat, form and subjects by their names; an added (flat) amount reads "Flat".
        internal static Valheiman.Api.AffixStat StatOf(int stat, int form, int[] overs, float value, float scale)
        {
            var result = new Valheiman.Api.AffixStat { Stat = ((PassiveTree.Stat)stat).ToString(), Value = value, Scale = scale };
            result.Form = (PassiveTree.Form)form == PassiveTree.Form.Added ? "Flat" : ((PassiveTree.Form)form).ToString();
            if (overs != null) foreach (int subject in overs) result.Subjects.Add(((PassiveTree.Subject)subject).ToString());
            return result;
        }
    }
    public partial class AffixInfo
    {
        public string Text { get; set; }
        public string Tier { get; set; }
        public float Min { get; set; }
        public float Max { get; set; }
        public Valheiman.Api.AffixStat[] Stats { get; set; }
        public string Id { get; set; }
    }
    public partial class AffixStat
    {
        public float Value { get; set; }
        public string Stat { get; set; }
        public float Scale { get; set; }
        public List<string> Subjects { get; set; } = new List<string>();
        public string Form { get; set; }
    }
    public partial class AttributeRow
    {
        public string Attribute { get; set; }
        public string Form { get; set; }
        public float Value { get; set; }
        public List<string> Chips { get; set; } = new List<string>();
    }
    public partial class AffixDefinition
    {
        public float Weight { get; set; }
        public Valheiman.Api.AffixPlace Place { get; set; }
        public string Id { get; set; }
        public bool Local { get; set; }
        public string Group { get; set; }
        public List<Valheiman.Api.AffixTierInfo> Tiers { get; set; } = new List<Valheiman.Api.AffixTierInfo>();
        public List<Valheiman.Api.AffixStat> Stats { get; set; } = new List<Valheiman.Api.AffixStat>();
        public bool Rolls { get; set; }
    }
    public partial class AffixTierInfo
    {
        public bool Special { get; set; }
        public bool Endgame { get; set; }
        public int MinLevel { get; set; }
        public int MaxLevel { get; set; }
        public float Min { get; set; }
        public float Max { get; set; }
        public float Weight { get; set; }
        public string Id { get; set; }
    }
    public partial class HudPieces
    {
        public static readonly List<Valheiman.Api.HudPiece> All = new List<Valheiman.Api.HudPiece>();
        public static readonly Dictionary<string, string> Claims = new Dictionary<string, string>(StringComparer.Ordinal);
        public static IEnumerable<Valheiman.Api.HudPiece> Pieces() { return All.ToArray(); }
        public static void Claim(string id, string owner) { if (id != null) Claims[id] = owner; }
    }
    public partial class HudPiece
    {
        public string Id { get; set; }
        public string ClaimedBy { get; set; }
        public UnityEngine.RectTransform Rect { get; set; }
    }
    public partial class CellInfo
    {
        public Valheiman.Api.CellKind Kind { get; set; }
        public bool Worn { get; set; }
        public string Id { get; set; }
    }
    public partial class Progression
    {
        public static bool TreeOpen { get { return PassiveTree.UI.TreeWindow.IsOpen; } }
    }
    public partial class ImplicitInfo
    {
        public string Id { get; set; }
        public float Min { get; set; }
        public float Max { get; set; }
        public float Value { get; set; }
    }
}
