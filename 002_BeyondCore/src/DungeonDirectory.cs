/*
 * Tracks open dungeon runs by run id and which run each player belongs to, with at most four
 * concurrent instances in numbered slots. Open with TryOpen, add players with TryReserve, remove
 * them with ReleasePlayer, and only at MemberCount 0 can TryRelease close and drop the run. Each
 * player id maps to at most one run, compared case-sensitively.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Beyond.Core
{
    public sealed class DungeonInstance
    {
        internal DungeonInstance(FloorAttempt attempt, int slot)
        {
            Attempt = attempt;
            Slot = slot;
        }

        public FloorAttempt Attempt { get; }
        public int Slot { get; }
        public Guid RunId => Attempt.RunId;
        /// <summary>
        /// Counts players added through TryReserve and removed through ReleasePlayer.
        /// </summary>
        public int MemberCount { get; internal set; }
    }

    public sealed class DungeonDirectory
    {
        public const int HardInstanceLimit = 4;
        readonly Dictionary<Guid, DungeonInstance> _instances = new Dictionary<Guid, DungeonInstance>();
        readonly Dictionary<string, Guid> _members = new Dictionary<string, Guid>(StringComparer.Ordinal);

        public IReadOnlyCollection<DungeonInstance> Instances => _instances.Values;

        public bool TryOpen(FloorRules rules, double now, int maxInstances,
            out DungeonInstance instance, int? preferredSlot = null)
        {
            if (rules == null) throw new ArgumentNullException("rules");
            if (maxInstances < 1 || maxInstances > HardInstanceLimit)
                throw new ArgumentOutOfRangeException("maxInstances");
            instance = null;
            // No run opens while any existing run's entrance portal is open. Capacity is checked
            // before the slot, so a full directory returns false even for a bad slot.
            if (_instances.Count >= maxInstances || _instances.Values.Any(
                i => i.Attempt.EntrancePortalOpen)) return false;
            // A requested slot must be free. Without one, the lowest free slot from 0 is taken,
            // which stays below four because slots are distinct and fewer than four runs exist.
            var slot = preferredSlot ?? 0;
            if (slot < 0 || slot >= HardInstanceLimit) throw new ArgumentOutOfRangeException("preferredSlot");
            if (preferredSlot.HasValue && _instances.Values.Any(i => i.Slot == slot)) return false;
            while (_instances.Values.Any(i => i.Slot == slot)) slot++;
            instance = new DungeonInstance(new FloorAttempt(rules, now), slot);
            _instances.Add(instance.RunId, instance);
            return true;
        }

        public DungeonInstance Find(Guid id)
        {
            DungeonInstance instance;
            return _instances.TryGetValue(id, out instance) ? instance : null;
        }

        public DungeonInstance FindForPlayer(string player)
        {
            ValidatePlayer(player);
            Guid run;
            return _members.TryGetValue(player, out run) ? Find(run) : null;
        }

        public bool TryReserve(Guid run, string player, double now, double pressedAt)
        {
            ValidatePlayer(player);
            var instance = Find(run);
            if (_members.ContainsKey(player) || instance == null ||
                !instance.Attempt.ReserveEntry(player, now, pressedAt)) return false;
            _members.Add(player, run);
            instance.MemberCount++;
            return true;
        }

        public bool ReleasePlayer(string player)
        {
            ValidatePlayer(player);
            var instance = FindForPlayer(player);
            if (instance == null) return false;
            // The attempt's removal result is ignored, and the directory mapping and count drop
            // regardless.
            instance.Attempt.TryRemove(player);
            _members.Remove(player);
            instance.MemberCount--;
            return true;
        }

        public bool TryRelease(Guid run)
        {
            var instance = Find(run);
            if (instance == null || instance.MemberCount != 0) return false;
            // An attempt that is not yet closed must accept TryClose(true), or the run is kept.
            if (instance.Attempt.Phase != FloorPhase.Closed &&
                !instance.Attempt.TryClose(true)) return false;
            return _instances.Remove(run);
        }

        static void ValidatePlayer(string player)
        {
            if (string.IsNullOrWhiteSpace(player)) throw new ArgumentException("Player ID is required.", "player");
        }
    }
}
