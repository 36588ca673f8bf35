/*
 * Tracks each party member's down-and-revive state on host time. A member moves between Fighting,
 * Downed and Eliminated, and a down expires after DownSeconds. To revive a downed member, a helper
 * opens a channel keyed by the target, refreshes it with Hold within HeartbeatSeconds, and calls
 * TryFinish after ChannelSeconds. Episode numbers tie a channel to one particular down, and the
 * checkpoint number lets callers reject downs sent for an older checkpoint. Each method that takes
 * a time sends it through Observe, so time must never go backwards.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Beyond.Core
{
    /// <summary>
    /// Per-character state whose setters are internal. Episode counts this member's downs, and
    /// DownUntil is the host time at which the current down expires, set back to 0 when the member
    /// is not downed.
    /// </summary>
    public sealed class RevivalMember
    {
        internal RevivalMember(long character) => Character = character;
        public long Character { get; }
        public RevivalLife Life { get; internal set; }
        public int Revives { get; internal set; }
        public long Episode { get; internal set; }
        public double DownUntil { get; internal set; }
    }

    public sealed class RevivalParty
    {
        /// <summary>
        /// A member revived this many times since the last checkpoint can no longer be downed, and
        /// TryDown refuses.
        /// </summary>
        public const int MaximumRevives = 3;
        public const double DownSeconds = 45;
        public const double ChannelSeconds = 2;
        public const double HeartbeatSeconds = .5;

        private readonly Dictionary<long, RevivalMember> _members = new();
        /// <summary>
        /// Zero means "no target". A "hold" request needs a character target, "down" and "cancel"
        /// must carry 0, and any other kind is rejected.
        /// </summary>
        public static bool IsCharacterIdentity(long character) => character != 0;
        public static bool IsRequestTarget(string kind, long target)
        {
            return kind == "hold" ? IsCharacterIdentity(target) :
                              (kind is "down" or "cancel") && target == 0;
        }
        private readonly List<RevivalMember> _roster = new();
        private readonly Dictionary<long, Channel> _channels = new();
        /// <summary>
        /// Starts at -1 so that checkpoint 0 or higher is newer on the first completion.
        /// </summary>
        private long _checkpoint = -1;
        private double _lastTime;

        /// <summary>
        /// The run must parse as a 32-digit "N" GUID. Duplicate, zero or more than sixteen
        /// characters throw here, while Enroll later treats a duplicate as success. Members wraps
        /// _roster, so it shows later enrollments in join order.
        /// </summary>
        public RevivalParty(string run, IEnumerable<long> characters)
        {
            if (!Guid.TryParseExact(run, "N", out _))
                throw new ArgumentException("An exact run identity is required.", nameof(run));
            if (characters is null) throw new ArgumentNullException(nameof(characters));
            Run = run;
            foreach (long character in characters)
            {
                if (!IsCharacterIdentity(character) || _members.Count >= 16 || _members.ContainsKey(character))
                    throw new ArgumentException("A party requires at most sixteen unique nonzero character identities.", nameof(characters));
                Enroll(character);
            }
            if (_members.Count == 0) throw new ArgumentException("A party must have a member.", nameof(characters));
            Members = new ReadOnlyCollection<RevivalMember>(_roster);
        }

        public string Run { get; }
        public IReadOnlyCollection<RevivalMember> Members { get; }
        public bool HasFighters => _members.Values.Any(m => m.Life == RevivalLife.Fighting);
        public RevivalMember Get(long character) => _members.TryGetValue(character, out RevivalMember? member) ? member : null;
        /// <summary>
        /// Returns true for a character already enrolled, and false for zero or when sixteen
        /// members are already present.
        /// </summary>
        public bool Enroll(long character)
        {
            if (!IsCharacterIdentity(character)) return false;
            if (_members.ContainsKey(character)) return true;
            if (_members.Count >= 16) return false;
            var member = new RevivalMember(character);
            _members.Add(character, member);
            _roster.Add(member);
            return true;
        }

        public bool TryDown(long character, double now) => TryDown(character, _checkpoint, now);
        /// <summary>
        /// An already downed member returns true, but only when the checkpoint still matches. The
        /// last Fighting member can't be downed, because at least one other fighter is required.
        /// Example: a down at time 100 expires at 145, and the checked increment throws instead of
        /// wrapping the episode.
        /// </summary>
        public bool TryDown(long character, long expectedCheckpoint, double now)
        {
            Observe(now);
            if (expectedCheckpoint != _checkpoint) return false;
            RevivalMember? member = Get(character);
            if (member?.Life == RevivalLife.Downed) return true;
            if (member is null || member.Life != RevivalLife.Fighting || member.Revives >= MaximumRevives ||
                !_members.Values.Any(m => m.Character != character && m.Life == RevivalLife.Fighting)) return false;
            CancelCharacter(character);
            member.Life = RevivalLife.Downed;
            member.Episode = checked(member.Episode + 1);
            member.DownUntil = now + DownSeconds;
            return true;
        }

        /// <summary>
        /// Takes no time and skips Observe. Unknown characters are ignored, and channels where the
        /// character is helper or target are dropped.
        /// </summary>
        public void Eliminate(long character)
        {
            RevivalMember? member = Get(character);
            if (member is null) return;
            CancelCharacter(character);
            member.Life = RevivalLife.Eliminated;
            member.DownUntil = 0;
        }

        /// <summary>
        /// While a channel for the same episode is fresh and its helper still valid, only that
        /// helper gets true, and repeating the call does not reset Started. A stale or invalid
        /// channel is replaced. Cancel(helper) keeps each helper on at most one target.
        /// </summary>
        public bool TryStart(long helper, long target, long episode, double now)
        {
            Observe(now);
            if (!Valid(helper, target, episode, now)) return false;
            if (_channels.TryGetValue(target, out Channel? existing))
            {
                if (existing.Episode == episode && now - existing.Held <= HeartbeatSeconds && Valid(existing.Helper, target, episode, now))
                    return existing.Helper == helper;
                _channels.Remove(target);
            }
            Cancel(helper);
            _channels.Add(target, new(){ Helper = helper, Target = target, Episode = episode, Started = now, Held = now });
            return true;
        }
        public void Cancel(long helper)
        {
            foreach (long target in _channels.Where(p => p.Value.Helper == helper).Select(p => p.Key).ToArray())
                _channels.Remove(target);
        }
        /// <summary>
        /// A heartbeat that comes too late drops the channel. Example: held at 10.0 and held again
        /// at 10.6, the gap of 0.6 exceeds 0.5, so the channel is removed and the call returns
        /// false.
        /// </summary>
        public bool Hold(long helper, long target, long episode, double now)
        {
            Observe(now);
            if (!_channels.TryGetValue(target, out Channel? channel) || channel.Helper != helper || channel.Episode != episode) return false;
            if (!Valid(helper, target, episode, now) || now - channel.Held > HeartbeatSeconds)
            {
                _channels.Remove(target); return false;
            }
            channel.Held = now; return true;
        }
        public bool TryFinish(long helper, long target, long episode, double now)
        {
            Observe(now);
            if (!_channels.TryGetValue(target, out Channel? channel) || channel.Helper != helper || channel.Episode != episode) return false;
            if (!Valid(helper, target, episode, now) || now - channel.Held > HeartbeatSeconds)
            {
                _channels.Remove(target); return false;
            }
            // Finishing early returns false but keeps the channel, so the helper can keep holding
            // and try again.
            if (now - channel.Started < ChannelSeconds) return false;
            RevivalMember member = _members[target];
            CancelCharacter(target);
            // Revives counts toward MaximumRevives until the next checkpoint resets it.
            member.Revives++;
            member.Life = RevivalLife.Fighting; member.DownUntil = 0;
            return true;
        }
        /// <summary>
        /// Returns the fraction of ChannelSeconds elapsed, capped at 1, or 0 without a valid fresh
        /// channel. Example: started at 10, now 11 gives 0.5.
        /// </summary>
        public double ChannelProgress(long target, double now)
        {
            Observe(now);
            return _channels.TryGetValue(target, out Channel? c) && Valid(c.Helper, target, c.Episode, now) && now - c.Held <= HeartbeatSeconds
                ? Math.Min(1, (now - c.Started) / ChannelSeconds) : 0;
        }
        /// <summary>
        /// Eliminates each downed member whose time has run out, or every downed member once no
        /// fighter remains, then drops channels whose last heartbeat is too old. Returns the
        /// eliminated characters.
        /// </summary>
        public IReadOnlyList<long> Tick(double now)
        {
            Observe(now);
            var expired = new List<long>();
            foreach (RevivalMember member in _members.Values)
                if (member.Life == RevivalLife.Downed && (now >= member.DownUntil || !HasFighters))
                { expired.Add(member.Character); Eliminate(member.Character); }
            foreach (long target in _channels.Where(p => now - p.Value.Held > HeartbeatSeconds).Select(p => p.Key).ToArray())
                _channels.Remove(target);
            return expired.ToArray();
        }
        /// <summary>
        /// Calls Tick first so expired downs become eliminations before recovery. A checkpoint that
        /// is not newer, or a party with no fighters, changes nothing. Otherwise each member not
        /// eliminated returns to Fighting with revives reset, and the members that were downed are
        /// returned.
        /// </summary>
        public IReadOnlyList<long> CompleteCheckpoint(long checkpoint, double now)
        {
            if (checkpoint < 0) throw new ArgumentOutOfRangeException(nameof(checkpoint));
            Tick(now);
            if (checkpoint <= _checkpoint || !HasFighters) return Array.Empty<long>();
            _checkpoint = checkpoint;
            var recovered = new List<long>();
            foreach (RevivalMember member in _members.Values)
            {
                if (member.Life == RevivalLife.Eliminated) continue;
                if (member.Life == RevivalLife.Downed) recovered.Add(member.Character);
                member.Life = RevivalLife.Fighting;
                member.DownUntil = 0;
                member.Revives = 0;
            }
            _channels.Clear();
            return recovered.ToArray();
        }
        /// <summary>
        /// Requires distinct characters, a Fighting helper, and a target downed in the same episode
        /// whose expiry is strictly later than now.
        /// </summary>
        private bool Valid(long helper, long target, long episode, double now)
        {
            return helper != target && Get(helper)?.Life == RevivalLife.Fighting &&
                   Get(target) is { Life: RevivalLife.Downed } m && m.Episode == episode && now < m.DownUntil;
        }
        private void CancelCharacter(long character) { _channels.Remove(character); Cancel(character); }
        /// <summary>
        /// Equal times are accepted. Because _lastTime starts at 0, a negative first time throws.
        /// </summary>
        private void Observe(double now)
        {
            if (double.IsNaN(now) || double.IsInfinity(now) || now < _lastTime)
                throw new ArgumentOutOfRangeException(nameof(now), "Use finite nonnegative monotonic host time.");
            _lastTime = now;
        }
        private sealed class Channel { internal long Helper, Target, Episode; internal double Started, Held; }
    }
}
