/*
 * Draws the client-side visuals for one conclave member each frame from the replicated ZDO state:
 * warning lanes and rings, charge glows, flying shots, beams, impact pulses, heal links, the
 * expanding ring and the shield. Start builds a fixed pool of mesh parts and a ribbon buffer.
 * LateUpdate rewinds the pool counter and reads the current attack and cast age. It calls Volume,
 * Glow, Orb, Beam, Ring and Lane for every element that should show at that age, then hides the
 * parts it did not claim. Every visual is rebuilt from scratch each frame, so nothing drawn
 * persists unless the ZDO still calls for it.
 */
using Beyond.Core;
using UnityEngine;

namespace Beyond.Plugin.World;

/// Presentation for one conclave member. It reads ZDO state and draws the
/// current cast's lanes, beams and transient pulses, plus heal links, the
/// expanding ring and the shield.
internal sealed class ConclavePresentation : MonoBehaviour
{
    /// <summary>
    /// Count of pooled parts claimed so far this frame; LateUpdate resets it to zero and Volume
    /// advances it.
    /// </summary>
    private int _used;

    /// <summary>
    /// Fixed pool of mesh parts; a frame that asks for more than 32 volumes silently drops the
    /// extra ones.
    /// </summary>
    private readonly Part[] _parts = new Part[32];
    /// <summary>
    /// Shared property block, cleared and refilled for each part so per-part tint never touches the
    /// shared materials.
    /// </summary>
    private readonly MaterialPropertyBlock _tint =new MaterialPropertyBlock();

    /// <summary>
    /// Sequence number of the last Focus cast that fired its burst; -1 means none yet, so the first
    /// matching cast always bursts.
    /// </summary>
    private int _blastCast = -1;

    /// <summary>
    /// One key set per shot slot, indexed by the shot's position in ConclaveShots.For, so an attack
    /// may define at most four shots.
    /// </summary>
    private static readonly ShotKeys[] Keys=new ShotKeys[]{new(0),new(1),new(2),new(3)};
    private static readonly Color Cyan = ConclaveVfxAssets.Energy;
    private static readonly Color Gold = ConclaveVfxAssets.Hot;
    /// <summary>
    /// Translucent blue used for every telegraph lane and warning ring.
    /// </summary>
    private static readonly Color Warn = new(.12f, .65f, .85f, .22f);
    /// <summary>
    /// Suffixes for the two blade bones, indexed by lane 0 and 1 in the arc attacks.
    /// </summary>
    private static readonly string[] BladeSides=new[]{"R","L"};

    /// <summary>
    /// Converts an authored bone point to world space at the cast's clip time. For the ScytheKing
    /// it uses the flight-local point; for other kinds it subtracts the attack's extracted root
    /// motion so the pose stays relative to the moving transform.
    /// </summary>
    Vector3 Bone(string bone,Vector3 rest,in P p)=>transform.TransformPoint(
        _kind==ConclaveKind.ScytheKing
        ?ConclaveArt.FlightLocalPoint(p.model,bone,rest,p.clip,p.t)
        :p.model.Point(bone,rest,p.clip,p.t)-ConclaveAgent.Extract(p.attack,p.clip,p.t));

    private sealed class ShotKeys
    {
        /// <summary>
        /// ZDO key names for one shot slot: its state, its start and aim points, its end point,
        /// when it ended and whether it made contact.
        /// </summary>
        internal readonly string State,From,To,End,Ended,Contact;
        internal ShotKeys(int i)
        {
            State="mellarel.beyond.conclave.shot"+i;
            From=State+"from";To=State+"to";End=State+"end";
            Ended=State+"ended";Contact=State+"contact";
        }
    }

    /// <summary>
    /// Bundle of model, clip, cast age and attack passed by reference to Bone, so the many bone
    /// lookups in one frame share the same pose inputs.
    /// </summary>
    private struct P
    {
        internal ConclaveArt.Model model;
        internal ConclaveArt.Clip clip;
        internal float t;
        internal ConclaveAttack attack;
    }

    private struct Part
    {
        internal Transform Transform;
        internal MeshFilter Filter;
        internal MeshRenderer Renderer;
    }
    private ZNetView _view;
    private Character _body;
    private ConclaveKind _kind;
    private Transform[] _shade;
    private GameObject _illusion;
    private ConclaveRibbons _ribbons;
    private ConclaveImpacts _particles;
    private Camera _camera;
    private ConclaveAnimation _animation;
    private int _seed;
    private float _time,_groundY;
    private bool _detail;

