/*
 * Computes the Coin bounty for a killed actor. BaseValue picks a base from role and Conclave kind.
 * Calculate scales it by tier and Atlas effects, and caps it at one million above tier 0.
 */
using System;

namespace Beyond.Core {
    /// <summary>Pure Coin bounty value calculation for a killed actor.
    /// Authoritative encounter, credited-death and idempotency checks happen elsewhere.</summary>
    public static class RiftBountyRules {
        public static int BaseValue(bool required,bool named,bool elite,ConclaveKind? kind) {
            // Tested first, so an Interceptor is worth 0 even when required.
            if(kind==ConclaveKind.Interceptor)return 0;
            // A required actor gets 1000 whatever its other flags.
            if(required)return 1000;
            if(kind==ConclaveKind.Immortal||kind==ConclaveKind.Archon)return 1200;
            if(kind==ConclaveKind.Colossus)return 1500;
            if(kind==ConclaveKind.Carrier)return 1800;
            // Example: a plain HighTemplar gets 80, a plain Conclave of another small kind gets
            // 40, and a named or elite one gets 400.
            if(kind!=null)return named||elite?400:kind==ConclaveKind.HighTemplar||kind==ConclaveKind.DarkTemplar?80:40;
            return named?400:elite?150:15;
        }

        public static int BaseValue(RiftEncounterActor actor) {
            if(actor==null)throw new ArgumentNullException(nameof(actor));
            return BaseValue(actor.Required,actor.Named,actor.Elite,actor.Creature.Conclave);
        }

        public static int Calculate(RiftEncounterActor actor,int tier,AtlasEffects effects,bool sideRoute=false,bool checkpoint=false) {
            if(!RiftTierProfile.IsSupportedTier(tier))throw new ArgumentOutOfRangeException(nameof(tier));
            if(effects==null)throw new ArgumentNullException(nameof(effects));
            // Tier 0 uses the profile multiplier only; Atlas effects and the cap do not apply.
            if(tier==0)return (int)Math.Round(BaseValue(actor)*RiftTierProfile.BountyMultiplier(tier)*actor.BountyFactor);
            double multiplier=
                (1+effects.Fraction(AtlasStat.Bounty))*
                (1+0.2*(tier-1))*
                actor.BountyFactor;
            if(actor.Elite)multiplier*=1+effects.Fraction(AtlasStat.EliteBounty);
            if(actor.Conclave)multiplier*=1+effects.Fraction(AtlasStat.ConclaveBounty);
            // The side-route bonus is skipped for checkpoint kills.
            if(sideRoute&&!checkpoint)multiplier*=1+effects.Fraction(AtlasStat.SideRouteBounty);
            // Example: an elite base of 150 at tier 5 with no effects and BountyFactor 1 gives 150
            // × 1.8 = 270.
            return (int)Math.Min(1000000.0,Math.Round(BaseValue(actor)*multiplier));
        }
    }
}
