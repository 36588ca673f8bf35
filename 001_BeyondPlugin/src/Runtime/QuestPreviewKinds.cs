namespace Beyond.Plugin.Runtime;

/// <summary>
/// The three quest previews by number, as carried in packets and Rift requests.
/// </summary>
internal enum QuestPreview { Ambush = 1, Rescue = 2, Balrog = 3 }

/// <summary>
/// Rescue objective bits of a quest participant's progress: the guards are cleared (the cage can
/// be opened), then the participant joins the miner's escort.
/// </summary>
internal static class QuestObjective
{
    internal const int OpenCage = 1, EscortMiner = 2;
}
