/*
 * Spawns and drives the short-lived impact, trail, storm and mist particles for one Conclave
 * creature on clients that render, using six child particle systems that never emit on their own.
 * Start builds the systems the creature's kind needs and records the synced impact sequence and
 * shield as a baseline. Update watches those synced values and plays a burst or shield effect when
 * they change. Other code calls Trail, Surface, Storm and Burst directly. Every effect is skipped
 * beyond 55 m from the main camera.
 */
using Beyond.Core;
using UnityEngine;

namespace Beyond.Plugin.World {
internal sealed class ConclaveImpacts : MonoBehaviour {
    /// <summary>
    /// _trailNext holds, for each of 16 slots, the earliest time that slot may emit again; Trail
    /// and Surface share it.
    /// </summary>
    private readonly float[] _trailNext=new float[16]; private ZNetView _view;Character _body;
    private ConclaveKind _kind; private ParticleSystem _sparks,_cloud,_grit,_fire,_mist,_storm;private ConclaveAnimation _animation;float _stormNext;
    int _sequence;float _shield;double _mistNext;
    private static readonly string[] MistBones={"head","hand.L","hand.R","pelvis"};private static readonly float[] EyeSides={-1f,1f};
    /// <summary>
    /// On headless servers the component disables itself, so every system stays null and OnDisable
    /// has nothing to stop.
    /// </summary>
    void Start(){if(ServerPresentation.Headless){enabled=false;return;}_view=GetComponent<ZNetView>();_body=GetComponent<Character>();_kind=GetComponent<ConclaveAgent>().Kind;
        _sparks=Create("Directional ion sparks",96,ConclaveVfxAssets.Flare,ParticleSystemRenderMode.Stretch,0.65f,0.6f);
        _cloud=Create("Dissipating contact vapour",48,ConclaveVfxAssets.Cloud,ParticleSystemRenderMode.Billboard,1.2f,-0.025f);_grit=Create("Finite grounded contact chips",24,ConclaveVfxAssets.Grit,ParticleSystemRenderMode.Mesh,0.7f,1f);
        // Only Furnace gets the flame system, and its own gradient replaces the default one from
        // Create.
        if(_kind==ConclaveKind.Furnace){_fire=Create("Incandescent Core Vent plumes",24,ConclaveVfxAssets.Flame,ParticleSystemRenderMode.Billboard,.55f,-.05f);var f=_fire.colorOverLifetime;var g=new Gradient();
        g.SetKeys(new[]{new GradientColorKey(new Color(2.2f,1.3f,.6f),0),new GradientColorKey(new Color(1f,.35f,.06f),.3f),new GradientColorKey(new Color(.3f,.08f,.015f),1)},new[]{new GradientAlphaKey(.5f,0),new GradientAlphaKey(.8f,.12f),new GradientAlphaKey(0,1)});f.color=new ParticleSystem.MinMaxGradient(g);}
        var r=_sparks.GetComponent<ParticleSystemRenderer>();r.lengthScale=2f;r.velocityScale=.04f;r.cameraVelocityScale=0;_grit.GetComponent<ParticleSystemRenderer>().mesh=ConclaveArt.Spark;
        if(_kind==ConclaveKind.Archon){_mist=Create("Archon bounded spectral wisps",64,ConclaveVfxAssets.Cloud,ParticleSystemRenderMode.Billboard,1.2f,0);
        _animation=GetComponent<ConclaveAnimation>();}
        if(_kind==ConclaveKind.Conductor){_storm=Create("Bounded psionic storm vapour",64,ConclaveVfxAssets.Cloud,ParticleSystemRenderMode.Billboard,.8f,0);}
        // Seeding _sequence and _shield from the ZDO keeps Update from replaying an impact or
        // shield drop that happened before this object loaded.
        if(_view.IsValid()){_sequence=_view.GetZDO().GetInt("mellarel.beyond.conclave.impactSeq");_shield=_view.GetZDO().GetFloat("mellarel.beyond.conclave.shield");}
    }

