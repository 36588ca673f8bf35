using System;

namespace Beyond.Core
{
    /// <summary>Wire-safe immutable roster value</summary>
    public sealed class RiftOptionalRosterData
    {
        /// <summary>Roster revision</summary>
        public int revision;
        /// <summary>Exact immutable 48-bit roster mask</summary>
        public long mask;
        /// <summary>Non-empty deterministic roster proof</summary>
        public string fingerprint = "";
    }

    /// <summary>
    /// A player's private, durable roster proof.  It intentionally records no
    /// character identity, remote endpoint, account name, or ownership path.
    /// </summary>
    public sealed class RiftOptionalRoster
    {
        /// <summary>Immutable roster semantic revision</summary>
        public const int Revision = 1;

        /// <summary>Immutable digest-key capacity for the 48-bit bounded catalogue</summary>
        public const int MaximumEntries = 48;

        /// <summary>
        /// Only reachable through TryRestore, so every instance has passed its mask and fingerprint
        /// checks.
        /// </summary>
        private RiftOptionalRoster(long mask, string fingerprint)
        {
            Mask = mask;
            Fingerprint = fingerprint;
        }

        /// <summary>Immutable opaque offline roster identifier</summary>
        public long Mask { get; }
        /// <summary>Private locally verified proof fingerprint</summary>
        public string Fingerprint { get; }

        /// <summary>Create a copyable save value</summary>
        public RiftOptionalRosterData Data {
            // Returns a fresh object on every read, so changes to the returned data never touch
            // this roster.
            get {
                return new RiftOptionalRosterData {
                    revision = Revision,
                    mask = Mask,
                    fingerprint = Fingerprint
                };
            }
        }

        /// <summary>Restore, throwing if the local record is absent or inconsistent</summary>
        public static RiftOptionalRoster From(long mask, string fingerprint)
        {
            // Reuses TryRestore so the throwing path and the save path share a single set of
            // rules.
            RiftOptionalRoster roster;
            string reason;
            if (!TryRestore(new RiftOptionalRosterData {
                    revision = Revision, mask = mask, fingerprint = fingerprint
                }, out roster, out reason)) {
                // The reason is reported against the mask parameter even when the fingerprint is
                // what failed.
                throw new ArgumentException(reason, nameof(mask));
            }
            return roster;
        }

        /// <summary>Derive the single deterministic proof from locally verified distinct creature proofs</summary>
        public static RiftOptionalRoster FromProofs(long mask,
            System.Collections.Generic.IReadOnlyDictionary<int, string> proofs)
        {
            // Proof keys must be catalogue bits below 48 with valid digests, and the mask must be
            // positive and hold only known bits.
            if (proofs == null || proofs.Count > MaximumEntries || mask <= 0
                    || (mask & ~RiftOptionalEnemyCatalogue.KnownMask) != 0
                    || System.Linq.Enumerable.Any(proofs,
                        proof => proof.Key < 0 || proof.Key >= MaximumEntries
                            || (RiftOptionalEnemyCatalogue.KnownMask & (1L << proof.Key)) == 0
                            || !RiftDigest.Valid(proof.Value))) {
                throw new ArgumentException("Invalid locally verified optional Rift source proofs.", nameof(proofs));
            }
            // Every selected bit needs a proof; extra proofs for bits not selected are allowed and
            // skipped below.
            foreach (var entry in RiftOptionalEnemyCatalogue.Entries) {
                if ((mask & entry.Bit) != 0 && !proofs.ContainsKey(entry.Index)) {
                    throw new ArgumentException("A selected optional Rift source proof is missing.", nameof(proofs));
                }
            }
            // Proofs are written in key order, so dictionary enumeration order cannot change the
            // fingerprint.
            return From(mask, RiftDigest.Compute(writer => {
                writer.Write("optional-rift-runtime-1");
                // Binds the fingerprint to the catalogue hash for this mask, so a different
                // catalogue content gives a different proof.
                writer.Write(RiftOptionalEnemyCatalogue.HashFor(mask));
                writer.Write(mask);
                foreach (var proof in System.Linq.Enumerable.OrderBy(proofs, p => p.Key)) {
                    if ((mask & (1L << proof.Key)) != 0) {
                        writer.Write(proof.Key);
                        writer.Write(proof.Value);
                    }
                }
            }));
        }

        /// <summary>Validate a save roster without exposing credentials or identities</summary>
        public static bool TryRestore(RiftOptionalRosterData data, out RiftOptionalRoster roster, out string reason)
        {
            roster = null;
            // Rejects a zero or negative mask, unknown bits, a revision other than the current
            // one, or an invalid fingerprint.
            if (data == null || data.revision != Revision || data.mask <= 0
                    || (data.mask & ~RiftOptionalEnemyCatalogue.KnownMask) != 0
                    || !RiftDigest.Valid(data.fingerprint)) {
                reason = "Missing or unsupported optional Rift roster capability proof.";
                return false;
            }
            roster = new RiftOptionalRoster(data.mask, data.fingerprint);
            reason = "";
            return true;
        }

        /// <summary>Whether an entry is selected by this immutable roster</summary>
        public bool Includes(int index)
        {
            // Indexes outside 0..47 return false and are never shifted, so an oversized index is
            // never tested as a bit.
            return index >= 0 && index < MaximumEntries && (Mask & (1L << index)) != 0;
        }
    }
}
