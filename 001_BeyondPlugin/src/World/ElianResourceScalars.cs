using System.IO;

namespace Beyond.Plugin.World;
/// <summary>Reads the pinned Elian scalar as a finite, strictly bounded texture-coordinate value.</summary>
internal static class ElianResourceScalars {
    /// <summary>
    /// Rejects NaN and infinities first; finite values outside -4..4 are also rejected rather than
    /// clamped.
    /// </summary>
    internal static float ReadTextureCoordinate(BinaryReader reader) {
        float value = reader.ReadSingle();
        if (!float.IsFinite(value) || System.Math.Abs(value) > 4f)
            throw new InvalidDataException("Elian texture coordinate exceeds its finite repeat bound.");
        return value;
    }
}
