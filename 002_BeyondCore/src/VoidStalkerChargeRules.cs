using System;

namespace Beyond.Core;

public static class VoidStalkerChargeRules
{
    public const float EngageRange = 9f;
    // The warning shown before a pounce's leap sets off.
    public const float WarningSeconds = .15f;

    public static bool CanEngage(float distance) => float.IsFinite(distance) && distance >= 0 && distance <= EngageRange;
    /// <summary>
    /// Accepts targets within 30 degrees of straight ahead; the cosine of that angle is about
    /// 0.866.
    /// </summary>
    public static bool FacingAllows(double planarDot) => double.IsFinite(planarDot) && planarDot >= Math.Cos(Math.PI / 6);

    // Movement is live from the start of the warning to the end of the pounce's
    // active window.
    public static bool MovementLive(float age) => float.IsFinite(age) && age >= 0 &&
        age <= WarningSeconds + VoidCreatureRules.Active(VoidAttack.Pounce);
}
