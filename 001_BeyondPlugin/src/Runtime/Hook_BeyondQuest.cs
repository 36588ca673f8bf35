/*
 * Tracks quest state that must survive between sessions, and checks it against strict format and
 * uniqueness rules before use. It also retires a shared realm in small steps, one call at a time.
 * RealmSessionReset.Tick must be called repeatedly until Ready is true. Each call spends at most
 * about a millisecond, first working through queued records and then resuming a scan from saved
 * cursors. A full scan pass is repeated until it finds nothing left to act on. The revival classes
 * at the end only hold data.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Stopwatch = System.Diagnostics.Stopwatch;
using Beyond.Core;
using Beyond.Plugin.World;
using HarmonyLib;
using UnityEngine;

namespace Beyond.Plugin.Runtime {
    [Serializable] internal sealed class QuestRetainedState {
        public int quest;
        public int slot;
        public string run = "";
        public string hash = "";
        public string token = "";
        public string reason = "";
        public bool checking;
        public bool canDismiss;
        public bool dismissed;
        public bool legacy;
        public bool canRecover = true;
        /// <summary>
        /// Copies every field one by one; the string fields are immutable, so the copy does not
        /// change when the source changes later.
        /// </summary>
        internal QuestRetainedState Copy() {
            return new QuestRetainedState { quest = quest, slot = slot, run = run, hash = hash, token = token,
                reason = reason, checking = checking, canDismiss = canDismiss, dismissed = dismissed,
                legacy = legacy, canRecover = canRecover };
        }
        /// <summary>
        /// Compares only the identity fields. Reason, checking, canDismiss, dismissed and
        /// canRecover may differ and still count as the same state.
        /// </summary>
        internal bool SameIdentity(QuestRetainedState other) {
            return other != null && quest == other.quest && slot == other.slot && run == other.run && hash == other.hash
                && token == other.token && legacy == other.legacy;
        }
        /// <summary>
        /// A null array or one with more than two entries fails, and an empty array passes.
        /// </summary>
        internal static bool Valid(QuestRetainedState[] states) {
            if (states == null || states.Length > 2) return false;
            if (states.Length == 0) return true;
            var quests = new HashSet<int>();
            var slots = new HashSet<int>();
            var runs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var state in states) {
                Guid run;
                // Legacy entries need quest 0 and canRecover false, while other entries need a
                // quest accepted by ValidQuest. The slot must be 0–3, run and token must parse as
                // 32-digit "N" GUIDs, and the hash must be 64 characters. Quests must be unique
                // only when positive, slots must always be unique, and runs must be unique
                // ignoring case. canDismiss may not be set together with checking or dismissed.
                if (state == null || (state.legacy ? state.quest != 0 || state.canRecover : !QuestPreviewPlan.ValidQuest(state.quest))
                    || state.slot < 0 || state.slot >= 4
                    || state.run == null || !Guid.TryParseExact(state.run, "N", out run)
                    || state.token == null || !Guid.TryParseExact(state.token, "N", out run)
                    || state.hash == null || state.hash.Length != 64
                    || state.reason == null || state.reason.Length > 512
                    || state.quest > 0 && !quests.Add(state.quest) || !slots.Add(state.slot) || !runs.Add(state.run)
                    || state.canDismiss && (state.checking || state.dismissed)) return false;
                // Every hash character must also be a hex digit.
                foreach (char c in state.hash)
                    if (!Uri.IsHexDigit(c)) return false;
            }
            return true;
        }
    }
    internal sealed class RealmSessionReset {
        private static readonly FieldInfo Sectors = AccessTools.Field(typeof(ZDOMan), "m_objectsBySector");
        /// <summary>
        /// Object lists taken from the portal dictionary, scanned as extra sectors after the sector
        /// array.
        /// </summary>
        private readonly List<List<ZDO>> _outside = new List<List<ZDO>>();
        private readonly Queue<ZDOID> _pending = new Queue<ZDOID>();
        /// <summary>
        /// Makes sure each record gets only one destroy request; the uid is queued again until
        /// GetZDO no longer finds it.
        /// </summary>
        private readonly HashSet<ZDOID> _destroying = new HashSet<ZDOID>();
        private readonly Dictionary<int, (bool Container, bool Grave)> _kinds =
            new Dictionary<int, (bool Container, bool Grave)>();
        private static readonly FieldInfo Portals = AccessTools.Field(typeof(ZDOMan), "m_portalObjects");
        /// <summary>
        /// _sector and _item are the scan cursors kept between calls; _found counts records queued
        /// in the current pass.
        /// </summary>
        private List<ZDO>[] _sectors; private int _sector, _item, _found, _blockedGraves; private bool _scanFinished, _recordsMoved;
        public string Status { get; private set; } = "Recovering retired realm…";
        public bool Ready { get; private set; }
        public int Actors { get; private set; }
        public int Graves { get; private set; }
        public void Tick(Vector3 returnPoint, bool fallbackReady) {
            if (Ready || ZDOMan.instance == null) return;
            // Nothing is retired while any player is still inside the realm.
            foreach (var p in Player.GetAllPlayers()) if (p != null && SharedRealmWorld.Contains(p.transform.position)) {
                Status = "Waiting for earlier visitors to return safely before realm retirement…"; return; }
            Status = _blockedGraves > 0 ? "Legacy graves preserved; waiting for a confirmed return landmark."
                : "Retiring shared realm · actors " + Actors + " · graves saved " + Graves;
            long since = Stopwatch.GetTimestamp();
            // The drain phase handles at most 16 records and one millisecond per call.
            if (_pending.Count > 0) {
                for (int budget = 0; budget < 16 && _pending.Count > 0
                    && Stopwatch.GetTimestamp() - since < Stopwatch.Frequency / 1000; budget++) {
                    var uid = _pending.Dequeue(); var zdo = ZDOMan.instance.GetZDO(uid);
                    if (zdo == null) { _destroying.Remove(uid); continue; }
                    var action = Classify(zdo);
                    if (action == RealmResetAction.KeepRecord) _destroying.Remove(uid);
                    else if (action == RealmResetAction.ReturnGrave) {
                        if (TrialFloorReset.TryMoveGrave(zdo, returnPoint, fallbackReady)) { Graves++; _recordsMoved = true; }
                        else { _blockedGraves++; Status = "Legacy graves preserved; waiting for a confirmed return landmark."; }
                    } else {
                        // Ownership is taken first so the destroy request comes from this session.
                        if (_destroying.Add(uid)) {
                            zdo.SetOwner(ZDOMan.GetSessionID());
                            var instance = ZNetScene.instance.FindInstance(uid);
                            if (instance != null) ZNetScene.instance.Destroy(instance);
                            else ZDOMan.instance.DestroyZDO(zdo);
                            Actors++; _recordsMoved = true;
                        }
                        // Queued again so the next call can confirm the record is gone.
                        _pending.Enqueue(uid);
                    }
                }
                // Scanning waits until the queue is empty.
                if (_pending.Count > 0) return;
                // Moving or destroying records changes the sector lists, so the current sector is
                // read again from its start.
                if (_recordsMoved) { _item = 0; _recordsMoved = false; }
            }
            if (_scanFinished) {
                // A completed pass that queued nothing means the realm is clear.
                if (_found == 0) { Ready = true; Status = "Legacy realm recovery complete"; _outside.Clear(); _sectors = null; return; }
                // Otherwise a new pass starts from the beginning, because earlier actions may have
                // left records that still need work.
                _sector = 0; _item = 0; _found = 0; _blockedGraves = 0; _scanFinished = false;
            }
            if (_sectors == null) {
                _sectors = Sectors.GetValue(ZDOMan.instance) as List<ZDO>[] ?? throw new InvalidOperationException("Unsupported realm reset storage.");
                if (Portals.GetValue(ZDOMan.instance) is IDictionary portals) foreach (var value in portals.Values) if (value is List<ZDO> list) _outside.Add(list);
            }
            int examined = 0, emptySectors = 0;
            // A call stops after 1024 records, 1024 skipped empty sectors, 64 queued records, or
            // one millisecond.
            while (examined < 1024 && emptySectors < 1024 && _pending.Count < 64
                && Stopwatch.GetTimestamp() - since < Stopwatch.Frequency / 1000) {
                // Indexes past the array point into _outside; for example, with 10000 sectors and
                // 3 portal lists, indexes 10000–10002 are those lists and 10003 ends the pass.
                if (_sector >= _sectors.Length + _outside.Count) { _scanFinished = true; break; }
                var sector = _sector < _sectors.Length ? _sectors[_sector] : _outside[_sector - _sectors.Length];
                if (sector == null || _item >= sector.Count) { _sector++; _item = 0; emptySectors++; continue; }
                var zdo = sector[_item++]; examined++;
                if (zdo == null || !zdo.IsValid() || Classify(zdo) == RealmResetAction.KeepRecord) continue;
                _pending.Enqueue(zdo.m_uid);
                _found++;
            }
        }
        /// <summary>
        /// Records that are neither owned nor inside the realm are kept. For the rest, whether the
        /// prefab is a container or a grave is looked up once per prefab hash and cached in _kinds.
        /// </summary>
        private RealmResetAction Classify(ZDO z) {
            bool owned = SharedRealmCreatures.Owned(z) || ConclaveArmy.RealmRecord(z, ZNet.instance.GetWorldUID());
            bool inside = SharedRealmWorld.Contains(z.GetPosition());
            if (!owned && !inside) return RealmResetAction.KeepRecord;
            if (!_kinds.TryGetValue(z.GetPrefab(), out var kind)) {
                var prefab = ZNetScene.instance.GetPrefab(z.GetPrefab());
                kind = (prefab != null && prefab.GetComponent<Container>() != null, prefab != null && prefab.GetComponent<TombStone>() != null);
                _kinds[z.GetPrefab()] = kind;
            }
            return RealmResetRules.RetirementAction(owned, inside, kind.Container, kind.Grave);
        }
    }
    internal sealed class RevivalContext {
        internal bool Active;
        internal string Run = "";
        /// <summary>
        /// -1 is the starting value before any checkpoint is set.
        /// </summary>
        internal long Checkpoint = -1;
        internal List<RevivalPeer> Peers = new List<RevivalPeer>();
    }
    internal sealed class RevivalPeer {
        internal long Peer, Character; internal Vector3 Position; internal bool Alive;
        internal string Token = "";
    }
}
