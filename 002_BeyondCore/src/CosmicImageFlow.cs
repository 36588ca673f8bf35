/*
 * Computes small animated warps of texture coordinates. A Frame holds sines and cosines of time at
 * three rates, a Point holds per-coordinate phases and a weight, and Sample combines them into a
 * moved UV and a scale. Build one Frame per moment and share it across all Points.
 */
using System;

namespace Beyond.Core
{
    public static class CosmicImageFlow
    {
        public const float PortalStrength = 1.3f;
        public const float HorizonStrength = 0.7f;

        public readonly struct Frame
        {
            internal readonly float S1;
            internal readonly float C1;
            internal readonly float S2;
            internal readonly float C2;
            internal readonly float S3;
            internal readonly float C3;
            public Frame(double seconds)
            {
                // Non-finite time falls back to 0; finite time is reduced modulo 2π·1000 so the
                // float sines keep precision.
                var value = double.IsNaN(seconds) || double.IsInfinity(seconds)
                    ? 0 : seconds % (2 * Math.PI * 1000);
                S1 = (float)Math.Sin(value * .42); C1 = (float)Math.Cos(value * .42);
                S2 = (float)Math.Sin(value * .27); C2 = (float)Math.Cos(value * .27);
                S3 = (float)Math.Sin(value * .63); C3 = (float)Math.Cos(value * .63);
            }
        }

        public readonly struct Point
        {
            readonly float _u, _v, _weight, _s1, _c1, _s2, _c2, _s3, _c3,
                _amplitudeU, _amplitudeV;
            public Point(float u, float v, bool horizon)
            {
                _u = u; _v = v;
                // Only the fractional part of u sets the phases, so the pattern repeats for each
                // whole unit of u.
                var local = u - Math.Floor(u);
                var a = (local * 3 + v * .7) * Math.PI * 2;
                var b = (local * 5 - v * .8) * Math.PI * 2;
                var c = (local * 7 + v * 1.3) * Math.PI * 2;
                _s1 = (float)Math.Sin(a); _c1 = (float)Math.Cos(a);
                _s2 = (float)Math.Sin(b); _c2 = (float)Math.Cos(b);
                _s3 = (float)Math.Sin(c); _c3 = (float)Math.Cos(c);
                // Horizon weight ramps in over v .12 to .32 and out over .86 to 1; portal weight
                // is sin²(πu)·sin²(πv), which is 1 at the centre and 0 at the edges.
                _weight = horizon
                    ? Smooth(.12f, .32f, v) * (1 - Smooth(.86f, 1, v))
                    : (float)(Math.Pow(Math.Sin(Math.PI * u), 2) *
                    Math.Pow(Math.Sin(Math.PI * v), 2));
                _weight *= horizon ? HorizonStrength : PortalStrength;
                if (horizon)
                {
                    // Zeroes the horizon warp inside an ellipse around (.306, .678) with half-axes
                    // .045 and .11, reaching full strength at 1.5 times that distance.
                    var dx = (u - .306f) / .045f;
                    var dy = (v - .678f) / .11f;
                    _weight *= Smooth(1, 1.5f, (float)Math.Sqrt(dx * dx + dy * dy));
                }
                if (!horizon && (u <= 0 || u >= 1 || v <= 0 || v >= 1)) _weight = 0;
                _amplitudeU = horizon ? .0028f : .009f;
                _amplitudeV = horizon ? .006f : .009f;
            }

            static float Smooth(float a, float b, float x)
            {
                var t = Math.Max(0, Math.Min(1, (x - a) / (b - a)));
                return t * t * (3 - 2 * t);
            }

            public (float U, float V, float Scale) Sample(Frame frame)
            {
                // sin(a)cos(w) + cos(a)sin(w) equals sin(a + w), giving a travelling wave;
                // dividing by 1.35 keeps u1 + .35·u2 within ±1.
                var u1 = _s1 * frame.C1 + _c1 * frame.S1;
                var u2 = _s2 * frame.C2 + _c2 * frame.S2;
                return (_u + _weight * _amplitudeU * (u1 + .35f * u2) / 1.35f,
                    _v + _weight * _amplitudeV * (_c1 * frame.C1 - _s1 * frame.S1 -
                    .35f * u2) / 1.35f,
                    1 + _weight * .07f * (_s3 * frame.C3 + _c3 * frame.S3));
            }
        }

        public static float Starlight(double seconds, int star)
        {
            var value = double.IsNaN(seconds) || double.IsInfinity(seconds)
                ? 0 : seconds % (2 * Math.PI * 1000);
            // Brightness stays within about .405 to .895; for non-negative star, star % 7 picks
            // one of seven speeds from .65 to 1.25.
            return .65f + .24499999f * (float)Math.Sin(value *
                (.65 + (star % 7) * .1) + star * 2.39996323);
        }
    }
}
