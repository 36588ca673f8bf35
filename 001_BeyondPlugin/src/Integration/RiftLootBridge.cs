/*
 * Adjusts loot for named and elite creatures killed inside a Rift run. A kill event id leads to
 * the creature's ZDO, and TryProfile checks that ZDO against the run's plan before building a
 * Profile. Roll then filters and extends the reward list before items exist, and Materialized and
 * FinalizeClearItems change the spawned items afterwards. Early tiers only filter and stamp; later
 * tiers also add Poisson-counted jewels and uniques, northern brand drops, bonus rares and lucky
 * rerolls, with reward lists held to 384 entries. Four private LootDrops methods are bound by
 * reflection, and Validate checks them and the other reward sources before any of this runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using Beyond;
using Beyond.Core;
using Beyond.Plugin.World;
using PassiveTree;
using PassiveTree.Loot;
using UnityEngine;
using Random = System.Random;

namespace Beyond.Plugin.Integration
{
    static class RiftLootBridge
    {
        /// <summary>
        /// Each lookup throws from the static initializer if the method is missing, so the first
        /// touch of this class fails rather than a later Invoke.
        /// </summary>
        static readonly MethodInfo UniquePool = AccessTools.Method(typeof(LootDrops),"UniquePool",new[]{typeof(LootDrops.Context)}) ?? throw new MissingMethodException("PoV Rift UniquePool");
        static readonly MethodInfo GearPool = AccessTools.Method(typeof(LootDrops),"GearPool",new[]{typeof(Player)}) ?? throw new MissingMethodException("PoV Rift GearPool");
        static readonly MethodInfo JewelReward = AccessTools.Method(typeof(LootDrops),"JewelReward",new[]{typeof(LootDrops.Context),typeof(Random)}) ?? throw new MissingMethodException("PoV Rift JewelReward");
        static readonly MethodInfo Allows = AccessTools.Method(typeof(LootDrops),"TableAllows",new[]{typeof(LootDrops.Context),typeof(string)}) ?? throw new MissingMethodException("PoV Rift TableAllows");
        /// <summary>
        /// Unscaled time before which Warn stays silent; it is shared by every warning in the
        /// class.
        /// </summary>
        static float _nextWarning;
        /// <summary>
        /// The Invoke results below are cast straight to these return types, so a signature
        /// mismatch must be rejected here rather than surface as a cast failure during a kill.
        /// </summary>
        internal static void Validate()
        {
            RiftXpBridge.RequireReady(); LootCatalog.Ensure();
            if(UniquePool.ReturnType!=typeof(List<LootCatalog.EntryDef>)||GearPool.ReturnType!=typeof(List<GameObject>)||Allows.ReturnType!=typeof(bool)||JewelReward.ReturnType!=typeof(LootDrops.Reward))throw new InvalidOperationException("Unsupported PoV Rift reward signatures; no fee may be charged.");
            NativeBrandRewards.Validate();
            RiftSigilDrops.Validate();
            EmpoweredTabletRewards.Validate();
            if(Jewels.Bases.Count==0)throw new InvalidOperationException("PoV has no compatible base jewels for Rift rewards.");
            // A null ObjectDB also fails this check, so Validate throws if the item database has
            // not loaded yet.
            foreach(var b in Jewels.Bases)if(ObjectDB.instance?.GetItemPrefab(b.Id)?.GetComponent<ItemDrop>()==null)throw new InvalidOperationException("Required PoV Rift base jewel is unavailable: "+b.Id);
        }
        /// <summary>
        /// Snapshot of one killed actor: its run plan, the encounter list, its own actor entry and
        /// the run id, plus the tier and floor values derived from them.
        /// </summary>
        internal sealed class Profile
        {
            internal RiftPlan Plan; internal RiftEncounterPlan Encounters; internal RiftEncounterActor Actor; internal string Run="";
            internal bool Cheated;
            /// <summary>
            /// Tier 0 uses floor 10 for boss loot checks; every other tier uses the regular loot
            /// floor.
            /// </summary>
            internal AtlasEffects Effects=>Plan.Request.Atlas.Effects; internal int Tier=>Plan.Request.Rank; internal int LootFloor=>RiftTierProgression.LootFloor(Tier,Plan.Request.BalanceRule); internal int BossLootFloor=>Tier==0?10:LootFloor;
            internal bool Guardian=>Plan.Rooms[Actor.RoomIndex].Role==RiftRoomRole.Guardian;
            /// <summary>
            /// True only when no required actor with a higher slot also sits in a Guardian room;
            /// with required guardians in slots 2 and 5, only slot 5 is final.
            /// </summary>
            internal bool FinalGuardian{get{if(!Guardian)return false;foreach(var other in Encounters.Actors)if(other.Slot>Actor.Slot&&Plan.Rooms[other.RoomIndex].Role==RiftRoomRole.Guardian&&other.Required)return false;return true;}}
        }
        /// <summary>
        /// Every check must pass: the stored content hash, slot bounds, the slot matching its
        /// entry, the creature id and the prefab hash. Any mismatch yields no profile, and the
        /// caller then leaves the loot alone.
        /// </summary>
        internal static bool TryProfile(ZDO zdo,out Profile profile)
        {
            profile=null;
            if(!RiftCreatures.TryDefinition(zdo,out var definition)||BeyondPlugin.Instance?.RiftWalk==null||!BeyondPlugin.Instance.RiftWalk.TryActorLootPlan(zdo,out var plan,out var encounters)||encounters.ContentHash!=zdo.GetString("mellarel.beyond.rift.hash",""))return false;
            int slot=zdo.GetInt("mellarel.beyond.rift.actor",-1);
            if(slot<0||slot>=encounters.Actors.Count)return false;
            var actor=encounters.Actors[slot];
            if(actor.Slot!=slot||actor.Creature.Id!=definition.Id||zdo.GetPrefab()!=RiftCreatures.PrefabFor(actor.Creature).GetStableHashCode())return false;
            // Cheated is set only when the ZDO's cheated value is exactly 2.
            profile=new Profile{Plan=plan,Encounters=encounters,Actor=actor,Run=zdo.GetString("mellarel.beyond.rift.run",""),Cheated=zdo.GetInt(ZDOVars.s_cheated)==2};
            return true;
        }
        /// <summary>
        /// Only named or elite actors produce a profile here, so ordinary Rift creatures keep their
        /// native loot.
        /// </summary>
        internal static bool TryContext(LootDrops.Context context,out Profile profile)
        {
            profile=null;
            return TryKillActor(context,out var zdo)&&TryProfile(zdo!,out profile)&&(profile.Actor.Named||profile.Actor.Elite);
        }

        /// <summary>
        /// Expects "kill:&lt;owner&gt;:&lt;id&gt;"; for "kill:123:45" the second colon sits at
        /// index 8, so owner is "123" and id is "45". The id uses NumberStyles.None, so signs and
        /// whitespace are rejected.
        /// </summary>
        internal static bool TryKillActor(LootDrops.Context context,out ZDO zdo)
        {
            zdo=null;
            string value=context.EventId??"";
            if(!value.StartsWith("kill:",StringComparison.Ordinal))return false;
            int split=value.IndexOf(':',5);
            if(split<0||!long.TryParse(value.Substring(5,split-5),NumberStyles.Integer,CultureInfo.InvariantCulture,out long owner)||
                !uint.TryParse(value.Substring(split+1),NumberStyles.None,CultureInfo.InvariantCulture,out uint id))return false;
            zdo=ZDOMan.instance?.GetZDO(new ZDOID(owner,id));
            return zdo!=null;
        }
        /// <summary>
        /// Named actors loot as "boss" and others as "elite"; the biome and level come from the
        /// Rift loot floor rather than the world position.
        /// </summary>
        static LootDrops.Context Context(LootDrops.Context original,Profile profile)=>new()
        {
            Source=profile.Actor.Named?"boss":"elite",
            EventId=original.EventId,
            Creature=profile.Actor.LootAlias??profile.Actor.SourcePrefab,
            Biome=FloorCatalog.Biome(profile.LootFloor),
            Level=FloorCatalog.LootLevel(profile.LootFloor),Stars=original.Stars,Boss=profile.Actor.Named,
            Quantity=original.Quantity,Rarity=original.Rarity,Gate=original.Gate,Pos=original.Pos,
            Corrupted=original.Corrupted,NoGear=original.NoGear,
            // Any unique roll is a separate standalone drop; do not reenter PoV's unique/Monolith finalizer with this context.
            Monolith=false
        };
        /// <summary>
        /// Pattern matching on true makes a null or non-bool result count as not permitted.
        /// </summary>
        static bool Permitted(LootDrops.Context context,string id)=>Allows.Invoke(null,new object[]{context,id}) is true;
        /// <summary>
        /// Works on the native reward list in place. The order is: filter, add jewels, add or
        /// replace uniques, add the northern drop, filter again, add runes, and then run the
        /// fresh-sigil filter a second time so that added rewards are covered too.
        /// </summary>
        internal static void Roll(LootDrops.Context original,List<LootDrops.Reward> rewards,Random rng,Profile profile)
        {
            var context=Context(original,profile);
            RiftSigilDrops.FilterFresh(original,rewards,profile);
            // Native rewards above the boss loot floor are dropped before anything is added.
            rewards.RemoveAll(r=>r?.Prefab!=null&&!BossLootProgression.Allows(context,r.Prefab.name,profile.BossLootFloor));
            // Early tiers keep only native rewards that the early rule accepts and add nothing.
            if(RiftTierProfile.IsEarly(profile.Tier))
            {
                rewards.RemoveAll(r=>r?.Prefab==null||!RiftEarlyLootRules.AllowsNativeReward(profile.Tier,profile.Plan.Request.BalanceRule,profile.Plan.Request.EarlyLootRule,
                    r.Prefab.name,r.Gear,r.Jewel,r.Unique));
                return;
            }
            rewards.RemoveAll(r=>r?.Prefab==null||!AllowedReward(r)||r.Prefab.name=="PT_Jewel_WombOfCorruption");
            // Cheated kills and disabled loot return the filtered list with no additions.
            if(profile.Cheated||LootSystem.Disabled)return;
            // Index loops below stop at this count, so they only ever touch native survivors and
            // never entries added here.
            int before=rewards.Count;
            if(LootSystem.Allows(LootSystem.Group.Jewel,context.Source)&&LootCatalog.Sources.TryGetValue(context.Source,out var jsource))
            {
                // For example, Gear 6, Currency 3 and Jewel 1 give a share of 0.1; the floor of
                // .0001 avoids dividing by zero when all three are 0.
                double jewelShare=jsource.Jewel/Math.Max(.0001f,jsource.Gear+jsource.Currency+jsource.Jewel);
                // One is subtracted so that only the extra beyond the native rate is rolled: a
                // multiplier of 1.5 with fractions 0.2 and 0.1 gives 1.5*1.3-1 = 0.95, and a
                // multiplier of 1 with no atlas bonus gives 0.
                double jewelBonus=RiftLootProgression.GemOpportunityMultiplier(profile.Tier)*
                    (1+profile.Effects.Fraction(AtlasStat.PassivePointItemChance)+
                        profile.Effects.Fraction(AtlasStat.SkillPointItemChance))-1;
                double chance=jsource.Lambda*Math.Max(0,context.Quantity)*jewelShare*
                    Math.Max(0,LootSystem.GemMultiplier)*jewelBonus;
                // A zero or negative chance yields no additions, and the count never exceeds 8.
                int additions=Poisson(chance,rng,8);
                for(int i=0;i<additions&&rewards.Count<384;i++)
                {
                    // Results that are not a Reward or have no prefab are skipped without counting
                    // as a retry.
                    if(JewelReward.Invoke(null,new object[]{context,rng}) is LootDrops.Reward reward&&reward.Prefab!=null)rewards.Add(reward);
                }
            }
            if(LootSystem.Allows(LootSystem.Group.Unique,context.Source)&&!context.NoGear)
            {
                // Bosses draw from the full Rift unique pool and skip the table permission in
                // PickUnique; elites use the native pool and keep the permission check.
                bool whole=profile.Actor.Named;
                var uniquePool=whole?RiftUniquePools.All(context):(List<LootCatalog.EntryDef>)UniquePool.Invoke(null,new object[]{context});
                uniquePool=uniquePool.FindAll(entry=>entry.Id!="PT_Jewel_WombOfCorruption"&&
                    BossLootProgression.Allows(context,entry.Id,profile.BossLootFloor));
                if(whole)
                {
                    // Native uniques on bosses are swapped for a Rift pool pick, and the original
                    // stays when the pick returns null.
                    for(int i=0;i<before;i++)
                        if(rewards[i].Unique)rewards[i]=PickUnique(context,uniquePool,rng,true)??rewards[i];
                }
                if(LootCatalog.Sources.TryGetValue(context.Source,out var source))
                {
                // Reconstruct PoV's source lambda, then apply only the later native Unique-table arithmetic.
                double gearShare=source.Gear/Math.Max(.0001f,source.Gear+source.Currency+source.Jewel);
                // Same minus-one form as the jewel bonus, but it also includes the tablet
                // multiplier for unique drop chance.
                double bonus=RiftLootProgression.UniqueOpportunityMultiplier(profile.Tier)*
                    (1+profile.Effects.Fraction(AtlasStat.PassivePointItemChance))*
                    EmpoweredTabletRewards.Multiplier(profile.Plan,EmpoweredTabletStat.UniqueDropChance)-1;
                double opportunity=source.Lambda*Math.Max(0,context.Quantity)*gearShare*LootCatalog.UniqueChance*(1+LootRoller.Curve(context.Rarity))*bonus;
                int extra=Poisson(opportunity,rng,8);
                for(int i=0;i<extra;i++)AddUnique(context,uniquePool,rewards,rng,whole);
                }
                // Any positive InfluenceExaltChance gives bosses one guaranteed extra unique.
                if(whole&&profile.Effects[AtlasStat.InfluenceExaltChance]>0)AddUnique(context,uniquePool,rewards,rng,true);
                for(int i=0;i<before;i++)
                {
                    if(rewards.Count>=384)break;
                    // Each native unique gets its own duplicate roll. Bosses receive a fresh pick,
                    // while elites receive a single copy of the same prefab.
                    if(rewards[i].Unique&&rng.NextDouble()<profile.Effects.Fraction(AtlasStat.DuplicateChance))
                    {
                        if(whole)AddUnique(context,uniquePool,rewards,rng,true);
                        else
                        {
                            rewards.Add(new LootDrops.Reward{Prefab=rewards[i].Prefab,Stack=1,Unique=true,
                                Rarity=ItemRarity.Unique});
                        }
                    }
                }
            }
            if(LootSystem.Allows(LootSystem.Group.Northern,context.Source))
            {
                // Base chance is 10%; a CurrencyChance fraction of 0.5 raises it to 0.15, and a
                // BonusLoot of 2 on a required non-guardian adds 0.5 to reach 0.65.
                double chance=.1*(1+profile.Effects.Fraction(AtlasStat.CurrencyChance));
                if(profile.Actor.Required&&!profile.Guardian)chance+=profile.Effects[AtlasStat.BonusLoot]*.25;
                // A final guardian with InfluenceReroll gets the drop guaranteed, and
                // short-circuiting then skips the random draw.
                if((profile.FinalGuardian&&profile.Effects[AtlasStat.InfluenceReroll]>0)||rng.NextDouble()<Math.Min(1,chance))
                {
                    var branded=new List<GameObject>(2);
                    // A brand id is a candidate only if it passes both the boss floor and the
                    // native table permission and resolves to a prefab; one candidate is then
                    // chosen uniformly.
                    foreach(string id in NativeBrandRewards.Northern)
                        if(BossLootProgression.Allows(context,id,profile.BossLootFloor)&&Permitted(context,id))
                        {
                            var prefab=ObjectDB.instance.GetItemPrefab(id);
                            if(prefab!=null)branded.Add(prefab);
                        }
                    if(branded.Count>0&&rewards.Count<384)rewards.Add(new LootDrops.Reward{Prefab=branded[rng.Next(branded.Count)],Stack=1});
                }
            }
            // Runs the floor filter again so that jewels, uniques and brand drops added above obey
            // the same floor.
            rewards.RemoveAll(r=>r?.Prefab!=null&&!BossLootProgression.Allows(context,r.Prefab.name,profile.BossLootFloor));
            EmpoweredTabletRewards.AddRuneOpportunities(context,rewards,rng,profile.Plan,id=>BossLootProgression.Allows(context,id,profile.BossLootFloor),384);
            RiftSigilDrops.FilterFresh(original,rewards,profile);
        }
        /// <summary>
        /// Ascension items pass only if they appear in the northern brand list; any other item must
        /// be gear, a jewel, a unique or have an id starting with "PT_".
        /// </summary>
        static bool AllowedReward(LootDrops.Reward reward)
        {
            string id=reward.Prefab.name;
            if(ItemAscension.Is(id))return Array.IndexOf(NativeBrandRewards.Northern,id)>=0;
            return reward.Gear||reward.Jewel||reward.Unique||id.StartsWith("PT_",StringComparison.Ordinal);
        }
        /// <summary>
        /// Does nothing once the list holds 384 entries, and also when the pick fails.
        /// </summary>
        static void AddUnique(LootDrops.Context context,List<LootCatalog.EntryDef> pool,List<LootDrops.Reward> rewards,Random rng,bool whole)
        {
            if(rewards.Count>=384)return;
            var reward=PickUnique(context,pool,rng,whole);
            if(reward!=null)rewards.Add(reward);
        }
        /// <summary>
        /// Both passes apply the same weight and permission filter, so the needle lands inside the
        /// totalled range. With weights 2, 3 and 5 and a needle of 6, it falls to 4, then 1, then
        /// -4, which picks the third entry.
        /// </summary>
        static LootDrops.Reward PickUnique(LootDrops.Context context,List<LootCatalog.EntryDef> pool,Random rng,bool whole)
        {
            double total=0;
            foreach(var entry in pool)if(entry.Weight>0&&(whole||Permitted(context,entry.Id)))total+=entry.Weight;
            if(total<=0||double.IsInfinity(total))return null;
            double needle=rng.NextDouble()*total;
            foreach(var entry in pool)
            {
                if(entry.Weight<=0||(!whole&&!Permitted(context,entry.Id)))continue;
                needle-=entry.Weight;
                if(needle>0)continue;
                // An entry whose prefab is missing yields null rather than a retry with another
                // entry.
                var prefab=ObjectDB.instance.GetItemPrefab(entry.Id);
                return prefab!=null?new LootDrops.Reward{Prefab=prefab,Stack=1,Unique=true,
                    Rarity=ItemRarity.Unique}:null;
            }
            return null;
        }
        /// <summary>
        /// Counts uniform draws until their running product falls to e^-lambda or below, and
        /// returns one less than that count. For lambda 0.5 the limit is about 0.607, so draws of
        /// 0.9 and then 0.5 give a product of 0.45 after two draws and a result of 1.
        /// </summary>
        static int Poisson(double lambda,Random rng,int maximum)
        {
            // The negated comparison also returns 0 for NaN.
            if(!(lambda>0))return 0;
            // At these rates the bounded result is effectively saturated.
            if(lambda>maximum*2)return maximum;
            double limit=Math.Exp(-lambda),product=1;int count=0;
            do
            {
                product*=rng.NextDouble();
                count++;
            }while(product>limit&&count<=maximum);
            return Math.Min(maximum,count-1);
        }
        /// <summary>
        /// Item levels are applied before the cheated check, so even cheated drops get Rift levels
        /// but nothing else.
        /// </summary>
        internal static void Materialized(LootDrops.Context original,List<ItemDrop.ItemData> items,Random rng,Profile profile)
        {
            foreach(var item in items)RiftItemLevels.ApplyFresh(item,profile.Plan.Request);
            if(profile.Cheated)return;
            if(RiftTierProfile.IsEarly(profile.Tier))
            {
                FilterBossItems(items,profile,original);
                Stamp(items,profile);
                return;
            }
            var context=Context(original,profile);
            // When gear loot does not apply, bonus rares are skipped but finalization and the
            // tablet roll still happen.
            if(LootSystem.Disabled||LootSystem.DropRate<=0||context.NoGear||context.Gate==null||!LootSystem.Allows(LootSystem.Group.Gear,context.Source))
            {
                FinalizeClearItems(items,rng,profile,"native",original); EmpoweredTabletRewards.MaybeAddTablet(items,rng,profile); return;
            }
            // Ordinary affixes are present before Rift-specific, bounded optional rerolls.
            foreach(var item in items)RiftAffixRewards.Apply(item,rng,profile,bestFirst:false);
            // A final guardian gets up to 3 rares from ExaltedChance, and two chance rolls can add
            // one each; the loop below caps the total at 4.
            int optional=profile.FinalGuardian?Math.Min(3,profile.Effects[AtlasStat.ExaltedChance]):0;
            if(rng.NextDouble()<RiftLootProgression.RareBonusChance(profile.Tier))optional++;
            if(rng.NextDouble()<profile.Effects.Fraction(AtlasStat.SkillPointItemChance))optional++;
            // The gear pool is built while the loot-floor scope is active; the using block
            // disposes the scope right after the call.
            List<GameObject> candidates;using(EquipmentLootScope.Context(profile.LootFloor))candidates=(List<GameObject>)GearPool.Invoke(null,new object[]{context.Gate});
            for(int i=0;i<Math.Min(4,optional);i++)
            {
                // Only the first bonus rare of a final guardian gets the guardian preference.
                var item=BonusRare(candidates,rng,profile,i==0&&profile.FinalGuardian);
                if(item!=null)
                {
                    RiftAffixRewards.Apply(item,rng,profile,i==0&&profile.FinalGuardian&&profile.Effects[AtlasStat.Corrupt2Influence]>0);
                    items.Add(item);
                }
            }
            FinalizeClearItems(items,rng,profile,"native",original); EmpoweredTabletRewards.MaybeAddTablet(items,rng,profile);
        }
        /// <summary>
        /// Also used for clear rewards without a kill context; in that case creditedContext is null
        /// and boss filtering falls back to the run's reward boss tier.
        /// </summary>
        internal static void FinalizeClearItems(List<ItemDrop.ItemData> items,Random rng,Profile profile,string qualityLane="native",
            LootDrops.Context creditedContext=null)
        {
            foreach(var item in items)RiftItemLevels.ApplyFresh(item,profile.Plan.Request);
            if(profile.Cheated)return; // event 2 remains zero-reward and must never receive Rift provenance
            if(RiftTierProfile.IsEarly(profile.Tier))
            {
                FilterBossItems(items,profile,creditedContext);
                Stamp(items,profile);
                return;
            }
            // Uniques that fail native inspection are returned as a protected set; the event key
            // falls back to "run:" plus the run id.
            var inspection=NativeRewardInspection.ProtectRejected(items,i=>Rarity.Of(i)==ItemRarity.Unique,
                NativeUniqueRewards.Initialized,
                creditedContext?.EventId??"run:"+profile.Run,ReportNativeUniqueInspection);
            for(int i=0;i<items.Count;i++)
            {
                var item=items[i];
                // Protected items keep their native rolls, and the same set is passed on to
                // potentials and stamping so that they skip these items too.
                if(inspection?.Contains(item)==true)continue;
                if(Rarity.Of(item)>=ItemRarity.Unique)Lucky(item,rng,profile);
            }
            RiftPotentialRewards.Apply(items,profile.Plan,profile.Encounters,profile.Actor,profile.Run,qualityLane,
                profile.Cheated,inspection);
            FilterBossItems(items,profile,creditedContext); Stamp(items,profile,inspection);
        }
        static void ReportNativeUniqueInspection(ItemDrop.ItemData item,string context,string reason)
        {
            Warn("Native reward kept unchanged; optional unique enhancements skipped. prefab="+
                (item?.m_dropPrefab!=null?item.m_dropPrefab.name:"<missing>")+" event="+context+" inspection="+reason);
        }
        /// <summary>
        /// With a kill context, items are filtered by its exact boss family and floor; without one,
        /// by the reward boss tier.
        /// </summary>
        static void FilterBossItems(List<ItemDrop.ItemData> items,Profile profile,LootDrops.Context creditedContext)
        {
            // A direct boss defeat has an exact credited family.
            if(creditedContext!=null)
            {
                items.RemoveAll(item=>item?.m_dropPrefab!=null&&!BossLootProgression.Allows(creditedContext,
                    item.m_dropPrefab.name,profile.BossLootFloor));
                return;
            }
            // If RiftWalk is absent the call is skipped and tier stays 0; the result is then
            // capped at 5 for tier 0 and 8 otherwise.
            int tier=0;BeyondPlugin.Instance?.RiftWalk?.TryRewardBossTier(profile.Run,out tier);
            tier=Math.Min(tier,profile.Tier==0?5:8);
            items.RemoveAll(item=>item?.m_dropPrefab!=null&&
                !BossLootProgression.AllowsTier(item.m_dropPrefab.name,tier));
        }
        static void Stamp(List<ItemDrop.ItemData> items,Profile profile,
            ISet<ItemDrop.ItemData> protectedItems=null)
        {
            foreach(var item in items)
            {
                if(protectedItems?.Contains(item)==true)continue;
                if(item.m_dropPrefab==null)continue;
                // The cheated flag is saved and restored around the origin stamp so that Created
                // cannot change it.
                bool cheated=item.m_cheated; BeyondItemOrigin.Created(item,"loot",profile.Run); item.m_cheated=cheated;
            }
        }
        /// <summary>
        /// The candidate count combines the tier, stacked rolls, a chance roll for
        /// InfluenceAnnulChance and the tablet aggregate; LuckyFresh rejects totals above 8.
        /// </summary>
        static void Lucky(ItemDrop.ItemData item,Random rng,Profile profile)
        {
            int candidates=RiftLootProgression.CombinedUniqueCandidates(profile.Tier,
                profile.Effects[AtlasStat.ArtifactStackedRolls],
                rng.NextDouble()<profile.Effects.Fraction(AtlasStat.InfluenceAnnulChance));
            candidates+=EmpoweredTabletRules.Aggregate(profile.Plan.Request.Empowered,
                EmpoweredTabletStat.ArtifactStackedRollActual);
            LuckyFresh(item,rng,candidates);
        }

        /// <summary>
        /// A count of one or less means no extra tries, so the item is left as it is.
        /// </summary>
        internal static void LuckyFresh(ItemDrop.ItemData item,Random rng,int candidates)
        {
            if(candidates>8)throw new ArgumentOutOfRangeException(nameof(candidates));
            if(candidates<=1)return;
            LuckyImplicits(item,rng,candidates);
            if(UniqueGear.Is(item))
            {
                // For unique gear the candidates-1 extra tries are spent in batches of up to 3,
                // each with a budget one larger: 6 candidates give budgets 4 and then 3.
                for(int remaining=candidates-1;remaining>0;remaining-=3)
                {
                    int budget=Math.Min(3,
                        remaining)+1;
                    NativeUniqueRewards.LuckyGear(item,rng,budget);
                }
                return;
            }
            if(UniqueItems.FindFor(item)==null)return;
            if(!LootAffixes.Rolled_(item)||LootAffixes.Legacy(item))return;
            var kept=LootAffixes.Of(item);
            if(kept.Count==0)return;
            bool improved=false;
            for(int i=1;i<candidates;i++)
            {
                // The custom data is copied into a new dictionary, so rerolling the clone leaves
                // the item's own data untouched.
                var clone=item.Clone();clone.m_customData=new Dictionary<string,string>(item.m_customData,StringComparer.Ordinal);
                if(!LootAffixes.RerollValues(clone,rng))continue;
                var trial=LootAffixes.Of(clone);
                bool same=trial.Count==kept.Count;
                // A trial counts only if its affix ids and refs match the kept list in order;
                // otherwise values could be compared across different affixes.
                for(int r=0;same&&r<trial.Count;r++)same=trial[r].Id==kept[r].Id && trial[r].Ref==kept[r].Ref;
                if(!same){ Warn("Unique value candidate changed categorical identity; original retained."); continue; }
                for(int r=0;r<trial.Count;r++)
                {
                    if(float.IsNaN(trial[r].Value)||float.IsInfinity(trial[r].Value))continue;
                    bool lowerIsBetter=LowerBetter(trial[r]);
                    // Each row keeps its best value on its own, so the final set can combine rows
                    // from different trials.
                    if(lowerIsBetter?trial[r].Value<kept[r].Value:trial[r].Value>kept[r].Value){kept[r].Value=trial[r].Value;improved=true;}
                }
            }
            // The encoded affixes are written back and the affix cache invalidated only when some
            // value improved.
            if(improved){item.m_customData["pt.loot"]=LootAffixes.Encode(kept);ItemAffixes.Invalidate(item);}
        }
        /// <summary>
        /// Scores a set of implicits as the sum of each value's position in its range: 15 in a
        /// range of 10 to 20 adds 0.5. Rows with no range or a zero-width range add nothing. Unlike
        /// unique affixes, the best whole implicit string is kept.
        /// </summary>
        static void LuckyImplicits(ItemDrop.ItemData item,Random rng,int candidates)
        {
            if(!Implicits.Rerollable(item)||!item.m_customData.ContainsKey("pt.implicit"))return;
            var ranges=Implicits.Ranges(item);
            double Score(List<(Implicits.Def def,int value)> rows)
            {
                double score=0;foreach(var row in rows)if(ranges.TryGetValue(row.def.Id,out var range)&&range.Item2>range.Item1)score+=(row.value-range.Item1)/(double)(range.Item2-range.Item1);return score;
            }
            var current=Implicits.Of(item);double best=Score(current);string kept=item.m_customData["pt.implicit"];
            for(int i=1;i<candidates;i++)
            {
                var clone=item.Clone();clone.m_customData=new Dictionary<string,string>(item.m_customData,StringComparer.Ordinal);Implicits.Reroll(clone,rng);
                var rows=Implicits.Of(clone);bool same=rows.Count==current.Count;
                for(int r=0;same&&r<rows.Count;r++)same=rows[r].Item1.Id==current[r].Item1.Id;
                if(!same)continue;
                double score=Score(rows);if(score>best){best=score;kept=clone.m_customData["pt.implicit"];}
            }
            // Written back even when unchanged, and the cache is invalidated either way.
            item.m_customData["pt.implicit"]=kept;ItemAffixes.Invalidate(item);
        }
        static bool LowerBetter(LootAffixes.Rolled row)
        {
            if(row.Id==LootAffixes.AllResistMinus.Id)return true;
            foreach(var penalty in LootAffixes.WombPenalties)if(row.Id==penalty.Id)return true;
            // Only the part of Ref before the first '|' selects the cost, damage-taken and
            // cooldown kinds.
            string kind=row.Ref?.Split('|')[0] ?? "";
            return kind=="ManaCostPct"||kind=="StaminaCostPct"||kind=="DamageTakenPct"||kind=="CooldownPct";
        }
        /// <summary>
        /// Tries up to min(32, twice the pool size) random bases, drawn with replacement, and
        /// builds a Rare with up to four affixes on the first base that takes at least three.
        /// </summary>
        static ItemDrop.ItemData BonusRare(List<GameObject> pool,Random rng,Profile profile,bool guardianBonus)
        {
            int level=FloorCatalog.LootLevel(profile.LootFloor);
            bool preferred=guardianBonus&&(profile.Effects[AtlasStat.GuardianSkillStar]>0||profile.Effects[AtlasStat.GuardianRelicStar]>0);
            if(pool.Count==0)return null;
            for(int attempt=0;attempt<Math.Min(32,pool.Count*2);attempt++)
            {
                var prefab=pool[rng.Next(pool.Count)];var data=prefab?.GetComponent<ItemDrop>()?.m_itemData;
                if(data==null||!Rarity.CanHave(data)||Rarity.Capped(data,ItemRarity.Rare)!=ItemRarity.Rare)continue;
                // Bases that carry a unique affix or already have an envelope are skipped.
                if(LootAffixes.HasUnique(prefab.name)||GearEnvelope.Has(data))continue; // preserve active unique/Legendary/ascended authors
                var tags=ItemTags.Of(data);
                var eligible=new List<LootCatalog.AffixDef>();
                foreach(var candidate in LootCatalog.Affixes)if(Eligible(candidate,tags,level))eligible.Add(candidate);
                // When a preference applies, a base qualifies only if at least one eligible affix
                // matches the atlas focus.
                if(preferred&&!eligible.Exists(d=>Family(d,profile.Plan.Request.Atlas.Focus)))continue;
                var envelope=new GearEnvelope{Guid=Guid.NewGuid().ToString("N"),Origin="Beyond:Rift:bonus-rare",ItemLevel=level};
                var groups=new HashSet<string>(StringComparer.Ordinal);
                bool kingsFirst=guardianBonus&&profile.Effects[AtlasStat.Corrupt2Influence]>0;
                for(int roll=0;roll<4;roll++)
                {
                    var family=new List<LootCatalog.AffixDef>();
                    foreach(var candidate in eligible)
                        if(!groups.Contains(candidate.Group)&&envelope.Count(candidate.Place)<Math.Min(2,LootRoller.Capacity(ItemRarity.Rare,candidate.Place)) &&
                            (!preferred||roll!=0||Family(candidate,profile.Plan.Request.Atlas.Focus)))family.Add(candidate);
                    var chosen=Pick(family,d=>d.Weight*(Family(d,profile.Plan.Request.Atlas.Focus)?1+profile.Effects.Fraction(AtlasStat.GuardianSkillItemStar):1),rng);
                    if(chosen==null)break;
                    var tiers=new List<LootCatalog.TierDef>();
                    foreach(var candidateTier in chosen.Tiers)if(candidateTier.Allows(level)&&candidateTier.Weight>0)tiers.Add(candidateTier);
                    // Sorting by descending absolute Max puts the strongest tiers at indices 0 and
                    // 1, which the weighting and kingsFirst rely on.
                    tiers.Sort((a,b)=>Math.Abs(b.Max).CompareTo(Math.Abs(a.Max)));
                    // With kingsFirst the first affix takes the top tier outright; otherwise the
                    // top two tiers get their weight multiplied by the atlas and tablet bonuses.
                    var tier=kingsFirst&&roll==0?tiers[0]:Pick(tiers,t=>t.Weight*(tiers.IndexOf(t)<2?(1+profile.Effects.Fraction(AtlasStat.TopTierWeight))*EmpoweredTabletRewards.Multiplier(profile.Plan,EmpoweredTabletStat.PowerfulWeight):1),rng);
                    if(tier==null)break;
                    envelope.Affixes.Add(LootRoller.Rematerialize(chosen,tier,tags,rng));
                    groups.Add(chosen.Group);
                }
                // Fewer than three affixes discards this base and moves on to the next attempt.
                if(envelope.Affixes.Count>=3) // No fallback or class guess.
                {
                    // The clone is reset to a single, quality-1 item at the current world level,
                    // with its own copy of the custom data.
                    var item=data.Clone();item.m_dropPrefab=prefab;item.m_stack=1;item.m_quality=1;item.m_worldLevel=(byte)Game.m_worldLevel;
                    item.m_customData=new Dictionary<string,string>(data.m_customData??new Dictionary<string,string>(),StringComparer.Ordinal);
                    // Implicits are rolled before the envelope and rarity are written; durability
                    // is set last so the new rolls count toward the maximum.
                    Implicits.Roll(item,rng); envelope.Write(item); Rarity.Set(item,ItemRarity.Rare); ItemAffixes.Invalidate(item);item.m_durability=item.GetMaxDurability();
                    return item;
                }
            }
            Warn("No compatible eligible base/affixes for the selected bonus rare; no incompatible fallback was generated.");
            return null;
        }
        /// <summary>
        /// An affix is eligible only when it is generated, has a finite positive weight, fits and
        /// is usable on the tags, and has at least one tier for this level with a finite positive
        /// weight, a positive step and Max of at least Min.
        /// </summary>
        static bool Eligible(LootCatalog.AffixDef d,ItemTags tags,int level)=>d.Generation&&d.Weight>0&&!float.IsInfinity(d.Weight)&&d.Fits(tags,level)&&d.UsableOn(tags)&&d.Tiers.Exists(t=>t.Allows(level)&&t.Weight>0&&!float.IsInfinity(t.Weight)&&t.Step>0&&t.Max>=t.Min);
        /// <summary>
        /// Matches either by family name, where "defence" also accepts "defense", "armour" and
        /// "armor" and "life" accepts "health", or by stat and subject names. Armour focus falls to
        /// the "defence" token, so a Cold focus matches a mod whose subjects include Frost.
        /// </summary>
        static bool Family(LootCatalog.AffixDef d,AtlasAffixFocus focus)
        {
            // Focus never becomes a class selector; a base still has to be eligible first.
            string token=focus==AtlasAffixFocus.Lightning?"lightning":focus==AtlasAffixFocus.Physical?"physical":focus==AtlasAffixFocus.Fire?"fire":focus==AtlasAffixFocus.Cold?"cold":focus==AtlasAffixFocus.Vitality?"life":"defence";
            foreach(string family in d.Families)
                if(family==token||token=="defence"&&(family=="defense"||family=="armour"||family=="armor")||token=="life"&&family=="health")return true;
            foreach(var mod in d.Mods)
            {
                string stat=mod.Stat.ToString();
                if(focus==AtlasAffixFocus.Vitality&&(stat.StartsWith("MaxHealth",StringComparison.Ordinal)||stat.StartsWith("HealthRegen",StringComparison.Ordinal)||stat.StartsWith("Life",StringComparison.Ordinal)))return true;
                if(focus==AtlasAffixFocus.Armour&&(stat.IndexOf("Armor",StringComparison.Ordinal)>=0||stat.IndexOf("Armour",StringComparison.Ordinal)>=0||stat.IndexOf("Block",StringComparison.Ordinal)>=0||stat.IndexOf("Resistance",StringComparison.Ordinal)>=0))return true;
                if(focus==AtlasAffixFocus.Lightning&&(stat.IndexOf("Lightning",StringComparison.Ordinal)>=0||stat.IndexOf("Shock",StringComparison.Ordinal)>=0))return true;
                if(mod.Overs!=null)foreach(var subject in mod.Overs)
                {
                    string name=subject.ToString();
                    if(focus==AtlasAffixFocus.Lightning&&name=="Lightning"||focus==AtlasAffixFocus.Fire&&name=="Fire"||focus==AtlasAffixFocus.Cold&&(name=="Frost"||name=="Cold")||focus==AtlasAffixFocus.Physical&&(name=="Physical"||name=="Slashing"||name=="Piercing"||name=="Blunt"))return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Negative weights count as zero. If rounding leaves the needle above zero after the loop,
        /// the last entry is returned.
        /// </summary>
        static T Pick<T>(List<T> pool,Func<T,double> weight,Random rng)where T:class
        {
            double total=0;foreach(var d in pool)total+=Math.Max(0,weight(d));if(total<=0||double.IsInfinity(total))return null;
            double n=rng.NextDouble()*total;foreach(var d in pool){n-=Math.Max(0,weight(d));if(n<=0)return d;}
            return pool.Count>0?pool[pool.Count-1]:null;
        }
        /// <summary>
        /// Logs at most once every 10 seconds of unscaled time, and any messages in between are
        /// dropped.
        /// </summary>
        static void Warn(string message)
        {
            if(Time.unscaledTime<_nextWarning)return;
            _nextWarning=Time.unscaledTime+10;BeyondPlugin.Instance?.LoggerForWorld("Rift loot: "+message);
        }
    }
}
