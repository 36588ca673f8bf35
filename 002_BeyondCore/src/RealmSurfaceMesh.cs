/*
 * Builds a square terrain tile of (size/spacing+1)² vertices sampled from a height callback. It
 * adds two triangles per cell unless an optional filter rejects the cell's centre.
 */
namespace Beyond.Core;
/// <summary>World-space terrain tile and triangle indices.</summary>
public sealed class RealmSurfaceMesh{
 public RealmPoint[] Vertices=System.Array.Empty<RealmPoint>();
 public int[] Triangles=System.Array.Empty<int>();
 public static RealmSurfaceMesh Tile(int x,int z,int size,int spacing,System.Func<float,float,float> height,System.Func<float,float,bool>? cell=null){
  // size must be a positive multiple of spacing.
  if(size<1||spacing<1||size%spacing!=0)throw new System.ArgumentException("Invalid terrain tile.");
  int n=size/spacing;var vertices=new RealmPoint[(n+1)*(n+1)];var triangles=new System.Collections.Generic.List<int>(n*n*6);
  for(int row=0;row<=n;row++)for(int column=0;column<=n;column++){int i=row*(n+1)+column;float px=x+column*spacing,pz=z+row*spacing;vertices[i]=new(px,height(px,pz),pz);
   // Vertices are created even for rejected cells, so indices stay on the full row layout. Each
   // quad splits along the same diagonal that AuricSurfaceGrid.Height interpolates across, so a
   // 32-unit tile at spacing 1 has 1089 vertices and up to 6144 indices.
   if(row>=n||column>=n||cell!=null&&!cell(px+spacing*.5f,pz+spacing*.5f))continue;triangles.AddRange(new[]{i,i+n+1,i+1,i+1,i+n+1,i+n+2});}
  return new(){Vertices=vertices,Triangles=triangles.ToArray()};
 }
}
