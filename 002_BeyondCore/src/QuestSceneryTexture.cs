/*
 * Builds 256×256 RGBA textures procedurally, one per surface family, and caches each one after its
 * first request. Build walks every pixel and samples several layers of value noise at different
 * cell counts. It mixes them with a per-family formula into red, green and blue levels between 0
 * and 1, then writes opaque bytes. The tiles repeat without seams because Noise wraps its lattice
 * modulo the cell count, the knot helpers measure wrapped distance, and the striped families run
 * whole numbers of sine cycles across the tile.
 */
using System;
namespace Beyond.Core;
/// <summary>Procedural, seamless RGBA surfaces for quest scenery.</summary>
public static class QuestSceneryTexture{
 public const int Size=256; public const string Revision="last-ember-surfaces-2-book-materials";
 /// <summary>
 /// Each family's array is built at most once, on first access, and the same array is returned on
 /// every later call, so a caller that writes into it changes what others receive.
 /// </summary>
 private static readonly Lazy<byte[]> Timber=new(()=>Build(0)),Iron=new(()=>Build(1)),Masonry=new(()=>Build(2)),Sediment=new(()=>Build(3)),Soot=new(()=>Build(4)),Water=new(()=>Build(5)),Gravel=new(()=>Build(6)),BookLeather=new(()=>Build(7)),BookPaper=new(()=>Build(8));
 /// <summary>
 /// Lists the same nine names Rgba accepts; Rgba throws ArgumentException for any other name, so
 /// check here first.
 /// </summary>
 public static bool Has(string family)=>family is "timber" or "gravel" or "iron" or "soot" or "masonry" or "sediment" or "water" or "book_leather" or "book_paper";
 public static byte[] Rgba(string family)=>family switch{"timber"=>Timber.Value,"iron"=>Iron.Value,"masonry"=>Masonry.Value,"sediment"=>Sediment.Value,"soot"=>Soot.Value,"water"=>Water.Value,"gravel"=>Gravel.Value,"book_leather"=>BookLeather.Value,"book_paper"=>BookPaper.Value,_=>throw new ArgumentException("Unknown quest scenery surface family.",nameof(family))};
 /// <summary>
 /// u and v run from 0 to 255/256 and never reach 1. o, f, g and dust are shared layers at 4, 16,
 /// 64 and 128 cells; cases 7 and 8 are the book materials.
 /// </summary>
 private static byte[] Build(int family){var p=new byte[Size*Size*4];const float tau=6.2831855f;for(int y=0;y<Size;++y)for(int x=0;x<Size;++x){float u=x/(float)Size,v=y/(float)Size;var o=Noise(u,v,4,4,17);var f=Noise(u,v,16,16,73);var g=Noise(u,v,64,64,131);var dust=Noise(u,v,128,128,233);float a,b,c;switch(family){case 7:{float stitch=Smooth(.63f,.88f,dust),flex=Smooth(.70f,.90f,Noise(u,v,24,28,557));float leather=.73f+o*.08f+g*.08f-stitch*.09f-flex*.06f;a=leather;b=leather*.96f;c=leather*.90f;break;}
case 8:{float tooling=Noise(u,v,128,32,941),fold=Smooth(.60f,.88f,o);float paper=.86f+f*.055f+tooling*.055f-fold*.055f;a=paper;b=paper*.985f;c=paper*.95f;break;}
case 0:{
 // u*22 gives 22 grain bands, bent by stretch noise and two ring-shaped knots; the fifth power
 // keeps only the strongest dark streaks, and knotCore darkens the knot centres.
 float stretch=(Noise(u,v,4,3,311)-.5f)*2.5f;float knot=Knot(u,v,.27f,.32f,.12f,.18f),counterKnot=Knot(u,v,.76f,.79f,.09f,.14f);float path=u*22+stretch+knot*1.7f-counterKnot*1.3f;float grain=.5f+.5f*MathF.Sin(tau*path);float icing=Noise(u,v,128,8,431);float peak=MathF.Pow(Clamp(Noise(u,v,64,4,617)*1.75f-.72f),5);float knotCore=MathF.Max(KnotCore(u,v,.27f,.32f,.018f,.032f),KnotCore(u,v,.76f,.79f,.014f,.027f));float t=Clamp(.64f+o*.16f+icing*.12f+grain*.10f-peak*.34f-knotCore*.37f);a=t;b=t*.94f;c=t*.82f;break;
}
case 1:{
 float streak=Noise(u,v,25,25,353),machined=MathF.Pow(Clamp((.44f-g)*3.1f),2),rust=Smooth(.57f,.76f,Noise(u,v,9,9,701))*(.4f+f*.6f);float t=.56f+o*.07f+streak*.1f+dust*.04f-machined*.18f;a=t+rust*.09f;b=t-rust*.06f;c=t-rust*.12f;break;
}
case 2:{
 float bedding=Noise(u,v,7,5,439),warp=Noise(u,v,5,27,577),spalls=Smooth(.67f,.86f,dust)*.11f;float t=.64f+o*.11f+bedding*.1f+g*.1f+warp*.04f-spalls;a=t*.98f;b=t;c=t*.99f;break;
}
case 3:{
 float saturation=Smooth(.43f,.72f,Noise(u,v,3,5,911)),layers=Smooth(.63f,.91f,dust);float t=.68f+o*.16f+f*.07f+g*.07f-saturation*.15f-layers*.12f;a=t;b=t*.97f;c=t*.90f;break;
}
case 4:{
 float soil=Smooth(.74f,.92f,dust);float t=.68f+o*.07f+f*.04f+g*.035f-soil*.06f;a=t;b=t*.99f;c=t*.97f;break;
}
case 5:{
 float currentA=.5f+.5f*MathF.Sin(tau*(v*9f+MathF.Sin(u*tau*3f)*.21f)),currentB=.5f+.5f*MathF.Sin(tau*(u*7f+MathF.Sin(v*tau*2f)*.18f));float t=.63f+o*.12f+currentA*.035f+currentB*.025f+g*.025f;a=t*.83f;b=t*.95f;c=t;break;
}
default:{
 float chips=Noise(u,v,43,47,1013),worn=Smooth(.6f,.86f,Noise(u,v,83,79,1097));float t=.63f+o*.16f+chips*.17f+g*.05f-worn*.23f;a=t;b=t*.98f;c=t*.95f;break;
}}
// Row-major, four bytes per pixel: x=1, y=2 gives (2*256+1)*4 = 2052; alpha is always 255.
int i=(y*Size+x)*4;p[i]=Byte(a);p[i+1]=Byte(b);p[i+2]=Byte(c);p[i+3]=255;}
return p;}
private static float Knot(float u,float v,float x,float y,float width,float height){float dx=WrappedDistance(u,x)/width,dy=WrappedDistance(v,y)/height,r=MathF.Sqrt(dx*dx+dy*dy);return MathF.Exp(-r*r*1.5f)*MathF.Sin(r*10);}
/// <summary>
/// WrappedDistance measures around the tile: a=.95, b=.05 gives d=.9, so the result is .1.
/// </summary>
private static float KnotCore(float u,float v,float x,float y,float width,float height){float dx=WrappedDistance(u,x)/width,dy=WrappedDistance(v,y)/height;return MathF.Exp(-(dx*dx+dy*dy)*2);}private static float WrappedDistance(float a,float b){float d=MathF.Abs(a-b);return MathF.Min(d,1-d);}
/// <summary>
/// Value noise with smoothstep blending between four hashed corners; with cellsX=4 and u=.9,
/// sx=3.6, so x0=3 and x1 wraps to 0, blending the right edge into the left.
/// </summary>
private static float Noise(float u,float v,int cellsX,int cellsY,uint seed){float sx=u*cellsX,sy=v*cellsY;int x=(int)MathF.Floor(sx),y=(int)MathF.Floor(sy);float tx=sx-x,ty=sy-y;tx=tx*tx*(3-2*tx);ty=ty*ty*(3-2*ty);int x0=x%cellsX,y0=y%cellsY,x1=(x0+1)%cellsX,y1=(y0+1)%cellsY;float v00=Hash(x0,y0,seed),v10=Hash(x1,y0,seed),v01=Hash(x0,y1,seed),v11=Hash(x1,y1,seed);float a=v00+(v10-v00)*tx,b=v01+(v11-v01)*tx;return a*(1-ty)+b*ty;}
/// <summary>
/// Keeps the low 24 bits of the mixed value and divides by their maximum, giving 0 to 1 inclusive.
/// </summary>
private static float Hash(int x,int y,uint seed){unchecked{uint n=seed^((uint)x*0x9E3779B9U)^((uint)y*0x85EBCA6BU);n=(n^(n>>16))*0x7FEB352DU;n=(n^(n>>15))*0x846CA68BU;n^=n>>16;return(n&0x00ffffffU)/(float)0x00ffffff;}}
/// <summary>
/// Byte clamps and rounds to nearest, so .5 becomes 128 and anything above 1 becomes 255.
/// </summary>
private static float Smooth(float low,float high,float value){float t=Clamp((value-low)/(high-low));return t*t*(3-2*t);}private static float Clamp(float value)=>MathF.Min(1,MathF.Max(0,value));private static byte Byte(float value)=>(byte)(Clamp(value)*255+.5f);
}
