/*
 * Holds the Astral Rift walk state and starts openings. One side is the client, where
 * RequestQuestPreview and RequestOpen check the local player, choose a portal spot, send an "open"
 * or "questopen" packet through Request, and set the local phase to "opening" with a deadline. The
 * other side is the host, where Open (a local-host command) and StartOpen check payment, account,
 * progression, tablet and capacity rules in order, then claim one of four slots. StartOpen then
 * builds a Session with its opener as the first member and starts plan generation on a background
 * task. The session is registered in _sessions only after every check passes, so a refused opening
 * leaves no state behind apart from cleared opener fields on the client.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using BepInEx;
using BepInEx.Logging;
using Beyond.Core;
using Beyond.Plugin.Integration;
using Beyond.Plugin.World;
using Jotunn.Extensions;
using SoftReferenceableAssets;
using UnityEngine;
using ZNetView = global::ZNetView;

namespace Beyond.Plugin.Runtime
{
    internal sealed partial class RiftWalkService : IDisposable
    {
        /// <summary>
        /// Starts at negative infinity, which is below any value Now can return.
        /// </summary>
        private double _apiPacketAt = double.NegativeInfinity;
        /// <summary>
        /// Keys compare ordinally, so they are case-sensitive and culture-independent; the failed
        /// set below uses the same comparer.
        /// </summary>
        private readonly Dictionary<string, List<BloodmistPlacement>> _bloodmistPlacements =
            new Dictionary<string, List<BloodmistPlacement>>(StringComparer.Ordinal);
        private readonly HashSet<string> _bloodmistPlacementFailed = new HashSet<string>(StringComparer.Ordinal);
        private string _bloodmistClientRun = "";
        private long _bloodmistClientRevision = -1L;
        private RiftBloodmistOfferState[] _bloodmistClientOffers = Array.Empty<RiftBloodmistOfferState>();
        /// <summary>
        /// Preallocated for eight entries so small offer lists do not regrow.
        /// </summary>
        private readonly List<Vector3> _bloodmistMapOffers = new List<Vector3>(8);
        private readonly List<RiftBloodmistVisualOffer> _bloodmistVisualOffers = new List<RiftBloodmistVisualOffer>(8);
        private readonly QuestPortalReadySound _questReadySound = new QuestPortalReadySound();
        private string _restoredTraderRun = "";
        private long _restoredTraderBoss = long.MinValue;
        /// <summary>
        /// Keyed by an int; the sessions dictionary below uses slot numbers as keys.
        /// </summary>
        private readonly Dictionary<int, Gate> _gates = new Dictionary<int, Gate>();
        private readonly List<(string Run, int Slot, RiftNativeScene Scene)> _retainedScenes =
            new List<(string Run, int Slot, RiftNativeScene Scene)>();
        private string _questPortalFailure = "";
        private string _run = "";
        private string _token = "";
        private string _hash = "";
        private string _phase = "";
        private string _markerReason = "";
        private string _questArrivalToken = "";
        private string _questJoiningRun = "";
        private readonly Dictionary<string, (RiftPlan Plan, RiftEncounterPlan Loot)> _lootPlans =
            new Dictionary<string, (RiftPlan, RiftEncounterPlan)>();
        /// <summary>
        /// Keyed by slot; StartOpen only ever adds slots 0 to 3, and a slot already present here is
        /// never chosen again.
        /// </summary>
        private readonly Dictionary<int, Session> _sessions = new Dictionary<int, Session>();
        private string _status = L.Wire("No Astral Rift walk is prepared.");
        private string _initializationFailure = "";
        private double _preparationBudget = 1.5;
        private string _tabletFailure = "";
        private string _tabletCheckpoint = "";
        private string _tabletHeadPending = "";
        private string _tabletRefusal = "";
        private readonly Dictionary<string, TabletTreasureState> _tabletTreasure =
            new Dictionary<string, TabletTreasureState>(StringComparer.Ordinal);
        private readonly Dictionary<(long, int), TabletTreasureClientOffer> _tabletTreasureClient =
            new Dictionary<(long, int), TabletTreasureClientOffer>();
        private string _tabletTreasureClientRun = "";

        private string _endlessStatus = L.Wire("Preparing the continuous Rift.");
        private long _endlessDrop = -1L;
        private long _endlessTraderBoss = -1L;
        private long _endlessRemovedId = -1L;
        private RiftStreamTraderState[] _endlessTraders = Array.Empty<RiftStreamTraderState>();
        private long _endlessSelectedTraderBoss = -1L;
        private EndlessBossChoice[] _endlessChoices = Array.Empty<EndlessBossChoice>();
        private readonly Dictionary<long, RiftWalkPortal> _endlessPortals = new Dictionary<long, RiftWalkPortal>();
        private readonly List<(string Run, int Slot, RiftNativeStreamScene Scene)> _retainedStreams =
            new List<(string, int, RiftNativeStreamScene)>();
        private readonly Dictionary<string, StreamCombatState> _streamCombats =
            new Dictionary<string, StreamCombatState>(StringComparer.Ordinal);
        private readonly Dictionary<string, RiftPlan> _streamAdmissionPlans =
            new Dictionary<string, RiftPlan>(StringComparer.Ordinal);
        private readonly Dictionary<(string Run, long Room), RiftStreamEncounter> _streamLootCache =
            new Dictionary<(string Run, long Room), RiftStreamEncounter>();

        /// <summary>
        /// Two separate loading HUDs that differ only in the flag passed to the constructor.
        /// </summary>
        private readonly RiftLoadingHud _loadingHud = new RiftLoadingHud(false);
        private readonly RiftLoadingHud _manualLoadingHud = new RiftLoadingHud(true);
        private string _hudStatus = "", _hudFailure = "", _hudOperation = "", _hudPhase = "", _hudNotice = "";
        private readonly RiftObjectiveHud _riftObjective = new RiftObjectiveHud();
        private string _riftObjectiveTitle = "";
        private string _riftObjectiveDetail = "";
        /// <summary>
        /// Fixed-length array allocated once with the service; its length never changes.
        /// </summary>
        private readonly RiftMapMarker[] _mapMarkers = new RiftMapMarker[184];
        private string _mapRun = "";
        private string _mapHash = "";
        private long _mapBossEpoch = -1L;
        private string _questMapEscortHash = "";
        private string _questMapEscortLegacyHash = "";
        private string _questMapEscortPreviousHash = "";
        private string _questMapEscortCavePackHash = "";
        private string _questGuardMapRun = "";
        private string _questGuardMapToken = "";
        private string _questGuardMapHash = "";
        private readonly Dictionary<long, OptionalPeerSupport> _optionalPeers =
            new Dictionary<long, OptionalPeerSupport>();
        private string _paymentPlanRun = "";
        private string _paymentPlanToken = "";
        private string _paymentPlanHash = "";
        /// <summary>
        /// The lambda sorts each incoming packet by its kind string, using RiftPacketKinds.Control,
        /// so the inbox can tell control packets apart from the rest.
        /// </summary>
        private readonly FairPeerInbox<RiftWalkPacket> _inbox = new FairPeerInbox<RiftWalkPacket>(
            packet => RiftPacketKinds.Control(packet.kind), 256, 128, 32, 16);
        private readonly PeerMessageAdmission _receiveBudget = new PeerMessageAdmission();
        private string _imageAdmissionLayout = "";
        private string _imageAdmissionHash = "";
        private string _questSceneRun = "";
        private string _questAltarOpenPending = "";
        private string _mirrorReplyRun = "";
        private string _mirrorReplyNonce = "";
        private float[] _mirrorReplyDamage = Array.Empty<float>();
        private float[] _mirrorReplyBuild = Array.Empty<float>();
        private QuestRetainedState[] _questRetained = Array.Empty<QuestRetainedState>();
        private readonly Dictionary<long, QuestParticipant> _questParticipants =
            new Dictionary<long, QuestParticipant>();
        private QuestJourneyState _questJourney = new QuestJourneyState();
        private readonly List<GameObject> _questInteractions = new List<GameObject>();
        private string _questInteractionsRun = "";
        private string _questAmbushCueRun = "";
        private int _questVictoryXpRemaining = -1;

        private string _shrineClientRun = "";
        private long _shrineClientRevision = -1L;
        private RiftShrineOfferState[] _shrineClientOffers = Array.Empty<RiftShrineOfferState>();
        private RiftShrineBuffState[] _shrineClientBuffs = Array.Empty<RiftShrineBuffState>();
        private readonly List<RiftShrineOfferState> _shrineVisibleOffers = new List<RiftShrineOfferState>();

        private readonly Dictionary<(string Run, long Room), TabletHazardRoom> _tabletHazardRooms =
            new Dictionary<(string Run, long Room), TabletHazardRoom>();
        private readonly Dictionary<int, TabletHazardView> _tabletHazardViews =
            new Dictionary<int, TabletHazardView>();
        private string _tabletHazardRun = "";
        private long _tabletHazardRoom = -1L;
        private readonly RiftThemeNoticeHud _themeNotice = new RiftThemeNoticeHud();
        private string _themeNoticeRun = "";
        private string _themeNoticeToken = "";
        private long _themeNoticeBoss = -1L;
        private double _themeNoticeSettledAt = -1d;
        /// <summary>
        /// Both are cleared by RequestQuestPreview before it sends a quest opening.
        /// </summary>
        private string _openerRun = "", _openerToken = "";

        /// <summary>
        /// Stores only the settings and log; every other field keeps its initializer value here.
        /// </summary>
        internal RiftWalkService(BeyondSettings settings, ManualLogSource log)
        {
            _settings = settings;
            _log = log;
        }

        /// <summary>
        /// When the reset helper exists it decides how many of the session slots count as reserved;
        /// without it every registered session counts once.
        /// </summary>
        internal int ActiveCount => _reset?.ReservationCount(_sessions.Keys) ?? _sessions.Count;
        internal string RecoveryDiagnosticStatus => _reset?.DiagnosticStatus ?? "Rift reset: not initialized.";

        /// <summary>
        /// Ignores sessions that are resetting or closing. Any other session counts while it is
        /// unpublished, or until Now passes its GateUntil. Example: a published session with
        /// GateUntil = Now + 10 keeps this true for ten more seconds.
        /// </summary>
        internal bool HasOpeningOrPreparing
        {
            get
            {
                foreach (Session session in _sessions.Values)
                {
                    if (session.Resetting || session.Closing)
                    {
                        continue;
                    }
                    if (!session.Published || Now < session.GateUntil)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// True when the peer is a member of any session in any phase other than "outside"; the
        /// Members dictionary is looked up by peer id.
        /// </summary>
        internal bool BusyPeer(long peer)
        {
            foreach (Session session in _sessions.Values)
            {
                if (session.Members.TryGetValue(peer, out Member member) &&
                    member.Phase != "outside")
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Uses the quest wording whenever CurrentQuestPreview is positive. The reset status is
        /// appended only when a reset helper exists and its StartupReady is false, so a missing
        /// helper adds nothing. Example: "… | Rift instances 1/4" with one session and MaxInstances
        /// 4.
        /// </summary>
        internal string Status =>
            (CurrentQuestPreview > 0 ? L.Format("{0} | Quest and Rift instances {1}/{2}{3}", new object[] { L.Resolve(_status), _sessions.Count,
                _settings.MaxInstances.Value, _reset?.StartupReady == false ? " | " + L.Resolve(_reset.Status) : "" })
                : L.Format("{0} | Rift instances {1}/{2}{3}", new object[] { L.Resolve(_status), _sessions.Count,
                _settings.MaxInstances.Value, _reset?.StartupReady == false ? " | " + L.Resolve(_reset.Status) : "" }));
        /// <summary>
        /// Unscaled time as a double, so deadlines keep running when Time.timeScale changes or the
        /// game is paused by scaling.
        /// </summary>
        private static double Now => Time.unscaledTimeAsDouble;

        /// <summary>
        /// A menu plan takes precedence, then a saved visit marker. With neither, an empty phase
        /// means no quest (0); any other phase falls back to the last requested quest.
        /// </summary>
        internal int CurrentQuestPreview
        {
            get
            {
                RiftPlan plan = MenuPlan;
                if (plan != null)
                {
                    return plan.Request.QuestPreview;
                }
                RiftVisitMarker.Record m = ReadMarker();
                return m == null ? (_phase.Length == 0 ? 0 : _requestedQuestPreview) : m.QuestPreview;
            }
        }

        /// <summary>
        /// Recovery is offered only when a retained state exists, its check has finished, it
        /// reports recoverable and it is not legacy.
        /// </summary>
        internal bool CanRecoverQuestPreview(int quest)
        {
            QuestRetainedState state = QuestRecovery(quest);
            return state != null && !state.checking && state.canRecover && !state.legacy;
        }

        internal bool QuestRetainedCheckPending(int quest)
        {
            QuestRetainedState state = QuestRecovery(quest);
            return state != null && state.checking;
        }

        /// <summary>
        /// Client-side quest request. It checks the quest number, the world and the local player,
        /// then requires an outdoor spot unless the hub can launch. PortalPlacement.Find is called
        /// with the quest flag true so the placement matches quest rules. On success it sends a
        /// "questopen" packet and returns the new status; every failure returns a message and sends
        /// nothing.
        /// </summary>
        internal string RequestQuestPreview(int quest)
        {
            if (!QuestPreviewPlan.ValidQuest(quest))
            {
                return L.Wire("Choose a quest from 1 to 3.");
            }
            Player local = Player.m_localPlayer;
            // _world must still be the current ZNetScene, so a request made after a scene change
            // is refused.
            if (_disposed || ZNet.instance == null || _world != ZNetScene.instance ||
                local == null || local.IsDead() || local.IsTeleporting() || BusyLocal)
            {
                return L.Wire("Finish the current visit, recovery or preparation first.");
            }
            bool hubOrigin = BeyondPlugin.Instance?.Runtime?.Client?.HubCanLaunch == true;
            if (!hubOrigin && !Outdoor(local.transform.position))
            {
                return L.Wire("Leave your current Beyond destination before opening a quest.");
            }
            if (!PortalPlacement.Find(local, out Vector3 questOrigin, out float questYaw,
                candidate => AllowedEntrance(hubOrigin, candidate), true))
            {
                return EntrancePlacementReason(hubOrigin, quest);
            }
            // Clears the opener run and token so values from an earlier opening are not carried
            // into this one.
            _openerRun = "";
            _openerToken = "";
            _requestedQuestPreview = quest;
            // The default branch covers any valid quest other than 1 and 2.
            switch (quest)
            {
                case 1:
                    _status = L.Wire("Preparing the Last Shift. Recover the foreman's book and survive a T10 ambush back to the entrance. Entry is free.");
                    break;
                case 2:
                    _status = L.Wire("Preparing the Lost Miner. Defeat the T10 guards, free the captive and escort him to the entrance. Entry is free.");
                    break;
                default:
                    _status = L.Wire("Preparing the Heart Below. Defeat the Balrog on the bridge to unlock the forge. Entry is free.");
                    break;
            }
            // Rank is fixed at 1 because StartOpen refuses a quest preview with any other rank,
            // any payment, endless mode or spent Atlas points.
            RiftWalkPacket packet = new RiftWalkPacket
            {
                kind = "questopen",
                questPreview = quest,
                rank = 1,
                origin = questOrigin,
                yaw = questYaw
            };
            Request(packet);
            _phase = "opening";
            // 610 seconds is ten seconds longer than the 600-second preparation deadline StartOpen
            // gives the session.
            _clientDeadline = Now + 610.0;
            return _status;
        }

        /// <summary>
        /// Host-only opener for the local player, used from dev commands. It passes paid = false to
        /// StartOpen, so endless stays false and the plan comes from RiftPlanner.TryGenerate with a
        /// full RiftRequest. The messages are plain strings, not L.Wire keys like the client paths
        /// use.
        /// </summary>
        internal string Open(int rank)
        {
            if (ZNet.instance?.IsServer() != true || Player.m_localPlayer == null ||
                _world != ZNetScene.instance)
            {
                return "Use devcommands as the local host in a loaded world.";
            }
            if (!AtlasAccess.CanEdit(Player.m_localPlayer, true, out string editDenied))
            {
                return editDenied;
            }
            var player = Player.m_localPlayer;
            Vector3 worldOrigin;
            float worldYaw;
            // Only the success flag of the hub launch check is used; the hub position is
            // discarded.
            bool hubOrigin = BeyondPlugin.Instance?.Runtime?.
                TryHubLaunchOrigin(ZNet.GetUID(), out Vector3 _) == true;
            if (!PortalPlacement.Find(player, out worldOrigin, out worldYaw,
                candidate => AllowedEntrance(hubOrigin, candidate), false))
            {
                return EntrancePlacementReason(hubOrigin, 0);
            }
            var atlasSave = AtlasCharacterSave.Get(player);
            // Rank 0 skips the topology check, because Early T0 runs without Atlas effects.
            if (rank > 0 && atlasSave.RequiresTopologyRebuild)
            {
                return "Open Atlas once to return the old-tree points before opening a Rift.";
            }
            return StartOpen(ZNet.GetUID(), rank, atlasSave.Allocation, false, worldOrigin, worldYaw);
        }


        /// <summary>
        /// Client-side request for a paid Rift. It checks the tier, the local player, location,
        /// portal placement, the Atlas checkpoint and the unlocked tier. It then sends an "open"
        /// packet carrying the Atlas nodes and focus after ApplyAtlas. It returns a fee message and
        /// does not start the session itself; the host decides.
        /// </summary>
        internal string RequestOpen(int rank)
        {
            if (!RiftTierProfile.IsValidTier(rank))
                return L.Wire("Choose Early T0 or a Rift tier from1 to10.");
            var local = Player.m_localPlayer;
            if (local == null || local.IsDead() || local.IsTeleporting() || BusyLocal)
                return L.Wire("Finish the current visit, recovery or Rift preparation first.");
            bool hubOrigin = BeyondPlugin.Instance?.Runtime?.Client?.HubCanLaunch == true;
            if (!hubOrigin && !Outdoor(local.transform.position))
                return L.Wire("Leave your current Beyond destination before opening a Rift.");
            if (!PortalPlacement.Find(local, out Vector3 worldOrigin, out float worldYaw,
                candidate => AllowedEntrance(hubOrigin, candidate), false))
            {
                return EntrancePlacementReason(hubOrigin, 0);
            }
            var atlasSave = AtlasCharacterSave.Get(local);
            if (AtlasCharacterSave.CheckpointRequired)
            {
                return L.Wire("Finish the pending Atlas checkpoint first.");
            }
            if (rank > 0 && atlasSave.RequiresTopologyRebuild)
            {
                return L.Wire("Open Atlas once to return the old-tree points before opening a Rift.");
            }
            var character = CharacterSave.Get(local);
            // Refuses any tier above the character's highest unlocked tier. Example:
            // HighestRiftTier 3 allows ranks 0 to 3 and refuses 4.
            if (rank > character.HighestRiftTier)
            {
                return L.Wire("Clear three consecutive boss checkpoints in one Rift to unlock every tier through that Rift tier+1.");
            }
            var saved = RiftTierProfile.ApplyAtlas(rank, atlasSave.Allocation);
            // The node list is copied into a new array, so the packet does not share the saved
            // snapshot's collection.
            RiftWalkPacket packet = new RiftWalkPacket{kind="open",rank=rank,
                nodes=new List<string>(saved.Nodes).ToArray(),focus=(int)saved.Focus,
                origin=worldOrigin,yaw=worldYaw};
            Request(packet);
            _phase="opening";_clientDeadline=Now+610.0;
            // The fee comes from EntryPriceRules.RiftCoins with the rank and two fixed 1
            // arguments. "N0" formats it with group separators and no decimals.
            return L.Wire("Requesting {0}. Fee:{1} coins, bank first. {2}",
                rank==0 ? L.Arg("Early Rift T0") : L.Arg("Astral Rift Tier {0}", rank),
                EntryPriceRules.RiftCoins(rank,1,1).ToString("N0"),
                rank==0 ? L.Arg("Atlas effects are disabled for this attempt.") :
                    L.Arg("Your confirmed Atlas is frozen for this attempt."));
        }

        /// <summary>
        /// Host-side opening. Checks run in a fixed order and each refusal returns a message before
        /// anything is registered. The order is tablet, quest rules, compatibility, recovery state,
        /// Atlas, payment modifiers, startup readiness, opener presence, existing membership,
        /// account and progression, capacity, then placement. After that it picks a slot, builds
        /// the Session and its first Member, starts planning on a worker task and sends the opener
        /// a bound "opening" message.
        /// </summary>
        private string StartOpen(
            long peer,
            int rank,
            AtlasSnapshot atlas,
            bool paid,
            Vector3 gatePosition,
            float gateYaw,
            bool endless = false,
            int questPreview = 0,
            EmpoweredRiftSnapshot tablet = null,
            long tabletSequence = 0L)
        {
            if (tablet != null)
            {
                // A tablet opening must be paid and non-quest, have a positive sequence and a
                // tablet handler, and match one fixed prefab and one fixed settings digest.
                if (!paid || questPreview != 0 || tabletSequence <= 0L || _tablets == null ||
                    tablet.Prefab != "DragonEgg" ||
                    tablet.SettingsDigest != new string('0', 64))
                {
                    return L.Wire("This Tablet opening is unsupported.");
                }
                if (!EmpoweredTabletCombat.Ready)
                {
                    return EmpoweredTabletCombat.Failure;
                }
            }
            // Quest previews must be valid, unpaid, non-endless, rank 1 and have no Atlas points
            // spent, matching what RequestQuestPreview sends.
            if (questPreview != 0 && (!QuestPreviewPlan.ValidQuest(questPreview) || paid || endless ||
                rank != 1 || atlas.Spent != 0))
            {
                return L.Wire("Quest previews cannot contain combat or payment rules.");
            }
            if (!PovAdapter.QuestOpeningReady(questPreview, out string questReason))
            {
                return L.Wire("Quest preparation failed: {0}", questReason);
            }
            if (questPreview == 0 && StarLevelCompatibility.BlockReason.Length > 0)
                return StarLevelCompatibility.BlockReason;
            if (questPreview == 0 && !PovAdapter.DifficultyEnabled)
                return L.Wire("Enable PathOfValheiman's difficulty system before opening a Rift.");
            if (_initializationFailure.Length != 0)
                return questPreview <= 0
                    ? L.Wire("Rift recovery needs attention: {0}", _initializationFailure)
                    : L.Wire("Quest recovery needs attention: {0}", _initializationFailure);
            // Every paid opening becomes endless, which later makes the request null and routes
            // planning to EndlessRiftPlanner.
            endless = paid || endless;
            // The effective rank from admission is used for the boss-progression and tier-unlock
            // checks, while ApplyAtlas and the planners still use the requested rank.
            if (!TryAdmissionTier(rank, tablet, out int effectiveRank))
            {
                return tablet == null
                    ? L.Wire("Choose Early T0 or a Rift tier from1 to10.")
                    : L.Wire("This Tablet opening is unsupported.");
            }
            // The Atlas is reassigned to its rank-adjusted form before the legacy check, and that
            // adjusted form is what planning and the tablet freeze receive.
            atlas = RiftTierProfile.ApplyAtlas(rank, atlas);
            if (atlas.IsLegacy) return L.Wire("Finish the automatic old-tree Atlas point refund before opening a Rift.");
            if (paid && !PovAdapter.ModifiersAllowRift(rank, out string modifierFailure))
            {
                return modifierFailure;
            }
            if (paid && rank > 0 && questPreview == 0 && !RiftCombatModifiers.Ready)
            {
                return L.Wire("Rift combat modifiers are unavailable: {0}",
                    RiftCombatModifiers.FailureReason);
            }
            // A missing reset helper also counts as not ready. This guarantees _reset is non-null
            // when SlotClean is called in the slot search below.
            if (_reset?.StartupReady != true)
                return questPreview <= 0
                    ? L.Wire("Astral Rift startup recovery is still preparing: {0}", _reset?.Status ?? "")
                    : L.Wire("Quest startup recovery is still preparing: {0}", _reset?.Status ?? "");
            TrialRuntime runtime = BeyondPlugin.Instance?.Runtime;
            // Resolves the peer's character id, position and whether it is alive; a missing or
            // dead character stops the opening.
            if (!PlayerFor(peer, out long opener, out Vector3 openerPosition, out bool alive) || !alive)
                return L.Wire("The opener's living character is unavailable.");
            // Every session's quest number is collected, including 0 for Rift sessions, so
            // CanReserve sees all occupied slots. A peer or character that is in any phase other
            // than "outside" in any session is refused.
            List<int> reservedQuests = new List<int>();
            foreach (Session occupied in _sessions.Values)
            {
                reservedQuests.Add(occupied.QuestPreview);
                foreach (Member member in occupied.Members.Values)
                {
                    if (member.Phase != "outside" && (member.Peer == peer || member.Character == opener))
                        return L.Wire("Finish your current visit, preparation or return first.");
                }
            }
            if (questPreview > 0 && !QuestPreviewPlan.CanReserve(questPreview, reservedQuests))
                return L.Wire("That quest is occupied, or both quest instance slots are reserved for play or recovery.");
            bool fromHub = runtime?.TryHubLaunchOrigin(peer, out Vector3 unusedHub) == true;
            string epoch = "";
            // Only paid openings need the character epoch; unpaid ones keep an empty epoch on the
            // member.
            if (paid)
            {
                if (runtime?.TryCharacterEpoch(opener, out epoch) != true)
                    return L.Wire("Waiting for the character's saved Beyond account.");
            }
            // The tablet must still be bound to this character, world, epoch and current dismissal
            // floor.
            if (tablet != null && (tablet.Binding.Owner != opener || tablet.Binding.World != World ||
                tablet.Binding.CharacterEpoch != epoch ||
                tablet.Binding.DismissedBefore != CurrentDismissalFloor(opener)))
            {
                return L.Wire("This Tablet opening no longer matches its saved character.");
            }
            // Hub launches skip the entry permission check; the denial text is not used.
            if (!fromHub && runtime?.RiftEntryAllowed(peer, out string deny) != true)
                return L.Wire("Finish the current Beyond visit or account recovery first.");
            int accountFloor = 0;
            // Paid openings need a readable account. Ranked ones also need RiftRules.CanOpen to
            // accept the account floor, while rank 0 needs only the account.
            if (paid && (runtime?.RiftAccount(peer, out string _, out accountFloor, out string _) != true ||
                (rank > 0 && !RiftRules.CanOpen(accountFloor))))
                return rank == 0
                    ? L.Wire("Finish character account recovery before opening an Early Rift.")
                    : L.Wire("Complete Floor 14 and finish account recovery before opening a paid Rift.");
            if (paid && !ServerBossProgression.AllowsRift(
                runtime?.CharacterBossTier(peer, opener) ?? 0, effectiveRank,
                runtime?.CharacterYagluth(peer, opener) == true, _settings.LockFloorsBehindBossProgression.Value))
            {
                return L.Wire("Defeat {0} with this character before opening this Rift.",
                    L.Arg(ServerBossProgression.RiftBossRequirement(effectiveRank)));
            }
            if (paid && runtime?.RiftTierAllowed(peer, effectiveRank) != true)
                return L.Wire("Clear three consecutive boss checkpoints in one Rift to unlock every tier through that Rift tier+1.");
            if (!_settings.AllowNewRuns.Value) return L.Wire("The host has disabled new Beyond runs.");
            // Only one entrance may be opening or preparing at a time across this service and the
            // runtime.
            if (HasOpeningOrPreparing || runtime?.HasOpeningOrPreparing == true)
                return L.Wire("A Beyond entrance is preparing or open. Join it or wait for the entrance to close.");
            // The instance limit covers these sessions and the runtime's own instances together.
            int mineActiveInstances = ActiveCount + (runtime?.ActiveInstanceCount ?? 0);
            if (mineActiveInstances >= _settings.MaxInstances.Value)
                return L.Wire("All Beyond instance slots are occupied, preparing or resetting.");
            int slot = -1;
            // Takes the lowest free slot that is unused, clean and recovery-ready. Example: slots
            // 0 and 2 in use and slot 1 not clean gives slot 3; none qualifying ends with a
            // refusal.
            for (int registeredSlot = 0; registeredSlot < 4; registeredSlot++)
            {
                if (!_sessions.ContainsKey(registeredSlot) && _reset.SlotClean(registeredSlot) &&
                    runtime?.RiftSlotRecoveryReady(registeredSlot) == true)
                {
                    slot = registeredSlot;
                    break;
                }
            }
            if (slot < 0)
                return questPreview <= 0
                    ? L.Wire("All Astral Rift support slots are still occupied or resetting.")
                    : L.Wire("All quest support slots are still occupied or resetting.");
            // The gate must anchor within 6 units of the opener. The opener must be outdoors
            // unless launching from the hub. The clearance test runs only when the opener is this
            // machine's own UID.
            if ((!fromHub && !Outdoor(openerPosition))
                || !PortalPlacement.Anchor(gatePosition, gateYaw).Near(openerPosition.x, openerPosition.y, openerPosition.z, 6f)
                || (peer == ZNet.GetUID() && !PortalPlacement.Clear(gatePosition,
                    QuestPreviewPlan.ValidQuest(questPreview), gateYaw)))
            {
                return L.Wire("Choose a clear, dry floor with enough height for the portal. Homes are allowed.");
            }
            if (!AllowedEntrance(fromHub, gatePosition))
                return EntrancePlacementReason(fromHub, questPreview);
            // The seed is the first four bytes of a new Guid read as an unsigned integer.
            uint seed = BitConverter.ToUInt32(Guid.NewGuid().ToByteArray(), 0);
            // Each rule value depends only on rank and quest. Rank 0 turns on early loot; ranked
            // non-quest runs get the combat and tablet-drop values; every non-quest run gets the
            // item level value.
            int earlyLootRule = rank == 0 ? 1 : 0;
            int combatRule = rank > 0 && questPreview == 0 ? 7 : 0;
            int itemLevelRule = questPreview == 0 ? 2 : 0;
            int tabletDropRule = rank > 0 && questPreview == 0 ? 2 : 0;
            // Optional rosters are chosen only for paid, ranked, non-quest openings.
            RiftOptionalRoster optionalRoster = paid && rank > 0 && questPreview == 0 ?
                SelectOptionalRoster() : null;
            // Endless runs carry no request. Quests take their fixed plan's request, and every
            // other run builds a RiftRequest from the seed, rank and Atlas.
            RiftRequest request = endless ? null :
                (questPreview > 0 ? QuestPreviewPlan.Create(questPreview).Request :
                    new RiftRequest(seed, rank, atlas, 4, 1, 1, 1, 2, earlyLootRule, 0, combatRule,
                        null, itemLevelRule, tabletDropRule, optionalRoster));
            // Preparation and the member deadline both end 600 seconds after opening; the first
            // gate proof notice is due after 5 seconds.
            Session session = new Session{Slot=slot,QuestPreview=questPreview,
                Difficulty=_settings.Difficulty.Value,Opener=peer,
                TabletSequence=tabletSequence,
                PreparationDeadline=Now+600.0,
                PreparationStarted=Now,NextGateProofNotice=Now+5.0,
                Gate=gatePosition,GateYaw=gateYaw,Paid=paid,OpeningPosition=openerPosition};
            session.Shrines.Chance = RiftShrineRules.ChanceBasisPoints(_settings.RiftShrineChance.Value);
            if (endless) session.Endless = new EndlessSession{Seed=seed};
            Vector3 originPosition = openerPosition;
            // A hub launch replaces the opener's position with the hub origin as the member's
            // return point.
            if (fromHub && runtime.TryHubLaunchOrigin(peer, out Vector3 launchOrigin))
            {
                originPosition = launchOrigin;
            }
            long dismissedBefore = CurrentDismissalFloor(opener);
            // The opener is keyed by its own peer id, which lets Members[peer] be read when the
            // opening message is sent below.
            session.Members.Add(session.Opener, new Member{Peer=session.Opener,
                Character=opener,CharacterEpoch=epoch,
                DismissedBefore=dismissedBefore,
                Origin=originPosition,Yaw=Yaw(peer),Participant=0,
                Deadline=Now+600.0,FromHub=fromHub});
            // The tablet is frozen only for tablet openings; otherwise planning receives null.
            EmpoweredRiftSnapshot empowered = tablet == null ? null : FreezeTablet(
                session,tablet,rank,tabletSequence,seed,atlas);
            const int rewardRule = 4;
            CancellationToken token = session.Cancel.Token;
            // Both branches produce a (plan, error) pair: the endless planner returns its pair
            // directly, and a failed TryGenerate gives a null plan with its error. The token is
            // also passed to Task.Run, so a cancellation before the task starts means the work
            // never runs.
            session.Planning = Task.Run(() => endless ? ((RiftPlan, string))(EndlessRiftPlanner.Generate(
                    seed,0L,rank,atlas,token,rewardRule,1,1,1,2,earlyLootRule,combatRule,empowered,
                    itemLevelRule,tabletDropRule,optionalRoster), "") :
                    (RiftPlanner.TryGenerate(request,out RiftPlan generated,out string generateError,token) ?
                    generated : null, generateError), token);
            // The session is registered only after planning has started, so every earlier refusal
            // leaves _sessions unchanged.
            _sessions.Add(slot,session);
            _status=questPreview > 0 ?
                L.Wire("Preparing quest {0}; complete its marked objectives to continue.", questPreview) :
                L.Wire("Preparing continuous Astral Rift Tier {0}{1}", rank,
                    paid ? L.Arg("; payment follows host/opener readiness.") :
                    L.Arg("; free walking test, no enemies or rewards."));
            Send(peer,Bound(session,session.Members[peer],"opening"));
            _log.LogInfo(questPreview > 0 ?
                "Quest landscape requested run=" + session.Run + " slot=" + slot + " quest=" +
                questPreview + "." :
                "Astral Rift walk requested run=" + session.Run + " slot=" + slot +
                " seed=" + seed + " rank=" + rank + "; saved Atlas frozen.");
            // Quests return the stored status. Rift openings return a longer message than _status
            // that adds the status-command hint.
            return questPreview > 0 ?
                _status :
                L.Wire("Preparing continuous Astral Rift Tier {0}{1} Use beyond_rift_walk_status for progress; the10-second entrance opens after preparation and the console closes.", rank,
                    paid ? L.Arg("; payment follows host/opener readiness.") :
                    L.Arg("; free walking test, no enemies or rewards."));
        }
    }
}
