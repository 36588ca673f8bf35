/*
 * Validates journal records for tablet treasure chests and tracks each chest's publication
 * progress in memory by identity. Track checks each record's exact field set, token types and
 * ranges, and that the identity rebuilds from run, room and index; any deviation throws
 * InvalidDataException. A preparing record opens a Pending entry, and claimed fixes its item
 * digests. Each item then needs an intent followed by a published record in ordinal order, and
 * completed removes the entry once every item is published.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Beyond.Core;
using Jotunn.Entities;
using Jotunn.Managers;
using Newtonsoft.Json.Linq;

namespace Beyond.Plugin.Integration;

/// <summary>Follows one exact Empowered Tablet treasure object in its unique server-role journal.</summary>
internal sealed class EmpoweredTabletChestPublications
{
    /// <summary>
    /// Per-chest state from preparing to completed: Items stays null until claimed, Published
    /// counts finished items, Intent marks an item announced but not yet published, and Native
    /// rejects a repeated (user, id) pair.
    /// </summary>
    private sealed class Pending
    {
        public string Run = "";
        public long Room, Character, Peer;
        public int Index;
        public string Descriptor = "";
        public string[]? Items;
        public int Published;
        public bool Intent;
        public readonly HashSet<(long User,uint Id)> Native = new();
    }

    private readonly Dictionary<string, Pending> _pending = new(StringComparer.Ordinal);
    /// <summary>
    /// Bounds memory and input: at most 64 open chests, 16 items per chest, 16384 decoded bytes per
    /// item.
    /// </summary>
    internal const int MaximumPending = 64, MaximumItems = 16, MaximumItemBytes = 16 * 1024;
    internal bool Unresolved => _pending.Count != 0;
    internal int PendingCount => _pending.Count;
    internal void Track(string kind, JObject evidence, int journalSchema, string expedition)
    {
        if (!kind.StartsWith("tablet-chest-", StringComparison.Ordinal)) return;
        // Accepted journal schemas are 3 through 5, while the evidence itself must declare schema
        // 1.
        if (journalSchema is < 3 or > 5 || Integer(evidence,"schema")!=1 || !ServerCharacterCheckpointState.GuidIdentity(expedition)) throw Invalid();
        string identity = Text(evidence,"identity"); if(!ServerCharacterCheckpointState.GuidIdentity(identity)) throw Invalid();
        switch (kind)
        {
            case "tablet-chest-frozen":
                Exact(evidence,"schema","revision","run","slot","layout","snapshot","identity","room","descriptor","index","count","seed");
                if(Text(evidence,"revision")!="empowered-tablet-through-room-treasure-1"||!RecreationCommit.Digest(Text(evidence,"layout"))||!RecreationCommit.Digest(Text(evidence,"snapshot"))||!RecreationCommit.Digest(Text(evidence,"descriptor"))||Integer(evidence,"slot") is < 0 or >= 4||Integer(evidence,"count") is < 0 or > MaximumItems||Integer(evidence,"seed") is < 0 or > uint.MaxValue) throw Invalid(); ValidateIdentity(evidence,expedition,identity); return;
            case "tablet-chest-offered": Exact(evidence,"schema","identity","run","room","descriptor","index","position","yaw"); if(!RecreationCommit.Digest(Text(evidence,"descriptor"))||evidence["position"] is not JObject||evidence["yaw"]?.Type is not (JTokenType.Integer or JTokenType.Float)) throw Invalid(); ValidateIdentity(evidence,expedition,identity); return;
            case "tablet-chest-no-safe-anchor": Exact(evidence,"schema","identity","room","index","probes"); if(Integer(evidence,"probes")<0) throw Invalid(); ValidateIdentity(evidence,expedition,identity); return;
            case "tablet-chest-preparing":
            {
                Exact(evidence,"schema","identity","run","room","descriptor","index","character","peer"); ValidateIdentity(evidence,expedition,identity);
                // A duplicate identity or a 65th open chest is rejected rather than overwriting an
                // entry or growing the table.
                string descriptor=Text(evidence,"descriptor"); long character=Integer(evidence,"character"),peer=Integer(evidence,"peer"); if(!RecreationCommit.Digest(descriptor)||character==0||peer==0||_pending.ContainsKey(identity)||_pending.Count>=MaximumPending) throw Invalid();
                _pending.Add(identity,new Pending{Run=expedition,Room=Integer(evidence,"room"),Index=checked((int)Integer(evidence,"index")),Descriptor=descriptor,Character=character,Peer=peer}); return;
            }
            case "tablet-chest-claimed":
            {
                Exact(evidence,"schema","identity","run","room","descriptor","index","character","peer","items"); var p=Get(identity,expedition); ValidateIdentity(evidence,expedition,identity);
                // The claim must repeat every prepared field exactly and can happen only once
                // (Items still null); each item must be a string passing the digest check.
                if(evidence["items"] is not JArray a||a.Count>MaximumItems||a.Any(v=>v.Type!=JTokenType.String||!RecreationCommit.Digest(v.Value<string>())) ||p.Items!=null||p.Run!=Text(evidence,"run")||p.Room!=Integer(evidence,"room")||p.Index!=Integer(evidence,"index")||p.Descriptor!=Text(evidence,"descriptor")||p.Character!=Integer(evidence,"character")||p.Peer!=Integer(evidence,"peer")) throw Invalid();
                p.Items=a.Select(v=>v.Value<string>()).ToArray(); return;
            }
            case "tablet-chest-item-intent":
            {
                Exact(evidence,"schema","identity","ordinal","prefab","quantity","intended","itemVersion","payload"); var p=Get(identity,expedition); int ordinal=checked((int)Integer(evidence,"ordinal")); string expected=Text(evidence,"intended"),prefab=Text(evidence,"prefab"),payload=Text(evidence,"payload"); long quantity=Integer(evidence,"quantity");
                // Only the next unpublished ordinal may be announced, one at a time; with 3 items
                // and Published 1, ordinal must be 1 and match Items[1]. 21848 is the base64
                // length of 16384 bytes (5462 groups of 4 characters), so the text limit matches
                // MaximumItemBytes.
                if(p.Items==null||p.Intent||ordinal!=p.Published||ordinal<0||ordinal>=p.Items.Length||expected!=p.Items[ordinal]||prefab.Length is <1 or >256||quantity is <1 or >int.MaxValue||Integer(evidence,"itemVersion")!=110||payload.Length>21848) throw Invalid();
                // The decoded payload's SHA-256, as lowercase hex, must equal the digest the claim
                // recorded for this ordinal.
                byte[] bytes; try { bytes=Convert.FromBase64String(payload); } catch(FormatException) { throw Invalid(); } if(bytes.Length is <1 or >MaximumItemBytes||Hash(bytes)!=expected) throw Invalid();
                p.Intent=true; return;
            }
            case "tablet-chest-item-published":
            {
                Exact(evidence,"schema","identity","ordinal","user","id","intended","actual"); var p=Get(identity,expedition); int ordinal=checked((int)Integer(evidence,"ordinal")); long user=Integer(evidence,"user"), id=Integer(evidence,"id");
                // Publication must follow an intent for the same ordinal, with intended and actual
                // both equal to the claimed digest; id must fit a uint, and each (user, id) pair
                // may appear once per chest.
                if(p.Items==null||!p.Intent||ordinal!=p.Published||ordinal<0||ordinal>=p.Items.Length||Text(evidence,"intended")!=p.Items[ordinal]||Text(evidence,"actual")!=p.Items[ordinal]||user==0||id is <=0 or >uint.MaxValue||!p.Native.Add((user,(uint)id))) throw Invalid();
                p.Intent=false; p.Published++; return;
            }
            case "tablet-chest-completed":
                // Completion needs every claimed item published with no intent outstanding, and
                // only then drops the entry; a claim of 0 items completes at once.
                Exact(evidence,"schema","identity","count"); { var p=Get(identity,expedition); if(p.Items==null||p.Intent||Integer(evidence,"count")!=p.Items.Length||p.Published!=p.Items.Length) throw Invalid(); _pending.Remove(identity); } return;
            default: throw Invalid();
        }
    }
    /// <summary>
    /// The entry's run must also equal the current expedition, so a record from another run cannot
    /// advance it.
    /// </summary>
    private Pending Get(string identity,string expedition)=>_pending.TryGetValue(identity,out var p)&&p.Run==expedition?p:throw Invalid();
    /// <summary>
    /// run is checked only when present because some kinds omit it; room and index are mandatory
    /// and must rebuild the same identity through EmpoweredTabletChestRules.Identity.
    /// </summary>
    private static void ValidateIdentity(JObject evidence,string expedition,string identity) { if(evidence["run"]!=null && Text(evidence,"run")!=expedition) throw Invalid(); long room=Integer(evidence,"room"); int index=checked((int)Integer(evidence,"index")); if(EmpoweredTabletChestRules.Identity(expedition,room,index)!=identity) throw Invalid(); }
    private static void Exact(JObject evidence,params string[] fields)
    {
        // The key count must equal the list and every listed key must exist, so extra or missing
        // keys both fail.
        if(evidence.Count!=fields.Length||fields.Any(field=>evidence[field]==null)) throw Invalid();
    }
    private static string Text(JObject evidence,string field) => evidence[field] is { Type:JTokenType.String } ? evidence[field]!.Value<string>()! : throw Invalid();
    private static long Integer(JObject evidence,string field)
    {
        if(evidence[field]?.Type is not JTokenType.Integer) throw Invalid();
        try { return evidence[field]!.Value<long>(); } catch(Exception ex) when(ex is OverflowException or InvalidCastException or FormatException) { throw Invalid(); }
    }
    private static string Hash(byte[] bytes)
    {
        using var hash=SHA256.Create(); return BitConverter.ToString(hash.ComputeHash(bytes)).Replace("-","").ToLowerInvariant();
    }
    private static InvalidDataException Invalid()=>new("Unsupported or incomplete Tablet treasure publication; exact journal retained without replay.");
}
