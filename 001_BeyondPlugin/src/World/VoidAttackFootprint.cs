/*
 * Draws the on-ground warning for a void creature's attack, driven by a ZDO that carries the
 * attack's sequence number, origin, direction and target points. Each frame, Draw turns everything
 * off and then re-enables only what the current phase needs: outlines during windup, and for melee
 * attacks a slash mesh for a short window at contact. Geometry is rebuilt by Prepare only when the
 * sequence number changes. Prepare fills up to three line renderers through Line, Circle and
 * Capsule, and builds the melee slash mesh through Projection. Every point is pulled back from
 * walls by Visible and dropped onto the ground by Ground.
 */
using UnityEngine;
using Beyond.Core;

namespace Beyond.Plugin.World;

internal sealed class VoidAttackFootprint : System.IDisposable
{
    /// <summary>
    /// Prepare fills these in order, so no attack shape may need more than three outlines: Rain
    /// uses two, Lance three, every other shape one.
    /// </summary>
    private readonly LineRenderer[] _lines = new LineRenderer[3];
    private readonly Mesh _mesh;
    private readonly MeshRenderer _release;
    private readonly Transform _surface;
    /// <summary>
    /// _count is how many outlines the current attack uses. _sequence starts at int.MinValue, so
    /// the first Draw always runs Prepare when the ZDO still holds the default 0.
    /// </summary>
    private int _count, _sequence = int.MinValue;
    private bool _melee;
    /// <summary>
    /// Cached by Prepare, with _dir flattened to a horizontal unit vector, and reused by Draw to
    /// place the cut mesh at contact.
    /// </summary>
    private Vector3 _origin, _dir;

    internal VoidAttackFootprint(Transform parent)
    {
        for (int i = 0; i < 3; i++)
        {
            GameObject go = new GameObject("Committed void area " + i);
            go.transform.SetParent(parent, false);
            LineRenderer line = go.AddComponent<LineRenderer>();
            _lines[i] = line;
            line.sharedMaterial = VoidModels.Warning;
            line.useWorldSpace = true;
            line.widthMultiplier = .085f;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            line.enabled = false;
        }
        GameObject surface = new GameObject("Instant void cut projection");
        _surface = surface.transform;
        _surface.SetParent(parent, false);
        _mesh = new Mesh { name = "Bounded committed void cut" };
        surface.AddComponent<MeshFilter>().sharedMesh = _mesh;
        _release = surface.AddComponent<MeshRenderer>();
        _release.sharedMaterial = VoidAttackAssets.Slash;
        _release.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        _release.receiveShadows = false;
        _release.enabled = false;
    }

    internal void Hide()
    {
        foreach (LineRenderer line in _lines)
        {
            line.enabled = false;
        }

        _release.enabled = false;
    }

    internal void Draw(ZDO z, VoidAttack attack, double age)
    {
        // Hiding first means that outside the windup phase and the 0.12 s contact window nothing
        // stays visible from an earlier frame.
        Hide();
        int sequence = z.GetInt("mellarel.beyond.void.seq", 0);
        // Raycasts and mesh building happen once per attack rather than every frame, because a new
        // attack is detected only by a changed sequence number.
        if (sequence != _sequence)
        {
            _sequence = sequence;
            Prepare(z, attack);
        }

        float windup = VoidCreatureRules.Windup(attack);
        float contact = windup + VoidCreatureRules.StrikeDelay(attack);
        if (age >= 0 && age < windup)
        {
            // Alpha rises from 0.4 to 0.9 over the windup. For example, with a 1 s windup and age
            // 0.5, alpha is 0.4 + 0.5 × 0.5 = 0.65. Max(.1, windup) keeps a zero windup from
            // dividing by zero.
            Color c = new Color(.72f, .48f, 1f, .4f + .5f * Mathf.Clamp01((float)age / Mathf.Max(.1f, windup)));
            for (int i = 0; i < _count; i++)
            {
                _lines[i].startColor = _lines[i].endColor = c;
                _lines[i].enabled = true;
            }
        }

        // Contact is windup plus strike delay, and the cut stays on for 0.12 s from then. Only
        // melee attacks have a mesh, because Projection runs only on that branch.
        if (_melee && age >= contact && age < contact + .12)
        {
            _surface.SetPositionAndRotation(_origin, Quaternion.LookRotation(_dir));
            _release.enabled = true;
        }
    }

