/*
 * Holds the fixed Rift Sigil table and the check that decides whether a sigil may be used. Each
 * entry ties a sigil id to an essence id, a boss tier and a corrupted flag. TryFind resolves an id
 * to its entry, and Allows then tests that entry against the caller's run state.
 */
using System.Collections.Generic;

namespace Beyond.Core
{
    /// <summary>Pure, data-only Rift Sigil definitions and frozen eligibility policy.</summary>
    public static class RiftSigilRules
    {
        public readonly struct Definition
        {
            public readonly string Id;
            public readonly string Essence;
            public readonly int BossTier;
            public readonly bool Corrupted;
            /// <summary>
            /// Corrupted sigils carry half the weight of the others: 35 against 70.
            /// </summary>
            public float Weight => Corrupted ? 35f : 70f;
            public Definition(string id,string essence,int bossTier=0,bool corrupted=false){Id=id;Essence=essence;BossTier=bossTier;Corrupted=corrupted;}
        }

        public static IReadOnlyList<Definition> All { get; } = System.Array.AsReadOnly(new[]
        {
            new Definition("PT_SigilOfFire","PT_EssenceOfFire"),
            new Definition("PT_SigilOfFrost","PT_EssenceOfFrost"),
            new Definition("PT_SigilOfLightning","PT_EssenceOfLightning"),
            new Definition("PT_SigilOfPoison","PT_EssenceOfPoison"),
            new Definition("PT_SigilFirstStorm","PT_EssenceOfEikthyr",1),
            new Definition("PT_SigilAncientRoots","PT_EssenceOfTheElder",2),
            new Definition("PT_SigilGraveMire","PT_EssenceOfBonemass",3),
            new Definition("PT_SigilFrostWing","PT_EssenceOfModer",4),
            new Definition("PT_SigilAshenCrown","PT_EssenceOfYagluth",5),
            new Definition("PT_SigilMistHive","PT_EssenceOfTheQueen",6),
            new Definition("PT_SigilLastFlame","PT_EssenceOfFader",7),
            new Definition("PT_SigilBrokenChains","PT_EssenceOfKall",8),
            new Definition("PT_SigilFirstOath","PT_EssenceOfRungard",8),
            new Definition("PT_SigilOathDevourer","PT_EssenceOfMorgrim",8,true),
            new Definition("PT_SigilCrimsonBrood","PT_EssenceOfTheMistMother",8,true),
        });

        /// <summary>
        /// The authorized tier must reach the sigil's boss tier and stay at most 8. Tier-0 rifts
        /// accept only boss tiers up to 5. Corrupted sigils also need a positive rift tier and an
        /// active death proof. For example, PT_SigilFrostWing (tier 4) is refused when
        /// authorizedBossTier is 3.
        /// </summary>
        public static bool Allows(Definition sigil,bool named,bool cheated,int riftTier,int authorizedBossTier,bool activeDeathProof)=>
            named&&!cheated&&!string.IsNullOrEmpty(sigil.Id)&&RiftTierProfile.IsSupportedTier(riftTier)&&
            authorizedBossTier>=sigil.BossTier&&authorizedBossTier<=8&&
            (riftTier!=0||sigil.BossTier<=5)&&(!sigil.Corrupted||riftTier>0&&activeDeathProof);

        public static bool TryFind(string id,out Definition definition)
        {
            // Linear scan using ordinal string equality, so the first match wins.
            foreach(Definition candidate in All) if(candidate.Id==id){definition=candidate;return true;}
            // The default definition has a null Id, so Allows rejects it if it is passed on
            // anyway.
            definition=default;return false;
        }
    }
}
