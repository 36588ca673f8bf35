/*
 * Prices Rift entry and floor rates across revisions 0 and 1, where revision 1 halves amounts.
 */
using System;
namespace Beyond.Core;

public static class EntryPriceRules
{
    public const int Revision=1,DefaultFloorRate=50,DefaultClearRate=100;
    public static bool ValidRevision(int revision)=>revision is 0 or Revision;
    /// <summary>
    /// Halves rounding up: 7 gives 3+1=4, and 6 gives 3.
    /// </summary>
    public static int Half(int coins){if(coins<0)throw new ArgumentOutOfRangeException(nameof(coins));return coins/2+coins%2;}
    public static int RiftCoins(int tier,int balanceRule,int entryRule){if(!ValidRevision(entryRule))throw new ArgumentOutOfRangeException(nameof(entryRule));var original=BalanceEconomyRules.EntryCoins(tier,balanceRule);return entryRule==0?original:Half(original);}
    /// <summary>
    /// Only a saved rate from before revision 1 is halved; new rates pass through unchanged.
    /// </summary>
    public static int MigrateFloorRate(int rate,bool saved,int revision){if(rate<1||revision<0)throw new ArgumentOutOfRangeException();return saved&&revision<Revision?Half(rate):rate;}
    /// <summary>
    /// Lowers the gross by the fee cut, floored at zero: gross 100 with a fee cut from 30 to 10
    /// gives 80.
    /// </summary>
    public static int ClearRate(int originalGross,int originalFee,int reducedFee){if(originalGross<0||originalFee<0||reducedFee<0||reducedFee>originalFee)throw new ArgumentOutOfRangeException();return Math.Max(0,originalGross-(originalFee-reducedFee));}
}
