/*
 * Immutable value types that describe quest scenery: each piece carries an asset, a position, a
 * size, a yaw and a collision flag, and a footprint is a named polygon in the X/Z plane that tests
 * whether a point lies inside it. The public piece constructor leaves the prepared geometry null,
 * and only the internal copy constructor attaches it.
 */
namespace Beyond.Core;

public readonly struct QuestSceneryPiece
{
    public QuestSceneryPiece(
        QuestSceneryKind kind,
        string asset,
        float x,
        float y,
        float z,
        float width,
        float height,
        float depth,
        float yaw = 0f,
        bool collision = true)
    {
        PreparedGeometry = null;
        Kind = kind;
        Asset = asset;
        X = x;
        Y = y;
        Z = z;
        Width = width;
        Height = height;
        Depth = depth;
        Yaw = yaw;
        Collision = collision;
    }

    public QuestSceneryKind Kind { get; }
    public string Asset { get; }
    public float X { get; }
    public float Y { get; }
    public float Z { get; }
    public float Width { get; }
    public float Height { get; }
    public float Depth { get; }
    public float Yaw { get; }
    public bool Collision { get; }
    internal QuestPreparedGeometry PreparedGeometry { get; }

    /// <summary>
    /// Copies every public value from source and adds the geometry, because the readonly struct
    /// cannot be changed after construction.
    /// </summary>
    internal QuestSceneryPiece(QuestSceneryPiece source, QuestPreparedGeometry geometry)
    {
        Kind = source.Kind;
        Asset = source.Asset;
        X = source.X;
        Y = source.Y;
        Z = source.Z;
        Width = source.Width;
        Height = source.Height;
        Depth = source.Depth;
        Yaw = source.Yaw;
        Collision = source.Collision;
        PreparedGeometry = geometry;
    }
}

public readonly struct QuestLandscapeFootprint
{
    internal QuestLandscapeFootprint(string name, (float X, float Z)[] vertices)
    {
        Name = name;
        Vertices = System.Array.AsReadOnly(vertices);
    }

    public string Name { get; }
    public System.Collections.ObjectModel.ReadOnlyCollection<(float X, float Z)> Vertices { get; }

    public bool Contains(float x, float z)
    {
        // A default footprint has null Vertices, so it contains nothing, and NaN or infinite
        // coordinates also return false.
        if (!Finite(x) || !Finite(z) || Vertices == null)
        {
            return false;
        }

        bool inside = false;
        int point = 0;
        // Starting previous at the last vertex makes the first edge close the polygon. With no
        // vertices, the loop never runs and the result is false.
        int previous = Vertices.Count - 1;
        while (point < Vertices.Count)
        {
            var start = Vertices[previous];
            var end = Vertices[point];
            float edgeX = end.X - start.X;
            float edgeZ = end.Z - start.Z;
            // A point within 0.0001 of an edge's line and inside its padded bounding box counts as
            // inside, so boundary points return true.
            if (System.Math.Abs((x - start.X) * edgeZ - (z - start.Z) * edgeX) < 0.0001f
                && x >= System.Math.Min(start.X, end.X) - 0.0001f
                && x <= System.Math.Max(start.X, end.X) + 0.0001f
                && z >= System.Math.Min(start.Z, end.Z) - 0.0001f
                && z <= System.Math.Max(start.Z, end.Z) + 0.0001f)
            {
                return true;
            }

            // Even-odd rule: count the edges that straddle z and are crossed right of x. The
            // straddle test makes sure start.Z differs from end.Z. For the square (0,0) to (2,2)
            // and the point (1,1), only the edge at x=2 qualifies, so the point is inside.
            if ((start.Z > z) != (end.Z > z)
                && x < (end.X - start.X) * (z - start.Z) / (end.Z - start.Z) + start.X)
            {
                inside = !inside;
            }

            previous = point++;
        }

        return inside;
    }

    private static bool Finite(float value)
    {
        return !float.IsNaN(value) && !float.IsInfinity(value);
    }
}
