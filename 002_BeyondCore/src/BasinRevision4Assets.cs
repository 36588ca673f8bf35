/*
 * Holds the fixed place and building tables for the basin and turns the layout's procedural
 * functions into sampled data. That data is a 449×449 surface grid at one-unit spacing, RGBA
 * terrain textures drawn from that grid, and a coarse heightfield with eye points for
 * line-of-sight tests. The surface grid must be built first, because Atlas and Tint read its
 * family and route samples. Reserved tests a point against routes, caves, buildings, places and
 * one district centre. Planting rules decide the snow band and which far-off spots may hold trees.
 * Every long-running builder checks its cancellation token once per row.
 */
namespace Beyond.Core;

/// <summary>
/// A named site on the basin floor: Floor is its ground point, Radius the horizontal clearance that
/// Reserved keeps free, and Yaw a turn in degrees that is passed on to its building.
/// </summary>
public readonly struct BasinRevision4Place
{
    public readonly string Name;
    public readonly BasinPlaceKind Kind;
    public readonly RealmPoint Floor;
    public readonly float Yaw;
    public readonly float Radius;
    public readonly int Id;
    private BasinRevision4Place(int id,string name,BasinPlaceKind kind,float x,float y,float z,float yaw,float radius){Id=id;Name=name;Kind=kind;Floor=new RealmPoint(x,y,z);Yaw=yaw;Radius=radius;}
    public bool HasBuilding=> Kind is BasinPlaceKind.Homestead or BasinPlaceKind.Watchpost or BasinPlaceKind.HallRuin;
    /// <summary>
    /// Maps Homestead to RuinedHall, Watchpost to BrokenTower and any other kind to
    /// CollapsedChurch; Watchposts get width 5, the rest width 4, and all get depth 6. The result
    /// is only meaningful where HasBuilding is true.
    /// </summary>
    public BasinRevision4Building Building()=>new(-1,Kind==BasinPlaceKind.Homestead?BasinBuildingKind.RuinedHall:Kind==BasinPlaceKind.Watchpost?BasinBuildingKind.BrokenTower:BasinBuildingKind.CollapsedChurch,Floor,Kind==BasinPlaceKind.Watchpost?5:4,6,Yaw);
    /// <summary>
    /// Five extra buildings at fixed world points. Their first arguments run 0, 2, 3, 1, 4, so a
    /// building's position in this list is not the same as that number.
    /// </summary>
    public static readonly System.Collections.Generic.IReadOnlyList<BasinRevision4Building> Expansions=System.Array.AsReadOnly(new[]{new BasinRevision4Building(0,BasinBuildingKind.RuinedHall,new RealmPoint(-118,14.16f,-141),4,4,22),new BasinRevision4Building(2,BasinBuildingKind.RuinedHall,new RealmPoint(38,-1.84f,-38),4,4,90),new BasinRevision4Building(3,BasinBuildingKind.TimberHall,new RealmPoint(134,34.16f,50),4,4,-15),new BasinRevision4Building(1,BasinBuildingKind.GateHall,new RealmPoint(-151,16.16f,-34),4,4,12),new BasinRevision4Building(4,BasinBuildingKind.BrokenTower,new RealmPoint(153,12.16f,-65),5,5,28)});
    /// <summary>
    /// Twenty-five places whose Id equals their index 0 to 24; Homesteads use radius 5.5, HallRuins
    /// 5 and every other kind 4.5.
    /// </summary>
    public static readonly System.Collections.Generic.IReadOnlyList<BasinRevision4Place> All=System.Array.AsReadOnly(new[]{new BasinRevision4Place(0,"Frostgate Refuge",BasinPlaceKind.Homestead,-92,45.54819f,162,22,5.5f),new BasinRevision4Place(1,"Harebell Observatory",BasinPlaceKind.Lookout,-3.391037f,74.568565f,143.06146f,-18,4.5f),new BasinRevision4Place(2,"Whitehart Cairns",BasinPlaceKind.Burial,-23.061464f,62.455482f,183.60896f,32,4.5f),new BasinRevision4Place(3,"Wolfpass Watch",BasinPlaceKind.Watchpost,64.34315f,78.97773f,172.34314f,16,4.5f),new BasinRevision4Place(4,"Snowmelt Quarry",BasinPlaceKind.Quarry,-106.87706f,28.767885f,80.217926f,38,4.5f),
        new BasinRevision4Place(5,"Bellkeeper's Annex",BasinPlaceKind.HallRuin,61.938534f,2.269208f,-47.391037f,-12,5),new BasinRevision4Place(6,"Reedwright Cistern",BasinPlaceKind.Cistern,-40.469265f,0.2793128f,-6.304482f,8,4.5f),new BasinRevision4Place(7,"Ferry House",BasinPlaceKind.Homestead,58.46927f,11.309882f,-93.69552f,26,5.5f),new BasinRevision4Place(8,"Drowned Chapel",BasinPlaceKind.Shrine,-65.39104f,12.439547f,-96.06147f,32,4.5f),new BasinRevision4Place(9,"Shoreward Steps",BasinPlaceKind.Lookout,91,7.9178514f,-40,-24,4.5f),new BasinRevision4Place(10,"Ashwarden Lodge",BasinPlaceKind.Homestead,74,15.148325f,-102,18,5.5f),new BasinRevision4Place(11,"Fallen Signal",BasinPlaceKind.Watchpost,108,15.795164f,-99,-16,4.5f),
        new BasinRevision4Place(12,"Coalwaker Cairns",BasinPlaceKind.Burial,48.828426f,15.837952f,-180.17157f,25,4.5f),new BasinRevision4Place(13,"Charred Drying Yard",BasinPlaceKind.HallRuin,90.93853f,17.08968f,-160.60896f,12,5),
        new BasinRevision4Place(14,"Old Ash Arch",BasinPlaceKind.Shrine,7,6.5625067f,-126,-28,4.5f),new BasinRevision4Place(15,"Mossbound Mill",BasinPlaceKind.HallRuin,-172,19.099964f,-20,16,5),new BasinRevision4Place(16,"Sandveil Quarry",BasinPlaceKind.Quarry,-174.08655f,18.658815f,85.5922f,26,4.5f),new BasinRevision4Place(17,"Sunken Gate",BasinPlaceKind.Watchpost,-109,11.575591f,-77,-20,4.5f),new BasinRevision4Place(18,"Windbreak Shelter",BasinPlaceKind.Homestead,-142,14.452305f,-119,18,5.5f),new BasinRevision4Place(19,"Twin Cairn Path",BasinPlaceKind.Burial,-159,13.705305f,-75,10,4.5f),new BasinRevision4Place(20,"Ravenwood Hall",BasinPlaceKind.Homestead,153,51.24492f,84,-20,5.5f),
        new BasinRevision4Place(21,"Splitwall Yard",BasinPlaceKind.HallRuin,83.17157f,25.55284f,31.171572f,14,5),new BasinRevision4Place(22,"Forester's Exchange",BasinPlaceKind.HallRuin,148.1844f,49.03089f,56.173107f,-25,5),new BasinRevision4Place(23,"Three Pines Sanctuary",BasinPlaceKind.Shrine,176,39.715813f,74,18,4.5f),new BasinRevision4Place(24,"Gorgeward Masonry",BasinPlaceKind.Quarry,152.93854f,17.523455f,-77.60896f,28,4.5f)});
}
public static class BasinRevision4Planting
{
    /// <summary>
    /// Box test: true only for points strictly inside x -100..110, z 35..170 and height 36..110.
    /// </summary>
    public static bool SnowShoulder(float x,float z,float height)=>x>-100&&x<110&&z>35&&z<170&&height>36&&height<110;
    /// <summary>
    /// Returns family 5 inside the box x 10..240, z -330..-112 below height 150, and otherwise
    /// defers to the layout's visual family.
    /// </summary>
    public static int HorizonFamily(float x,float z,float height)=>x>10&&x<240&&z<-112&&z>-330&&height<150?5:BasinRevision4Layout.VisualFamily(x,z);
    /// <summary>
    /// Trees are allowed only outside the travel bounds (note the x, height, z argument order), on
    /// families 0, 1 or 5, or on family 4 when height is under 155 and z under 310; `is var family`
    /// binds HorizonFamily so it runs once.
    /// </summary>
    public static bool DistantTreeAllowed(float x,float z,float height)=>!BasinRevision4Layout.InsideTravelBounds(x,height,z)&&HorizonFamily(x,z,height) is var family&&(family is 0 or 1 or 5||(family==4&&height<155&&z<310));
}
/// <summary>
/// Samples the layout at every integer point from -224 to 224 on both axes, row by row with z as
/// the row, at index (z+224)*449+(x+224). Lookups outside that square clamp to the nearest edge
/// sample, except Height, which falls back to the layout's collision height.
/// </summary>
public sealed class BasinRevision4SurfaceGrid
{
    public const int Half=224;
    public const int Size=Half*2+1;
    readonly float[] _heights=new float[Size*Size],_routes=new float[Size*Size],_caves=new float[Size*Size],_water=new float[Size*Size];
    readonly byte[] _families=new byte[Size*Size];
    readonly bool[] _openings=new bool[Size*Size];
    private BasinRevision4SurfaceGrid(){}
    public static BasinRevision4SurfaceGrid Build(System.Threading.CancellationToken cancellation=default)
    {
        var g=new BasinRevision4SurfaceGrid();
        for(int z=-Half;z<=Half;z++)
        {
            cancellation.ThrowIfCancellationRequested();
            for(int x=-Half;x<=Half;x++)
            {
                int o=(z+Half)*Size+x+Half;
                float h=BasinRevision4Layout.Height(x,z);
                // On the x edges the height is linearly interpolated between samples 8 units apart
                // in z, e.g. z=5 blends Height(x,0) and Height(x,8) with weight 5/8; Floor keeps
                // negative z right, so z=-3 gives z0=-8 and the same weight 5/8.
                if(System.Math.Abs(x)==Half){var z0=(int)System.Math.Floor(z/8f)*8;h=Lerp(BasinRevision4Layout.Height(x,z0),BasinRevision4Layout.Height(x,z0+8),(z-z0)/8f);}
                // Same for the z edges. At the four corners this line runs last, and because ±224
                // is a multiple of 8 it yields the unblended layout height there.
                if(System.Math.Abs(z)==Half){var x0=(int)System.Math.Floor(x/8f)*8;h=Lerp(BasinRevision4Layout.Height(x0,z),BasinRevision4Layout.Height(x0+8,z),(x-x0)/8f);}
                g._heights[o]=h;g._routes[o]=BasinRevision4Layout.RouteDistance(x,z);
                g._caves[o]=BasinRevision4Layout.CaveDistance(x,z,out _);
                // Water and family use the possibly blended height h, so they agree with the
                // stored surface.
                g._water[o]=BasinRevision4Layout.WaterAt(x,z,h);
                g._families[o]=(byte)BasinRevision4Layout.FamilyAtHeight(x,z,h);
            }
        }
        // Second pass, which must follow the first because it reads heights back through Height. A
        // cell is an opening when the cave test at its centre passes and all four corners have
        // cave floor; the flag is stored at the cell's low corner, so the last row and column stay
        // false.
        for(int z=-Half;z<Half;z++)
        {
            cancellation.ThrowIfCancellationRequested();
            for(int x=-Half;x<Half;x++)
            {
                bool o=BasinRevision4Layout.CaveOpening(BasinRevision4Layout.CaveDistance(x+.5f,z+.5f,out var d),d,g.Height(x+.5f,z+.5f))&&
                    BasinRevision4Layout.CaveHasFloor(x,z)&&BasinRevision4Layout.CaveHasFloor(x+1,z)&&BasinRevision4Layout.CaveHasFloor(x,z+1)&&BasinRevision4Layout.CaveHasFloor(x+1,z+1);
                g._openings[(z+Half)*Size+x+Half]=o;
            }
        }
        return g;
    }
    static float Lerp(float a,float b,float t)=>a+(b-a)*t;
    /// <summary>
    /// Rounds to the nearest sample and clamps each axis to 0..448: x=3.6 reads column 228, x=500
    /// the edge column 448. Math.Round rounds halves to even, so x=2.5 reads the sample at 2.
    /// </summary>
    static int Index(float x,float z)=>System.Math.Max(0,System.Math.Min(Size-1,(int)System.Math.Round(z)+Half))*Size+System.Math.Max(0,System.Math.Min(Size-1,(int)System.Math.Round(x)+Half));
    public float Height(float x,float z)
    {
        if(x<-Half||x>Half||z<-Half||z>Half)return BasinRevision4Layout.CollisionHeight(x,z);
        // Clamping the cell to Half-1 lets x or z equal to 224 use the last cell with weight 1
        // instead of reading past the array.
        int ix=System.Math.Min(Half-1,(int)System.Math.Floor(x)),iz=System.Math.Min(Half-1,(int)System.Math.Floor(z));
        float u=x-ix,v=z-iz;
        int o=(iz+Half)*Size+ix+Half;
        float a=_heights[o],b=_heights[o+1],c=_heights[o+Size],d=_heights[o+Size+1];
        // Each cell is split into two triangles along the diagonal from (1,0) to (0,1), each
        // interpolated as a plane: u=v=.25 gives a+.25(b-a)+.25(c-a), u=v=.75 gives
        // d+.25(c-d)+.25(b-d). Both formulas give b at (1,0) and c at (0,1), so the surface stays
        // continuous across the diagonal.
        return u+v<=1?a+(b-a)*u+(c-a)*v:d+(c-d)*(1-u)+(b-d)*(1-v);
    }
    public int Family(float x,float z)=>_families[Index(x,z)];
    public float Water(float x,float z)=>_water[Index(x,z)];
    public float RouteDistance(float x,float z)=>_routes[Index(x,z)];
    /// <summary>
    /// True when (x,z) lies within 3.92+margin of a route, within 6.72+margin of a cave, within
    /// 1+margin of any layout building, inside any place's radius plus margin, or within 10+margin
    /// of district 7's centre.
    /// </summary>
    public bool Reserved(float x,float z,float margin)
    {
        int o=Index(x,z);
        // Route and cave distances are nearest-sample values padded by .72; the circle tests below
        // compare squared distances, so no square root is taken.
        if(_routes[o]<3.2f+margin+.72f||_caves[o]<6+margin+.72f)return true;
        foreach(var b in BasinRevision4Layout.Buildings)if(b.Distance(x,z)<1+margin)return true;
        foreach(var p in BasinRevision4Place.All)if(((x-p.Floor.X)*(x-p.Floor.X)+(z-p.Floor.Z)*(z-p.Floor.Z))<(p.Radius+margin)*(p.Radius+margin))return true;
        var h=BasinRevision4Layout.Districts[7].Center;return (x-h.X)*(x-h.X)+(z-h.Z)*(z-h.Z)<(10+margin)*(10+margin);
    }
    /// <summary>
    /// Flooring first makes Index land on the cell's low corner, matching where Build stored the
    /// flag: x=3.9 reads cell 3, not 4.
    /// </summary>
    public bool Opening(float x,float z)=>_openings[Index(System.MathF.Floor(x),System.MathF.Floor(z))];
}
/// <summary>
/// Builds RGBA byte textures, four bytes per pixel in row-major order with alpha 255: a whole-map
/// atlas sampled from a surface grid, and small tiling textures per family.
/// </summary>
public static class BasinRevision4TerrainArt
{
    public const int Size=256;
    /// <summary>
    /// Family is clamped to 0..5, the six palette entries, so out-of-range values reuse the nearest
    /// end.
    /// </summary>
    public static (float R,float G,float B) Color(int family)=>Palette[System.Math.Max(0,System.Math.Min(5,family))];
    public static byte[] Atlas(BasinRevision4SurfaceGrid grid,bool distant,System.Threading.CancellationToken cancellation=default)
    {
        // The near atlas is 2048 pixels over ±224 (about .22 units per pixel) and calls Tint per
        // pixel. The distant atlas is 1024 pixels over ±768 and interpolates a 97×97 lattice
        // spaced 16 units apart, since 96*16=1536 spans the full width.
        int side=distant?1024:2048;float extent=distant?768:224;int n=97;
        (float R,float G,float B)[] surface=new(float,float,float)[distant?n*n:0];
        // Lattice points inside the grid square use the blurred Tint; outside it there are no grid
        // samples, so the layout's visual family colour is used unblended.
        if(distant)for(int gy=0;gy<n;gy++){cancellation.ThrowIfCancellationRequested();for(int gx=0;gx<n;gx++){float x=gx*16-extent,z=gy*16-extent;surface[gy*n+gx]=System.Math.Abs(x)<=224&&System.Math.Abs(z)<=224?Tint(grid,x,z):Color(BasinRevision4Layout.VisualFamily(x,z));}}
        var bytes=new byte[side*side*4];
        for(int py=0;py<side;py++){cancellation.ThrowIfCancellationRequested();for(int px=0;px<side;px++)
        {
            // Pixel centres: the +.5 puts pixel 0 of the near atlas at about x=-223.89.
            float x=(px+.5f)/side*extent*2-extent,z=(py+.5f)/side*extent*2-extent;
            (float r,float g,float b) c;
            if(!distant)c=Tint(grid,x,z);
            else{float gx=(x+extent)/16,gy=(z+extent)/16;float Mix(float p0,float p1,float p2,float p3)=>(p0*(1-gx)+p1*gx)*(1-gy)+(p2*(1-gx)+p3*gx)*gy;
                // The cell is clamped to 95 so ix+1 and iy+1 stay in the lattice. Mix reads gx and
                // gy as captured variables, so they must be reduced to fractions here, before Mix
                // is called.
                int ix=System.Math.Min(n-2,(int)gx),iy=System.Math.Min(n-2,(int)gy);gx-=ix;gy-=iy;var a=surface[iy*n+ix];var b=surface[iy*n+ix+1];var d=surface[(iy+1)*n+ix];var e=surface[(iy+1)*n+ix+1];
                c=(Mix(a.R,b.R,d.R,e.R),Mix(a.G,b.G,d.G,e.G),Mix(a.B,b.B,d.B,e.B));}
            // Two noise layers at 1/32 of world scale; Periodic repeats every whole unit of input,
            // so this pattern repeats every 32 world units, with amplitude at most .019.
            float washed=Periodic(x/32,z/32,11,293)*.012f+Periodic(x/32,z/32,43,837)*.007f;
            // Bright texels (red above .78, which includes the snow palette entry) get only 35% of
            // the wash.
            if(c.r>.78f)washed*=.35f;
            int q=(py*side+px)*4;bytes[q]=Byte(c.r+washed);bytes[q+1]=Byte(c.g+washed);bytes[q+2]=Byte(c.b+washed);bytes[q+3]=255;
        }}
        return bytes;
    }
    /// <summary>
    /// Sample bilinearly blends the palette colours of the four grid points around (sx,sz); nine
    /// such samples on a 3×3 pattern 4 units apart are averaged, softening family borders over
    /// about 8 units.
    /// </summary>
    public static (float R,float G,float B) Tint(BasinRevision4SurfaceGrid grid,float x,float z)
    {
        (float r,float g,float b) Sample(float sx,float sz)
        {
            float fx=(float)System.Math.Floor(sx),fz=(float)System.Math.Floor(sz),fu=sx-fx,fv=sz-fz;
            // Family rounds to the nearest sample, and fx and fz are already integers, so these
            // read exactly the four corners.
            var c00=Color(grid.Family(fx,fz));var c10=Color(grid.Family(fx+1,fz));var c01=Color(grid.Family(fx,fz+1));var c11=Color(grid.Family(fx+1,fz+1));
            float Mix(float p0,float p1,float p2,float p3)=>(p0*(1-fu)+p1*fu)*(1-fv)+(p2*(1-fu)+p3*fu)*fv;
            return(Mix(c00.R,c10.R,c01.R,c11.R),Mix(c00.G,c10.G,c01.G,c11.G),Mix(c00.B,c10.B,c01.B,c11.B));
        }
        float sr=0,sg=0,sb=0;
        for(int ox=-1;ox<=1;ox++)for(int oy=-1;oy<=1;oy++){var c=Sample(x+ox*4,z+oy*4);sr+=c.r;sg+=c.g;sb+=c.b;}
        float ix=(float)System.Math.Floor(x),iz=(float)System.Math.Floor(z),u=x-ix,v=z-iz;
        // Route distance is bilinearly interpolated from the four surrounding samples rather than
        // blurred like the colour.
        float route=(grid.RouteDistance(ix,iz)*(1-u)+grid.RouteDistance(ix+1,iz)*u)*(1-v)+(grid.RouteDistance(ix,iz+1)*(1-u)+grid.RouteDistance(ix+1,iz+1)*u)*v;
        float trail=1-LandscapePreviewLayout.Smooth((route-1.2f)/2);
        // Adds the trail weight times .024 to red and .011 to green, leaving blue unchanged.
        return(sr/9+trail*.024f,sg/9+trail*.011f,sb/9);
    }
    /// <summary>
    /// One Size×Size tile for a family: its palette colour plus four noise octaves of falling
    /// amplitude (.03, .015, .007, .003). u and v run from 0 to 255/256 and Periodic wraps at 1, so
    /// the tile repeats without a seam.
    /// </summary>
    public static byte[] Create(int family,bool path,System.Threading.CancellationToken cancellation=default)
    {
        var bytes=new byte[Size*Size*4]; var c=Palette[System.Math.Max(0,System.Math.Min(5,family))];
        for(int py=0;py<Size;py++){cancellation.ThrowIfCancellationRequested();for(int px=0;px<Size;px++)
        {
            float u=px/(float)Size,v=py/(float)Size;
            float wash=Periodic(u,v,3,713)*.03f+Periodic(u,v,11,293)*.015f+Periodic(u,v,43,837)*.007f+Periodic(u,v,113,192)*.003f;
            // The family checks here use the raw value, not the clamped one. Family 4 gets 45% of
            // the wash, and path tiles other than family 4 add .045 red while losing .009 green
            // and .0225 blue.
            if(family==4)wash*=.45f; float rut=path&&family!=4?.045f:0;
            int o=(py*Size+px)*4;
            // For family 3 only, the positive half of a low-frequency layer (up to .035) shifts
            // the colour toward green: -.4 of the band in red, +.5 in green, -.3 in blue.
            float rockBand=family==3?System.Math.Max(0,Periodic(u,v,3,563))*.035f:0;
            bytes[o]=Byte(c.R+wash+rut-rockBand*.4f);bytes[o+1]=Byte(c.G+wash-rut*.2f+rockBand*.5f);bytes[o+2]=Byte(c.B+wash-rut*.5f-rockBand*.3f);bytes[o+3]=255;
        }}
        return bytes;
    }
    static readonly (float R,float G,float B)[] Palette={(.39f,.45f,.32f),(.38f,.40f,.31f),(.64f,.55f,.40f),(.43f,.44f,.43f),(.88f,.91f,.94f),(.35f,.33f,.31f)};
    static byte Byte(float value)=>(byte)System.Math.Max(0,System.Math.Min(255,(int)System.Math.Round(value*255)));
    /// <summary>
    /// Tileable value noise: H wraps lattice corners modulo frequency (the double modulo keeps
    /// negatives in 0..frequency-1) and maps a hash to -1..1, and the corners are blended with
    /// Smooth weights. Because corners wrap, Periodic(u+1,v) equals Periodic(u,v) for the same
    /// frequency and seed.
    /// </summary>
    static float Periodic(float u,float v,int frequency,int seed)
    {
        static float H(int x,int y,int frequency,int seed){
            int h=((x%frequency+frequency)%frequency)*374761393+((y%frequency+frequency)%frequency)*668265263+seed*1442695041,h2=(h^(int)((uint)h>>13))*1274126177;
            // The & with uint.MaxValue widens to long and keeps the 32 bits as an unsigned value,
            // which the division scales to 0..1 before mapping to -1..1.
            return ((h2^(int)((uint)h2>>16))&uint.MaxValue)/(float)uint.MaxValue*2-1;
        }
        float x=u*frequency,y=v*frequency;int ix=(int)System.Math.Floor(x),iy=(int)System.Math.Floor(y);float tx=LandscapePreviewLayout.Smooth(x-ix),ty=LandscapePreviewLayout.Smooth(y-iy);
        float a=H(ix,iy,frequency,seed)+(H(ix+1,iy,frequency,seed)-H(ix,iy,frequency,seed))*tx,b=H(ix,iy+1,frequency,seed)+(H(ix+1,iy+1,frequency,seed)-H(ix,iy+1,frequency,seed))*tx;
        return a+(b-a)*ty;
    }
}
/// <summary>
/// Coarse heightfield plus a set of eye points, used to decide whether a tree crown can be seen
/// along a straight sight line from at least one eye.
/// </summary>
public sealed class BasinRevision4VistaField
{
    readonly int _half,_spacing,_size;readonly float[] _heights;readonly RealmPoint[] _eyes;
    private BasinRevision4VistaField(int half,int spacing,RealmPoint[] eyes){_half=half;_spacing=spacing;_size=half*2/spacing+1;_heights=new float[_size*_size];_eyes=eyes;}
    public static BasinRevision4VistaField Build(System.Threading.CancellationToken cancellation=default)
    {
        var points=new System.Collections.Generic.List<RealmPoint>();
        // Candidate eyes lie on a 13×13 lattice 32 units apart and are kept if inside the travel
        // bounds at y=0 and not at a cave opening; each sits 3 units above the terrain.
        for(int x=-192;x<=192;x+=32)for(int z=-192;z<=192;z+=32)if(BasinRevision4Layout.InsideTravelBounds(x,0,z)&&!BasinRevision4Layout.CaveOpening(x,z))points.Add(new RealmPoint(x,BasinRevision4Layout.Height(x,z)+3,z));
        foreach(var d in BasinRevision4Layout.Districts)points.Add(new RealmPoint(d.Center.X,BasinRevision4Layout.Height(d.Center.X,d.Center.Z)+3,d.Center.Z));
        // A half-width of 768 at spacing 8 gives 193 samples per side.
        return Survey(768,8,BasinRevision4Layout.VisualHeight,points.ToArray(),cancellation);
    }
    public static BasinRevision4VistaField Survey(int half,int spacing,System.Func<float,float,float> height,RealmPoint[] eyes,System.Threading.CancellationToken cancellation=default)
    {
        // half*2 must be a multiple of spacing so the last sample lands on +half. Eyes are cloned,
        // so later changes to the caller's array do not reach the field.
        if(half<1||spacing<1||(half*2)%spacing!=0||eyes.Length==0)throw new System.ArgumentException("Invalid vista survey.");
        var field=new BasinRevision4VistaField(half,spacing,(RealmPoint[])eyes.Clone());
        for(int iz=0;iz<field._size;iz++){cancellation.ThrowIfCancellationRequested();for(int ix=0;ix<field._size;ix++)field._heights[iz*field._size+ix]=height(ix*spacing-half,iz*spacing-half);}return field;
    }
    public float Height(float x,float z)
    {
        // Fractional coordinates clamp to 0..size-1.001 so the +1 neighbours stay in range; points
        // beyond the field take values from its border.
        float fx=System.Math.Max(0,System.Math.Min(_size-1.001f,(x+_half)/_spacing)),fz=System.Math.Max(0,System.Math.Min(_size-1.001f,(z+_half)/_spacing));
        int ix=(int)fx,iz=(int)fz;float u=fx-ix,v=fz-iz;int o=iz*_size+ix;
        return(_heights[o]*(1-u)+_heights[o+1]*u)*(1-v)+(_heights[o+_size]*(1-u)+_heights[o+_size+1]*u)*v;
    }
    public bool Visible(float x,float ground,float z,float crownHeight)
    {
        foreach(var eye in _eyes){
            float dx=x-eye.X,dz=z-eye.Z,d=(float)System.Math.Sqrt(dx*dx+dz*dz);bool ok=true;
            // About one check per sample spacing along the horizontal distance, with at least two
            // steps and both endpoints skipped: for d=20 and spacing 8, steps=3 and t=1/3 and 2/3
            // are tested.
            int steps=System.Math.Max(2,(int)System.Math.Ceiling(d/_spacing));
            // Blocked when terrain rises more than 3 units above the straight line from the eye's
            // height to the crown top (ground+crownHeight).
            for(int i=1;i<steps;i++){float t=i/(float)steps;if(Height(eye.X+dx*t,eye.Z+dz*t)>eye.Y+(ground+crownHeight-eye.Y)*t+3){ok=false;break;}}
            // One clear eye is enough; false is returned only when every eye is blocked.
            if(ok)return true;
        }
        return false;
    }
}
