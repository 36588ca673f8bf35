/*
 * Derives each room's shrine outcomes from a seed and a room id: whether a shrine appears, which
 * kind it is and where it may stand. Each outcome uses its own hashed random stream, so one does
 * not shift another. RiftShrineConsumption then commits at most one activation, producing a grant
 * that expires 120 seconds later for a sorted, deduplicated party.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;

namespace Beyond.Core
{
    public static class RiftShrineRules
    {
        public const string Revision = "rift-shrines-1"; public const int KindCount = 10, DurationSeconds = 120, CandidateCount = 32;
        public const float BaseChance = .10F, HalfWidth = .325F, HalfDepth = .425F, Height = 2.5F, MinimumRadius = 9, MaximumRadius = 12;
        public static bool ValidKind(int kind) => kind >= 0 && kind < KindCount;
        /// <summary>
        /// Computed in double, so 200 health and 100 rune shield give 150. Invalid input or a sum
        /// above one billion yields 0.
        /// </summary>
        public static float AegisShield(float maximumHealth, float maximumRuneShield) { if (!float.IsFinite(maximumHealth) || maximumHealth <= 0 || !float.IsFinite(maximumRuneShield) || maximumRuneShield < 0) return 0; double sum = (double)maximumHealth + maximumRuneShield; if (sum > 1_000_000_000) return 0; return (float)(sum * .5); }
        /// <summary>
        /// Rounds half away from zero, so 0.10 becomes 1000 basis points.
        /// </summary>
        public static int ChanceBasisPoints(float chance) { if (!float.IsFinite(chance) || chance < 0 || chance > 1) throw new ArgumentOutOfRangeException(nameof(chance)); return (int)Math.Round((double)chance * 10000, MidpointRounding.AwayFromZero); }
        /// <summary>
        /// Next(10000) yields 0..9999, so 1000 basis points pass on 1000 of the values and 0 never
        /// passes.
        /// </summary>
        public static bool Roll(uint seed, long room, int chanceBasisPoints) { ValidateRoom(room); if (chanceBasisPoints < 0 || chanceBasisPoints > 10000) throw new ArgumentOutOfRangeException(nameof(chanceBasisPoints)); var random = new ShrineRandom(seed, Domain(room, "chance")); return random.Next(10000) < chanceBasisPoints; }
        public static RiftShrineKind Kind(uint seed, long room) { ValidateRoom(room); var random = new ShrineRandom(seed, Domain(room, "kind")); return (RiftShrineKind)random.Next(KindCount); }
        /// <summary>
        /// The random start only rotates the 32 cells, so indices 0..31 visit each cell once.
        /// Integer division gives radius 9 for cells 0..7 up to 12 for cells 24..31. The angle is
        /// the cell's quadrant plus 40 or 50 degrees, so cell 5 lands at radius 9 and 140 degrees.
        /// </summary>
        public static (float X, float Z) Candidate(uint seed, long room, int index) { ValidateRoom(room); if (index < 0 || index >= CandidateCount) throw new ArgumentOutOfRangeException(nameof(index)); var random = new ShrineRandom(seed, Domain(room, "placement")); int start = random.Next(CandidateCount); int cell = (index + start) % CandidateCount; float radius = MinimumRadius + cell / 8; double degrees = (cell % 4) * 90D + ((cell / 4) % 2 == 0 ? 40 : 50); double angle = degrees * Math.PI / 180; return ((float)Math.Cos(angle) * radius, (float)Math.Sin(angle) * radius); }
        public static double Deadline(double networkTime) { if (!double.IsFinite(networkTime) || networkTime < 0) throw new ArgumentOutOfRangeException(nameof(networkTime)); return networkTime + DurationSeconds; }
        /// <summary>
        /// A room that EndlessRiftStreamPlanner.TryDecode cannot decode makes every public rule
        /// throw.
        /// </summary>
        static void ValidateRoom(long room) { if (!EndlessRiftStreamPlanner.TryDecode(room, out _, out _)) throw new ArgumentOutOfRangeException(nameof(room)); }
        /// <summary>
        /// Invariant culture keeps the domain text, and so its hash, identical on every locale.
        /// </summary>
        static string Domain(long room, string purpose) => "rift-shrines-1/" + purpose + "/room/" + room.ToString(CultureInfo.InvariantCulture);
        /// <summary>
        /// FNV-1a hashes the domain, and the seed is xored in. A zero state is replaced because
        /// xorshift never leaves zero, and two draws are discarded. Next scales each xorshift
        /// output into [0, maximum) by multiply-and-shift.
        /// </summary>
        struct ShrineRandom { uint _state; public ShrineRandom(uint seed, string domain) { uint hash=2166136261U; foreach(char c in domain)hash=(hash^c)*16777619U; _state=hash^seed; if(_state==0)_state=0x9E3779B9U; Next(1); Next(1); } public int Next(int maximum){ uint x=_state; x^=x<<13; x^=x>>17; x^=x<<5; _state=x; return(int)(((ulong)x*(uint)maximum)>>32); } }
    }
    public sealed class RiftShrineGrant { internal RiftShrineGrant(string id, RiftShrineKind kind, double expires, long[] recipients) { Id=id; Kind=kind; Expires=expires; Recipients=Array.AsReadOnly(recipients);} public string Id{get;} public RiftShrineKind Kind{get;} public double Expires{get;} public ReadOnlyCollection<long> Recipients{get;} }
    public sealed class RiftShrineConsumption
    {
        /// <summary>
        /// _uncertain records a commit that threw, where it is unknown whether the grant persisted.
        /// </summary>
        RiftShrineGrant? _grant; bool _uncertain;
        public bool Consumed => _grant is not null || _uncertain;
        public bool Uncertain => _uncertain;
        public bool TryConsume(string identity, RiftShrineKind kind, IEnumerable<long> recipients, double networkTime, Action<RiftShrineGrant> commit, out RiftShrineGrant? grant)
        {
            // The out value is set first, so a repeat call returns the earlier grant, or null
            // after a failed commit.
            grant=_grant; if(Consumed)return false;
            if(!Guid.TryParseExact(identity,"N",out _)||!RiftShrineRules.ValidKind((int)kind)||recipients is null||commit is null)throw new ArgumentException("Invalid shrine activation identity, kind, recipients or checkpoint.");
            long[]unique=recipients.Distinct().OrderBy(character=>character).ToArray(); if(unique.Length==0||unique.Length>16||unique.Any(character=>character==0))throw new ArgumentException("Shrine activation requires a bounded exact living-party snapshot.");
            // The grant is stored only once commit returns. A throwing commit leaves the shrine
            // consumed but uncertain, and the exception is rethrown.
            var created=new RiftShrineGrant(identity,kind,RiftShrineRules.Deadline(networkTime),unique); try{commit(created);}catch{_uncertain=true;throw;} _grant=grant=created; return true;
        }
    }
}
