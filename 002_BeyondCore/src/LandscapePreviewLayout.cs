/*
 * Deterministic terrain for a preview landscape. The z range from −64 to 704 is split into six
 * 128-unit sections, and each section blends from the previous one over 24 units. Heights combine
 * seeded value noise, a winding path, a piecewise route profile and a flattened foundation square.
 * Height gives the smooth surface, and CollisionHeight samples it as triangles on a unit grid.
 */
using System;
namespace Beyond.Core
{
 public static class LandscapePreviewLayout
 {
  public const int Revision=2;public const float HalfSize=64f;
  public const int MinZ=-64,MaxZ=704,SectionCount=6;
  public const float FoundationX=-23f,FoundationZ=19f,FoundationHeight=5f,WaterHeight=-1.1f;
  public static bool Contains(float x,float y,float z)=>Math.Abs(x)<=HalfSize+6&&z>=MinZ-6&&z<=MaxZ+6&&y>=-25&&y<=130;
  public static bool InsideTravelBounds(float x,float y,float z)=>Math.Abs(x)<=62&&z>=-62&&z<=702&&y>=-15&&y<=120;
  /// <summary>
  /// A section is floor((z+64)/128), clamped to 0–5. So z=63 is in section 0, z=64 starts section
  /// 1, and section 5 starts at 576.
  /// </summary>
  public static int Section(float z)=>Math.Max(0,Math.Min(SectionCount-1,(int)Math.Floor((z+HalfSize)/128f)));
  /// <summary>
  /// For z=76, section 1 starts at 64, so t is 12/24 and Smooth gives 0.5.
  /// </summary>
  public static float Transition(float z){int s=Section(z);return s==0?1:Smooth((z-(s*128-64))/24f);}
  /// <summary>
  /// Noise shifted into 0–1 dithers the boundary, so the surface switches from the previous section
  /// to this one raggedly.
  /// </summary>
  public static int SurfaceSection(float x,float z){int s=Section(z);if(s==0)return 0;return(Noise(x*.31f,z*.31f,947)+1)*.5f<Transition(z)?s:s-1;}
  public static string SectionName(int section)=>section==1?"The Gloaming Fen":section==2?"The Ochre Expanse":
   section==3?"The Stonevein Vault":section==4?"The Frostbound Pass":section==5?"The Emberwood":"The Rootlit Forest";
  public static int EnvironmentFloor(float z){int s=Section(z);return s==1?3:s==2?1:s==3?6:s==4?13:s==5?12:2;}
  public static bool SupportMatches(bool preview,int mode,string expected,string actual)
  {
   bool isPreview=mode==(preview?1:0);
   // Mode must be 1 for a preview and 0 otherwise. Expected must be non-empty, at most 128
   // characters, and equal to actual in ordinal comparison.
   return isPreview&&!string.IsNullOrEmpty(expected)&&expected.Length<=128
    &&string.Equals(expected,actual,StringComparison.Ordinal);
  }
  public static float PathX(float z)=>11+(float)Math.Sin((z+14)*.055)*13;public static float PathDistance(float x,float z)=>Math.Abs(x-PathX(z));
  public static float FoundationDistance(float x,float z,float halfX=16,float halfZ=16)=>System.Math.Max(System.Math.Abs(x-FoundationX)-halfX,System.Math.Abs(z-FoundationZ)-halfZ);
  public static float Height(float x,float z,float halfX=16,float halfZ=16)
  {
   if(z<=HalfSize)return ForestHeight(x,z,halfX,halfZ);
   // Section 1 blends from the forest and later sections blend from the previous section.
   int s=Section(z);float boundary=s*128-64,target=SectionHeight(s,x,z);float t=Smooth((z-boundary)/24f);
   if(t<1)target=Lerp(s==1?ForestHeight(x,z,halfX,halfZ):SectionHeight(s-1,x,z),target,t);
   // The hummock weight is 1 inside the landmark square and fades to 0 at distance 3.5.
   if(s==1||s==2||s==4){float hummock=1-Smooth((LandmarkDistance(s,x,z)+.5f)/4);target=Lerp(target,LandmarkHeight(s),hummock);}
   return target;
  }
  public static float LandmarkX(int section)=>section==4?-32:-34;
  public static float LandmarkZ(int section)=>section*128;
  public static float LandmarkHeight(int section)=>RouteHeight(LandmarkZ(section))+.4f;
  public static float LandmarkDistance(int section,float x,float z)=>Math.Max(Math.Abs(x-LandmarkX(section))-16.5f,Math.Abs(z-LandmarkZ(section))-16.5f);
  public static float RouteHeight(float z)
  {
   if(z<=HalfSize)return ForestHeight(PathX(z),z,16,16);
   float z0=HalfSize,h0=ForestHeight(PathX(HalfSize),HalfSize,16,16);
   for(int i=1;i<=SectionCount;i++)
   {
    // Control heights are 3.6, 10, 14, 44 and 22 at z = 128, 256, 384, 512 and 640, and stay 22 to
    // 704. For example, z=448 gives 29.
    float z1=i==SectionCount?MaxZ:i*128,h1=i==1?3.6f:i==2?10:i==3?14:i==4?44:22;
    if(z<=z1)return Lerp(h0,h1,(z-z0)/(z1-z0));
    z0=z1;h0=h1;
   }
   return h0;
  }
  public static float RouteDistance(float x,float z)
  {
   float forest=PathDistance(x,z);if(z<=HalfSize)return forest;
   int s=Section(z);float cz=s*128,lateral=x-(PathX(cz)+(s%2==0?-10:10));
   float offset=z-cz;
   // The ellipse radii are 28 across and 38 along, with the noise wobbling the radius. The gap
   // from the rim is scaled by 28 to approximate distance.
   float ellipse=Math.Abs((float)Math.Sqrt(lateral*lateral/784f+offset*offset/1444f)-(1+Noise(x*.035f,z*.035f,871)*.13f))*28;
   float result=Math.Min(forest,ellipse);
   if(s==1||s==2||s==4)
   {
    // Sections 1, 2 and 4 add a straight spur from the path centre to the landmark, with t clamped
    // so the spur stops at both ends.
    float landmarkX=LandmarkX(s),center=PathX(cz),t=Math.Max(0,Math.Min(1,(x-center)/(landmarkX-center))),
     px=center+(landmarkX-center)*t;
    result=Math.Min(result,(float)Math.Sqrt((x-px)*(x-px)+(z-cz)*(z-cz)));
   }
   return result;
  }
  static float SectionHeight(int section,float x,float z)
  {
   float route=RouteHeight(z),lateral=x-PathX(z);
   float fineRelief=Noise(x*.23f,z*.23f,391)*.35f+Noise(x*.61f,z*.61f,121)*.1f;
   float h=section==1?.6f+Noise(x*.055f,z*.055f,713)*1.1f+Noise(x*.018f,z*.018f,671)*.7f+fineRelief:
    section==2?route+2+(float)Math.Sin(x*.13f+z*.035f)*3+Noise(x*.055f,z*.055f,713)*2+fineRelief:
    section==3?route+3+Math.Abs(lateral)*.13f+Noise(x*.055f,z*.055f,713)*3+fineRelief:
    section==4?route+7+Math.Abs(lateral)*.4f+Noise(x*.018f,z*.018f,671)*8+Noise(x*.055f,z*.055f,713)*4+fineRelief:
    route+3+Noise(x*.055f,z*.055f,713)*3+Noise(x*.018f,z*.018f,671)*3+fineRelief;
   // Terrain within 2.5 of the route is pulled fully to the route height, and this fades out by 7.
   float shoulder=1-Smooth((RouteDistance(x,z)-2.5f)/4.5f);h=Lerp(h,route+fineRelief*.12f,shoulder);
   // Section 3 raises walls beyond 13 to the side of the path, adding up to 10 by 28.
   if(section==3)h+=Smooth((Math.Abs(lateral)-13)/15)*10;return h;
  }
  static float Lerp(float a,float b,float t)=>a+(b-a)*t;
  static float ForestHeight(float x,float z,float halfX,float halfZ)
  {
   float macro=Noise(x*.018f,z*.018f,671)*11,micro=Noise(x*.062f,z*.062f,713)*2.5f,fineRelief=Noise(x*.25f,z*.25f,391)*.43f+Noise(x*.61f,z*.61f,121)*.12f;
   float bowl=8*(float)Math.Exp(-((x+45)*(x+45)/300+(z+25)*(z+25)/950));
   float h=4+macro+micro+fineRelief+bowl;
   // The valley pulls terrain toward −3.4 where x is large and z is low.
   float valley=Smooth((x-31)/26)*Smooth((25-z)/25);h=h*(1-valley)+(-3.4f+fineRelief)*valley;
   float corridor=1-Smooth((PathDistance(x,z)-1.4f)/3.5f);
   float pathTarget=3.2f+.028f*z+(float)Math.Sin(z*.045f)*1.1f;h+=(pathTarget-h)*corridor*.94f;
   // The corridor moves height 94% toward the path profile. The blend forces 5, the foundation
   // height, inside the foundation square.
   float blend=1-Smooth((FoundationDistance(x,z,halfX,halfZ)+.5f)/4.5f);return h+(5f-h)*blend;
  }
  public static float CollisionHeight(float x,float z,float halfX=16,float halfZ=16)
  {
   float x0=(float)Math.Floor(x),z0=(float)Math.Floor(z),u=x-x0,v=z-z0;
   float h00=Height(x0,z0,halfX,halfZ),h10=Height(x0+1,z0,halfX,halfZ),h01=Height(x0,z0+1,halfX,halfZ),
    h11=Height(x0+1,z0+1,halfX,halfZ);
   // Each unit cell is split along u+v=1 and interpolated as a plane. For example, u=v=0.25 uses
   // only h00, h10 and h01.
   return u+v<=1?h00+(h10-h00)*u+(h01-h00)*v:h11+(h01-h11)*(1-u)+(h10-h11)*(1-v);
  }
  public static float Noise(float x,float z,int seed)
  {
   // Corner hashes are mixed bilinearly with smoothstep weights, so the result stays within −1 to
   // 1.
   int x0=(int)Math.Floor(x),z0=(int)Math.Floor(z);float u=Smooth(x-x0),v=Smooth(z-z0);
   var a=Hash(x0,z0,seed);var b=Hash(x0+1,z0,seed);var c=Hash(x0,z0+1,seed);var d=Hash(x0+1,z0+1,seed);
   return(a+(b-a)*u)*(1-v)+(c+(d-c)*u)*v;
  }
  /// <summary>
  /// Unchecked arithmetic lets the products wrap. The final uint is scaled to 0–1 and then to −1 to
  /// 1.
  /// </summary>
  static float Hash(int x,int z,int seed){unchecked{int h=x*374761393+z*668265263+seed*1442695041;int mix=(int)((uint)h^((uint)h>>13))*1274126177;return((uint)(mix^(int)((uint)mix>>16))/4294967295f)*2-1;}}
  /// <summary>
  /// The input is clamped to 0–1 first. For example, 0.25 gives 0.15625.
  /// </summary>
  public static float Smooth(float t){t=Math.Max(0,Math.Min(1,t));return t*t*(3-2*t);}
 }
}
