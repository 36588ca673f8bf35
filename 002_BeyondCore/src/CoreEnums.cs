using System;

namespace Beyond.Core
{
    /// <summary>Atlas affix focus; Vitality and Armour are the same values as Life and Defence.</summary>
    public enum AtlasAffixFocus
    {
        Lightning,
        Physical,
        Fire,
        Cold,
        Life,
        Defence,
        Vitality = Life,
        Armour = Defence
    }

    /// <summary>Atlas node kinds; Minor and Passive (the small-icon nodes) are the same value as Small.</summary>
    public enum AtlasNodeKind
    {
        Small,
        Keystone,
        Notable,
        Minor = Small,
        Passive = Small,
        Curse,
        Compound
    }

    /// <summary>Atlas effect totals; the value indexes AtlasEffects and every member needs an AtlasCatalogue.Cap case.</summary>
    public enum AtlasStat
    {
        ClearCoins,
        Bounty,
        EliteBounty,
        Health,
        Damage,
        NamedHealth,
        UniqueChance,
        AffixFamilyWeight,
        AffixTierWeight,
        Packs,
        EliteMix,
        ExtraUniqueCandidate,
        DuplicateChance,
        RareChance,
        EssenceChance,
        ConclaveChance,
        ConclaveBounty,
        ConclaveNamedChance,
        SideRouteBounty,
        TwinBossChance,
        BloodmistChance,
        BloodmistBounty,
        BloodmistHealth,
        PotentialChance,
        Rooms,
        RequiredNamed,
        Loops,
        Reinforcements,
        ConclaveRooms,
        ConclaveNamedRooms,
        MinimumUniqueCandidates,
        PotentialLevels,
        GuaranteedRare,
        OptionalNamed,
        TwinGuardians,
        GuaranteedAffixFamily,
        BestAffixTier,
        GuaranteedEssence,
        Heirloom,
        EssenceGuardian,
        CuratedUnique,
        ConclaveHeavy,
        // The base-1 candidate count (AtlasEffects starts it at 1).
        SearchRadius = MinimumUniqueCandidates,
        // The plug-in reads the same effects under other names. Each name below is another name
        // for an effect above (same value), so AtlasEffects, Cap and the catalogue hash still see
        // only the effects listed above.
        // Names used by the Atlas wording.
        KillGoldPercent = Bounty,
        BossClearGoldPercent = ClearCoins,
        EliteKillGoldPercent = EliteBounty,
        EnemyHealthPercent = Health,
        EnemyDamagePercent = Damage,
        BossHealthPercent = NamedHealth,
        UniqueDropChanceIncrease = UniqueChance,
        FocusAffixChance = AffixFamilyWeight,
        StrongAffixChance = AffixTierWeight,
        StartingPopulationBoost = Packs,
        NoEliteFallbackChance = EliteMix,
        UniqueStatRerollPercent = ExtraUniqueCandidate,
        UniqueItemChance = DuplicateChance,
        BonusRareChance = RareChance,
        DeepNorthBrandChance = EssenceChance,
        ConclaveSoldierSquadChance = ConclaveChance,
        ConclaveLootBoostPercent = ConclaveBounty,
        ConclaveLeaderSquadChance = ConclaveNamedChance,
        SidePathGoldBphPercent = SideRouteBounty,
        BossTwinChance = TwinBossChance,
        BloodmistHeartChancePerBoss = BloodmistChance,
        BloodmistKillBountyBoost = BloodmistBounty,
        BloodmistBountyBoost = BloodmistHealth,
        UpgradeLevelChance = PotentialChance,
        SideRouteCount = Rooms,
        RouteEnemyGroupCount = Loops,
        MainRouteElites = RequiredNamed,
        BossExtraEnemies = Reinforcements,
        ConclaveSoldierSquadCount = ConclaveRooms,
        ConclaveLeaderSquadCount = ConclaveNamedRooms,
        UniqueStatRerollMinimum = MinimumUniqueCandidates,
        UpgradeLevelBonus = PotentialLevels,
        BossExtraRareAttempts = GuaranteedRare,
        SidePathElites = OptionalNamed,
        BossEscortImmortals = TwinGuardians,
        BossExtraRareFocusedIdentity = GuaranteedAffixFamily,
        BossRareBestAffixTier = BestAffixTier,
        BossBonusDeepNorthBrand = GuaranteedEssence,
        BossRareAffixTier = Heirloom,
        BossEscortImmortalsWithExtraRareAttempt = EssenceGuardian,
        BossExtraUniqueCount = CuratedUnique,
        TierRequiresSupportBoss = ConclaveHeavy,
        // Names used by the menu, the map and the clear reward.
        CoinChance = ClearCoins,
        Coins = ClearCoins,
        RiftRewards = ClearCoins,
        KillCoins = Bounty,
        RiftHealth = Health,
        DamageDealt = Damage,
        BossHealth = NamedHealth,
        RiftPopulation = Packs,
        RiftGroupFrequency = Loops,
        RiftGroupFrequencyBonus = Rooms,
        EliteFrequency = RequiredNamed,
        AdditionalBossChance = TwinBossChance,
        EliteChance = EliteMix,
        RareBonusDiceSides = MinimumUniqueCandidates,
        BonusUniqueRolls = ExtraUniqueCandidate,
        UpgradeBonusChance = PotentialLevels,
        ExtraUpgradeBonusChance = PotentialChance,
        // Names used by the loot rewards.
        PassivePointItemChance = UniqueChance,
        SkillPointItemChance = RareChance,
        CurrencyChance = EssenceChance,
        BonusLoot = EssenceGuardian,
        InfluenceReroll = GuaranteedEssence,
        InfluenceExaltChance = CuratedUnique,
        ExaltedChance = GuaranteedRare,
        Corrupt2Influence = BestAffixTier,
        GuardianSkillStar = GuaranteedAffixFamily,
        GuardianRelicStar = Heirloom,
        GuardianSkillItemStar = AffixFamilyWeight,
        TopTierWeight = AffixTierWeight,
        HighTierWeight = AffixTierWeight,
        ArtifactStackedRolls = MinimumUniqueCandidates,
        InfluenceAnnulChance = ExtraUniqueCandidate,
        MoreLoot = UniqueChance,
        MoreUniques = CuratedUnique,
        MoreMagicFind = DuplicateChance,
        UniqueRewardChancePercent = UniqueChance,
        // Names used by the Prophecy rewards, and by the Prophecy evidence check (whose caps are
        // PartyShare 10000, PartyCapacity 1 to 4, the two experience names unbounded, others 50000).
        PropheciesQuality = AffixFamilyWeight,
        PropheciesOverTierZeroQuality = AffixTierWeight,
        PropheciesUniqueChance = UniqueChance,
        PropheciesMorphChance = ExtraUniqueCandidate,
        PropheciesIlvlRerollChance = MinimumUniqueCandidates,
        PropheciesPotentialQuality = PotentialLevels,
        PropheciesPotentialMaxRerollChance = PotentialChance,
        GlobalExperience = PotentialChance,
        SkillExperience = PotentialLevels,
        HealthRegeneration = UniqueChance,
        StaminaRegeneration = AffixFamilyWeight,
        PartyRange = AffixTierWeight,
        PartyShare = ExtraUniqueCandidate,
        PartyCapacity = MinimumUniqueCandidates,
        // Names used by the Atlas console glossary.
        KillBounty = Bounty,
        CriticalChance = EssenceChance,
        CriticalRange = GuaranteedEssence,
        CriticalMultiplier = Heirloom,
        UniqueRerollLevel = ExtraUniqueCandidate,
        UniqueRerollFamily = MinimumUniqueCandidates,
        AffixFocus = AffixFamilyWeight,
        FocusedAffixes = GuaranteedAffixFamily,
        FocusedTierChance = AffixTierWeight,
        AffixTierRange = AffixTierWeight,
        TopTierChance = BestAffixTier,
        UpgradeMaterialSave = PotentialChance,
        UpgradeStrength = PotentialLevels,
        UniqueRare = CuratedUnique,
        UniqueRarity = DuplicateChance,
        RareRarity = RareChance,
        RareAffixCount = GuaranteedRare,
        TrackedActiveElite = ConclaveNamedRooms,
        FirstUnseenConclave = ConclaveBounty,
        FirstUnseenFaction = ConclaveRooms,
        DepartedConclaveChance = ConclaveNamedChance,
        RemainingConclaveChance = ConclaveChance,
        RepeatEliteChance = ConclaveHeavy,
        RepeatConclaveChance = ConclaveHeavy,
        FirstFullBloodmist = BloodmistChance,
        BloodActivationDiscount = BloodmistBounty,
        BloodmistEnemyStrength = BloodmistHealth,
        OptionalRouteTempo = SideRouteBounty,
        RouteSideChance = Rooms,
        RepeatSideEncounter = OptionalNamed,
        EliteRarity = EliteBounty,
        EliteAffixCount = EliteMix,
        ActiveEliteAffix = RequiredNamed,
        TraderExit = TwinBossChance,
        DepthsExit = TwinGuardians
    }

