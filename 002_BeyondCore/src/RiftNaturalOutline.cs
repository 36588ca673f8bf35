/*
 * Defines the 2D floor outlines of the 31 natural rooms in the x–z plane, and the geometry run on
 * them. For builds a named outline from an ellipse, polygon, star, crescent, half disk, lobes,
 * swept ribbon or listed points, and the constructor stores every ring with one winding. Clearance
 * gives a signed distance to the edge, which Contains, Fit and Union rely on. WithSockets adds an
 * opening lane out to 28 for each requested side, joining it through Union, which cuts edges at
 * crossings and re-chains the outer boundary.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Beyond.Core;

public sealed class RiftNaturalOutline
{
    public const string Revision = "natural-authored-outlines-3-measured-gateway-pads";
    /// <summary>
    /// Hashes the name and every vertex of each of the 31 base outlines, marking indices 23 to 25
    /// as guardian; that flag only affects WithSockets, so the vertices written do not depend on
    /// it.
    /// </summary>
    public static string ContentHash { get; } = RiftDigest.Compute(writer => { writer.Write(Revision); writer.Write(RiftNaturalGateway.ContentHash); for (var i = 0; i < 31; i++) { var o = For(i, i is >= 23 and <= 25); writer.Write(o.Name); foreach (var v in o.Vertices) { writer.Write(v.X); writer.Write(v.Z); } } });
    private readonly (float X,float Z)[] _points;
    /// <summary>
    /// Both fields are set only by For and carried on by Union. _naturalIndex stays −1 for any
    /// other outline, and WithSockets then adds no measured gateway pad.
    /// </summary>
    private bool _guardian;
    private int _naturalIndex = -1;
    private RiftNaturalOutline(string name, IEnumerable<(float,float)> points)
    {
        Name = name; _points = points.ToArray();
        // Takes the shoelace sum of x·z cross products and reverses the points when it is
        // positive. Every stored ring thus has a non-positive sum, and all outlines share one
        // winding, which Union relies on when chaining edges.
        double signed=0; for(int i=0;i<_points.Length;i++){var a=_points[i];var b=_points[(i+1)%_points.Length];signed += a.Item1*b.Item2-b.Item1*a.Item2;}
        if(signed>0) Array.Reverse(_points);
        Vertices = Array.AsReadOnly(_points);
    }
    public string Name { get; } public ReadOnlyCollection<(float X,float Z)> Vertices { get; }
    public static RiftNaturalOutline For(int naturalIndex, bool guardian = false)
    {
        if (naturalIndex < 0 || naturalIndex >= 31) throw new ArgumentOutOfRangeException(nameof(naturalIndex));
        // Indices 0 to 29 are listed and 30 falls to the default case. Each call builds a fresh
        // outline, so setting the fields below affects only this instance.
        var outline = naturalIndex switch {
            0 => Ellipse("Garden oval", 25, 21, .15f), 1 => Banana("Windfall crescent", 1, 1), 2 => HalfDisk("Cistern half circle", false),
            3 => Ribbon("Split-bank S ravine", new(float,float)[]{(0,21),(10,14),(11,7),(0,0),(-11,-7),(-10,-14),(0,-21)}, 8.8f),
            4 => Regular("Aqueduct triangle", 3, 27, 27, 0), 5 => Star("Fern five-point court", 5, 27, 15, .16f), 6 => Lobes("Ravine twin lobes", 1, 1), 7 => Regular("Fallen-gate pentagon", 5, 27, 24, .23f),
            8 => new RiftNaturalOutline("Heather broken crown", new(float,float)[]{(0,25),(11,23),(19,16),(26,7),(23,-5),(16,-9),(18,-20),(4,-26),(-10,-22),(-15,-13),(-26,-8),(-24,7),(-16,15),(-9,24)}),
            9 => Ribbon("Root terrace V", new(float,float)[]{(-17,20),(0,-3),(17,20)}, 10.8f),
            10 => Banana("Cliff crescent", -1, 1), 11 => Ellipse("Raincourt tilted basin", 21, 27, -.42f), 12 => Star("Orchard six-point clearing", 6, 27, 16, .12f), 13 => Ellipse("Scarp diagonal oval", 27, 18, .63f),
            14 => Regular("Rampart broad triangle", 3, 28, 25, .36f), 15 => Lobes("Causeway offset double court", -1, 1), 16 => Regular("Twin-knoll broken pentagon", 5, 25, 27, -.31f),
            17 => Ribbon("Cascade reverse S", new(float,float)[]{(0,21),(-11,14),(-10,6),(0,0),(12,-8),(9,-15),(0,-21)}, 9.4f),
            18 => Regular("Crownless triangular dais", 3, 28, 28, -.18f), 19 => HalfDisk("Observatory half moon", true), 20 => Star("Rotunda five-point ruin", 5, 28, 16, -.3f),
            21 => new RiftNaturalOutline("Rootbound broad banana", new(float,float)[]{(-22,25),(-8,27),(9,23),(22,14),(27,0),(22,-14),(9,-23),(-8,-27),(-22,-25),(-22,-17),(-16,-18),(-12,-12),(-13,-4),(-14,4),(-13,12),(-17,18),(-22,17)}),
            22 => Ellipse("Moonwell circle", 25,25,0), 23 => Ellipse("Titan circular arena",26,26,0), 24 => Ellipse("Floodplain oval arena",27.4f,23.7f,.1f),
            25 => Regular("Skyshatter pentagonal arena",5,28,28,.18f), 26 => Banana("Forgotten spring banana",-1,-1), 27 => Star("Cloister seven-point ruin",7,27,16,.24f), 28 => Regular("Astral triangular scarp",3,28,28,.14f),
            29 => Lobes("Fractured convergence lobes",1,-1),
            _ => new RiftNaturalOutline("Mire twin marsh court", new(float,float)[]{(-25,-10),(-24,-22),(-15,-26),(-5,-24),(5,-26),(17,-25),(25,-16),(26,-5),(23,4),(26,14),(24,23),(14,26),(4,23),(-7,26),(-20,24),(-26,13),(-23,3)})
        };
        outline._naturalIndex = naturalIndex;
        outline._guardian = guardian;
        return outline;
    }
    /// <summary>
    /// Forty points, starting at (0, rz) and stepping π/20, then turned by rot radians.
    /// </summary>
    private static RiftNaturalOutline Ellipse(string n, float rx,float rz,float rot)=>new(n,Enumerable.Range(0,40).Select(i=>Rotate(((float)Math.Sin(i*Math.PI/20)*rx,(float)Math.Cos(i*Math.PI/20)*rz),rot)));
    /// <summary>
    /// Places count corners starting at (0, rz); a triangle with radii 27 has corners (0, 27) and
    /// (±23.4, −13.5) before rotation.
    /// </summary>
    private static RiftNaturalOutline Regular(string n,int count,float rx,float rz,float rot)=>new(n,Enumerable.Range(0,count).Select(i=>Rotate(((float)Math.Sin(i*Math.PI*2/count)*rx,(float)Math.Cos(i*Math.PI*2/count)*rz),rot)));
    /// <summary>
    /// 2 × count points alternating between the outer and inner radius, with even indices on the
    /// outer one.
    /// </summary>
    private static RiftNaturalOutline Star(string n,int count,float outer,float inner,float rot)=>new(n,Enumerable.Range(0,count*2).Select(i=>Rotate(((float)Math.Sin(i*Math.PI/count) * (i % 2 == 0 ? outer:inner),(float)Math.Cos(i*Math.PI/count) * (i % 2 == 0 ? outer:inner)),rot)));
    /// <summary>
    /// For a positive angle, (1, 0) goes to (cos a, −sin a).
    /// </summary>
    private static (float X,float Z) Rotate((float X,float Z) p,float angle)=>(p.X*(float)Math.Cos(angle)+p.Z*(float)Math.Sin(angle),p.Z*(float)Math.Cos(angle)-p.X*(float)Math.Sin(angle));
    /// <summary>
    /// Shifts x by −16 and stops it at −27, then mirrors by sx and sz; with sx = 1, (−15, 22)
    /// becomes (−27, 22).
    /// </summary>
    private static RiftNaturalOutline Banana(string n,float sx,float sz)=>new(n,new(float,float)[]{(-15,22),(-3,25),(12,20),(22,9),(25,-5),(18,-19),(5,-25),(-10,-23),(-17,-15),(-5,-16),(5,-11),(9,-2),(7,8),(-2,15),(-12,15)}.Select(p=>(Math.Max(-27,p.Item1-16)*sx,p.Item2*sz)));
    /// <summary>
    /// 21 points from −90° to +90° on a radius-27 arc. Unmirrored, the flat side lies at x = −7 and
    /// the arc reaches x = 20; mirrored, the flat side is at x = 13 and the arc reaches −14.
    /// </summary>
    private static RiftNaturalOutline HalfDisk(string n,bool mirror)=>new(n,Enumerable.Range(0,21).Select(i=>{var angle=-Math.PI/2+i*Math.PI/20;return(( float)((mirror?-13:-7)+27*Math.Cos(angle))*(mirror?-1:1), (float)(27*Math.Sin(angle)));}));
    private static RiftNaturalOutline Lobes(string n,float sx,float sz)=>new(n,new(float,float)[]{(0,26),(13,25),(23,18),(27,7),(21,-1),(15,-5),(20,-15),(12,-25),(-2,-27),(-17,-23),(-25,-13),(-23,-2),(-16,5),(-20,16),(-11,24)}.Select(p=>(p.Item1*sx,p.Item2*sz)));
    private static RiftNaturalOutline Ribbon(string name,(float X,float Z)[] path,float width)
    {
        var left=new System.Collections.Generic.List<(float X,float Z)>(); var right=new System.Collections.Generic.List<(float X,float Z)>();
        // Offsets each path point by width along the unit left normal of the chord between its
        // neighbours, one-sided at the ends, clamped to ±27.7. For the first point of (0, 21) →
        // (10, 14) the chord is (10, −7), so the normal is (7, 10)/√149.
        for(int i=0;i<path.Length;i++){var a=path[Math.Max(0,i-1)];var b=path[Math.Min(path.Length-1,i+1)];float dx=b.X-a.X,dz=b.Z-a.Z,l=(float)Math.Sqrt(dx*dx+dz*dz);float nx=-dz/l,nz=dx/l;
            left.Add((Math.Max(-27.7f,Math.Min(27.7f,path[i].X+nx*width)),Math.Max(-27.7f,Math.Min(27.7f,path[i].Z+nz*width))));
            right.Add((Math.Max(-27.7f,Math.Min(27.7f,path[i].X-nx*width)),Math.Max(-27.7f,Math.Min(27.7f,path[i].Z-nz*width))));
        }
        right.Reverse();
        // Keep the centreline connected at high curvature.  Repair tightly
        // crossed sampled contours until a consistent simple polygon remains.
        var closed=left.Concat(right).ToList();
        for(int repair=0; repair<64; repair++)
        {
            bool changed=false;
            for(int a=0;a<closed.Count && !changed;a++)
            for(int c=a+2;c<closed.Count;c++)
            {
                // The first and last edges meet at the wrap, so they are adjacent and are not
                // tested.
                if(a==0&&c==closed.Count-1) continue;
                var p=closed[a]; var pn=closed[(a+1)%closed.Count]; var q=closed[c]; var qn=closed[(c+1)%closed.Count];
                float dxa=pn.X-p.X,dza=pn.Z-p.Z,dxb=qn.X-q.X,dzb=qn.Z-q.Z;
                float d=dxa*dzb-dza*dxb; if(Math.Abs(d)<.00001f) continue;
                float t=((q.X-p.X)*dzb-(q.Z-p.Z)*dxb)/d,u=((q.X-p.X)*dza-(q.Z-p.Z)*dxa)/d;
                // t and u are the crossing's fractions along each edge; hits at or near an
                // endpoint are ignored so shared corners do not count.
                if(t<=.00001f||t>=.99999f||u<=.00001f||u>=.99999f) continue;
                var join=(p.X+dxa*t,p.Z+dza*t);
                // Splitting at the crossing gives two loops that both start at the join point. The
                // loop holding the origin is kept; if both or neither hold it, the outline is
                // rejected.
                var a1=new System.Collections.Generic.List<(float,float)>{join}; for(int k=a+1;k<=c;k++)a1.Add(closed[k]);
                var a2=new System.Collections.Generic.List<(float,float)>{join}; for(int k=c+1;k<closed.Count;k++)a2.Add(closed[k]); for(int k=0;k<=a;k++)a2.Add(closed[k]);
                bool first=new RiftNaturalOutline(name,a1).Contains(0,0), second=new RiftNaturalOutline(name,a2).Contains(0,0);
                if(first==second) throw new System.InvalidOperationException($"Ambiguous swept room outline: {name}");
                closed=first?a1:a2;
                changed=true; break;
            }
            // With no crossing left the ring is simple and returned; 64 repairs without reaching
            // that state throw.
            if(!changed) return new RiftNaturalOutline(name,closed);
        }
        throw new System.InvalidOperationException($"Swept room outline did not converge: {name}");
    }
    /// <summary>
    /// Returns the nearest distance to any edge, positive inside and negative outside. Inside is
    /// decided by counting edges crossed by a ray from the point toward +x, so a point on the edge
    /// gives about zero.
    /// </summary>
    public float Clearance(float x,float z){bool inside=false;float best=float.MaxValue;for(int i=0;i<_points.Length;i++){var a=_points[i];var b=_points[(i+1)%_points.Length];float dx=b.Item1-a.Item1,dz=b.Item2-a.Item2,len=dx*dx+dz*dz;float t=len==0?0:Math.Max(0,Math.Min(1,((x-a.Item1)*dx+(z-a.Item2)*dz)/len));float qx=x-a.Item1-dx*t,qz=z-a.Item2-dz*t;best=Math.Min(best,(float)Math.Sqrt(qx*qx+qz*qz));if((a.Item2>z)!=(b.Item2>z)&&x<((b.Item1-a.Item1)*(z-a.Item2)/(b.Item2-a.Item2)+a.Item1))inside=!inside;}return inside?best:-best;}
    /// <summary>
    /// The 0.0001 tolerance makes boundary points count as inside when margin is 0.
    /// </summary>
    public bool Contains(float x,float z,float margin=0)=>Clearance(x,z)>=margin-.0001f;
    /// <summary>
    /// Pulls the point toward the origin by 5% per try; after 160 tries it is about 0.03% of its
    /// start, and the origin itself is tried before throwing.
    /// </summary>
    public (float X,float Z) Fit(float x,float z,float margin){for(int i=0;i<160;i++){if(Contains(x,z,margin))return(x,z);x*=.95f;z*=.95f;}return Contains(0,0,margin)?(0,0):throw new InvalidOperationException($"{Name} has no central clearance for {margin}");}
    public (float X,float Z) RayBoundary(float dx,float dz)
    {
        return RayBoundaryFrom(0f, 0f, dx, dz);
    }

    private (float X,float Z) RayBoundaryFrom(float x,float z,float dx,float dz)
    {
        float best=0f;
        // Keeps the farthest crossing along the ray, not the nearest, so on a concave outline the
        // result lies on the outermost boundary in that direction. With no crossing it returns the
        // start point. The direction need not be unit length.
        for(int i=0;i<_points.Length;i++){var a=_points[i];var b=_points[(i+1)%_points.Length];float ex=b.Item1-a.Item1, ez=b.Item2-a.Item2;float d=dx*ez-dz*ex;if(Math.Abs(d)<.0000001f)continue;float tr=((a.Item1-x)*ez-(a.Item2-z)*ex)/d,u=((a.Item1-x)*dz-(a.Item2-z)*dx)/d;if(tr>=0&&u>=-.0001f&&u<=1.0001f)best=Math.Max(best,tr);}
        return (x+dx*best,z+dz*best);
    }

    public RiftNaturalOutline WithSockets(RiftSocket sockets,int width)
    {
        // Bit i of sockets, 0 to 3, is side i in the order of RiftNaturalGateway.Point: +z, +x,
        // −z, −x. For each side, along is the shortest of three outward rays cast at the lane
        // centre and both lane edges, capped at 28 and pulled 1 m inward so the lane overlaps the
        // room.
        var halfWidth=width/2f;var area=this;
        // Measure opening depth from every authored lane, then make the room
        // itself walkable through the gate. This prevents a plateau-corner
        // collar from hiding the door while its hallway remains reachable.
        for(int i=0;i<4;i++)if(sockets.HasFlag((RiftSocket)(1<<i))){var ox=i==1?1:i==3?-1:0;var oz=i==0?1:i==2?-1:0;var ax=oz;var az=-ox;float along=28;foreach(var across in new[] {-halfWidth,0,halfWidth}){var b=RayBoundaryFrom(ax*across,az*across,ox,oz);along=Math.Min(along,b.X*ox+b.Z*oz);}along=Math.Max(0,along-1);
            (float X,float Z) local(float across,float alongValue)=>(ax*across+ox*alongValue,az*across+oz*alongValue);
            var gate=new RiftNaturalOutline("gateway",new[]{local(-halfWidth,along),local(-halfWidth,28),local(halfWidth,28),local(halfWidth,along)});
            area=Union(area,gate);
            // Only outlines built by For add the pad: half width 7.5, from the gateway's
            // FloorInnerEdge out to 28, so the arch's measured ground joins the floor.
            if(_naturalIndex>=0){var pad=RiftNaturalGateway.For(_naturalIndex,_guardian);
                var e=pad.FloorHalfWidth;var inner=pad.FloorInnerEdge;
                area=Union(area,new RiftNaturalOutline("measured gateway ground",new[]{local(-e,inner),local(-e,28),local(e,28),local(e,inner)}));}
        }
        return area;
    }
    /// <summary>
    /// Returns the outer boundary of a and b together. Each edge of one outline is cut at every
    /// crossing with the other, and pieces whose midpoint lies outside the other are kept. Pieces
    /// lying on the shared boundary are kept from a only, so they appear once.
    /// </summary>
    private static RiftNaturalOutline Union(RiftNaturalOutline a,RiftNaturalOutline b)
    {
        var edges=new System.Collections.Generic.List<((float,float),(float,float))>();
        void Split(RiftNaturalOutline first,RiftNaturalOutline second,bool keepTouching)
        {
            for(int i=0;i<first._points.Length;i++)
            {
                var p=first._points[i];var q=first._points[(i+1)%first._points.Length];
                float dx=q.Item1-p.Item1,dz=q.Item2-p.Item2;
                var marks=new System.Collections.Generic.List<float>{0,1};
                for(int j=0;j<second._points.Length;j++)
                {
                    var x=second._points[j];var y=second._points[(j+1)%second._points.Length];
                    float sex=y.Item1-x.Item1,sez=y.Item2-x.Item2,den=dx*sez-dz*sex;
                    if(Math.Abs(den)<.0000001f)
                    {
                        // Boundary-collinear cuts are already shared and matter as union vertices.
                        float lenSq=dx*dx+dz*dz;
                        // For a collinear pair, the other edge's endpoints that fall strictly
                        // inside this edge become cut points.
                        if(lenSq>.000000001f&&Math.Abs((x.Item1-p.Item1)*dz-(x.Item2-p.Item2)*dx)<.00001f)
                            foreach(var b in new[]{x,y}){float t=((b.Item1-p.Item1)*dx+(b.Item2-p.Item2)*dz)/lenSq;if(t>0&&t<1)marks.Add(t);}
                        continue;
                    }
                    float tr=((x.Item1-p.Item1)*sez-(x.Item2-p.Item2)*sex)/den,u=((x.Item1-p.Item1)*dz-(x.Item2-p.Item2)*dx)/den;
                    if(tr>0&&tr<1&&u>=-.00001f&&u<=1.00001f)marks.Add(tr);
                }
                marks.Sort();
                for(int k=0;k<marks.Count-1;k++)
                {
                    float s=marks[k],e=marks[k+1];
                    if(e-s<.000001f)continue;
                    float mid=(s+e)*.5f;float c=second.Clearance(p.Item1+dx*mid,p.Item2+dz*mid);
                    // Clearance is negative outside a non-convex outline. Keep that sign:
                    // using its magnitude would retain edges inside a concave boundary.
                    if(c>.0001f||(!keepTouching&&Math.Abs(c)<=.0001f))continue;
                    edges.Add(((p.Item1+dx*s,p.Item2+dz*s),(p.Item1+dx*e,p.Item2+dz*e)));
                }
            }
        }
        Split(a,b,true);Split(b,a,false);
        // Walk the kept boundary edges end to end; this handles ring and
        // concave shells alike.
        var ring=new System.Collections.Generic.List<(float,float)>();
        var used=new System.Collections.Generic.HashSet<int>();
        // Chaining starts at the first kept edge and follows start-to-end matches. Because both
        // inputs share one winding, the kept pieces all run the same way around the union; a
        // break, or failing to return to the start, throws.
        var cur=edges[0].Item1;
        var first=cur;
        for(int guard=0;guard<=edges.Count;guard++){
            ring.Add(cur);
            int found=-1;
            for(int i=0;i<edges.Count;i++) if(!used.Contains(i)&&SamePoint(edges[i].Item1,cur)){found=i;break;}
            if(found<0)throw new InvalidOperationException(FormattableString.Invariant($"Authored Rift gateway union did not close: {a.Name}; at({cur.Item1:R},{cur.Item2:R}), used{used.Count}/{edges.Count}"));
            used.Add(found); cur=edges[found].Item2;
            if(SamePoint(cur,first))break;
        }
        if(!SamePoint(cur,first)||ring.Count<3)throw new InvalidOperationException($"Authored Rift gateway union is incomplete: {a.Name}");
        // The union keeps a's name, natural index and guardian flag.
        return new RiftNaturalOutline(a.Name,ring){_naturalIndex=a._naturalIndex,_guardian=a._guardian};
    }
    /// <summary>
    /// Outlines made here have no natural index, so WithSockets adds no gateway pad to them.
    /// </summary>
    internal static RiftNaturalOutline From(string name,IEnumerable<(float,float)>points)=>new(name,points);
    /// <summary>
    /// Points count as equal when their squared distance is below 1e-6, that is, within 0.001.
    /// </summary>
    internal static bool SamePoint(
        (float X,float Z) p,
        (float X,float Z) q)=>(p.X-q.X)*(p.X-q.X)+(p.Z-q.Z)*(p.Z-q.Z)<.000001f;
}
