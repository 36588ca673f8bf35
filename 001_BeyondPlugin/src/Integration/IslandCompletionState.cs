/*
 * Holds a per-character checkpoint that maps each actor key to the last completed sequence,
 * transaction id and hash. Read parses and validates stored JSON, or starts an empty document when
 * nothing is stored. CanAccept, Covers and Frontier query one actor's entry. Advance returns the
 * next document as JSON without changing this instance, so a caller must persist that JSON and
 * read it again to use it.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
namespace Beyond.Plugin.Integration;
internal sealed class IslandCompletionState
{
    internal const string Key="mellarel.beyond.island-completed.v1";
    JObject _document;
    IslandCompletionState(JObject document)=>_document=document;
    internal static IslandCompletionState Read(string raw,long character)
    {
        if(raw==null)return new(new JObject{["schema"]=1,["character"]=character,["actors"]=new JObject()});
        if(raw.Length>32768)throw new InvalidDataException("Island completion checkpoints exceed their bound; retained.");
        // Input is bounded to 32768 characters and depth 8, duplicate property names throw, and
        // dates stay strings. Any token after the object is rejected.
        JObject parsed;using(StringReader text=new(raw))using(JsonTextReader reader=new(text){MaxDepth=8,DateParseHandling=DateParseHandling.None}){
            parsed=JObject.Load(reader,new JsonLoadSettings{DuplicatePropertyNameHandling=DuplicatePropertyNameHandling.Error});
            if(reader.Read())throw new InvalidDataException("Trailing island completion data retained.");
        }
        if(parsed.Count!=3||parsed["schema"]?.Type!=JTokenType.Integer||(int)parsed["schema"]!=1||parsed["character"]?.Type!=JTokenType.Integer||
            (long)parsed["character"]!=character||parsed["actors"] is not JObject actors||actors.Count>64)
            throw new InvalidDataException("Unsupported island completion checkpoint retained.");
        foreach(JProperty row in actors.Properties())
        {
            // Each entry needs three properties: a non-negative integer sequence, an id in
            // 32-digit GUID form, and a 64-digit hex hash in either case.
            if(row.Name.Length>128||row.Value is not JObject entry||entry.Count!=3||entry["sequence"]?.Type!=JTokenType.Integer||
                (long)entry["sequence"]<0||!Guid.TryParseExact((string)entry["id"],"N",out _)||!Digest((string)entry["hash"]))
                throw new InvalidDataException("Invalid island actor checkpoint retained.");
        }
        return new IslandCompletionState(parsed);
    }
    /// <summary>
    /// For example, world 5, user 42, id 7, epoch 67 and service keeper give "5:42:7:67:keeper".
    /// </summary>
    internal static string Actor(Pov6IslandTransactions.Packet packet)=>packet.world+":"+packet.actorUser+":"+packet.actorId+":"+packet.epoch+":"+packet.service;
    internal bool CanAccept(Pov6IslandTransactions.Packet packet)
    {
        // A packet is accepted when its actor has no entry or its sequence is strictly higher, so
        // equal sequences are refused.
        return _document["actors"]?[Actor(packet)] is not JObject entry||packet.sequence>(long)entry["sequence"];
    }
    internal bool Covers(Pov6IslandTransactions.Packet packet,string? hash,bool superseded)
    {
        if(_document["actors"]?[Actor(packet)] is not JObject entry)return false;
        // A superseded packet is covered by any later stored sequence. Otherwise the sequence, id
        // and hash must all match.
        long sequence=(long)entry["sequence"];return superseded?sequence>packet.sequence:
            sequence==packet.sequence&&(string)entry["id"]==packet.id&&(string)entry["hash"]==hash;
    }
    internal bool Frontier(Pov6IslandTransactions.Packet packet,out long sequence,out string id,out string hash)
    {
        sequence=-1;id=hash="";if(_document["actors"]?[Actor(packet)] is not JObject entry)return false;
        sequence=(long)entry["sequence"];id=(string)entry["id"]!;hash=(string)entry["hash"]!;return true;
    }
    internal string Advance(Pov6IslandTransactions.Packet packet,string hash)
    {
        if(packet.sequence<0||!Digest(hash)||!Guid.TryParseExact(packet.id,"N",out _)||!CanAccept(packet))
            throw new InvalidDataException("Stale or conflicting island completion cannot replace its checkpoint.");
        JObject next=(JObject)_document.DeepClone();JObject actors=(JObject)next["actors"];
        // The 64-entry cap applies only to new keys, so replacing an existing actor does not count
        // against it.
        if(actors[Actor(packet)]==null&&actors.Count>=64)throw new InvalidDataException("Island actor checkpoints are full; existing recovery is retained.");
        actors[Actor(packet)]=new JObject{["sequence"]=packet.sequence,["id"]=packet.id,["hash"]=hash};
        // Reparsing the result applies every Read bound, so a document that would exceed 32768
        // characters throws here instead of being returned.
        string json=next.ToString(Formatting.None);Read(json,(long)next["character"]);return json;
    }
    internal static bool NewBuy(int requestSchema,string? supplied,string current)
    {
        // Requires request schema 2 and a non-empty 32-digit GUID that is ordinally identical to
        // the current one.
        return requestSchema==2&&Guid.TryParseExact(supplied,"N",out Guid id)&&id!=Guid.Empty&&supplied==current;
    }
    static bool Digest(string? value)=>value!=null&&value.Length==64&&value.All(Uri.IsHexDigit);
}
