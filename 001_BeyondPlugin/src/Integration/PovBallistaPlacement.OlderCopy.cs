/*
 * Lets a confined player place only the ballista piece, and only inside the local summon visit
 * after summon credit passes a one-time check. Two Harmony patches on Player share that cached
 * check: one gates TryPlacePiece, the other marks the placement ghost invalid outside the visit.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Beyond.Plugin.Core;
using Beyond.Plugin.World;
using UnityEngine;

namespace Beyond.Plugin.Integration;

internal static class PovBallistaPlacement
{
 static bool _creditChecked, _creditReady;
 static Action<Player,bool> _setGhostValid;
 internal static bool Exact(Piece piece){
  if(piece==null||ZNetScene.instance==null)return false;
  GameObject prefab=ZNetScene.instance.GetPrefab("PT_Ballista".GetStableHashCode());
  // Matches only the Piece component held by the prefab registered as PT_Ballista that also
  // carries a BallistaPiece; the name test rejects a different prefab found under the same hash.
  return prefab!=null&&prefab.name=="PT_Ballista"&&prefab.GetComponent<Piece>()==piece&&prefab.GetComponent<PassiveTree.BallistaPiece>()!=null;
 }
 static bool Ready() {
  if(!PovSummonCleanup.Supported)return false;
  if(!_creditChecked){
   // Set before the attempt, so a failure is logged once and readiness stays false without any
   // retry.
   _creditChecked=true;
   try{
    MethodInfo ghost=AccessTools.DeclaredMethod(typeof(Player),"SetPlacementGhostValid",new[]{typeof(bool)});
    if(ghost==null||ghost.IsStatic||ghost.ReturnType!=typeof(void))throw new MissingMethodException("Unsupported native placement ghost contract.");
    Action<Player,bool> setGhost=(Action<Player,bool>)ghost.CreateDelegate(typeof(Action<Player,bool>));
    PovSummonCredit.Validate();
    _setGhostValid=setGhost; _creditReady=true;
   }catch(Exception error){BeyondPlugin.Instance?.LoggerForWorld("PoV ballista placement remains restricted because summon credit is unsupported: "+error.Message);}
  }
  return _creditReady;
 }
 internal static bool Allowed(Player player,Piece piece,Vector3 position)=>Exact(piece)&&Ready()&&Integration.BeyondSummonVisit.ContainsLocal(player,position);
 [HarmonyPatch(typeof(Player),"TryPlacePiece")] static class TryPlace {
  static bool Prefix(Player __instance,Piece piece,ref bool __result) {
   if(!(BeyondPlugin.Instance?.Runtime?.Client?.IsConfined(__instance)??false))return true;
   // A confined player may place only the ballista, and only while a local visit exists; anything
   // else skips the native method and reports false.
   if(PovBallistaPlacement.Exact(piece)&&PovBallistaPlacement.Ready()&&BeyondSummonVisit.TryLocal(__instance,out _, out _, out _, out _))return true;
   __result=false;return false;
  }
 }
 [HarmonyPatch(typeof(Player),"UpdatePlacementGhost")] static class Ghost {
  [HarmonyPriority(Priority.Last)] static void Postfix(Player __instance,GameObject ___m_placementGhost,ref Player.PlacementStatus ___m_placementStatus) {
   if(!(BeyondPlugin.Instance?.Runtime?.Client?.IsConfined(__instance)??false)||___m_placementGhost==null||!PovBallistaPlacement.Exact(__instance.GetSelectedPiece()))return;
   // If Ready failed, Allowed is false and _setGhostValid is null, so only the status changes.
   if(!PovBallistaPlacement.Allowed(__instance,__instance.GetSelectedPiece(),___m_placementGhost.transform.position)){___m_placementStatus=Player.PlacementStatus.Invalid;PovBallistaPlacement._setGhostValid?.Invoke(__instance,false);}
  }
 }
}
