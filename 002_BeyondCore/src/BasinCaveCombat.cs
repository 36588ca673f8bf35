/*
 * Places encounters and scenery on deterministic terrain positions. Candidate picks spots around
 * underground hosts, BasinCaveRockPlan spaces randomized wall sections along a cave path, and
 * BasinCombatGround scans around each surface encounter's home for a dry, level arena with a clear
 * lane to the nearest route. Sites accepted earlier block later ones, so the order of
 * BasinEncounterCatalog.Active shapes the result.
 */
using System;

#nullable enable

namespace Beyond.Core {
  /// <summary>Select a deterministic, reachable cave peripheral instead of using the fixed parking slot.</summary>
  public static class BasinCaveCombat {
    /// <summary>
    /// Throws for hosts that are not underground or for negative attempts; the same slot and
    /// attempt always give the same point.
    /// </summary>
    public static RealmPoint Candidate(int slot, int attempt) {
      var host = BasinEncounterCatalog.ForSlot(slot);
      if (!host.Underground || attempt < 0) throw new ArgumentOutOfRangeException(nameof(slot));
      // Helper slots alternate between radius 6 and 8 by attempt; other hosts use the home itself
      // every eighth attempt and a 1.5 ring otherwise.
      float radius = BasinEncounterCatalog.Helper(slot) ? 6 + attempt % 2 * 2 :
        attempt % 8 == 0 ? 0f : 1.5f;
      // Degrees rotated by attempt in 45° steps; example: slot 2, attempt 3 gives 274 + 135 =
      // 409°, at 1.5 units for a non-helper.
      double angle = ((slot * 137 + (attempt % 8) * 45) * Math.PI / 180);
      float x = host.Home.X + (float)Math.Cos(angle) * radius, z = host.Home.Z + (float)Math.Sin(angle) * radius;
      // Lifted 0.4 above the cave floor at the chosen spot.
      return new RealmPoint(x, FracturedBasinLayout.CaveFloorHeight(x, z) + .4f, z);
    }
  }

  /// <summary>A deterministic side section of a cavern wall with its valid sheltered side.</summary>
  public readonly struct BasinRockSection {
    /// <summary>
    /// Point on the path where the section was placed.
    /// </summary>
    public readonly RealmPoint Center;
    /// <summary>
    /// Horizontal unit normal of the path segment, perpendicular to its direction.
    /// </summary>
    public readonly float SideX, SideZ;
    public readonly float Yaw;
    public readonly float Span;
    public readonly float LeftOffset, RightOffset;
    public readonly int Style;
    public BasinRockSection(RealmPoint center, float sx, float sz, float yaw, float span,
                            float left, float right, int style) {
      Center = center; SideX = sx; SideZ = sz; Yaw = yaw; Span = span;
      LeftOffset = left; RightOffset = right; Style = style;
    }
  }

  /// <summary>Bounded, deterministic cave walls along the reachable corridor, never across it.</summary>
  public static class BasinCaveRockPlan {
    /// <summary>
    /// Needs at least one point. The random seed comes from the first point's truncated
    /// coordinates, so the same path yields the same sections.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<BasinRockSection> Create(RealmPoint[] path) {
      var sections = new System.Collections.Generic.List<BasinRockSection>();
      var random = new Random((int)path[0].X * 137 + (int)path[0].Z * 317 + 91271);
      float distance = 0, walked = 0;
      // Both loops stop at 28 sections regardless of path length.
      for (int i = 1; i < path.Length && sections.Count < 28; i++) {
        var a = path[i - 1]; var b = path[i];
        float dx = b.X - a.X, dy = b.Y - a.Y, dz = b.Z - a.Z;
        float length = (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
        float horizontal = (float)Math.Sqrt(dx * dx + dz * dz);
        // distance is the next placement mark along the 3D path length; it starts at 0, so the
        // first section sits on path[0], and one segment can hold several sections.
        while (distance <= walked + length && sections.Count < 28) {
          float t = length > 0f ? Math.Max(0f, Math.Min(1f, (distance - walked) / length)) : 0f;
          var center = new RealmPoint(a.X + dx * t, a.Y + dy * t, a.Z + dz * t);
          float span = 9.8f + (float)random.NextDouble() * 2.6f;
          // Example: a span of 10 gives a reserve of 8.8, so left falls in 8.8–10 and right in
          // 8.8–10.4.
          float reserve = span * .5f + 3.8f;
          float left = reserve + (float)random.NextDouble() * 1.2f;
          float right = reserve + (float)random.NextDouble() * 1.6f;
          // Heading of the segment in degrees, jittered by up to ±27°.
          float yaw = (float)(Math.Atan2(dx, dz) * 180 / Math.PI) + (float)random.NextDouble() * 54f - 27f;
          sections.Add(new BasinRockSection(center, dz / horizontal, -dx / horizontal, yaw, span,
                                           left, right, random.Next(4)));
          // The next section lands 5.4 to 8.6 units further along.
          distance += 5.4f + (float)random.NextDouble() * 3.2f;
        }
        walked += length;
      }
      return sections.AsReadOnly();
    }
  }

