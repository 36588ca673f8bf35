/*
 * Two checks for recovering a realm visit: whether a pending request can be adopted, and whether
 * an acknowledgement may proceed.
 */
using System;
namespace Beyond.Core;
public static class RealmVisitRecovery{
 /// <summary>
 /// The visit must differ from the request, and the marker pair must be both empty or match the
 /// visit and preparation exactly.
 /// </summary>
 public static bool CanAdopt(string phase,string request,string replyTo,string visit,string preparation,string marker,string markerPreparation){Guid g;return phase=="request" && Guid.TryParseExact(request,"N",out g) && request==replyTo && visit!=request && Guid.TryParseExact(visit,"N",out g) && Guid.TryParseExact(preparation,"N",out g) && ((marker=="" && markerPreparation=="")||(marker==visit && markerPreparation==preparation));}
 public static bool CanAcknowledge(bool finite,float height,bool sharedRealm,bool dungeon)=>finite && height<=1000f && !sharedRealm && !dungeon;
}
