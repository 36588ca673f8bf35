/*
 * Holds the Astral Rift limits and small checks: floor unlock, room bounds, living-count
 * reservation, validated preparation identities, a SHA-256 content digest, a seeded deterministic
 * random source and the rule for closing the initial encounter.
 */
using System;
using System.Linq;

namespace Beyond.Core
{
    public static class RiftRules
    {
        public const int EntryCoins = 2000;
        public const int TraderFloor = 20;
        public const int LivingLimit = 100;
        public const int UnlockFloor = 14;
        public const int MinimumRooms = 10;
        public const int StandardRoomLimit = 18;
        public const int ExtraRoomLimit = 4;
        public const int RoomLimit = 22;
        public const int MinimumRank = 1;
        /// <summary>The accepted Rift army can have at most this many Boss Ranks.</summary>
        public const int MaximumRank = 10;
        public const int GridRadius = 4;
        public const string PlanRevision = "astral-rifts-plan-2-natural-through-rooms";

        public static bool CanOpen(int highestCompletedFloor) => highestCompletedFloor >= UnlockFloor;
        /// <summary>
        /// The sum is taken in long so large counts cannot wrap. With 90 living and 5 reserved, 5
        /// births make exactly 100 and pass, while 6 births fail.
        /// </summary>
        public static bool CanReserve(int living, int reserved, int births) =>
            living >= 0 && reserved >= 0 && births > 0 && (long)living + reserved + births <= LivingLimit;
    }

    public readonly struct RiftPreparationIdentity
    {
        public RiftPreparationIdentity(string token, string run, int slot, string contentHash)
        {
            // Token and run must be 32-digit hex GUID strings with no hyphens, slot must be 0 to
            // 3, and the hash must be 64 lowercase hex digits.
            if (!Guid.TryParseExact(token, "N", out _) || !Guid.TryParseExact(run, "N", out _)
                || slot is < 0 or >= 4 || !RiftDigest.Valid(contentHash))
                throw new ArgumentException("Invalid Astral Rift support identity.");
            Token = token; Run = run; Slot = slot; ContentHash = contentHash;
        }

        public string Token { get; }
        public string Run { get; }
        public int Slot { get; }
        public string ContentHash { get; }

        public bool Matches(string token, string run, int slot, string contentHash) =>
            Token == token && Run == run && Slot == slot && ContentHash == contentHash;
    }

    static class RiftDigest
    {
        internal static string Compute(Action<System.IO.BinaryWriter> write)
        {
            using var stream = new System.IO.MemoryStream();
            // The encoding throws on invalid UTF-16 instead of substituting, and leaveOpen keeps
            // the stream readable after the writer is disposed and flushed.
            using (var writer = new System.IO.BinaryWriter(stream, new System.Text.UTF8Encoding(false, true), leaveOpen: true))
                write(writer);
            using var sha = System.Security.Cryptography.SHA256.Create();
            byte[] hash = sha.ComputeHash(stream.ToArray());
            var text = new System.Text.StringBuilder(64);
            // Two lowercase hex digits per byte give the 64-character form that Valid accepts.
            foreach (byte b in hash) text.Append(b.ToString("x2", System.Globalization.CultureInfo.InvariantCulture));
            return text.ToString();
        }

        internal static bool Valid(string hash) => hash is { Length: 64 } &&
                                                   hash.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');
    }

    struct RiftRandom
    {
        uint _state;

        internal RiftRandom(uint seed, string domain)
        {
            // 32-bit FNV-1a over the plan revision and the room-plan domain,
            // mixed with the seed into an xorshift state.
            unchecked
            {
                uint hash = 0x811C9DC5u;
                // Folding the plan revision into the key changes every sequence whenever
                // PlanRevision changes.
                string key = RiftRules.PlanRevision + ":" + domain;
                foreach (char c in key)
                    { hash ^= c; hash *= 0x01000193u; }
                _state = hash ^ seed;
                // An xorshift state of zero stays zero forever, so zero is replaced with a fixed
                // nonzero value.
                if (_state == 0) _state = 0x9E3779B9u;
                // Discard the first two draws.
                Next(1); Next(1);
            }
        }

        internal int Next(int exclusiveMaximum)
        {
            if (exclusiveMaximum <= 0) throw new ArgumentOutOfRangeException(nameof(exclusiveMaximum));
            unchecked
            {
                _state ^= _state << 13;
                _state ^= _state >> 17;
                _state ^= _state << 5;
                // Multiply-high maps the 32-bit state into [0, exclusiveMaximum) without division:
                // state 0x80000000 with maximum 10 gives 5.
                return (int)(((ulong)_state * (uint)exclusiveMaximum) >> 32);
            }
        }
    }

    public static class RiftInitialEncounterRules
    {
        /// <summary>
        /// Closes only for a streamed encounter with nothing required, at least one death, no
        /// unresolved births and nothing missing. Negative counts throw.
        /// </summary>
        public static bool ShouldClose(bool streamed, int required, int deaths, int unresolvedBorn, bool missing)
        {
            if (required < 0 || deaths < 0 || unresolvedBorn < 0) throw new ArgumentOutOfRangeException();
            return streamed && required == 0 && deaths > 0 && unresolvedBorn == 0 && !missing;
        }
    }
}
