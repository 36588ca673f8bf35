/*
 * Holds completion callbacks for player custom-data entries until a profile save that wrote them
 * has finished. Wait registers one-shot receipts and ObserveSnapshots registers repeating
 * subscriptions, both kept in Pending under one lock. The SavePlayerData patch copies the matching
 * tickets into a per-profile Capture. The Save and FileWriter.Finish patches decide whether that
 * save succeeded, and a successful capture is queued in Committed, either directly or through
 * ServerCharacterOperations. Tick, which must be called for any callback to run, drains that queue
 * and fires callbacks for tickets that are still current, and all state is cleared whenever the
 * local player or world changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Beyond.Plugin.Integration;

internal static class NativeCharacterSaveObserver
{
    /// <summary>
    /// One pending entry: a one-shot receipt when Completed is set, or a snapshot subscription when
    /// SnapshotCompleted is set. A capture copy of a subscription keeps the original in
    /// Subscription, and Version tells apart a subscription that was replaced under the same key.
    /// </summary>
    private sealed class Ticket
    {
        internal Player Owner;
        internal PlayerProfile Profile;
        internal long Character, World, Version;
        internal string Key = "", Raw = "";
        internal string[] CompanionKeys = Array.Empty<string>();
        internal string[] CompanionRaw = Array.Empty<string>();
        internal Action Completed;
        internal Action<string, string[]> SnapshotCompleted;
        internal Ticket Subscription;
        internal bool Warned;
    }

    /// <summary>
    /// The tickets taken during one SavePlayerData call for one profile. It also holds the two
    /// ServerCharacterOperations answers read at that moment, which later decide whether the
    /// capture is queued directly or handed to ObserveNativeSave.
    /// </summary>
    private sealed class Capture
    {
        internal PlayerProfile Profile;
        internal bool RemoteAuthority, LocalAllowed;
        internal Ticket[] Tickets = Array.Empty<Ticket>();
    }

    /// <summary>
    /// One Save call on the current thread. Previous links to an enclosing Save so that nested
    /// calls unwind in order, and the FileWriter.Finish patch sets Written and Failed while this
    /// attempt is the innermost one.
    /// </summary>
    private sealed class SaveAttempt
    {
        internal SaveAttempt Previous;
        internal Capture Capture;
        internal bool Written, Failed;
    }

    private static readonly object Gate = new();
    /// <summary>
    /// Keyed by the custom-data key with ordinal comparison and holding at most 64 entries; a key
    /// holds either a receipt or a subscription, never both.
    /// </summary>
    private static readonly Dictionary<string, Ticket> Pending = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds at most one capture per profile; a newer SavePlayerData call replaces or removes it,
    /// so a Save only commits the capture of the latest serialization.
    /// </summary>
    private static readonly Dictionary<PlayerProfile, Capture> Captures = new();
    private static readonly Queue<Capture> Committed = new();
    private static Player _owner;
    private static long _world;
    /// <summary>
    /// Counter for ticket versions, incremented under Gate; registration stops at long.MaxValue
    /// instead of wrapping around.
    /// </summary>
    private static long _version;
    /// <summary>
    /// Thread-static so that the FileWriter.Finish patch only marks a Save running on its own
    /// thread.
    /// </summary>
    [ThreadStatic] private static SaveAttempt _attempt;

    /// <summary>
    /// Drops every ticket the player owns, of both kinds; captures already queued then fail Current
    /// in Tick and fire nothing.
    /// </summary>
    internal static void DismissalCheckpointed(Player player)
    {
        lock (Gate)
            foreach (string key in Pending.Where(row => row.Value.Owner == player).Select(row => row.Key).ToArray())
                Pending.Remove(key);
    }

    /// <summary>
    /// Registers a one-shot receipt: once a successful save has written m_customData[key] equal to
    /// expectedRaw, Tick calls completed and removes the entry. The value must already be present
    /// now, and the player must be the local player whose id matches the game's profile in a loaded
    /// world.
    /// </summary>
    internal static void Wait(Player player, string key, string expectedRaw, Action completed)
    {
        SelectOwner();
        if (player != _owner || player != Player.m_localPlayer || _world == 0 ||
            string.IsNullOrEmpty(key) || expectedRaw == null || completed == null ||
            !player.m_customData.TryGetValue(key, out var current) || current != expectedRaw ||
            Game.instance == null)
            throw new InvalidOperationException("Passive character checkpoint target is unavailable or changed.");
        PlayerProfile profile = Game.instance.GetPlayerProfile();
        long character = player.GetPlayerID();
        if (profile == null || character == 0 || profile.GetPlayerID() != character)
            throw new InvalidOperationException("Passive character checkpoint owner does not match the native profile.");
        lock (Gate)
        {
            // Repeating the same request is a no-op that keeps the first callback and version. Any
            // differing request, or a subscription under the key, throws instead of replacing the
            // entry.
            if (Pending.TryGetValue(key, out Ticket existing))
            {
                if (existing.Owner != player || existing.Raw != expectedRaw ||
                    existing.World != _world || existing.Profile != profile ||
                    existing.SnapshotCompleted != null)
                    throw new InvalidOperationException("An earlier passive character checkpoint still owns this receipt.");
                return;
            }
            if (Pending.Count >= 64 || _version == long.MaxValue)
                throw new InvalidOperationException("Passive character checkpoint capacity reached; evidence retained.");
            Pending.Add(key, new Ticket
            {
                Owner = player,
                Profile = profile,
                Character = character,
                World = _world,
                Version = ++_version,
                Key = key,
                Raw = expectedRaw,
                Completed = completed
            });
        }
    }

    /// <summary>
    /// Registers or replaces a subscription: after each successful save, Tick passes the saved key
    /// value and up to eight companion values in the order given, with null for a missing
    /// companion. Companion keys must be non-empty, distinct and different from key.
    /// </summary>
    internal static void ObserveSnapshots(Player player, string key, string[] companionKeys,
        Action<string, string[]> completed)
    {
        SelectOwner();
        PlayerProfile profile = Game.instance?.GetPlayerProfile();
        long character = player.GetPlayerID();
        if (player != _owner || player != Player.m_localPlayer || _world == 0 || profile == null ||
            character == 0 || profile.GetPlayerID() != character || string.IsNullOrEmpty(key) ||
            completed == null || companionKeys == null || companionKeys.Length > 8 ||
            companionKeys.Any(string.IsNullOrEmpty) || companionKeys.Contains(key) ||
            companionKeys.Distinct(StringComparer.Ordinal).Count() != companionKeys.Length)
            throw new InvalidOperationException("Native character snapshot subscription is unavailable or changed.");
        lock (Gate)
        {
            // An existing receipt is never overwritten. An existing subscription for the same
            // owner, world and profile is replaced with a new version, so captures of the old one
            // stop being current.
            if (Pending.TryGetValue(key, out Ticket existing) &&
                (existing.SnapshotCompleted == null || existing.Owner != player ||
                 existing.World != _world || existing.Profile != profile))
                throw new InvalidOperationException("An immutable passive checkpoint already owns this receipt.");
            // The 64-entry limit applies only to new keys, because replacing a subscription does
            // not grow Pending.
            if ((existing == null && Pending.Count >= 64) || _version == long.MaxValue)
                throw new InvalidOperationException("Native character snapshot capacity reached; evidence retained.");
            Pending[key] = new Ticket
            {
                Owner = player,
                Profile = profile,
                Character = character,
                World = _world,
                Version = ++_version,
                Key = key,
                CompanionKeys = (string[])companionKeys.Clone(),
                SnapshotCompleted = completed
            };
        }
    }

    internal static bool ObservingSnapshots(Player player, string key)
    {
        SelectOwner();
        lock (Gate)
            return Pending.TryGetValue(key, out Ticket row) && row.SnapshotCompleted != null &&
                   row.Owner == player && row.World == _world && Game.instance != null &&
                   row.Profile == Game.instance.GetPlayerProfile();
    }

    internal static bool Waiting(Player player, string key, string raw)
    {
        SelectOwner();
        lock (Gate)
            return Pending.TryGetValue(key, out Ticket row) && row.Owner == player &&
                row.World == _world && row.Raw == raw;
    }

    /// <summary>
    /// Compares the local player and the world UID (0 when no world is loaded) with the stored
    /// pair. On any change it clears every pending ticket, capture and queued commit, so nothing
    /// registered for one character or world can fire in another.
    /// </summary>
    private static void SelectOwner()
    {
        Player local = Player.m_localPlayer;
        ZNet net = ZNet.instance;
        long world = net == null || net.GetWorld() == null ? 0 : net.GetWorldUID();
        lock (Gate)
        {
            if (_owner == local && _world == world)
                return;
            _owner = local;
            _world = world;
            Pending.Clear();
            Captures.Clear();
            Committed.Clear();
        }
    }

    /// <summary>
    /// A ticket is current only while Pending still maps its key to the same object, or to the
    /// subscription a copy came from, at the same version. Example: a subscription with version 5
    /// is copied at save time, then ObserveSnapshots replaces it with version 6; the copy's
    /// Subscription is no longer the entry in Pending, so the copy is dropped.
    /// </summary>
    private static bool Current(Ticket ticket)
    {
        Ticket row = ticket.Subscription ?? ticket;
        return Pending.TryGetValue(ticket.Key, out Ticket current) && current == row && current.Version == ticket.Version;
    }

    private static string[] ReadCompanions(Player player, string[] keys) =>
        keys.Select(key => player.m_customData.TryGetValue(key, out string value) ? value : null).ToArray();

    /// <summary>
    /// Runs after serialization and requires the key to still hold the value read before it. For
    /// subscription copies, each companion must also still equal what the prefix read, so values
    /// that changed while saving are left out.
    /// </summary>
    private static bool MatchesSerialization(Ticket ticket, Player player) =>
        Current(ticket) && ticket.Owner == player && player.m_customData.TryGetValue(ticket.Key, out var raw) &&
        raw == ticket.Raw && (ticket.Subscription == null || ticket.CompanionRaw.SequenceEqual(ReadCompanions(player, ticket.CompanionKeys)));

    /// <summary>
    /// Returns the receipt itself only if the key currently holds its expected value, or, for a
    /// subscription, a fresh copy holding the values read now. Returns null when the ticket belongs
    /// to another player, profile, world or character, or when the key is absent.
    /// </summary>
    private static Ticket CaptureTicket(Ticket ticket, Player player, PlayerProfile profile)
    {
        if (ticket.Owner != player || ticket.Profile != profile || ticket.World != _world ||
            ticket.Character != player.GetPlayerID() ||
            !player.m_customData.TryGetValue(ticket.Key, out var raw)) return null;
        if (ticket.SnapshotCompleted == null)
            return raw == ticket.Raw ? ticket : null;
        return new Ticket
        {
            Owner = ticket.Owner,
            Profile = ticket.Profile,
            Character = ticket.Character,
            World = ticket.World,
            Version = ticket.Version,
            Key = ticket.Key,
            Raw = raw,
            CompanionKeys = ticket.CompanionKeys,
            CompanionRaw = ReadCompanions(player, ticket.CompanionKeys),
            SnapshotCompleted = ticket.SnapshotCompleted,
            Subscription = ticket
        };
    }

    /// <summary>
    /// Runs the committed captures with the lock released around each callback, so a callback may
    /// call Wait or ObserveSnapshots without deadlocking. Each ticket is rechecked against the
    /// current local player, world and profile, and a receipt also against the live value, before
    /// its callback runs.
    /// </summary>
    internal static void Tick()
    {
        SelectOwner();
        Capture[] saved;
        lock (Gate)
        {
            saved = Committed.ToArray();
            Committed.Clear();
        }
        foreach (Capture capture in saved)
            foreach (Ticket ticket in capture.Tickets)
            {
                lock (Gate)
                    if (!Current(ticket))
                        continue;
                Player player = Player.m_localPlayer;
                if (player == null || ticket.Owner != player || ticket.World != _world ||
                    ticket.Character != player.GetPlayerID() || Game.instance == null ||
                    ticket.Profile != Game.instance.GetPlayerProfile())
                    continue;
                // Receipts require the value to still match now, while subscription copies report
                // what was saved even if it has since changed.
                if (ticket.Subscription == null && (!player.m_customData.TryGetValue(ticket.Key, out var current) ||
                    current != ticket.Raw))
                    continue;
                try
                {
                    if (ticket.SnapshotCompleted != null)
                        ticket.SnapshotCompleted(ticket.Raw, ticket.CompanionRaw);
                    else
                    {
                        // The receipt is removed only after Completed returns, and only if it was
                        // not replaced meanwhile; if Completed throws, the receipt stays pending
                        // and can complete on a later save.
                        ticket.Completed();
                        lock (Gate)
                            if (Current(ticket))
                                Pending.Remove(ticket.Key);
                    }
                }
                catch (Exception ex)
                {
                    // The warning is logged once per ticket object; subscription copies are new
                    // objects on each save, so they may warn again.
                    if (!ticket.Warned)
                    {
                        ticket.Warned = true;
                        Debug.LogWarning("Beyond passive receipt completion paused; recovery evidence retained: " +
                            ex.GetBaseException().Message);
                    }
                }
            }
    }

    // Native profile saves expose no save-finished event. A capture taken while
    // the player data is serialized only completes once the matching profile
    // save has reported a successful FileWriter finish.
    [HarmonyPatch(typeof(PlayerProfile), "SavePlayerData", typeof(Player))]
    private static class PlayerData
    {
        /// <summary>
        /// Removes the profile's previous capture first, so a capture left over from an earlier
        /// serialization cannot be committed by this save.
        /// </summary>
        private static void Prefix(PlayerProfile __instance, Player player, out Capture __state)
        {
            lock (Gate)
            {
                Captures.Remove(__instance);
                __state = new Capture
                {
                    Profile = __instance,
                    RemoteAuthority = ServerCharacterOperations.Required,
                    LocalAllowed = !ServerCharacterOperations.SavedServerFence(player),
                    Tickets = Pending.Values
                        .Select(ticket => CaptureTicket(ticket, player, __instance))
                        .Where(ticket => ticket != null).Cast<Ticket>().ToArray()
                };
            }
        }

        private static void Postfix(PlayerProfile __instance, Player player, Capture __state)
        {
            lock (Gate)
            {
                __state.Tickets = __state.Tickets
                    .Where(ticket => MatchesSerialization(ticket, player)).ToArray();
                // A capture with no matching tickets is not stored, which leaves the profile with
                // no capture.
                if (__state.Tickets.Length != 0)
                    Captures[__instance] = __state;
            }
        }

        /// <summary>
        /// A throwing serialization discards the capture, so the following Save cannot commit data
        /// that may not have been written; the exception is rethrown unchanged.
        /// </summary>
        private static Exception Finalizer(PlayerProfile __instance, Exception __exception)
        {
            if (__exception != null)
                lock (Gate)
                    Captures.Remove(__instance);
            return __exception;
        }
    }

    [HarmonyPatch(typeof(PlayerProfile), "Save", new Type[] { })]
    private static class ProfileSave
    {
        // Links this attempt above any Save already running on the thread and takes the profile's
        // current capture, which may be null.
        private static void Prefix(PlayerProfile __instance, out SaveAttempt __state)
        {
            lock (Gate)
            {
                Captures.TryGetValue(__instance, out Capture capture);
                __state = new SaveAttempt { Previous = _attempt, Capture = capture };
                _attempt = __state;
            }
        }

        // Commits only when Save returned true without throwing, a FileWriter finished inside it,
        // none failed, and the profile's capture is still the one taken at the start. Example: if
        // SavePlayerData ran again during the save, Captures holds a newer object and this one is
        // skipped.
        private static Exception Finalizer(SaveAttempt __state, bool __result, Exception __exception)
        {
            _attempt = __state.Previous;
            if (__exception == null && __result && __state.Written && !__state.Failed && __state.Capture != null)
                lock (Gate)
                {
                    if (Captures.TryGetValue(__state.Capture.Profile, out Capture current) &&
                        current == __state.Capture && Committed.Count < 64)
                    {
                        Capture captured = __state.Capture;
                        // Only a capture that needed no remote authority and was locally allowed
                        // is queued at once. Otherwise ObserveNativeSave receives both flags and a
                        // callback that queues the capture later, after rechecking that it is
                        // still the profile's capture and that the queue holds fewer than 64.
                        if (!captured.RemoteAuthority && captured.LocalAllowed)
                            Committed.Enqueue(captured);
                        else
                            ServerCharacterOperations.ObserveNativeSave(
                                captured.RemoteAuthority, captured.LocalAllowed, () =>
                                {
                                    lock (Gate)
                                        if (Captures.TryGetValue(captured.Profile, out Capture row) &&
                                            row == captured && Committed.Count < 64)
                                            Committed.Enqueue(captured);
                                });
                    }
                }
            return __exception;
        }
    }

    [HarmonyPatch(typeof(FileWriter), "Finish")]
    private static class WriterFinished
    {
        private static Exception Finalizer(FileWriter __instance, Exception __exception)
        {
            var attempt = _attempt;
            if (attempt != null)
            {
                attempt.Written = true;
                // A writer counts as written even when it failed, and Failed is never reset, so
                // one failed writer within a Save blocks the commit even if another writer
                // succeeds.
                if (__exception != null || __instance.Status != FileWriter.WriterStatus.CloseSucceeded)
                    attempt.Failed = true;
            }
            return __exception;
        }
    }
}
