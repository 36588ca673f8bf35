/*
 * Decides which Bosses and heavy Conclave escorts may appear at a Rift tier, and scales Boss
 * Health. Minimums maps creature ids to tier floors. AllowsMember and Allows check members and
 * packs against those floors, and tier 0 goes to RiftTierProfile's early rules. Profile checks a
 * member with AllowsMember before changing it, so an ineligible Boss raises an exception instead
 * of being returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Beyond.Core {
    /// <summary>Boss/heavy tier eligibility and Health scaling.</summary>
    public static class RiftBossTierRules {
        public const string Revision="rift-boss-tiers-3-five-early-guardian-champions";
        private static readonly IReadOnlyDictionary<string,int> Minimums=new Dictionary<string,int>(StringComparer.Ordinal){["native_eikthyr"]=1,["native_elder"]=1,["native_bonemass"]=3,["native_moder"]=4,["native_yagluth"]=5,["native_queen"]=6,["native_fader"]=7,["native_kall"]=8,["guardian_white_maw"]=8,["guardian_rungard"]=8,["guardian_mother"]=8,["guardian_morgrim"]=9,["named_sentinel"]=1,["named_oracle"]=1,["troll"]=1,["native_abomination"]=1,["native_stone_golem"]=1,["native_fuling_brute"]=1,["native_morgen"]=1,["conclave_immortal"]=1,["conclave_archon"]=6,["conclave_colossus"]=8,["conclave_carrier"]=8};

        public static bool HasBossRule(string creatureId) { return Minimums.ContainsKey(creatureId); }
        /// <summary>
        /// Unknown ids get floor 1. As Bosses they are still refused, because HasBossRule is false
        /// for them.
        /// </summary>
        public static int MinimumTier(string creatureId) { return Minimums.TryGetValue(creatureId,out int value)?value:1; }
        /// <summary>Minimum non-zero tier for the heavy Kind's Roster root.</summary>
        public static int HeavyMinimumTier(ConclaveKind kind){ return MinimumTier("conclave_"+ConclaveRoster.For(kind).Id); }
        /// <summary>Tier 0 defers to the early-tier profile.</summary>
        public static bool AllowsMember(RiftEncounterPackMember member,int tier) {
            if(tier==0)return RiftTierProfile.AllowsEarlyMember(member);
            // Tier 0 is handled above, so negative or unsupported tiers are refused here.
            if(tier<1||!RiftTierProfile.IsSupportedTier(tier)||(member.Role==RiftEncounterMemberRole.Boss&&!HasBossRule(member.CreatureId)))return false;
            // Bosses and heavy Conclave escorts must reach their tier floor.
            return (member.Role!=RiftEncounterMemberRole.Boss&&member.CreatureId!="conclave_archon"&&member.CreatureId!="conclave_colossus"&&member.CreatureId!="conclave_carrier")||tier>=MinimumTier(member.CreatureId);
        }
        /// <summary>Tier 0 defers to the early-tier profile; otherwise every member of the pack must be allowed.</summary>
        public static bool Allows(RiftEncounterPackTemplate pack,int tier) {
            if(tier==0)return RiftTierProfile.AllowsEarlyPack(pack);
            return tier>=1&&RiftTierProfile.IsSupportedTier(tier)&&pack.Formation.All(member=>AllowsMember(member,tier));
        }
        public static float HealthMultiplier(string creatureId,int tier) {
            if(!RiftTierProfile.IsSupportedTier(tier))throw new ArgumentOutOfRangeException(nameof(tier));
            // Moder's floor is 4, so it keeps factor 1 at tiers 4 to 7 and doubles from tier 8.
            return tier>=8&&(creatureId=="native_kall"||creatureId=="native_moder")?2f:1f;
        }
        /// <summary>Applies the tier Health scaling to a native member. Only Bosses are altered; other members return unchanged.</summary>
        public static RiftEncounterPackMember Profile(RiftEncounterPackMember member,int tier) {
            if(!RiftTierProfile.IsSupportedTier(tier))throw new ArgumentOutOfRangeException(nameof(tier));
            if(!AllowsMember(member,tier))throw new InvalidOperationException("Boss or heavy escort is not eligible for this Rift tier.");
            if(tier==0)return RiftTierProfile.EarlyMember(member);
            if(member.Role!=RiftEncounterMemberRole.Boss)return member;
            if(tier<MinimumTier(member.CreatureId))throw new InvalidOperationException("Boss is not eligible for this Rift tier.");
            float factor=HealthMultiplier(member.CreatureId,tier);
            // Factor 1 returns the same member. Otherwise only HealthFactor changes; for example,
            // 1.5 becomes 3.0.
            return factor==1f?member:new RiftEncounterPackMember(member.CreatureId,member.Role,member.NativeLevel,member.ModifierCount,member.HealthFactor*factor,member.DamageFactor);
        }
    }
}
