/*
 * Builds a procedural terrain for a roughly circular basin world. Fixed tables of districts, route
 * polylines, cave and river paths, buildings and biome settings feed a height function that
 * combines Gaussian bumps and noise, then flattens the ground toward routes, rivers, a lake,
 * buildings and a fortress district. Water, biome family, underground and placement queries reuse
 * the same paths through one nearest-segment search. BasinRevision2SurfaceGrid samples these
 * functions once on an integer grid and answers later lookups from arrays. Static fields
 * initialize in text order, so Districts must come before anything that reads centres through P,
 * and GorgeWater before CurvedRiver.
 */
using System;
using System.Collections.Generic;
namespace Beyond.Core;
/// <summary>
/// A building footprint placed relative to a district centre. Distance is signed: negative inside
/// the footprint, zero on its edge, positive outside.
/// </summary>
public readonly struct BasinRevision2Building
{
    public readonly int District; public readonly BasinBuildingKind Kind; public readonly RealmPoint Floor;
    /// <summary>
    /// The cosine and sine of the negated yaw are computed once, so each Distance call rotates
    /// world offsets into the building's local frame without trigonometry.
    /// </summary>
    public readonly int Width, Depth; public readonly float Yaw; private readonly float _cos,_sin;
    /// <summary>
    /// The constructor reads Districts, so it only works once Districts has been initialized. Floor
    /// sits .16 above the district centre, shifted by dx and dz.
    /// </summary>
    public BasinRevision2Building(int district,BasinBuildingKind kind,float dx,float dz,int width,int depth,float yaw=0){var p=BasinRevision2Layout.Districts[district].Center;District=district;Kind=kind;Floor=new RealmPoint(p.X+dx,p.Y+.16f,p.Z+dz);Width=width;Depth=depth;Yaw=yaw;_cos=(float)Math.Cos(-yaw*Math.PI/180);_sin=(float)Math.Sin(-yaw*Math.PI/180);}
    /// <summary>
    /// BrokenTower is a circle of diameter Width. Other kinds are a box: inside, the less negative
    /// edge gap is returned; outside, the Euclidean distance to the box. Example: Width 4, Depth 6,
    /// local point (3,0) gives qx=1 and qz=-3, so the result is 1.
    /// </summary>
    public float Distance(float x,float z){var dx=x-Floor.X;var dz=z-Floor.Z;var lx=dx*_cos-dz*_sin;var lz=dx*_sin+dz*_cos;if(Kind==BasinBuildingKind.BrokenTower)return (float)Math.Sqrt(lx*lx+lz*lz)-Width* .5f;var qx=Math.Abs(lx)-Width*.5f;var qz=Math.Abs(lz)-Depth*.5f;if(qx<=0&&qz<=0)return Math.Max(qx,qz);return (float)Math.Sqrt(Math.Max(0,qx)*Math.Max(0,qx)+Math.Max(0,qz)*Math.Max(0,qz));}
}
public static class BasinRevision2Layout
{
    public const int Revision=2; public const int SupportHalfSize=224; public const int VisualHalfSize=768; public const float WaterLevel=-4;
    /// <summary>
    /// True only when basin implies preview, revision is 1 or the current one, amount is 1 for
    /// previews and 0 otherwise, and layout equals the revision for basin visits and 0 otherwise.
    /// Example: preview, basin, amount 1, layout 2 passes; a non-basin visit needs layout 0.
    /// </summary>
    public static bool VisitModeMatches(bool preview,bool basin,int amount,int layout,int revision=Revision){return (!basin||preview)&&(revision==1||revision==Revision)&&amount==(preview?1:0)&&layout==(basin?revision:0);}
    /// <summary>
    /// Each district's position in this list equals its id given first, and P, Buildings and the
    /// foundation sizes index by that id.
    /// </summary>
    public static readonly IReadOnlyList<RealmDistrict> Districts=Array.AsReadOnly(new[]{new RealmDistrict(0,"Lantern Shelf",-96,14,-140),new RealmDistrict(1,"Whispercut Valley",-132,16,-16),new RealmDistrict(2,"Mirrorfen",24,-2,-36),new RealmDistrict(3,"The Hanging Wood",114,34,54),new RealmDistrict(4,"Sunderfall Gorge",134,12,-70),new RealmDistrict(5,"The Undervein",-38,-22,34),new RealmDistrict(6,"Glasswind Saddle",-68,58,126),new RealmDistrict(7,"The Broken Crown",38,86,128),new RealmDistrict(8,"Cinder Garden",54,12,-136)});
    static RealmPoint P(int id)=>Districts[id].Center;
    /// <summary>
    /// Polylines linking district centres, plus branches that start at interior waypoints. The last
    /// three short spurs end exactly where the three cave waypoint lists begin, joining caves to
    /// the road network.
    /// </summary>
    public static readonly RealmPoint[][] Routes={new[]{P(0),new RealmPoint(-142,15,-98),P(1)},new[]{P(1),new RealmPoint(-162,27,49),new RealmPoint(-134,40,100),P(6)},new[]{P(6),new RealmPoint(-34,64,166),new RealmPoint(20,69,169),new RealmPoint(-8,76,113),new RealmPoint(64,82,94),P(7)},new[]{P(7),new RealmPoint(110,72,156),new RealmPoint(157,57,115),P(3)},new[]{P(3),new RealmPoint(158,23,5),P(4)},new[]{P(4),new RealmPoint(126,13,-127),P(8)},new[]{P(8),new RealmPoint(-12,12,-165),P(0)},new[]{P(1),new RealmPoint(-92,5,-65),new RealmPoint(-56,-2,-65),new RealmPoint(12,-2,-66),new RealmPoint(35,-2,-66),new RealmPoint(70,0,-65),P(4)},new[]{new RealmPoint(-56,-2,-65),new RealmPoint(-10,3,-108),P(8)},new[]{P(1),new RealmPoint(-70,3,12),new RealmPoint(-20,-2,18),new RealmPoint(35,10,24),P(3)},new[]{P(2),new RealmPoint(35,-2,-66)},new[]{new RealmPoint(70,0,-65),new RealmPoint(80,12,-12),P(3)},new[]{P(1),new RealmPoint(-125,17,14)},new[]{new RealmPoint(-134,40,100),new RealmPoint(-154,40,116)},new[]{new RealmPoint(-56,-2,-65),new RealmPoint(-62,-2,-42)}};
    /// <summary>
    /// Every cave list ends at district 5's centre, the underground chamber that IsUnderground also
    /// tests.
    /// </summary>
    static readonly RealmPoint[][] CaveWaypoints={new[]{new RealmPoint(-125,17,14),new RealmPoint(-105,5,30),new RealmPoint(-84,-8,45),new RealmPoint(-60,-22,40),P(5)},new[]{new RealmPoint(-154,40,116),new RealmPoint(-128,25,124),new RealmPoint(-105,10,116),new RealmPoint(-86,-5,100),new RealmPoint(-54,-22,70),P(5)},new[]{new RealmPoint(-62,-2,-42),new RealmPoint(-72,-10,-17),new RealmPoint(-53,-22,5),P(5)}};
    public static readonly RealmPoint[][] Caves=SmoothCaves();
    public static readonly RealmPoint[] GorgeWater={ new(177,24,36),new(177,24,12),new(176,10,-2),new(176,10,-26),new(177,-4,-44),new(168,-4,-58)};
    /// <summary>
    /// Wrapped as one-path arrays so Nearest can search them.
    /// </summary>
    static readonly RealmPoint[][] GorgeChannel={GorgeWater};
    public static readonly RealmPoint[] CurvedRiver=MakeRiver(); static readonly RealmPoint[][] CurvedRiverChannel={CurvedRiver};
    /// <summary>
    /// Offsets are relative to the district given first; the optional last argument is yaw in
    /// degrees.
    /// </summary>
    public static readonly BasinRevision2Building[] Buildings={new(0,BasinBuildingKind.GateHall,-9,-8,4,6),new(0,BasinBuildingKind.BrokenTower,9,7,7,7),new(2,BasinBuildingKind.RuinedHall,-6,2,4,8),new(2,BasinBuildingKind.BrokenTower,7,4,6,6),new(2,BasinBuildingKind.RuinedHall,0,-9,4,4,90),new(3,BasinBuildingKind.TimberHall,-8,8,8,8),new(3,BasinBuildingKind.TimberHall,-16,12,4,6),new(3,BasinBuildingKind.CoveredLink,-12,10,4,6)};
    public static readonly (string Name,int Family,float X,float Z,float Radius)[] Settings={("Rootlit forest",0,-94,-132,47),("Fern ravine",0,140,5,45),("Old-growth grove",0,110,68,56),("Reed marsh",1,-10,7,35),("Drowned fen",1,26,-35,43),("Overgrown shore",1,58,-16,30),("Ochre dunes",2,-130,-65,45),("Dry oasis",2,-103,-12,35),("Wind-carved badlands",2,-158,42,44),("Stonevein threshold",3,-123,14,25),("Crystal grotto",3,-62,40,25),("Crypt threshold",3,-86,101,22),("Alpine pass",4,-72,132,50),("Frozen tarn",4,-27,157,35),("Wind-scoured summit",4,41,132,56),("Emberwood",5,109,-119,43),("Basalt seams",5,55,-137,43),("Star-lit high ruin",4,89,117,27)};
    /// <summary>
    /// Holds one entry per Settings entry.
    /// </summary>
    public static readonly (float Low,float High,int Dir,int Freq,float Tiers,float Cave)[] Composition={(.8f,1,4,310,.6f,.22f),(.55f,.85f,6,370,.5f,.18f),(.95f,1.15f,3,270,.45f,.35f),(.16f,.8f,3,330,.25f,.12f),(.42f,1,4,300,.55f,.25f),(.36f,.9f,5,340,.5f,.18f),(.015f,.6f,1,150,.35f,0),(.13f,.65f,3,170,.45f,.05f),(0,.6f,1,220,.85f,0),(0,1,2,210,.9f,0),(0,1,2,190,.8f,0),(0,1,2,220,.7f,0),(.22f,.65f,1,160,.65f,.08f),(.02f,.55f,1,120,.4f,0),(0,.6f,0,220,.9f,0),(.75f,.85f,4,260,.65f,.35f),(.05f,.7f,2,280,.95f,.05f),(0,.6f,1,250,.85f,0)};
    public static readonly int[] FoundationDistricts={0,2,3,7};
    /// <summary>
    /// Smooths each waypoint list with a Catmull-Rom spline in X and Z, using six samples per
    /// segment. The first and last waypoints are repeated as outer control points. Y is
    /// interpolated by arc length, not by t, so the slope stays even along the curve. Five
    /// waypoints give 4×6+1=25 points.
    /// </summary>
    static RealmPoint[][] SmoothCaves()
    {
        var result=new RealmPoint[CaveWaypoints.Length][];
        for(var p=0;p<result.Length;p++)
        {
            var wp=CaveWaypoints[p];
            var list=new List<RealmPoint>();
            for(var i=0;i<wp.Length-1;i++)
            {
                var previous=wp[Math.Max(0,i-1)];
                var start=wp[i];
                var end=wp[i+1];
                var next=wp[Math.Min(wp.Length-1,i+2)];
                var curve=new RealmPoint[7];
                var distances=new float[7];
                for(var s=0;s<=6;s++)
                {
                    var t=s/6f;
                    var t2=t*t;
                    var t3=t2*t;
                    // Catmull-Rom form: it returns p1 at t=0 and p2 at t=1, so the curve passes
                    // through every waypoint.
                    static float curvePoint(float p0,float p1,float p2,float p3,float t,float t2,float t3){return .5f*(2*p1+(-p0+p2)*t+(2*p0-5*p1+4*p2-p3)*t2+(-p0+3*p1-3*p2+p3)*t3);}
                    curve[s]=new RealmPoint(curvePoint(previous.X,start.X,end.X,next.X,t,t2,t3),0,curvePoint(previous.Z,start.Z,end.Z,next.Z,t,t2,t3));
                    // Cumulative arc length over all seven samples. The seventh sample exists only
                    // to give the total used below.
                    if(s>0){var dx=curve[s].X-curve[s-1].X;var dz=curve[s].Z-curve[s-1].Z;distances[s]=distances[s-1]+(float)Math.Sqrt(dx*dx+dz*dz);}
                }
                var samples=new List<RealmPoint>();
                for(var s=0;s<6;s++)samples.Add(new(curve[s].X,start.Y+(end.Y-start.Y)*distances[s]/distances[6],curve[s].Z));
                list.AddRange(samples);
            }
            // Each segment adds only its samples 0 to 5, so the final waypoint is appended once
            // here.
            list.Add(wp[wp.Length-1]);
            result[p]=list.ToArray();
        }
        return result;
    }
    /// <summary>
    /// Applies the same spline to GorgeWater with twelve steps per segment. Height is eased with
    /// S(t), not raised linearly, so drops between the pools bend smoothly. Six control points give
    /// 5×12+1=61 points.
    /// </summary>
    static RealmPoint[] MakeRiver()
    {
        var path=new List<RealmPoint>();
        for(var i=0;i<GorgeWater.Length-1;i++)
        {
            var previous=GorgeWater[Math.Max(0,i-1)];
            var start=GorgeWater[i];
            var end=GorgeWater[i+1];
            var next=GorgeWater[Math.Min(GorgeWater.Length-1,i+2)];
            for(var step=0;step<12;step++)
            {
                var t=step/12f;
                var t2=t*t;
                var t3=t2*t;
                float Curve(float p0,float p1,float p2,float p3)=>.5f*(2*p1+(-p0+p2)*t+(2*p0-5*p1+4*p2-p3)*t2+(-p0+3*p1-3*p2+p3)*t3);
                path.Add(new(Curve(previous.X,start.X,end.X,next.X),start.Y+(end.Y-start.Y)*S(t),Curve(previous.Z,start.Z,end.Z,next.Z)));
            }
        }
        path.Add(GorgeWater[GorgeWater.Length-1]);
        return path.ToArray();
    }
    /// <summary>
    /// G is an axis-aligned Gaussian: 1 at (cx,cz), falling to e⁻¹ at one radius along either axis.
    /// </summary>
    static float S(float t)=>LandscapePreviewLayout.Smooth(t); static float N(float x,float z,int seed)=>LandscapePreviewLayout.Noise(x,z,seed); static float G(float x,float z,float cx,float cz,float rx,float rz)=>(float)Math.Exp(-((x-cx)*(x-cx)/(rx*rx)+(z-cz)*(z-cz)/(rz*rz)));
    /// <summary>
    /// Varies between 186 and 212 around the basin.
    /// </summary>
    public static float BoundaryRadius(float angle)=>199+8*(float)Math.Sin(angle*3+.6f)+5*(float)Math.Cos(angle*5-1);
    /// <summary>
    /// Stricter than Contains: a 3-unit margin and a narrower height band, against 12 units in
    /// Contains.
    /// </summary>
    public static bool InsideTravelBounds(float x,float y,float z){return y>= -50&&y<=190&&Radius(x,z)<=BoundaryRadius((float)Math.Atan2(z,x))+3;}
    public static bool Contains(float x,float y,float z){return y>= -65&&y<=210&&Radius(x,z)<=BoundaryRadius((float)Math.Atan2(z,x))+12;}
    static float Radius(float x,float z)=>(float)Math.Sqrt(x*x+z*z);
    /// <summary>
    /// Picks the setting with the lowest squared distance scaled by its radius, plus a small noise
    /// jitter so borders between settings are ragged. At a centre the score is only the noise term;
    /// at one radius it is about 1.
    /// </summary>
    public static int Setting(float x,float z){var best=0;var score=float.MaxValue;for(var i=0;i<Settings.Length;i++){var s=Settings[i];var dx=x-s.X;var dz=z-s.Z;var value=(dx*dx+dz*dz)/(s.Radius*s.Radius)+N(x*.045f,z*.045f,123+i)*.15f;if(value<score){score=value;best=i;}}return best;}
    public static int Family(float x,float z)=>FamilyAtHeight(x,z,Height(x,z));
    /// <summary>
    /// North of z=75 and above a noise-varied height near 61, the alpine family 4 overrides the
    /// nearest setting.
    /// </summary>
    public static int FamilyAtHeight(float x,float z,float height)=>(z>75&&height>61+N(x*.027f,z*.027f,834)*5)?4:Settings[Setting(x,z)].Family;
    /// <summary>
    /// Underground points always get floor 6; otherwise each family maps to a floor id, with family
    /// 0 falling to the default.
    /// </summary>
    public static int EnvironmentFloor(float x,float y,float z)=>IsUnderground(x,y,z)?6:Family(x,z)switch{1=>3,2=>1,3=>6,4=>13,5=>12,_=>2};
    /// <summary>
    /// Inside the chamber, meaning within 24 units of district 5 (576 = 24²) and within its height
    /// band, or near a cave path, inside the tunnel's vertical band and at least 2.5 below the
    /// ground.
    /// </summary>
    public static bool IsUnderground(float x,float y,float z){var c=P(5);var dx=x-c.X;var dz=z-c.Z;if(dx*dx+dz*dz<576&&y>=c.Y-1&&y<c.Y+10)return true;return CaveDistance(x,z,out var floor)<9&&y>=floor-1&&y<floor+8&&y<Height(x,z)-2.5f;}
    /// <summary>
    /// Clamped to .1–1.
    /// </summary>
    public static float Density(float x,float z)=>Math.Max(.1f,Math.Min(1,.62f+N(x*.034f,z*.034f,193)*.3f+N(x*.11f,z*.11f,827)*.18f));
    /// <summary>
    /// Uses eased height so route heights match the flattening in Height.
    /// </summary>
    public static float RouteDistance(float x,float z){return Nearest(Routes,x,z,out _,true);}
    public static float CaveDistance(float x,float z,out float height){return Nearest(Caves,x,z,out height,false);}
    public static float RiverDistance(float x,float z,out float height){return Nearest(CurvedRiverChannel,x,z,out height,false);}
    public static float RiverHalfWidth(float x,float z){return 4.4f+N(x*.08f,z*.08f,815)*1.1f;}
    public static float WaterAt(float x,float z)=>WaterAt(x,z,Height(x,z));
    /// <summary>
    /// Checks the river first, then the lake. Ground may sit up to .15 above the water and still
    /// count as wet. NegativeInfinity means no water here.
    /// </summary>
    public static float WaterAt(float x,float z,float ground)
    {
        if(RiverDistance(x,z,out var water)<RiverHalfWidth(x,z)+12&&ground<=water+.15f)return water;
        if(LakeMask(x,z)>.09f&&ground<=WaterLevel+.15f)return WaterLevel;
        return float.NegativeInfinity;
    }
    /// <summary>
    /// Projects the point onto each segment with t clamped to 0–1, keeps the squared distance of
    /// the closest segment and interpolates height along it. Example: segment (0,0,0)–(10,4,0) and
    /// query (5,3) give t=.5 and distance 3. With no paths the result is sqrt(float.MaxValue) and
    /// height 0.
    /// </summary>
    static float Nearest(RealmPoint[][] paths,float x,float z,out float height,bool ease=false){
        var best=float.MaxValue;height=0;
        foreach(var path in paths)for(var i=1;i<path.Length;i++){
            var a=path[i-1];var b=path[i];var vx=b.X-a.X;var vz=b.Z-a.Z;
            var t=Math.Max(0,Math.Min(1,((x-a.X)*vx+(z-a.Z)*vz)/(vx*vx+vz*vz)));
            var px=x-a.X-vx*t;var pz=z-a.Z-vz*t;var distance=px*px+pz*pz;
            if(distance<best){best=distance;height=a.Y+(b.Y-a.Y)*(ease?S(t):t);}}
        return (float)Math.Sqrt(best);
    }
    /// <summary>
    /// Order matters. The base relief comes first. Lake, river and lake rim carve it; routes and
    /// buildings flatten it. The river is re-carved away from routes, and the fortress plateau is
    /// applied. Coast and far-field rises are added, the legacy basin is blended back, and building
    /// interiors are clamped last.
    /// </summary>
    public static float Height(float x,float z){
        var uneven=N(x*.012f,z*.012f,671);var broader=N(x*.048f,z*.048f,713);var surface=N(x*.22f,z*.22f,391)*.28f;
        // 15 plus two raised masses minus a central depression, then three noise octaves.
        var height=15+76*G(x,z,25,137,118,79)+24*G(x,z,124,62,65,90)-30*G(x,z,13,-28,84,69);height+=uneven*6+broader*2.8f+surface;
        // The lake pulls the ground toward about -9. The river mask then drags the ground to 1.6
        // below the river surface inside the half width, fading over a band scaled by 12.
        var lake=LakeMask(x,z);height=height*(1-lake)+(-9+broader*.5f+surface)*lake;var riverDistance=RiverDistance(x,z,out var riverHeight);var waterMask=1-S((riverDistance-RiverHalfWidth(x,z))/12);height+=(riverHeight-1.6f+surface*.25f-height)*waterMask;
        // Within the lake, the rim mask lifts the floor near two small Gaussian spots, leaving the
        // lake bed elsewhere.
        var rimMask=G(x,z,21,-34,23,16)+G(x,z,35,-39,11,15)*.55f;var lakeFloor=-2.4f+broader*.32f;if(lake>.1f)height=Math.Max(height,-9+(lakeFloor+9)*S((rimMask-.18f)/.67f));
        var routeDistance=Nearest(Routes,x,z,out var routeHeight,true);var path=1-S((routeDistance-3.5f)/25);height+=(routeHeight+surface*.14f-height)*path;
        // Takes the single strongest building influence rather than a sum, so overlapping
        // buildings do not push past a floor.
        var buildingMask=0f;var floor=0f;foreach(var building in Buildings){var m=1-S(Math.Max(0,building.Distance(x,z))/14f);if(m>buildingMask){buildingMask=m;floor=building.Floor.Y-.32f;}}height+=(floor-height)*buildingMask;
        // The route pass may have filled the channel, so the river is carved again, but only more
        // than 9 units from a route, which keeps crossings intact.
        if(routeDistance>9)height+=(riverHeight-1.6f+surface*.25f-height)*waterMask;
        // Levels a plateau around district 7 just below its centre height.
        var center=P(7);var distanceFromFortress=Radius(x-center.X,z-center.Z);var fortressFloor=center.Y-.16f;var fortressMask=1-S((distanceFromFortress-7)/18);height+=(fortressFloor-height)*fortressMask;
        // Raises a coast ridge near the boundary, suppressed along routes so roads can reach the
        // edge.
        var radius=Radius(x,z);var boundary=BoundaryRadius((float)Math.Atan2(z,x));var coast=S((radius-(boundary-16))/37)*(30+N(x*.017f,z*.017f,329)*16);height+=coast*S((routeDistance-5)/25);
        if(radius>260)height+=S((radius-260)/170)*(35+N(x*.009f,z*.009f,179)*31);
        // The old accessible basin remains intact beneath the new continent.  Blend it back in
        // over its own footprint so entering the ruin does not change while the world was added.
        var oldBasinDistance=Radius(x+94,z+132);var oldBasinMask=1-S((oldBasinDistance-33)/25);
        if(oldBasinMask>0)height+=(LegacyBasinLayout.Height(x,z)-height)*oldBasinMask;
        // Any point inside a footprint ends at least .28 below its floor.
        foreach(var building in Buildings)if(building.Distance(x,z)<.1f)height=Math.Min(height,building.Floor.Y-.28f);
        return height;
    }
    /// <summary>
    /// Adds distant mountain massifs for rendering only. They apply from z=120 northward and fade
    /// in beyond radius 250, while Height and gameplay stay unchanged.
    /// </summary>
    public static float VisualHeight(float x,float z)
    {
        var field=Height(x,z);var radius=Radius(x,z);var outerMask=S((radius-250)/150);
        if(z<120)return field;
        var massif=185*G(x,z,-340,470,150,170)+245*G(x,z,180,535,130,170)+165*G(x,z,480,305,150,130);
        var ridge=(1-Math.Abs(N(x*.018f,z*.018f,932)))*22+N(x*.052f,z*.052f,193)*9;
        return field+outerMask*Math.Max(0,massif+ridge);
    }
    public static int VisualFamily(float x,float z)=>z>160&&VisualHeight(x,z)>112?4:Family(x,z);
    public static float FoundationHalfX(int id) => id switch { 7 => 10, 0 => 9, 3 => 11, _ => 7 };
    public static float FoundationHalfZ(int id) => id switch { 7 => 9, 0 => 7, _ => 6 };
    /// <summary>
    /// Analytic counterpart of BasinRevision2SurfaceGrid.Reserved, clearing routes, buildings, the
    /// fortress and caves by the given radius.
    /// </summary>
    public static bool Reserved(float x,float z,float radius)
    {
        if(RouteDistance(x,z)<3.2f+radius)return true;
        foreach(var b in Buildings)if(b.Distance(x,z)<radius+1.0f)return true;
        var f=P(7);if(Radius(x-f.X,z-f.Z)<10+radius)return true;
        if(CaveDistance(x,z,out _)<6+radius)return true;
        return false;
    }
    /// <summary>
    /// An ellipse centred at (14,-25) with semi-axes 54 and 43, edge-jittered by noise. The mask is
    /// 1 inside and falls off past about .66 of the normalized radius.
    /// </summary>
    public static float LakeMask(float x,float z){var nx=(x-14)/54f;var nz=(z+25)/43f;var d=(float)Math.Sqrt(nx*nx+nz*nz)+N(x*.055f,z*.055f,417)*.12f;return 1-S((d-.66f)/.48f);}
    public static bool CaveOpening(float x,float z){var distance=CaveDistance(x,z,out var floor);var surface=Height(x,z);return CaveOpening(distance,floor,surface);}
    /// <summary>
    /// Within 6.4 of a cave path, where the ground is no lower than .6 below the tunnel floor and
    /// less than 12 above it.
    /// </summary>
    public static bool CaveOpening(float distance,float floor,float surface)=>distance<6.4f&&surface>=floor-.6f&&surface<floor+12;
    /// <summary>
    /// Splits each unit cell along the (1,0)–(0,1) diagonal and interpolates on one triangle, the
    /// same scheme the grid uses. At fx=fz=.25 it returns h00+.25(h10-h00)+.25(h01-h00).
    /// </summary>
    public static float CollisionHeight(float x,float z)
    {
        var ax=(float)Math.Floor(x);var az=(float)Math.Floor(z);var fx=x-ax;var fz=z-az;
        var h00=Height(ax,az);var h10=Height(ax+1,az);var h01=Height(ax,az+1);var h11=Height(ax+1,az+1);
        return fx+fz<=1?h00+(h10-h00)*fx+(h01-h00)*fz:h11+(h01-h11)*(1-fx)+(h10-h11)*(1-fz);
    }
}
/// <summary>
/// Caches layout queries on a 449×449 integer grid covering ±224.
/// </summary>
public sealed class BasinRevision2SurfaceGrid
{
    public const int Half=BasinRevision2Layout.SupportHalfSize; public const int Size=Half*2+1;
    /// <summary>
    /// Row-major arrays indexed by (z+Half)*Size+x+Half.
    /// </summary>
    readonly float[] _heights=new float[Size*Size]; readonly float[] _routes=new float[Size*Size]; readonly float[] _caves=new float[Size*Size]; readonly float[] _water=new float[Size*Size]; readonly byte[] _families=new byte[Size*Size]; readonly bool[] _openings=new bool[Size*Size];
    /// <summary>
    /// Only Build creates instances.
    /// </summary>
    BasinRevision2SurfaceGrid(){}
    /// <summary>
    /// Runs two passes: the second reads heights through grid.Height, so all heights must be stored
    /// first. Cancellation is checked once per row.
    /// </summary>
    public static BasinRevision2SurfaceGrid Build(System.Threading.CancellationToken cancellation=default)
    {
        var grid=new BasinRevision2SurfaceGrid();
        for(var z=-Half;z<=Half;z++)
        {
            cancellation.ThrowIfCancellationRequested();
            for(var x=-Half;x<=Half;x++)
            {
                var index=(z+Half)*Size+x+Half;
                var height=BasinRevision2Layout.Height(x,z);
                // On border columns and rows, heights are linearly interpolated between samples 8
                // units apart. Example: x=224, z=13 blends Height(224,8) and Height(224,16) at
                // 5/8. At corners the row rule runs second and wins.
                if(Math.Abs(x)==Half){var a=(int)Math.Floor(z/8f)*8;height=Lerp(BasinRevision2Layout.Height(x,a),BasinRevision2Layout.Height(x,a+8),(z-a)/8f);}
                if(Math.Abs(z)==Half){var a=(int)Math.Floor(x/8f)*8;height=Lerp(BasinRevision2Layout.Height(a,z),BasinRevision2Layout.Height(a+8,z),(x-a)/8f);}
                grid._heights[index]=height;
                grid._routes[index]=BasinRevision2Layout.RouteDistance(x,z);
                grid._caves[index]=BasinRevision2Layout.CaveDistance(x,z,out _);
                // Uses the adjusted height so water agrees with the stored surface.
                grid._water[index]=BasinRevision2Layout.WaterAt(x,z,height);
                grid._families[index]=(byte)BasinRevision2Layout.FamilyAtHeight(x,z,height);
            }
        }
        for(var z=-Half;z<Half;z++)
        {
            cancellation.ThrowIfCancellationRequested();
            for(var x=-Half;x<Half;x++)
            {
                // Samples each cell centre and stores the result at the cell's lower-left index;
                // the last row and column stay false.
                var distance=BasinRevision2Layout.CaveDistance(x+.5f,z+.5f,out var floor);
                grid._openings[(z+Half)*Size+x+Half]=BasinRevision2Layout.CaveOpening(distance,floor,grid.Height(x+.5f,z+.5f));
            }
        }
        return grid;
    }
    static float Lerp(float a,float b,float t)=>a+(b-a)*t;
    /// <summary>
    /// Rounds to the nearest sample and clamps, so points outside the grid read edge values.
    /// </summary>
    static int Index(float x,float z)=>Math.Max(0,Math.Min(Size-1,(int)Math.Round(z)+Half))*Size+Math.Max(0,Math.Min(Size-1,(int)Math.Round(x)+Half));
    public float Height(float x,float z)
    {
        // Outside the grid, the analytic triangulated height takes over.
        if(x<-Half||x>Half||z<-Half||z>Half)return BasinRevision2Layout.CollisionHeight(x,z);
        // Clamping to Half-1 lets x or z equal to Half use the last cell with a fraction of 1.
        var ax=Math.Min(Half-1,(int)Math.Floor(x)); var az=Math.Min(Half-1,(int)Math.Floor(z)); var fx=x-ax; var fz=z-az;
        var i=(az+Half)*Size+ax+Half; var h00=_heights[i]; var h10=_heights[i+1]; var h01=_heights[i+Size]; var h11=_heights[i+Size+1];
        return fx+fz<=1 ? h00+(h10-h00)*fx+(h01-h00)*fz : h11+(h01-h11)*(1-fx)+(h10-h11)*(1-fz);
    }
    public int Family(float x,float z)=>_families[Index(x,z)];
    public float Water(float x,float z)=>_water[Index(x,z)];
    public float RouteDistance(float x,float z)=>_routes[Index(x,z)];
    public bool Reserved(float x,float z,float margin)
    {
        var index=Index(x,z);
        // The extra .72 slightly exceeds half a cell diagonal (about .707), the furthest x,z can
        // lie from the sample it rounds to.
        if(_routes[index]<3.2f+margin+.72f||_caves[index]<6+margin+.72f)return true;
        foreach(var building in BasinRevision2Layout.Buildings)if(building.Distance(x,z)<1+margin)return true;
        var c=BasinRevision2Layout.Districts[7].Center;var dx=x-c.X;var dz=z-c.Z;return dx*dx+dz*dz<(10+margin)*(10+margin);
    }
    /// <summary>
    /// Flooring picks the cell containing the point, matching how Build stored the cell-centre
    /// samples.
    /// </summary>
    public bool Opening(float x,float z)=>_openings[Index((float)Math.Floor(x),(float)Math.Floor(z))];
}