    private void Prepare(ZDO z, VoidAttack attack)
    {
        _count = 0;
        _melee = attack == VoidAttack.McGuffinSwipe || attack == VoidAttack.McGuffinReverse ||
            attack == VoidAttack.VoidBroodSting;
        _origin = z.GetVec3("mellarel.beyond.void.origin", Vector3.zero);
        _dir = z.GetVec3("mellarel.beyond.void.direction", Vector3.forward);
        _dir.y = 0;
        // A direction that is zero or nearly vertical has no usable horizontal part, so it falls
        // back to world forward before normalising.
        if (_dir.sqrMagnitude < .001f)
        {
            _dir = Vector3.forward;
        }

        _dir.Normalize();
        if (_melee)
        {
            float arc = attack == VoidAttack.VoidBroodSting ? 75 : 100;
            float reach = attack == VoidAttack.VoidBroodSting ? 4.2f : 7f;
            // The wedge outline starts at the origin, runs through 65 arc points from -arc to +arc
            // degrees, and returns to the origin. The sting covers ±75° at 4.2 m; the swipes cover
            // ±100° at 7 m.
            var points = new System.Collections.Generic.List<Vector3> { Ground(_origin) };
            for (int i = 0; i <= 64; i++)
            {
                // Visible cuts each arc point short at the first solid hit before Ground drops it
                // to the floor, so the outline does not pass through walls.
                points.Add(Ground(Visible(_origin + Quaternion.Euler(0, Mathf.Lerp(-arc, arc, i / 64f), 0) * _dir * reach)));
            }
            points.Add(points[0]);
            Line(points);
            Projection(arc, reach, attack == VoidAttack.VoidBroodSting ? .85f : 1.65f);
        }
        else if (attack == VoidAttack.McGuffinRain)
        {
            // Rain marks an inner 3 m ring and an outer 17.5 m ring around the same origin, using
            // two of the three renderers.
            Circle(_origin, 3); Circle(_origin, 17.5f);
        }
        else if (attack == VoidAttack.McGuffinCircle)
        {
            Circle(z.GetVec3("mellarel.beyond.void.aim", _origin), 3);
        }
        else if (attack == VoidAttack.McGuffinLance || attack == VoidAttack.McGuffinBeam ||
            attack == VoidAttack.McGuffinAbyss)
        {
            // Lance reads end0 to end2 while Beam and Abyss read only end0. A missing end falls
            // back to the origin, which makes a round cap around it oriented by _dir.
            int slots = attack == VoidAttack.McGuffinLance ? 3 : 1;
            float radius = attack == VoidAttack.McGuffinBeam ? 2.8f : attack == VoidAttack.McGuffinLance ? 1.05f : 2.2f;
            for (int i = 0; i < slots; i++)
            {
                Capsule(_origin, z.GetVec3("mellarel.beyond.void.end" + i, _origin), radius);
            }
        }
    }

    private void Line(System.Collections.Generic.List<Vector3> points)
    {
        // Takes the next free renderer and advances _count. Draw enables only the first _count
        // renderers.
        LineRenderer line = _lines[_count++];
        line.positionCount = points.Count;
        line.SetPositions(points.ToArray());
    }

    private void Circle(Vector3 center, float radius)
    {
        var points = new System.Collections.Generic.List<Vector3>();
        for (int i = 0; i <= 64; i++)
        {
            // 65 samples over a full turn, so the last point repeats the first and closes the
            // ring.
            float a = i * Mathf.PI * 2 / 64;
            points.Add(Ground(center + new Vector3(Mathf.Sin(a) * radius, 0, Mathf.Cos(a) * radius)));
        }
        Line(points);
    }

    private void Capsule(Vector3 start, Vector3 end, float radius)
    {
        Vector3 span = end - start; span.y = 0;
        // When start and end nearly coincide, the capsule is oriented along the cached attack
        // direction instead of an undefined span.
        Vector3 axis = span.sqrMagnitude > .001f ? span.normalized : _dir;
        Vector3 side = Vector3.Cross(Vector3.up, axis);
        var points = new System.Collections.Generic.List<Vector3>();
        for (int i = 0; i <= 32; i++)
        {
            float a = i * Mathf.PI / 32;
            // The first half-circle goes around end, from +side through the far tip to -side. The
            // second goes around start, from -side through the back to +side. Closing on points[0]
            // adds the last straight edge.
            points.Add(Ground(end + (side * Mathf.Cos(a) + axis * Mathf.Sin(a)) * radius));
        }
        for (int i = 0; i <= 32; i++)
        {
            float a = i * Mathf.PI / 32;
            points.Add(Ground(start + (-side * Mathf.Cos(a) - axis * Mathf.Sin(a)) * radius));
        }
        points.Add(points[0]);
        Line(points);
    }

