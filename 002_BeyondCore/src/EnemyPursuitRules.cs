/*
 * Gates picking up and keeping rift targets, comparing squared distances with squared ranges;
 * negative or infinite inputs are refused.
 */
namespace Beyond.Core;
public static class EnemyPursuitRules
{
    public const float Multiplier=10f; public const float RiftAcquisitionRange=22f;
    public static bool CanAcquireRiftTarget(bool eligible,float distanceSquared,bool sensed)=>eligible&&sensed&&distanceSquared>=0f&&!float.IsInfinity(distanceSquared)&&distanceSquared<RiftAcquisitionRange*RiftAcquisitionRange;
    /// <summary>
    /// Keeps a target up to Multiplier times the acquisition range, so a range of 22 holds to 220.
    /// </summary>
    public static bool Retain(bool eligible,float distanceSquared,float acquisitionRange)=>eligible&&distanceSquared>=0f&&acquisitionRange>0f&&!float.IsInfinity(distanceSquared)&&!float.IsInfinity(acquisitionRange)&&distanceSquared<acquisitionRange*acquisitionRange*Multiplier*Multiplier;
}
