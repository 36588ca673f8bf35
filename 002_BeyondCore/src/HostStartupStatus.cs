/*
 * A versioned host startup record that a client checks against its current world before showing a
 * stage message. The stage is stored as an int, so Valid bounds it to the declared range before
 * Message turns it into text. The alias names share values with the main stages, so both read the
 * same.
 */
namespace Beyond.Core;

public enum HostStartupStage
{
    /// <summary>
    /// Preparing has no case of its own in Message and falls through to the generic initializing
    /// text.
    /// </summary>
    Preparing,
    WaitingForSpawn,
    LoadingTerrain,
    FindingEntrance,
    WaitingForObjects,
    BuildingSupport,
    Recovering,
    Ready,
    PlayerLoading,
    ContentBlocked,
    InitializationBlocked,
    RequestRejected,
    // Other names the plug-in's host start uses for the stages above (same values, so Valid and
    // Message read them as those stages).
    WaitingForWorld = WaitingForSpawn,
    Locating = WaitingForSpawn,
    WaitingTerrain = LoadingTerrain,
    NoSpace = FindingEntrance,
    WaitingNative = WaitingForObjects,
    PlacingWorld = BuildingSupport,
    EnemyRecovery = Recovering,
    WaitingPlayer = PlayerLoading,
    Native = InitializationBlocked,
    Rejected = RequestRejected
}

public sealed class HostStartupStatus
{
    /// <summary>
    /// Valid accepts only version 1 records.
    /// </summary>
    public int version = 1;
    public long world;
    public long sequence;
    public int stage;

    /// <summary>
    /// A record passes only for the same non-zero world, a positive sequence, and a stage from
    /// Preparing through RequestRejected (0 to 11).
    /// </summary>
    public bool Valid(long currentWorld) =>
        version == 1 && world != 0 && world == currentWorld && sequence > 0 &&
        stage >= 0 && stage <= (int)HostStartupStage.RequestRejected;

    /// <summary>
    /// Message does not call Valid itself. An out-of-range stage shows the generic text, and an
    /// alias such as WaitingForWorld shows the spawn message.
    /// </summary>
    public string Message =>
        (HostStartupStage)stage switch
        {
            HostStartupStage.WaitingForSpawn => "Beyond is waiting for the starting stones to load.",
            HostStartupStage.LoadingTerrain => "Beyond is preparing terrain near the starting stones.",
            HostStartupStage.FindingEntrance => "Beyond needs clear, dry ground near the starting stones.",
            HostStartupStage.WaitingForObjects => "Beyond is waiting for starting-area world objects. Check the host log.",
            HostStartupStage.BuildingSupport => "Beyond is preparing world support.",
            HostStartupStage.Recovering => "Beyond is safely recovering the previous session.",
            HostStartupStage.Ready => "Beyond is synchronizing your character.",
            HostStartupStage.PlayerLoading => "Beyond is waiting for your character to finish loading.",
            HostStartupStage.ContentBlocked => "Beyond content is unavailable on the server. Check the host log.",
            HostStartupStage.InitializationBlocked => "Beyond could not initialize on the server. Check the host log.",
            HostStartupStage.RequestRejected => "Beyond could not accept your request. Check the host log.",
            _ => "Beyond is initializing on the server."
        };
}
