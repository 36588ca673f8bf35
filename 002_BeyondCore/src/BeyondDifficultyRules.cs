/*
 * Decides who may change the difficulty preset and maps each preset to health and damage
 * multipliers. CanChange and RequestOrigin judge the caller, and AcceptChange also requires the
 * same world and a preset value in 0..3. Capture stamps a creature's power with the chosen preset.
 */
using System;

namespace Beyond.Core;

public static class BeyondDifficultyRules
{
    public static bool CanChange(bool server, bool localHost, bool connectedPeer, bool nativeAdmin)
        => server && (localHost || connectedPeer && nativeAdmin);
    /// <summary>
    /// A local-host request must not arrive over the transport; any other request must arrive over
    /// it and match the current peer.
    /// </summary>
    public static bool RequestOrigin(bool localHost, bool incomingTransport, bool matchesCurrentPeer)
        => localHost ? !incomingTransport : incomingTransport && matchesCurrentPeer;
    public static bool AcceptChange(bool authorized, long requestedWorld, long currentWorld, int preset)
        => authorized && requestedWorld == currentWorld && Valid(preset);
    public static bool Valid(int value) => value is >= 0 and <= 3;
    public static float Health(BeyondDifficultyPreset preset) => preset switch
    {
        BeyondDifficultyPreset.Normal => 1,
        BeyondDifficultyPreset.Hard => 1.5f,
        BeyondDifficultyPreset.Hell => 2,
        BeyondDifficultyPreset.BEYOND => 3,
        _ => throw new ArgumentOutOfRangeException(nameof(preset)),
    };
    public static float Damage(BeyondDifficultyPreset preset) => preset switch
    {
        BeyondDifficultyPreset.Normal => 1,
        BeyondDifficultyPreset.Hard => 1.25f,
        BeyondDifficultyPreset.Hell => 1.5f,
        BeyondDifficultyPreset.BEYOND => 2,
        _ => throw new ArgumentOutOfRangeException(nameof(preset)),
    };
    public static CreaturePower Capture(CreaturePower power, BeyondDifficultyPreset preset)
    {
        // Health throws for a preset outside its switch, so an unknown preset is rejected before
        // the copy is made.
        _ = Health(preset);
        return new(power.Health, power.Damage, power.NamedHealth, power.BalanceRule, preset);
    }
}
