/*
 * Fixed layout data for a camp around a fire point. Seat spaces six seats on a circle of radius
 * 2.1 around the fire. Moves lists prefabs, each with two coordinate pairs.
 */
namespace Beyond.Core;

using System;
using System.Collections.Generic;

public static class GamblerCampPlan
{
    public const float FireX = -2.95f, FireZ = 3, SeatRadius = 2.1f;
    public const int SeatCount = 6;
    public static (float X, float Z) Seat(int index)
    {
        if (index is < 0 or >= SeatCount) throw new ArgumentOutOfRangeException(nameof(index));
        // Seats start at 135 degrees and advance by 54, with sine driving X and cosine driving Z.
        // For index 0, sin 135° ≈ 0.707, so X ≈ -2.95 + 1.48 = -1.47 and Z ≈ 3 - 1.48 = 1.52.
        var angle = (135 + (index * 54)) * Math.PI / 180;
        return (FireX + ((float)Math.Sin(angle) * SeatRadius), FireZ + ((float)Math.Cos(angle) * SeatRadius));
    }
    public static IReadOnlyList<(string Prefab, float X, float Z, float CX, float CZ)> Moves { get; } = Array.AsReadOnly(new[]
    {
        ("!Vendor_BlackForest/fi_vil_container_barrel_small", -2.55f, .05f, -3.7f, -2.6f),
        ("!Vendor_BlackForest/fi_vil_container_barrel_small", -2.5f, 0, -3.65f, -2.65f),
        ("!Vendor_BlackForest/fi_vil_container_basket01_grain_lid", -2.15f, .85f, -3.5f, -1.5f),
        ("!Vendor_BlackForest/fi_vil_container_crate_small", -2.95f, 1.25f, -4.3f, -1.1f),
        ("!Vendor_BlackForest/fi_vil_container_crate_small", -1.95f, 3.5f, -3.5f, -3.5f),
        ("Rock_4", -4.15f, 2.45f, -5.2f, -3.6f)
    });
}
