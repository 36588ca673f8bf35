/*
 * Bounds minimap preparation per frame by capping each slice and yielding once about 3 ms have
 * passed.
 */
using System;

namespace Beyond.Core;

public static class MinimapPreparationRules
{
    public const double TargetMilliseconds = 3.0;
    public const int ClockCheckSamples = 128;
    public const int MaximumSamplesPerFrame = 65536;

    public static bool SupportedSize(int size, float pixelSize) =>
        size is > 0 and <= 4096 && float.IsFinite(pixelSize) && pixelSize > 0;

    public static int EndOfSlice(int completed, int total)
    {
        if (completed < 0 || total < completed)
            throw new ArgumentOutOfRangeException(nameof(completed));
        return completed + Math.Min(total - completed, MaximumSamplesPerFrame);
    }

    /// <summary>
    /// Yields only on multiples of 128 samples, once 3 ms have elapsed.
    /// </summary>
    public static bool TimeToYield(int sampled, double elapsedMilliseconds) =>
        sampled > 0 && sampled % ClockCheckSamples == 0 && elapsedMilliseconds >= TargetMilliseconds;

    /// <summary>
    /// Centres pixels around zero: size 4 with pixelSize 2 gives -3, -1, 1 and 3 for pixels 0 to 3.
    /// </summary>
    public static float Coordinate(int pixel, int size, float pixelSize) =>
        (pixel - size / 2) * pixelSize + pixelSize / 2;
}
