/*
 * Turns the native item whose prefab is named by CarrierId into Rift tablets, recognised by a
 * marker key in the item's custom data. Register clones the carrier's shared data into four
 * display variants with loaded icons. Decorate swaps an item's shared data to the variant that
 * matches its state, and the Harmony patches call it whenever items are cloned, loaded, saved,
 * added, hovered or tooltipped. Create, CreateRolled and CreateRare build and verify fresh
 * tablets, while TryCaptureModifiers turns a tablet's custom data and affixes into modifier rows
 * that Use passes on through Open. Register must succeed before Create works, and Tick retries it
 * until it does.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Beyond.Core;
using HarmonyLib;
using PassiveTree;
using PassiveTree.Loot;
using UnityEngine;
namespace Beyond.Plugin.Integration;
internal static class EmpoweredTabletItem {
 /// <summary>
 /// Marker is the key that Is checks for, and UberKey and CorruptedRollPrefix are built from it, so
 /// renaming Marker stops every item that carries the old keys from being recognised.
 /// </summary>
 internal const string CarrierId="DragonEgg",Marker="mellarel.beyond.tablet",UberKey=Marker+".uber",CorruptedRollPrefix=Marker+".roll.",PlainName="Rift Tablet",Name="Empowered Rift",UberName="Corrupted Empowered Rift";
 /// <summary>
 /// Use shows whatever string this returns as a centre message; an empty result shows nothing, and
 /// a null delegate or null result shows the "not ready" text.
 /// </summary>
 internal static Func<ItemDrop.ItemData,string> Open;
 /// <summary>
 /// These stay null until Register succeeds, and until then Decorate leaves items unchanged.
 /// </summary>
 static ItemDrop.ItemData.SharedData _plain,_normal,_corrupted,_uber;
 /// <summary>
 /// _next is the unscaled time of the next retry. An empty _failure defers to the rune registry's
 /// failure, and _loggedFailure stops the same exception from being warned about twice.
 /// </summary>
 static Sprite _plainIcon,_normalIcon,_corruptedIcon,_uberIcon;static bool _ready;static float _next;static string _failure="Empowered Rift Tablets are still preparing.";static string _loggedFailure="";
 /// <summary>
 /// Only the key's presence counts here, so a tablet with any marker value is still claimed by the
 /// patches, even when Supported rejects it.
 /// </summary>
 internal static bool Is(ItemDrop.ItemData item)=>item?.m_dropPrefab!=null&&item.m_dropPrefab.name==CarrierId&&item.m_customData!=null&&item.m_customData.ContainsKey(Marker);
 /// <summary>
 /// Requires the marker to be "1" and the uber key to be either absent or "1".
 /// </summary>
 internal static bool Supported(ItemDrop.ItemData item)=>Is(item)&&item.m_customData[Marker]=="1"&&(!item.m_customData.TryGetValue(UberKey,out var fractured)||fractured=="1");
 internal static bool IsUber(ItemDrop.ItemData item)=>Supported(item)&&item.m_customData.ContainsKey(UberKey);
 /// <summary>
 /// A tablet is plain only when it is not uber, not corrupted, and its envelope has no affixes; an
 /// envelope that fails to read counts as not plain.
 /// </summary>
 internal static bool IsPlain(ItemDrop.ItemData item){
  if(!Supported(item)||IsUber(item)||ItemCorruption.Is(item))return false;
  try{var envelope=GearEnvelope.Of(item);return envelope!=null&&envelope.Affixes.Count==0;}catch{return false;}
 }
 internal static string DisplayName(ItemDrop.ItemData item)=>IsUber(item)||ItemCorruption.Is(item)?UberName:IsPlain(item)?PlainName:Name;
 /// <summary>
 /// Corrupted tablets may reach tiers 11 and 12, and only those tiers switch to the fractured
 /// artwork; uber tablets always use it.
 /// </summary>
 internal static bool UsesFracturedArtwork(ItemDrop.ItemData item)=>IsUber(item)||(Supported(item)&&ItemCorruption.Is(item)&&TryTier(item,out var tier)&&tier>10);
 /// <summary>
 /// A missing tier key yields the default of 10. A present value must be "1:" followed by one or
 /// two canonical digits, so "1:7" gives 7, while "1:07" fails the round-trip check and "1:+7"
 /// fails NumberStyles.None. The result must fall in 1–10, or in 1–12 when the tablet is corrupted.
 /// </summary>
 internal static bool TryTier(ItemDrop.ItemData item,out int tier){
  tier=10;
  if(!Supported(item))return false;
  if(item.m_customData.TryGetValue("mellarel.beyond.tablet.tier",out var text)&&(text==null||text.Length<3||text.Length>4||!text.StartsWith("1:",StringComparison.Ordinal)||!int.TryParse(text.Substring(2),NumberStyles.None,CultureInfo.InvariantCulture,out tier)||text!="1:"+tier.ToString(CultureInfo.InvariantCulture)))return false;
  return tier>=1&&tier<=(ItemCorruption.Is(item)?12:10);
 }
 internal static bool Ready=>_ready&&EmpoweredTabletRunes.Ready;
 internal static string Failure=>_failure.Length==0?EmpoweredTabletRunes.Failure:_failure;
 internal static Func<ItemDrop.ItemData,bool> IsReserved=_=>false;
 /// <summary>
 /// A hook that throws counts as reserved, so a failing hook blocks use instead of allowing a
 /// second opening.
 /// </summary>
 internal static bool Reserved(ItemDrop.ItemData item){if(!Is(item))return false;try{return IsReserved(item);}catch{return true;}}
 /// <summary>
 /// Does nothing once ready. When ObjectDB or the carrier prefab is missing, it returns without
 /// changing _failure so that Tick can retry later.
 /// </summary>
 internal static void Register(){
  if(_ready)return;
  try{
   EmpoweredTabletRunes.Register();if(!EmpoweredTabletRunes.Ready){_failure=EmpoweredTabletRunes.Failure;return;}
   var source=ObjectDB.instance?.GetItemPrefab(CarrierId)?.GetComponent<ItemDrop>()?.m_itemData;if(source?.m_shared==null)return;
   // Throws when the carrier is not a stackable Material or Misc item.
   if(source.m_shared.m_maxStackSize<1||source.m_shared.m_itemType is not(ItemDrop.ItemData.ItemType.Material or ItemDrop.ItemData.ItemType.Misc))throw new InvalidOperationException("The native Dragon Egg carrier is unsupported (stack "+source.m_shared.m_maxStackSize+", type "+source.m_shared.m_itemType+").");
   // The icons are cached with ??=, so a retry after a partial failure reuses the ones already
   // loaded. The plain and corrupted variants recolour the same normal artwork.
   _plainIcon??=LoadIcon("Beyond.Tablet.Normal.png","Beyond_Rift_Tablet",plain:true);
   _normalIcon??=LoadIcon("Beyond.Tablet.Normal.png","Beyond_Empowered_Tablet");
   _corruptedIcon??=LoadIcon("Beyond.Tablet.Normal.png","Beyond_Corrupted_Empowered_Tablet",true);
   _uberIcon??=LoadIcon("Beyond.Tablet.Uber.png","Beyond_Uber_Empowered_Tablet");
   // _corrupted and _uber share UberName and differ only in their description and icon.
   _plain=Display(source.m_shared,PlainName,false,_plainIcon);_normal=Display(source.m_shared,Name,false,_normalIcon);_corrupted=Display(source.m_shared,UberName,false,_corruptedIcon);_uber=Display(source.m_shared,UberName,true,_uberIcon);
   _ready=true;_failure="";_loggedFailure="";
  }catch(Exception exception){
   // Compares against the base exception's full text, so the world warning repeats only when the
   // reason changes, while players see a generic message.
   var reason=exception.GetBaseException().ToString();if(_loggedFailure!=reason){_loggedFailure=reason;BeyondPlugin.Instance?.WarnForWorld("Empowered Rift tablet preparation failed: "+reason);}_failure="Empowered Rift tablets could not be prepared. See Beyond's log.";
  }
 }
 /// <summary>
 /// Call this every frame; it runs Register at most once every 3 seconds of unscaled time, so
 /// retries continue while the game is paused.
 /// </summary>
 internal static void Tick(){if(!_ready&&Time.unscaledTime>=_next){_next=Time.unscaledTime+3;Register();}}
 /// <summary>
 /// Keeps the texture readable only when it will be recoloured, because GetPixels32 needs the pixel
 /// data. On any failure, the texture and sprite are destroyed and the exception is rethrown.
 /// </summary>
 static Sprite LoadIcon(string resource,string name,bool corrupted=false,bool plain=false){
  using var stream=typeof(EmpoweredTabletItem).Assembly.GetManifestResourceStream(resource)??throw new InvalidOperationException("The Empowered Rift Tablet artwork is unavailable.");
  using var memory=new MemoryStream();stream.CopyTo(memory);
  var texture=new Texture2D(2,2,TextureFormat.RGBA32,false){name=name};Sprite sprite=null;try{
   if(!ImageConversion.LoadImage(texture,memory.ToArray(),!corrupted&&!plain))throw new InvalidDataException("The Tablet artwork could not be decoded.");
   if(corrupted||plain){
    var pixels=texture.GetPixels32();
    for(var index=0;index<pixels.Length;index++){
     // peak is the brightest channel and spread is the gap between the brightest and dimmest
     // channels; together they pick out strongly tinted, blue-leaning pixels.
     var pixel=pixels[index];var peak=Math.Max(pixel.r,Math.Max(pixel.g,pixel.b));var spread=peak-Math.Min(pixel.r,Math.Min(pixel.g,pixel.b));
     if(plain){
      // Preserve and dim the brush detail, keeping the native cream stone readable.
      if(pixel.a!=0&&pixel.b>=pixel.g+8&&pixel.b*4>=pixel.r*3&&spread>=16&&spread*5>=peak){
       // Example: (60,80,140) passes every test and becomes the grey value (60+160+140)/12 = 30,
       // which is then kept between 12 and 76.
       var value=(byte)Math.Clamp((pixel.r+pixel.g*2+pixel.b)/12,12,76);
       pixels[index]=new Color32(value,value,value,pixel.a);
      }
      continue;
     }
     // Uses stricter tests than the plain path (spread ≥ 28 and spread*5 ≥ 2*peak). Example:
     // (60,80,140) becomes (140, 27, 20), because red takes max(r,b), green is scaled by .34, and
     // blue is .34 of min(r,g).
     if(pixel.a!=0&&pixel.b>=pixel.g+16&&pixel.b*4>=pixel.r*3&&spread>=28&&spread*5>=peak*2)pixels[index]=new Color32(Math.Max(pixel.r,pixel.b),(byte)(pixel.g*.34f),(byte)(Math.Min(pixel.r,pixel.g)*.34f),pixel.a);
    }
    // Uploads the recoloured pixels without mipmaps and then drops the CPU copy.
    texture.SetPixels32(pixels);texture.Apply(false,true);
   }
   // DontDestroyOnLoad is needed because the sprites live in static fields that outlast scene
   // changes.
   texture.filterMode=FilterMode.Bilinear;sprite=Sprite.Create(texture,new Rect(0,0,texture.width,texture.height),new Vector2(.5f,.5f),100);sprite.name=name;UnityEngine.Object.DontDestroyOnLoad(texture);UnityEngine.Object.DontDestroyOnLoad(sprite);return sprite;
  }catch{if(sprite!=null)UnityEngine.Object.Destroy(sprite);UnityEngine.Object.Destroy(texture);throw;}
 }
 /// <summary>
 /// MemberwiseClone makes a shallow copy, so reference fields such as arrays stay shared with the
 /// prefab's data; Display replaces m_icons instead of changing it.
 /// </summary>
 static readonly MethodInfo CopyShared=typeof(object).GetMethod("MemberwiseClone",BindingFlags.Instance|BindingFlags.NonPublic);
 /// <summary>
 /// Every variant is forced to weight 1, stack size 1 and teleportable. Because uber is false for
 /// _corrupted, it gets the fractured description.
 /// </summary>
 static ItemDrop.ItemData.SharedData Display(ItemDrop.ItemData.SharedData source,string name,bool uber,Sprite icon){
  var shared=(ItemDrop.ItemData.SharedData)CopyShared.Invoke(source,null);
  shared.m_name=name;shared.m_description=name==PlainName?"A stone tablet inscribed with the shape of a Rift.":uber?"A corrupted tablet that awakens the most dangerous depths of the Rift.":"A fractured stone inscribed with the shape of a greater Rift.";shared.m_icons=new[]{icon};shared.m_weight=1;shared.m_maxStackSize=1;shared.m_teleportable=true;shared.m_questItem=false;
  return shared;
 }
 /// <summary>
 /// Checks run in order: fractured artwork, then corruption, then plain, then normal. A tablet with
 /// tier 11 therefore shows the uber variant even though it is only corrupted.
 /// </summary>
 internal static void Decorate(ItemDrop.ItemData item){if(Is(item)){var shared=UsesFracturedArtwork(item)?_uber:ItemCorruption.Is(item)?_corrupted:IsPlain(item)?_plain:_normal;if(shared!=null)item.m_shared=shared;}}
 /// <summary>
 /// The tier limit is 12 for uber tablets and 10 otherwise. The custom data is copied into an
 /// ordinal dictionary, and the tier is stored as "1:n" so that TryTier accepts it.
 /// </summary>
 internal static ItemDrop.ItemData Create(bool uber=false,int tier=10){
  Register();if(!Ready)throw new InvalidOperationException(Failure);if(tier<1||tier>(uber?12:10))throw new ArgumentOutOfRangeException(nameof(tier));
  var prefab=ObjectDB.instance.GetItemPrefab(CarrierId);var item=prefab.GetComponent<ItemDrop>().m_itemData.Clone();item.m_dropPrefab=prefab;item.m_stack=1;item.m_equipped=false;
  item.m_customData=new Dictionary<string,string>(item.m_customData,StringComparer.Ordinal){[Marker]="1"};item.m_customData.Remove(UberKey);item.m_customData["mellarel.beyond.tablet.tier"]="1:"+tier.ToString(CultureInfo.InvariantCulture);Decorate(item);
  // Writes a new empty envelope at item level 100 and Common rarity, so the final Decorate sees
  // the tablet's real state, uber flag included.
  new GearEnvelope{Guid=Guid.NewGuid().ToString("N"),ItemLevel=100,Origin="beyond-tablet"}.Write(item);PassiveTree.Rarity.Set(item,PassiveTree.ItemRarity.Common);
  if(uber){item.m_customData[UberKey]="1";ItemCorruption.Set(item);}
  Decorate(item);PassiveTree.ItemAffixes.Invalidate(item);return item;
 }
 internal static ItemDrop.ItemData CreateRolled(int tier=10)=>CreateRolled(tier,new System.Random(Guid.NewGuid().GetHashCode()));
 /// <summary>
 /// Removes the envelope that Create wrote so that LootRoller.Generate can write a rolled one with
 /// a random rarity. ValidateFresh then rejects any result whose affix count does not match its
 /// rarity.
 /// </summary>
 internal static ItemDrop.ItemData CreateRolled(int tier,System.Random rng){if(rng==null)throw new ArgumentNullException(nameof(rng));var item=Create(false,tier);item.m_customData.Remove("pt.gear");var rarity=LootRoller.RollRarity(rng,100,0,-1);if(!LootRoller.Generate(item,100,rarity,0,rng,"beyond-tablet",out var rollReason))throw new InvalidOperationException("A fresh Tablet roll could not be prepared: "+rollReason);ValidateFresh(item,tier);return item;}
 internal static ItemDrop.ItemData CreateRare(int tier=10)=>CreateRare(tier,new System.Random(Guid.NewGuid().GetHashCode()));
 /// <summary>
 /// Forces Rare and also requires TryCaptureModifiers to succeed, reporting the roller's or the
 /// capture's reason when it fails.
 /// </summary>
 internal static ItemDrop.ItemData CreateRare(int tier,System.Random rng){if(rng==null)throw new ArgumentNullException(nameof(rng));var item=Create(false,tier);item.m_customData.Remove("pt.gear");if(!LootRoller.Generate(item,100,PassiveTree.ItemRarity.Rare,0,rng,"beyond-tablet",out var reason)||PassiveTree.Rarity.Of(item)!=PassiveTree.ItemRarity.Rare||!TryCaptureModifiers(item,out _,out reason))throw new InvalidOperationException("A rare Tablet reward could not be prepared: "+reason);ValidateFresh(item,tier);return item;}
 static void ValidateFresh(ItemDrop.ItemData item,int tier){
  if(ItemCorruption.Is(item)||IsUber(item)||!TryTier(item,out var itemTier)||itemTier!=tier||!TryCaptureModifiers(item,out _,out var reason))throw new InvalidOperationException("A fresh Tablet's normal baseline could not be verified.");
  var affixCount=GearEnvelope.Of(item).Affixes.Count;
  // Allowed affix counts are 0 for Common, 1–2 for Magic and 3–4 for Rare; any other rarity fails.
  var supported=PassiveTree.Rarity.Of(item) switch{PassiveTree.ItemRarity.Common=>affixCount==0,PassiveTree.ItemRarity.Magic=>affixCount>=1&&affixCount<=2,PassiveTree.ItemRarity.Rare=>affixCount>=3&&affixCount<=4,_=>false};
  if(!supported)throw new InvalidOperationException("A fresh Tablet's native modifier count is unsupported.");
 }
 /// <summary>
 /// Every rejection returns false with the generic reason, exceptions included. A tablet must be a
 /// single unequipped item with a stack size of 1 and must be identified unless allowUnidentified
 /// is set.
 /// </summary>
 internal static bool TryCaptureModifiers(ItemDrop.ItemData item,out EmpoweredRiftModifierData[] modifiers,out string reason,bool allowUnidentified=false){
  modifiers=Array.Empty<EmpoweredRiftModifierData>();reason="This Empowered Rift Tablet has unsupported properties. Its original was kept.";string rune=null;if(!Supported(item)||!Ready||item.m_stack!=1||item.m_shared==null||item.m_shared.m_maxStackSize!=1||item.m_equipped||(!allowUnidentified&&PassiveTree.Identify.Unidentified(item)))return false;
  try{
   // Rejects socket, enchant and implicit-corruption keys and any envelope text longer than 16384
   // characters.
   if(!KnownNativeFields(item)||!TryTier(item,out var tier)||(IsUber(item)&&!ItemCorruption.Is(item))||item.m_customData.ContainsKey("pt.corrupt.imp")||item.m_customData.ContainsKey("pt.sockets")||item.m_customData.ContainsKey("pt.enchant")||!item.m_customData.TryGetValue("pt.gear",out var encoded)||encoded.Length>16*1024)return false;
   // The envelope must re-encode to exactly the stored text, so unknown or reordered fields are
   // rejected.
   var envelope=GearEnvelope.Of(item);if(envelope==null||envelope.Encode()!=encoded||envelope.ItemLevel!=100||PassiveTree.Rarity.Of(item) is not(PassiveTree.ItemRarity.Common or PassiveTree.ItemRarity.Magic or PassiveTree.ItemRarity.Rare))return false;
   // Corrupted roll entries are appended after the normal runes.
   var priceRolls=item.m_customData.Where(pair=>pair.Key.StartsWith(CorruptedRollPrefix,StringComparison.Ordinal)).ToArray();
   // Example: a rare uber tablet gets fixedRunes 4 and a corrupted slot of 1, so it allows at most
   // 5 affixes, 2 prefixes and 3 suffixes.
   var fixedRunes=PassiveTree.Rarity.Of(item)==PassiveTree.ItemRarity.Rare?4:PassiveTree.Rarity.Of(item)==PassiveTree.ItemRarity.Magic?2:0;var corruptedSlot=IsUber(item)||priceRolls.Length>0?1:0;var itemHalf=fixedRunes/2+corruptedSlot;
   if(envelope.Affixes.Count>fixedRunes+corruptedSlot||envelope.Count(LootCatalog.Place.Prefix)>fixedRunes/2||envelope.Count(LootCatalog.Place.Suffix)>itemHalf)return false;
   // Each affix must map to a distinct rune id; a duplicate rejects the whole tablet.
   var runes=new List<EmpoweredRiftModifierData>();var runeIds=new HashSet<string>(StringComparer.Ordinal);foreach(var affix in envelope.Affixes){if(!EmpoweredTabletRunes.TryRead(affix,out var data,out rune)||!runeIds.Add(rune))return false;runes.Add(data);}
   if(IsUber(item))runes.Add(new EmpoweredRiftModifierData{id="tablet.uber",tier=1,values=new[]{1}});
   // The intrinsic tier row is always appended after the affix runes and the uber row.
   runes.Add(EmpoweredTabletTierRules.Intrinsic(tier,ItemCorruption.Is(item)));
      // Roll entries are valid only on corrupted tablets, with exactly one per affix, and non-uber
      // tablets also need an explicit tier key. Example: the key CorruptedRollPrefix+"x" with
      // value "1:3" gives id "tablet.x" and roll 3, which must match a known rule and an existing
      // rune.
      if(priceRolls.Length>0){if(!ItemCorruption.Is(item)||(!IsUber(item)&&!item.m_customData.ContainsKey("mellarel.beyond.tablet.tier"))||envelope.Affixes.Count==0||priceRolls.Length!=envelope.Affixes.Count)return false;foreach(var pair in priceRolls){var id="tablet."+pair.Key.Substring(CorruptedRollPrefix.Length);if(!EmpoweredTabletRules.ById.ContainsKey(id)||!runes.Any(row=>row.id==id)||pair.Value==null||pair.Value.Length>16)return false;var fields=pair.Value.Split(':');if(fields.Length!=2||fields[0]!="1"||!NativeNonNegative(fields[1],out var roll))return false;runes.Add(EmpoweredTabletRules.UberRollMarker(id,roll));}}
      if(!EmpoweredTabletRules.TryValidateModifiers(runes.ToArray(),fixedRunes,out _))return false;modifiers=runes.ToArray();reason="";return true;
  }catch{return false;}
 }
 /// <summary>
 /// Accepts a "pt.potential" value of the form "version:remaining:maximum" with version 1 or 2 and
 /// a maximum above 0. Example: "1:3:5" passes, "1:6:5" fails, and "2:6:5" passes because only
 /// version 1 limits remaining.
 /// </summary>
 static bool KnownNativeFields(ItemDrop.ItemData item){
  if(item.m_customData.TryGetValue("pt.rarity",out var rarityText)&&rarityText is not("common"or"magic"or"rare"))return false;
  if(item.m_customData.TryGetValue("pt.corrupt",out var corrupted)&&corrupted!="1")return false;
  if(!item.m_customData.TryGetValue("pt.potential",out var potentialText))return true;
  if(string.IsNullOrEmpty(potentialText)||potentialText.Length>48)return false;
  var parts=potentialText.Split(':');
  if(parts.Length!=3||parts[0] is not("1"or"2")||!NativeNonNegative(parts[1],out var remaining)||!NativeNonNegative(parts[2],out var maximum)||maximum==0)return false;
  return parts[0]=="2"||remaining<=maximum;
 }
 /// <summary>
 /// Accepts only canonical decimal digits, so "007", "" and values that overflow int are all
 /// rejected.
 /// </summary>
 static bool NativeNonNegative(string text,out int value)=>int.TryParse(text,NumberStyles.None,CultureInfo.InvariantCulture,out value)&&value>=0&&text==value.ToString(CultureInfo.InvariantCulture);
 static void Use(Player player,ItemDrop.ItemData item){
  // Checks run in order: readiness, reservation, player state, then capture. A capture failure
  // shows its reason, and a success shows Open's result instead.
  string message=null;if(!Supported(item)||!Ready)message=Failure;else if(Reserved(item))message="This Tablet is already opening a Rift.";else if(player.IsDead()||player.IsTeleporting())message="Use the Tablet after returning to a safe place.";else if(TryCaptureModifiers(item,out _,out message))message=Open?.Invoke(item)??"Empowered Rift opening is not ready yet.";
  if(!string.IsNullOrEmpty(message))player.Message(MessageHud.MessageType.Center,L.Resolve(message));
 }
 /// <summary>
 /// Always returns false for tablets, so the native use never runs. Only the local player, acting
 /// on an item in their own inventory, triggers Use.
 /// </summary>
 [HarmonyPatch(typeof(Humanoid),"UseItem")][HarmonyPriority(1200)]static class HotbarUse{static bool Prefix(Humanoid __instance,Inventory inventory,ItemDrop.ItemData item){if(!Is(item))return true;if(__instance is Player player&&player==Player.m_localPlayer&&(inventory==null||inventory==player.GetInventory())&&player.GetInventory().ContainsItem(item))Use(player,item);return false;}}
 /// <summary>
 /// Leaves the click to the native handling while Identify is armed, so identifying can act on a
 /// tablet.
 /// </summary>
 [HarmonyPatch(typeof(InventoryGui),"OnRightClickItem")][HarmonyPriority(1200)]static class RightClickUse{static bool Prefix(InventoryGrid grid,ItemDrop.ItemData item){if(!Is(item)||PassiveTree.Identify.Armed)return true;var player=Player.m_localPlayer;if(player!=null&&grid!=null&&grid.GetInventory()==player.GetInventory()&&player.GetInventory().ContainsItem(item))Use(player,item);return false;}}
 /// <summary>
 /// Reports failure and skips the native equip for every marked item.
 /// </summary>
 [HarmonyPatch(typeof(Humanoid),"EquipItem")][HarmonyPriority(2000)]static class NeverEquipment{static bool Prefix(ItemDrop.ItemData item,ref bool __result){if(!Is(item))return true;__result=false;return false;}}
 [HarmonyPatch(typeof(ItemDrop.ItemData),"Clone")]static class CloneDisplay{static void Postfix(ItemDrop.ItemData __result)=>Decorate(__result);}
 [HarmonyPatch(typeof(ItemDrop.ItemData),"GetIcon")]static class IconDisplay{static void Prefix(ItemDrop.ItemData __instance)=>Decorate(__instance);}
 [HarmonyPatch(typeof(ItemDrop),nameof(ItemDrop.GetHoverName))]static class LooseDisplay{static void Prefix(ItemDrop __instance)=>Decorate(__instance.m_itemData);}
 /// <summary>
 /// Refreshes the dropped tablet's world visual after Start, Load and SlowUpdate.
 /// </summary>
 [HarmonyPatch]static class LooseTabletModel{
  static IEnumerable<MethodBase> TargetMethods(){yield return AccessTools.DeclaredMethod(typeof(ItemDrop),"Start");yield return AccessTools.DeclaredMethod(typeof(ItemDrop),"Load",Type.EmptyTypes);yield return AccessTools.DeclaredMethod(typeof(ItemDrop),"SlowUpdate");}
  static void Postfix(ItemDrop __instance)=>World.EmpoweredTabletVisual.Refresh(__instance);
 }
 [HarmonyPatch]static class LoadedDisplay{
  /// <summary>
  /// Patches every instance Load and Save overload, so the tablet variant is restored after the
  /// native code runs.
  /// </summary>
  static IEnumerable<MethodBase> TargetMethods()=>typeof(ItemDrop.ItemData).GetMethods(BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Instance).Where(method=>method.Name is "Load" or "Save");
  static void Postfix(ItemDrop.ItemData __instance)=>Decorate(__instance);
 }
 [HarmonyPatch]static class StaticLoadedDisplay{
  /// <summary>
  /// Static Load overloads can take the item as any parameter, so all arguments are scanned.
  /// </summary>
  static IEnumerable<MethodBase> TargetMethods()=>typeof(ItemDrop.ItemData).GetMethods(BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Static).Where(method=>method.Name=="Load"&&method.GetParameters().Any(parameter=>parameter.ParameterType==typeof(ItemDrop.ItemData)));
  static void Postfix(object[] __args){foreach(var item in __args.OfType<ItemDrop.ItemData>())Decorate(item);}
 }
 [HarmonyPatch]static class IncomingDisplay{
  /// <summary>
  /// Decorating before AddItem and CanAddItem lets the inventory checks see the tablet's shared
  /// data instead of the carrier's.
  /// </summary>
  static IEnumerable<MethodBase> TargetMethods()=>typeof(Inventory).GetMethods(BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Instance).Where(method=>(method.Name=="AddItem"||method.Name=="CanAddItem")&&method.GetParameters().Length>0&&method.GetParameters()[0].ParameterType==typeof(ItemDrop.ItemData));
  [HarmonyPriority(1500)]static void Prefix(ItemDrop.ItemData __0)=>Decorate(__0);
 }
 [HarmonyPatch]static class TabletTooltip{
  static MethodBase TargetMethod()=>AccessTools.Method(typeof(ItemDrop.ItemData),"GetTooltip",new[]{typeof(ItemDrop.ItemData),typeof(int),typeof(bool),typeof(float),typeof(int),typeof(bool)});
  static void Prefix(ItemDrop.ItemData item)=>Decorate(item);
  /// <summary>
  /// The prefix decorates first so that the native tooltip is built from the tablet's shared data
  /// before Fallback adjusts it.
  /// </summary>
  static void Postfix(ItemDrop.ItemData item,ref string __result){if(Is(item))__result=EmpoweredTabletTooltip.Fallback(item,__result);}
 }}
