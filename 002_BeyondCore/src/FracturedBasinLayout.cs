/*
 * Defines a fixed terrain layout as static data and the functions that read it: named districts,
 * route and escape polylines, cave spines smoothed into centrelines, a gorge river, buildings and
 * climate settings. Height is the central query. RawHeight starts from Gaussian bumps and noise,
 * then blends the current value in turn toward lake, river, route, building, cave-roof and
 * boundary-mountain targets, so later steps win where they overlap. Height then reshapes the apron
 * in front of each cave mouth. Distance, water, cave, climate and reservation queries all read the
 * same polylines through Nearest or CaveStation, so editing a path moves every derived surface
 * with it. Static fields initialise in declaration order, so each table must stay below the tables
 * it reads.
 */
namespace Beyond.Core;

public static class FracturedBasinLayout
{
    public const int Revision = 6;
    public const int SupportHalfSize=224, VisualHalfSize=768;
    public const float CaveHalfWidth=8.6f;
    public const float CaveCutHalfWidth=7.6f;
    public const float CaveRoofCover=14f;
    public const float CaveApronLength=12f;
    public const float WaterLevel=-4f, LakeMaximumDepth=1.8f;
    /// <summary>
    /// Indexes Districts by array position, so P(5) and the like depend on the array order; as
    /// written, each district's first constructor argument equals its position.
    /// </summary>
    static RealmPoint P(int id) => Districts[id].Center;
    /// <summary>
    /// True only for two combinations. A preview basin needs amount 1 and layout equal to revision,
    /// for example (true,true,1,6) with the default revision 6. A non-basin visit needs layout 0
    /// and amount 1 for preview or 0 otherwise. A basin without preview, or a revision outside
    /// 1..Revision, always fails.
    /// </summary>
    public static bool VisitModeMatches(bool preview,bool basin,int amount,int layout,int revision=Revision)
    {
        return (!basin || preview) && revision>=1 && revision<=Revision &&
            amount==(preview?1:0) && layout==(basin?revision:0);
    }
    /// <summary>
    /// Must be initialised before Routes, CaveWaypoints and EscapeRoutes, because their P calls
    /// read it during static initialisation.
    /// </summary>
    public static readonly System.Collections.Generic.IReadOnlyList<RealmDistrict> Districts=System.Array.AsReadOnly(new RealmDistrict[]{
        new(0,"Lantern Shelf",-96f,14f,-140f),
        new(1,"Whispercut Valley",-132f,16f,-16f),new(2,"Mirrorfen",24f,-2f,-36f),new(3,"The Hanging Wood",114f,34f,54f),
        new(4,"Sunderfall Gorge",134f,12f,-70f),new(5,"The Undervein",-38f,-10f,34f),new(6,"Glasswind Saddle",-68f,58f,126f),
        new(7,"The Broken Crown",38f,86f,128f),new(8,"Cinder Garden",54f,12f,-136f)});
    /// <summary>
    /// Polylines that Nearest measures segment by segment. Some rows start at a waypoint of another
    /// row, which forms a branch. The last three rows link the network to the first point of each
    /// cave spine: (-125,17,14), (-136,40,108) and (-62,-2,-42).
    /// </summary>
    public static readonly RealmPoint[][] Routes={
        new[]{P(0),new RealmPoint(-142,15,-98),P(1)},new[]{P(1),new RealmPoint(-162,27,49),new RealmPoint(-134,40,100),P(6)},
        new[]{P(6),new RealmPoint(-34,64,166),new RealmPoint(20,69,169),new RealmPoint(-8,76,113),new RealmPoint(64,82,94),P(7)},
        new[]{P(7),new RealmPoint(110,72,156),new RealmPoint(157,57,115),P(3)},new[]{P(3),new RealmPoint(128,24,10),new RealmPoint(117,18,-35),P(4)},
        new[]{P(4),new RealmPoint(126,13,-127),P(8)},new[]{P(8),new RealmPoint(-12,12,-165),P(0)},
        new[]{P(1),new RealmPoint(-92,5,-65),new RealmPoint(-56,-2,-65),new RealmPoint(12,-2,-66),new RealmPoint(35,-2,-66),new RealmPoint(70,0,-65),P(4)},
        new[]{new RealmPoint(-56,-2,-65),new RealmPoint(-10,3,-108),P(8)},
        new[]{P(1),new RealmPoint(-70,3,12),new RealmPoint(-20,-2,18),new RealmPoint(35,10,24),P(3)},
        new[]{P(2),new RealmPoint(35,-2,-66)},new[]{new RealmPoint(70,0,-65),new RealmPoint(80,12,-12),P(3)},
        new[]{P(1),new RealmPoint(-125,17,14)},
        new[]{new RealmPoint(-134,40,100),new RealmPoint(-136,40,108)},new[]{new RealmPoint(-56,-2,-65),new RealmPoint(-62,-2,-42)}};
    // Hand-drawn cave spines; every one ends in The Undervein.
    static readonly RealmPoint[][] CaveWaypoints={
        new[]{new RealmPoint(-125,17,14),new RealmPoint(-128,11,35),new RealmPoint(-113,4,55),new RealmPoint(-88,-3,57),new RealmPoint(-63,-10,34),P(5)},
        new[]{new RealmPoint(-136,40,108),new RealmPoint(-129,35,126),new RealmPoint(-113,30,136),new RealmPoint(-94,24,137),new RealmPoint(-78,19,132),new RealmPoint(-70,13,115),new RealmPoint(-64,5,90),new RealmPoint(-53,-2,70),new RealmPoint(-38,-10,45),P(5)},
        new[]{new RealmPoint(-62,-2,-42),new RealmPoint(-77,-4,-18),new RealmPoint(-65,-10,9),P(5)}};
    // The topology is authored. The centre between every adjacent waypoint is an equal-weight Catmull-Rom
    // interpolating spline. All cave queries derive from this one centreline.
    public static readonly RealmPoint[][] Caves=SmoothCaves();
    /// <summary>
    /// Each height appears at two consecutive points (24, 10, -4), so MakeRiver keeps those
    /// stretches level and eases the drops between them.
    /// </summary>
    public static readonly RealmPoint[] GorgeWater={new(177,24,36),new(177,24,12),new(176,10,-2),new(176,10,-26),new(177,-4,-44),new(168,-4,-58)};
    static readonly RealmPoint[][] GorgeChannel={GorgeWater};
    // Shape, waypoints and each bank follow the centreline spline.
    public static readonly RealmPoint[] CurvedRiver=MakeRiver();
    static readonly RealmPoint[][] CurvedRiverChannel={CurvedRiver};
    static readonly BasinBuilding[] OriginalBuildings={
        new(0,BasinBuildingKind.GateHall,-9,-8,4,6,0),new(0,BasinBuildingKind.BrokenTower,9,7,7,7,0),
        new(2,BasinBuildingKind.RuinedHall,-6,2,4,8,0),new(2,BasinBuildingKind.BrokenTower,7,4,6,6,0),
        new(2,BasinBuildingKind.RuinedHall,0,-9,4,4,90),new(3,BasinBuildingKind.TimberHall,-4,8,8,8,0),
        new(3,BasinBuildingKind.TimberHall,-20,10,4,6,0)};
    /// <summary>
    /// Collects the fixed buildings first, then BasinPlace.Expansions, then one building for each
    /// BasinPlace whose HasBuilding is set. Order matters in RawHeight, where later buildings
    /// override earlier ones where they overlap.
    /// </summary>
    static BasinBuilding[] AllBuildings()
    {
        var a=new System.Collections.Generic.List<BasinBuilding>(OriginalBuildings);
        a.AddRange(BasinPlace.Expansions);
        foreach(var p in BasinPlace.All) if(p.HasBuilding)a.Add(p.Building());
        return a.ToArray();
    }
    public static readonly BasinBuilding[] Buildings=AllBuildings();
    /// <summary>
    /// Each row starts beside the gorge water and ends on a point already in Routes, either
    /// (128,24,10), P(4) or (126,13,-127), so every escape path rejoins the route network.
    /// </summary>
    public static readonly RealmPoint[][] EscapeRoutes={
        new[]{new RealmPoint(177,22.4f,24),new RealmPoint(169,24.6f,24),new RealmPoint(156,24.9f,24),new RealmPoint(158,23,5),new RealmPoint(128,24,10)},
        new[]{new RealmPoint(176,8.4f,-14),new RealmPoint(168,10.5f,-14),new RealmPoint(157,12,-21),new RealmPoint(148,14,-38),P(4)},
        new[]{new RealmPoint(177,-5.6f,-46),new RealmPoint(184,-3.2f,-46),new RealmPoint(181,1,-62),new RealmPoint(168,6,-80),new RealmPoint(151,12,-96),new RealmPoint(126,13,-127)}};
    /// <summary>
    /// Setting picks a row by distance to (cx, cz) relative to rad. Family is the climate index
    /// that FamilyAtHeight and EnvironmentFloor map on.
    /// </summary>
    public static readonly (string Name,int Family,float cx,float cz,float rad)[] Settings=
    {
        ("Rootlit forest",0,-94,-132,47),("Fern ravine",0,140,5,45),("Old-growth grove",0,110,68,56),
        ("Reed marsh",1,-10,7,35),("Drowned fen",1,26,-35,43),("Overgrown shore",1,58,-16,30),
        ("Ochre dunes",2,-130,-65,45),("Dry oasis",2,-103,-12,35),("Wind-carved badlands",2,-158,42,44),
        ("Stonevein threshold",3,-123,14,25),("Crystal grotto",3,-62,40,25),("Crypt threshold",3,-86,101,22),
        ("Alpine pass",4,-72,132,50),("Frozen tarn",4,-27,157,35),("Wind-scoured summit",4,41,132,56),
        ("Emberwood",5,109,-119,43),("Lower Emberwood",5,55,-137,43),("Star-lit high ruin",4,89,117,27)};
    /// <summary>
    /// Holds as many entries as Settings, 18.
    /// </summary>
    public static readonly (float,float,int,int,float,float)[] Composition=
    {
        (.8f,1f,4,310,.6f,.22f),(.55f,.85f,6,370,.5f,.18f),(.95f,1.15f,3,270,.45f,.35f),
        (.16f,.8f,3,330,.25f,.12f),(.42f,1f,4,300,.55f,.25f),(.36f,.9f,5,340,.5f,.18f),
        (.015f,.6f,1,150,.35f,0f),(.13f,.65f,3,170,.45f,.05f),(0f,.6f,1,220,.85f,0f),
        (0f,1f,2,210,.9f,0f),(0f,1f,2,190,.8f,0f),(0f,1f,2,220,.7f,0f),
        (.22f,.65f,1,160,.65f,.08f),(.02f,.55f,1,120,.4f,0f),(0f,.6f,0,220,.9f,0f),
        (.75f,.85f,4,260,.65f,.35f),(.78f,.95f,4,290,.55f,.3f),(0f,.6f,1,250,.85f,0f)};
    /// <summary>
    /// These ids are the ones that FoundationHalfX and FoundationHalfZ give explicit sizes for,
    /// except id 2, which takes the default values.
    /// </summary>
    public static readonly int[] FoundationDistricts={0,2,3,7};
    /// <summary>
    /// Produces 12 samples for each of the five GorgeWater segments plus the final point, 61 points
    /// in all.
    /// </summary>
    static RealmPoint[] MakeRiver()
    {
        var a=new System.Collections.Generic.List<RealmPoint>();
        for(int i=0;i<GorgeWater.Length-1;i++)
        {
            // At the ends, the missing neighbour is replaced by the endpoint itself, so the curve
            // still passes through the first and last waypoints.
            var p0=GorgeWater[System.Math.Max(0,i-1)];var p1=GorgeWater[i];var p2=GorgeWater[i+1];var p3=GorgeWater[System.Math.Min(GorgeWater.Length-1,i+2)];
            for(int n=0;n<12;n++)
            {
                float t=n/12f,u=t*t,v=u*t;
                float C(float a0,float a1,float a2,float a3)=>0.5f*(2*a1+(-a0+a2)*t+(2*a0-5*a1+4*a2-a3)*u+(-a0+3*a1-3*a2+a3)*v);
                // X and Z follow the spline, but Y is eased with S between the two segment
                // heights. Level pairs such as 24 to 24 stay level instead of overshooting as a
                // spline would.
                a.Add(new RealmPoint(C(p0.X,p1.X,p2.X,p3.X),p1.Y+(p2.Y-p1.Y)*S(t),C(p0.Z,p1.Z,p2.Z,p3.Z)));
            }
        }
        a.Add(GorgeWater[^1]);return a.ToArray();
    }
    /// <summary>
    /// A spine with w waypoints yields 6·(w−1)+1 points. The three spines give 31, 55 and 19. The
    /// first point equals the first waypoint because the spline at t=0 returns p1.
    /// </summary>
    static RealmPoint[][] SmoothCaves()
    {
        var all=new RealmPoint[CaveWaypoints.Length][];
        for(int c=0;c<all.Length;c++)
        {
            var w=CaveWaypoints[c];var list=new System.Collections.Generic.List<RealmPoint>();
            for(int i=0;i<w.Length-1;i++)
            {
                var p0=w[System.Math.Max(0,i-1)];var p1=w[i];var p2=w[i+1];var p3=w[System.Math.Min(w.Length-1,i+2)];
                var arc=new RealmPoint[7];var along=new float[7];
                for(int n=0;n<=6;n++)
                {
                    float t=n/6f,u=t*t,v=u*t;
                    float C(float a,float b,float d,float e)=>0.5f*(2*b+(-a+d)*t+(2*a-5*b+4*d-e)*u+(-a+3*b-3*d+e)*v);
                    arc[n]=new RealmPoint(C(p0.X,p1.X,p2.X,p3.X),0,C(p0.Z,p1.Z,p2.Z,p3.Z));
                    // Accumulates horizontal chord length along the seven samples. along[6]
                    // approximates the segment's arc length, so consecutive waypoints must differ
                    // in X or Z.
                    if(n>0){float dx=arc[n].X-arc[n-1].X,dz=arc[n].Z-arc[n-1].Z;along[n]=along[n-1]+System.MathF.Sqrt(dx*dx+dz*dz);}
                }
                // Height rises linearly with distance travelled rather than with t, so the floor
                // slope stays even on tight bends. Sample 6 is skipped because the next segment
                // starts at that same point.
                for(int n=0;n<6;n++)list.Add(new(arc[n].X,p1.Y+(p2.Y-p1.Y)*along[n]/along[6],arc[n].Z));
            }
            // Appends the final waypoint, P(5), which the loop never emits.
            list.Add(w[^1]);all[c]=list.ToArray();
        }
        return all;
    }
    static float S(float t)=>LandscapePreviewLayout.Smooth(t);
    static float N(float x,float z,int seed)=>LandscapePreviewLayout.Noise(x,z,seed);
    static float G(float x,float z,float cx,float cz,float rx,float rz)=>
        (float)System.Math.Exp(-((x-cx)*(x-cx)/(rx*rx)+(z-cz)*(z-cz)/(rz*rz)));
    /// <summary>
    /// Wobbles between 186 and 212. At angle 0: 199 + 8·sin(0.6) + 5·cos(−1) ≈ 199 + 4.5 + 2.7 =
    /// 206.2.
    /// </summary>
    public static float BoundaryRadius(float angle)=>203-4+8*(float)System.Math.Sin(angle*3+.6f)+5*(float)System.Math.Cos(angle*5-1);
    /// <summary>
    /// Anything inside the enclave passes. Otherwise the test uses a fixed height band and a
    /// horizontal radius at most 3 beyond the wobbling boundary.
    /// </summary>
    public static bool InsideTravelBounds(float x,float y,float z)
    {
        if(AuricEnclaveLayout.Contains(x,y,z))return true;
        float a=(float)System.Math.Atan2(z,x);return y>=-50&&y<=190&&Radius(x,z)<=BoundaryRadius(a)+3;
    }
    /// <summary>
    /// A wider envelope than InsideTravelBounds: a taller height band and a 12-unit margin past the
    /// boundary.
    /// </summary>
    public static bool Contains(float x,float y,float z)
        => AuricEnclaveLayout.Contains(x,y,z)||y>=-65&&y<=210&&
        Radius(x,z)<=BoundaryRadius((float)System.Math.Atan2(z,x))+CaveApronLength;