    private Vector3 Visible(Vector3 point)
    {
        Vector3 eye = _origin + Vector3.up;
        Vector3 to = point - _origin;
        // The ray starts 1 unit above the origin and has the full length of to. On a hit, the
        // point is placed along to at the hit distance minus 0.06, clamped at 0. For example, a 7
        // m reach blocked at 4 m gives a point 3.94 m from the origin.
        return Physics.Raycast(eye, to.normalized, out RaycastHit hit, to.magnitude, VoidCreatureAgent.SolidMask,
            QueryTriggerInteraction.Ignore) ? _origin + to.normalized * Mathf.Max(0, hit.distance - .06f) : point;
    }

    private void Projection(float arc, float reach, float height)
    {
        // The pose must be set before any vertex is added, because InverseTransformPoint stores
        // vertices relative to it. Draw later restores the same pose.
        _surface.SetPositionAndRotation(_origin, Quaternion.LookRotation(_dir));
        var vertices = new System.Collections.Generic.List<Vector3>(352);
        var triangles = new System.Collections.Generic.List<int>(528);
        var uv = new System.Collections.Generic.List<Vector2>(352);
        var colors = new System.Collections.Generic.List<Color>(352);
        void Strip(Vector3 a, Vector3 b)
        {
            Vector3 across = (b - a).normalized;
            // Each strip becomes two thin quads, a flat one 0.09 wide and an upright one 0.11
            // tall, giving the line thickness from above and from the side.
            Vector3[] directions = { Vector3.Cross(across, Vector3.up) * .045f, Vector3.up * .055f };
            foreach (Vector3 normal in directions)
            {
                int start = vertices.Count;
                Vector3[] points = { a - normal, a + normal, b - normal, b + normal };
                foreach (Vector3 point in points)
                {
                    vertices.Add(_surface.InverseTransformPoint(point));
                    colors.Add(new Color(.68f, .42f, 1f, .8f));
                }
                uv.Add(new Vector2(0, 0)); uv.Add(new Vector2(0, 1));
                uv.Add(new Vector2(1, 0)); uv.Add(new Vector2(1, 1));
                // Each quad is listed with both windings, so it renders from either side.
                triangles.AddRange(new[] { start, start + 1, start + 2, start + 2, start + 1, start + 3,
                    start + 2, start + 1, start, start + 3, start + 1, start + 2 });
            }
        }
        Vector3 Point(float angle, float radius)
        {
            return Visible(_origin + Quaternion.Euler(0, angle, 0) * _dir * radius) + Vector3.up * height;
        }
        // Two arcs at 72 % and 100 % of reach, 32 segments each. The loop below adds seven spokes
        // from 24 % of reach out to full reach at evenly spaced angles.
        foreach (float radius in new[] { reach * .72f, reach })
        {
            for (int i = 0; i < 32; i++)
            {
                Strip(Point(Mathf.Lerp(-arc, arc, i / 32f), radius), Point(Mathf.Lerp(-arc, arc, (i + 1) / 32f), radius));
            }
        }
        for (int row = 0; row <= 6; row++)
        {
            float angle = Mathf.Lerp(-arc, arc, row / 6f);
            Strip(Point(angle, reach * .24f), Point(angle, reach));
        }
        _mesh.Clear();
        _mesh.SetVertices(vertices); _mesh.SetTriangles(triangles, 0);
        _mesh.SetUVs(0, uv); _mesh.SetColors(colors); _mesh.RecalculateBounds();
    }

    private static Vector3 Ground(Vector3 p)
    {
        // The ray starts 3 above the point and runs 6 down, so it finds surfaces within 3 units
        // either way. The result is lifted 0.065, and a miss keeps the point at its own height
        // plus the same lift.
        return Physics.Raycast(p + Vector3.up * 3, Vector3.down, out RaycastHit hit, 6,
            VoidCreatureAgent.SolidMask, QueryTriggerInteraction.Ignore) ? hit.point + Vector3.up * .065f : p + Vector3.up * .065f;
    }

    public void Dispose()
    {
        // Destroys the mesh created in the constructor.
        Object.Destroy(_mesh);
    }
}
