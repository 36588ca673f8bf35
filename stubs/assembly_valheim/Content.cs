// Plain stand-in for the game (assembly_valheim), written from this project's calls: the game's own content that
// the plug-in looks up by name, as one plain table. Each row is a kind, a prefab name and the few values the
// plug-in's checks read; names and values come from the plug-in's own tables and literals. The prefabs are built
// once, kept under an inactive holder (so none of them wakes), and go into ZNetScene, ObjectDB and the
// soft-referenced asset list when those start.
using System;
using System.Collections.Generic;
using System.Globalization;
using SoftReferenceableAssets;
using UnityEngine;

internal static class GameContent
{
    // creature <name> <capsule radius> <capsule height> [weapon ...]  (named weapons: its random weapons; none: the plain SwordIron)
    //   capsules: the plug-in's Rift body reserve for that source (radius at most half the height); others 0.5 x 2
    // boss <name> <defeat key>: that creature is a boss whose defeat sets the key
    // player <name> <radius> <height> <unarmed weapon>; npc <name> (a trader); piece <name>; chest <name>; armor <name>
    // grave <name> <player>: the player's tombstone, a container of the player's inventory size
    // prop <name> <x> <y> <z> [<x>,<y>,<z> ...]: a piece with a plain box mesh and solid box of that size standing on its
    //   origin, and snap points at the listed positions; natural <name> <x> <y> <z>: the same without the piece (trees, rocks);
    //   an asset of the same name keeps that mesh
    // model <name> <component> (a plain model, found by its component); weapon <name> <damage> [projectile]; weapons <damage> <name ...>
    // items <max stack> <name ...> (materials); food <max stack> <name ...> (consumables)
    // asset <name> <id> [<x> <y> <z>] / material <name> <id>: loaded on demand by id, as the plug-in's Rift kit names them;
    //   an asset is a plain box mesh and solid box of that size, 1 m if none (the floor's 2 m is the plug-in's room-kit check);
    //   ground cover (instanced_*) is an instance renderer's box mesh; a round one (the cave rocks) is a 1 m ball mesh and solid mesh;
    //   a field (the trader forcefield) is the game's 1 m "Sphere" of 515 vertices with its distortion material and blank 64 x 64 wave normals
    // fx <name> <shader>: an effect whose particle renderer draws with a material of the game's legacy particle shader of that name
    // stone <location> <name> <x> <z>: a boss stone (a BossStone with its 2 x 3 x 2 box mesh and solid box) of that location, at
    //   that place about its centre; the world places the location at its icon
    // zone <name>: the world's zone prefab, with its water volume and the volume's surface
    private static readonly string[] Rows =
    {
        "player Player 0.5 2 PlayerUnarmed", "grave Player_tombstone Player",
        "creature Greyling 0.65 2.5", "creature Greydwarf 0.75 3", "creature Greydwarf_Elite 1.1 4",
        "creature Greydwarf_Shaman 0.85 3.5", "creature Greydwarf_Frozen 1 3.5", "creature Troll 1.5 8 troll_log_swing_h troll_log_swing_v troll_groundslam",
        "creature TrollFrost 4 27", "creature Bjorn 0.5 2", "creature Goblin 0.7 2.5 GoblinClub GoblinSword GoblinSpear",
        "creature GoblinArcher 0.5 2", "creature GoblinBrute 1.8 6", "creature GoblinShaman 0.7 3", "creature Skeleton 0.55 2.5",
        "creature Skeleton_Poison 0.8 3", "creature Charred_Melee 0.8 3.5", "creature Charred_Archer 0.8 3.5", "creature Charred_Mage 1.1 4",
        "creature Charred_Twitcher 1 3.5", "creature Abomination 2.25 6", "creature Draugr 0.7 3", "creature Draugr_Ranged 0.7 3",
        "creature Draugr_Elite 1 3.5", "creature Blob 1 2.5", "creature BlobElite 1.5 4", "creature BlobTar 1.1 3", "creature Wraith 1 3",
        "creature Wolf 0.75 2", "creature Fenring 1.1 4", "creature Fenring_Cultist 0.75 3.5", "creature Ulv 0.85 2.5",
        "creature StoneGolem 2 7", "creature Surtling 0.75 2.5", "creature Hatchling 2 4", "creature Bat 0.8 2", "creature Lox 2.25 4.5",
        "creature Deathsquito 1 2.5", "creature Seeker 1.25 3", "creature SeekerBrute 2.5 6", "creature SeekerBrood 0.75 2",
        "creature Tick 0.65 1.5", "creature Gjall 2.5 5.5 gjall_attack_spit", "creature Morgen 0.5 2", "creature Morgen_NonSleeping 2 6",
        "creature Asksvin 1.5 3.5", "creature Volture 1.5 3", "creature Frysling 1.1 3", "creature JotunWarrior 2 6",
        "creature JotunWarriorDualWield 2.5 7", "creature JotunWitch 1.5 6", "creature Leech 0.75 1.5", "creature Neck 0.5 2",
        "creature Serpent 0.5 2", "creature Dverger 0.5 2", "creature Eikthyr 3.5 7", "creature gd_king 5 16", "creature Bonemass 5 12",
        "creature Dragon 5 10", "creature GoblinKing 5 13", "creature SeekerQueen 5 14", "creature Fader 5 16", "creature FrozenKing_p3 5 16",
        "boss Eikthyr defeated_eikthyr", "boss gd_king defeated_gdking", "boss Bonemass defeated_bonemass", "boss Dragon defeated_dragon",
        "boss GoblinKing defeated_goblinking", "boss SeekerQueen defeated_queen", "boss Fader defeated_fader", "boss FrozenKing_p3 defeated_frozenking_p3",
        "weapon SwordIron 55", "weapon PlayerUnarmed 10", "weapon troll_log_swing_h 10", "weapon troll_log_swing_v 10", "weapon troll_groundslam 10",
        "weapon GoblinClub 10", "weapon GoblinSword 10", "weapon GoblinSpear 10 bow_projectile", "weapon gjall_attack_spit 10 bow_projectile",
        "items 999 Coins", "items 100 Iron DragonEgg Thunderstone Acorn ArrowBloodGold ArrowBronze ArrowCarapace ArrowCharred ArrowFire",
        "items 100 ArrowFlint ArrowFrost ArrowIron ArrowNeedle ArrowObsidian ArrowPoison ArrowSilver ArrowWood AskBladder",
        "items 100 AskHide AsksvinMeat BarkaBranch Barley BarleyFlour BeechSeeds Bilebag BirchSeeds BjornHide BjornMeat",
        "items 100 BjornPaw BlackCore BlackMarble BlackMetal Blackwood BlobVial Bloodbag Blueberries BoltBlackmetal",
        "items 100 BoltBloodGold BoltBone BoltCarapace BoltCharred BoltIron BoneFragments BoneMawSerpentMeat",
        "items 100 BonemawSerpentTooth Bronze BugMeat Carapace Carrot CarrotSeeds CelestialFeather CeramicPlate Chain",
        "items 100 CharredBone Charredskull ChickenMeat Chitin Cloudberry Coal Copper CrownJewel CryptKey Crystal Dandelion",
        "items 100 DeerHide DeerMeat DragonTear DvergrNeedle Ectoplasm Eitr ElakingHairBundle ElderBark Entrails FaderDrop",
        "items 100 Feathers Fiddleheadfern FineWood FirCone FirConeFrost FishRaw FlametalNew Flax Flint FreezeGland FrostCore",
        "items 100 Frostwood FrozenFuel FrozenKingDrop GiantBloodSack Gold Grausten GreydwarfEye Guck HardAntler HareMeat Honey",
        "items 100 Ice JuteBlue JuteRed Kale KaleSeeds Lantern LeatherScraps Leatherstraps LinenThread Lingonberry LoxMeat",
        "items 100 LoxPelt Mandible MechanicalSpring MoleClaws MoltenCore MooseHide MooseMeat MooseSinew MorgenHeart",
        "items 100 MorgenSinew Mushroom MushroomJotunPuffs MushroomMagecap MushroomSmokePuff MushroomYellow NeckTail Needle",
        "items 100 NornThread Oat OatFlour OatSeeds Obsidian Onion OnionSeeds Ooze OozeMork PineCone Poteitr PoteitrSeeds",
        "items 100 ProustitePowder QueenBee QueenDrop Raspberry RawMeat Resin Root RoundLog RoyalJelly Sap ScaleHide",
        "items 100 SealBlubber SealHide SerpentMeat SerpentScale SharpeningStone ShieldCore Silver Snowball Softtissue Stone",
        "items 100 SulfurStone SurtlingCore Tar Thistle Tin TrollHide TrophyAbomination TrophyAsksvin TrophyBarka TrophyBjorn",
        "items 100 TrophyBjornUndead TrophyBlob TrophyBlob_Frost TrophyBlob_Lava TrophyBlob_Morkhalla TrophyBoar",
        "items 100 TrophyBonemawSerpent TrophyCharredArcher TrophyCharredMage TrophyCharredMelee TrophyCultist",
        "items 100 TrophyDeathsquito TrophyDeer TrophyDraugr TrophyDraugrElite TrophyDvergr TrophyElaking TrophyFallenValkyrie",
        "items 100 TrophyFenring TrophyFrostTroll TrophyGhost TrophyGjall TrophyGoblin TrophyGoblinBrute TrophyGoblinShaman",
        "items 100 TrophyGreydwarf TrophyGreydwarfBrute TrophyGreydwarfShaman TrophyGrowth TrophyHare TrophyHatchling",
        "items 100 TrophyJotunWarrior TrophyJotunWitch TrophyKvastur TrophyLeech TrophyLox TrophyMole TrophyMoose TrophyMorgen",
        "items 100 TrophyNeck TrophySGolem TrophySeal TrophySeeker TrophySeekerBrute TrophySerpent TrophySkeleton",
        "items 100 TrophySkeletonPoison TrophySurtling TrophyTick TrophyUlv TrophyVolture TrophyWolf TrophyWraith TrophyWrithan",
        "items 100 Turnip TurnipSeeds UndeadBjornRibcage Vineberry Voidplasm VoltureEgg VoltureMeat Wishbone Wisp WolfClaw",
        "items 100 WolfFang WolfHairBundle WolfMeat WolfPelt Wood WrithanRoots YagluthDrop YggdrasilWood",
        "food 100 LoxPie BloodPudding FishWraps MeadHealthMedium MeadStaminaMedium HoneyGlazedChicken MisthareSupreme",
        "food 100 MeatPlatter FishAndBread MushroomOmelette Salad SeekerAspic YggdrasilPorridge MagicallyStuffedShroom",
        "food 100 PiquantPie RoastedCrustPie MarinatedGreens SealSoup MooseKebab Pancakes OatmealLingonberryJam FishSoup",
        "food 100 OvenPancake MeadHealthMajor MeadEitrMinor MeadHealthLingering MeadStaminaLingering MeadEitrLingering",
        "lightning 10 AxeBerzerkrLightning BowAshlandsStorm CrossbowRipperLightning MaceEldnerLightning StaffLightning",
        "lightning 10 SwordNiedhoggLightning THSwordSlayerLightning",
        "armor ArmorIronChest",
        "chest piece_chest", "chest piece_chest_grausten", "piece StatueEvil", "piece portal_wood", "piece stone_wall_4x2", "piece piece_groundtorch_blue",
        "prop piece_brazierfloor01 1 1 1", "prop Rock_7 4 3 4",
        "prop wood_roof_45 2 2 2 -1,0,-1 1,0,-1 -1,2,1 1,2,1",
        "prop stone_wall_2x1 2 1 1 -1,0,-0.5 1,0,-0.5 -1,0,0.5 1,0,0.5 -1,1,-0.5 1,1,-0.5 -1,1,0.5 1,1,0.5",
        "prop stone_floor_2x2 2 1 2 -1,1,-1 1,1,-1 -1,1,1 1,1,1", "prop wood_pole2 0.2 2 0.2 0,0,0 0,2,0", "prop blackmarble_head_big02 2 2 2",
        "natural Bush01_heath 2 1.5 2", "natural FirTree 4 14 4", "natural PineTree 5 18 5", "natural FirTree_oldLog 1 1 8",
        "natural Rock_3 3 2 3", "natural Rock_4 4 3 4", "natural highstone 4 10 4", "natural SwampTree2_log 1.5 1.5 10",
        // floors 2-14, 16-20
        "natural Bush01 2 1.5 2", "natural SwampTree1 4 14 4", "natural SwampTree2 4 14 4",
        "prop woodwall 2 2 0.18 -1,0,0 1,0,0 -1,2,0 1,2,0", "prop wood_floor 2 0.2 2", "natural Pickable_MountainCaveCrystal 1 1.5 1", "zone Zone",
        "npc Haldor", "npc Hildir", "model odin Odin", "model Hugin Raven", "model Valkyrie Valkyrie",
        "asset MountainKit_int_floor_2x2 947ed4e5788c48d489cd85a2ab2ec3f5 2 0.5 2", "asset MountainKit_int_wall_4x4 743ef4c4e31e8de4098c5295aea7ac6f",
        "asset stone_wall_2x1 30d8ded92eca649c4b4428f26371a4f2", "asset Rock_4 1f4f8415c2ce74b109fd444ce9bc571b",
        "asset Bush01 dbaa58657db866140b989ca4a0fc01c2", "asset FirTree 2df9e7c6781b0445d80ec9b77abcaac7",
        "asset SwampTree2 493d9250796534ef1bde7b83c5b89645", "asset instanced_swamp_grass 9ae8c2c3c3aea40da805a1789d66705b",
        "asset instanced_swamp_ormbunke c4e4bc20650af483c8466f36ef6b1ddd", "asset instanced_meadows_grass bbfe65a2578914f908dbcf4cabe8f40f",
        "asset instanced_meadows_grass_short add19f016d42f432b947dc85bced4290", "asset instanced_forest_groundcover_snow bafb8632bb40e214a8ea8ddd2816e882",
        "asset SnowFirTree_small 448832aecb830884c977d2295beee5f1", "asset caverock_curvedrock af884e287e72932408253b6e0d145917 round",
        "asset caverock_curvedwallbig 425d10da7d40cc4498fa695eb3e9e429", "asset caverock_floorbig 4e7e148c113af754d995ff7f3a36df04",
        "asset caverock_floorsmall dab67317e44e1c246b0bfc9f51582d77", "asset caverock_pillar 747736bf0bf282b42b433d50804a12d1",
        "asset caverock_stalagmite 562542d4063fbdf459f2ff515fec3798", "asset caverock_stalagtite b8f71307c76921d47820d3b06dafcd1d",
        "asset caverock_rockbun bef271839ce739f4dbbefb8281a0fc1d round", "asset HoleRock_small1 2a03fc3cfbef8b2ccbb62a5c06b95ac9",
        "asset crypt_skeleton_laying 0f23c459f3365624cb1138b89b8d4caf", "asset crypt_hangingchain 51285f66a4a7cc2468da281ec10bbc98",
        "asset crypt_hangingskeleton b3a8cef269fba498ca8198a89d268e86", "asset Morkhalla_Statue_base 2586c2e32bce363e9a48da184558aac0",
        "asset Morkhalla_StatuePieceFace 5152882fb3f38b943854849ab7a08eed", "asset Morkhalla_StonePillar 2fc16b297a13e4c878e4817b93798e2b",
        "asset Morkhalla_Rubble_mix 27b06c09e85db478faa314dc43e5c50a", "asset Morkhalla_Rubble2 50b82d9bd1f75384197915520e418b2a",
        "asset Morkhalla_Wall_broken_center 87ef072b5c69178fdb07b558c0b973cc", "asset Morkhalla_StonePillarSupport 9e104357843f98044a010cbf67cdc677",
        "asset Morkhalla_StonePillar_broken_bottom a5ccf0f04114e0bd5ad2c6045d275342", "asset stone_stair 5f9dc6ce6dfb04c40914c6c85fd75c8a",
        "asset MountainKit_brazier f2527ee7bf37763469fbe2a988ef4b72", "asset CastleKit_brazier d080655966ef74c46a452e1c697784ad",
        "asset forge 5983ba8568237480f9c931dac464dc0e", "asset forge_ext1 35648e76441d44d9fa3219d1783cdc27", "asset forge_ext2 3a599566e5b9b4a529c5afddbdaac6db",
        "asset forge_ext3 9aeb8a925b5644b3292e362f73eab508", "asset forge_ext4 9b504c4f3e5b54e70ab355fe864ef492", "asset forge_ext5 0d6f7df90e3df481abea89f337113de9",
        "asset blackforge b54ead43818db1b4ba019f9ad1211e90", "asset Hammer 461103794f2a242d2bbc1802f8deae58", "asset PickaxeIron 9dc3d90da8961493395db064a71c27ab",
        "asset stone_arch 525ee4d5e79044161bfa09463eb9e008", "asset stonewall c6c7f21cb32fc40f1bf0a3abe137ab5f",
        "asset ForceField a5b9ec06e50ce46ee815658f83785f89 field",
        "asset piece_walltorch 778da688a38474f53ac49b87e1169858", "asset piece_brazierceiling01 9868abb743f0ae142b322b302b3dfd4c",
        "asset fire_pit_iron ba64841fbb6c42f19ab51d0c862a1afa", "asset piece_groundtorch_blue 4a7b8bb81be70f076b226ffa8672d5ab",
        // the quest's native sources, their sizes as the quest's reviewed dimensions
        "asset Cart bd7ced1e1b7b94e7f8c59a0d7008a1d4 2.05301 1.16907 3.2671", "asset barrell_static c054ab3f7d34ace46b3af6b52d7f319c 0.8398 1.10009 0.85275",
        "asset forge_ext6 dc7235b5d46ac40bb8230472b6257e2e 2.5 0.93657 0.41236", "asset piece_chest_wood c98a482d15e7f4fada0909282da3747a 1.64471 0.78696 0.75422",
        "asset piece_workbench 8aa8f18747bb24033bac6d43da077cc7 3.05114 1.84736 1.33061", "asset stone_floor_2x2 1064a57c1d3ae4c90a65adc981ea3b2a",
        "asset wood_beam 113cd5ffbf7cdaf42be33bfc1e0845e4 2 0.4 0.4", "asset wood_beam_26 b0a95388438d84e56b54d6e4e3761e60 2.2614 1.51443 0.4",
        "asset wood_beam_45 aa897656e8ed44ccb8ed1198ec9b321b 2.40798 2.40798 0.4", "asset wood_pole 7637dd4b012264b1bb317770a07f8692 0.4 1 0.4",
        "asset wood_pole_log_4 c4c24451e194e4834b7a2604b52704da 0.52901 4.43619 0.5507", "asset wood_roof 43698603b9a234f5987f762e1d1039b1 2.215893 1.613205 2.955649",
        "asset wood_roof_top 78f639c5704e94d598947881e1248499 2.209376 0.981125 2.873837",
        "material Curvedrock_mat c97d02abb40f3f647b375d30047487ae", "material Pillar_mat 9cf94977b7a8cd74d918cd3003484e6e",
        "material water_surface 0dc2c0d4d016f4335a32e1b95288bf27",
        "fx staff_skeleton_projectile Alpha Blended", "fx fx_DvergerMage_Mistile_die Additive",
        "stone StartTemple BossStone_Eikthyr 12 0", "stone StartTemple BossStone_TheElder 3.7 11.4", "stone StartTemple BossStone_Bonemass -9.7 7.1",
        "stone StartTemple BossStone_DragonQueen -9.7 -7.1", "stone StartTemple BossStone_Yagluth 3.7 -11.4",
    };