    static float Radius(float x,float z)=>System.MathF.Sqrt(x*x+z*z);
    /// <summary>
    /// Scores each setting by squared distance divided by its squared radius, plus a small
    /// per-setting noise term with seed 123+i. The lowest score wins. At (-10,7) the Reed marsh
    /// term is only its noise, about ±0.15. On ties the earlier index is kept.
    /// </summary>
    public static int Setting(float x,float z)
    {
        int s=0;float best=float.MaxValue;
        for(int i=0;i<Settings.Length;i++)
        {
            var p=Settings[i];float dx=x-p.cx,dz=z-p.cz;float n=N(x*.045f,z*.045f,123+i)*.15f;
            float score=(dx*dx+dz*dz)/(p.rad*p.rad)+n;if(score<best){best=score;s=i;}
        }
        return s;
    }
    public static int Family(float x,float z)
    {
        return FamilyAtHeight(x,z,Height(x,z));
    }
    /// <summary>
    /// North of z=75, ground above a noise-wobbled 61 forces family 4 regardless of setting.
    /// Otherwise the host setting's family applies unless BasinPlanting.LakeForest reports true,
    /// which yields 0.
    /// </summary>
    public static int FamilyAtHeight(float x,float z,float height)
    {
        if(z > 75f && height > 61f+N(x*.027f,z*.027f,834)*5f) return 4;
        int host=Settings[Setting(x,z)].Family;
        return BasinPlanting.LakeForest(x,z,height)?0:host;
    }
    /// <summary>
    /// Underground points always map to 6 before climate is considered. Family 0 and any unlisted
    /// value fall to 2.
    /// </summary>
    public static int EnvironmentFloor(float x,float y,float z)
    {
        if(IsUnderground(x,y,z))return 6;
        return Family(x,z)switch{1=>3,2=>1,3=>6,4=>13,5=>12,_=>2};
    }
    public static bool IsUnderground(float x,float y,float z)
    {
        // The vestibule is a 24-unit horizontal circle around the chamber centre, spanning from 1
        // below to 10 above its height.
        var lampwright=P(5);float dx=x-lampwright.X,dz=z-lampwright.Z;
        // A modest vestibule above the chamber also counts as underground.
        if(dx*dx+dz*dz<24*24&&y>=lampwright.Y-1&&y<lampwright.Y+10)return true;
        // Corridor points count only within 9 of the centreline, between 1 below and 8 above its
        // floor, and at least 2.5 under the terrain, so a roof must exist overhead.
        float h;float d=CaveDistance(x,z,out h);
        // A large roof makes the corridor read as a cave. The mouth is opened only where the ordinary
        // terrain opens, leaving the ridge as a natural colour break rather than a black doorway.
        return d<9&&y>=h-1&&y<h+8&&y<Height(x,z)-2.5f;
    }
    /// <summary>
    /// Two noise octaves around 0.62, clamped to 0.1..1.
    /// </summary>
    public static float Density(float x,float z)=>System.Math.Max(.1f,System.Math.Min(1,.62f+N(x*.034f,z*.034f,193)*.30f+N(x*.11f,z*.11f,827)*.18f));
    public static float RouteDistance(float x,float z)
    {
        // Route heights are discarded. Only the smaller distance to either network is returned.
        float h;return System.Math.Min(Nearest(Routes,x,z,out h,true),Nearest(EscapeRoutes,x,z,out h,false));
    }
    public static float CaveDistance(float x,float z,out float height)
        => Nearest(Caves,x,z,out height,false);
    public static float RiverDistance(float x,float z,out float height)
    {
        return Nearest(CurvedRiverChannel,x,z,out height,false);
    }
    public static float RiverHalfWidth(float x,float z)=>4.4f+N(x*.08f,z*.08f,815)*1.1f;
    public static float WaterAt(float x,float z)=>WaterAt(x,z,Height(x,z));
    /// <summary>
    /// River water is reported within half-width plus 12 of the curved river when the ground is no
    /// more than 0.15 above its height. Otherwise lake water is reported at −4 where LakeMask
    /// exceeds 0.09 and the ground is at or below −3.85. Anywhere else the result is negative
    /// infinity, meaning dry.
    /// </summary>
    public static float WaterAt(float x,float z,float ground)
    {
        float h;float d=RiverDistance(x,z,out h);
        if(d<RiverHalfWidth(x,z)+CaveApronLength&&ground<=h+.15f)return h;
        return LakeMask(x,z)>.09f&&ground<=WaterLevel+.15f?WaterLevel:
            float.NegativeInfinity;
    }
    /// <summary>
    /// Projects the point onto every segment of every path, with t clamped to 0..1, and keeps the
    /// nearest by squared distance; the earlier segment wins ties. Height is interpolated along
    /// that segment, linearly or eased with S. For segment (0,0,0)→(10,4,0) and point (5,3): t=0.5,
    /// distance 3, linear height 2. With no segments the result is the square root of
    /// float.MaxValue and height stays 0.
    /// </summary>
    static float Nearest(RealmPoint[][] paths,float x,float z,out float height,bool ease=false)
    {
        float best=float.MaxValue;height=0;
        foreach(var path in paths)for(int i=1;i<path.Length;i++)
        {
            var a=path[i-1];var b=path[i];
            float ax=b.X-a.X,az=b.Z-a.Z;
            float t=System.Math.Max(0,System.Math.Min(1,((x-a.X)*ax+(z-a.Z)*az)/(ax*ax+az*az)));
            float dx=x-a.X-ax*t,dz=z-a.Z-az*t,d=dx*dx+dz*dz;
            if(d<best){best=d;height=a.Y+(b.Y-a.Y)*(ease?S(t):t);}
        }
        return System.MathF.Sqrt(best);
    }
    // Raw elevation, blended into the apron in front of each cave mouth.
    public static float Height(float x,float z)
    {
        // Feeds every cave's mouth frame from RawHeight. Callers such as CaveFloorHeight read this
        // blended value, not the raw one.
        float height=RawHeight(x,z);
        foreach(var cave in Caves)
        {
            var start=cave[0];var end=cave[1];
            float tx=end.X-start.X,tz=end.Z-start.Z;float tl=Radius(tx,tz);tx/=tl;tz/=tl;
            // route is the distance along the mouth direction, from cave[0] toward cave[1], and is
            // negative outside. side is the signed lateral offset; positive side matches
            // start+CaveSide.
            float route=(x-start.X)*tx+(z-start.Z)*tz,side=(x-start.X)*tz-(z-start.Z)*tx;
            if(route>=-CaveApronLength-8&&route<=0&&System.Math.Abs(side)<=CaveHalfWidth+4)
            {
                var (sx,sz)=CaveSide(cave,0);
                float low=RawHeight(start.X-sx-tx*CaveApronLength,start.Z-sz-tz*CaveApronLength);
                float high=RawHeight(start.X+sx-tx*CaveApronLength,start.Z+sz-tz*CaveApronLength);
                // across runs from 0 at the low corner to 1 at the high corner. centre runs from 0
                // at 12 before the mouth to 1 at the mouth. At the mouth, centre is 1, so surface
                // equals start.Y. At the outer edge with across 0.5, surface is the mean of low
                // and high.
                float across=System.Math.Max(0f,System.Math.Min(1,(side+CaveHalfWidth)/(CaveHalfWidth*2)));
                float centre=System.Math.Max(0,(route+CaveApronLength)/CaveApronLength);
                float surface=across<=centre?low*(1-centre)+start.Y*centre
                    :low*(1-across)+start.Y*centre+high*(across-centre);
                // Fades in over the first 8 units of the 20-unit box and fades out toward the
                // sides past 4 units of offset, so the box edges join raw terrain.
                float blend=S((route+CaveApronLength+8)/8)*(1-S((System.Math.Abs(side)-4)/CaveHalfWidth));
                height+=(surface-height)*blend;
            }
        }
        return height;
    }

