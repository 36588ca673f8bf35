/*
 * Builds a fixed catalogue of Rift encounter creatures and pack templates once, in the static
 * constructor, and publishes it as read-only lists with ordinal-keyed lookups. Creatures come from
 * an inline list, then native and void additions, then the conclave roster. Packs are then built
 * from local builders and the shared member factories at the bottom of the class. Before
 * publishing, the constructor rejects a pack set that breaks the size, elite, creature or
 * boss-rule limits. It then feeds every creature and pack field, in a fixed order, into
 * ContentHash. The title helpers map a few creature ids to names and return null for every other
 * id.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Beyond.Core;

/// <summary>
/// All state is set once in the static constructor, so an exception there makes every later use of
/// the type fail with a TypeInitializationException.
/// </summary>
public static class RiftEncounterCatalogue
{
    /// <summary>
    /// Written first into the ContentHash input, so changing this label changes the digest input
    /// even when no content changes.
    /// </summary>
    public const string Revision = "astral-rifts-encounters-11-five-guardian-champions";
    /// <summary>
    /// Upper bound on the number of pack templates; the constructor throws if the built list is
    /// longer, and the value is also hashed.
    /// </summary>
    public const int MaximumPacks = 512;
    /// <summary>
    /// Within this class it is only written into the ContentHash input.
    /// </summary>
    public const int RewardFloor = 20;
    /// <summary>
    /// Appends seventeen conclave packs, each with the "conclave_" id prefix, theme "conclave", the
    /// conclave flag true and the guardian flag false. Member ids are passed unprefixed because
    /// Mix, Gold, Cycle and the local B add the prefix.
    /// </summary>
    private static void AddConclavePacks(List<RiftEncounterPackTemplate> packs)
    {
        // Local boss factory that picks the fifth constructor argument by id: carrier and colossus
        // 0.1, immortal 0.4, archon 0.15, anything else 1. It passes only five arguments, so the
        // last parameter takes its default.
        RiftEncounterPackMember B(string id) => new("conclave_" + id, RiftEncounterMemberRole.Boss, 0, -1, id=="carrier"||id=="colossus"?.1f:id=="immortal"?.4f:id=="archon"?.15f:1f);
        void Add(string id,string title,RiftEncounterPackMember[] m)=>packs.Add(new("conclave_"+id,title,"conclave",true,false,m));
        // Without a captain, Cycle yields twelve Mix members repeating the four ids in order:
        // stalker, zealot, adept, stalker, stalker, zealot, and so on.
        Add("stalker_phalanx","Disruptor Phalanx",Cycle(new[]{"stalker","zealot","adept","stalker"}));
        Add("phoenix_flight","Fallen Sky Flight",Cycle(new[]{"phoenix","adept","zealot","phoenix"}));
        // One sentry, then eleven members chosen by i%3 (0 stalker, 1 zealot, 2 adept). That gives
        // 4 stalkers (i=0,3,6,9), 4 zealots (1,4,7,10), 3 adepts (2,5,8) and the sentry, twelve in
        // all.
        Add("healer_guard","Restoration Guard",new[]{Mix("sentry")}.Concat(Enumerable.Range(0,11).Select(i=>Mix(i%3==0?"stalker":i%3==1?"zealot":"adept"))).ToArray());
        Add("templar_guard","Stormward Guard",Cycle(new[]{"stalker","zealot","hightemplar","adept"}));
        Add("blink_patrol","Blink Patrol",new[]{Mix("stalker"),Mix("stalker"),Mix("adept"),Mix("sentry")});
        Add("sky_patrol","Sky Patrol",new[]{Mix("phoenix"),Mix("phoenix"),Mix("zealot"),Mix("sentry")});
        // Same rotation as the phalanx, but the captain argument turns index 0 into a Gold elite
        // stalker. That keeps the pack at exactly one elite, which the constructor's check allows.
        Add("stalker_commander","Disruptor Command",Cycle(new[]{"stalker","zealot","adept","stalker"},"stalker"));
        Add("phoenix_commander","Skywing Command",Cycle(new[]{"phoenix","adept","zealot","phoenix"},"phoenix"));
        Add("healer_commander","Restoration Command",new[]{Gold("adept"),Mix("zealot"),Mix("stalker"),Mix("sentry")});
        // Boss-role members are checked later against RiftBossTierRules.HasBossRule using the
        // prefixed id, here "conclave_immortal".
        Add("immortal_bulwark","Battered Immortal's Bulwark",new[]{B("immortal"),Mix("zealot"),Mix("adept"),Mix("sentry")});
        Add("archon_outcasts","Convergence Outcasts",new[]{B("archon"),Mix("zealot"),Mix("stalker"),Mix("hightemplar")});
        Add("templar_commander","Stormward Command",new[]{Gold("hightemplar"),Mix("stalker"),Mix("zealot"),Mix("phoenix")});
        Add("immortal_healers","Unyielding Restoration",new[]{B("immortal"),Mix("sentry"),Mix("stalker"),Mix("zealot")});
        Add("archon_skyguard","Convergence Skyguard",new[]{B("archon"),Mix("phoenix"),Mix("adept"),Mix("zealot")});
        Add("colossus_battery","Vault Strider's Battery",new[]{B("colossus"),Mix("stalker"),Mix("sentry"),Mix("zealot")});
        // Both carrier packs have three members, where most neighbouring packs here have four.
        Add("carrier_escort","Starless Ark's Escort",new[]{B("carrier"),Mix("zealot"),Mix("adept")});
        Add("carrier_skyguard","Starless Ark's Skyguard",new[]{B("carrier"),Mix("phoenix"),Mix("stalker")});
    }
    /// <summary>
    /// Ids arrive with the "conclave_" prefix. With boss true, only "conclave_carrier" has a name.
    /// With boss false, only the stalker and phoenix ids have names. Every other id returns null.
    /// </summary>
    internal static string ConclaveTitle(string id,bool boss)=>boss?(id=="conclave_carrier"?"The Starless Ark":null):id switch
    {
        "conclave_stalker"=>"Vael, the Fractured Hunter",
        "conclave_phoenix"=>"Aeryn, the Fallen Sky",
        _=>null};
    /// <summary>
    /// Order is the inline list, native creatures, void creatures, then roster entries, and the
    /// hash reads creatures in this same order.
    /// </summary>
    public static IReadOnlyList<RiftEncounterCreature> Creatures { get; }
    /// <summary>
    /// Case-sensitive ordinal lookup by creature Id; pack validation relies on it to resolve every
    /// formation member.
    /// </summary>
    public static IReadOnlyDictionary<string, RiftEncounterCreature> ById { get; }
    public static IReadOnlyList<RiftEncounterPackTemplate> Packs { get; }
    /// <summary>
    /// Case-sensitive ordinal lookup by pack Id, built only after validation succeeds.
    /// </summary>
    public static IReadOnlyDictionary<string, RiftEncounterPackTemplate> ByPack { get; }
    /// <summary>
    /// Computed last, from the revision labels, the limits and every creature and pack field.
    /// </summary>
    public static string ContentHash { get; }
    static RiftEncounterCatalogue()
    {
        // Arguments are id, prefab, source prefab, radius, height and ranged flag; named and
        // guardian entries add an alias. "tick" uses source prefab "Tick", which the pack check
        // forbids, so it exists as a creature but can never appear in a pack.
        var creatures = new List<RiftEncounterCreature>
        {
            new("skeleton","mellarel.beyond.canyon_guard","Skeleton",.55f,2.5f,false),
            new("skeleton_archer","mellarel.beyond.canyon_archer","Skeleton",.55f,2.5f,true),
            new("draugr","mellarel.beyond.swamp_draugr","Draugr",.7f,3,false),
            new("draugr_archer","mellarel.beyond.swamp_archer","Draugr_Ranged",.7f,3,true),
            new("wolf","mellarel.beyond.cirque_wolf","Wolf",.75f,2,false),
            new("cultist","mellarel.beyond.sanctum_cultist","Fenring_Cultist",.75f,3.5f,true),
            new("fuling","mellarel.beyond.f8_fuling","Goblin",.7f,2.5f,false),
            new("shaman","mellarel.beyond.f8_shaman","GoblinShaman",.7f,3,true),
            new("seeker","mellarel.beyond.f10_seeker","Seeker",1.25f,3,false),
            new("tick","mellarel.beyond.f10_tick","Tick",.65f,1.5f,false),
            new("charred","mellarel.beyond.f12_charred","Charred_Melee",.8f,3.5f,false),
            new("charred_archer","mellarel.beyond.f12_archer","Charred_Archer",.8f,3.5f,true),
            new("north_guard","mellarel.beyond.f14_warrior","JotunWarrior",2,6,false),
            new("north_witch","mellarel.beyond.f14_witch","JotunWitch",1.5f,6,true),
            new("troll","mellarel.beyond.trial_troll","Troll",1.5f,8,false),
            new("named_sentinel","mellarel.beyond.f13_scout","JotunWarrior",2,6,false,"FrozenKing_p3"),
            new("named_marksman","mellarel.beyond.f12_officer2","Charred_Archer",.8f,3.5f,true,"FrozenKing_p3"),
            new("named_oracle","mellarel.beyond.f14_herald","JotunWitch",1.5f,6,true,"FrozenKing_p3"),
            new("guardian_rungard","mellarel.beyond.f20_rungard","PT_Rungard",5,16,false,"PT_Rungard"),
            new("guardian_mother","mellarel.beyond.f20_mother","PT_MistMother",5,16,false,"PT_MistMother"),
            new("guardian_morgrim","mellarel.beyond.f20_morgrim","PT_Morgrim",5,16,false,"PT_Morgrim"),
            new("guardian_white_maw","mellarel.beyond.f13_maw","TrollFrost",4,27,false,"FrozenKing_p3"),
        };
        // Append order decides the order of Creatures and therefore the order of the hash input.
        AddNativeCreatures(creatures);
        AddVoidCreatures(creatures);
        // Every roster definition except the Interceptor kind becomes "conclave_"+Id, with its
        // prefab used for both prefab fields. It is ranged unless it is a Dragoon or DarkTemplar.
        // Boss-wave roles get the "FrozenKing_p3" alias, and the kind is stored as the conclave
        // value.
        foreach (var definition in ConclaveRoster.All)
            if (definition.Kind!=ConclaveKind.Interceptor)
                creatures.Add(new("conclave_"+definition.Id,definition.Prefab,definition.Prefab,definition.Radius,definition.Height,definition.Kind is not(ConclaveKind.Dragoon or ConclaveKind.DarkTemplar),
                    definition.Role is ConclaveRole.BossFirstWave or ConclaveRole.BossSecondWave?"FrozenKing_p3":null,definition.Kind));
        Creatures = creatures.AsReadOnly();
        // ToDictionary throws on a repeated key, so creature ids must be unique across the inline
        // list, native, void and roster sources.
        ById=new ReadOnlyDictionary<string,RiftEncounterCreature>(creatures.ToDictionary(c=>c.Id,StringComparer.Ordinal));
        // Builds twelve members: indices 3, 7 and 11 use the ranged id and the rest use melee.
        // Captain is read only when elite is true, replacing index 0. Example: spearhead gives one
        // elite zealot, eight zealots and three stalkers.
        RiftEncounterPackMember[] ConclaveWarband(string captain,string melee,string ranged,bool elite)=>Enumerable.Range(0,12).Select(v=>v==0&&elite?Elite(captain):Member(v%4==3?ranged:melee)).ToArray();
        var packs=new List<RiftEncounterPackTemplate>();
        // Adds four packs per theme: _watch, _captain, _champions and _triumvirate, each with the
        // theme set to the id itself.
        void Add(string id,string title,string melee,string ranged)
        {
            // Watch size: aurora 6; crypt, ember and cinder 25; every other theme 12.
            int size=id=="aurora"?6:id is "crypt" or "ember" or "cinder"?25:12;
            // Every slot is a Veteran, with the ranged id where i%4==3. Example: size 25 gives
            // ranged at 3, 7, 11, 15, 19 and 23, so 6 ranged and 19 melee.
            var warband=Enumerable.Range(0,size).Select(i=>Veteran(i%4==3?ranged:melee)).ToArray();
            // The title suffix follows the size, so only the 25-member watches are called " Blue
            // Army".
            packs.Add(new(id+"_watch",title+(size==25?" Blue Army":" Warband"),id,false,false,warband));
            // The captain warband is 6 for aurora and 12 otherwise, even where the watch has 25.
            // Index 0 is an Elite of the melee id.
            var captain=Enumerable.Range(0,id=="aurora"?6:12).Select(i=>i==0?Elite(melee):Member(i%4==3?ranged:melee)).ToArray();
            packs.Add(new(id+"_captain",title+" Captain's Warband",id,false,false,captain));
            packs.Add(new(id+"_champions",title+" Hardened Patrol",id,false,false,new[]{Champion(melee),Champion(ranged),Champion(melee)}));
            // Aurora's retinue is replaced by three trolls with the elite first. The other themes
            // get an elite melee member, a melee champion and a ranged champion.
            packs.Add(new RiftEncounterPackTemplate(id+"_triumvirate",id=="aurora"?"Brakk's Troll Brotherhood":title+" Named Retinue",id,false,false,
                id=="aurora"?new[]{Elite("troll"),Champion("troll"),Champion("troll")}:new[]{Elite(melee),Champion(melee),Champion(ranged)}));
        }
        // Brood passes "seeker" as both melee and ranged, so every brood formation uses only
        // seekers.
        Add("crypt","Crypt","skeleton","skeleton_archer");Add("drowned","Drowned","draugr","draugr_archer");Add("ember","Ember","charred","charred_archer");
        Add("cinder","Cinder","fuling","shaman");Add("moon","Moonbound","wolf","cultist");Add("brood","Riftbrood","seeker","seeker");Add("aurora","Aurora","north_guard","north_witch");
        // These packs take an explicit theme and keep the guardian flag false.
        void Guardian(string id,string title,string theme,RiftEncounterPackMember[] members)=>packs.Add(new(id,title,theme,false,false,members));
        // The Boss role on named_sentinel must have a boss tier rule, or the constructor throws.
        Guardian("sentinel_retinue","Hollow Sentinel's Retinue","aurora",new[]{Boss("named_sentinel"),Member("wolf"),Member("cultist")});
        Guardian("sentinel_ward","Hollow Sentinel's Ward","aurora",new[]{Boss("named_sentinel"),Elite("cultist"),Member("wolf")});
        // The patrol and the firing line share the same formation and differ only in id and title.
        Guardian("marksman_patrol","Ash-Eye's Patrol","ember",new[]{Elite("named_marksman"),Member("charred"),Member("charred_archer")});
        Guardian("marksman_firing_line","Ash-Eye's Firing Line","ember",new[]{Elite("named_marksman"),Member("charred"),Member("charred_archer")});
        Guardian("oracle_procession","Broken Oracle's Procession","aurora",new[]{Boss("named_oracle"),Member("cultist"),Member("wolf")});
        // The theme is the pack's own id, and the guardian flag is true. Members are one boss, two
        // of the add and one ranged.
        void GuardianHost(string id,string title,string boss,string add,string ranged)=>packs.Add(new(id,title,id,false,true,new[]{Boss(boss),Member(add),Member(add),Member(ranged)}));
        GuardianHost("rungard_court","Fracture Warden's Court","guardian_rungard","skeleton","skeleton_archer");
        GuardianHost("mother_brood","Riftbrood Matriarch's Clutch","guardian_mother","seeker","cultist");
        GuardianHost("morgrim_host","Keeper of the Tear's Host","guardian_morgrim","charred","charred_archer");
        GuardianHost("white_maw_court","The White Maw's Rimebound Court","guardian_white_maw","wolf","cultist");
        // Same shape as the conclave Add in AddConclavePacks, except the ids given to the member
        // factories here already carry the "conclave_" prefix.
        void AddConclave(string id,string title,RiftEncounterPackMember[] members)=>packs.Add(new("conclave_"+id,title,"conclave",true,false,members));
        AddConclave("vanguard","Exiled Vanguard",ConclaveWarband("conclave_zealot","conclave_zealot","conclave_adept",false));
        AddConclave("psi","Psionic Choir",ConclaveWarband("conclave_hightemplar","conclave_zealot","conclave_hightemplar",false));
        // Member gives conclave_sentry the 0.1 factor and the other two 1.
        AddConclave("sky","Broken Skywing",new[]{Member("conclave_adept"),Member("conclave_phoenix"),Member("conclave_sentry")});
        AddConclave("shadow","Shadow Retinue",ConclaveWarband("conclave_darktemplar","conclave_zealot","conclave_adept",true));
        AddConclave("spearhead","Exiled Spearhead",ConclaveWarband("conclave_zealot","conclave_zealot","conclave_stalker",true));
        AddConclave("champions","Twinned Blades",new[]{Elite("conclave_darktemplar"),Champion("conclave_zealot"),Member("conclave_adept")});
        AddConclave("triumvirate","Severed Retinue",new[]{Elite("conclave_zealot"),Champion("conclave_darktemplar"),Champion("conclave_adept")});
        AddConclave("immortal_guard","Unyielding Exile's Guard",new[]{Boss("conclave_immortal"),Member("conclave_zealot"),Member("conclave_adept")});
        AddConclave("immortal_battery","Unyielding Exile's Battery",new[]{Boss("conclave_immortal"),Elite("conclave_adept"),Member("conclave_hightemplar")});
        AddConclave("archon_choir","Severed Convergence's Choir",new[]{Boss("conclave_archon"),Member("conclave_hightemplar"),Member("conclave_zealot")});
        AddConclave("archon_coven","Severed Convergence's Coven",new[]{Boss("conclave_archon"),Elite("conclave_hightemplar"),Member("conclave_adept")});
        AddConclave("colossus_escort","Vault Strider's Escort",new[]{Boss("conclave_colossus"),Member("conclave_zealot"),Member("conclave_adept")});
        AddConclave("colossus_spearhead","Vault Strider's Spearhead",new[]{Boss("conclave_colossus"),Elite("conclave_zealot"),Member("conclave_darktemplar")});
        // Native, conclave and void packs are appended after the packs above, which fixes their
        // position in Packs and in the hash input.
        AddNativePacks(packs);
        AddConclavePacks(packs); AddVoidPacks(packs);
        // Rejects the pack set if it has fewer than 50 or more than MaximumPacks packs, or if any
        // pack reports more than one elite or has an empty formation. It also rejects any member
        // whose creature id is missing from ById, whose source prefab is "Tick", or whose Boss
        // role has no boss tier rule.
        if (packs.Count<50 || packs.Count>MaximumPacks || packs.Any(p=>p.EliteCount>1 || p.Formation.Count==0 || p.Formation.Any(m=>!ById.ContainsKey(m.CreatureId) || ById[m.CreatureId].SourcePrefab=="Tick" || m.Role==RiftEncounterMemberRole.Boss && !RiftBossTierRules.HasBossRule(m.CreatureId))))
            throw new InvalidOperationException("The authored Rift pack catalogue exceeds its bounded formation contract.");
        // Published only after validation; a repeated pack id makes ToDictionary throw here.
        Packs=packs.AsReadOnly();ByPack=new ReadOnlyDictionary<string,RiftEncounterPackTemplate>(packs.ToDictionary(p=>p.Id,StringComparer.Ordinal));
        // Fields are written in a fixed sequence. A null alias is written as "" and a missing
        // conclave kind as -1, so every creature contributes the same number of fields. A second
        // fixed label covers the boss tier set.
        ContentHash=RiftDigest.Compute(writer=>{writer.Write(Revision);writer.Write("rift-boss-tiers-3-five-early-guardian-champions");writer.Write(RewardFloor);writer.Write(MaximumPacks);writer.Write(creatures.Count);
            foreach(var c in creatures){writer.Write(c.Id);writer.Write(c.Prefab);writer.Write(c.SourcePrefab);writer.Write(c.BodyRadius);writer.Write(c.BodyHeight);writer.Write(c.Ranged);writer.Write(c.LootAlias??"");writer.Write(c.Conclave.HasValue?(int)c.Conclave.Value:-1);writer.Write(c.Flying);writer.Write(c.Aquatic);writer.Write(c.ReservedChildren);writer.Write(c.MinimumBossTier);}
            // The formation count is written before the members, so formations of different
            // lengths cannot run together in the digest input.
            writer.Write(packs.Count);foreach(var p in packs){writer.Write(p.Id);writer.Write(p.Prefab);writer.Write(p.Title);writer.Write(p.Theme);writer.Write(p.Conclave);writer.Write(p.Guardian);writer.Write(p.Formation.Count);foreach(var m in p.Formation){writer.Write(m.CreatureId);writer.Write((int)m.Role);writer.Write(m.NativeLevel);writer.Write(m.ModifierCount);writer.Write(m.HealthFactor);writer.Write(m.DamageFactor);}}});
    }
    /// <summary>
    /// Native creatures use their source name for both prefab fields and a null conclave kind.
    /// </summary>
    private static void AddNativeCreatures(List<RiftEncounterCreature> creatures)
    {
        // The ranged, flying and aquatic flags default to false and the alias to null, so most
        // calls give only id, source, radius and height.
        void Add(string id,string source,float radius,float height,bool ranged=false,bool flying=false,bool aquatic=false,string alias=null)=>creatures.Add(new(id,source,source,radius,height,ranged,alias,null,flying,aquatic));
        Add("native_greyling","Greyling",.65f,2.5f); Add("native_greydwarf","Greydwarf",.75f,3f); Add("native_grey_brute","Greydwarf_Elite",1.1f,4);
        Add("native_grey_shaman","Greydwarf_Shaman",.85f,3.5f,true); Add("native_draugr_elite","Draugr_Elite",1,3.5f); Add("native_blob","Blob",1,2.5f);
        Add("native_oozer","BlobElite",1.5f,4); Add("native_tar_growth","BlobTar",1.1f,3,true); Add("native_poison_skeleton","Skeleton_Poison",.8f,3);
        Add("native_abomination","Abomination",2.25f,6); Add("native_wraith","Wraith",1,3,true,true); Add("native_surtling","Surtling",.75f,2.5f,true);
        Add("native_fenring","Fenring",1.1f,4); Add("native_ulv","Ulv",.85f,2.5f); Add("native_stone_golem","StoneGolem",2,7);
        // Bats are flying but not ranged, while drakes are both.
        Add("native_drake","Hatchling",2,4,true,true); Add("native_bat","Bat",.8f,2,false,true); Add("native_fuling_brute","GoblinBrute",1.8f,6);
        Add("native_lox","Lox",2.25f,4.5f); Add("native_deathsquito","Deathsquito",1,2.5f,false,true);
        Add("native_seeker_soldier","SeekerBrute",2.5f,6); Add("native_seeker_brood","SeekerBrood",.75f,2); Add("native_gjall","Gjall",2.5f,5.5f,true,true);
        Add("native_charred_mage","Charred_Mage",1.1f,4,true); Add("native_twitcher","Charred_Twitcher",1,3.5f,true); Add("native_morgen","Morgen_NonSleeping",2,6);
        Add("native_asksvin","Asksvin",1.5f,3.5f); Add("native_volture","Volture",1.5f,3,false,true); Add("native_frostling","Frysling",1.1f,3);
        Add("native_frozen_grey","Greydwarf_Frozen",1,3.5f); Add("native_jotun_dual","JotunWarriorDualWield",2.5f,7);
        // Leech is the only aquatic entry here and has no "native_" prefix, so packs refer to it
        // as "leech".
        Add("leech","Leech",1.25f,1.5f,false,false,true);
        // The boss-scale entries set the alias to their own source name.
        Add("native_eikthyr","Eikthyr",3.5f,7,false,false,false,"Eikthyr"); Add("native_elder","gd_king",5,16,true,false,false,"gd_king");
        Add("native_bonemass","Bonemass",5,12,true,false,false,"Bonemass"); Add("native_moder","Dragon",5,10,true,true,false,"Dragon");
        Add("native_yagluth","GoblinKing",5,13,true,false,false,"GoblinKing"); Add("native_queen","SeekerQueen",5,14,false,false,false,"SeekerQueen");
        Add("native_fader","Fader",5,16,true,false,false,"Fader"); Add("native_kall","FrozenKing_p3",5,16,true,false,false,"FrozenKing_p3");
    }
    /// <summary>
    /// Adds 105 native packs: 18 Three groups of four, 10 conflicts, 8 guardian courts of two and 7
    /// courts added directly.
    /// </summary>
    private static void AddNativePacks(List<RiftEncounterPackTemplate> packs)
    {
        // S is a plain monster with level 0 and -1 modifiers. G and H are level-3 monsters with 1
        // and 2 modifiers and raised factors. E and B set the elite and boss roles. Omitted
        // factors take the constructor defaults.
        RiftEncounterPackMember S(string id)=>new(id,RiftEncounterMemberRole.Monster,0,-1);
        RiftEncounterPackMember G(string id)=>new(id,RiftEncounterMemberRole.Monster,3,1,1.05f);
        RiftEncounterPackMember H(string id)=>new(id,RiftEncounterMemberRole.Monster,3,2,1.2f,1.1f);
        RiftEncounterPackMember E(string id)=>new(id,RiftEncounterMemberRole.Elite,0,-1);
        RiftEncounterPackMember B(string id)=>new(id,RiftEncounterMemberRole.Boss,0,-1);
        void Add(string id,string title,string theme,RiftEncounterPackMember[] m)=>packs.Add(new("native_"+id,title,theme,false,false,m));
        // Adds a company, a captain's warband, a hardened patrol and a named retinue; count sets
        // the size of the first two and is 12 unless 6 is passed.
        void Three(string id,string title,string theme,string captain,string melee,string support,int count=12)
        {
            // Support sits where i%4==3: with count 6 only index 3, with 12 indices 3, 7 and 11.
            Add(id+"_company",title+" Company",theme,Enumerable.Range(0,count).Select(i=>G(i%4==3?support:melee)).ToArray());
            // The captain takes index 0, so a 12-member warband has one elite, eight melee and
            // three support.
            Add(id+"_captain",title+" Captain's Warband",theme,Enumerable.Range(0,count).Select(i=>i==0?E(captain):S(i%4==3?support:melee)).ToArray());
            Add(id+"_patrol",title+" Hardened Patrol",theme,new[]{H(melee),H(support),H(melee)});
            Add(id+"_retinue",title+" Named Retinue",theme,new[]{E(captain),H(melee),H(support)});
        }
        // Sapling's captain and support are both native_greydwarf, so its retinue starts with an
        // elite greydwarf and ends with a hardened one.
        Three("rootbound","Rootbound","forest","native_grey_brute","native_greydwarf","native_grey_shaman");Three("sapling","Thornwood","meadows","native_greydwarf","native_greyling","native_greydwarf");
        Three("bogwatch","Bogwatch","swamp","native_draugr_elite","draugr","draugr_archer");Three("venom","Venomwake","swamp","native_poison_skeleton","native_poison_skeleton","native_blob");
        Three("mire","Mirebound","swamp","native_oozer","native_blob","draugr_archer",6);Three("cinderling","Cinderling","swamp","native_surtling","native_surtling","draugr_archer");
        Three("frostfang","Frostfang","mountain","native_fenring","native_ulv","cultist");Three("moonhunt","Moonhunt","mountain","native_fenring","wolf","native_drake",6);
        Three("nightwing","Nightwing","mountain","cultist","native_bat","native_drake",6);Three("plainsreaver","Plains Reaver","plains","native_fuling_brute","fuling","shaman");
        Three("tarwatch","Tarwatch","plains","native_tar_growth","native_tar_growth","fuling",6);Three("needlewing","Needlewing","plains","native_fuling_brute","fuling","native_deathsquito",6);
        Three("amberbrood","Amberbrood","mistlands","native_seeker_soldier","seeker","native_seeker_brood",6);Three("broodling","Broodling","mistlands","seeker","native_seeker_brood","seeker");
        Three("ashcoven","Ash Coven","ashlands","native_charred_mage","charred","native_charred_mage");Three("twitcher","Scorched Skirmisher","ashlands","native_twitcher","native_twitcher","charred_archer");
        Three("emberhide","Emberhide","ashlands","native_asksvin","native_asksvin","native_volture",6);Three("rimewatch","Rimewatch","aurora","native_jotun_dual","native_frozen_grey","native_frostling",6);
        // Same as Add: the "native_" prefix, the given theme and both flags false.
        void Conflict(string id,string title,string theme,RiftEncounterPackMember[] m)=>packs.Add(new("native_"+id,title,theme,false,false,m));
        Conflict("root_colossus","Root Colossus Patrol","forest",new[]{S("native_abomination"),S("native_grey_shaman"),S("native_grey_brute")});
        Conflict("gravewind","Gravewind Procession","swamp",new[]{E("native_draugr_elite"),S("native_wraith"),S("draugr_archer")});
        Conflict("granite_pair","Granite Wardens","mountain",new[]{E("native_stone_golem"),H("native_stone_golem"),S("native_ulv")});
        Conflict("thunderhoof","Thunderhoof Guard","plains",new[]{E("native_lox"),S("native_lox"),S("shaman")});
        Conflict("sky_brood","Sky Brood","mistlands",new[]{S("native_gjall"),S("seeker"),S("native_seeker_brood")});
        Conflict("marrow_host","Marrow Host","ashlands",new[]{E("native_morgen"),S("charred"),S("charred_archer")});
        Conflict("bog_sentries","Bog Sentries","swamp",new[]{S("leech"),S("leech"),S("draugr"),S("draugr_archer")});
        Conflict("bog_oath","The Drowned Oath","swamp",new[]{E("draugr"),S("leech"),S("leech"),S("draugr_archer")});
        Conflict("leech_patrol","Bloodwater Patrol","swamp",new[]{S("leech"),S("leech"),S("leech")});
        Conflict("leech_ward","Bloodwater Ward","swamp",new[]{E("native_draugr_elite"),S("leech"),S("leech")});
        // Each boss yields two guardian packs: a four-member court (boss, two a, one b) and a
        // three-member procession (boss, a, b).
        void GuardianCourt(string id,string title,string theme,string boss,string a,string b)
        {
            packs.Add(new("native_"+id+"_court",title+" Court",theme,false,true,new[]{B(boss),S(a),S(a),S(b)}));
            packs.Add(new("native_"+id+"_procession",title+" Procession", theme,false,true,new[]{B(boss),S(a),S(b)}));
        }
        GuardianCourt("eikthyr","Antlered Thunder","meadows","native_eikthyr","native_greydwarf","native_grey_shaman");
        GuardianCourt("elder","The Broken Elder","forest","native_elder","native_grey_brute","native_grey_shaman");
        GuardianCourt("bonemass","The Mire Sovereign","swamp","native_bonemass","native_blob","native_poison_skeleton");
        GuardianCourt("moder","Mother of the Rime","mountain","native_moder","wolf","native_drake");
        GuardianCourt("yagluth","The Hollow King","plains","native_yagluth","fuling","shaman");
        GuardianCourt("queen","The Fractured Queen","mistlands","native_queen","seeker","native_seeker_brood");
        GuardianCourt("fader","The Last Ember","ashlands","native_fader","charred","native_charred_mage");
        GuardianCourt("kall","The Winter King","aurora","native_kall","native_frozen_grey","native_frostling");
        // These guardian courts are added directly, without the "native_" prefix; each Boss member
        // here still needs a boss tier rule.
        packs.Add(new("sentinel_guardian_court","Hollow Sentinel's Guardian Court","aurora",false,true,new[]{B("named_sentinel"),S("wolf"),S("wolf"),S("cultist")}));
        packs.Add(new("oracle_guardian_court","Broken Oracle's Guardian Court","aurora",false,true,new[]{B("named_oracle"),S("cultist"),S("cultist"),S("wolf")}));
        packs.Add(new("guardian_troll_court","Brakk's Broken Vault Court","moon",false,true,new[]{B("troll"),S("wolf"),S("wolf"),S("cultist")}));
        packs.Add(new("guardian_rootmaw_court","Rootmaw's Buried Court","forest",false,true,new[]{B("native_abomination"),S("native_grey_brute"),S("native_grey_brute"),S("native_grey_shaman")}));
        packs.Add(new("guardian_granite_court","Torv's Mountain Court","mountain",false,true,new[]{B("native_stone_golem"),S("wolf"),S("wolf"),S("cultist")}));
        packs.Add(new("guardian_bannerbreaker_court","Grukk's Warcaller Court","plains",false,true,new[]{B("native_fuling_brute"),S("fuling"),S("fuling"),S("shaman")}));
        packs.Add(new("guardian_marrowlord_court","Marrowlord's Hollow Court","ashlands",false,true,new[]{B("native_morgen"),S("charred"),S("charred"),S("charred_archer")}));
    }
    /// <summary>
    /// With boss true, five ids get boss titles and every other id falls through to the non-boss
    /// lookup, which stops after one step. Example: native_stone_golem gives "Torv, Heart of the
    /// Mountain" as boss and "Torv, Granite Warden" otherwise, and "troll" gives null when boss is
    /// false.
    /// </summary>
    internal static string NativeTitle(string id,bool boss)=>boss?id switch
    {
        "troll"=>"Brakk, Lord of the Broken Vault","native_abomination"=>"Rootmaw, the Buried Colossus","native_stone_golem"=>"Torv, Heart of the Mountain",
        "native_fuling_brute"=>"Grukk, Warcaller of the Rift","native_morgen"=>"Marrowlord, Keeper of the Hollow",_=>NativeTitle(id,false)}:id switch
    {
        "native_greydwarf"=>"Grask, Thornwood Watcher","native_grey_brute"=>"Bramm, Rootbound Captain","native_draugr_elite"=>"Voldr, Oath of the Mire",
        "native_poison_skeleton"=>"Neth, the Venom-Bound","native_oozer"=>"Murk, the Engorged","native_surtling"=>"Sear, Cinder of the Bog",
        "native_fenring"=>"Varul, Moonhunt Alpha","native_fuling_brute"=>"Grukk, the Bannerbreaker","native_tar_growth"=>"Pitchmaw, the Black Hunger",
        "native_seeker_soldier"=>"Kethra, Amber Bulwark","native_charred_mage"=>"Vesha, Oracle of Ash","native_twitcher"=>"Rattle, the Unquiet",
        "native_asksvin"=>"Raukr, Emberhide","native_jotun_dual"=>"Hrold, the Twofold Frost","native_stone_golem"=>"Torv, Granite Warden",
        "native_lox"=>"Hruna, Thunderhoof","native_morgen"=>"Marrowlord, the Hollow","native_eikthyr"=>"Antlered Thunder, Echo of Eikthyr",
        "native_elder"=>"The Broken Elder","native_bonemass"=>"The Mire Sovereign","native_moder"=>"Mother of the Rime",
        "native_yagluth"=>"The Hollow King","native_queen"=>"The Fractured Queen","native_fader"=>"The Last Ember","native_kall"=>"The Winter King",_=>null};
    /// <summary>
    /// Adds three void creatures. The stalker and cantor take both prefab fields from
    /// VoidCreatureRules.Prefab, while the blob uses a literal prefab name.
    /// </summary>
    private static void AddVoidCreatures(List<RiftEncounterCreature> creatures)
    {
        creatures.Add(new("void_stalker",VoidCreatureRules.Prefab(VoidKind.Stalker),VoidCreatureRules.Prefab(VoidKind.Stalker),0.7f,1.8f,false));
        // The cantor is the only ranged void creature, and the only one with an alias.
        creatures.Add(new("void_cantor",VoidCreatureRules.Prefab(VoidKind.Cantor),VoidCreatureRules.Prefab(VoidKind.Cantor),0.7f,3f,true,"FrozenKing_p3"));
        creatures.Add(new("void_blob","Beyond_VoidBlob","Beyond_VoidBlob",0.8f,1.2f,false));
    }

    /// <summary>
    /// Adds two void packs with theme "void", both flags false, and explicit 0 factors for every
    /// plain monster.
    /// </summary>
    private static void AddVoidPacks(List<RiftEncounterPackTemplate> packs)
    {
        packs.Add(new RiftEncounterPackTemplate("void_rift_hunters","Hunters from the Hollow","void",false,false,new[]{
            new RiftEncounterPackMember("void_stalker",RiftEncounterMemberRole.Monster,0,-1,0,0),
            new RiftEncounterPackMember("void_blob",RiftEncounterMemberRole.Monster,0,-1,0,0),new RiftEncounterPackMember("void_blob",RiftEncounterMemberRole.Monster,0,-1,0,0),
            new RiftEncounterPackMember("void_stalker",RiftEncounterMemberRole.Monster,0,-1,0,0),new RiftEncounterPackMember("void_blob",RiftEncounterMemberRole.Monster,0,-1,0,0),
            new RiftEncounterPackMember("void_stalker",RiftEncounterMemberRole.Monster,0,-1,0,0)}));
        // The cantor is the only elite, with factors 1 and 1.1.
        packs.Add(new RiftEncounterPackTemplate("void_hollow_retinue","The Hollow Cantor's Retinue","void",false,false,new[]{
            new RiftEncounterPackMember("void_cantor",RiftEncounterMemberRole.Elite,0,-1,1f,1.1f),
            new RiftEncounterPackMember("void_stalker",RiftEncounterMemberRole.Monster,0,-1,0,0),
            new RiftEncounterPackMember("void_blob",RiftEncounterMemberRole.Monster,0,-1,0,0),new RiftEncounterPackMember("void_stalker",RiftEncounterMemberRole.Monster,0,-1,0,0)}));
    }

    /// <summary>
    /// The boss flag is ignored; only "void_cantor" has a name.
    /// </summary>
    internal static string VoidTitle(string id,bool boss)=>id switch
    {
        "void_cantor"=>"Nyra, Voice of the Hollow",_=>null};

    /// <summary>
    /// Prefixes the id with "conclave_"; sentry gets 0.1 as the first factor, every other id 1, and
    /// the second factor is 0.
    /// </summary>
    internal static RiftEncounterPackMember Mix(string id)=>new("conclave_"+id,RiftEncounterMemberRole.Monster,0,-1,id=="sentry"?.1f:1f,0);
    /// <summary>
    /// Elite-role conclave member with factors 1 and 1.1; Cycle uses it for captains.
    /// </summary>
    internal static RiftEncounterPackMember Gold(string id)=>new("conclave_"+id,RiftEncounterMemberRole.Elite,0,-1,1,1.1f);
    /// <summary>
    /// Always twelve members, cycling through the array by i%cycle.Length; an empty array throws
    /// DivideByZeroException for any index that reaches the modulo. A captain replaces index 0 with
    /// a Gold elite.
    /// </summary>
    internal static RiftEncounterPackMember[] Cycle(string[] cycle,string captain=null)=>Enumerable.Range(0,12).Select(i=>i==0&&captain!=null?Gold(captain):Mix(cycle[i%cycle.Length])).ToArray();
    /// <summary>
    /// Unlike Mix, it adds no prefix, so it matches the full id "conclave_sentry".
    /// </summary>
    internal static RiftEncounterPackMember Member(string id)=>new(id,RiftEncounterMemberRole.Monster,0,-1,id=="conclave_sentry"?.1f:1f,0);
    /// <summary>
    /// Level 3 with one modifier and a 1.05 factor.
    /// </summary>
    internal static RiftEncounterPackMember Veteran(string id)=>new(id,RiftEncounterMemberRole.Monster,3,1,1.05f,0);
    /// <summary>
    /// Level 3 with two modifiers and factors 1.2 and 1.1.
    /// </summary>
    internal static RiftEncounterPackMember Champion(string id)=>new(id,RiftEncounterMemberRole.Monster,3,2,1.2f,1.1f);
    /// <summary>
    /// Conclave ids get factors 1 and 1.1, and every other id gets 0 and 0.
    /// </summary>
    internal static RiftEncounterPackMember Elite(string id)=>id.StartsWith("conclave_",StringComparison.Ordinal)
        ?new RiftEncounterPackMember(id,RiftEncounterMemberRole.Elite,0,-1,1,1.1f)
        :new RiftEncounterPackMember(id,RiftEncounterMemberRole.Elite,0,-1,0,0);
    /// <summary>
    /// Colossus 0.1, immortal 0.4, archon 0.15, and 1 for every other id, including non-conclave
    /// ids.
    /// </summary>
    internal static RiftEncounterPackMember Boss(string id)=>new(id,RiftEncounterMemberRole.Boss,0,-1,id switch{"conclave_colossus"=>.1f,"conclave_immortal"=>.4f,"conclave_archon"=>.15f,_=>1f},0);
}
