/*
 * Restores an item's forging potential at an altar by rewriting its native potential record
 * through a checked two-step flow. Inspect checks the local player, the item and the native
 * implementation, then refills a detached copy to build a Preview. TryPrepare stores packed item
 * and inventory evidence from before and after in a Prepared object, which TryApply must receive
 * on the same thread, character, world and inventory. TryApply inspects again, requires the same
 * plan and packed result, writes the real item, and CheckCurrentAfter compares the live state with
 * the stored expectations. A static _applying flag blocks overlapping applies.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Beyond.Core;
using BepInEx;
using BepInEx.Bootstrap;
using PassiveTree;
using PassiveTree.RunicCraft;
using UnityEngine;

namespace Beyond.Plugin.Integration {
 /// <summary>
 /// Provider over Path of Valheiman's Potential API. Every write depends on RequireSupported having
 /// matched the loaded assembly against a SHA-256 hash recorded for the plugin's version.
 /// </summary>
 internal sealed class InspectedQuestPotentialProvider:IQuestPotentialProvider {
  /// <summary>
  /// Assembly that last passed every check in RequireSupported; later calls with the same assembly
  /// return early instead of hashing the file again.
  /// </summary>
  System.Reflection.Assembly _reviewedAssembly;
  public string RecordKey=>"pt.potential";
  public void RequireSupported() {
   System.Reflection.Assembly assembly=Pov6Compatibility.Require("Quest forging-potential restoration","items.details","equipment");
   if(ReferenceEquals(_reviewedAssembly,assembly))return;
   BepInEx.PluginInfo info;
   // The plugin must be loaded under this ID, the assembly must be the one that defines Potential,
   // and the version must have a non-empty recorded hash.
   if(!BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue("treextr.pathofvalheiman",out info)
      || assembly!=typeof(Potential).Assembly
      || PovBinaryCompatibility.AssemblyHash(info.Metadata.Version.ToString()).Length==0)
    throw new InvalidOperationException(L.Text("Altar restoration requires an inspected Path of Valheiman build."));
   string actual;
   // BitConverter gives uppercase hex pairs joined by dashes, so the dashes are removed before
   // comparing with the recorded hash of the file on disk.
   using(var stream=System.IO.File.OpenRead(assembly.Location))using(var sha=System.Security.Cryptography.SHA256.Create())
    actual=BitConverter.ToString(sha.ComputeHash(stream)).Replace("-","");
   if(actual!=PovBinaryCompatibility.AssemblyHash(info.Metadata.Version.ToString()))
    throw new InvalidOperationException(L.Text("PoV forging-potential implementation differs from its inspected build."));
   if(RecordKey!="pt.potential")throw new InvalidOperationException("Unsupported PoV native potential key.");
   // Checks each native static method this class calls, by name, return type and parameter types,
   // including the two by-ref ints of Of.
   Pov6Compatibility.StaticMethod(typeof(Potential),"Eligible",typeof(bool),typeof(ItemDrop.ItemData));
   Pov6Compatibility.StaticMethod(typeof(Potential),"Bonus",typeof(float),typeof(ItemDrop.ItemData));
   Pov6Compatibility.StaticMethod(typeof(Potential),"Of",typeof(void),typeof(ItemDrop.ItemData),typeof(int).MakeByRefType(),typeof(int).MakeByRefType());
   Pov6Compatibility.StaticMethod(typeof(Potential),"Set",typeof(void),typeof(ItemDrop.ItemData),typeof(int),typeof(int));
   Pov6Compatibility.StaticMethod(typeof(ItemAffixes),"Invalidate",typeof(void),typeof(ItemDrop.ItemData));
   // Cached only after every check passed, so a failed check runs again on the next call.
   _reviewedAssembly=assembly;
  }
  public bool Eligible(ItemDrop.ItemData item){return Potential.Eligible(item);}
  /// <summary>
  /// Reads without writing: baseMaximum comes from the saved record, current and maximum from
  /// Potential.Of. Fails with a reason when the key is missing, the record fails to parse, the
  /// bonus is NaN or infinite, or the values break 0 &lt;= current &lt;= maximum with maximum &gt;
  /// 0.
  /// </summary>
  public bool TryRead(ItemDrop.ItemData item,out int current,out int maximum,out int baseMaximum,out string reason) {
   current=maximum=baseMaximum=0;reason="";string value;
   if(item.m_customData==null||!item.m_customData.TryGetValue(RecordKey,out value)){reason=L.Text("This item has no saved forging-potential record. Use native crafting before restoring it.");return false;}
   NativeForgingPotentialRecord record=default(NativeForgingPotentialRecord);
   if(!NativeForgingPotentialRecord.TryRead(value,out record)){reason=L.Text("This item's forging-potential record is unsupported or damaged. Its original data was kept.");return false;}
   float bonus=Potential.Bonus(item);if(float.IsNaN(bonus)||float.IsInfinity(bonus)){reason=L.Text("This item's forging-potential bonus cannot be read safely.");return false;}
   baseMaximum=record.BaseMaximum;Potential.Of(item,ref current,ref maximum);
   if(maximum<=0||current<0||current>maximum){reason=L.Text("This item's forging-potential maximum cannot be read safely.");return false;}
   return true;
  }
  /// <summary>
  /// Replaces the record with a full one at the given base and then invalidates the item's affixes.
  /// The base can stay the same or drop but cannot rise: with a saved base of 10, 10 or 9 are
  /// written and 11 throws.
  /// </summary>
  public void Refill(ItemDrop.ItemData item,int baseMaximum) {
   // Checked again here because Refill writes the native record and can be reached without going
   // through Inspect.
   RequireSupported();
   string value;NativeForgingPotentialRecord record=default(NativeForgingPotentialRecord);
   if(item.m_customData==null||!item.m_customData.TryGetValue(RecordKey,out value)||!NativeForgingPotentialRecord.TryRead(value,out record)||baseMaximum>record.BaseMaximum)
    throw new InvalidDataException("Native restoration cannot increase or guess the saved base maximum.");
   item.m_customData[RecordKey]=NativeForgingPotentialRecord.Full(baseMaximum);ItemAffixes.Invalidate(item);
  }
 }

 /// <summary>
 /// The one shared provider instance that QuestForgingPotential reaches through its Potential
 /// property.
 /// </summary>
 internal static class QuestPotentialProvider { internal static IQuestPotentialProvider Current{get;}=new InspectedQuestPotentialProvider(); }

 internal static class QuestForgingPotential {
  /// <summary>
  /// Size limits on packed evidence are 64 KiB per item and 3 MiB per inventory. _applying blocks
  /// re-entry during TryApply, and _nextDiagnostic limits how often Report logs.
  /// </summary>
  const int MaximumItemBytes=64*1024,MaximumInventoryBytes=3*1024*1024;static bool _applying;static float _nextDiagnostic;
  static IQuestPotentialProvider Potential=>QuestPotentialProvider.Current;
  /// <summary>
  /// Returns only current and maximum. After a failure they come from whatever preview Inspect set,
  /// zeros if it failed before building one.
  /// </summary>
  internal static bool TryInspect(Player owner,ItemDrop.ItemData item,out int current,out int maximum,out string reason){Preview preview;bool ok=TryPreview(owner,item,out preview,out reason);current=preview.Current;maximum=preview.Maximum;return ok;}
  /// <summary>
  /// Throws nothing: any exception from Inspect is logged and turned into a general reason, and the
  /// detached copy is thrown away.
  /// </summary>
  internal static bool TryPreview(Player owner,ItemDrop.ItemData item,out Preview preview,out string reason) {
   preview=default(Preview);
   try{ItemDrop.ItemData copy;return Inspect(owner,item,out copy,out preview,out reason);}catch(Exception error){Report("inspect",error);reason=L.Text("This item's forging potential cannot be inspected safely.");return false;}
  }

  /// <summary>
  /// Builds evidence for a later TryApply without touching the real item. It packs the original
  /// item and inventory, throws unless the simulated result differs only in potential data, and
  /// packs a projected inventory of the expected outcome.
  /// </summary>
  internal static bool TryPrepare(Player owner,ItemDrop.ItemData item,out Prepared prepared,out string reason) {
   prepared=null;
   try {
    if(_applying){reason=L.Text("Another altar restoration is still running.");return false;}
    ItemDrop.ItemData result;Preview preview;
    if(!Inspect(owner,item,out result,out preview,out reason))return false;
    Inventory inventory=((Humanoid)owner).GetInventory();ItemDrop.ItemData[] items=inventory.GetAllItems().ToArray();
    string original=PackItem(item),before=PackInventory(inventory);VerifyOnlyPotential(item,result,preview);string expected=PackItem(result);
    Inventory projection=new Inventory("Beyond altar result preview",null,inventory.GetWidth(),inventory.GetHeight());
    // The projection keeps the live order, with the result in the selected item's place and
    // detached copies elsewhere, so its packed form can be compared with the live inventory after
    // apply.
    foreach(ItemDrop.ItemData existing in items)projection.GetAllItems().Add(ReferenceEquals(existing,item)?result:Detached(existing));
    string after=PackInventory(projection);
    // Packing and cloning ran in between, so the live state is compared again. Any change means
    // the stored evidence no longer describes the inventory.
    if(PackItem(item)!=original||PackInventory(inventory)!=before||!SameReferences(inventory,items)||!OwnsExactly(inventory,item)){reason=L.Text("Your inventory changed. Select the item again.");return false;}
    prepared=new Prepared(owner,inventory,item,items,preview,original,expected,before,after);reason="";return true;
   }catch(Exception error){Report("prepare",error);reason=L.Text("The altar could not prepare an exact restoration. No item was changed.");return false;}
  }

  /// <summary>
  /// Each Prepared allows one attempt. MutationStarted is set before the write and never cleared,
  /// so a later call returns false even if this one failed.
  /// </summary>
  internal static bool TryApply(Prepared prepared,out string reason) {
   reason=L.Text("The altar restoration is not ready.");
   if(prepared==null||prepared.MutationStarted||_applying)return false;
   try {
    if(!Context(prepared,out reason)||!CanAct(prepared.Owner,out reason))return false;
    // Goes on only when ServerCharacterOperations reports local authority or a local checkpoint
    // for the owner.
    if(!ServerCharacterOperations.LocalAuthority(prepared.Owner)&&!ServerCharacterOperations.LocalCheckpointed(prepared.Owner)){reason=L.Text("Wait for this server character's prepared action before restoring forging potential.");return false;}
    Potential.RequireSupported();
    if(!SameReferences(prepared.Inventory,prepared.Items)||PackItem(prepared.Item)!=prepared.Original||PackInventory(prepared.Inventory)!=prepared.InventoryBefore){reason=L.Text("Your inventory changed. Select the item again.");return false;}
    ItemDrop.ItemData current;Preview preview;
    if(!Inspect(prepared.Owner,prepared.Item,out current,out preview,out reason))return false;
    // A fresh plan must equal the prepared one field by field, and the refilled copy must pack to
    // the same string, so the write matches what TryPrepare promised.
    if(!preview.Same(prepared.Plan)||PackItem(current)!=prepared.Expected){reason=L.Text("The selected item's forging potential changed. Select it again.");return false;}
    // Set before Refill, so a throw from here on is reported as "apply-started" with a recovery
    // message instead of as a validation failure that left the item unchanged.
    _applying=true;prepared.MutationStarted=true;
    Potential.Refill(prepared.Item,prepared.Plan.ResultBaseMaximum);prepared.Item.m_customData["beyond.restored"]="1";
    prepared.Inventory.m_onChanged?.Invoke();
    // Applied becomes true only when the check after the write passes; on failure MutationStarted
    // stays set and the reason asks to keep the evidence.
    if(!CheckCurrentAfter(prepared,out reason))return false;
    prepared.Applied=true;reason="";return true;
   }catch(Exception error){Report(prepared.MutationStarted?"apply-started":"validate",error);reason=prepared.MutationStarted?L.Text("Restoration needs recovery. Its exact item and inventory evidence must be kept; do not repeat it."):L.Text("The altar could not validate this restoration. No item was changed.");return false;}
   finally{_applying=false;}
  }

  /// <summary>
  /// Valid only after the write has started. Requires the live item and inventory to pack to
  /// exactly the expected strings, then requires current and maximum to both equal ResultMaximum
  /// and the base to equal ResultBaseMaximum.
  /// </summary>
  internal static bool CheckCurrentAfter(Prepared prepared,out string reason) {
   reason=L.Text("The restored item has not been verified.");
   try {
    if(prepared==null||!prepared.MutationStarted||!Context(prepared,out reason))return false;
    if(!SameReferences(prepared.Inventory,prepared.Items)||PackItem(prepared.Item)!=prepared.Expected||PackInventory(prepared.Inventory)!=prepared.InventoryExpected){
     reason=L.Text("The restored item or inventory differs from its promised result. Keep the unfinished restoration evidence.");return false;
    }
    // Reading a detached copy keeps TryRead off the live item; the copy must also pack to the
    // expected string.
    ItemDrop.ItemData result=Detached(prepared.Item);int current,maximum,baseMaximum;
    if(!Potential.TryRead(result,out current,out maximum,out baseMaximum,out reason))return false;
    if(current!=prepared.Plan.ResultMaximum||maximum!=prepared.Plan.ResultMaximum||baseMaximum!=prepared.Plan.ResultBaseMaximum||PackItem(result)!=prepared.Expected){
     reason=L.Text("The restored forging potential or its maximum could not be verified.");return false;
    }
    reason="";return true;
   }catch(Exception error){Report("verify",error);reason=L.Text("The restored item cannot be verified safely. Keep the unfinished restoration evidence.");return false;}
  }

  /// <summary>
  /// Checks run from cheapest to most involved: actor, native support, item ownership and shape,
  /// equipment state, then native flags. Only after that is the copy refilled and the outcome
  /// checked against the plan.
  /// </summary>
  static bool Inspect(Player owner,ItemDrop.ItemData item,out ItemDrop.ItemData copy,out Preview preview,out string reason) {
   copy=null;preview=default(Preview);if(!CanAct(owner,out reason))return false;
   try{Potential.RequireSupported();}catch(Exception error){Report("contract",error);reason=L.Format("Forging-potential restoration is unavailable: {0}",error.GetBaseException().Message);return false;}
   Inventory inventory=((Humanoid)owner).GetInventory();reason=L.Text("Select one item from your own inventory.");
   // The item must appear once in this inventory and must not be the prefab's template ItemData
   // object.
   if(item==null||item.m_dropPrefab==null||item.m_shared==null||!OwnsExactly(inventory,item)||ReferenceEquals(item,item.m_dropPrefab.GetComponent<ItemDrop>()?.m_itemData))return false;
   if(item.m_stack!=1||item.m_shared.m_maxStackSize!=1){reason=L.Text("Select a single piece of equipment.");return false;}
   if(Worn(owner,item)){reason=L.Text("Unequip the item before restoring its forging potential.");return false;}
   if(item.m_shared.m_questItem){reason=L.Text("Quest items cannot have their forging potential restored.");return false;}
   // Each later read and refill uses the detached copy. The packed original is kept to show that
   // none of them touched the real item.
   copy=Detached(item);string before=PackItem(item);
   if(!Valheiman.Api.Items.IsIdentified(copy)){reason=L.Text("Identify the item before restoring its forging potential.");return false;}
   if(Valheiman.Api.Items.IsCorrupted(copy)){reason=L.Text("Corrupted items cannot be modified.");return false;}
   if(!Potential.Eligible(copy)){reason=L.Text("This item is not eligible for native forging potential. Unique, fixed and special items are excluded.");return false;}
   if(PassiveTree.Loot.LootSystem.Disabled){reason=L.Text("The native loot system is disabled on this server.");return false;}
   int current,maximum,baseMaximum;
   if(!Potential.TryRead(copy,out current,out maximum,out baseMaximum,out reason))return false;
   // A difference after reading is treated as an item in an older native format, which the altar
   // refuses.
   if(PackItem(copy)!=before||PackItem(item)!=before){reason=L.Text("This item needs its native format update before the altar can use it.");return false;}
   // Set before the full-potential check so TryInspect can still report current and maximum for an
   // item that is already full.
   preview=new Preview(current,maximum,baseMaximum,maximum,baseMaximum,false);
   if(current==maximum){reason=L.Text("This item already has full forging potential.");return false;}
   // The marker records an earlier restoration; only the value "1" is accepted.
   string marker;bool restored=copy.m_customData.TryGetValue("beyond.restored",out marker);
   if(restored && marker!="1"){reason=L.Text("This item's restoration history is unsupported or damaged. Its original data was kept.");return false;}
   int target;bool repeated;
   // QuestRestorationRules.TryPlan picks the target base and whether this is a repeat. When it
   // fails, no lower target is allowed.
   if(!QuestRestorationRules.TryPlan(baseMaximum,restored?marker:null,out target,out repeated)){reason=L.Text("This item has reached its minimum forging-potential maximum and cannot be restored again.");return false;}
   Potential.Refill(copy,target);copy.m_customData["beyond.restored"]="1";
   int resultCurrent,resultMaximum,resultBaseMaximum;
   if(!Potential.TryRead(copy,out resultCurrent,out resultMaximum,out resultBaseMaximum,out reason))return false;
   // After a refill, current must equal maximum, the base must equal the target, maximum cannot
   // grow, and a first restoration must keep the same maximum. Breaking any of these throws
   // instead of returning a reason.
   if(resultCurrent!=resultMaximum||resultBaseMaximum!=target||resultMaximum>maximum||(!repeated&&resultMaximum!=maximum))throw new InvalidDataException("Native potential restoration differs from its planned cap.");
   preview=new Preview(current,maximum,baseMaximum,resultMaximum,target,repeated);
   // Example: current 7, maximum 10. A repeat that lowers the maximum to 7 would only refill to 7,
   // no gain over 7, so it is refused.
   if(resultCurrent<=current){reason=L.Text("Spend more forging potential before restoring this item; its reduced maximum would not refill any potential.");return false;}
   if(PackItem(item)!=before)throw new InvalidDataException("Restoration preview changed the original item.");
   return true;
  }

  /// <summary>
  /// Throws unless the result is a separate object with its own dictionary and differs from the
  /// original only in the potential record and the restoration marker.
  /// </summary>
  static void VerifyOnlyPotential(ItemDrop.ItemData original,ItemDrop.ItemData result,Preview preview) {
   if(ReferenceEquals(original,result)||ReferenceEquals(original.m_customData,result.m_customData))throw new InvalidOperationException("Native restoration did not use detached item data.");
   // Putting the original metadata on a clone of the result means one packed comparison covers
   // every field outside the metadata.
   ItemDrop.ItemData knownNative=Detached(result);knownNative.m_customData=new Dictionary<string,string>(original.m_customData,StringComparer.Ordinal);
   if(PackItem(knownNative)!=PackItem(original))throw new InvalidDataException("Native restoration changed protected item fields.");
   // Every other original key must be present with the same value, and the next loop rejects any
   // new key.
   foreach(KeyValuePair<string,string> pair in original.m_customData)if(pair.Key!=Potential.RecordKey&&pair.Key!="beyond.restored"){string value;if(!result.m_customData.TryGetValue(pair.Key,out value)||value!=pair.Value)throw new InvalidDataException("Native restoration changed protected metadata.");}
   foreach(KeyValuePair<string,string> pair in result.m_customData)if(pair.Key!=Potential.RecordKey&&pair.Key!="beyond.restored"&&!original.m_customData.ContainsKey(pair.Key))throw new InvalidDataException("Native restoration added protected metadata.");
   int current,maximum,baseMaximum;string reason,marker;
   if(!Potential.TryRead(result,out current,out maximum,out baseMaximum,out reason)||current!=preview.ResultMaximum||maximum!=preview.ResultMaximum||baseMaximum!=preview.ResultBaseMaximum||!result.m_customData.TryGetValue("beyond.restored",out marker)||marker!="1")throw new InvalidDataException("Native restoration did not preserve its exact planned potential and first-use evidence.");
  }
  /// <summary>
  /// Allows only the living local player with a non-zero ID that matches the loaded profile, who is
  /// not teleporting, while Game and ZNet exist and saving is enabled.
  /// </summary>
  static bool CanAct(Player owner,out string reason) {
   reason=L.Text("Wait until your living character has finished loading or travelling.");if(owner==null||owner!=Player.m_localPlayer||owner.GetPlayerID()==0||owner.IsDead()||owner.IsTeleporting()||Game.instance==null||ZNet.instance==null)return false;
   if(SaveSystem.HasSessionFlag(SaveSystemSessionFlags.NoSaving)){reason=L.Text("Character saving is disabled for this session.");return false;}
   if(Game.instance.GetPlayerProfile()?.GetPlayerID()!=owner.GetPlayerID()){reason=L.Text("The loaded native character does not match this inventory owner.");return false;}
   reason="";return true;
  }
  /// <summary>
  /// Binds a Prepared to where it was made: the same managed thread, local player, character ID,
  /// world UID and inventory object, the same size, and the item still held once.
  /// </summary>
  static bool Context(Prepared prepared,out string reason) {
   reason=L.Text("The selected character, world or inventory changed. Keep any unfinished restoration evidence.");
   return Thread.CurrentThread.ManagedThreadId==prepared.Thread&&prepared.Owner!=null&&prepared.Owner==Player.m_localPlayer&&Game.instance!=null&&ZNet.instance!=null
    &&prepared.Owner.GetPlayerID()==prepared.Character&&ZNet.instance.GetWorldUID()==prepared.World&&Game.instance.GetPlayerProfile()?.GetPlayerID()==prepared.Character
    &&ReferenceEquals(((Humanoid)prepared.Owner).GetInventory(),prepared.Inventory)&&prepared.Inventory.GetWidth()==prepared.Width&&prepared.Inventory.GetHeight()==prepared.Height&&OwnsExactly(prepared.Inventory,prepared.Item);
  }
  /// <summary>
  /// Worn when the equipped flag is set, or, with the Valheiman equipment API on, when any worn
  /// cell holds this exact object.
  /// </summary>
  static bool Worn(Player owner,ItemDrop.ItemData item) {
   if(item.m_equipped)return true;
   if(Valheiman.Api.Equipment.On)foreach(Valheiman.Api.CellInfo cell in Valheiman.Api.Equipment.Cells)if(cell.Worn&&ReferenceEquals(Valheiman.Api.Equipment.ItemIn(owner,cell.Id),item))return true;
   return false;
  }
  /// <summary>
  /// Counts by reference, so an equal-looking clone does not match and a duplicated reference gives
  /// 2 and fails.
  /// </summary>
  static bool OwnsExactly(Inventory inventory,ItemDrop.ItemData selected) { int count=0;foreach(ItemDrop.ItemData candidate in inventory.GetAllItems())if(ReferenceEquals(candidate,selected))count++;return count==1; }
  /// <summary>
  /// Needs the same count and the same object at each index, so reordering also fails.
  /// </summary>
  static bool SameReferences(Inventory inventory,ItemDrop.ItemData[] captured) {
   List<ItemDrop.ItemData> now=inventory.GetAllItems();if(now.Count!=captured.Length)return false;
   for(int index=0;index<captured.Length;index++)if(!ReferenceEquals(now[index],captured[index]))return false;
   return true;
  }
  /// <summary>
  /// Clone with a new ordinal-keyed dictionary, so changes to the copy's custom data never reach
  /// the original; null becomes empty.
  /// </summary>
  static ItemDrop.ItemData Detached(ItemDrop.ItemData item) {ItemDrop.ItemData copy=item.Clone();copy.m_customData=item.m_customData==null?new Dictionary<string,string>():new Dictionary<string,string>(item.m_customData,StringComparer.Ordinal);return copy;}
  /// <summary>
  /// Base64 of the item's saved form, used for equality checks; throws past 64 KiB.
  /// </summary>
  static string PackItem(ItemDrop.ItemData item) { ZPackage package=new ZPackage();package.Write(110);item.Save(package);if(package.Size()>MaximumItemBytes)throw new InvalidDataException("Item evidence exceeds its bound.");return package.GetBase64(); }
  static string PackInventory(Inventory inventory) { ZPackage package=new ZPackage();inventory.Save(package);if(package.Size()>MaximumInventoryBytes)throw new InvalidDataException("Inventory evidence exceeds its bound.");return package.GetBase64(); }
  /// <summary>
  /// Logs at most once per 15 seconds of unscaled time and drops the rest. The message is joined
  /// onto one line and cut to 384 characters.
  /// </summary>
  static void Report(string stage,Exception error) { if(Time.unscaledTime<_nextDiagnostic)return;_nextDiagnostic=Time.unscaledTime+15;Exception inner=error.GetBaseException();string message=inner.Message.Replace('\r',' ').Replace('\n',' ');if(message.Length>384)message=message.Substring(0,384);BeyondPlugin.Instance?.WarnForWorld("Quest forging-potential adapter ["+stage+"]: "+inner.GetType().Name+": "+message); }

  /// <summary>
  /// Values before and after a planned restoration. TryApply uses Same to require that a fresh plan
  /// matches the prepared one in all six fields.
  /// </summary>
  internal readonly struct Preview {
   internal Preview(int current,int maximum,int baseMaximum,int resultMaximum,int resultBaseMaximum,bool repeated) {
    Current=current;Maximum=maximum;BaseMaximum=baseMaximum;ResultMaximum=resultMaximum;ResultBaseMaximum=resultBaseMaximum;Repeated=repeated;
   }
   internal int Current{get;}internal int Maximum{get;}internal int BaseMaximum{get;}
   internal int ResultMaximum{get;}internal int ResultBaseMaximum{get;}internal bool Repeated{get;}
   internal bool Same(Preview other){return Current==other.Current&&Maximum==other.Maximum&&BaseMaximum==other.BaseMaximum&&ResultMaximum==other.ResultMaximum&&ResultBaseMaximum==other.ResultBaseMaximum&&Repeated==other.Repeated;}
  }

  /// <summary>
  /// Evidence from TryPrepare. The constructor also records the character, world, size and thread
  /// that Context checks later.
  /// </summary>
  internal sealed class Prepared {
   internal Prepared(Player owner,Inventory inventory,ItemDrop.ItemData item,
                     ItemDrop.ItemData[] items,Preview preview,
                     string original,string expected,string inventoryBefore,
                     string inventoryExpected) {
    Owner=owner;Inventory=inventory;Item=item;Items=items;Plan=preview;Original=original;Expected=expected;
    InventoryBefore=inventoryBefore;InventoryExpected=inventoryExpected;Character=owner.GetPlayerID();World=ZNet.instance.GetWorldUID();
    Width=inventory.GetWidth();Height=inventory.GetHeight();Thread=System.Threading.Thread.CurrentThread.ManagedThreadId;
   }
   internal Player Owner{get;}internal Inventory Inventory{get;}internal ItemDrop.ItemData Item{get;}
   internal Preview Plan{get;}internal string Original{get;}internal string Expected{get;}
   /// <summary>
   /// MutationStarted and Applied are the only mutable state; TryApply sets both.
   /// </summary>
   internal string InventoryBefore{get;}internal string InventoryExpected{get;}internal bool MutationStarted{get;set;}
   internal bool Applied{get;set;}internal ItemDrop.ItemData[] Items{get;}internal long Character{get;}
   internal long World{get;}internal int Thread{get;}internal int Width{get;}internal int Height{get;}
  }
 }
}
