/*
 * Starts, runs and stops a BepInEx plugin for Valheim. Awake runs Initialize in stages, and each
 * stage that completes sets a flag (_globalStateStarted, _servicesStarted, _eventsStarted, and
 * finally _loaded). Shutdown reads those flags to release only what was acquired. Initialize wires
 * up settings, services, Harmony patches, Jotunn event handlers and console commands; the Jotunn
 * registration callbacks then register creature content once _loaded is true. Update and
 * LateUpdate tick the services each frame in a fixed order and time each group in
 * BeyondPerformance buckets. Rift work shares a 1.5 ms budget per frame. Shutdown runs on failed
 * startup or on destroy and hands a named list of release steps to PluginShutdown.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using Beyond.Api;
using Beyond.Core;
using Beyond.Plugin.Integration;
using Beyond.Plugin.Runtime;
using Beyond.Plugin.World;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using HarmonyLib;
using UnityEngine;
namespace Beyond.Plugin
{
    /// <summary>
    /// Jotunn and PathOfValheiman are hard dependencies with minimum versions. The other entries
    /// are soft, so BepInEx loads those plugins first when they are installed. The Jotunn
    /// NetworkCompatibility attribute requires every peer to have this mod, with versions matching
    /// down to the patch level.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid, "2.30.2")]
    [BepInDependency(PathOfValheimanGuid, "6.0.16")]
    [BepInDependency("randyknapp.mods.epicloot", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("MidnightsFX.StarLevelSystem", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("org.bepinex.plugins.servercharacters", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("org.bepinex.plugins.network", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("org.bepinex.plugins.valheim_plus", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("VitByr.VBNetTweaks", BepInDependency.DependencyFlags.SoftDependency)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Patch)]
    public sealed class BeyondPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// The same GUID is the Harmony id used for patching and unpatching, and the owner id
        /// passed to Creatures.LeaveAlone.
        /// </summary>
        public const string PluginGuid = "mellarel.beyond";
        public const string PluginName = "Beyond";
        public const string PluginVersion = "0.128.1";
        /// <summary>
        /// Used both for the hard dependency and to look up the installed PathOfValheiman version
        /// for _targetVersion.
        /// </summary>
        public const string PathOfValheimanGuid = "treextr.pathofvalheiman";

        /// <summary>
        /// Null until Initialize constructs it; Describe reads it only after _loaded is set.
        /// </summary>
        private BeyondSettings _settings;
        /// <summary>
        /// Set only when core initialization succeeds. It gates every Unity callback and Jotunn
        /// handler here, and Shutdown passes PluginShutdown a delegate that clears it.
        /// </summary>
        private bool _loaded;
        /// <summary>
        /// These three flags record how far Initialize got, so Shutdown skips static services that
        /// were never initialized and skips events that were never subscribed.
        /// </summary>
        private bool _globalStateStarted;
        private bool _servicesStarted;
        private bool _eventsStarted;
        /// <summary>
        /// Armed by OnPrefabsRegistered and consumed once by OnVoidItemsRegistered. The Void scene
        /// check therefore runs once per prefab registration, from whichever event sees the weapon
        /// ready.
        /// </summary>
        private bool _voidRegistryPending;
        /// <summary>
        /// Describe shows this text until OnPrefabsRegistered replaces it with the
        /// VisualAssets.Probe result.
        /// </summary>
        private string _assetReport = "Asset probe pending world prefab registration.";
        /// <summary>
        /// Keeps "unknown" when the Chainloader has no entry for PathOfValheiman.
        /// </summary>
        private string _targetVersion = "unknown";
        private readonly PluginShutdown _shutdown = new PluginShutdown();
        /// <summary>
        /// The scene for which RiftCreatures.WarmStep reported completion. When ZNetScene.instance
        /// differs from it, warming starts again; it is cleared whenever no scene exists.
        /// </summary>
        private ZNetScene _riftRegisteredScene;
        /// <summary>
        /// Unscaled time before which no further warm step is tried after a failure.
        /// </summary>
        private float _riftRegistryRetry;
        /// <summary>
        /// Next time a repeated identical failure may be logged, which limits those warnings to one
        /// per 60 seconds.
        /// </summary>
        private float _riftRegistryLogAt;
        /// <summary>
        /// Consecutive failures with the same message, capped at 5; this count is the backoff
        /// exponent.
        /// </summary>
        private int _riftRegistryFailures;
        /// <summary>
        /// Last failure message. A different message resets the count to 1 and is logged at once.
        /// </summary>
        private string _riftRegistryFailure = "";
        /// <summary>
        /// Flipped every Update so RiftWalk and RiftConstruction take turns ticking first with the
        /// fuller share of the frame budget.
        /// </summary>
        private bool _walkPreparationFirst;
        /// <summary>
        /// PatchAll and every Install call register on this instance, so the UnpatchSelf step in
        /// Shutdown can undo them all by this id.
        /// </summary>
        private Harmony _patches;
        /// <summary>
        /// Exists only when the EnemyBalanceLogging setting is on and its constructor succeeded;
        /// otherwise Tick and Dispose are skipped through ?.
        /// </summary>
        private EnemyBalanceLog _enemyBalanceLog;
        /// <summary>
        /// Bound in the "00 - Interface" section with a default of false. The setting affects only
        /// the local client's presentation.
        /// </summary>
        private BepInEx.Configuration.ConfigEntry<bool> _odinReducedFlashes;

        internal bool ReduceOdinFlashes => _odinReducedFlashes.Value;

        /// <summary>
        /// Published only after settings and the config layout load. The last shutdown step clears
        /// it only if it still points at this plugin. Console commands resolve through it at call
        /// time.
        /// </summary>
        internal static BeyondPlugin Instance { get; private set; }
        internal BeyondSettings Settings => _settings;
        internal BeyondMusic Music { get; private set; }
        internal BeyondNetworkBudget NetworkBudget { get; private set; }
        internal GlobalChatService GlobalChat { get; private set; }
        internal TrialRuntime Runtime { get; private set; }
        internal RiftConstructionService RiftConstruction { get; private set; }
        internal RiftWalkService RiftWalk { get; private set; }
        internal RevivalService Revival { get; private set; }
        /// <summary>
        /// These forwarders let other types write to this plugin's BepInEx logger.
        /// </summary>
        internal void LoggerForWorld(string message) => Logger.LogInfo(message);

        internal void WarnForWorld(string message) => Logger.LogWarning(message);

        /// <summary>
        /// Initialize returns early, with _loaded false, when a stage fails; Shutdown then releases
        /// whatever the flags show was started. When Initialize throws, Shutdown sits in a finally
        /// block so it still runs even if logging the error throws.
        /// </summary>
        private void Awake()
        {
            try
            {
                Initialize();
                if (!_loaded) Shutdown();
            }
            catch (Exception error)
            {
                try { Logger.LogError("Beyond startup stopped; acquired resources will be released and saved evidence retained: " + error); }
                finally { Shutdown(); }
            }
        }

        /// <summary>
        /// Each stage that can fail returns before the next progress flag is set. That keeps
        /// Shutdown from touching services or events that were never set up.
        /// </summary>
        private void Initialize()
        {
            L.Initialize(Logger);
            TestSaveDirectory.Apply(Logger);
            // A failure here returns before _globalStateStarted is set, so Shutdown skips
            // ServerCharacterOperations.Dispose and the performance report.
            try { BeyondDataPaths.Initialize(); }
            catch (Exception error) { Logger.LogError("Beyond local-data migration is blocked; originals are retained. Resolve the reported evidence before playing Beyond: " + error); return; }
            Logger.LogInfo("Beyond local recovery data (excluded from profile sharing): " + BeyondDataPaths.Root);
            _globalStateStarted = true;
            ServerCharacterOperations.Initialize();
            if (StoragePathGuard.Wine)
                Logger.LogInfo("Wine/Proton " + StoragePathGuard.WineVersion + " detected; Beyond storage path protections are active.");
            // BeyondPerformance receives a log sink, the Prophecy XP diagnostics queue and a
            // frame-counter source.
            BeyondPerformance.Initialize(text => Logger.LogInfo(text), ProphecyXpBridge.QueueDiagnostics, () => Time.frameCount);
            // A failure here returns with _servicesStarted false, so none of the static service
            // disposals in Shutdown run.
            try { _settings = new BeyondSettings(Config); }
            catch (Exception error) { Logger.LogError("Beyond settings could not load safely; retained balance and configuration originals are preserved. Resolve the reported state before playing Beyond: " + error); return; }
            // The single Bind call is the body of the using statement, so the layout is disposed
            // right after this one setting is bound.
            using (SettingsLayout layout = new SettingsLayout(Config, BeyondDataPaths.ConfigBackups))
            _odinReducedFlashes = layout.Bind("00 - Interface", "Odin reduced flashes", false,
                "Lower the brightness of Odin's local lightning effects. Client presentation only.");
            // From this point Shutdown also disposes the static services guarded by this flag.
            _servicesStarted = true;
            Instance = this;
            NetworkBudget = new BeyondNetworkBudget(_settings, Logger);
            Music = new BeyondMusic(_settings, Logger);
            Runtime = new TrialRuntime(_settings, Logger);
            RiftConstruction = new RiftConstructionService(Logger);
            RiftWalk = new RiftWalkService(_settings, Logger);
            Revival = new RevivalService(Logger);
            // The Harmony instance exists before the try block, so patches applied before a later
            // failure can still be removed by UnpatchSelf.
            _patches = new Harmony(PluginGuid);
            try
            {
                // These requirement checks and validations run before any patch is applied. An
                // exception anywhere in this try block reaches the catch, which logs and returns
                // with _loaded false.
                Pov6Compatibility.Require("Beyond required integration", "creatures", "items.details");
                Pov6Compatibility.Require("Player reflections", "stats", "equipment", "creatures.leave-alone");
                Valheiman.Api.Creatures.LeaveAlone("Beyond_PlayerReflection", PluginGuid);
                PrivateBeyondAnvil.Validate();
                PrivateRunicChest.Validate();
                PrivateRunicChestPurchaseView.Validate();
                JoinMinimapPreparation.Initialize(Logger);
                // PatchAll applies the attribute-declared patches in this assembly; the Install
                // calls below add more patches on the same instance.
                _patches.PatchAll(typeof(BeyondPlugin).Assembly);
                if (_settings.EnemyBalanceLogging.Value)
                {
                    // Optional. A constructor failure is logged as a warning and startup continues
                    // with _enemyBalanceLog left null.
                    try { _enemyBalanceLog = new EnemyBalanceLog(_patches, text => Logger.LogInfo(text)); }
                    catch (Exception error) { Logger.LogWarning("Optional enemy balance logging is unavailable; gameplay continues: " + error.Message); }
                }
                PovEnemyHealthNumbers.Install(_patches);
                BalrogFirePenetration.Install(_patches);
                RiftCombatModifiers.Install(_patches);
                EmpoweredTabletCombat.Install(_patches);
                BalrogBurnCompatibility.Install(_patches);
                BalrogRecoverySuppression.Install(_patches);
                BalrogGemHealthResistance.Install(_patches);
                // The bridge is set up only when server characters are present, and installed only
                // when Initialize returns a bridge.
                if (ServerCharacterOperations.Present)
                {
                    ServerCharactersBridge server = ServerCharactersBridge.Initialize(_patches, this, Logger);
                    if (server != null) ServerCharacterOperations.Install(server);
                }
            }
            catch (Exception error)
            {
                // Returning here leaves _eventsStarted false, so Shutdown will not unsubscribe
                // handlers that were never added. Patches already applied are still undone by
                // UnpatchSelf.
                Logger.LogError("Beyond could not install its scoped game hooks and has stopped: " + error);
                return;
            }
            if (Chainloader.PluginInfos.TryGetValue(PathOfValheimanGuid, out PluginInfo pov)) _targetVersion = pov.Metadata.Version.ToString();
            // Set just before the subscriptions so that Shutdown removes the handlers.
            _eventsStarted = true;
            PrefabManager.OnPrefabsRegistered += OnPrefabsRegistered;
            ItemManager.OnItemsRegistered += OnVoidItemsRegistered;
            PrefabManager.OnVanillaPrefabsAvailable += RegisterContent;
            // The lambdas go through Instance at call time. After shutdown clears it, the status
            // command reports that Beyond is not active instead of reading a released plugin.
            CommandManager.Instance.AddConsoleCommand(new StatusCommand(() => Instance == null ? "Beyond foundation is not active." : Instance.Describe(), text => Instance?.Logger.LogInfo(text)));
            CommandManager.Instance.AddConsoleCommand(new PerformanceCommand(text => Instance?.Logger.LogInfo(text)));
            CommandManager.Instance.AddConsoleCommand(new ConclaveCommand());
            CommandManager.Instance.AddConsoleCommand(new MarketplaceCommand());
            CommandManager.Instance.AddConsoleCommand(new MirrorCommand());
            CommandManager.Instance.AddConsoleCommand(new UnlockAllCommand());
            CommandManager.Instance.AddConsoleCommand(new BankAddCommand());
            CommandManager.Instance.AddConsoleCommand(new RecreationCommand());
            CommandManager.Instance.AddConsoleCommand(new MirroringCommand());
            CommandManager.Instance.AddConsoleCommand(new EmpoweredCommand());
            CommandManager.Instance.AddConsoleCommand(new AtlasCommand());
            CommandManager.Instance.AddConsoleCommand(new AtlasPointsCommand());
            // Registers one RiftConstructionCommand for each of the seven actions.
            foreach (string action in new[] { "prepare", "catalogue", "status", "review", "view", "export", "cancel" })
                CommandManager.Instance.AddConsoleCommand(new RiftConstructionCommand(action));
            // Registers one RiftWalkCommand for each of the seven actions.
            foreach (string action in new[] { "open", "enter", "exit", "heart", "shrine",
                "walk_status", "walk_cancel" })
                CommandManager.Instance.AddConsoleCommand(new RiftWalkCommand(action));
            QuestPreviewService.Initialize();
            EpicLootCompatibility.Initialize(Logger);
            StarLevelCompatibility.Initialize(Logger);
            PovAtlasBridge.Initialize(Logger);
            RiftXpBridge.Initialize(Logger);
            RiftShrineBuffs.Initialize(Logger);
            // ProphecyService.AcceptEvent is the sink that the Prophecy XP bridge feeds.
            ProphecyXpBridge.Initialize(Logger, ProphecyService.AcceptEvent);
            NativePerformanceHooks.Initialize(text => Logger.LogInfo(text));
            Logger.LogInfo("Beyond compatibility: " + Pov6Compatibility.Describe());
            // _loaded is set before the public API and global chat start, so a chat failure
            // afterwards disables only chat.
            _loaded = true;
            // BeyondApi receives the local bank-balance lookup, a reader and a warning sink.
            BeyondApi.Initialize(CharacterSave.TryGetLocalBankBalance, BeyondApiReader.Read,
                text => Logger.LogWarning(text));
            // A chat failure goes through StopGlobalChat, which disposes any partly built view and
            // service and leaves both null. Update and LateUpdate then skip chat.
            try
            {
                GlobalChat = new GlobalChatService(Config, Logger);
                _globalChatView = new GlobalChatView(GlobalChat, Config);
            }
            catch (Exception error) { StopGlobalChat(error); }
            Logger.LogInfo("Beyond 0.128.1 experimental Trial loaded; PathOfValheiman " + _targetVersion + ". Use the separate test profile and test saves.");
        }

        /// <summary>
        /// Runs when Jotunn reports vanilla prefabs are available. Each content group has its own
        /// try block, so one failure does not stop the others. Only a TrialEnemyDirector failure
        /// blocks Trial starts.
        /// </summary>
        private void RegisterContent()
        {
            if (!_loaded) return;
            // Player reflections are optional, so their failure is logged only as a warning.
            try { MirrorCreatures.Register(); }
            catch (Exception error) { Logger.LogWarning("Player reflections are unavailable: " + error.Message); }
            try { TrialEnemyDirector.RegisterPrefab(); }
            catch (Exception error)
            {
                Logger.LogError("Beyond content registration failed: " + error);
                // Further Trial starts are refused with this message, while the plugin stays
                // loaded.
                Runtime?.BlockStarts("Beyond content is unavailable. Check the host log and restart after fixing dependencies.");
            }
            try
            {
                VoidCreatures.Register();
                Logger.LogInfo("Void creatures registered: Beyond_VoidEidolon, Beyond_Riftstalker, Beyond_HollowCantor, Beyond_VoidBlob (no rewards).");
            }
            catch (Exception error) { Logger.LogError("Void creature registration failed; do not use their spawn commands: " + error); }
            try { ConclavePrefabs.Register(); }
            catch (Exception error)
            {
                // The error is handed to ConclavePrefabs before logging, so Conclave code can
                // later report the failure.
                ConclavePrefabs.RecordFailure(error);
                Logger.LogError("Conclave registration failed; existing floors remain available. Do not spawn Conclave actors: " + error);
            }
            try
            {
                // Effects and sounds are prepared before the creatures register.
                // OnPrefabsRegistered repeats the same sequence.
                OdinEffects.Prepare();
                OdinSound.Prepare();
                OdinCreatures.Register();
                Logger.LogInfo("Odin development creatures registered: Beyond_Odin, Beyond_OdinRaven, Beyond_OdinValkyrie (Allfather ascension tribute; native acceptance pending).");
            }
            catch (Exception error) { Logger.LogError("Odin optional content unavailable; do not use its spawn commands: " + error); }
            try
            {
                BalrogCreatures.Register();
                Logger.LogInfo(BalrogCreatures.Status());
            }
            catch (Exception error) { Logger.LogError("Balrog optional development content unavailable; do not spawn: " + error); }
        }

        /// <summary>
        /// The first call runs even before loading completes; every later step needs _loaded.
        /// </summary>
        private void Update()
        {
            L.PollLanguage();
            if (!_loaded) return;
            _enemyBalanceLog?.Tick();
            // Tells BeyondPerformance whether this frame counts as idle: no local player, no
            // scene, teleporting, a time scale of zero, or an unfocused window.
            if (BeyondPerformance.Enabled)
            {
                Player frameLocalPlayer = Player.m_localPlayer;
                BeyondPerformance.Frame(
                    frameLocalPlayer == null || ZNetScene.instance == null || frameLocalPlayer.IsTeleporting(),
                    Time.timeScale <= 0f, Application.isFocused);
            }
            // An outer bucket wraps the nested buckets, and every End call sits in a finally
            // block. If a tick throws, its timing is still closed, the exception propagates to
            // Unity, and the rest of this frame's ticks are skipped.
            long beyondStarted = BeyondPerformance.Begin(PerformanceBucket.BeyondUpdate);
            try
            {
            if (ServerCharacterOperations.Present) ServerCharacterOperations.Tick();
            Revival?.Tick();
            // The save observers are timed as a separate bucket inside the outer one.
            long saveStarted = BeyondPerformance.Begin(PerformanceBucket.SaveObservers);
            try
            {
                NativeCharacterSaveObserver.Tick();
                RecreationRune.Tick();
                MirrorRune.Tick();
            }
            finally { BeyondPerformance.End(PerformanceBucket.SaveObservers, saveStarted); }
            long runtimeStarted = BeyondPerformance.Begin(PerformanceBucket.Runtime);
            try { Runtime?.Tick(); }
            finally { BeyondPerformance.End(PerformanceBucket.Runtime, runtimeStarted); }
            long localized = BeyondPerformance.Begin(PerformanceBucket.LocalServices);
            try
            {
                PovSummonCleanup.Tick();
                PovAtlasBridge.Tick();
                PrivateBeyondAnvil.Tick();
                PrivateRunicChest.Tick();
                // The eligibility result is stored for LateUpdate's view tick. The world UID is 0
                // without ZNet or a world, the player id is 0 without a local player, and the name
                // is then empty. An exception here stops only global chat.
                if (GlobalChat != null) try { _globalChatEligible = Runtime?.Client?.GlobalChatAccess == true; GlobalChat.Tick(_globalChatEligible, Player.m_localPlayer?.GetPlayerName() ?? "", ZNet.instance == null || ZNet.instance.GetWorld() == null ? 0 : ZNet.instance.GetWorldUID(), Player.m_localPlayer?.GetPlayerID() ?? 0); } catch (Exception error) { StopGlobalChat(error); }
            }
            finally { BeyondPerformance.End(PerformanceBucket.LocalServices, localized); }
            // This tick, and the CompletedRecordRetirement tick below, are timed only by the outer
            // BeyondUpdate bucket.
            ProphecyXpBridge.Tick();
            long prophecyStarted = BeyondPerformance.Begin(PerformanceBucket.Prophecy);
            try { ProphecyService.Tick(); }
            finally { BeyondPerformance.End(PerformanceBucket.Prophecy, prophecyStarted); }
            CompletedRecordRetirement.Tick();
            long presentationStarted = BeyondPerformance.Begin(PerformanceBucket.Presentation);
            try
            {
                ProphecyView.Tick();
                QuestPreviewService.Tick();
                MarketplaceView.Tick();
                Runtime?.Client?.TickMarketplace();
            }
            finally { BeyondPerformance.End(PerformanceBucket.Presentation, presentationStarted); }
            // The stopwatch starts here, so the 1.5 ms budget covers only the Rift, registry and
            // room-warming work below.
            System.Diagnostics.Stopwatch frameBudget = System.Diagnostics.Stopwatch.StartNew();
            // For example, with 0.4 ms elapsed this returns 1.1; past 1.5 ms it returns 0 rather
            // than a negative value.
            double Remaining() => Math.Max(0, 1.5 - frameBudget.Elapsed.TotalMilliseconds);
            _walkPreparationFirst = !_walkPreparationFirst;
            long riftsStarted = BeyondPerformance.Begin(PerformanceBucket.Rifts);
            try
            {
            // Whichever service ticks second gets only the budget left after the first.
            if (_walkPreparationFirst)
            {
                RiftWalk?.Tick(Remaining());
                RiftConstruction?.Tick(Remaining());
            }
            else
            {
                RiftConstruction?.Tick(Remaining());
                RiftWalk?.Tick(Remaining());
            }
            }
            finally { BeyondPerformance.End(PerformanceBucket.Rifts, riftsStarted); }
            long registryStarted = BeyondPerformance.Begin(PerformanceBucket.RegistryPreparation);
            try
            {
            EnemyPrefabRegistry.TickLatePreparation();
            // With no scene loaded, the backoff state and the per-world creature and Balrog caches
            // are reset, so the next world starts warming at once from a failure count of 0.
            if (ZNetScene.instance == null)
            {
                _riftRegisteredScene = null;
                _riftRegistryFailures = 0;
                _riftRegistryFailure = "";
                _riftRegistryRetry = 0f;
                _riftRegistryLogAt = 0f;
                RiftCreatures.ClearWorld();
                BalrogBreathBurn.ClearWorld();
                BalrogFireBurn.ClearWorld();
                BalrogArmourBreak.ClearWorld();
            }
            else if (ObjectDB.instance != null && _riftRegisteredScene != ZNetScene.instance &&
                Time.unscaledTime >= _riftRegistryRetry && Remaining() > 0)
            {
                // A warm step runs only when ObjectDB exists, this scene is not yet warmed, the
                // retry time has passed and budget remains.
                try
                {
                    // WarmStep is called once per frame until it returns true. The scene is then
                    // recorded so it is not warmed again, and the later registry check is logged.
                    if (RiftCreatures.WarmStep())
                    {
                        _riftRegisteredScene = ZNetScene.instance;
                        LogLaterRegistry();
                    }
                    // Any step that returns without throwing clears the failure state, even when
                    // warming is not yet complete.
                    _riftRegistryFailures = 0; _riftRegistryFailure = "";
                }
                catch (Exception error)
                {
                    // An identical message counts as a repeat; any new message restarts the count.
                    bool firstOrChanged = _riftRegistryFailure != error.Message;
                    _riftRegistryFailure = error.Message;
                    _riftRegistryFailures = firstOrChanged ? 1 : Math.Min(5, _riftRegistryFailures + 1);
                    // The delay doubles from 5 seconds: 1→5, 2→10, 3→20, 4→40, and at 5 it
                    // computes 80, which is capped at 60.
                    _riftRegistryRetry = Time.unscaledTime + Math.Min(60, 5 * (1 << (_riftRegistryFailures - 1)));
                    // A new message is logged immediately; a repeat is logged at most once per 60
                    // seconds.
                    if (firstOrChanged || Time.unscaledTime >= _riftRegistryLogAt)
                    {
                        _riftRegistryLogAt = Time.unscaledTime + 60f;
                        // The wording depends on RiftCreatures.Ready, which separates quest-enemy
                        // equipment failures from failures that keep paid admission disabled.
                        Logger.LogWarning((RiftCreatures.Ready
                            ? "Quest enemy equipment preparation is blocked; ordinary Rifts remain available. Retrying with bounded backoff: "
                            : "Rift actor preparation is blocked; paid admission remains disabled. Retrying with bounded backoff: ") + error.Message);
                        LogLaterRegistry();
                    }
                }
            }
            }
            finally { BeyondPerformance.End(PerformanceBucket.RegistryPreparation, registryStarted); }
            long preparationStarted = BeyondPerformance.Begin(PerformanceBucket.Preparation);
            // Room-session warming gets whatever budget the Rift and registry work left.
            try { RiftRoomSessionCache.TickWarm(Remaining()); }
            finally { BeyondPerformance.End(PerformanceBucket.Preparation, preparationStarted); }
            long presentationStarted2 = BeyondPerformance.Begin(PerformanceBucket.Presentation);
            try
            {
            // Map, HUD, shrine, Conclave, Odin and mirror presentation ticks run last and share
            // the Presentation bucket.
            RiftWalk?.MapTick();
            ProphecyHud.Tick();
            RiftShrineBuffs.Tick();
            RiftShrinePresentation.TickEffects();
            RiftShrineHud.Tick();
            ConclaveArmy.Tick();
            ConclaveArmy.TickClear();
            OdinWeather.Tick();
            MirrorEncounter.Tick();
            }
            finally { BeyondPerformance.End(PerformanceBucket.Presentation, presentationStarted2); }
            }
            finally { BeyondPerformance.End(PerformanceBucket.BeyondUpdate, beyondStarted); }
            // Runs after the outer bucket closes, so it is not timed as BeyondUpdate; an exception
            // in an earlier tick skips it.
            BeyondApi.Refresh();
        }

        /// <summary>
        /// Ticks the runtime's late step, then the chat view, using the eligibility Update computed
        /// this frame.
        /// </summary>
        private void LateUpdate()
        {
            if (!_loaded) return;
            long started = BeyondPerformance.Begin(PerformanceBucket.BeyondLateUpdate);
            try
            {
            Runtime?.LateUpdate();
            long presentationStarted = BeyondPerformance.Begin(PerformanceBucket.Presentation);
            try
            {
            // A view failure stops the whole global chat, service included.
            if (_globalChatView != null) try { _globalChatView.Tick(_globalChatEligible); } catch (Exception error) { StopGlobalChat(error); }
            ProphecyFulfilmentNotice.Tick();
            }
            finally { BeyondPerformance.End(PerformanceBucket.Presentation, presentationStarted); }
            }
            finally { BeyondPerformance.End(PerformanceBucket.BeyondLateUpdate, started); }
        }

        /// <summary>
        /// Only the exception's type name is logged, not its message.
        /// </summary>
        private void StopGlobalChat(Exception error)
        {
            Logger.LogWarning("Beyond global chat is unavailable; ordinary gameplay continues (" + error.GetType().Name + ").");
            DisposeGlobalChat();
        }

        /// <summary>
        /// Eligibility is cleared first. The view is disposed before the service it was built over.
        /// Each disposal swallows its own exception and nulls its field in a finally block, so a
        /// repeat call from Shutdown finds nothing left to release.
        /// </summary>
        private void DisposeGlobalChat()
        {
            _globalChatEligible = false;
            try { _globalChatView?.Dispose(); }
            catch (Exception) { }
            finally { _globalChatView = null; }
            try { GlobalChat?.Dispose(); }
            catch (Exception) { }
            finally { GlobalChat = null; }
        }

        /// <summary>
        /// Built together with GlobalChat; null whenever chat is unavailable.
        /// </summary>
        private GlobalChatView _globalChatView;
        /// <summary>
        /// Written in Update and read in LateUpdate.
        /// </summary>
        private bool _globalChatEligible;

        /// <summary>
        /// Runs on each Jotunn prefab registration. It registers the runes, records the asset
        /// probe, logs registry snapshots, and repeats the Odin and Balrog registration at warning
        /// level.
        /// </summary>
        private void OnPrefabsRegistered()
        {
            if (!_loaded) return;
            RecreationRune.Register();
            MirrorRune.Register();
            _assetReport = VisualAssets.Probe();
            Logger.LogInfo("Beyond asset probe:\n" + _assetReport);
            // This first snapshot may be incomplete; LogLaterRegistry repeats the check once Rift
            // warming finishes or fails.
            if (EnemyPrefabRegistry.CheckScene(out string balance)) Logger.LogInfo(balance);
            else Logger.LogWarning(balance + " Initial snapshot; late PoV source registration may still be pending.");
            ConclavePrefabs.CheckScene(out string conclave);
            Logger.LogInfo(conclave);
            try
            {
                OdinEffects.Prepare();
                OdinSound.Prepare();
                OdinCreatures.Register();
            }
            catch (Exception error) { Logger.LogWarning("Odin world-registration check failed; optional spawn content remains unavailable: " + error.Message); }
            Logger.LogInfo(OdinCreatures.Status());
            Logger.LogInfo(OdinSound.Status());
            try
            {
                BalrogCreatures.Register();
                Logger.LogInfo(BalrogCreatures.Status());
            }
            catch (Exception error) { Logger.LogWarning("Balrog optional world registration failed: " + error.Message); }
            // The flag is armed before the weapon check. If the weapon is not yet in ObjectDB, the
            // ItemManager event finishes the Void check later.
            _voidRegistryPending = true;
            if (!VoidBlob.CheckWeapon())
            {
                Logger.LogInfo("Void spawn registry: waiting for ObjectDB animation-weapon registration.");
                return;
            }
            // When the weapon is already present, the Void check runs right away and consumes the
            // pending flag.
            OnVoidItemsRegistered();
        }

        /// <summary>
        /// Called when Rift warming completes or a warming failure is logged. It logs at Info level
        /// when the registry is ready and at Warning level otherwise.
        /// </summary>
        private void LogLaterRegistry()
        {
            bool ready = EnemyPrefabRegistry.CheckScene(out string balance);
            string message = "Beyond later world-registry check: " + balance + " " + RiftCreatures.Status;
            if (ready) Logger.LogInfo(message); else Logger.LogWarning(message);
        }

        /// <summary>
        /// Acts only when a check is pending and a scene exists. The flag is cleared before
        /// checking, so further item events do nothing until the next prefab registration.
        /// </summary>
        private void OnVoidItemsRegistered()
        {
            if (!_loaded || !_voidRegistryPending || ZNetScene.instance == null) return;
            _voidRegistryPending = false;
            if (VoidCreatures.CheckScene(out string message)) Logger.LogInfo(message);
            else Logger.LogError(message);
        }

        /// <summary>
        /// Builds the text for the status console command. The runtime and network parts use ?.,
        /// and a null in string concatenation becomes empty text.
        /// </summary>
        private string Describe()
        {
            if (!_loaded) return "Beyond foundation is not active.";
            FloorRules trial = _settings.SnapshotTrial();
            return "Beyond 0.128.1 | PathOfValheiman " + _targetVersion + "\n" +
                $"Floor 0 Trial: gate {trial.EntryWindowSeconds}s, survival {trial.SurvivalSeconds}s, shared coin pool {trial.CoinPool}, participant cap {trial.ParticipantLimit}.\n" +
                "Experimental Beyond: " + Runtime?.Status + "\n" + Runtime?.IslandStatus + "\n" + Runtime?.Client?.GroundStatus + "\n" + _assetReport + "\n" + OdinCreatures.Status() + "\n" + OdinSound.Status() + "\n" + EpicLootCompatibility.Status + "\n" + StarLevelCompatibility.Status + "\n" + NetworkBudget?.Status;
        }

        /// <summary>
        /// The revival UI is drawn only while loaded.
        /// </summary>
        private void OnGUI()
        {
            if (_loaded) Revival?.Draw();
        }

        /// <summary>
        /// Shutdown can run here a second time after a failed Awake. Steps that null their fields
        /// skip on that second pass.
        /// </summary>
        private void OnDestroy() => Shutdown();

        /// <summary>
        /// Event handlers are removed first, so no Jotunn callback arrives during teardown. Static
        /// services are skipped unless the flag from their Initialize stage is set, and instance
        /// services are nulled in a finally block. Harmony patches are removed near the end, and
        /// the singleton is cleared last.
        /// </summary>
        private void Shutdown()
        {
            _shutdown.Run(() => _loaded = false, new (string, Action)[]
            {
                ("prefab registered event", () => { if (_eventsStarted) PrefabManager.OnPrefabsRegistered -= OnPrefabsRegistered; }),
                ("items registered event", () => { if (_eventsStarted) ItemManager.OnItemsRegistered -= OnVoidItemsRegistered; }),
                ("vanilla prefab event", () => { if (_eventsStarted) PrefabManager.OnVanillaPrefabsAvailable -= RegisterContent; }),
                ("public API", () => { if (_servicesStarted) BeyondApi.Shutdown(); }),
                ("server character operations", () => { if (_globalStateStarted) ServerCharacterOperations.Dispose(); }),
                ("network budget", () => { try { NetworkBudget?.Release(true); } finally { NetworkBudget = null; } }),
                ("global chat", DisposeGlobalChat),
                ("revival", () => { try { Revival?.Dispose(); } finally { Revival = null; } }),
                ("performance capture", () => { if (_globalStateStarted && BeyondPerformance.Enabled) Logger.LogInfo(BeyondPerformance.Stop()); }),
                ("enemy balance capture", () => { try { _enemyBalanceLog?.Dispose(); } finally { _enemyBalanceLog = null; } }),
                ("completed record worker", () => { if (_servicesStarted) CompletedRecordRetirement.Dispose(); }),
                ("native performance hooks", () => { if (_servicesStarted) NativePerformanceHooks.Dispose(); }),
                ("summon observations", () => { if (_servicesStarted) PovSummonCleanup.Clear(); }),
                ("music", () => { try { Music?.Dispose(); } finally { Music = null; } }),
                ("Rift XP bridge", () => { if (_servicesStarted) RiftXpBridge.Dispose(); }),
                ("shrine buffs", () => { if (_servicesStarted) RiftShrineBuffs.Dispose(); }),
                ("shrine effects", () => { if (_servicesStarted) RiftShrinePresentation.ClearEffects(); }),
                ("shrine HUD", () => { if (_servicesStarted) RiftShrineHud.Dispose(); }),
                ("Epic Loot bridge", () => { if (_servicesStarted) EpicLootCompatibility.Dispose(); }),
                ("star level bridge", () => { if (_servicesStarted) StarLevelCompatibility.Dispose(); }),
                ("quest preview service", () => { if (_servicesStarted) QuestPreviewService.Dispose(); }),
                ("Prophecy notice", () => { if (_servicesStarted) ProphecyFulfilmentNotice.Dispose(); }),
                ("Prophecy HUD", () => { if (_servicesStarted) ProphecyHud.Dispose(); }),
                ("Prophecy view", () => { if (_servicesStarted) ProphecyView.Dispose(); }),
                ("marketplace view", () => { if (_servicesStarted) MarketplaceView.Dispose(); }),
                ("Prophecy XP journals", () => { if (_servicesStarted) ProphecyXpBridge.Dispose(); }),
                ("Prophecy service", () => { if (_servicesStarted) ProphecyService.Dispose(); }),
                ("private anvil", () => { if (_servicesStarted) PrivateBeyondAnvil.Dispose(); }),
                ("anvil presentation", () => { if (_servicesStarted) Pov71AnvilLook.Dispose(); }),
                ("private runic chest", () => { if (_servicesStarted) PrivateRunicChest.Dispose(); }),
                ("runic chest purchase view", () => { if (_servicesStarted) PrivateRunicChestPurchaseView.Dispose(); }),
                ("runic chest presentation", () => { if (_servicesStarted) PersonalRunicChestLook.Dispose(); }),
                ("numbered runtime", () => { try { Runtime?.Dispose(); } finally { Runtime = null; } }),
                ("Atlas bridge", () => { if (_servicesStarted) PovAtlasBridge.Dispose(); }),
                ("Rift construction", () => { try { RiftConstruction?.Dispose(); } finally { RiftConstruction = null; } }),
                ("Rift walking", () => { try { RiftWalk?.Dispose(); } finally { RiftWalk = null; } }),
                ("Rift room assets", () => { if (_servicesStarted) RiftRoomSessionCache.ClearWorld(); }),
                ("Rift creatures", () => { if (_servicesStarted) RiftCreatures.ClearWorld(); }),
                ("Odin effects", () => { if (_servicesStarted) OdinEffects.Dispose(); }),
                ("Odin sounds", () => { if (_servicesStarted) OdinSound.Dispose(); }),
                ("Odin bleed", () => { if (_servicesStarted) OdinBleed.Dispose(); }),
                ("Odin weather", () => { if (_servicesStarted) OdinWeather.Dispose(); }),
                ("Void assets", () => { if (_servicesStarted) VoidModels.Dispose(); }),
                ("Conclave assets", () => { if (_servicesStarted) ConclaveArt.Dispose(); }),
                ("Balrog assets", () => { if (_servicesStarted) BalrogArt.Dispose(); }),
                ("Balrog breath burn", () => { if (_servicesStarted) BalrogBreathBurn.ClearWorld(); }),
                ("Balrog fire burn", () => { if (_servicesStarted) BalrogFireBurn.ClearWorld(); }),
                ("Balrog armour break", () => { if (_servicesStarted) BalrogArmourBreak.ClearWorld(); }),
                ("native game hooks", () => { try { _patches?.UnpatchSelf(); } finally { _patches = null; } }),
                ("plugin singleton", () => { if (Instance == this) Instance = null; })
            },
            (name, error) => Logger.LogError("Beyond " + name + " cleanup failed; remaining releases continue and recovery evidence is retained: " + error));
        }
    }
}
