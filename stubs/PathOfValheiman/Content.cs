// Plain stand-in for the mod "Path of Valheiman" (treextr.pathofvalheiman 6.0.16), written from this project's calls.
// The mod's own prefabs that the project looks up, as plain content: once the game's prefabs exist, each goes into
// the game's ZNetScene, and each item also into ObjectDB. No models, sounds or art beyond a blank icon.
using System.Collections.Generic;
using System.Text.RegularExpressions;
using PassiveTree.Encounters;
using UnityEngine;

namespace PassiveTree
{
    internal static class ModContent
    {
        private static readonly string[] ItemNames =
        {
            "PT_AlloyAncestral", "PT_AlloyBarrowSilver", "PT_AlloyBastion", "PT_AlloyBogBronze", "PT_AlloyEmberSteel", "PT_AlloyFlyingRune",
            "PT_AlloyRimeSteel", "PT_AlloyThunderCopper", "PT_AlloyWarSteel", "PT_AlloyWayfarer", "PT_AlloyWhisperSilver",
            "PT_AzuriteDust", "PT_CorruptedAzuriteDust", "PT_DivineAzuriteDust", "PT_BeltHelsTribute", "PT_BeltKvasirsBlood",
            "PT_BrandBonemass", "PT_BrandEikthyr", "PT_BrandElder", "PT_BrandFader", "PT_BrandKall", "PT_BrandModer", "PT_BrandQueen", "PT_BrandYagluth",
            "PT_RunicPunch", "PT_CorruptedPunch", "PT_DivinePunch", "PT_EnchantScroll", "PT_EnchantScrollBoss", "PT_EnchantScrollExalted",
            "PT_EssenceOfBonemass", "PT_EssenceOfEikthyr", "PT_EssenceOfFader", "PT_EssenceOfFire", "PT_EssenceOfFrost", "PT_EssenceOfKall",
            "PT_EssenceOfLightning", "PT_EssenceOfModer", "PT_EssenceOfMorgrim", "PT_EssenceOfPoison", "PT_EssenceOfRungard", "PT_EssenceOfTheElder",
            "PT_EssenceOfTheMistMother", "PT_EssenceOfTheQueen", "PT_EssenceOfYagluth",
            "PT_GemPatternChisel", "PT_GemUncutEffect", "PT_GemUncutSupport", "PT_GemUncutTrigger",
            "PT_GlyphAscension", "PT_GlyphBrokkr", "PT_GlyphCleansing", "PT_GlyphDelay", "PT_GlyphDepths", "PT_GlyphEcho", "PT_GlyphLastHeat",
            "PT_GlyphMemory", "PT_GlyphNorns", "PT_GlyphReinforcement", "PT_GlyphSifting", "PT_GlyphTempering", "PT_GlyphThreeKnots",
            "PT_GlyphUnbindPrefix", "PT_GlyphUnbindSuffix", "PT_GlyphVoid",
            "PT_GreatRuneOfAwakening", "PT_GreatRuneOfFate", "PT_GreatRuneOfFirstEssence", "PT_GreatRuneOfOblivion", "PT_GreatRuneOfReturn",
            "PT_RuneOfAscent", "PT_RuneOfBloodChallenge", "PT_RuneOfChange", "PT_RuneOfCorruption", "PT_RuneOfCrimsonSeal", "PT_RuneOfGuise",
            "PT_RuneOfInsight", "PT_RuneOfJarl", "PT_RuneOfRenewedTrade", "PT_RuneOfSpark", "PT_RuneOfWeaving",
            "PT_Jewel", "PT_Jewel_AmberOfTheFirstRoot", "PT_Jewel_BarrowVolley", "PT_Jewel_ChoirOfTheUnburied", "PT_Jewel_CircletOfEmeraldFlame",
            "PT_Jewel_DeadCrownBreath", "PT_Jewel_DeadCrownFlesh", "PT_Jewel_DeadCrownSpirit", "PT_Jewel_DeadCrownVeil", "PT_Jewel_EmptyThrone",
            "PT_Jewel_EyeBetweenWorlds", "PT_Jewel_FlameWithoutABurial", "PT_Jewel_HeartOfElderRunes", "PT_Jewel_HeartOfFallenRunes",
            "PT_Jewel_HeartOfTheMountainMother", "PT_Jewel_HuginsMemory", "PT_Jewel_OathOfIron", "PT_Jewel_SeidrOfTheSilent",
            "PT_Jewel_TearOfTheMistMother", "PT_Jewel_ThreeFacesOfDelusion", "PT_Jewel_TrailOfTheFirstAntler", "PT_Jewel_WanderingHearth",
            "PT_Jewel_WhisperOfNiflheim", "PT_Jewel_WintersDebt", "PT_Jewel_WombOfCorruption",
            "PT_OilFire", "PT_OilFrost", "PT_OilLightning", "PT_OilPoison",
            "PT_OreArrowCopper", "PT_OreBarrowSilver", "PT_OreBogScrap", "PT_OreFrostIron", "PT_OreHeavyTin", "PT_OreHotIron",
            "PT_OreRunebearingCopper", "PT_OreScarletTin", "PT_OreThunderCopper", "PT_OreWhisperSilver", "PT_OreWindTin",
            "PT_SigilAncientRoots", "PT_SigilAshenCrown", "PT_SigilBrokenChains", "PT_SigilCrimsonBrood", "PT_SigilFirstOath", "PT_SigilFirstStorm",
            "PT_SigilFrostWing", "PT_SigilGraveMire", "PT_SigilLastFlame", "PT_SigilMistHive", "PT_SigilOathDevourer",
            "PT_SigilOfFire", "PT_SigilOfFrost", "PT_SigilOfLightning", "PT_SigilOfPoison",
            "PT_StaffSpark", "PT_Unique_ForgedBody", "PT_WhetstoneBlackMetal", "PT_WhetstoneFlametal", "PoV_TreasureMap_Meadows",
        };

