/*
 * Builds the encounter's effect textures as 128x128 byte arrays with four bytes per pixel, and
 * gives a beam's radius and opacity along its length. Create evaluates each pixel on its own from
 * normalised coordinates. It blends three octaves of lattice noise, shapes alpha per texture kind
 * and writes the bytes. Noise, Periodic and Field are its helpers, and all of them draw lattice
 * values from ConclaveLightning.Hash. The beam profile uses no textures and takes a position t
 * from 0 to 1.
 */
using System;

namespace Beyond.Core
{
    /// <summary>ChannelNoise, Current and Stars are the plug-in's names for Channel, Flow and Bolt.</summary>
    public enum ConclaveEffectTexture { Channel, Flare, Cloud, Flow, Bolt, ChannelNoise = Channel, Current = Flow, Stars = Bolt }

    /// <summary>
    /// Deterministic engine-neutral 128x128 four-channel effect textures;
    /// combat code never reads them.
    /// </summary>
    public static class ConclaveEffectTextures
    {
        public const int Size=128;
        public static byte[] Create(ConclaveEffectTexture kind)
        {
            var d=new byte[Size*Size*4];
            for(int y=0;y<Size;y++)
            for(int x=0;x<Size;x++)
            {
                // u and v run from 0 to 1 inclusive and cu and cv from -1 to 1. r is the squared
                // distance from the centre, so it equals 1 on the inscribed circle.
                float u=x/(float)(Size-1),v=y/(float)(Size-1),cu=u*2-1,cv=v*2-1,r=cu*cu+cv*cv;
                // Channel, Flow and Bolt use Periodic noise, whose lattice wraps at each period so
                // opposite edges meet. The octave weights sum to 1.
                float noise=kind==ConclaveEffectTexture.Channel || kind==ConclaveEffectTexture.Flow || kind==ConclaveEffectTexture.Bolt
                    ? Periodic(u,v,5,19)*.55F+Periodic(u,v,11,47)*.3F+Periodic(u,v,27,89)*.15F
                    : Noise(u*5.3F,v*5.3F,19)*.55F+Noise(u*11.7F,v*11.7F,47)*.3F+Noise(u*27.1F,v*27.1F,89)*.15F;
                float a=kind==ConclaveEffectTexture.Channel ? (float)Math.Exp(-cu*cu*6)*(.65F+noise*.35F)
                    : kind==ConclaveEffectTexture.Flare ? (float)Math.Exp(-r*4.5F)*Clamp((1-r)*2)
                    : kind==ConclaveEffectTexture.Cloud ? Clamp((1-r)*1.2F)*Clamp((noise-.25F)*1.9F)
                    : kind==ConclaveEffectTexture.Flow ? .18F+noise*.55F+(float)Math.Pow(Math.Max(0,Math.Sin(v*Math.PI*8+u*Math.PI*4+noise*9)),7)*.27F
                    : Field(u,v,noise);
                // Channel alpha fades linearly to 0 at the left and right edges and is at full
                // strength wherever |cu| is at most 0.875.
                a*= kind==ConclaveEffectTexture.Channel ? Clamp((1-Math.Abs(cu))*8) : 1;
                byte alpha=(byte)(Clamp(a)*255);
                // Pixels are row-major with four bytes each. Cloud keeps the first three bytes at
                // 255 and varies only the last, while the other kinds write alpha into all four.
                int o=(y*Size+x)*4; d[o]=d[o+1]=kind==ConclaveEffectTexture.Cloud?(byte)255:alpha; d[o+2]=kind==ConclaveEffectTexture.Cloud?(byte)255:alpha; d[o+3]=alpha;
            }
            return d;
        }
        private static float Field(float u,float v,float noise)
        {
            // Cellular pattern on an 8x8 grid with one jittered point per cell. Neighbour cells
            // wrap modulo 8, and the nearest and second-nearest squared distances are kept.
            float fx=u*8,fy=v*8;int ix=(int)Math.Floor(fx),iy=(int)Math.Floor(fy);float near=10,far=10;
            for(int oy=-1;oy<=1;oy++)for(int ox=-1;ox<=1;ox++) { int h=((ix+ox+8)%8)*127+((iy+oy+8)%8)*311; float dx=ix+ox+.5F+(ConclaveLightning.Hash(h)-.5F)*.4F-fx,dy=iy+oy+.5F+(ConclaveLightning.Hash(h+17)-.5F)*.4F-fy,d=dx*dx+dy*dy; if(d<near){far=near;near=d;} else if(d<far)far=d; }
            // The gap between the two distances is near 0 along cell borders, so gaps below 0.12
            // brighten the pixel, by up to 0.27 at a gap of 0.
            float rift=(float)(Math.Sqrt(far)-Math.Sqrt(near));
            return .018F+Clamp((.12F-rift)*8)*.27F+noise*.05F;
        }
        private static float Noise(float x,float y,int seed)
        {
            // Smooth value noise.
            int ix=(int)Math.Floor(x),iy=(int)Math.Floor(y);float tx=x-ix,ty=y-iy;
            // Smoothstep weights are applied before bilinear blending of the four hashed corners.
            tx=tx*tx*(3-2*tx);ty=ty*ty*(3-2*ty);
            float a=ConclaveLightning.Hash(ix*127+iy*311+seed),b=ConclaveLightning.Hash((ix+1)*127+iy*311+seed),c=ConclaveLightning.Hash(ix*127+(iy+1)*311+seed),d=ConclaveLightning.Hash((ix+1)*127+(iy+1)*311+seed);
            return (a+(b-a)*tx)*(1-ty)+(c+(d-c)*tx)*ty;
        }
        /// <summary>
        /// Same scheme as Noise, with lattice indices taken modulo period. u and v are never
        /// negative here, so the indices stay within 0..period-1.
        /// </summary>
        private static float Periodic(float u,float v,int period,int seed)
        { float H(int x,int y){return ConclaveLightning.Hash((x%period)*127+(y%period)*311+seed);} float fx=u*period,fy=v*period;int ix=(int)Math.Floor(fx),iy=(int)Math.Floor(fy);float tx=fx-ix,ty=fy-iy;tx=tx*tx*(3-2*tx);ty=ty*ty*(3-2*ty);float a=H(ix,iy)+(H(ix+1,iy)-H(ix,iy))*tx,b=H(ix,iy+1)+(H(ix+1,iy+1)-H(ix,iy+1))*tx;return a+(b-a)*ty; }
        private static float Clamp(float value) { return Math.Max(0,Math.Min(1,value)); }
    }

    // Continuous unit-length tube profile and a twelve-percent 0/1 fade at each end.
    public static class ConclaveBeamProfile
    {
        /// <summary>
        /// Example: t 0.5 gives 1 and t 0.1 gives about 0.75.
        /// </summary>
        public static float Radius(float t)
        { return t<=0 || t>=1 ? 0 : (float)Math.Pow(Math.Sin(Math.PI*t),.25); }
        /// <summary>
        /// Example: t 0.06 gives edge 0.5 and opacity 0.5; between t 0.12 and 0.88 opacity is 1.
        /// </summary>
        public static float Opacity(float t)
        { float edge=Math.Max(0,Math.Min(1,Math.Min(t,1-t)/.12F)); return edge*edge*(3F-2F*edge); }
    }
}