    private const float Health = 100f;
    private static GameObject _holder;
    private static readonly Dictionary<string, GameObject> Prefabs = new Dictionary<string, GameObject>(StringComparer.Ordinal);

    /// <summary>The game's scene prefabs (the loose on-demand assets aside), for ZNetScene.</summary>
    internal static IEnumerable<GameObject> ScenePrefabs() { Build(); foreach (GameObject p in Prefabs.Values) if (p.GetComponent<ZNetView>() != null) yield return p; }

    /// <summary>A location of that name (its boss stones), or null, for the world to place.</summary>
    internal static GameObject Location(string name) { Build(); return Prefabs.TryGetValue(name, out GameObject p) ? p : null; }

    /// <summary>The item prefabs (those with an ItemDrop), for ObjectDB.</summary>
    internal static IEnumerable<GameObject> Items() { Build(); foreach (GameObject p in Prefabs.Values) if (p.GetComponent<ItemDrop>() != null) yield return p; }

    private static void Build()
    {
        if (_holder != null) return;
        _holder = new GameObject("GameContent");
        _holder.SetActive(false);
        // Weapons and items first, so the creatures that carry them find them.
        foreach (string kind in new[] { "weapon", "weapons", "lightning", "items", "food", "armor", "piece", "prop", "natural", "chest", "npc", "model", "asset", "material", "fx", "stone", "zone", "creature", "player", "grave", "boss" })
            foreach (string row in Rows)
            {
                string[] v = row.Split(' ');
                if (v[0] != kind) continue;
                if (kind is "weapons" or "lightning" or "items" or "food")
                    for (int i = 2; i < v.Length; i++) Prefabs[v[i]] = Add(new[] { kind, v[i], v[1] });
                else if (Add(v) is GameObject go) Prefabs[v[1]] = go;
            }
    }