    ParticleSystem Create(string name,int count,Material material,ParticleSystemRenderMode mode,float life,float gravity){
        // The system is stopped and cleared at once, and Create turns off emission and shape, so
        // particles only appear through explicit Emit calls.
        var go=new GameObject("Conclave "+name);go.transform.SetParent(transform,false);var ps=go.AddComponent<ParticleSystem>();ps.Stop(true,ParticleSystemStopBehavior.StopEmittingAndClear);
        var main=ps.main;main.playOnAwake=false;main.loop=false;main.simulationSpace=ParticleSystemSimulationSpace.World;main.maxParticles=count;main.startLifetime=life;main.startSpeed=0;main.gravityModifier=gravity;
        var e=ps.emission;e.rateOverTime=0;e.rateOverDistance=0;e.enabled=false;var s=ps.shape;s.enabled=false;
        // Billboard particles grow to 2.2 times their start size over their lifetime, while
        // stretched or mesh particles shrink to 0.25.
        var size=ps.sizeOverLifetime;size.enabled=true;size.size=new ParticleSystem.MinMaxCurve(1f,new AnimationCurve(new Keyframe(0,.35f),new Keyframe(.12f,1),new Keyframe(1,mode==ParticleSystemRenderMode.Billboard?2.2f:.25f)));
        var color=ps.colorOverLifetime;color.enabled=true;var grad=new Gradient();grad.SetKeys(new[]{new GradientColorKey(Color.white,0),new GradientColorKey(new Color(.7f,.8f,.9f),1)},new[]{new GradientAlphaKey(0,0),new GradientAlphaKey(1,.05f),new GradientAlphaKey(.65f,.3f),new GradientAlphaKey(0,1)});color.color=new ParticleSystem.MinMaxGradient(grad);
        var renderer=go.GetComponent<ParticleSystemRenderer>();renderer.sharedMaterial=material;renderer.renderMode=mode;renderer.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;renderer.receiveShadows=false;renderer.maxParticleSize=.18f;return ps;
    }
    /// <summary>
    /// Compares squared distances, so 55 m becomes 3025; a null _sparks means Start never built the
    /// systems.
    /// </summary>
    bool Near(){return _sparks!=null&&Utils.GetMainCamera()!=null&&(Utils.GetMainCamera().transform.position-transform.position).sqrMagnitude<55f*55f;}
    static float H(int n){return ConclaveLightning.Hash(n);}

    void Emit(ParticleSystem ps,Vector3 point,Vector3 velocity,Color color,float size,float life,int seed){
        // Play is needed before Emit shows anything, and emission is switched off again after it.
        // Masking the seed keeps randomSeed positive and nonzero, and it wraps on overflow:
        // 0x7fffffff+1 becomes 2147483648 as a uint.
        if(!ps.isPlaying){ps.Play(false);var stop=ps.emission;stop.enabled=false;}var p=new ParticleSystem.EmitParams{position=point,velocity=velocity,startColor=(Color32)color,startSize=size,startLifetime=life,rotation=H(seed)*360f,randomSeed=(uint)((seed&0x7fffffff)+1)};ps.Emit(p,1);}

    /// <summary>
    /// Each slot in 0–15 fires at most once every 45 ms. The slot*73 offset gives slots different
    /// hashes in the same frame. heat halves the backward spark speed and adds a smoke puff.
    /// </summary>
    internal void Trail(Vector3 point,Vector3 direction,Color color,float radius,int slot,bool heat=false){if(!Near()||slot<0||slot>=16||Time.time<_trailNext[slot])return;_trailNext[slot]=Time.time+.045f;int n=Time.frameCount+slot*73;var d=-direction.normalized*(heat?.4f:.8f)+Vector3.up*.3f;Emit(_sparks,point,d,color,radius*.3f,.15f+H(n)*.15f,n);if(heat)Emit(_cloud,point,Vector3.up*.45f,new Color(.18f,.16f,.13f,.13f),radius*.7f,.7f,n+31);}
    /// <summary>
    /// Uses the shared slot timer at a 70 ms throttle. The ray starts 0.4 above the point and runs
    /// 0.85 down, so only ground within 0.45 below produces three radial sparks and one dust puff.
    /// </summary>
    internal void Surface(Vector3 point,Color color,int slot,float scale=1){if(!Near()||Time.time<_trailNext[slot])return;_trailNext[slot]=Time.time+.07f;if(!Physics.Raycast(point+Vector3.up*.4f,Vector3.down,out var h,.85f,ConclaveFaction.SolidMask,QueryTriggerInteraction.Ignore))return;int n=Time.frameCount+slot*17;for(int i=0;i<3;i++){float a=H(n+i*31)*Mathf.PI*2;Emit(_sparks,h.point+h.normal*.06f,new Vector3(Mathf.Cos(a),.7f+H(n+i*53),Mathf.Sin(a))*(1.2f*scale),color,.035f*scale,.18f+H(n+i)*.3f,n+i);}
        Emit(_cloud,h.point+h.normal*.08f,Vector3.up*.4f,new Color(.17f,.15f,.13f,.17f),.16f*scale,.85f,n);}
    /// <summary>
    /// One 0.1 s throttle covers every caller, and only the Conductor has _storm. Taking the square
    /// root of the hash spreads the five puffs evenly over the disc, out to 85% of the radius.
    /// </summary>
    internal void Storm(Vector3 center,float radius,int seed){if(_storm==null||!Near()||Time.time<_stormNext)return;_stormNext=Time.time+.1f;for(int i=0;i<5;i++){int n=seed+Time.frameCount*31+i*67;float a=H(n)*Mathf.PI*2,d=radius*Mathf.Sqrt(H(n+7))*.85f;var p=new Vector3(Mathf.Cos(a)*d,.2f+H(n+11)*2f,Mathf.Sin(a)*d);
            // Velocity (-z, x) runs perpendicular to the offset, so puffs swirl around the
            // vertical axis through center.
            var v=new Vector3(-p.z*.12f,.2f,p.x*.12f);Emit(_storm,center+p,v,new Color(.1f,.42f,.6f,.25f),.6f+H(n+19)*.7f,.55f+H(n+23)*.3f,n);}}