    public enum AuricFinish
    {
        Earth,
        Ivory,
        Gold,
        Blue,
        Crystal
    }

    public enum BasinBuildingKind
    {
        BrokenTower,
        GateHall,
        RuinedHall,
        TimberHall,
        CoveredLink,
        CollapsedChurch,
        Watchpost,
        Round,
        Hearth,
        PamirBarn,
        AsiaOpenHall,
        BalkanCastle,
        AsiaMainHall,
        PamirHearth,
        Sawmill,
        Bridge,
        TempleRemains,
        NoaitStave,
        Longhall,
        Civic,
        Pier,
        WarmRing,
        Shipyard,
        Archive,
        LongHouse,
        Bathhouse,
        Cloister,
        Ruin,
        Camp
    }

    public enum BasinPlaceKind
    {
        Homestead,
        Watchpost,
        HallRuin,
        Lookout,
        Burial,
        Quarry,
        Cistern,
        Shrine,
        GraveCairn,
        ReturnSeat,
        Observation,
        VigilOuter,
        LongLoop,
        SurvivalRing,
        Devotion,
        EntryWatch,
        RuinStairs,
        LowFire,
        FrameAnchor,
        ThresholdTable,
        Overlook,
        Gateway
    }

    public enum BeyondDifficultyPreset
    {
        Normal,
        Hard,
        Hell,
        BEYOND,
        // The plug-in's name for the unscaled native game (x1 health, x1 damage).
        Story = Normal
    }

