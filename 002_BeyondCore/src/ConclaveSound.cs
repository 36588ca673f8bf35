/*
 * Synthesizes each cue's sound procedurally as a mono float buffer at 32000 samples per second,
 * with no recorded data. Render mixes seeded noise, two filtered copies of it and a pitch-swept
 * tone under per-cue envelopes, then strips DC offset and normalizes the peak. Loop and Length
 * decide the buffer size and whether the cue is built as a seamless loop. Volume is a separate
 * per-cue level that Render does not apply. The generator is seeded only from cue and variant, so
 * a given pair produces the same samples on each call.
 */
using System;

namespace Beyond.Core
{
    public static class ConclaveSound
    {
        /// <summary>
        /// Used both for the sample count and for turning a sample index into seconds and phase
        /// steps.
        /// </summary>
        public const int Rate = 32000;
        /// <summary>
        /// Variant 0 or 1; the variant changes the noise seed and raises every pitch by 7.3% for
        /// variant 1.
        /// </summary>
        public const int Variants = 2;

        /// <summary>
        /// True for the sustained cues, which Render builds as seamless loops; every other cue is a
        /// one-shot with fades.
        /// </summary>
        public static bool Loop(ConclaveCue cue)
        {
            switch (cue)
            {
                case ConclaveCue.Charge:
                case ConclaveCue.Storm:
                case ConclaveCue.Thermal:
                case ConclaveCue.Beam:
                case ConclaveCue.Field:
                case ConclaveCue.Hover:
                case ConclaveCue.Ring:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Seconds of audio; loop cues always get 2 s, so Render makes 64000 samples, and unlisted
        /// one-shots get .65 s.
        /// </summary>
        public static float Length(ConclaveCue cue)
        {
            if (Loop(cue)) return 2;
            switch (cue)
            {
                case ConclaveCue.Vent: return 2.2f;
                case ConclaveCue.Death: return 1.7f;
                case ConclaveCue.ShieldBreak: return 1.25f;
                case ConclaveCue.Warp: return .7f;
                case ConclaveCue.Launch: return .8f;
                case ConclaveCue.HeavyStep: return .55f;
                case ConclaveCue.Step: return .25f;
                case ConclaveCue.Blade: return .4f;
                default: return .65f;
            }
        }

        /// <summary>
        /// A per-cue playback level, independent of Render's fixed .72 peak; Death and every
        /// unlisted cue share .4.
        /// </summary>
        public static float Volume(ConclaveCue cue)
        {
            switch (cue)
            {
                case ConclaveCue.Hover: return .075f;
                case ConclaveCue.Step: return .19f;
                case ConclaveCue.HeavyStep: return .3f;
                case ConclaveCue.Charge: return .18f;
                case ConclaveCue.Field: return .14f;
                case ConclaveCue.Ring: return .28f;
                case ConclaveCue.Storm:
                case ConclaveCue.Thermal:
                case ConclaveCue.Beam: return .33f;
                case ConclaveCue.Vent: return .7f;
                case ConclaveCue.ShieldHit: return .25f;
                case ConclaveCue.Death: return .4f;
                default: return .4f;
            }
        }

        public static float[] Render(ConclaveCue cue, int variant)
        {
            // Rejects cue values outside 0 to 23 and any variant other than 0 or 1.
            if (cue < 0 || (int)cue >= 24 || variant < 0 || variant >= Variants)
                throw new ArgumentOutOfRangeException();
            // Loop cues render 1600 extra samples (0.05 s) past their end, which are later
            // crossfaded into the start.
            int n = (int)(Rate * Length(cue)), loopFrames = Loop(cue) ? 1600 : 0;
            var s = new float[n + loopFrames];
            uint rng = 195350819u + (uint)cue * 7351u + (uint)(variant * 991);
            double smooth = 0, high = 0, prev = 0, hp = 0, first = 0, hz = 0, length = Length(cue),
                drift = 1 + variant * .073;
            bool looping = Loop(cue);
            for (int i = 0; i < s.Length; i++)
            {
                double t = i / (double)Rate, p = t / length;
                // Linear congruential step; the uint arithmetic wraps modulo 2^32.
                rng = rng * 1664525u + 1013904223u;
                // The top 24 bits, (rng >> 8) in [0, 2^24), divided by 2^23 give [0, 2), so noise
                // lies in [-1, 1).
                double noise = ((rng >> 8) / (double)(1 << 23)) - 1;
                // smooth is a slow one-pole low-pass that feeds the rumbling body, high is a
                // faster one, and hiss is what lies above high's cutoff.
                smooth += .022 * (noise - smooth);
                high += .24 * (noise - high);
                double hiss = noise - high;
                double body = smooth * 2.8;
                // Pitch falls linearly over the cue: Blade and Warp from 680 to 170 Hz, Cannon,
                // Vent and HeavyStep from 95 to 40 Hz, all others from 220 to 90 Hz; for loops p
                // runs past 1 in the extra frames.
                double f = cue == ConclaveCue.Blade || cue == ConclaveCue.Warp ?
                    680 - 510 * p : (cue == ConclaveCue.Cannon || cue == ConclaveCue.Vent ||
                    cue == ConclaveCue.HeavyStep ? 95 - 55 * p : 220 - 130 * p);
                // Accumulating phase keeps the wave continuous while the frequency sweeps; the
                // partials at 1.613 and 2.137 times are not integer multiples, so the tone is
                // inharmonic.
                f *= drift; hz += 2 * Math.PI * f / Rate;
                double tone = Math.Sin(hz) + .28 * Math.Sin(hz * 1.613) + .16 * Math.Sin(hz * 2.137);
                // Decay envelopes: punch halves about every 11 ms, wisp every 46 ms, short every
                // 139 ms.
                double punch = Math.Exp(-t * 65), short_ = Math.Exp(-t * 5),
                    wisp = Math.Exp(-t * 15);
                double v;
                switch (cue)
                {
                    case ConclaveCue.Blade:
                        v = (high - smooth) * 2 * Math.Sin(Math.PI * p) +
                            hiss * .13 * Math.Exp(-Math.Pow((p - .3) * 9, 2)) + tone * .025;
                        break;
                    case ConclaveCue.BladeHit:
                        v = body * .8 * short_ + hiss * .45 * punch + tone * .1 * wisp + high * .25 * wisp;
                        break;
                    case ConclaveCue.Plasma:
                        v = body * .4 * wisp + hiss * .25 * punch + tone * .1 * wisp + high * .15 * short_;
                        break;
                    case ConclaveCue.PlasmaHit:
                        v = body * .8 * short_ + hiss * .35 * wisp + tone * .05 * short_;
                        break;
                    case ConclaveCue.Cannon:
                        v = body * 1.6 * short_ + hiss * .65 * punch + tone * .28 * wisp + high * .4 * short_;
                        break;
                    case ConclaveCue.CannonHit:
                        v = body * 2 * short_ + hiss * .5 * punch + high * .5 * short_ + tone * .2 * wisp;
                        break;
                    case ConclaveCue.Psi:
                        v = hiss * .6 * punch + body * 1.2 * short_ + high * .45 * short_ *
                            (.6 + .4 * Math.Sin(t * 73)) + tone * .07 * short_;
                        break;
                    case ConclaveCue.Vent:
                        v = body * 2.5 * Math.Exp(-t * 2) + hiss * .9 * punch + high * .7 * Math.Exp(-t * 2.8) +
                            tone * .32 * Math.Exp(-t * 7);
                        break;
                    case ConclaveCue.ShieldRise:
                        v = high * .6 * Math.Sin(Math.PI * p) + tone * .1 * short_ + hiss * .03; break;
                    case ConclaveCue.ShieldHit:
                        v = high * .5 * short_ + hiss * .3 * punch + tone * .15 * wisp; break;
                    case ConclaveCue.ShieldBreak:
                        v = hiss * .6 * Math.Exp(-t * 7) + high * .6 * short_ + body * short_ +
                            tone * .11 * short_; break;
                    case ConclaveCue.Warp:
                        v = (high - smooth) * 1.2 * Math.Sin(Math.PI * p) + body * .5 * short_ + tone * .06; break;
                    case ConclaveCue.Launch:
                        v = body * .9 * Math.Sin(Math.PI * p) + high * .65 * short_ + hiss * .12 * short_; break;
                    case ConclaveCue.Dock:
                        v = body * .8 * wisp + high * .3 * short_ + tone * .13 * wisp; break;
                    case ConclaveCue.Death:
                        v = body * 1.1 * Math.Exp(-t * 2.3) + high * .4 * Math.Exp(-t * 3) +
                            hiss * .1 * Math.Exp(-t * 7) + tone * .07 * short_; break;
                    case ConclaveCue.Step:
                        v = body * short_ + high * .5 * wisp + hiss * .18 * wisp; break;
                    case ConclaveCue.HeavyStep:
                        v = body * 2 * short_ + high * .55 * wisp + hiss * .2 * punch + tone * .16 * wisp; break;
                    case ConclaveCue.Charge:
                        v = high * .35 + body * .3 + tone * .025 * (.8 + .2 * Math.Sin(t * 18)); break;
                    case ConclaveCue.Field:
                        v = body * .45 + high * .13 + tone * .02; break;
                    case ConclaveCue.Storm:
                        v = high * .8 + body * 1.1 + hiss * .22 * Math.Pow(
                            .5 + .5 * Math.Sin(t * 23 + Math.Sin(t * 9)), 12); break;
                    case ConclaveCue.Thermal:
                        v = body * 1.5 + high * .6 + hiss * .09 * (.7 + .3 * Math.Sin(t * 31)); break;
                    case ConclaveCue.Beam:
                        v = body * .9 + high * .6 + hiss * .1 + tone * .018; break;
                    case ConclaveCue.Hover:
                        v = body * .7 + high * .12 + tone * .012; break;
                    case ConclaveCue.Ring:
                        v = body * 1.2 + high * .4 + hiss * .09; break;
                    // Leaves silence; the .001 floor in the gain step keeps the gain finite for
                    // it.
                    default: v = 0; break;
                }
                // One-shots fade in over 6 ms and out over the final 80 ms, reaching 0 at t =
                // length.
                if (!looping) v *= Math.Min(1, t / .006) * Math.Min(1, (length - t) / .08);
                // first follows a very slow average of v that is subtracted; hp then applies a
                // DC-blocking high-pass, y = .995 (y + x - previous x).
                first += .0005 * (v - first);
                v -= first;
                hp = .995 * (hp + v - prev);
                prev = v;
                s[i] = (float)hp;
            }
            // Blends the overrun into the head: at i = 0 the sample is fully s[n], the one that
            // followed s[n - 1], and by i = 1599 it is fully the original. Truncating to n then
            // leaves a buffer whose end flows into its start.
            if (looping)
            {
                for (int i = 0; i < loopFrames; i++)
                {
                    float u = i / (float)(loopFrames - 1), inside = s[i], outside = s[n + i];
                    s[i] = outside * (1 - u) + inside * u;
                }
                Array.Resize(ref s, n);
            }
            // Removes any remaining offset, then scales so the largest magnitude becomes .72; for
            // example, a peak of .36 gives a gain of 2.
            double mean = 0;
            foreach (var x in s) mean += x;
            mean /= s.Length;
            float peak = 0;
            for (int i = 0; i < s.Length; i++)
            {
                s[i] -= (float)mean;
                peak = Math.Max(peak, Math.Abs(s[i]));
            }
            float gain = .72f / Math.Max(peak, .001f);
            for (int i = 0; i < s.Length; i++) s[i] *= gain;
            // Forces one-shots to begin and end exactly at rest.
            if (!looping)
            {
                s[0] = 0;
                s[s.Length - 1] = 0;
            }
            return s;
        }
    }
}