        // What a runic anvil stocks (its alloys, ores, glyphs and azurite dusts), and the rune chest's slot rows (runes, then great runes).
        internal static readonly string[] Stocked = System.Array.FindAll(ItemNames, name => name.StartsWith("PT_Alloy") || name.StartsWith("PT_Ore") || name.StartsWith("PT_Glyph") || name.EndsWith("AzuriteDust"));
        internal static readonly string[][] RuneRows = { System.Array.FindAll(ItemNames, name => name.StartsWith("PT_RuneOf")), System.Array.FindAll(ItemNames, name => name.StartsWith("PT_GreatRuneOf")) };

        // The mod's boss sigils: primal runes socketed from their essence (the corrupted ones also from corrupted azurite
        // dust), as the plug-in's sigil table names them.
        private static readonly string[] Sigils =
        {
            "PT_SigilOfFire PT_EssenceOfFire", "PT_SigilOfFrost PT_EssenceOfFrost", "PT_SigilOfLightning PT_EssenceOfLightning",
            "PT_SigilOfPoison PT_EssenceOfPoison", "PT_SigilFirstStorm PT_EssenceOfEikthyr", "PT_SigilAncientRoots PT_EssenceOfTheElder",
            "PT_SigilGraveMire PT_EssenceOfBonemass", "PT_SigilFrostWing PT_EssenceOfModer", "PT_SigilAshenCrown PT_EssenceOfYagluth",
            "PT_SigilMistHive PT_EssenceOfTheQueen", "PT_SigilLastFlame PT_EssenceOfFader", "PT_SigilBrokenChains PT_EssenceOfKall",
            "PT_SigilFirstOath PT_EssenceOfRungard", "PT_SigilOathDevourer PT_EssenceOfMorgrim PT_CorruptedAzuriteDust",
            "PT_SigilCrimsonBrood PT_EssenceOfTheMistMother PT_CorruptedAzuriteDust",
        };

        // The mod's weapon affixes that the plug-in's tribute names: id, place, scope (local to the item or global), stat, form and
        // subjects, as its theme table reads them; each has its own group, rolls on weapons and has five tiers (Tier below).
        private static readonly string[] WeaponAffixes =
        {
            "weapon.added-lightning prefix local DamagePct Added Item,Lightning", "tree.damagepct-elemental.w prefix global DamagePct Native Elemental",
            "weapon.local-damage prefix local DamagePct Inc Item", "weapon.shock-build suffix local AilmentBuildPct Inc Item,Shock",
            "weapon.shock-effect suffix global AilmentEffectPct Inc Shock", "weapon.local-crit suffix local CritChance Inc Item",
            "weapon.local-crit-flat suffix local CritChance Added Item", "weapon.local-attack-speed suffix local AttackSpeedPct Inc Item",
        };

        private static GameObject root;
        private static List<GameObject> prefabs;
        private static Sprite icon;

        /// <summary>Puts every prefab of the mod into the current ZNetScene, and the items into the current ObjectDB.</summary>
        internal static void Register()
        {
            if (ZNetScene.instance == null || ObjectDB.instance == null) return;
            if (prefabs == null) Build();
            foreach (GameObject prefab in prefabs)
            {
                if (!ZNetScene.instance.HasPrefab(prefab.name.GetStableHashCode())) ZNetScene.instance.AddPrefab(prefab);
                if (prefab.GetComponent<ItemDrop>() != null && ObjectDB.instance.GetItemPrefab(prefab.name.GetStableHashCode()) == null)
                {
                    ObjectDB.instance.m_items.Add(prefab);
                    ObjectDB.instance.UpdateRegisters();
                }
            }
        }