    private static float F(string text) => float.Parse(text, CultureInfo.InvariantCulture);

    private static GameObject New(string name, bool net = true)
    {
        var go = new GameObject(name);
        go.transform.SetParent(_holder.transform, false);
        if (net) go.AddComponent<ZNetView>();
        return go;
    }

    private static GameObject Add(string[] v)
    {
        string name = v[1];
        switch (v[0])
        {
            case "weapon":
            case "weapons":
            case "lightning":
            {
                GameObject go = Item(name, ItemDrop.ItemData.ItemType.OneHandedWeapon, 1);
                var shared = go.GetComponent<ItemDrop>().m_itemData.m_shared;
                if (v[0] == "lightning") shared.m_damages.m_lightning = F(v[2]);
                else shared.m_damages.m_slash = F(v[2]);
                shared.m_attack.m_attackAnimation = name;
                shared.m_icons = new[] { Sprite.Create(new Texture2D(64, 64, TextureFormat.RGBA32, false), new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f)) }; // a blank icon, as the player's images take only weapons with one
                if (v.Length > 3)
                {
                    if (!Prefabs.TryGetValue(v[3], out GameObject projectile))
                    {
                        Prefabs[v[3]] = projectile = New(v[3]);
                        projectile.AddComponent<Projectile>();
                    }
                    shared.m_attack.m_attackType = Attack.AttackType.Projectile;
                    shared.m_attack.m_attackProjectile = projectile;
                }
                return go;
            }
            case "items": return Item(name, ItemDrop.ItemData.ItemType.Material, int.Parse(v[2], CultureInfo.InvariantCulture));
            case "food": return Item(name, ItemDrop.ItemData.ItemType.Consumable, int.Parse(v[2], CultureInfo.InvariantCulture));
            case "armor": return Item(name, ItemDrop.ItemData.ItemType.Chest, 1);
            case "piece":
            case "chest":
            {
                GameObject go = New(name);
                go.AddComponent<Piece>();
                if (v[0] == "chest") { go.AddComponent<Container>().m_width = 4; go.AddComponent<BoxCollider>().center = Vector3.up * 0.5f; } // a 1 m box, four columns as the Allfather's tribute lays out
                return go;
            }
            case "prop":
            case "natural":
            {
                GameObject go = New(name);
                if (v[0] == "prop") go.AddComponent<Piece>();
                var size = new Vector3(F(v[2]), F(v[3]), F(v[4]));
                AddBox(go, name, Vector3.up * (size.y * 0.5f), size).sharedMaterial = Material(name, "Custom/Piece");
                for (int i = 5; i < v.Length; i++)
                {
                    string[] p = v[i].Split(',');
                    var snap = new GameObject("_snappoint") { tag = "snappoint" };
                    snap.transform.SetParent(go.transform, false);
                    snap.transform.localPosition = new Vector3(F(p[0]), F(p[1]), F(p[2]));
                }
                return go;
            }
            case "npc":
            {
                GameObject go = New(name);
                go.AddComponent<CapsuleCollider>();
                go.AddComponent<Trader>();
                var visual = new GameObject("Visual");
                visual.transform.SetParent(go.transform, false);
                visual.AddComponent<MeshFilter>().sharedMesh = BoxMesh(name, Vector3.up, new Vector3(1f, 2f, 1f));
                visual.AddComponent<MeshRenderer>();
                return go;
            }
            case "model":
            {
                GameObject go = New(name);
                go.AddComponent(Type.GetType(v[2]));
                return go;
            }
            case "asset":
            {
                GameObject go = Prefabs.TryGetValue(name, out GameObject piece) ? piece : New(name, false);
                Vector3 size = v.Length > 5 ? new Vector3(F(v[3]), F(v[4]), F(v[5])) : Vector3.one;
                if (name.StartsWith("instanced_", StringComparison.Ordinal)) go.AddComponent<InstanceRenderer>().m_mesh = BoxMesh(name, Vector3.zero, size); // ground cover
                else if (v[v.Length - 1] == "round")
                {
                    go.AddComponent<MeshCollider>().sharedMesh = go.AddComponent<MeshFilter>().sharedMesh = BallMesh(name);
                    go.AddComponent<MeshRenderer>().sharedMaterial = Material(name, "Custom/Piece");
                }
                else if (v[v.Length - 1] == "field")
                {
                    go.AddComponent<MeshFilter>().sharedMesh = BallMesh("Sphere", 10, 56);
                    Material field = go.AddComponent<MeshRenderer>().sharedMaterial = Material(name, "Custom/Distortion", "_Color", "_NormalTex", "_WaveVel", "_RefractionIntensity");
                    field.SetTexture("_NormalTex", new Texture2D(64, 64, TextureFormat.RGBA32, false) { name = "wave-normal_low" });
                }
                else if (go.GetComponent<MeshFilter>() == null) AddBox(go, name, Vector3.zero, size).sharedMaterial = Material(name, "Custom/Piece");
                return (GameObject)(Runtime.s_assets[Id(v[2])] = go);
            }
            case "material": Runtime.s_assets[Id(v[2])] = Material(name, "Custom/StaticRock"); return null;
            case "fx":
            {
                GameObject go = New(name);
                go.AddComponent<ParticleSystemRenderer>().sharedMaterial = Material(name, "Legacy Shaders/Particles/" + string.Join(" ", v, 2, v.Length - 2), "_MainTex", "_TintColor");
                return go;
            }
            case "stone":
            {
                if (!Prefabs.TryGetValue(name, out GameObject location)) location = New(name, false);
                var stone = new GameObject(v[2]);
                stone.transform.SetParent(location.transform, false);
                stone.transform.localPosition = new Vector3(F(v[3]), 0f, F(v[4]));
                stone.AddComponent<BossStone>().m_mesh = AddBox(stone, v[2], Vector3.up * 1.5f, new Vector3(2f, 3f, 2f));
                return location;
            }
            case "zone":
            {
                GameObject go = New(name, false), water = New("WaterVolume", false);
                water.transform.SetParent(go.transform, false);
                var surface = water.AddComponent<MeshRenderer>();
                surface.sharedMaterial = Material("water_surface", "Custom/Water");
                water.AddComponent<WaterVolume>().m_waterSurface = surface;
                return go;
            }
            case "grave":
            {
                GameObject go = New(name);
                go.AddComponent<TombStone>(); // what the player uses there, before its container
                var grave = go.AddComponent<Container>();
                grave.m_width = 8;
                grave.m_height = 4;
                Prefabs[v[2]].GetComponent<Player>().m_tombstone = go;
                return go;
            }
            case "boss":
            {
                var boss = Prefabs[name].GetComponent<Character>();
                boss.m_boss = true;
                boss.m_defeatSetGlobalKey = v[2];
                return Prefabs[name];
            }
            default: return Creature(v);
        }
    }

    // A plain box of that size about centre: its mesh (two corners), a solid box and a renderer, which it returns.
    private static MeshRenderer AddBox(GameObject go, string name, Vector3 centre, Vector3 size)
    {
        go.AddComponent<MeshFilter>().sharedMesh = BoxMesh(name, centre, size);
        var box = go.AddComponent<BoxCollider>();
        box.center = centre;
        box.size = size;
        return go.AddComponent<MeshRenderer>();
    }

    // A ball of 1 m about the origin, of that many bands and sides (one vertex at each pole, a seam of two).
    private static Mesh BallMesh(string name, int bands = 6, int sides = 8)
    {
        var vertices = new List<Vector3>();
        var triangles = new List<int>();
        int I(int band, int side) => band == 0 ? 0 : 1 + (Math.Min(band, bands - 1) - 1) * (sides + 1) + (band == bands ? sides + 1 : side);
        for (int band = 0; band <= bands; band++)
            for (int side = 0; side <= sides; side++)
            {
                float a = Mathf.PI * band / bands, b = 2f * Mathf.PI * side / sides;
                if (side == 0 || (band > 0 && band < bands)) vertices.Add(new Vector3(Mathf.Sin(a) * Mathf.Cos(b), Mathf.Cos(a), Mathf.Sin(a) * Mathf.Sin(b)) * 0.5f);
                if (band == bands || side == sides) continue;
                if (band > 0) triangles.AddRange(new[] { I(band, side), I(band + 1, side), I(band, side + 1) });
                if (band < bands - 1) triangles.AddRange(new[] { I(band, side + 1), I(band + 1, side), I(band + 1, side + 1) });
            }
        return new Mesh { name = name, vertices = vertices.ToArray(), triangles = triangles.ToArray() };
    }

    private static Mesh BoxMesh(string name, Vector3 centre, Vector3 size)
    {
        var mesh = new Mesh { name = name, vertices = new[] { centre - size * 0.5f, centre + size * 0.5f } };
        mesh.RecalculateBounds();
        return mesh;
    }

    // A material of the game's shader of that name, with the properties its shader has.
    private static Material Material(string name, string shader, params string[] properties)
    {
        var material = new Material(Shader.Find(shader)) { name = name, mainTexture = Texture2D.whiteTexture };
        foreach (string property in properties) if (!material.HasProperty(property)) material.SetFloat(property, 0f);
        return material;
    }

    private static AssetID Id(string text) { AssetID.TryParse(text, out AssetID id); return id; }

    private static GameObject Item(string name, ItemDrop.ItemData.ItemType type, int stack)
    {
        GameObject go = New(name);
        var drop = go.AddComponent<ItemDrop>();
        drop.m_itemData.m_shared.m_name = name;
        drop.m_itemData.m_shared.m_itemType = type;
        drop.m_itemData.m_shared.m_maxStackSize = stack;
        drop.m_itemData.m_dropPrefab = go;
        return go;
    }

    // A body as the game's creatures have: net view, physics, capsule, humanoid with its eye and animated visual,
    // AI, drops and sync; the player has its equipment view (a player's, with its visual as its one body model) and controller instead of the AI and drops.
    private static GameObject Creature(string[] v)
    {
        string name = v[1];
        bool player = v[0] == "player";
        GameObject go = New(name);
        go.layer = LayerMask.NameToLayer("character");
        go.AddComponent<Rigidbody>();
        var capsule = go.AddComponent<CapsuleCollider>();
        capsule.radius = F(v[2]);
        capsule.height = F(v[3]);
        capsule.center = new Vector3(0f, capsule.height * 0.5f, 0f);
        Humanoid body = player ? go.AddComponent<Player>() : go.AddComponent<Humanoid>();
        body.m_name = name;
        body.m_health = Health;
        body.m_faction = player ? Character.Faction.Players : Character.Faction.ForestMonsters;
        var eye = new GameObject("EyePos").transform;
        eye.SetParent(go.transform, false);
        eye.localPosition = new Vector3(0f, capsule.height * 0.9f, 0f);
        body.m_eye = eye;
        var visual = new GameObject("Visual");
        visual.transform.SetParent(go.transform, false);
        visual.AddComponent<Animator>();
        visual.AddComponent<SkinnedMeshRenderer>().sharedMaterial = Material(name, "Custom/Creature", "_MainTex", "_Color", "_BumpMap", "_MetallicGlossMap", "_UseGlossmap", "_EmissionMap", "_EmissionColor");
        var weapons = new List<GameObject>();
        for (int i = 4; i < v.Length; i++) weapons.Add(Prefabs[v[i]]);
        if (player) body.m_unarmedWeapon = weapons[0].GetComponent<ItemDrop>();
        else if (weapons.Count == 0) body.m_defaultItems = new[] { Prefabs["SwordIron"] };
        else body.m_randomWeapon = weapons.ToArray();
        if (player) { var look = go.AddComponent<VisEquipment>(); look.m_isPlayer = true; look.m_models = new[] { visual }; go.AddComponent<PlayerController>(); }
        else { go.AddComponent<MonsterAI>(); go.AddComponent<CharacterDrop>(); }
        go.AddComponent<ZSyncTransform>();
        go.AddComponent<ZSyncAnimation>();
        return go;
    }
}
