/*
 * Runs the client side of the quest journal: opening the quest view, starting or leaving a quest
 * visit, recovering or dismissing retained visits, two console commands, and the quest keeper
 * figure in the trader hub. Every entry point first calls Context, which compares the local
 * player, character id, world id and scene with the saved ones. When any of them changes, Context
 * resets views, pending requests, notices and the keeper before anything else runs. Console
 * commands only set pending flags, and Tick carries them out once the console and other windows
 * are closed. Quest state itself is read from and requested through the rift-walk service.
 */
using System;
using System.Diagnostics;
using Beyond.Plugin.Integration;
using Beyond.Plugin.World;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Beyond.Plugin.Runtime;

/// <summary>Opens the player's own quest road and queued rewards, with an explicit Return that never starts a rift walk.</summary>
internal static class QuestPreviewService
{
    /// <summary>
    /// These four fields identify the context that all other state belongs to.
    /// </summary>
    private static Player _owner;
    private static ZNetScene _scene;
    private static long _character;
    private static long _world;
    private static bool _openRequested;
    private static bool _registered;
    /// <summary>
    /// Holds the chapter number a developer command asked for, with 0 meaning none.
    /// </summary>
    private static int _developerQuestRequested;
    /// <summary>
    /// The profile that was active when the developer command ran, checked again before the request
    /// is carried out.
    /// </summary>
    private static PlayerProfile _developerQuestProfile;
    /// <summary>
    /// Offsets from the hub centre, tried in order when placing the keeper; the first one with
    /// supported ground is used.
    /// </summary>
    private static readonly Vector3[] KeeperPlaces =
    {
        new Vector3(11.0f, 0f, 3f), new Vector3(10f, 0f, 3f), new Vector3(11f, 0f, 1f)
    };
    /// <summary>
    /// The unscaled time before which keeper preparation is not retried.
    /// </summary>
    private static float _npcAt;
    private static GameObject _npc;
    private static ElianNpcAssets _npcAssets;
    private static string _npcFailure = "";
    /// <summary>
    /// Tells the Notice getter what to show: 0 is the local text, 1 the journal status and 2 the
    /// recovery status from the rift-walk service.
    /// </summary>
    private static int _noticeSource;
    private static string _notice = "";

    /// <summary>
    /// When the service is missing, quest 1 counts as available and no visit is current.
    /// </summary>
    internal static int Available => BeyondPlugin.Instance?.RiftWalk?.QuestAvailable ?? 1;
    internal static int Current => BeyondPlugin.Instance?.RiftWalk?.CurrentQuestPreview ?? 0;
    internal static bool CanRecover(int quest) => BeyondPlugin.Instance?.RiftWalk?.CanRecoverQuestPreview(quest) == true;
    internal static bool RecoveryPending(int quest) => BeyondPlugin.Instance?.RiftWalk?.QuestRetainedCheckPending(quest) == true;
    internal static string Notice
    {
        get
        {
            RiftWalkService walk = BeyondPlugin.Instance?.RiftWalk;
            // Service status text is shown while it is non-empty; otherwise the getter falls back
            // to the local text.
            string text = _noticeSource == 2 ? walk?.QuestRecoveryStatus ?? "" : _noticeSource == 1 ? walk?.QuestJournalStatus ?? "" : "";
            return text.Length > 0 ? text : _notice;
        }
        // The setter switches the source back to local, so code that wants live service text
        // writes _notice and _noticeSource directly.
        private set { _notice = value; _noticeSource = 0; }
    }

    /// <summary>A copy of one server-owned evidence row for local presentation only.</summary>
    internal static QuestRetainedState Recovery(int quest)
        => BeyondPlugin.Instance?.RiftWalk?.QuestRecovery(quest);
    internal static QuestRetainedState[] RecoveryTargets
        => BeyondPlugin.Instance?.RiftWalk?.QuestRecoveryTargets
           ?? System.Array.Empty<QuestRetainedState>();
    internal static QuestRetainedState Recovery(QuestRetainedState target)
        => BeyondPlugin.Instance?.RiftWalk?.QuestRecovery(target);
    /// <summary>
    /// True only when the server still holds a row with the same identity as the one the caller is
    /// showing.
    /// </summary>
    internal static bool RecoveryCurrent(QuestRetainedState target)
    { QuestRetainedState active = Recovery(target); return active != null && target.SameIdentity(active); }