    /// <summary>Attack ids; ConclaveSoundTiming keeps 25 plan slots indexed by the value.</summary>
    public enum ConclaveAttack
    {
        None,
        TwinCut,
        Lunge,
        Resonance,
        Shade,
        Disruptor,
        Blink,
        Cleave,
        Spin,
        IonPair,
        Strafe,
        Guardian,
        Barrier,
        Storm,
        Feedback,
        CannonPair,
        Overload,
        Lash,
        Ring,
        Thermal,
        CoreVent,
        Launch,
        Lance,
        Descent,
        Sortie,
        // Attacks of the plug-in's larger Conclave roster, added after the 25 above so their
        // values stay fixed. ConclaveSoundTiming holds plans for the first 25 only.
        ArtilleryLob,
        DockingHarvest,
        EarthPrison,
        ExplodeSelf,
        Focus,
        FocusedArc,
        Harvest,
        HavocPrison,
        NovaBarrage,
        OrbitalCross,
        PinningScythe,
        ProwBeam,
        RavenTeleport,
        RendingArc,
        Scatter,
        ScytheParry,
        ScytheWave,
        ShadowMirage,
        SingularityHowl,
        Slam,
        TwinBlade,
        Warp,
        WarpAnchor,
        // The test army's name for the Carrier's Launch (the attack under which it launches Interceptors).
        BayLaunch = Launch,
        // The agent's and the Rift wing's names for the roster's attacks: each one's hits and
        // shots fall on its attack's sound times (the Carrier's Launch releases from its bays,
        // and MortarShell is its third attack, Descent).
        ComboStrike = TwinCut,
        CoilRush = Lunge,
        AuroraAdeptStrike = Resonance,
        NightStalkerBarrage = Disruptor,
        ArmBlade = Cleave,
        ScytheReap = Spin,
        PhoenixDive = IonPair,
        SolsticeStrafe = Strafe,
        Bombardment = Storm,
        FeedbackJudgment = Feedback,
        ImmortalJudge = CannonPair,
        OverloadJudgment = Overload,
        AnvilStrike = Lash,
        RingWave = Ring,
        ThermalSweep = Thermal,
        DivineCore = CoreVent,
        ConclaveLaunch = Launch,
        CarrierAssembles = Launch,
        BreakerSweep = Lance,
        MortarShell = Descent,
        TwilightSortie = Sortie
    }

