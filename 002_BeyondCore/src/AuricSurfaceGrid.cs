/*
 * Builds a 321×449 height grid over integer points x −544..−224, z −224..224. Enclave heights fade
 * toward the basin's heights across an 18-unit eastern seam, and the west, north and south edges
 * follow 8-unit samples. PrepareHouseAccess then marks walkable cells and searches breadth-first
 * from cells near the route. It traces a path from both doorway ends of every shelter back to the
 * route, then spreads a chamfer distance field out from those paths. Height reads the grid by
 * triangle interpolation and falls back to the basin east of −224. VisualHeight and HorizonHeight
 * fade toward the basin's visual height outside the grid.
 */
namespace Beyond.Core;
using System;
/// <summary>Immutable exact terrain for the elevated enclave; mixes its dedicated shape with the battlefield below while preserving authored features and a walkable path to every shelter.</summary>
public sealed class AuricSurfaceGrid{
 /// <summary>
 /// Width and Depth count the inclusive points. A point's index is (z−MinZ)*Width + x−MinX.
 /// </summary>
 public const int MinX=-544,MaxX=-224,MinZ=-224,MaxZ=224,Width=321,Depth=449;
 /// <summary>
 /// _access holds the approximate distance to the nearest house-path cell, and _housePaths holds
 /// one traced path per doorway end.
 /// </summary>
 readonly BasinSurfaceGrid _basin;readonly float[] _heights=new float[Width*Depth];readonly float[] _access=new float[Width*Depth];readonly System.Collections.Generic.List<RealmPoint[]> _housePaths=[];
 public System.Collections.Generic.IReadOnlyList<RealmPoint[]> HousePaths=>_housePaths;
 AuricSurfaceGrid(BasinSurfaceGrid basin){_basin=basin;}
 public static AuricSurfaceGrid Build(BasinSurfaceGrid basin,System.Threading.CancellationToken cancellation=default){var grid=new AuricSurfaceGrid(basin);
   // Within 18 units of the east edge, the basin/enclave difference at x=−224 is added with
   // smoothstep weight 1−seam. At x=−233, seam is 0.5 and half the difference is added.
   for(int z=-224;z<=224;z++){cancellation.ThrowIfCancellationRequested();for(int x=-544;x<=-224;x++){float value=AuricEnclaveLayout.Height(x,z);if(x>-242){float seam=(-224f-x)/18f;seam=seam*seam*(3-2*seam);value+=(basin.Height(-224,z)-AuricEnclaveLayout.Height(-224,z))*(1-seam);}
     // Math.Floor keeps negative z correct: z=−3 gives lowZ=−8 and t=5/8.
     if(x==-544){int lowZ=(int)Math.Floor(z/8f)*8;value=Lerp(AuricEnclaveLayout.Height(x,lowZ),AuricEnclaveLayout.Height(x,lowZ+8),(z-lowZ)/8f);}
     // Runs after the west-edge rule, so the two corner points on the west edge take this value.
     if(z is -224 or 224){int lowX=(int)Math.Floor(x/8f)*8;value=Lerp(AuricEnclaveLayout.Height(lowX,z),AuricEnclaveLayout.Height(lowX+8,z),(x-lowX)/8f);}
     // The shared east column is copied from the basin so both surfaces meet with no step.
     if(x==-224)value=basin.Height(x,z);grid._heights[(z-MinZ)*Width+x-MinX]=value;}}
   grid.PrepareHouseAccess(cancellation);return grid;}
 /// <summary>
 /// next stores each cell's breadth-first parent, with −1 meaning unreached. Distances start at
 /// 10000 so any cell on a path overrides them.
 /// </summary>
 void PrepareHouseAccess(System.Threading.CancellationToken cancellation){var walk=new bool[Width*Depth];var next=new int[walk.Length];Array.Fill(next,-1);Array.Fill(_access,10000);
  // Only cells two or more inside the border are tested. Cells outside the enclave, inside a
  // shelter footprint (except the strip within 1 unit of its centre x) or within 3 units of
  // gardens 4–6 are blocked. A cell is walkable when the squared gradient of both its triangles
  // stays at or below 0.35².
  for(int z=-222;z<222;z++){cancellation.ThrowIfCancellationRequested();for(int x=-542;x<-226;x++){int i=(z-MinZ)*Width+x-MinX;float height=Height(x+.5f,z+.5f);if(!AuricEnclaveLayout.Contains(x+.5f,height,z+.5f))continue;bool structure=false;foreach((float sx,float sz,float hx) in AuricEnclaveLayout.Shelters)if(Math.Abs(x+.5f-sx)<hx+.6f&&Math.Abs(z+.5f-sz)<hx*.72f+.7f&&Math.Abs(x+.5f-sx)>1)structure=true;for(int g=4;g<=6;g++){var centre=AuricEnclaveLayout.Gardens[g];float dx=x+.5f-centre.Item1,dz=z+.5f-centre.Item2;if(dx*dx+dz*dz<9)structure=true;}if(structure)continue;float a=Height(x,z),b=Height(x+1,z),c=Height(x,z+1),d=Height(x+1,z+1);float leftSlump=(b-a)*(b-a)+(c-a)*(c-a),rightSlump=(d-c)*(d-c)+(d-b)*(d-b);walk[i]=Math.Max(leftSlump,rightSlump)<=.35f*.35f;}}
  var queue=new System.Collections.Generic.Queue<int>();
  // Seeds are walkable cells within 2 units of the route. Each seed points to itself, which marks
  // the end of a path.
  for(int z=-222;z<222;z++)for(int x=-542;x<-226;x++){int i=(z-MinZ)*Width+x-MinX;float along;if(walk[i]&&AuricEnclaveLayout.RouteDistance(x+.5f,z+.5f,out along)<2){next[i]=i;queue.Enqueue(i);}}
  // Four-neighbour flood, so each reached cell's next leads one step closer to a seed.
  // Cancellation is polled every 1024 dequeues.
  while(queue.Count>0){int i=queue.Dequeue();if((i&1023)==0)cancellation.ThrowIfCancellationRequested();foreach(int n in new[]{i-1,i+1,i-Width,i+Width})if(n>=0&&n<walk.Length&&walk[n]&&next[n]<0){next[n]=i;queue.Enqueue(n);}}
  // Doorways lie at the shelter's centre x, hx*0.72+1.5 beyond either z side. Each chain runs from
  // the doorway to a seed, sets distance 0 on every cell it covers, and is capped at walk.Length
  // steps. A doorway the flood never reached throws.
  foreach((float sx,float sz,float hx) in AuricEnclaveLayout.Shelters){for(int sign=-1;sign<=1;sign+=2){int x=(int)Math.Floor(sx),z=(int)Math.Floor(sz+sign*(hx*.72f+1.5f));int start=(z-MinZ)*Width+x-MinX;if(next[start]<0)throw new InvalidOperationException("House doorway lacks a walkable terrain connection: "+sx+","+sz+" end="+sign);var chain=new System.Collections.Generic.List<RealmPoint>();bool built=false;for(int limit=0;limit<=walk.Length&&!built;limit++){int cx=start%Width+MinX,cz=start/Width+-224;chain.Add(new RealmPoint(cx+.5f,Height(cx+.5f,cz+.5f),cz+.5f));_access[start]=0;if(next[start]==start)built=true;else start=next[start];}if(!built)throw new InvalidOperationException("Cyclic house route.");_housePaths.Add(chain.ToArray());}}
  // Forward chamfer pass: orthogonal neighbours cost 1 and diagonals √2, reading cells already
  // updated above and to the left.
  for(int z=1;z<Depth;z++)for(int x=1;x<Width-1;x++){int i=z*Width+x;_access[i]=Math.Min(_access[i],Math.Min(_access[i-1]+1,Math.Min(_access[i-Width]+1,Math.Min(_access[i-Width-1],_access[i-Width+1])+1.414214f)));}
  cancellation.ThrowIfCancellationRequested();
  // Backward pass in the opposite order. Together the two passes spread path distances in every
  // direction.
  for(int z=Depth-2;z>=0;z--)for(int x=Width-2;x>0;x--){int i=z*Width+x;_access[i]=Math.Min(_access[i],Math.Min(_access[i+1]+1,Math.Min(_access[i+Width]+1,Math.Min(_access[i+Width-1],_access[i+Width+1])+1.414214f)));}}
 /// <summary>
 /// Clamping to MaxX−1 and MaxZ−1 keeps the +1 and +Width neighbours inside the array, and the
 /// result is bilinear.
 /// </summary>
 public float AccessDistance(float x,float z){x=Math.Clamp(x,MinX,MaxX-1);z=Math.Clamp(z,MinZ,MaxZ-1);int gx=(int)Math.Floor(x),gz=(int)Math.Floor(z);int i=(gz-MinZ)*Width+gx-MinX;float fx=x-gx,fz=z-gz;return Lerp(Lerp(_access[i],_access[i+1],fx),Lerp(_access[i+Width],_access[i+Width+1],fx),fz);}
 static float Lerp(float a,float b,float t)=>a+(b-a)*t;
 /// <summary>
 /// Each cell splits along its diagonal. At fx=0.75 and fz=0.5 the sum is over 1, so the far-corner
 /// triangle (bb) is used. This matches the triangle layout of RealmSurfaceMesh.Tile.
 /// </summary>
 public float Height(float x,float z){if(x> -224)return _basin.Height(x,z);x=Math.Clamp(x,MinX,-224f);z=Math.Clamp(z,MinZ,224f);int gx=Math.Min(MaxX-1,(int)Math.Floor(x)),gz=Math.Min(MaxZ-1,(int)Math.Floor(z));float fx=x-gx,fz=z-gz;int i=(gz-MinZ)*Width+gx-MinX;float aa=_heights[i],ba=_heights[i+1],ab=_heights[i+Width],bb=_heights[i+Width+1];return fx+fz<=1?aa+(ba-aa)*fx+(ab-aa)*fz:bb+(ab-bb)*(1-fx)+(ba-bb)*(1-fz);}
 public static bool SupportCell(float x,float z)=>x>=MinX&&x<224&&z>=MinZ&&z<MaxZ;
 /// <summary>
 /// Beyond the box, the exact edge height blends toward the basin's visual height, with full weight
 /// at 112 units out. At 56 units the smoothstep weight is 0.5.
 /// </summary>
 public float VisualHeight(float x,float z){float cx=Math.Clamp(x,MinX,224),cz=Math.Clamp(z,MinZ,MaxZ);float ox=x-cx,oz=z-cz;var exact=Height(cx,cz);float distance=Math.Clamp(MathF.Sqrt(ox*ox+oz*oz)/112f,0,1);distance=distance*distance*(3-2*distance);return Lerp(exact,FracturedBasinLayout.VisualHeight(x,z),distance);}
 /// <summary>
 /// Outside SupportCell, VisualHeight is sampled at 8-unit lattice corners and split into triangles
 /// the same way as Height.
 /// </summary>
 public float HorizonHeight(float x,float z){if(SupportCell(x,z))return Height(x,z);float gx=MathF.Floor(x/8)*8,gz=MathF.Floor(z/8)*8;float fx=(x-gx)/8,fz=(z-gz)/8;float a=VisualHeight(gx,gz),b=VisualHeight(gx+8,gz),c=VisualHeight(gx,gz+8),d=VisualHeight(gx+8,gz+8);return fx+fz<=1?a+(b-a)*fx+(c-a)*fz:d+(c-d)*(1-fx)+(b-d)*(1-fz);}
 /// <summary>
 /// Spacing 1 with no cell filter puts one vertex on each grid point.
 /// </summary>
 public RealmSurfaceMesh Tile(int x,int z,int size=32)=>RealmSurfaceMesh.Tile(x,z,size,1,Height);
}
