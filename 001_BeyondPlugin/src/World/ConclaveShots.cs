/*
 * Holds static per-attack shot tables and two stateless position helpers. For maps a
 * ConclaveAttack to a shared, preallocated Shot array, or to an empty one for any other value, so
 * callers receive the same arrays every time and should not modify them. Projectile and Thermal
 * compute positions from time inputs alone.
 */
using System;
using Beyond.Core;
using UnityEngine;

namespace Beyond.Plugin.World;

internal static class ConclaveShots
{
    /// <summary>
    /// Immutable values for one shot; Splash is 0 unless given.
    /// </summary>
    internal readonly struct Shot
    {
        internal readonly float Release, Flight, Radius, Damage, Splash; internal readonly string Bone; internal readonly Vector3 Rest;
        internal Shot(float release, float flight, float radius, float damage, string bone, Vector3 rest, float splash = 0f) { Release = release; Flight = flight; Radius = radius; Damage = damage; Bone = bone; Rest = rest; Splash = splash; }
    }

    private static readonly Shot[] Empty = Array.Empty<Shot>();
    private static readonly Shot[] Adept = { new( 1.041667f, .60f, .18f, 1.00f, "glaive", new(.49f, 1.453f, .25f)) };
    private static readonly Shot[] Stalker = { new( .708333f, .55f, .23f, .50f, "hull", new(-.43f, 1.47f, 1.005f)), new( .708333f, .55f, .23f, .50f, "hull", new(.43f, 1.47f, 1.005f)) };
    private static readonly Shot[] Phoenix = { new( .75f, .55f, .16f, .50f, "wing.L", new(-1.055f, 1.18f, 1.045f)), new(1f, .55f, .16f, .50f, "wing.R", new(1.055f, 1.18f, 1.045f)) };
    private static readonly Shot[] Strafe = { new(1.625f, .50f, .16f, .50f, "wing.L", new(-1.055f, 1.18f, 1.045f)), new(1.875f, .50f, .16f, .50f, "wing.R", new(1.055f, 1.18f, 1.045f)) };
    private static readonly Shot[] Feedback = { new(1.200f, .65f, .20f, 1.10f, "hand.R", new(.450f, 1.050f, .292f)) };
    private static readonly Shot[] Immortal = { new(1.000f, .60f, .22f, .50f, "cannon.L", new(-1.18f, 2.20f, 1.505f), .7f), new(1.600f, .60f, .22f, .50f, "cannon.R", new(1.18f, 2.20f, 1.505f), .7f) };
    /// <summary>
    /// Overload alternates cannon.L and cannon.R, with Release stepping by .35.
    /// </summary>
    private static readonly Shot[] Overload = { new(1.800f, .60f, .22f, .40f, "cannon.L", new(-1.18f, 2.20f, 1.505f), .7f), new(2.150f, .60f, .22f, .40f, "cannon.R", new(1.18f, 2.20f, 1.505f), .7f), new(2.500f, .60f, .22f, .40f, "cannon.L", new(-1.18f, 2.20f, 1.505f), .7f), new(2.850f, .60f, .22f, .40f, "cannon.R", new(1.18f, 2.20f, 1.505f), .7f) };
    private static readonly Shot[] Core = { new(2.100f, .50f, .35f, 1.70f, "lens.core", new(0, 4.65f, 1.040f), 4.5f) };
    private static readonly Shot[] Sortie = { new(1.600f, .50f, .10f, 1.00f, "hull", new(0f, 1.12f, .36f)) };

    internal static Shot[] For(ConclaveAttack a) => a switch {
        ConclaveAttack.AuroraAdeptStrike => Adept, ConclaveAttack.NightStalkerBarrage => Stalker, ConclaveAttack.PhoenixDive => Phoenix, ConclaveAttack.SolsticeStrafe => Strafe,
        ConclaveAttack.FeedbackJudgment => Feedback, ConclaveAttack.ImmortalJudge => Immortal, ConclaveAttack.OverloadJudgment => Overload, ConclaveAttack.DivineCore => Core,
        ConclaveAttack.TwilightSortie => Sortie, _ => Empty
    };

    internal static Vector3 Projectile(Vector3 from, Vector3 to, float t, bool arc)
    {
        // Clamping holds the projectile at an end when t is outside 0–1. With arc, a sine bump
        // adds 1.1 at t = .5, about .78 at t = .25, and nothing at either end.
        t = Mathf.Clamp01(t);
        return Vector3.Lerp(from, to, t) + Vector3.up * (arc ? Mathf.Sin(t * Mathf.PI) * 1.1f : 0f);
    }

    internal static Vector3 Thermal(ZDO z, float age, int side)
    {
        // along sweeps from -9 to 9 while age goes from 1.9 to 4.3 and is clamped outside that
        // span; for example, age 3.1 gives 0.
        float along = Mathf.Lerp(-9f, 9f, Mathf.InverseLerp(1.9f, 4.3f, age));
        // Missing keys fall back to the origin and to forward.
        Vector3 target = z.GetVec3("mellarel.beyond.conclave.target", Vector3.zero), direction = z.GetVec3("mellarel.beyond.conclave.direction", Vector3.forward);
        // The offset runs along a 45° diagonal in the direction's frame (.7071068 is 1/√2) and is
        // lifted .08. side flips the forward component, so +1 and -1 give the two mirrored
        // diagonals.
        return target + Quaternion.LookRotation(direction) * new Vector3(along * .7071068f, .08f, along * .7071068f * side);
    }
}
