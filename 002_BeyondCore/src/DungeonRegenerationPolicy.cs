/*
 * True only for exactManaged floors 1 to 20 that are boss or flying floors.
 */
namespace Beyond.Core
{
    public static class DungeonRegenerationPolicy
    {
        public static bool Suppress(bool exactManaged, int floor, bool boss, bool flying)
        {
            return exactManaged && floor >= 1 && floor <= 20 && (boss || flying);
        }
    }
}
