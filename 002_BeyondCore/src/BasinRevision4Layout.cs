/*
 * Defines a fixed terrain layout: district centres, trails, smoothed cave paths, a gorge river,
 * buildings and named biome settings, plus the height, water, biome and cave queries built on
 * them. Static fields are initialised in textual order, so every array that calls P, SmoothCaves,
 * MakeRiver or AllBuildings must stay below the fields it reads. Height is the core: it starts
 * from Gaussian hills and noise, then applies a fixed sequence of blends, where each `h +=
 * (target-h)*w` moves h toward a target. Lake, river, trails, building pads, rim, escape paths,
 * cave roofs and foundations run in that order, so later steps override earlier ones. Most other
 * queries either call Height or use the same nearest-segment search over these paths.
 */
#pragma warning disable IDE0046,IDE0065,IDE0270
using System;
using System.Collections.Generic;
namespace Beyond.Core;
/// <summary>
/// Exact geometry of the landmark-defined Trial-4 continent.
/// </summary>
public static class BasinRevision4Layout
{ public const int Revision=4;public const int SupportHalfSize=224,VisualHalfSize=768;public const float CaveHalfWidth=8.6f,CaveCutHalfWidth=7.6f,CaveRoofCover=14,WaterLevel=-4;
 /// Landmark-defined districts.
 public static readonly IReadOnlyList<RealmDistrict> Districts=System.Array.AsReadOnly(new RealmDistrict[]{new(0,"Lantern Shelf",-96,14,-140),new(1,"Whispercut Valley",-132,16,-16),new(2,"Mirrorfen",24,-2,-36),new(3,"The Hanging Wood",114,34,54),new(4,"Sunderfall Gorge",134,12,-70),new(5,"The Undervein",-38,-10,34),new(6,"Glasswind Saddle",-68,58,126),new(7,"The Broken Crown",38,86,128),new(8,"Cinder Garden",54,12,-136)});
 /// Trails linking the districts.
 public static readonly RealmPoint[][] Routes={new[]{P(0),new(-142,15,-98),P(1)},new[]{P(1),new(-162,27,49),new(-134,40,100),P(6)},new[]{P(6),new(-34,64,166),new(20,69,169),new(-8,76,113),new(64,82,94),P(7)},new[]{P(7),new(110,72,156),new(157,57,115),P(3)},new[]{P(3),new(128,24,10),new(117,18,-35),P(4)},new[]{P(4),new(126,13,-127),P(8)},new[]{P(8),new(-12,12,-165),P(0)},new[]{P(1),new(-92,5,-65),new(-56,-2,-65),new(12,-2,-66),new(35,-2,-66),new(70,0,-65),P(4)},new[]{new(-56,-2,-65),new(-10,3,-108),P(8)},new[]{P(1),new(-70,3,12),new(-20,-2,18),new(35,10,24),P(3)},new[]{P(2),new(35,-2,-66)},new[]{new(70,0,-65),new(80,12,-12),P(3)},new[]{P(1),new(-125,17,14)},new RealmPoint[]{new(-134,40,100),new(-154,40,116)},new RealmPoint[]{new(-56,-2,-65),new(-62,-2,-42)}};
 /// <summary>
 /// Three cave paths, each starting at a trail spur end listed in Routes and ending at district 5's
 /// centre, so each spur leads into a cave mouth.
 /// </summary>
 private static readonly RealmPoint[][] CaveWaypoints={new[]{new(-125,17,14),new(-128,11,35),new(-113,4,55),new(-88,-3,57),new(-63,-10,34),P(5)},new[]{new(-154,40,116),new(-144,32,138),new(-100,22,132),new(-76,13,120),new(-64,5,99),new(-53,-2,80),new(-38,-10,60),P(5)},new[]{new(-62,-2,-42),new(-77,-4,-18),new(-65,-10,9),P(5)}};
 /// <summary>
 /// Must stay below CaveWaypoints and Districts; reordering would hand SmoothCaves a null array.
 /// </summary>
 public static readonly RealmPoint[][] Caves=SmoothCaves();
 /// <summary>
 /// Equal-height pairs (24, 10, -4) form flat pools; MakeRiver eases the height between them.
 /// </summary>
 public static readonly RealmPoint[] GorgeWater={new(177,24,36),new(177,24,12),new(176,10,-2),new(176,10,-26),new(177,-4,-44),new(168,-4,-58)};
 private static readonly RealmPoint[][] GorgeChannel={GorgeWater};
 /// Smooth river following the gorge water.
 public static readonly RealmPoint[] CurvedRiver=MakeRiver();
 /// <summary>
 /// Wraps the single river path so Nearest, which takes an array of paths, can search it; it must
 /// follow CurvedRiver.
 /// </summary>
 private static readonly RealmPoint[][] CurvedRiverChannel={CurvedRiver};
 private static readonly BasinRevision4Building[] OriginalBuildings={new(0,BasinBuildingKind.GateHall,-9,-8,4,6),new(0,BasinBuildingKind.BrokenTower,9,7,7,7),new(2,BasinBuildingKind.RuinedHall,-6,2,4,8),new(2,BasinBuildingKind.BrokenTower,7,4,6,6),new(2,BasinBuildingKind.RuinedHall,0,-9,4,4,90),new(3,BasinBuildingKind.TimberHall,-4,8,8,8),new(3,BasinBuildingKind.TimberHall,-20,10,4,6)};
 /// <summary>
 /// Order is the original buildings, then the expansions, then one per place that has a building;
 /// Height and Reserved scan the whole array on every call.
 /// </summary>
 public static readonly BasinRevision4Building[] Buildings=AllBuildings();
 /// <summary>
 /// These ids are the ones FoundationHalfX/Z size explicitly; id 2 gets their default 7 by 6.
 /// </summary>
 public static readonly int[] FoundationDistricts={0,2,3,7};
 /// <summary>
 /// Each path starts just below one of GorgeWater's pool heights (22.4, 8.4, -5.6 against 24, 10,
 /// -4) and climbs out of the gorge; Height pulls the ground onto them without easing.
 /// </summary>
 public static readonly RealmPoint[][] EscapeRoutes={new RealmPoint[]{new(177,22.4f,24),new(169,24.6f,24),new(156,24.9f,24),
 new(158,23,5),new(128,24,10)},new[]{new(176,8.4f,-14),new(168,10.5f,-14),new(157,12,-21),new(148,14,-38),P(4)},
 new RealmPoint[]{new(177,-5.6f,-46),new(184,-3.2f,-46),new(181,1,-62),new(168,6,-80),new(151,12,-96),new(126,13,-127)}};
 /// <summary>
 /// Entry i pairs with Composition[i]; both arrays hold 18 entries, so Setting's returned index
 /// selects from either.
 /// </summary>
 public static readonly (string Name,int Family,float X,float Z,float Radius)[] Settings={
 ("Rootlit forest",0,-94,-132,47),("Fern ravine",0,140,5,45),("Old-growth grove",0,110,68,56),
 ("Reed marsh",1,-10,7,35),("Drowned fen",1,26,-35,43),("Overgrown shore",1,58,-16,30),
 ("Ochre dunes",2,-130,-65,45),("Dry oasis",2,-103,-12,35),("Wind-carved badlands",2,-158,42,44),
 ("Stonevein threshold",3,-123,14,25),("Crystal grotto",3,-62,40,25),("Crypt threshold",3,-86,101,22),
 ("Alpine pass",4,-72,132,50),("Frozen tarn",4,-27,157,35),("Wind-scoured summit",4,41,132,56),
 ("Emberwood",5,109,-119,43),("Lower Emberwood",5,55,-137,43),("Star-lit high ruin",4,89,117,27)};
 public static readonly (float Density,float Size,int Count,int Layout,float Variation,float NegativeSpace)[] Composition={(.8f,1,4,310,.6f,.22f),(.55f,.85f,6,370,.5f,.18f),(.95f,1.15f,3,270,.45f,.35f),(.16f,.8f,3,330,.25f,.12f),(.42f,1,4,300,.55f,.25f),(.36f,.9f,5,340,.5f,.18f),(.015f,.6f,1,150,.35f,0),(.13f,.65f,3,170,.45f,.05f),(0,.6f,1,220,.85f,0),(0,1,2,210,.9f,0),(0,1,2,190,.8f,0),(0,1,2,220,.7f,0),(.22f,.65f,1,160,.65f,.08f),(.02f,.55f,1,120,.4f,0),(0,.6f,0,220,.9f,0),(.75f,.85f,4,260,.65f,.35f),(.78f,.95f,4,290,.55f,.3f),(0,.6f,1,250,.85f,0)};
 /// <summary>
 /// Example: preview=true, basin=true, amount=1, layout=4 matches; basin without preview never
 /// matches; preview=false, basin=false needs amount 0 and layout 0. The revision must lie in 1..4.
 /// </summary>
 public static bool VisitModeMatches(bool preview,bool basin,int amount,int layout,int revision=Revision)=>(!basin||preview)&&revision>=1&&revision<=Revision&&amount==(preview?1:0)&&layout==(basin?revision:0);
 /// <summary>
 /// Reads Districts, so any static initialiser using it must come after Districts.
 /// </summary>
 private static RealmPoint P(int id)=>Districts[id].Center;
 /// Smooths the cave waypoints and spreads each segment's height change along its arc length.
 private static RealmPoint[][] SmoothCaves(){var r=new RealmPoint[CaveWaypoints.Length][];for(int p=0;p<r.Length;p++){var q=CaveWaypoints[p];var o=new List<RealmPoint>();for(int i=0;i<q.Length-1;i++){var a=q[Math.Max(0,i-1)];var b=q[i];var c=q[i+1];var d=q[Math.Min(q.Length-1,i+2)];var m=new RealmPoint[7];var u=new float[7];for(int s=0;s<=6;s++){float t=s/6f;float t2=t*t,t3=t2*t;float Curve(float p0,float p1,float p2,float p3)=>.5f*(2*p1+(-p0+p2)*t+(2*p0-5*p1+4*p2-p3)*t2+(-p0+3*p1-3*p2+p3)*t3);m[s]=new(Curve(a.X,b.X,c.X,d.X),0,Curve(a.Z,b.Z,c.Z,d.Z));if(s>0){float dx=m[s].X-m[s-1].X,dz=m[s].Z-m[s-1].Z;u[s]=u[s-1]+MathF.Sqrt(dx*dx+dz*dz);}}for(int s=0;s<6;s++)o.Add(new(m[s].X,b.Y+(c.Y-b.Y)*u[s]/u[6],m[s].Z));}o.Add(q[q.Length-1]);r[p]=o.ToArray();}return r;}
 /// <summary>
 /// Concatenates three sources; duplicates across them are kept.
 /// </summary>
 private static BasinRevision4Building[] AllBuildings(){var all=new List<BasinRevision4Building>(OriginalBuildings);all.AddRange(BasinRevision4Place.Expansions);foreach(var p in BasinRevision4Place.All)if(p.HasBuilding)all.Add(p.Building());return all.ToArray();}
 /// <summary>
 /// Uniform Catmull-Rom in X/Z with clamped end neighbours, 12 samples per segment: 5 segments give
 /// 60 points plus the final control point, 61 in all. Y uses S between the two segment heights
 /// instead of the spline, so flat pools stay flat and the height cannot overshoot.
 /// </summary>
 private static RealmPoint[] MakeRiver(){var points=new List<RealmPoint>();for(int i=0;i<GorgeWater.Length-1;i++){var a=GorgeWater[Math.Max(0,i-1)];var b=GorgeWater[i];var c=GorgeWater[i+1];var d=GorgeWater[Math.Min(GorgeWater.Length-1,i+2)];for(int s=0;s<12;s++){float t=s/12f;float Curve(float p0,float p1,float p2,float p3)=>.5f*(2*p1+(-p0+p2)*t+(2*p0-5*p1+4*p2-p3)*t*t+(-p0+3*p1-3*p2+p3)*t*t*t);points.Add(new(Curve(a.X,b.X,c.X,d.X),b.Y+(c.Y-b.Y)*S(t),Curve(a.Z,b.Z,c.Z,d.Z)));}}points.Add(GorgeWater[GorgeWater.Length-1]);return points.ToArray();}
 /// <summary>
 /// G is an axis-aligned Gaussian: 1 at (cx,cz), e^-1 one radius away along either axis.
 /// </summary>
 static float S(float t)=>LandscapePreviewLayout.Smooth(t);static float N(float x,float z,int seed)=>LandscapePreviewLayout.Noise(x,z,seed);static float G(float x,float z,float cx,float cz,float rx,float rz)=>MathF.Exp(-((x-cx)*(x-cx)/(rx*rx)+(z-cz)*(z-cz)/(rz*rz)));
 /// <summary>
 /// 199 plus two waves of amplitude 8 and 5, so the radius stays within 186..212.
 /// </summary>
 public static float BoundaryRadius(float angle)=>199+8*MathF.Sin(angle*3+.6f)+5*MathF.Cos(angle*5-1);
 /// Visiting is allowed up to three units beyond the fixed source boundary.
 public static bool InsideTravelBounds(float x,float y,float z)=>y>=-50&&y<=190&&Radius(x,z)<=BoundaryRadius(MathF.Atan2(z,x))+3;
 /// Display boundary; the wilderness continues naturally beyond it.
 public static bool Contains(float x,float y,float z)=>y>=-65&&y<=210&&Radius(x,z)<=BoundaryRadius(MathF.Atan2(z,x))+12;
 static float Radius(float x,float z)=>MathF.Sqrt(x*x+z*z);
 /// <summary>
 /// Distance is squared and scaled by each setting's radius, so 1 means on its rim; noise shifts
 /// borders by up to 0.15 per unit of noise. The strict &lt; keeps the earlier index on ties, and
 /// every point gets some setting however far away it is.
 /// </summary>
 public static int Setting(float x,float z){int best=0;float distance=float.MaxValue;for(int i=0;i<Settings.Length;i++){var s=Settings[i];float dx=x-s.X,dz=z-s.Z;float d=(dx*dx+dz*dz)/(s.Radius*s.Radius)+N(x*.045f,z*.045f,123+i)*.15f;if(d<distance){distance=d;best=i;}}return best;}
 /// <summary>
 /// Calls Height; callers that already know the ground height should use FamilyAtHeight.
 /// </summary>
 public static int Family(float x,float z)=>FamilyAtHeight(x,z,Height(x,z));
 /// <summary>
 /// North of z=75, ground above about 61 (noise moves that threshold by 5 per unit of noise) is
 /// family 4 whatever the nearest setting.
 /// </summary>
 public static int FamilyAtHeight(float x,float z,float height){if(z>75&&height>61+N(x*.027f,z*.027f,834)*5)return 4;return Settings[Setting(x,z)].Family;}
 /// <summary>
 /// Underground wins over the family mapping; family 0 and unlisted families fall to 2.
 /// </summary>
 public static int EnvironmentFloor(float x,float y,float z)=>IsUnderground(x,y,z)?6:(Family(x,z) switch{1=>3,2=>1,3=>6,4=>13,5=>12,_=>2});
 /// <summary>
 /// The chamber test is a disc of radius 24 around district 5, whose centre y is -10, so it covers
 /// y -11..0. Elsewhere a point must be within 9 of a cave path, between floor-1 and floor+8, and
 /// at least 2.5 below the surface.
 /// </summary>
 public static bool IsUnderground(float x,float y,float z){var v=P(5);float dx=x-v.X,dz=z-v.Z;if(dx*dx+dz*dz<24*24&&y>=v.Y-1&&y<v.Y+10)return true;float h;return CaveDistance(x,z,out h)<9&&y>=h-1&&y<h+8&&y<Height(x,z)-2.5f;}
 /// <summary>
 /// Base 0.62 plus two noise octaves, clamped to 0.1..1.
 /// </summary>
 public static float Density(float x,float z)=>Math.Max(.1f,Math.Min(1,.62f+N(x*.034f,z*.034f,193)*.3f+N(x*.11f,z*.11f,827)*.18f));
 /// Clearance for route-aligned scenery/ruins.
 public static float RouteDistance(float x,float z)=>Math.Min(Nearest(Routes,x,z,out _,true),Nearest(EscapeRoutes,x,z,out _));
 public static float CaveDistance(float x,float z,out float height)=>Nearest(Caves,x,z,out height);
 public static float RiverDistance(float x,float z,out float height)=>Nearest(CurvedRiverChannel,x,z,out height);
 /// <summary>
 /// Half-width 4.4, varied by noise at 1.1 per unit.
 /// </summary>
 public static float RiverHalfWidth(float x,float z)=>4.4f+N(x*.08f,z*.08f,815)*1.1f;
 public static float WaterAt(float x,float z)=>WaterAt(x,z,Height(x,z));
 /// River water takes the channel height; the lake basin holds the fixed water level.
 public static float WaterAt(float x,float z,float ground){float h;float d=RiverDistance(x,z,out h);if(d<RiverHalfWidth(x,z)+12&&ground<=h+.15f)return h;if(LakeMask(x,z)>.09f&&ground<=-3.85f)return WaterLevel;return float.NegativeInfinity;}
 /// <summary>
 /// Projects the point onto each segment with u clamped to 0..1 and keeps the closest. The out
 /// height is interpolated at that projection, with S applied when ease is set so heights level out
 /// near waypoints. It stays 0 if no segment is visited. The return is the planar distance.
 /// </summary>
 static float Nearest(RealmPoint[][] paths,float x,float z,out float height,bool ease=false){float best=float.MaxValue;height=0;foreach(var p in paths)for(int i=1;i<p.Length;i++){var a=p[i-1];var b=p[i];float dx=b.X-a.X,dz=b.Z-a.Z;float u=Math.Max(0,Math.Min(1,((x-a.X)*dx+(z-a.Z)*dz)/(dx*dx+dz*dz)));float ex=x-a.X-dx*u;float ez=z-a.Z-dz*u;float d=ex*ex+ez*ez;if(d<best){best=d;height=a.Y+(b.Y-a.Y)*(ease?S(u):u);}}return MathF.Sqrt(best);}
 public static float Height(float x,float z)
 { float r1=N(x*.012f,z*.012f,671),r2=N(x*.048f,z*.048f,713),detail=N(x*.22f,z*.22f,391)*.28f;
  // Base 15, a tall northern mass at (25,137), an eastern rise and a central hollow at (13,-28)
  // under the lake.
  float h=15+76*G(x,z,25,137,118,79)+24*G(x,z,124,62,65,90)-30*G(x,z,13,-28,84,69);
  h+=r1*6+r2*2.8f+detail;
  // Inside the lake mask the ground is replaced by a noisy floor near -9.
  float lake=LakeMask(x,z);h=h*(1-lake)+(-9+r2*.5f+detail)*lake;
  // The argument of S goes from 0 at the water edge to 1 twelve units beyond it; ri pulls the
  // ground to 1.6 below the river surface.
  float dr=RiverDistance(x,z,out var riverY),ri=1-S((dr-RiverHalfWidth(x,z))/12);h+=(riverY-1.6f+detail*.25f-h)*ri;
  float gorgeBasin=G(x,z,21,-34,23,16)+G(x,z,35,-39,11,15)*.55f,gorgeY=-2.4f+r2*.32f;
  // Only in the lake, two Gaussians around (21,-34) lift the floor toward about -2.4 where
  // gorgeBasin exceeds 0.18.
  if(lake>.1f)h=Math.Max(h,-9+(gorgeY+9)*S((gorgeBasin-.18f)/.67f));
  // Trails use eased heights and pull with full weight within 3.5 units, with the blend argument
  // reaching 1 at 28.5.
  float rd=Nearest(Routes,x,z,out var y,true),ri2=1-S((rd-3.5f)/25);h+=(y+detail*.14f-h)*ri2;
  // CaveRoofCover (14) serves here as the fade distance; only the strongest building's pull,
  // toward 0.32 below its floor, applies.
  float roofCut=0;float roofY=0;foreach(var b in Buildings){float c=1-S(Math.Max(0,b.Distance(x,z))/CaveRoofCover);if(c>roofCut){roofCut=c;roofY=b.Floor.Y-.32f;}}h+=(roofY-h)*roofCut;
  // River carving is repeated after the building pull so it survives it, except within 9 of a
  // trail, where the trail height stands.
  if(rd>9)h+=(riverY-1.6f+detail*.25f-h)*ri;
  // Arena plateau: its small interior remains fixed while the outer rim blends.
  var arena=P(7);float da=Radius(x-arena.X,z-arena.Z);h+=(arena.Y-.16f-h)*(1-S((da-7)/18));
  // The rim rise starts 16 inside the boundary and grows over 37 units with amplitude 30 plus 16
  // per unit of noise; it is suppressed near trails so they can pass through.
  float rings=Radius(x,z);float rimRadius=BoundaryRadius(MathF.Atan2(z,x));float rim=S((rings-(rimRadius-16))/37)*(30+N(x*.017f,z*.017f,329)*16);h+=rim*S((rd-5)/25);
  if(rings>260)h+=S((rings-260)/170)*(35+N(x*.009f,z*.009f,179)*31);
  // Applied after the rim, so escape paths cut through it; full weight within 3.2, with the
  // argument reaching 1 at 10.2.
  float ed=Nearest(EscapeRoutes,x,z,out var ey,false);h+=(ey-h)*(1-S((ed-3.2f)/7));
  // Max(0,...) only raises: the ground is lifted to the floor plus 14 over the cave. Arc station
  // under 1 leaves the mouth uncovered.
  float ch,cArc;float cd=CaveStation(x,z,out ch,out cArc);float cave=S((cArc-1)/6)*(1-S((cd-11.8f)/6));h+=Math.Max(0,ch+CaveRoofCover-h)*cave;
  // The same lift over the central chamber, at full effect within radius 24.
  var u=P(5);float ud=Radius(x-u.X,z-u.Z);h+=Math.Max(0,u.Y+CaveRoofCover-h)*(1-S((ud-24)/13));
  // Around (-94,-132), LegacyBasinLayout's height takes over fully within 33 units.
  float ld=Radius(x+94,z+132);float lb=1-S((ld-33)/25);if(lb>0)h+=(LegacyBasinLayout.Height(x,z)-h)*lb;
  // Original placed foundations share one wilderness elevation and fill their own structural volumes.
  float foundationWeight=0,foundationY=0,foundationVolume=0;foreach(var p in BasinRevision4Place.All){float dx=x-p.Floor.X;float dz=z-p.Floor.Z;float center=MathF.Sqrt(dx*dx+dz*dz);float pad=1f-S((center-(p.Radius+.8f))/6);float volume=pad*pad*pad*pad*pad*pad*pad*pad;foundationWeight=MathF.Max(foundationWeight,pad);foundationVolume+=volume;foundationY+=(p.Floor.Y-.32f)*volume;}if(foundationVolume>0)h+=(foundationY/foundationVolume-h)*foundationWeight;   // Enforce the visible floor plane last.
  // In the foundation blend, volume is pad^8, so the nearest pad dominates the averaged height
  // while the strongest pad sets the weight. The cap here only lowers ground; foundations already
  // sit 0.32 below their floor, below the 0.28 cap.
  foreach(var building in Buildings)if(building.Distance(x,z)<.1f)h=Math.Min(h,building.Floor.Y-.28f);
  return h;}
 /// Exact source-image field: coastal shelf, three distant mountains, and one noisy measured high shelf.
 public static float VisualHeight(float x,float z){float gameplay=Height(x,z);float edge=S((Radius(x,z)-250)/150);if(z<120)return gameplay;
  // Three large peaks far north, beyond the travel boundary.
  float terraces=185*G(x,z,-340,470,150,170)+245*G(x,z,180,535,130,170)+165*G(x,z,480,305,150,130);
  // 1-|noise| gives ridged crests, plus a finer noise layer.
  float shelf=(1-MathF.Abs(N(x*.018f,z*.018f,932)))*22+N(x*.052f,z*.052f,193)*9;
  // Max keeps the added relief from ever lowering the gameplay ground.
  return gameplay+edge*MathF.Max(0,terraces+shelf);}
 public static int VisualFamily(float x,float z)=>z>160&&VisualHeight(x,z)>112?4:Family(x,z);
 /// <summary>
 /// Example: id 7 gives 10 by 9 (with FoundationHalfZ), id 3 gives 11 by 6.
 /// </summary>
 public static float FoundationHalfX(int id)=>id==0?9:id==3?11:id==7?10:7;
 public static float FoundationHalfZ(int id)=>id==0?7:id==7?9:6;
 /// <summary>
 /// True if a disc of the given radius would overlap a trail or escape path, a building, a place
 /// pad, the arena at district 7, or a cave.
 /// </summary>
 public static bool Reserved(float x,float z,float radius)
 { if(RouteDistance(x,z)<3.2f+radius)return true;
  foreach(var b in Buildings)if(b.Distance(x,z)<radius+1)return true;
  foreach(var p in BasinRevision4Place.All){float dx=x-p.Floor.X,dz=z-p.Floor.Z;if(dx*dx+dz*dz<(p.Radius+radius)*(p.Radius+radius))return true;}
  var arena=P(7);if(Radius(x-arena.X,z-arena.Z)<10+radius)return true;float h;return CaveDistance(x,z,out h)<6+radius;}
 /// <summary>
 /// An ellipse centred at x=14 (CaveRoofCover's value reused) and z=-25 with radii 54 and 43; noise
 /// perturbs its normalised radius by 0.12 per unit.
 /// </summary>
 public static float LakeMask(float x,float z){float px=(x-CaveRoofCover)/54,pz=(z+25)/43,r=MathF.Sqrt(px*px+pz*pz)+N(x*.055f,z*.055f,417)*.12f;return 1-S((r-.66f)/.48f);}
 public static bool CaveOpening(float x,float z){float ch,d=CaveDistance(x,z,out ch),h=Height(x,z);return CaveOpening(d,ch,h)&&CaveHasFloor(x,z);}
 /// <summary>
 /// Also accepts a strip up to 3 units before each path's first point, so the mouth floor extends
 /// past the first vertex.
 /// </summary>
 public static bool CaveHasFloor(float x,float z)
 {
  if(float.IsFinite(CaveFloorHeight(x,z)))return true;
  foreach(var path in Caves)
  {
  var start=path[0];var next=path[1];
  // Unit direction of each path's first segment; lateral is the signed perpendicular offset from
  // it.
  float dx=next.X-start.X,dz=next.Z-start.Z;float length=Radius(dx,dz);dx/=length;dz/=length;
  float along=(x-start.X)*dx+(z-start.Z)*dz;float lateral=(x-start.X)*dz-(z-start.Z)*dx;
  if(along>=-3&&along<=.01f&&MathF.Abs(lateral)<=CaveHalfWidth)return true;   }
  return false;
}
 /// The surface is cut open where it lies between the cave floor and its roof cover.
 public static bool CaveOpening(float distance,float floor,float surface)=>distance<CaveCutHalfWidth&&surface>=floor-.6f&&surface<floor+CaveRoofCover-.2f;
 /// <summary>
 /// Same projection as Nearest, but it also returns the arc length along the path to the closest
 /// point (station), with the floor interpolated linearly.
 /// </summary>
 public static float CaveStation(float x,float z,out float floor,out float station)
 {float best=float.MaxValue;floor=station=0;foreach(var path in Caves){float arc=0;for(int i=1;i<path.Length;i++){var a=path[i-1];var b=path[i];float dx=b.X-a.X,dz=b.Z-a.Z,len=MathF.Sqrt(dx*dx+dz*dz);float u=Math.Max(0,Math.Min(1,((x-a.X)*dx+(z-a.Z)*dz)/(len*len)));float ex=x-a.X-dx*u,ez=z-a.Z-dz*u;float d=ex*ex+ez*ez;
  if(d<best){best=d;floor=a.Y+(b.Y-a.Y)*u;station=arc+len*u;}arc+=len;}}return MathF.Sqrt(best);}
 /// <summary>
 /// The local tangent actually returns the unit normal of the chord between two vertices.
 /// </summary>
 public static (float X,float Z) CaveSide(RealmPoint[] path,int i)
 { (float X,float Z) tangent(int a,int b)=>((path[b].Z-path[a].Z)/Radius(path[b].X-path[a].X,path[b].Z-path[a].Z),-(path[b].X-path[a].X)/Radius(path[b].X-path[a].X,path[b].Z-path[a].Z));
  // End vertices use their single neighbouring chord's normal at full half-width.
  var pair=tangent(Math.Max(0,i-1),Math.Min(path.Length-1,i+1));if(i==0||i==path.Length-1)return(pair.X*CaveHalfWidth,pair.Z*CaveHalfWidth);
  // Interior vertices use the bisector of both segment normals, divided by its cosine to keep the
  // wall at the half-width. The divisor is clamped at 0.55, so a 90° bend gives 8.6/0.707 ≈ 12.2
  // and sharper bends stop at about 15.6.
  var a=tangent(i-1,i);var b=tangent(i,i+1);float x=a.X+b.X,z=a.Z+b.Z,l=Radius(x,z);x/=l;z/=l;float scale=CaveHalfWidth/Math.Max(.55f,x*a.X+z*a.Z);return(x*scale,z*scale);}
 /// <summary>
 /// Returns negative infinity where no floor covers the point; otherwise the highest floor found.
 /// </summary>
 public static float CaveFloorHeight(float x,float z)
 {
  float result=float.NegativeInfinity;
  // Barycentric test with a 0.0001 tolerance so points on shared edges count; near-degenerate
  // triangles are skipped.
  void Sample(RealmPoint a,RealmPoint b,RealmPoint c){float den=(b.Z-c.Z)*(a.X-c.X)+(c.X-b.X)*(a.Z-c.Z);if(MathF.Abs(den)<.00001f)return;float u=((b.Z-c.Z)*(x-c.X)+(c.X-b.X)*(z-c.Z))/den;float v=((c.Z-a.Z)*(x-c.X)+(a.X-c.X)*(z-c.Z))/den;if(u>=-.0001f&&v>=-.0001f&&u+v<=1.0001f)result=Math.Max(result,a.Y*u+b.Y*v+c.Y*(1-u-v));}
  // The central chamber has a flat floor inside a gently wavy radius.
  var village=P(5);float roadRadius=MathF.Atan2(z-village.Z,x-village.X);float roofWalk=23+MathF.Sin(roadRadius*3)*1.2f+MathF.Cos(roadRadius*5)*.8f;if(Radius(x-village.X,z-village.Z)<roofWalk)result=village.Y-.04f;
  // Each segment becomes a quad between the offset sides, split into two triangles; Max lets a
  // strip above the chamber floor win.
  foreach(var path in Caves)
   for(int i=1;i<path.Length;i++)
   {var a=path[i-1];var b=path[i];var sa=CaveSide(path,i-1);var sb=CaveSide(path,i);var a0=new RealmPoint(a.X+sa.X,a.Y,a.Z+sa.Z);var b0=new RealmPoint(b.X+sb.X,b.Y,b.Z+sb.Z);var b1=new RealmPoint(b.X-sb.X,b.Y,b.Z-sb.Z);var a1=new RealmPoint(a.X-sa.X,a.Y,a.Z-sa.Z);Sample(a0,b0,b1);Sample(a0,b1,a1);}
  return result;
 }
 public static float CollisionHeight(float x,float z)
 {
  // Interpolates the terrain height over the two triangles of each unit cell.
  float x0=MathF.Floor(x),z0=MathF.Floor(z),u=x-x0,v=z-z0;
  // Four full Height evaluations per query.
  float y00=Height(x0,z0),y10=Height(x0+1,z0),y01=Height(x0,z0+1),y11=Height(x0+1,z0+1);
  // The cell is split on the u+v=1 diagonal; e.g. u=0.2, v=0.3 uses the lower triangle anchored at
  // y00.
  if(u+v<=1)return y00+(y10-y00)*u+(y01-y00)*v;return y11+(y01-y11)*(1-u)+(y10-y11)*(1-v);
 }
}
