/*
 * Builds canonical JSON projections of affix definitions, gem definitions and item implicits, and
 * decides whether an item may be newly listed or bought on the marketplace. Each projection checks
 * bounds first and throws the codec's Bad() error when a value is out of range. Collections are
 * sorted ordinally so that the same data gives the same text and hashes. Listing and buying share
 * one check: it rejects the wrong schema or catalogue profile, admits the item to get a donor
 * template, and reads the item's typed row. It then resolves the affixes named there into
 * eligibility facts and hands them, with the row, to the fresh-trade policy for the verdict.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PassiveTree;
using PassiveTree.Loot;
using System.Reflection;
using Beyond.Core;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Beyond.Plugin.Integration;

internal static partial class MarketplaceItems
{
    /// <summary>
    /// Rejects a definition before any projection if its id fails the codec's 128-character id
    /// check, it has no mods or more than eight, or it has null or more than 64 tiers. Float values
    /// pass through F and are stored under keys ending in Bits.
    /// </summary>
    private static Newtonsoft.Json.Linq.JObject TypedDefinition(LootCatalog.AffixDef d)
    {
        if (!MarketplaceItemsCodec.Id(d.Id, 128) || d.Mods == null || d.Mods.Count<1 || d.Mods.Count>8 || d.Tiers == null || d.Tiers.Count>64) throw MarketplaceItemsCodec.Bad();
        // A mod's shape is projected through TypedMod only when HasShape is set, otherwise as an
        // explicit JSON null. A null subject list becomes an empty array.
        var result=new Newtonsoft.Json.Linq.JObject{["id"]=d.Id,["revision"]=d.Rev,["place"]=(int)d.Place,["target"]=(int)d.Target,
            ["group"]=d.Group??"",["minLevel"]=d.MinLevel,["maxLevel"]=d.MaxLevel,["weightBits"]=F(d.Weight),["generation"]=d.Generation,
            ["enchant"]=d.Enchant,["scaled"]=d.Scaled,["families"]=Strings(d.Families),["allowAll"]=Strings(d.AllowAll),
            ["allowAny"]=Strings(d.AllowAny),["denyAny"]=Strings(d.DenyAny),
            ["mods"]=new Newtonsoft.Json.Linq.JArray(d.Mods.Select(static m=>{var mod=new Newtonsoft.Json.Linq.JObject{["stat"]=(int)m.Stat,["form"]=(int)m.Form,
                ["subjects"]=new Newtonsoft.Json.Linq.JArray((m.Overs??Array.Empty<Subject>()).Select(static v=>(int)v)),["scaleBits"]=F(m.Scale),["hasShape"]=m.HasShape,
                ["shape"]=m.HasShape?TypedMod(m.Shape):Newtonsoft.Json.Linq.JValue.CreateNull()};return mod;})),
            ["tiers"]=new Newtonsoft.Json.Linq.JArray(d.Tiers.Select(static t=>new Newtonsoft.Json.Linq.JObject{["id"]=t.Id,["minBits"]=F(t.Min),["maxBits"]=F(t.Max),
                ["stepBits"]=F(t.Step),["minLevel"]=t.MinLevel,["maxLevel"]=t.MaxLevel,["weightBits"]=F(t.Weight),["special"]=t.Special,
                ["reserved"]=TierNames.Reserved(t.Id)}))};
        // The fingerprint hashes the compact text of the object before the property exists, and
        // AddFirst then puts it at the front. Adding it earlier would make the fingerprint part of
        // its own hash.
        result.AddFirst(new Newtonsoft.Json.Linq.JProperty("fingerprint",MarketplaceItemsCodec.Hash(((Newtonsoft.Json.Linq.JToken)result).ToString(Newtonsoft.Json.Formatting.None))));
        return result;
    }
    /// <summary>
    /// Projects one mod with every enum written as an int. Null subject or gate lists become empty
    /// arrays.
    /// </summary>
    private static Newtonsoft.Json.Linq.JObject TypedMod(Mod m)=>new(){["stat"]=(int)m.Key,["form"]=(int)m.Form,["valueBits"]=F(m.Value),["source"]=(int)m.Source,
        ["from"]=(int)m.From,["perBits"]=F(m.Per),["count"]=m.Count,["cooldownBits"]=F(m.Cooldown),["capBits"]=F(m.Cap),
        ["subjects"]=new Newtonsoft.Json.Linq.JArray((m.Overs??Array.Empty<Subject>()).Select(static v=>(int)v)),["gates"]=new Newtonsoft.Json.Linq.JArray((m.Gates??Array.Empty<Gate>()).Select(static g=>new Newtonsoft.Json.Linq.JObject{["when"]=(int)g.When,["thresholdBits"]=F(g.Threshold),["after"]=(int)g.After,["over"]=(int)g.Over}))};
    /// <summary>
    /// Copies public instance fields by reflection. Any field type not handled below throws
    /// InvalidOperationException, unless it is one of the five collections projected explicitly
    /// after the loop.
    /// </summary>
    private static Newtonsoft.Json.Linq.JObject TypedPublicFields(PassiveTree.Gems.GemDef gem)
    {
        var result=new Newtonsoft.Json.Linq.JObject{["id"]=gem.Id};
        // Sorting field names ordinally makes the key order independent of the order reflection
        // returns fields in.
        foreach(var field in typeof(PassiveTree.Gems.GemDef).GetFields(BindingFlags.Instance|BindingFlags.Public).OrderBy(static f=>f.Name,StringComparer.Ordinal))
        {
            // Id is skipped because it was already written as the first property.
            if(field.Name=="Id") continue;var value=field.GetValue(gem);
            if(value==null) result[field.Name]=Newtonsoft.Json.Linq.JValue.CreateNull();
            else if(value is string text) result[field.Name]=text;
            else if(value is float number) result[field.Name]=F(number);
            else if(value is int integer) result[field.Name]=integer;
            else if(value is bool flag) result[field.Name]=flag;
            else if(field.FieldType.IsEnum) result[field.Name]=Convert.ToInt32(value,System.Globalization.CultureInfo.InvariantCulture);
            else if(field.Name is not "Params" and not "PctParam" and not "Drawbacks" and not "Counts" and not "Grows") throw new InvalidOperationException("A gem definition contains an unreviewed field type.");
        }
        // Each of the five collections may hold at most 64 entries, so 65 in any one of them
        // throws.
        if(gem.Params.Count>64||gem.PctParam.Count>64||gem.Drawbacks.Count>64||gem.Counts.Count>64||gem.Grows.Count>64)throw MarketplaceItemsCodec.Bad();
        // Every parameter pair must pass SafeReal. Keys of the percentage and count maps, and
        // entries of Drawbacks and Grows, must be ids of at most 64 characters.
        if(gem.Params.Any(static pair=>!MarketplaceItemsCodec.SafeReal(pair.Key,pair.Value))||gem.PctParam.Keys.Concat(gem.Drawbacks).Concat(gem.Counts.Keys).Concat(gem.Grows).Any(static key=>!MarketplaceItemsCodec.Id(key,64)))throw MarketplaceItemsCodec.Bad();
        // Keyed collections are sorted by key and plain lists by value, so the output stays stable
        // whatever their enumeration order.
        result["percentageParameters"]=new Newtonsoft.Json.Linq.JArray(gem.PctParam.OrderBy(static p=>p.Key,StringComparer.Ordinal).Select(static p=>new Newtonsoft.Json.Linq.JObject{["key"]=p.Key,["value"]=p.Value}));
        result["drawbacks"]=new Newtonsoft.Json.Linq.JArray(gem.Drawbacks.OrderBy(static id=>id,StringComparer.Ordinal));
        result["counts"]=new Newtonsoft.Json.Linq.JArray(gem.Counts.OrderBy(static p=>p.Key,StringComparer.Ordinal).Select(static p=>new Newtonsoft.Json.Linq.JObject{["key"]=p.Key,["value"]=(int)p.Value}));
        result["grows"]=new Newtonsoft.Json.Linq.JArray(gem.Grows.OrderBy(static id=>id,StringComparer.Ordinal));
        // Unlike the other collections, parameters keep the collection's own enumeration order,
        // and their values go through F.
        result["parameters"]=new Newtonsoft.Json.Linq.JArray(gem.Params.Select(p=>new Newtonsoft.Json.Linq.JObject{["key"]=p.Key,["valueBits"]=F(p.Value)}));
        return result;
    }
    /// <summary>
    /// Listing and buying apply the same eligibility rule.
    /// </summary>
    internal static bool CanList(MarketplaceItemsItem item,out string reason)
    {
        return CanTradeFresh(item,out reason);
    }
    internal static bool CanBuy(MarketplaceItemsItem item,out string reason)
    {
        return CanTradeFresh(item,out reason);
    }
    /// <summary>
    /// Returns false with a user-facing reason when the item may not be freshly traded.
    /// </summary>
    private static bool CanTradeFresh(MarketplaceItemsItem item,out string reason)
    {
        // This default reason covers every early rejection that doesn't set its own.
        reason="This item type is unavailable for new marketplace trades.";
        // Only the exception types listed in the filter are turned into false, with the exception
        // message as the reason; any other exception propagates to the caller.
        try
        {
            // Only schema 2 items pass, and only while the typed profile is the very instance
            // Current616; this is a reference comparison, not value equality.
            if(item==null||item.Schema!=2||!ReferenceEquals(_typedProfile,MarketplaceCatalogueProfiles.Current616)) return false;
            if(!CurrentReviewedSellableCoverageReady) return false;
            if(!MarketplaceTradableRootPolicy.FreshPrefab(item.Prefab)) { reason="NPC combat equipment cannot be traded on the marketplace."; return false; }
            var template=TypedAdmission(item);
            var row=_typedRows![item.Prefab];
            var family=(string)row["family"]!;
            var familyDefinition=row["semantic"]?["familyDefinition"];
            // Affix ids that LootCatalog.Find does not resolve to an AffixDef are dropped by
            // OfType instead of failing the check.
            var definitions=((Newtonsoft.Json.Linq.JArray)row["affixIds"]!).Select(id=>LootCatalog.Find((string)id!)).OfType<LootCatalog.AffixDef>().ToArray();
            var facts=TypedMarketEligibility(item.Prefab,template,family,definitions,familyDefinition);
            return MarketplaceItemsTypedFreshPolicy.Allows(row,facts,out reason);
        }
        catch(Exception exception) when(exception is InvalidOperationException or IOException or Newtonsoft.Json.JsonException or ArgumentException or OverflowException or NotSupportedException) { reason=exception.Message; return false; }
    }
    /// <summary>
    /// When a legacy capability is known, it replaces the typed analysis, though quest items still
    /// come out false. Otherwise the typed check runs without a family definition.
    /// </summary>
    private static Newtonsoft.Json.Linq.JObject PreprojectionMarketEligibility(string id,ItemDrop.ItemData donor,string family,LootCatalog.AffixDef[] definitions)
    {
        var legacy=LegacyMarketCapability(id,family);
        if(legacy!=null)
            return MarketplaceItemsTypedFreshPolicy.Projection(legacy.Value&&!donor.m_shared.m_questItem,ShopCatalogue.Offers.Any(offer=>string.Equals(offer.Prefab,id,StringComparison.Ordinal)));
        return TypedMarketEligibility(id,donor,family,definitions,null);
    }
    /// <summary>
    /// Only the gear and jewel families can have a supported roll. Other families are still
    /// projected, with the flag false.
    /// </summary>
    private static Newtonsoft.Json.Linq.JObject TypedMarketEligibility(string id,ItemDrop.ItemData donor,string family,LootCatalog.AffixDef[] definitions,Newtonsoft.Json.Linq.JToken? familyDefinition)
    {
        // Requires the item-kind and affix-catalogue compatibility features before reading either
        // of them.
        Pov6Compatibility.Require("Marketplace fresh item eligibility",new[]{"items.kinds","affixes.catalog"});
        var hasSupportedRoll=false;
        if(family is "gear" or "jewel")
        {
            var unique=UniqueGear.Find(id);
            // A unique item needs at least one row, and null Rows counts as none. When a family
            // definition is given, its rules.rows must also be a non-empty array.
            if(unique!=null) hasSupportedRoll=unique.Rows?.Count>0&&(familyDefinition==null||familyDefinition["rules"]?["rows"] is Newtonsoft.Json.Linq.JArray rows&&rows.Count>0);
            else if(familyDefinition?["rules"]?["kind"]?.Value<string>()=="legacy-loot-v1") hasSupportedRoll=LegacyMarketCapability(id,family)==true;
            else if(Valheiman.Api.Items.Kind(donor)=="gear"||(family=="jewel"&&PassiveTree.Jewels.Find(id)?.Base!=null)) foreach(var def in definitions)
            {
                // An affix counts only if it generates, isn't an enchant and has positive weight.
                // The first tier that the policy can generate, that yields a probe level, and that
                // the catalogue lets roll on the donor at that level sets the flag and stops both
                // loops.
                if(def.Generation&&!def.Enchant&&def.Weight>0f) foreach(var tier in def.Tiers)
                        if(MarketplacePov615Policy.CanGenerateTier(tier.Id,tier.Special,TierNames.Reserved(tier.Id),def.Weight,tier.Weight)&&MarketplaceItemsTypedFreshPolicy.TryProbeLevel(def.MinLevel,def.MaxLevel,tier.MinLevel,tier.MaxLevel,out var level)&&Valheiman.Api.AffixCatalog.CanRollOn(def.Id,donor,level)){hasSupportedRoll=true;break;}
                if(hasSupportedRoll)break;
            }
        }
        // Quest items are never eligible, whichever branch set the flag.
        if(donor.m_shared.m_questItem)hasSupportedRoll=false;
        // Shop membership is an exact ordinal match on the prefab name.
        var isShopPrefab=ShopCatalogue.Offers.Any(offer=>string.Equals(offer.Prefab,id,StringComparison.Ordinal));
        return MarketplaceItemsTypedFreshPolicy.Projection(hasSupportedRoll,isShopPrefab);
    }
    private static Newtonsoft.Json.Linq.JArray TypedImplicitProjection(ItemDrop.ItemData donor,bool current=false)
    {
        if(donor?.m_dropPrefab==null)throw MarketplaceItemsCodec.Bad();var prefab=donor.m_dropPrefab.name;
        // With current set, the prefab must satisfy the donor scope policy; otherwise it only
        // needs to pass the 128-character id check.
        if(!(current?MarketplaceDonorScopePolicy.Prefab(prefab):MarketplaceItemsCodec.Id(prefab,128)))throw MarketplaceItemsCodec.Bad();
        // Reads the private static bases registry by reflection. The exact dictionary type is
        // checked, so a different layout throws InvalidOperationException instead of being
        // misread.
        var ranges=PassiveTree.Implicits.Ranges(donor);var field=typeof(PassiveTree.Implicits).GetField("bases",BindingFlags.NonPublic|BindingFlags.Static|BindingFlags.DeclaredOnly);
        if(field==null||field.FieldType!=typeof(Dictionary<string,List<(PassiveTree.Implicits.Def Def,int Minimum,int Maximum)>>)
            ||field.GetValue(null) is not Dictionary<string,List<(PassiveTree.Implicits.Def Def,int Minimum,int Maximum)>> all)
            throw new InvalidOperationException("The pinned implicit registry layout requires review.");
        // A prefab with no registered implicits yields an empty array, but only when its resolved
        // ranges are empty too.
        if(!all.TryGetValue(prefab,out var defs)){if(ranges.Count!=0)throw MarketplaceItemsCodec.Bad();return new Newtonsoft.Json.Linq.JArray();}
        // At most 16 implicits are allowed, and there must be exactly one resolved range per
        // registration.
        if(defs==null||defs.Count>16||ranges.Count!=defs.Count)throw MarketplaceItemsCodec.Bad();
        var ids=new HashSet<string>(StringComparer.Ordinal);var rows=new Newtonsoft.Json.Linq.JArray();
        foreach(var(def,registeredMin,registeredMax) in defs)
        {
            // Ids must be unique, and every bound must lie within ±1,000,000. Registered and
            // resolved ranges must not be inverted, so a registered 5..3 throws, while the
            // definition's own Min and Max are only bounded, not ordered.
            if(def==null||!MarketplaceItemsCodec.Id(def.Id,64)||!ids.Add(def.Id)||!MarketplaceItemsCodec.Plain(def.Text,2048)
                ||!ranges.TryGetValue(def.Id,out var resolved)||registeredMin<-1_000_000||registeredMax>1_000_000||registeredMax<registeredMin
                ||def.Min<-1_000_000||def.Min>1_000_000||def.Max<-1_000_000||def.Max>1_000_000
                ||resolved.Minimum<-1_000_000||resolved.Maximum>1_000_000||resolved.Maximum<resolved.Minimum)
                throw MarketplaceItemsCodec.Bad();
            // The scalar fingerprint covers only id, text and definition bounds, so changes to
            // registered or resolved ranges or to delegates leave it unchanged.
            var scalarFacts=new Newtonsoft.Json.Linq.JObject{["id"]=def.Id,["text"]=def.Text,
                ["definitionMinimum"]=def.Min,["definitionMaximum"]=def.Max};
            rows.Add(new Newtonsoft.Json.Linq.JObject{["id"]=def.Id,["text"]=def.Text,["definitionMinimum"]=def.Min,["definitionMaximum"]=def.Max,
                ["registeredMinimum"]=registeredMin,["registeredMaximum"]=registeredMax,["minimum"]=resolved.Minimum,["maximum"]=resolved.Maximum,
                ["shown"]=TypedImplicitDelegate(def.Shown,current),["grants"]=TypedImplicitDelegate(def.Grants,current),["grantsMany"]=TypedImplicitDelegate(def.GrantsMany,current),
                ["scalarFingerprint"]=MarketplaceItemsCodec.Hash(scalarFacts.ToString(Newtonsoft.Json.Formatting.None))});
        }
        // Serialises the rows compactly, parses that text with the codec's Object, and returns the
        // rows from the parsed result.
        return (Newtonsoft.Json.Linq.JArray)MarketplaceItemsCodec.Object(new Newtonsoft.Json.Linq.JObject{["rows"]=rows}.ToString(Newtonsoft.Json.Formatting.None))["rows"]!;
    }
}
