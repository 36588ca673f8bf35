using System;

namespace Beyond.Core {
    /// <summary>Native capsule bounds with independent local scale per axis. No clamping or substituted body is allowed.</summary>
    public readonly struct RiftBodyBounds {
        private RiftBodyBounds(float radius, float height) { Radius = radius; Height = height; }
        public float Radius { get; }
        public float Height { get; }

        public static RiftBodyBounds Measure(float radius, float height, int direction, float scaleX, float scaleY, float scaleZ) {
            // Any non-finite value, zero scale or non-positive radius refuses the spawn outright.
            // Height may be 0.
            if (!float.IsFinite(radius) || !float.IsFinite(height) || radius <= 0f || height < 0f || direction < 0 || direction > 2 || !float.IsFinite(scaleX) || !float.IsFinite(scaleY) || !float.IsFinite(scaleZ) || scaleX == 0f || scaleY == 0f || scaleZ == 0f) throw new ArgumentOutOfRangeException(nameof(radius), "Invalid native Rift capsule or transform; no birth permitted.");
            // Negative scales mirror the body without changing its size.
            float ax = Math.Abs(scaleX), ay = Math.Abs(scaleY), az = Math.Abs(scaleZ);
            float r = radius; // Axis-aligned bound of the native capsule shell:
            // radius scaled by the larger cross-axis scale, height along its own axis.
            float axial = r * (direction == 0 ? Math.Max(ay, az) : direction == 1 ? Math.Max(ax, az) : Math.Max(ax, ay));
            float diameter = 2f * axial;
            float height2 = height * (direction == 0 ? ax : direction == 1 ? ay : az);
            // A vertical capsule's horizontal half-size is its scaled radius. A lying capsule
            // takes half the larger of diameter and height.
            float horizontal = direction == 1 ? axial : Math.Max(diameter, height2) * 0.5f;
            float vertical = direction == 1 ? Math.Max(diameter, height2) : diameter;
            // The bounds are refused if horizontal exceeds 100 or vertical exceeds 200. They are
            // never clamped.
            if(!float.IsFinite(horizontal)||!float.IsFinite(vertical)||horizontal<=0f||vertical<=0f||horizontal>100f||vertical>200f)throw new ArgumentOutOfRangeException(nameof(radius), "Native Rift capsule exceeds its bounded physical envelope.");
            return new RiftBodyBounds(horizontal, vertical);
        }
    }
}