    static float RawHeight(float x,float z)
    {
        // Three Gaussian bumps set the coarse shape: a large highland, a smaller rise and a
        // central depression. Three noise scales add variation.
        float basin=N(x*.012f,z*.012f,671),ridge=N(x*.048f,z*.048f,713),detail=N(x*.22f,z*.22f,391)*.28f;
        float h=15+76*G(x,z,25,137,118,79)+24*G(x,z,124,62,65,90)-30*G(x,z,13,-28,84,69);
        h+=basin*6+ridge*2.8f+detail;
        // m blends the ground toward a lake bed near −9.
        float m=LakeMask(x,z);h=h*(1-m)+(-9+ridge*.5f+detail)*m;
        float d=RiverDistance(x,z,out float rh);
        // rb pulls the ground toward 1.6 below the river surface, weakening with distance past the
        // river's half-width over 12 units.
        float rb=1-S((d-RiverHalfWidth(x,z))/CaveApronLength);h+=(rh-1.6f+detail*.25f-h)*rb;
        float finger=G(x,z,21,-34,23,16)+G(x,z,35,-39,11,15)*.55f;
        float seep=-2.4f+ridge*.32f;
        // Inside the lake, two Gaussian lobes raise the bed to at least a value between −9 and a
        // shallow seep.
        if(m>.1f)h=System.Math.Max(h,-9+(seep+9)*S((finger-.18f)/.67f));
        // The ease argument is 0 at 3.5 units from a route and 1 at 28.5, so roads flatten a wide
        // band toward their eased heights.
        float visible=Nearest(Routes,x,z,out float visibleHeight,true),roadEase=1-S((visible-3.5f)/25);
        h+=(visibleHeight+detail*.14f-h)*roadEase;
        float weight=0,roofFloor=0;
        foreach(var b in Buildings)
        {
            // Only the building with the strongest blend, over a 14-unit reach, sets the target.
            // Overlaps are not averaged here.
            float blend=1-S(System.Math.Max(0,b.Distance(x,z))/CaveRoofCover);
            if(blend>weight){weight=blend;roofFloor=b.Floor.Y-.32f;}
        }
        h+=(roofFloor-h)*weight;
        // More than 9 units from any route, the river pull is applied again after the road and
        // building steps, so the channel bed wins there.
        if(Nearest(Routes,x,z,out float routeHeight,true)>9)h+=(rh-1.6f+detail*.25f-h)*rb;
        // Ground around The Broken Crown rises to meet its centre.
        var cg=P(7);float croot=Radius(x-cg.X,z-cg.Z);
        h+=(cg.Y-.16f-h)*(1-S((croot-7)/18));
        // Far from the settled core, relief begins only after a wide flat transition. Its broad ramp
        // then gives a few blocks per ten metres instead of a nearly vertical rim.
        float boundaryRadius=Radius(x,z),boundary=BoundaryRadius((float)System.Math.Atan2(z,x));
        float massif=S((boundaryRadius-(boundary-16))/37)*(30+N(x*.017f,z*.017f,329)*16);
        h+=massif*S((visible-5)/25);
        // The 'super high' outer transition starts only after the mountain massif has made headway, so the
        // bare upper peaks and snow do not read as a barrier in the middle of the ridged band.
        if(boundaryRadius>260)h+=S((boundaryRadius-260)/170)*(35+N(x*.009f,z*.009f,179)*31);
        float escape=Nearest(EscapeRoutes,x,z,out float escapeHeight,false);
        h+=(escapeHeight-h)*(1-S((escape-3.2f)/7));
        float station=CaveStation(x,z,out float floorHeight,out float coverSeam);
        // station here holds distance from the centreline and coverSeam the arc distance from the
        // mouth. The ground is lifted to floor+14 past the first unit of each cave, within about
        // 12 of its line, so corridors keep a roof.
        float floodedDoor=S((coverSeam-1)/6)*(1-S((station-11.8f)/6));
        // Only raises the ground, never lowers it.
        h+=System.Math.Max(0,floorHeight+CaveRoofCover-h)*floodedDoor;
        var lampWright=P(5);float lampRoot=Radius(x-lampWright.X,z-lampWright.Z);
        // Covers the chamber the same way over a radius of about 24, fading over 13 more.
        h+=System.Math.Max(0,lampWright.Y+CaveRoofCover-h)*(1-S((lampRoot-24)/13));
        float legacyRoot=Radius(x+94,z+132);float legacyTie=1-S((legacyRoot-33)/25);
        if(legacyTie>0)h+=(LegacyBasinLayout.Height(x,z)-h)*legacyTie;
        float buildingOwner=0,buildingSum=0,buildingTarget=0;
        foreach(var p in BasinPlace.All)
        {
            float r=Radius(x-p.Floor.X,z-p.Floor.Z);float blend=1-S((r-(p.Radius+.8f))/6);
            // Weights are blend to the eighth power, so the strongest place dominates an overlap.
            // Blends 0.9 and 0.5 give shares 0.430 and 0.004, about 99% toward the first floor.
            // The pull strength is the largest single blend.
            float wild=blend*blend*(blend*blend),share=wild*wild;
            buildingOwner=System.Math.Max(buildingOwner,blend);buildingSum+=share;
            buildingTarget+=(p.Floor.Y-.32f)*share;
        }
        if(buildingSum>0)h+=(buildingTarget/buildingSum-h)*buildingOwner;
        foreach(var b in Buildings)
        {
            // Each building pulls on its own in list order, so a later building decides where
            // footprints overlap.
            float blend=1-S((b.Distance(x,z)-.8f)/3);
            h+=(b.Floor.Y-.32f-h)*blend;
        }
        // Where m reaches 0.09, the floor is held at −5.8 or higher, which equals WaterLevel minus
        // LakeMaximumDepth. Weaker mask values allow up to 20 lower.
        if(m>0)h=System.Math.Max(h,-5.8f-(1-S(m/.09f))*20);

        return h;
    }
    public static float VisualHeight(float x,float z)
    {
        // South of z=120 the result is exactly Height. Further north, far ramps the added peaks in
        // between radius 250 and 400.
        float h=Height(x,z),far=S((Radius(x,z)-250)/150);if(z<120)return h;
        // Three broad Gaussian peaks lie beyond the playable boundary. A ridged noise term is
        // added, and negative totals are dropped so the far field never lowers the terrain.
        float a=185*G(x,z,-340,470,150,170)+245*G(x,z,180,535,130,170)+165*G(x,z,480,305,150,130),
            s=(1-System.MathF.Abs(N(x*.018f,z*.018f,932)))*22+N(x*.052f,z*.052f,193)*9;return h+far*System.Math.Max(0,a+s);
    }
    public static int VisualFamily(float x,float z)
    {
        // In the far-field visual belt, only snow-capped peaks end up wintry. Everything else stays in
        // its settled climatic family, including the alpine summit and high ridge.
        return z>160&&VisualHeight(x,z)>112?4:Family(x,z);
    }
    /// <summary>
    /// Paired with FoundationHalfZ. Ids not listed get 7 by 6.
    /// </summary>
    public static float FoundationHalfX(int id)=>id==0?9:id==7?10:id==3?11:7;
    public static float FoundationHalfZ(int id)=>id==0?7:id==7?9:6;
    /// <summary>
    /// radius widens every clearance test: 3.2 from routes, 1 from buildings, each place's own
    /// circle, 10 around The Broken Crown and 6 from cave centrelines.
    /// </summary>
    public static bool Reserved(float x,float z,float radius)
    {
        if(RouteDistance(x,z)<3.2f+radius)return true;
        foreach(var b in Buildings)if(b.Distance(x,z)<radius+1)return true;
        // The whole settlement bubble stays free.
        foreach(var p in BasinPlace.All)
        {
            float dx=x-p.Floor.X,dz=z-p.Floor.Z;
            if(dx*dx+dz*dz<(p.Radius+radius)*(p.Radius+radius))return true;
        }
        var cg=P(7);
        if(Radius(x-cg.X,z-cg.Z)<10+radius)return true;
        return CaveDistance(x,z,out _)<6+radius;
    }
    public static float LakeMask(float x,float z)
    {
        // An ellipse centred at (14,−25) with radii 54 and 43. Its normalised distance is wobbled
        // by noise, and the mask fades between about 0.66 and 1.14 of that distance.
        float e=(x-CaveRoofCover)/54,n=(z+25)/43;float d=System.MathF.Sqrt(e*e+n*n)+N(x*.055f,z*.055f,417)*.12f;
        return 1-S((d-.66f)/.48f);
    }
    /// <summary>
    /// Needs all three: near a centreline, terrain between just under the floor and just under the
    /// roof, and an actual floor or apron below.
    /// </summary>
    public static bool CaveOpening(float x,float z)
    {
        float distance=CaveDistance(x,z,out float floor),height=Height(x,z);
        return CaveOpening(distance,floor,height)&&CaveHasFloor(x,z);
    }
    public static bool CaveHasFloor(float x,float z)
    {
        // Negative infinity from CaveFloorHeight means no floor, so the apron box is checked as a
        // fallback.
        if(float.IsFinite(CaveFloorHeight(x,z)))return true;
        foreach(var cave in Caves)
        {
            var start=cave[0];var end=cave[1];
            float tx=end.X-start.X,tz=end.Z-start.Z;float tl=Radius(tx,tz);tx/=tl;tz/=tl;
            float route=(x-start.X)*tx+(z-start.Z)*tz,side=(x-start.X)*tz-(z-start.Z)*tx;
            if(route>=-CaveApronLength&&route<=.01f&&System.Math.Abs(side)<=CaveHalfWidth)return true;
        }
        return false;
    }
    public static bool CaveOpening(float distance,float floor,float surface)
    {
        // The cut opening is narrower than the 8.6 wall half-width.
        return distance<CaveCutHalfWidth&&surface>=floor-.6f&&surface<floor+CaveRoofCover-.2f;
    }

