/*
 * Building footprints and cave rock sections for the fifth basin layout. A building is placed
 * either by an offset from a district centre or at a world point, and Distance gives a signed
 * distance to its rotated footprint. CaveRockPlan walks a cave path and lays rock sections along
 * it at random spacing.
 */
namespace Beyond.Core;
public readonly struct BasinRevision5Building
{
    public readonly int District;
    public readonly BasinBuildingKind Kind;
    public readonly RealmPoint Floor;
    public readonly int Width,Depth;
    public readonly float Yaw;
    private readonly float _cos,_sin;
    public BasinRevision5Building(int district,BasinBuildingKind kind,float dx,float dz,int width,int depth,float yaw=0)
    {
        // Offsets are horizontal from the district centre, and the floor sits .16 above the
        // centre's height; cosine and sine of the yaw in degrees are cached for Distance.
        var c=BasinRevision5Layout.Districts[district].Center;District=district;Kind=kind;Floor=new RealmPoint(c.X+dx,c.Y+.16f,c.Z+dz);Width=width;Depth=depth;Yaw=yaw;_cos=(float)System.Math.Cos(yaw*System.Math.PI/180);_sin=(float)System.Math.Sin(yaw*System.Math.PI/180);
    }
    public BasinRevision5Building(int district,BasinBuildingKind kind,RealmPoint floor,int width,int depth,float yaw=0)
    {District=district;Kind=kind;Floor=floor;Width=width;Depth=depth;Yaw=yaw;_cos=(float)System.Math.Cos(yaw*System.Math.PI/180);_sin=(float)System.Math.Sin(yaw*System.Math.PI/180);}
    public float Distance(float x,float z)
    {
        // Rotates the offset into the building's local frame.
        float dx=x-Floor.X,dz=z-Floor.Z,lx=dx*_cos-dz*_sin,lz=dx*_sin+dz*_cos;
        // Towers are treated as a circle of radius Width/2.
        if(Kind==BasinBuildingKind.BrokenTower)return (float)System.Math.Sqrt(lx*lx+lz*lz)-Width*.5f;
        float ax=System.Math.Abs(lx)-Width*.5f,az=System.Math.Abs(lz)-Depth*.5f;
        // Signed box distance: inside it is negative (the larger overshoot), outside it is
        // Euclidean. With Width 4 and Depth 6, local (0,0) gives -2 and local (3,0) gives ax=1,
        // az=-3, so 1.
        return ax<=0&&az<=0?System.Math.Max(ax,az):(float)System.Math.Sqrt(System.Math.Max(0,ax)*System.Math.Max(0,ax)+System.Math.Max(0,az)*System.Math.Max(0,az));
    }
}
public readonly struct BasinRevision5RockSection
{
    public readonly RealmPoint Center;public readonly float SideX,SideZ,Yaw,Span,LeftOffset,RightOffset;public readonly int Style;
    public BasinRevision5RockSection(RealmPoint center,float sx,float sz,float yaw,float span,float left,float right,int style){Center=center;SideX=sx;SideZ=sz;Yaw=yaw;Span=span;LeftOffset=left;RightOffset=right;Style=style;}
}
public static class BasinRevision5CaveRockPlan
{
    public static System.Collections.Generic.IReadOnlyList<BasinRevision5RockSection> Create(RealmPoint[] path)
    {
        var items=new System.Collections.Generic.List<BasinRevision5RockSection>();
        // Seeded from the first point's truncated x and z, so the same path start gives the same
        // plan.
        var random=new System.Random((int)path[0].X*137+(int)path[0].Z*317+91271);
        // next is the path distance of the next section and passed the length covered before the
        // current segment; both use 3D segment lengths.
        float next=0,passed=0;
        for(int i=1;i<path.Length&&items.Count<28;i++)
        {
            var a=path[i-1];var b=path[i];float dx=b.X-a.X,dy=b.Y-a.Y,dz=b.Z-a.Z,segment=(float)System.Math.Sqrt(dx*dx+dy*dy+dz*dz),flat=(float)System.Math.Sqrt(dx*dx+dz*dz);
            // Sections start at distance 0, are spaced 5.4 to 8.6 apart and stop at 28.
            for(;next<=passed+segment&&items.Count<28;next+=5.4f+(float)random.NextDouble()*3.2f)
            {
                float t=segment>0?System.Math.Max(0,System.Math.Min(1,(next-passed)/segment)):0;var center=new RealmPoint(a.X+dx*t,a.Y+dy*t,a.Z+dz*t);
                float span=9.8f+(float)random.NextDouble()*2.6f,half=span*.5f+3.8f,left=half+(float)random.NextDouble()*1.2f,right=half+(float)random.NextDouble()*1.6f;
                // Side is the unit horizontal normal (dz,-dx)/flat, and yaw is the heading in
                // degrees plus a random -27..27 turn. Span is 9.8..12.4, and each offset is half
                // the span plus 3.8 plus up to 1.2 on the left or 1.6 on the right; Style is 0..3.
                items.Add(new BasinRevision5RockSection(center,dz/flat,-dx/flat,(float)(System.Math.Atan2(dx,dz)*180/System.Math.PI)+(float)random.NextDouble()*54-27,span,left,right,random.Next(4)));
            }passed+=segment;
        }
        return items.AsReadOnly();
    }
}
