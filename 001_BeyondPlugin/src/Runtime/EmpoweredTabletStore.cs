/*
 * Keeps a per-world durable record of empowered tablet reservations, one per run, in tbl.json with
 * a .bak backup. Loading validates the raw JSON strictly, deserializes and revalidates each
 * record, then demotes in-flight phases: offered and reserved become unused, and travel becomes
 * abandoned. Put accepts only allowed phase transitions on an unchanged reservation, and Remove
 * retires only settled records. Each change writes the full set to a flushed temporary file, swaps
 * it in, and updates memory only after that succeeds. Callers always receive copies.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Beyond.Core;
using Beyond.Plugin.Integration;
using Newtonsoft.Json.Linq;

namespace Beyond.Plugin.Runtime;

/// <summary>Exact durable tablet authority; recovery is discarded only after its terminal settlement persists.</summary>
internal sealed class EmpoweredTabletOperation
{
 /// <summary>
 /// Requires exactly these five keys with these JSON types, so any extra or missing property is
 /// rejected before typed deserialization.
 /// </summary>
 internal static void ValidateJson(JObject json){if(json.Count!=5||json["schema"]?.Type!=JTokenType.Integer||json["slot"]?.Type!=JTokenType.Integer||json["sequence"]?.Type!=JTokenType.Integer||json["phase"]?.Type!=JTokenType.String||json["snapshot"] is not JObject)throw new InvalidDataException("Unsupported typed tablet operation; original retained.");}
 public int schema=1;public int slot;public string phase="offered";public long sequence;public EmpoweredRiftSnapshotData snapshot;
 /// <summary>
 /// Accepts schema 1, a positive sequence, slot 0 to 3 and one of ten phase names, and the snapshot
 /// must restore and decode under tablet rules; it throws otherwise.
 /// </summary>
 internal EmpoweredRiftSnapshot Frozen(){if(schema!=1||sequence<=0||slot<0||slot>=4||phase!="offered"&&phase!="entered"&&phase!="reserved"&&phase!="consumed"&&phase!="released"&&phase!="travel"&&phase!="unused"&&phase!="abandoned"&&phase!="settled-consumed"&&phase!="settled-released"||!EmpoweredRiftSnapshot.TryRestore(snapshot,out EmpoweredRiftSnapshot value,out string reason)||!EmpoweredTabletRules.TryDecode(value,out _,out reason))throw new InvalidDataException("Unsupported tablet reservation; original retained.");return value;}
 /// <summary>
 /// Without a supplied snapshot, Copy revalidates through Frozen and stores a freshly captured
 /// snapshot.
 /// </summary>
 internal EmpoweredTabletOperation Copy(string next,EmpoweredRiftSnapshot value=null)=>new EmpoweredTabletOperation{schema=schema,slot=slot,sequence=sequence,phase=next,snapshot=(value??Frozen()).Capture()};}
internal sealed class EmpoweredTabletStore
{
 private readonly string _path;private readonly long _world;private readonly Dictionary<string,EmpoweredTabletOperation>_operations=new Dictionary<string,EmpoweredTabletOperation>(StringComparer.Ordinal);
 internal EmpoweredTabletStore(long world){_world=world;_path=Path.Combine(BeyondDataPaths.World(world),"tbl.json");ValidateBudget(_path);StoragePathGuard.RejectLinks(_path);
  // A missing primary alongside a backup file, or a directory at the path, is treated as
  // unresolved state rather than an empty store.
  if(!File.Exists(_path)){if(File.Exists(_path+".bak")||Directory.Exists(_path))throw new InvalidDataException("Tablet primary is missing but recovery evidence remains; originals retained.");return;}
  // 524288 bytes (512 KiB) bounds both reading here and writing in Save.
  if(new FileInfo(_path).Length>524288L)throw new InvalidDataException("Tablet recovery exceeds its bound; original retained.");
  string text=File.ReadAllText(_path,Encoding.UTF8);JObject probe=JObject.Parse(text,new Newtonsoft.Json.Linq.JsonLoadSettings{DuplicatePropertyNameHandling=Newtonsoft.Json.Linq.DuplicatePropertyNameHandling.Error});
  // The top level must hold exactly schema 1 and at most 64 operations.
  if(probe.Count!=2||probe["schema"]?.Type!=JTokenType.Integer||(int)probe["schema"]!=1||!(probe["operations"] is JArray operations)||operations.Count>64)throw new InvalidDataException("Unsupported tablet recovery; original retained.");
  foreach(JToken token in operations){if(token is not JObject record)throw new InvalidDataException("Invalid tablet recovery operation.");EmpoweredTabletOperation.ValidateJson(record);}
  foreach(EmpoweredTabletOperation operation in (ProtocolJson.Read<State>(text)??throw new InvalidDataException("Missing tablet recovery.")).operations)
  {EmpoweredRiftSnapshot snapshot=operation.Frozen();if(snapshot.Binding.World!=world||_operations.ContainsKey(snapshot.Binding.Run))throw new InvalidDataException("Conflicting tablet recovery; originals retained.");_operations.Add(snapshot.Binding.Run,operation);}
  // Example: a run left at travel when the host stopped reloads as abandoned, and a reserved one
  // as unused; the change is persisted at once.
  bool changed=false;foreach(string run in _operations.Keys.ToArray())if(_operations[run].phase=="offered"||_operations[run].phase=="reserved"){_operations[run]=_operations[run].Copy("unused");changed=true;}else if(_operations[run].phase=="travel"){_operations[run]=_operations[run].Copy("abandoned");changed=true;}
  if(changed)Save(_operations);
 }
 internal IEnumerable<EmpoweredTabletOperation> Operations=>_operations.Values.Select(x=>x.Copy(x.phase)).ToArray();
 /// <summary>
 /// Checks the primary, backup and one further sibling path in the same directory before any file
 /// access.
 /// </summary>
 internal static void ValidateBudget(string path){RecoveryFilePaths.Validate(path);RecoveryFilePaths.Validate(path+".bak");RecoveryFilePaths.Validate(Path.Combine(Path.GetDirectoryName(path),"12345678.123"));}
 internal bool TryGet(string run,out EmpoweredTabletOperation operation){if(_operations.TryGetValue(run,out EmpoweredTabletOperation value)){operation=value.Copy(value.phase);return true;}operation=null;return false;}
 internal void Put(EmpoweredTabletOperation operation)
 {EmpoweredRiftSnapshot snapshot=operation.Frozen();if(snapshot.Binding.World!=_world)throw new InvalidDataException("Tablet operation belongs to a different world; originals retained.");
  // An existing run must keep its sequence, slot and content hash and move along Transition; a new
  // run may only start as offered or abandoned.
  if(_operations.TryGetValue(snapshot.Binding.Run,out EmpoweredTabletOperation prior)){if(prior.sequence!=operation.sequence||prior.slot!=operation.slot||prior.Frozen().ContentHash!=snapshot.ContentHash||!Transition(prior.phase,operation.phase))throw new InvalidDataException("Tablet reservation cannot be rebound or regress; original retained.");}else if(operation.phase!="offered"&&operation.phase!="abandoned")throw new InvalidDataException("A new tablet authority must begin before admission.");
  // The 64-record cap applies only to new runs; existing ones can still advance.
  if(!_operations.ContainsKey(snapshot.Binding.Run)&&_operations.Count>=64)throw new InvalidOperationException("Finish an earlier tablet reservation on this host first.");
  // Memory is replaced only after Save succeeds, so a failed write leaves the prior state intact.
  var next=new Dictionary<string,EmpoweredTabletOperation>(_operations,StringComparer.Ordinal){[snapshot.Binding.Run]=operation.Copy(operation.phase)};Save(next);_operations.Clear();foreach(var pair in next)_operations.Add(pair.Key,pair.Value);}
 internal void Remove(string run){if(!_operations.ContainsKey(run))return;if(_operations[run].phase!="settled-consumed"&&_operations[run].phase!="settled-released")throw new InvalidDataException("Unresolved tablet authority cannot be retired.");var next=new Dictionary<string,EmpoweredTabletOperation>(_operations,StringComparer.Ordinal);next.Remove(run);Save(next);_operations.Remove(run);}
 /// <summary>
 /// Repeating a phase is allowed; example path: offered → reserved → travel → abandoned → entered →
 /// settled-consumed.
 /// </summary>
 private static bool Transition(string prior,string next)=>prior==next||prior=="offered"&&(next=="reserved"||next=="unused")||prior=="reserved"&&(next=="travel"||next=="entered"||next=="unused")||prior=="travel"&&(next=="entered"||next=="unused"||next=="abandoned")||prior=="abandoned"&&(next=="entered")||prior=="entered"&&next=="settled-consumed"||prior=="unused"&&next=="settled-released";
 /// <summary>
 /// Sorted by run for stable output; CreateNew plus Flush(true) writes the temporary file durably
 /// before File.Replace swaps it in and keeps the prior primary as .bak.
 /// </summary>
 private void Save(Dictionary<string,EmpoweredTabletOperation> next){ValidateBudget(_path);StoragePathGuard.RejectLinks(_path);Directory.CreateDirectory(Path.GetDirectoryName(_path));byte[] bytes=Encoding.UTF8.GetBytes(ProtocolJson.Write(new State{operations=next.Values.OrderBy(x=>x.snapshot.run,StringComparer.Ordinal).ToArray()}));if(bytes.Length>524288)throw new InvalidDataException("Tablet recovery exceeds its bound; originals retained.");string temporary=RecoveryFilePaths.TemporarySibling(_path);StoragePathGuard.RejectLinks(temporary);using(var stream=new FileStream(temporary,FileMode.CreateNew,FileAccess.Write,FileShare.None)){stream.Write(bytes,0,bytes.Length);stream.Flush(true);}StoragePathGuard.RejectLinks(_path);StoragePathGuard.RejectLinks(_path+".bak");if(File.Exists(_path))File.Replace(temporary,_path,_path+".bak");else File.Move(temporary,_path);}
 private sealed class State{public int schema=1;public EmpoweredTabletOperation[] operations=Array.Empty<EmpoweredTabletOperation>();}
}