        private static void Build()
        {
            // Prefabs live under an inactive holder, so none of them wakes up.
            root = new GameObject("PathOfValheiman prefabs");
            root.SetActive(false);
            Object.DontDestroyOnLoad(root);
            icon = Sprite.Create(new Texture2D(64, 64, TextureFormat.RGBA32, false), new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f));
            prefabs = new List<GameObject>();
            foreach (string name in ItemNames) prefabs.Add(Item(name, ItemDrop.ItemData.ItemType.Material));
            foreach (string[] v in System.Array.ConvertAll(Sigils, row => row.Split(' ')))
                Runes.All.Add(new Runes.Kind { Id = v[0], Cat = Runes.RuneCat.Primal, Recipe = string.Join(",", System.Array.ConvertAll(v[1..], id => id + ":1")) });
            // One plain base jewel, and the dungeon chest's loot table: one roll on average, gear, currency and jewels alike.
            Jewels.Bases.Add(new Jewels.Kind { Id = "PT_Jewel", Name = "Jewel" });
            Loot.LootCatalog.Sources["dungeon-chest"] = new Loot.LootCatalog.TableDef { Lambda = 1f, Gear = 1f, Currency = 1f, Jewel = 1f };
            foreach (string row in WeaponAffixes) if (Loot.LootCatalog.Find(row.Split(' ')[0]) == null) Loot.LootCatalog.Affixes.Add(Affix(row.Split(' ')));
            // The loot catalogue's supply currencies (uncut gems and the awakening chisel, single, open at every item level), and
            // the runic alloys and glyphs: each of weight 100.
            foreach (string name in ItemNames)
                if (name.StartsWith("PT_GemUncut") || name == "PT_GemPatternChisel")
                    Loot.LootCatalog.Currency.Add(new Loot.LootCatalog.CurrencyDef { Id = name, Weight = 100f, MinLevel = 1, MaxLevel = 100000, StackMin = 1, StackMax = 1 });
                else if (name.StartsWith("PT_Alloy")) RunicCraft.Defs.Alloys.Add(new RunicCraft.AlloyDef { Id = name, Weight = 100f });
                else if (name.StartsWith("PT_Glyph")) RunicCraft.Defs.Glyphs.Add(new RunicCraft.GlyphDef { Id = name, Weight = 100f });
            // Three enchantment themes, each with one row.
            foreach (string id in new[] { "fire", "frost", "lightning" })
            {
                var theme = new RunicCraft.Enchants.Theme { Id = id };
                RunicCraft.Enchants.Themes.Add(theme);
                RunicCraft.Enchants.Rows.Add(new RunicCraft.Enchants.Row { Theme = theme });
            }
            prefabs.Add(Creature("PT_Rungard", 6000f, 90f));
            prefabs.Add(Creature("PT_Morgrim", 8000f, 110f));
            prefabs.Add(Creature("PT_MistMother", 7000f, 100f));
            GameObject anvil = Net("PT_RunicAnvil", true); Chest(anvil, "Runic Anvil").gameObject.AddComponent<RunicCraft.Anvil.Store>(); anvil.AddComponent<RunicCraft.AnvilLook>();
            new GameObject("PT_AnvilGlow").transform.SetParent(anvil.transform, false);
            GameObject cache = Net("PT_RunicAnvilCache", false); Chest(cache, "Runic Anvil Cache").gameObject.AddComponent<RunicCraft.Anvil.Store>();
            GameObject vault = Net("PT_RuneVault", true); Chest(vault, "Rune Vault").gameObject.AddComponent<RuneChest.Store>();
            GameObject ballista = Net("PT_Ballista", true); ballista.AddComponent<WearNTear>(); ballista.AddComponent<BallistaPiece>();
            GameObject blade = Net("PT_ForgeBlade", false); blade.AddComponent<Rigidbody>(); blade.AddComponent<CapsuleCollider>();
            blade.AddComponent<Character>().m_name = "Forge Blade"; blade.AddComponent<ForgeHost.Blade>();
            Net("PoV_Ragn", false).AddComponent<RagnStall>().gameObject.AddComponent<Trader>(); // Ragn is a trader whose talk the mod hooks
            Net("PoV_Sigrid", false).AddComponent<Sigrid>();
            Net("PoV_Wanderer", false).AddComponent<Wanderer>();
            Net("PoV_HallMapShop", false);
            foreach (var room in Encounters.HallMaps.HallMapDefs.All) { GameObject map = Item(room.Id, ItemDrop.ItemData.ItemType.Misc); map.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize = 1; prefabs.Add(map); }
        }