    /// <summary>
    /// Counts as grounded only when a surface lies within 0.25 below the point.
    /// </summary>
    internal void Burst(Vector3 point,Color color,float scale,bool large=false){if(!Near())return;bool grounded=Physics.Raycast(point+Vector3.up*.25f,Vector3.down,out var hit,.5f,ConclaveFaction.SolidMask,QueryTriggerInteraction.Ignore);
        // With a valid view the seed comes from the synced impact sequence, so clients seeing the
        // same impact get the same pattern. Without one it falls back to the frame count.
        Vector3 normal=grounded?hit.normal:(transform.position+Vector3.up-point).normalized;int n=_view.IsValid()?_view.GetZDO().GetInt("mellarel.beyond.conclave.impactSeq")*127:Time.frameCount;
        // Large Furnace bursts add 20 rising flame plumes in a ring between 0.2 and 2.7 from the
        // point.
        if(large&&_fire!=null)for(int i=0;i<20;i++){float a=H(n+i*107)*Mathf.PI*2,r=.2f+H(n+i*59)*2.5f;var off=new Vector3(Mathf.Cos(a)*r,.25f+H(n+i*37)*.45f,Mathf.Sin(a)*r);Emit(_fire,point+off,new Vector3(off.x*.18f,1.6f+H(n+i*31)*1.4f,off.z*.18f),Color.white,1f+H(n+i*71)*.3f,.45f+H(n+i*47)*.2f,n+i);}
        for(int count=large?64:18,i=0;i<count;i++){float a=H(n+i*79)*Mathf.PI*2,r=.4f+H(n+i*131)*1.8f;var v=(new Vector3(Mathf.Cos(a),r,Mathf.Sin(a))+normal*.5f)*(scale*(1.2f+H(n+i*113)*2.5f));
            // Large bursts cap horizontal spark speed at 5 and leave vertical speed unclamped.
            if(large){var flat=new Vector3(v.x,0,v.z);flat=Vector3.ClampMagnitude(flat,5f);v.x=flat.x;v.z=flat.z;}
            Emit(_sparks,point+normal*.06f,v,color,.025f+H(n+i)*.04f,.15f+H(n+i*53)*.5f,n+i);
            // Only the first 16 (large) or 4 sparks get a matching grit chip, and only on ground;
            // chip size stops growing once scale passes 1.7.
            if(grounded&&i<(large?16:4))Emit(_grit,point+normal*.08f,v*.6f,Color.white,(.025f+H(n+i*29)*.045f)*Mathf.Min(scale,1.7f),.4f+H(n+i*17)*.4f,n+i);}
        for(int i=0;i<(large?20:5);i++){float a=H(n+i*89)*Mathf.PI*2;var off=new Vector3(Mathf.Cos(a),.1f,Mathf.Sin(a))*H(n+i*43)*scale*.25f;
            Emit(_cloud,point+off+normal*.12f,Vector3.up*(.3f+H(n+i*47)*.45f)+off*.35f,new Color(.12f,.17f,.19f,large?.25f:.17f),(.14f+H(n+i*19)*.18f)*Mathf.Min(scale,2f),.65f+H(n+i*23)*.7f,n+i);}
        ConclaveVfxAssets.Flash(point,color,large?1.6f:.65f);}

