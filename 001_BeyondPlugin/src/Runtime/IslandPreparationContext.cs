using Beyond.Core;
using Beyond.Plugin.Integration;

namespace Beyond.Plugin.Runtime
{
    /// <summary>Pure mutation authority for both stale cache repair and absence fallback.</summary>
    internal static class IslandPreparationContext
    {
        internal static bool Allows(bool captured, bool eligibleVisitor, long capturedWorld, int capturedEpoch, long currentWorld, int currentEpoch)
        {
            // Even sibling-only preparation requires an established first-Odin
            // world. Absence of a native record cannot discover a new world.
            if (currentWorld == 0 || !Pov6IslandIdentityRules.KnownEpoch(currentEpoch)) return false;
            // A captured record must match both world and epoch. Without one, only the
            // eligible-visitor flag decides.
            return captured
                ? capturedWorld == currentWorld && capturedEpoch == currentEpoch
                : eligibleVisitor;
        }
    }
}
