/*
 * Builds catalogue capture rows from the native item and affix registries, but only while the
 * copied-save test environment is active. The constructor snapshots both registries, rejects ones
 * that are oversized, malformed or duplicated, and sorts them by ordinal name so capture order
 * does not depend on registry order. Guard re-checks thread, ownership and registry identity
 * before native work. Each projected row passes through Row, which charges its UTF-8 size to the
 * budget and adds up projection statistics. Failures become stage/code counts plus a capped list
 * of sanitized diagnostics.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Beyond.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PassiveTree.Loot;
using UnityEngine;

namespace Beyond.Plugin.Integration;

internal static partial class MarketplaceItems {
	internal sealed partial class CaptureSession:IDisposable {
		private readonly List<string> _items=new();
		private readonly List<string> _affixes=new();
		private readonly HashSet<string> _ids=new(StringComparer.Ordinal);
		private readonly SortedDictionary<string,string> _rootSelection=new(StringComparer.Ordinal);
		private readonly Dictionary<string,int> _failureCounts=new(StringComparer.Ordinal);
		private readonly List<LootCatalog.AffixDef> _usableDefinitions=new();
		private readonly JArray _diagnostics=new();
		internal CaptureSession(){
			if(!TestSaveDirectory.Active)throw new InvalidOperationException("Catalogue capture requires the dedicated copied-save test environment.");
			_runtime=SelectCaptureRuntime();
			_budget=new MarketplaceItemsCaptureBudget(_runtime.ReviewOnly);
			// Guard compares against this id, so every later call must come from the constructing
			// thread.
			_thread=Thread.CurrentThread.ManagedThreadId;
			_database=ObjectDB.instance;
			_scene=ZNetScene.instance;
			if(_database?.m_items==null||_scene==null||_database.m_items.Count>4096)
				throw new InvalidOperationException("The initialized native item registry exceeds its review bound.");
			_registry=_database.m_items.ToArray();
			// Null prefabs sort as an empty name, so they come first and the ordering never
			// throws.
			_prefabs=_registry.OrderBy(p=>p==null?"":p.name,StringComparer.Ordinal).ToArray();
			if(_runtime.ReviewOnly){
				foreach(GameObject prefab in _prefabs){
					// Null or out-of-scope prefabs are only counted; a repeated in-scope name
					// makes TryAdd fail and aborts construction.
					if(prefab==null||!MarketplaceDonorScopePolicy.Prefab(prefab.name))_unknownRootEntries++;
					else if(!_rootSelection.TryAdd(prefab.name,"Dependency"))throw MarketplaceItemsCodec.Bad();
				}
			}
			if(LootCatalog.Affixes.Count>4096)
				throw new InvalidOperationException("The native affix registry has "+LootCatalog.Affixes.Count.ToString()+" rows; its review bound is "+4096.ToString()+".");
			_definitions=LootCatalog.Affixes.ToArray();
			if(_definitions.Any(d=>d==null||!MarketplaceItemsCodec.Id(d.Id,128)))
				throw new InvalidOperationException("The native affix registry contains a missing or unsupported identity.");
			if(_definitions.Select(d=>d.Id).Distinct(StringComparer.Ordinal).Count()!=_definitions.Length)
				throw new InvalidOperationException("The native affix registry repeats an identity; no candidate was approved.");
			// The distinct check above means ordinal sorting yields one stable order for the affix
			// rows.
			_definitions=_definitions.OrderBy(d=>d.Id,StringComparer.Ordinal).ToArray();
			_registryCount=_registry.Length;
			_definitionCount=_definitions.Length;
			// The extra one is a slot beyond the affix and prefab rows; for example, 10 affixes
			// and 20 prefabs give 31.
			_total=_definitions.Length+_prefabs.Length+1;
			if(_runtime.ReviewOnly)_ascension=CreateCurrentAscensionCapture();
		}
		private void Guard(){
			NativeThread();
			if(_disposed||_handedOff||Thread.CurrentThread.ManagedThreadId!=_thread||!TestSaveDirectory.Active)
				throw new InvalidOperationException("Catalogue capture no longer owns its copied-save native context.");
			_runtime.Guard();
			// Once native capture is marked complete, later changes to the registry no longer
			// invalidate the session.
			if(!_nativeComplete&&(_database!=ObjectDB.instance||_scene!=ZNetScene.instance||_database.m_items==null||_database.m_items.Count!=_registry.Length))
				throw new InvalidOperationException("The native registry changed during catalogue capture; discard this candidate.");
		}
		private string Row(JObject row,bool affix){
			string text=row.ToString(Formatting.None);
			try{
				_budget.AddRow(MarketplaceItemsCodec.Utf8.GetByteCount(text),affix);
			}catch(InvalidOperationException error){
				// The totals include the pending row's projection figures, which have not yet been
				// added because the budget rejected it.
				throw new InvalidOperationException(error.Message+" Projection bytes before grouping="+(_projectionBeforeBytes+_lastProjectionBefore).ToString()+
					"; after grouping="+(_projectionAfterBytes+_lastProjectionAfter).ToString()+"; affixBytes="+_budget.AffixBytes.ToString()+
					"; donorBytes="+_budget.DonorBytes.ToString()+"; unsupportedDonors="+_unsupportedDonors.ToString()+
					"; skippedDonors="+_skippedDonors.ToString()+"; excludedDonors="+_excludedDonors.ToString()+".");
			}
			// Donor statistics are added only after the budget accepts the row, so a rejected row
			// leaves the totals unchanged. Donor rows must carry semantic.familyDefinition and
			// affixIds.
			if(!affix){
				_projectionBeforeBytes+=_lastProjectionBefore;
				_projectionAfterBytes+=_lastProjectionAfter;
				_projectionMaps+=_lastProjectionMaps;
				_projectionFields+=_lastProjectionFields;
				_familyDefinitionBytes+=MarketplaceItemsCodec.Utf8.GetByteCount(row["semantic"]["familyDefinition"].ToString(Formatting.None));
				_affixReferenceBytes+=MarketplaceItemsCodec.Utf8.GetByteCount(row["affixIds"].ToString(Formatting.None));
			}
			return text;
		}
		private static string DiagnosticText(string text,int maximum)=>
			new string((text??"").Where(c=>!char.IsControl(c)&&!char.IsSurrogate(c)&&c!='<'&&c!='>'&&char.GetUnicodeCategory(c)!=System.Globalization.UnicodeCategory.Format).Take(maximum).ToArray());
		private void Diagnostic(string kind,string id,string reason){
			_diagnosticEvents++;
			// Every event is counted, but only the first 64 are kept for output.
			if(_diagnostics.Count>=64)return;
			_diagnostics.Add(new JObject{["kind"]=kind,["id"]=DiagnosticText(id,96),["reason"]=DiagnosticText(reason,256)});
		}
		private void Failure(string kind,string id,string stage,Exception error){
			string code=MarketplaceProjectionFields.FailureCode(error);
			if(code==null){
				// The type checks run in order, and the first match wins; ArgumentNullException,
				// for example, reports "Argument". An unmapped InvalidOperationException reports
				// "Incompatible".
				code=error is MarketplaceRegistryDonorException donor?donor.Failure.ToString()
					:error is InvalidDataException?"InvalidData"
					:error is JsonException?"Json"
					:error is ArgumentException?"Argument"
					:error is FormatException?"Format"
					:error is OverflowException?"Overflow"
					:error is NotSupportedException?"Unsupported"
					:"Incompatible";
			}
			// Counts are grouped by stage and code, so two "Json" failures in one stage give that
			// key a count of 2.
			string key=stage+"/"+code;
			_failureCounts.TryGetValue(key,out int count);
			_failureCounts[key]=count+1;
			if(error is MarketplaceRegistryDonorException conflict&&conflict.Failure==MarketplaceRegistryDonorFailure.PrefabConflict)_conflictingRegistryDonors++;
			Diagnostic(kind,id,"Review stopped at "+stage+" ("+code+").");
		}
		/// <summary>
		/// These exception types count as row-level failures, which the caller can record without
		/// ending the whole capture.
		/// </summary>
		private static bool RowFailure(Exception error)=>
			error is InvalidOperationException||error is InvalidDataException||error is JsonException||error is ArgumentException||
			error is FormatException||error is OverflowException||error is NotSupportedException;
		private JObject CapturedRow(GameObject prefab,ItemDrop.ItemData donor,string family,Action<string> stage,JObject eligibility){
			// The usable definitions are copied on the first call, and that copy is reused for
			// every later row.
			LootCatalog.AffixDef[] captured=_capturedDefinitions??=_usableDefinitions.ToArray();
			// Resetting these values stops a row whose projection never reports from reusing the
			// previous row's figures.
			_lastProjectionBefore=_lastProjectionAfter=_lastProjectionMaps=_lastProjectionFields=0;
			JObject row=TypedRow(prefab.name,donor,family,captured,null,true,stage,_runtime.CompactDonorFields,(int before,int after,int maps,int fields)=>{
				_lastProjectionBefore=before;
				_lastProjectionAfter=after;
				_lastProjectionMaps=maps;
				_lastProjectionFields=fields;
			},_ascension?.Row(prefab.name,donor),true,eligibility);
			// A unique-gear row that lists an affix id missing from the captured set is downgraded
			// to unsupported and flagged for review.
			if((string)row["statePolicy"]=="unique-gear-v1"&&row["semantic"]?["familyDefinition"]?["rules"]?["rows"]is JArray ids&&
				ids.Any(id=>!captured.Any(d=>d.Id==(string)id))){
				row["statePolicy"]="unsupported";
				row["semantic"]["missingDefinitionReview"]=true;
				// The fingerprint is recomputed because the policy and semantic fields just
				// changed.
				row["fingerprint"]=MarketplaceItemsTypedFreshPolicy.Fingerprint(row);
			}
			return row;
		}
	}
}
