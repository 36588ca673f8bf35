// Plain stand-in for the Unity engine (physics), written from this project's calls.
// No physics world runs here: colliders and bodies hold their values; casts and overlaps test the colliders' boxes turned with them
// (a non-convex mesh collider's: the world boxes of its triangles, tightened where they meet a shape; a ray meets the triangles themselves).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Collider : Component
    {
        private bool m_Enabled = true;

        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public bool isTrigger { get; set; }
        public float contactOffset { get; set; } = 0.01f;
        public PhysicsMaterial sharedMaterial { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

        // World-space box around the shape (the transform's scale and rotation applied to its local box).
        public Bounds bounds
        {
            // The box is built even when the collider is disabled or its object is inactive. Unity
            // gives an empty box in that case.
            get
            {
                Bounds local = LocalBounds();
                Matrix4x4 m = transform.localToWorldMatrix;
                var b = new Bounds(m.MultiplyPoint3x4(local.center), Vector3.zero);
                Vector3 e = local.extents;
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(m.MultiplyPoint3x4(local.center + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
                return b;
            }
        }
        internal virtual Bounds LocalBounds() => new Bounds(Vector3.zero, Vector3.zero);

        public Vector3 ClosestPoint(Vector3 position) => bounds.ClosestPoint(position);
        public Vector3 ClosestPointOnBounds(Vector3 position) => bounds.ClosestPoint(position);
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            // This one collider's own box, in its own frame (turned with it), the hit put back in the world.
            Matrix4x4 w = transform.worldToLocalMatrix;
            hitInfo = default;
            if (!enabled || !gameObject.activeInHierarchy || !Physics.Hit(this, LocalBounds(), w.MultiplyPoint3x4(ray.origin), w.MultiplyVector(ray.direction), maxDistance, out hitInfo)) return false;
            hitInfo.point = ray.origin + ray.direction * hitInfo.distance;
            hitInfo.normal = transform.TransformDirection(hitInfo.normal);
            return true;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Bounds LocalBounds() => new Bounds(center, size);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        /// <summary>
        /// Queries treat the sphere as the cube around it. With the default radius 0.5, a point at
        /// (0.45, 0.45, 0.45) counts as touching though it lies about 0.78 from the centre. Unity
        /// tests the true sphere.
        /// </summary>
        internal override Bounds LocalBounds() => new Bounds(center, Vector3.one * (radius * 2f));
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;
        /// <summary>
        /// The capsule is likewise its enclosing box, so every query sees its rounded ends squared
        /// off, unlike Unity.
        /// </summary>
        internal override Bounds LocalBounds()
        {
            Vector3 size = Vector3.one * (radius * 2f);
            size[direction] = Mathf.Max(height, radius * 2f);
            return new Bounds(center, size);
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }
        internal override Bounds LocalBounds() => sharedMesh != null ? sharedMesh.bounds : base.LocalBounds();
    }

    public enum PhysicsMaterialCombine { Average, Minimum, Multiply, Maximum }

    public class PhysicsMaterial : Object
    {
        public PhysicsMaterial(string name) { this.name = name; }
        public float dynamicFriction { get; set; } = 0.6f;
        public float staticFriction { get; set; } = 0.6f;
        public float bounciness { get; set; }
        public PhysicsMaterialCombine frictionCombine { get; set; }
        public PhysicsMaterialCombine bounceCombine { get; set; }
    }

    public class Rigidbody : Component
    {
        private Vector3? m_CenterOfMass;

        public float mass { get; set; } = 1f;
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }
        public RigidbodyInterpolation interpolation { get; set; }
        public RigidbodyConstraints constraints { get; set; }
        public Vector3 linearVelocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public Vector3 inertiaTensor { get; set; } = Vector3.one;
        public Quaternion inertiaTensorRotation { get; set; } = Quaternion.identity;
        public bool automaticCenterOfMass { get; set; } = true;
        public bool automaticInertiaTensor { get; set; } = true;
        /// <summary>
        /// With no value set, centerOfMass reads zero here. Unity computes it from the attached
        /// colliders while automaticCenterOfMass is on. automaticCenterOfMass changes nothing in
        /// this stub.
        /// </summary>
        public Vector3 centerOfMass { get => m_CenterOfMass ?? Vector3.zero; set => m_CenterOfMass = value; }
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }

        /// <summary>
        /// MovePosition sets the transform at once, so the very next query already sees the new
        /// position. Unity moves the body during the next physics step.
        /// </summary>
        public void MovePosition(Vector3 position) => transform.position = position;
        public void ResetCenterOfMass() => m_CenterOfMass = null;
        /// <summary>
        /// Unity recomputes the inertia tensor from the colliders. Here it is only set back to one
        /// and to the identity rotation.
        /// </summary>
        public void ResetInertiaTensor() { inertiaTensor = Vector3.one; inertiaTensorRotation = Quaternion.identity; }
    }

    public class Joint : Component { }

    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }

    [Flags]
    public enum RigidbodyConstraints { None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8, FreezeRotationX = 16, FreezeRotationY = 32, FreezeRotationZ = 64, FreezePosition = 14, FreezeRotation = 112, FreezeAll = 126 }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
        public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
        public Transform transform => collider != null ? collider.transform : null;
    }

    public struct Ray
    {
        private Vector3 m_Direction;

        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; m_Direction = direction.normalized; }

        public Vector3 origin { get; set; }
        public Vector3 direction { get => m_Direction; set => m_Direction = value.normalized; }
    }

    // No bodies move here, but queries test the enabled colliders of active objects by their boxes, turned with their transforms:
    // the layer mask picks the layers, triggers count unless the query ignores them, and a cast starting inside a box does not hit it.
    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;
        public const int AllLayers = -1;

        private static readonly HashSet<(Collider, Collider)> s_IgnoredPairs = new HashSet<(Collider, Collider)>();

        /// <summary>
        /// Empty here because every query reads the transforms as they stand. Unity pushes pending
        /// transform changes into its physics world when this is called.
        /// </summary>
        public static void SyncTransforms() { }

        private static List<Collider> Candidates(int layerMask, QueryTriggerInteraction triggers)
        {
            var list = new List<Collider>();
            foreach (Collider c in Object.FindObjectsOfType<Collider>())
                if (c.enabled && (layerMask & (1 << c.gameObject.layer)) != 0 && !(c.isTrigger && triggers == QueryTriggerInteraction.Ignore)) list.Add(c);
            return list;
        }

        // Where the segment origin + dir * [0, length] first meets the box; axis is -1 when it starts inside.
        internal static bool Enter(Bounds b, Vector3 origin, Vector3 dir, float length, out float enter, out int axis)
        {
            enter = 0f;
            axis = -1;
            float exit = length;
            for (int i = 0; i < 3; i++)
            {
                if (Mathf.Abs(dir[i]) < 1E-8f)
                {
                    if (origin[i] < b.min[i] || origin[i] > b.max[i]) return false;
                    continue;
                }
                float t1 = (b.min[i] - origin[i]) / dir[i], t2 = (b.max[i] - origin[i]) / dir[i];
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > enter) { enter = t1; axis = i; }
                exit = Mathf.Min(exit, t2);
                if (enter > exit) return false;
            }
            return true;
        }

        internal static bool Hit(Collider c, Bounds b, Vector3 origin, Vector3 dir, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            if (!Enter(b, origin, dir, maxDistance, out float enter, out int axis) || axis < 0) return false;
            Vector3 normal = Vector3.zero;
            normal[axis] = -Mathf.Sign(dir[axis]);
            hit = new RaycastHit { point = origin + dir * enter, normal = normal, distance = enter, collider = c };
            return true;
        }

        // A ray, sphere or capsule (point1 to point2, radius) swept along a direction: each box is grown, in its own frame, by the
        // shape's half size there; the hit is put back in the world; nearest hit first.
        private static RaycastHit[] Cast(Vector3 point1, Vector3 point2, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction triggers)
        {
            var hits = new List<RaycastHit>();
            Vector3 dir = direction.normalized, origin = (point1 + point2) * 0.5f;
            bool ray = CapsuleHalf(point1, point2, radius) == Vector3.zero;
            if (dir.sqrMagnitude < 0.5f) return hits.ToArray();
            foreach (Collider c in Candidates(layerMask, triggers))
            {
                RaycastHit nearest = default;
                if (Around(c, CapsuleHalf(point1, point2, radius) * 2f) is Bounds w && !Enter(w, origin, dir, maxDistance, out _, out _)) continue;
                var triangles = Triangles(c);
                if (ray && triangles.Count > 0) nearest = TriangleHit(c, triangles, origin, dir, maxDistance);
                else foreach (var (box, into) in Boxes(c, triangles))
                {
                    Bounds b = box;
                    b.Expand(CapsuleHalf(into.MultiplyPoint3x4(point1), into.MultiplyPoint3x4(point2), radius) * 2f);
                    if (!Hit(c, b, into.MultiplyPoint3x4(origin), into.MultiplyVector(dir), maxDistance, out RaycastHit hit) || nearest.collider != null && hit.distance >= nearest.distance) continue;
                    hit.point = origin + dir * hit.distance;
                    hit.normal = into.inverse.MultiplyVector(hit.normal);
                    nearest = hit;
                }
                if (nearest.collider != null) hits.Add(nearest);
            }
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits.ToArray();
        }

        // A ray against a non-convex mesh collider meets its triangles (either face), with the face's normal turned to the ray.
        private static RaycastHit TriangleHit(Collider c, List<(Vector3 A, Vector3 B, Vector3 C)> triangles, Vector3 origin, Vector3 dir, float maxDistance)
        {
            RaycastHit nearest = default;
            foreach (var (a, b, corner) in triangles)
            {
                Vector3 e1 = b - a, e2 = corner - a;
                Vector3 p = Vector3.Cross(dir, e2);
                float det = Vector3.Dot(e1, p);
                if (Mathf.Abs(det) < 1E-10f) continue;
                Vector3 s = origin - a;
                float u = Vector3.Dot(s, p) / det;
                if (u < 0f || u > 1f) continue;
                Vector3 q = Vector3.Cross(s, e1);
                float w = Vector3.Dot(dir, q) / det, distance = Vector3.Dot(e2, q) / det;
                if (w < 0f || u + w > 1f || distance < 0f || distance > maxDistance || nearest.collider != null && distance >= nearest.distance) continue;
                Vector3 normal = Vector3.Cross(e1, e2).normalized;
                if (Vector3.Dot(normal, dir) > 0f) normal = -normal;
                nearest = new RaycastHit { point = origin + dir * distance, normal = normal, distance = distance, collider = c };
            }
            return nearest;
        }

        private static bool First(RaycastHit[] hits, out RaycastHit hitInfo)
        {
            hitInfo = hits.Length > 0 ? hits[0] : default;
            return hits.Length > 0;
        }

        private static int Copy<T>(T[] found, T[] results)
        {
            int n = Math.Min(found.Length, results.Length);
            Array.Copy(found, results, n);
            return n;
        }

        // The shape test is given a box and the matrix that takes world points into that box's frame.
        private static Collider[] Overlap(Func<Bounds, Matrix4x4, bool> touches, int layerMask, QueryTriggerInteraction triggers)
            => Candidates(layerMask, triggers).FindAll(c => Touches(c, touches)).ToArray();

        // A non-convex mesh collider is touched where one of its triangles is: each triangle's world box, halved down to
        // about 1/64 of its sides where it meets the shape; any other collider is touched where its box, turned with it, is.
        private static bool Touches(Collider c, Func<Bounds, Matrix4x4, bool> touches)
        {
            if (Around(c, Vector3.zero) is Bounds w && !touches(w, Matrix4x4.identity)) return false;
            var triangles = Triangles(c);
            if (triangles.Count == 0) { var (box, into) = Turned(c); return touches(box, into); }
            Func<Bounds, bool> world = box => touches(box, Matrix4x4.identity);
            foreach (var (a, b, corner) in triangles) if (Touches(a, b, corner, world, 6)) return true;
            return false;
        }

        // A collider's box (scaled) in its own turned frame, and the matrix that takes world points into that frame (a turn and a shift).
        private static (Bounds Box, Matrix4x4 Into) Turned(Collider c)
        {
            Bounds local = c.LocalBounds();
            Vector3 s = c.transform.lossyScale;
            return (new Bounds(Vector3.Scale(local.center, s), Vector3.Scale(local.size, new Vector3(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z)))),
                Matrix4x4.Rotate(Quaternion.Inverse(c.transform.rotation)) * Matrix4x4.Translate(-c.transform.position));
        }

        private static bool Touches(Vector3 a, Vector3 b, Vector3 c, Func<Bounds, bool> touches, int depth)
        {
            var box = new Bounds(a, Vector3.zero);
            box.Encapsulate(b);
            box.Encapsulate(c);
            if (!touches(box)) return false;
            if (depth == 0) return true;
            Vector3 ab = (a + b) * 0.5f, bc = (b + c) * 0.5f, ca = (c + a) * 0.5f;
            return Touches(a, ab, ca, touches, depth - 1) || Touches(ab, b, bc, touches, depth - 1) || Touches(ca, bc, c, touches, depth - 1) || Touches(ab, bc, ca, touches, depth - 1);
        }

        // A non-convex mesh collider's triangles in world space; none for any other collider.
        private static List<(Vector3 A, Vector3 B, Vector3 C)> Triangles(Collider c)
        {
            var triangles = new List<(Vector3 A, Vector3 B, Vector3 C)>();
            if (!(c is MeshCollider { convex: false, sharedMesh: { } mesh })) return triangles;
            int[] t = mesh.triangles;
            Vector3[] v = mesh.vertices;
            Matrix4x4 m = c.transform.localToWorldMatrix;
            for (int i = 0; i + 2 < t.Length; i += 3)
                triangles.Add((m.MultiplyPoint3x4(v[t[i]]), m.MultiplyPoint3x4(v[t[i + 1]]), m.MultiplyPoint3x4(v[t[i + 2]])));
            return triangles;
        }

        // A non-convex mesh collider's world box around all its vertices, grown by the given size and 2 cm against rounding:
        // a shape that misses it misses every triangle, so the triangles need not be built (none for any other collider).
        private static Bounds? Around(Collider c, Vector3 grow)
        {
            if (!(c is MeshCollider { convex: false, sharedMesh: { vertexCount: > 0 } mesh })) return null;
            Vector3[] v = mesh.vertices;
            Vector3 lo = v[0], hi = v[0];
            foreach (Vector3 p in v)
            {
                if (p.x < lo.x) lo.x = p.x; else if (p.x > hi.x) hi.x = p.x;
                if (p.y < lo.y) lo.y = p.y; else if (p.y > hi.y) hi.y = p.y;
                if (p.z < lo.z) lo.z = p.z; else if (p.z > hi.z) hi.z = p.z;
            }
            Matrix4x4 m = c.transform.localToWorldMatrix;
            var b = new Bounds(m.MultiplyPoint3x4(lo), Vector3.zero);
            for (int i = 1; i < 8; i++) b.Encapsulate(m.MultiplyPoint3x4(new Vector3((i & 1) == 0 ? lo.x : hi.x, (i & 2) == 0 ? lo.y : hi.y, (i & 4) == 0 ? lo.z : hi.z)));
            b.Expand(grow + Vector3.one * 0.02f);
            return b;
        }

        // A collider's boxes with the matrices into their frames: a mesh collider that is not convex is the world boxes of its
        // triangles (a hollow or terraced mesh does not fill its whole box); any other collider is its one box, turned with it.
        private static IEnumerable<(Bounds Box, Matrix4x4 Into)> Boxes(Collider c, List<(Vector3 A, Vector3 B, Vector3 C)> triangles)
        {
            if (triangles.Count == 0) { yield return Turned(c); yield break; }
            foreach (var (a, b, corner) in triangles)
            {
                var box = new Bounds(a, Vector3.zero);
                box.Encapsulate(b);
                box.Encapsulate(corner);
                yield return (box, Matrix4x4.identity);
            }
        }

        private static bool TouchesSphere(Bounds b, Matrix4x4 into, Vector3 position, float radius)
        {
            position = into.MultiplyPoint3x4(position);
            return (b.ClosestPoint(position) - position).sqrMagnitude <= radius * radius;
        }

        // The capsule's segment against the box grown by the radius, then its nearest point to the box (the distance is convex
        // along the segment, found by thirds) against the radius, so a box's edge or corner is met by the capsule's round.
        private static bool TouchesCapsule(Bounds b, Matrix4x4 into, Vector3 point0, Vector3 point1, float radius)
        {
            Bounds grown = b;
            grown.Expand(radius * 2f);
            point0 = into.MultiplyPoint3x4(point0);
            point1 = into.MultiplyPoint3x4(point1);
            Vector3 d = point1 - point0;
            if (!grown.Contains(point0) && !Enter(grown, point0, d.normalized, d.magnitude, out _, out _)) return false;
            float Gap(float t) => (b.ClosestPoint(Vector3.Lerp(point0, point1, t)) - Vector3.Lerp(point0, point1, t)).sqrMagnitude;
            float lo = 0f, hi = 1f;
            for (int i = 0; i < 30; i++) if (Gap(lo + (hi - lo) / 3f) < Gap(hi - (hi - lo) / 3f)) hi -= (hi - lo) / 3f; else lo += (hi - lo) / 3f;
            return Gap((lo + hi) * 0.5f) <= radius * radius;
        }

        // The box around a turned box, in the frame that the matrix takes world points into.
        private static Bounds OrientedBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, Matrix4x4 into)
        {
            if (orientation.Equals(default(Quaternion))) orientation = Quaternion.identity;
            var b = new Bounds(into.MultiplyPoint3x4(center), Vector3.zero);
            for (int i = 0; i < 8; i++)
                b.Encapsulate(into.MultiplyPoint3x4(center + orientation * new Vector3((i & 1) == 0 ? -halfExtents.x : halfExtents.x, (i & 2) == 0 ? -halfExtents.y : halfExtents.y, (i & 4) == 0 ? -halfExtents.z : halfExtents.z)));
            return b;
        }

        private static Vector3 CapsuleHalf(Vector3 point1, Vector3 point2, float radius)
        {
            Vector3 d = point2 - point1;
            return new Vector3(Mathf.Abs(d.x), Mathf.Abs(d.y), Mathf.Abs(d.z)) * 0.5f + Vector3.one * radius;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => First(Cast(origin, origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);
        public static bool Raycast(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Raycast(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction);
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        /// <summary>
        /// Hits come back sorted nearest first, at most one per collider. Unity documents no order
        /// for RaycastAll, so an order seen here need not hold there.
        /// </summary>
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => RaycastAll(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction);
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Cast(origin, origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction);
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Copy(RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction), results);
        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => RaycastNonAlloc(ray.origin, ray.direction, results, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Linecast(start, end, out _, layerMask, queryTriggerInteraction);
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(start, end - start, out hitInfo, (end - start).magnitude, layerMask, queryTriggerInteraction);

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => First(Cast(origin, origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);
        public static bool SphereCast(Ray ray, float radius, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => SphereCast(ray.origin, radius, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Copy(Cast(origin, origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction), results);

        public static bool CapsuleCast(Vector3 point1, Vector3 point2, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => CapsuleCast(point1, point2, radius, direction, out _, maxDistance, layerMask, queryTriggerInteraction);
        public static bool CapsuleCast(Vector3 point1, Vector3 point2, float radius, Vector3 direction, out RaycastHit hitInfo,
            float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => First(Cast(point1, point2, radius, direction, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);

        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Overlap((b, into) => TouchesSphere(b, into, position, radius), layerMask, queryTriggerInteraction).Length > 0;
        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => OverlapCapsule(start, end, radius, layerMask, queryTriggerInteraction).Length > 0;
        public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation = default, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => OverlapBox(center, halfExtents, orientation, layerMask, queryTriggerInteraction).Length > 0;

        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation = default, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Overlap((b, into) => b.Intersects(OrientedBox(center, halfExtents, orientation, into)), layerMask, queryTriggerInteraction);
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Copy(Overlap((b, into) => TouchesSphere(b, into, position, radius), layerMask, queryTriggerInteraction), results);
        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Overlap((b, into) => TouchesCapsule(b, into, point0, point1, radius), layerMask, queryTriggerInteraction);
        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Copy(OverlapCapsule(point0, point1, radius, layerMask, queryTriggerInteraction), results);

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            if (ignore) { s_IgnoredPairs.Add((collider1, collider2)); s_IgnoredPairs.Add((collider2, collider1)); }
            else { s_IgnoredPairs.Remove((collider1, collider2)); s_IgnoredPairs.Remove((collider2, collider1)); }
        }
        public static bool GetIgnoreCollision(Collider collider1, Collider collider2) => s_IgnoredPairs.Contains((collider1, collider2));
        /// <summary>
        /// Always false here, whatever layers are given, because nothing stores a layer matrix.
        /// Unity answers from the layer collision matrix in its physics settings or as set by
        /// IgnoreLayerCollision.
        /// </summary>
        public static bool GetIgnoreLayerCollision(int layer1, int layer2) => false;
    }
}
