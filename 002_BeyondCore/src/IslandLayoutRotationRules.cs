namespace Beyond.Core;

using System;

public static class IslandLayoutRotationRules
{
    /// <summary>Quantizes Euler angles to half degrees; pitch and roll both near zero collapse to a
    /// pure yaw.</summary>
    public static (float X, float Y, float Z) DiskEuler(float x, float y, float z)
    {
        if (!float.IsFinite(x) || !float.IsFinite(y) || !float.IsFinite(z) ||
            x is < 0 or > 360 || y is < 0 or > 360 || z is < 0 or > 360)
            throw new ArgumentOutOfRangeException(nameof(x));
        // Doubling then truncating keeps half degrees; e.g. 10.7 becomes 21, then 10.5.
        var quantized = ((uint)(x * 2), (uint)(y * 2), (uint)(z * 2));
        // Raw values 0, 1, 719 and 720 count as near zero, so angles under one degree from 0 or
        // 360 on both X and Z give pure yaw.
        return quantized.Item1 is > 1 and < 719 || quantized.Item3 is > 1 and < 719
            ? (quantized.Item1 * .5f, quantized.Item2 * .5f, quantized.Item3 * .5f) : (0, quantized.Item2 * .5f, 0);
    }
}
