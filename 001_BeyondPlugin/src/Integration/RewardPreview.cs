/*
 * Builds display lines listing what a floor can drop. Floor 0 reports no drops, and floors with
 * unique rewards list each distinct item at 25%. Other floors read another plugin's loot catalogue
 * through reflection: one Context is built per named creature, then table entries are filtered by
 * creature alias, chance, weight, the floor's loot level and the plugin's TableAllows check. Any
 * failure along that path returns the same "unavailable" line.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Beyond.Plugin.World;

namespace Beyond.Plugin.Integration
{
    internal static class RewardPreview
    {
        /// <summary>
        /// Reads a public instance field by name and returns null when it is absent; value itself
        /// must not be null.
        /// </summary>
        private static object Field(object value,string name)=>value.GetType().GetField(name)?.GetValue(value);
        /// <summary>
        /// Falls back to the raw id when ObjectDB is not ready or the prefab has no ItemDrop.
        /// </summary>
        private static string ItemName(string id)=>ObjectDB.instance?.GetItemPrefab(id)?.GetComponent<ItemDrop>() is { } drop?Localization.instance.Localize(drop.m_itemData.m_shared.m_name):id;
        /// <summary>
        /// Produces one line per reward, repeats included, each followed by its localized target
        /// name.
        /// </summary>
        public static string GuaranteedSources(int floor)=>string.Join("\n",Beyond.Core.FloorUniqueRewards.ForFloor(floor).Select(r=>L.Format("{0} ×1 (25%) — {1}",ItemName(r.Item),L.Text(r.TargetName))));

        public static string[] ForFloor(int floor)
        {
            if(floor==0)return new[]{L.Text("No enemy item drops")};
            var guaranteed=Beyond.Core.FloorUniqueRewards.ForFloor(floor);
            if(guaranteed.Count>0)
                return guaranteed.Select(r=>r.Item).Distinct(StringComparer.Ordinal).Select(id=>ItemName(id)+" ×1 (25%)").OrderBy(n=>n).ToArray();
            try
            {
                // The dictionary indexer throws when the plugin is not loaded, and the catch below
                // turns that into the unavailable message.
                var pluginInfo=BepInEx.Bootstrap.Chainloader.PluginInfos["treextr.pathofvalheiman"].Instance.GetType().Assembly.GetType("PassiveTree.Loot.LootCatalog");
                // Ensure is invoked so that Tables is filled before it is read.
                pluginInfo?.GetMethod("Ensure",BindingFlags.Public|BindingFlags.Static)?.Invoke(null,null);
                if(pluginInfo?.GetField("Tables")?.GetValue(null) is not IEnumerable tables)return new[]{L.Text("Special-drop catalogue unavailable")};
                var dropAssembly=pluginInfo.Assembly;
                Type context=dropAssembly.GetType("PassiveTree.Loot.LootDrops+Context",true);
                MethodInfo allows=dropAssembly.GetType("PassiveTree.Loot.LootDrops",true).GetMethod("TableAllows",BindingFlags.NonPublic|BindingFlags.Static)??throw new MissingMethodException("PoV table filter unavailable");
                var result=new HashSet<string>(StringComparer.Ordinal);
                // Keeps one creature per name (the first definition) and excludes shared-realm and
                // unnamed creatures.
                foreach(var creature in BossFloorDefinition.Creatures.Where(c=>c.Floor==floor&&!SharedRealmCreatures.Is(c.Hash)&&!string.IsNullOrEmpty(c.Name)).GroupBy(c=>c.Name).Select(g=>g.First()))
                {
                    object ctx=Activator.CreateInstance(context)!;
                    // The source is "boss" from floor 7 upward when the creature has a loot alias,
                    // "elite" when its level is above 1, and otherwise "creature". For example,
                    // floor 3 at level 2 gives "elite".
                    context.GetField("Source")!.SetValue(ctx,floor>=7&&creature.LootAlias!=null?"boss":creature.Level>1?"elite":"creature");
                    context.GetField("Gate")!.SetValue(ctx,Player.m_localPlayer);
                    context.GetField("Corrupted")!.SetValue(ctx,creature.Corrupted);
                    if(creature.LootAlias==null)continue;
                    foreach(object table in tables)
                    {
                        if(Field(table,"Creatures") is not string[] creatures||!creatures.Contains(creature.LootAlias))continue;
                        if(!(Field(table,"Chance") is float chance)||chance<=0)continue;
                        if(Field(table,"Entries") is not IEnumerable entries)continue;
                        foreach(object entry in entries)
                        {
                            // An entry counts only when every field has the expected type, its
                            // weight is positive and the floor's loot level lies within [min,
                            // max]. A loot level of 4 with range 1–3 is skipped.
                            if(Field(entry,"Id") is not string id||Field(entry,"Weight") is not float weight||weight<=0||Field(entry,"MinLevel") is not int min||Field(entry,"MaxLevel") is not int max||Beyond.Core.FloorCatalog.LootLevel(floor)<min||Beyond.Core.FloorCatalog.LootLevel(floor)>max)continue;
                            // Equals(..., true) treats any non-bool result as a rejection, and the
                            // HashSet merges names shared across tables and creatures.
                            if(Equals(allows.Invoke(null,new[]{ctx,id}),true)&&ObjectDB.instance.GetItemPrefab(id)?.GetComponent<ItemDrop>() is {} drop&&drop!=null)result.Add(Localization.instance.Localize(drop.m_itemData.m_shared.m_name));
                        }
                    }
                }
                return result.Count==0?new[]{L.Text("General named-enemy loot")}:result.OrderBy(n=>n).ToArray();
            }
            catch(Exception)
            {
                // Every reflection or lookup failure collapses to the same message as a missing
                // catalogue.
                return new[]{L.Text("Special-drop catalogue unavailable")};
            }
        }
    }
}
