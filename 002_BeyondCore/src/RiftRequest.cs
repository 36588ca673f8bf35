/*
 * Holds the checked inputs of one rift run and the plain room and link records of a rift plan.
 * RiftRequest's constructor rejects conflicting rule values before storing anything. It stores the
 * Atlas as adjusted for the rank rather than as given. RiftRoom can write its fields to a binary
 * writer.
 */
using System;
using System.IO;

namespace Beyond.Core;

public sealed class RiftRequest
{
	public RiftRequest(uint layoutSeed, int rank, AtlasSnapshot atlas, int rewardRule=0, int balanceRule=0, int entryRule=0, int rosterRule=0, int sharedRewardRule=0, int earlyLootRule=0, int questPreview=0, int combatRule=0, EmpoweredRiftSnapshot empowered=null, int itemLevelRule=0, int tabletDropRule=0)
	{
		// Without an Empowered snapshot the rank must be a valid tier; with one it need only be
		// supported. Rank 0 also requires a nonzero reward rule.
		if(!(empowered==null ? RiftTierProfile.IsValidTier(rank) : RiftTierProfile.IsSupportedTier(rank)) || (rank==0 && rewardRule==0)) throw new ArgumentOutOfRangeException(nameof(rank));
		// Reward rules 2 and 3 need rank 10 and an Empowered snapshot, and rule 3 is used exactly
		// when that snapshot is uber.
		if(rewardRule<0 || rewardRule>4 || ((rewardRule==2 || rewardRule==3) && (rank!=10 || empowered==null || (rewardRule==3)!=EmpoweredTabletRules.IsUber(empowered)))) throw new ArgumentOutOfRangeException(nameof(rewardRule));
		if(!BalanceEconomyRules.ValidRevision(balanceRule)) throw new ArgumentOutOfRangeException(nameof(balanceRule));
		// A nonzero entry rule needs balance rule 1.
		if(!EntryPriceRules.ValidRevision(entryRule) || (entryRule>0 && balanceRule!=1)) throw new ArgumentOutOfRangeException(nameof(entryRule));
		if(!RiftEncounterRosterRules.ValidRevision(rosterRule)) throw new ArgumentOutOfRangeException(nameof(rosterRule));
		if(!SharedClearRewards.ValidRevision(sharedRewardRule)) throw new ArgumentOutOfRangeException(nameof(sharedRewardRule));
		if(!RiftEarlyLootRules.ValidRule(rank,balanceRule,earlyLootRule)) throw new ArgumentOutOfRangeException(nameof(earlyLootRule));
		if(!RiftCombatRules.ValidRevision(combatRule)) throw new ArgumentOutOfRangeException(nameof(combatRule));
		if(!RiftItemLevelRules.ValidRevision(itemLevelRule)) throw new ArgumentOutOfRangeException(nameof(itemLevelRule));
		if(!EmpoweredTabletDropRules.ValidRevision(tabletDropRule)) throw new ArgumentOutOfRangeException(nameof(tabletDropRule));
		// An Empowered rift must match its tablet tier and carry no quest preview.
		if(empowered!=null && (!EmpoweredTabletTierRules.MatchesTier(empowered,rank) || questPreview!=0)) throw new ArgumentException("An Empowered Rift must match its frozen Tablet tier and contain no quest metadata.",nameof(empowered));
		// A quest preview from 1 to 3 needs seed 0, rank 1, a non-legacy atlas with nothing spent
		// or focused, and every other rule at 0.
		if(questPreview<0 || questPreview>3 || (questPreview>0 && (layoutSeed!=0 || rank!=1 || atlas==null || atlas.IsLegacy || atlas.Spent!=0 || atlas.Focus!=0 || rewardRule!=0 || balanceRule!=0 || entryRule!=0 || rosterRule!=0 || sharedRewardRule!=0 || earlyLootRule!=0 || combatRule!=0 || itemLevelRule!=0 || tabletDropRule!=0))) throw new ArgumentOutOfRangeException(nameof(questPreview),"Quest previews have no combat, Atlas or economy rules.");
		LayoutSeed=layoutSeed;Rank=rank;RewardRule=rewardRule;BalanceRule=balanceRule;EntryRule=entryRule;
		RosterRule=rosterRule; SharedRewardRule=sharedRewardRule; EarlyLootRule=earlyLootRule;
		QuestPreview=questPreview; CombatRule=combatRule;
		ItemLevelRule=itemLevelRule; TabletDropRule=tabletDropRule; Empowered=empowered;
		// Assigned last, from the result of ApplyAtlas.
		Atlas=RiftTierProfile.ApplyAtlas(rank,atlas);
	}
	public uint LayoutSeed{get;}
	public int Rank{get;}
	public int RewardRule{get;}
	public int BalanceRule{get;}
	public int EntryRule{get;}
	public int RosterRule{get;}
	public int SharedRewardRule{get;}
	public int EarlyLootRule{get;}
	public int QuestPreview{get;}
	public int CombatRule{get;}
	public int ItemLevelRule{get;}
	public int TabletDropRule{get;}
	public EmpoweredRiftSnapshot Empowered{get;}
	public AtlasSnapshot Atlas{get;}
}

public readonly struct RiftRoom
{
	public RiftRoom(int index,int x,int z,string prefab,int quarterTurns,RiftRoomRole role){Index=index;X=x;Z=z;Prefab=prefab;QuarterTurns=quarterTurns;Role=role;}
	public int Index{get;}public int X{get;}public int Z{get;}public string Prefab{get;}
	public int QuarterTurns{get;}public RiftRoomRole Role{get;}
	public bool IsConclave => Role==RiftRoomRole.Depth1Conclave || Role==RiftRoomRole.Depth2Conclave;
	/// <summary>
	/// Claimed rooms count as named but not as required.
	/// </summary>
	public bool IsNamed => Role is RiftRoomRole.Claimed or RiftRoomRole.Objective or RiftRoomRole.Guardian or RiftRoomRole.ConclaveNamed;
	public bool IsRequired => Role is RiftRoomRole.Objective or RiftRoomRole.Guardian or RiftRoomRole.ConclaveNamed;
	/// <summary>
	/// Writes fields in a fixed order, with Role as an int; any reader must follow that order.
	/// </summary>
	internal void Write(BinaryWriter writer){writer.Write(Index);writer.Write(X);writer.Write(Z);writer.Write(Prefab);writer.Write(QuarterTurns);writer.Write((int)Role);}
}

public readonly struct RiftLink
{
	public RiftLink(int a,int b){A=a;B=b;}
	public int A{get;}public int B{get;}
}
