/*
 * Helpers for rift play. A timed flight window alternates between an airborne phase and a grounded
 * phase, and steps movement towards a target. A challenge and response check ties placement
 * reports for a source gate to one validated identity. Solid stone vault meshes are built per
 * gateway side, cached, and folded into a content digest. Health is scaled to clamped targets.
 * Encounter pads are added on raised timber and reassigned to them. Each class keeps its own
 * state, so the calls can be used independently.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace Beyond.Core;

/// <summary>
/// A stateless timer and steering helper. Callers keep the due and hold times that Advance returns
/// and pass them back on the next call.
/// </summary>
public static class RiftFlightWindow
{
    /// <summary>
    /// MaximumClearance equals the 2-unit upper bound that Reachable tests. AirSeconds and
    /// LowSeconds are the lengths of the two phases that Advance alternates between.
    /// </summary>
    public const float Clearance = 1.5f,MaximumClearance = 2f;
    public const double AirSeconds = 12d,LowSeconds = 8d;
    /// <summary>
    /// Reachable needs a clearance from 0.1 to 2 inclusive and a horizontal distance from 0 to 0.5.
    /// Any NaN or infinity fails.
    /// </summary>
    public static bool Reachable(float clearance,float horizontalDistance)=>Finite(clearance)&&Finite(horizontalDistance)&&clearance>=.1f&&clearance<=2f&&horizontalDistance>=0f&&horizontalDistance<=.5f;
    /// <summary>
    /// Trace: (now 0, due 0) gives (12, 0, false). At 12, while reachable, it gives (12, 20, true).
    /// At 20 it gives (32, 0, false). If the target becomes unreachable at 15, the hold resets to
    /// 0, so a later reachable call starts a fresh 8-second hold. forceGrounded keeps due, clears
    /// hold and reports low.
    /// </summary>
    public static (double Due,double Hold,bool LowVisible) Advance(double now,double due,double hold,bool reachable,bool forceGrounded=false){if(double.IsNaN(now)||double.IsInfinity(now)||now<0||double.IsNaN(due)||double.IsInfinity(due)||due<0||double.IsNaN(hold)||double.IsInfinity(hold)||hold<0)throw new ArgumentOutOfRangeException(nameof(now));if(forceGrounded)return(due,0,true);if(due==0)return(now+AirSeconds,0,false);if(hold==0&&now<due)return(due,0,false);if(!reachable)return(due,0,true);if(hold==0)return(due,now+LowSeconds,true);return now>=hold?(now+AirSeconds,0,false):(due,hold,true);}
    /// <summary>
    /// The result points along delta with length min(1, distance/speed/max(0.25, dt)). For example,
    /// distance 0.5, speed 4 and dt 0.5 give length 0.25, while distance 2 gives a unit vector. Bad
    /// input, or a distance under 0.001, returns zero.
    /// </summary>
    public static Vector3 Approach(Vector3 delta,float speed,float dt){if(!Finite(delta.X)||!Finite(delta.Y)||!Finite(delta.Z)||!Finite(speed)||!Finite(dt)||speed<=0||dt<=0)return Vector3.Zero;var distance=delta.Length();if(!Finite(distance)||distance<.001f)return Vector3.Zero;var scale=Math.Min(1f,distance/speed/Math.Max(.25f,dt));return delta/distance*scale;}
    static bool Finite(float value)=>!float.IsNaN(value)&&!float.IsInfinity(value);
}

/// <summary>
/// An immutable identity for one source-gate placement. Both sides of a proof exchange must carry
/// an equal binding.
/// </summary>
public readonly struct RiftGateProofBinding
{
    public readonly long World,Peer,Character;
    public readonly string Run,Token,Hash;
    public readonly int Slot;
    public readonly PortalAnchor Gate;
    public RiftGateProofBinding(long world,long peer,long character,string run,string token,string hash,int slot,PortalAnchor gate){World=world;Peer=peer;Character=character;Run=run;Token=token;Hash=hash;Slot=slot;Gate=gate;}
    /// <summary>
    /// World may be zero, but Peer and Character may not. Run and Token must parse as non-empty
    /// 32-digit GUIDs. Slot must be 0 to 3.
    /// </summary>
    public bool Valid=>Peer!=0&&Character!=0&&Guid.TryParseExact(Run,"N",out var run)&&run!=Guid.Empty&&Guid.TryParseExact(Token,"N",out var token)&&token!=Guid.Empty&&Digest(Hash)&&Slot>=0&&Slot<4&&Gate.Valid;
    /// <summary>
    /// Strings compare exactly and case-sensitively, so the same GUID written in another letter
    /// case does not match. Gate coordinates and yaw must be exactly equal floats. An invalid
    /// binding on either side never matches.
    /// </summary>
    public bool Matches(RiftGateProofBinding other)=>Valid&&other.Valid&&World==other.World&&Peer==other.Peer&&Character==other.Character&&Run==other.Run&&Token==other.Token&&Hash==other.Hash&&Slot==other.Slot&&Gate.X==other.Gate.X&&Gate.Y==other.Gate.Y&&Gate.Z==other.Gate.Z&&Gate.Yaw==other.Gate.Yaw;
    /// <summary>
    /// Only lowercase hex is accepted, so an uppercase 64-character digest fails validation.
    /// </summary>
    static bool Digest(string value)=>value!=null&&value.Length==64&&value.All(c=>c is>='0'and<='9'or>='a'and<='f');
}

/// <summary>
/// The protocol runs in order: Issue opens a 4-second challenge, Accept records numbered reports
/// against it, and Ready tells whether the latest report within that window was clear.
/// </summary>
public sealed class RiftGatePlacementProof
{
    public const double ChallengeSeconds=4;
    public RiftGateProofBinding Binding{get;}
    public long Challenge{get;private set;}
    public long Sequence{get;private set;}
    public double Expires{get;private set;}
    public bool Clear{get;private set;}
    public RiftGatePlacementProof(RiftGateProofBinding binding){if(!binding.Valid)throw new ArgumentException("Invalid Rift source-gate identity.",nameof(binding));Binding=binding;}
    static bool Clock(double now)=>!double.IsNaN(now)&&!double.IsInfinity(now)&&now>=0;
    /// <summary>
    /// A proof that has never been issued counts as expired, as does any call with a negative or
    /// non-finite clock.
    /// </summary>
    public bool Expired(double now)=>!Clock(now)||Challenge==0||now>=Expires;
    /// <summary>
    /// Example: Issue(10) sets Challenge to 1 and Expires to 14, and resets Sequence and Clear.
    /// Issue(12) then fails because the challenge is still live. Reissuing is refused once
    /// Challenge reaches long.MaxValue.
    /// </summary>
    public bool Issue(double now){if(!Clock(now)||Challenge==long.MaxValue||!Expired(now))return false;Challenge++;Sequence=0;Clear=false;Expires=now+ChallengeSeconds;return true;}
    public bool Accept(RiftGateProofBinding binding,long challenge,long sequence,bool clear,double now)
    {if(!Binding.Matches(binding)||Expired(now)||challenge!=Challenge||sequence<=Sequence||sequence<=0)return false;
    Sequence=sequence;
    Clear=clear;return true;}
    /// <summary>
    /// At least one report must have been accepted, so a freshly issued challenge is never ready.
    /// </summary>
    public bool Ready(RiftGateProofBinding binding,double now)=>Binding.Matches(binding)&&!Expired(now)&&Sequence>0&&Clear;
}

/// <summary>
/// Recessed stone thresholds that are measured from the original gateway room. Each
/// side is a simple prism: outer lip, clear interior aperture bridged by a
/// wavy rock roof, and a solid slab behind the connected passage face.
/// </summary>
public static class RiftGatewayTransition
{
    public const string Revision="gateway-transition-1-measured-recessed-stone-vault";
    /// <summary>
    /// Each side's opening is rectangular, running from -width to width and up to height.
    /// WidthClearance and HeightClearance are added to 4 or 6 and to 8 or 12. Thickness is the wall
    /// depth of the rim. OuterEdge is the depth of the far cap.
    /// </summary>
    public const float WidthClearance=.25f,HeightClearance=.4f,Thickness=1.1f,OuterEdge=30.9f;
    const int CrownSteps=12;
    /// <summary>
    /// Cached surfaces are keyed by gateway mesh id and side. Cache must stay declared above
    /// ContentHash, because static initializers run in textual order and the hash calls Get.
    /// </summary>
    static readonly System.Collections.Concurrent.ConcurrentDictionary<(string,int),RiftStoneRoomSurface> Cache=new();

    public static IReadOnlyList<RiftStoneRoomSurface> Build(RiftRoomBlueprint room)
    {
        // Rooms without a natural gateway or without openings get an empty list. A null room
        // throws.
        if(room==null)throw new ArgumentNullException(nameof(room));if(room.Natural==null||room.Openings==RiftSocket.None)return Array.Empty<RiftStoneRoomSurface>();
        var gateway=RiftNaturalGateway.For(room);var result=new List<RiftStoneRoomSurface>(4);
        // Bit 1<<side in Openings marks side 0 to 3 as open. The result lists sides in ascending
        // order.
        for(var side=0;side<4;side++)if(room.Openings.HasFlag((RiftSocket)(1<<side)))result.Add(Get(gateway,side));
        return result.AsReadOnly();
    }
    /// <summary>
    /// Under concurrent first access, GetOrAdd may run Create more than once, but only one surface
    /// is stored.
    /// </summary>
    static RiftStoneRoomSurface Get(RiftNaturalGateway gateway,int side)=>Cache.GetOrAdd((gateway.MeshId,side),_=>Create(gateway,side));
    internal static RiftStoneRoomSurface SurfaceFor(RiftNaturalGateway gateway,int side)=>Get(gateway,side);

    static RiftStoneRoomSurface Create(RiftNaturalGateway gateway,int side)
    {
        // An aperture wider than 10 selects the larger opening: half-width 6.25 and height 12.4.
        // Otherwise it is 4.25 and 8.4. The crown's half-span inner stays 0.03 inside the aperture
        // and at most 0.1 beyond width.
        var mesh=gateway.Mesh;var triple=mesh.ApertureWidth>10f;var width=(triple?6:4)+WidthClearance;
        var height=(triple?CrownSteps:8)+HeightClearance;var inner=Math.Min(mesh.ApertureWidth*.5f-.03f,width+.1f);
        // The near cap sits 0.15 beyond the gateway centre. Requiring it below 29.7 leaves at
        // least 1.2 units of depth before OuterEdge.
        var outer=gateway.CentreOutward+.15f;if(outer>=29.7f)throw new InvalidOperationException("Original gateway leaves no substantial recessed transition depth.");
        // All four profiles start and end at y -0.28, so the prism's base sits below floor level.
        var innerCrown=new List<(float,float)>{(-inner,-.28f)};
        var outerCrown=new List<(float,float)>{(-inner-Thickness,-.28f)};
        var innerSide=new List<(float,float)>{(-width,-.28f)};
        var outerSide=new List<(float,float)>{(-width-Thickness,-.28f)};
        for(var step=0;step<=CrownSteps;step++)
        {
            var fraction=step/(float)CrownSteps;var x=-inner+2*inner*fraction;
            // The near cap traces the original roof at 13 evenly spaced x samples, lowered by
            // 0.025.
            var roof=InnerRoof(gateway,x,outer)-.025f;
            // For the larger opening, a sample fails unless the lowered roof reaches at least
            // 12.5. InnerRoof returns infinity when no roof triangle covers the sample, which also
            // throws here.
            if(!float.IsFinite(roof)||roof<height+.1f)throw new InvalidOperationException("Original gateway crown cannot preserve the rectangular headroom: "+gateway.MeshId);
            // The outer rim rises by Thickness plus a sine of amplitude 0.12 that completes one
            // period across the span.
            var z=-width+2*width*fraction;var wave=Thickness+.12f*(float)Math.Sin(fraction*Math.PI*2);
            // Scaling the outer x by (inner+Thickness)/inner keeps the rim Thickness wide at both
            // ends.
            innerCrown.Add((x,roof));outerCrown.Add((x*(inner+Thickness)/inner,roof+wave));
            innerSide.Add((z,height));outerSide.Add((z*(width+Thickness)/width,height+wave));
        }
        innerCrown.Add((inner,-.28f));outerCrown.Add((inner+Thickness,-.28f));innerSide.Add((width,-.28f));outerSide.Add((width+Thickness,-.28f));
        // Each profile holds 15 points, so one closed ring holds 30 points and the two rings hold
        // 60.
        var perimeter=new PerimeterBuilder();perimeter.Count=innerCrown.Count;var count=perimeter.Count*2;
        perimeter.Points=new List<(float,float,float)>(count*2);
        // Ring 0 to 29 follows the crown at the near depth. Ring 30 to 59 follows the flat
        // rectangle at OuterEdge, so the loft blends the curved roof into a straight one.
        Add(innerCrown,outerCrown,outer,ref perimeter);Add(innerSide,outerSide,OuterEdge,ref perimeter);
        perimeter.Triangles=new List<int>();
        // Each consecutive pair on one ring is joined to the same pair on the other ring, wrapping
        // from point 29 back to 0.
        for(var point=0;point<count;point++)ConnectEdge(point,(point+1)%count,(point+1)%count+count,point+count,ref perimeter);
        for(var span=0;span<perimeter.Count-1;span++)
        {
            // Outer point k sits at ring index 29-k, because Add stores the outer profile
            // reversed. Each cap is therefore a strip of quads between matching inner and outer
            // points. The far cap uses the reverse winding.
            var backA=span;var backB=span+1;var frontB=count-1-(span+1);var frontA=count-1-span;
            ConnectEdge(backA,frontA,frontB,backB,ref perimeter);
            ConnectEdge(count+backA,count+backB,count+frontB,count+frontA,ref perimeter);
        }
        // Summing a·(b×c)/6 over a closed mesh gives its signed volume. A negative total means the
        // triangles face inward.
        var signedVolume=0.0;
        for(var index=0;index<perimeter.Triangles.Count;index+=3)
        {
            var a=perimeter.Points[perimeter.Triangles[index]];var b=perimeter.Points[perimeter.Triangles[index+1]];var c=perimeter.Points[perimeter.Triangles[index+2]];
            signedVolume+=(a.X*(b.Y*c.Z-b.Z*c.Y)-a.Y*(b.X*c.Z-b.Z*c.X)+a.Z*(b.X*c.Y-b.Y*c.X))/6d;
        }
        // Swapping two corners flips every triangle, so the solid ends up with positive volume.
        if(signedVolume<0)for(var index=0;index<perimeter.Triangles.Count;index+=3)(perimeter.Triangles[index+1],perimeter.Triangles[index+2])=(perimeter.Triangles[index+2],perimeter.Triangles[index+1]);
        // Every triangle gets its own three vertices, so neighbouring faces share no normals or
        // UVs.
        var vertices=new List<(float,float,float)>();var triangles=new List<int>();var uvs=new List<(float,float)>();
        for(var index=0;index<perimeter.Triangles.Count;index+=3)
        {
            var a=perimeter.Points[perimeter.Triangles[index]];var b=perimeter.Points[perimeter.Triangles[index+1]];var c=perimeter.Points[perimeter.Triangles[index+2]];
            var ux=b.X-a.X;var uy=b.Y-a.Y;var uz=b.Z-a.Z;var vx=c.X-a.X;var vy=c.Y-a.Y;var vz=c.Z-a.Z;
            // The components of the face normal's absolute value pick the projection plane for
            // texturing.
            var ax=Math.Abs(uy*vz-uz*vy);var ay=Math.Abs(uz*vx-ux*vz);var az=Math.Abs(ux*vy-uy*vx);
            foreach(var corner in new[]{a,b,c}){
                // Local x and depth are mapped to world x and z for this side. Height is kept as
                // it is.
                var world=RiftNaturalGateway.Point(side,corner.X,corner.Z);triangles.Add(vertices.Count);vertices.Add((world.x,corner.Y,world.z));
                // Faces that mostly face up use (x, depth), faces that mostly face sideways in x
                // use (depth, y), and the rest use (x, y). The texture repeats every 3.5 local
                // units.
                const float textureScale=3.5f;uvs.Add(ay>=ax&&ay>=az?(corner.X/textureScale,corner.Z/textureScale):ax>=az?(corner.Z/textureScale,corner.Y/textureScale):(corner.X/textureScale,corner.Y/textureScale));
            }
        }
        return new RiftStoneRoomSurface("Recessed solid gateway vault "+side+" "+gateway.MeshId,vertices,triangles,uvs,true,true,true,true);
    }
    /// <summary>
    /// Finds the lowest roof height above zero where a vertical line at (x, depth) meets the
    /// gateway mesh. The world offset gateway.Y is included. Create passes a depth whose local
    /// value is always 0.15.
    /// </summary>
    static float InnerRoof(RiftNaturalGateway gateway,float x,float depth)
    {
        var mesh=gateway.Mesh;var localDepth=depth-gateway.CentreOutward;var lowest=float.PositiveInfinity;
        for(var index=0;index<mesh.Triangles.Length;index+=3)
        {
            var a=mesh.Vertices[mesh.Triangles[index]];var b=mesh.Vertices[mesh.Triangles[index+1]];var c=mesh.Vertices[mesh.Triangles[index+2]];
            var ax=b.X-a.X;var az=b.Z-a.Z;var bx=c.X-a.X;var bz=c.Z-a.Z;
            var determinant=ax*bz-az*bx;if(Math.Abs(determinant)<1e-6f)continue;
            // Barycentric coordinates of the sample in the triangle's XZ projection. Triangles
            // that are nearly edge-on in plan are skipped earlier, to avoid dividing by zero.
            var u=((x-a.X)*bz-(localDepth-a.Z)*bx)/determinant;var v=(ax*(localDepth-a.Z)-az*(x-a.X))/determinant;
            if(u<-.00001f||v<-.00001f||u+v>1.00001f)continue;
            // Heights at or below zero are ignored, so floor triangles under the sample do not
            // count as roof.
            var roof=a.Y+(b.Y-a.Y)*u+(c.Y-a.Y)*v+gateway.Y;if(roof>0)lowest=Math.Min(lowest,roof);
        }
        return lowest;
    }
    /// <summary>
    /// Covers the constants, the hashes of the dependent gateway and stone kit, and the full
    /// geometry of 20 surfaces. Any change to the mesh output changes this hash. Computing it
    /// builds and caches those surfaces.
    /// </summary>
    public static string ContentHash{get;}=RiftDigest.Compute(writer=>{
        writer.Write(Revision);writer.Write(WidthClearance);writer.Write(HeightClearance);writer.Write(Thickness);writer.Write(OuterEdge);writer.Write(CrownSteps);writer.Write(RiftNaturalGateway.ContentHash);writer.Write(RiftStoneKit.ContentHash);
        foreach(var profile in new[]{0,1,2,23,24})for(var side=0;side<4;side++)
        {
            // Profiles 23 and 24 are requested with the second flag set. Profiles 0 to 2 are
            // requested without it.
            var surface=Get(RiftNaturalGateway.For(profile,profile>=23&&profile<=25),side);
            writer.Write(surface.Label);writer.Write(surface.Vertices.Count);writer.Write(surface.Triangles.Count);
            for(var index=0;index<surface.Vertices.Count;index++){var v=surface.Vertices[index];var uv=surface.UV[index];writer.Write(v.X);writer.Write(v.Y);writer.Write(v.Z);writer.Write(uv.U);writer.Write(uv.V);}
            foreach(var triangle in surface.Triangles)writer.Write(triangle);
        }
    });
    /// <summary>
    /// Points holds the near ring followed by the far ring. Count is the length of one profile.
    /// </summary>
    struct PerimeterBuilder
    {
        public List<(float X,float Y,float Z)> Points;
        public int Count;
        public List<int> Triangles;
    }
    /// <summary>
    /// Appends the inner profile forward, then the outer profile backward, at one depth, which
    /// forms a single closed loop.
    /// </summary>
    static void Add(List<(float X,float Y)> inner,List<(float X,float Y)> outer,float depth,ref PerimeterBuilder builder)
    {
        foreach(var point in inner)builder.Points.Add((point.X,point.Y,depth));
        for(var index=builder.Count-1;index>=0;index--)builder.Points.Add((outer[index].X,outer[index].Y,depth));
    }
    /// <summary>
    /// Covers the quad a-b-c-d with the triangles a-b-c and a-c-d, keeping the winding of the quad.
    /// </summary>
    static void ConnectEdge(int a,int stepB,int stepC,int d,ref PerimeterBuilder builder)=>builder.Triangles.AddRange(new[]{a,stepB,stepC,a,stepC,d});
}

/// <summary>
/// Each method returns a multiplier for native health, so that native base times the result lands
/// on a clamped target.
/// </summary>
public static class RiftHealthBudget
{
    public const float MonsterMinimum=300f,MonsterMaximum=600f,BossMinimum=1600f,BossMaximum=2100f,LiveBossMinimum=8000f,LiveBossMaximum=12000f;
    public static float EarlyScale(float authoredBase,float nativeWorldBase,bool boss,int balanceRule=0)
    {
        if(!float.IsFinite(authoredBase)||authoredBase<=0||!float.IsFinite(nativeWorldBase)||nativeWorldBase<=0)throw new ArgumentOutOfRangeException(nameof(authoredBase));
        // Regular monsters clamp to 180 to 600, or 300 to 600 when balanceRule is 1, and bosses
        // clamp to 1600 to 2100. Example: authored 900 with native 150 caps at 600 and returns 4.
        // Authored 100 returns 1.2 under rule 0.
        var target=Math.Max(boss?BossMinimum:balanceRule==1?MonsterMinimum:180f,Math.Min(boss?BossMaximum:MonsterMaximum,authoredBase));
        return target/nativeWorldBase;
    }
    public static float BossScale(float authoredBase,float nativeWorldBase,float memberFactor,float shieldPerBody=0,bool preserveWild=false)
    {
        if(!float.IsFinite(authoredBase)||authoredBase<=0||!float.IsFinite(nativeWorldBase)||nativeWorldBase<=0||!float.IsFinite(memberFactor)||memberFactor<=0||!float.IsFinite(shieldPerBody)||shieldPerBody<0||shieldPerBody>100)throw new ArgumentOutOfRangeException(nameof(authoredBase));
        var multiplier=(double)memberFactor*(1+shieldPerBody);
        // With multiplier = memberFactor×(1+shield), the product clamps to 8000 to 12000. Example:
        // authored 2000, native 500, factor 2 and shield 0.5 give multiplier 3. The product 6000
        // rises to 8000, and the scale is 8000/1500, about 5.33.
        var target=Math.Max(8000d,Math.Min(12000d,(double)authoredBase*multiplier));
        // preserveWild lifts the cap but keeps the floor. In the example above, authored 5000
        // gives a product of 15000, which stays 15000 instead of 12000 and returns a scale of 10.
        if(preserveWild)target=Math.Max(target,Math.Max((double)authoredBase,(double)authoredBase*multiplier));
        var scale=target/(nativeWorldBase*multiplier);
        // Rejects results that overflow a float or round to zero once cast.
        if(!double.IsFinite(scale)||scale<=0||scale>float.MaxValue||(float)scale<=0)throw new ArgumentOutOfRangeException(nameof(nativeWorldBase));
        return (float)scale;
    }
    public static float BaseScale(float authoredBase,float nativeWorldBase,bool boss,bool calibratedConclave)
    {
        if(!float.IsFinite(authoredBase)||authoredBase<=0||!float.IsFinite(nativeWorldBase)||nativeWorldBase<=0)throw new ArgumentOutOfRangeException(nameof(authoredBase));
        var minimum=boss?BossMinimum:MonsterMinimum;
        // Calibrated conclave creatures keep the minimum but lose the upper cap. A non-boss
        // authored at 900 targets 900 instead of 600.
        var target=calibratedConclave?Math.Max(minimum,authoredBase):Math.Max(minimum,Math.Min(boss?BossMaximum:MonsterMaximum,authoredBase));
        return target/nativeWorldBase;
    }
    public static float BiomeMonsterScale(float authoredBase,float nativeWorldBase,float biomeReference,bool calibratedConclave)
    {
        if(!float.IsFinite(authoredBase)||authoredBase<=0||!float.IsFinite(nativeWorldBase)||nativeWorldBase<=0||!float.IsFinite(biomeReference)||biomeReference<=0)throw new ArgumentOutOfRangeException(nameof(authoredBase));
        // Only a lower bound applies: the larger of the biome reference and the authored base,
        // divided by native.
        return Math.Max(biomeReference,authoredBase)/nativeWorldBase;
    }
}

/// <summary>
/// Ranged and support encounters prefer existing typed timber pads that are not at
/// floor height. Natural, heavy and guardian rooms keep their positions.
/// </summary>
public static class RiftHighGroundSpawns
{
    public const string Revision="rift-high-ground-spawns-1";

    /// <summary>
    /// Walking, non-aquatic creatures qualify if they are ranged, or if they have a Conclave whose
    /// roster role is Support.
    /// </summary>
    public static bool PrefersHighGround(RiftEncounterCreature creature)=>creature is{Flying:false,Aquatic:false}&&(creature.Ranged||creature.Conclave is{} conclave&&ConclaveRoster.For(conclave).Role==ConclaveRole.Support);

    /// <summary>
    /// Adds candidate pads on a two-metre grid over supported flat timber tiles that
    /// sit above floor height. Existing pads are kept unchanged.
    /// </summary>
    public static RiftRoomBlueprint Expand(RiftRoomBlueprint source)
    {
        if(source==null)throw new ArgumentNullException(nameof(source));
        // These rooms are returned as the same instance, without change.
        if(source.Natural!=null||source.Template.Heavy is not null||source.Template.Category==RiftRoomCategory.Guardian)return source;
        // Only flat timber tiles above floor height can hold new pads.
        var supported=source.Floor.Where(tile=>tile.Timber&&tile.Slope==0&&tile.Height>0).ToArray();
        if(supported.Length==0)return source;
        var pads=source.Enemies.ToList();
        var support=new RiftStreamDensityRules.SupportIndex(source);
        // The grid uses even coordinates that reach one unit past the tile extents. Tiles spanning
        // x from 3 to 8 give grid x from 2 to 8.
        var minX=2*(int)Math.Ceiling((supported.Min(tile=>tile.X)-1)/2f);
        var maxX=2*(int)Math.Floor((supported.Max(tile=>tile.X)+1)/2f);
        var minZ=2*(int)Math.Ceiling((supported.Min(tile=>tile.Z)-1)/2f);
        var maxZ=2*(int)Math.Floor((supported.Max(tile=>tile.Z)+1)/2f);
        for(var z=minZ;z<=maxZ;z+=2)
            for(var x=minX;x<=maxX;x+=2)
                foreach(var height in supported.Where(tile=>Math.Abs(tile.X-x)<=1&&Math.Abs(tile.Z-z)<=1).Select(tile=>tile.Height).Distinct())
                {
                    // A pad already at this exact position and height is left alone and not
                    // duplicated.
                    if(pads.Any(pad=>pad.X==x&&pad.Z==z&&pad.Height==height))continue;
                    // The first radius that fits the room limit and is supported wins, so each
                    // point gets the largest pad it can hold.
                    foreach(var radius in new[]{1.5f,1.25f,.8f,.55f})
                    {
                        if(radius>source.MaximumEncounterBodyRadius||!RiftStreamDensityRules.Supported(source,x,height,z,radius,false,support))continue;
                        // The limit of 1024 counts existing pads as well.
                        if(pads.Count>=1024)throw new InvalidOperationException("High-ground candidate-pad budget exceeded.");
                        pads.Add(new RiftBattlePad(x,z,radius,true,height,radius,false));break;
                    }
                }
        // The original pads come first in unchanged order, so indexes into Enemies from the source
        // stay valid.
        return new RiftRoomBlueprint(source.Template,source.Openings,source.Identity,source.Floor.ToArray(),source.Dressing.ToArray(),pads.ToArray(),source.BossClearRadius,source.Cavern,source.SmallEncountersOnly,source.EncounterPackLimit,source.MaximumEncounterBodyRadius,source.Natural,source.Aquatic);
    }

    /// <summary>
    /// Reassigns the frozen pads from <paramref name="originalPads"/> to
    /// typed high timber pads. Every proposed pad is checked for fit, support and
    /// body clearance, and must keep its distance from the other members' pads.
    /// </summary>
    public static int[] Prefer(RiftRoomBlueprint room,IReadOnlyList<RiftEncounterCreature> creatures,IReadOnlyList<int> originalPads,IReadOnlyList<bool> fixedPositions=null)
    {
        // Creatures, pads and optional fixed flags must line up one to one, and every pad must
        // index into room.Enemies.
        if(room==null||creatures==null||originalPads==null||creatures.Count!=originalPads.Count||fixedPositions!=null&&fixedPositions.Count!=creatures.Count)throw new ArgumentException("Incomplete frozen formation.");
        var pads=originalPads.ToArray();if(pads.Any(pad=>pad<0||pad>=room.Enemies.Count))throw new ArgumentException("Unknown frozen formation pad.");
        // A copy of the original pads is returned, so the caller's list is never changed.
        if(room.Natural!=null||room.Template.Heavy is not null||room.Template.Category==RiftRoomCategory.Guardian)return pads;
        // Raised pads are ordered highest first, with ties broken by lower index.
        var high=Enumerable.Range(0,room.Enemies.Count).Where(pad=>room.Enemies[pad].Height>0).OrderByDescending(pad=>room.Enemies[pad].Height).ThenBy(pad=>pad).ToArray();
        var candidates=new Dictionary<string,int[]>(StringComparer.Ordinal);
        var support=new RiftStreamDensityRules.SupportIndex(room);
        for(var member=0;member<pads.Length;member++)
        {
            var creature=creatures[member];if(fixedPositions!=null&&fixedPositions[member]||!PrefersHighGround(creature))continue;
            var original=room.Enemies[pads[member]];
            var originalSupported=RiftStreamDensityRules.Supported(room,original.X,original.Height,original.Z,creature.BodyRadius,false,support)&&RiftStreamDensityRules.BodyClear(room,original,creature);
            // Members whose original pad already holds them only move strictly higher. Unsupported
            // members are repaired from every pad, highest first, including floor pads.
            var key=creature.Id+(originalSupported?"/higher":"/repair");
            // Filtered lists are cached per creature Id and case, and reused for later members
            // that share both.
            if(!candidates.TryGetValue(key,out var ordered))candidates.Add(key,ordered=(originalSupported?high:Enumerable.Range(0,room.Enemies.Count).OrderByDescending(index=>room.Enemies[index].Height).ToArray()).Where(index=>RiftEncounterSelector.Fits(room,room.Enemies[index],creature)&&RiftStreamDensityRules.Supported(room,room.Enemies[index].X,room.Enemies[index].Height,room.Enemies[index].Z,creature.BodyRadius,false,support)&&RiftStreamDensityRules.BodyClear(room,room.Enemies[index],creature)).ToArray());
            foreach(var candidate in ordered)
            {
                // In the higher case, a pad at or below the original height is never taken.
                var pad=room.Enemies[candidate];if(originalSupported&&pad.Height<=original.Height)continue;
                var distinct=true;
                for(var other=0;other<pads.Length;other++)
                {
                    // Example: radii of 0.8 and 0.55 need centres at least 1.85 apart, so pads 1.5
                    // apart are rejected. The check compares against the current pads of all other
                    // members, including those not yet processed.
                    if(other==member)continue;var occupied=room.Enemies[pads[other]];var dx=pad.X-occupied.X;var dz=pad.Z-occupied.Z;var gap=creature.BodyRadius+creatures[other].BodyRadius+.5f;
                    if(pads[other]==candidate||dx*dx+dz*dz<gap*gap){distinct=false;break;}
                }
                // Assignment updates pads in place, so earlier members get first pick. A member
                // with no free candidate keeps its original pad.
                if(distinct){pads[member]=candidate;break;}
            }
        }
        return pads;
    }
}

// RiftRules stands in RiftRules.cs.
