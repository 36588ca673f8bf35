/*
 * Generates a 128 by 128 RGBA texture with no seed or state, so each call with the same flag
 * yields identical bytes. Hash scrambles integer coordinates, Noise blends those hashes between
 * lattice points, and Create mixes two noise scales, a sine-band crack pattern and per-pixel
 * grain. The emission flag swaps the stone shading for a tinted glow that depends only on the
 * grain.
 */
namespace Beyond.Core
{
    public static class VoidTextureArt
    {
        public const int Size = 128;

        private static uint Hash(int x, int y)
        {
            // Multiplications wrap instead of throwing, and the unsigned shifts keep the sign bit
            // from spreading, so any int pair hashes, including negative coordinates.
            int v = unchecked(x * 374761393 + y * 668265263);
            int h = unchecked((v ^ (int)((uint)v >> 13)) * 1274126177);
            return unchecked((uint)(h ^ (int)((uint)h >> 16)));
        }

        private static float Noise(float x, float y)
        {
            int x0 = (int)System.Math.Floor(x);
            int y0 = (int)System.Math.Floor(y);
            float tx = x - x0;
            float ty = y - y0;
            tx = tx * tx * (3f - 2f * tx);
            ty = ty * ty * (3f - 2f * ty);
            // Hash % 1024 / 1023 puts each corner in [0, 1], and the smoothstep weights blend the
            // corners bilinearly, so Noise also stays in [0, 1].
            float c00 = Hash(x0, y0) % 1024 / 1023f;
            float c10 = Hash(x0 + 1, y0) % 1024 / 1023f;
            float c01 = Hash(x0, y0 + 1) % 1024 / 1023f;
            float c11 = Hash(x0 + 1, y0 + 1) % 1024 / 1023f;
            return (c00 + (c10 - c00) * tx) * (1f - ty)
                + (c01 + (c11 - c01) * tx) * ty;
        }

        public static byte[] Create(bool emission)
        {
            // Row-major, four bytes per pixel in R, G, B, A order. For example, pixel (3, 2)
            // starts at (2 * 128 + 3) * 4 = 1036.
            var result = new byte[Size * Size * 4];
            for (int y = 0; y < Size; y++)
            {
                for (int x = 0; x < Size; x++)
                {
                    float u = Hash(x, y) % 101 / 100f;
                    var v = Noise(x / 21f, y / 17f);
                    var street = System.Math.Abs((float)System.Math.Sin(
                        x * 0.075f + System.Math.Sin(y * 0.12f) * 1.6f + v * 2.4f));
                    var crack = street < 0.045f ? 1f : street < 0.105f ? 0.35f : 0f;
                    var macro = Noise(x / 6f, y / 8f);
                    var basalt = (x * 13 + y * 7) % 53 == 0 && u > 0.5f
                        ? 0.16f : 0f;
                    var shade = 0.19f + v * 0.25f + macro * 0.10f + u * 0.06f
                        + basalt;
                    var red = emission
                        ? 0.55f + u * 0.25f + 0f
                        : shade * 0.83f + crack * 0.05f;
                    var green = emission
                        ? 0.25f + u * 0.20f + 0f
                        : shade * 0.76f + crack * 0.02f;
                    var blue = emission
                        ? 0.86f + u * 0.14f + 0f
                        : shade + crack * 0.10f;
                    int offset = (y * Size + x) * 4;
                    result[offset] = (byte)(red * 255f);
                    result[offset + 1] = (byte)(green * 255f);
                    result[offset + 2] = (byte)(System.MathF.Min(1f, blue) * 255f);
                    result[offset + 3] = 255;
                }
            }
            return result;
        }
    }
}