    /// <summary>Sound cues; ConclaveSound.Render accepts values 0 to 23.</summary>
    public enum ConclaveCue
    {
        Charge,
        Storm,
        Thermal,
        Beam,
        Field,
        Hover,
        Ring,
        Vent,
        Death,
        ShieldBreak,
        Warp,
        Launch,
        HeavyStep,
        Step,
        Blade,
        BladeHit,
        Cannon,
        CannonHit,
        Dock,
        Plasma,
        PlasmaHit,
        Psi,
        ShieldHit,
        ShieldRise,
        // Cues of the plug-in's larger Conclave roster, added after the 24 above so their values
        // stay fixed. ConclaveSound.Render renders the first 24 only.
        ArchonSkyfall,
        Attack,
        BlinkIn,
        DockingActivate,
        DockingImpact,
        DockingLock,
        DroneBlast,
        EnergyHum,
        Fire,
        FlameContact,
        GuardianPulse,
        Impact,
        LifestealRage,
        MeleeCut,
        RageAura,
        Soulrend,
        Temporal,
        // The plug-in's names for cues of the 24 above: the flyers' hover loop, the walkers'
        // footstep, the melee hit and the warp-in at spawn.
        ConclaveHover = Hover,
        FastStep = Step,
        MeleeImpact = BladeHit,
        Spawn = Warp
    }

    /// <summary>Conclave unit kinds; the first twelve follow ConclaveRoster.All, which is indexed by the value.</summary>
    public enum ConclaveKind
    {
        // The plug-in's names for the roster's kinds: WarlordArchon (the Archon's legacy health),
        // RiftCarrier and Wingling (the Carrier and the Interceptors it launches), and the agent's
        // ChainBlades, WarScythe, GuardianHealer, OverloadRail, ArchonAnvil, Inferno, WarMind and
        // BalanceBoss. Each stands next to its kind with the same value; the order within each
        // group is the one for which ToString (and so ConclaveDefinition.Prefab) gives the kind's
        // own name (see CoreEnumTests).
        Zealot,
        ChainBlades = Zealot,
        Adept,
        Stalker,
        DarkTemplar,
        WarScythe = DarkTemplar,
        Phoenix,
        Sentry,
        GuardianHealer = Sentry,
        HighTemplar,
        OverloadRail,
        Immortal = OverloadRail,
        WarlordArchon,
        Archon = WarlordArchon,
        ArchonAnvil = WarlordArchon,
        Inferno,
        Colossus = Inferno,
        WarMind,
        Carrier = WarMind,
        RiftCarrier = Carrier,
        Interceptor,
        Wingling = Interceptor,
        BalanceBoss = Interceptor,
        Dragoon,
        Mothership,
        ArchonOfIfrit,
        Sentinel,
        Shade,
        Hawk,
        Hopper,
        Sapper,
        Medic,
        Warden,
        Scout,
        Bulwark,
        Sovereign,
        MysticalCloak,
        ShadeOfAscension,
        Firefly,
        Cleaver,
        Crawler,
        Frontguard,
        Aegis,
        Furnace,
        Conductor,
        Crucible,
        StormRevenant,
        ConduitIdol,
        SiegeColossus,
        ScytheKing,
        Cinder,
        Mistcaller,
        Vigilant,
        Ash,
        Mercy
    }

    /// <summary>Conclave roles; Lieutenant is the same value as Elite, Ruler and the boss waves as Boss, and Launch (launched Interceptors) as Summon.</summary>
    public enum ConclaveRole
    {
        Normal,
        Support,
        Elite,
        Boss,
        Summon,
        Magic,
        Artillery,
        Shielded,
        Lieutenant = Elite,
        Ruler = Boss,
        BossFirstWave = Boss,
        BossSecondWave = Boss,
        Launch = Summon
    }

    /// <summary>Portal art kinds; the plug-in indexes three-entry tables by the value, and its other names are the same kinds.</summary>
    public enum EmpoweredPortalKind
    {
        Empowered,
        Corrupted,
        Uber,
        Ordinary = Empowered,
        Fortune = Empowered,
        CorruptedEmpowered = Corrupted,
        Defense = Corrupted,
        Combat = Corrupted
    }

    public enum EmpoweredRiftDecision
    {
        Rejected,
        Duplicate,
        Changed
    }

    public enum EmpoweredRiftPhase
    {
        Unused,
        Prepared,
        EntryObserved,
        PendingNativeCheckpoint,
        Committed,
        Abandoned
    }

    public enum EmpoweredTabletAffixSide
    {
        Suffix,
        Prefix
    }

