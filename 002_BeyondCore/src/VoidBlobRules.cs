namespace Beyond.Core;

using System;

/// <summary>Ordered Cage telegraph constants.</summary>
public static class VoidBlobRules
{
    public const string Prefab = "Beyond_VoidBlob";
    public const float Scale = 0.5159053f;
    public const float Health = 400, SpiritDamage = 40, Radius = 3.2f;
    public const double Windup = .85, ReleaseGrace = .25, AttackInterval = 3.6;

    /// <summary>Timed release beginning 100 ms before guaranteed bolt preparation.</summary>
    public static bool CanResolve(double age, bool resolved, bool ownedBeforeRelease) =>
        !double.IsNaN(age) && !double.IsInfinity(age) && !resolved && ownedBeforeRelease &&
        age >= Windup && age <= Windup + ReleaseGrace;

    /// <summary>Sibling-only summons cycle through the blob and the two ordinary Cage forms.</summary>
    public static string SummonPrefab(int lifetimeIndex)
    {
        // Six slots cycle the blob, Stalker and Cantor twice.
        if (lifetimeIndex < 0 || lifetimeIndex >= 6)
            throw new ArgumentOutOfRangeException(nameof(lifetimeIndex));
        return lifetimeIndex % 3 == 0 ? Prefab :
            lifetimeIndex % 3 == 1 ? VoidCreatureRules.Prefab(VoidKind.Stalker) :
            VoidCreatureRules.Prefab(VoidKind.Cantor);
    }
}
