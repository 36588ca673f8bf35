/*
 * Binds every Beyond option to a BepInEx configuration file, carries values over from retired
 * keys, and applies one-time default-price and scaling migrations. The constructor does all
 * binding through a single SettingsLayout, which is disposed when the constructor ends. Balance
 * cleanup is opened right after the developer balance toggle is read and closed only after the
 * last bind, so every entry lies inside that span. Each migration is guarded by an integer marker
 * under the "Migration" section, so it runs once per configuration file and only rewrites values
 * that still equal a specific number. The Snapshot methods copy the current entry values into
 * scaling, shop-price and floor-rule objects, so later edits to an entry don't alter a snapshot
 * already taken.
 */
namespace Beyond.Plugin;

using BepInEx.Configuration;
using Beyond.Core;
using Beyond.Plugin.Integration;
using System;
using System.Linq;
using UnityEngine;

/// <summary>
/// Holds the bound entries and builds snapshots from them; all setup happens in the constructor, so
/// every property is non-null once construction finishes.
/// </summary>
internal sealed class BeyondSettings
{
    /// <summary>
    /// One slot per floor index 0 through 20, where 0 is the Trial section and 1-20 are the
    /// numbered floor sections; filled by the loop over i = 0..20, so the snapshot methods must
    /// pass floor values in that range.
    /// </summary>
    private readonly ConfigEntry<float>[] _floorHealth = new ConfigEntry<float>[21];
    private readonly ConfigEntry<float>[] _floorDamage = new ConfigEntry<float>[21];
    /// <summary>
    /// Indexed by each offer's PriceIndex rather than by list order, so every PriceIndex must be
    /// unique and below ExtendedOffers.Count, or a slot is overwritten or left null and the later
    /// loops and SnapshotShop fail on it.
    /// </summary>
    private readonly ConfigEntry<int>[] _offerPrices = new ConfigEntry<int>[ShopCatalogue.ExtendedOffers.Count];
    /// <summary>
    /// Filled by BossPriceIndex; the same uniqueness and range rule applies as for the extended
    /// offers.
    /// </summary>
    private readonly ConfigEntry<int>[] _bossOfferPrices = new ConfigEntry<int>[ShopCatalogue.BossOffers.Count];
    /// <summary>
    /// Filled by TrophyPriceIndex with the same rule; the order here becomes the order of
    /// trophyPrices in SnapshotShop.
    /// </summary>
    private readonly ConfigEntry<int>[] _trophyPrices = new ConfigEntry<int>[ShopCatalogue.TrophyOffers.Count];
    public BeyondSettings(ConfigFile config)
    {
        // Disposed at the end of the constructor, after CompleteBalanceCleanup has run on the last
        // line.
        using var layout = new SettingsLayout(config, BeyondDataPaths.ConfigBackups);
        EnemyBalanceLogging = layout.Bind("00 - Developer", "EnemyBalanceLogging", false, "Record local Beyond enemy damage attempts, health/shield changes, enemy stats and observed kill times for balance work. Client preference; no server upload. Bounded external diagnostic files (16 MiB total), separate from saves. Restart Valheim after changing. Disabled by default.");
        // Read immediately, so its saved value decides how the cleanup opened on the next line
        // treats balance entries for this whole launch.
        ConfigEntry<bool> balanceControls = layout.Bind("00 - Developer", "EnableBalanceControls", false, "Expose developer balance controls in this configuration after restarting Valheim. Existing balance values are retained when hidden. Enable before exporting intentional custom balance to another profile.");
        layout.EnableBalanceCleanup(BeyondDataPaths.RetainedBalance, balanceControls.Value);
        // The returned entry is not kept here; binding only registers the key and its default with
        // the layout.
        layout.Bind("Beyond Global Chat", "Enabled", true, "Automatically join public English Steam chat in Beyond's trader realm, numbered floors or Astral Rifts. Members can see your Steam identity. Messages and mutes stay in memory.");
        layout.Bind("Beyond Global Chat", "Start with chat disabled", false, "Start each game launch with chat disabled without erasing the Enabled preference. Takes effect next game launch; you can enable chat manually for the session.");
        SharedRealmSettings.Retire(layout);
        // The old "UI" key is bound first only so its saved value can seed the new entry's
        // default; with no saved value it falls back to F8.
        ConfigEntry<KeyboardShortcut> migratedMenuShortcut = layout.Bind("UI", "MenuShortcut", new KeyboardShortcut(KeyCode.F8), "Retired shortcut location.");
        // The migrated value only acts as a default, so a shortcut already saved under the new
        // section wins over the old one.
        MenuShortcut = layout.Bind("00 - Interface", "MenuShortcut", migratedMenuShortcut.Value,
            "Local Beyond menu shortcut. Default F8. Inventory can stay open. During a visit the menu shows information only. Suppressed while typing or using other blocking interfaces.");
        // Removed after its value has been read on the bind above; reversing these two steps would
        // lose a saved old shortcut.
        config.Remove(migratedMenuShortcut.Definition);
        // AcceptableValueRange makes BepInEx clamp out-of-range values, so a saved 200 is read as
        // 150 and a saved 20 as 50.
        MinimapSize = layout.Bind("00 - Interface", "MinimapSizePercent", 100,
            new ConfigDescription("Personal compact Beyond minimap size. Applies live from F8 > Settings; screen bounds may cap enlargement. Full overview unchanged.",
                new AcceptableValueRange<int>(50, 150)));
        MinimapOpacity = layout.Bind("00 - Interface", "MinimapOpacityPercent", 100,
            new ConfigDescription("Personal compact Beyond minimap opacity, including symbols and text. 0 hides it; 100 preserves its normal appearance. Applies live from F8 > Settings. Full overview unchanged.",
                new AcceptableValueRange<int>(0, 100)));
        MinimapVisibleSpan = layout.Bind("00 - Interface", "MinimapVisibleSpan", 120.0f,
            new ConfigDescription("Personal compact Beyond minimap visible span in metres. Saved when using map zoom controls and remembered across floors, Rifts and restarts; larger values show more ground. Full overview zoom stays independent.",
                new AcceptableValueRange<float>(60.0f, 480.0f)));
        CustomMusic = layout.Bind("00 - Music", "Enabled", true, "Play optional local Beyond music inside floors, Rifts and the trader island. Missing music falls back to Valheim. Client presentation only.");
        MusicFolder = layout.Bind("00 - Music", "Folder", "", "Absolute local soundtrack folder. Empty uses music beside Beyond.dll. Subfolders: rifts, trader, dungeon, floors/0 through floors/20. MP3, OGG Vorbis or WAV. Rifts/floors share dungeon music unless overridden; pause at least 10 seconds between songs. Trader repeats after 10 seconds. Restart after changing files.");
        MusicVolume = layout.Bind("00 - Music", "VolumePercent", 100,
            new ConfigDescription("Beyond soundtrack volume relative to Valheim's music/master volume. Applies live; 0 mutes Beyond music.",
                new AcceptableValueRange<int>(0, 100)));
        // One shared attribute object marks every entry that receives it as admin-only for the
        // configuration manager UI; client-side interface, music and chat options are bound
        // without it.
        var admin = new ConfigurationManagerAttributes { IsAdminOnly = true };
        Difficulty = layout.Bind("00 - General", "Difficulty", BeyondDifficultyPreset.Normal,
            new ConfigDescription("Host difficulty for new Beyond runs only. Normal: HP x1 / damage x1; Hard: x1.5 / x1.25; Hell: x2 / x1.5; BEYOND: x3 / x2. Change in F8 > Settings or config. Existing runs and world creatures retain their stats. Saved automatically.", null, admin));
        OnlySellDiscoveredItems = layout.Bind("00 - General", "OnlySellDiscoveredItems", false,
            new ConfigDescription("Host setting: only sell items this character has previously obtained, using Valheim's existing character discovery. Crafted items, gifts and other worlds count. Existing floor, boss and quest requirements still apply. Applies live to new Beyond trader, anvil and rune purchases; authorized purchases still finish. Default false.",
                null, admin));
        NetworkBudgetEnabled = layout.Bind("07 - Network", "Enabled", true,
            "Use Beyond's bounded Steam send budget on this server, host or client. Yields to Network, Valheim Plus and VBNetTweaks. Steam only; crossplay unchanged. Restart after changes.");
        NetworkSendRateKiB = layout.Bind("07 - Network", "SendRateKiB", 512,
            new ConfigDescription("Fixed Steam send budget per outgoing connection in KiB/s. Default 512 (about 4.2 Mbit/s per connection); total host upload grows with remote players. Use 150 for native rates or lower this if latency rises. Does not change world-update scheduling or create upload capacity. Restart after changes.", new AcceptableValueRange<int>(150, 2048)));
        ForceGroundedEnemies = layout.Bind("01 - Dungeons", "ForceGroundedEnemies", false,
            new ConfigDescription("Host setting for newly spawned Beyond enemies. Keeps flying enemies permanently near reachable ground at melee height, preserving attacks. Carrier launch and docking still fly. Existing enemies keep their captured setting. Default false retains periodic low flight.", null, admin));
        RiftShrineChance = layout.Bind("Astral Rifts", "ShrineChance", 0.1f,
            new ConfigDescription("Host chance per new logical Rift room to offer one supported shrine. 0 disables natural shrine rolls; 1 rolls every room. Placement still preserves routes and actor clearance. Captured per run.", new AcceptableValueRange<float>(0f, 1f), admin));
        // Evaluated before the economy entries are bound below, and checks both the current and
        // the older section name, so a price the host actually saved is distinguished from a
        // default that was never written.
        bool savedEntryPrice = layout.HasSaved("02 - Economy", "EntryCoinsPerFloor") ||
            layout.HasSaved("01 - Economy", "EntryCoinsPerFloor");
        bool savedClearPrice = layout.HasSaved("02 - Economy", "ClearCoinsPerFloor") ||
            layout.HasSaved("01 - Economy", "ClearCoinsPerFloor");
        // Marker 0 means the entry-price rewrite below has not run on this file; it is set to 1
        // after the rewrite so later launches skip it.
        ConfigEntry<int> entryMigration = layout.Bind("Migration", "EntryPriceRevision", 0,
            "One-time entry-price reduction. Existing floor entry rates are halved once, rounding up; clear gold loses only the entry discount. Later host edits remain unchanged.");
        // Read by the entry-price block below before it is updated, and only set to 1 later in the
        // azurite block, so both blocks see the value from before this launch.
        ConfigEntry<int> balanceMigration = layout.Bind("Migration", "BalanceEconomyRevision", 0,
            "Internal BAL01 default-price migration. Only former default amounts change; other custom values and existing quotes remain exact.");
        EntryCoinsPerFloor = layout.Bind("01 - Economy", "EntryCoinsPerFloor", 50,
            new ConfigDescription("Numbered floor entry = floor number times this amount (default 50). Bank first plus carried shortfall. Only opener pays; friends enter free.", new AcceptableValueRange<int>(1, 50000), admin));
        ClearCoinsPerFloor = layout.Bind("01 - Economy", "ClearCoinsPerFloor", 100,
            new ConfigDescription("Numbered gross clear reward = floor number times this amount (default 100, including the 50 entry return). Payer keeps this gross amount; other eligible teammates receive its profit after the actual entry cost. Downed teammates count. Trial defaults to 200 each.", new AcceptableValueRange<int>(0, 50000), admin));
        // Runs once per file; the old rates are captured before EntryCoinsPerFloor is rewritten,
        // because ClearRate needs the entry rate from before the change.
        if (entryMigration.Value < 1)
        {
            // An unsaved entry rate is treated as 100 and an unsaved clear rate as 150, instead of
            // the current defaults of 50 and 100.
            int oldEntry = savedEntryPrice ? EntryCoinsPerFloor.Value : 100;
            int oldClear = savedClearPrice ? ClearCoinsPerFloor.Value : 150;
            // While the balance marker is still 0, a clear rate of exactly 300 is treated as 150
            // before computing the new clear rate; for example, a saved clear of 300 becomes an
            // old clear of 150 here.
            if (balanceMigration.Value < 1 && oldClear == 300) { oldClear = 150; }
            // Only called when at least one price was really saved, so a fresh file with two
            // unsaved defaults skips it.
            if (savedEntryPrice || savedClearPrice) { layout.PreserveEntryPriceMigration(); }
            // The saved flag and the current marker value are passed on, so EntryPriceRules
            // decides whether an unsaved default is changed at all.
            EntryCoinsPerFloor.Value = EntryPriceRules.MigrateFloorRate(EntryCoinsPerFloor.Value, savedEntryPrice, entryMigration.Value);
            if (savedEntryPrice || savedClearPrice)
            {
                // The clear rate is recomputed from the captured old clear, old entry and new
                // entry only when a price was saved; otherwise the bound default of 100 stays.
                ClearCoinsPerFloor.Value = EntryPriceRules.ClearRate(oldClear, oldEntry, EntryCoinsPerFloor.Value);
            }
            entryMigration.Value = 1;
        }
        // Floor-category offers go under "Shop.Floor" plus their tab and every other category
        // under "32 - Shop " plus the category name, so the offer's Category decides which section
        // holds the price.
        foreach (var offer in ShopCatalogue.ExtendedOffers)
        {
            _offerPrices[offer.PriceIndex] = layout.Bind(offer.Category == ShopCategory.Floor
                    ? "Shop.Floor" + offer.ConfigTab
                    : "32 - Shop " + offer.Category, offer.PriceSetting, offer.DefaultPrice,
                new ConfigDescription("Coin price for " + offer.Quantity + " " + offer.DisplayName + ". Captured at run start.", new AcceptableValueRange<int>(1, 1000000), admin));
        }
        // Boss offers share the floor tab sections with extended offers and use Request plus
        // "Price" as their key, so a Request equal to another offer's PriceSetting prefix in the
        // same tab would collide.
        foreach (var offer in ShopCatalogue.BossOffers)
        {
            _bossOfferPrices[offer.BossPriceIndex] = layout.Bind("Shop.Floor" + offer.ConfigTab,
                offer.Request + "Price", offer.DefaultPrice,
                new ConfigDescription("Coin price for " + offer.Quantity + " " + offer.DisplayName + ". Requires the buyer's native boss credit. Captured in new run/refuge quotes; does not change old quotes.", new AcceptableValueRange<int>(1, 1000000), admin));
        }
        // Every trophy shares one section, keyed by prefab name plus "Price", so prefab names must
        // be distinct.
        foreach (var offer in ShopCatalogue.TrophyOffers)
        {
            _trophyPrices[offer.TrophyPriceIndex] = layout.Bind("33 - Shop Trophies", offer.Prefab + "Price", offer.DefaultPrice,
                new ConfigDescription("Coin price for one " + offer.DisplayName + ". Requires this character's matching biome-boss credit. New visits only.", new AcceptableValueRange<int>(1, 1000000), admin));
        }
        // Growth starts at this floor for both health and damage; the range allows 0 to 1000, so
        // values above 20 mean no numbered floor gets extra growth.
        ScalingStartFloor = layout.Bind("Scaling", "StartFloor", 16,
            new ConfigDescription("First floor receiving extra compounded growth above the biome baseline. Default16 keeps Floors1-15 at their native biome strength plus50% health/20% damage; Trial unchanged.", new AcceptableValueRange<int>(0,1000), admin));
        ConfigEntry<int> scalingMigration = layout.Bind("Migration", "ScalingRevision", 0, "Internal default migration; leave unchanged.");
        // Only a start floor of exactly 10 is rewritten; any other value, including 1, is kept.
        if (scalingMigration.Value<1) { if(ScalingStartFloor.Value==10) ScalingStartFloor.Value=1; scalingMigration.Value=1; }
        ConfigEntry<int> balanceCombatMigration = layout.Bind("Migration", "BalanceCombat093", 0, "One-time migration of the old default growth start; custom settings are preserved.");
        // Runs after the previous marker, so on a file with both markers at 0 a start floor of 10
        // becomes 1 here and then 16, while a host value such as 5 is left alone.
        if (balanceCombatMigration.Value<1) { if(ScalingStartFloor.Value==1) ScalingStartFloor.Value=16; balanceCombatMigration.Value=1; }
        // Clamped to 1 through 5 and applied in SnapshotScaling only to the named-target factor,
        // not to the normal health factor.
        NamedHealthBonusEffect = layout.Bind("Scaling", "NamedHealthBonusEffect", 2f, new ConfigDescription("Multiply only the added health-growth bonus for required named targets.2 means normal+21% becomes named+42%; authored base health/stars/rarity and per-floor overrides remain separate. Captured at run start.", new AcceptableValueRange<float>(1f, 5f), admin));
        HealthGrowth = layout.Bind("Scaling", "HealthGrowthPerFloor", 0.10f,
            new ConfigDescription("Additional compounded health growth per floor from StartFloor. 0.10 means 10%; final factors clamp to 0.01..100.", new AcceptableValueRange<float>(0f,1f),admin));
        DamageGrowth = layout.Bind("Scaling", "DamageGrowthPerFloor", 0f, new ConfigDescription("Separate compounded damage growth above the biome baseline and20% Beyond damage bonus. Default0 adds no extra per-floor growth.", new AcceptableValueRange<float>(0f,1f),admin));
        // Inclusive upper bound gives 21 iterations, matching the 21-slot arrays; i = 0 binds the
        // Trial section, the rest bind "Floor1" to "Floor20".
        for (int i=0;i<=20;i++)
        {
            string section=i==0?"Trial":"Floor"+i;
            // Clamped to 0.1 through 10; SnapshotScaling passes this value into both the normal
            // and the named health factor.
            _floorHealth[i] = layout.Bind(section,"HealthMultiplier",1f,new ConfigDescription("Additional health multiplier for this floor; combines once with Scaling growth and PoV difficulty. Captured at run start.",new AcceptableValueRange<float>(0.1f,10f),admin));
            _floorDamage[i] = layout.Bind(section,"DamageMultiplier",1f,new ConfigDescription("Additional damage multiplier for this floor; default 1. Captured at run start.",new AcceptableValueRange<float>(0.1f,10f),admin));
        }
        AllowNewRuns = layout.Bind("General", "AllowNewRuns", true,
            new ConfigDescription("Enable new Beyond runs. Disable to stop new runs while retaining recovery/exits. Use test saves.", null, admin));
        EntryWindowSeconds = layout.Bind("Trial", "EntryWindowSeconds", 15,
            new ConfigDescription("Host party entry window for Trial, numbered floors, Astral Rifts and quests. Only the entrance closes; accepted transfers retain their bounded arrival wait.", new AcceptableValueRange<int>(1, 120), admin));
        NoDurabilityLoss = layout.Bind("00 - General", "NoDurabilityLoss", true,
            new ConfigDescription("Host setting: prevent further equipment durability loss during an actual Beyond visit, including Astral Rifts and trader refuges. Does not repair existing wear or change equipment outside Beyond.", null, admin));
        LockFloorsBehindBossProgression = layout.Bind("00 - General", "Lock floors behind boss progression", true,
            new ConfigDescription("Host setting: require personal native boss defeats to open or join numbered floors and combat Rifts. False skips only these boss checks; previous-floor completion, Floor 14 for Rifts and earned Rift tiers still apply. Trader stock and native boss-item requirements remain separate.", null, admin));
        SurvivalSeconds = layout.Bind("Trial", "SurvivalSeconds", 100,
            new ConfigDescription("Host survival duration in seconds; captured when an attempt starts.", new AcceptableValueRange<int>(1,3600),admin));
        // Read only by SnapshotTrial; numbered floors take their reward from ClearCoinsPerFloor
        // instead.
        CoinPool = layout.Bind("Trial", "CoinPool", 200,
            new ConfigDescription("Trial clear reward for every eligible participant, including downed teammates. Trial has no entry fee. Design default: 200 each.", new AcceptableValueRange<int>(0,1000000),admin));
        // Each retired per-floor pool is bound only so its definition can be removed straight
        // away; its value is never read.
        for (int floor=1;floor<=20;floor++)
        {
            var obsolete = layout.Bind("Floor"+floor,"CoinPool",300*floor,"Retired by C11 economy.");
            config.Remove(obsolete.Definition);
        }
        ParticipantLimit = layout.Bind("Dungeons", "ParticipantLimit", 8,
            new ConfigDescription("Bound on unique participants in one attempt, including generated Astral Rifts.", new AcceptableValueRange<int>(1,16),admin));
        MaxInstances = layout.Bind("Dungeons", "MaxConcurrentInstances", 4,
            new ConfigDescription("Maximum simultaneous Beyond instances, including shops and pending returns. Fixed support layouts are pooled; hard maximum 4.", new AcceptableValueRange<int>(1,4),admin));
        // Bound first, without the admin attribute, so its saved value can become the default of
        // the per-instance limit below.
        var legacyTrialLimit = layout.Bind("Trial", "MaxLivingEnemies", 50,
            new ConfigDescription("Retired Trial limit, migrated to the per-instance setting.", new AcceptableValueRange<int>(1, 50)));
        // Using the old value as default keeps an existing Trial limit when no per-instance value
        // is saved yet; both are clamped to 1 through 50.
        EnemyLimit = layout.Bind("Dungeons", "MaxLivingEnemiesPerInstance", legacyTrialLimit.Value,
            new ConfigDescription("Living-enemy limit for EACH independent Beyond instance, including boss/adds. No shared population cap. Four instances can total 200 enemies at 50 each. Spawn pacing stays bounded.", new AcceptableValueRange<int>(1, 50), admin));
        var obsoleteEnemyLimit = layout.Bind("Dungeons", "MaxLivingEnemiesTotal", 50, "Retired shared cap; no longer enforced.");
        // Removed after EnemyLimit has read the legacy value; removing it earlier would lose that
        // carried-over limit.
        config.Remove(legacyTrialLimit.Definition);
        config.Remove(obsoleteEnemyLimit.Definition);
        var obsoleteKeyPrice = layout.Bind("Shop", "BeyondEntranceKeyPrice", 100, "Retired item.");
        config.Remove(obsoleteKeyPrice.Definition);
        IronPrice = layout.Bind("Shop", "TrialIronPrice", 300,
            new ConfigDescription("Coin price for 10 iron bars in tab 3. Legacy setting name retained.", new AcceptableValueRange<int>(1, 1000000), admin));
        // Iron goes through three separate markers in order, here, on the next line and in the
        // floor shop block, so on a file where all three are 0 a saved price of 10 becomes 50,
        // then 100, then 300.
        ConfigEntry<int> ironMigration = layout.Bind("Migration", "IronPriceRevision", 0, new ConfigDescription("Internal one-time iron-price migration marker.", null));
        if (ironMigration.Value<1) { if(IronPrice.Value==10) IronPrice.Value=50; ironMigration.Value=1; }
        ConfigEntry<int> ironPacketMigration = layout.Bind("Migration", "IronPacketRevision", 0, new ConfigDescription("Internal one-time migration of the former iron default to packet pricing.", null));
        // Only an exact 50 is rewritten, so a value left at 50 by the step above moves on to 100
        // in the same launch.
        if (ironPacketMigration.Value<1) { if(IronPrice.Value==50) IronPrice.Value=100; ironPacketMigration.Value=1; }
        TinPrice = layout.Bind("Shop", "TinPrice", 10,
            new ConfigDescription("Coin price per tin bar; tab 2 sells packets of 10 at ten times this unit price.", new AcceptableValueRange<int>(1, 1000000), admin));
        CopperPrice = layout.Bind("Shop", "CopperPrice", 10,
            new ConfigDescription("Coin price per copper bar; tab 2 sells packets of 10 at ten times this unit price.", new AcceptableValueRange<int>(1, 1000000), admin));
        BronzePrice = layout.Bind("Shop", "BronzePrice", 30,
            new ConfigDescription("Coin price per bronze bar; tab 2 sells packets of 5 at five times this unit price.", new AcceptableValueRange<int>(1, 1000000), admin));
        SimpleRunePacketPrice = layout.Bind("Shop", "SimpleRunePacketPrice", 200,
            new ConfigDescription("Coin price for a basic rune packet in Trial. Runes tab sells one rune at this price divided by Insight/Guise10, Spark7, Weaving5 or Change4, rounded up. Host-controlled; captured at run start.", new AcceptableValueRange<int>(1,1000000),admin));
        AzuritePrice = layout.Bind("32 - Shop Azurite", "AzuriteDustPrice", 200,new ConfigDescription("Coin price for100 Azurite Dust after Trial. Captured at visit start.",new AcceptableValueRange<int>(1,1000000),admin));
        DivineAzuritePrice = layout.Bind("32 - Shop Azurite", "DivineAzuriteDustPrice", 1500,new ConfigDescription("Coin price for100 Divine Azurite Dust after unlocking Floor15. Captured at visit start.",new AcceptableValueRange<int>(1,1000000),admin));
        CorruptedAzuritePrice = layout.Bind("32 - Shop Azurite", "CorruptedAzuriteDustPrice", 3000,new ConfigDescription("Coin price for100 Corrupted Azurite Dust after clearing Floor20 or unlocking RiftTier2. Captured at visit start.",new AcceptableValueRange<int>(1,1000000),admin));
        // Only an exact 100 becomes 200; the marker is set even when nothing changes, so later
        // edits back to 100 stay.
        ConfigEntry<int> packetMigration = layout.Bind("Migration", "SimpleRunePacketPriceRevision", 0, new ConfigDescription("Internal one-time migration of the former100-coin basic rune default to200.", null));
        if (packetMigration.Value<1) { if(SimpleRunePacketPrice.Value==100) SimpleRunePacketPrice.Value=200; packetMigration.Value=1; }
        // Rewrites the three azurite prices only when they equal the listed amounts, then sets the
        // marker read earlier by the entry-price block.
        if (balanceMigration.Value<1)
        {
            if(AzuritePrice.Value==100) AzuritePrice.Value=200;
            if(DivineAzuritePrice.Value==500) DivineAzuritePrice.Value=1500;
            if(CorruptedAzuritePrice.Value==1000) CorruptedAzuritePrice.Value=3000;
            balanceMigration.Value=1;
        }
        SurtlingCorePrice = layout.Bind("Shop", "SurtlingCorePrice", 100,
            new ConfigDescription("Standard coin price for a packet of 2 Surtling cores in floor tab 2.", new AcceptableValueRange<int>(1,1000000), admin));
        CoreWoodPrice = layout.Bind("Shop", "CoreWoodPrice", 100,
            new ConfigDescription("Coin price for 50 core wood in tab 2.", new AcceptableValueRange<int>(1,1000000), admin));
        FineWoodPrice = layout.Bind("Shop", "FineWoodPrice", 100,
            new ConfigDescription("Coin price for 50 fine wood in tab 2.", new AcceptableValueRange<int>(1,1000000), admin));
        AncientBarkPrice = layout.Bind("Shop", "AncientBarkPrice", 100,
            new ConfigDescription("Coin price for 50 ancient bark in tab 4.", new AcceptableValueRange<int>(1,1000000), admin));
        GuckPrice = layout.Bind("Shop", "GuckPrice", 100,
            new ConfigDescription("Coin price for 10 guck in tab 4.", new AcceptableValueRange<int>(1,1000000), admin));
        SilverPrice = layout.Bind("Shop", "SilverPrice", 350,
            new ConfigDescription("Coin price for 10 silver bars in tab 5.", new AcceptableValueRange<int>(1,1000000), admin));
        ObsidianPrice = layout.Bind("Shop", "ObsidianPrice", 100,
            new ConfigDescription("Coin price for 50 obsidian in tab 6.", new AcceptableValueRange<int>(1,1000000), admin));
        CrystalPrice = layout.Bind("Shop", "CrystalPrice", 150,
            new ConfigDescription("Coin price for 50 crystal in tab 6.", new AcceptableValueRange<int>(1,1000000), admin));
        // Applies to three prices only; all other shop prices are untouched by this marker.
        ConfigEntry<int> packetPriceMigration = layout.Bind("Migration", "ShopPacketRevision", 0,
            new ConfigDescription("Internal one-time migration of former default unit prices to packet prices.", null));
        if (packetPriceMigration.Value<1)
        {
            if(SurtlingCorePrice.Value==50) SurtlingCorePrice.Value=100;
            if(CoreWoodPrice.Value==10) CoreWoodPrice.Value=100;
            if(FineWoodPrice.Value==10) FineWoodPrice.Value=100;
            packetPriceMigration.Value=1;
        }
        // This marker moves through stages 1, 2 and 3, and each stage runs only while the marker
        // is below its number, so a file at 0 runs all three in order in one launch and a file at
        // 2 runs only the last.
        ConfigEntry<int> floorShopMigration = layout.Bind("Migration","FloorShopRevision",0,"One-time shop default-price migrations; later host edits are preserved.");
        if (floorShopMigration.Value < 1)
        {
            // Still part of the iron chain; a 100 produced by the packet step above becomes 300
            // here.
            if (IronPrice.Value==100) IronPrice.Value=300;
            if (SilverPrice.Value==100) SilverPrice.Value=350;
            if (CrystalPrice.Value==100) CrystalPrice.Value=150;
            foreach (var offer in ShopCatalogue.ExtendedOffers)
            {
                // Offers without a PreviousDefaultPrice are skipped, and a price is reset to the
                // current default only while it still equals that previous default.
                if (offer.PreviousDefaultPrice is int old && _offerPrices[offer.PriceIndex].Value==old)
                {
                    _offerPrices[offer.PriceIndex].Value=offer.DefaultPrice;
                }
            }
            floorShopMigration.Value=1;
        }
        // At this point the marker is at least 1, so the rules method below receives 1 on a file
        // that was at 0 before this launch.
        if (floorShopMigration.Value<2)
        {
            foreach (var offer in ShopCatalogue.ExtendedOffers)
            {
                // Only the offer with this exact stock id is considered; all others keep their
                // price.
                if (offer.StockId!="mellarel.beyond.rune-recreation") { continue; }
                var price = _offerPrices[offer.PriceIndex];
                int migratedRecreationPrice = RecreationShopRules.MigrateDefaultPrice(price.Value, floorShopMigration.Value);
                // Skipping unchanged prices means the preservation call on the next line only
                // happens when a value is really rewritten.
                if (price.Value == migratedRecreationPrice) { continue; }
                layout.PreserveRecreationPriceMigration();
                price.Value = migratedRecreationPrice;
            }
            floorShopMigration.Value=2;
        }
        if (floorShopMigration.Value < 3)
        {
            foreach (var offer in ShopCatalogue.ExtendedOffers)
            {
                // Retired chisel offers are skipped, so only an active offer with this stock id
                // gets its price passed through the chisel rules, which also receive the current
                // marker value of 2.
                if (offer.StockId=="PT_GemPatternChisel" && !ShopCatalogue.Retired(offer))
                {
                    var price=_offerPrices[offer.PriceIndex]; price.Value=ChiselShopRules.MigrateDefaultPrice(price.Value,floorShopMigration.Value);
                }
            }
            floorShopMigration.Value=3;
        }
        // Closes the cleanup opened after the balance toggle was read; it comes after all binds
        // and migrations so every entry bound in this constructor is covered.
        layout.CompleteBalanceCleanup();
    }
    /// <summary>
    /// Entry rate per floor, clamped to 1 through 50000 and possibly rewritten once by the
    /// entry-price block; no snapshot in this class reads it.
    /// </summary>
    public ConfigEntry<int> EntryCoinsPerFloor { get; }
    public ConfigEntry<BeyondDifficultyPreset> Difficulty { get; }
    public ConfigEntry<bool> NetworkBudgetEnabled { get; }
    public ConfigEntry<bool> EnemyBalanceLogging { get; }
    public ConfigEntry<int> NetworkSendRateKiB { get; }
    public ConfigEntry<bool> ForceGroundedEnemies { get; }
    /// <summary>
    /// Clamped to 0 through 50000; SnapshotFloor multiplies it by the floor number to get the
    /// reward.
    /// </summary>
    public ConfigEntry<int> ClearCoinsPerFloor { get; }
    public ConfigEntry<bool> AllowNewRuns { get; }
    public ConfigEntry<bool> LockFloorsBehindBossProgression { get; }
    public ConfigEntry<bool> OnlySellDiscoveredItems { get; }
    public ConfigEntry<int> ScalingStartFloor { get; }
    public ConfigEntry<float> HealthGrowth { get; }
    public ConfigEntry<float> RiftShrineChance { get; }
    public ConfigEntry<KeyboardShortcut> MenuShortcut { get; }
    public ConfigEntry<int> MinimapSize { get; }
    public ConfigEntry<int> MinimapOpacity { get; }
    public ConfigEntry<float> MinimapVisibleSpan { get; }
    public ConfigEntry<bool> CustomMusic { get; }
    public ConfigEntry<string> MusicFolder { get; }
    public ConfigEntry<int> MusicVolume { get; }
    public ConfigEntry<float> DamageGrowth { get; }
    public ConfigEntry<float> NamedHealthBonusEffect { get; }
    /// <summary>
    /// Builds health, damage and named-health factors from the growth settings and the floor's own
    /// multipliers, passes them through BalanceCombatRules for the given floor and rule, then
    /// applies the current Difficulty. The named factor uses the health growth with a multiplier of
    /// 1, with the floor's health multiplier passed separately, so the named bonus scales only the
    /// growth part. The floor must be 0 through 20, or the array read throws.
    /// </summary>
    public CreaturePower SnapshotScaling(int floor, int balanceRule = 1)
    {
        return BeyondDifficultyRules.Capture(BalanceCombatRules.Power(new CreaturePower(
                FloorScaling.Factor(floor, ScalingStartFloor.Value, HealthGrowth.Value, _floorHealth[floor].Value),
                FloorScaling.Factor(floor, ScalingStartFloor.Value, DamageGrowth.Value, _floorDamage[floor].Value),
                FloorScaling.NamedFactor(FloorScaling.Factor(floor, ScalingStartFloor.Value, HealthGrowth.Value, 1.0f), NamedHealthBonusEffect.Value, _floorHealth[floor].Value)),
            floor, balanceRule), Difficulty.Value);
    }
    /// <summary>
    /// Tier 0 with balance rule 1 reads the per-floor multipliers of floor 12; every other case
    /// asks RiftTierProgression which floor slot to use, and that result must be 0 through 20. That
    /// same floor index is also passed to BalanceCombatRules. A null difficulty falls back to the
    /// current Difficulty setting, so a caller can pin the preset captured for a run.
    /// </summary>
    internal CreaturePower SnapshotRiftScaling(int tier, int balanceRule = 1, BeyondDifficultyPreset? difficulty = null)
    {
        int tierZero = tier == 0 && balanceRule == 1
            ? 12 : RiftTierProgression.SettingsFloor(tier);
        return BeyondDifficultyRules.Capture(BalanceCombatRules.Power(RiftTierProgression.Scaling(tier, ScalingStartFloor.Value, HealthGrowth.Value,
                DamageGrowth.Value, NamedHealthBonusEffect.Value, _floorHealth[tierZero].Value, _floorDamage[tierZero].Value, balanceRule),
                tierZero, balanceRule), difficulty ?? Difficulty.Value);
    }
    public ConfigEntry<int> EntryWindowSeconds { get; }
    public ConfigEntry<bool> NoDurabilityLoss { get; }
    public ConfigEntry<int> SurvivalSeconds { get; }
    public ConfigEntry<int> CoinPool { get; }
    public ConfigEntry<int> ParticipantLimit { get; }
    public ConfigEntry<int> MaxInstances { get; }
    public ConfigEntry<int> EnemyLimit { get; }
    public ConfigEntry<int> IronPrice { get; }
    public ConfigEntry<int> TinPrice { get; }
    public ConfigEntry<int> CopperPrice { get; }
    public ConfigEntry<int> BronzePrice { get; }
    public ConfigEntry<int> SimpleRunePacketPrice { get; }
    public ConfigEntry<int> AzuritePrice { get; }
    public ConfigEntry<int> DivineAzuritePrice { get; }
    public ConfigEntry<int> CorruptedAzuritePrice { get; }
    public ConfigEntry<int> SurtlingCorePrice { get; }
    public ConfigEntry<int> CoreWoodPrice { get; }
    public ConfigEntry<int> FineWoodPrice { get; }
    public ConfigEntry<int> AncientBarkPrice { get; }
    public ConfigEntry<int> GuckPrice { get; }
    public ConfigEntry<int> SilverPrice { get; }
    public ConfigEntry<int> ObsidianPrice { get; }
    public ConfigEntry<int> CrystalPrice { get; }
    /// <summary>
    /// Copies each price into a new ShopPrices, and ConvertAll builds fresh arrays, so later config
    /// edits don't reach a snapshot already taken. The extended and trophy arrays keep their
    /// price-index order. Tablet prices for tiers 1 through 10 come from EmpoweredTabletShopRules
    /// with fixed arguments and don't depend on any entry here. Passing false leaves bossPrices
    /// empty instead of copying the boss offer prices.
    /// </summary>
    public ShopPrices SnapshotShop(bool includeNativeBossStock = true)
    {
        return new ShopPrices
        {
            tin=TinPrice.Value,
            copper=CopperPrice.Value,
            bronze=BronzePrice.Value,
            iron=IronPrice.Value,
            surtlingCore=SurtlingCorePrice.Value,
            coreWood=CoreWoodPrice.Value,
            fineWood=FineWoodPrice.Value,
            ancientBark=AncientBarkPrice.Value,
            guck=GuckPrice.Value,
            silver=SilverPrice.Value,
            obsidian=ObsidianPrice.Value,
            crystal=CrystalPrice.Value,
            simpleRunePacket=SimpleRunePacketPrice.Value,
            azurite=AzuritePrice.Value,
            divineAzurite=DivineAzuritePrice.Value,
            corruptedAzurite=CorruptedAzuritePrice.Value,
            extended=Array.ConvertAll(_offerPrices, entry=>entry.Value),
            balanceStockRevision=1,
            trophyPrices=Array.ConvertAll(_trophyPrices,entry=>entry.Value), tabletPrices=Array.ConvertAll(Enumerable.Range(1,10).ToArray(),tier=>EmpoweredTabletShopRules.Price(tier,1,1)),
            bossPrices=includeNativeBossStock?Array.ConvertAll(_bossOfferPrices,entry=>entry.Value):Array.Empty<int>()
        };
    }
    /// <summary>
    /// Trial rules use floor 0, the Survive objective, and SurvivalSeconds and CoinPool as read at
    /// call time; the remaining numbers are fixed in code and are not configurable here.
    /// </summary>
    public FloorRules SnapshotTrial()
    {
        return new FloorRules(
            0,
            SurvivalSeconds.Value,
            CoinPool.Value,
            ParticipantLimit.Value,
            EntryWindowSeconds.Value,
            45.0,
            2.0,
            FloorObjective.Survive,
            0,
            2);
    }
    /// <summary>
    /// Floor 0 returns the Trial rules, so callers can pass any floor index. Other floors use the
    /// CheckpointProgress objective with a fixed 100.0 in the slot where Trial passes its survival
    /// seconds, and a reward of ClearCoinsPerFloor times the floor; for example, floor 7 at the
    /// default 100 gives 700. At the 50000 maximum and floor 20 this is 1000000, well inside int
    /// range.
    /// </summary>
    public FloorRules SnapshotFloor(int floor)
    {
        if (floor == 0) { return SnapshotTrial(); }
        return new FloorRules(
            floor,
            100.0,
            ClearCoinsPerFloor.Value * floor,
            ParticipantLimit.Value,
            EntryWindowSeconds.Value,
            45.0,
            2.0,
            FloorObjective.CheckpointProgress,
            1,
            2);
    }
}
