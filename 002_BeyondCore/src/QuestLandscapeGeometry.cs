/*
 * Turns authored quest scenery into prepared wall and floor meshes, adding perimeter walls
 * wherever a floor edge is left open. Prepare finds the open floor edges, joins the ones that line
 * up, and splits them into walls that sit either just outside the floor or set back inside a clad
 * wall core. It then wraps every backing solid, authored or added, in a deferred mesh builder. All
 * of these builders share one lazily built GreatWalls instance, which cuts each solid's faces
 * against the others and adds grid-based relief to tall walls. Nothing is meshed until a prepared
 * geometry's delegate is called, and the first such call pays for the whole boundary computation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace Beyond.Core
{
  /// <summary>
  /// Prepares quest landscape backings as exterior spans.
  ///
  /// Internal contacts are removed on every face plane before any upload
  /// material exists. Perimeter backings are raised along exposed floor
  /// edges, recessed behind clad wall cores where they fit, and merged in
  /// pairs into single uploads. Tall wall faces are cut on patch planes and
  /// sculpted with fixed noise on a fixed grid step.
  /// </summary>
  internal static class QuestLandscapeGeometry
  {
    /// <summary>
    /// Shared tolerance for plane distances, box overlap, face clipping and grid snapping, in world
    /// units.
    /// </summary>
    private const float Epsilon = 2E-05f;
    /// <summary>
    /// Forms part of every mesh id built in Prepare, together with the quest number and an index.
    /// </summary>
    private const string SurfaceRevision = "great-walls-1";

    /// <summary>
    /// Pieces that are not backings are returned unchanged and in their original order. Backings
    /// keep their place but get prepared geometry. Added perimeter walls are appended after all
    /// originals, two walls per piece. Any perimeter wall that ends up set back more than the
    /// default 0.3 is also added to recessedGuards when a list is passed in.
    /// </summary>
    internal static List<QuestSceneryPiece> Prepare(int quest, List<QuestSceneryPiece> authored, List<QuestSceneryPiece> cladWallCores = null, List<QuestSceneryPiece> recessedGuards = null)
    {
      // Each original's array index becomes its Solid.Order. Boundary uses that order to decide
      // which of two touching solids keeps a shared face, and the loop below uses it to tell
      // authored solids from added ones.
      QuestSceneryPiece[] originals = authored.ToArray();
      List<Solid> solids = new List<Solid>();
      for (int index = 0; index < originals.Length; ++index)
        if (IsBacking(originals[index]))
          solids.Add(Describe(originals[index], index));
      // Open floor edges go through three stages in order: found, joined into straight runs, then
      // split and placed by RecessedEdges.
      foreach ((Vector2 start, Vector2 end, float setback, float below) in RecessedEdges(quest, MergedEdges(quest, ExposedEdges(originals).ToList()), cladWallCores))
      {
        Vector2 edge = end - start;
        float length = edge.Length();
        if (length >= 0.015f)
        {
          // This normal points away from the floor, because ExposedEdges only yields a segment
          // when the point just past it in this direction lies in no floor.
          Vector2 normal = new Vector2(-edge.Y, edge.X) / length;
          Vector2 centre = (start + end) * 0.5f + normal * setback;
          float top = WallTop(quest, (start + end) * 0.5f);
          // The wall is 1.3 thick, with its depth running along the edge; the yaw angle
          // atan2(edge.X, edge.Y) rotates the depth axis onto the edge. The extra 0.035 adds
          // 0.0175 at each end so neighbouring walls overlap at joints. With the default setback
          // of 0.3 the wall spans from 0.35 inside the floor edge to 0.95 beyond it.
          QuestSceneryPiece backing = new QuestSceneryPiece(QuestSceneryKind.Wall, "perimeter_backing", centre.X, below, centre.Y, 1.3f, top - below, length + 0.035f, MathF.Atan2(edge.X, edge.Y) * 180f / MathF.PI, true);
          // 0.301 rather than 0.3 keeps walls placed at the default setback out of the guard list
          // despite float rounding.
          if (setback > 0.301f)
            recessedGuards?.Add(backing);
          solids.Add(Describe(backing, solids.Count + originals.Length));
        }
      }
      // Built on the first mesh request rather than here. The true argument makes Lazy build it
      // once even if several threads ask at the same time, and every delegate below reads the same
      // instance.
      Lazy<GreatWalls> boundary = new Lazy<GreatWalls>(() => new GreatWalls(solids, cladWallCores), true);
      List<QuestSceneryPiece> prepared = new List<QuestSceneryPiece>();
      // Only authored backings are keyed here. Added walls have Order of originals.Length or more
      // and are handled in pairs further down.
      Dictionary<int, Solid> byOrder = solids.Where(s => s.Order < originals.Length).ToDictionary(s => s.Order);
      for (int ix = 0; ix < originals.Length; ++ix)
      {
        if (!byOrder.TryGetValue(ix, out Solid solid))
          prepared.Add(originals[ix]);
        else
        {
          // The id includes the original index, so each authored backing gets its own id within a
          // quest.
          string id = $"quest-boundary/last-ember-kit-8-rescue-cage/last-ember-landscapes-13-current-objectives/{SurfaceRevision}/{quest}/{ix}";
          // The piece is captured through solid.Piece, so Mesh converts world faces back into this
          // piece's own frame using its position and yaw.
          prepared.Add(new QuestSceneryPiece(originals[ix], new QuestPreparedGeometry(id, () => Mesh(id, solid.Piece, boundary.Value.Faces(solid)))));
        }
      }
      Solid[] added = solids.Where(s => s.Order >= originals.Length).ToArray();
      // Added walls are grouped in pairs, and an odd count leaves a final group of one. A new
      // piece with yaw 0 spans the bounding box of each group, so Mesh only needs to subtract its
      // corner and rotate nothing.
      for (int index = 0; index < added.Length; index += 2)
      {
        Solid[] chunk = added.Skip(index).Take(2).ToArray();
        Vector3 min = chunk.Select(s => s.Min).Aggregate(Vector3.Min);
        Vector3 max = chunk.Select(s => s.Max).Aggregate(Vector3.Max);
        Vector3 centre = (min + max) * 0.5f;
        QuestSceneryPiece piece = new QuestSceneryPiece(QuestSceneryKind.Wall, "perimeter_backing", centre.X, min.Y, centre.Z, max.X - min.X, max.Y - min.Y, max.Z - min.Z, 0.0f, true);
        // index goes up by 2, so these ids run 0, 2, 4 and so on.
        string id = $"quest-perimeter/last-ember-kit-8-rescue-cage/last-ember-landscapes-13-current-objectives/{SurfaceRevision}/{quest}/{index}";
        prepared.Add(new QuestSceneryPiece(piece, new QuestPreparedGeometry(id, () => Mesh(id, piece, chunk.SelectMany(s => boundary.Value.Faces(s)).ToList()))));
      }
      return prepared;
    }

    /// <summary>
    /// Returns segments with a setback (distance from the floor edge to the wall centre along the
    /// outward normal) and a bottom height. Short edges and edges whose wall top is under 2 come
    /// back whole with the defaults 0.3 and -1.2.
    /// </summary>
    private static IEnumerable<(Vector2 Start, Vector2 End, float Setback, float Below)> RecessedEdges(
      int quest,
      List<(Vector2 Start, Vector2 End)> edges,
      List<QuestSceneryPiece> cladWallCores)
    {
      // Caches each core's convex surface, since many segments may test against the same core.
      Dictionary<QuestSceneryPiece, Surface> surfaces = new Dictionary<QuestSceneryPiece, Surface>();
      foreach ((Vector2 Start, Vector2 End) edge in edges)
      {
        Vector2 span = edge.End - edge.Start;
        float length = span.Length();
        float top = WallTop(quest, (edge.Start + edge.End) * 0.5f);
        if (length < 0.015f || top < 2f)
          yield return (edge.Start, edge.End, 0.3f, -1.2f);
        else
        {
          Vector2 normal = new Vector2(-span.Y, span.X) / length;
          // Splits the edge into equal parts no longer than 6. For example, a 13-long edge has
          // count ceil(13/6) = 3, giving three parts of about 4.33 each.
          int count = Math.Max(1, (int)Math.Ceiling(length / 6f));
          for (int i = 0; i < count; ++i)
          {
            Vector2 start = Vector2.Lerp(edge.Start, edge.End, (float)i / count);
            Vector2 end = Vector2.Lerp(edge.Start, edge.End, (float)(i + 1) / count);
            float setback = 0.3f;
            float below = -1.2f;
            if (cladWallCores != null)
            {
              foreach (QuestSceneryPiece core in cladWallCores)
              {
                // Only cores that reach from at or below -0.5 up to at least 0.05 above the wall
                // top can hide the whole wall.
                if (core.Y <= -0.5f && core.Y + core.Height >= top + 0.05f)
                {
                  float near = float.NegativeInfinity;
                  float far = float.PositiveInfinity;
                  bool clear = true;
                  // Casts outward from the segment's start, middle and end. near becomes the
                  // latest point where a ray enters the core and far the earliest point where one
                  // leaves, so [near, far] is the depth band that all three rays have inside the
                  // core.
                  foreach (Vector2 probe in new Vector2[] { start, (start + end) * 0.5f, end })
                  {
                    if (!CoreInterval(core, probe, normal, out float probeNear, out float probeFar))
                    {
                      clear = false;
                      break;
                    }
                    near = Math.Max(near, probeNear);
                    far = Math.Min(far, probeFar);
                  }
                  // The wall centre must sit at least 0.7 past the deepest entry point. Because
                  // the wall's half-thickness is 0.65, that leaves a 0.05 margin. For example,
                  // near 1.0 and far 4.0 give offset 1.7, which passes because 4.0 is at least
                  // 2.4.
                  float offset = Math.Max(0.3f, near + 0.7f);
                  // Rejects a set back deeper than 5.5, and any set back where the wall would
                  // stick out of the core's far side.
                  if (clear && offset <= 5.5f && far >= offset + 0.7f)
                  {
                    if (!surfaces.TryGetValue(core, out Surface surface))
                    {
                      surface = DescribeSurface(core);
                      surfaces.Add(core, surface);
                    }
                    // The recessed wall starts 0.075 above the core's base, but never below the
                    // default -1.2.
                    float bottom = Math.Max(-1.2f, core.Y + 0.075f);
                    Vector2 centre = (start + end) * 0.5f + normal * offset;
                    // Half the segment's length plus 0.0175, the same end overlap that Prepare
                    // adds to the wall's depth.
                    Vector2 half = Vector2.Normalize(end - start) * ((end - start).Length() * 0.5f + 0.0175f);
                    foreach (int side in new int[] { -1, 1 })
                    {
                      foreach (int along in new int[] { -1, 1 })
                      {
                        foreach (float height in new float[] { bottom, top })
                        {
                          Vector2 corner = centre + normal * (side * 0.65f) + half * along;
                          Vector3 point = new Vector3(corner.X, height, corner.Y);
                          // Each of the wall's eight corners must be more than 0.002 behind every
                          // plane of the core, which means strictly inside the convex core. If one
                          // corner touches or crosses a plane, this core is rejected.
                          if (surface.Planes.Any(p => Vector3.Dot(p.Normal, point) > p.Distance - 0.002f))
                            clear = false;
                        }
                      }
                    }
                    if (clear)
                    {
                      setback = offset;
                      below = bottom;
                      // The first core that fits wins, and later cores are not tried for this
                      // segment.
                      break;
                    }
                  }
                }
              }
            }
            yield return (start, end, setback, below);
          }
        }
      }
    }

    /// <summary>
    /// Ray and box slab test in the core's own frame. The rotation here undoes the yaw mapping used
    /// in Corners, and each half extent is shrunk by 0.05. near may be negative when the point
    /// already lies inside the core.
    /// </summary>
    private static bool CoreInterval(
      QuestSceneryPiece core,
      Vector2 point,
      Vector2 direction,
      out float near,
      out float far)
    {
      float angle = core.Yaw * MathF.PI / 180f;
      float cos = MathF.Cos(angle);
      float sin = MathF.Sin(angle);
      Vector2 offset = point - new Vector2(core.X, core.Z);
      Vector2 local = new Vector2(cos * offset.X - sin * offset.Y, sin * offset.X + cos * offset.Y);
      Vector2 heading = new Vector2(cos * direction.X - sin * direction.Y, sin * direction.X + cos * direction.Y);
      near = float.NegativeInfinity;
      far = float.PositiveInfinity;
      for (int axis = 0; axis < 2; ++axis)
      {
        float position = axis == 0 ? local.X : local.Y;
        float step = axis == 0 ? heading.X : heading.Y;
        float extent = (axis == 0 ? core.Width : core.Depth) * 0.5f - 0.05f;
        // A ray parallel to this axis either lies within the slab the whole way or misses the box.
        if (Math.Abs(step) < 1E-06f)
        {
          if (Math.Abs(position) > extent)
            return false;
        }
        else
        {
          float entry = (-extent - position) / step;
          float exit = (extent - position) / step;
          near = Math.Max(near, Math.Min(entry, exit));
          far = Math.Min(far, Math.Max(entry, exit));
          if (near > far)
            return false;
        }
      }
      // Passes only if the ray leaves the box ahead of the probe point, so a box lying wholly
      // behind the probe is rejected.
      return far > 0f;
    }

    /// <summary>
    /// Removes the parts of a solid's faces that lie inside each overlapping solid, one solid at a
    /// time. What is left after all overlaps is the solid's outer shell. Solids are checked only
    /// when their bounding boxes overlap.
    /// </summary>
    private static List<Vertex[]> Boundary(Solid solid, List<Solid> solids)
    {
      List<Vertex[]> faces = solid.Faces;
      foreach (Solid other in solids)
      {
        if (solid != other && Overlaps(solid.Min, solid.Max, other.Min, other.Max))
        {
          List<Vertex[]> remaining = new List<Vertex[]>();
          foreach (Vertex[] face in faces)
          {
            // A face that lies flat on one of the other solid's planes and points the same way is
            // kept only by the lower-order solid. The higher-order solid clips it away, so a
            // shared face appears once. Every other face is clipped against the other solid.
            if (solid.Order >= other.Order || !other.Planes.Any(p => Vector3.Dot(p.Normal, face[0].N) > 0.99999f && face.All(v => Math.Abs(Vector3.Dot(p.Normal, v.P) - p.Distance) < Epsilon)))
              Subtract(face, other, remaining);
            else
              remaining.Add(face);
          }
          faces = remaining;
          // Once nothing remains, the other solids cannot change the result, so the loop stops
          // early.
          if (faces.Count != 0)
          {
            if (faces.Count > 24000)
              throw new InvalidOperationException("Quest boundary exceeds its finite polygon preparation budget.");
          }
          else
            break;
        }
      }
      return faces;
    }

    private static bool IsBacking(QuestSceneryPiece p)
    {
      // Only pieces with no native prefab count. Of those, all bedrock qualifies, plus walls whose
      // asset is one of the four block-like assets.
      return QuestNativeAssets.PrefabFor(p) == null && (p.Kind == QuestSceneryKind.Bedrock || p.Kind == QuestSceneryKind.Wall && (p.Asset == "wall" || p.Asset == "roof" || p.Asset == "block" || p.Asset == "quarry_escarpment"));
    }

    /// <summary>
    /// Height of the wall top at a point on the floor plan, where p.Y is the world Z. For example,
    /// under the default branch p.Y = 100 lies in the 80 to 156 band and gives 32.2. ExposedEdges
    /// cuts edges at exactly these boundaries (X 18, and Y 28, 80, 99 and 156), so each segment has
    /// one top height.
    /// </summary>
    private static float WallTop(int quest, Vector2 p)
    {
      switch (quest)
      {
        case 1:
          return p.X > 18f && p.Y > 99f ? 20.5f : 1.15f;
        case 2:
          return 23.2f;
        default:
          return p.Y >= 28f && p.Y <= 80f ? 1.15f : (p.Y < 28f ? 24.2f : (p.Y < 156f ? 32.2f : 25.2f));
      }
    }

    /// <summary>
    /// Joins chains of edges in place. An edge whose end is within 0.002 of another's start, that
    /// points the same way and has the same wall top, absorbs the other. After each join the scan
    /// starts over, and it stops when a full pass finds nothing to join.
    /// </summary>
    private static List<(Vector2 Start, Vector2 End)> MergedEdges(
      int quest,
      List<(Vector2 Start, Vector2 End)> edges)
    {
      bool merged;
      do
      {
        merged = false;
        for (int first = 0; first < edges.Count && !merged; ++first)
        {
          for (int second = 0; second < edges.Count; ++second)
          {
            if (first != second && Vector2.DistanceSquared(edges[first].End, edges[second].Start) <= 4E-06f)
            {
              (Vector2 Start, Vector2 End) head = edges[first];
              (Vector2 Start, Vector2 End) tail = edges[second];
              Vector2 headSpan = head.End - head.Start;
              Vector2 tailSpan = tail.End - tail.Start;
              // Both edges must point the same way (the cosine of the angle between them is at
              // least 0.999999), so edges that run back on each other or turn a corner stay apart.
              // The same-top check keeps the band cuts made in ExposedEdges.
              if (Vector2.Dot(headSpan, tailSpan) >= headSpan.Length() * tailSpan.Length() * 0.999999f && WallTop(quest, (head.Start + head.End) * 0.5f) == WallTop(quest, (tail.Start + tail.End) * 0.5f))
              {
                edges[first] = (head.Start, tail.End);
                edges.RemoveAt(second);
                merged = true;
                break;
              }
            }
          }
        }
      }
      while (merged);
      return edges;
    }

    /// <summary>
    /// Treats every bedrock piece as a rotated rectangle and returns the parts of its sides that
    /// have no floor just outside them. Each side is first cut wherever another floor's side
    /// crosses it or lies along it, and at the wall-top band lines, so each part is either wholly
    /// open or wholly covered.
    /// </summary>
    internal static IEnumerable<(Vector2 Start, Vector2 End)> ExposedEdges(
      QuestSceneryPiece[] pieces)
    {
      Vector2[][] floors = pieces.Where(p => p.Kind == QuestSceneryKind.Bedrock).Select(Corners).ToArray();
      HashSet<string> emitted = new HashSet<string>(StringComparer.Ordinal);
      foreach (Vector2[] floor in floors)
      {
        for (int edge = 0; edge < 4; ++edge)
        {
          Vector2 origin = floor[edge];
          Vector2 target = floor[(edge + 1) % 4];
          Vector2 span = target - origin;
          float length = span.Length();
          // Parameters run from 0 at origin to 1 at target. The endpoints are always included, and
          // the cuts found below fall strictly between them.
          List<float> cuts = new List<float>() {
            0.0f,
            1f
          };
          foreach (Vector2[] other in floors)
          {
            for (int index = 0; index < 4; ++index)
            {
              Vector2 corner = other[index];
              Vector2 side = other[(index + 1) % 4] - corner;
              float denominator = Cross(span, side);
              if (Math.Abs(denominator) > 1E-06f)
              {
                // Intersection of two segments using cross products. along is the position on this
                // side and across is the position on the other floor's side; a cut counts only
                // where it falls inside both.
                float along = Cross(corner - origin, side) / denominator;
                float across = Cross(corner - origin, span) / denominator;
                if (along > 0f && along < 1f && across >= 0f && across <= 1f)
                  cuts.Add(along);
              }
              else if (Math.Abs(Cross(corner - origin, span)) < 0.0001f)
              {
                // For a collinear side, its endpoints that land inside this side become cuts.
                foreach (Vector2 end in new Vector2[] { corner, corner + side })
                {
                  float t = Vector2.Dot(end - origin, span) / span.LengthSquared();
                  if (t > 0f && t < 1f)
                    cuts.Add(t);
                }
              }
            }
          }
          // These lines match the Y thresholds in WallTop, and the X line of 18 below matches its
          // quest 1 test.
          foreach (float line in new float[] { 28f, 80f, 99f, 156f })
          {
            if (Math.Abs(span.Y) > 1E-05f)
            {
              float t = (line - origin.Y) / span.Y;
              if (t > 0f && t < 1f)
                cuts.Add(t);
            }
          }
          if (Math.Abs(span.X) > 1E-05f)
          {
            float t = (18f - origin.X) / span.X;
            if (t > 0f && t < 1f)
              cuts.Add(t);
          }
          cuts.Sort();
          Vector2 outward = new Vector2(-span.Y, span.X) / length;
          for (int index = 1; index < cuts.Count; ++index)
          {
            if ((cuts[index] - cuts[index - 1]) * length >= 0.015f)
            {
              Vector2 start = origin + span * cuts[index - 1];
              Vector2 finish = origin + span * cuts[index];
              Vector2 mid = (start + finish) * 0.5f;
              // The segment counts as open when the point 0.003 past its middle, on the outward
              // side, lies in no floor. Sides shared with a neighbouring floor are dropped this
              // way.
              if (!floors.Any(p => Inside(mid + outward * 0.003f, p)))
              {
                // Endpoints rounded to 0.001 make up the key, so the same segment produced again
                // from another floor is returned once.
                string key = $"{PointKey(start)}/{PointKey(finish)}";
                if (emitted.Add(key))
                  yield return (start, finish);
              }
            }
          }
        }
      }
    }

    /// <summary>
    /// Rounds to thousandths of a unit for use as a stable text key.
    /// </summary>
    private static string PointKey(Vector2 p)
    {
      return $"{MathF.Round(p.X * 1000f)},{MathF.Round(p.Y * 1000f)}";
    }

    private static float Cross(Vector2 a, Vector2 b) => a.X * b.Y - a.Y * b.X;

    /// <summary>
    /// World footprint corners in the order (-w,-d), (-w,+d), (+w,+d), (+w,-d), rotated by yaw and
    /// placed at (X, Z). Inside and ExposedEdges depend on this order.
    /// </summary>
    private static Vector2[] Corners(QuestSceneryPiece p)
    {
      float angle = p.Yaw * MathF.PI / 180f;
      float cos = MathF.Cos(angle);
      float sin = MathF.Sin(angle);
      return new Vector2[4]
      {
        new Vector2(-p.Width / 2f, -p.Depth / 2f),
        new Vector2(-p.Width / 2f, p.Depth / 2f),
        new Vector2(p.Width / 2f, p.Depth / 2f),
        new Vector2(p.Width / 2f, -p.Depth / 2f)
      }.Select(v => new Vector2(p.X + cos * v.X + sin * v.Y, p.Z - sin * v.X + cos * v.Y)).ToArray();
    }

    /// <summary>
    /// Axis-aligned bounds of a rotated box. For example, width 4 and depth 2 at yaw 90 give halfX
    /// 1 and halfZ 2. A bedrock piece's Y is its top, so its box runs downward by Height; a wall's
    /// Y is its base. The convex surface is built only when first needed.
    /// </summary>
    private static Solid Describe(QuestSceneryPiece piece, int order)
    {
      float angle = piece.Yaw * MathF.PI / 180f;
      float cos = MathF.Abs(MathF.Cos(angle));
      float sin = MathF.Abs(MathF.Sin(angle));
      float halfX = (cos * piece.Width + sin * piece.Depth) / 2f;
      float halfZ = (sin * piece.Width + cos * piece.Depth) / 2f;
      float bottom = piece.Y - (piece.Kind == QuestSceneryKind.Bedrock ? piece.Height : 0.0f);
      return new Solid()
      {
        Piece = piece,
        Order = order,
        Min = new Vector3(piece.X - halfX, bottom, piece.Z - halfZ),
        Max = new Vector3(piece.X + halfX, bottom + piece.Height, piece.Z + halfZ),
        Geometry = new Lazy<Surface>(() => DescribeSurface(piece), true)
      };
    }

    private static Surface DescribeSurface(QuestSceneryPiece piece)
    {
      if (piece.Asset == "quarry_escarpment")
        return Escarpment(piece);
      Surface result = new Surface();
      // Uses the shared scenery mesh for this piece and moves every vertex and normal into world
      // space with the piece's yaw and base height.
      RiftStoneMesh mesh = QuestSceneryMesh.Build(piece);
      float angle = piece.Yaw * MathF.PI / 180f;
      float cos = MathF.Cos(angle);
      float sin = MathF.Sin(angle);
      float y = piece.Y - (piece.Kind == QuestSceneryKind.Bedrock ? piece.Height : 0.0f);
      Vertex World(int index)
      {
        (float, float, float) vertex = mesh.Vertices[index];
        (float, float, float) normal = mesh.Normals[index];
        (float, float) texture = mesh.UV[index];
        Vector3 position = new Vector3(piece.X + cos * vertex.Item1 + sin * vertex.Item3, y + vertex.Item2, piece.Z - sin * vertex.Item1 + cos * vertex.Item3);
        Vector3 direction = new Vector3(cos * normal.Item1 + sin * normal.Item3, normal.Item2, -sin * normal.Item1 + cos * normal.Item3);
        Vector2 uv;
        // Added perimeter walls take UVs projected from world space onto the axis plane their
        // normal faces most, at 3.5 units per tile, so neighbouring walls line up. Other assets
        // keep the UVs from their own mesh.
        if (piece.Asset == "perimeter_backing")
        {
          if (Math.Abs(direction.Y) > 0.6f)
            uv = new Vector2(position.X, position.Z) / 3.5f;
          else
            uv = Math.Abs(direction.X) > 0.6f ? new Vector2(position.Z, position.Y) / 3.5f : new Vector2(position.X, position.Y) / 3.5f;
        }
        else
          uv = new Vector2(texture.Item1, texture.Item2);
        return new Vertex(position, direction, uv);
      }
      for (int index = 0; index < mesh.Triangles.Length; index += 3)
      {
        Vertex[] face = new Vertex[3]
        {
          World(mesh.Triangles[index]),
          World(mesh.Triangles[index + 1]),
          World(mesh.Triangles[index + 2])
        };
        result.Faces.Add(face);
        // Each triangle adds its plane (normal, distance) unless a plane with nearly the same
        // normal and distance is already listed. The result is the set of face planes that
        // Subtract and RecessedEdges treat as a convex solid.
        float distance = Vector3.Dot(face[0].N, face[0].P);
        if (!result.Planes.Any(p => Vector3.Dot(p.Normal, face[0].N) > 0.999999f && Math.Abs(p.Distance - distance) < Epsilon))
          result.Planes.Add((face[0].N, distance));
      }
      // The plane list only describes the solid if the shape is convex, so if any vertex lies more
      // than 0.001 in front of any face plane, the piece is refused.
      if (result.Planes.Any(Inward))
        throw new InvalidOperationException($"Nonconvex quest backing: {piece.Asset} at {piece.X},{piece.Z}");
      return result;

      bool Inward((Vector3 Normal, float Distance) plane)
      {
        return result.Faces.Any(face => face.Any(v => Vector3.Dot(plane.Normal, v.P) - plane.Distance > 0.001f));
      }
    }

    /// <summary>
    /// Box overlap test that also counts boxes touching within Epsilon.
    /// </summary>
    private static bool Overlaps(Vector3 a, Vector3 b, Vector3 c, Vector3 d)
    {
      return a.X <= d.X + Epsilon && b.X >= c.X - Epsilon && a.Y <= d.Y + Epsilon && b.Y >= c.Y - Epsilon && a.Z <= d.Z + Epsilon && b.Z >= c.Z - Epsilon;
    }

    /// <summary>
    /// Clips a convex polygon by each plane of a convex cutter in turn. The part in front of a
    /// plane is outside the cutter and goes to output, while the part behind it goes on to the next
    /// plane. Whatever is left after the last plane lies inside the cutter and is dropped.
    /// </summary>
    private static void Subtract(Vertex[] face, Solid cutter, List<Vertex[]> output)
    {
      Vertex[] subject = face;
      foreach ((Vector3 Normal, float Distance) plane in cutter.Planes)
      {
        if (subject.Length < 3)
          return;
        float[] all = subject.Select(v => Vector3.Dot(plane.Normal, v.P) - plane.Distance).ToArray();
        // A polygon lying on the plane within Epsilon is not split by it and goes on to the next
        // plane.
        if (all.Any(d => d > Epsilon))
        {
          // A polygon wholly in front of any one plane lies wholly outside the cutter, so it is
          // kept whole.
          if (!all.Any(d => d < -Epsilon))
          {
            output.Add(subject);
            return;
          }
          List<Vertex> outside = new List<Vertex>();
          List<Vertex> inside = new List<Vertex>();
          for (int index = 0; index < subject.Length; ++index)
          {
            int next = (index + 1) % subject.Length;
            Vertex current = subject[index];
            float here = all[index];
            float there = all[next];
            if (here >= 0f)
              outside.Add(current);
            if (here <= 0f)
              inside.Add(current);
            if (here > 0f && there < 0f || here < 0f && there > 0f)
            {
              // here / (here - there) is where the signed distance crosses zero. For example,
              // distances 0.3 and -0.1 give t 0.75. The face normal is kept because both pieces
              // stay in the same plane.
              Vertex cut = Vertex.Lerp(current, subject[next], here / (here - there));
              outside.Add(cut);
              inside.Add(cut);
            }
          }
          if (outside.Count >= 3)
            output.Add(outside.ToArray());
          subject = inside.ToArray();
        }
      }
    }

    /// <summary>
    /// Converts world-space faces into this piece's local frame, the inverse of the transform in
    /// DescribeSurface. Each polygon becomes a fan of triangles from its first vertex, and every
    /// triangle gets its own three vertices.
    /// </summary>
    private static RiftStoneMesh Mesh(
      string id,
      QuestSceneryPiece piece,
      List<Vertex[]> faces)
    {
      List<(float, float, float)> vertices = new List<(float, float, float)>();
      List<(float, float, float)> normals = new List<(float, float, float)>();
      List<(float, float)> uvs = new List<(float, float)>();
      List<int> triangles = new List<int>();
      float angle = piece.Yaw * MathF.PI / 180f;
      float cos = MathF.Cos(angle);
      float sin = MathF.Sin(angle);
      float bottom = piece.Y - (piece.Kind == QuestSceneryKind.Bedrock ? piece.Height : 0.0f);
      foreach (Vertex[] faceVertices in faces)
      {
        for (int index = 1; index < faceVertices.Length - 1; ++index)
        {
          // Skips sliver triangles whose doubled area squared is under 1e-10.
          if (Vector3.Cross(faceVertices[index].P - faceVertices[0].P, faceVertices[index + 1].P - faceVertices[0].P).LengthSquared() >= 1E-10f)
          {
            foreach (Vertex vertex in new Vertex[3]
            {
              faceVertices[0],
              faceVertices[index],
              faceVertices[index + 1]
            })
            {
              Vector3 local = vertex.P - new Vector3(piece.X, bottom, piece.Z);
              Vector3 n = vertex.N;
              triangles.Add(vertices.Count);
              vertices.Add((cos * local.X - sin * local.Z, local.Y, sin * local.X + cos * local.Z));
              normals.Add((cos * n.X - sin * n.Z, n.Y, sin * n.X + cos * n.Z));
              uvs.Add((vertex.UV.X, vertex.UV.Y));
            }
          }
        }
      }
      // A solid fully covered by others yields no faces. Adding one vertex with no triangles means
      // the mesh never has an empty vertex array.
      if (vertices.Count == 0)
      {
        vertices.Add((0.0f, 0.0f, 0.0f));
        normals.Add((0.0f, 1f, 0.0f));
        uvs.Add((0.0f, 0.0f));
      }
      // Each prepared geometry becomes one upload, so more than 60000 vertices is refused instead
      // of split.
      if (vertices.Count > 60000)
        throw new InvalidOperationException($"Quest boundary exceeds its finite single-upload vertex budget: {id} / {vertices.Count}.");
      return new RiftStoneMesh(id, piece.Kind == QuestSceneryKind.Bedrock ? RiftStoneKind.Slab : RiftStoneKind.Ledge, vertices.ToArray(), triangles.ToArray(), uvs.ToArray(), normals.ToArray(), 0.0f, 0.0f);
    }

    /// <summary>
    /// Builds a convex ridge from eight fixed unit-box corners scaled to the piece. Every set of
    /// three corners defines a candidate plane, and only planes with all eight corners on one side
    /// are kept. Each kept plane becomes a face made of the corners lying on it.
    /// </summary>
    private static Surface Escarpment(QuestSceneryPiece piece)
    {
      Vector3[] localCorners = new Vector3[8]
      {
        new Vector3(-0.5f, 0.0f, -0.5f),
        new Vector3(0.5f, 0.45f, -0.43f),
        new Vector3(0.5f, 0.45f, 0.48f),
        new Vector3(-0.5f, 0.0f, 0.5f),
        new Vector3(0.24f, 0.9f, -0.3f),
        new Vector3(0.48f, 1f, -0.16f),
        new Vector3(0.48f, 0.9f, 0.34f),
        new Vector3(0.06f, 0.725f, 0.41f)
      };
      float angle = piece.Yaw * MathF.PI / 180f;
      float cos = MathF.Cos(angle);
      float sin = MathF.Sin(angle);
      Vector3[] corners = localCorners.Select(p => new Vector3(piece.X + cos * p.X * piece.Width + sin * p.Z * piece.Depth, piece.Y + p.Y * piece.Height, piece.Z - sin * p.X * piece.Width + cos * p.Z * piece.Depth)).ToArray();
      Surface result = new Surface();
      for (int first = 0; first < corners.Length; ++first)
      {
        for (int second = first + 1; second < corners.Length; ++second)
        {
          for (int third = second + 1; third < corners.Length; ++third)
          {
            Vector3 cross = Vector3.Cross(corners[second] - corners[first], corners[third] - corners[first]);
            if (cross.LengthSquared() >= 1E-06f)
            {
              Vector3 n = Vector3.Normalize(cross);
              float d = Vector3.Dot(n, corners[first]);
              bool above = false;
              bool beneath = false;
              foreach (Vector3 corner in corners)
              {
                float offset = Vector3.Dot(n, corner) - d;
                above |= offset > 0.0001f;
                beneath |= offset < -0.0001f;
              }
              // The candidate is kept only if no corners lie on both sides of it. A plane is never
              // dropped just because all corners lie above it; instead its normal is flipped to
              // point outward.
              if (!(above & beneath))
              {
                if (above)
                {
                  n = -n;
                  d = -d;
                }
                if (!result.Planes.Any(p => Vector3.Dot(p.Normal, n) > 0.999999f && Math.Abs(p.Distance - d) < 0.0001f))
                {
                  result.Planes.Add((n, d));
                  Vector3[] onPlane = corners.Where(p => Math.Abs(Vector3.Dot(n, p) - d) < 0.0001f).ToArray();
                  Vector3 centre = onPlane.Aggregate(Vector3.Zero, (total, p) => total + p) / onPlane.Length;
                  // u and v span the face plane. Since u × v = n, sorting corners by angle around
                  // their centre gives counterclockwise order seen from outside. UVs use the same
                  // plane coordinates at 3.5 units per tile.
                  Vector3 u = Vector3.Normalize(Vector3.Cross(Math.Abs(n.Y) > 0.95f ? Vector3.UnitX : Vector3.UnitY, n));
                  Vector3 v = Vector3.Cross(n, u);
                  result.Faces.Add(onPlane.OrderBy(p => MathF.Atan2(Vector3.Dot(p - centre, v), Vector3.Dot(p - centre, u))).Select(p => new Vertex(p, n, new Vector2(Vector3.Dot(u, p), Vector3.Dot(v, p)) / 3.5f)).ToArray());
                }
              }
            }
          }
        }
      }
      // A closed convex solid needs at least four face planes.
      return result.Planes.Count >= 4 ? result : throw new InvalidOperationException("The quarry ridge is not a closed convex solid.");
    }

    /// <summary>
    /// A point counts as inside when it is not to the left of any of the four sides, measured with
    /// the cross product. Points within 1e-5 of a side count as inside. The test expects corners in
    /// the order Corners returns.
    /// </summary>
    internal static bool Inside(Vector2 p, Vector2[] polygon)
    {
      for (int index = 0; index < 4; ++index)
      {
        Vector2 corner = polygon[index];
        if (Cross(polygon[(index + 1) % 4] - corner, p - corner) > 1E-05f)
          return false;
      }
      return true;
    }

    /// <summary>
    /// One backing in the boundary calculation. Min and Max come straight from the piece, while
    /// Faces and Planes are built only when first read.
    /// </summary>
    private sealed class Solid
    {
      internal QuestSceneryPiece Piece;
      internal Lazy<Surface> Geometry;
      internal Vector3 Min;
      internal Vector3 Max;
      /// <summary>
      /// Index used for face precedence in Boundary. Values below the authored count mean an
      /// authored piece.
      /// </summary>
      internal int Order;

      internal List<QuestLandscapeGeometry.Vertex[]> Faces => this.Geometry.Value.Faces;

      internal List<(Vector3 Normal, float Distance)> Planes => this.Geometry.Value.Planes;
    }

    /// <summary>
    /// A convex solid as a triangle or polygon list plus its deduplicated face planes, each given
    /// as outward normal and distance.
    /// </summary>
    private sealed class Surface
    {
      internal readonly List<QuestLandscapeGeometry.Vertex[]> Faces = new List<QuestLandscapeGeometry.Vertex[]>();
      internal readonly List<(Vector3 Normal, float Distance)> Planes = new List<(Vector3, float)>();
    }

    private readonly struct Vertex
    {
      internal readonly Vector3 P;
      internal readonly Vector3 N;
      internal readonly Vector2 UV;

      internal Vertex(Vector3 p, Vector3 n, Vector2 uv)
      {
        this.P = p;
        this.N = n;
        this.UV = uv;
      }

      /// <summary>
      /// Uses a's normal, which is only correct because both vertices lie on the same planar face.
      /// </summary>
      internal static QuestLandscapeGeometry.Vertex Lerp(
        QuestLandscapeGeometry.Vertex a,
        QuestLandscapeGeometry.Vertex b,
        float t)
      {
        return new QuestLandscapeGeometry.Vertex(Vector3.Lerp(a.P, b.P, t), a.N, Vector2.Lerp(a.UV, b.UV, t));
      }
    }

    /// <summary>
    /// Holds the cut faces for all solids and adds relief to tall walls. The constructor cuts every
    /// solid against every other, groups faces by plane, and works out, for each vertical face
    /// plane, where it meets other surfaces and which surfaces it faces. Faces then splits eligible
    /// faces into grid cells and moves each vertex outward by a cached height.
    /// </summary>
    private sealed class GreatWalls
    {
      private readonly Dictionary<Solid, List<Vertex[]>> _faces = new Dictionary<Solid, List<Vertex[]>>();
      private readonly List<Patch> _patches = new List<Patch>();
      /// <summary>
      /// Bounding boxes of the clad wall cores. Solids inside one of these boxes stay flat, and
      /// relief fades to flat near them.
      /// </summary>
      private readonly List<(Vector3 Minimum, Vector3 Maximum)> _cladding = new List<(Vector3, Vector3)>();

      internal GreatWalls(
        List<Solid> solids,
        List<QuestSceneryPiece> clad)
      {
        // This runs the expensive cut of every solid against all solids. It happens once, the
        // first time any prepared mesh asks for its faces.
        foreach (Solid solid in solids)
          this._faces.Add(solid, Boundary(solid, solids));
        if (clad != null)
        {
          foreach (QuestSceneryPiece piece in clad)
          {
            Solid solid = Describe(piece, 0);
            this._cladding.Add((solid.Min, solid.Max));
          }
        }
        // One Face per plane, using the normal rounded to 1e-5 and the distance rounded to 1e-4 as
        // the key. Its box grows to cover every piece of every face on that plane, so other checks
        // can treat the plane as a single surface.
        Dictionary<(int, int, int, int), Face> merged = new Dictionary<(int, int, int, int), Face>();
        foreach (Face face in this._faces.Values.SelectMany(v => v).Select(v => new Face(v)))
        {
          (int, int, int, int) key = ((int)MathF.Round(face.N.X * 100000f), (int)MathF.Round(face.N.Y * 100000f), (int)MathF.Round(face.N.Z * 100000f), (int)MathF.Round(face.D * 10000f));
          if (merged.TryGetValue(key, out Face existing))
          {
            existing.Min = Vector3.Min(existing.Min, face.Min);
            existing.Max = Vector3.Max(existing.Max, face.Max);
          }
          else
            merged.Add(key, face);
        }
        Face[] facing = merged.Values.ToArray();
        foreach (KeyValuePair<Solid, List<Vertex[]>> entry in this._faces)
        {
          if (Eligible(entry.Key) && !this.Fixed(entry.Key))
          {
            foreach (Vertex[] vertices in entry.Value)
            {
              Face face = new Face(vertices);
              // Only faces that are not close to horizontal get patches and contacts.
              if (MathF.Abs(face.N.Y) <= 0.95f)
              {
                Patch patch = this.Find(face.Vertices);
                // A patch shared with any added perimeter wall has its relief capped at 0.22.
                if (entry.Key.Piece.Asset == "perimeter_backing")
                  patch.Maximum = 0.22f;
                for (int index = 0; index < face.Vertices.Length; ++index)
                {
                  Vector3 start = face.Vertices[index].P;
                  Vector3 end = face.Vertices[(index + 1) % face.Vertices.Length].P;
                  if (Vector3.DistanceSquared(start, end) >= 1E-06f)
                  {
                    Vector3 min = Vector3.Min(start, end);
                    Vector3 max = Vector3.Max(start, end);
                    // An edge is a contact when both ends lie within 0.00015 of a differently
                    // oriented plane and the edge's box overlaps that plane's box. Relief is
                    // flattened along these lines so walls meet floors and neighbours without
                    // gaps.
                    if (facing.Any(other => MathF.Abs(Vector3.Dot(other.N, face.N)) < 0.9999f && Overlaps(min, max, other.Min, other.Max) && MathF.Abs(Vector3.Dot(other.N, start) - other.D) < 0.00015f && MathF.Abs(Vector3.Dot(other.N, end) - other.D) < 0.00015f))
                      patch.Contacts.Add((patch.Project(start), patch.Project(end)));
                  }
                }
              }
            }
          }
        }
        // A patch only looks at surfaces whose normals point back toward it (dot below -0.25), and
        // later uses them to keep relief from reaching across a gap.
        foreach (Patch patch in this._patches)
          patch.Facing = facing.Where(face => Vector3.Dot(face.N, patch.N) < -0.25f).ToArray();
      }

      /// <summary>
      /// Coplanar faces share one patch, so relief lines up across them.
      /// </summary>
      private Patch Find(Vertex[] face)
      {
        Vector3 n = face[0].N;
        float distance = Vector3.Dot(n, face[0].P);
        Patch patch = this._patches.FirstOrDefault(p => Vector3.Dot(p.N, n) > 0.999999f && MathF.Abs(p.D - distance) < 0.00015f);
        if (patch != null)
          return patch;
        Patch created = new Patch(n, distance);
        this._patches.Add(created);
        return created;
      }

      /// <summary>
      /// Height of one grid point, cached per patch. Locking Heights lets callers on several
      /// threads share the cache; each lock covers only the dictionary access.
      /// </summary>
      private float Height(Patch patch, int u, int v)
      {
        float height;
        lock (patch.Heights)
        {
          if (patch.Heights.TryGetValue((u, v), out height))
            return height;
        }
        Vector2 point = new Vector2(u * patch.Step, v * patch.Step);
        Vector3 world = patch.U * point.X + patch.V * point.Y + patch.N * patch.D;
        // The point is flat within Band of any cladding box or of any contact segment.
        bool flat = this._cladding.Any(c => world.X >= c.Minimum.X - patch.Band && world.X <= c.Maximum.X + patch.Band && world.Y >= c.Minimum.Y - patch.Band && world.Y <= c.Maximum.Y + patch.Band && world.Z >= c.Minimum.Z - patch.Band && world.Z <= c.Maximum.Z + patch.Band);
        foreach ((Vector2 Start, Vector2 End) contact in patch.Contacts)
        {
          Vector2 b = contact.End - contact.Start;
          float t = Math.Clamp(Vector2.Dot(point - contact.Start, b) / b.LengthSquared(), 0.0f, 1f);
          if (Vector2.DistanceSquared(point, contact.Start + b * t) <= patch.Band * patch.Band)
          {
            flat = true;
            break;
          }
        }
        float broad = MathF.Sin(point.X * 0.19f + MathF.Sin(point.Y * 0.17f) * 1.8f + patch.D * 0.13f);
        float ripple = MathF.Sin(point.Y * 0.31f + point.X * 0.12f + MathF.Sin(point.X * 0.29f));
        float detail = MathF.Sin(point.X * 0.61f - point.Y * 0.43f + patch.D * 0.07f);
        // Three sines add up to a value between -0.1 and 1.8, then clamped to between 0.04 and the
        // patch maximum. For example, all sines at 0 give 0.85. Flat points are 0.
        height = flat ? 0.0f : Math.Min(patch.Maximum, Math.Max(0.04f, 0.85f + 0.55f * broad + 0.28f * ripple + 0.12f * detail));
        if (height > 0f)
        {
          foreach (Face facing in patch.Facing)
          {
            float cosine = Vector3.Dot(facing.N, patch.N);
            // Distance along the patch normal from this point to the facing plane. The dot below
            // -0.25 keeps cosine away from zero.
            float gap = (facing.D - Vector3.Dot(facing.N, world)) / cosine;
            if (gap > Epsilon && gap <= height * 2.4f + 0.1f)
            {
              Vector3 hit = world + patch.N * gap;
              if (hit.X >= facing.Min.X - patch.Band && hit.X <= facing.Max.X + patch.Band && hit.Y >= facing.Min.Y - patch.Band && hit.Y <= facing.Max.Y + patch.Band && hit.Z >= facing.Min.Z - patch.Band && hit.Z <= facing.Max.Z + patch.Band)
                height = Math.Min(height, Math.Max(0.0f, gap * 0.4f - 0.02f));
            }
          }
        }
        lock (patch.Heights)
          patch.Heights[(u, v)] = height;
        return height;
      }

      /// <summary>
      /// Interpolates across a grid cell split along its fu = fv diagonal, the same diagonal Faces
      /// cuts cells on, so each output triangle is flat across its cell. For example, fu 0.6 and fv
      /// 0.2 give weights 0.4, 0.4 and 0.2.
      /// </summary>
      private (float Height, Vector2 UV) Sample(Patch patch, Vector2 point)
      {
        int u = (int)MathF.Floor(point.X / patch.Step);
        int v = (int)MathF.Floor(point.Y / patch.Step);
        float fu = point.X / patch.Step - u;
        float fv = point.Y / patch.Step - v;
        (float Height, Vector2 UV) origin = this.GridPoint(patch, u, v);
        (float Height, Vector2 UV) opposite = this.GridPoint(patch, u + 1, v + 1);
        if (fu >= fv)
        {
          (float Height, Vector2 UV) side = this.GridPoint(patch, u + 1, v);
          return (origin.Height * (1f - fu) + side.Height * (fu - fv) + opposite.Height * fv, origin.UV * (1f - fu) + side.UV * (fu - fv) + opposite.UV * fv);
        }
        (float Height, Vector2 UV) other = this.GridPoint(patch, u, v + 1);
        return (origin.Height * (1f - fv) + other.Height * (fv - fu) + opposite.Height * fu, origin.UV * (1f - fv) + other.UV * (fv - fu) + opposite.UV * fu);
      }

      private (float Height, Vector2 UV) GridPoint(Patch patch, int u, int v)
      {
        float x = u * patch.Step;
        float y = v * patch.Step;
        // UVs repeat every 3.5 units in patch coordinates, with a small sine warp to break up the
        // tiling.
        return (this.Height(patch, u, v), new Vector2(x / 3.5f + 0.22f * MathF.Sin(x * 0.11f + y * 0.07f), y / 3.5f + 0.18f * MathF.Sin(y * 0.13f - x * 0.09f)));
      }

      /// <summary>
      /// Replaces a vertex with its displaced position on the patch. The normal comes from central
      /// differences of the height 0.03 either side along U and V.
      /// </summary>
      private Vertex Sculpt(Patch patch, Vertex vertex)
      {
        Vector2 point = patch.Project(vertex.P);
        // Snapping points that lie within Epsilon of a grid line makes the shared edges of
        // neighbouring cells read the same grid values, so no cracks open between them.
        point = new Vector2(Snap(point.X), Snap(point.Y));
        Vector3 world = patch.U * point.X + patch.V * point.Y + patch.N * patch.D;
        (float Height, Vector2 UV) sample = this.Sample(patch, point);
        float slopeU = (this.Sample(patch, point + new Vector2(0.03f, 0.0f)).Height - this.Sample(patch, point - new Vector2(0.03f, 0.0f)).Height) / 0.06f;
        float slopeV = (this.Sample(patch, point + new Vector2(0.0f, 0.03f)).Height - this.Sample(patch, point - new Vector2(0.0f, 0.03f)).Height) / 0.06f;
        return new Vertex(world + patch.N * sample.Height, Vector3.Normalize(patch.N - patch.U * slopeU - patch.V * slopeV), sample.UV);

        float Snap(float value)
        {
          float snapped = MathF.Round(value / patch.Step) * patch.Step;
          return Math.Abs(value - snapped) < Epsilon ? snapped : value;
        }
      }

      /// <summary>
      /// Relief applies only to wall-kind pieces at least 6 tall with one of these three assets.
      /// </summary>
      private static bool Eligible(Solid solid)
      {
        if (solid.Piece.Kind != QuestSceneryKind.Wall || solid.Piece.Height < 6f)
          return false;
        string asset = solid.Piece.Asset;
        return asset == "wall" || asset == "perimeter_backing" || asset == "quarry_escarpment";
      }

      /// <summary>
      /// A solid is fixed when its box lies inside some cladding box, within Epsilon.
      /// </summary>
      private bool Fixed(Solid solid)
      {
        return this._cladding.Any(c => solid.Min.X >= c.Minimum.X - Epsilon && solid.Max.X <= c.Maximum.X + Epsilon && solid.Min.Y >= c.Minimum.Y - Epsilon && solid.Max.Y <= c.Maximum.Y + Epsilon && solid.Min.Z >= c.Minimum.Z - Epsilon && solid.Max.Z <= c.Maximum.Z + Epsilon);
      }

      /// <summary>
      /// Returns the cut faces unchanged for solids that get no relief. Otherwise, horizontal
      /// faces, and sloped faces of anything but the escarpment, are passed through unchanged. The
      /// rest are split into the patch's grid cells and each cell half is moved outward by its
      /// height.
      /// </summary>
      internal List<Vertex[]> Faces(Solid solid)
      {
        List<Vertex[]> faces = this._faces[solid];
        if (!Eligible(solid) || this.Fixed(solid))
          return faces;
        List<Vertex[]> sculpted = new List<Vertex[]>();
        foreach (Vertex[] faceVertices in faces)
        {
          if (MathF.Abs(faceVertices[0].N.Y) > 0.95f || MathF.Abs(faceVertices[0].N.Y) > 1E-05f && solid.Piece.Asset != "quarry_escarpment")
          {
            sculpted.Add(faceVertices);
          }
          else
          {
            Patch patch = this.Find(faceVertices);
            Vector2[] projected = faceVertices.Select(corner => patch.Project(corner.P)).ToArray();
            int minU = (int)MathF.Floor(projected.Min(p => p.X) / patch.Step);
            int maxU = (int)MathF.Floor(projected.Max(p => p.X) / patch.Step);
            int minV = (int)MathF.Floor(projected.Min(p => p.Y) / patch.Step);
            int maxV = (int)MathF.Floor(projected.Max(p => p.Y) / patch.Step);
            for (int u = minU; u <= maxU; ++u)
            {
              // Clipping each face to column, row and diagonal gives triangles that each lie
              // inside one interpolation triangle of Sample.
              Vertex[] column = Clip(faceVertices, patch.U, u * patch.Step, true);
              column = Clip(column, patch.U, (u + 1) * patch.Step, false);
              if (column.Length >= 3)
              {
                for (int v = minV; v <= maxV; ++v)
                {
                  Vertex[] cell = Clip(column, patch.V, v * patch.Step, true);
                  cell = Clip(cell, patch.V, (v + 1) * patch.Step, false);
                  if (cell.Length >= 3)
                  {
                    for (int half = 0; half < 2; ++half)
                    {
                      // The line U - V = (u - v) * Step is the cell's fu = fv diagonal, and half
                      // picks which side is kept.
                      Vertex[] triangle = Clip(cell, patch.U - patch.V, (u - v) * patch.Step, half != 0);
                      if (triangle.Length >= 3)
                        sculpted.Add(triangle.Select(vertex => this.Sculpt(patch, vertex)).ToArray());
                    }
                  }
                }
              }
            }
          }
        }
        return sculpted;
      }

      /// <summary>
      /// Keeps the part of a convex polygon where the signed distance is at least 0 (flipped when
      /// positive is false). Returns the input array when no vertex is outside, and an empty array
      /// when none is inside. Cut points are worked out in double.
      /// </summary>
      private static Vertex[] Clip(
        Vertex[] polygon,
        Vector3 normal,
        float distance,
        bool positive)
      {
        if (polygon.Length < 3)
          return Array.Empty<Vertex>();
        bool inside = false;
        bool outside = false;
        foreach (Vertex vertex in polygon)
        {
          double side = Side(vertex);
          inside |= side > 0.0;
          outside |= side < 0.0;
        }
        if (!outside)
          return polygon;
        if (!inside)
          return Array.Empty<Vertex>();
        List<Vertex> clipped = new List<Vertex>(polygon.Length + 1);
        for (int index = 0; index < polygon.Length; ++index)
        {
          Vertex current = polygon[index];
          Vertex next = polygon[(index + 1) % polygon.Length];
          double here = Side(current);
          double there = Side(next);
          if (here >= 0.0)
            clipped.Add(current);
          if (here > 0.0 && there < 0.0 || here < 0.0 && there > 0.0)
          {
            double t = here / (here - there);
            Vector3 point = new Vector3((float)(current.P.X + ((double)next.P.X - current.P.X) * t), (float)(current.P.Y + ((double)next.P.Y - current.P.Y) * t), (float)(current.P.Z + ((double)next.P.Z - current.P.Z) * t));
            clipped.Add(new Vertex(point, current.N, Vector2.Lerp(current.UV, next.UV, (float)t)));
          }
        }
        return clipped.ToArray();

        double Side(Vertex vertex)
        {
          return ((double)normal.X * vertex.P.X + (double)normal.Y * vertex.P.Y + (double)normal.Z * vertex.P.Z - distance) * (positive ? 1 : -1);
        }
      }

      private sealed class Face
      {
        /// <summary>
        /// Vertices, normal and plane distance are taken from the first vertex, so the vertices
        /// must lie on one plane.
        /// </summary>
        internal readonly Vertex[] Vertices;
        internal readonly Vector3 N;
        internal Vector3 Min;
        /// <summary>
        /// Min and Max can change so that faces grouped by plane grow one shared box.
        /// </summary>
        internal Vector3 Max;
        internal readonly float D;

        internal Face(Vertex[] vertices)
        {
          this.Vertices = vertices;
          this.N = vertices[0].N;
          this.D = Vector3.Dot(this.N, vertices[0].P);
          this.Min = this.Max = vertices[0].P;
          foreach (Vertex vertex in vertices)
          {
            this.Min = Vector3.Min(this.Min, vertex.P);
            this.Max = Vector3.Max(this.Max, vertex.P);
          }
        }
      }

      /// <summary>
      /// Grid frame on one face plane. U is horizontal, and V = N × U, which is straight up on a
      /// vertical plane. Near-horizontal planes are never given patches.
      /// </summary>
      private sealed class Patch
      {
        internal readonly Vector3 N;
        internal readonly Vector3 U;
        internal readonly Vector3 V;
        internal readonly float D;
        internal readonly float Step;
        internal readonly float Band;
        /// <summary>
        /// Contact segments in this patch's (U, V) coordinates, where relief is held flat.
        /// </summary>
        internal readonly List<(Vector2 Start, Vector2 End)> Contacts = new List<(Vector2, Vector2)>();
        internal readonly Dictionary<(int, int), float> Heights = new Dictionary<(int, int), float>();
        internal Face[] Facing = Array.Empty<Face>();
        /// <summary>
        /// Default cap, equal to the largest value the sine sum can reach.
        /// </summary>
        internal float Maximum = 1.8f;

        internal Patch(Vector3 n, float d)
        {
          this.N = n;
          this.D = d;
          this.U = Vector3.Normalize(Vector3.Cross(Vector3.UnitY, n));
          this.V = Vector3.Cross(n, this.U);
          // Walls get a 1.5 grid and sloped escarpment faces 2.5. The flat band around contacts
          // and cladding is 1.43 grid steps, about 2.15 on walls.
          this.Step = MathF.Abs(n.Y) > 1E-05f ? 2.5f : 1.5f;
          this.Band = this.Step * 1.43f;
        }

        /// <summary>
        /// Gives in-plane coordinates. The offset along N is dropped because the caller puts N * D
        /// back.
        /// </summary>
        internal Vector2 Project(Vector3 p)
        {
          return new Vector2(Vector3.Dot(this.U, p), Vector3.Dot(this.V, p));
        }
      }
    }
  }
}
