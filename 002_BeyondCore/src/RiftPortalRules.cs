/*
 * Decides whether a portal entrance is allowed, and inside Beyond also requires it to be
 * horizontally apart from the exit.
 */
namespace Beyond.Core
{
    public static class RiftPortalRules
    {
        public const float MinimumExitSeparation = 3.0f;

        public static bool AllowedEntrance(
            bool insideBeyond,
            PortalAnchor entrance,
            PortalAnchor exit)
        {
            if (!entrance.Valid) { return false; }
            if (!insideBeyond) { return true; }
            if (!exit.Valid) { return false; }
            double x = (double)entrance.X - exit.X;
            double z = (double)entrance.Z - exit.Z;
            // Squared x/z distance compared with 9.0, which is MinimumExitSeparation squared;
            // height is ignored.
            return x * x + z * z >= 9.0;
        }
    }
}