  /// <summary>
  /// Parent is the Id of the encounter that owns the arena; Approach is the nearest route point the
  /// lane leads to.
  /// </summary>
  public readonly struct BasinCombatSite {
    public readonly int Parent;
    public readonly RealmPoint Center;
    public readonly RealmPoint Approach;
    public readonly float Radius;
    public BasinCombatSite(int parent, RealmPoint center, RealmPoint approach, float radius) {
      Parent = parent; Center = center; Approach = approach; Radius = radius;
    }
  }

  /// <summary>Deterministic dry, credibly level arenas with connected approach lanes. Buildings and
  /// places are excluded.</summary>
  public sealed class BasinCombatGround {
    /// <summary>
    /// MaximumGrade limits the height change across a one-unit central difference; MaximumRelief
    /// limits the height spread inside an arena.
    /// </summary>
    public const float MaximumGrade = .35f, MaximumRelief = 3f, MinimumSeparation = 36f;
    private readonly System.Collections.Generic.List<BasinCombatSite> _sites = new();
    public System.Collections.Generic.IReadOnlyList<BasinCombatSite> Sites => _sites;

    /// <summary>
    /// Arena radius by creature source: 8 for the two largest, 7 for Lox, 6 otherwise.
    /// </summary>
    public static float Radius(string source) =>
      source == "Abomination" || source == "Troll" ? 8 : (source == "Lox" ? 7 : 6);

    /// <summary>
    /// Aquatic and underground encounters get no arena, and neither does an encounter with no valid
    /// spot.
    /// </summary>
    public static BasinCombatGround Build(BasinSurfaceGrid grid,
                                          System.Threading.CancellationToken cancellation = default) {
      var ground = new BasinCombatGround();
      foreach (var spec in BasinEncounterCatalog.Active) {
        cancellation.ThrowIfCancellationRequested();
        if (spec.Aquatic || spec.Underground) continue;
        float radius = Radius(spec.Source);
        var best = new BasinCombatSite();
        float bestScore = float.MaxValue;
        // Scans a 2-unit grid within an 80-unit disc around the encounter's home.
        for (int dz = -80; dz <= 80; dz += 2) {
          for (int dx = -80; dx <= 80; dx += 2) {
            // Checks cancellation every eighth column (dx a multiple of 16) to keep each check
            // cheap.
            if ((dx & 15) == 0) cancellation.ThrowIfCancellationRequested();
          if (dx * dx + dz * dz > 80 * 80) continue;
          float x = spec.Home.X + dx, z = spec.Home.Z + dz;
          if (!Patch(grid, x, z, radius, out float relief)) continue;
          var approach = NearestRoute(grid, x, z);
          float distance = Distance(x, z, approach.X, approach.Z);
          // The route must lie within 28 units or 2.2 radii, whichever is larger, and the straight
          // lane to it must pass Corridor.
          if (distance > Math.Max(28f, radius * 2.2f) || !Corridor(grid, x, z, approach.X, approach.Z)) continue;
          bool overlaps = false;
          foreach (var existing in ground._sites) {
            // Arenas keep at least 36 units apart, or more when both radii add up to more.
            if (Distance(x, z, existing.Center.X, existing.Center.Z) < Math.Max(MinimumSeparation,
                                                                               radius + existing.Radius)) {
              overlaps = true; break;
            }
          }
          if (overlaps) continue;
            // Lowest score wins, and ties keep the first spot scanned. Example: offset 10, relief
            // 1 and lane 20 score 10 + 6 + 5 = 21.
            float score = (float)Math.Sqrt(dx * dx + dz * dz) + relief * 6 + distance * .25f;
            if (score >= bestScore) continue;
            bestScore = score;
            best = new BasinCombatSite(spec.Id, new RealmPoint(x, grid.Height(x, z), z), approach, radius);
          }
        }
        if (bestScore < float.MaxValue) ground._sites.Add(best);
      }
      return ground;
    }

    /// <summary>
    /// Returns the first site whose Parent matches.
    /// </summary>
    public bool TrySite(int parent, out BasinCombatSite site) {
      foreach (var candidate in _sites) if (candidate.Parent == parent) { site = candidate; return true; }
      site = default;
      return false;
    }

