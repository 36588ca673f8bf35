/*
 * Hosts the mod inside BepInEx: Awake runs a staged startup that resolves data paths and settings,
 * builds the long-lived services, installs Harmony hooks, subscribes to Jotunn registration events
 * and registers console commands, then builds the per-frame pumps. Update and LateUpdate drive
 * most services through a table of named RuntimeServicePump entries in a fixed order, wrap groups
 * of them in BeyondPerformance timing buckets, and share a 1.5 ms stopwatch budget among the Rift,
 * registry and room-preparation pumps. Three stage flags record how far startup got, and Shutdown,
 * reached from a failed Awake or from OnDestroy, releases only what those flags show was started.
 * Update, LateUpdate, OnGUI and the registration handlers all return early until _loaded is set.
 */
using System;
using System.Linq;
using System.Reflection;
using Beyond.Plugin.Integration;
using Beyond.Api;
using Beyond.Core;
using Beyond.Plugin.Runtime;
using Beyond.Plugin.World;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using Valheiman.Api;

namespace Beyond.Plugin
{
    /// <summary>
    /// BepInEx loads this plugin only when Jotunn and PathOfValheiman are present at or above the
    /// listed versions; the soft dependencies only order loading after those mods when they exist.
    /// Jotunn's NetworkCompatibility attribute requires every peer in a session to carry the mod,
    /// with versions compared down to the patch number.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency("com.jotunn.jotunn", "2.30.2")]
    [BepInDependency(PathOfValheimanGuid, "6.0.16")]
    [BepInDependency("randyknapp.mods.epicloot", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("MidnightsFX.StarLevelSystem", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("org.bepinex.plugins.servercharacters", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("org.bepinex.plugins.network", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("org.bepinex.plugins.valheim_plus",
        BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("VitByr.VBNetTweaks", BepInDependency.DependencyFlags.SoftDependency)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Patch)]
    public sealed class BeyondPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also serves as the Harmony instance ID, so UnpatchSelf at shutdown removes exactly the
        /// hooks installed under this GUID.
        /// </summary>
        public const string PluginGuid = "mellarel.beyond";
        public const string PluginName = "Beyond";
        public const string PluginVersion = "0.131.29";
        /// <summary>
        /// Used both as the hard dependency key and to look up the loaded PathOfValheiman version
        /// for status text.
        /// </summary>
        public const string PathOfValheimanGuid = "treextr.pathofvalheiman";

        /// <summary>
        /// Milliseconds left in this frame's 1.5 ms preparation budget, measured from the stopwatch
        /// timestamp Update stores just before the Rift pumps. Ticks become milliseconds by
        /// multiplying by 1000 and dividing by Stopwatch.Frequency; with 0.9 ms already spent it
        /// returns 0.6, and anything at or past 1.5 ms clamps to 0. Walk, Construction, Registry
        /// and LayoutWarm all draw on the same window, so whichever runs first can leave less for
        /// the rest.
        /// </summary>
        private double RemainingPreparation()
        {
            return Math.Max(
                0.0,
                1.5
                    - (System.Diagnostics.Stopwatch.GetTimestamp()
                       - _preparationFrameStarted) * 1000.0
                    / System.Diagnostics.Stopwatch.Frequency);
        }

        /// <summary>
        /// Stopwatch timestamp marking the start of the current frame's Rift preparation window;
        /// only read by pumps that Update ticks after setting it.
        /// </summary>
        private long _preparationFrameStarted;
        private BeyondSettings? _settings;
        private bool _loaded;
        /// <summary>
        /// Startup stage markers, set in the order global state, services, events; Shutdown
        /// consults them so a startup that stopped early does not release or unsubscribe what was
        /// never set up.
        /// </summary>
        private bool _globalStateStarted;
        private bool _servicesStarted;
        private bool _eventsStarted;
        /// <summary>
        /// Set when world prefabs are registered and cleared once the Void spawn check has run, so
        /// that check happens at most once per registration pass even though two events can trigger
        /// it.
        /// </summary>
        private bool _voidRegistryPending;
        /// <summary>
        /// Flipped every Update to alternate whether the Rift walk or Rift construction pump gets
        /// first claim on the preparation budget.
        /// </summary>
        private bool _walkPreparationFirst;
        private Harmony? _patches;
        private EnemyBalanceLog? _enemyBalanceLog;
        /// <summary>
        /// Bound in Initialize only after settings load; ReduceOdinFlashes reads it, so that
        /// property is only valid once startup got past the settings stage.
        /// </summary>
        private ConfigEntry<bool> _odinReducedFlashes = null!;
        private GlobalChatView? _globalChatView;
        /// <summary>
        /// Computed in Update from player, world and access state and reused by the chat view in
        /// LateUpdate of the same frame; forced false when chat is disposed.
        /// </summary>
        private bool _globalChatEligible;
        /// <summary>
        /// Status text included in Describe; holds this placeholder until OnPrefabsRegistered runs
        /// the asset probe.
        /// </summary>
        private string _assetReport = "Asset probe pending world prefab registration.";
        /// <summary>
        /// PathOfValheiman version read from the BepInEx chainloader; stays unknown if the lookup
        /// finds no entry.
        /// </summary>
        private string _targetVersion = "unknown";

        /// <summary>
        /// Each member indexes one slot of _servicePumps and Count sizes the array, so a new pump
        /// needs a member placed before Count and a matching RegisterPump call, or TickService on
        /// that slot finds an empty entry. Enum order only fixes slot numbers; the order pumps run
        /// in is set by the TickService calls in Update and LateUpdate.
        /// </summary>
        private enum Pump
        {
            Language,
            BalanceLog,
            ServerCharacters,
            Revival,
            SaveObserver,
            RecreationRune,
            MirrorRune,
            Runtime,
            Summons,
            Atlas,
            Anvil,
            RunicChest,
            ProphecyXp,
            Prophecy,
            Retirement,
            ProphecyView,
            QuestView,
            MarketView,
            MarketClient,
            WalkMap,
            ShrineBuffs,
            ShrineEffects,
            ShrineHud,
            ConclaveArmy,
            ConclaveClear,
            OdinWeather,
            MirrorEncounter,
            LayoutWarm,
            CompactMap,
            ProphecyHud,
            ProphecyNotice,
            RecoveryDialog,
            RecoveryWithdrawal,
            ApiRefresh,
            Walk,
            Construction,
            Registry,
            Count
        }

        /// <summary>
        /// Empty until InitializeServicePumps runs near the end of Initialize; the _loaded guard on
        /// Update and LateUpdate keeps TickService from indexing it before then.
        /// </summary>
        private RuntimeServicePump[] _servicePumps =
            Array.Empty<RuntimeServicePump>();

        /// <summary>
        /// Fills every slot with a named step. Steps written as lambdas over nullable properties
        /// such as Runtime, RiftWalk or Revival read the property at each tick, so once Shutdown
        /// nulls a service its pump does nothing instead of calling a disposed object. The Rift and
        /// room-preparation steps call RemainingPreparation at tick time, so they see whatever
        /// budget earlier pumps in the same frame left.
        /// </summary>
        private void InitializeServicePumps()
        {
            _servicePumps = new RuntimeServicePump[(int)Pump.Count];
            RegisterPump(Pump.Language, "language", L.PollLanguage);
            RegisterPump(Pump.BalanceLog, "optional balance log",
                () => _enemyBalanceLog?.Tick());
            RegisterPump(Pump.ServerCharacters, "server character transport",
                () =>
                {
                    // Server character transport is only ticked when that optional integration
                    // reports itself present.
                    if (ServerCharacterOperations.Present)
                    {
                        ServerCharacterOperations.Tick();
                    }
                });
            RegisterPump(Pump.Revival, "revival", () => Revival?.Tick());
            RegisterPump(Pump.SaveObserver, "native save observer",
                NativeCharacterSaveObserver.Tick);
            RegisterPump(Pump.RecreationRune, "Recreation rune",
                RecreationRune.Tick);
            RegisterPump(Pump.MirrorRune, "Mirroring rune", MirrorRune.Tick);
            RegisterPump(Pump.Runtime, "numbered runtime", () => Runtime?.Tick());
            RegisterPump(Pump.Summons, "summon cleanup", PovSummonCleanup.Tick);
            RegisterPump(Pump.Atlas, "Atlas", PovAtlasBridge.Tick);
            RegisterPump(Pump.Anvil, "private anvil", PrivateBeyondAnvil.Tick);
            RegisterPump(Pump.RunicChest, "personal rune storage",
                PrivateRunicChest.Tick);
            RegisterPump(Pump.ProphecyXp, "Prophecy credit transport",
                ProphecyXpBridge.Tick);
            RegisterPump(Pump.Prophecy, "Prophecies", ProphecyService.Tick);
            RegisterPump(Pump.Retirement, "completed record maintenance",
                CompletedRecordRetirement.Tick);
            RegisterPump(Pump.ProphecyView, "Prophecy presentation",
                ProphecyView.Tick);
            RegisterPump(Pump.QuestView, "quest presentation",
                QuestPreviewService.Tick);
            RegisterPump(Pump.MarketView, "marketplace presentation",
                MarketplaceView.Tick);
            RegisterPump(Pump.MarketClient, "marketplace client",
                () => Runtime?.Client?.TickMarketplace());
            RegisterPump(Pump.WalkMap, "Rift map",
                () => RiftWalk?.MapTick());
            RegisterPump(Pump.ShrineBuffs, "shrine buffs", RiftShrineBuffs.Tick);
            RegisterPump(Pump.ShrineEffects, "shrine effects",
                RiftShrinePresentation.TickEffects);
            RegisterPump(Pump.ShrineHud, "shrine display", RiftShrineHud.Tick);
            RegisterPump(Pump.ConclaveArmy, "Conclave helpers",
                ConclaveArmy.Tick);
            RegisterPump(Pump.ConclaveClear, "Conclave cleanup",
                ConclaveArmy.TickClear);
            RegisterPump(Pump.OdinWeather, "Odin weather", OdinWeather.Tick);
            RegisterPump(Pump.MirrorEncounter, "player reflections",
                MirrorEncounter.Tick);
            RegisterPump(Pump.LayoutWarm, "room preparation",
                () => RiftRoomSessionCache.TickWarm(RemainingPreparation()));
            RegisterPump(Pump.CompactMap, "compact map layout",
                CompactMapHudLayout.Tick);
            RegisterPump(Pump.ProphecyHud, "Prophecy display",
                ProphecyHud.Tick);
            RegisterPump(Pump.ProphecyNotice, "Prophecy notices",
                ProphecyFulfilmentNotice.Tick);
            RegisterPump(Pump.RecoveryDialog, "recovery controls",
                RecoveryDialog.Tick);
            RegisterPump(Pump.RecoveryWithdrawal, "recovery withdrawal",
                PrivateBeyondAnvil.TickRecoveryWithdrawal);
            RegisterPump(Pump.ApiRefresh, "public API refresh", BeyondApi.Refresh);
            RegisterPump(Pump.Walk, "Rift runtime", () => RiftWalk?.Tick(RemainingPreparation()));
            RegisterPump(Pump.Construction, "Rift review preparation",
                () => RiftConstruction?.Tick(RemainingPreparation()));
            RegisterPump(Pump.Registry, "enemy registry preparation",
                TickRegistryPreparation);
        }

        /// <summary>
        /// Wraps a step in a RuntimeServicePump carrying its display name and a warning logger; the
        /// logger receives the service name with the error, so each message identifies which pump
        /// reported it.
        /// </summary>
        private void RegisterPump(Pump slot, string name, Action step)
        {
            _servicePumps[(int)slot] =
                new RuntimeServicePump(
                    name,
                    step,
                    (service, error) => Logger.LogWarning(
                        "Beyond " + service
                        + " will retry after an integration error; independent services continue: "
                        + error));
        }

        /// <summary>
        /// Passes Unity's unscaled time, which keeps advancing while Time.timeScale is zero, so
        /// pump timing is unaffected by pause or slow motion.
        /// </summary>
        private void TickService(Pump slot)
        {
            _servicePumps[(int)slot].Tick(Time.unscaledTimeAsDouble);
        }

        /// <summary>
        /// Scene instance for which RiftCreatures finished warming; compared with the live
        /// ZNetScene so warming runs again when a new world scene appears.
        /// </summary>
        private ZNetScene? _riftRegisteredScene;
        /// <summary>
        /// Unscaled time before which another warming attempt is skipped after a failure.
        /// </summary>
        private float _riftRegistryRetry;
        /// <summary>
        /// Unscaled time after which a repeated, unchanged failure may be logged again.
        /// </summary>
        private float _riftRegistryLogAt;
        /// <summary>
        /// Consecutive failures with the same message, capped at 5 and used as the backoff
        /// exponent.
        /// </summary>
        private int _riftRegistryFailures;
        private string _riftRegistryFailure = "";

        /// <summary>
        /// Advances enemy-registry preparation each frame and incrementally warms Rift creature
        /// data once per world scene, within the shared frame budget. A WarmStep that returns
        /// without throwing clears the failure streak even when warming is not yet complete; a
        /// throw schedules a retry with exponential backoff.
        /// </summary>
        private void TickRegistryPreparation()
        {
            // Runs before the scene checks, so late registry preparation keeps advancing even
            // while no world is loaded or the budget is spent.
            EnemyPrefabRegistry.TickLatePreparation();
            // Optional creatures are ticked only after the core Rift creatures are ready and while
            // budget remains.
            if (RiftCreatures.Ready && RemainingPreparation() > 0.0)
            {
                OptionalRiftCreatures.Tick();
            }

            // No world scene: reset all registry bookkeeping and clear world-bound Rift creature
            // and Balrog effect state, so the next world starts warming from scratch with no
            // backoff pending.
            if (ZNetScene.instance == null)
            {
                _riftRegisteredScene = null;
                _riftRegistryFailures = 0;
                _riftRegistryFailure = "";
                _riftRegistryRetry = 0.0f;
                _riftRegistryLogAt = 0.0f;
                RiftCreatures.ClearWorld();
                BalrogBreathBurn.ClearWorld();
                BalrogFireBurn.ClearWorld();
                BalrogArmourBreak.ClearWorld();
                return;
            }

            // Skip when the item database is missing, this scene already finished warming, a
            // backoff is pending, or the frame's budget is gone.
            if (ObjectDB.instance == null
                || _riftRegisteredScene == ZNetScene.instance
                || Time.unscaledTime < _riftRegistryRetry
                || RemainingPreparation() <= 0.0)
            {
                return;
            }

            try
            {
                // One WarmStep per frame; true marks warming finished for this scene, which stops
                // further calls until the scene changes.
                if (RiftCreatures.WarmStep())
                {
                    _riftRegisteredScene = ZNetScene.instance;
                    LogLaterRegistry();
                }

                _riftRegistryFailures = 0;
                _riftRegistryFailure = "";
            }
            catch (Exception exception)
            {
                // A new message restarts the streak at 1; the same message raises it by one, up to
                // 5.
                bool changed = _riftRegistryFailure != exception.Message;
                _riftRegistryFailure = exception.Message;
                _riftRegistryFailures = changed
                    ? 1
                    : Math.Min(5, _riftRegistryFailures + 1);
                // Delay is 5 times 2 to the power of failures minus one, capped at 60 seconds:
                // streaks 1 to 5 give 5, 10, 20, 40 and 80 capped to 60, so a persistent error is
                // retried once a minute.
                _riftRegistryRetry = Time.unscaledTime
                    + Math.Min(
                        60,
                        5 * (1 << (_riftRegistryFailures - 1)));
                // A changed error is logged at once and an unchanged one at most every 60 seconds,
                // each time followed by the full registry status; the wording depends on whether
                // core Rift creatures were already ready when the failure occurred.
                if (changed || Time.unscaledTime >= _riftRegistryLogAt)
                {
                    _riftRegistryLogAt = Time.unscaledTime + 60.0f;
                    Logger.LogWarning(
                        (RiftCreatures.Ready
                            ? "Quest enemy equipment preparation is blocked; ordinary Rifts remain available. Retrying with bounded backoff: "
                            : "Rift actor preparation is blocked; paid admission remains disabled. Retrying with bounded backoff: ")
                        + exception.Message);
                    LogLaterRegistry();
                }
            }
        }

        internal bool ReduceOdinFlashes
        {
            get { return _odinReducedFlashes.Value; }
        }

        /// <summary>
        /// Set in Initialize once settings load and cleared by Shutdown only if it still refers to
        /// this object; console command delegates reach the plugin through it.
        /// </summary>
        internal static BeyondPlugin? Instance { get; private set; }
        /// <summary>
        /// Non-null only after BeyondSettings was constructed in Initialize; reading it before
        /// that, or after a settings failure, yields null despite the declared type.
        /// </summary>
        internal BeyondSettings Settings => _settings!;
        internal BeyondMusic? Music { get; private set; }
        internal BeyondNetworkBudget? NetworkBudget { get; private set; }
        internal GlobalChatService? GlobalChat { get; private set; }
        internal TrialRuntime? Runtime { get; private set; }
        internal RiftConstructionService? RiftConstruction { get; private set; }
        internal RiftWalkService? RiftWalk { get; private set; }
        internal RevivalService? Revival { get; private set; }
        /// <summary>
        /// Let world-side code write through this plugin's BepInEx log source.
        /// </summary>
        internal void LoggerForWorld(string message) => Logger.LogInfo(message);
        internal void WarnForWorld(string message) => Logger.LogWarning(message);

        /// <summary>
        /// Runs the staged startup. An early return inside Initialize leaves _loaded false and a
        /// thrown exception is logged; either way Shutdown then releases whatever stages were
        /// reached, and the finally keeps Shutdown running even if logging itself throws.
        /// </summary>
        private void Awake()
        {
            try {
                Initialize();
                if (!_loaded) Shutdown();
            } catch (Exception e) {
                try {
                    Logger.LogError("Beyond startup stopped; acquired resources will be released and saved evidence retained: " + e);
                } finally { Shutdown(); }
            }
        }

        /// <summary>
        /// Stages are ordered so each failure point returns with only earlier stages marked: a
        /// data-path failure stops before any global state, a settings failure after global state,
        /// a hook failure after services are built. _loaded is set only once pumps exist, and
        /// global chat starts last in its own try so a chat failure disables chat without failing
        /// startup.
        /// </summary>
        private void Initialize()
        {
            L.Initialize(Logger);
            TestSaveDirectory.Apply(Logger);
            try {
                // Local data paths must resolve before anything else touches saved data, so a
                // failure here returns with no stage flag set.
                BeyondDataPaths.Initialize();
            } catch (Exception exception) {
                Logger.LogError(
                    "Beyond local-data migration is blocked; originals are retained. Resolve the reported evidence before playing Beyond: "
                    + exception);
                return;
            }
            Logger.LogInfo("Beyond local recovery data (excluded from profile sharing): "
                + BeyondDataPaths.Root);
            // From here on Shutdown also disposes ServerCharacterOperations and stops performance
            // capture.
            _globalStateStarted = true;
            ServerCharacterOperations.Initialize();
            if (StoragePathGuard.Wine)
            {
                Logger.LogInfo("Wine/Proton " + StoragePathGuard.WineVersion
                    + " detected; Beyond storage path protections are active.");
            }
            // Performance capture receives the log writer, the Prophecy XP diagnostic queue and a
            // source for the current frame number.
            BeyondPerformance.Initialize(
                text => Logger.LogInfo(text),
                ProphecyXpBridge.QueueDiagnostics,
                () => Time.frameCount);
            try {
                _settings = new BeyondSettings(Config);
            } catch (Exception exception) {
                Logger.LogError("Beyond settings could not load safely; retained balance and configuration originals are preserved. Resolve the reported state before playing Beyond: " + exception);
                return;
            }
            // The layout object receives the config backup directory and is disposed right after
            // this entry is bound.
            using (var layout = new SettingsLayout(Config, BeyondDataPaths.ConfigBackups)) {
                _odinReducedFlashes = layout.Bind(
                    "00 - Interface", "Odin reduced flashes", false,
                    "Lower the brightness of Odin's local lightning effects. Client presentation only.");
            }
            // Services are built only after settings exist, since most take the settings object;
            // marking the stage first lets Shutdown dispose them even if hook installation below
            // fails.
            _servicesStarted = true;
            Instance = this;
            NetworkBudget = new BeyondNetworkBudget(_settings, Logger);
            Music = new BeyondMusic(_settings, Logger);
            Runtime = new TrialRuntime(_settings, Logger);
            RiftConstruction = new RiftConstructionService(Logger);
            RiftWalk = new RiftWalkService(_settings, Logger);
            Revival = new RevivalService(Logger);
            // Created outside the try so Shutdown can still unpatch any hooks installed before a
            // failure.
            _patches = new Harmony(PluginGuid);
            try {
                // Both PathOfValheiman feature checks run before PatchAll, so if either throws, no
                // hooks from this assembly are applied.
                Pov6Compatibility.Require(
                    "Beyond required integration",
                    "creatures", "items.details");
                Pov6Compatibility.Require(
                    "Player reflections", "stats", "equipment", "creatures.leave-alone");
                Creatures.LeaveAlone("Beyond_PlayerReflection", PluginGuid);
                PrivateBeyondAnvil.Validate();
                PrivateRunicChest.Validate();
                PrivateRunicChestPurchaseView.Validate();
                JoinMinimapPreparation.Initialize(Logger);
                // Applies every Harmony patch class in this assembly; the Install calls below add
                // further hooks through the same Harmony instance.
                _patches.PatchAll(typeof(BeyondPlugin).Assembly);
                // Balance logging is optional: a construction failure only logs a warning and
                // startup continues.
                if (_settings.EnemyBalanceLogging.Value)
                {
                    try
                    {
                        _enemyBalanceLog = new EnemyBalanceLog(_patches, text => Logger.LogInfo(text));
                    }
                    catch (Exception exception)
                    {
                        Logger.LogWarning(
                            "Optional enemy balance logging is unavailable; gameplay continues: " + exception.Message);
                    }
                }
                PovEnemyHealthNumbers.Install(_patches);
                BalrogFirePenetration.Install(_patches);
                OdinResistance.Install(_patches);
                RiftCombatModifiers.Install(_patches);
                EmpoweredTabletCombat.Install(_patches);
                BalrogBurnCompatibility.Install(_patches);
                BalrogRecoverySuppression.Install(_patches);
                BalrogGemHealthResistance.Install(_patches);
                // The bridge may return null, in which case no server character operations are
                // installed.
                if (ServerCharacterOperations.Present)
                {
                    ServerCharactersBridge? serverCharacters =
                        ServerCharactersBridge.Initialize(_patches, this, Logger);
                    if (serverCharacters != null)
                    {
                        ServerCharacterOperations.Install(serverCharacters);
                    }
                }
            }
            catch (Exception e) {
                Logger.LogError("Beyond could not install its scoped game hooks and has stopped: " + e);
                return;
            }

            // BepInEx keeps loaded plugins keyed by GUID; the version found is only used in status
            // and log text.
            if (Chainloader.PluginInfos.TryGetValue(PathOfValheimanGuid, out var dependency))
            {
                _targetVersion = dependency.Metadata.Version.ToString();
            }

            // Marked before subscribing so Shutdown always unsubscribes; removing a handler that
            // was never added leaves a C# event unchanged.
            _eventsStarted = true;
            // Vanilla prefabs trigger content registration, full prefab registration triggers
            // asset and registry checks, and item registration completes a deferred Void check.
            PrefabManager.OnPrefabsRegistered += OnPrefabsRegistered;
            ItemManager.OnItemsRegistered += OnVoidItemsRegistered;
            PrefabManager.OnVanillaPrefabsAvailable += RegisterContent;
            // These delegates go through Instance rather than this object, so after Shutdown
            // clears the singleton the status command reports inactive instead of reaching a
            // torn-down plugin.
            CommandManager.Instance.AddConsoleCommand(new StatusCommand(
                () => Instance?.Describe() ?? "Beyond foundation is not active.",
                text => Instance?.Logger.LogInfo(text)));
            CommandManager.Instance.AddConsoleCommand(new PerformanceCommand(
                text => Instance?.Logger.LogInfo(text)));
            CommandManager.Instance.AddConsoleCommand(new ConclaveCommand());
            CommandManager.Instance.AddConsoleCommand(new MarketplaceCommand());
            CommandManager.Instance.AddConsoleCommand(new MirrorCommand());
            CommandManager.Instance.AddConsoleCommand(new UnlockAllCommand());
            CommandManager.Instance.AddConsoleCommand(new BankAddCommand());
            CommandManager.Instance.AddConsoleCommand(new RewardStatusCommand());
            CommandManager.Instance.AddConsoleCommand(new RecreationCommand());
            CommandManager.Instance.AddConsoleCommand(new MirroringCommand());
            CommandManager.Instance.AddConsoleCommand(new EmpoweredCommand());
            CommandManager.Instance.AddConsoleCommand(new AtlasCommand());
            CommandManager.Instance.AddConsoleCommand(new AtlasPointsCommand());
            // One console command per subcommand name: seven for Rift construction and seven for
            // Rift walking.
            foreach (string sub in new[] { "prepare", "catalogue", "status",
                "review", "view", "export", "cancel" })
                CommandManager.Instance.AddConsoleCommand(
                    new RiftConstructionCommand(sub));
            foreach (string sub in new[] { "open", "enter", "exit", "heart", "shrine", "walk_status", "walk_cancel" })
                CommandManager.Instance.AddConsoleCommand(
                    new RiftWalkCommand(sub));
            QuestPreviewService.Initialize();
            EpicLootCompatibility.Initialize(Logger);
            StarLevelCompatibility.Initialize(Logger);
            PovAtlasBridge.Initialize(Logger);
            RiftXpBridge.Initialize(Logger);
            RiftShrineBuffs.Initialize(Logger);
            // Prophecy XP events are forwarded to ProphecyService.AcceptEvent.
            ProphecyXpBridge.Initialize(
                Logger,
                ProphecyService.AcceptEvent);
            NativePerformanceHooks.Initialize(text => Logger.LogInfo(text));
            Logger.LogInfo(
                "Beyond compatibility: " + Pov6Compatibility.Describe());
            // Pumps are built before _loaded is set, which is what lets Update start indexing
            // them.
            InitializeServicePumps();
            _loaded = true;
            // The public API reads the local bank balance and other data through these delegates;
            // its warnings go to this log.
            BeyondApi.Initialize(
                CharacterSave.TryGetLocalBankBalance,
                BeyondApiReader.Read,
                text => Logger.LogWarning(text));
            // A failure constructing chat or its view disposes whatever was created and leaves the
            // plugin running without chat.
            try {
                GlobalChat = new GlobalChatService(Config, Logger);
                _globalChatView = new GlobalChatView(GlobalChat, Config);
            } catch (Exception exception) {
                StopGlobalChat(exception);
            }
            Logger.LogInfo("Beyond 0.131.29 experimental Trial loaded; PathOfValheiman " + _targetVersion + ". Use the separate test profile and test saves.");
        }

        /// <summary>
        /// Handler for Jotunn's vanilla-prefabs event. Each content family sits in its own try so
        /// one failure does not prevent the others. Only the Trial enemy prefab blocks anything on
        /// failure: new Trial starts are refused with a player-facing reason, while the other
        /// families are only logged.
        /// </summary>
        private void RegisterContent()
        {
            if (!_loaded) return;
            try { MirrorCreatures.Register(); }
            catch (Exception e) { Logger.LogWarning(
                "Player reflections are unavailable: " + e.Message); }
            try {
                TrialEnemyDirector.RegisterPrefab();
            } catch (System.Exception e) {
                Logger.LogError("Beyond content registration failed: " + e);
                Runtime?.BlockStarts("Beyond content is unavailable. Check the host log and restart after fixing dependencies.");
            }
            try {
                VoidCreatures.Register();
                Logger.LogInfo("Void creatures registered: Beyond_VoidEidolon, "
                    + "Beyond_Riftstalker, Beyond_HollowCantor, "
                    + "Beyond_VoidBlob (no rewards).");
            } catch (Exception e) {
                Logger.LogError("Void creature registration failed; do not use their spawn commands: "
                    + e);
            }
            try { ConclavePrefabs.Register(); }
            catch (Exception e) {
                // Conclave failures are recorded on ConclavePrefabs as well as logged.
                ConclavePrefabs.RecordFailure(e);
                Logger.LogError("Conclave registration failed; existing floors remain available. Do not spawn Conclave actors: " + e);
            }
            try {
                OdinEffects.Prepare();
                OdinSound.Prepare();
                OdinCreatures.Register();
                Logger.LogInfo(
                    "Odin development creatures registered: Beyond_Odin, Beyond_OdinRaven, Beyond_OdinValkyrie (Allfather ascension tribute; native acceptance pending).");
            }
            catch (System.Exception exception)
            {
                Logger.LogError("Odin optional content unavailable; do not use its spawn commands: " + exception);
            }
            try {
                BalrogCreatures.Register();
                Logger.LogInfo(BalrogCreatures.Status());
            } catch (System.Exception exception) {
                Logger.LogError("Balrog optional development content unavailable; do not spawn: " + exception);
            }
        }

        /// <summary>
        /// Per-frame driver. Language and balance logging run before the BeyondUpdate timing
        /// envelope; everything after them up to the public API refresh is timed inside it in
        /// nested buckets. The Rift preparation window starts only after the save, runtime, local,
        /// Prophecy and presentation pumps, so those never consume the 1.5 ms budget.
        /// </summary>
        private void Update()
        {
            if (!_loaded) return;
            // Begins the compact map layout's frame before any pump; its own pump runs later, in
            // LateUpdate.
            CompactMapHudLayout.BeginFrame();
            TickService(Pump.Language);
            TickService(Pump.BalanceLog);
            // The three flags passed are: no local player, no scene or teleporting; time scale at
            // or below zero; and whether the application has focus.
            if (BeyondPerformance.Enabled)
            {
                Player? frameLocal = Player.m_localPlayer;
                BeyondPerformance.Frame(
                    frameLocal == null
                    || ZNetScene.instance == null
                    || frameLocal.IsTeleporting(),
                    Time.timeScale <= 0.0f,
                    Application.isFocused);
            }

            // Each Begin returns a token that the matching End in a finally consumes, so every
            // bucket is closed even if a pump throws.
            long update = BeyondPerformance.Begin(
                PerformanceBucket.BeyondUpdate);
            try
            {
                TickService(Pump.ServerCharacters);
                TickService(Pump.Revival);
                long observers = BeyondPerformance.Begin(
                    PerformanceBucket.SaveObservers);
                try
                {
                    TickService(Pump.SaveObserver);
                    TickService(Pump.RecreationRune);
                    TickService(Pump.MirrorRune);
                }
                finally
                {
                    BeyondPerformance.End(
                        PerformanceBucket.SaveObservers,
                        observers);
                }
                long runtime = BeyondPerformance.Begin(
                    PerformanceBucket.Runtime);
                try
                {
                    TickService(Pump.Runtime);
                }
                finally
                {
                    BeyondPerformance.End(
                        PerformanceBucket.Runtime,
                        runtime);
                }
                long local = BeyondPerformance.Begin(
                    PerformanceBucket.LocalServices);
                try
                {
                    TickService(Pump.Summons);
                    TickService(Pump.Atlas);
                    TickService(Pump.Anvil);
                    TickService(Pump.RunicChest);
                    // Global chat is not a pump: it is ticked directly and, on any exception,
                    // disposed; only Initialize creates it, so it stays off for the rest of the
                    // session.
                    if (GlobalChat != null)
                    {
                        try
                        {
                            Player? localChat = Player.m_localPlayer;
                            // A living local player with a nonzero ID in a loaded world with a
                            // nonzero UID; combined with the runtime client's chat access, where a
                            // missing client counts as no access.
                            bool singlePlayer = localChat != null
                                && !localChat.IsDead()
                                && localChat.GetPlayerID() != 0L
                                && ZNet.instance != null
                                && ZNet.instance.GetWorld() != null
                                && ZNet.instance.GetWorldUID() != 0L;
                            _globalChatEligible = GlobalChat.CanParticipate(
                                Runtime?.Client?.GlobalChatAccess == true,
                                singlePlayer);
                            // Name, world UID and player ID fall back to empty text or zero when
                            // the player or world is missing.
                            GlobalChat.Tick(
                                _globalChatEligible,
                                Player.m_localPlayer?.GetPlayerName() ?? "",
                                ZNet.instance == null
                                    || ZNet.instance.GetWorld() == null
                                        ? 0L
                                        : ZNet.instance.GetWorldUID(),
                                Player.m_localPlayer?.GetPlayerID() ?? 0L);
                        }
                        catch (Exception exception)
                        {
                            StopGlobalChat(exception);
                        }
                    }
                }
                finally
                {
                    BeyondPerformance.End(
                        PerformanceBucket.LocalServices,
                        local);
                }
                TickService(Pump.ProphecyXp);
                long prophecies = BeyondPerformance.Begin(
                    PerformanceBucket.Prophecy);
                try
                {
                    TickService(Pump.Prophecy);
                }
                finally
                {
                    BeyondPerformance.End(
                        PerformanceBucket.Prophecy,
                        prophecies);
                }
                TickService(Pump.Retirement);
                long presentation = BeyondPerformance.Begin(
                    PerformanceBucket.Presentation);
                try
                {
                    TickService(Pump.ProphecyView);
                    TickService(Pump.QuestView);
                    TickService(Pump.MarketView);
                    TickService(Pump.MarketClient);
                }
                finally
                {
                    BeyondPerformance.End(
                        PerformanceBucket.Presentation,
                        presentation);
                }
            // Starts the frame's 1.5 ms preparation window; Walk, Construction, Registry and
            // LayoutWarm all measure against this timestamp.
            _preparationFrameStarted =
                System.Diagnostics.Stopwatch.GetTimestamp();
            // Alternating the order gives each of Walk and Construction the first, fullest share
            // of the budget on every other frame.
            _walkPreparationFirst = !_walkPreparationFirst;
            long rifts = BeyondPerformance.Begin(PerformanceBucket.Rifts);
            try
            {
                if (_walkPreparationFirst)
                {
                    TickService(Pump.Walk);
                    TickService(Pump.Construction);
                }
                else
                {
                    TickService(Pump.Construction);
                    TickService(Pump.Walk);
                }
            }
            finally
            {
                BeyondPerformance.End(
                    PerformanceBucket.Rifts,
                    rifts);
            }
            // Registry preparation follows the Rift pumps, so it only warms creatures when they
            // left budget over.
            long registry = BeyondPerformance.Begin(
                PerformanceBucket.RegistryPreparation);
            try
            {
                TickService(Pump.Registry);
            }
            finally
            {
                BeyondPerformance.End(
                    PerformanceBucket.RegistryPreparation,
                    registry);
            }
            // Room warming is the last budgeted pump and receives whatever remains.
            long preparation = BeyondPerformance.Begin(
                PerformanceBucket.Preparation);
            try
            {
                TickService(Pump.LayoutWarm);
            }
            finally
            {
                BeyondPerformance.End(
                    PerformanceBucket.Preparation,
                    preparation);
            }
            // Rift map, shrine, Conclave, Odin weather and reflection pumps are timed in the same
            // Presentation bucket used earlier in the frame.
            long maps = BeyondPerformance.Begin(
                PerformanceBucket.Presentation);
            try
            {
                TickService(Pump.WalkMap);
                TickService(Pump.ShrineBuffs);
                TickService(Pump.ShrineEffects);
                TickService(Pump.ShrineHud);
                TickService(Pump.ConclaveArmy);
                TickService(Pump.ConclaveClear);
                TickService(Pump.OdinWeather);
                TickService(Pump.MirrorEncounter);
            }
            finally
            {
                BeyondPerformance.End(
                    PerformanceBucket.Presentation,
                    maps);
            }
        }
            finally
            {
                BeyondPerformance.End(
                    PerformanceBucket.BeyondUpdate,
                    update);
            }
            // Outside the envelope and last, so the public API sees the state every other Update
            // pump produced this frame.
            TickService(Pump.ApiRefresh);
        }

        /// <summary>
        /// Runs after all Update calls of the frame. The runtime's late update is called directly
        /// rather than through a pump; HUD and dialog pumps then run under Presentation timing, and
        /// the chat view uses the eligibility Update computed this frame.
        /// </summary>
        private void LateUpdate()
        {
            if (!_loaded) return;
            long envelope = BeyondPerformance.Begin(
                PerformanceBucket.BeyondLateUpdate);
            try
            {
                Runtime?.LateUpdate();
                long presentation = BeyondPerformance.Begin(
                    PerformanceBucket.Presentation);
                try
                {
                    if (_globalChatView != null)
                    {
                        try { _globalChatView.Tick(_globalChatEligible); }
                        catch (Exception exception) { StopGlobalChat(exception); }
                    }
                    TickService(Pump.CompactMap);
                    TickService(Pump.ProphecyHud);
                    TickService(Pump.ProphecyNotice);
                    TickService(Pump.RecoveryDialog);
                    TickService(Pump.RecoveryWithdrawal);
                }
                finally
                {
                    BeyondPerformance.End(
                        PerformanceBucket.Presentation,
                        presentation);
                }
            }
            finally
            {
                BeyondPerformance.End(
                    PerformanceBucket.BeyondLateUpdate,
                    envelope);
            }
        }

        /// <summary>
        /// Logs only the exception type name, then tears chat down.
        /// </summary>
        private void StopGlobalChat(Exception error) {
            Logger.LogWarning("Beyond global chat is unavailable; ordinary gameplay continues (" + error.GetType().Name + ").");
            DisposeGlobalChat();
        }

        /// <summary>
        /// Clears eligibility first, disposes the view before the service it was built on, ignores
        /// dispose errors and nulls each field in finally, so calling it again does nothing.
        /// Shutdown also lists it as a step.
        /// </summary>
        private void DisposeGlobalChat() {
            _globalChatEligible = false;
            try { _globalChatView?.Dispose(); }
            catch (Exception) { } finally { _globalChatView = null; }
            try { GlobalChat?.Dispose(); }
            catch (Exception) { } finally { GlobalChat = null; }
        }

        /// <summary>
        /// Handler for Jotunn's prefab-registered event. Registers the runes, records the asset
        /// probe and logs a first enemy-registry snapshot, which may be incomplete because
        /// PathOfValheiman sources can register later; LogLaterRegistry reports again when Rift
        /// warming finishes or fails. Odin and Balrog registration is attempted again here, with
        /// failures logged as warnings.
        /// </summary>
        private void OnPrefabsRegistered()
        {
            if (!_loaded) return;
            RecreationRune.Register();
            MirrorRune.Register();
            _assetReport = VisualAssets.Probe();
            Logger.LogInfo("Beyond asset probe:\n" + _assetReport);
            if (EnemyPrefabRegistry.CheckScene(out var registry)) {
                Logger.LogInfo(registry);
            } else {
                Logger.LogWarning(registry + " Initial snapshot; late PoV source registration may still be pending.");
            }
            ConclavePrefabs.CheckScene(out var conclave);
            Logger.LogInfo(conclave);
            try { OdinEffects.Prepare(); OdinSound.Prepare(); OdinCreatures.Register(); } catch (Exception e) { Logger.LogWarning("Odin world-registration check failed; optional spawn content remains unavailable: " + e.Message); }
            Logger.LogInfo(OdinCreatures.Status());
            Logger.LogInfo(OdinSound.Status());
            try { BalrogCreatures.Register(); Logger.LogInfo(BalrogCreatures.Status()); } catch (Exception e) { Logger.LogWarning("Balrog optional world registration failed: " + e.Message); }
            // The Void check needs an animation weapon from ObjectDB; if it is not there yet, the
            // pending flag lets the later items-registered event run the check instead.
            _voidRegistryPending = true;
            if (!VoidBlob.CheckWeapon())
            {
                Logger.LogInfo("Void spawn registry: waiting for ObjectDB animation-weapon registration.");
                return;
            }
            OnVoidItemsRegistered();
        }

        /// <summary>
        /// Logs registry completeness together with Rift creature status, as info when complete and
        /// as a warning otherwise.
        /// </summary>
        private void LogLaterRegistry()
        {
            bool complete = EnemyPrefabRegistry.CheckScene(
                out string registry);
            string result = "Beyond later world-registry check: " + registry
                + " " + RiftCreatures.Status;
            if (complete) Logger.LogInfo(result); else Logger.LogWarning(result);
        }

        /// <summary>
        /// Reached from OnPrefabsRegistered or the items-registered event; the pending flag makes
        /// only the first call after a prefab registration run the check, and it needs a live
        /// scene.
        /// </summary>
        private void OnVoidItemsRegistered()
        {
            if (!_loaded || !_voidRegistryPending || ZNetScene.instance == null) return;
            _voidRegistryPending = false;
            if (VoidCreatures.CheckScene(out var registry)) Logger.LogInfo(registry);
            else Logger.LogError(registry);
        }

        /// <summary>
        /// Status text for the console command. Parts from absent services come out of the
        /// null-conditional reads as null and concatenate as empty text.
        /// </summary>
        private string Describe()
        {
            if (!_loaded) {
                return "Beyond foundation is not active.";
            }
            // Reads the Floor 0 Trial rules from a settings snapshot for the gate, survival, coin
            // pool and participant figures.
            FloorRules rules = _settings!.SnapshotTrial();
            return "Beyond 0.131.29 | PathOfValheiman " + _targetVersion + "\n"
                + $"Floor 0 Trial: gate {rules.EntryWindowSeconds}s, survival {rules.SurvivalSeconds}s, shared coin pool {rules.CoinPool}, participant cap {rules.ParticipantLimit}.\n"
                + "Experimental Beyond: " + Runtime?.Status + "\n"
                + Runtime?.IslandStatus + "\n" + Runtime?.Client?.GroundStatus + "\n"
                + RiftWalk?.RecoveryDiagnosticStatus + "\n"
                + _assetReport + "\n" + OdinCreatures.Status() + "\n"
                + OdinSound.Status() + "\n"
                + EpicLootCompatibility.Status + "\n" + StarLevelCompatibility.Status + "\n"
                + NetworkBudget?.Status;
        }

        /// <summary>
        /// Unity can call OnGUI several times per frame for layout and input events; revival
        /// drawing is skipped until startup completes.
        /// </summary>
        private void OnGUI() {
            if (_loaded) {
                Revival?.Draw();
            }
        }

        private readonly PluginShutdown _shutdown = new PluginShutdown();

        /// <summary>
        /// Shutdown may already have run from Awake if startup failed, so each of its steps checks
        /// for missing state.
        /// </summary>
        private void OnDestroy()
        {
            Shutdown();
        }

        /// <summary>
        /// Passes a step that clears _loaded, an ordered list of named releases, and an error
        /// logger that names the failing step. Jotunn event handlers are listed first, Harmony
        /// hooks near the end and the singleton last. Instance-owned services are nulled in finally
        /// so a repeated pass skips them; static services are released only if their stage flag
        /// shows they were started, while the recovery dialog and compact HUD placement are
        /// released without a flag check.
        /// </summary>
        private void Shutdown()
        {
            _shutdown.Run(
            () => _loaded = false,
            new (string, Action)[] {
            ("prefab registered event", () => { if (_eventsStarted) PrefabManager.OnPrefabsRegistered -= OnPrefabsRegistered; }),
            ("items registered event", () => { if (_eventsStarted) ItemManager.OnItemsRegistered -= OnVoidItemsRegistered; }),
            ("vanilla prefab event", () => { if (_eventsStarted) PrefabManager.OnVanillaPrefabsAvailable -= RegisterContent; }),
            ("public API", () => { if (_servicesStarted) BeyondApi.Shutdown(); }),
            ("server character operations", () => {
                // ServerCharacterOperations was initialized right after _globalStateStarted was
                // set, so that flag guards its disposal.
                if (_globalStateStarted) ServerCharacterOperations.Dispose(); }),
            ("network budget", () => { try { NetworkBudget?.Release(true); }
                finally { NetworkBudget = null; }}),
            ("global chat", DisposeGlobalChat),
            ("revival", () => { try { Revival?.Dispose(); }
                finally { Revival = null; }}),
            ("performance capture", () => {
                // Writes the final performance report to the log when capture was enabled.
                if (_globalStateStarted && BeyondPerformance.Enabled) {
                    Logger.LogInfo(BeyondPerformance.Stop()); }}),
            ("enemy balance capture", () => { try { _enemyBalanceLog?.Dispose(); }
                finally { _enemyBalanceLog = null; }}),
            ("completed record worker", () => { if (_servicesStarted) CompletedRecordRetirement.Dispose(); }),
            ("native performance hooks", () => { if (_servicesStarted) NativePerformanceHooks.Dispose(); }),
            ("summon observations", () => {
                if (_servicesStarted) PovSummonCleanup.Clear(); }),
            ("music", () => { try { Music?.Dispose(); }
                finally { Music = null; }}),
            ("Rift XP bridge", () => { if (_servicesStarted) RiftXpBridge.Dispose(); }),
            ("shrine buffs", () => { if (_servicesStarted) RiftShrineBuffs.Dispose(); }),
            ("shrine effects", () => { if (_servicesStarted) RiftShrinePresentation.ClearEffects(); }),
            ("shrine HUD", () => { if (_servicesStarted) RiftShrineHud.Dispose(); }),
            ("Epic Loot bridge", () => {
                if (_servicesStarted) EpicLootCompatibility.Dispose(); }),
            ("star level bridge", () => {
                if (_servicesStarted) StarLevelCompatibility.Dispose(); }),
            ("quest preview service", () => {
                if (_servicesStarted) QuestPreviewService.Dispose(); }),
            ("Prophecy notice", () => { if (_servicesStarted) ProphecyFulfilmentNotice.Dispose(); }),
            ("recovery dialog", () => RecoveryDialog.Dispose()),
            ("compact HUD placement", () => CompactMapHudLayout.Dispose()),
            ("Prophecy HUD", () => {
                if (_servicesStarted) ProphecyHud.Dispose(); }),
            ("Prophecy view", () => {
                if (_servicesStarted) ProphecyView.Dispose(); }),
            ("marketplace view", () => {
                if (_servicesStarted) MarketplaceView.Dispose(); }),
            ("Prophecy XP journals", () => {
                if (_servicesStarted) ProphecyXpBridge.Dispose(); }),
            ("Prophecy service", () => {
                if (_servicesStarted) ProphecyService.Dispose(); }),
            ("private anvil", () => {
                if (_servicesStarted) PrivateBeyondAnvil.Dispose(); }),
            ("anvil presentation", () => {
                if (_servicesStarted) Pov71AnvilLook.Dispose(); }),
            ("private runic chest", () => {
                if (_servicesStarted) PrivateRunicChest.Dispose(); }),
            ("runic chest purchase view", () => {
                if (_servicesStarted) PrivateRunicChestPurchaseView.Dispose(); }),
            ("runic chest presentation", () => {
                if (_servicesStarted) PersonalRunicChestLook.Dispose(); }),
            ("numbered runtime", () => { try { Runtime?.Dispose(); }
                finally { Runtime = null; }}),
            ("Atlas bridge", () => {
                if (_servicesStarted) PovAtlasBridge.Dispose(); }),
            ("Rift construction", () => { try { RiftConstruction?.Dispose(); }
                finally { RiftConstruction = null; }}),
            ("Rift walking", () => { try { RiftWalk?.Dispose(); }
                finally { RiftWalk = null; }}),
            ("Rift room assets", () => {
                if (_servicesStarted) RiftRoomSessionCache.ClearWorld(); }),
            ("Rift creatures", () => {
                if (_servicesStarted) RiftCreatures.ClearWorld(); }),
            ("Odin effects", () => {
                if (_servicesStarted) OdinEffects.Dispose(); }),
            ("Odin sounds", () => {
                if (_servicesStarted) OdinSound.Dispose(); }),
            ("Odin bleed", () => {
                if (_servicesStarted) OdinBleed.Dispose(); }),
            ("Odin weather", () => {
                if (_servicesStarted) OdinWeather.Dispose(); }),
            ("Void assets", () => {
                if (_servicesStarted) VoidModels.Dispose(); }),
            ("Conclave assets", () => {
                if (_servicesStarted) ConclaveArt.Dispose(); }),
            ("Balrog assets", () => {
                if (_servicesStarted) BalrogArt.Dispose(); }),
            ("Balrog breath burn", () => {
                if (_servicesStarted) BalrogBreathBurn.ClearWorld(); }),
            ("Balrog fire burn", () => {
                if (_servicesStarted) BalrogFireBurn.ClearWorld(); }),
            ("Balrog armour break", () => {
                if (_servicesStarted) BalrogArmourBreak.ClearWorld(); }),
            ("native game hooks", () => { try { _patches?.UnpatchSelf(); }
                finally { _patches = null; }}),
            ("plugin singleton", () => { if (ReferenceEquals(Instance, this)) { Instance = null; }})
            },
            (name, error) => Logger.LogError(
                "Beyond " + name
                + " cleanup failed; remaining releases continue and recovery evidence is retained: "
                + error)
            );
        }
    }
}
