// Plain stand-in for the mod "Path of Valheiman" (treextr.pathofvalheiman 6.0.16), written from this project's calls.
// Type skeletons; members are in the files beside this one.
namespace PassiveTree
{
    public partial class AilmentOps
    {
        public partial class Ground { }
        public partial class Residual { }
    }
    public partial class AllyLinks
    {
        public partial class Packet { }
        public partial class TakeForAlly { }
    }
    public partial class AltAttacks
    {
        public partial class Provider { }
    }
    public partial class Attrs { }
    public partial class Ballista { }
    public partial class Belts
    {
        public partial class Kind { }
    }
    public partial class BiomeLevels { }
    public partial class BlightBlood { }
    public partial class BlightMist { }
    public partial class BossSigilPowers { }
    public partial class BossStars { }
    public partial class ChainLightning { }
    public partial class Conveniences { }
    public partial class Cooldowns { }
    public partial class CorruptZone { }
    public partial class CorruptZones { }
    public partial class CraftDungeonMap { }
    public partial class CreatureArmour { }
    public partial class CreatureBonuses { }
    public partial class CreatureLevels { }
    public partial class CreatureRarity { }
    public partial class CreatureStars
    {
        public partial class Attack_GetLevelDamageFactor { }
    }
    public partial class CreatureTags { }
    public partial class Effects
    {
        public partial class CharacterAnimEvent_CustomFixedUpdate { }
        public partial class SEMan_AddStatusEffect { }
    }
    public partial class EnemyDifficulty
    {
        public partial class Profile { }
        public enum Stage { Meadows, SeventhTime }
    }
    public partial class EquipmentDefences { }
    public partial class EventNet
    {
        public partial class Ignited { }
    }
    public partial class ForgeHost
    {
        public partial class Slot { }
        public partial class Catch { }
        public enum HitOutcome { None, Landed, Evaded }
        public partial class Immune { }
        public partial class SceneEnd { }
        public partial class Blade : UnityEngine.MonoBehaviour { }
    }
    public partial class ForgeMaster
    {
        public partial class KeepShare { }
    }
    public partial class ForgeMasterFx
    {
        public enum Cue {  }
    }
    public partial class Gate { }
    public partial class Identify { }
    public partial class Implicits
    {
        public partial class Def { }
    }
    public partial class Influences { }
    public partial class ItemAffixes { }
    public partial class ItemCorruption
    {
        public enum Outcome { Converted, Destroyed, Failed, Gained, Kept, None, Nothing, Restored, Uber }
    }
    public partial class Jewels
    {
        public partial class Kind { }
    }
    public partial class KillCredit { }
    public partial class LightningChain { }
    public partial class LinkWardenNet { }
    public partial class LootAffixes
    {
        public partial class Def { }
        public partial class Rolled { }
        public partial class Tier { }
        public partial class UniqueDef { }
        public enum Slot {  }
    }
    public partial class LootFilter { }
    public partial class MinionSacrifice { }
    public partial class Minions
    {
        public partial class Mark : UnityEngine.MonoBehaviour { }
        public partial class Bound : UnityEngine.MonoBehaviour { }
    }
    public partial class Mod { }
    public partial class MonolithBoss { }
    public partial class MonsterPower { }
    public partial class Node { }
    public partial class Penetration { }
    public partial class PenetrationMath { }
    public partial class ProjMods { }
    public partial class ProjectileMods { }
    public partial class Provoke { }
    public partial class Rarity { }
    public partial class RarityHud { }
    public partial class RarityMods
    {
        [System.Flags] public enum Mod { None = 0, Swift = 1, Furious = 2, Armored = 4, Hardy = 8, Keen = 16, Steadfast = 32 } // one flag each, as the plug-in parses a list of them
    }
    public partial class RarityMods3
    {
        public partial class Sunder : UnityEngine.MonoBehaviour { }
    }
    public partial class RarityRoll { }
    public partial class Rings
    {
        public partial class Kind { }
    }
    public partial class RuneChest
    {
        public partial class Balance { }
        public partial class Store : UnityEngine.MonoBehaviour { }
    }
    public partial class Runes
    {
        public partial class Kind { }
        public enum RuneCat { CurrencyStack, Primal, Slot }
    }
    public partial class SharedXp { }
    public partial class SkillCooldown { }
    public partial class StackRules { }
    public partial class StarterStaves { }
    public partial class StatSet { }
    public partial class StatText { }
    public partial class StatusQueue { }
    public partial class StorageGuard { }
    public partial class Subjects { }
    public partial class TimedStatus
    {
        public partial class SE_TreeTimed : StatusEffect { }
    }
    public partial class Tree { }
    public partial class TreePaths { }
    public partial class Tunables
    {
        public partial class Knob { }
    }
    public partial class UniqueOps { }
    public partial class VanillaResists { }
    public partial class WeaponProcs { }
    public partial class WombOfCorruption { }
    public partial class WorldChests { }
    public partial class XpSources { }
    public partial class CustomStats { }
    public partial class FallenRunes { }
    public partial class LegacyProfile { }
    public enum ItemRarity { Common, Legendary, Magic, Rare, Set, Spark, Unique, White }
    public enum NodeSize { Focal, Keystone, Large, Medium, Rift, Small }
    public enum Stat { Agility, AttackSpeed, BaseAttackSpeed, EnemyArmourBreakBuild, Strength, Wisdom, DamagePct, AilmentBuildPct, AilmentEffectPct, CritChance, AttackSpeedPct }
    public enum Subject { ArmourBreakBuild, DamageAll, Native, Weapon, WeaponAttackSpeed, WeaponCrit, WeaponCritFlat, WeaponCritMultiplier, WeaponCritMultiplierFlat, WeaponLightning, WeaponPhysical, WeaponShock, Item, Lightning, Elemental, Shock }
    public enum Form { Added, Inc, More, Native }
    public partial class Progress
    {
        public enum RespecPay { Coins, Eyes }
    }
    public partial class SnapToGround : UnityEngine.MonoBehaviour { }
    public enum Trigger {  }
    public enum Condition {  }
    public enum AffixSource {  }
    public partial class BallistaPiece : UnityEngine.MonoBehaviour { }
    public partial class MinionLife : UnityEngine.MonoBehaviour { }
}
namespace PassiveTree.Gear
{
    public partial class Module { }
    public partial class Sheet { }
}
namespace PassiveTree.Loot
{
    public partial class BossSigils
    {
        public partial class Line { }
        public partial class Slot { }
    }
    public partial class CraftLevel { }
    public partial class GearEnvelope
    {
        public partial class Affix { }
        public partial class RawMod { }
    }
    public partial class ItemAscension
    {
        public partial class Data { }
    }
    public partial class ItemSeal { }
    public partial class ItemSockets
    {
        public partial class Sigil { }
    }
    public partial class ItemTags { }
    public partial class LootCatalog
    {
        public partial class AffixDef { }
        public partial class BaseRollDef { }
        public partial class CountWeight { }
        public partial class CurrencyDef { }
        public partial class EntryDef { }
        public partial class ModTemplate { }
        public partial class TableDef { }
        public partial class TierDef { }
        public enum Place { Prefix, Suffix }
        public enum Target { Item, Armour, Expedition, Local, Global }
    }
    public partial class LootDrops
    {
        public partial class Context { }
        public partial class Reward { }
    }
    public partial class LootRoller { }
    public partial class LootSystem
    {
        public enum Gate { Open }
        public enum Group { Boss, Currency, Equip, Equipment, Gear, Gems, Jewel, Loot, Northern, Rune, Unique, Uniques, WorldGear, WorldJewel, WorldTablet }
    }
    public partial class RuneActions { }
    public partial class UniqueGear
    {
        public partial class Def { }
    }
    public partial class UniqueItems
    {
        public partial class Def { }
        public partial class Line { }
        public partial class PoolEntry { }
    }
    public partial class TierNames { }
    public partial class WeaponProfile { }
    public partial class WeaponAffixes { }
    public partial class RingRecipes { }
    public enum WeaponKind { Axes, BloodMagic, Bombs, Bows, Clubs, Crossbows, ElementalMagic, Fist, Knives, None, Pickaxe, Polearms, Sceptres, Spears, Swords, Tools, Torches, Traps }
    public enum WeaponGroup { Hand, Paired, TwoHanded }
}
namespace PassiveTree.RunicCraft
{
    public partial class Anvil
    {
        public partial class Store : UnityEngine.MonoBehaviour { }
    }
    public partial class Craft
    {
        public partial class Outcome { }
    }
    public partial class Defs { }
    public partial class EnchantLoot
    {
        private partial class Death { }
    }
    public partial class Enchants
    {
        public partial class Theme { }
    }
    public partial class Potential { }
    public partial class GlyphLoot { }
    public partial class GlyphDef { }
    public partial class AlloyDef { }
    public partial class AnvilLook : UnityEngine.MonoBehaviour { }
}
namespace PassiveTree.Encounters
{
    public partial class EncounterDesk
    {
        public enum Code { Ok, AlreadyClaimed }
        public enum Op {  }
    }
    public partial class EncounterWorld { }
    public partial class Finds { }
    public partial class Layout
    {
        public partial class Part { }
    }
    public partial class MerchantSale { }
    public partial class Merchants
    {
        public partial class Entry { }
        public enum Cat {  }
        public enum Kind { Reward, Gamble }
    }
    public partial class MerchantsUi
    {
        public partial class OnShow { }
        public partial class TalkToRagn { }
        public enum Mode { Stock, Gamble }
    }
    public partial class TreasureMapKinds { }
    public partial class TreasureMaps { }
    public partial class WorldReach { }
    public partial class RagnStall : UnityEngine.MonoBehaviour { }
    public partial class Sigrid : UnityEngine.MonoBehaviour { }
    public partial class Wanderer : UnityEngine.MonoBehaviour { }
}
namespace PassiveTree.Encounters.HallMaps
{
    public partial class HallMapDefs { }
    public partial class HallMapShop
    {
        public partial class HaldorHover { }
        public partial class OnHaldor { }
    }
    public partial class ShopRow { }
    public partial class RoomDef { }
    public partial class HallMapShopWindow { }
}
namespace PassiveTree.Gems
{
    public partial class Curses
    {
        public enum Mode {  }
    }
    public partial class GemCatalog { }
    public partial class GemDef { }
    public partial class GemEvent { }
    public partial class GemInstance { }
    public partial class GemItems { }
    public partial class GemRuntime
    {
        public partial class OnDeath { }
        public partial class OnHit { }
    }
    public partial class Node { }
    public partial class SupportMods { }
    public partial class GemHand { }
    public partial class GemPlayer { }
    public partial class BoardState { }
    public partial class Crafting { }
}
namespace PassiveTree.UI
{
    public partial class CorruptionFx { }
    public partial class EnchantWindow { }
    public partial class EnemyHealthText
    {
        public partial class UpdateHuds { }
    }
    public partial class HudWidget { }
    public partial class ItemTooltip { }
    public partial class RefinedUI { }
    public partial class SleepPrompt { }
    public partial class TrashMode { }
    public partial class TreeControlsHelp { }
    public partial class UiKit { }
    public partial class LinkView { }
    public partial class TreeStyle { }
    public partial class SearchText { }
    public partial class SearchScan { }
    public partial class SearchVisualPolicy { }
    public partial class TreeWindow : UnityEngine.MonoBehaviour { }
    public partial class RuneChestWindow : UnityEngine.MonoBehaviour
    {
        public partial class Cell : UnityEngine.MonoBehaviour { }
    }
    public partial class RunicAnvilWindow : UnityEngine.MonoBehaviour
    {
        public partial class Cell : UnityEngine.MonoBehaviour { }
    }
    public partial class NodeView : UnityEngine.MonoBehaviour { }
    public partial class TreeSwitchFeedback : UnityEngine.MonoBehaviour { }
    public partial class LinkMesh : UnityEngine.UI.MaskableGraphic { }
    public partial class TreeSearchInput : TMPro.TMP_InputField { }
}
namespace Valheiman.Api
{
    public partial class Pov { }
    public partial class Items { }
    public partial class Equipment { }
    public partial class Attributes { }
    public partial class AffixCatalog { }
    public partial class Creatures { }
    public partial class Stats { }
    public partial class Shield { }
    public partial class Grant { }
    public partial class Progression { }
    public partial class AffixDefinition { }
    public partial class AffixInfo { }
    public partial class AffixStat { }
    public partial class AffixTierInfo { }
    public partial class AttributeRow { }
    public partial class CellInfo { }
    public partial class CustomAffix { }
    public partial class CustomAttribute { }
    public partial class HudPiece { }
    public partial class HudPieces { }
    public partial class Difficulty { }
    public partial class SocketInfo { }
    public enum Rarity { Magic, Normal, Rare }
    public enum XpKind { Combat }
    public enum AffixPlace { Prefix, Suffix }
    public enum CellKind { Trinkets, Utility }
    public partial class ImplicitInfo { }
}