        private static Loot.LootCatalog.AffixDef Affix(string[] v)
        {
            var def = new Loot.LootCatalog.AffixDef
            {
                Id = v[0], Group = v[0], Rev = 1, Weight = 100f, Generation = true, MinLevel = 1, AutoText = true,
                Place = v[1] == "prefix" ? Loot.LootCatalog.Place.Prefix : Loot.LootCatalog.Place.Suffix,
                Target = v[2] == "local" ? Loot.LootCatalog.Target.Local : Loot.LootCatalog.Target.Global,
                AllowAny = new[] { "weapon" }, Families = v[5].Contains("Lightning") || v[5].Contains("Shock") ? new[] { "lightning" } : new string[0],
            };
            def.Mods.Add(new Loot.LootCatalog.ModTemplate
            {
                Stat = (int)System.Enum.Parse(typeof(Stat), v[3]), Form = (int)System.Enum.Parse(typeof(Form), v[4]), Scale = 1f,
                Overs = System.Array.ConvertAll(v[5].Split(','), s => (Subject)System.Enum.Parse(typeof(Subject), s)),
            });
            for (int n = 1; n <= 5; n++) def.Tiers.Add(Tier(n));
            return def;
        }

        // Tier n (T1 weakest to T5 strongest) opens at item level 20 (n - 1) and stays open to level 100000 (the item levels' top, as
        // the plug-in's own catalogue entries use it); it rolls whole steps from 4n to 6n and grows rarer.
        private static Loot.LootCatalog.TierDef Tier(int n) =>
            new Loot.LootCatalog.TierDef { Id = "T" + n, MinLevel = 20 * (n - 1), MaxLevel = 100000, Min = 4 * n, Max = 6 * n, Step = 1f, Weight = 120 - 20 * n };

        private static GameObject New(string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(root.transform, false);
            return go;
        }

        // "PT_GreatRuneOfFate" reads "Great Rune Of Fate".
        internal static string Title(string name) => Regex.Replace(Regex.Replace(name, "^(PT|PoV)_", ""), "(?<=[a-z])(?=[A-Z])|_", " ").Trim();

        private static GameObject Net(string name, bool piece)
        {
            GameObject go = New(name);
            go.AddComponent<ZNetView>().m_persistent = true;
            if (piece) go.AddComponent<Piece>().m_name = Title(name);
            prefabs.Add(go);
            return go;
        }

        private static Container Chest(GameObject go, string title)
        {
            var chest = go.AddComponent<Container>();
            chest.m_name = title;
            return chest;
        }

        private static GameObject Item(string name, ItemDrop.ItemData.ItemType type)
        {
            GameObject go = New(name);
            go.AddComponent<ZNetView>();
            ItemDrop drop = go.AddComponent<ItemDrop>();
            drop.m_itemData.m_dropPrefab = go;
            ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
            shared.m_name = Title(name);
            shared.m_itemType = type;
            shared.m_icons = new[] { icon };
            // Jewels, uniques and gear are single; runes, ores and other currency stack.
            bool single = name.StartsWith("PT_Jewel") || name.StartsWith("PT_Unique_") || name.StartsWith("PT_Belt") || name == "PT_StaffSpark";
            shared.m_maxStackSize = single ? 1 : 100;
            return go;
        }

        /// <summary>A creature of the mod: the game's components for a monster, an eye, a model with its animator and one weapon.</summary>
        private static GameObject Creature(string name, float health, float damage)
        {
            GameObject go = New(name);
            go.AddComponent<ZNetView>().m_persistent = true;
            go.AddComponent<Rigidbody>();
            CapsuleCollider capsule = go.AddComponent<CapsuleCollider>();
            capsule.radius = 0.8f; capsule.height = 3f; capsule.center = new Vector3(0f, 1.5f, 0f);
            Humanoid body = go.AddComponent<Humanoid>();
            body.m_name = Title(name);
            body.m_health = health;
            body.m_boss = true;
            body.m_faction = Character.Faction.Boss;
            body.m_eye = new GameObject("EyePos").transform;
            body.m_eye.SetParent(go.transform, false);
            body.m_eye.localPosition = new Vector3(0f, 2.6f, 0.2f);
            var visual = new GameObject("Visual");
            visual.transform.SetParent(go.transform, false);
            visual.AddComponent<Animator>();
            GameObject weapon = Item(name + "_Attack", ItemDrop.ItemData.ItemType.OneHandedWeapon);
            ItemDrop.ItemData.SharedData attack = weapon.GetComponent<ItemDrop>().m_itemData.m_shared;
            attack.m_damages.m_blunt = damage;
            attack.m_attack.m_attackAnimation = "attack";
            prefabs.Add(weapon);
            body.m_defaultItems = new[] { weapon };
            go.AddComponent<MonsterAI>();
            go.AddComponent<CharacterDrop>();
            go.AddComponent<ZSyncTransform>();
            go.AddComponent<ZSyncAnimation>();
            return go;
        }
    }
}
