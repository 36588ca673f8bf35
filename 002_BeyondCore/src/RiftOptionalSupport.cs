using System;
using System.Collections.Generic;
using System.Linq;

namespace Beyond.Core
{
    /// <summary>One checked optional creature and its deterministic host theme</summary>
    public sealed class RiftOptionalEnemy
    {
        /// <summary>
        /// Internal so the fixed catalogue is the only source of entries.
        /// </summary>
        internal RiftOptionalEnemy(int index, RiftEncounterCreature creature, string theme, string leaderId)
        {
            Index = index;
            Creature = creature;
            Theme = theme;
            LeaderId = leaderId;
        }

        /// <summary>Bit/index in the 48-bit immutable roster</summary>
        public int Index { get; }
        /// <summary>Source-bound curated creature</summary>
        public RiftEncounterCreature Creature { get; }
        /// <summary>Closed deterministic biome host theme</summary>
        public string Theme { get; }
        /// <summary>Existing bounded leader covering this biome</summary>
        public string LeaderId { get; }

        /// <summary>Roster bit</summary>
        public long Bit => 1L << Index;
    }

    /// <summary>Fail-closed party combat parity after native clone and scaling</summary>
    public static class RiftOptionalCombatRules
    {
        /// <summary>Stable level-3 reference contact used by the Rift roster</summary>
        public const float ContactReference = 80.0f;

        /// <summary>Offense multiplier applied identically to creature and projectile damage</summary>
        public static float Offense(float maximumNativeAttack)
        {
            // Non-finite values, zero, negatives and values over 5000 all throw.
            if (!float.IsFinite(maximumNativeAttack) || maximumNativeAttack <= 0
                || maximumNativeAttack > 5000) {
                throw new ArgumentOutOfRangeException(nameof(maximumNativeAttack));
            }
            // Clamped to 1..12: a native attack of 40 gives 2, 5 gives 12 rather than 16, and 100
            // gives 1 rather than 0.8.
            return Math.Max(1.0f, Math.Min(12.0f, ContactReference / maximumNativeAttack));
        }
    }

    /// <summary>Pure supporting proof predicates and deterministic roster unanimity</summary>
    public static class RiftOptionalSupportRules
    {
        /// <summary>Whether one live connection and character still hold proof</summary>
        public static bool IsCurrentProof(object recordedConnection, object currentConnection,
            long recordedCharacter, long currentCharacter, double expires, double now)
        {
            // Reference equality on the connection objects; a character id of 0 never counts, and
            // the proof stays valid up to and including its expiry time.
            return currentConnection != null && recordedConnection == currentConnection
                && recordedCharacter != 0 && recordedCharacter == currentCharacter
                && double.IsFinite(expires) && double.IsFinite(now) && expires >= now;
        }

        /// <summary>Whether an optional player exactly matches host roster and capability fingerprint</summary>
        public static bool Matches(RiftOptionalRoster required, RiftOptionalRoster available)
        {
            // A null requirement matches anyone; otherwise both the mask and the fingerprint must
            // match exactly, with ordinal comparison.
            return required == null
                || (available != null && required.Mask == available.Mask
                    && string.Equals(required.Fingerprint, available.Fingerprint, StringComparison.Ordinal));
        }

        /// <summary>The host roster when every peer matches it, or none</summary>
        public static RiftOptionalRoster Unanimous(RiftOptionalRoster host,
            IEnumerable<RiftOptionalRoster> peers)
        {
            // A null host or any mismatching peer gives null; an empty peer list returns the host.
            if (peers == null) throw new ArgumentNullException(nameof(peers));
            if (host == null || !peers.All(peer => Matches(host, peer))) {
                return null;
            }
            return host;
        }
    }

}
