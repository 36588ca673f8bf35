/*
 * Turns a continuous outdoor amount into one of nine bands, 0 to 8, using hysteresis so small
 * wobbles keep the previous band. It maps a band back to a palette that linearly blends each
 * indoor value toward its outdoor value.
 */
using System;

namespace Beyond.Core
{
    /// <summary>Frame-rate-independent native palette selection; no PlaymodeModel or platform state.</summary>
    public static class RiftLightingPolicy
    {
        public const int OutdoorBand = 8;

        public static int SelectBand(float outdoorAmount, int previous)
        {
            // NaN, infinities and anything at or below zero fall to indoor band 0; amounts of 1 or
            // more go straight to band 8, ignoring previous.
            if (float.IsNaN(outdoorAmount) || float.IsInfinity(outdoorAmount) || outdoorAmount <= 0) return 0;
            if (outdoorAmount >= 1) return OutdoorBand;

            // An out-of-range previous band is clamped first, so 12 is treated as 8.
            previous = Math.Max(0, Math.Min(OutdoorBand, previous));
            float raw = outdoorAmount * OutdoorBand;
            const float half = .5f;
            const float hysteresis = .66f;
            // Within 0.66 of the old band nothing changes. With previous 3, an amount of 0.45 (raw
            // 3.6) holds 3, but 0.46 (raw 3.68) rounds to 4.
            if (Math.Abs(raw - previous) <= hysteresis) return previous;
            return Math.Max(0, Math.Min(OutdoorBand, (int)Math.Floor(raw + half)));
        }

        public static RiftLightPalette ForBand(int band) => new RiftLightPalette(Math.Max(0, Math.Min(OutdoorBand, band)) / (float)OutdoorBand);
    }

    public readonly struct RiftLightPalette
    {
        internal RiftLightPalette(float amount) => OutdoorAmount = amount;
        public float OutdoorAmount { get; }

        /// <summary>
        /// Amount 0 gives the inside value and 1 the outside value; band 4 gives
        /// DirectionalIntensity 0.04 + 0.16 × 0.5 = 0.12.
        /// </summary>
        private float Blend(float inside, float outside) => inside + (outside - inside) * OutdoorAmount;
        private (float R, float G, float B) Colour((float R, float G, float B) inside, (float R, float G, float B) outside) =>
            (Blend(inside.R, outside.R), Blend(inside.G, outside.G), Blend(inside.B, outside.B));

        public (float R, float G, float B) Ambient => Colour((.12f, .13f, .15f), (.24f, .28f, .34f));
        public (float R, float G, float B) Sun => Colour((.30f, .25f, .45f), (.68f, .74f, .84f));
        public (float R, float G, float B) Fog => Colour((.018f, .026f, .035f), (.055f, .075f, .11f));
        public float DirectionalIntensity => Blend(.04f, .20f);
        public float FogDensity => Blend(.004f, .003f);

        public (float R, float G, float B) ReviewAmbient =>
            Colour((.055f, .065f, .085f), (.18f, .21f, .26f));
        public (float R, float G, float B) ReviewBackground =>
            Colour((.025f, .035f, .05f), (.055f, .075f, .11f));
        public float ReviewAmbientIntensity => Blend(.35f, .70f);
        public float ReviewReflectionIntensity => Blend(.12f, .14f);
        public float ReviewFogDensity => Blend(.006f, .004f);
    }
}