    /// <summary>Corruption outcomes; Destroyed and Uber are the plug-in's names for Destroy and Implicit, the others corrupt normally.</summary>
    public enum EmpoweredTabletCorruptionOutcome
    {
        Destroy,
        Implicit,
        Converted,
        Gained,
        Failed,
        Restored,
        Nothing,
        Destroyed = Destroy,
        Uber = Implicit
    }

    public enum EmpoweredTabletMagicOperation
    {
        Enhance,
        Reforge,
        Magic
    }

    /// <summary>Tablet stat totals; the value indexes the totals array and every member needs an EmpoweredTabletRules.Cap case.</summary>
    public enum EmpoweredTabletStat
    {
        RewardRarity,
        Quantity,
        Experience,
        Gold,
        RuneChance,
        UniqueChance,
        BossExperience,
        BossRarity,
        PackDensity,
        EliteChance,
        ShrineChance,
        ExtraChests,
        BloodmistChance,
        TwinBossChance,
        TabletDropChance,
        Health,
        Damage,
        MovementSpeed,
        AttackSpeed,
        FireDamage,
        FrostDamage,
        LightningDamage,
        Resistance,
        ExtraModifiers,
        ExtraStars,
        BossHealth,
        HealthRecoveryPenalty,
        StaminaRecoveryPenalty,
        EitrRecoveryPenalty,
        Penetration,
        HazardCount,
        ExtraProjectiles,
        AffixTierWeight,
        LuckyUnique,
        Potential,
        // The plug-in reads the same stats under other names (its Tablet wording lists them in
        // the order above). Each is another name for a stat above, so the tables sized from this
        // enum and Cap still see only the stats listed above.
        ItemRarity = RewardRarity,
        ItemQuantity = Quantity,
        BossItemRarity = BossRarity,
        GuardedContainers = ExtraChests,
        MonsterHealth = Health,
        MonsterDamage = Damage,
        MonsterSpeed = MovementSpeed,
        MonsterAttackSpeed = AttackSpeed,
        MonsterFire = FireDamage,
        MonsterFrost = FrostDamage,
        MonsterLightning = LightningDamage,
        MonsterTakenDamage = Resistance,
        AdditionalModifiers = ExtraModifiers,
        AdditionalStars = ExtraStars,
        HealthRegen = HealthRecoveryPenalty,
        StaminaRegen = StaminaRecoveryPenalty,
        EitrRegen = EitrRecoveryPenalty,
        ResistancePenetration = Penetration,
        RoomHazards = HazardCount,
        ProjectileVolume = ExtraProjectiles,
        RarityTierBonus = AffixTierWeight,
        UniqueLuck = LuckyUnique,
        UpgradeCapacity = Potential,
        // Names used by Tablet combat, rewards and the Rift walk.
        MoveSpeed = MovementSpeed,
        AttackRate = AttackSpeed,
        RateCap = AttackSpeed,
        IncomingDamage = Resistance,
        VolleySize = ExtraProjectiles,
        EliteChanceBonus = ExtraStars,
        Star3DamageBonus = FireDamage,
        Star4DamageBonus = FrostDamage,
        Star5DamageBonus = LightningDamage,
        SuffixBonus = ExtraModifiers,
        Rarity = RewardRarity,
        LootQuantity = Quantity,
        Thread = Quantity,
        Runes = RuneChance,
        Unique = UniqueChance,
        UniqueDropChance = UniqueChance,
        BossDrops = BossExperience,
        BossLucky = LuckyUnique,
        ArtifactStackedRollActual = LuckyUnique,
        PowerfulWeight = AffixTierWeight,
        BlackCoreTier = AffixTierWeight,
        ShrineOccurrence = ShrineChance,
        ShrineUptime = ExtraChests,
        BaseDropbackSeconds = ExtraChests,
        ChestClusterSize = ExtraChests,
        HazardPatches = HazardCount,
        Turrets = HazardCount
    }

    public enum FloorDressingKind
    {
        Monolith,
        Log,
        Rock,
        Slab,
        Crystal,
        Tree,
        Tor,
        GolemCrystal
    }

    /// <summary>Floor objectives; Survival is the same value as Survive, and CheckpointProgress (numbered floors, completed through CompleteBoss) as BossKill.</summary>
    public enum FloorObjective
    {
        Survive,
        Survival = Survive,
        BossKill,
        CheckpointProgress = BossKill
    }

