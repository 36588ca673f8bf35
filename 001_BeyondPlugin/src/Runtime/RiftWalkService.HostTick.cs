/*
 * Runs the Rift walk service's per-frame work and the Empowered Tablet opening flow. Tick runs the
 * world work and then always steps the native return clock. When the scene instance changes, it
 * clears all state and, on the server, rebuilds the reset, outcome and tablet stores. Each tick
 * then delivers up to eight queued packets and shares one small time budget among reset work,
 * outcome loading and host session preparation. Host ticks run every 0.1 and outcome retries every
 * 1 time unit of Now. Tablet use reserves an operation in the character's custom data and saves a
 * checkpoint; the opening request is sent only after that save is durable, and abandoned attempts
 * move into a bounded pending list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using BepInEx.Logging;
using Beyond.Core;
using Beyond.Plugin.Integration;
using Beyond.Plugin.World;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Beyond.Plugin.Runtime;

internal sealed partial class RiftWalkService : IDisposable
{
    /// <summary>
    /// Chooses the refusal text shown when no portal spot passes AllowedEntrance. A questPreview
    /// above zero selects the localized quest wording; otherwise the Rift text is returned as a
    /// plain string, e.g. hub true with questPreview 0 gives the 3-metre refuge message.
    /// </summary>
    static string EntrancePlacementReason(bool hub, int questPreview = 0)
    {
        if (questPreview > 0)
            return hub ? L.Wire("Choose clear ground at least 3 metres from the refuge exit portal before opening a quest.", [])
                : L.Wire("Choose a clear, dry floor beside you with enough height for the quest portal. Homes are allowed.", []);
        return hub ? "Choose clear ground at least 3 metres from the refuge exit portal before opening a Rift."
            : "Choose a clear, dry floor beside you with enough height for the Rift. Homes are allowed.";
    }
    /// <summary>
    /// Converts both the candidate and the refuge exit to portal anchors before the rule check, so
    /// the rule compares like with like; RequestTablet uses this as its placement filter.
    /// </summary>
    internal static bool AllowedEntrance(bool hub, Vector3 candidate)
        => RiftPortalRules.AllowedEntrance(hub, PortalPlacement.Anchor(candidate), PortalPlacement.Anchor(SharedTraderHubSpace.Exit));
    /// <summary>
    /// Per-frame entry point. The budget is in milliseconds and is clamped to 0..1.5 further on.
    /// Calls after Dispose do nothing.
    /// </summary>
    internal void Tick(double preparationBudgetMilliseconds = 1.5)
    {
        if (_disposed) return;
        try { TickCurrentWorld(preparationBudgetMilliseconds); }
        finally
        {
            // Preparation must never affect the retained activity. Step the
            // native world clock independently, including after scene failures.
            TickNativeReturn(_initializationFailure.Length != 0 || _world != ZNetScene.instance);
        }
    }

    void TickCurrentWorld(double preparationBudgetMilliseconds)
    {
        // Any missing core singleton means there is no usable world; held state is torn down once
        // and the tick is skipped.
        if (ZNetScene.instance == null || ZNet.instance == null || ZNet.instance.GetWorld() == null || ZRoutedRpc.instance == null || ObjectDB.instance == null)
        {
            if (_world != null) ClearWorld();
            return;
        }
        // Scene changes are detected by reference, so a replaced scene always triggers a full
        // rebuild.
        if (_world != ZNetScene.instance)
        {
            // A new ZNet wrapper with the same UID is still a new wrapper;
            // expired session peers from the previous instance must never be
            // replayed after component initializers recreate this run table.
            if (ZNet.instance.IsServer()
                && BeyondPlugin.Instance?.Runtime?.PerformanceSchemaReady != true)
            {
                // _world is left unchanged here, so this branch is retried every tick until the
                // schema is ready.
                _status = L.Wire("Preparing Beyond saved accounts before Rift recovery.", []);
                return;
            }
            // ClearWorld runs before the assignment because it resets _world to null.
            ClearWorld();
            _world = ZNetScene.instance;
            Register();
            try
            {
                // Preparation and native scene construction remain host-only.
                if (ZNet.instance.IsServer())
                {
                    // These stores exist only on the server; on clients they stay null, which is
                    // why the later calls use ?. on them.
                    _reset = new RiftWalkReset(_log);
                    _outcomes = new RiftOutcomeStore(_log);
                    // A tablet load failure must keep ordinary Rift
                    // admission available.
                    try
                    {
                        _tablets = new EmpoweredTabletStore(World);
                        _tabletFailure = "";
                    }
                    catch (Exception exception)
                    {
                        // _tablets stays null on failure and only the message is kept, so the
                        // outer initialization still succeeds.
                        _tabletFailure = exception.GetBaseException().Message;
                        _log.LogError("Tablet recovery isolated; ordinary Rifts remain available: " + exception);
                    }
                }
            }
            catch (Exception exception)
            {
                // The failure persists for this scene, because _world is already set and only
                // ClearWorld resets it; from then on ticks only refresh the HUD.
                _initializationFailure = exception.GetBaseException().Message;
                _status = L.Wire("Rift recovery needs attention: {0}", _initializationFailure);
                _log.LogError($"{L.English(_status)}; existing files retained without new admission. {exception}");
            }
        }
        if (_initializationFailure.Length != 0)
        {
            HudTick();
            return;
        }
        try
        {
            // Clamps the budget, e.g. 3.0 becomes 1.5 and -1 becomes 0; with 0, HasBudget is
            // always false and budgeted steps are skipped.
            _preparationBudget = Math.Max(0, Math.Min(1.5, preparationBudgetMilliseconds));
            // At most eight packets are handled per tick; the rest wait in order for later ticks.
            for (var delivered = 0; delivered < 8 && _inbox.Count > 0; delivered++)
            {
                var packet = _inbox.Dequeue();
                Dispatch(packet.Item1, packet.Item2);
            }
            TickOptionalSupport();
            // One start timestamp is shared by every budget check below, so reset, outcome loading
            // and host session stepping all draw on the same budget.
            var started = Stopwatch.GetTimestamp();
            if (HasBudget(started))
                _reset?.Tick(Math.Max(0, _preparationBudget - ((Stopwatch.GetTimestamp() - started) * 1000d / Stopwatch.Frequency)));
            if (ZNet.instance.IsServer() && HasBudget(started)) _outcomes?.TickLoad();
            if (ZNet.instance.IsServer()) StepHost(started);
            StepClient(started);
            ClientTick();
            // The value passed is the aggregated BaseDropbackSeconds stat of the current menu
            // plan's empowered request.
            TabletChestClientTick(EmpoweredTabletRules.Aggregate(MenuPlan?.Request.Empowered, EmpoweredTabletStat.BaseDropbackSeconds));
            TabletTick();
            TickTabletHazards();
            // _nextHost is reset to 0 by ClearWorld, so the first tick in a new world runs the
            // host step at once.
            if (Now >= _nextHost)
            {
                _nextHost = Now + 0.1;
                if (ZNet.instance.IsServer()) HostTick();
            }
            if (ZNet.instance.IsServer() && Now >= _nextOutcome)
            {
                _nextOutcome = Now + 1;
                RetryOutcomes();
            }
        }
        catch (Exception e) { _status = CurrentQuestPreview > 0 ? L.Wire("Quest visit paused: {0}", e.GetBaseException().Message) : L.Wire("Astral Rift walk paused: {0}", e.GetBaseException().Message); _log.LogError($"{L.English(_status)}; return evidence and occupied support retained. {e}"); if (HasMarker) _phase = "return"; }
        HudTick();
    }

    /// <summary>
    /// Converts Stopwatch ticks to milliseconds, e.g. 12,000 ticks at a frequency of 10,000,000 is
    /// 1.2 ms, which is under a 1.5 ms budget.
    /// </summary>
    bool HasBudget(long started)
        => ((Stopwatch.GetTimestamp() - started) * 1000d / Stopwatch.Frequency) < _preparationBudget;

    /// <summary>
    /// Advances each session's preparation from plan to built scene. Once the budget is spent after
    /// any session, the method returns, and the remaining sessions wait for a later tick.
    /// </summary>
    void StepHost(long started)
    {
        foreach (var session in _sessions.Values)
        {
            if (session.Resetting)
                continue;
            if (session.Closing)
                continue;
            try
            {
                // The result is read only after the task has completed, so GetResult does not
                // block. A null plan is turned into an exception, which leads to the reset path
                // below.
                if (session.Planning != null && session.Planning.IsCompleted)
                {
                    var (clockedPlan, clockFailure) = session.Planning.GetAwaiter().GetResult();
                    session.Planning = null;
                    if (clockedPlan == null)
                        throw new InvalidOperationException(clockFailure);
                    session.Plan = clockedPlan;
                    session.Data = RiftWalkContent.Capture(clockedPlan);
                }
                if (session.Plan != null && session.Scene == null)
                {
                    // Paid sessions and quest preview 1 need creatures ready first; continue keeps
                    // the plan so the next tick tries again.
                    if ((session.Paid || session.QuestPreview == 1) && !RiftCreatures.Ready)
                    {
                        _status = session.QuestPreview == 1 ? L.Wire("Preparing the mine's enemies: {0}", RiftCreatures.Status) : L.Wire("Preparing Rift creatures: {0}", RiftCreatures.Status);
                        continue;
                    }
                    if (session.Paid)
                    {
                        RiftCreatures.Register();
                        // Encounters and a journal are created only for paid sessions that are not
                        // endless.
                        if (session.Endless == null)
                        {
                            session.Encounters = RiftEncounterSelector.Generate(session.Plan);
                            session.Journal = new(session.Run, session.Slot, session.Plan, session.Encounters, session.Opener, "", -1);
                        }
                    }
                    if (session.Endless != null)
                    {
                        // Endless sessions take their first scene from the stream prepared by
                        // InitializeEndlessHost.
                        InitializeEndlessHost(session);
                        session.Scene = session.Endless.Stream.EntryScene;
                    }
                    else
                    {
                        // Anchor the shrine-derived layout to the reserved Rift.
                        session.Scene = new(session.Plan, false, SceneOrigin(session.Slot, session.Plan));
                    }
                }
                if (session.Scene == null) continue;
                // Endless sessions have their own stepping and skip the rest of this loop body.
                if (session.Endless != null) { StepEndlessHost(session, started); continue; }
                if (session.Scene.Ready)
                {
                    // A ready quest preview uses leftover budget for combat preparation and
                    // returns as soon as the budget is spent.
                    if (session.QuestPreview > 0)
                    {
                        if (HasBudget(started))
                            StepQuestCombatPreparation(session);
                        if (!HasBudget(started)) return;
                    }
                    continue;
                }
                // Each individual instantiation below remains bounded.
                for (var placement = 0; placement < 64 && HasBudget(started); placement++)
                {
                    session.Scene.Step();
                    if (session.Scene.Ready || session.Scene.Failed) break;
                }
                // A failed scene becomes an exception, so it takes the same reset path as any
                // other preparation error.
                if (session.Scene.Failed)
                    throw new InvalidOperationException(session.Scene.Status);
                _status = session.QuestPreview > 0 ? L.Wire("Quest {0}: {1}", session.QuestPreview, session.Scene.Status) : L.Wire("Rift slot{0}: {1}", session.Slot + 1, session.Scene.Status);
            }
            catch (Exception e)
            {
                // Once an endless run has been entered, only its next section is marked as failed
                // and the session is not reset. Sessions never entered are reset through
                // BeginReset.
                if (session.EverEntered && session.Endless != null)
                {
                    session.Endless.Failed = true;
                    session.Endless.Status = L.Wire("Next-section preparation failed. Current ground and escape remain supported.", []);
                    _log.LogError("Endless next-section preparation retained current support; run=" + session.Run + ": " + e);
                }
                else
                {
                    _log.LogError((session.QuestPreview > 0 ? "Quest preparation failed before admission: " : "Astral Rift preparation failed before admission: ") + e);
                    BeginReset(session, session.QuestPreview > 0 ? L.Wire("Quest preparation failed: {0}", e.GetBaseException().Message) : "Rift preparation failed: " + e.GetBaseException().Message);
                }
            }
            // The budget is checked after every session, including ones that just failed.
            if (!HasBudget(started)) return;
        }
    }

    /// <summary>
    /// A position counts as ordinary world only if its anchor is valid, it lies below height 4000,
    /// and it is inside neither a Beyond position nor the shared realm. "!= true" lets a missing
    /// runtime count as not-Beyond.
    /// </summary>
    static bool Outdoor(Vector3 p)
    {
        var anchor = new PortalAnchor(p.x, p.y, p.z, 0f);
        return anchor.Valid
            && p.y < 4000
            && BeyondPlugin.Instance?.Runtime?.IsBeyondPosition(p) != true
            && !SharedRealmWorld.Contains(p);
    }

    /// <summary>
    /// The realm player's name must parse as an invariant integer, which becomes the character id.
    /// character is set first because RealmPlayer can short-circuit before TryParse assigns it.
    /// </summary>
    static bool PlayerFor(long peer, out long character, out Vector3 position, out bool alive)
    {
        character = 0;
        return TrialHost.RealmPlayer(peer, out var name, out position, out alive)
            && long.TryParse(name, NumberStyles.Integer, CultureInfo.InvariantCulture, out character);
    }
    /// <summary>
    /// True when a scene exists and any of three sources places a player inside the slot: loaded
    /// Player objects, session members looked up through the realm, or any connected peer.
    /// </summary>
    static bool ActualInside(Session s) => s.Scene != null
        && (Player.GetAllPlayers().Any(p => p != null && SlotContains(s.Slot, p.transform.position))
        || s.Members.Values.Any(m => PlayerFor(m.Peer, out _, out var p, out var alive) && SlotContains(s.Slot, p))
        || ZNet.instance.GetPeers().Any(p => PlayerFor(p.m_uid, out _, out var position, out var alive) && SlotContains(s.Slot, position)));
    static bool SlotContains(int slot, Vector3 p) => RiftWalkSpace.Contains(slot, p.x, p.y, p.z);
    /// <summary>
    /// Tears down all world-bound state and resets _initializationFailure, so the next world can
    /// try initialization again.
    /// </summary>
    void ClearWorld()
    {
        _mirrorReplyRun = "";
        _mirrorReplyNonce = "";
        _mirrorReplyCharacter = 0;
        _mirrorReplyWeapon = 0;
        _initializationFailure = "";
        DisposeTabletHazards();
        _tablets = null; _tabletCheckpoint = ""; _nextTablet = 0; _tabletFailure = "";
        RiftBloodmistBridge.Clear();
        RiftShrineBuffs.Clear();
        RiftCarrierWing.ClearWorld();
        // Each token is cancelled before it is disposed, so work still running sees the
        // cancellation before the session's resources are released.
        foreach (var session in _sessions.Values) { session.Cancel.Cancel(); session.Cancel.Dispose(); session.Ambush?.Dispose(); session.Rescue?.Dispose(); session.Balrog?.Dispose(); session.Scene?.Dispose(); DisposeEndlessHost(session); session.Journal?.Dispose(); }
        ClearQuestJourney();
        ClearOptionalSupport();
        _sessions.Clear();
        // A scene failure or server replacement must not leave cached previews alive.
        ReleaseClient(true);
        _inbox.Clear();
        _receiveBudget.Clear();
        DisposePortals();
        _gates.Clear();
        _reset?.Dispose(); _reset = null; _world = null; _nextHost = 0; PlayState = null; HudDispose(); MapDispose(); _questReadySound.Dispose(); _outcomes?.Dispose(); _outcomes = null; _nextOutcome = 0;
    }
    /// <summary>
    /// Safe to call more than once; only the first call clears the world.
    /// </summary>
    public void Dispose() { if (_disposed) return; _disposed = true; ClearWorld(); }

    /// <summary>
    /// Always returns the reason, but logs a repeat of the same owner, world and reason at most
    /// once per 15 time units. The world UID is 0 when no world is loaded, and logging errors are
    /// swallowed.
    /// </summary>
    string TabletRefused(Player owner, string reason)
    {
        var worldUid = ZNet.instance?.GetWorld() == null ? 0 : ZNet.instance.GetWorldUID();
        if (owner != _tabletRefusalOwner || worldUid != _tabletRefusalWorld || reason != _tabletRefusal || Now >= _tabletRefusalAt)
        {
            _tabletRefusalOwner = owner;
            _tabletRefusalWorld = worldUid;
            _tabletRefusal = reason;
            _tabletRefusalAt = Now + 15;
            try { _log.LogInfo("Tablet use deferred; refuge=" + (owner != null && SharedTraderHubSpace.Contains(owner.transform.position)) + "; reason=" + L.Resolve(reason)); } catch {}
        }
        return reason;
    }
    /// <summary>
    /// Reads the owner's pending Tablet recoveries; a missing key gives an empty list. Text over
    /// 131072 characters, more entries than MaximumTabletChestItems, duplicate property names,
    /// non-object entries, entries owned by another player or a repeated item all throw, and no
    /// entry is dropped.
    /// </summary>
    static List<EmpoweredTabletOperation> TabletUnresolved(Player owner)
    {
        if (!owner.m_customData.TryGetValue(TabletPending, out var raw)) return [];
        if (raw.Length > 131072)
            throw new InvalidOperationException("Tablet recovery exceeds its bounded pending capacity.");
        var pending = JArray.Parse(raw, new JsonLoadSettings { DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error });
        if (pending.Count > MaximumTabletChestItems) throw new InvalidOperationException("Tablet pending recovery exceeds its supported count.");
        var accepted = new List<EmpoweredTabletOperation>();
        var items = new HashSet<string>(StringComparer.Ordinal);
        foreach (JToken token in pending)
        {
            if (token is not JObject value) throw new InvalidOperationException("Invalid pending tablet recovery.");
            EmpoweredTabletOperation.ValidateJson(value);
            var operation = ProtocolJson.Read<EmpoweredTabletOperation>(token.ToString());
            var snapshot = operation.Frozen();
            if (snapshot.Binding.Owner != owner.GetPlayerID() || !items.Add(snapshot.Binding.Item))
                throw new InvalidOperationException("Conflicting pending tablet recovery.");
            accepted.Add(operation);
        }
        return accepted;
    }
    /// <summary>
    /// Moves the local player's current Tablet operation into the pending list and saves. It acts
    /// only when the saved operation still has the same sequence and digest. It returns false when
    /// deferred (it re-runs itself later), when the character cannot be saved, or when the pending
    /// list is full.
    /// </summary>
    bool AbandonTabletAttempt(Player owner, EmpoweredTabletOperation operation)
    {
        var current = ReadTabletOperation(owner);
        if (owner != Player.m_localPlayer
            || current == null
            || current.sequence != operation.sequence
            || current.snapshot.digest != operation.snapshot.digest)
            return false;
        if (ServerCharacterOperations.Defer(owner, "empowered-tablet", () => AbandonTabletAttempt(owner, operation)))
            return false;
        if (!BankCharacterCheckpoint.CanSave(owner))
            return false;
        var pending = TabletUnresolved(owner);
        // An operation whose item is already pending is not added a second time; the current
        // operation is still removed.
        if (!pending.Any(x =>
            x.snapshot.item == operation.snapshot.item))
        {
            if (pending.Count >= MaximumTabletChestItems)
                return false;
            pending.Add(operation);
        }
        var retained = pending.ToArray();
        // RequestTablet refuses while this marker names the owner; it is cleared only after Save
        // returns.
        _tabletPendingDirty = owner;
        owner.m_customData[TabletPending] = ProtocolJson.Write(retained);
        owner.m_customData.Remove(TabletOperation);
        BankCharacterCheckpoint.Save(owner);
        _tabletPendingDirty = null;
        // Clearing the checkpoint makes any queued SendTabletRequest for the abandoned operation
        // send nothing.
        _tabletCheckpoint = "";
        return true;
    }
    /// <summary>
    /// Returns the SHA-256 digest as 64 lowercase hex characters.
    /// </summary>
    static string TabletHash(byte[] bytes)
    {
        using var sha = SHA256.Create();
        return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
    }
    /// <summary>
    /// Hashes a clone with its grid position zeroed and its custom data re-added in ordinal key
    /// order without the reservation key, so moving or reserving the item keeps the same
    /// fingerprint. The prefab name and a fixed byte are written before the item data.
    /// </summary>
    static string TabletFingerprint(ItemDrop.ItemData item)
    {
        var clone = item.Clone(); clone.m_gridPos = default; clone.m_customData = new(StringComparer.Ordinal);
        foreach (var pair in item.m_customData.OrderBy(x => x.Key, StringComparer.Ordinal))
            if (pair.Key != TabletReservation) clone.m_customData.Add(pair.Key, pair.Value);
        var package = new ZPackage(); package.Write(item.m_dropPrefab.name); package.Write((byte)110); clone.Save(package);
        var bytes = package.GetArray();
        return TabletHash(bytes);
    }
    /// <summary>
    /// Returns null when no operation is stored. Otherwise it parses strictly, rejects oversized or
    /// unreadable text with an exception and evaluates Frozen before returning, as TabletUnresolved
    /// does.
    /// </summary>
    static EmpoweredTabletOperation ReadTabletOperation(Player owner)
    {
        if (!owner.m_customData.TryGetValue(TabletOperation, out var raw)) return null;
        if (raw.Length > MaximumTabletChestItemBytes) throw new InvalidOperationException("Tablet reservation is unsupported; its original was retained.");
        EmpoweredTabletOperation.ValidateJson(JObject.Parse(raw, new JsonLoadSettings { DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error }));
        if (ProtocolJson.Read<EmpoweredTabletOperation>(raw) is not { } operation) throw new InvalidOperationException("Tablet reservation is unreadable; its original was retained.");
        operation.Frozen();
        return operation;
    }
    /// <summary>
    /// A snapshot belongs to the owner only when player id, world, character epoch and
    /// dismissedBefore all match the binding.
    /// </summary>
    static bool TabletOwner(Player owner, EmpoweredRiftSnapshot snapshot)
        => owner.GetPlayerID() == snapshot.Binding.Owner && World == snapshot.Binding.World
            && CharacterSave.Get(owner).epoch == snapshot.Binding.CharacterEpoch
            && CharacterSave.Get(owner).dismissedBefore == snapshot.Binding.DismissedBefore;
    /// <summary>
    /// Without a tablet, the rank must be a valid tier and becomes the requirement. With one, it
    /// must match the tablet's tier and decode, and the requirement is capped at 10, e.g. rank 14
    /// requires tier 10.
    /// </summary>
    static bool TryAdmissionTier(int rank, EmpoweredRiftSnapshot tablet, out int requirementTier)
    {
        requirementTier = rank;
        if (tablet == null) return RiftTierProfile.IsValidTier(rank);
        if (!EmpoweredTabletTierRules.MatchesTier(tablet, rank)
            || !EmpoweredTabletRules.TryDecode(tablet, out _, out _))
            return false;
        requirementTier = Math.Min(10, rank);
        return true;
    }
    /// <summary>
    /// Throws instead of returning false, for callers that require an already-frozen request to be
    /// consistent.
    /// </summary>
    static int AdmissionTier(RiftRequest request)
    {
        if (!TryAdmissionTier(request.Rank, request.Empowered, out var required))
            throw new InvalidOperationException("The Rift tier does not match its frozen Tablet baseline.");
        return required;
    }
    /// <summary>
    /// The head has the form sequence:guid:state. A missing head gives 0; any other shape throws so
    /// the stored value is left untouched.
    /// </summary>
    static long TabletSequence(Player owner)
    {
        if (!owner.m_customData.TryGetValue(TabletHead, out var raw)) return 0;
        var parts = raw.Split(':');
        // NumberStyles.None rejects signs and whitespace, "N" requires 32 hex digits without
        // dashes, and the state must be consumed or released.
        if (parts.Length != 3 || !long.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out var sequence) || sequence <= 0 || !Guid.TryParseExact(parts[1], "N", out _) || parts[2] is not ("consumed" or "released"))
            throw new InvalidOperationException("Tablet replay checkpoint is unsupported; its original was retained.");
        return sequence;
    }
    /// <summary>
    /// Sends the Tablet opening once its reservation checkpoint is saved, in the same form as a
    /// paid opening with the frozen Tablet snapshot attached. Nothing is sent when the owner or the
    /// saved operation changed meanwhile; the saved operation is then settled by the Tablet probes.
    /// </summary>
    void SendTabletRequest(Player owner, ItemDrop.ItemData item, int rank, EmpoweredRiftSnapshot source, long sequence,
        bool hub, TrialClient client, string hubRun, string hubToken, Vector3 hubOrigin, Vector3 gate, float yaw, AtlasProgress atlas)
    {
        // Nothing is sent if the local player changed, the item left the inventory, or the saved
        // operation no longer equals the checkpoint recorded at save time.
        if (owner != Player.m_localPlayer || !owner.GetInventory().ContainsItem(item) ||
            !owner.m_customData.TryGetValue(TabletOperation, out var checkpoint) || checkpoint != _tabletCheckpoint) return;
        // Applies the player's Atlas allocation to the rank to get the node list and focus sent
        // with the request.
        var saved = RiftTierProfile.ApplyAtlas(rank, atlas.Allocation);
        Request(new RiftWalkPacket
        {
            kind = "tabletopen", rank = rank, tablet = source.Capture(), tabletSequence = sequence,
            nodes = new List<string>(saved.Nodes).ToArray(), focus = (int)saved.Focus, origin = gate, yaw = yaw
        });
        // The client waits up to 610 time units for the opening to resolve.
        _phase = "opening"; _clientDeadline = Now + 610.0;
    }
    /// <summary>
    /// Validates a Tablet use and returns the message to show. Cheap checks on item, location,
    /// placement, Atlas and unlock tier come first; the saved-operation checks and the reservation
    /// write come inside the try.
    /// </summary>
    string RequestTablet(ItemDrop.ItemData item)
    {
        var owner = Player.m_localPlayer;
        if (owner == null || owner.IsDead() || owner.IsTeleporting() || BusyLocal) return TabletRefused(owner, L.Wire("Finish the current visit or Rift preparation first.", []));
        if (!EmpoweredTabletItem.TryCaptureModifiers(item, out var sourceModifiers, out var message, false)) return TabletRefused(owner, message);
        if (!EmpoweredTabletItem.TryTier(item, out var rank)) return TabletRefused(owner, L.Wire("This Tablet's Rift tier is unsupported.", []));
        if (!owner.GetInventory().ContainsItem(item) || item.m_customData.ContainsKey(TabletReservation)) return TabletRefused(owner, L.Wire("This Tablet already has a pending opening.", []));
        // Run, token and origin are filled only in the refuge, from the client's hub launch.
        var hubRun = ""; var hubToken = ""; var hubOrigin = default(Vector3); var hub = SharedTraderHubSpace.Contains(owner.transform.position);
        var client = BeyondPlugin.Instance?.Runtime?.Client;
        if (hub)
        {
            if (client == null) return TabletRefused(owner, L.Wire("Waiting for your character and host before opening a Rift from the refuge.", []));
            if (!client.TryTabletHubLaunch(out var buoy, out message)) return TabletRefused(owner, message);
            (hubRun, hubToken, hubOrigin) = (buoy.Run, buoy.Token, buoy.Origin);
        }
        else if (!Outdoor(owner.transform.position)) return TabletRefused(owner, L.Wire("Leave your current Beyond destination before using the Tablet.", []));
        if (!PortalPlacement.Find(owner, out var gate, out var yaw, candidate => AllowedEntrance(hub, candidate), false)) return TabletRefused(owner, EntrancePlacementReason(hub));
        var atlas = AtlasCharacterSave.Get(owner);
        if (AtlasCharacterSave.CheckpointRequired || atlas.RequiresTopologyRebuild) return TabletRefused(owner, L.Wire("Open Atlas and finish its pending checkpoint first.", []));
        // Matches the cap in TryAdmissionTier, e.g. a tier 12 Tablet needs tier 10 unlocked.
        var requirementTier = Math.Min(10, rank);
        if (CharacterSave.Get(owner).HighestRiftTier < requirementTier) return TabletRefused(owner, L.Wire("Unlock Rift Tier {0} before using this Tablet.", requirementTier));
        try
        {
            // Only one opening may be in flight per character.
            if (ReadTabletOperation(owner) != null)
                return TabletRefused(owner, L.Wire("Your earlier Tablet opening is still settling with its host. Ordinary play remains available.", []));
            // When deferred, RequestTablet is run again later and this call only reports that it
            // is waiting.
            if (ServerCharacterOperations.Defer(owner, "empowered-tablet", () => RequestTablet(item)))
                return L.Wire("Confirming your Tablet with the saved character.", []);
            if (!BankCharacterCheckpoint.CanSave(owner))
                return TabletRefused(owner, L.Wire("Wait for the character save to become ready before using the Tablet.", []));
            if (ReferenceEquals(_tabletPendingDirty, owner)) return TabletRefused(owner, L.Wire("Finish the pending Tablet recovery checkpoint first.", []));
            // The next sequence is one above both the head and every pending entry, e.g. head 5
            // with pending 3 and 7 gives 8. An empty pending list counts as 0, and overflow throws
            // into the catch below.
            var sequence = checked(Math.Max(TabletSequence(owner), TabletUnresolved(owner).Select(x => x.sequence).DefaultIfEmpty().Max()) + 1);
            var account = CharacterSave.Get(owner);
            // The binding gets fresh N-format GUIDs and the character's current epoch and
            // dismissedBefore, which TabletOwner later compares.
            var binding = new EmpoweredRiftBinding(Guid.NewGuid().ToString("N"), owner.GetPlayerID(), World, Guid.NewGuid().ToString("N"), Guid.NewGuid().ToString("N"), account.epoch, account.dismissedBefore);
            EmpoweredRiftSnapshot source = null;
            if (!EmpoweredRiftSnapshot.TryCreate(binding, "DragonEgg", TabletFingerprint(item), new('0', 64), sourceModifiers, out source, out message))
                return TabletRefused(owner, message);
            if (!TryAdmissionTier(rank, source, out var protocolRequirement))
                return TabletRefused(owner, L.Wire("This Tablet's Rift tier is unsupported.", []));
            var admitted = new EmpoweredTabletOperation { sequence = sequence, snapshot = source.Capture() };
            // Marks the item as reserved, which blocks reuse through the earlier check, and stores
            // the operation on the character before the checkpoint save.
            item.m_customData[TabletReservation] = binding.Item;
            owner.m_customData[TabletOperation] = ProtocolJson.Write(admitted);
            BankCharacterCheckpoint.Save(owner);
            // Remembers the exact saved JSON so SendTabletRequest can tell whether this operation
            // is still current.
            _tabletCheckpoint = owner.m_customData[TabletOperation];
            // The request is sent only after the save is durable, so a crash before sending leaves
            // a saved operation for recovery to settle.
            ServerCharacterOperations.AfterDurable(() => SendTabletRequest(owner, item, rank, source, sequence, hub, client, hubRun, hubToken, hubOrigin, gate, yaw, atlas));
            return L.Wire("Preparing a Rift with a Tier {0} baseline. The item is consumed when the first player enters.", rank);
        }
        catch (Exception error) { _log.LogWarning("Tablet reservation retained: " + error); return L.Wire("The Tablet opening is waiting for its saved checkpoint. Ordinary play remains available.", []); }
    }
}
