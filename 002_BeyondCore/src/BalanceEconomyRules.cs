/*
 * Prices tier entry, later boss rewards and the frozen checkpoint bounty under economy revision 0
 * or 1. Both reward plans go to ClearRewardPlan.CreateRestricted, differing only in the flag they
 * pass. Every entry point throws ArgumentOutOfRangeException on an unsupported tier, revision or
 * out-of-range amount.
 */
namespace Beyond.Core;
using System;
using System.Collections.Generic;
public static class BalanceEconomyRules{
 public const int Revision=1,JournalSchema=10;
 public static bool ValidRevision(int revision)=>revision is 0 or 1;
 /// <summary>Coins committed by the one shared public gate to enter a tier.</summary>
 public static int EntryCoins(int tier,int revision){if(!RiftTierProfile.IsSupportedTier(tier)||!ValidRevision(revision))throw new ArgumentOutOfRangeException();if(revision==0)return tier==0?500:2000;
  // Revision 1 adds a rounded hundred per ninth of a tier step. Tier 4 gives round(33.33)=33, so
  // 8300, and tier 10 gives 15000.
  return tier==0?2000:5000+(int)Math.Round((tier-1)*100d/9,MidpointRounding.AwayFromZero)*100;
 }
 /// <summary>
 /// A non-zero entry rule doubles the paid fee, with overflow checked. The base is 500 at tier 0
 /// and otherwise fee/5 in integer division, scaled by 1+atlasBonus and capped at one million. A
 /// fee of 5000 under rule 1 with a 0.25 bonus gives 2500.
 /// </summary>
 public static int SubsequentBossCoins(int tier,int paidFee,double atlasBonus,int entryRule=0){if(!RiftTierProfile.IsSupportedTier(tier)||paidFee<0||paidFee>1000000||!EntryPriceRules.ValidRevision(entryRule)||double.IsNaN(atlasBonus)||double.IsInfinity(atlasBonus)||atlasBonus<0)throw new ArgumentOutOfRangeException();int fee=entryRule==0?paidFee:checked(paidFee*2);return(int)Math.Min(1000000,Math.Round((tier==0?500:fee/5)*(1+atlasBonus)));}
 /// <summary>
 /// Only ordinals ending in 9 are accepted. Accrued coins survive only under revision 1 at ordinal
 /// 9, and every later checkpoint returns 0.
 /// </summary>
 public static int BountyAfterFreeze(int revision,long checkpointOrdinal,int accrued){if(!ValidRevision(revision)||checkpointOrdinal<9||checkpointOrdinal%10!=9||accrued<0||accrued>1000000)throw new ArgumentOutOfRangeException();return revision<=0||checkpointOrdinal!=9?0:accrued;}
 public static ClearRewardPlan Numbered(int gross,int actualFee,string opener,IEnumerable<string> survivors)=>ClearRewardPlan.CreateRestricted(gross,actualFee,opener,survivors,true);
 public static ClearRewardPlan Checkpoint(int pool,int fee,string opener,IEnumerable<string> survivors)=>ClearRewardPlan.CreateRestricted(pool,fee,opener,survivors,false);
}