    public enum FloorPhase
    {
        Admission,
        Arriving,
        Active,
        Shop,
        Failed,
        Closed,
        // Names the host's session tick reads for the phases above.
        Creatures = Active,
        Immediate = Failed,
        Successful = Shop,
        Recovery = Closed,
        Escaping,
        Resting,
        Completed,
        Trial,
        Cleared,
        ClearedIdle,
        Countdown,
        Fighting,
        BossReady,
        Preparing,
        HazardGrace,
        Entering,
        Clearing,
        RewardOpen,
        FailureFinish,
        SuccessDelay,
        Victory,
        Placed,
        Open,
        Exhausted
    }

    public enum FloorSiteKind
    {
        Gate,
        Memorial,
        Hall,
        Shelter,
        RootGarden,
        Shrine,
        Watch,
        Quarry
    }

    /// <summary>Health roles in rising order; NumberedHealthCurve checks the Normal..Boss range.</summary>
    public enum NumberedHealthRole
    {
        Normal,
        Elite,
        Named,
        Boss
    }

    /// <summary>Odin's actors; the plug-in's other names are the Allfather boss (Odin) and the raven (its sound code's Sigrun), and ToString gives the model key.</summary>
    public enum OdinActor
    {
        Odin,
        Raven,
        Valkyrie,
        Allfather = Odin,
        AllFather = Odin,
        Father = Odin,
        Challenger = Odin,
        All = Odin,
        Odd = Raven,
        Ravn = Raven,
        Sigrun = Raven
    }

    public enum OdinChallengeOutcome
    {
        None,
        Failure,
        Victory,
        // The plug-in's name for the failure when the insulter died.
        InsulterDied = Failure
    }

    /// <summary>Odin moves; the plug-in clears a finished move to 0 and reads that as Idle (None), so Idle is first.</summary>
    public enum OdinMove
    {
        Idle,
        None = Idle,
        Sentence,
        Volley,
        Stormbreak,
        Summon,
        Dive,
        Charge,
        Ranged,
        RavenTalons,
        RavenVolley,
        Calling,
        Shockwave,
        Peircing,
        ValkyrieVolley,
        RavenCharge,
        StormSentence,
        ImpactVolley,
        ConvergenceQuake,
        BagloonGates,
        BravestLightning,
        ValkyrieFeathers,
        FocusedStrike,
        Scatter,
        Storm,
        Talon,
        Breath,
        Stalk
    }

    public enum PreparationPhase
    {
        Queued,
        Ready,
        Failed,
        Cancelled,
        Building,
        // The loading screen's and the shared realm's names for finished work.
        Prepared = Ready,
        Complete = Ready
    }

    public enum ProgressCreditDecision
    {
        Wait,
        Grant,
        Obsolete,
        // The plug-in's challenge credit reads these names: a credit refused, or one that waits.
        NoCredit = Obsolete,
        AlreadyRecorded = Wait,
        Reject = Obsolete,
        Deferred = Wait
    }

    public enum QuestAmbushRole
    {
        Melee,
        Spear,
        Shaman,
        CaveHound,
        CaveCrawler,
        CaveTroll,
        Knight,
        Noble,
        Platform,
        EntryDefender,
        InvestigationDefender,
        CameraDefender,
        TimerArcher,
        FinaleDefender,
        FinaleSentry,
        Skeleton,
        Drake,
        Greyling,
        Greydwarf,
        Elite,
        Troll,
        // The plug-in's names for the stationary cave-troll brute (ambush actor 0, the rescue jailer).
        Butcher = CaveTroll,
        Stationary = CaveTroll,
        Brute = CaveTroll
    }

    public enum QuestMapObjectiveStage
    {
        ReturnToEntry,
        Foreman,
        AmbushEscape,
        ReturnToTraders,
        EscortReturning,
        MinerFree,
        CageKey,
        GobbosKey,
        MinerManifest,
        ReleaseMiner,
        Restoring,
        BalrogMirror,
        Balrog,
        Forge,
        Waiting,
        FindForeman,
        FreeSurvivor,
        ReturnToJailedSurvivor,
        EscortSurvivor,
        CrossBridge,
        MeetMirrorPlayer,
        AttuneRekindling,
        RekindAltar,
        ReturnToKeeper,
        ReportToElian,
        UseEntrancePortal,
        ReachChamber,
        InitialReposition,
        Unknown,
        Search,
        Survive,
        Guards,
        FindCage,
        Escort,
        FinishEscort,
        Gate,
        Mirrors,
        Return3,
        None,
        // The guidance text's names for the stages QuestMapObjectives.Select returns (EscortReturning
        // has none: that visit cannot advance).
        ReachForeman = Foreman,
        SurviveFirstBreach = AmbushEscape,
        BreakCageGuards = CageKey,
        OpenCage = GobbosKey,
        GuideMinerOut = MinerFree,
        KeepMinerSafe = ReleaseMiner,
        ReturnToElian = MinerManifest,
        ApproachBalrogBridge = Balrog,
        OpenForgeSeal = Forge,
        WaitForAltarSave = Restoring,
        ReturnAfterFinalQuest = ReturnToTraders,
        BreakBalrogShield = BalrogMirror,
        // The map goals' names for the same stages (the guards' chamber, CageKey, deliberately has no goal).
        Descent = CageKey,
        TomardCage = GobbosKey,
        TomardDown = MinerFree,
        TomardEscort = ReleaseMiner,
        ReturnMiner = MinerManifest,
        Return = ReturnToTraders,
        Entrance = AmbushEscape,
        Bridge = Balrog,
        Crossing = BalrogMirror,
        Shrine = Forge,
        Ember = Restoring
    }