    /// <summary>Submits the exact evidence token displayed by the UI.</summary>
    internal static void Recover(QuestRetainedState target) => RequestRetained(target, false);

    /// <summary>Retires a known-empty evidence row only after the server-owned availability marker is current.</summary>
    internal static void Dismiss(QuestRetainedState target) => RequestRetained(target, true);
    /// <summary>Shows the same notice when a background save changes the row behind the reviewed snapshot.</summary>
    internal static void RetainedSelectionChanged()
        => Notice = L.Text("This retained visit changed. Review the current choices before trying again.");

    /// <summary>
    /// The checks run in this order: valid context, no visit open, the row is unchanged, the row
    /// allows the action, the player can open, and the service exists. Each failure sets its own
    /// notice and stops.
    /// </summary>
    private static void RequestRetained(QuestRetainedState target, bool dismiss)
    {
        if (!Context()) return;
        QuestRetainedState active = Recovery(target);
        // A visit in progress is handled like a changed row, so the player has to review the
        // choices again.
        if (Current > 0 || active == null || !target.SameIdentity(active)) { RetainedSelectionChanged(); return; }
        if (active.checking || (dismiss && (active.dismissed || !active.canDismiss)) ||
            (!dismiss && !active.canRecover)) { Notice = L.Resolve(active.reason); return; }
        if (!CanOpen(out string blocker)) { Notice = blocker; return; }
        RiftWalkService walk = BeyondPlugin.Instance?.RiftWalk;
        if (walk == null) { Notice = L.Text("The quest scenery service is not ready."); return; }
        // A copy is sent so that the caller's snapshot cannot be changed by the service.
        _notice = L.Resolve(dismiss ? walk.RequestQuestDismissal(target.Copy())
            : walk.RequestQuestRecovery(target.Copy()));
        // Switches the notice to the live recovery status, which then replaces the text returned
        // by the request.
        _noticeSource = 2;
    }

    /// <summary>
    /// Registers the journal command and one developer command for each of chapters 1 to 3; the
    /// flag stops a second call from registering them again.
    /// </summary>
    internal static void Initialize()
    {
        if (_registered) return;
        CommandManager.Instance.AddConsoleCommand(new QuestCommand());
        for (int quest = 1; quest <= 3; quest++)
            CommandManager.Instance.AddConsoleCommand(new DeveloperQuestCommand(quest));
        _registered = true;
    }

    private static bool Context()
    {
        Player player = Player.m_localPlayer;
        long world = ZNet.instance?.GetWorldUID() ?? 0;
        long id = player?.GetPlayerID() ?? 0;
        // In an unchanged context only validity is reported, and nothing is reset.
        if (player == _owner && id == _character && world == _world && ZNetScene.instance == _scene)
            return player != null && world != 0 && id != 0;
        // A new player, character, world or scene makes all views, pending requests and the keeper
        // from the old context invalid.
        QuestPreviewView.Dispose();
        QuestAltarService.ContextChanged();
        ReleaseNpc();
        _npcAt = 0; _npcFailure = "";
        _owner = player; _character = id; _world = world; _scene = ZNetScene.instance;
        _openRequested = false;
        _developerQuestRequested = 0; _developerQuestProfile = null;
        BeyondPlugin.Instance?.RiftWalk?.CancelQuestDeveloperEntry();
        Notice = "";
        // Reports false when there is no local player, world id or character id.
        return player != null && world != 0 && id != 0;
    }

    internal static bool CanOpen(out string reason)
    {
        // Set first so that every early false return below carries the loading message.
        reason = L.Text("Wait until your living character has finished loading or travelling.");
        Player player = Player.m_localPlayer;
        if (player == null || player.GetPlayerID() == 0 || ZNet.instance == null || ZNetScene.instance == null ||
            player.IsDead() || player.IsTeleporting() || player.InCutscene() || RevivalPlayer.BlocksActions(player)) return false;
        // An existing visit opens locally without further checks.
        if (Current > 0) { reason = ""; return true; }
        if (!AtlasAccess.CanEdit(player, true, out string atlasReason)) { reason = L.Resolve(atlasReason); return false; }
        // Inside the hub this is allowed even indoors when the hub can launch; anywhere else the
        // player must be outside interiors and on outdoor ground.
        if (!((BeyondPlugin.Instance?.Runtime?.Client?.HubCanLaunch == true) &&
              SharedTraderHubSpace.Contains(player.transform.position)) &&
            (player.InInterior() || !SharedTraderHubSpace.Outdoor(player.transform.position)))
        { reason = L.Text("Use clear outdoor ground or finish arriving at the trader refuge."); return false; }
        reason = ""; return true;
    }

