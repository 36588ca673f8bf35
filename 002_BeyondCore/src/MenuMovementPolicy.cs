/*
 * Allows movement only when the menu solely owns input, no other UI is open and the player is
 * ready.
 */
namespace Beyond.Core;

public static class MenuMovementPolicy
{
    public static bool Allow(bool menuOwnsInput, bool soleInputRequest, bool otherUi,
        bool playerReady) => menuOwnsInput && soleInputRequest && !otherUi && playerReady;
}
