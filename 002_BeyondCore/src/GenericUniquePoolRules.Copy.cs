/*
 * Reduces weighted candidates to one entry per Id, keeping the heaviest ready one. It returns them
 * sorted by ordinal Id, so the result does not depend on input order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace Beyond.Core
{
 public readonly struct GenericUniqueCandidate
 {
  public GenericUniqueCandidate(string id,float weight,bool ready){Id=id;Weight=weight;Ready=ready;}
  public string Id{get;}
  public float Weight{get;}
  public bool Ready{get;}
 }
 public static class GenericUniquePoolRules
 {
  public static IReadOnlyList<GenericUniqueCandidate> Select(IEnumerable<GenericUniqueCandidate> candidates)
  {
   var best=new Dictionary<string,GenericUniqueCandidate>(StringComparer.Ordinal);
   foreach(var candidate in candidates)
   {
    // A candidate is skipped if it is not ready, has an empty Id, has the one excluded Id, or has
    // a weight that is not finite or not positive.
    if(!candidate.Ready||string.IsNullOrEmpty(candidate.Id)||candidate.Id=="PT_Jewel_WombOfCorruption"
     ||candidate.Weight<=0f||float.IsNaN(candidate.Weight)||float.IsInfinity(candidate.Weight))continue;
    // Only a strictly larger weight replaces an entry, so ties keep the first one seen.
    if(!best.TryGetValue(candidate.Id,out var previous)||previous.Weight<candidate.Weight)best[candidate.Id]=candidate;
   }
   return best.Values.OrderBy(candidate=>candidate.Id,StringComparer.Ordinal).ToArray();
  }
 }
}
