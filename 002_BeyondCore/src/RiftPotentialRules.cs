/*
 * Turns atlas potential effects into extra item quality levels and derives a deterministic
 * per-reward roll for the fractional chance. Chance is in basis points: each full 10,000 is one
 * guaranteed level, and the remainder is the chance of one more.
 */
using System;
using System.Globalization;

namespace Beyond.Core
{
    public static class RiftPotentialRules
    {
        public const int MaximumNativeQuality = 32767;

        public static int FlatLevels(AtlasSnapshot atlas)
        {
            if (atlas == null) { throw new ArgumentNullException(nameof(atlas)); }
            return atlas.Effects[AtlasStat.PotentialLevels];
        }

        public static int ChanceBasisPoints(AtlasSnapshot atlas)
        {
            if (atlas == null) { throw new ArgumentNullException(nameof(atlas)); }
            return atlas.Effects[AtlasStat.PotentialChance];
        }

        public static int GuaranteedBonusLevels(AtlasSnapshot atlas)
        {
            // For example, flat 1 with 25,000 basis points gives 3 guaranteed levels and a 5,000
            // remainder; an int overflow throws.
            return checked(FlatLevels(atlas) + ChanceBasisPoints(atlas) / 10_000);
        }

        public static int ExtraLevelChanceBasisPoints(AtlasSnapshot atlas)
        {
            return ChanceBasisPoints(atlas) % 10_000;
        }

        /// <summary>
        /// Quality 10, flat 1, chance 12,500 and roll 2,000 give 1 + 1 + 1 (since 2,000 &lt;
        /// 2,500), so the result is 13. Any failure leaves result equal to quality.
        /// </summary>
        public static bool TryBonusQuality(int quality, int flat, int chanceBasisPoints,
            int roll, out int result)
        {
            result = quality;
            if (quality < 1 || quality > MaximumNativeQuality || flat < 0
                || chanceBasisPoints < 0 || roll < 0 || roll >= 10_000) { return false; }
            // The sum is built in long so that large inputs reach the cap check instead of
            // wrapping around.
            long addition = (long)flat + chanceBasisPoints / 10_000
                + (roll < chanceBasisPoints % 10_000 ? 1 : 0);
            long projected = (long)quality + addition;
            if (projected > MaximumNativeQuality) { return false; }
            result = (int)projected;
            return true;
        }

        public static int RollBasisPoints(string run, string encounters, int actor,
            string lane, int ordinal, string prefab)
        {
            if (!Guid.TryParseExact(run, "N", out Guid _) || !Digest(encounters)
                || actor < 0 || ordinal < 0 || string.IsNullOrEmpty(lane) || lane.Length > 80
                || string.IsNullOrEmpty(prefab) || prefab.Length > 256)
            { throw new ArgumentException("Potential requires an exact fresh reward identity."); }
            // Hashes the version label and every identity field; the encounters digest is
            // lower-cased, so its hex case does not change the roll.
            string seed = RiftDigest.Compute(writer =>
            {
                writer.Write("beyond-rift-potential-1");
                writer.Write(run);
                writer.Write(encounters.ToLowerInvariant());
                writer.Write(actor);
                writer.Write(lane);
                writer.Write(ordinal);
                writer.Write(prefab);
            }).Substring(0, 8);
            // The first eight hex digits become the int seed for System.Random, and the draw in
            // [0, 10000) fits the roll range that TryBonusQuality accepts.
            return new Random(int.Parse(seed, NumberStyles.HexNumber, CultureInfo.InvariantCulture))
                .Next(10_000);
        }

        private static bool Digest(string value)
        {
            if (value == null || value.Length != 64) { return false; }
            foreach (char c in value)
            { if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F'))) { return false; } }
            return true;
        }
    }
}