    private void Start()
    {
        // Headless servers never render, so the component switches itself off before allocating
        // anything.
        if (ServerPresentation.Headless){enabled=false;return;}
        _view=GetComponent<ZNetView>();_body=GetComponent<Character>();
        _kind=GetComponent<ConclaveAgent>().Kind;
        _particles=GetComponent<ConclaveImpacts>();
        _animation=GetComponent<ConclaveAnimation>();
        // Ribbon capacity depends on the kind, and the range test relies on enum order: Cinder
        // gets 2048, Mistcaller 1024, kinds from Warden up to but not including ScytheKing get
        // 512, and all others 256.
        _ribbons=new(transform,_kind==ConclaveKind.Cinder?2048:_kind==ConclaveKind.Mistcaller?1024:_kind>=ConclaveKind.Warden&&_kind<ConclaveKind.ScytheKing?512:256);
        for (int i=0;i<_parts.Length;i++)
        {
            var go=new GameObject("Conclave reusable cast surface "+i);
            // Parts 0 and 1 stay unparented in world space and the rest become children of this
            // object, which is why OnDestroy destroys only the first two explicitly.
            if(i>=2)go.transform.SetParent(transform,false);
            go.layer=LayerMask.NameToLayer("static_solid");
            _parts[i]=new(){Transform=go.transform,Filter=go.AddComponent<MeshFilter>(),Renderer=go.AddComponent<MeshRenderer>()};
            _parts[i].Renderer.sharedMaterial=ConclaveVfxAssets.Flow;
            _parts[i].Renderer.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;
            _parts[i].Renderer.receiveShadows=false;go.SetActive(false);
        }
        if(_kind==ConclaveKind.Adept)
        {
            // Only the Adept gets a hidden rig of its own model, posed later as the ShadowMirage
            // shade.
            _illusion=new("Adept harmless shade");_illusion.transform.SetParent(transform,false);
            _shade=ConclaveArt.Attach(_illusion,ConclaveRoster.For(_kind),true);_illusion.SetActive(false);
        }
    }

