/*
 * Above ShoulderY, lowers a vertex by up to Lowering along a smoothstep of its height progress
 * toward CrownY, and divides the normal's y by resist before renormalizing.
 */
using UnityEngine;

namespace Beyond.Plugin.World
{
    internal static class ElianHoodFit
    {
        internal const string CostumePart = "tmpfw2r2mvg.ply";
        internal const float ShoulderY = 0.650f;
        internal const float CrownY = 0.940f;
        internal const float Lowering = 0.030f;

        internal static void Apply(ref Vector3 position, ref Vector3 normal)
        {
            if (position.y <= ShoulderY) return;
            var progress = Mathf.Clamp01((position.y - ShoulderY) / (CrownY - ShoulderY));
            // At progress 0.5, resist is 1 − 0.045/0.29 ≈ 0.845, so normal.y grows by about 18%.
            var resist = position.y >= CrownY ? 1f : 1f - 0.18f * progress * (1f - progress) / 0.29f;
            position.y -= Lowering * progress * progress * (3f - 2f * progress);
            normal.y /= resist;
            normal.Normalize();
        }
    }
}
