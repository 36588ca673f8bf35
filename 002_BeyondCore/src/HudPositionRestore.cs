/*
 * Returns the original value only while the coordinate still equals the applied one; any other
 * value is left in place.
 */
namespace Beyond.Core;

public static class HudPositionRestore
{
    public static float Coordinate(float current, float original, float applied) =>
        current == applied ? original : current;
}