    private void OnDisable(){for(var i=0;i<_parts.Length;i++)if(_parts[i].Transform!=null)_parts[i].Transform.gameObject.SetActive(false);if(_illusion!=null)_illusion.SetActive(false);_ribbons?.Hide();}
    /// <summary>
    /// Parented parts are destroyed together with this object, so only the two root-level parts
    /// need explicit cleanup.
    /// </summary>
    private void OnDestroy(){for(var i=0;i<2;i++)if(_parts[i].Transform!=null)Destroy(_parts[i].Transform.gameObject);_ribbons?.Dispose();}
    /// <summary>
    /// Claims the next pooled part and places it. The local scale is divided by the parent's world
    /// scale so the result matches the requested world size; for example, a wanted scale of 1 under
    /// a parent of scale 2 becomes a local scale of 0.5. The .001 floor avoids dividing by zero.
    /// </summary>
    private void Volume(Mesh mesh,Vector3 position,Quaternion rotation,Vector3 scale,Color color,Material material=null)
    {
        if(_used>=_parts.Length)return;var part=_parts[_used++];part.Transform.gameObject.SetActive(true);
        part.Transform.SetPositionAndRotation(position,rotation);
        var parentScale=part.Transform.parent==null?Vector3.one:part.Transform.parent.lossyScale;
        part.Transform.localScale=new(scale.x/Mathf.Max(.001f,Mathf.Abs(parentScale.x)),scale.y/Mathf.Max(.001f,Mathf.Abs(parentScale.y)),scale.z/Mathf.Max(.001f,Mathf.Abs(parentScale.z)));
        part.Filter.sharedMesh=mesh;part.Renderer.sharedMaterial=material??ConclaveVfxAssets.Flow;
        _tint.Clear();_tint.SetColor("_Color",color);_tint.SetColor("_TintColor",color);
        // Only the Flow and Field materials scroll their texture offset over time; other materials
        // get a fixed offset.
        var textureFlow=part.Renderer.sharedMaterial==ConclaveVfxAssets.Flow||part.Renderer.sharedMaterial==ConclaveVfxAssets.Field;
        _tint.SetVector("_MainTex_ST",textureFlow?new(1,1,_time*.13f,-_time*.37f):new(1,1,0,0));
        part.Renderer.SetPropertyBlock(_tint);
    }
    private void Glow(Vector3 point,float radius,Color color)=>Volume(ConclaveVfxAssets.Quad,point,_camera==null?Quaternion.identity:_camera.transform.rotation,Vector3.one*radius,color,ConclaveVfxAssets.Flare);
    /// <summary>
    /// Layers three billboards: a slowly tumbling orb core at 22% alpha, a flare 1.8 times as wide,
    /// and a white center at 0.65 times the radius. Power scales the alpha of all three.
    /// </summary>
    private void Orb(Vector3 point,float radius,Color color,float power=1)
    {
        var core=color;core.a*=.22f*power;Volume(ConclaveVfxAssets.Orb,point,Quaternion.Euler(_time*37,_time*67,12),Vector3.one*radius,core,null);
        var flame=color;flame.a*=.4f*power;Glow(point,radius*1.8f,flame);
        var center=ConclaveVfxAssets.White;center.a*=power;Glow(point,radius*.65f,center);
    }
    /// <summary>
    /// Returns the visible end point. A segment shorter than 0.001 returns its start, and solid
    /// geometry cuts the beam at the hit point, so callers can put impact effects where the beam
    /// actually stops.
    /// </summary>
    private Vector3 Beam(Vector3 a,Vector3 b,float radius,Color color)
    {
        var vector=b-a;if(vector.sqrMagnitude<.000001f)return a;
        if(Physics.Linecast(a,b,out var hit,ConclaveFaction.SolidMask,QueryTriggerInteraction.Ignore)){b=hit.point;vector=b-a;}
        // A color with more red than blue is treated as warm and gets an orange core and an extra
        // glow at the source; cooler colors get a cyan core.
        var ash=color.r>color.b;
        var glow=color;glow.a*=.35f;_ribbons.SoftLine(a,b,radius*.7f,glow);
        var core=ash?new Color(1.8f,1.2f,.55f,.7f):new Color(.7f,1.4f,1.7f,.6f);
        // The tube mesh is stretched along its local z by the beam length and pointed from a to b.
        Volume(ConclaveVfxAssets.Tube,a,Quaternion.LookRotation(vector),new(radius*.14f,radius*.14f,vector.magnitude),core);
        if(_detail){Glow(b,radius*2,color);if(ash)Glow(a,radius*.9f,color*.5f);}
        return b;
    }
    private void Ring(Vector3 center,float radius,Color color)
    {_ribbons.Ring(center+Vector3.up*.07f,radius,color,.024f);}
    /// <summary>
    /// Flattens both ends onto the cast's ground height and draws the two side rails and the far
    /// cap, leaving the near end open. Inputs closer than 1 cm horizontally draw nothing.
    /// </summary>
    private void Lane(Vector3 a,Vector3 b,float halfWidth)
    {
        a.y=b.y=_groundY;var direction=b-a;direction.y=0;if(direction.sqrMagnitude<.0001f)return;
        var side=Vector3.Cross(direction.normalized,Vector3.up)*halfWidth;
        _ribbons.Line(a+side+Vector3.up*.06f,b+side+Vector3.up*.06f,.018f,Warn);
        _ribbons.Line(a-side+Vector3.up*.06f,b-side+Vector3.up*.06f,.018f,Warn);
        _ribbons.Line(b-side+Vector3.up*.06f,b+side+Vector3.up*.06f,.018f,Warn);
    }

