/*
 * Holds one character's payout after a clear; Coins is the fee return plus the survivor share, and
 * only the same assembly can construct it.
 */
namespace Beyond.Core;

public sealed class ClearRewardShare
{
    internal ClearRewardShare(string character, int feeReturn, int survivorShare)
    {
        Character = character;
        FeeReturn = feeReturn;
        SurvivorShare = survivorShare;
    }

    public string Character { get; }
    public int FeeReturn { get; }
    public int SurvivorShare { get; }
    public int Coins => FeeReturn + SurvivorShare;
}
