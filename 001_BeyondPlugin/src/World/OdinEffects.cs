/*
 * Builds and animates procedural lightning, ring, gate and feather effects for an Odin agent,
 * rebuilt about thirty times a second. Static Prepare creates assets shared by every instance: an
 * additive corona material with a generated soft-edged texture, a dark feather material and a
 * feather mesh. Static Dispose destroys them, and Prepare must have run before Start, which
 * assigns those shared assets. Each instance's Start creates its own dynamic mesh, point light,
 * two particle systems and a pool of 24 feathers. LateUpdate clears the vertex lists and draws the
 * agent's current move, ending, death and recent impacts through helpers that all append
 * camera-facing quads via Ribbon and Vertex, then uploads the lists in one step.
 */
using System; using System.Collections.Generic; using Beyond.Core; using UnityEngine; using UnityEngine.Rendering;
namespace Beyond.Plugin.World
{
    [DefaultExecutionOrder(100)]
    internal sealed class OdinEffects : MonoBehaviour
    {
        /// <summary>
        /// Deterministic pseudo-random value in [0,1), taken as the fractional part of a scaled
        /// sine. The same seed gives the same value on every frame, which keeps arc shapes and
        /// feather paths stable.
        /// </summary>
        private static float Hash(float n)
        {
            float value = Mathf.Sin(n * 127.1f + 311.7f) * 43758.5453f;
            return value - Mathf.Floor(value);
        }
        /// <summary>
        /// Shared by all instances and created once by Prepare; per-instance objects only reference
        /// them and never destroy them.
        /// </summary>
        private static Material _electric; private static Material _feather; private static Texture2D _channelTexture; private static Mesh _featherShape;
        internal static void Prepare()
        {
            if (ServerPresentation.Headless) return;
            // Only _electric is checked, so once Prepare has finished, later calls do nothing
            // until Dispose nulls it again.
            if (_electric != null) return;
            if (VoidModels.Warning == null) throw new InvalidOperationException("Loaded native effect material unavailable for Odin.");
            _electric = new Material(VoidModels.Warning) { name = "Beyond Odin electrical corona" };
            // Each property is set only if the loaded shader exposes it. The blend pair
            // SrcAlpha/One makes the layers additive, and ZWrite 0 with Cull Off lets overlapping
            // ribbons show from either side.
            if (_electric.HasProperty("_Color")) _electric.SetColor("_Color", Color.white);
            if (_electric.HasProperty("_TintColor")) _electric.SetColor("_TintColor", Color.white);
            if (_electric.HasProperty("_EmissionColor")) _electric.SetColor("_EmissionColor", Color.white);
            if (_electric.HasProperty("_SrcBlend")) _electric.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha);
            if (_electric.HasProperty("_DstBlend")) _electric.SetInt("_DstBlend", (int)BlendMode.One);
            if (_electric.HasProperty("_ZWrite")) _electric.SetInt("_ZWrite", 0);
            if (_electric.HasProperty("_Cull")) _electric.SetInt("_Cull", (int)CullMode.Off);
            _channelTexture = new Texture2D(32, 4, TextureFormat.RGBA32, false) { name = "Beyond soft electrical cross-section", wrapMode = TextureWrapMode.Clamp };
            var pixels = new Color[128];
            // All four rows are identical, so only the U coordinate across a ribbon's width
            // affects alpha.
            for (int band = 0; band < 4; band++) for (int x = 0; x < 32; x++)
            {
                // r maps x from 0..31 onto -1..1. The Gaussian is multiplied by an edge term that
                // forces alpha to zero at the border: x=0 gives r=-1 and alpha 0, while x=8 gives
                // r≈-0.48, so exp(-1.17)≈0.31 times an edge factor of 1.
                float r = (x - 15.5f) / 15.5f;
                pixels[band * 32 + x] = new Color(1.0f,1.0f,1.0f, Mathf.Exp(-r * r * 5f) * Mathf.Clamp01((1.0f - Mathf.Abs(r)) * 8f));
            }
            // Builds no mipmaps, and the second argument drops the CPU-side pixel copy after
            // upload.
            _channelTexture.SetPixels(pixels); _channelTexture.Apply(false, true);
            _electric.mainTexture = _channelTexture;
            _feather = new Material(VoidModels.Materials[0]) { name = "Beyond dark storm feathers" };
            if (_feather.HasProperty("_Color")) _feather.SetColor("_Color", new Color(0.15f, 0.19f, 0.24f));
            if (_feather.HasProperty("_EmissionColor")) _feather.SetColor("_EmissionColor", new Color(0.01f, 0.025f, 0.045f));
            var vertices = new List<Vector3>(); var uvs = new List<Vector2>(); var triangles = new List<int>();
            // Each triangle is appended twice with opposite winding so the thin vane shows from
            // both sides whatever the material's culling. Vertices are not shared, so indices
            // simply count up.
            void Face(Vector3 a, Vector3 b, Vector3 c) { int start = vertices.Count; vertices.AddRange(new[] { a, b, c, c, b, a }); uvs.AddRange(new[] { Vector2.zero, Vector2.right, Vector2.up, Vector2.up, Vector2.right, Vector2.zero }); for (int i=0;i<6;i++) triangles.Add(start+i); }
            const int vaneSegments = 14;
            // The vane runs 0.5 along z. Its half-width follows sin(tπ), so it is zero at both
            // ends, and the extra 0.012 alternates between a segment's two ends, which notches the
            // edge. The outer edge sits 0.035 behind the shaft to sweep it back. Each segment adds
            // five faces: 14 × 5 × 6 gives 420 vertices.
            for (int i=0;i<vaneSegments;i++)
            {
                float t0=i/(float)vaneSegments, t1=(i+1)/(float)vaneSegments;
                float half0=Mathf.Sin(t0*Mathf.PI)*(0.075f+(i%2==0?0:0.012f)), half1=Mathf.Sin(t1*Mathf.PI)*(0.075f+(i%2==0?0.012f:0));
                var p0=new Vector3(0,0.018f*Mathf.Sin(t0*Mathf.PI),t0*0.5f); var p1=new Vector3(0,0.018f*Mathf.Sin(t1*Mathf.PI),t1*0.5f);
                foreach(float side in new[] { -1f, 1f })
                {
                    var edge0=new Vector3(half0*side,0.006f*Mathf.Sin(t0*5f),t0*0.5f-0.035f); var edge1=new Vector3(half1*side,0.006f*Mathf.Sin(t1*5f),t1*0.5f-0.035f);
                    Face(p0,edge0,p1); Face(edge0,edge1,p1);
                }
                // Thin raised triangle along the centre line that forms the shaft.
                Face(p0+Vector3.left*0.004f,p0+Vector3.right*0.004f,p1+Vector3.up*0.008f);
            }
            _featherShape=new Mesh{name="Beyond authored feather vanes",vertices=vertices.ToArray(),uv=uvs.ToArray(),triangles=triangles.ToArray()};
            _featherShape.RecalculateNormals(); _featherShape.RecalculateBounds();
        }
        /// <summary>
        /// Nulling the fields after destruction lets a later Prepare rebuild everything, because
        /// Prepare's guard tests _electric for null.
        /// </summary>
        internal static void Dispose() { if (_electric != null) Destroy(_electric); if (_feather != null) Destroy(_feather); if (_channelTexture!=null) Destroy(_channelTexture); if (_featherShape!=null) Destroy(_featherShape); _electric = null; _feather = null; _channelTexture=null; _featherShape=null; }
        private void Start()
        {
            _agent = GetComponent<OdinAgent>();
            // Without a graphics device _mesh stays null, and LateUpdate's first check then skips
            // all work for this instance.
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return;
            _mesh = new Mesh { name = "Beyond Odin bounded effect mesh" };
            // Hints that the mesh is rewritten on every update.
            _mesh.MarkDynamic();
            // The child keeps an identity local transform, so vertices converted with this
            // object's worldToLocalMatrix are also correct in the child's space.
            var obj = new GameObject("Beyond Odin channels"); obj.transform.SetParent(transform, false);
            obj.AddComponent<MeshFilter>().sharedMesh = _mesh;
            _renderer = obj.AddComponent<MeshRenderer>(); _renderer.sharedMaterial = _electric;
            _renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; _renderer.receiveShadows = false;
            // 33 points hold a 32-segment channel with both endpoints, the largest path any helper
            // writes.
            for (int i = 0; i < _paths.Length; i++) _paths[i] = new Vector3[33];
            var lightObject = new GameObject("Beyond Odin local discharge light");
            lightObject.transform.SetParent(transform, false);
            _light = lightObject.AddComponent<Light>();
            _light.type = LightType.Point;
            // Intensity stays 0 until Illuminate raises it during an update.
            _light.color=new Color(.35f,.65f,1f); _light.range=21f; _light.shadows=LightShadows.None; _light.intensity=0;
            _sparks = Particles("Beyond Odin contact sparks", 96, false);
            _smoke = Particles("Beyond Odin contact smoke", 24, true);
            // This pool serves both the feather throw and the death scatter. Feathers start
            // inactive, and LateUpdate deactivates them all again before each rebuild.
            for (int i=0;i<_feathers.Length;i++)
            {
                var feather = new GameObject("Beyond reusable storm feather "+i); feather.transform.SetParent(transform,false);
                feather.AddComponent<MeshFilter>().sharedMesh=_featherShape;
                var renderer=feather.AddComponent<MeshRenderer>(); renderer.sharedMaterial=_feather; renderer.shadowCastingMode=ShadowCastingMode.Off;
                _feathers[i]=feather.transform; feather.SetActive(false);
            }
        }
        private ParticleSystem Particles(string name,int cap,bool smoke)
        {
            // Start the GameObject inactive so Unity never simulates a malformed burst before its settings below.
            var obj=new GameObject(name); obj.SetActive(false); obj.transform.SetParent(transform,false);
            // Looping and emission are off, so particles appear only through the explicit Emit
            // calls in LateUpdate and StormSentence.
            var particles=obj.AddComponent<ParticleSystem>(); var main=particles.main; main.playOnAwake=false;
            main.loop=false; main.maxParticles=cap; main.simulationSpace=ParticleSystemSimulationSpace.World;
            // Sizes and speeds are multiplied by the same Size factor as the ribbons, so particles
            // match the scaled effect.
            main.startLifetime=smoke?1.2f:0.45f; main.startSize=(smoke?0.4f:0.035f)*Size; main.startSpeed=(smoke?0.5f:3)*Size;
            main.gravityModifier=smoke?0:.5f; main.startColor=smoke?new Color(.18f,.23f,.3f,.5f):new Color(.65f,.85f,1,.9f);
            var emission=particles.emission; emission.enabled=false;
            var shape=particles.shape; shape.shapeType=ParticleSystemShapeType.Hemisphere; shape.radius=.3f;
            var size=particles.sizeOverLifetime; size.enabled=true; size.size=new ParticleSystem.MinMaxCurve(1,AnimationCurve.Linear(0,1,1,0));
            var renderer=obj.GetComponent<ParticleSystemRenderer>(); renderer.sharedMaterial=smoke?VoidModels.Smoke:VoidModels.Glow;
            renderer.shadowCastingMode=ShadowCastingMode.Off;
            obj.SetActive(true);
            return particles;
        }
        /// <summary>
        /// Vertices are not shared: every vertex gets the next index, so the triangle list is just
        /// 0,1,2,… Positions arrive in world space and are stored in mesh space using _inverse,
        /// captured at the start of the rebuild.
        /// </summary>
        private void Vertex(Vector3 position, Vector2 uv, Color color) { _triangles.Add(_vertices.Count); _vertices.Add(_inverse.MultiplyPoint3x4(position)); _uv.Add(uv); _colors.Add(color); }
        /// <summary>
        /// Turns a polyline into one camera-facing quad per segment. Width is scaled by Size, and
        /// tapered ribbons shrink toward the last point.
        /// </summary>
        private void Ribbon(Vector3[] points, int count, float width, Color color, bool taper)
        {
            width *= Size;
            // count*6 is an upper bound on what this ribbon adds, and the whole ribbon is dropped
            // if it would pass the limit. 60000 stays under the 65535-vertex limit of Unity's
            // default 16-bit index format.
            if (_vertices.Count + count * 6 > 60000) return; // newest arcs are skipped rather than growing an unbounded effect mesh
            for (int i=0;i<count-1;i++)
            {
                Vector3 a=points[i], b=points[i+1];
                Vector3 delta=b-a;
                // Coincident points have no usable direction, so those segments are skipped.
                if (delta.sqrMagnitude<0.000001f) continue;
                // t is the segment midpoint's fraction along the path. With count=33, i=0 gives
                // t≈0.016 and a taper factor ≈0.99, while i=31 gives t≈0.98 and a factor ≈0.05. A
                // ±12% sine wobble by index is applied on top.
                float t=(i+.5f)/(count-1);
                float w=width*(taper?Mathf.Max(0.025f,Mathf.Pow(1-t,0.7f)):0.85f)*(1+0.12f*Mathf.Sin(i*1.8f));
                var tangent=delta.normalized;
                // Crossing the tangent with the direction to the camera gives a side vector
                // perpendicular to both, so the quad faces the viewer.
                var side=(_eye-a);
                side=Vector3.Cross(tangent,side.normalized);
                var offset=side.normalized*w;
                // Each end is pushed out by the half-width along the segment, so neighbouring
                // quads overlap and joints show no gaps.
                var cap=delta.normalized*w;
                a-=cap; b+=cap;
                // U runs 0 to 1 across the width and samples the soft cross-section texture,
                // giving a bright core with faded edges.
                Vertex(a-offset,new Vector2(0,0),color); Vertex(a+offset,new Vector2(1,0),color);
                Vertex(b+offset,new Vector2(1,1),color); Vertex(a-offset,new Vector2(0,0),color);
                Vertex(b+offset,new Vector2(1,1),color); Vertex(b-offset,new Vector2(0,1),color);
            }
        }
        /// <summary>
        /// Midpoint-displacement lightning path, written into the next scratch array from the
        /// round-robin pool. The array is reused after 96 more requests in the same rebuild.
        /// segments must be a power of two of at most 32 (32, 8 and 4 are used) for every index to
        /// be filled.
        /// </summary>
        private Vector3[] Channel(Vector3 a,Vector3 b,float seed,float t,int segments,bool spread=true)
        {
            var p=_paths[_path++ % _paths.Length]; p[0]=a; p[segments]=b;
            // Picks a helper axis that is not nearly parallel to the channel, so the cross
            // products give a valid perpendicular frame u, v.
            var axis=(b-a).normalized; var n=Mathf.Abs(axis.y)>0.9f?Vector3.right:Vector3.up;
            var u=Vector3.Cross(axis,n).normalized; var v=Vector3.Cross(u,axis).normalized;
            // The animated part switches to new random values 17 times per unit of t, and blend
            // eases between epochs so arcs flicker smoothly. t=1.03 gives 17.51, so epoch 17 with
            // blend ≈0.52.
            int epoch=Mathf.FloorToInt(t*17); float blend=Mathf.SmoothStep(0,1,t*17-epoch);
            // Noise stays in -0.5..0.5. 68% is fixed by seed and index, keeping the arc's overall
            // shape, and 32% moves between epochs.
            float Noise(int q)=>0.68f*((Hash(seed+q))-0.5f)+0.32f*(Mathf.Lerp(Hash(seed+q+epoch*823),Hash(seed+q+(epoch+1)*823),blend)-0.5f);
            // Starting amplitude is 24% of the length, tripled when spread is set. It is
            // multiplied by 0.51 per level, so finer levels wiggle less.
            float jitter=Vector3.Distance(a,b)*0.24f*(spread?3:1);
            int level=0;
            // With segments=8: step 8 fills p[4], step 4 fills p[2] and p[6], step 2 fills the odd
            // indices, and the loop stops at step 1.
            for (int step=segments;step>1;step/=2,level++)
            {
                for (int i=0;i<segments;i+=step)
                {
                    // Each level and slot gets a distinct noise index; q+67 gives the v offset
                    // noise independent of the u offset.
                    int q=level*177+(i/step)*19;
                    p[i+step/2]=(p[i]+p[i+step])*0.5f+u*Noise(q)*jitter*2+v*Noise(q+67)*jitter*2;
                }
                jitter*=0.51f;
            }
            return p;
        }
        private void Electrical(Vector3[] p,int count,float width,float power,bool branch=false)
        {
            // Four additive layers recreate the soft electric boundary layer rather than a blue-white tube.
            Ribbon(p,count,width*14,new Color(.08f,.24f,.8f,power*0.13f),branch);
            // Widths shrink (14, 6, 2.8, 1) as alpha rises, so the white core sits inside
            // progressively dimmer blue halos.
            Ribbon(p,count,width*6,new Color(.18f,.42f,1f,power*0.25f),branch);
            Ribbon(p,count,width*2.8f,new Color(.4f,.7f,1f,power*.55f),branch);
            Ribbon(p,count,width,new Color(1,1,1,power),branch);
        }
        /// <summary>
        /// Draws a 32-segment main channel and six forks rooted at p[4], p[8] … p[24]. p stays
        /// intact while the forks draw further pool arrays, because far fewer than 96 are taken.
        /// </summary>
        private void Bolt(Vector3 a,Vector3 b,float seed,float t,float power,float width=0.012f)
        {
            var p=Channel(a,b,seed,t,32); Electrical(p,33,width,power);
            var axis=(b-a).normalized;
            var helper=Mathf.Abs(axis.y)>0.9f?Vector3.right:Vector3.up;
            var u=Vector3.Cross(axis,helper).normalized; var v=Vector3.Cross(u,axis).normalized;
            // Fork length follows the bolt's length, clamped to 0.2..3.5 before Size. A 1.65-long
            // bolt gives 1 × 3 = 3.
            var channelScale=Mathf.Clamp(Vector3.Distance(a,b)/1.65f,0.2f,3.5f)*Size;
            // The model has short bifurcations but all are prescribed rather than recursively self-similar.
            for (int i=0;i<6;i++)
            {
                var root=p[4+i*4]; float angle=Hash(seed+i*13+17)*Mathf.PI*2;
                // Each fork reaches 0.25–0.63 of channelScale, going 0.7 of that forward along the
                // bolt and its full length sideways at a seeded angle.
                float length=(0.25f+Hash(seed+i*41)*0.38f)*channelScale; var target=root+axis*length*0.7f+(u*Mathf.Cos(angle)+v*Mathf.Sin(angle))*length;
                var fork=Channel(root,target,seed+i*53+91,t,8,false); Electrical(fork,9,width*0.46f,power*0.75f,true);
                // Forks 0, 2 and 4 get a smaller sub-branch from their middle point fork[4]. Fork
                // 2 bends the other way along u.
                if (i%2==0)
                {
                    var mid=fork[4]; var tip=mid+axis*length*0.4f+u*(i==2?-1:1)*length*0.4f;
                    Electrical(Channel(mid,tip,seed+i*29+317,t,4,false),5,width*0.23f,power*0.6f,true);
                }
            }
        }
        /// <summary>
        /// Draws an orange telegraph circle on the ground (XZ) or upright (XY) plane, plus 12
        /// hook-shaped ticks just outside it. The radius is scaled by Size here, and widths by
        /// Ribbon.
        /// </summary>
        private void Ring(Vector3 center,float radius,float amount,bool vertical=false,float phase=0)
        {
            radius *= Size;
            var p=_paths[_path++ % _paths.Length];
            // 33 points with the last angle equal to the first plus 2π, so the loop closes.
            for (int i=0;i<=32;i++){float a=i/32f*Mathf.PI*2+phase; p[i]=center+(vertical?Vector3.right*Mathf.Cos(a)+Vector3.up*Mathf.Sin(a):new Vector3(Mathf.Cos(a),0,Mathf.Sin(a)))*radius;}
            Ribbon(p,33,0.04f,new Color(1,.58f,.17f,amount*.2f),false); Ribbon(p,33,0.012f,new Color(1,.78f,.32f,amount*.8f),false);
            for (int i=0;i<12;i++)
            {
                float a=i/12f*Mathf.PI*2+phase;
                var dir=vertical?new Vector3(Mathf.Cos(a),Mathf.Sin(a),0):new Vector3(Mathf.Cos(a),0,Mathf.Sin(a));
                var tangent=vertical?new Vector3(-dir.y,dir.x,0):Vector3.Cross(Vector3.up,dir);
                // Each tick runs radially across 1.13 × radius and then bends along the tangent,
                // using a 3-point scratch path.
                Vector3 start=center+dir*radius*1.13f; var c=_paths[_path++ % _paths.Length]; c[0]=start-dir*.08f*Size; c[1]=start+dir*.08f*Size; c[2]=start+tangent*.065f*Size;
                Ribbon(c,3,0.007f,new Color(.65f,.8f,1,amount*.7f),false);
            }
        }
        private void LateUpdate()
        {
            // Rebuilds at most every 0.033 s, about 30 Hz, and between rebuilds the previous mesh
            // stays displayed.
            if (_mesh == null || !_agent.Valid || OdinAgent.Now < _next) return; _next=OdinAgent.Now+0.033;
            Camera camera=Camera.main;
            // 6400 is 80 squared, so the effect is drawn only when the main camera is within 80
            // units.
            bool visible=camera!=null && (camera.transform.position-transform.position).sqrMagnitude<6400f; visible &= !_agent.AwaitingStorm;
            _renderer.enabled=visible;
            // Light and feathers are reset on every update, so only requests made during this
            // rebuild remain visible.
            _light.intensity=0;
            foreach(var feather in _feathers) feather.gameObject.SetActive(false);
            // Returns before the lists are cleared, so hiding does not rebuild the mesh; the
            // renderer is already disabled.
            if (!visible || camera==null) return;
            // Per-rebuild state: the scratch-path cursor restarts, and Vertex and Ribbon read the
            // captured matrix and eye position.
            _vertices.Clear(); _uv.Clear(); _colors.Clear(); _triangles.Clear(); _path=0; _inverse=transform.worldToLocalMatrix; _eye=camera.transform.position;
            float age=_agent.Age; var move=_agent.Move;
            bool reducedFlash=BeyondPlugin.Instance?.ReduceOdinFlashes ?? false;
            // With reduced flashes the brightness is fixed at 0.65; otherwise it flickers between
            // 0.75 and 0.95.
            float power=reducedFlash?0.65f:0.85f+0.1f*Mathf.Sin(age*77);
            var aim=_agent.Point("aim");
            // The ascension draws independently of the move and death branches below.
            if(_agent.Yielding) Ascension(reducedFlash);
            // Move effects are drawn only while the agent is alive, that is while DeathAge is
            // negative.
            if (_agent.DeathAge<0)
            {
            if (move==OdinMove.StormSentence) StormSentence(age,aim,power,reducedFlash);
            else if (move==OdinMove.ImpactVolley)
            {
                for (int i=0;i<3;i++)
                {
                    // Each of the three bolts has its own release time, and local counts from it.
                    // A nonzero impact entry for that slot hides the bolt and its telegraph.
                    float release=OdinCombatRules.Release(i), local=age-release;
                    // Bolt length ramps in over 0.55 s from 0.65 + 0.16i. Bolt 1, for example,
                    // starts at 0.81 and is full at 1.36.
                    float grow=Mathf.Clamp01((age-(0.65f+i*0.16f))/0.55f); var target=_agent.Point("target"+i);
                    bool delivered = _agent.Data.GetLong("mellarel.beyond.odin.impactTime"+i,0)>0;
                    if (local<0.36f && !delivered) Ring(target,1.05f,Mathf.Clamp01((age-.4f)/.7f),false,0);
                    if (grow>0 && local<0.36f && !delivered)
                    {
                        var source = _agent.Local(new Vector3((i-1)*.8f,i==1?2.78f:2.45f,i==1?.05f:.2f));
                        // Before release the tip stays at the source at reduced power. It then
                        // travels to the target over 0.36 s, trailing a segment 1.65 × grow long.
                        var tip=Vector3.Lerp(source,target,Mathf.Clamp01(local/0.36f));
                        Bolt(tip-(target-source).normalized*1.65f*grow,tip,191+i*137,age,power*grow*(local<0f?0.67f:0.95f));
                        if (local>=0) Illuminate(tip,reducedFlash?0.3f:0.6f);
                    }
                }
            }
            else if (move==OdinMove.ConvergenceQuake)
            {
                // The ground ring is shown until 1.72 s. After that, a wave of 12 arcs spreads
                // from radius 0.32 to 4.42 over 0.95 s and fades linearly over 1.35 s.
                if (age<1.72f) Ring(_agent.Origin+Vector3.up*0.025f,4.42f,Mathf.Clamp01(age-.4f)*.65f,false,0);
                float local=age-1.72f;
                if (local>=0f && local<1.35f)
                {
                    float r=OdinCombatRules.Radius(0.32f+4.1f*Mathf.Clamp01(local/0.95f)), fade=1f-local/1.35f;
                    for (int i=0;i<12;i++)
                    {
                        // Each arc covers 0.78 of a twelfth of the circle, leaving visible gaps
                        // between neighbours.
                        float a0=i/12f*Mathf.PI*2,a1=(i+.78f)/12f*Mathf.PI*2;
                        Vector3 p0=_agent.Origin+new Vector3(Mathf.Cos(a0)*r,0.12f,Mathf.Sin(a0)*r), p1=_agent.Origin+new Vector3(Mathf.Cos(a1)*r,.15f,Mathf.Sin(a1)*r);
                        Electrical(Channel(p0,p1,52+i,age,8),9,0.015f,fade*power,true);
                    }
                    // Dust has its own 0.12 s timer, so puffs are emitted more slowly than the
                    // mesh rebuilds.
                    if (OdinAgent.Now>=_dustNext)
                    {
                        _dustNext=OdinAgent.Now+0.12;
                        for (int i=0;i<12;i++) { float a=i/12f*Mathf.PI*2; var dir=new Vector3(Mathf.Cos(a),0,Mathf.Sin(a)); _smoke.Emit(new ParticleSystem.EmitParams{position=_agent.Origin+dir*r+Vector3.up*0.2f,velocity=(dir*0.35f+Vector3.up*0.3f)*Size,startLifetime=0.8f,startSize=(0.5f+Hash(i)*0.45f)*Size,startColor=new Color(.3f,.29f,.27f,fade*.7f)},1); }
                    }
                    Illuminate(_agent.Origin,fade*(reducedFlash?.5f:1.5f));
                }
            }
            else if (move==OdinMove.BagloonGates)
            {
                for (int i=0;i<3;i++)
                {
                    // Each gate's timing starts 0.33 s before its summon time. life is the time
                    // left in the move minus the 0.75 s recession, never below 0.1. The middle
                    // gate is larger.
                    float local=OdinCombatRules.SummonAt(i)-0.33f; float life=Mathf.Max(0.1f,OdinCombatRules.Duration(OdinActor.Raven,OdinMove.BagloonGates)-local-0.75f);
                    if(_agent.GateActive(i)) Gate(_agent.SummonPoint(i),(i==1?1.75f:0.85f),age-local,life,power);
                }
            }
            else if (move==OdinMove.BravestLightning || move==OdinMove.ValkyrieFeathers) { if(move==OdinMove.BravestLightning) { if(age<(OdinActor.Odd==_agent.Actor?1.95f:2.1f)) Ring(aim,OdinActor.Odd==_agent.Actor?1.5f:2.8f,Mathf.Clamp01(age),false,0); } if(move==OdinMove.ValkyrieFeathers) Feathers(age,aim); }
            }
        // Non-Raven deaths scatter all 24 feathers from 1.45 to 4 s. Each follows a seeded
        // direction with a parabolic drop, and scale shrinks to zero between local 1.5 and 2.55.
        if(_agent.Actor!=OdinActor.Raven && _agent.DeathAge>=1.45f && _agent.DeathAge<4f)
        {
            float local=_agent.DeathAge-1.45f;
            for(int i=0;i<_feathers.Length;i++)
            {
                float u=Hash(i+71), a=Hash(i+92)*Mathf.PI*2;
                var direction=new Vector3(Mathf.Cos(a)*(1+u),0.7f+u,Mathf.Sin(a)*(1+u));
                var feather=_feathers[i]; feather.gameObject.SetActive(true);
                feather.position=transform.position+Vector3.up*0.4f+direction*local+Vector3.down*(local*local*0.35f);
                feather.rotation=Quaternion.Euler(i*17+local*130,i*37+local*70,i*11+local*90);
                feather.localScale=Vector3.one*(0.35f+u*0.5f)*Size*(1-Mathf.Clamp01((local-1.5f)/1.05f));
            }
            // Unbinding smoke is emitted in small bursts every 0.15 s, at its own rate rather than
            // every rebuild.
            if(OdinAgent.Now>=_unbindingNext) { _unbindingNext=OdinAgent.Now+.15; _smoke.transform.position=transform.position+Vector3.up*0.3f; _smoke.Emit(3); }
        }
        // Checks five impact slots; a stored time of 0 means no impact, and effects last 1.2 s
        // after the impact.
        for (int i=0;i<5;i++)
        {
            long time=_agent.Data.GetLong("mellarel.beyond.odin.impactTime"+i,0);
            float di=(float)(OdinAgent.Now-OdinAgent.Seconds(time));
            if (time!=0 && di>=0 && di<=1.2f)
            {
                var point=_agent.Point("impact"+i);
                // _contacts remembers the last time seen per slot, so sparks, smoke and camera
                // shake fire once per impact, and only if it is noticed within 0.2 s.
                if (time!=_contacts[i]) { _contacts[i]=time; if(di<0.2f) { _sparks.transform.position=point;_sparks.Emit(28); _smoke.transform.position=point;_smoke.Emit(7); if(_agent.Actor==OdinActor.Raven && move==OdinMove.ImpactVolley && GameCamera.instance!=null) GameCamera.instance.AddShake(point,22f,reducedFlash?0.15f:0.45f,false); } }
                if(_agent.Actor==OdinActor.Raven && move==OdinMove.ImpactVolley) VolleyExplosion(point,di,power,reducedFlash);
                // Ground arcs are drawn for 0.35 s with power decaying as exp(-10·di): at di=0.1
                // that is ≈0.37. Valkyrie impacts use a single red ribbon instead of the layered
                // arc.
                if (di<0.35f)
                {
                    for (int k=0;k<5;k++)
                    {
                        float a=k/5f*Mathf.PI*2;
                        var target=point+new Vector3(Mathf.Cos(a)*(.4f+Hash(k)*.5f)*Size,.035f,Mathf.Sin(a)*(.4f+Hash(k)*.5f)*Size);
                        var arc=Channel(point+Vector3.up*.03f,target,55+k,age,8,false);
                        if(_agent.Actor==OdinActor.Valkyrie) Ribbon(arc,9,0.035f,new Color(.9f,.12f,.14f,Mathf.Exp(-di*10)*power),true);
                        else Electrical(arc,9,0.009f,Mathf.Exp(-di*10)*power,true);
                    }
                    Illuminate(point,Mathf.Exp(-di*18)*(reducedFlash?1:4));
                }
            }
        }
        // The mesh is cleared before the new lists are set, so vertex and index counts can change
        // freely between rebuilds. Bounds are recomputed for culling.
        _mesh.Clear(); _mesh.SetVertices(_vertices); _mesh.SetUVs(0,_uv); _mesh.SetColors(_colors); _mesh.SetTriangles(_triangles,0); _mesh.RecalculateBounds();
        }
        /// <summary>
        /// A single light serves all effects: each request moves it only if brighter, so the
        /// strongest flash of the rebuild wins.
        /// </summary>
        private void Illuminate(Vector3 point,float intensity) { if (intensity>_light.intensity) { _light.transform.position=point+Vector3.up*.3f; _light.intensity=intensity; } }
        private void Gate(Vector3 center,float radius,float age,float life,float power)
        {
            if (age<0 || age>life+.75f) return; // 0.55 s growth, hold, 0.75 s recession
            // Rises to 1 over 0.55 s and falls to 0 over the 0.75 s after life. At age 0.275 it is
            // 0.5 while growing.
            float scale=Mathf.Clamp01(age/.55f)*(1-Mathf.Clamp01((age-life)/.75f));
            Ring(center,radius*(.25f+.75f*scale),scale,true,age*.05f);
            for (int i=0;i<4;i++)
            {
                var p=_paths[_path++ % _paths.Length];
                for (int j=0;j<=32;j++)
                {
                    // Four spiral arms of two turns each, spaced about a quarter turn apart, with
                    // alternate arms spinning in opposite directions.
                    float t=j/32f, a=t*Mathf.PI*4+age*(i%2==0?1:-1)+i*1.57f;
                    float rr=radius*t*0.88f*Size;
                    p[j]=center+new Vector3(Mathf.Cos(a)*rr,Mathf.Sin(a)*rr,Mathf.Sin(a*3+age)*.09f*Size);
                }
                Ribbon(p,33,0.06f,new Color(.16f,.38f,.7f,scale*.16f),false); Ribbon(p,33,0.009f,new Color(.4f,.65f,1,scale*.3f),false);
            }
            Illuminate(center,scale*power*.5f);
        }
        private void Feathers(float age,Vector3 target)
        {
            bool odd=_agent.Actor==OdinActor.Odd;
            // Odd throws five feathers at fixed times; other actors throw two, using pool slots 0
            // onward.
            float[] releases=odd?RavenReleases:ValkyrieReleases;
            for (int i=0;i<releases.Length;i++)
            {
                float release=releases[i], local=age-release;
                if (local<0 || local>0.4f) continue;
                float t=local/0.4f;
                // The start point is the motion clip's centre at the release time, converted to
                // world space.
                var source=_agent.Local(OdinMotion.Get(_agent.Actor,OdinCombatRules.Clip(_agent.Actor,OdinMove.ValkyrieFeathers)).Center(release));
                var position=Vector3.Lerp(source,target,t);
                var direction=(target-source).normalized;
                var feather=_feathers[i]; feather.gameObject.SetActive(true);
                feather.position=position;
                // Each feather faces its flight direction and spins 360° per second around it.
                feather.rotation=Quaternion.LookRotation(direction)*Quaternion.Euler(0,0,age*360);
                feather.localScale=Vector3.one*(odd?1:2)*Size;
                // The trail covers the last 18% of progress behind the feather.
                var trail=Channel(Vector3.Lerp(source,target,Mathf.Max(0,t-0.18f)),position,73,age,8,false);
                if (odd) Electrical(trail,9,0.003f,0.25f,true);
                else Ribbon(trail,9,0.018f,new Color(.85f,.12f,.16f,.5f),true);
            }
            // The target ring stays until the last feather has finished its 0.4 s flight.
            if (age<releases[releases.Length-1]+0.4f) Ring(target,odd?0.8f:2.4f,Mathf.Clamp01(age),false,0);
        }
        /// <summary>
        /// Destroys only this instance's mesh; the shared assets are released by Dispose.
        /// </summary>
        private void OnDestroy() { if (_mesh!=null) Destroy(_mesh); }
        private void VolleyExplosion(Vector3 point,float age,float power,bool reduced)
        {
            if (age<0 || age>0.85f) return;
            // The ring radius reaches VolleyRadius within 0.18 s, and brightness decays as
            // exp(-5·age), about 0.37 at 0.2 s.
            float release=Mathf.Clamp01(age/.18f), fade=Mathf.Exp(-age*5), r=OdinCombatRules.VolleyRadius*release;
            for (int i=0;i<10;i++){
                float a=i/10f*Mathf.PI*2; var target=point+new Vector3(Mathf.Cos(a)*r,.08f,Mathf.Sin(a)*r);
                Electrical(Channel(point+Vector3.up*.15f,target,1103+i*47,age,8,false),9,.015f,fade*power,true);
            }
            for (int i=0;i<3;i++){
                // The three rising arcs peak at height 2.7 at 0.3 s and are back on the ground at
                // 0.6 s.
                float a=i/3f*Mathf.PI*2; var mid=point+new Vector3(Mathf.Cos(a)*.6f,2.7f*Mathf.Sin(Mathf.Clamp01(age/.6f)*Mathf.PI),Mathf.Sin(a)*.6f);
                Electrical(Channel(point,mid,411+i*63,age,8,false),9,.025f,fade*power,true);
            }
            // Fan disc of 24 triangles written straight through Vertex. The centre's UV 0.5
            // samples the bright middle of the texture, and the rim has zero alpha, giving a
            // radial glow.
            for (int i=0;i<24;i++)
            {
                float a0=i/24f*Mathf.PI*2, a1=(i+1)/24f*Mathf.PI*2;
                Vertex(point+Vector3.up*.08f,new Vector2(.5f,.5f),new Color(.65f,.86f,1,fade*(reduced?.04f:.2f)));
                Vertex(point+new Vector3(Mathf.Cos(a0)*r,.08f,Mathf.Sin(a0)*r),Vector2.zero,new Color(.1f,.3f,1,0));
                Vertex(point+new Vector3(Mathf.Cos(a1)*r,.08f,Mathf.Sin(a1)*r),Vector2.zero,new Color(.1f,.3f,1,0));
            }
            Ring(point+Vector3.up*.06f,1.05f*release,fade*.8f,false,0);
            Illuminate(point,fade*(reduced?1.2f:5));
        }
        private void Ascension(bool reduced)
        {
            // Drawn only between AscendAt and DepartureAt of the ending timeline.
            float age=_agent.YieldAge; if(age<_agent.AscendAt || age>_agent.DepartureAt) return;
            // local runs over 9 s. fade stays 1 until local ≈0.67 (6 s) and reaches 0 at 9 s.
            float local=(age-_agent.AscendAt)/9, fade=Mathf.Clamp01((1-local)*3), lift=OdinEndingRules.Lift(age,_agent.AscendAt);
            var center=_agent.TrialOrigin+Vector3.up*(lift+1);
            for(int i=0;i<5;i++)
            {
                var p=_paths[_path++ % _paths.Length];
                for(int j=0;j<=32;j++)
                {
                    // Five helices rise 8 units from one unit below the centre, narrowing from
                    // radius 1.3 to 0.2 and twisting over time.
                    float t=j/32f,a=t*5+age*1.3f+i*Mathf.PI*.4f,r=(1-t)*1.1f+.2f;
                    p[j]=center+new Vector3(Mathf.Cos(a)*r,t*8-1,Mathf.Sin(a)*r);
                }
                Ribbon(p,33,.16f,new Color(.4f,.65f,1,fade*(reduced?.035f:.09f)),true);
                Ribbon(p,33,.025f,new Color(1,.86f,.5f,fade*.55f),true);
            }
            Ring(_agent.TrialOrigin+Vector3.up*.07f,.8f+local*.4f,fade*.4f,false,0);
            Illuminate(center,reduced?.5f:1.5f);
        }
        private void StormSentence(float age,Vector3 aim,float power,bool reduced)
        {
            // Before 1.94 s a charge telegraph ramps in from 0.4 s over 1.35 s. Once past half,
            // four rotating arcs hang 9 units above the aim. This branch always returns.
            if(age<1.94f){float a=Mathf.Clamp01((age-0.4f)/1.35f);Ring(aim,1.35f,a,false,0);if(a>.5f){var p=aim+Vector3.up*9;for(int i=0;i<4;i++){float x=i*Mathf.PI*.5f+age*.6f;var t=p+new Vector3(Mathf.Cos(x)*2.5f,-1.2f,Mathf.Sin(x)*2.5f);Electrical(Channel(p,t,631+i*31,age,8,false),9,.009f,a*.5f*power,true);}Illuminate(aim,a*(reduced?.45f:1));}return;}
            long time=_agent.Data.GetLong("mellarel.beyond.odin.impactTime0",0); if(time==0)return;
            float d=(float)(OdinAgent.Now-OdinAgent.Seconds(time)); if(d<0||d>1.15f)return;
            // Quick decay plus a second flash peaking 0.12 s after impact. At d=0.12: exp(-1.44) ≈
            // 0.24, plus 0.45, gives ≈0.69.
            var c=_agent.Point("impact0"); float fade=Mathf.Exp(-d*12)+.45f*Mathf.Exp(-Mathf.Abs(d-.12f)*35);
            // Three bolts fall from 25 units up, the second and third joining after 0.06 s and
            // 0.11 s, for 0.4 s.
            if(d<.4f){var summit=c+Vector3.up*25;Bolt(summit,c,31,age,fade*power,.032f);if(d>.06f)Bolt(summit+new Vector3(1.4f,0,-.8f),c,937,age,fade*power*.5f,.016f);if(d>.11f)Bolt(summit+new Vector3(-1.1f,-3,.9f),c,571,age,fade*power*.3f,.012f);}
            float radius=OdinCombatRules.Radius(1.35f),prog=Mathf.Clamp01(d/.28f),scale=Mathf.Exp(-d*4);
            for(int i=0;i<12;i++){float a=i/12f*Mathf.PI*2;var t=c+new Vector3(Mathf.Cos(a)*radius*prog,.06f,Mathf.Sin(a)*radius*prog);Electrical(Channel(c+Vector3.up*.05f,t,371+i*43,age,8,false),9,.012f,scale*power,true);}
            // The disc front leads the arcs by 0.25 but never exceeds the sentence radius.
            float front=Mathf.Min(radius,radius*prog+.25f); for(int i=0;i<24;i++){float a0=i/24f*Mathf.PI*2,a1=(i+1)/24f*Mathf.PI*2;Vertex(c+Vector3.up*.07f,new Vector2(.5f,.5f),new Color(.6f,.85f,1,fade*(reduced?.045f:.22f))); Vertex(c+new Vector3(Mathf.Cos(a0)*front,.07f,Mathf.Sin(a0)*front),Vector2.zero,new Color(.12f,.35f,1,0));Vertex(c+new Vector3(Mathf.Cos(a1)*front,.07f,Mathf.Sin(a1)*front),Vector2.zero,new Color(.12f,.35f,1,0));}Ring(c+Vector3.up*.08f,1.35f*Mathf.Clamp01(d/.45f),scale*.65f,false,d*.04f);
            Illuminate(c,fade*(reduced?1.5f:7));
            // _sentenceShake makes shake and particles fire once per impact time, and only within
            // 0.2 s of it.
            if(time!=_sentenceShake){_sentenceShake=time;if(d<.2f){if(GameCamera.instance!=null)GameCamera.instance.AddShake(c,35,reduced?.35f:1.05f,false);_sparks.transform.position=c;_sparks.Emit(40);_smoke.transform.position=c;_smoke.Emit(12);}}
        }
        /// <summary>
        /// Preallocated capacities avoid regrowing the lists during rebuilds.
        /// </summary>
        private readonly List<Vector3> _vertices = new List<Vector3>(24000);
        private readonly List<Vector2> _uv = new List<Vector2>(24000);
        private readonly List<Color> _colors = new List<Color>(24000);
        private readonly List<int> _triangles = new List<int>(36000);
        /// <summary>
        /// Scratch paths handed out round-robin by _path, which restarts at 0 on each rebuild.
        /// </summary>
        private readonly Vector3[][] _paths = new Vector3[96][];
        private readonly long[] _contacts=new long[5];
        private readonly Transform[] _feathers=new Transform[24];
        private OdinAgent _agent; private Mesh _mesh; private MeshRenderer _renderer; private int _path;
        /// <summary>
        /// Overall scale applied to ribbon widths, ring radii, particles and feathers.
        /// </summary>
        private const float Size=3f;
        private Matrix4x4 _inverse; private Vector3 _eye; private double _next;
        private static readonly float[] RavenReleases=new float[] { 1.72f, 1.82f, 2.35f, 2.45f, 2.55f };
        private static readonly float[] ValkyrieReleases=new float[] { 1.8f, 2.6f };
        private Light _light; private ParticleSystem _sparks,_smoke; private double _dustNext,_unbindingNext; private long _sentenceShake;
    }
}