    private void LateUpdate()
    {
        // Resetting the pool counter here lets the final loop hide every part this frame did not
        // reuse.
        if(_view==null||!_view.IsValid())return;_used=0;
        var zdo=_view.GetZDO();var now=ConclaveAgent.Now;
        var attack=(ConclaveAttack)zdo.GetInt("mellarel.beyond.conclave.attack");var t=ConclaveAgent.CastAge(zdo,now);
        // Wrapping the clock at 1000 seconds keeps it small enough for float precision in the
        // scroll and spin math. The seed mixes the cast sequence with the kind so lightning shapes
        // differ between casts and between kinds.
        _time=(float)(now%1000);_seed=zdo.GetInt("mellarel.beyond.conclave.seq")*317+(int)_kind*71;
        _camera=Utils.GetMainCamera();
        // Without a camera, a point 3 m up and 8 m behind the member stands in for the viewer in
        // ribbon facing and the detail-distance test.
        var cameraPoint=_camera==null?transform.position+Vector3.up*3-transform.forward*8:_camera.transform.position;
        // Detail effects such as particles, extra glows and lightning only run when the viewer is
        // within 55 m.
        _detail=(cameraPoint-transform.position).sqrMagnitude<55*55;
        _ribbons.Begin(cameraPoint);
        var alive=_body.GetHealth()>0&&!_body.IsDead();
        // Cast visuals need a living body, authority reported by the agent, a real attack and a
        // non-negative cast age.
        var active=alive&&ConclaveAgent.Authority(zdo)&&attack!=ConclaveAttack.None&&t>=0;
        // The shade is hidden every frame and only shown again inside the ShadowMirage window
        // below.
        if(_illusion!=null)_illusion.SetActive(false);
        if(active)
        {
            var target=zdo.GetVec3("mellarel.beyond.conclave.target",Vector3.zero);
            var origin=zdo.GetVec3("mellarel.beyond.conclave.origin",Vector3.zero);
            var direction=zdo.GetVec3("mellarel.beyond.conclave.direction",transform.forward);var rotation=Quaternion.LookRotation(direction);_groundY=target.y;
            var model=ConclaveArt.For(_kind);
            var clip=model.Clips[ConclaveRoster.Clip(attack)];
            var p=new P { model=model,clip=clip,t=t,attack=attack };
            // Arc attacks draw blade beams from each blade bone's center to its tip while the
            // combat rules mark that lane active. FocusedArc also shows a lane 2.5 scale units
            // long until 67.5% of the second phase's duration.
            if(attack is ConclaveAttack.RendingArc or ConclaveAttack.FocusedArc)
            {
            var scale=ConclaveRoster.For(_kind).Scale;
            if(attack==ConclaveAttack.FocusedArc&&t<ConclaveCombatRules.Duration(2)*.675f)Lane(origin,origin+direction*(2.5f*scale),.5f*scale);
            for(var lane=0;lane<2;lane++)if(ConclaveCombatRules.Active(attack==ConclaveAttack.RendingArc?1:2,attack==ConclaveAttack.RendingArc?lane:0,t))
            {var blade="blade."+BladeSides[lane];var bone=System.Array.IndexOf(model.Names,blade);if(bone>=0)Beam(Bone(blade,model.Centers[bone],p),Bone(blade,model.Tips[bone],p),.09f*scale,Cyan);}            }
            var shots=ConclaveShots.For(attack);var gold=_kind is ConclaveKind.Vigilant or ConclaveKind.Warden;
            for(var item=0;item<shots.Length;item++)
            {
                var shot=shots[item];var k=Keys[item];
                var state=zdo.GetInt(k.State);var color=gold?Gold:Cyan;
                // The charge glow runs from 0.4 s before release to 0.12 s after. For example, at
                // 0.2 s before release InverseLerp gives 0.5, SmoothStep keeps it at 0.5, and the
                // glow radius is 1.9 times the shot radius.
                if(t>shot.Release-.4f&&t<shot.Release+.12f)
                {
                    var charge=Mathf.SmoothStep(0,1,Mathf.InverseLerp(shot.Release-.4f,shot.Release,t));
                    var source=Bone(shot.Bone,shot.Rest,p);
                    Glow(source,shot.Radius*(1+charge*1.8f),color*charge);
                    if(_detail&&t<shot.Release&&_kind is ConclaveKind.Ash or ConclaveKind.Cinder)
                        _ribbons.Lightning(source-Vector3.up*.12f,source+Vector3.up*.15f,_seed+item,.005f,charge,.06f);
                }
                // Prison attacks mark a lane from the shot bone to the target from 0.3 s until the
                // shot lands.
                if(attack is ConclaveAttack.EarthPrison or ConclaveAttack.HavocPrison&&t>=.3f&&t<=shot.Release+shot.Flight)
                {
                    Lane(Bone(shot.Bone,shot.Rest,p),target,.7f);Ring(target,.7f,Warn);
                }
                // State 1 means the shot is in flight. The orb is placed at its normalized flight
                // fraction, and a second sample 0.075 s earlier gives the short trailing beam
                // segment.
                if(state==1&&t>=shot.Release&&t<=shot.Release+shot.Flight)
                {
                    var from=zdo.GetVec3(k.From,Vector3.zero);var aim=zdo.GetVec3(k.To,Vector3.zero);
                    var point=ConclaveShots.Projectile(from,aim,(t-shot.Release)/shot.Flight,attack==ConclaveAttack.Focus);
                    var previous=ConclaveShots.Projectile(from,aim,(t-shot.Release-.075f)/shot.Flight,attack==ConclaveAttack.Focus);
                    Orb(point,shot.Radius,color);Beam(previous,point,shot.Radius*1.05f,color);
                    if(_detail)_particles.Trail(point,point-previous,color,shot.Radius,item,gold);
                    if(_detail&&attack==ConclaveAttack.TwinBlade)
                        _ribbons.Lightning(previous,point,_seed+item,.008f,.8f,.08f,1);
                }
                // State 2 with contact means the shot hit. Its end time is stored in ticks and
                // divided by ten million to get seconds, and the pulse alpha decays as
                // exp(-16·age), about 0.2 of its start after 0.1 s, over a 0.3 s window.
                if(state==2&&zdo.GetBool(k.Contact,false))
                {
                    var age=(float)(now-zdo.GetLong(k.Ended,0)/10000000.0);if(age>=0&&age<.3f){var pulse=color;pulse.a*=Mathf.Exp(-age*16);Glow(zdo.GetVec3(k.End,Vector3.zero),shot.Radius*2.2f+age,pulse);}
                    // The Focus burst fires once per cast, keyed by sequence number. An impact
                    // within 1 m of the target uses the larger 2.5 size and the close-hit flag.
                    if(attack==ConclaveAttack.Focus&&_blastCast!=zdo.GetInt("mellarel.beyond.conclave.seq")&&age>=0&&age<.2f)
                    {_blastCast=zdo.GetInt("mellarel.beyond.conclave.seq");
                        _particles.Burst(zdo.GetVec3(k.End,Vector3.zero),Gold,(zdo.GetVec3(k.End,Vector3.zero)-target).sqrMagnitude<1?2.5f:1,(zdo.GetVec3(k.End,Vector3.zero)-target).sqrMagnitude<1);}
                }
            }
            if(attack==ConclaveAttack.Scatter)
            {
                // Scatter shows its warning ring from 0.5 s to 3.7 s, with the storm clouds and
                // lightning from 1.7 s. The three stacked cloud orbs spin at different rates.
                var radius=4.4f;
                if(t>=.5f&&t<3.7f)Ring(target,radius,Warn);
                if(t>=1.7f&&t<=3.7f)
                {
                    for(var column=0;column<3;column++)Volume(ConclaveVfxAssets.Orb,target+Vector3.up*(.8f+column*.75f),Quaternion.Euler(0,_time*(17+column*7),0),new(radius*.9f,.65f,radius*.9f),new(.06f,.4f,.55f,.13f),ConclaveVfxAssets.Cloud);
                    if(_detail)_particles.Storm(target,radius,_seed);
                    if(_detail)for(var strike=0;strike<12;strike++)
                    {
                        // Each of the 12 strikes is staggered by 0.012 s and flashes in 0.25 s
                        // periods, up to 8 of them. At t = 2.3 s, strike 0 has an age of 0.6,
                        // period index 2 and a local flash age of 0.1.
                        var strikeAge=t-1.7f-strike*.012f;var index=Mathf.FloorToInt(strikeAge/.25f);
                        if(index<0||index>=8)continue;var flash=ConclaveLightning.Stroke(strikeAge-index*.25f);
                        // Successive strikes step by the golden angle in radians so they spread
                        // around the circle, with a hashed jitter added. The square root of the
                        // hashed distance spreads strike points evenly over the disc when the hash
                        // is uniform.
                        var stroke=_seed+strike*53+index*137;var angle=strike*2.399963f+ConclaveLightning.Hash(stroke)*.4f;
                        var distance=radius*Mathf.Sqrt(ConclaveLightning.Hash(stroke+41))*.86f;
                        var point=target+new Vector3(Mathf.Cos(angle)*distance,.1f,Mathf.Sin(angle)*distance);
                        var top=point+new Vector3(.2f,2.2f+ConclaveLightning.Hash(stroke+19),.15f);
                        _ribbons.Lightning(top,point,stroke,.025f,flash,.28f,2);
                        if(flash>.4f){Glow(point,.38f,Cyan*flash);_particles.Surface(point,Cyan,8+strike%8);}
                    }
                }
            }
            // Lance aims 3.4 m out from the right hand and stops early at solid geometry. It winds
            // up until 1.125 s and discharges until 1.375 s.
            if(attack==ConclaveAttack.Lance&&t>=.35f&&t<1.375f)
            {
                var handBase=new Vector3(1.34f,1.46f,.447f);
                var handPoint=Bone("hand.R",handBase,p);
                var hit=handPoint+direction*3.4f;if(Physics.Linecast(handPoint,hit,out var lanceHit,ConclaveFaction.SolidMask,QueryTriggerInteraction.Ignore))hit=lanceHit.point;
                if(t<1.125f)
                {
                    // The warning ring is drawn at the hit point lowered to the target's height.
                    Lane(handPoint,hit,1f);Ring(hit-Vector3.up*(hit.y-target.y),1.8f,Warn);
                    Glow(handPoint,.2f,Cyan*Mathf.InverseLerp(.35f,1.125f,t));
                }
                else
                {
                    var power=ConclaveLightning.Stroke(t-1.125f);
                    _ribbons.Lightning(handPoint,hit,_seed,.04f,power,.24f,3);
                    // A stretched translucent orb spans the bolt, centered at the midpoint with
                    // its z half-extent equal to half the bolt length, plus a spinning orb at the
                    // impact.
                    var middle=(handPoint+hit)*.5f;Volume(ConclaveVfxAssets.Orb,middle,Quaternion.LookRotation(hit-handPoint),new(1,1,(hit-handPoint).magnitude*.5f),new(.08f,.55f,.8f,.1f));
                    Volume(ConclaveVfxAssets.Orb,hit,Quaternion.Euler(0,_time*45,0),Vector3.one*1.8f,new(.1f,.65f,.9f,.12f));
                    // Two side forks aim 1 m to the left and right of the hit, in the cast's
                    // facing.
                    if(_detail)for(var split=-1;split<=1;split+=2)_ribbons.Lightning(handPoint,hit+rotation*new Vector3(split*1,.1f,0),_seed+split+19,.015f,power*.65f,.15f);
                    Glow(hit,1.1f,Cyan*power);if(_detail)_particles.Trail(hit,direction,Cyan,.2f,6,false);
                }
            }
            if(attack==ConclaveAttack.WarpAnchor&&t>=.2f&&t<1f)Ring(origin,4.1f,Warn);
            if(attack==ConclaveAttack.OrbitalCross)
            {
                // Two crossed diagonal lanes through the target, each from target minus the
                // rotated (7, .08, ±7) offset to target plus it, about 19.8 m long.
                if(t>=.5f&&t<=4.3f)for(var side=-1;side<=1;side+=2){var work=rotation*new Vector3(7f,.08f,7f*side);Lane(target-work,target+work,1.2f);}
                if(t>=1.9f&&t<=4.3f)for(var side=-1;side<=1;side+=2){
                    // From 1.9 s, each lens beam follows the thermal point computed for its side
                    // and is cut by geometry; the surface effect sits where the beam actually
                    // stopped.
                    var end=ConclaveShots.Thermal(zdo,t,side);
                    var lens=Bone(side<0?"lens.L":"lens.R",new Vector3(side*.92f,4.99f,.94f),p);
                    end=Beam(lens,end,.45f,Gold);if(_detail)_particles.Surface(end,Gold,side<0?8:9,1.2f);}
            }
            if(attack==ConclaveAttack.Focus)
            {
                if(t>=.5f&&t<=4.3f)Ring(target,4.6f,Warn);
                // The big impact flash only plays when the first shot's recorded end lies within 1
                // m of the target.
                if(t>=2.6f&&t<=3.8f&&zdo.GetInt(Keys[0].State)==2&&zdo.GetBool(Keys[0].Contact,false))
                {
                    var d=zdo.GetVec3(Keys[0].End,Vector3.zero)-target;
                    if(d.sqrMagnitude<1)
                    {
                        // Hold counts seconds since 2.6 s. The white flash, the rays and the thin
                        // ring fade exponentially, while the ember ring grows to full radius over
                        // 0.28 s.
                        var hold=t-2.6f;
                        Glow(target+Vector3.up*.4f,1.1f,ConclaveVfxAssets.White*Mathf.Exp(-hold*19));
                        if(_detail)for(var ray=0;ray<5;ray++){var rayAngle=ConclaveLightning.Hash(_seed+ray*13)*Mathf.PI*2;var reach=ConclaveLightning.Hash(_seed+ray*17)*2.5f;Glow(target+new Vector3(Mathf.Cos(rayAngle)*reach,.45f+hold*1.5f,Mathf.Sin(rayAngle)*reach),.75f+hold,new Color(1.4f,.4f,.08f,.25f*Mathf.Exp(-hold*13)));}
                        _ribbons.Ring(target+Vector3.up*.1f,4.5f,Gold*Mathf.Exp(-hold*15),.045f);
                        var ember=Gold;ember.a*=Mathf.Exp(-hold*4);_ribbons.Ring(target+Vector3.up*.18f,4.5f*Mathf.Clamp01(hold/.28f),ember,.08f);
                    }
                }
            }
            if(attack==ConclaveAttack.ProwBeam)
            {
                var prow=Bone("prow",new Vector3(0,3.05f,3.95f),p);
                if(t>=.6f&&t<2f)
                {
                    // ProwBeam telegraphs toward the stored aim point from 0.6 s and charges the
                    // glow linearly until it fires at 2 s.
                    Lane(prow,zdo.GetVec3("mellarel.beyond.conclave.aim",Vector3.zero),.65f);
                    Glow(prow,.35f,Gold*Mathf.InverseLerp(.6f,2f,t));
                }
                if(t>=2f&&t<=3.3f)
                {
                    var end=Beam(prow,zdo.GetVec3("mellarel.beyond.conclave.aim",Vector3.zero),.65f,Gold);
                    if(_detail)_particles.Surface(end,Gold,8);
                }
            }
            if(attack is ConclaveAttack.ScytheWave or ConclaveAttack.ScytheParry)
            {
                // Deflection windows are fixed spans of cast age, one per attack; the warning ring
                // only shows before deflection and before 0.65 s.
                var deflecting=attack==ConclaveAttack.ScytheWave?t>=.5517857f&&t<=.6964286f:t>=.6617647f&&t<=1.0852941f;
                if(!deflecting&&t<.65f)
                    Ring(origin,1.7f,Warn);
                if(deflecting)
                {
                    // The scythe points hold two lanes of five points each, drawn as four beam
                    // segments per lane.
                    for(var lane=0;lane<2;lane++)for(var seg=0;seg<4;seg++)
                        Beam(Bone("scythe",ConclaveAgent.Scythe[lane*5+seg],p),
                            Bone("scythe",ConclaveAgent.Scythe[lane*5+seg+1],p),.13f,Cyan);
                }
            }
            if(attack==ConclaveAttack.ShadowMirage&&t>=.096f&&t<2.8f&&_illusion!=null&&_shade!=null)
            {
                // The shade slides from the origin toward the stored end point by the tuning
                // curve's progress and plays an idle pose. The model's own Idle clip is used when
                // present, otherwise the roster's idle clip.
                _illusion.SetActive(true);_illusion.transform.SetPositionAndRotation(Vector3.Lerp(origin,zdo.GetVec3("mellarel.beyond.conclave.shadeEnd",origin),ConclaveCombatTuning.ShadeProgress(t)),rotation);
                ConclaveArt.PoseRig(_shade,model.Clips[model.Clips.ContainsKey("Idle")?"Idle":ConclaveRoster.For(_kind).Idle],t,Vector3.zero);
            }
            if(attack==ConclaveAttack.ShadowMirage&&t>=1.44f&&t<=2.352f){var end=zdo.GetVec3("mellarel.beyond.conclave.shadeEnd",origin);Ring(end,1f,Warn);Glow(end+Vector3.up,1f,Cyan*.18f);}
            // Warp marks both the start and the landing spot; the landing spot is the clip's root
            // motion at the clip's full length, rotated into the cast's facing.
            if(attack==ConclaveAttack.Warp&&t>=.3f&&t<=1.5f){Ring(origin,.9f,Warn);Ring(origin+rotation*clip.Root(clip.Seconds),.9f,Warn);}
        }
        // Heal links are drawn independently of the attack, whenever the support authority holds
        // for a living Mercy.
        if(alive&&_kind==ConclaveKind.Mercy&&ConclaveAgent.SupportAuthority(zdo,now))
        {
            var from=_body.GetCenterPoint();var heal=new Color(.22f,.95f,.7f,.7f);
            // The stored count is clamped to 0–3, so bad or excessive counts never index past
            // three target keys.
            for(var i=0;i<Mathf.Clamp(zdo.GetInt("mellarel.beyond.conclave.healCount"),0,3);i++)
            {
                var instance=ZNetScene.instance.FindInstance(zdo.GetZDOID("mellarel.beyond.conclave.healTarget"+i));var target=instance==null?null:instance.GetComponent<Character>();
                if(target==null||target.IsDead()||target.GetHealth()<=0)continue;var to=target.GetCenterPoint();
                // Targets farther than 20 m or with solid geometry in between get no link.
                if((to-from).sqrMagnitude>20*20||Physics.Linecast(from,to,ConclaveFaction.SolidMask,QueryTriggerInteraction.Ignore))continue;
                _ribbons.SoftLine(from,to,.06f,heal);_ribbons.Line(from,to,.012f,new(.7f,1,.85f,.8f));
                if(_detail)
                {
                    // Three orbs per link travel from healer to target, looping via Repeat and
                    // offset by a third each, with links staggered by 0.3.
                    for(var particle=0;particle<3;particle++)Orb(Vector3.Lerp(from,to,Mathf.Repeat(_time*.8f+i*.3f+particle/3f,1)),.09f,heal,.55f);
                    Glow(to,.32f,heal*.5f);
                }
            }
        }
        if(alive&&_kind==ConclaveKind.Mistcaller&&ConclaveAgent.RingAuthority(zdo))
        {
            // The ring shows for the first 2.8 s after its start time, with its radius taken from
            // the tuning curve at that age.
            var ringAge=ConclaveAgent.Age(zdo,"ringStart",now);
            if(ringAge>=0&&ringAge<=2.8f)
            {
                var ringOrigin=zdo.GetVec3("mellarel.beyond.conclave.ringOrigin",transform.position);
                var radius=ConclaveCombatTuning.RingRadius(ringAge);
                var ringSeed=zdo.GetInt("mellarel.beyond.conclave.ringSeq")*317;
                Ring(ringOrigin,radius,Cyan);
                _ribbons.Ring(ringOrigin+Vector3.up*.45f,radius,new Color(.1f,.65f,.8f,.17f),.08f);
                // Eight short lightning spokes sit at 45° steps on the ring, seeded by the ring
                // sequence.
                if(_detail)for(var spoke=0;spoke<8;spoke++)
                {
                    var arc=spoke*Mathf.PI/4;
                    var point=ringOrigin+new Vector3(Mathf.Cos(arc)*radius,.1f,Mathf.Sin(arc)*radius);
                    _ribbons.Lightning(point,point+Vector3.up*.65f,ringSeed+spoke,.009f,.45f,.1f);
                }
            }
        }
        if(alive&&_kind==ConclaveKind.Mistcaller&&zdo.GetFloat("mellarel.beyond.conclave.shield")>0&&_detail)
        {
            // The shield follows the body's current animation rather than the cast clip, falling
            // back to Float_Idle when that clip name is unknown.
            var art=ConclaveArt.For(_kind);if(!art.Clips.TryGetValue(_animation.CurrentClip,out var transferClip))transferClip=art.Clips["Float_Idle"];
            var transferTime=_animation.CurrentTime;var visualBase=new Vector3(0,2.25f,0);
            var authored=ConclaveAgent.Extract(attack,transferClip,transferTime);
            // During Glide or Surge with no attack, the horizontal root motion is removed instead
            // of the attack's extracted offset, so the shield stays on the body.
            if(_animation.CurrentClip is "Glide" or "Surge"&&attack==ConclaveAttack.None){authored=transferClip.Root(transferTime);authored.y=0;}
            var authoredShield=art.Point("shield",visualBase,transferClip,transferTime)-authored;
            var transferCenter=transform.TransformPoint(authoredShield);
            // The radius is the distance between the posed shield point and a point 2.45 units to
            // its right, so any scaling in the animation pose also scales the shield.
            var transferRadius=(art.Point("shield",visualBase+Vector3.right*2.45f,transferClip,transferTime)-art.Point("shield",visualBase,transferClip,transferTime)).magnitude;
            Volume(ConclaveVfxAssets.Orb,transferCenter,Quaternion.Euler(0,_time*7,0),Vector3.one*transferRadius,new(.06f,.6f,.65f,.035f),ConclaveVfxAssets.Cloud);
        }
        // Parts not claimed this frame are hidden, so visuals from earlier frames never linger.
        for(var i=_used;i<_parts.Length;i++)_parts[i].Transform.gameObject.SetActive(false);
        _ribbons.End();
    }
}
