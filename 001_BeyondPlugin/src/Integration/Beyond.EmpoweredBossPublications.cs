/*
 * Checks a journal's uber-balrog records for one bound run and room, replaying them into an
 * in-memory state machine that throws InvalidDataException on any record out of shape or order.
 * Bind fixes the run, room, digests and journal schema once. Track then accepts a phase record
 * naming sorted source characters, and for each index the image records intent, born, dead and
 * retired. A broken record and finally a retired record close the run. Every record repeats the
 * bound common fields and the same actor and boss, and a later phase continues the index window
 * where the previous one ended.
 */
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Linq;
namespace Beyond.Plugin.Integration
{
    internal sealed class EmpoweredUberBossPublications
    {
        /// <summary>
        /// Fields that every tracked record carries; Fields counts them against the record's exact
        /// property total, so any extra property is rejected.
        /// </summary>
        private static readonly string[] Common = { "schema", "run", "room", "encounters", "snapshot", "actor", "bossUser", "bossId" };
        private string _run = "", _encounters = "", _snapshot = "";
        private long _room, _bossUser;
        private uint _bossId;
        /// <summary>
        /// _phase and _offset describe the current window: indices _offset+1 through
        /// _offset+_characters.Length belong to it.
        /// </summary>
        private int _actor, _journalSchema, _phase, _offset;
        private long[] _characters;
        private bool _bound, _seen, _retired, _broken;
        private readonly System.Collections.Generic.Dictionary<int, Image> _images = new System.Collections.Generic.Dictionary<int, Image>();
        private readonly System.Collections.Generic.HashSet<(long User, uint Id)> _native = new System.Collections.Generic.HashSet<(long, uint)>();
        /// <summary>
        /// Progress of one image index: User stays zero until a born record, and Dead and Absent
        /// are each set once.
        /// </summary>
        private sealed class Image { internal int Index, Slot; internal long Source, User; internal uint Id; internal bool Dead, Absent; internal string Identity = ""; }
        internal bool Unresolved => _seen && !_retired;
        internal int PendingImages => _images.Count;
        internal void Bind(int schema, string run, long room, string encounters, string snapshot)
        {
            // Binding can happen only once, and only journal schemas 4 and 5 are accepted.
            if (_bound || schema!=4 && schema!=5 || !Beyond.Core.ServerCharacterCheckpointState.GuidIdentity(run) || !Beyond.Core.EndlessRiftStreamPlanner.TryDecode(room,out _,out _) || !Beyond.Core.RecreationCommit.Digest(encounters) || !Beyond.Core.RecreationCommit.Digest(snapshot)) throw Invalid();
            _run=run;_room=room;_encounters=encounters;_snapshot=snapshot;_journalSchema=schema;_bound=true;
        }
        internal void Track(string kind, JObject value)
        {
            // Records of other kinds are ignored, but every uber-balrog record is validated, and
            // the tracker rejects them once it has been retired.
            if (!kind.StartsWith("uber-balrog-",System.StringComparison.Ordinal)) return;
            // Journal schema 4 expects record schema 1, and schema 5 expects record schema 2.
            if (!_bound || _retired || Integer(value,"schema")!=(_journalSchema==4?1:2) || Text(value,"run")!=_run || Integer(value,"room")!=_room || Text(value,"encounters")!=_encounters || Text(value,"snapshot")!=_snapshot) throw Invalid();
            long actor=Integer(value,"actor"), bossUser=Integer(value,"bossUser"), bossId=Integer(value,"bossId"); if (actor<0 || actor>=2000 || bossUser==0 || bossId<=0 || bossId>uint.MaxValue) throw Invalid();
            if (_seen && (_actor!=actor || _bossUser!=bossUser || _bossId!=bossId)) throw Invalid();
            // Schema 4 has no phase field and is pinned to phase 1; schema 5 allows phases 1 and
            // 2.
            long phase=_journalSchema==4?1:Integer(value,"phase"); if (phase<1 || phase>(_journalSchema==4?1:2)) throw Invalid();
            if (kind=="uber-balrog-phase")
            {
                Fields(value,_journalSchema==4?new[]{"characters"}:new[]{"offset","characters"}); int count=_characters?.Length??0; long offset=_journalSchema==4?0:Integer(value,"offset");
                // Phases must advance by one and follow on contiguously: phase 1 with 3 characters
                // at offset 0 requires phase 2 at offset 3. Before a later phase starts, the
                // previous one must be broken, with every image born, dead and absent.
                if (phase!=_phase+1 || offset!=_offset+count || _seen && (!_broken || _images.Count!=count || _images.Values.Any(image=>image.User==0 || !image.Dead || !image.Absent)) || value["characters"] is not JArray array || array.Count<1 || array.Count>16 || array.Any(character=>character.Type!=JTokenType.Integer)) throw Invalid();
                // Sources must be nonzero and strictly ascending, so duplicates are rejected, and
                // the window may not extend past index 32.
                long[] characters=array.Select(character=>Number(character)).ToArray(); if (offset+characters.Length>32 || characters.Any(character=>character==0) || !characters.SequenceEqual(characters.Distinct().OrderBy(character=>character))) throw Invalid();
                // Starting a phase drops the previous images but keeps _native, so a native user
                // and id pair cannot be reused in a later phase.
                _images.Clear();_offset=(int)offset;_phase=(int)phase;_broken=false;_actor=(int)actor;_bossUser=bossUser;_bossId=(uint)bossId;_characters=characters;_seen=true;return;
            }
            if (!_seen || _characters==null || phase!=_phase) throw Invalid();
            if (kind=="uber-balrog-broken" || kind=="uber-balrog-retired"){Fields(value,"images");if(Integer(value,"images")!=_characters.Length)throw Invalid();
                // Broken needs one image per character, each born and dead. Retired needs every
                // remaining image born and absent, and it ends the tracker.
                if(kind=="uber-balrog-broken"){if(_broken || _images.Count!=_characters.Length || _images.Values.Any(image=>image.User==0 || !image.Dead))throw Invalid();_broken=true;}
                else{if(_images.Values.Any(image=>image.User==0 || !image.Absent))throw Invalid();_images.Clear();_native.Clear();_characters=null;_retired=true;}return;}
            long index=Integer(value,"index"), slot=Integer(value,"slot"), source=Integer(value,"source"); string identity=Text(value,"identity");
            // Index is one-based within the window: with offset 3, index 5 needs slot 1005 and
            // source _characters[1], and the identity must match the recomputed rule value.
            if (index<=_offset || index>_offset+_characters.Length || slot!=1000+index || source!=_characters[(int)index-_offset-1] || identity!=Beyond.Core.EmpoweredUberBossRules.ImageIdentity(_run,_encounters,_bossUser,_bossId,(int)index,source)) throw Invalid();
            // Intent opens each index once and requires finite coordinates, which are checked but
            // not stored.
            if(kind=="uber-balrog-image-intent"){Fields(value,"index","slot","source","identity","x","y","z");if(_images.ContainsKey((int)index)||!Finite(value,"x")||!Finite(value,"y")||!Finite(value,"z"))throw Invalid();_images.Add((int)index,new Image{Index=(int)index,Slot=(int)slot,Source=source,Identity=identity});return;}
            // Later image records must repeat the intent's slot, source and identity, and the
            // native pair may not be the boss itself.
            if(!_images.TryGetValue((int)index,out Image image) || image.Source!=source || image.Slot!=slot || image.Identity!=identity)throw Invalid(); long user=Integer(value,"user"), id=Integer(value,"id"); if(user==0 || id<=0 || id>uint.MaxValue || user==_bossUser && id==_bossId)throw Invalid();
            // Born binds the native pair once, and _native rejects a pair that another image
            // already uses.
            if(kind=="uber-balrog-image-born"){Fields(value,"index","slot","source","identity","user","id");if(image.User!=0 || !_native.Add((user,(uint)id)))throw Invalid();image.User=user;image.Id=(uint)id;return;}
            if(image.User!=user || image.Id!=id)throw Invalid();
            // Death must be reported as a literal true, and only once.
            if(kind=="uber-balrog-image-dead"){Fields(value,"index","slot","source","identity","user","id","nativeDeath");if(image.Dead || value["nativeDeath"] is not JToken death || death.Type!=JTokenType.Boolean || !value.Value<bool>("nativeDeath"))throw Invalid();image.Dead=true;return;}
            if(kind=="uber-balrog-image-retired"){Fields(value,"index","slot","source","identity","user","id","nativeAbsent");if(image.Absent || value["nativeAbsent"] is not JToken absent || absent.Type!=JTokenType.Boolean || !value.Value<bool>("nativeAbsent"))throw Invalid();image.Absent=true;return;}
            throw Invalid();
        }
        /// <summary>
        /// Exact property count: 8 common fields, plus phase under schema 5, plus the fields of the
        /// record's own kind.
        /// </summary>
        private void Fields(JObject value, params string[] added) { if(value.Count!=Common.Length+(_journalSchema==5?1:0)+added.Length || (Common.Concat(added)).Any(field=>value[field]==null)) throw Invalid(); }
        private static string Text(JObject value,string field)=>value[field] is JToken token && token.Type==JTokenType.String?value[field]!.Value<string>()!:throw Invalid();
        private static long Integer(JObject value,string field)=>value[field] is JToken token && token.Type==JTokenType.Integer?Number(value[field]!):throw Invalid();
        /// <summary>
        /// Conversion failures surface as the same InvalidDataException as every other check.
        /// </summary>
        private static long Number(JToken value) { try { return value.Value<long>(); } catch(System.Exception error) when(error is System.OverflowException || error is System.InvalidCastException || error is System.FormatException) { throw Invalid(); } }
        /// <summary>
        /// NaN and infinities fail even when they are typed as floats.
        /// </summary>
        private static bool Finite(JObject value,string field)=>value[field]?.Type is JTokenType.Integer or JTokenType.Float && double.IsFinite(value[field]!.Value<double>());
        private static System.IO.InvalidDataException Invalid()=>new System.IO.InvalidDataException("Unsupported or unfinished Uber Balrog image evidence; exact room journal retained without replay.");
    }
}
