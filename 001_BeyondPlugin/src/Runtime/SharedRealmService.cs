/*
 * Winds down a retired shared realm: the host answers client requests from a per-world journal of
 * visits and bounty records, and each client carries its player back to a saved entry position. A
 * client with a return marker in its custom data is teleported to the marker's origin. It then
 * swaps the marker for an acknowledgement key, saves a character checkpoint and reports
 * realm_returned. The host drops the visit record and answers realm_ack, which clears the key. A
 * random probe lets a client without a marker learn whether the host still holds a visit for it,
 * and the host tick also pays out queued bounty records in batches.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using BepInEx.Logging;
using Beyond.Core;
using Beyond.Plugin.World;
using Beyond.Plugin.Integration;
using UnityEngine;

namespace Beyond.Plugin.Runtime
{
    internal sealed class SharedRealmService : IDisposable
    {
        /// <summary>
        /// Used as the idle Status, as the text of realm_notice and realm_return orders, and as the
        /// Status restored after a completed return or a local dismissal.
        /// </summary>
        private const string Retired = "The shared realm has been retired. Existing visits return safely; legacy property is preserved.";
        private readonly TrialNetwork _network;
        private readonly TrialWorld _travel;
        private readonly TrialHost _host;
        private readonly ManualLogSource _log;
        /// <summary>
        /// Batch keys already warned about, so an ambiguous or oversized batch logs one warning per
        /// service lifetime rather than one every five seconds.
        /// </summary>
        private readonly HashSet<string> _blockedBountyBatches = new HashSet<string>();
        private SharedRealmJournal _journal;
        private bool _initialized;
        private bool _disposed;
        private bool _probeComplete;
        private bool _warnedMissingReturn;
        /// <summary>
        /// Sent as the run of each recovery probe; the host echoes it back as the order's
        /// transaction, and Order accepts only replies that carry the current value.
        /// </summary>
        private string _probe = Guid.NewGuid().ToString("N");
        private RealmSessionReset _recovery;
        /// <summary>
        /// Next unscaled times at which each periodic pass may run: client once a second, host
        /// every 0.5 s, probe and bounty flush every 5 s.
        /// </summary>
        private float _nextClient;
        private float _nextHost;
        private float _nextProbe;
        private float _nextBounty;
        /// <summary>
        /// Once non-empty, HostTick and ProcessRequest stop doing work; only the first failure is
        /// logged, and later ones only replace the message.
        /// </summary>
        private string _error = "";
        /// <summary>
        /// Invisible cube kept under the local player while inside the realm; ClientTick destroys
        /// it once the player leaves.
        /// </summary>
        private GameObject _recoveryPad;
        public bool AuthorizedTeleport { get; private set; }
        public string Status { get; private set; } = Retired;
        public bool Inside { get { return Player.m_localPlayer != null && SharedRealmWorld.Contains(Player.m_localPlayer.transform.position); } }
        public bool HasMarker { get { return Player.m_localPlayer != null && Player.m_localPlayer.m_customData.ContainsKey(MarkerKey); } }
        public bool BusyLocal { get { return HasMarker; } }
        internal bool BasinNavigationReady { get { return false; } }
        public int EnvironmentFloor { get { return 14; } }
        private static long World { get { return ZNet.instance.GetWorldUID(); } }
        /// <summary>
        /// The key carries the world UID, so a marker saved in one world is never read in another;
        /// TryReturnPoint also checks the world stored inside the marker.
        /// </summary>
        private static string MarkerKey { get { return "mellarel.beyond.realm.return." + World.ToString(CultureInfo.InvariantCulture); } }
        private static string AckKey { get { return "mellarel.beyond.realm.returned." + World.ToString(CultureInfo.InvariantCulture); } }
        public SharedRealmService(TrialNetwork network, TrialWorld travel, TrialHost host, ManualLogSource log)
        {
            _network = network; _travel = travel; _host = host; _log = log;
        }
        /// <summary>
        /// A realm creature died on its owner's client, which already flagged its record. The
        /// saved spawn slot holding that record notes the death, so the record's later absence is
        /// not mistaken for an unexplained loss.
        /// </summary>
        internal void ReportDeath(ZDO zdo)
        {
            if (!_initialized || _journal == null || zdo == null) return;
            foreach (var slot in _journal.Data.enclaveSlots)
                if (slot.phase is "alive" or "dying" && new ZDOID(slot.user, slot.id) == zdo.m_uid)
                {
                    slot.DeathProcessed();
                    _journal.Save();
                    return;
                }
        }
        /// <summary>
        /// True when any journal visit belongs to the character that TrialHost currently maps to
        /// this peer; false when there is no journal or the peer does not resolve.
        /// </summary>
        public bool BusyPeer(long peer) { return _journal != null && _journal.Data.visits.Any(v => { string a; Vector3 p; bool o; return TrialHost.RealmPlayer(peer, out a, out p, out o) && v.character == a; }); }
        private static bool Finite(Vector3 p) { return !(float.IsNaN(p.x) || float.IsNaN(p.y) || float.IsNaN(p.z) || float.IsInfinity(p.x) || float.IsInfinity(p.y) || float.IsInfinity(p.z)); }
        /// <summary>
        /// Delegates to RealmVisitRecovery.CanAcknowledge with whether the point is finite, its
        /// height, whether it lies inside the realm and whether the world calls it Beyond.
        /// </summary>
        private bool SafeOutdoor(Vector3 p) { return RealmVisitRecovery.CanAcknowledge(Finite(p), p.y, SharedRealmWorld.Contains(p), _travel.IsBeyond(p)); }
        public bool TryReturnPoint(Player p, out Vector3 origin)
        {
            origin = default(Vector3); string raw;
            // Only the local player's own marker is considered, and raw text over 1024 characters
            // is refused before parsing.
            if (p == null || p != Player.m_localPlayer || !p.m_customData.TryGetValue(MarkerKey, out raw) || raw.Length > 1024) return false;
            try
            {
                RealmReturnMarker m = JsonUtility.FromJson<RealmReturnMarker>(raw); Guid g;
                // Run and preparation must both parse as 32-digit "N" GUIDs (a null preparation
                // becomes empty and fails), and the origin must pass SafeOutdoor; any parse
                // exception also yields false.
                if (m == null || m.world != World || !Guid.TryParseExact(m.run, "N", out g) ||
                    !Guid.TryParseExact(m.preparation ?? "", "N", out g) || !SafeOutdoor(m.origin)) return false;
                origin = m.origin; return true;
            }
            catch { return false; }
        }
        private RealmReturnMarker Marker()
        {
            // Parses again only after TryReturnPoint has accepted the same text, so any rejected
            // marker gives null.
            Vector3 origin; if (!TryReturnPoint(Player.m_localPlayer, out origin)) return null;
            return JsonUtility.FromJson<RealmReturnMarker>(Player.m_localPlayer.m_customData[MarkerKey]);
        }
        /// <summary>
        /// Zeroing the timer makes the next ClientTick do a full pass at once.
        /// </summary>
        public void Exit() { _nextClient = 0f; }
        public void Died() { RealmReturnMarker m = Marker(); if (m != null) _network.Request(new TrialRequest { kind = "realm_died", run = m.run, preparation = m.preparation }); _nextClient = 0f; }
        internal bool TryMap(out VisitMapContext context) { context = default(VisitMapContext); return false; }
        internal void PublishMaps(long sequence) { }
        public void Tick()
        {
            if (_disposed) return;
            // The host pass runs before the client pass, and its failure does not stop the client
            // pass that follows.
            try { if (ZNet.instance.IsServer() && _travel.Ready) HostTick(); }
            catch (Exception exception) { if (_error.Length == 0) _log.LogError("Retired realm recovery paused; original records/property retained. " + exception); _error = exception.Message; }
            try { ClientTick(); }
            catch (Exception exception) { if (Time.unscaledTime >= _nextClient) { _nextClient = Time.unscaledTime + 5f; _log.LogError("Retired realm return will retry; marker retained. " + exception); } }
        }
        private void ClientTick()
        {
            Player p = Player.m_localPlayer; if (p == null) return;
            if (Inside && _recoveryPad == null)
            {
                // A 20 x 2 x 20 cube whose top lies 0.2 below the player's feet; removing the
                // MeshRenderer hides it but leaves the primitive's collider to stand on.
                _recoveryPad = GameObject.CreatePrimitive(PrimitiveType.Cube);
                _recoveryPad.name = "Beyond temporary legacy-return support";
                _recoveryPad.transform.position = p.transform.position - Vector3.up * 1.2f;
                _recoveryPad.transform.localScale = new Vector3(20f, 2f, 20f);
                UnityEngine.Object.Destroy(_recoveryPad.GetComponent<MeshRenderer>());
            }
            else if (!Inside && _recoveryPad != null) { UnityEngine.Object.Destroy(_recoveryPad); _recoveryPad = null; }
            // The probe repeats every 5 s until a matching realm_retired reply or an adoption sets
            // _probeComplete.
            if (!_probeComplete && Time.unscaledTime >= _nextProbe) { _nextProbe = Time.unscaledTime + 5f; _network.Request(new TrialRequest { kind = "realm_recovery_probe", run = _probe }); }
            if (Time.unscaledTime < _nextClient) return; _nextClient = Time.unscaledTime + 1f;
            // A pending acknowledgement is re-sent every pass until the host's realm_ack lets
            // Order remove the key.
            string ack; if (p.m_customData.TryGetValue(AckKey, out ack) && Guid.TryParseExact(ack, "N", out var ackId)) _network.Request(new TrialRequest { kind = "realm_returned", run = ack });
            RealmReturnMarker m = Marker();
            if (m == null)
            {
                // A marker that fails validation, or being inside with no marker, leaves the
                // originals untouched; the warning is shown once until DismissLocalOutdoorActions
                // re-arms it.
                if (HasMarker || Inside)
                {
                    Status = "Legacy return evidence is missing or invalid; originals retained. Restore a compatible backup for recovery.";
                    if (!_warnedMissingReturn)
                    {
                        _warnedMissingReturn = true;
                        p.Message(MessageHud.MessageType.Center, L.Resolve(Status)); _log.LogWarning(Status);
                    }
                }
                return;
            }
            Status = "The shared realm is retired; returning to your saved entry position.";
            // Sent every pass while a valid marker exists; the host replies with realm_return for
            // the matching visit.
            _network.Request(new TrialRequest { kind = "realm_recover", run = m.run, preparation = m.preparation });
            if (p.IsDead() || p.IsTeleporting()) return;
            bool local = ServerCharacterOperations.LocalAuthority(p);
            // Without local authority the character must report Ready before any move or
            // checkpoint.
            if (!local && !ServerCharacterOperations.Ready(p)) return;
            // For example, a player 15 m from the origin is teleported; one 4 m away on safe
            // outdoor ground is checkpointed instead.
            if (Vector3.Distance(p.transform.position, m.origin) > 10f || !SafeOutdoor(p.transform.position))
            {
                // AuthorizedTeleport is true only for the duration of the TeleportTo call, reset
                // even if it throws.
                try { AuthorizedTeleport = true; if (p.TeleportTo(m.origin, Quaternion.identity, true)) BeyondTravelScreen.Begin(p, "return", 0); }
                finally { AuthorizedTeleport = false; }
            }
            else if (local) CheckpointLegacyReturn(p, m, true);
            else CompleteLegacyReturn(p, m);
        }
        private void CompleteLegacyReturn(Player p, RealmReturnMarker marker)
        {
            // Rechecks everything against the live marker, because this can run again later
            // through Defer after state has changed.
            RealmReturnMarker live = Marker();
            if (p != Player.m_localPlayer || live == null || live.run != marker.run || p.IsDead() || p.IsTeleporting() ||
                !SafeOutdoor(p.transform.position) || Vector3.Distance(p.transform.position, marker.origin) > 10f) return;
            // When Defer returns true, this method is handed over as the callback and stops here.
            if (ServerCharacterOperations.Defer(p, "legacy-realm-return", () => CompleteLegacyReturn(p, marker))) return;
            CheckpointLegacyReturn(p, marker, false);
        }
        private void CheckpointLegacyReturn(Player p, RealmReturnMarker marker, bool local)
        {
            // The ack key is written before the marker is removed, so the saved checkpoint holds
            // one of the two; on save failure both keys are restored and the error rethrown.
            bool hadAck = p.m_customData.TryGetValue(AckKey, out string previous);
            p.m_customData[AckKey] = marker.run;
            p.m_customData.Remove(MarkerKey);
            try { BankCharacterCheckpoint.Save(p); }
            catch
            {
                p.m_customData[MarkerKey] = JsonUtility.ToJson(marker);
                if (hadAck) p.m_customData[AckKey] = previous;
                else p.m_customData.Remove(AckKey);
                throw;
            }
            // With local authority the host is told at once; otherwise only once AfterDurable runs
            // its callback.
            if (local)
            {
                _network.Request(new TrialRequest { kind = "realm_returned", run = marker.run });
                Status = Retired;
                return;
            }
            ServerCharacterOperations.AfterDurable(() => { _network.Request(new TrialRequest { kind = "realm_returned", run = marker.run }); Status = Retired; });
        }
        public void Order(TrialOrder order)
        {
            // Orders for another world, or with a null or over-1024-character message, are
            // ignored.
            if (order.world != World || order.message == null || order.message.Length > 1024) return;
            Player p = Player.m_localPlayer; if (p == null) return;
            if (order.kind == "realm_retired" && order.transaction == _probe) { _probeComplete = true; return; }
            if (order.kind == "realm_ack")
            {
                // The ack key is removed only when the character is Ready or locally checkpointed,
                // and only if it still names the acknowledged run.
                if (!ServerCharacterOperations.Ready(p) && !ServerCharacterOperations.LocalCheckpointed(p)) return;
                if (p.m_customData.TryGetValue(AckKey, out var current) && current == order.run) p.m_customData.Remove(AckKey);
                return;
            }
            if (order.kind != "realm_recover_visit") return;
            RealmReturnMarker current2 = Marker();
            // CanAdopt compares the echoed probe and the offered run and preparation with the
            // current marker's values, or with empty strings when no marker exists; the host
            // position must also be safe outdoors.
            if (!RealmVisitRecovery.CanAdopt("request", _probe, order.transaction, order.run, order.preparation,
                    HasMarker ? current2?.run : "", HasMarker ? current2?.preparation : "") || !SafeOutdoor(order.position)) return;
            // A player outside the realm on unsafe ground with no marker is left alone.
            if (!Inside && !SafeOutdoor(p.transform.position) && !HasMarker) return;
            if (ServerCharacterOperations.Defer(p, "legacy-realm-adoption", () => Order(order))) return;
            if (!HasMarker)
            {
                bool safe = SafeOutdoor(p.transform.position);
                bool hadAck = p.m_customData.TryGetValue(AckKey, out string ackPrevious);
                // Already standing on safe ground means the visit only needs acknowledging;
                // otherwise a marker built from the host's position makes ClientTick move the
                // player there.
                if (safe) p.m_customData[AckKey] = order.run;
                else p.m_customData[MarkerKey] = JsonUtility.ToJson(new RealmReturnMarker { run = order.run, preparation = order.preparation, world = World, origin = order.position });
                try { BankCharacterCheckpoint.Save(p); }
                catch
                {
                    // On save failure only the acknowledgement path restores its previous key
                    // before rethrowing.
                    if (safe)
                    {
                        if (hadAck) p.m_customData[AckKey] = ackPrevious;
                        else p.m_customData.Remove(AckKey);
                    }
                    throw;
                }
            }
            // Ends probing and zeroes the client timer so the next ClientTick handles the adopted
            // state immediately.
            if (ServerCharacterOperations.LocalAuthority(p)) { _probeComplete = true; _nextClient = 0f; }
            else ServerCharacterOperations.AfterDurable(() => { _probeComplete = true; _nextClient = 0f; });
        }
        public void Request(long peer, TrialRequest r)
        {
            // Failures pause host processing exactly as HostTick failures do.
            try { ProcessRequest(peer, r); }
            catch (Exception exception) { if (_error.Length == 0) _log.LogError("Retired realm host recovery paused; original evidence retained. " + exception); _error = exception.Message; }
        }

        private void ProcessRequest(long peer, TrialRequest r)
        {
            // Requires the server and a peer that TrialHost resolves to a character, position and
            // authorization flag.
            if (!ZNet.instance.IsServer() || !TrialHost.RealmPlayer(peer, out string c, out Vector3 pos, out bool authorized)) return;
            // Entry-type requests always get only a retirement notice, even before initialization
            // or after an error.
            if (r.kind == "realm_enter" || r.kind == "realm_ready" || r.kind == "realm_arrived" || r.kind == "realm_district")
            {
                _network.Order(peer, new TrialOrder { world = World, kind = "realm_notice", run = r.run, message = Retired });
                return;
            }
            if (!_initialized || _error.Length > 0) return; RealmVisitRecord v = _journal?.Data.visits.Find(x => x.character == c);
            if (r.kind == "realm_recovery_probe")
            {
                // The host replies with the stored visit token, preparation and position, or with
                // realm_retired, echoing the probe id as the transaction in both cases.
                if (!Guid.TryParseExact(r.run, "N", out _)) return;
                if (v != null) _network.Order(peer, new TrialOrder { world = World, kind = "realm_recover_visit", run = v.token, preparation = v.preparation, transaction = r.run, position = new Vector3(v.x, v.y, v.z) });
                else _network.Order(peer, new TrialOrder { world = World, kind = "realm_retired", transaction = r.run });
                return;
            }
            if (!Guid.TryParseExact(r.run, "N", out _)) return;
            if (r.kind == "realm_returned")
            {
                // The peer's position must be safe outdoors; with no record the ack is still sent,
                // so the client can clear a stale key. Removal is undone if saving fails.
                if (!SafeOutdoor(pos) || (v != null && v.token != r.run)) return;
                if (v != null) { _journal.Data.visits.Remove(v); try { _journal.Save(); } catch { _journal.Data.visits.Add(v); throw; } }
                _network.Order(peer, new TrialOrder { world = World, kind = "realm_ack", run = r.run }); return;
            }
            // Every other kind needs a record whose token and preparation both match exactly.
            if (v == null || v.token != r.run || v.preparation != r.preparation) return;
            // A death is recorded once per visit and only for unauthorized peers; deathRecorded
            // stops repeats from later died requests.
            if (r.kind == "realm_died" && !authorized && !v.deathRecorded)
            {
                _host?.RecordRealmDeath(peer, v.token);
                v.deathRecorded = true;
                _journal.Save();
            }
            if (r.kind == "realm_recover" || r.kind == "realm_exit" || r.kind == "realm_died" || r.kind == "realm_cancel")
                _network.Order(peer, new TrialOrder { world = World, kind = "realm_return", run = v.token, preparation = v.preparation, message = Retired });
        }
        private void HostTick()
        {
            if (_error.Length > 0) return;
            // The journal is opened lazily on the first host tick, not in the constructor.
            if (!_initialized) { _journal = SharedRealmJournal.OpenForRetirement(World); _initialized = true; _recovery = new RealmSessionReset(); }
            if (Time.unscaledTime < _nextHost) return;
            _nextHost = Time.unscaledTime + 0.5f;
            _recovery?.Tick(_travel.Stone + new Vector3(-3f, 1f, 0f), _travel.StoneReady);
            FlushEarnedBounties();
        }
        /// <summary>
        /// The first loop retries batches that already hold an id but are not yet queued, paying
        /// their rows as one sum. The second gives up to 16 unbatched rows per character a fresh id
        /// and saves it before queueing, so a failed queue is retried later by the first loop under
        /// the same id.
        /// </summary>
        private void FlushEarnedBounties()
        {
            if (_journal == null || _host == null || Time.unscaledTime < _nextBounty) return;
            _nextBounty = Time.unscaledTime + 5f;
            foreach (IGrouping<string, AuricBountyRecord> group in _journal.Data.enclaveBounties.Where(b => b.batch.Length > 0).GroupBy(b => b.batch).ToArray())
            {
                AuricBountyRecord[] rows = group.Where(b => !b.queued).ToArray();
                if (rows.Length == 0) continue;
                long total = rows.Sum(b => (long)b.amount);
                // Take(2) stops after two distinct characters. A batch spanning two characters, or
                // three rows of 400000 totalling 1200000, is skipped and kept.
                if (group.Select(b => b.character).Distinct().Take(2).Count() != 1 || total > 1000000L)
                {
                    if (_blockedBountyBatches.Add(group.Key))
                        _log.LogWarning("Legacy bounty batch is ambiguous or exceeds its settlement bound; exact records retained without payment: " + group.Key);
                    continue;
                }
                // The total is at most 1000000 here, so the int cast cannot overflow.
                if (_host.QueueAuricBounty(rows[0].character, group.Key, (int)total))
                {
                    foreach (AuricBountyRecord row in rows) row.queued = true;
                    _journal.Save();
                }
            }
            foreach (IGrouping<string, AuricBountyRecord> group in _journal.Data.enclaveBounties.Where(b => !b.queued && b.batch.Length == 0).GroupBy(b => b.character).ToArray())
            {
                AuricBountyRecord[] rows = group.Take(16).ToArray();
                string batch = Guid.NewGuid().ToString("N");
                foreach (AuricBountyRecord row in rows) row.batch = batch;
                _journal.Save();
                if (_host.QueueAuricBounty(group.Key, batch, rows.Sum(b => b.amount)))
                {
                    foreach (AuricBountyRecord row in rows) row.queued = true;
                    _journal.Save();
                }
            }
        }
        internal bool RetireCompletedBounty(CommerceOperation operation)
        {
            // Accepts only a confirmed, finished bounty operation for this world whose source is
            // "auric:" followed by its own id.
            if (!_initialized || _journal == null || !operation.Valid || operation.state != "done" || !operation.confirmed ||
                operation.kind != "bounty" || operation.world != World || operation.source != "auric:" + operation.id) return false;
            AuricBountyRecord[] rows = _journal.Data.enclaveBounties.Where(b => b.batch == operation.id).ToArray();
            // No rows left for the id counts as already retired and returns true.
            if (rows.Length == 0) return true;
            // Every row must be valid, queued and owned by the operation's character, and their
            // long sum must equal the operation amount exactly.
            if (rows.Any(b => !b.Valid || !b.queued || b.character != operation.character) || rows.Sum(b => (long)b.amount) != operation.amount) return false;
            int oldSchema = _journal.Data.schema;
            foreach (AuricBountyRecord row in rows) _journal.Data.enclaveBounties.Remove(row);
            _journal.Data.schema = 2;
            // Save failure restores the schema and the removed rows before rethrowing.
            try { _journal.Save(); }
            catch { _journal.Data.schema = oldSchema; _journal.Data.enclaveBounties.AddRange(rows); throw; }
            return true;
        }
        public void Dispose()
        {
            // Safe to call twice; only the invisible pad is released.
            if (_disposed) return;
            _disposed = true;
            if (_recoveryPad != null) UnityEngine.Object.Destroy(_recoveryPad);
            _recoveryPad = null;
        }

        internal void DismissOutdoorActions(long peer, long character)
        {
            // Throws unless the caller is the server and the peer resolves to this exact,
            // authorized character standing on safe outdoor ground.
            if (ZNet.instance?.IsServer() != true || !TrialHost.RealmPlayer(peer, out string actual, out Vector3 position, out bool authorized) ||
                actual != character.ToString(CultureInfo.InvariantCulture) || !authorized || !SafeOutdoor(position))
                throw new InvalidOperationException("Legacy visit abandonment requires its authenticated outdoor character.");
            if (!_initialized)
            {
                _journal = SharedRealmJournal.OpenForRetirement(World);
                _initialized = true;
                if (_recovery == null) _recovery = new RealmSessionReset();
            }
            // Initializes lazily like HostTick, then returns without change if the journal did not
            // open or the character has no visits or bounties.
            if (_journal == null) return;
            RealmVisitRecord[] visits = _journal.Data.visits.Where(visit => visit.character == actual).ToArray();
            AuricBountyRecord[] bounties = _journal.Data.enclaveBounties.Where(row => row.character == actual).ToArray();
            if (visits.Length == 0 && bounties.Length == 0) return;
            // Before anything is removed, the whole journal is written once to a new uniquely
            // named file under the world's transaction-dismissals folder for this character.
            TransactionDismissalEvidence.WriteOnce(Path.Combine(
                BeyondDataPaths.World(World), "transaction-dismissals", actual,
                "realm-" + Guid.NewGuid().ToString("N") + ".json"),
                Newtonsoft.Json.JsonConvert.SerializeObject(_journal.Data, new JournalVectorConverter()));
            foreach (RealmVisitRecord visit in visits) _journal.Data.visits.Remove(visit);
            foreach (AuricBountyRecord bounty in bounties) _journal.Data.enclaveBounties.Remove(bounty);
            // Save failure puts the removed visits and bounties back before rethrowing.
            try { _journal.Save(); }
            catch { _journal.Data.visits.AddRange(visits); _journal.Data.enclaveBounties.AddRange(bounties); throw; }
        }

        internal void DismissLocalOutdoorActions()
        {
            Player player = Player.m_localPlayer;
            // Throws unless the local player is outdoors on safe ground and not teleporting.
            if (player == null || player.IsTeleporting() || player.InInterior() || !SafeOutdoor(player.transform.position))
                throw new InvalidOperationException("Finish returning outdoors before abandoning legacy movement.");
            // A new probe id makes earlier host replies stop matching; zeroed timers let the next
            // ClientTick probe and check at once, and the missing-marker warning can show again.
            // Custom data is not changed.
            _probe = Guid.NewGuid().ToString("N");
            _probeComplete = false;
            _warnedMissingReturn = false;
            _nextProbe = _nextClient = 0f;
            Status = Retired;
            if (_recoveryPad != null) UnityEngine.Object.Destroy(_recoveryPad);
            _recoveryPad = null;
        }

    }
}
