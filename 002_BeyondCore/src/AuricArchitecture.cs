/*
 * Builds closed triangle meshes for Enclave structures from four primitives: Box, Crystal, the
 * private arched Shell and the ground-draped Band. Part wraps each mesh into an AuricPart. House,
 * Gateway, Shrine and Garden sample the supplied ground function to seat their pieces and yield
 * parts lazily, so nothing is built until the caller enumerates. Band is the only piece that
 * follows the ground point by point: it cuts its ring into fragments that each lie inside one half
 * of a unit grid cell before lifting them. Gateway builds its arches at the origin and then
 * rewrites their vertex arrays to rotate and place them.
 */
using System;
using System.Collections.Generic;
namespace Beyond.Core;

/// <summary>Supplies the Enclave buildings' ground-fitted, closed gilded-white architectural forms.</summary>
public static class AuricArchitecture
{
    /// <summary>Creates a terrain-following ring panel.</summary>
    public static AuricPart Band(float x, float z, float inner, float outer, Func<float, float, float> ground, AuricFinish finish)
    {
        // There is one segment per unit of circumference, but never fewer than 48: outer 5 gives
        // ceil(31.4) = 32, which is raised to 48, while outer 10 gives 63.
        int around = Math.Max(48, (int)Math.Ceiling(outer * Math.PI * 2));
        List<RealmPoint> vertices = []; List<int> triangles = [];
        for (int index = 0; index < around; index++)
        {
            float a=index*MathF.PI*2/around, b=(index+1)*MathF.PI*2/around;
            // The quad runs inner-a, outer-a, outer-b, inner-b with Y left at 0, because height is
            // applied only after clipping.
            var polygon = new List<RealmPoint>{new(x+MathF.Cos(a)*inner,0,z+MathF.Sin(a)*inner),new(x+MathF.Cos(a)*outer,0,z+MathF.Sin(a)*outer),new(x+MathF.Cos(b)*outer,0,z+MathF.Sin(b)*outer),new(x+MathF.Cos(b)*inner,0,z+MathF.Sin(b)*inner)};
            float minX=float.MaxValue,maxX=float.MinValue,minZ=float.MaxValue,maxZ=float.MinValue;
            foreach(var point in polygon){minX=Math.Min(minX,point.X);maxX=Math.Max(maxX,point.X);minZ=Math.Min(minZ,point.Z);maxZ=Math.Max(maxZ,point.Z);}
            // The bounding box lists every unit cell the segment may touch.
            int minCellX=(int)Math.Floor(minX),maxCellX=(int)Math.Floor(maxX),minCellZ=(int)Math.Floor(minZ),maxCellZ=(int)Math.Floor(maxZ);
            // Each cell is split along its diagonal x+z = cellX+cellZ+1, giving at most one
            // fragment per half.
            for(int cellX=minCellX;cellX<=maxCellX;cellX++)for(int cellZ=minCellZ;cellZ<=maxCellZ;cellZ++)for(int half=0;half<2;half++)
            {
                // Each closure returns a signed distance that is non-negative on the kept side, so
                // these four clips keep only the part inside this cell.
                var clipped=Clip(polygon,p=>p.X-cellX);clipped=Clip(clipped,p=>cellX+1-p.X);clipped=Clip(clipped,p=>p.Z-cellZ);clipped=Clip(clipped,p=>cellZ+1-p.Z);
                // Half 0 keeps the side below the diagonal and half 1 the side above, so each
                // fragment lies within one grid triangle.
                clipped=half==0?Clip(clipped,p=>cellX+cellZ+1-p.X-p.Z):Clip(clipped,p=>p.X+p.Z-cellX-cellZ-1);
                // Fewer than three points means the segment misses this half-cell. start records
                // where this fragment's vertices begin in the shared list.
                if(clipped.Count<3)continue; int start=vertices.Count;
                // Each corner is lifted 0.015 above the ground sampled at that corner.
                foreach(var point in clipped)vertices.Add(new(point.X,ground(point.X,point.Z)+.015f,point.Z));
                // This fans triangles from the first clipped point. Triangles whose XZ cross
                // product is within 1e-6 are skipped, which drops the zero-area slivers left by
                // clipping along an edge.
                for(int fan=1;fan<clipped.Count-1;fan++)
                {
                    var first=clipped[fan];var second=clipped[fan+1];var anchor=clipped[0];
                    if(Math.Abs((first.X-anchor.X)*(second.Z-anchor.Z)-(first.Z-anchor.Z)*(second.X-anchor.X))>1e-6f)
                    triangles.AddRange([start,start+fan+1,start+fan]);
                }
            }
        }
        return Part("Ground-fitted court inlay",finish,false,vertices.ToArray(),triangles);
    }
    /// <summary>
    /// Clips a polygon against one half-plane, keeping points whose distance is ≥ 0. Walking each
    /// edge from the last point round, it emits the crossing point whenever the sign changes, then
    /// the current point if it is kept. An empty source returns empty. Crossing points get Y = 0.
    /// </summary>
    private static List<RealmPoint> Clip(List<RealmPoint> source,Func<RealmPoint,float> distance)
    {
        var result=new List<RealmPoint>(); if(source.Count==0)return result;
        var previous=source[^1];float previousDistance=distance(previous);
        foreach(var current in source)
        {
            float currentDistance=distance(current);
            if((previousDistance>=0)!=(currentDistance>=0))
            {
                // The sign test guarantees the two distances differ, so the divisor is non-zero.
                // For example, distances 0.25 and −0.75 give a crossing 0.25 of the way along.
                float amount=previousDistance/(previousDistance-currentDistance);
                result.Add(new(previous.X+(current.X-previous.X)*amount,0,previous.Z+(current.Z-previous.Z)*amount));
            }
            if(currentDistance>=0)result.Add(current);
            previous=current;previousDistance=currentDistance;
        }
        return result;
    }
    /// <summary>Builds a simple hardened dwelling: two buried side foundations and a solid closed gilded-white top.</summary>
    public static IEnumerable<AuricPart> House(float x,float z,float width,int style,Func<float,float,float> ground)
    {
        // Every piece is placed relative to the ground height at the centre only. depth is the
        // half-length in Z: width 5 gives 3.6.
        float y=ground(x,z); float depth=width*.72f;
        // The foundations sit at y−0.25 with height 0.6, so their tops reach y+0.05.
        foreach(int side in new[]{-1,1})yield return Box("Buried side foundation",AuricFinish.Earth,true,x+side*(width-.35f),y-.25f,z,.8f,.6f,depth*2+.35f);
        for(int side=0;side<6;side++)
        {
            // The six panels split the half-circle into π/6 slices, each trimmed by 0.012 rad at
            // both ends, leaving gaps for the seams to cover.
            float a=side*MathF.PI/6+.012f,b=(side+1)*MathF.PI/6-.012f;
            yield return Shell("Ivory roof panel",AuricFinish.Ivory,x,y-.12f,z,width,depth,a,b,.22f,true);
        }
        for(int seam=0;seam<=6;seam++)
        {
            float a=seam*MathF.PI/6;
            // The seven seams sit on the slice boundaries and are clamped to 0..π. Their slightly
            // larger radius and 0.28 thickness let them stand proud of the 0.22-thick panels.
            yield return Shell("Closed longitudinal gold seam",AuricFinish.Gold,x,y-.12f,z,width+.035f,depth,Math.Max(0,a-.02f),Math.Min(MathF.PI,a+.02f),.28f,true);
        }
        foreach(float ringZ in new[]{-depth,-depth*.45f,depth*.45f,depth})yield return Shell("Gold roof rib",AuricFinish.Gold,x,y-.14f,z+ringZ,width+.1f,.09f,0,MathF.PI,.22f,true);
        foreach(int end in new[]{-1,1})
        {
            // The facades sit 0.1 inside the roof ends; subtracting end*.14 moves the window
            // pieces a further 0.14 inward.
            float endZ=z+end*(depth-.1f);
            foreach(int side in new[]{-1,1})
            {
                // span is held at 0.5 or more, because width*.58−1.1 drops below 0.5 for widths
                // under about 2.76.
                float wx=x+side*(width*.66f),span=Math.Max(.5f,width*.58f-1.1f);
                yield return Box("Recessed blue facade",AuricFinish.Blue,true,wx,y+1.05f,endZ,span,2.1f,.2f);
                yield return Box("Ivory window surround",AuricFinish.Ivory,false,wx,y+1.83f,endZ-end*.14f,span+.18f,.13f,.1f);
                yield return Box("Cyan window inset",AuricFinish.Crystal,false,wx,y+1.25f,endZ-end*.14f,span*.64f,.18f,.055f);
                yield return Box("Gold doorway stile",AuricFinish.Gold,true,x+side*1.6f,y+1.25f,endZ,.15f,2.6f,.3f);
            }
            yield return Box("Fitted door lintel",AuricFinish.Gold,true,x,y+2.48f,endZ,3.35f,.16f,.32f);
            // Each of the three canopy slabs steps 0.36 further out and is 0.25 narrower than the
            // one before; the middle slab uses the Crystal finish.
            for(int rib=0;rib<3;rib++)yield return Box("Blue entrance canopy",rib==1?AuricFinish.Crystal:AuricFinish.Blue,false,x,y+2.85f+rib*.08f,endZ+end*(.2f+rib*.36f),3.4f-rib*.25f,.14f,.44f);
        }
        foreach(int side in new[]{-1,1})
        {
            float roomX=x+side*width*.63f;
            // When style%3 is 0, the rooms get workshop benches with three crystals each. Any
            // other remainder gets plinths with a gold panel, and remainder 1 also adds the crest
            // below.
            yield return Box(style%3==0?"Workshop bench":"Interior resting plinth",AuricFinish.Blue,true,roomX,y+.42f,z,1.1f,.85f,depth*.85f);
            yield return Box("Bench ivory top",AuricFinish.Ivory,true,roomX,y+.9f,z,1.25f,.12f,depth*.9f);
            if(style%3==0)for(int item=0;item<3;item++)yield return Crystal(roomX,y+1.15f,z+(item-1)*.65f,.15f,.43f);
            else yield return Box("Gold interior panel",AuricFinish.Gold,false,roomX,y+1.45f,z,.07f,.7f,depth*.65f);
        }
        yield return Band(x,z,width*.9f,width*.97f,ground,AuricFinish.Gold);
        // Shell scales Y by 0.95, so the roof apex is at y−0.12+width×0.95 and the crest centre
        // sits 0.24 above it.
        if(style%3==1){yield return Box("Ivory roof crest",AuricFinish.Ivory,false,x,y+width*.95f+.12f,z,.65f,.3f,depth*1.65f);yield return Crystal(x,y+width*.95f+.22f,z,.28f,1.6f);}
    }
    /// <summary>Builds a round gateway with two buried footings and two closed arches.</summary>
    public static IEnumerable<AuricPart> Gateway(float x,float z,float dx,float dz,Func<float,float,float> ground)
    {
        // (rx,rz) = (dz,−dx) is perpendicular to the normalised passage direction. The posts and
        // the arch's local X run along it.
        float length=MathF.Sqrt(dx*dx+dz*dz);dx/=length;dz/=length;float rx=dz,rz=-dx;
        // The deck sits 0.25 above the higher of the two post sites.
        float left=ground(x-rx*7.3f,z-rz*7.3f),right=ground(x+rx*7.3f,z+rz*7.3f),y=Math.Max(left,right)+.25f;
        foreach(int side in new[]{-1,1})
        {
            float post=side*7.3f,xx=x+rx*post,zz=z+rz*post,groundHeight=ground(xx,zz);
            // Centre (y+g)/2−0.25 and height y−g+1 put the footing's top at y+0.25 and its bottom
            // 0.75 below that post's ground.
            yield return Box("Gateway buried footing",AuricFinish.Blue,true,xx,(y+groundHeight)*.5f-.25f,zz,1.6f,y-groundHeight+1,1.6f);
            yield return Crystal(xx,y+.1f,zz,.4f,2.8f);
        }
        // Radius 7.5 with thickness 0.4 leaves an inner radius of 7.1, so the posts at ±7.3 fall
        // inside the arch wall.
        foreach(var part in new[]{Shell("Gateway ivory arch",AuricFinish.Ivory,0,0,0,7.5f,.7f,0,MathF.PI,.4f,true),Shell("Gateway gold crown",AuricFinish.Gold,0,.13f,0,7.65f,.12f,0,MathF.PI,.2f,true)})
        {
            // Local X maps along the perpendicular, local Z along the passage direction, and Y is
            // lifted by y.
            for(int index=0;index<part.Mesh.Vertices.Length;index++){var p=part.Mesh.Vertices[index];part.Mesh.Vertices[index]=new(x+rx*p.X+dx*p.Z,y+p.Y,z+rz*p.X+dz*p.Z);}
            yield return part;
        }
    }
    /// <summary>Builds a shrine on the highest nearby ground whose base reaches down to the lowest.</summary>
    public static IEnumerable<AuricPart> Shrine(float x,float z,float scale,Func<float,float,float> ground)
    {
        float lowest=float.MaxValue,highest=float.MinValue;
        foreach(int dx in new[]{-1,0,1})foreach(int dz in new[]{-1,0,1})
        {
            // This samples a 3×3 grid spaced scale in X and 0.7·scale in Z.
            float height=ground(x+dx*scale,z+dz*scale*.7f);lowest=Math.Min(lowest,height);highest=Math.Max(highest,height);
        }
        float y=highest;
        // The base runs from 0.45 below the lowest sample to 0.25 above the highest.
        yield return Box("Sanctuary recessed base",AuricFinish.Blue,true,x,(highest+lowest)*.5f-.1f,z,scale*1.7f,highest-lowest+.7f,scale*1.2f);
        yield return Box("Sanctuary ivory crown",AuricFinish.Ivory,true,x,y+.55f,z,scale*1.9f,.22f,scale*1.4f);
        yield return Crystal(x,y+.65f,z,scale*.38f,scale*2.5f);
        foreach(int side in new[]{-1,1})yield return Shell("Sanctuary swept wing",AuricFinish.Gold,x+side*scale*.7f,y+.6f,z,scale*.8f,.17f,.12f,MathF.PI-.12f,.2f,true);
    }
    /// <summary>Builds a garden's ground-followed inlay and pale crystal plants.</summary>
    public static IEnumerable<AuricPart> Garden(float x,float z,float radius,Func<float,float,float> ground)
    {
        yield return Band(x,z,radius-.25f,radius,ground,AuricFinish.Ivory);
        for(int index=0;index<5;index++)
        {
            // Steps of 2.4 rad give five distinct directions on a circle at 0.55 of the radius.
            float angle=index*2.4f,plantX=x+MathF.Cos(angle)*radius*.55f,plantZ=z+MathF.Sin(angle)*radius*.55f;
            // Each plant sinks 0.12 into the ground. Radii alternate 0.12/0.21, and heights cycle
            // 0.45, 0.70, 0.95.
            yield return Crystal(plantX,ground(plantX,plantZ)-.12f,plantZ,.12f+(index%2)*.09f,.45f+(index%3)*.25f);
        }
    }
    /// <summary>
    /// Bits 0, 1 and 2 of a vertex index choose the X, Y and Z side, so vertex 7 is the (+,+,+)
    /// corner. The 36 indices give two triangles for each of the six faces.
    /// </summary>
    public static AuricPart Box(string name,AuricFinish finish,bool solid,float x,float y,float z,float width,float height,float depth)
    {
        var vertices=new RealmPoint[8];
        for(int vertex=0;vertex<8;vertex++)vertices[vertex]=new RealmPoint(x+((vertex&1)==0 ?-.5f:.5f)*width,y+((vertex&2)==0 ?-.5f:.5f)*height,z+((vertex&4)==0 ?-.5f:.5f)*depth);
        return Part(name,finish,solid,vertices,[0,2,1,1,2,3,4,5,6,5,7,6,0,4,2,2,4,6,1,3,5,3,7,5,2,6,3,3,6,7,0,1,4,1,5,4]);
    }
    /// <summary>Builds a faceted six-sided gem standing on its lower tip.</summary>
    public static AuricPart Crystal(float x,float y,float z,float radius,float height)
    {
        // Vertex 0 is the top tip and vertex 1 the bottom tip at y. The ring at 47% of the height
        // follows as indices 2–7.
        var vertices=new List<RealmPoint>{new(x,y+height,z),new(x,y,z)};var triangles=new List<int>();
        for(int side=0;side<6;side++)
        {
            float angle=side*MathF.PI/3;vertices.Add(new RealmPoint(x+MathF.Cos(angle)*radius,y+height*.47f,z+MathF.Sin(angle)*radius));
        }
        // (side+1)%6 wraps back to ring vertex 2. The top and bottom fans list each ring pair in
        // opposite orders because they face opposite ways.
        for(int side=0;side<6;side++)triangles.AddRange([0,2+(side+1)%6,2+side,1,2+side,2+(side+1)%6]);
        return Part("Faceted cyan crystal",AuricFinish.Crystal,false,vertices.ToArray(),triangles);
    }
    /// <summary>
    /// Samples 17 angles from start to end at the outer radius and at radius−thickness, each at Z
    /// ±halfDepth, with Y flattened by 0.95. The loops below rely on the vertex index being
    /// face*34+depth*17+step. They build the curved outer and inner surfaces, then the front and
    /// back sides, then the two end caps.
    /// </summary>
    private static AuricPart Shell(string name,AuricFinish finish,float x,float y,float z,float radius,float halfDepth,float start,float end,float thickness,bool solid)
    {
        var vertices=new List<RealmPoint>();var triangles=new List<int>();const int span=16;
        for(int face=0;face<2;face++)for(int depth=0;depth<2;depth++)for(int step=0;step<=span;step++)
        {
            float angle=start+(end-start)*step/span,r=radius-face*thickness;
            vertices.Add(new(x+MathF.Cos(angle)*r,y+MathF.Sin(angle)*r*.95f,z+(depth==0 ?-halfDepth:halfDepth)));
        }
        for(int face=0;face<2;face++)for(int step=0;step<span;step++)
        {
            // b is the matching back-depth vertex, 17 after a.
            int a=face*(span+1)*2+step,b=a+span+1;
            if(face==0)triangles.AddRange([a,a+1,b,a+1,b+1,b]);else triangles.AddRange([a,b,a+1,a+1,b,b+1]);
        }
        for(int depth=0;depth<2;depth++)for(int step=0;step<span;step++)
        {
            // b is the matching inner-face vertex, 34 after a.
            int a=depth*(span+1)+step,b=a+2*(span+1);
            if(depth==0)triangles.AddRange([a,b,a+1,a+1,b,b+1]);else triangles.AddRange([a,a+1,b,a+1,b+1,b]);
        }
        foreach(int first in new[]{0,span})
        {
            // At step 0 or 16, the four cross-section corners form an end cap.
            int a=first,b=first+span+1,c=first+2*(span+1),d=c+span+1;
            if(first==0)triangles.AddRange([a,b,c,c,b,d]);else triangles.AddRange([a,c,b,c,d,b]);
        }
        return Part(name,finish,solid,vertices.ToArray(),triangles);
    }
    private static AuricPart Part(string name,AuricFinish finish,bool solid,RealmPoint[] vertices,List<int> faces)
    {
        return new AuricPart{Name=name,Finish=finish,Solid=solid,Mesh=new RealmSurfaceMesh{Vertices=vertices,Triangles=faces.ToArray()}};
    }
}
