/*
 * Holds the Enclave's authored terrain and population as static data, together with height
 * queries. RouteDistance measures a point against the route polylines. NaturalHeight, the house
 * datums and route proximity all feed Height. East of x = −224, Height defers to the collision
 * terrain through ApproachHeight; west of it, the authored surface is blended back toward that
 * boundary away from routes. Static fields initialise in textual order, so Datum, the routes, the
 * terraces, the shelters and HouseDatums must exist before Roster calls Height to seat each
 * resident.
 */
using System;
using System.Collections.Generic;
namespace Beyond.Core;

/// <summary>A sentient in the Auric Enclave together with its encounter group.</summary>
public readonly struct AuricResident
{
    /// <summary>
    /// Slot is the value Resident accepts: 0–27 for primaries and 94 upward for reserves.
    /// </summary>
    public readonly int Slot,Group;
    public readonly ConclaveKind Kind;
    public readonly RealmPoint Home;
    public readonly string Name;
    public AuricResident(int slot,ConclaveKind kind,RealmPoint home,int group,string name)
    {
        Slot=slot;Kind=kind;Home=home;Group=group;Name=name;
    }
}

/// <summary>Authored Enclave terrain, terraces, roster and bounties.</summary>
public static class AuricEnclaveLayout
{
    public const string Catalogue="auric1";
    /// <summary>
    /// AdultCount equals the 28 primaries plus the 8 reserves that Roster builds.
    /// </summary>
    public const int AdultCount=36,WingCount=16,RespawnSeconds=600;
    /// <summary>Returns a primary resident; slots 94 and above map to the reserve that follows the 28 primaries.</summary>
    public static AuricResident Resident(int slot)
    {
        // Slots 94 and up follow the primaries (94→28, 101→35). A slot that fails
        // AuricEncounterRules.Primary or lands outside Residents throws.
        int index=slot>=94 ? 28+slot-94 : slot;
        if(!AuricEncounterRules.Primary(slot)||index<0||index>=Residents.Length)throw new ArgumentOutOfRangeException(nameof(slot));
        return Residents[index];
    }
    /// <summary>Returns the point on the collision terrain.</summary>
    private static RealmPoint P(float x,float z){return new(x,FracturedBasinLayout.CollisionHeight(x,z),z);}
    /// <summary>
    /// Smoothstep: t is clamped to 0..1 and eased as 3t²−2t³, so 0.25 becomes 0.15625.
    /// </summary>
    private static float Smooth(float t){t=Math.Clamp(t,0,1);return t*t*(3-2*t);}
    /// <summary>Returns the distance to the nearest route and a height blended from nearby route segments.</summary>
    public static float RouteDistance(float x,float z,out float height)
    {
        float nearest=float.MaxValue,height0=0,influence=0;height=Datum;
        foreach(var route in Routes)for(int index=1;index<route.Length;index++)
        {
            var start=route[index-1];var end=route[index];
            // amount is the point's projection onto the segment, clamped to its ends.
            float dx=end.X-start.X,dz=end.Z-start.Z,amount=Math.Clamp(((x-start.X)*dx+(z-start.Z)*dz)/(dx*dx+dz*dz),0,1);
            float ax=x-start.X-dx*amount,az=z-start.Z-dz*amount,distance=(float)Math.Sqrt(ax*ax+az*az);
            // The nearest segment's height is kept only as a fallback.
            if(distance<nearest){nearest=distance;height=start.Y+(end.Y-start.Y)*amount;}
            // The weight (1−d²/144)³ reaches zero at 12 units; d = 6 gives 0.75³ ≈ 0.42. Heights
            // from every segment within range are averaged with these weights, which smooths the
            // junctions between routes.
            float weight=Math.Max(0,1-distance*distance/144);weight=weight*weight*weight;influence+=weight;height0+=(start.Y+(end.Y-start.Y)*amount)*weight;
        }
        // With no routes, the height stays Datum and the distance stays float.MaxValue.
        if(influence>.0001f)height=height0/influence;
        return nearest;
    }
    /// <summary>Whether a point lies inside the Enclave ellipse or close to a route.</summary>
    public static bool Footprint(float x,float z)
    {
        // This is an ellipse centred at (−365, 5) with half-axes 147 and 139, widened by a 14-unit
        // corridor along each route.
        return (x+365)*(x+365)/(147*147)+(z-5)*(z-5)/(139*139)<=1 || RouteDistance(x,z,out _)<14;
    }
    /// <summary>
    /// The cheap bound checks run first, so the route walk in Footprint runs only for points
    /// already inside them.
    /// </summary>
    public static bool Contains(float x,float y,float z){return x<-155&&x>-530&&z>-160&&z<165&&y>Datum-45&&y<Datum+110&&Footprint(x,z);}
    public static bool AnnexGround(float x,float z)
    {
        return x<-224&&Footprint(x,z);
    }
    public static float ApproachHeight(float x,float z,float original)
    {
        if(x>=-108)return original;
        float edgeDistance=float.MaxValue;
        // edgeDistance is the clearance from the nearest building (less 2), place floor (less its
        // radius and 2) or cave (less 13). Inside any of those margins, the original height is
        // kept.
        foreach(var building in FracturedBasinLayout.Buildings)edgeDistance=Math.Min(edgeDistance,building.Distance(x,z)-2);
        foreach(var place in BasinPlace.All)
        {
            var placeValue=place;
            float dx=x-placeValue.Floor.X,dz=z-placeValue.Floor.Z;
            edgeDistance=Math.Min(edgeDistance,MathF.Sqrt(dx*dx+dz*dz)-placeValue.Radius-2);
        }
        edgeDistance=Math.Min(edgeDistance,FracturedBasinLayout.CaveDistance(x,z,out _)-13);
        if(edgeDistance<=0)return original;
        float routeDistance=RouteDistance(x,z,out float routeY);
        // Three factors gate the pull: clearance over 5 units, distance west of −108 over 8 units,
        // and route proximity (full within 6, none beyond 18). At x = −112 the middle factor is
        // 0.5.
        return original+(routeY-original)*Smooth(edgeDistance/5)*Smooth((-108-x)/8)*(1-Smooth((routeDistance-6)/12));
    }
    private static float[] HouseHeights()
    {
        var heights=new float[Shelters.Length];
        for(int index=0;index<heights.Length;index++)heights[index]=NaturalHeight(Shelters[index].X,Shelters[index].Z);
        return heights;
    }
    private static float NaturalHeight(float x,float z)
    {
        // Rolling ground about Datum+10 is pulled fully to each terrace's Y within 21 units,
        // fading out by 45. Later terraces are applied last, so they win where the blends overlap.
        float height=Datum+10+5*MathF.Sin(x*.029f)*MathF.Cos(z*.024f)+3*MathF.Sin(z*.067f+x*.019f);
        foreach(var terrace in CourtsAndTerraces)
        {
            float distance=MathF.Sqrt((x-terrace.X)*(x-terrace.X)+(z-terrace.Z)*(z-terrace.Z));
            height+=(terrace.Y-height)*(1-Smooth((distance-21)/24));
        }
        return height;
    }
    /// <summary>Returns the continuous walking floor height.</summary>
    public static float Height(float x,float z)
    {
        if(x>=-224)return ApproachHeight(x,z,FracturedBasinLayout.CollisionHeight(x,z));
        float height=NaturalHeight(x,z);
        for(int index=0;index<Shelters.Length;index++)
        {
            var shelter=Shelters[index];
            float distance=MathF.Sqrt((x-shelter.X)*(x-shelter.X)+(z-shelter.Z)*(z-shelter.Z));
            // Each shelter flattens the ground to its datum out to 1.4 times its radius, fading
            // over 12 more units. Radius 5 gives a flat pad to 7 and natural ground from 19.
            height+=(HouseDatums[index]-height)*(1-Smooth((distance-shelter.Radius*1.4f)/12));
        }
        float routeLift=RouteDistance(x,z,out float routeY);
        // Route height takes over fully within 6 units of a route and fades out by 15.
        height+=(routeY-height)*(1-Smooth((routeLift-6)/9));
        // annex is 1 from 18 units west of −224 or within 6 of a route. At x = −224, away from
        // routes, it is 0, so the floor meets the approach height there and stays continuous
        // across the boundary.
        float annex=1-(1-Smooth(Math.Max(0,-224-x)/18))*Smooth((routeLift-6)/12);
        return ApproachHeight(-224,z,FracturedBasinLayout.CollisionHeight(-224,z))*(1-annex)+height*annex;
    }
    /// <summary>Returns the bounty for defeating a resident of the given kind.</summary>
    public static int Bounty(ConclaveKind kind)=>kind switch{ConclaveKind.Zealot or ConclaveKind.Adept=>20,ConclaveKind.Stalker or ConclaveKind.Phoenix=>25,ConclaveKind.DarkTemplar or ConclaveKind.Sentry=>30,ConclaveKind.HighTemplar=>40,ConclaveKind.Immortal=>100,ConclaveKind.Archon=>125,ConclaveKind.Colossus=>350,ConclaveKind.Carrier=>500,_=>0};
    /// <summary>
    /// Authored Enclave heights are offsets from this value. It is the first initialised field
    /// because the fields below read it.
    /// </summary>
    public static readonly float Datum=FracturedBasinLayout.CollisionHeight(-224,-35);
    public static readonly RealmPoint Courts=new(-310,Datum+8,0),Veil=new(-300,Datum+21,76),Sanctuary=new(-383,Datum+13,10),Guardian=new(-431,Datum+29,83),Dock=new(-435,Datum+5,-71),Skywatch=new(-337,Datum+7,-90);
    /// <summary>
    /// Routes 0 and 1 begin on collision terrain east of the Enclave. The others join the shared
    /// hub points, linking every terrace.
    /// </summary>
    public static readonly RealmPoint[][] Routes=
    [
        [P(-116,-35.6f),P(-140,-52),P(-173,-55),new(-224,Datum-4,-35),new(-264,Datum+4,-30),Courts],
        [P(-143.8f,82.15f),new(-166,Datum+1,65),new(-196,Datum+7,72),P(-224,111),new(-259,Datum+26,103),Veil],
        [Veil,new(-313,Datum+14,39),Courts],
        [Courts,Sanctuary],
        [Veil,new(-364,Datum+27,100),Guardian],
        [Sanctuary,new(-414,Datum+22,44),Guardian],
        [Sanctuary,new(-402,Datum+10,-34),Dock],
        [Guardian,new(-477,Datum+20,35),new(-479,Datum+10,-26),Dock],
        [Courts,Skywatch,Dock]
    ];
    /// <summary>The terrace centres.</summary>
    public static readonly RealmPoint[] CourtsAndTerraces={Courts,Veil,Sanctuary,Guardian,Dock,Skywatch};
    /// <summary>House sites with their radii.</summary>
    public static readonly (float X,float Z,float Radius)[] Shelters={(-300,-38,4.8f),(-333,28,4.3f),(-279,18,3.8f),(-363,36,4.3f),(-370,-14,3.4f),(-306,-67,4.4f),(-286,53,4f),(-351,67,4.8f),(-429,-30,5),(-455,-2,4.4f)};
    /// <summary>The ground-fitted garden pads.</summary>
    public static readonly (float X,float Z,float Radius)[] Gardens={(-342,-17,3.5f),(-269,4,3),(-289,34,3),(-365,-32,3.2f),(-386,34,3),(-449,102,3.5f),(-438,-96,4),(-458,20,3)};
    /// <summary>
    /// Each entry gives a position and an unnormalised passage direction for Gateway.
    /// </summary>
    public static readonly (float X,float Z,float DX,float DZ)[] Gateways={(-244,-32.5f,-40,5),(-241,107,-35,-8)};
    /// <summary>
    /// This must stay after Shelters and CourtsAndTerraces, which HouseHeights reads, and before
    /// Residents, whose homes call Height.
    /// </summary>
    private static readonly float[] HouseDatums=HouseHeights();
    /// <summary>Twenty-eight primary adults followed by eight reserve residents.</summary>
    public static readonly AuricResident[] Residents=Roster();
    private static AuricResident[] Roster()
    {
        var list=new List<AuricResident>();
        // Ss numbers primaries from 0. St assumes exactly 28 primaries came first, so the reserves
        // get slots 94–101.
        void Ss(ConclaveKind k,float x,float z,int group,string name="")=>list.Add(new(list.Count,k,new(x,Height(x,z),z),group,name));
        void St(ConclaveKind kind,float x,float z)=>list.Add(new(94+list.Count-28,kind,new(x,Height(x,z),z),5,""));
        Ss(ConclaveKind.Zealot,-260,-37,1);Ss(ConclaveKind.Zealot,-265,-27,1);Ss(ConclaveKind.Adept,-278,-31,1);Ss(ConclaveKind.Stalker,-281,-43,1);
        Ss(ConclaveKind.Zealot,-265,95,2);Ss(ConclaveKind.Zealot,-273,101,2);Ss(ConclaveKind.Adept,-282,90,2);Ss(ConclaveKind.Stalker,-280,108,2);
        Ss(ConclaveKind.Zealot,-302,-5,3);Ss(ConclaveKind.Zealot,-314,-9,3);Ss(ConclaveKind.Adept,-321,10,3);Ss(ConclaveKind.Adept,-309,17,3);Ss(ConclaveKind.Stalker,-325,-3,3);Ss(ConclaveKind.Stalker,-299,13,3);
        Ss(ConclaveKind.DarkTemplar,-310,75,4);Ss(ConclaveKind.DarkTemplar,-329,82,4);Ss(ConclaveKind.Phoenix,-332,-84,5);
        Ss(ConclaveKind.Phoenix,-351,-91,5);Ss(ConclaveKind.Sentry,-316,6,3);Ss(ConclaveKind.Sentry,-384,19,6);
        Ss(ConclaveKind.HighTemplar,-373,7,6);Ss(ConclaveKind.HighTemplar,-397,15,6);Ss(ConclaveKind.Immortal,Guardian.X+12,Guardian.Z-6,8);Ss(ConclaveKind.Immortal,Guardian.X-12,Guardian.Z-6,8);
        // Only these bosses are named; every other resident has an empty name.
        Ss(ConclaveKind.Archon,-385,-8,6);Ss(ConclaveKind.Colossus,Guardian.X,Guardian.Z,8,"Sunward Colossus");
        Ss(ConclaveKind.Carrier,Dock.X,Dock.Z,9,"Azure Regent");Ss(ConclaveKind.Carrier,Dock.X-17,Dock.Z,9,"Azure Consort");
        // The eight reserves all join group 5, alongside the two primary Phoenixes.
        St(ConclaveKind.Phoenix,-323,-95);St(ConclaveKind.Phoenix,-335,-106);St(ConclaveKind.Phoenix,-347,-77);St(ConclaveKind.Phoenix,-339,-95);St(ConclaveKind.Stalker,-322,-83);St(ConclaveKind.Stalker,-326,-102);St(ConclaveKind.Stalker,-350,-101);St(ConclaveKind.Stalker,-351,-79);
        return list.ToArray();
    }
}
