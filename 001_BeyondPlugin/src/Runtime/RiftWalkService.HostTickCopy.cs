/*
 * Advances the Rift service once per frame and handles Empowered Tablet requests on the local
 * player. On each call it watches the core scene singletons, rebuilds server-side stores when the
 * scene instance changes, drains queued packets and runs host scene preparation under a shared
 * millisecond budget taken from one timestamp. The tablet half builds an operation record and
 * writes it, with a reservation marker on the item, into the player's custom data. It saves a
 * character checkpoint before submitting, and moves failed attempts into a bounded pending list
 * that later requests must take into account.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using Beyond.Core;
using Beyond.Plugin.Integration;
using Beyond.Plugin.World;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Beyond.Plugin.Runtime
{
    internal sealed partial class RiftWalkService : IDisposable
    {
        /// <summary>
        /// Runs every stage in a fixed order: world detection, packet dispatch, budgeted reset,
        /// outcome loading and scene stepping, client and tablet ticks, then host work every 0.1 of
        /// Now and outcome retries every 1.0. HudTick runs on every path that gets past the
        /// disposed and missing-singleton checks, including initialization failure and the catch.
        /// </summary>
        internal void Tick(double preparationBudgetMilliseconds = 1.5)
        {
            if (_disposed) return;
            // If any required singleton is gone, the whole world state is torn down once (while
            // _world is set) and nothing else runs.
            if (ZNetScene.instance == null || ZNet.instance == null || ZNet.instance.GetWorld() == null
                || ZRoutedRpc.instance == null || ObjectDB.instance == null)
            {
                if (_world != null) ClearWorld();
                return;
            }
            // A different ZNetScene instance means a new world. ClearWorld resets _world to null,
            // so a torn-down world is always rebuilt here on the next valid tick.
            if (_world != ZNetScene.instance)
            {
                // The server does not claim the new world until the performance schema is ready.
                // _world stays unchanged, so the check repeats every tick until then.
                if (ZNet.instance.IsServer() && BeyondPlugin.Instance?.Runtime?.PerformanceSchemaReady != true)
                {
                    _status = L.Wire("Preparing Beyond saved accounts before Rift recovery.");
                    return;
                }
                ClearWorld();
                _world = ZNetScene.instance;
                Register();
                try
                {
                    if (ZNet.instance.IsServer())
                    {
                        _reset = new RiftWalkReset(_log);
                        _outcomes = new RiftOutcomeStore(_log);
                        // Tablet store failure is caught separately, so ordinary Rifts still run
                        // with _tablets left null and the reason kept in _tabletFailure.
                        try
                        {
                            _tablets = new EmpoweredTabletStore(World);
                            _tabletFailure = "";
                        }
                        catch (Exception tabletError)
                        {
                            _tabletFailure = tabletError.GetBaseException().Message;
                            _log.LogError("Tablet recovery isolated; ordinary Rifts remain available: " + tabletError);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // _world is already set here, so initialization is not retried until the world
                    // changes. ClearWorld empties _initializationFailure for that next attempt.
                    _initializationFailure = ex.GetBaseException().Message;
                    _status = L.Wire("Rift recovery needs attention: {0}", _initializationFailure);
                    _log.LogError(L.English(_status) + "; existing files retained without new admission. " + ex);
                }
            }
            // After a failed initialization only the HUD is updated. No packets are dispatched and
            // no sessions are stepped.
            if (_initializationFailure.Length != 0)
            {
                HudTick();
                return;
            }
            try
            {
                // Clamps the budget to the range 0 to 1.5 ms: 3 becomes 1.5 and -2 becomes 0. With
                // 0, HasBudget is always false, because elapsed time is never below zero.
                _preparationBudget = Math.Max(0d, Math.Min(1.5, preparationBudgetMilliseconds));
                // At most 8 queued packets are handled per tick; the rest wait for the next one.
                // Dispatch time comes before the timestamp below, so it is not charged to the
                // budget.
                for (int i = 0; i < 8 && _inbox.Count > 0; i++)
                {
                    (long peer, RiftWalkPacket packet) = _inbox.Dequeue();
                    Dispatch(peer, packet);
                }
                // One start timestamp is shared by reset, outcome loading, StepHost and
                // StepClient, so they split a single budget in that order.
                long started = Stopwatch.GetTimestamp();
                if (HasBudget(started))
                    _reset?.Tick(Math.Max(0d, _preparationBudget - (Stopwatch.GetTimestamp() - started) * 1000d / Stopwatch.Frequency));
                if (ZNet.instance.IsServer() && HasBudget(started)) _outcomes?.TickLoad();
                if (ZNet.instance.IsServer()) StepHost(started);
                StepClient(started);
                ClientTick();
                TabletChestClientTick(EmpoweredTabletRules.Aggregate(MenuPlan?.Request.Empowered, EmpoweredTabletStat.ChestItems));
                TabletTick();
                TickTabletHazards();
                if (Now >= _nextHost)
                {
                    _nextHost = Now + 0.1;
                    if (ZNet.instance.IsServer()) HostTick();
                }
                if (ZNet.instance.IsServer() && Now >= _nextOutcome)
                {
                    _nextOutcome = Now + 1d;
                    RetryOutcomes();
                }
            }
            catch (Exception ex)
            {
                string message = ex.GetBaseException().Message;
                _status = CurrentQuestPreview > 0
                    ? L.Wire("Quest visit paused: {0}", message)
                    : L.Wire("Astral Rift walk paused: {0}", message);
                _log.LogError(L.English(_status) + "; return evidence and occupied support retained. " + ex);
                if (HasMarker) _phase = "return";
            }
            HudTick();
        }

        /// <summary>
        /// Converts Stopwatch ticks to milliseconds and compares them with the clamped budget. At
        /// 10,000,000 ticks per second, 12,000 ticks is 1.2 ms, which is under a 1.5 ms budget.
        /// </summary>
        private bool HasBudget(long started)
        {
            return (Stopwatch.GetTimestamp() - started) * 1000d / Stopwatch.Frequency < _preparationBudget;
        }

        /// <summary>
        /// Moves each session through its stages: finished planning task, waiting for creatures,
        /// scene creation, scene stepping, then quest or endless work. Any exception is logged and
        /// the session is handed to BeginReset. The budget is checked after each session that is
        /// not skipped, so the remaining sessions wait for the next tick.
        /// </summary>
        private void StepHost(long started)
        {
            foreach (Session session in _sessions.Values)
            {
                // Sessions already resetting or closing are left alone.
                if (session.Resetting || session.Closing) continue;
                try
                {
                    if (session.Planning != null && session.Planning.IsCompleted)
                    {
                        (RiftPlan plan, string error) = session.Planning.GetAwaiter().GetResult();
                        session.Planning = null;
                        if (plan == null) throw new InvalidOperationException(error);
                        session.Plan = plan;
                        session.Data = RiftWalkContent.Capture(plan);
                    }
                    if (session.Plan != null && session.Scene == null)
                    {
                        // Paid runs and quest preview 1 need creatures before a scene is built.
                        // Until then the session is skipped with a status message and retried on
                        // later ticks.
                        if ((session.Paid || session.QuestPreview == 1) && !RiftCreatures.Ready)
                        {
                            _status = session.QuestPreview == 1
                                ? L.Wire("Preparing the mine's enemies: {0}", RiftCreatures.Status)
                                : L.Wire("Preparing Rift creatures: {0}", RiftCreatures.Status);
                            continue;
                        }
                        if (session.Paid)
                        {
                            RiftCreatures.Register();
                            // Non-endless paid runs fix their encounters and open a combat journal
                            // before the scene exists.
                            if (session.Endless == null)
                            {
                                session.Encounters = RiftEncounterSelector.Generate(session.Plan);
                                session.Journal = new RiftCombatJournal(session.Run, session.Slot, session.Plan,
                                    session.Encounters, session.Opener, "", -1L);
                            }
                        }
                        // Endless sessions take their first scene from the endless stream; all
                        // others build a native scene placed at the slot's origin.
                        if (session.Endless != null)
                        {
                            InitializeEndlessHost(session);
                            session.Scene = session.Endless.Stream.EntryScene;
                        }
                        else
                        {
                            session.Scene = new RiftNativeScene(session.Plan, false, SceneOrigin(session.Slot, session.Plan));
                        }
                    }
                    if (session.Scene == null) continue;
                    if (session.Endless != null)
                    {
                        StepEndlessHost(session, started);
                        continue;
                    }
                    if (session.Scene.Ready)
                    {
                        // Quest previews prepare combat only while budget remains. Running out of
                        // budget stops the whole loop, not just this session.
                        if (session.QuestPreview > 0)
                        {
                            if (HasBudget(started)) StepQuestCombatPreparation(session);
                            if (!HasBudget(started)) return;
                            continue;
                        }
                        try
                        {
                            StepEndlessHost(session, started);
                        }
                        catch (Exception ex)
                        {
                            // Only sessions with endless state take this recovery path: they are
                            // marked failed but keep their current ground. Otherwise the error
                            // goes to the outer handler and the session is reset.
                            if (session.Endless == null) throw;
                            session.Endless.Failed = true;
                            session.Endless.Status = L.Wire("Next-section preparation failed. Current ground and escape remain supported.");
                            _log.LogError("Endless next-section preparation retained current support: " + ex);
                        }
                        continue;
                    }
                    // Steps the scene up to 64 times while budget lasts and stops early once it is
                    // ready or has failed.
                    for (int step = 0; step < 64 && HasBudget(started); step++)
                    {
                        session.Scene.Step();
                        if (session.Scene.Ready || session.Scene.Failed) break;
                    }
                    // A failed scene throws its status text, which the handler below turns into a
                    // reset.
                    if (session.Scene.Failed) throw new InvalidOperationException(session.Scene.Status);
                    // Slot numbers are shown 1-based, so slot 0 displays as slot1.
                    _status = session.QuestPreview > 0
                        ? L.Wire("Quest {0}: {1}", session.QuestPreview, session.Scene.Status)
                        : L.Wire("Rift slot{0}: {1}", session.Slot + 1, session.Scene.Status);
                }
                catch (Exception ex)
                {
                    _log.LogError((session.QuestPreview > 0
                        ? "Quest preparation failed before admission: "
                        : "Astral Rift preparation failed before admission: ") + ex);
                    // Preparation failures reset only this session; other sessions continue on
                    // this and later ticks.
                    BeginReset(session, session.QuestPreview > 0
                        ? L.Wire("Quest preparation failed: {0}", ex.GetBaseException().Message)
                        : "Rift preparation failed: " + ex.GetBaseException().Message);
                }
                if (!HasBudget(started)) return;
            }
        }

        /// <summary>
        /// A position counts as outdoors only if it is a valid portal anchor, lies below height
        /// 4000, and is neither a Beyond position nor inside the shared realm world.
        /// </summary>
        private static bool Outdoor(Vector3 p)
        {
            if (!new PortalAnchor(p.x, p.y, p.z, 0f).Valid || p.y >= 4000f) return false;
            if (BeyondPlugin.Instance?.Runtime?.IsBeyondPosition(p) == true) return false;
            return !SharedRealmWorld.Contains(p);
        }

        /// <summary>
        /// Maps a peer to its realm character id and position. It fails if the peer has no realm
        /// player or the id string is not an invariant integer; character is then 0.
        /// </summary>
        private static bool PlayerFor(long peer, out long character, out Vector3 position, out bool alive)
        {
            character = 0L;
            return TrialHost.RealmPlayer(peer, out string id, out position, out alive)
                && long.TryParse(id, NumberStyles.Integer, CultureInfo.InvariantCulture, out character);
        }

        /// <summary>
        /// Returns true as soon as any local Player object, any session member or any connected
        /// peer has a position inside the slot's space. A session without a scene is never counted
        /// as occupied.
        /// </summary>
        private static bool ActualInside(Session s)
        {
            if (s.Scene == null) return false;
            foreach (Player player in Player.GetAllPlayers())
            {
                if (player != null && SlotContains(s.Slot, player.transform.position)) return true;
            }
            foreach (Member member in s.Members.Values)
            {
                if (PlayerFor(member.Peer, out _, out Vector3 memberPosition, out _) && SlotContains(s.Slot, memberPosition))
                    return true;
            }
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                if (PlayerFor(peer.m_uid, out _, out Vector3 peerPosition, out _) && SlotContains(s.Slot, peerPosition))
                    return true;
            }
            return false;
        }

        private static bool SlotContains(int slot, Vector3 p)
        {
            return RiftWalkSpace.Contains(slot, p.x, p.y, p.z);
        }

        /// <summary>
        /// Resets every world-bound field so the next valid Tick rebuilds from scratch. Each
        /// session's cancellation token and its owned objects are cancelled or disposed before the
        /// session map is cleared, then packets, portals, gates, the reset and outcome stores are
        /// released.
        /// </summary>
        private void ClearWorld()
        {
            _mirrorReplyRun = "";
            _mirrorReplyNonce = "";
            _mirrorReplyCharacter = 0L;
            _mirrorReplyWeapon = 0;
            // Clearing the failure text lets the next world try initialization again.
            _initializationFailure = "";
            DisposeTabletHazards();
            _tablets = null;
            _tabletCheckpoint = "";
            _nextTablet = 0d;
            _tabletFailure = "";
            RiftBloodmistBridge.Clear();
            RiftShrineBuffs.Clear();
            RiftCarrierWing.ClearWorld();
            foreach (Session session in _sessions.Values)
            {
                session.Cancel.Cancel();
                session.Cancel.Dispose();
                session.Ambush?.Dispose();
                session.Rescue?.Dispose();
                session.Balrog?.Dispose();
                session.Scene?.Dispose();
                DisposeEndlessHost(session);
                session.Journal?.Dispose();
            }
            ClearQuestJourney();
            _sessions.Clear();
            ReleaseClient(true);
            _inbox.Clear();
            DisposePortals();
            _gates.Clear();
            _reset?.Dispose();
            _reset = null;
            _world = null;
            _nextHost = 0d;
            PlayState = null;
            HudDispose();
            MapDispose();
            _questReadySound.Dispose();
            _outcomes?.Dispose();
            _outcomes = null;
            _nextOutcome = 0d;
        }

        /// <summary>
        /// Can be called more than once; only the first call tears down. Tick checks _disposed
        /// first, so it does nothing after disposal.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            ClearWorld();
        }

        /// <summary>
        /// Always returns the reason unchanged. It logs only when the owner, world id or reason
        /// differs from the last log, or 15 of Now have passed. The world id is 0 when no world is
        /// loaded.
        /// </summary>
        private string TabletRefused(Player owner, string reason)
        {
            long world = ZNet.instance?.GetWorld() == null ? 0L : ZNet.instance.GetWorldUID();
            if (owner != _tabletRefusalOwner || world != _tabletRefusalWorld || reason != _tabletRefusal || Now >= _tabletRefusalAt)
            {
                _tabletRefusalOwner = owner;
                _tabletRefusalWorld = world;
                _tabletRefusal = reason;
                _tabletRefusalAt = Now + 15d;
                // Logging errors are swallowed so a refusal is always returned.
                try
                {
                    bool refuge = owner != null && SharedTraderHubSpace.Contains(owner.transform.position);
                    _log.LogInfo("Tablet use deferred; refuge=" + refuge + "; reason=" + L.Resolve(reason));
                }
                catch
                {
                }
            }
            return reason;
        }

        /// <summary>
        /// Parses the owner's pending list of failed tablet attempts. A missing key yields an empty
        /// list. The text must be at most 131072 characters with no duplicate property names, hold
        /// at most MaximumTabletChestItems entries, and contain only objects bound to this owner
        /// with distinct item ids; anything else throws.
        /// </summary>
        private static List<EmpoweredTabletOperation> TabletUnresolved(Player owner)
        {
            if (!owner.m_customData.TryGetValue(TabletPending, out string raw))
                return new List<EmpoweredTabletOperation>();
            if (raw.Length > 131072)
                throw new InvalidOperationException("Tablet recovery exceeds its bounded pending capacity.");
            JArray pending = JArray.Parse(raw, new JsonLoadSettings { DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error });
            if (pending.Count > MaximumTabletChestItems)
                throw new InvalidOperationException("Tablet pending recovery exceeds its supported count.");
            List<EmpoweredTabletOperation> operations = new List<EmpoweredTabletOperation>();
            HashSet<string> items = new HashSet<string>(StringComparer.Ordinal);
            foreach (JToken token in pending)
            {
                if (!(token is JObject json))
                    throw new InvalidOperationException("Invalid pending tablet recovery.");
                EmpoweredTabletOperation.ValidateJson(json);
                EmpoweredTabletOperation operation = ProtocolJson.Read<EmpoweredTabletOperation>(token.ToString());
                EmpoweredRiftSnapshot snapshot = operation.Frozen();
                if (snapshot.Binding.Owner != owner.GetPlayerID() || !items.Add(snapshot.Binding.Item))
                    throw new InvalidOperationException("Conflicting pending tablet recovery.");
                operations.Add(operation);
            }
            return operations;
        }

        /// <summary>
        /// Moves the current operation into the pending list and removes it from the player. This
        /// happens only for the local player, and only when the stored operation matches by
        /// sequence and snapshot digest.
        /// </summary>
        private bool AbandonTabletAttempt(Player owner, EmpoweredTabletOperation operation)
        {
            EmpoweredTabletOperation current = ReadTabletOperation(owner);
            if (owner != Player.m_localPlayer || current == null || current.sequence != operation.sequence
                || current.snapshot.digest != operation.snapshot.digest)
                return false;
            // If the server is still deferring, or no checkpoint can be saved yet, the call stops
            // here. The deferred callback runs the same method again later.
            if (ServerCharacterOperations.Defer(owner, "empowered-tablet", () => AbandonTabletAttempt(owner, operation))
                || !BankCharacterCheckpoint.CanSave(owner))
                return false;
            List<EmpoweredTabletOperation> pending = TabletUnresolved(owner);
            // An item already pending is not added twice. A full pending list refuses the move,
            // and the current operation stays in place.
            if (!pending.Any(x => x.snapshot.item == operation.snapshot.item))
            {
                if (pending.Count >= MaximumTabletChestItems) return false;
                pending.Add(operation);
            }
            // _tabletPendingDirty blocks new tablet requests while the write and save are in
            // progress. If Save throws, it stays set and RequestTablet keeps refusing.
            _tabletPendingDirty = owner;
            owner.m_customData[TabletPending] = ProtocolJson.Write(pending.ToArray());
            owner.m_customData.Remove(TabletOperation);
            BankCharacterCheckpoint.Save(owner);
            _tabletPendingDirty = null;
            _tabletCheckpoint = "";
            return true;
        }

        /// <summary>
        /// Returns the SHA-256 digest as 64 lowercase hex characters, with no separators.
        /// </summary>
        private static string TabletHash(byte[] bytes)
        {
            using (SHA256 sha = SHA256.Create())
            {
                return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
            }
        }

        /// <summary>
        /// Hashes a clone with the grid position reset and the reservation entry dropped, so moving
        /// or reserving the item does not change its fingerprint. The remaining custom entries are
        /// re-added in ordinal key order, and the prefab name is written ahead of the serialized
        /// item.
        /// </summary>
        private static string TabletFingerprint(ItemDrop.ItemData item)
        {
            ItemDrop.ItemData copy = item.Clone();
            copy.m_gridPos = default(Vector2i);
            copy.m_customData = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (KeyValuePair<string, string> entry in item.m_customData.OrderBy(x => x.Key, StringComparer.Ordinal))
            {
                if (entry.Key != TabletReservation) copy.m_customData.Add(entry.Key, entry.Value);
            }
            ZPackage package = new ZPackage();
            package.Write(item.m_dropPrefab.name);
            package.Write((byte)110);
            copy.Save(package);
            return TabletHash(package.GetArray());
        }

        /// <summary>
        /// Returns null when no operation is stored. Otherwise the stored text must be within
        /// MaximumTabletChestItemBytes, pass the JSON checks without duplicate names, and
        /// deserialize to a non-null value.
        /// </summary>
        private static EmpoweredTabletOperation ReadTabletOperation(Player owner)
        {
            if (!owner.m_customData.TryGetValue(TabletOperation, out string raw)) return null;
            if (raw.Length > MaximumTabletChestItemBytes)
                throw new InvalidOperationException("Tablet reservation is unsupported; its original was retained.");
            EmpoweredTabletOperation.ValidateJson(JObject.Parse(raw,
                new JsonLoadSettings { DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error }));
            EmpoweredTabletOperation operation = ProtocolJson.Read<EmpoweredTabletOperation>(raw);
            if (operation == null)
                throw new InvalidOperationException("Tablet reservation is unreadable; its original was retained.");
            // Frozen is called for its checks; the snapshot it returns is not used.
            operation.Frozen();
            return operation;
        }

        /// <summary>
        /// True only when the player id, world, character epoch and dismissedBefore all match the
        /// snapshot's binding.
        /// </summary>
        private static bool TabletOwner(Player owner, EmpoweredRiftSnapshot snapshot)
        {
            return owner.GetPlayerID() == snapshot.Binding.Owner
                && World == snapshot.Binding.World
                && CharacterSave.Get(owner).epoch == snapshot.Binding.CharacterEpoch
                && CharacterSave.Get(owner).dismissedBefore == snapshot.Binding.DismissedBefore;
        }

        /// <summary>
        /// With no tablet, the rank itself must be a valid tier. With a tablet, the tier must match
        /// and the modifiers must decode, and the requirement is capped at 10: rank 12 requires
        /// tier 10, while rank 7 requires tier 7.
        /// </summary>
        private static bool TryAdmissionTier(int rank, EmpoweredRiftSnapshot tablet, out int requirementTier)
        {
            requirementTier = rank;
            if (tablet == null) return RiftTierProfile.IsValidTier(rank);
            if (!EmpoweredTabletTierRules.MatchesTier(tablet, rank)
                || !EmpoweredTabletRules.TryDecode(tablet, out EmpoweredTabletModifiers _, out string _))
                return false;
            requirementTier = Math.Min(10, rank);
            return true;
        }

        private static int AdmissionTier(RiftRequest request)
        {
            if (!TryAdmissionTier(request.Rank, request.Empowered, out int tier))
                throw new InvalidOperationException("The Rift tier does not match its frozen Tablet baseline.");
            return tier;
        }

        /// <summary>
        /// Reads a head value of the form sequence:32-hex guid:consumed or released, and returns 0
        /// when the key is absent. NumberStyles.None rejects signs and whitespace, so
        /// "5:&lt;guid&gt;:released" gives 5, while "+5" or "0" throws.
        /// </summary>
        private static long TabletSequence(Player owner)
        {
            if (!owner.m_customData.TryGetValue(TabletHead, out string raw)) return 0L;
            string[] parts = raw.Split(':');
            long sequence = 0L;
            if (parts.Length != 3
                || !long.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out sequence)
                || sequence <= 0L
                || !Guid.TryParseExact(parts[1], "N", out _)
                || (parts[2] != "consumed" && parts[2] != "released"))
                throw new InvalidOperationException("Tablet replay checkpoint is unsupported; its original was retained.");
            return sequence;
        }

        /// <summary>
        /// Returns a user-facing message in every case. Cheap checks come first: player state,
        /// modifiers, tier, inventory membership, no earlier reservation, location, portal spot,
        /// Atlas checkpoint and unlocked tier. The durable reservation is written only after all of
        /// them pass.
        /// </summary>
        private string RequestTablet(ItemDrop.ItemData item)
        {
            Player owner = Player.m_localPlayer;
            if (owner == null || owner.IsDead() || owner.IsTeleporting() || BusyLocal)
                return TabletRefused(owner, L.Wire("Finish the current visit or Rift preparation first."));
            if (!EmpoweredTabletItem.TryCaptureModifiers(item, out EmpoweredRiftModifierData[] modifiers, out string reason, false))
                return TabletRefused(owner, reason);
            if (!EmpoweredTabletItem.TryTier(item, out int rank))
                return TabletRefused(owner, L.Wire("This Tablet's Rift tier is unsupported."));
            if (!owner.GetInventory().ContainsItem(item) || item.m_customData.ContainsKey(TabletReservation))
                return TabletRefused(owner, L.Wire("This Tablet already has a pending opening."));
            bool hub = SharedTraderHubSpace.Contains(owner.transform.position);
            var client = BeyondPlugin.Instance?.Runtime?.Client;
            string hubRun = "";
            string hubToken = "";
            Vector3 hubOrigin = default(Vector3);
            // From the trader refuge, the launch record from the client supplies the run, token
            // and origin. Anywhere else, the player must be outdoors.
            if (hub)
            {
                if (client == null)
                    return TabletRefused(owner, L.Wire("Waiting for your character and host before opening a Rift from the refuge."));
                if (!client.TryTabletHubLaunch(out VisitChainMarker.Record launch, out reason))
                    return TabletRefused(owner, reason);
                hubRun = launch.Run;
                hubToken = launch.Token;
                hubOrigin = launch.Origin;
            }
            else if (!Outdoor(owner.transform.position))
            {
                return TabletRefused(owner, L.Wire("Use the Tablet outdoors or from your trader refuge visit."));
            }
            // The gate position must pass the same test as the player: inside the refuge for a hub
            // launch, outdoors otherwise.
            if (!PortalPlacement.Find(owner, out Vector3 gate, out float yaw,
                    p => hub ? SharedTraderHubSpace.Contains(p) : Outdoor(p), false))
                return TabletRefused(owner, EntrancePlacementReason(hub, 0));
            var atlas = AtlasCharacterSave.Get(owner);
            if (AtlasCharacterSave.CheckpointRequired || atlas.RequiresTopologyRebuild)
                return TabletRefused(owner, L.Wire("Open Atlas and finish its pending checkpoint first."));
            // The unlock check uses the same cap of 10 as TryAdmissionTier, so a rank 14 Tablet
            // needs Rift Tier 10 unlocked.
            int requiredTier = Math.Min(10, rank);
            if (CharacterSave.Get(owner).HighestRiftTier < requiredTier)
                return TabletRefused(owner, L.Wire("Unlock Rift Tier {0} before using this Tablet.", requiredTier));
            try
            {
                if (ReadTabletOperation(owner) != null)
                    return TabletRefused(owner, L.Wire("Your earlier Tablet opening is still settling with its host. Ordinary play remains available."));
                // While the server is still confirming, the request is re-run later through the
                // deferred callback, and a waiting message is returned now.
                if (ServerCharacterOperations.Defer(owner, "empowered-tablet", () => RequestTablet(item)))
                    return L.Wire("Confirming your Tablet with the saved character.");
                if (!BankCharacterCheckpoint.CanSave(owner))
                    return TabletRefused(owner, L.Wire("Wait for the character save to become ready before using the Tablet."));
                if (ReferenceEquals(_tabletPendingDirty, owner))
                    return TabletRefused(owner, L.Wire("Finish the pending Tablet recovery checkpoint first."));
                // The next sequence is one above both the head and every pending entry. For
                // example, head 5 with pending 3 and 7 gives 8. checked makes an overflow throw,
                // which the catch below handles.
                long sequence = checked(Math.Max(TabletSequence(owner),
                    TabletUnresolved(owner).Select(x => x.sequence).DefaultIfEmpty(0L).Max()) + 1L);
                CharacterAccount account = CharacterSave.Get(owner);
                // The item id and two further identifiers are fresh GUIDs, bound to the owner,
                // world, epoch and dismissedBefore so TabletOwner can check them later.
                EmpoweredRiftBinding binding = new EmpoweredRiftBinding(Guid.NewGuid().ToString("N"), owner.GetPlayerID(), World,
                    Guid.NewGuid().ToString("N"), Guid.NewGuid().ToString("N"), account.epoch, account.dismissedBefore);
                EmpoweredRiftSnapshot snapshot = null;
                if (!EmpoweredRiftSnapshot.TryCreate(binding, "DragonEgg", TabletFingerprint(item), new string('0', 64),
                        modifiers, ref snapshot, ref reason))
                    return TabletRefused(owner, reason);
                if (!TryAdmissionTier(rank, snapshot, out _))
                    return TabletRefused(owner, L.Wire("This Tablet's Rift tier is unsupported."));
                EmpoweredTabletOperation operation = new EmpoweredTabletOperation { sequence = sequence, snapshot = snapshot.Capture() };
                // The item is marked and the operation stored before the save. A later request for
                // the same item is refused at the reservation check, and at the stored-operation
                // check for any item.
                item.m_customData[TabletReservation] = binding.Item;
                owner.m_customData[TabletOperation] = ProtocolJson.Write(operation);
                BankCharacterCheckpoint.Save(owner);
                _tabletCheckpoint = owner.m_customData[TabletOperation];
                // Submission waits until the checkpoint is durable. The item itself is not
                // consumed here.
                ServerCharacterOperations.AfterDurable(() => SubmitTablet(owner, item, rank, sequence, snapshot, gate, yaw,
                    hub, hubRun, hubToken, hubOrigin, atlas, client));
                return L.Wire("Preparing a Rift with a Tier {0} baseline. The item is consumed when the first player enters.", rank);
            }
            catch (Exception ex)
            {
                _log.LogWarning("Tablet reservation retained: " + ex);
                return L.Wire("The Tablet opening is waiting for its saved checkpoint. Ordinary play remains available.");
            }
        }
    }
}
