/*
 * Builds and checks item origin tags of the form "1|kind|guid|prefab". StackBookkeeping uses these
 * checks on a pair of items.
 */
using System;
namespace Beyond.Core
{
 public static class ItemOrigin
 {
  public const string Key="mellarel.beyond.origin.v1";
  public static string Create(string kind,string identity,string prefab)
  {
   string value="1|"+kind+"|"+identity+"|"+prefab;
   // Create runs Valid on its own output, so a bad kind, identity or prefab throws rather than
   // returning.
   if(!Valid(value,prefab))throw new ArgumentException("Invalid Beyond item origin.");
   return value;
  }
  public static bool Valid(string value,string actualPrefab)
  {
   if(string.IsNullOrEmpty(value)||value.Length>200||string.IsNullOrEmpty(actualPrefab)
    ||actualPrefab.Length>128)return false;
   string[] fields=value.Split('|');
   // A '|' inside the prefab adds fields and fails the count. The guid must be 32 hex digits with
   // no dashes.
   return fields.Length==4&&fields[0]=="1"&&(fields[1]=="shop"||fields[1]=="bank"||fields[1]=="loot")
    &&Guid.TryParseExact(fields[2],"N",out _)&&fields[3]==actualPrefab;
  }
  /// <summary>
  /// Returns true for an equal, non-empty prefab when at least one origin is present and every
  /// present origin is valid. For example, one valid origin with null as the other returns true.
  /// </summary>
  public static bool StackBookkeeping(string prefabA,string originA,string prefabB,string originB)
  {
   if(string.IsNullOrEmpty(prefabA)||!string.Equals(prefabA,prefabB,StringComparison.Ordinal))
    return false;
   if(originA==null&&originB==null)return false;
   if((originA!=null&&!Valid(originA,prefabA))
    ||(originB!=null&&!Valid(originB,prefabB)))return false;
   return true;
  }
 }
}
