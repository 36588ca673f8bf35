namespace Beyond.Core;

/// <summary>
/// When a client follows its saved Rift visit marker back to the recorded outdoor origin on its
/// own, without a live host session leading the return.
/// </summary>
public static class NativeMarkerReturnRules
{
    /// <summary>
    /// A return already under way is always followed. Otherwise only a player standing inside the
    /// Rift space is returned: when the host is unavailable, or when no visit phase is active.
    /// </summary>
    public static bool Requested(string phase, bool hostUnavailable, bool inside) =>
        phase == "return" || inside && (hostUnavailable || string.IsNullOrEmpty(phase));

    /// <summary>
    /// The marker must name this world and this character, the player must be the local, living
    /// player of that profile and not teleporting or in a cutscene, and the character must either
    /// have local authority or its server character checkpoint must be ready.
    /// </summary>
    public static bool CanContinue(long recordWorld, long recordCharacter, long world, long playerId, long profileId,
        bool localPlayer, bool alive, bool busy, bool localAuthority, bool ready) =>
        recordWorld != 0 && recordWorld == world && recordCharacter != 0 && recordCharacter == playerId &&
        playerId == profileId && localPlayer && alive && !busy && (localAuthority || ready);
}