    public enum QuestSceneryKind
    {
        Wall,
        Bedrock,
        Rubble,
        Chain,
        Rail,
        Arch,
        Marker,
        Beam,
        Azurite,
        Brazier,
        Hazard,
        Altar,
        CoalsGlow,
        AzuriteGlow,
        Coals,
        CookingTrench,
        Torch,
        // The plug-in's name for the bedrock kind, whose Y marks its top (the Core's layout and boundary meshes read it so).
        Platform = Bedrock
    }

    public enum RealmResetAction
    {
        MoveGrave,
        Keep,
        RetireActor,
        ClearLooseItem,
        KeepRecord,
        ReturnGrave
    }

    /// <summary>Party member lives, sent as int; Active and Down are the plug-in's names for Fighting and Downed.</summary>
    public enum RevivalLife
    {
        Fighting,
        Downed,
        Eliminated,
        Active = Fighting,
        Down = Downed
    }

    public enum RiftConnectorStyle
    {
        Closed,
        OutdoorOutdoor,
        IndoorIndoor,
        LargeIndoor,
        OutdoorIndoor,
        IndoorOutdoor,
        StoneStair,
        StoneShelfAlcove,
        OutdoorToIndoor,
        IndoorToOutdoor,
        Rambla,
        Estuary,
        FlatPassage,
        NaturalBridge,
        CavernTunnel,
        ChamberWidth,
        Passage
    }

    /// <summary>Damage themes; the value indexes the eight-entry extra damage table.</summary>
    public enum RiftDamageTheme
    {
        Blunt,
        Slash,
        Pierce,
        Fire,
        Frost,
        Lightning,
        Poison,
        Spirit
    }

    public enum RiftDressingKind
    {
        Roof,
        Hanging,
        Cover,
        Torch,
        WallMasonry,
        Post,
        Rubble,
        Relic,
        Rock,
        Plant,
        Emitter,
        Bench,
        Gate,
        Pendant,
        Fixture,
        Plinth,
        Canopy
    }

    public enum RiftEncounterMemberRole
    {
        Boss,
        Elite,
        Monster,
        Minion
    }

    public enum RiftInteriorMotif
    {
        BreachedGallery,
        ProcessionalCrypt,
        FallenReliquary
    }

    public enum RiftLampMount
    {
        Ceiling,
        Wall,
        Ground,
        HalfHeight,
        ShaftBase
    }

    public enum RiftOutdoorStyle
    {
        Snow,
        Grass,
        Marsh,
        Earth,
        Snowfield,
        WoodRuin,
        Beach,
        Heath,
        Rainforest,
        Volcanic
    }

    /// <summary>Room template categories; Start and Boss are the same values as Entry and Guardian.</summary>
    public enum RiftRoomCategory
    {
        Entry,
        Passage,
        Combat,
        Named,
        Guardian,
        Optional,
        Conclave,
        Rest,
        Shop,
        EndlessClearTransition,
        OutdoorClearing,
        Start = Entry,
        Boss = Guardian
    }

    /// <summary>Room roles, stored as int; the later names are the same roles under the planners' other names (see RiftRoomCatalogue.Category).</summary>
    public enum RiftRoomRole
    {
        Entry,
        Passage,
        Combat,
        RequiredNamed,
        Guardian,
        OptionalNamed,
        Conclave,
        ConclaveNamed,
        Treasure,
        Trader,
        Shrine,
        Accepted,
        Holotype,
        Arrival = Entry,
        Start = Entry,
        Entrance = Entry,
        Connector = Passage,
        Named = RequiredNamed,
        Objective = RequiredNamed,
        Nemesis = OptionalNamed,
        Branch = OptionalNamed,
        Trial = Guardian,
        Boss = Guardian
    }