    /// <summary>
    /// Like Nearest over Caves, but floor is always linear. station is the distance along the spine
    /// from cave[0] to the projection. The return value is the distance from the centreline.
    /// </summary>
    public static float CaveStation(float x,float z,out float floor,out float station)
    {
        float best=float.MaxValue;floor=station=0;
        foreach(var cave in Caves)
        {
            float accumulated=0;
            for(int k=1;k<cave.Length;k++)
            {
                var a=cave[k-1];var b=cave[k];float tx=b.X-a.X,tz=b.Z-a.Z,l=Radius(tx,tz);
                float t=System.Math.Max(0,System.Math.Min(1,((x-a.X)*tx+(z-a.Z)*tz)/(l*l)));
                float dx=x-a.X-tx*t,dz=z-a.Z-tz*t,d=dx*dx+dz*dz;
                if(d<best){best=d;floor=a.Y+(b.Y-a.Y)*t;station=accumulated+l*t;}
                accumulated+=l;
            }
        }
        return System.MathF.Sqrt(best);
    }
    // The wall follows the spline's turning direction averaged over neighbouring chords. Sampling the
    // two straight edges of each chord's quad leaves a square envelope whose corners disappear at speed.
    public static (float X,float Z) CaveSide(RealmPoint[] path,int i)
    {
        // Unit normal of the chord from a to b, turned a quarter turn from its direction.
        static (float X,float Z) up(int a,int b,RealmPoint[] path)
        {
            float dx=path[b].X-path[a].X,dz=path[b].Z-path[a].Z,l=Radius(dx,dz);
            return(dz/l,-dx/l);
        }
        // Endpoints use their only chord, so the mouth edge is perpendicular to the first chord.
        var base0=up(System.Math.Max(0,i-1),System.Math.Min(path.Length-1,i+1),path);
        if(i==0||i==path.Length-1)return(base0.X*CaveHalfWidth,base0.Z*CaveHalfWidth);
        var before=up(i-1,i,path);var after=up(i,i+1,path);
        float dx=before.X+after.X,dz=before.Z+after.Z,l=Radius(dx,dz);dx/=l;dz/=l;
        // A plain normal bisector shortens the wall at a turn. Keeping its full projected length on
        // both neighbouring edges gives every floor and the travellable apron a single mitred width.
        float scale=CaveHalfWidth/System.Math.Max(.55f,dx*before.X+dz*before.Z);
        return(dx*scale,dz*scale);
    }
    // The floor extends across the apron, so each corridor has an outside mouth and an inner chamber exit.
    public static float CaveFloorHeight(float x,float z)
    {
        // Starts at negative infinity so callers can test float.IsFinite. Every covering triangle
        // can only raise the result, so the highest surface wins where triangles overlap.
        float best=float.NegativeInfinity;
        // Barycentric test in the XZ plane with a small tolerance, so points on shared edges are
        // not lost. Near-degenerate triangles are skipped, and Y is interpolated from the three
        // corners.
        void Sample(RealmPoint a,RealmPoint b,RealmPoint c)
        {
            float det=(b.Z-c.Z)*(a.X-c.X)+(c.X-b.X)*(a.Z-c.Z);
            if(System.Math.Abs(det)<.00001f)return;
            float u=((b.Z-c.Z)*(x-c.X)+(c.X-b.X)*(z-c.Z))/det;
            float v=((c.Z-a.Z)*(x-c.X)+(a.X-c.X)*(z-c.Z))/det;
            if(u<-.0001f||v<-.0001f||u+v>1.0001f)return;
            best=System.Math.Max(best,a.Y*u+b.Y*v+c.Y*(1-u-v));
        }
        var lampWright=P(5);
        // The chamber is a round room with a gently wavy rim.
        float angle=(float)System.Math.Atan2(z-lampWright.Z,x-lampWright.X);
        float wave=23f+(float)System.Math.Sin(angle*3f)*1.2f+(float)System.Math.Cos(angle*5f)*.8f;
        // The wavy radius is 23 ± up to 2. The floor sits 0.04 below the chamber centre height.
        if(Radius(x-lampWright.X,z-lampWright.Z)<wave)best=lampWright.Y-.04f;
        foreach(var cave in Caves)
        {
            for(int k=1;k<cave.Length;k++)
            {
                var a=cave[k-1];var b=cave[k];
                var (aSideX,aSideZ)=CaveSide(cave,k-1);
                var (bSideX,bSideZ)=CaveSide(cave,k);
                var aLeft=new RealmPoint(a.X+aSideX,a.Y,a.Z+aSideZ);
                var aRight=new RealmPoint(a.X-aSideX,a.Y,a.Z-aSideZ);
                var bLeft=new RealmPoint(b.X+bSideX,b.Y,b.Z+bSideZ);
                var bRight=new RealmPoint(b.X-bSideX,b.Y,b.Z-bSideZ);
                // Each segment's quad, with mitred corners from CaveSide, is split along the
                // aLeft–bRight diagonal.
                Sample(aLeft,bLeft,bRight);Sample(aLeft,bRight,aRight);
            }
        }
        // Link the cut channels back to the ordinary walking surface.
        foreach(var cave in Caves)
        {
            var start=cave[0];var end=cave[1];
            float tx=end.X-start.X,tz=end.Z-start.Z;float tl=Radius(tx,tz);tx/=tl;tz/=tl;
            var(sx,sz)=CaveSide(cave,0);
            var outsideLeft=new RealmPoint(start.X-sx,start.Y,start.Z-sz);
            var outsideRight=new RealmPoint(start.X+sx,start.Y,start.Z+sz);
            float entranceLeftX=outsideLeft.X-tx*CaveApronLength;
            float entranceLeftZ=outsideLeft.Z-tz*CaveApronLength;
            float entranceRightX=outsideRight.X-tx*CaveApronLength;
            float entranceRightZ=outsideRight.Z-tz*CaveApronLength;
            // The outer apron corners take Height, so the ramp meets the surface that Height
            // blends around the mouth.
            var entranceLeft=new RealmPoint(entranceLeftX,Height(entranceLeftX,entranceLeftZ),entranceLeftZ);
            var entranceRight=new RealmPoint(entranceRightX,Height(entranceRightX,entranceRightZ),entranceRightZ);
            Sample(entranceLeft,outsideLeft,outsideRight);Sample(entranceLeft,outsideRight,entranceRight);
        }
        return best;
    }
    public static bool OnCaveApron(float x,float z)
    {
        foreach(var cave in Caves)
        {
            var start=cave[0];var end=cave[1];
            float tx=end.X-start.X,tz=end.Z-start.Z;float tl=Radius(tx,tz);tx/=tl;tz/=tl;
            float route=(x-start.X)*tx+(z-start.Z)*tz,side=(x-start.X)*tz-(z-start.Z)*tx;
            // A slightly shorter and narrower box than the one CaveHasFloor uses, extending 1 unit
            // inside the mouth.
            if(route>=-CaveApronLength+.8f&&route<=1&&System.Math.Abs(side)<CaveCutHalfWidth)return true;
        }
        return false;
    }
    public static float ChamberDoorTop(float x,float z)
    {
        float distance=CaveDistance(x,z,out float floor);
        if(distance>=6.6f)return Districts[5].Center.Y-.84f;
        // An elliptical arch: floor+8.1 on the centreline and floor+2.1 at 6.6 out. At distance
        // 3.3: 2.1 + 6·√0.75 ≈ floor+7.3. Beyond 6.6, a fixed height 0.84 below the chamber centre
        // applies.
        return floor+2.1f+6*System.MathF.Sqrt(System.MathF.Max(0,1-distance*distance/(6.6f*6.6f)));
    }
    // Interpolates Height over the two triangles of each integer grid cell.
    public static float CollisionHeight(float x,float z)
    {
        float cx=(float)System.Math.Floor(x),cz=(float)System.Math.Floor(z);
        float fx=x-cx,fz=z-cz;
        float l=Height(cx,cz),r=Height(cx+1,cz),b=Height(cx,cz+1),t=Height(cx+1,cz+1);
        // The cell splits along the diagonal from (cx+1,cz) to (cx,cz+1). Both formulas agree on
        // that line, so the surface is continuous.
        return fx+fz<=1?l+(r-l)*fx+(b-l)*fz:t+(b-t)*(1-fx)+(r-t)*(1-fz);
    }
}
