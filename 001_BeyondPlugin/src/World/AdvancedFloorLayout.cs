/*
 * Gives fixed world positions for floors 4 to 6: where players enter, where the boss stands, the
 * shop gate, spawn anchors for guard groups, and each guard's spot. It also builds a ring-shaped
 * invisible wall mesh. Guard positions are built on top of the Group anchors.
 */
using System;
using Beyond.Core;
using UnityEngine;

namespace Beyond.Plugin.World;

internal static class AdvancedFloorLayout
{
    /// <summary>
    /// Floors other than 4, 5 and 6 throw here and in Boss.
    /// </summary>
    public static Vector3 Entry(int floor) => floor switch
    {
        4 => new Vector3(0, 2, -35),
        5 => new Vector3(0, 2, -36),
        6 => new Vector3(-20, 2, -77),
        _ => throw new ArgumentOutOfRangeException(nameof(floor))
    };

    public static Vector3 Boss(int floor) => floor switch
    {
        4 => new Vector3(12, 1.5f, 20),
        5 => new Vector3(0, 1.5f, 28),
        6 => new Vector3(18, 1.5f, 73),
        _ => throw new ArgumentOutOfRangeException(nameof(floor))
    };

    /// <summary>
    /// The shop gate is 1.5 lower and 9 back in z from the boss, so on floor 4 it sits at (12, 0,
    /// 11).
    /// </summary>
    public static Vector3 ShopGate(int floor) => Boss(floor) + new Vector3(0, -1.5f, -9);

    /// <summary>Compact geometry uses spawn anchors rather than large separate plateaus.</summary>
    public static Vector3 Group(int floor, int group)
    {
        // Floor 4 puts every group at the origin, because Guard places its guards on a ring
        // instead.
        if (floor == 4)
        {
            return Vector3.zero;
        }
        // Any floor other than 4 or 5 uses the second table, and any group from 2 upward uses the
        // last entry, so this never throws.
        return floor == 5
            ? group switch { 0 => new Vector3(-22, 0, -12), 1 => new Vector3(22, 0, 0), _ => new Vector3(0, 0, 24) }
            : group switch { 0 => new Vector3(-18, 0, -48), 1 => new Vector3(18, 0, -2), _ => new Vector3(-18, 0, 43) };
    }

    public static Vector3 Guard(int floor, int index, int groupSize)
    {
        // A groupSize of zero throws DivideByZeroException here.
        int group = index / groupSize, local = index % groupSize;
        if (floor == 4)
        {
            // Each next guard turns 137.5 degrees and each group shifts 41 degrees, while the
            // radius cycles through 15, 17 and 19.
            float angle = (local * 137.5f + group * 41f) * Mathf.Deg2Rad;
            float radius = 15f + local % 3 * 2f;
            return new Vector3(Mathf.Sin(angle) * radius, 1.5f, Mathf.Cos(angle) * radius);
        }
        // Guards form a grid four wide, centred on the anchor. Floor 5 with groupSize 8 and index
        // 10 gives group 1, local 2, so (22,0,0) + (1.35, 1.5, -4.5).
        return Group(floor, group) + new Vector3((local % 4 - 1.5f) * 2.7f, 1.5f, (local / 4 - 1.5f) * 3f);
    }

    public static Mesh RoundBoundary()
    {
        const int sides = 64;
        var geometry = new CanyonLayout.Builder();
        // It makes 64 wall quads on a circle of radius 46, each running from y = -2 up to y = 38.
        for (int i = 0; i < sides; i++)
        {
            float a = i * Mathf.PI * 2f / sides, b = (i + 1) * Mathf.PI * 2f / sides;
            var a0 = new Vector3(Mathf.Sin(a) * 46f, -2f, Mathf.Cos(a) * 46f);
            var b0 = new Vector3(Mathf.Sin(b) * 46f, -2f, Mathf.Cos(b) * 46f);
            geometry.Quad(a0, a0 + Vector3.up * 40f, b0 + Vector3.up * 40f, b0, doubleSided: true);
        }
        return geometry.Build("Beyond compact floor invisible rim");
    }
}