    internal static void Open()
    {
        if (!Context()) return;
        if (!CanOpen(out string blocker)) { Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, blocker); return; }
        // Other windows must be closed by the player; the windows below are closed automatically.
        if (PassiveTree.UI.TreeWindow.IsOpen || InventoryGui.IsVisible() || MenuInput.OtherUi)
        { Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, L.Text("Close your inventory, skill tree or other window first.")); return; }
        BeyondPlugin.Instance?.Runtime?.Client?.CloseForRealm();
        ProphecyView.Close();
        PrivateAnvilPurchaseView.Hide();
        QuestAltarView.Close();
        // Syncs quest state before the view opens, so the view does not show stale progress.
        BeyondPlugin.Instance?.RiftWalk?.QuestSync();
        QuestPreviewView.Open();
    }

    /// <summary>Starts a separate voluntary visit when the quest has been unlocked or can be recovered.</summary>
    internal static void OpenLocation(int quest)
    {
        // Only chapters 1 to 3 are accepted. A chapter above Available passes only if it can be
        // recovered; with Available 1, chapter 2 is ignored unless CanRecover(2) is true.
        if (!Context() || quest < 1 || quest > 3 ||
            (quest > Available && !CanRecover(quest))) return;
        if (Current > 0)
        { Notice = L.Text("Return safely before inspecting another location."); return; }
        if (!CanOpen(out string blocker)) { Notice = blocker; return; }
        RiftWalkService walk = BeyondPlugin.Instance?.RiftWalk;
        if (walk == null) { Notice = L.Text("The quest scenery service is not ready."); return; }
        // A retained visit for this chapter must be recovered or dismissed before a new visit can
        // start.
        if (Recovery(quest) != null)
        {
            Notice = L.Text("Choose Recover or Dismiss for this retained mine first."); return;
        }
        _notice = L.Resolve(walk.RequestQuestPreview(quest));
        // Live journal status is shown only if the request actually started a visit.
        _noticeSource = walk.CurrentQuestPreview > 0 ? 1 : 0;
    }

    /// <summary>Returns through the normal authorised exit and entry restore on the server.</summary>
    internal static void Return()
    {
        // Does nothing unless a visit is current.
        if (Current < 1) return;
        Notice = L.Resolve(BeyondPlugin.Instance?.RiftWalk?.Exit() ?? L.Text("The quest scenery service is not ready."));
        // The view closes whatever the exit reports, and the reported text stays in the notice.
        QuestPreviewView.Close();
    }

    /// <summary>Refreshes the quest state after a quest scene was visited.</summary>
    internal static void SceneVisited(int quest)
    {
        if (!Context() || quest < 1 || quest > 3) return;
        BeyondPlugin.Instance?.RiftWalk?.QuestSync();
    }

    internal static void ClearNotice() => Notice = "";

    internal static void Tick()
    {
        if (!Context()) return;
        // During a visit, local text left over from before it is cleared, while live service text
        // stays.
        if (Current > 0 && _noticeSource == 0) Notice = "";
        QuestAltarService.Tick();
        if (_openRequested && !Console.IsVisible() && !MenuInput.OtherUi)
        {
            // Cleared before Open so that a blocked open is not retried on every frame.
            _openRequested = false;
            Open();
        }

        if (_developerQuestRequested != 0 && !Console.IsVisible() && !MenuInput.OtherUi && !InventoryGui.IsVisible() &&
            !PassiveTree.UI.TreeWindow.IsOpen)
        {
            // The request is taken and cleared before it is checked, so it is tried at most once,
            // whether it succeeds or not.
            int quest = _developerQuestRequested;
            PlayerProfile selectedProfile = _developerQuestProfile;
            _developerQuestRequested = 0;
            _developerQuestProfile = null;
            // The active profile must be the one captured by the command and must be marked as
            // having used cheats.
            if (selectedProfile == null ||
                !ReferenceEquals(Game.instance?.GetPlayerProfile(), selectedProfile) || !selectedProfile.m_usedCheats)
                Notice = L.Text("Enable devcommands as the local host before selecting a developer quest.");
            else
            {
                BeyondPlugin.Instance?.Runtime?.Client?.CloseForRealm();
                QuestPreviewView.Close();
                ProphecyView.Close();
                PrivateAnvilPurchaseView.Hide();
                QuestAltarView.Close();
                try
                {
                    Notice = L.Resolve(BeyondPlugin.Instance?.RiftWalk?.RequestQuestDeveloper(quest)
                        ?? L.Text("The quest scenery service is not ready."));
                }
                catch (Exception exception)
                {
                    Notice = L.Text("The developer quest could not open. Existing visit and recovery evidence has been retained.");
                    BeyondPlugin.Instance?.WarnForWorld("Developer quest opening stopped: " + exception.GetBaseException().Message);
                }
            }
            // The result is also shown in the centre of the screen, because the quest view may be
            // closed.
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, Notice);
        }

        // These calls run every frame once the context is valid, after the pending requests above.
        BeyondPlugin.Instance?.RiftWalk?.TickQuestDeveloperEntry();
        QuestPreviewView.Tick();
        UpdateNpc();
    }

    private static void ReleaseNpc()
    {
        // Removes the object at once rather than at the end of the frame, so a new keeper cannot
        // overlap the old one.
        if (_npc != null) UnityEngine.Object.DestroyImmediate(_npc);
        _npc = null;
        _npcAssets?.Dispose();
        _npcAssets = null;
    }

    /// <summary>Logs a load or placement problem once per distinct reason.</summary>
    private static void NpcDeferred(string reason)
    {
        // A repeated reason is not logged again; a different reason is.
        if (reason != _npcFailure)
            BeyondPlugin.Instance?.WarnForWorld("Quest keeper preparation deferred: " + reason);
        _npcFailure = reason;
    }

    // Prepares the quest keeper while the local player is inside the shared hub and releases it otherwise.
    private static void UpdateNpc()
    {
        Player owner = Player.m_localPlayer;
        // The keeper exists only while a living player who is not teleporting stands inside the
        // shared hub on a client that renders; in every other case it is released.
        bool sharedHub = BeyondPlugin.Instance?.Runtime?.Client?.HubVisit == true && owner != null &&
                         !ServerPresentation.Headless && !owner.IsDead() && !owner.IsTeleporting() &&
                         SharedTraderHubSpace.Contains(owner.transform.position);
        if (!sharedHub)
        {
            ReleaseNpc();
            return;
        }
        // Nothing to do once the keeper exists, or while a retry delay is running.
        if (_npc != null || Time.unscaledTime < _npcAt) return;
        try
        {
            _npcAssets ??= new ElianNpcAssets();
            // Preparation runs in small steps, bounded per frame, and continues on later polls.
            long start = Stopwatch.GetTimestamp();
            // Runs at most 64 steps, and fewer once 2 ms have passed; unfinished preparation
            // continues on a later call with the same assets.
            for (int step = 0; step < 64 && !_npcAssets.Ready; step++)
            {
                _npcAssets.PrepareStep();
                if (!_npcAssets.Ready && _npcAssets.FailureReason.Length != 0)
                {
                    NpcDeferred(_npcAssets.FailureReason);
                    // After a failure, preparation waits 2 s before it tries again.
                    _npcAt = Time.unscaledTime + 2f;
                    return;
                }
                if ((Stopwatch.GetTimestamp() - start) / (double)Stopwatch.Frequency >= .002) break;
            }
            if (!_npcAssets.Ready) return;
            foreach (Vector3 place in KeeperPlaces)
            {
                Vector3 candidate = SharedTraderHubSpace.Center + place;
                if (!QuestNpc.TrySupport(candidate, out float ground)) continue;
                candidate.y = ground;
                // Flattening the direction keeps the keeper upright while it turns to face the
                // arrival point.
                Vector3 lookAt = SharedTraderHubSpace.Arrival - candidate;
                lookAt.y = 0;
                _npc = QuestNpc.Build(_npcAssets, candidate, Quaternion.LookRotation(lookAt));
                _npcFailure = "";
                return;
            }
            NpcDeferred("No clear supported position beside the right side of the trader pavilion.");
            _npcAt = Time.unscaledTime + 2f;
        }
        catch (Exception exception)
        {
            // Any exception discards the partial assets so that the next try starts over, after
            // the same 2 s delay.
            NpcDeferred(exception.GetBaseException().Message);
            ReleaseNpc();
            _npcAt = Time.unscaledTime + 2f;
        }
    }

    /// <summary>
    /// Resets the same context state as a context change, and also disposes the altar service.
    /// </summary>
    internal static void Dispose()
    {
        QuestPreviewView.Dispose();
        QuestAltarService.Dispose();
        ReleaseNpc();
        _owner = null; _scene = null; _world = _character = 0;
        _openRequested = false;
        _developerQuestRequested = 0; _developerQuestProfile = null;
        BeyondPlugin.Instance?.RiftWalk?.CancelQuestDeveloperEntry();
        Notice = "";
    }

    /// <summary>Opens the quest journal once the console is closed.</summary>
    private sealed class QuestCommand : ConsoleCommand
    {
        public override string Name => "beyond_quests";
        public override string Help => "Open The Last Ember quest journal. Survive Quest 1's T10 ambush, then complete the next two missions to use the repeatable forging-potential altar.";
        public override void Run(string[] args)
        {
            // Without a console instance the call does nothing.
            if (Console.instance != null) Run(args, Console.instance);
        }

        public override void Run(string[] args, Terminal terminal)
        {
            if (!Context())
            {
                terminal.AddString(L.Text("Load your local host character, then use safe outdoor ground or the trader refuge."));
                return;
            }
            if (!CanOpen(out string blocker)) { terminal.AddString(blocker); return; }
            // Clears any developer request so that only one pending action remains.
            _developerQuestRequested = 0;
            _developerQuestProfile = null;
            // The view opens later in Tick, after the console has been closed.
            _openRequested = true;
            terminal.AddString(L.Text("Close the console to view The Last Ember quest scenery."));
        }
    }

    /// <summary>Lets the local host select one quest chapter for testing.</summary>
    private sealed class DeveloperQuestCommand : ConsoleCommand
    {
        private readonly int _quest;
        internal DeveloperQuestCommand(int quest) => _quest = quest;
        public override string Name => $"the_last_ember_{_quest}";
        public override string Help => $"Local-host devcommand: select and prepare The Last Ember chapter {_quest}. Close the console and stay within 6 metres of the entrance to enter automatically when ready. Otherwise use E at the entrance during its normal group entry window. Marks this character as having used cheats; use copied test saves. Mission objectives and altar restoration checks still apply.";
        public override bool IsCheat => true;
        public override void Run(string[] args)
        {
            if (Console.instance != null) Run(args, Console.instance);
        }

        public override void Run(string[] args, Terminal terminal)
        {
            // Any argument prints the help text instead of running the command.
            if (args.Length != 0) { terminal.AddString(Help); return; }
            // Runs only from the console with cheats enabled, as the server host, in a valid
            // context, with a loaded profile and local authority over the character.
            if (terminal != Console.instance || !terminal.IsCheatsEnabled()
                || ZNet.instance?.IsServer() != true || !Context()
                || Game.instance?.GetPlayerProfile() is not { } profileAtCommand
                || !ServerCharacterOperations.LocalAuthority(Player.m_localPlayer))
            { terminal.AddString(L.Text("Use devcommands as the local host with a loaded local character. Developer quests mark that character as having used cheats.")); return; }
            if (!CanOpen(out string blocker)) { terminal.AddString(blocker); return; }
            // Refused while the rift-walk service is missing or busy, or while the altar is
            // holding the inventory.
            if (BeyondPlugin.Instance?.RiftWalk is not { } walk || walk.BusyLocal || QuestAltarService.InventoryBlocked(Player.m_localPlayer))
            { terminal.AddString(L.Text("Finish the current visit, recovery, preparation or item restoration first.")); return; }
            _openRequested = false;
            _developerQuestRequested = _quest;
            // The profile is captured here so that Tick can reject the request if a different
            // profile is active when it runs.
            _developerQuestProfile = profileAtCommand;
            terminal.AddString(L.Text("Close the console to prepare the selected quest. Stay beside its entrance to enter when it is ready."));
        }
    }
}
