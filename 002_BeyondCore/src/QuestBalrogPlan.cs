/*
 * Sets the rules for a balrog encounter with one or two shielded mirror phases of player images.
 * Damage that takes the balrog to a health threshold is clamped there and opens a phase; from then
 * on the shield cancels damage. The shield holds until every image of the frozen character roster
 * has been reserved and has died. Image numbers run on across phases through a shared offset. The
 * plan class holds the encounter constants, image spawn points, health and XP scaling checks, and
 * one content hash per revision.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Beyond.Core
{
    public sealed class QuestBalrogMirrorPhase
    {
        /// <summary>
        /// Indexed by image number minus one and shared across phases; two rosters of 16 characters
        /// fill all 32 slots.
        /// </summary>
        private readonly bool[] _allocated = new bool[32];
        private readonly bool[] _dead = new bool[32];
        private readonly int _phases;
        private int _deadCount;
        private int _phase;
        /// <summary>
        /// Count of images from earlier phases; the current roster owns image numbers _offset + 1
        /// to _offset + Count.
        /// </summary>
        private int _offset;
        private ReadOnlyCollection<long> _sourceCharacters =
            Array.AsReadOnly(Array.Empty<long>());

        public QuestBalrogMirrorPhase(int phases = 1)
        {
            // Only one or two phases are supported; the threshold formula and the 32 slots depend
            // on this.
            if (phases is < 1 or > 2)
                throw new ArgumentOutOfRangeException(nameof(phases));
            _phases = phases;
        }

        public int Phase => _phase;

        /// <summary>
        /// Complete requires both that the last phase has opened and that its shield has broken.
        /// </summary>
        public bool Complete => Broken && _phase == _phases;

        public bool Begun { get; private set; }

        public bool Broken { get; private set; }

        public bool Shielded => Begun && !Broken;

        public ReadOnlyCollection<long> SourceCharacters =>
            _sourceCharacters;

        public int Count => _sourceCharacters.Count;

        public int Remaining => Count - _deadCount;

        /// <summary>
        /// Accepts a roster only while none is held. Duplicate ids collapse; a zero id or more than
        /// 16 distinct ids rejects the whole roster and leaves it empty. Sorting gives the roster a
        /// fixed order whatever the input order.
        /// </summary>
        public bool FreezeRoster(IEnumerable<long> characters)
        {
            if (Count != 0 || characters == null)
                return false;
            var sorted = new SortedSet<long>();
            foreach (long character in characters)
            {
                if (character == 0)
                    return false;
                sorted.Add(character);
                if (sorted.Count > 16)
                    return false;
            }
            if (sorted.Count == 0)
                return false;
            var frozen = new long[sorted.Count];
            sorted.CopyTo(frozen);
            _sourceCharacters = Array.AsReadOnly(frozen);
            return true;
        }

        public bool ConstrainHealth(
            float current,
            float maximum,
            ref float requested)
        {
            if (!float.IsFinite(current) ||
                !float.IsFinite(maximum) ||
                !float.IsFinite(requested) ||
                current <= 0f ||
                maximum <= 0f ||
                requested >= current)
                return false;

            // With one phase the shield opens at half of maximum health. With two phases the
            // threshold is (2 - phase) / 3: 2/3 before the first phase and 1/3 before the second.
            float threshold = _phases == 1
                ? QuestBalrogPlan.MirrorThreshold
                : (float)(_phases - _phase) / (_phases + 1);
            // While the shield is up, damage is cancelled by setting requested back to current.
            if (Shielded)
            {
                requested = current;
                return false;
            }
            // Once the last phase has begun and its shield is broken, damage passes unchanged.
            if (Begun && _phase == _phases)
                return false;
            // Damage that leaves health above the threshold passes unchanged.
            if (requested > maximum * threshold)
                return false;
            // Entering a later phase moves the old roster's images behind _offset and clears the
            // roster, so FreezeRoster must run again for the new phase.
            if (Begun)
            {
                _offset += Count;
                _deadCount = 0;
                Broken = false;
                _sourceCharacters =
                    Array.AsReadOnly(Array.Empty<long>());
            }
            _phase++;
            Begun = true;
            // Health is clamped at the threshold so a single large hit cannot skip the phase. For
            // example, with maximum 3,000, two phases, current 2,500 and requested 1,000, the
            // result is 2,000 and phase 1 opens.
            requested = Math.Min(current, maximum * threshold);
            return true;
        }

        /// <summary>
        /// Known also covers images of earlier phases, so IsAllocated and IsDead still answer for
        /// them after the roster moves on.
        /// </summary>
        private bool InRoster(int index) =>
            index > _offset && index <= _offset + Count;

        private bool Known(int index) =>
            index >= 1 && index <= _offset + Count;

        public bool IsAllocated(int index) =>
            Known(index) && _allocated[index - 1];

        public bool IsDead(int index) =>
            Known(index) && _dead[index - 1];

        /// <summary>
        /// Each image number in the current roster can be reserved once, and only while the shield
        /// is up.
        /// </summary>
        public bool ReserveImage(int index)
        {
            if (!Shielded || !InRoster(index) ||
                _allocated[index - 1])
                return false;
            _allocated[index - 1] = true;
            return true;
        }

        public bool NativeImageDied(
            int index,
            bool exactIdentity,
            bool actualNativeDeath)
        {
            // A repeated death report, or one for an unreserved image or another phase, returns
            // false. The death that brings the dead count up to the roster size breaks the shield.
            if (!Shielded || !InRoster(index) ||
                !IsAllocated(index) || _dead[index - 1] ||
                !exactIdentity || !actualNativeDeath)
                return false;
            _dead[index - 1] = true;
            if (++_deadCount == Count)
                Broken = true;
            return true;
        }
    }

    public sealed class QuestBalrogPlan
    {
        public const string Revision = "last-ember-balrog-3-player-images";
        public const string PreviousMirrorRevision =
            "last-ember-balrog-2-mirror-phase";
        public const string LegacyRevision = "last-ember-balrog-1-bridge-walk";
        public const string Prefab = "Beyond_Balrog";
        public const string MirrorPrefab = "Beyond_QuestPlayerMirror";
        public const int Tier = 10;
        public const int NativeLevel = 1;
        public const int ModifierCount = 0;
        public const int LivingLimit = 17;
        public const float MirrorThreshold = 0.5f;
        public const float MirrorHealthFactor = 0.25f;
        public const float MirrorDamageFactor = 0.5f;
        public const float MirrorRadius = 0.5f;
        public const float MirrorHeight = 2f;
        public static RiftEncounterCreature Creature { get; } = new(
            "quest_balrog",
            Prefab,
            "Troll",
            1.35f,
            6.4f,
            true);
        public static RiftEncounterCreature MirrorCreature { get; } = new(
            "quest_player_image",
            MirrorPrefab,
            "Player",
            MirrorRadius,
            MirrorHeight,
            false);
        public const float BaseHealth = 12000f;
        public const float Radius = 1.35f;
        public const float Height = 6.4f;
        public const float TriggerX = 0;
        public const float TriggerZ = 27;
        public const float TriggerRadius = 9;
        public const float MaximumHealth = 20000000f;
        public const float AdditionalParticipantHealth = 5000000f;
        public const float PreviousMaximumHealth = 25000000f;
        public const float MaximumMirrorHealthScale = 1000000f;

        /// <summary>
        /// Used only by the revision 2 hash.
        /// </summary>
        private static readonly (float X, float Z)[]
            PreviousMirrorPoints =
            {
                (-6f, 39f), (0f, 39f), (6f, 39f),
                (-6f, 47f), (0f, 47f), (6f, 47f),
                (-6f, 55f), (0f, 55f), (6f, 55f),
                (-6f, 63f), (0f, 63f), (6f, 63f),
                (-6f, 71f), (0f, 71f), (6f, 71f),
                (-6f, 76f), (0f, 76f), (6f, 76f)
            };
        public static ReadOnlyCollection<(float X, float Z)>
            MirrorPoints { get; } = BuildMirrorPoints();

        /// <summary>
        /// Fills a grid of 10 rows (z from 39 to 75 in steps of 4) by 5 columns (x from -6 to 6 in
        /// steps of 3), giving exactly 50 points.
        /// </summary>
        private static ReadOnlyCollection<(float X, float Z)>
            BuildMirrorPoints()
        {
            var points = new (float X, float Z)[50];
            int index = 0;
            for (int z = 39; z <= 75; z += 4)
            {
                for (int x = -6; x <= 6; x += 3)
                    points[index++] = (x, z);
            }
            return Array.AsReadOnly(points);
        }
        public static ReadOnlyCollection<float> WalkZ { get; } =
            Array.AsReadOnly(new float[] { 76, 68, 60, 51 });

        /// <summary>
        /// One participant gets 20,000,000 health and each extra participant adds 5,000,000, so 16
        /// participants reach 95,000,000.
        /// </summary>
        public static float PartyMaximumHealth(int participants)
        {
            if (participants < 1 || participants > 16)
                throw new ArgumentOutOfRangeException(nameof(participants));
            return MaximumHealth +
                AdditionalParticipantHealth * (participants - 1);
        }

        /// <summary>
        /// Applies the same rules as FreezeRoster but throws instead of returning false. A
        /// duplicate id passes, because the size check only runs when Add inserts a new id.
        /// </summary>
        public static IReadOnlyList<long>
            FreezeParticipants(IEnumerable<long> characters)
        {
            if (characters == null)
                throw new ArgumentNullException(nameof(characters));
            var sorted = new SortedSet<long>();
            foreach (long character in characters)
            {
                if (character == 0 || (sorted.Add(character) &&
                    sorted.Count > 16))
                    throw new ArgumentOutOfRangeException(nameof(characters));
            }
            if (sorted.Count == 0)
                throw new ArgumentOutOfRangeException(nameof(characters));
            long[] frozen = new long[sorted.Count];
            sorted.CopyTo(frozen);
            return Array.AsReadOnly(frozen);
        }

        /// <summary>
        /// Scales the baseline by nextScale / previousScale so the scale-to-baseline ratio is kept.
        /// For example, baseline 100 with scale moving from 2 to 4 gives 200, and both ratios are
        /// 0.02. The result is rejected if float rounding shifts that ratio by more than one part
        /// in a million.
        /// </summary>
        public static float PartyXpBaseline(
            float previousBaseline,
            float previousScale,
            float nextScale)
        {
            if (!float.IsFinite(previousBaseline) ||
                previousBaseline <= 0 ||
                previousBaseline > 10000 ||
                !float.IsFinite(previousScale) ||
                previousScale <= 0 ||
                previousScale > 10000 ||
                !float.IsFinite(nextScale) ||
                nextScale <= 0 ||
                nextScale > 10000)
                throw new ArgumentOutOfRangeException(nameof(previousBaseline));
            double target = (double)previousBaseline *
                nextScale / previousScale;
            if (double.IsNaN(target) || double.IsInfinity(target) ||
                target <= 0 || target > 10000)
                throw new ArgumentOutOfRangeException(nameof(nextScale));
            float baseline = (float)target;
            double previousRatio = (double)previousScale / previousBaseline;
            double nextRatio = (double)nextScale / baseline;
            if (baseline <= 0 ||
                Math.Abs(nextRatio - previousRatio) >
                Math.Abs(previousRatio) * 1E-6)
                throw new ArgumentOutOfRangeException(nameof(nextScale));
            return baseline;
        }

        /// <summary>
        /// Returns previousScale * target / (rawMaximum * nativeFactor). For example, previousScale
        /// 1, rawMaximum 10,000, nativeFactor 1 and target 20,000,000 give 2,000. Mirror images may
        /// scale up to 1,000,000, extended rift balrogs up to the RiftBalrogHealthRules limits, and
        /// anything else up to 10,000.
        /// </summary>
        public static float CalibratedHealthScale(
            float rawMaximum,
            float nativeFactor,
            float previousScale,
            float target,
            bool mirror,
            bool extendedRiftBalrog = false)
        {
            const float defaultMaximum = 10000;
            float maximumScale = extendedRiftBalrog
                ? RiftBalrogHealthRules.TechnicalMaximumScale
                : mirror
                    ? MaximumMirrorHealthScale
                    : defaultMaximum;
            float maximumActual = extendedRiftBalrog
                ? RiftBalrogHealthRules.MaximumActual
                : 100000000f;
            if (!float.IsFinite(rawMaximum) || rawMaximum <= 0 ||
                !float.IsFinite(nativeFactor) || nativeFactor <= 0 ||
                !float.IsFinite(previousScale) ||
                previousScale <= 0 ||
                previousScale > maximumScale ||
                !float.IsFinite(target) || target <= 0 ||
                target > maximumActual)
                throw new ArgumentOutOfRangeException(nameof(target));
            // Compute from the exact previous scale. Resetting to the default
            // before dividing can underflow and silently leave the old scale.
            double scale = (double)previousScale * target /
                ((double)rawMaximum * nativeFactor);
            // A scale beyond the cap throws instead of being clamped, so an unreachable target is
            // reported rather than silently shortened.
            if (!double.IsFinite(scale) || scale <= 0 ||
                scale > maximumScale)
                throw new ArgumentOutOfRangeException(nameof(target));
            // The float cast is checked again because a very small positive double can round to 0.
            float result = (float)scale;
            if (!float.IsFinite(result) || result <= 0)
                throw new ArgumentOutOfRangeException(nameof(target));
            return result;
        }

        /// <summary>
        /// Tests 16 points on a 1.7-unit circle around the position against landscape layout 3; the
        /// centre point itself is not tested here.
        /// </summary>
        public static bool Supported(float x, float z)
        {
            var layout = QuestLandscapeLayout.For(3);
            for (int i = 0; i < 16; i++)
            {
                double angle = i * Math.PI / 8.0;
                if (!layout.Contains(
                    x + (float)Math.Cos(angle) * 1.7f,
                    z + (float)Math.Sin(angle) * 1.7f))
                    return false;
            }
            return true;
        }

        public QuestBalrogPlan(string layoutHash)
        {
            if (!RiftDigest.Valid(layoutHash))
                throw new ArgumentException(
                    "Exact quest landscape hash required.",
                    nameof(layoutHash));
            LayoutHash = layoutHash;
            // Revision numbers 3, 2 and 1 select the current, previous mirror and legacy content
            // in Compute.
            ContentHash = Compute(3);
            PreviousMirrorContentHash = Compute(2);
            LegacyContentHash = Compute(1);
        }

        public string LayoutHash { get; }
        public string ContentHash { get; }
        public string LegacyContentHash { get; }
        public string PreviousMirrorContentHash { get; }

        /// <summary>
        /// Revision 1 hashes only the balrog, trigger and walk. Revision 2 adds the mirror factors,
        /// a count of 2 and the 18 older points. Revision 3 writes LivingLimit, the 50-point grid
        /// and the image prefab and size instead.
        /// </summary>
        private string Compute(int revision)
        {
            return RiftDigest.Compute(writer =>
            {
                writer.Write(revision == 1
                    ? LegacyRevision
                    : revision == 2 ? PreviousMirrorRevision : Revision);
                writer.Write(LayoutHash);
                writer.Write(Prefab);
                writer.Write(Tier);
                writer.Write(NativeLevel);
                writer.Write(ModifierCount);
                writer.Write(BaseHealth);
                writer.Write(Radius);
                writer.Write(Height);
                writer.Write(TriggerX);
                writer.Write(TriggerZ);
                writer.Write(TriggerRadius);
                foreach (float z in WalkZ) writer.Write(z);
                if (revision >= 2)
                {
                    writer.Write(MirrorThreshold);
                    writer.Write(MirrorHealthFactor);
                    writer.Write(MirrorDamageFactor);
                    writer.Write(revision == 2
                        ? 2
                        : LivingLimit);
                    foreach (var point in (revision == 2
                        ? (IEnumerable<(float X, float Z)>)
                            PreviousMirrorPoints
                        : MirrorPoints))
                    {
                        writer.Write(point.X);
                        writer.Write(point.Z);
                    }
                    if (revision == 3)
                    {
                        writer.Write(MirrorPrefab);
                        writer.Write(MirrorRadius);
                        writer.Write(MirrorHeight);
                    }
                }
            });
        }
    }
}
