/*
 * Holds fixed data for one basin layout and derives terrain fields from BasinRevision5Layout: a
 * table of named places and extra buildings, tree-planting predicates, a precomputed surface grid,
 * procedural RGBA terrain textures and a line-of-sight field. BasinRevision5SurfaceGrid.Build
 * fills its per-sample arrays first, then cave openings that read the finished heights, then shore
 * distances. TerrainArt reads a built grid's family and route arrays to colour its atlas. Reserved
 * combines the grid's route and cave distances with the places in All, the layout's buildings and
 * one district. VistaField surveys VisualHeight on a coarse lattice and tests sight lines from a
 * set of eye points.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Beyond.Core;

/// <summary>
/// Immutable record of a named place; the constructor is private, so the only instances are those
/// in the static All table.
/// </summary>
public readonly struct BasinRevision5Place
{
    public readonly string Name;
    public readonly BasinPlaceKind Kind;
    public readonly RealmPoint Floor;
    public readonly float Yaw;
    public readonly float Radius;
    public readonly int Id;
    private BasinRevision5Place(int id, string name, BasinPlaceKind kind, float x, float y, float z, float yaw, float radius) { Id=id; Name=name; Kind=kind; Floor=new(x,y,z); Yaw=yaw; Radius=radius; }
    /// <summary>
    /// Exactly the kinds for which Building() has a dedicated mapping.
    /// </summary>
    public bool HasBuilding => Kind is BasinPlaceKind.Homestead or BasinPlaceKind.Watchpost or BasinPlaceKind.HallRuin;
    public BasinRevision5Building Building()
    {
        // Homestead maps to TimberHall and Watchpost to Watchpost; every other kind, HallRuin
        // included, falls through to RuinedHall, so callers are expected to check HasBuilding
        // first.
        var family=Kind==BasinPlaceKind.Homestead?BasinBuildingKind.TimberHall:Kind==BasinPlaceKind.Watchpost?BasinBuildingKind.Watchpost:BasinBuildingKind.RuinedHall;
        var span=Kind==BasinPlaceKind.Watchpost?5:4;
        var tier=6;
        // Id -1 lies outside the 0–4 used by Expansions; span is 5 only for watchposts and tier is
        // fixed at 6.
        return new(-1,family,Floor,span,tier,Yaw);
    }
    /// <summary>
    /// Five extra buildings listed in id order 0, 2, 3, 1, 4, so a list index is not an id.
    /// </summary>
    public static readonly IReadOnlyList<BasinRevision5Building> Expansions=Array.AsReadOnly(new[]
    {
        new BasinRevision5Building(0,BasinBuildingKind.RuinedHall,new(-118,14.16f,-141),4,4,22),
        new BasinRevision5Building(2,BasinBuildingKind.RuinedHall,new(38,-1.84f,-38),4,4,90),
        new BasinRevision5Building(3,BasinBuildingKind.TimberHall,new(134,34.16f,50),4,4,-15),
        new BasinRevision5Building(1,BasinBuildingKind.GateHall,new(-151,16.16f,-34),4,4,12),
        new BasinRevision5Building(4,BasinBuildingKind.BrokenTower,new(153,12.16f,-65),5,5,28)
    });
    /// <summary>
    /// Twenty-five places whose Id equals their index; Radius is 5.5 for homesteads, 5 for hall
    /// ruins and 4.5 otherwise, and Reserved keeps that disc clear.
    /// </summary>
    public static readonly IReadOnlyList<BasinRevision5Place> All=Array.AsReadOnly(new[]
    {
        new BasinRevision5Place(0,"Frostgate Refuge",BasinPlaceKind.Homestead,-92,45.54819f,162,22,5.5f),
        new BasinRevision5Place(1,"Harebell Observatory",BasinPlaceKind.Lookout,-3.391037f,74.568565f,143.06146f,-18,4.5f),
        new BasinRevision5Place(2,"Whitehart Cairns",BasinPlaceKind.Burial,-23.061464f,62.455482f,183.60896f,32,4.5f),
        new BasinRevision5Place(3,"Wolfpass Watch",BasinPlaceKind.Watchpost,64.34315f,78.97773f,172.34314f,16,4.5f),
        new BasinRevision5Place(4,"Snowmelt Quarry",BasinPlaceKind.Quarry,-106.87706f,28.767885f,80.217926f,38,4.5f),
        new BasinRevision5Place(5,"Bellkeeper's Annex",BasinPlaceKind.HallRuin,61.938534f,2.269208f,-47.391037f,-12,5),
        new BasinRevision5Place(6,"Reedwright Cistern",BasinPlaceKind.Cistern,-40.469265f,0.2793128f,-6.304482f,8,4.5f),
        new BasinRevision5Place(7,"Ferry House",BasinPlaceKind.Homestead,58.46927f,11.309882f,-93.69552f,26,5.5f),
        new BasinRevision5Place(8,"Drowned Chapel",BasinPlaceKind.Shrine,-65.39104f,12.439547f,-96.06147f,32,4.5f),
        new BasinRevision5Place(9,"Shoreward Steps",BasinPlaceKind.Lookout,91f,7.9178514f,-40,-24,4.5f),
        new BasinRevision5Place(10,"Ashwarden Lodge",BasinPlaceKind.Homestead,74,15.148325f,-102,18,5.5f),
        new BasinRevision5Place(11,"Fallen Signal",BasinPlaceKind.Watchpost,108,15.795164f,-99,-16,4.5f),
        new BasinRevision5Place(12,"Coalwaker Cairns",BasinPlaceKind.Burial,48.828426f,15.837952f,-180.17157f,25,4.5f),
        new BasinRevision5Place(13,"Charred Drying Yard",BasinPlaceKind.HallRuin,90.93853f,17.08968f,-160.60896f,12,5),
        new BasinRevision5Place(14,"Old Ash Arch",BasinPlaceKind.Shrine,7,6.5625067f,-126,-28,4.5f),
        new BasinRevision5Place(15,"Mossbound Mill",BasinPlaceKind.HallRuin,-172,19.099964f,-20,16,5),
        new BasinRevision5Place(16,"Sandveil Quarry",BasinPlaceKind.Quarry,-174.08655f,18.658815f,85.5922f,26,4.5f),
        new BasinRevision5Place(17,"Sunken Gate",BasinPlaceKind.Watchpost,-109,11.575591f,-77,-20,4.5f),
        new BasinRevision5Place(18,"Windbreak Shelter",BasinPlaceKind.Homestead,-142,14.452305f,-119,18,5.5f),
        new BasinRevision5Place(19,"Twin Cairn Path",BasinPlaceKind.Burial,-159,13.705305f,-75,10,4.5f),
        new BasinRevision5Place(20,"Ravenwood Hall",BasinPlaceKind.Homestead,153,51.24492f,84,-20,5.5f),
        new BasinRevision5Place(21,"Splitwall Yard",BasinPlaceKind.HallRuin,83.17157f,25.55284f,31.171572f,14,5),
        new BasinRevision5Place(22,"Forester's Exchange",BasinPlaceKind.HallRuin,148.1844f,49.03089f,56.173107f,-25,5),
        new BasinRevision5Place(23,"Three Pines Sanctuary",BasinPlaceKind.Shrine,176,39.715813f,74,18,4.5f),
        new BasinRevision5Place(24,"Gorgeward Masonry",BasinPlaceKind.Quarry,152.93854f,17.523455f,-77.60896f,28,4.5f)
    });
}
public static class BasinRevision5Planting
{
    /// <summary>
    /// Open box test: x in (-110, 115), z in (10, 170) and height in (12, 110), all bounds
    /// exclusive.
    /// </summary>
    public static bool SnowShoulder(float x,float z,float height)=>x>-110&&x<115&&z>10&&z<170&&height>12&&height<110;
    /// <summary>
    /// Height must lie in [-1.2, 55] inclusive, and the point in either of two rectangles.
    /// </summary>
    public static bool LakeForest(float x,float z,float height)=>height>=-1.2f&&height<=55&&((x>46&&x<146&&z>-96&&z<65)||(x>-55&&x<78&&z>-98&&z<-54));
    /// <summary>
    /// Scales with length and is clamped: length 20 gives .7, length 10 gives .35 raised to .45,
    /// and length 40 gives 1.4 cut to 1.1.
    /// </summary>
    public static float RootRadius(float length)=>Math.Max(.45f,Math.Min(1.1f,length*.035f));
    /// <summary>
    /// Allows a ground rise under the root of at least .85; length 20 allows 1.3.
    /// </summary>
    public static bool RootContact(float low,float high,float length)=>high-low<=Math.Max(.85f,length*.065f);
    // Pine silhouettes are taller than the drawn trunks. Keep any support under
    // the bark, but never let it continue through the foliage.
    public static bool CrownClear(float ground,float rootHeight,float length)=>ground<rootHeight+Math.Max(3,length*.32f);
    /// <summary>
    /// Inside the south-east box (x 10–240, z -330 to -112, height below 150) the family is forced
    /// to 5; elsewhere it is VisualFamily.
    /// </summary>
    public static int HorizonFamily(float x,float z,float height)=>x>10&&x<240&&z<-112&&z>-330&&height<150 ? 5 : BasinRevision5Layout.VisualFamily(x,z);
    // A faithful collision horizon is for routes and landmarks, not an invisible screen around the reachable basin. Forests
    // may continue across every flank; rock and ice are reserved for the marked east headwall and summit from the first valley step.
    public static bool DistantTreeAllowed(float x,float z,float height)=>!BasinRevision5Layout.InsideTravelBounds(x,height,z) && (HorizonFamily(x,z,height) is 0 or 1 or 5||(HorizonFamily(x,z,height)==4&&height<155&&z<310));
}
/// <summary>
/// Samples the layout at integer coordinates -224..224 on both axes, with sample (x, z) stored at
/// (z+Half)*Size+x+Half in parallel arrays.
/// </summary>
public sealed class BasinRevision5SurfaceGrid
{
    /// <summary>
    /// Size equals 2*Half+1, so both end coordinates get a sample.
    /// </summary>
    public const int Half=224,Size=449;
    private readonly float[] _heights=new float[Size*Size],_routes=new float[Size*Size],_caves=new float[Size*Size],_water=new float[Size*Size];
    private readonly byte[] _families=new byte[Size*Size];
    /// <summary>
    /// Indexed by each cell's south-west corner; Build fills only cells up to 223, so the last row
    /// and column stay false.
    /// </summary>
    private readonly bool[] _openings=new bool[Size*Size];
    /// <summary>
    /// Chamfer distance in cells to the nearest seed sample, filled after all other arrays.
    /// </summary>
    private readonly float[] _shore=new float[Size*Size];
    /// <summary>
    /// Private, so instances come only from Build.
    /// </summary>
    private BasinRevision5SurfaceGrid(){}
    public static BasinRevision5SurfaceGrid Build(CancellationToken cancellation=default)
    {
        var g=new BasinRevision5SurfaceGrid();
        for(var z=-Half;z<=Half;z++)
        {
            // Cancellation is checked once per row, not per sample.
            cancellation.ThrowIfCancellationRequested();
            for(var x=-Half;x<=Half;x++)
            {
                var i=(z+Half)*Size+x+Half;var h=BasinRevision5Layout.Height(x,z);
                // Border samples are replaced by a linear blend of samples 8 units apart; for
                // z=-221, cell = floor(-27.625)*8 = -224 and t = 3/8 = .375. At a corner the row
                // rule on the next line overwrites this one.
                if(Math.Abs(x)==Half){var cell=(int)Math.Floor(z/8f)*8;h=Lerp(BasinRevision5Layout.Height(x,cell),BasinRevision5Layout.Height(x,cell+8),(z-cell)/8f);}
                if(Math.Abs(z)==Half){var cell=(int)Math.Floor(x/8f)*8;h=Lerp(BasinRevision5Layout.Height(cell,z),BasinRevision5Layout.Height(cell+8,z),(x-cell)/8f);}
                g._heights[i]=h;g._routes[i]=BasinRevision5Layout.RouteDistance(x,z);
                g._caves[i]=BasinRevision5Layout.CaveDistance(x,z,out _);
                g._water[i]=BasinRevision5Layout.WaterAt(x,z,h);
                g._families[i]=(byte)BasinRevision5Layout.FamilyAtHeight(x,z,h);
            }
        }
        // Second pass over cells; it must follow the first because g.Height reads the finished
        // _heights at each cell centre.
        for(var z=-Half;z<Half;z++)
        {
            cancellation.ThrowIfCancellationRequested();
            for(var x=-Half;x<Half;x++)
            {
                var distance=BasinRevision5Layout.CaveDistance(x+.5f,z+.5f,out var width);
                // An opening needs CaveOpening true at the cell centre and a cave floor at all
                // four corners.
                g._openings[(z+Half)*Size+x+Half]=BasinRevision5Layout.CaveOpening(distance,width,g.Height(x+.5f,z+.5f)) && BasinRevision5Layout.CaveHasFloor(x,z) && BasinRevision5Layout.CaveHasFloor(x+1,z) && BasinRevision5Layout.CaveHasFloor(x,z+1) && BasinRevision5Layout.CaveHasFloor(x+1,z+1);
            }
        }
        // Two-pass Chamfer distance in cells. Water cells seed both
        // sweeps; a diagonal step costs the square-root path length.
        for(var i=0;i<g._shore.Length;i++) g._shore[i]=float.IsNegativeInfinity(g._water[i]) ? 10000 : 0;
        // Seeds are samples whose water is not negative infinity (0); the rest start at 10000. The
        // forward sweep starts at row 1 and skips both edge columns so the west, south and two
        // south-diagonal neighbours stay in range.
        for(var z=1;z<Size;z++)
        {
            for(var x=1;x<Size-1;x++)
            {
                // A cell next to a seed gets 1 through the west or south neighbour, or 1.414
                // through a diagonal alone.
                var i=z*Size+x;g._shore[i]=Math.Min(g._shore[i],Math.Min(g._shore[i-1]+1,Math.Min(g._shore[i-Size]+1,Math.Min(g._shore[i-Size-1],g._shore[i-Size+1])+1.41421356f)));
            }
        }
        cancellation.ThrowIfCancellationRequested();
        // The backward sweep reads the east, north and north-diagonal neighbours, so together the
        // two sweeps spread distance from every direction; the edge columns and the first and last
        // rows are not updated.
        for(var z=Size-2;z>=0;z--)
        {
            for(int x=Size-2;x>0;x--)
            {
                var i=z*Size+x;g._shore[i]=Math.Min(g._shore[i],Math.Min(g._shore[i+1]+1,Math.Min(g._shore[i+Size]+1,Math.Min(g._shore[i+Size-1],g._shore[i+Size+1])+1.41421356f)));
            }
        }
        return g;
    }
    static float Lerp(float a,float b,float t)=>a+(b-a)*t;
    /// <summary>
    /// Rounds to the nearest sample and clamps into the grid, so x=-300 reads column 0 and x=10.5
    /// reads the sample at 10 under .NET's banker's rounding.
    /// </summary>
    static int Index(float x,float z)=>Math.Max(0,Math.Min(Size-1,(int)Math.Round(z)+Half))*Size+Math.Max(0,Math.Min(Size-1,(int)Math.Round(x)+Half));
    public float Height(float x,float z)
    {
        // Outside the sampled square, heights come from CollisionHeight rather than the grid.
        if(x<-Half||x>Half||z<-Half||z>Half) return BasinRevision5Layout.CollisionHeight(x,z);
        // Clamping to Half-1 lets x=Half use the last cell with fx=1 instead of indexing past the
        // array.
        int cellX=Math.Min(Half-1,(int)Math.Floor(x)),cellZ=Math.Min(Half-1,(int)Math.Floor(z));
        var fx=x-cellX;var fz=z-cellZ;var i=(cellZ+Half)*Size+cellX+Half;
        var southWest=_heights[i];var southEast=_heights[i+1];var northWest=_heights[i+Size];var northEast=_heights[i+Size+1];
        // Splits each cell on its north-west to south-east diagonal: fx+fz≤1 uses the south-west
        // triangle, otherwise the north-east one, so all four corners are returned exactly.
        return fx+fz<=1 ? southWest+(southEast-southWest)*fx+(northWest-southWest)*fz : northEast+(northWest-northEast)*(1-fx)+(southEast-northEast)*(1-fz);
    }
    public int Family(float x,float z)=>_families[Index(x,z)];
    public float Water(float x,float z)=>_water[Index(x,z)];
    public float ShoreDistance(float x,float z)=>_shore[Index(x,z)];
    public float RouteDistance(float x,float z)=>_routes[Index(x,z)];
    public bool Reserved(float x,float z,float margin)
    {
        var i=Index(x,z);
        // Route and cave distances are read at the nearest sample; with margin 1, anything closer
        // than 4.92 to a route or 7.72 to a cave is reserved.
        if(_routes[i]<3.2f+margin+.72f || _caves[i]<6f+margin+.72f) return true;
        foreach(var b in BasinRevision5Layout.Buildings) if(b.Distance(x,z)<1+margin) return true;
        // Squared distances avoid a square root; margin widens each place's radius.
        foreach(var p in BasinRevision5Place.All){var dx=x-p.Floor.X;var dz=z-p.Floor.Z;if(dx*dx+dz*dz<(p.Radius+margin)*(p.Radius+margin))return true;}
        // District 7 keeps its own fixed 10-unit disc plus margin.
        var d=BasinRevision5Layout.Districts[7].Center;var ddx=x-d.X;var ddz=z-d.Z;return ddx*ddx+ddz*ddz<(10+margin)*(10+margin);
    }
    /// <summary>
    /// Floors the point so the lookup lands on the cell whose south-west corner it lies in,
    /// matching how Build stored openings.
    /// </summary>
    public bool Opening(float x,float z)=>_openings[Index(MathF.Floor(x),MathF.Floor(z))];
}
public static class BasinRevision5TerrainArt
{
    public const int Size=256;
    /// <summary>
    /// One RGB entry per family 0–5; Color and Create clamp a family into that range.
    /// </summary>
    static readonly (float,float,float)[] Palette={(.39f,.45f,.32f),(.38f,.4f,.31f),(.64f,.55f,.4f),(.43f,.44f,.43f),(.88f,.91f,.94f),(.35f,.33f,.31f)};
    public static (float,float,float) Color(int family)=>Palette[Math.Max(0,Math.Min(5,family))];
    /// <summary>
    /// Returns samples×samples RGBA bytes. The near atlas is 2048² over ±224, shaded by Tint per
    /// pixel; the distant atlas is 1024² over ±768, blended from a 97×97 colour lattice at 16-unit
    /// spacing (96×16 = 1536 = 2×768).
    /// </summary>
    public static byte[] Atlas(BasinRevision5SurfaceGrid grid,bool distant,CancellationToken cancellation=default)
    {
        // Keep distant footprints, not just a smooth colour.
        var samples=distant?1024:2048;
        var coverage=distant?768f:(float)BasinRevision5SurfaceGrid.Half;
        var stride=97;
        // The coarse lattice is allocated only for the distant atlas.
        var ground=new (float,float,float)[distant ? stride*stride : 0];
        if(distant) for(var zi=0;zi<stride;zi++){cancellation.ThrowIfCancellationRequested();for(var xi=0;xi<stride;xi++){var x=xi*16f-coverage;var z=zi*16f-coverage;
            // Lattice points beyond the surface grid use VisualFamily colours; those inside use
            // Tint.
            ground[zi*stride+xi]=Math.Abs(x)>BasinRevision5SurfaceGrid.Half || Math.Abs(z)>BasinRevision5SurfaceGrid.Half ? Color(BasinRevision5Layout.VisualFamily(x,z)) : Tint(grid,x,z);}}
        var bytes=new byte[samples*samples*4];
        for(var zi=0;zi<samples;zi++)
        {
            cancellation.ThrowIfCancellationRequested();
            for(var xi=0;xi<samples;xi++)
            {
                // Pixel centres: with 2048 samples over ±224, pixel 0 sits at about -223.89.
                var x=(xi+.5f)/samples*(coverage*2)-coverage;
                var z=(zi+.5f)/samples*(coverage*2)-coverage;
                (float R,float G,float B) color;
                if(!distant)
                {
                    color=Tint(grid,x,z);
                }
                else
                {
                    var gx=(x+coverage)/16;var gz=(z+coverage)/16;
                    // Clamping to stride-2 keeps x0+1 and z0+1 inside the lattice at the far edge.
                    var x0=Math.Min(stride-2,(int)gx);var z0=Math.Min(stride-2,(int)gz);var tu=gx-x0;var tv=gz-z0;
                    float B(float p0,float p1,float p2,float p3)=>(p0*(1-tu)+p1*tu)*(1-tv)+(p2*(1-tu)+p3*tu)*tv;
                    var southWest=ground[z0*stride+x0];var southEast=ground[z0*stride+x0+1];var northWest=ground[(z0+1)*stride+x0];var northEast=ground[(z0+1)*stride+x0+1];
                    color=(B(southWest.Item1,southEast.Item1,northWest.Item1,northEast.Item1),B(southWest.Item2,southEast.Item2,northWest.Item2,northEast.Item2),B(southWest.Item3,southEast.Item3,northWest.Item3,northEast.Item3));
                }
                var grain=Periodic(x/32,z/32,11,293)*.012f+Periodic(x/32,z/32,43,837)*.007f;
                // Bright colours, such as family 4 with red .88, keep only 35% of the grain.
                if(color.Item1>.78f) grain*=.35f;
                var o=(zi*samples+xi)*4;
                bytes[o]=Byte(color.Item1+grain);bytes[o+1]=Byte(color.Item2+grain);bytes[o+2]=Byte(color.Item3+grain);bytes[o+3]=255;
            }
        }
        return bytes;
    }
    /// <summary>
    /// A 3×3 average of Sample at ±4 units blurs family edges over 8 units, then route distance
    /// adds a warm shift to red and green.
    /// </summary>
    public static (float,float,float) Tint(BasinRevision5SurfaceGrid grid,float x,float z)
    {
        var red=0f;var green=0f;var blue=0f;
        for(var oddX=-1;oddX<=1;oddX++)
            for(var oddZ=-1;oddZ<=1;oddZ++)
            {
                var c=Sample(x+oddX*4,z+oddZ*4,grid);red+=c.Item1;green+=c.Item2;blue+=c.Item3;
            }
        var cellX=MathF.Floor(x);var cellZ=MathF.Floor(z);var u=x-cellX;var v=z-cellZ;
        // Bilinear blend of the route distance at the four surrounding integer samples.
        var distance=(grid.RouteDistance(cellX,cellZ)*(1-u)+grid.RouteDistance(cellX+1,cellZ)*u)*(1-v)+(grid.RouteDistance(cellX,cellZ+1)*(1-u)+grid.RouteDistance(cellX+1,cellZ+1)*u)*v;
        var trample=1-LandscapePreviewLayout.Smooth((distance-1.2f)/2);
        return (red/9+trample*.024f,green/9+trample*.011f,blue/9);
    }
    /// <summary>
    /// Builds one 256×256 RGBA tile per family; path tiles get a rut tint except on family 4, and
    /// family 3 gets a moss shift.
    /// </summary>
    public static byte[] Create(int family,bool path,CancellationToken cancellation=default)
    {
        var bytes=new byte[Size*Size*4];
        var color=Palette[Math.Max(0,Math.Min(5,family))];
        for(var zi=0;zi<Size;zi++)
        {
            cancellation.ThrowIfCancellationRequested();
            for(var xi=0;xi<Size;xi++)
            {
                // u and v run from 0 to 255/256, and Periodic repeats at 1, so the tile wraps
                // without a seam.
                float u=xi/256f,v=zi/256f;
                // Wrapping value noise, so the tile repeats seamlessly.
                var grain=Periodic(u,v,3,713)*.030f+Periodic(u,v,11,293)*.015f+Periodic(u,v,43,837)*.007f+Periodic(u,v,113,192)*.003f;
                // Family 4 keeps only 45% of the grain.
                if(family==4) grain*=.45f;
                var rut=path && family!=4 ? .045f : 0;
                var o=(zi*Size+xi)*4;
                var moss=family==3 ? MathF.Max(0,Periodic(u,v,3,563))*.035f : 0f;
                bytes[o]=Byte(color.Item1+grain+rut-moss*.4f);
                bytes[o+1]=Byte(color.Item2+grain-rut*.2f+moss*.5f);
                bytes[o+2]=Byte(color.Item3+grain-rut*.5f-moss*.3f);
                bytes[o+3]=255;
            }
        }
        return bytes;
    }
    /// <summary>
    /// Maps 0..1 to 0..255 with rounding and clamps values outside that range.
    /// </summary>
    static byte Byte(float value)=>(byte)Math.Max(0,Math.Min(255,(int)Math.Round(value*255)));
    /// <summary>
    /// Value noise on a lattice of frequency cells per unit, so it repeats every 1.0 in u and v;
    /// lattice values are blended with LandscapePreviewLayout.Smooth weights.
    /// </summary>
    static float Periodic(float u,float v,int frequency,int seed)
    {
        // The double modulo wraps negative coordinates into 0..frequency-1 before hashing, and the
        // hash is scaled to [-1, 1].
        float H(int xx,int yy){int h=((xx%frequency+frequency)%frequency)*374761393+((yy%frequency+frequency)%frequency)*668265263+seed*1442695041;var m=(h^(h>>>13))*1274126177;return ((uint)(m^(m>>>16))/4294967295f)*2-1;}
        var px=u*frequency;var pz=v*frequency;var cx=(int)Math.Floor(px);var cz=(int)Math.Floor(pz);
        var fx=LandscapePreviewLayout.Smooth(px-cx);var fz=LandscapePreviewLayout.Smooth(pz-cz);
        var near=H(cx,cz)+(H(cx+1,cz)-H(cx,cz))*fx;var far=H(cx,cz+1)+(H(cx+1,cz+1)-H(cx,cz+1))*fx;return near+(far-near)*fz;
    }
    /// <summary>
    /// Bilinear blend of the palette colours of the four surrounding grid samples.
    /// </summary>
    static (float,float,float) Sample(float x,float z,BasinRevision5SurfaceGrid grid)
    {
        var cellX=MathF.Floor(x);var cellZ=MathF.Floor(z);var u=x-cellX;var v=z-cellZ;
        float B(float p0,float p1,float p2,float p3)=>(p0*(1-u)+p1*u)*(1-v)+(p2*(1-u)+p3*u)*v;
        var southWest=Color(grid.Family(cellX,cellZ));var southEast=Color(grid.Family(cellX+1,cellZ));var northWest=Color(grid.Family(cellX,cellZ+1));var northEast=Color(grid.Family(cellX+1,cellZ+1));
        return (B(southWest.Item1,southEast.Item1,northWest.Item1,northEast.Item1),B(southWest.Item2,southEast.Item2,northWest.Item2,northEast.Item2),B(southWest.Item3,southEast.Item3,northWest.Item3,northEast.Item3));
    }
}
/// <summary>
/// Keeps a coarse height lattice and a set of eye points; a target counts as visible when at least
/// one eye has a clear line to it.
/// </summary>
public sealed class BasinRevision5VistaField
{
    private readonly int _half,_spacing,_size;
    private readonly float[] _heights;
    private readonly RealmPoint[] _eyes;
    /// <summary>
    /// Lattice width is half*2/spacing+1; Build's 768 and 8 give 193.
    /// </summary>
    private BasinRevision5VistaField(int half,int spacing,RealmPoint[] eyes){_half=half;_spacing=spacing;_size=half*2/spacing+1;_heights=new float[_size*_size];_eyes=eyes;}
    public static BasinRevision5VistaField Build(CancellationToken cancellation=default)
    {
        var eyes=new List<RealmPoint>();
        // Candidate eyes lie on a 32-unit lattice from -192 to 192, three units above ground, kept
        // only inside travel bounds and away from cave openings.
        for(var x=-192;x<=192;x+=32) for(var z=-192;z<=192;z+=32) if(BasinRevision5Layout.InsideTravelBounds(x,0,z)&&!BasinRevision5Layout.CaveOpening(x,z)) eyes.Add(new(x,BasinRevision5Layout.Height(x,z)+3,z));
        // Every district centre is also an eye.
        foreach(var d in BasinRevision5Layout.Districts) eyes.Add(new(d.Center.X,BasinRevision5Layout.Height(d.Center.X,d.Center.Z)+3,d.Center.Z));
        return Survey(768,8,BasinRevision5Layout.VisualHeight,eyes.ToArray(),cancellation);
    }
    public static BasinRevision5VistaField Survey(int half,int spacing,Func<float,float,float> height,RealmPoint[] eyes,CancellationToken cancellation=default)
    {
        // Requires 2*half to be a multiple of spacing so the last lattice column lands on +half,
        // and at least one eye.
        if(half<1||spacing<1||half*2%spacing!=0||eyes.Length==0)throw new ArgumentException("Invalid vista survey.");
        // The eyes are copied, so later changes to the caller's array do not affect the field.
        var result=new BasinRevision5VistaField(half,spacing,(RealmPoint[])eyes.Clone());
        for(var z=0;z<result._size;z++){cancellation.ThrowIfCancellationRequested();for(var x=0;x<result._size;x++)result._heights[z*result._size+x]=height(x*spacing-half,z*spacing-half);}
        return result;
    }
    public float Height(float x,float z)
    {
        // Clamping to _size-1.001 keeps x0+1 in range; points beyond the lattice read its edge.
        var fx=Math.Max(0,Math.Min(_size-1.001f,(x+_half)/_spacing));var fz=Math.Max(0,Math.Min(_size-1.001f,(z+_half)/_spacing));
        var x0=(int)fx;var z0=(int)fz;var u=fx-x0;var v=fz-z0;var i=z0*_size+x0;
        return (_heights[i]*(1-u)+_heights[i+1]*u)*(1-v)+(_heights[i+_size]*(1-u)+_heights[i+_size+1]*u)*v;
    }
    /// <summary>
    /// Marches from each eye towards the crown top, ground+crownHeight, and blocks the line where
    /// terrain rises more than 3 above it.
    /// </summary>
    public bool Visible(float x,float ground,float z,float crownHeight)
    {
        foreach(var eye in _eyes)
        {
            var dx=x-eye.X;var dz=z-eye.Z;var d=MathF.Sqrt(dx*dx+dz*dz);var visible=true;
            // At least 2 steps, so there is always one interior test; at distance 100 with spacing
            // 8 there are 13 steps, testing t = 1/13 to 12/13 and skipping both endpoints.
            var steps=Math.Max(2,(int)Math.Ceiling(d/_spacing));
            for(var s=1;s<steps;s++){var t=s/(float)steps;if(Height(eye.X+dx*t,eye.Z+dz*t)>eye.Y+(ground+crownHeight-eye.Y)*t+3){visible=false;break;}}
            if(visible)return true;
        }
        return false;
    }
}
