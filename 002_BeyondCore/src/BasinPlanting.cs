/*
 * Collects tests on position and height that decide where basin snow and trees may go, including
 * root and crown checks for a tree of a given length.
 */
using System;

namespace Beyond.Core;

/// <summary>Placement rules for trees and snow in the basin.</summary>
public static class BasinPlanting
{
    /// <summary>
    /// Height 70 caps both the snow shoulder band and distant trees.
    /// </summary>
    public const float Treeline = 70;

    public static bool SnowShoulder(float x, float z, float height) =>
        x is > -110 and < 115 && z is > 10 and < 170 &&
        height is > 12 and < Treeline;

    public static bool SnowAt(float x, float z, float height) =>
        FracturedBasinLayout.FamilyAtHeight(x, z, height) == 4 || (z > 65 && height > 54);

    public static bool LakeForest(float x, float z, float height)
    {
        if (height is < -1.2f or > 55) return false;
        // && binds before ||, so these are two separate boxes, and both lie inside the height
        // window checked above.
        return
            x is > 46 and < 146 && z is > -96 and < 65 ||
            x is > -55 and < 78 && z is > -98 and < -54;
    }

    /// <summary>
    /// The radius is 3.5 percent of length, clamped to .45–1.1: length 20 gives .7, and the cap is
    /// reached at about 31.4.
    /// </summary>
    public static float RootRadius(float length) =>
        Math.Max(.45f, Math.Min(1.1f, length * .035f));

    /// <summary>
    /// The allowed root height spread grows with length: length 20 allows 1.3, and anything under
    /// about 13 allows .85.
    /// </summary>
    public static bool RootContact(float low, float high, float length) =>
        high - low <= Math.Max(.85f, length * .065f);

    /// <summary>
    /// True while the ground stays below the root height plus at least 3; for length 20 the margin
    /// is 6.4.
    /// </summary>
    public static bool CrownClear(float ground, float rootHeight, float length) =>
        ground < rootHeight + Math.Max(3, length * .32f);

    public static int HorizonFamily(float x, float z, float height)
    {
        // A fixed southern box below height 150 overrides the layout family to 5.
        if (x is > 10 and < 240 && z < -112 && z > -330 && height < 150) return 5;
        return FracturedBasinLayout.VisualFamily(x, z);
    }

    /// <summary>
    /// Outside the travel bounds and below the treeline, a distant tree is
    /// allowed only in families 0, 1 and 5, or in family 4 south of z 310.
    /// </summary>
    public static bool DistantTreeAllowed(float x, float z, float height)
    {
        // Points inside the travel bounds never get a distant tree.
        if (FracturedBasinLayout.InsideTravelBounds(x, height, z)) return false;
        int family = HorizonFamily(x, z, height);
        bool lowerWood = height < Treeline &&
            (family is 0 or 1 or 5 || (family == 4 && z < 310));
        return lowerWood;
    }
}
