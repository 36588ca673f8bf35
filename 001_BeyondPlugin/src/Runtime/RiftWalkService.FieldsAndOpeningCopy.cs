/*
 * Starts and tracks Astral Rift walks and quest previews, and holds the state the service's other
 * members share. Players call RequestOpen or RequestQuestPreview, which check the player and the
 * ground, then send an "open" or "questopen" packet and set the client phase to "opening". The
 * host's Open and the packet handling go through StartOpen, which checks the rules in a fixed
 * order and claims one of four slots. It then records a Session keyed by that slot and starts
 * planning on a background task. Status, ActiveCount, HasOpeningOrPreparing and BusyPeer summarise
 * the _sessions map for the menu and for other Beyond services.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BepInEx;
using Beyond.Core;
using Beyond.Plugin.Integration;
using Beyond.Plugin;
using Beyond.Plugin.World;
using UnityEngine;

namespace Beyond.Plugin.Runtime;

internal sealed partial class RiftWalkService : IDisposable
{
    /// <summary>
    /// Starts at negative infinity, so any comparison with a finite time treats it as earlier than
    /// that time.
    /// </summary>
    private double _apiPacketAt = double.NegativeInfinity;
    /// <summary>
    /// Uses ordinal comparison, so keys match only when their characters are exactly equal, case
    /// included.
    /// </summary>
    private readonly Dictionary<string, List<BloodmistPlacement>> _bloodmistPlacements = new(StringComparer.Ordinal);
    private readonly HashSet<string> _bloodmistPlacementFailed = new(StringComparer.Ordinal);
    private string _bloodmistClientRun = "";
    private long _bloodmistClientRevision = -1;
    private RiftBloodmistOfferState[] _bloodmistClientOffers = Array.Empty<RiftBloodmistOfferState>();
    private readonly List<Vector3> _bloodmistMapOffers = new(8);
    private readonly List<RiftBloodmistVisualOffer> _bloodmistVisualOffers = new(8);
    private readonly QuestPortalReadySound _questReadySound = new();
    private string _restoredTraderRun = "";
    private long _restoredTraderBoss = long.MinValue;
    /// <summary>
    /// Keyed by integer, like _sessions, which StartOpen fills by slot number.
    /// </summary>
    private readonly Dictionary<int, Gate> _gates = new();
    private readonly List<(string, int, RiftNativeScene)> _retainedScenes = new();
    private string _questPortalFailure = "";
    private string _run = "";
    private string _token = "";
    private string _hash = "";
    private string _phase = "";
    private string _markerReason = "";
    private string _questArrivalToken = "";
    private string _questJoiningRun = "";
    private readonly Dictionary<string, (RiftPlan, RiftEncounterPlan)> _lootPlans = new();
    /// <summary>
    /// Open walks keyed by slot number, 0 to 3; StartOpen adds an entry only after every check has
    /// passed and planning has started.
    /// </summary>
    private readonly Dictionary<int, Session> _sessions = new();
    /// <summary>
    /// Shown by Status and replaced by each request or opening with a wired, localisable message.
    /// </summary>
    private string _status = L.Wire("No Astral Rift walk is prepared.");
    /// <summary>
    /// Any non-empty text here makes StartOpen refuse every new Rift or quest and report it.
    /// </summary>
    private string _initializationFailure = "";
    private double _preparationBudget = 1.5;
    private string _tabletFailure = "";
    private string _tabletCheckpoint = "";
    private string _tabletHeadPending = "";
    private string _tabletRefusal = "";
    private readonly Dictionary<string, TabletTreasureState> _tabletTreasure = new(StringComparer.Ordinal);
    private readonly Dictionary<(long, int), TabletTreasureClientOffer> _tabletTreasureClient = new();
    private string _tabletTreasureClientRun = "";
    private string _endlessStatus = L.Wire("Preparing the continuous Rift.");
    private long _endlessDrop = -1;
    private long _endlessTraderBoss = -1;
    private long _endlessRemovedId = -1;
    private RiftStreamTraderState[] _endlessTraders = Array.Empty<RiftStreamTraderState>();
    private long _endlessSelectedTraderBoss = -1;
    private EndlessBossChoice[] _endlessChoices = Array.Empty<EndlessBossChoice>();
    private readonly Dictionary<long, RiftWalkPortal> _endlessPortals = new();
    private readonly List<(string, int, RiftNativeStreamScene)> _retainedStreams = new();
    private readonly Dictionary<string, StreamCombatState> _streamCombats = new(StringComparer.Ordinal);
    private readonly Dictionary<string, RiftPlan> _streamAdmissionPlans = new(StringComparer.Ordinal);
    private readonly Dictionary<(string, long), RiftStreamEncounter> _streamLootCache = new();
    private readonly RiftLoadingHud _loadingHud = new(false);
    private readonly RiftLoadingHud _manualLoadingHud = new(true);
    private string _hudStatus = "";
    private string _hudFailure = "";
    private string _hudOperation = "";
    private string _hudPhase = "";
    private string _hudNotice = "";
    private readonly RiftObjectiveHud _riftObjective = new();
    private string _riftObjectiveTitle = "";
    private string _riftObjectiveDetail = "";
    /// <summary>
    /// Allocated once with a fixed length of 184 entries.
    /// </summary>
    private readonly RiftMapMarker[] _mapMarkers = new RiftMapMarker[184];
    private string _mapRun = "";
    private string _mapHash = "";
    private long _mapBossEpoch = -1;
    private string _questMapEscortHash = "";
    private string _questMapEscortLegacyHash = "";
    private string _questMapEscortPreviousHash = "";
    private string _questMapEscortCavePackHash = "";
    private string _questGuardMapRun = "";
    private string _questGuardMapToken = "";
    private string _questGuardMapHash = "";
    private string _paymentPlanRun = "";
    private string _paymentPlanToken = "";
    private string _paymentPlanHash = "";
    private readonly Queue<(long, RiftWalkPacket)> _inbox = new();
    private string _imageAdmissionLayout = "";
    private string _imageAdmissionHash = "";
    private string _questSceneRun = "";
    private string _questAltarOpenPending = "";
    private string _mirrorReplyRun = "";
    private string _mirrorReplyNonce = "";
    private float[] _mirrorReplyDamage = Array.Empty<float>();
    private float[] _mirrorReplyBuild = Array.Empty<float>();
    private QuestRetainedState[] _questRetained = Array.Empty<QuestRetainedState>();
    private readonly Dictionary<long, QuestParticipant> _questParticipants = new();
    private QuestJourneyState _questJourney = new();
    private readonly List<GameObject> _questInteractions = new();
    private string _questInteractionsRun = "";
    private string _questAmbushCueRun = "";
    private int _questVictoryXpRemaining = -1;
    private string _shrineClientRun = "";
    private long _shrineClientRevision = -1;
    private RiftShrineOfferState[] _shrineClientOffers = Array.Empty<RiftShrineOfferState>();
    private RiftShrineBuffState[] _shrineClientBuffs = Array.Empty<RiftShrineBuffState>();
    private readonly List<RiftShrineOfferState> _shrineVisibleOffers = new();
    private readonly Dictionary<(string, long), TabletHazardRoom> _tabletHazardRooms = new();
    private readonly Dictionary<int, TabletHazardView> _tabletHazardViews = new();
    private string _tabletHazardRun = "";
    private long _tabletHazardRoom = -1;
    private readonly RiftThemeNoticeHud _themeNotice = new();
    private string _themeNoticeRun = "";
    private string _themeNoticeToken = "";
    private long _themeNoticeBoss = -1;
    private double _themeNoticeSettledAt = -1d;
    private string _openerRun = "";
    private string _openerToken = "";

    /// <summary>
    /// Keeps the settings and log that the opening paths read for limits, difficulty and
    /// diagnostics.
    /// </summary>
    internal RiftWalkService(BeyondSettings settings, BepInEx.Logging.ManualLogSource log)
    {
        _settings = settings;
        _log = log;
    }
    /// <summary>
    /// While startup recovery is not ready, this reports 4, the same number of slots StartOpen
    /// searches; otherwise it reports the number of open sessions.
    /// </summary>
    internal int ActiveCount =>
        _reset?.StartupReady == false ? 4 : _sessions.Count;
    /// <summary>
    /// True when a session that is neither resetting nor closing is still unpublished or is
    /// published and still before its GateUntil time; StartOpen refuses a new opening while this
    /// holds, so only one entrance prepares or stands open at a time.
    /// </summary>
    internal bool HasOpeningOrPreparing =>
        _sessions.Values.Any(session => !session.Resetting && !session.Closing &&
                                        (!session.Published || Now < session.GateUntil));
    /// <summary>
    /// A peer is busy when it is a member of any session in a phase other than "outside".
    /// </summary>
    internal bool BusyPeer(long peer) =>
        _sessions.Values.Any(session => session.Members.TryGetValue(peer, out var member) &&
                                        member.Phase != "outside");
    /// <summary>
    /// Uses the quest wording whenever a quest preview is current; the reset status is added only
    /// while startup recovery is unfinished. For example, with 2 sessions and MaxInstances 3 it
    /// shows "... | Rift instances 2/3".
    /// </summary>
    internal string Status => CurrentQuestPreview > 0
        ? L.Format("{0} | Quest and Rift instances {1}/{2}{3}", L.Resolve(_status), _sessions.Count, _settings.MaxInstances.Value, _reset?.StartupReady == false ? " | " + L.Resolve(_reset.Status) : "")
        : L.Format("{0} | Rift instances {1}/{2}{3}", L.Resolve(_status), _sessions.Count, _settings.MaxInstances.Value, _reset?.StartupReady == false ? " | " + L.Resolve(_reset.Status) : "");
    private static double Now => Time.unscaledTimeAsDouble;
    /// <summary>
    /// Resolves in order: the menu plan's request, then the saved marker, then the locally
    /// requested quest while a client phase is set, and otherwise 0.
    /// </summary>
    internal int CurrentQuestPreview => MenuPlan is { } plan ? plan.Request.QuestPreview : ReadMarker() is { } marker ? marker.QuestPreview : _phase.Length > 0 ? _requestedQuestPreview : 0;
    /// <summary>
    /// Recovery is offered only when a state exists, its check has finished, it reports it can
    /// recover and it is not a legacy state.
    /// </summary>
    internal bool CanRecoverQuestPreview(int quest)
    {
        var state = QuestRecovery(quest);
        return state is not null && !state.checking && state.canRecover && !state.legacy;
    }
    /// <summary>
    /// True only while a recovery state exists and is still checking.
    /// </summary>
    internal bool QuestRetainedCheckPending(int quest)
    {
        return QuestRecovery(quest) is { checking: true };
    }
    /// <summary>
    /// Quest requests are client checks only; StartOpen on the receiving side checks everything
    /// again.
    /// </summary>
    internal string RequestQuestPreview(int quest)
    {
        if (!QuestPreviewPlan.ValidQuest(quest))
            return L.Wire("Choose a quest from 1 to 3.");
        var player = Player.m_localPlayer;
        if (_disposed || ZNet.instance == null || _world != ZNetScene.instance || player == null ||
            player.IsDead() || player.IsTeleporting() || BusyLocal)
        {
            return L.Wire("Finish the current visit, recovery or preparation first.");
        }
        // A player whose client can launch from the hub may open away from the outdoors; otherwise
        // the player must stand outdoors.
        var hub = BeyondPlugin.Instance?.Runtime?.Client?.HubCanLaunch == true;
        if (!hub && !Outdoor(player.transform.position))
            return L.Wire("Open a quest outdoors or from your trader refuge visit.");
        // The last argument is true here and false in the Rift paths, and StartOpen passes the
        // same quest flag to PortalPlacement.Clear.
        if (!PortalPlacement.Find(player, out var origin, out var yaw, candidate => AllowedEntrance(hub, candidate), true))
        {
            return EntrancePlacementReason(hub, quest);
        }
        // Clears the remembered opener run and token before a new request.
        _openerToken = "";
        _openerRun = "";
        _requestedQuestPreview = quest;
        // Quests 1 and 2 get their own texts; 3, the only other number ValidQuest admitted, falls
        // to the default branch.
        _status = quest switch
        {
            1 => L.Wire("Preparing the Last Shift. Recover the foreman's book and survive a T10 ambush back to the entrance. Entry is free."),
            2 => L.Wire("Preparing the Lost Miner. Defeat the T10 guards, free the captive and escort him to the entrance. Entry is free."),
            _ => L.Wire("Preparing the Heart Below. Defeat the Balrog on the bridge to unlock the forge. Entry is free.")
        };
        // Sends rank 1 because StartOpen refuses any quest preview with another rank.
        Request(new RiftWalkPacket
        {
            kind = "questopen",
            questPreview = quest,
            rank = 1,
            origin = origin,
            yaw = yaw
        });
        _phase = "opening";
        // The client waits 610 seconds, 10 more than the 600-second preparation deadline StartOpen
        // gives the session.
        _clientDeadline = Now + 610d;
        return _status;
    }
    /// <summary>
    /// Host-only path that goes straight to StartOpen with paid false, which keeps endless false
    /// and makes a free walking test.
    /// </summary>
    internal string Open(int rank)
    {
        if (ZNet.instance?.IsServer() != true || Player.m_localPlayer == null || _world != ZNetScene.instance)
            return "Use devcommands as the local host in a loaded world.";
        if (!AtlasAccess.CanEdit(Player.m_localPlayer, true, out var reason)) return reason;
        var player = Player.m_localPlayer;
        // Hub status is read from the local peer's refuge launch origin rather than the client
        // flag used by the request paths.
        var hub = BeyondPlugin.Instance?.Runtime?.TryHubLaunchOrigin(ZNet.GetUID(), out _) == true;
        if (!PortalPlacement.Find(player, out var gatePosition, out var gateYaw, candidate => AllowedEntrance(hub, candidate), false))
        {
            return EntrancePlacementReason(hub, 0);
        }
        var atlas = AtlasCharacterSave.Get(player);
        // Rank 0 does not need the topology rebuild; every higher rank does.
        if (rank > 0 && atlas.RequiresTopologyRebuild)
        {
            return "Open Atlas once to return the old-tree points before opening a Rift.";
        }
        // The atlas allocation is passed unfrozen; StartOpen applies the tier profile itself.
        return StartOpen(ZNet.GetUID(), rank, atlas.Allocation, false,
            gatePosition, gateYaw);
    }
    /// <summary>
    /// Client path for paid Rifts; it refuses early with the same rules StartOpen applies again
    /// after the packet arrives.
    /// </summary>
    internal string RequestOpen(int rank)
    {
        if (!RiftTierProfile.IsValidTier(rank))
            return L.Wire("Choose Early T0 or a Rift tier from1 to10.");
        var local = Player.m_localPlayer;
        if (local == null || local.IsDead() || local.IsTeleporting() || BusyLocal)
            return L.Wire("Finish the current visit, recovery or Rift preparation first.");
        var hub = BeyondPlugin.Instance?.Runtime?.Client?.HubCanLaunch == true;
        if (!hub && !Outdoor(local.transform.position))
            return L.Wire("Open a Rift outdoors or from your earned trader refuge visit.");
        if (!PortalPlacement.Find(local, out var origin, out var yaw, candidate => AllowedEntrance(hub, candidate), false))
        {
            return EntrancePlacementReason(hub, 0);
        }
        var atlas = AtlasCharacterSave.Get(local);
        // A pending Atlas checkpoint blocks every tier, rank 0 included.
        if (AtlasCharacterSave.CheckpointRequired)
            return L.Wire("Finish the pending Atlas checkpoint first.");
        if (rank > 0 && atlas.RequiresTopologyRebuild)
            return L.Wire("Open Atlas once to return the old-tree points before opening a Rift.");
        var character = CharacterSave.Get(local);
        // Tiers above the character's highest unlocked tier are refused here; StartOpen checks the
        // tier unlock again on the receiving side.
        if (rank > character.HighestRiftTier)
            return L.Wire("Clear three consecutive boss checkpoints in one Rift to unlock every tier through that Rift tier+1.");
        // Freezes the atlas for this tier before sending, so the packet carries the nodes and
        // focus as they stand now.
        var frozenAtlas = RiftTierProfile.ApplyAtlas(rank, atlas.Allocation);
        Request(new RiftWalkPacket
        {
            kind = "open",
            rank = rank,
            nodes = new List<string>(frozenAtlas.Nodes).ToArray(),
            focus = (int)frozenAtlas.Focus,
            origin = origin,
            yaw = yaw
        });
        _phase = "opening";
        _clientDeadline = Now + 610f;
        // The fee is formatted with thousands separators, so 12345 coins shows as "12,345".
        return L.Wire(
            "Requesting {0}. Fee:{1} coins, bank first. {2}",
            rank == 0 ? L.Arg("Early Rift T0") : L.Arg("Astral Rift Tier {0}", rank),
            EntryPriceRules.RiftCoins(rank, 1, 1).ToString("N0"),
            rank == 0
                ? L.Arg("Atlas effects are disabled for this attempt.")
                : L.Arg("Your confirmed Atlas is frozen for this attempt."));
    }
    /// <summary>
    /// Checks run from the cheapest and most global ones to per-peer account, progression and slot
    /// checks, and state changes only after all of them pass. Each refusal returns a message and
    /// leaves _sessions unchanged.
    /// </summary>
    private string StartOpen(long peer, int rank, AtlasSnapshot atlas, bool paid,
        Vector3 gatePosition, float gateYaw, bool endless = false, int questPreview = 0,
        EmpoweredRiftSnapshot tablet = null, long tabletSequence = 0)
    {
        // A tablet opening must be paid, not a quest, have a positive sequence and a tablets
        // service, and its prefab and digest must match the fixed values tested here.
        if (tablet is not null && (!paid || questPreview != 0 || tabletSequence <= 0 ||
                                   _tablets is null || tablet.Prefab != "DragonEgg" ||
                                   tablet.SettingsDigest != new string('0', 64)))
            return L.Wire("This Tablet opening is unsupported.");
        if (tablet is not null && !EmpoweredTabletCombat.Ready)
            return EmpoweredTabletCombat.Failure;
        // A quest preview must be a valid quest number, unpaid, not endless, rank 1 and with no
        // Atlas points spent.
        if (questPreview != 0 && (!QuestPreviewPlan.ValidQuest(questPreview) | paid | endless ||
                                  rank != 1 || atlas.Spent != 0))
            return L.Wire("Quest previews cannot contain combat or payment rules.");
        if (questPreview == 0 && StarLevelCompatibility.BlockReason.Length > 0)
            return StarLevelCompatibility.BlockReason;
        if (questPreview == 0 && !PovAdapter.DifficultyEnabled)
            return L.Wire("Enable PathOfValheiman's difficulty system before opening a Rift.");
        if (_initializationFailure.Length > 0)
            return questPreview <= 0
                ? L.Wire("Rift recovery needs attention: {0}", _initializationFailure)
                : L.Wire("Quest recovery needs attention: {0}", _initializationFailure);

        // Every paid opening becomes endless, so it is planned by EndlessRiftPlanner with no
        // RiftRequest.
        endless = paid || endless;
        // The admission tier in level, not rank, drives the boss progression and tier unlock
        // checks further down.
        if (!TryAdmissionTier(rank, tablet, out var level))
            return tablet is null
                ? L.Wire("Choose Early T0 or a Rift tier from1 to10.")
                : L.Wire("This Tablet opening is unsupported.");
        atlas = RiftTierProfile.ApplyAtlas(rank, atlas);
        if (atlas.IsLegacy)
            return L.Wire("Finish the automatic old-tree Atlas point refund before opening a Rift.");
        if (paid && !PovAdapter.ModifiersAllowRift(rank, out var modifierReason)) return modifierReason;
        if (paid && rank > 0 && questPreview == 0 && !RiftCombatModifiers.Ready)
            return L.Wire("Rift combat modifiers are unavailable: {0}",
                RiftCombatModifiers.FailureReason);
        // From here on _reset is known to be non-null, which the slot search relies on when it
        // calls SlotClean.
        if (_reset?.StartupReady != true)
            return questPreview <= 0
                ? L.Wire("Astral Rift startup recovery is still preparing: {0}", _reset?.Status ?? "")
                : L.Wire("Quest startup recovery is still preparing: {0}", _reset?.Status ?? "");

        var runtime = BeyondPlugin.Instance?.Runtime;
        // The opener must have a living character; its position in opening later bounds where the
        // gate may stand.
        if (!PlayerFor(peer, out var character, out var opening, out var alive) || !alive)
            return L.Wire("The opener's living character is unavailable.");
        // Collects the quest number of every session, 0 for Rifts, so CanReserve can count the
        // quest slots in use.
        var activePreviews = new List<int>();
        foreach (var active in _sessions.Values)
        {
            activePreviews.Add(active.QuestPreview);
            // Refuses a peer or character that is still inside, or in any phase other than
            // "outside", in any session.
            if (active.Members.Values.Any(member => member.Phase != "outside" &&
                                                    (member.Peer == peer || member.Character == character)))
            {
                return L.Wire("Finish your current visit, preparation or return first.");
            }
        }
        if (questPreview > 0 && !QuestPreviewPlan.CanReserve(questPreview, activePreviews))
        {
            return L.Wire("That quest is occupied, or both quest instance slots are reserved for play or recovery.");
        }
        var hub = runtime?.TryHubLaunchOrigin(peer, out _) == true;
        var characterEpoch = "";
        // Only paid openings read the character epoch; unpaid ones keep it empty.
        if (paid)
        {
            if (runtime?.TryCharacterEpoch(character, out characterEpoch) != true)
                return L.Wire("Waiting for the character's saved Beyond account.");
        }
        // A tablet is bound to its owner, world, character epoch and dismissal floor; a change to
        // any of these refuses the opening.
        if (tablet is not null &&
            (tablet.Binding.Owner != character || tablet.Binding.World != World ||
             tablet.Binding.CharacterEpoch != characterEpoch ||
             tablet.Binding.DismissedBefore != CurrentDismissalFloor(character)))
        {
            return L.Wire("This Tablet opening no longer matches its saved character.");
        }
        if (!hub && runtime?.RiftEntryAllowed(peer, out _) != true)
            return L.Wire("Finish the current Beyond visit or account recovery first.");
        // Rank 0 needs only a readable account; higher ranks also need the matches the account
        // reports to pass RiftRules.CanOpen.
        if (paid && (runtime?.RiftAccount(peer, out _, out var matches, out _) != true ||
                     (rank > 0 && !RiftRules.CanOpen(matches))))
            return rank == 0
                ? L.Wire("Finish character account recovery before opening an Early Rift.")
                : L.Wire("Complete Floor 14 and finish account recovery before opening a paid Rift.");
        if (paid && !ServerBossProgression.AllowsRift(runtime?.CharacterBossTier(peer, character) ?? 0, level,
                          runtime?.CharacterYagluth(peer, character) == true,
                          _settings.LockFloorsBehindBossProgression.Value))
        {
            return L.Wire("Defeat {0} with this character before opening this Rift.",
                L.Arg(ServerBossProgression.RiftBossRequirement(level)));
        }
        if (paid && runtime?.RiftTierAllowed(peer, level) != true)
            return L.Wire("Clear three consecutive boss checkpoints in one Rift to unlock every tier through that Rift tier+1.");
        if (!_settings.AllowNewRuns.Value)
            return L.Wire("The host has disabled new Beyond runs.");
        if (HasOpeningOrPreparing || BeyondPlugin.Instance?.Runtime?.HasOpeningOrPreparing == true)
            return L.Wire("A Beyond entrance is preparing or open. Join it or wait for the entrance to close.");
        // Counts instances across both services; for example, with MaxInstances 3, one active
        // instance elsewhere and two sessions here, 1 + 2 = 3 refuses.
        if ((BeyondPlugin.Instance?.Runtime?.ActiveInstanceCount ?? 0) + _sessions.Count >= _settings.MaxInstances.Value)
            return L.Wire("All Beyond instance slots are occupied, preparing or resetting.");
        var slot = -1;
        // Takes the lowest slot from 0 to 3 that has no session and that the reset service reports
        // as clean.
        for (var candidate = 0; candidate < 4; candidate++)
        {
            if (!_sessions.ContainsKey(candidate) && _reset.SlotClean(candidate))
            {
                slot = candidate;
                break;
            }
        }
        if (slot < 0)
        {
            return questPreview <= 0
                ? L.Wire("All Astral Rift support slots are still occupied or resetting.")
                : L.Wire("All quest support slots are still occupied or resetting.");
        }
        // The gate must stand within 6 metres of the opener, so a gate 7 metres away is refused,
        // and the ground must be clear and outdoors unless the opener launches from the hub.
        if (!hub && !Outdoor(opening) ||
            Vector3.Distance(gatePosition, opening) > 6f ||
            !PortalPlacement.Clear(
                gatePosition, QuestPreviewPlan.ValidQuest(questPreview)))
            return L.Wire("Open from clear, dry nearby ground outdoors or inside the trader refuge.");
        if (!AllowedEntrance(hub, gatePosition))
            return EntrancePlacementReason(hub, questPreview);

        // Seeds the plan from the first four bytes of a new GUID.
        var seed = BitConverter.ToUInt32(Guid.NewGuid().ToByteArray(), 0);
        // Rank 0 turns on the early loot rule; combat, item level and tablet drop rules are on
        // only for ranked, non-quest walks.
        var earlyLootRule = rank == 0 ? 1 : 0;
        var combatRule = rank > 0 && questPreview == 0 ? 6 : 0;
        var itemLevelRule = rank > 0 && questPreview == 0 ? 1 : 0;
        var tabletDropRule = rank > 0 && questPreview == 0 ? 1 : 0;
        // Endless walks carry no request, quests take their fixed preview request, and other walks
        // build a RiftRequest from the seed, rank, frozen atlas and rules.
        var request = endless
            ? null
            : questPreview > 0
                ? QuestPreviewPlan.Create(questPreview).Request
                : new RiftRequest(
                    seed,
                    rank,
                    atlas,
                    4,
                    1, 1, 1,
                    2,
                    earlyLootRule, 0, combatRule, null,
                    itemLevelRule, tabletDropRule);
        // The session gets 600 seconds to prepare, counted from the same Now as
        // PreparationStarted.
        var session = new Session
        {
            Slot = slot,
            QuestPreview = questPreview,
            Difficulty = _settings.Difficulty.Value,
            Opener = peer,
            TabletSequence = tabletSequence,
            PreparationDeadline = Now + 600d,
            PreparationStarted = Now,
            Gate = gatePosition,
            GateYaw = gateYaw,
            Paid = paid,
            OpeningPosition = opening
        };
        session.Shrines.Chance = RiftShrineRules.ChanceBasisPoints(_settings.RiftShrineChance.Value);
        if (endless)
            session.Endless = new EndlessSession { Seed = seed };
        var origin = opening;
        // A hub launch starts the opener from the refuge origin instead of the spot where the
        // opener stands.
        if (hub && runtime!.TryHubLaunchOrigin(peer, out var refuge))
            origin = refuge;
        var dismissedBefore = CurrentDismissalFloor(character);
        // The opener is the first member and takes participant number 0.
        session.Members.Add(session.Opener, new Member
        {
            Peer = session.Opener,
            Character = character,
            CharacterEpoch = characterEpoch,
            DismissedBefore = dismissedBefore,
            Origin = origin,
            Yaw = Yaw(peer),
            Participant = 0,
            Deadline = Now + 600d,
            FromHub = hub
        });
        // The tablet is frozen with the session's seed and the tier-applied atlas before planning
        // starts.
        var frozenTablet = tablet is null ? null : FreezeTablet(session, tablet, rank, tabletSequence, seed, atlas);
        var rewardRule = 4;
        var token = session.Cancel.Token;
        // Planning runs off the main thread under the session's cancellation token; it yields a
        // plan and a failure text, empty for endless plans, with a null plan when RiftPlanner
        // fails.
        session.Planning = Task.Run(
            () =>
            {
                if (endless)
                    return (EndlessRiftPlanner.Generate(
                        seed, 0, rank, atlas, token, rewardRule, 1, 1, 1,
                        2, earlyLootRule,
                        combatRule, frozenTablet, itemLevelRule, tabletDropRule), "");
                return (RiftPlanner.TryGenerate(request, out var result, out var failure, token)
                    ? result
                    : null, failure);
            },
            token);
        // The session is added only after planning has started, so a refusal earlier leaves no
        // partial entry.
        _sessions.Add(slot, session);
        _status = questPreview > 0
            ? L.Wire("Preparing quest {0}; complete its marked objectives to continue.", questPreview)
            : L.Wire(
                "Preparing continuous Astral Rift Tier {0}{1}",
                rank,
                paid
                    ? L.Arg("; payment follows host/opener readiness.")
                    : L.Arg("; free walking test, no enemies or rewards."));
        // Sends the opener a bound "opening" packet for its member entry.
        Send(peer, Bound(session, session.Members[peer], "opening"));
        _log.LogInfo(questPreview > 0
            ? "Quest landscape requested run=" + session.Run + " slot=" + slot +
              " quest=" + questPreview + "."
            : "Astral Rift walk requested run=" + session.Run + " slot=" + slot +
              " seed=" + seed + " rank=" + rank + "; saved Atlas frozen.");
        // Quests return the status text; Rifts return it with a pointer to the status command and
        // the 10-second entrance.
        return questPreview > 0
            ? _status
            : L.Wire(
                "Preparing continuous Astral Rift Tier {0}{1} Use beyond_rift_walk_status for progress; the10-second entrance opens after preparation and the console closes.",
                rank,
                paid
                    ? L.Arg("; payment follows host/opener readiness.")
                    : L.Arg("; free walking test, no enemies or rewards."));
    }
    /// <summary>
    /// Chooses one of four messages by hub launch and by whether a quest is being opened.
    /// </summary>
    private static string EntrancePlacementReason(bool hub, int questPreview = 0)
    {
        if (questPreview <= 0)
        {
            return hub
                ? "Choose clear ground at least 3 metres from the refuge exit portal before opening a Rift."
                : "Choose clear, dry ground beside you before opening a Rift entrance.";
        }
        return hub
            ? L.Wire("Choose clear ground at least 3 metres from the refuge exit portal before opening a quest.")
            : L.Wire("Choose clear, dry ground beside you before opening a quest entrance.");
    }
    /// <summary>
    /// Anchors both the candidate and the shared hub exit at yaw 0 and leaves the distance rule to
    /// RiftPortalRules.
    /// </summary>
    internal static bool AllowedEntrance(bool hub, Vector3 candidate) => RiftPortalRules.AllowedEntrance(
        hub, PortalPlacement.Anchor(candidate, 0f),
        PortalPlacement.Anchor(SharedTraderHubSpace.Exit, 0f));
}
