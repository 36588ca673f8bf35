/*
 * Turns unique-item line trees into bounded JSON, and builds ascension reference rows through a
 * capture object that runs the `Capture` enumerator in short time slices. A host calls `Step`
 * repeatedly until it returns true, then asks `Row` for one item at a time. Each row is checked
 * against the live `ObjectDB`, the recipe data and the cached biome and craft-level maps, and a
 * row that fails becomes an "unavailable" object instead of an error. `CheckResidentReferences`
 * compares the private cache inside `ItemAscension`, read by reflection, with the policy table one
 * stage, class and metric at a time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using Newtonsoft.Json.Linq;
using AS = PassiveTree.Loot.ItemAscension;
using UG = PassiveTree.Loot.UniqueGear;
using LC = PassiveTree.Loot.LootCatalog;

namespace Beyond.Plugin.Integration
{
    internal static partial class MarketplaceItems
    {
        /// <summary>
        /// Recurses into `OneOf` children with `depth+1` and one shared `budget`, so `budget`
        /// counts every line in the whole tree. A root called with depth 0 and budget 0 accepts at
        /// most 256 lines, and any line at depth 7 throws.
        /// </summary>
        internal static JObject UniqueLineJson(PassiveTree.Loot.UniqueItems.Line line,int depth,ref int budget)
        {
            // Any out-of-range count, a null list or a null line rejects the whole tree instead of
            // writing part of it.
            if(line is null||depth>6||++budget>256||line.OneOf==null||line.OneOf.Count>128||line.Pool==null||line.Pool.Count>1024||line.Count<1||line.Count>128) throw MarketplaceItemsCodec.Bad();
            var oneOf=new JArray();
            foreach(PassiveTree.Loot.UniqueItems.Line child in line.OneOf) oneOf.Add(UniqueLineJson(child,depth+1,ref budget));
            var pool=new JArray();
            foreach(PassiveTree.Loot.UniqueItems.PoolEntry entry in line.Pool){
                // A pool entry whose minimum is above its maximum, for example Min 5 and Max 2, is
                // rejected.
                if(entry is null||entry.Min>entry.Max) throw MarketplaceItemsCodec.Bad();
                pool.Add(new JObject {
                    ["reference"]=LegacyString(entry.Ref,128), ["minimumBits"]=LegacyBits(entry.Min),
                    ["maximumBits"]=LegacyBits(entry.Max), ["weightBits"]=LegacyBits(entry.Weight),
                });
            }
            return new JObject {
                ["affix"]=LegacyString(line.Affix,128), ["count"]=line.Count, ["hasRange"]=line.HasRange,
                ["minimumBits"]=LegacyBits(line.Min), ["maximumBits"]=LegacyBits(line.Max), ["weightBits"]=LegacyBits(line.Weight),
                ["refDomain"]=LegacyString(line.Ref,32), ["distinct"]=line.Distinct, ["pool"]=pool, ["oneOf"]=oneOf
            };
        }

        private sealed partial class AscensionReferenceCapture:IDisposable
        {
            /// <summary>
            /// All of this state is filled while the capture runs and cleared by `Dispose`.
            /// </summary>
            private ObjectDB _database; private Beyond.Core.MarketplaceAscension616Recipes _recipes; private Beyond.Core.MarketplaceAscension616Policy.Table _table; private Dictionary<string,int> _biomes; private Dictionary<string,int> _craftCache; private IEnumerator<int> _build;
            /// <summary>
            /// Starts out as "unavailable" and is replaced with "source-incompatible" when a step
            /// fails.
            /// </summary>
            internal JObject Root{get;private set;}=AscensionUnavailable("unavailable");
            /// <summary>
            /// Copied into every row as `referenceTableSha256`.
            /// </summary>
            string _fingerprint="";
            /// <summary>
            /// Only creates the enumerator, so no work happens until the first `Step`.
            /// </summary>
            internal AscensionReferenceCapture(){_build=Capture().GetEnumerator();}
            internal bool Step()
            {
                // A false result means more work remains, and true means finished or failed. After
                // the enumerator has been released, every later call returns true at once.
                NativeThread(); if(_build==null) return true;
                var timer=Stopwatch.StartNew(); int steps=0;
                // An exception that `AscensionCaptureFailure` accepts drops all state, sets `Root`
                // to "source-incompatible" and ends the capture.
                try{
                    // A slice ends after 16 advances or 2 ms. For example, if each advance takes
                    // 0.6 ms, the slice stops after the fourth.
                    while(_build.MoveNext()){ steps++; if(steps>=16||timer.Elapsed.TotalMilliseconds>=2) return false; }
                    _build.Dispose(); _build=null; return true;
                }catch(Exception ex) when(AscensionCaptureFailure(ex)){ Dispose(); Root=AscensionUnavailable("source-incompatible"); return true; }
            }
            /// <summary>
            /// Summon items get their stage from the private `SummonStage` enum, clamped to 0..7,
            /// so an enum value of 9 becomes 7. Every other class reads its biome from the recipes.
            /// Either way, the result must agree with any biome already seen for this id.
            /// </summary>
            int BaseBiome(string id,string cls)
            {
                if(_recipes==null||_biomes==null)throw AscensionBad();
                int expected;
                if(cls=="summon"){
                    var method=typeof(AS).GetMethod("SummonStage",BindingFlags.DeclaredOnly|BindingFlags.NonPublic|BindingFlags.Static,null,new[]{typeof(string)},null);if(method==null||!method.ReturnType.IsEnum)throw AscensionBad();expected=Math.Max(0,Math.Min(7,Convert.ToInt32(method.Invoke(null,new object[]{id}),CultureInfo.InvariantCulture)));
                }else if(!_recipes.TryBaseBiome(id,out expected))throw AscensionBad();
                // An id with no observed biome skips this cross-check.
                if(_biomes.TryGetValue(id,out int observed)&&observed!=Beyond.Core.MarketplaceAscension616Policy.Biomes[expected])throw AscensionBad();
                return expected;
            }
            /// <summary>
            /// Runs on every `Row` call, so a cached level that no longer matches its derived level
            /// fails each later row.
            /// </summary>
            void CheckCraftCache()
            {
                if(_recipes==null||_craftCache==null)throw AscensionBad();
                int native;
                foreach(var pair in _craftCache){
                    if(!_recipes.TryDerivedLevel(pair.Key,out native)||pair.Value!=native)throw AscensionBad();
                }
            }
            internal JObject Row(string id,ItemDrop.ItemData donor)
            {
                // A different `ObjectDB` instance means the captured references are out of date.
                if(_table==null||_recipes==null||_database!=ObjectDB.instance)return AscensionUnavailable("reference-unavailable");
                try{
                    RequireCurrentAscensionRuntime();
                    // The donor must be the exact prefab object registered under `id`, not merely
                    // one with the same name.
                    if(donor?.m_shared==null||donor.m_dropPrefab==null||donor.m_dropPrefab.name!=id||!ReferenceEquals(_database.GetItemPrefab(id),donor.m_dropPrefab))throw AscensionBad();
                    var shared=donor.m_shared; var cls=AS.ClassOf(shared,id); var hands=AscensionHands(shared); var def=UG.Find(id);
                    // Items without a class, and unique items, use base biome 0 and skip the biome
                    // lookup.
                    int baseIndex=cls==null||def!=null?0:BaseBiome(id,cls); CheckCraftCache();
                    if(shared.m_damages.m_nonPlayer!=0f||shared.m_damagesPerLevel.m_nonPlayer!=0f)throw AscensionBad();
                    // When `rolls` is null, the row falls back to `oneHanded` false and a scale of
                    // 1.
                    LC.ItemBaseRolls.TryGetValue(id,out LC.BaseRollDef rolls);
                    bool armour=hands=="armour";
                    // Armour fills the third and fourth metrics from its armour values and writes
                    // 0 for deflection. Every other item uses its block power and deflection
                    // values.
                    uint[]metrics={F(shared.m_maxDurability),F(shared.m_durabilityPerLevel),F(armour?shared.m_armor:shared.m_blockPower),F(armour?shared.m_armorPerLevel:shared.m_blockPowerPerLevel),F(armour?0f:shared.m_deflectionForce),F(armour?0f:shared.m_deflectionForcePerLevel)};
                    return new JObject {
                        ["version"]=1,["ready"]=true,["referenceTableSha256"]=_fingerprint,["class"]=AscensionNull(cls),
                        ["hands"]=AscensionNull(hands),["baseBiome"]=baseIndex,["uniqueLevel"]=def==null?(JToken)JValue.CreateNull():def.Level,
                        ["station"]=AscensionNull(_recipes.Station(id)),["oneHanded"]=rolls!=null&&rolls.OneHandedAscension,["useDurability"]=shared.m_useDurability,
                        ["ascensionScaleBits"]=F(rolls==null?1f:rolls.AscensionDamage),["damageBits"]=new JArray(AscensionVector(shared.m_damages)),["growthBits"]=new JArray(AscensionVector(shared.m_damagesPerLevel)),["metrics"]=new JArray(metrics)
                    };
                }catch(Exception ex) when(AscensionCaptureFailure(ex)){return AscensionUnavailable("donor-incompatible");}
            }
            /// <summary>
            /// `rows` and `originals` are paired by index with the resident rows, so all three
            /// lists must share one order.
            /// </summary>
            void CheckResidentReferences(IReadOnlyList<Beyond.Core.MarketplaceAscension616Policy.Reference> rows,IReadOnlyList<(ItemDrop.ItemData.SharedData,Recipe)> originals)
            {
                var holder=typeof(AS).GetField("refs",BindingFlags.DeclaredOnly|BindingFlags.NonPublic|BindingFlags.Static);
                if(holder==null)throw AscensionBad();
                object refs=holder.GetValue(null);
                // A null `refs` field means nothing is cached yet, so there is nothing to compare.
                if(refs==null)return;
                // The cache must be the nested `Refs` type, built from this same database, with
                // the current item count and one resident row per reference.
                if(refs.GetType().DeclaringType!=typeof(AS)||refs.GetType().Name!="Refs"||ReadField(refs,"Db")!=(object)_database||!(ReadField(refs,"Items") is int count)||count!=_database.m_items.Count||!(ReadField(refs,"Rows") is System.Collections.IList resident)||resident.Count!=rows.Count)throw AscensionBad();
                var byKey=new Dictionary<string,object>(StringComparer.Ordinal);
                for(int index=0;index<rows.Count;index++){
                    var value=resident[index]??throw AscensionBad();var key=rows[index];
                    // Shared data and recipe are compared by reference identity, while names,
                    // class, hands and biome are compared by value.
                    if(value.GetType().DeclaringType!=typeof(AS)||value.GetType().Name!="Row"||(string)ReadField(value,"Prefab")!=key.Prefab||(string)ReadField(value,"Cls")!=key.Class||(string)ReadField(value,"Hands")!=key.Hands||!(ReadField(value,"Bi") is int bi)||bi!=key.Biome||ReadField(value,"S")!=(object)originals[index].Item1||ReadField(value,"Recipe")!=(object)originals[index].Item2||!(ReadField(value,"M") is float[]metrics)||metrics.Length!=8)throw AscensionBad();
                    // Floats are compared through their `F` values, not as raw floats.
                    for(int metric=0;metric<8;metric++)if(F(metrics[metric])!=F(key.Metric(metric)))throw AscensionBad();
                    // A duplicate prefab makes `Add` throw.
                    byKey.Add(key.Prefab,value);
                }
                var cells=ReadField(refs,"Cells") as Array;var counts=ReadField(refs,"Count") as Array;var refRows=ReadField(refs,"RefRow") as Array;var curve=ReadField(refs,"Curve") as Array;
                // Every per-stage array must have exactly eight stages.
                if(cells==null||cells.Length!=8||counts==null||counts.Length!=8||refRows==null||refRows.Length!=8||curve==null||curve.Length!=8)throw AscensionBad();
                for(int stage=0;stage<8;stage++){
                    string[]classes=_table.Classes(stage);if(!(cells.GetValue(stage) is IDictionary cell)||!(counts.GetValue(stage) is IDictionary countCell)||!(refRows.GetValue(stage) is IDictionary rowCell)||cell.Count!=classes.Length||countCell.Count!=classes.Length||rowCell.Count!=classes.Length)throw AscensionBad();
                    foreach(string cls in classes){
                        // A class whose reference prefab is missing from `byKey` throws from the
                        // indexer. The stored row must be the same object already matched above.
                        if(!(cell[cls] is float[]source)||source.Length!=8||!(countCell[cls] is int sourceCount)||sourceCount!=_table.Count(stage,cls)||rowCell[cls]!=byKey[_table.ReferencePrefab(stage,cls)])throw AscensionBad();
                        for(int metric=0;metric<8;metric++)if(F(source[metric])!=F(_table.Cell(stage,cls,metric)))throw AscensionBad();
                    }
                    if(!(curve.GetValue(stage) is float[]bits)||bits.Length!=8)throw AscensionBad();
                    for(int metric=0;metric<8;metric++)if(F(bits[metric])!=F(_table.Curve(stage,metric)))throw AscensionBad();
                }
            }
            /// <summary>
            /// Safe to call more than once, and it leaves `Row` returning "reference-unavailable".
            /// </summary>
            public void Dispose(){_build?.Dispose();_build=null;_database=null;_recipes=null;_table=null;_biomes=null;_craftCache=null;}
            internal static object ReadField(object value,string name)
            {
                // Returns null when the field is missing, which makes the type checks in the
                // callers fail.
                return value.GetType().GetField(name,BindingFlags.DeclaredOnly|BindingFlags.Instance|BindingFlags.Public)?.GetValue(value);
            }
        }
    }
}
