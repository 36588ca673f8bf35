/*
 * Sorts an encounter's 102 spawn slots into primary resident slots (0–27 and 94–101) and helper
 * slots (28–93), and builds a fixed helper catalogue once, when the type is first used. Build
 * walks the 28 original residents and gives each active elite one Dark Templars tied to the Ambush
 * bit, then Zealots and support kinds tied to the HalfHealth bit. At run time, Calls adds those
 * bits to a parent's call mask as its health drops. CanSpawn checks a helper's bit against that
 * mask, and Offset places the helper around its parent. ValidSlots and AppendSlots check a saved
 * slot list and pad it to 102 entries.
 */
namespace Beyond.Core;
using System;
/// <summary>
/// Slot is the absolute spawn slot, Parent the resident slot that summons it, Call the single mask
/// bit (Ambush or HalfHealth) that releases it, and Index the placement ordinal that Offset uses.
/// </summary>
public readonly struct AuricHelper(int slot,int parent,int call,int index,ConclaveKind kind){public readonly int Slot=slot;public readonly int Parent=parent;public readonly int Call=call;public readonly int Index=index;public readonly ConclaveKind Kind=kind;}
public static class AuricEncounterRules{
 /// <summary>
 /// Ambush and HalfHealth are bit flags in one call mask. The helper range 28..93 holds exactly
 /// Revision*22 = 66 entries, which Build checks.
 /// </summary>
 public const int LegacyAdults=27,OriginalAdults=28,LegacySlotCount=94,SlotCount=102,Revision=3,Ambush=1,HalfHealth=2;
 public static readonly AuricHelper[] Helpers=Build();
 /// <summary>
 /// True for slots 0–27 and 94–101. Negative slots and the helper range 28–93 are false.
 /// </summary>
 public static bool Primary(int slot)=>slot>=0&&(slot<OriginalAdults||(slot>=LegacySlotCount&&slot<SlotCount));
 /// <summary>
 /// Slots 14 and 15 count as primary but never get helpers.
 /// </summary>
 public static bool ActivePrimary(int slot)=>Primary(slot)&&slot is not(>=14 and<=15);
 public static bool Named(int slot)=>slot is>=25 and<=27;
 public static bool Helper(int slot)=>slot>=OriginalAdults&&slot<LegacySlotCount;
 /// <summary>
 /// Catalogue position is slot minus 28, so slot 30 maps to Helpers[2].
 /// </summary>
 public static AuricHelper ForHelper(int slot)=>Helper(slot)?Helpers[slot-OriginalAdults]:throw new ArgumentOutOfRangeException(nameof(slot));
 /// <summary>
 /// Residents take their kind from the enclave layout, helpers from the catalogue.
 /// </summary>
 public static ConclaveKind Kind(int slot)=>Helper(slot)?ForHelper(slot).Kind:AuricEnclaveLayout.Resident(slot).Kind;
 public static bool SharedAlert(int encounter)=>encounter==5||encounter is 8 or 9;
 public static bool Elite(ConclaveKind kind)=>ConclaveRoster.For(kind).Role is ConclaveRole.Lieutenant or ConclaveRole.Ruler;
 public static int Zealots(ConclaveKind kind)=>kind switch{ConclaveKind.Immortal=>4,ConclaveKind.Archon=>6,ConclaveKind.Colossus=>8,ConclaveKind.Carrier=>10,_=>0};
 public static int Templars(ConclaveKind kind)=>kind==ConclaveKind.Immortal?1:Elite(kind)?2:0;
 public static int Adepts(ConclaveKind kind)=>kind is ConclaveKind.Archon or ConclaveKind.Carrier?1:kind==ConclaveKind.Colossus?2:0;
 public static int Phoenixes(ConclaveKind kind)=>kind switch{ConclaveKind.Colossus=>1,ConclaveKind.Carrier=>2,_=>0};
 public static int Sentries(ConclaveKind kind)=>Elite(kind)&&kind!=ConclaveKind.Immortal?1:0;
 /// <summary>
 /// The prior mask is returned unchanged for non-elites, when not engaged, or for non-finite,
 /// non-positive or over-maximum health. Otherwise Ambush is always set, and HalfHealth is added
 /// below half. With health 40 of 100 and prior 0 the result is 3; with health 60 it is 1. Bits are
 /// only added, never cleared.
 /// </summary>
 public static int Calls(ConclaveKind kind,int prior,bool engaged,float health,float maximum)=>!Elite(kind)||engaged==false||Finite(health)==false||Finite(maximum)==false||health<=0||maximum<=0||health>maximum?prior:prior|Ambush|(health<maximum*.5f?HalfHealth:0);
 /// <summary>
 /// A child already stamped with the parent's current generation is refused. The parent must be
 /// alive, its death not yet processed, and its mask must carry this helper's Call bit.
 /// </summary>
 public static bool CanSpawn(AuricHelper helper,RealmSpawnSlot child,RealmSpawnSlot parent,bool exactLivingParent,double clock)=>exactLivingParent&&parent.phase=="alive"&&parent.deathProcessed==false&&(parent.auricCallMask&helper.Call)!=0&&child.parentGeneration!=parent.generation&&child.Eligible(clock);
 /// <summary>
 /// Ambush helpers sit behind the parent at 125° (Index 0) or 235°, jittered by (attempt%5−2)*8
 /// degrees, at radius 18–22. Attempt 0 gives 109° at radius 18. The other helpers use a 137.508°
 /// step per Index plus 31° per attempt, at radius 14, 17 or 20.
 /// </summary>
 public static System.Numerics.Vector2 Offset(AuricHelper helper,int attempt){float angle=(helper.Call==Ambush?(helper.Index==0?125:235)+(attempt%5-2)*8:helper.Index*137.508f+attempt*31)*MathF.PI/180,radius=helper.Call==Ambush?18+attempt%3*2:14+helper.Index%3*3;return new(MathF.Sin(angle)*radius,MathF.Cos(angle)*radius);}
 public static bool ValidSlots(System.Collections.Generic.IReadOnlyList<RealmSpawnSlot> slots){
  // Only list sizes 0, 27, 28, 94 and 102 are accepted.
  if(slots is null or{Count:not(0 or LegacyAdults or OriginalAdults or LegacySlotCount or SlotCount)})return false;
  // Each entry's slot number must equal its position in the list.
  for(int i=0;i<slots.Count;i++)if(slots[i]is null||slots[i].slot!=i||!slots[i].Valid(SlotCount,false))return false;
  return true;
 }
 /// <summary>
 /// Pads the list to 102 with fresh slots numbered by position. A list that is already full passes
 /// through unchanged.
 /// </summary>
 public static void AppendSlots(System.Collections.Generic.List<RealmSpawnSlot> slots){if(!ValidSlots(slots))throw new InvalidOperationException("Unsupported Auric catalogue; evidence retained.");for(int i=slots.Count;i<SlotCount;i++)slots.Add(new RealmSpawnSlot{slot=i});}
 static AuricHelper[] Build(){var result=new System.Collections.Generic.List<AuricHelper>();for(int parent=0;parent<OriginalAdults;parent++){var kind=AuricEnclaveLayout.Resident(parent).Kind;if(!ActivePrimary(parent)||!Elite(kind))continue;
   // Slot numbers come from the running catalogue count, so helpers are contiguous in build order:
   // Templars, then Zealots, per parent.
   for(int i=0;i<Templars(kind);i++)result.Add(new(OriginalAdults+result.Count,parent,Ambush,i,ConclaveKind.DarkTemplar));for(int i=0;i<Zealots(kind);i++)result.Add(new(OriginalAdults+result.Count,parent,HalfHealth,i,ConclaveKind.Zealot));
   // Support Index starts past the parent's zealot indices and shifts by three times the support
   // kind's enum value, which moves its angle in Offset.
   void Support(ConclaveKind support,int count){for(int i=0;i<count;i++)result.Add(new(OriginalAdults+result.Count,parent,HalfHealth,Zealots(kind)+i+(int)support*3,support));}Support(ConclaveKind.Adept,Adepts(kind));Support(ConclaveKind.Phoenix,Phoenixes(kind));Support(ConclaveKind.Sentry,Sentries(kind));}
   // Guards against any change in counts shifting the existing helper slot numbers.
   if(result.Count!=Revision*22)throw new InvalidOperationException("Existing Auric helper identities changed; append a new catalogue instead.");
   return result.ToArray();}
 static bool Finite(float value)=>float.IsNaN(value)==false&&float.IsInfinity(value)==false;
}
