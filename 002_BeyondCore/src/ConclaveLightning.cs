/*
 * Generates repeatable, jittered lightning geometry and its flash timing. Hash turns integer seeds
 * into values in [0, 1). Point places one of Points vertices between two ends, with a sideways
 * offset that fades to zero at both ends. Branch picks an interior vertex and grows a short spur
 * from it using the same seed. Stroke gives a brightness envelope of three decaying flashes over
 * about a quarter second, and LayerWidth and LayerColor describe four passes, from a wide faint
 * glow at layer 0 to a narrow core whose colour channels exceed 1 at layer 3.
 */
using System;
using System.Numerics;

namespace Beyond.Core;

public static class ConclaveLightning {
    public const int Points = 17;
    public static float Hash(int seed) {
        unchecked {
            uint x = (uint)seed;
            x = (x ^ (x >> 16)) * 0x7FEB352DU;
            x = (x ^ (x >> 15)) * 0x846CA68BU;
            x ^= x >> 16;
            // Keeping the low 24 bits makes the division by 2^24 exact in a float, so results run
            // from 0 to just under 1.
            return (x & 0xFFFFFFU) / 16777216f;
        }
    }
    public static float Stroke(float age) {
        if (float.IsNaN(age) || float.IsInfinity(age) || age < 0 || age > .265F) return 0;
        // The pulses start at 0, .105 and .215 with peaks scaled 1, .72 and .45, and the last one
        // ends at .26, inside the .265 cutoff. For example, age .01 gives about .998 × e^-0.365 ≈
        // .69.
        return MathF.Max(Pulse(age, .085F), MathF.Max(Pulse(age - .105F, .055F) * .72F, Pulse(age - .215F, .045F) * .45F));
    }
    static float Pulse(float age, float length) =>
        age < 0 || age > length ? 0 : (1 - (float)Math.Exp(-age * 650)) * (float)Math.Exp(-age / length * 3.1F);
    public static float LayerWidth(int layer) => layer switch {
        0 => 14F, 1 => 6F, 2 => 2.8F, 3 => 1F,
        _ => throw new ArgumentOutOfRangeException(nameof(layer)),
    };
    public static Vector4 LayerColor(int layer) => layer switch {
        0 => new(.10F, .26F, .70F, .18F),
        1 => new(.18F, .40F, 1.00F, .30F),
        2 => new(.35F, .68F, 1.40F, .65F),
        3 => new(3.00F, 3.35F, 4.00F, .95F),
        _ => throw new ArgumentOutOfRangeException(nameof(layer)),
    };
    public static void Branch(Vector3 a, Vector3 b, int seed, int branch, float spread,
                              out Vector3 root, out Vector3 tip) {
        float reachGate = Hash(seed + branch * 19);
        // Hash is below 1, so count runs from 3 to 12, and root is always an interior vertex of
        // the 17 and never an end.
        int count = 3 + (int)(reachGate * 10);
        root = Point(a, b, count, Points, seed, spread);
        Vector3 axis = b - a;
        if (axis.LengthSquared() < 1e-8F) { tip = root; return; }
        Vector3 n = Vector3.Normalize(axis);
        Vector3 u = Vector3.Normalize(Vector3.Cross(n, MathF.Abs(n.Y) < .9F ? Vector3.UnitY : Vector3.UnitX));
        Vector3 v = Vector3.Cross(n, u);
        // An axis of length 2 gives min(.6, .8) = .6; with a hash of .5 the factor is .8, so reach
        // is .48. The direction is not normalised, so the final spur length also varies.
        float reach = MathF.Min(axis.Length() * .30F, .8F) * (.45F + Hash(seed + branch * 29) * .7F);
        Vector3 direction = u * (Hash(seed + branch * 73) - .5F) * 2 + v * (Hash(seed + branch * 37) - .5F) * 2 + n * .35F;
        tip = root + direction * reach;
    }
    public static Vector3 Point(Vector3 a, Vector3 b, int index, int count, int seed, float spread) {
        if (count < 2 || index < 0 || index >= count) throw new ArgumentOutOfRangeException(nameof(index));
        if (index == 0) return a;
        if (index == count - 1) return b;
        Vector3 axis = b - a;
        if (axis.LengthSquared() < 1e-8F) return a;
        axis = Vector3.Normalize(axis);
        Vector3 u = Vector3.Normalize(Vector3.Cross(axis, MathF.Abs(axis.Y) < .9F ? Vector3.UnitY : Vector3.UnitX));
        Vector3 v = Vector3.Cross(axis, u);
        float t = (float)index / (count - 1);
        float env = (float)Math.Sin(t * Math.PI);
        float twist = (float)Math.Sin(t * Math.PI * 2 + Hash(seed + 11) * 6.28F) * .35F;
        float u0 = (Hash(seed + index * 71) - .5F) * 1.3F + twist;
        float v0 = (Hash(seed + index * 113) - .5F) * 1.3F;
        return Vector3.Lerp(a, b, t) + (u * u0 + v * v0) * Math.Max(0, spread) * env;
    }
}