    /// <summary>The arena plus its approach lane.</summary>
    public bool Reserved(float x, float z, float margin) {
      // A point is reserved if it lies within the arena radius plus margin plus 1 of the center,
      // or within 3 plus margin of the lane segment.
      foreach (var site in _sites) {
        var size = site;
        if (Distance(x, z, size.Center.X, size.Center.Z) < size.Radius + margin + 1f) return true;
        float ax = size.Approach.X - size.Center.X, az = size.Approach.Z - size.Center.Z;
        float length2 = ax * ax + az * az;
        // Projects onto the center-to-approach segment, clamped to its ends; a zero-length lane
        // uses the center.
        float t = length2 == 0 ? 0 : Math.Max(0f, Math.Min(1f, ((x - size.Center.X) * ax + (z - size.Center.Z) * az) / length2));
        if (Distance(x, z, size.Center.X + ax * t, size.Center.Z + az * t) < 3f + margin) return true;
      }
      return false;
    }

    /// <summary>
    /// Samples integer offsets inside the disc; relief is 0 whenever the patch fails.
    /// </summary>
    public static bool Patch(BasinSurfaceGrid grid, float x, float z, float radius, out float relief) {
      float minimum = float.MaxValue, maximum = float.MinValue; relief = 0;
      for (float dz = -radius; dz <= radius; dz++) {
        for (float dx = -radius; dx <= radius; dx++) {
          if (dx * dx + dz * dz > radius * radius) continue;
          if (!Dry(grid, x + dx, z + dz, MaximumGrade)) return false;
          float height = grid.Height(x + dx, z + dz);
          minimum = Math.Min(minimum, height); maximum = Math.Max(maximum, height);
          // Stops as soon as the height spread passes 3 units.
          if (maximum - minimum > MaximumRelief) return false;
        }
      }
      relief = maximum - minimum;
      return true;
    }

    private static bool Dry(BasinSurfaceGrid grid, float x, float z, float grade) {
      float height = grid.Height(x, z);
      // Any water height other than negative infinity counts as wet, as do openings and points
      // within 52 units of the fixed point (-96, -140).
      if (!FracturedBasinLayout.InsideTravelBounds(x, height, z) || !float.IsNegativeInfinity(grid.Water(x, z)) ||
          grid.Opening(x, z) || Distance(x, z, -96f, -140f) < 52) return false;
      foreach (var building in FracturedBasinLayout.Buildings) if (building.Distance(x, z) < 1.5f) return false;
      foreach (var place in BasinPlace.All) {
        // Places with a building use its footprint distance; other places use a circle of their
        // radius plus 1.
        if (place.HasBuilding) { if (place.Building().Distance(x, z) < 1.5f) return false; }
        else if (Distance(x, z, place.Floor.X, place.Floor.Z) < place.Radius + 1f) return false;
      }
      // Central differences over one unit; the squared gradient is compared with the squared grade
      // to avoid a square root.
      float dxv = grid.Height(x + .5f, z) - grid.Height(x - .5f, z);
      float dzv = grid.Height(x, z + .5f) - grid.Height(x, z - .5f);
      return dxv * dxv + dzv * dzv <= grade * grade;
    }

    private static bool Corridor(BasinSurfaceGrid grid, float x, float z, float ax, float az) {
      float length = Distance(x, z, ax, az);
      // Unit normal to the lane; the lane must be dry at its center and 1.5 units to each side, at
      // a looser grade of 0.5.
      float nx = length > 0 ? -(az - z) / length : 1f, nz = length > 0 ? (ax - x) / length : 0f;
      // About one sample per unit of lane length, with both ends included.
      int steps = Math.Max(1, (int)Math.Ceiling(length));
      for (int i = 0; i <= steps; i++) {
        float t = (float)i / steps;
        float px = x + (ax - x) * t, pz = z + (az - z) * t;
        if (!Dry(grid, px, pz, .5f) || !Dry(grid, px + nx * 1.5f, pz + nz * 1.5f, .5f) ||
            !Dry(grid, px - nx * 1.5f, pz - nz * 1.5f, .5f)) return false;
      }
      return true;
    }

    /// <summary>
    /// Returns the default point if there are no routes.
    /// </summary>
    private static RealmPoint NearestRoute(BasinSurfaceGrid grid, float x, float z) {
      float best = float.MaxValue; RealmPoint point = default;
      foreach (var route in FracturedBasinLayout.Routes) for (int i = 1; i < route.Length; i++) {
        var a = route[i - 1]; var b = route[i];
        float dx = b.X - a.X, dz = b.Z - a.Z;
        // Projection parameter clamped so the nearest point stays on the segment.
        float t = Math.Max(0f, Math.Min(1f, ((x - a.X) * dx + (z - a.Z) * dz) / (dx * dx + dz * dz)));
        float nx = a.X + dx * t, nz = a.Z + dz * t;
        float candidate = Distance(x, z, nx, nz);
        if (candidate >= best) continue;
        best = candidate; point = new RealmPoint(nx, grid.Height(nx, nz), nz);
      }
      return point;
    }

    private static float Distance(float x, float z, float ax, float az) =>
      (float)Math.Sqrt((x - ax) * (x - ax) + (z - az) * (z - az));
  }

}
