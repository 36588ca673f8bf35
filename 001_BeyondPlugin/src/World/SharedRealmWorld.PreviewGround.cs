/*
 * Builds the realm's procedural scenery: cave floors, rooms and arched passages made from quads
 * with CanyonLayout.Builder, basin water copied from the native zone water volume, lantern lights,
 * and the showcase landscape preview. BuildShowcasePreview and BuildDistrict hand back small
 * actions for a caller to run one at a time, and their order matters: ground materials are made
 * before the terrain tiles that use them, and the grass types are chosen before any grass patch is
 * scattered. Meshes, materials and textures created along the way are recorded in shared lists.
 * Dispose cancels basin work and queues the release of everything in those lists through
 * CleanupSequence.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Beyond.Core;
using BepInEx;
using UnityEngine;
namespace Beyond.Plugin.World
{
    internal sealed partial class SharedRealmWorld : IDisposable
    {
        private void CaveFloor(Vector3 a,Vector3 b,float width)
        {
            // side is the horizontal perpendicular to a→b, scaled by width, so the floor is
            // 2×width across. If a and b coincide or lie one above the other, the cross product is
            // zero and both quads collapse.
            Vector3 side=Vector3.Cross(Vector3.up,b-a).normalized*width; var m=new CanyonLayout.Builder();
            // The second quad sits 2 units lower with its corners in the opposite order, so it
            // faces the other way and gives the floor an underside.
            m.Quad(a-side,a+side,b+side,b-side,true); m.Quad(a-side-Vector3.up*2f,b-side-Vector3.up*2f,b+side-Vector3.up*2f,a+side-Vector3.up*2f,true); ObjectMesh("open chamber approach",m.Build("cave approach"),_cave!,true);
        }
        private void CaveRoom(Vector3 center,Vector2 size,Vector2 grade)
        {
            // Maps local x,z plus a height offset h onto a plane tilted by grade. For example,
            // grade (0.1, 0) at x=10 lifts the point by 1.
            Vector3 P(float x,float z,float h)=>center+new Vector3(x,x*grade.x+z*grade.y+h,z);
            // Three quads follow the same slope: the floor at 0, an underside 2 below with
            // reversed winding, and a roof 12 above.
            var m=new CanyonLayout.Builder(); float hx=size.x/2f,hz=size.y/2f; m.Quad(P(-hx,-hz,0),P(-hx,hz,0),P(hx,hz,0),P(hx,-hz,0),true); m.Quad(P(-hx,-hz,-2),P(hx,-hz,-2),P(hx,hz,-2),P(-hx,hz,-2),true); m.Quad(P(-hx,-hz,12),P(-hx,hz,12),P(hx,hz,12),P(hx,-hz,12),true);
            ObjectMesh("side chamber floor and roof",m.Build("cave side chamber"),_cave!,true);
            // Buttresses go at the fixed offsets (±18, ±18), 5 above the slope, whatever size is.
            for(int sx=-1;sx<=1;sx+=2)for(int sz=-1;sz<=1;sz+=2)Block("chamber corner buttress",P(sx*18,sz*18,5),new Vector3(10,14,10),_cave!,null);
            // The lantern hangs 9 above center on the level, not on the slope. Its position is
            // local to _root.
            Lantern(_root.transform,center+Vector3.up*9f);
        }
        private void CaveTube(Vector3 a,Vector3 b,float width,float height)
        {
            // normal is horizontal and perpendicular to the passage, with length width, so it
            // spans one half of the tube's breadth.
            Vector3 direction=b-a,normal=Vector3.Cross(Vector3.up,direction).normalized*width; var m=new CanyonLayout.Builder();
            m.Quad(a-normal,b-normal,b+normal,a+normal,false); m.Quad(a-normal-Vector3.up*2f,a+normal-Vector3.up*2f,b+normal-Vector3.up*2f,b-normal-Vector3.up*2f,false);
            const int segments=10;
            // Sweeps a half-ellipse over 10 steps from angle 0 to π. At t=0 the wall starts at
            // +normal on floor level. At π/2 it reaches height straight above the centreline. At π
            // it ends at -normal.
            for(int i=0;i<segments;i++){float t0=i*Mathf.PI/segments,t1=(i+1)*Mathf.PI/segments;Vector3 top0=normal*Mathf.Cos(t0)+Vector3.up*Mathf.Sin(t0)*height,top1=normal*Mathf.Cos(t1)+Vector3.up*Mathf.Sin(t1)*height;m.Quad(a+top0,b+top0,b+top1,a+top1,true);}
            ObjectMesh("opaque cave passage",m.Build("Shared realm cave passage"),_cave!,true);
        }
        private void BuildLake(){BuildWaterBody(new Vector3(65f,-25f,-80f),new Vector2(240f,210f));}
        private void BuildFalls()
        {
            WaterVolume source=ZoneSystem.instance.m_zonePrefab.GetComponentInChildren<WaterVolume>(true);
            // When no native water material exists this returns quietly, while BuildWaterBody
            // throws in the same case.
            if(source?.m_waterSurface?.sharedMaterial==null)return;
            var curtain=new CanyonLayout.Builder();
            // The curtain is 18 wide and drops from y 14 to -10 while sloping 5 units toward -z.
            curtain.Quad(new Vector3(286f,14f,-207f),new Vector3(304f,14f,-207f),new Vector3(304f,-10f,-212f),new Vector3(286f,-10f,-212f),true);
            ObjectMesh("cosmetic plunge curtain",curtain.Build("local waterfall"),source.m_waterSurface!.sharedMaterial!,false);
        }
        private void Lantern(Transform parent,Vector3 position)
        {
            GameObject lightObject=new GameObject("Beyond sheltered lantern light"); lightObject.transform.SetParent(parent,false); lightObject.transform.localPosition=position;
            // Warm point light with a 22-unit range and no shadows. position is local to parent.
            Light light=lightObject.AddComponent<Light>(); light.type=LightType.Point; light.color=new Color(1f,.72f,.38f); light.range=22f; light.intensity=1.8f; light.shadows=LightShadows.None;
        }
        private void BuildWaterBody(Vector3 location,Vector2 size)
        {
            WaterVolume source=ZoneSystem.instance.m_zonePrefab.GetComponentInChildren<WaterVolume>(true);
            if(source==null||source.m_waterSurface?.sharedMaterial==null)throw new InvalidOperationException("Shared realm requires native water material.");
            var root=new GameObject("Beyond local basin water");
            // The root stays inactive while its components are added and configured. It is
            // switched on only at the end, so the WaterVolume's Awake and OnEnable see the
            // finished settings.
            root.SetActive(false); root.transform.SetParent(_root.transform,false); root.transform.localPosition=location; root.layer=source.gameObject.layer;
            _waters.Add(root);
            // The trigger covers the full surface area and is 60 deep. Its centre is 30 down, so
            // it runs from the surface at local y 0 down to -60.
            var trigger=root.AddComponent<BoxCollider>(); trigger.isTrigger=true; trigger.size=new Vector3(size.x,60f,size.y); trigger.center=Vector3.down*30f;
            var builder=new CanyonLayout.Builder(); builder.Quad(new Vector3(-size.x/2,0,-size.y/2),new Vector3(-size.x/2,0,size.y/2),new Vector3(size.x/2,0,size.y/2),new Vector3(size.x/2,0,-size.y/2),false);
            var mesh=builder.Build("local lake surface"); _meshes.Add(mesh);
            var surface=new GameObject("Beyond basin water surface"); surface.transform.SetParent(root.transform,false); surface.AddComponent<MeshFilter>().sharedMesh=mesh;
            // renderer.material makes a per-renderer copy of the native material. That copy is
            // recorded for release, and only the copy loses its refraction.
            var renderer=surface.AddComponent<MeshRenderer>(); renderer.sharedMaterial=source.m_waterSurface!.sharedMaterial!; var material=renderer.material; _materials.Add(material);
            if(material.HasProperty("_RefractionScale")) material.SetFloat("_RefractionScale",0);
            var water=root.AddComponent<WaterVolume>(); water.m_waterSurface=renderer; water.m_heightmap=null; water.m_forceDepth=.3f; water.m_surfaceOffset=0; water.m_useGlobalWind=false;
            root.SetActive(true);
        }
        private static Vector3 V(RealmPoint p)=>new Vector3(p.X,p.Y,p.Z);
        public void Dispose()
        {
            // Repeated calls do nothing after the first.
            if(_disposed)return;_disposed=true;
            _basinCancellation?.Cancel();
            _basinCancellation?.Dispose();
            _revision2BasinCancellation?.Cancel();
            _revision2BasinCancellation?.Dispose();
            _revision3BasinCancellation?.Cancel();
            _revision3BasinCancellation?.Dispose();
            _revision4BasinCancellation?.Cancel();
            _revision4BasinCancellation?.Dispose();
            _revision5BasinCancellation?.Cancel();
            _revision5BasinCancellation?.Dispose();
            _support.Dispose(); foreach(PreparationWork work in _districts.Values)work.Dispose(); _districts.Clear();
            // Unity teardown runs as an ordered list: hide the root first, then release materials,
            // meshes and textures, then destroy the root.
            List<Action> steps=new List<Action>{()=>{if(_root!=null)_root.SetActive(false);}};
            // Each step captures its own element, so the lists can be cleared below before
            // CleanupSequence runs the steps.
            foreach(Material material in _materials.ToArray())steps.Add(()=>_scenery.ReleaseGroundMaterial(material));
            foreach(Mesh mesh in _meshes.ToArray())steps.Add(()=>UnityEngine.Object.Destroy(mesh));
            foreach(Texture2D texture in _textures.ToArray())steps.Add(()=>UnityEngine.Object.Destroy(texture));
            _basinPaintPixels=Array.Empty<byte[]>();
            steps.Add(()=>UnityEngine.Object.Destroy(_root));
            // The scenery helper is disposed here only in preview mode.
            if(Preview)steps.Add(_scenery.Dispose);
            foreach(NativeLocationAssembly assembly in _showcaseLocations.ToArray())steps.Add(assembly.Dispose);
            _showcaseLocations.Clear();
            _materials.Clear();_meshes.Clear();_textures.Clear();_waters.Clear();CleanupSequence.Run(steps.ToArray());
        }
        /// <summary>
        /// These three wrap LandscapePreviewLayout with the preview half extents. Their coordinates
        /// are relative to LegacyPreviewOrigin.
        /// </summary>
        private float PreviewHeight(float x,float z)=>LandscapePreviewLayout.Height(x,z,_previewHalfX,_previewHalfZ);
        private float PreviewCollisionHeight(float x,float z)=>LandscapePreviewLayout.CollisionHeight(x,z,_previewHalfX,_previewHalfZ);
        private float PreviewFoundationDistance(float x,float z)=>LandscapePreviewLayout.FoundationDistance(x,z,_previewHalfX,_previewHalfZ);
        private IEnumerable<Action> BuildShowcasePreview()
        {
            yield return()=>{_previewForest=_scenery.ForestGroundMaterial(false);_materials.Add(_previewForest);};
            yield return()=>{_previewPath=_scenery.ForestGroundMaterial(true);_materials.Add(_previewPath);_plantLights=_root.AddComponent<PreviewPlantLights>();};
            // Slots 0 and 1 hold the plain and path materials for section 0.
            yield return()=>{_showcaseMaterials[0]=_previewForest;_showcaseMaterials[1]=_previewPath;};
            // Slots are section×2+variant, so section 3's path material goes to slot 7, and slots
            // 2 to 11 get filled. The copies section0 and variant0 exist because the lambdas run
            // later and would otherwise share the loop variables.
            for(int section=1;section<6;section++)for(int variant=0;variant<2;variant++){int section0=section,variant0=variant;yield return()=>{var material=_scenery.ShowcaseGroundMaterial(section0,variant0==1);_showcaseMaterials[section0*2+variant0]=material;_materials.Add(material);};}
            foreach(Action step in BuildShowcaseLocations())yield return step;
            // Queues 384 tiles of 16 m, 8 across and 48 along, covering x -64..64 and z -64..704.
            for(int x=-64;x<64;x+=16)for(int z=-64;z<704;z+=16){int x0=x,z0=z;yield return()=>PreviewGround(x0,z0);}
            yield return()=>BuildWaterBody(new Vector3(52f,-1.1f,-30f),new Vector2(23f,65f));
            yield return()=>BuildWaterBody(new Vector3(0f,1.7f,128f),new Vector2(126f,100f));
            // Places the exit portal on the path 5 units before the arrival point. Local z is
            // converted back to world space through LegacyPreviewOrigin, and the height comes from
            // the collision surface.
            yield return()=>{float localZ=(Arrival.z-LegacyPreviewOrigin.z)-5f;_travel.BuildRealmPortal(_root.transform,LegacyPreviewOrigin+new Vector3(LandscapePreviewLayout.PathX(localZ),PreviewCollisionHeight(LandscapePreviewLayout.PathX(localZ),localZ),localZ),InteractionKind.RealmExit);};
            foreach(Action step in PreviewVegetation())yield return step;
            foreach(Action step in ShowcaseScenery())yield return step;
            // Must run before the grass patches, which depend on _previewGrass and _clutter.
            yield return PreparePreviewClutter;
            // 256 grass patches of 8 m. They cover only the first 128 m in z.
            for(int x=-64;x<64;x+=8)for(int z=-64;z<64;z+=8){int x0=x,z0=z;yield return()=>PreviewGrassPatch(x0,z0);}
            foreach(Action step in ShowcaseGroundCover())yield return step;
            yield return()=>
            {
                Physics.SyncTransforms();
                string location=_previewLocation?.Signature ?? "native-court-v1";
                // Falls back to "native-court-v1" when no preview location was placed. The counts
                // are appended so that different scatter results produce different signatures.
                string native=location + ":" + _previewContent + ":" + _showcaseEvidence;string signature=native+":"+_previewTrees+":"+_previewShrubs+":"+_previewRocks+":"+_previewDeadwood+":"+_previewPlants+":"+_clutter!.Instances;
                // SHA-256 of the UTF-8 text, written as uppercase hex with the dashes removed and
                // the prefix "showcase3:" added.
                using var shaSigner=System.Security.Cryptography.SHA256.Create();Signature="showcase3:"+BitConverter.ToString(shaSigner.ComputeHash(System.Text.Encoding.UTF8.GetBytes(signature))).Replace("-","");
                BeyondPlugin.Instance?.LoggerForWorld("Landscape preview ready: "+(_previewLocation?.LocationId??"native-piece court")+", trees="+_previewTrees+", understorey="+_previewShrubs+", rocks="+_previewRocks+", deadwood="+_previewDeadwood+", luminous plants="+_previewPlants+", grass instances="+_clutter.Instances+". Native visual/memory acceptance pending.");
            };
        }
        private void PreviewGround(int x, int z)
        {
            // A 16 m tile at 1 m spacing has a 17×17 grid of 289 vertices.
            const int span=16, resolution=1; var vertices=new Vector3[(span+1)*(span+1)]; var normals=new Vector3[vertices.Length]; var uv=new Vector2[vertices.Length]; var colors=new Color32[vertices.Length];
            // Twelve buckets, one for each section (0 to 5) with and without path, matching the 12
            // showcase material slots.
            var buckets=new List<int>[12]; for(int i=0;i<buckets.Length;i++) buckets[i]=new List<int>();
            for(int gz=0; gz<=span; gz+=resolution) for(int gx=0; gx<=span; gx+=resolution)
            {
                // Index is gz×17+gx. Heights use the visual height function, not the collision
                // height.
                int current=gz/resolution*(span/resolution+1)+gx/resolution; float vx=x+gx, vz=z+gz; vertices[current]=new Vector3(vx,PreviewHeight(vx,vz),vz); normals[current]=PreviewNormal(vx,vz); uv[current]=new Vector2(vx,vz)*.32f; colors[current]=Color.white;
                // Only vertices that have a neighbour cell to the right and beyond start a cell,
                // so the last row and column add no triangles.
                if(gx+resolution<=span && gz+resolution<=span)
                {
                    // The cell centre decides its section, and whether it counts as path: within
                    // 1.65 of the route or within 0.3 of a foundation.
                    int cx=x+gx,cz=z+gz; int section=LandscapePreviewLayout.SurfaceSection(cx+.5f,cz+.5f); bool path=LandscapePreviewLayout.RouteDistance(cx+.5f,cz+.5f)<1.65f||PreviewFoundationDistance(cx+.5f,cz+.5f)<.3f;
                    // Two triangles per cell. The cell at (0,0) gives 0,17,1 and 1,17,18.
                    buckets[section*2+(path?1:0)].AddRange(new[]{current,current+span+1,current+1,current+1,current+span+1,current+span+2});
                }
            }
            // Each bucket becomes the submesh with the same index and is drawn with
            // _showcaseMaterials at that index.
            var mesh=new Mesh{name="Beyond showcase1m opaque terrain",vertices=vertices,normals=normals,uv=uv,colors32=colors,subMeshCount=12}; for(int i=0;i<buckets.Length;i++)mesh.SetTriangles(buckets[i],i); mesh.RecalculateBounds();mesh.RecalculateTangents(); ObjectMesh("preview ground "+x+" "+z,mesh,_previewForest!,true,null,_showcaseMaterials);
        }
        /// <summary>
        /// Central difference over 1 m. Flat ground gives straight up, and a rise of 0.2 per metre
        /// in x gives (-0.2, 1, 0) normalised.
        /// </summary>
        private Vector3 PreviewNormal(float x,float z)=>new Vector3(PreviewHeight(x-.5f,z)-PreviewHeight(x+.5f,z),1,PreviewHeight(x,z-.5f)-PreviewHeight(x,z+.5f)).normalized;
        private bool PreviewReserved(float x, float z, float margin=0f)
        {
            if(z>64)
            {
                int section=LandscapePreviewLayout.Section(z);
                // Reads as (1 to 2) or 4: landmarks only in those sections reserve space.
                if((section is >=1 and <=2 or 4)&&LandscapePreviewLayout.LandmarkDistance(section,x,z)<margin)return true;
                return LandscapePreviewLayout.RouteDistance(x,z)<(2.4f+margin);
            }
            // Near the start, foundations, the path and a 7-unit strip past z -43 around the
            // path's line at z -48 are kept clear. A negative margin shrinks every zone.
            if(PreviewFoundationDistance(x,z)<margin)return true;
            if(LandscapePreviewLayout.PathDistance(x,z)<1.9f+margin)return true;
            return z<-43f&&Math.Abs(x-LandscapePreviewLayout.PathX(-48))<7+margin;
        }
        /// <summary>
        /// The unclamped value ranges from 0.10 to 1.00, so the clamp only guards against rounding.
        /// </summary>
        private static float PreviewDensity(float x,float z)=>Mathf.Clamp01(.55f+Mathf.Sin(x*0.064f+z*0.031f)*.27f+Mathf.Cos(z*0.11f-x*0.024f)*.18f);
        private void PreviewNatural(string prefab,float x,float z,float length,float yaw,bool fallen,float burial,bool luminous=false)
        {
            // x and z are local to the preview. The ground callback receives world coordinates and
            // converts them back before sampling.
            _scenery.PlaceLandscape(_root.transform,prefab,LegacyPreviewOrigin+new Vector3(x,0,z),length,yaw,fallen?PreviewNormal(x,z):Vector3.up,fallen,burial,(xx,zz)=>LegacyPreviewOrigin.y+PreviewCollisionHeight(xx-LegacyPreviewOrigin.x,zz-LegacyPreviewOrigin.z),luminous,LandscapePreviewLayout.Section(z)==4);
        }
        private void PreviewPlace(string prefab,float x,float z,Vector3 size,float yaw,bool uniform,float burial)
        {
            // reach is min(1.2, 0.07×height) for uniform objects, so a 10-high object gives 0.7.
            // Otherwise it is 0.4×width.
            float reach=uniform?System.Math.Min(1.2f,size.y*.07f):size.x*.4f;float height=PreviewCollisionHeight(x,z);
            // Takes the lowest of nine ground samples so that no edge of the object floats above a
            // dip.
            for(int i=0;i<8;i++){float angle=i*Mathf.PI/4;height=System.Math.Min(height,PreviewCollisionHeight(x+Mathf.Cos(angle)*reach,z+Mathf.Sin(angle)*reach));}
            _scenery.Place(_root.transform,prefab,LegacyPreviewOrigin+new Vector3(x,height-burial,z),size,yaw,uniform);
        }
        private void PreparePreviewClutter()
        {
            _clutter=_root.AddComponent<PreviewClutter>();
            foreach(ClutterSystem.Clutter source in ClutterSystem.instance.m_clutter)
            {
                // Keeps only enabled, instanced Black Forest clutter that has a prefab.
                if(!source.m_enabled||!source.m_instanced||(source.m_biome&Heightmap.Biome.BlackForest)==0||source.m_prefab==null)continue;
                InstanceRenderer renderer=source.m_prefab.GetComponent<InstanceRenderer>();if(renderer?.m_mesh==null||renderer.m_material==null)continue;
                // The shader support check is skipped on the Null graphics device, where every
                // shader would fail it.
                if(SystemInfo.graphicsDeviceType!=UnityEngine.Rendering.GraphicsDeviceType.Null&&!renderer.m_material.shader.isSupported)continue;
                // Stops after three types.
                _previewGrass.Add(source);if(_previewGrass.Count==3)break;
            }
            if(_previewGrass.Count==0)throw new InvalidOperationException("Native Black Forest instanced ground cover is unavailable.");
        }
        private void PreviewGrassPatch(int x,int z)
        {
            // The seed is fixed per patch, so patch (8,16) always uses 38671+1096+5072 = 44839 and
            // scatters the same way.
            var random=new System.Random(38671+x*137+z*317);var populations=new List<Matrix4x4>[_previewGrass.Count];for(int i=0;i<populations.Length;i++)populations[i]=new List<Matrix4x4>(100);
            // Density turns into 140 to 230 attempts.
            int attempts=130+Mathf.RoundToInt(100*PreviewDensity(x+4,z+4));
            for(int i=0;i<attempts;i++)
            {
                // Margin -0.2 lets grass creep slightly into reserved zones.
                float fx=x+(float)random.NextDouble()*8,fz=z+(float)random.NextDouble()*8;if(PreviewReserved(fx,fz,-.2f))continue;
                float height=PreviewCollisionHeight(fx,fz);if(height<-.5f)continue;
                // up.y below 0.75, about 41° of slope, is rejected. Types are assigned in turn by
                // the attempt index.
                Vector3 up=PreviewNormal(fx,fz);if(up.y<.75f)continue;int selected=i%_previewGrass.Count;var source=_previewGrass[selected];InstanceRenderer renderer=source.m_prefab.GetComponent<InstanceRenderer>();
                float scale=Mathf.Lerp(source.m_scaleMin,source.m_scaleMax,(float)random.NextDouble());var rotation=Quaternion.FromToRotation(Vector3.up,up)*Quaternion.Euler(0,(float)random.NextDouble()*360,0);
                // Tilted to the ground normal with a random yaw, and sunk 0.025 so the base
                // doesn't show.
                populations[selected].Add(Matrix4x4.TRS(LegacyPreviewOrigin+new Vector3(fx,height-.025f,fz),rotation,renderer.m_scale*scale));
            }
            // One instancing copy per native material is cached and reused across every patch,
            // with fade distances set where supported.
            for(int i=0;i<populations.Length;i++){var source=_previewGrass[i];InstanceRenderer renderer=source.m_prefab.GetComponent<InstanceRenderer>();if(!_grassMaterials.TryGetValue(renderer.m_material,out Material material))
            {
                material=new Material(renderer.m_material){name="Beyond preview native ground cover",enableInstancing=true};
                if(material.HasProperty("_FadeDistanceMin"))material.SetFloat("_FadeDistanceMin",40f);
                if(material.HasProperty("_FadeDistanceMax"))material.SetFloat("_FadeDistanceMax",65f);
                _grassMaterials.Add(renderer.m_material,material);_materials.Add(material);
            }
            // Each type's batch is added with the patch centre as its reference point.
            _clutter!.Add(renderer.m_mesh,material,0,populations[i],LegacyPreviewOrigin+new Vector3(x+4,PreviewHeight(x+4,z+4),z+4));}
        }
        private IEnumerable<Action> BuildDistrict(int id)
        {
            RealmPoint center=SharedRealmLayout.Districts[id].Center;Vector3 origin=V(center);
            var parent=new GameObject("Beyond authored district "+id);parent.transform.SetParent(_root.transform,false);
            // Plans the district description, then yields each queued step in turn. Physics is
            // synced after all of them have run.
            Queue<Action> work=_scenery.Plan(()=>DescribeDistrict(parent.transform,id,origin));while(work.Count>0)yield return work.Dequeue();
            yield return()=>Physics.SyncTransforms();
        }
    }
}