    void Update(){
        if(_view==null||!_view.IsValid())return;var z=_view.GetZDO();double now=ConclaveAgent.Now;int seq=z.GetInt("mellarel.beyond.conclave.impactSeq");
        // A new sequence plays a burst only if the impact is 0–0.2 s old, so late or stale updates
        // are dropped. Furnace Core Vent impacts get no burst here. Bulwark, Furnace and Crucible
        // use the hot colour; every other kind uses energy.
        if(seq!=_sequence){_sequence=seq;float age=ConclaveAgent.Age(z,"impactTime",now);if(age>=0&&age<=.2f){var attack=(ConclaveAttack)z.GetInt("mellarel.beyond.conclave.attack");if(!(_kind==ConclaveKind.Furnace&&attack==ConclaveAttack.CoreVent))Burst(z.GetVec3("mellarel.beyond.conclave.impact",transform.position),_kind==ConclaveKind.Bulwark||_kind is ConclaveKind.Furnace or ConclaveKind.Crucible?ConclaveVfxAssets.Hot:ConclaveVfxAssets.Energy,1,false);}}
        // A falling shield that reaches zero scatters 12 wisps 30° apart; a smaller drop gives a
        // small flash. _shield updates even when far away, so a drop is only acted on once.
        if(_kind==ConclaveKind.Archon){float shield=z.GetFloat("mellarel.beyond.conclave.shield");if(shield<_shield&&Near()){if(shield<=0&&_mist!=null){for(int i=0;i<12;i++){float a=i*Mathf.PI/6;var d=new Vector3(Mathf.Cos(a),.25f,Mathf.Sin(a));Emit(_mist,transform.position+Vector3.up*2.25f+d*1.2f,d*.45f,new Color(.08f,.65f,.72f,.24f),1.2f,1.3f,Time.frameCount+i);}}else ConclaveVfxAssets.Flash(transform.position+Vector3.up*2.25f,ConclaveVfxAssets.Energy,.2f);} _shield=shield;
        // The mist timer advances before the null check, so a missing mist or animation still
        // keeps the 0.14 s cadence. Unknown clips fall back to Float_Idle.
        if((_body.GetHealth()>0&&!_body.IsDead())&&now>=_mistNext&&Near()){_mistNext=now+.14;if(_mist==null||_animation==null)return;int n=Time.frameCount;var model=ConclaveArt.For(_kind);if(!model.Clips.TryGetValue(_animation.CurrentClip,out var sampled))sampled=model.Clips["Float_Idle"];float sampleTime=_animation.CurrentTime;
            // Subtracting the extracted root keeps bone samples next to the creature's transform.
            // For Glide or Surge with no attack, only horizontal root motion is removed, so the
            // clip's vertical bob stays.
            var attack=(ConclaveAttack)z.GetInt("mellarel.beyond.conclave.attack");var root=ConclaveAgent.Extract(attack,sampled,sampleTime);bool locomotion=attack==ConclaveAttack.None&&_animation.CurrentClip is "Glide" or "Surge";if(locomotion){root=sampled.Root(sampleTime);root.y=0;}foreach(var b in MistBones){var pos=transform.TransformPoint(model.Center(b,sampled,sampleTime)-root);var v=new Vector3(H(n)*.16f-.08f,.16f,H(n+3)*.16f-.08f);Emit(_mist,pos,v,new Color(.04f,.62f,.65f,.2f),.55f+H(n+9)*.4f,1f+H(n+11)*.3f,n);n+=47;}
            // The two eye glints sit mirrored at ±0.105 on the head.
            foreach(var side in EyeSides){var p=transform.TransformPoint(model.Point("head",new Vector3(side*.105f,3.42f,.286f),sampled,sampleTime)-root);Emit(_mist,p,Vector3.up*.08f,new Color(.08f,.8f,.83f,.38f),.16f,.6f,n);n+=31;}}
        }
    }

    /// <summary>
    /// Null checks cover headless disabling and the kind-specific systems that were never created.
    /// </summary>
    void OnDisable(){if(_sparks!=null)_sparks.Stop(true,ParticleSystemStopBehavior.StopEmittingAndClear);if(_cloud!=null)_cloud.Stop(true,ParticleSystemStopBehavior.StopEmittingAndClear);if(_grit!=null)_grit.Stop(true,ParticleSystemStopBehavior.StopEmittingAndClear);if(_fire!=null)_fire.Stop(true,ParticleSystemStopBehavior.StopEmittingAndClear);if(_mist!=null)_mist.Stop(true,ParticleSystemStopBehavior.StopEmittingAndClear);if(_storm!=null)_storm.Stop(true,ParticleSystemStopBehavior.StopEmittingAndClear);} }
}
