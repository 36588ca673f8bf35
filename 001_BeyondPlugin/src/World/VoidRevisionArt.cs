/*
 * Each subject's skeletal asset is read once from a gzip-compressed embedded resource and cached.
 * Reading it builds a skinned mesh, per-bone names and origins, and animation clips. Outside
 * headless mode it also builds a material from five embedded 1024×1024 textures. Attach puts a
 * flat rig of plain transforms under a prefab, poses it at the start of Idle and adds
 * VoidRevisionAnimation, which finds the same cached model by subject and drives the bones each
 * frame. Attach must have loaded a subject before For, EmitterLocal or the behaviour's Ensure run,
 * because they index the cache directly; Dispose destroys every created asset and empties the
 * cache.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using Beyond.Core;
using UnityEngine;
using UnityEngine.Rendering;

namespace Beyond.Plugin.World;

// Decodes original void meshes, mapped materials and authored animation data.
internal static class VoidRevisionArt
{
    /// <summary>
    /// Decoded data for one subject; Names and Origins are parallel per-bone arrays, and Clips are
    /// keyed by exact, case-sensitive name.
    /// </summary>
    internal sealed class Model
    {
        internal Mesh Mesh = null!;
        internal Material Material = null!;
        internal string[] Names = Array.Empty<string>();
        internal Vector3[] Origins = Array.Empty<Vector3>();
        internal readonly Dictionary<string,Clip> Clips = new(StringComparer.Ordinal);
    }
    /// <summary>
    /// One joint's local transform in one frame, read as three position floats then quaternion x,
    /// y, z, w.
    /// </summary>
    internal readonly struct Pose
    {
        internal readonly Vector3 Position;
        internal readonly Quaternion Rotation;
        internal Pose(BinaryReader r){Position=V(r);Rotation=new(F(r),F(r),F(r),F(r));}
    }
    internal sealed class Clip
    {
        internal string Name=""; internal float Seconds,Distance; internal bool Loop; internal Pose[][] Frames=Array.Empty<Pose[]>(); internal Vector3[] Roots=Array.Empty<Vector3>();
        /// <summary>
        /// Sample maps a time to two neighbouring frames and a blend factor. Looping clips wrap and
        /// others clamp: with Seconds 2 and 5 frames, time 1.3 gives u=2.6, so a=2, b=3, t=.6. Time
        /// 3 clamps to u=4, a=b=4, t=0.
        /// </summary>
        internal void Sample(float time,out int a,out int b,out float t)
        {
            float u=(Loop?Mathf.Repeat(time,Seconds):Mathf.Clamp(time,0,Seconds))/Seconds*(Frames.Length-1);
            a=Mathf.FloorToInt(u); b=Math.Min(a+1,Frames.Length-1); t=u-a;
        }
        internal void Joint(float time,int j,out Vector3 p,out Quaternion q){Sample(time,out int a,out int b,out float t);p=Vector3.Lerp(Frames[a][j].Position,Frames[b][j].Position,t);q=Quaternion.Slerp(Frames[a][j].Rotation,Frames[b][j].Rotation,t);}
        /// <summary>
        /// Extract returns the root track with y zeroed, so only horizontal root motion is removed
        /// from the bones and vertical motion stays in the pose.
        /// </summary>
        internal Vector3 Extract(float time){Sample(time,out int a,out int b,out float t);Vector3 v=Vector3.Lerp(Roots[a],Roots[b],t);v.y=0;return v;}
    }
    /// <summary>
    /// Cache keyed by subject; Load runs only when a subject is absent, and a Load that throws
    /// leaves nothing cached, so the next Attach retries.
    /// </summary>
    private static readonly Dictionary<string,Model> Models=new(StringComparer.Ordinal);
    /// <summary>
    /// Every mesh, material and texture created here, kept so Dispose can destroy them.
    /// </summary>
    private static readonly List<UnityEngine.Object> Assets=new();
    /// <summary>
    /// Any kind other than Eidolon or Riftstalker maps to hollowcantor.
    /// </summary>
    internal static string Subject(VoidKind kind)=>kind==VoidKind.Eidolon?"eidolon":kind==VoidKind.Riftstalker?"riftstalker":"hollowcantor";
    /// <summary>
    /// Throws KeyNotFoundException if no Attach has loaded the subject yet.
    /// </summary>
    internal static Model For(string subject)=>Models[subject];
    internal static void Attach(GameObject prefab,string subject,Material native, bool keepAnimator=false)
    {
        if(!Models.TryGetValue(subject,out Model? model)){model=Load(subject,native);Models.Add(subject,model);}
        AuthoredCreatureVisuals.DetachDonorGeometry(prefab);
        foreach(LODGroup group in prefab.GetComponentsInChildren<LODGroup>(true))group.enabled=false;
        if(!keepAnimator)foreach(Animator animator in prefab.GetComponentsInChildren<Animator>(true))animator.enabled=false;
        // VoidRevisionAnimation.Ensure finds this rig by name and takes child i as bone i, so the
        // bones are created before the skin object to fill child indices 0 to n-1 in Names order.
        Transform root=new GameObject("BeyondVoidRig").transform;
        root.SetParent(prefab.transform,false);
        if(subject == "voidblob")
        {
            root.localScale=Vector3.one/0.5159053f;
        }
        // Bones are siblings under the rig root, not nested, so each clip pose is a rig-local
        // transform.
        Transform[] bones=new Transform[model.Names.Length];
        for(int i=0;i<bones.Length;i++){bones[i]=new GameObject(model.Names[i]).transform;bones[i].SetParent(root,false);}
        // Headless instances still get bones, so pose and emitter queries work without a renderer.
        if(!ServerPresentation.Headless)
        {
            GameObject view=new("Void authored skin");
            view.transform.SetParent(root,false);
            SkinnedMeshRenderer renderer=view.AddComponent<SkinnedMeshRenderer>();
            renderer.sharedMesh=model.Mesh;
            renderer.sharedMaterial=model.Material;
            renderer.bones=bones;
            renderer.rootBone=bones[0];
            renderer.quality=SkinQuality.Bone4;
            renderer.updateWhenOffscreen=false;
            // Bounds are the mesh bounds grown by 8 units per axis, because updateWhenOffscreen is
            // off and the bounds are not recomputed as bones move.
            renderer.localBounds=new(model.Mesh.bounds.center,model.Mesh.bounds.size+Vector3.one*8);
            renderer.shadowCastingMode=ShadowCastingMode.On;
            renderer.receiveShadows=true;
        }
        // Idle always exists, since Load rejects assets without it.
        PoseRig(bones,model.Clips["Idle"],0);
        // The glow joint is headL for riftstalker and core otherwise; if the name is missing
        // IndexOf gives -1 and no light is made.
        int glow=Array.IndexOf(model.Names,subject=="riftstalker"?"headL":"core");
        if(!ServerPresentation.Headless && glow>=0 && subject != "voidblob")
        {
            Transform anchor=new GameObject("Contained void light").transform;
            anchor.SetParent(bones[glow],false);
            anchor.localPosition=model.Origins[glow];
            Light light=anchor.gameObject.AddComponent<Light>();
            light.type=LightType.Point;
            light.color=new(.62f,.48f,.85f);
            light.range=subject=="eidolon"?3:1.8f;
            light.intensity=.35f;
            light.shadows=LightShadows.None;
        }
        // Subject is set right after AddComponent and before Start, whose Ensure reads it.
        prefab.AddComponent<VoidRevisionAnimation>().Subject=subject;
    }
    /// <summary>
    /// Applies a clip at one time with no blending, subtracting the horizontal root offset from
    /// each bone.
    /// </summary>
    internal static void PoseRig(Transform[] bones,Clip clip,float time)
    {
        Vector3 root=clip.Extract(time);
        for(int j=0;j<bones.Length;j++){clip.Joint(time,j,out Vector3 p,out Quaternion q);bones[j].localPosition=p-root;bones[j].localRotation=q;}
    }
    /// <summary>
    /// Returns a point in rig-local space: the joint's sampled position plus its rotation applied
    /// to the joint origin plus offset, minus the clip's horizontal root offset. An unknown bone
    /// throws InvalidDataException; an unknown clip throws KeyNotFoundException.
    /// </summary>
    internal static Vector3 EmitterLocal(string subject,string clipName,float time,string bone,Vector3 offset)
    {
        Model model=For(subject);int j=Array.IndexOf(model.Names,bone);
        if(j<0)throw new InvalidDataException("Missing void emitter "+subject+"/"+bone);
        Clip clip=model.Clips[clipName];
        clip.Joint(time,j,out Vector3 p,out Quaternion q);
        return p+q*(model.Origins[j]+offset)-clip.Extract(time);
    }
    /// <summary>
    /// The stream is an 8-byte header, 1–64 bones (name, origin), and a corner count that is a
    /// multiple of 3 up to 120000. Each corner has position, normal, uv, four bone indices and four
    /// weights. Then come 1–32 clips (name, seconds, loop, distance, 2–1500 frames of root plus one
    /// pose per bone), and the stream must end there.
    /// </summary>
    private static Model Load(string subject,Material native)
    {
        using Stream raw=Resource(subject,subject+".void");using GZipStream gz=new(raw,System.IO.Compression.CompressionMode.Decompress);using BinaryReader r=new(gz,Encoding.UTF8);
        if(Encoding.ASCII.GetString(r.ReadBytes(8))!="BEVC0002")throw new InvalidDataException("Invalid original void asset "+subject);
        // Names must be unique because every lookup uses the first IndexOf match.
        int bones=Count(r,1,64);Model m=new(){Names=new string[bones],Origins=new Vector3[bones]};HashSet<string> names=new();
        for(int i=0;i<bones;i++){m.Names[i]=String(r);if(!names.Add(m.Names[i]))throw new InvalidDataException("Repeated void joint");m.Origins[i]=V(r);}
        // The mesh is unindexed: every corner is its own vertex, and triangle entry i is simply i.
        int corners=Count(r,3,120000);if(corners%3!=0)throw new InvalidDataException("Invalid void triangle count");
        Vector3[] vertices=new Vector3[corners],normals=new Vector3[corners];Vector2[] uvs=new Vector2[corners];BoneWeight[] weights=new BoneWeight[corners];int[] tris=new int[corners];
        for(int i=0;i<corners;i++)
        {
            vertices[i]=V(r);normals[i]=V(r);uvs[i]=new(F(r),F(r));
            int a=Count(r,0,bones-1),b=Count(r,0,bones-1),c=Count(r,0,bones-1),d=Count(r,0,bones-1);
            float wa=F(r),wb=F(r),wc=F(r),wd=F(r);
            // Weights must be non-negative and sum to 1 within .001, and each normal's squared
            // length must be at least .1.
            if(wa<0||wb<0||wc<0||wd<0||Math.Abs(wa+wb+wc+wd-1)>.001f||normals[i].sqrMagnitude<.1f)throw new InvalidDataException("Invalid void skin influence");
            weights[i]=new(){boneIndex0=a,boneIndex1=b,boneIndex2=c,boneIndex3=d,weight0=wa,weight1=wb,weight2=wc,weight3=wd};tris[i]=i;
        }
        // Identity bind poses mean each vertex is used as already expressed in the local space of
        // the bones that weight it.
        Matrix4x4[] binds=new Matrix4x4[bones];for(int i=0;i<bones;i++)binds[i]=Matrix4x4.identity;
        // More than 65535 vertices need 32-bit indices; for example, 120000 corners selects
        // UInt32.
        Mesh mesh=new(){name="Original revised "+subject,indexFormat=corners>65535?IndexFormat.UInt32:IndexFormat.UInt16,vertices=vertices,normals=normals,uv=uvs,boneWeights=weights,bindposes=binds};
        // The mesh is registered before later checks, so Dispose still frees it if reading fails
        // further on.
        Assets.Add(mesh);mesh.SetTriangles(tris,0);mesh.RecalculateTangents();mesh.RecalculateBounds();m.Mesh=mesh;
        int quantities=Count(r,1,32);
        for(int q=0;q<quantities;q++)
        {
            // Duration must be in (0, 15] seconds; a repeated clip name throws from Dictionary.Add
            // below.
            Clip clip=new(){Name=String(r),Seconds=F(r),Loop=r.ReadBoolean(),Distance=F(r)};if(clip.Seconds<=0||clip.Seconds>15)throw new InvalidDataException("Invalid void clip duration");
            // At least two frames keeps Sample's divisor Frames.Length-1 above zero.
            int frames=Count(r,2,1500);clip.Frames=new Pose[frames][];clip.Roots=new Vector3[frames];
            // Each rotation must be a unit quaternion: its dot with itself must be within .002 of
            // 1.
            for(int f=0;f<frames;f++){clip.Roots[f]=V(r);clip.Frames[f]=new Pose[bones];for(int j=0;j<bones;j++){Pose p=new(r);if(Math.Abs(Quaternion.Dot(p.Rotation,p.Rotation)-1)>.002f)throw new InvalidDataException("Invalid void pose quaternion");clip.Frames[f][j]=p;}}
            m.Clips.Add(clip.Name,clip);
        }
        if(r.BaseStream.ReadByte()!=-1)throw new InvalidDataException("Trailing original void data");
        foreach(string required in new[]{"Idle","Death","Stagger"})if(!m.Clips.ContainsKey(required))throw new InvalidDataException("Missing void clip "+required);
        // Headless models get no material; Material stays unset.
        if(ServerPresentation.Headless)return m;
        if(native==null)throw new InvalidOperationException("Missing native void render material.");
        Texture2D baseColor=Texture(subject,"basecolor",false),normal=Texture(subject,"normal",true),metallic=Texture(subject,"metallic_smoothness",true),occlusion=Texture(subject,"occlusion",true),emission=Texture(subject,"emission",false);
        Color32[] pixels=normal.GetPixels32();
        // Red moves into alpha and red is filled with 255, with green and blue kept, so the
        // normal's X sits in alpha.
        for(int i=0;i<pixels.Length;i++)pixels[i]=new(255,pixels[i].g,pixels[i].b,pixels[i].r);
        // Apply(true,true) rebuilds mipmaps and drops the CPU-side copy, so these textures cannot
        // be read or changed afterwards.
        normal.SetPixels32(pixels);normal.Apply(true,true);
        // Copies the native material so the shader and settings are inherited, then overrides maps
        // and keywords.
        Material material=new(native){name="Original abyssal "+subject,mainTexture=baseColor,mainTextureScale=Vector2.one,mainTextureOffset=Vector2.zero};Assets.Add(material);
        foreach(string keyword in new[]{"_ALPHATEST_ON","_ALPHABLEND_ON","_ALPHAPREMULTIPLY_ON","_TWOSIDEDNORMALS_ON","_USESTYLES_ON"})material.DisableKeyword(keyword);
        foreach(string color in new[]{"_Color","_MetalColor"})if(material.HasProperty(color))material.SetColor(color,Color.white);
        if(material.HasProperty("_Cull"))material.SetFloat("_Cull",(float)CullMode.Back);
        if(material.HasProperty("_UseStyles"))material.SetFloat("_UseStyles",0);
        if(material.HasProperty("_UseGlossmap")){material.SetFloat("_UseGlossmap",1);material.EnableKeyword("_USEGLOSSMAP_ON");}
        Map(material,"_BumpMap",normal,"_NORMALMAP");Map(material,"_MetallicGlossMap",metallic,"_METALLICGLOSSMAP");
        Map(material,"_OcclusionMap",occlusion,"");Map(material,"_EmissionMap",emission,"_EMISSION");
        if(material.HasProperty("_EmissionColor"))material.SetColor("_EmissionColor",new Color(.95f,.85f,1)*1.2f);
        baseColor.Apply(true,true);metallic.Apply(true,true);occlusion.Apply(true,true);emission.Apply(true,true);
        m.Material=material;return m;
    }
    /// <summary>
    /// Skips shaders lacking the property; an empty keyword enables nothing.
    /// </summary>
    private static void Map(Material material,string property,Texture texture,string keyword)
    {
        if(!material.HasProperty(property))return;
        material.SetTexture(property,texture);material.SetTextureScale(property,Vector2.one);material.SetTextureOffset(property,Vector2.zero);
        if(keyword.Length>0)material.EnableKeyword(keyword);
    }
    /// <summary>
    /// Resource names follow Beyond.VoidRevision.&lt;subject&gt;.&lt;name&gt;; a missing resource
    /// throws instead of returning null.
    /// </summary>
    private static Stream Resource(string subject,string name)=>typeof(VoidRevisionArt).Assembly.GetManifestResourceStream("Beyond.VoidRevision."+subject+"."+name)??throw new InvalidDataException("Missing original void asset "+subject+"/"+name);
    private static Texture2D Texture(string subject,string map,bool linear)
    {
        using Stream s=Resource(subject,"void_"+map+".png");using MemoryStream m=new();s.CopyTo(m);
        // The 2×2 texture is replaced by LoadImage, and it is registered first so a failed load is
        // still freed by Dispose.
        Texture2D t=new(2,2,TextureFormat.RGBA32,true,linear){name=subject+" "+map,filterMode=FilterMode.Bilinear,wrapMode=TextureWrapMode.Clamp};Assets.Add(t);
        if(!ImageConversion.LoadImage(t,m.ToArray(),false)||t.width!=1024||t.height!=1024)throw new InvalidDataException("Invalid original void map");
        return t;
    }
    /// <summary>
    /// Length prefix of 1–80 bytes; a short read throws rather than decoding a truncated name.
    /// </summary>
    private static string String(BinaryReader r){int n=Count(r,1,80);byte[] b=r.ReadBytes(n);if(b.Length!=n)throw new EndOfStreamException();return Encoding.UTF8.GetString(b);}
    private static float F(BinaryReader r){float v=r.ReadSingle();if(float.IsNaN(v)||float.IsInfinity(v))throw new InvalidDataException("Non-finite void asset");return v;}
    private static Vector3 V(BinaryReader r)=>new(F(r),F(r),F(r));
    /// <summary>
    /// Both bounds are inclusive.
    /// </summary>
    private static int Count(BinaryReader r,int min,int max){int v=r.ReadInt32();if(v<min||v>max)throw new InvalidDataException("Invalid void asset bound");return v;}
    /// <summary>
    /// Null checks skip assets already destroyed; clearing Models makes the next Attach reload from
    /// resources.
    /// </summary>
    internal static void Dispose(){foreach(UnityEngine.Object o in Assets)if(o!=null)UnityEngine.Object.Destroy(o);Assets.Clear();Models.Clear();}
}
/// <summary>
/// Drives the rig every frame from networked state, picking one clip by priority and crossfading
/// for 0.1 s when the clip or attack sequence changes. Priority: death, stagger, the voidblob
/// pulse, an attack, speed-based locomotion, then Idle.
/// </summary>
internal sealed class VoidRevisionAnimation:MonoBehaviour
{
    public string Subject="";
    private Character _body=null!;private ZNetView _view=null!;private VoidRevisionArt.Model _model=null!;
    private Transform[] _bones=Array.Empty<Transform>();private Vector3[] _from=Array.Empty<Vector3>();private Quaternion[] _fromQ=Array.Empty<Quaternion>();
    /// <summary>
    /// _blend runs from 0 to 1 during a crossfade, _phase is the locomotion cycle fraction, _last
    /// and _sequence detect changes, and _running holds walk/run hysteresis.
    /// </summary>
    private float _blend=1,_phase;private string _last="";private int _sequence=-1;private Light _light=null!;private bool _running;
    /// <summary>
    /// Returns null for a name not in the model.
    /// </summary>
    internal Transform? Bone(string name)
    {
        Ensure();int j=Array.IndexOf(_model.Names,name);
        return j >= 0 && j < _bones.Length ? _bones[j] : null;
    }
    /// <summary>
    /// Returns the joint's stored origin, or zero for an unknown name.
    /// </summary>
    internal Vector3 Rest(string name)
    {
        Ensure();int j=Array.IndexOf(_model.Names,name);
        return j>=0?_model.Origins[j]:Vector3.zero;
    }
    private void Start()=>Ensure();
    /// <summary>
    /// Lazy setup, guarded by _model; it needs Attach to have cached the model and built
    /// BeyondVoidRig with bones as its first children.
    /// </summary>
    private void Ensure()
    {
        if(_model!=null)return;
        _body=GetComponent<Character>();_view=GetComponent<ZNetView>();_model=VoidRevisionArt.For(Subject);
        Transform root=transform.Find("BeyondVoidRig");
        _bones=new Transform[_model.Names.Length];_from=new Vector3[_bones.Length];_fromQ=new Quaternion[_bones.Length];
        for(int i=0;i<_bones.Length;i++)_bones[i]=root.GetChild(i);
        _light=root.GetComponentInChildren<Light>();
    }
    private void LateUpdate()
    {
        // Stored times are ticks, divided by 1e7 to get seconds.
        if(_view==null||!_view.IsValid())return;ZDO z=_view.GetZDO();double now=VoidCreatureAgent.Now;
        // By default Idle plays at now mod 1000, which the looping sample wraps into the clip.
        string clip="Idle";float time=(float)(now%1000);int seq=0;
        double death=z.GetLong("mellarel.beyond.void.death")/1e7;
        VoidAttack attack=(VoidAttack)z.GetInt("mellarel.beyond.void.attack");
        float elapsed=(float)(now-z.GetLong("mellarel.beyond.void.start")/1e7);
        Vector3 v=_body.GetVelocity();v.y=0;float speed=v.magnitude;
        // The light is on only while alive and within 30 units (squared 900) of the local player.
        if(_light!=null)_light.enabled=death<=0&&Player.m_localPlayer!=null&&(Player.m_localPlayer.transform.position-transform.position).sqrMagnitude<900;
        // The branches go in priority order, and the first match wins; hollowcantor's Spirits
        // attack animates only for its first 1.65 s.
        if(death>0){clip="Death";time=(float)(now-death);}
        else if(z.GetLong("mellarel.beyond.void.stagger")>VoidCreatureAgent.Ticks(now)){clip="Stagger";time=(float)(now-z.GetLong("mellarel.beyond.void.staggerStart")/1e7);}
        else if(Subject=="voidblob"&&z.GetInt("mellarel.beyond.void.blob.seq")>0&&now-VoidBlobAgent.StartTime(z)<1.55){clip="Spirit_Pulse";time=(float)(now-VoidBlobAgent.StartTime(z));seq=z.GetInt("mellarel.beyond.void.blob.seq");}
        else if(attack != VoidAttack.None && elapsed >= 0 && (Subject != "hollowcantor" || attack != VoidAttack.Spirits || elapsed < 1.65f))
        {
            // A new attack sequence number restarts the crossfade even when the clip name stays
            // the same.
            clip=AttackClip(attack);time=elapsed;seq=z.GetInt("mellarel.beyond.void.seq");
        }
        else if(speed>.12f)
        {
            // Hysteresis: running starts above 3.3 and stops below 2.8, so speeds in between keep
            // the current gait.
            if(_running&&speed<2.8f)_running=false;else if(!_running&&speed>3.3f)_running=true;
            clip=Subject=="eidolon"?(_running?"Pursuit":"Walk"):Subject=="riftstalker"?(_running?"Pursuit":"Prowl"):Subject=="hollowcantor"?"Glide":"Creep";
            // Phase advances by distance covered over the clip's Distance (at least .1): speed 2,
            // delta .02 and Distance 4 add .01, and time becomes phase times Seconds.
            VoidRevisionArt.Clip c=_model.Clips[clip];_phase=Mathf.Repeat(_phase+speed*Time.deltaTime/Mathf.Max(.1f,c.Distance),1);time=_phase*c.Seconds;
        }
        // If this subject has no such clip, the bones keep their last pose.
        if(!_model.Clips.TryGetValue(clip,out VoidRevisionArt.Clip? current))return;
        // Stagger time is scaled so the full stagger duration spans the clip; voidblob uses .8 s.
        // With duration 1.6 and a .8 s clip, .8 s elapsed samples at .4.
        if(clip=="Stagger")time=time/(float)(Subject=="voidblob"?.8:VoidStaggerRules.Duration(Subject=="eidolon"?VoidKind.Eidolon:Subject=="riftstalker"?VoidKind.Riftstalker:VoidKind.HollowCantor))*current.Seconds;
        if(clip!=_last||seq!=_sequence)
        {
            // The current, possibly mid-blend, pose becomes the crossfade source.
            for(int i=0;i<_bones.Length;i++){_from[i]=_bones[i].localPosition;_fromQ[i]=_bones[i].localRotation;}
            _blend=0;_last=clip;_sequence=seq;
        }
        // Blend reaches 1 after 0.1 s of frame time.
        _blend=Mathf.Min(1,_blend+Time.deltaTime/.1f);
        Vector3 root=current.Extract(time);
        for(int i=0;i<_bones.Length;i++)
        {
            current.Joint(time,i,out Vector3 p,out Quaternion q);
            _bones[i].localPosition=Vector3.Lerp(_from[i],p-root,_blend);_bones[i].localRotation=Quaternion.Slerp(_fromQ[i],q,_blend);
        }
    }
    /// <summary>
    /// Unmapped attacks fall back to Idle.
    /// </summary>
    private static string AttackClip(VoidAttack attack) => attack switch
    {
        VoidAttack.RivenSweep => "Riven_Sweep",
        VoidAttack.ReturningRend => "Returning_Rend",
        VoidAttack.Gravebreak => "Gravebreak",
        VoidAttack.HollowPulse => "Hollow_Pulse",
        VoidAttack.SeveringAdvance => "Severing_Advance",
        VoidAttack.Swipe => "Raking_Claw",
        VoidAttack.Rend => "Pounce",
        VoidAttack.Spirits => "Spirit_Bolts",
        VoidAttack.Rupture => "Rupture",
        VoidAttack.Brood => "Brood_Ritual",
        VoidAttack.Abomination => "Mixed_Summon",
        _ => "Idle"
    };
}