    /// <summary>Shrine kinds 0 to 9 (RiftShrineRules.KindCount), in the order of the shrine command's help text; the other names are the same kinds.</summary>
    public enum RiftShrineKind
    {
        None = -1,
        Xp,
        Haste,
        Regeneration,
        Aegis,
        Frenzy,
        Attribute,
        Might,
        Ward,
        Endurance,
        Wellspring,
        Insight = Xp,
        Alacrity = Haste,
        Celerity = Haste,
        Clarity = Regeneration,
        Arcane = Regeneration,
        Vitality = Regeneration,
        Fortitude = Aegis,
        Shield = Aegis,
        Ember = Frenzy,
        SpiritWhetstone = Attribute,
        Focus = Attribute,
        Menace = Might,
        Recovery = Wellspring
    }

    /// <summary>Open sides of a rift room, one bit a side (side index 0..3 is 1 << side).</summary>
    [Flags]
    public enum RiftSocket
    {
        None = 0,
        North = 1,
        East = 2,
        South = 4,
        West = 8,
        All = North | East | South | West,
        Nowhere = None
    }

    public enum ServerCharacterCheckpointDecision
    {
        Rejected,
        Duplicate,
        Changed
    }

    public enum ServerCharacterCheckpointPhase
    {
        Prepared,
        Ambiguous,
        ResultStaged,
        Committed
    }

    public enum SitePartKind
    {
        Piece,
        Natural,
        Surface,
        Beam,
        Roof,
        // The names the numbered landscape reads for the same parts.
        LowerSockets = Piece,
        NativeSurface = Surface,
        roof_45 = Roof
    }

    public enum TrialCreature
    {
        Greydwarf,
        Troll,
        Bear
    }

    /// <summary>Map dot marks; a shared map frame carries only marks 0 to 2.</summary>
    public enum VisitMapMark
    {
        Live,
        Shared,
        LocalPortal,
        // The floors' names: a spawned target is a live dot, an unspawned one its territory ring,
        // and the shop gate a portal.
        Creature = Live,
        Boss = Live,
        Bleed = Shared,
        Territory = Shared,
        Shop = LocalPortal,
        Gate = LocalPortal
    }

    public enum VoidAttack
    {
        None,
        Pulse,
        Summon,
        Bolt,
        Claw,
        Sweep,
        ReturnSweep,
        Fracture,
        Advance,
        Pounce,
        Shards,
        Rupture,
        Brood,
        McGuffinSwipe,
        McGuffinReverse,
        VoidBroodSting,
        McGuffinRain,
        McGuffinCircle,
        McGuffinLance,
        McGuffinBeam,
        McGuffinAbyss,
        // The agent's names for the attacks above (it reads 0 as Idle); Bolts and later keep their values.
        HollowShower = Shards,
        Idle = None,
        DashPath = Pounce,
        BroodShot = Brood,
        ClawArc = Claw,
        Relay = Rupture,
        Volley = Sweep,
        ImplantSummon = Summon,
        ScatterVolley = Fracture,
        Swipe = Advance,
        BladeRead = ReturnSweep,
        MineBurst = Pulse,
        Bolts = 33,
        Lunge,
        Area,
        Homing,
        Ring,
        Cross,
        Wakes,
        Field,
        Assault,
        SoulPulse,
        Screech,
        Dash,
        Nova,
        Falter,
        Ultimate,
        AshPulse,
        Spirits,
        RivenSweep,
        ReturningRend,
        Gravebreak,
        HollowPulse,
        SeveringAdvance,
        Rend,
        Abomination
    }

    /// <summary>The three cloned Void creatures; the plug-in's other names are the same kinds (the blob's sounds use the caster's).</summary>
    public enum VoidKind
    {
        Stalker,
        Cantor,
        Eidolon,
        Riftstalker = Stalker,
        Skirmisher = Stalker,
        Hunter = Stalker,
        Sentinel = Stalker,
        Hollow = Cantor,
        HollowCantor = Cantor,
        Ranged = Cantor,
        Herald = Cantor,
        Blob = Cantor,
        Boss = Eidolon,
        Void = Eidolon,
        Ordered = Eidolon
    }
}
