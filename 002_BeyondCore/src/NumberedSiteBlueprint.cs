/*
 * Turns a numbered floor site into a list of world-space building parts plus a ramp mesh. Build
 * works out the footprint and a base level from terrain contact. For roofed kinds it then lays
 * floor plates, footings and a clipped ramp. After that it adds the walls, posts, roof panels and
 * rocks for the site's kind, using local helper functions that all append to the same parts and
 * ramp lists. Every helper takes site-local coordinates and converts them through one shared yaw
 * rotation and base level. The private constructor only wraps the finished lists, and Build is the
 * method that calls it.
 */
using System;
using System.Collections.Generic;

namespace Beyond.Core;

/// <summary>Numbered site blueprint.</summary>
public sealed class NumberedSiteBlueprint
{
  /// <summary>
  /// Parts in the order the helpers added them: for roofed kinds, floor plates and their footings
  /// come first, then the pieces for the site's kind.
  /// </summary>
  public IReadOnlyList<SitePart> Parts { get; }
  public FloorSite Site { get; }
  public int Floor { get; }
  /// <summary>
  /// World Y of the site floor, taken from the second value of the terrain contact range plus 0.14;
  /// every local height is measured from it.
  /// </summary>
  public double Level { get; }
  public double Width { get; }
  public double Depth { get; }
  /// <summary>
  /// World-space ramp vertices; RampTriangles holds index triples into this list.
  /// </summary>
  public IReadOnlyList<SitePoint> Ramp { get; }
  public IReadOnlyList<int> RampTriangles { get; }
  /// <summary>
  /// The trail point nearest the site centre, lifted onto the terrain height.
  /// </summary>
  public SitePoint Approach { get; }
  /// <summary>
  /// True only for Shelter, Hall and Watch, which are the kinds that get floor plates and a ramp.
  /// </summary>
  public bool Roofed { get; }

  /// <summary>
  /// List.AsReadOnly wraps the builder's lists, so the properties are read-only views over those
  /// lists and not copies.
  /// </summary>
  NumberedSiteBlueprint(int floor, FloorSite site, List<SitePart> parts, List<SitePoint> ramp, List<int> rampTriangles, double level, double width, double depth, bool roofed, SitePoint approach)
  {
    Floor = floor;
    Site = site;
    Parts = parts.AsReadOnly();
    Ramp = ramp.AsReadOnly();
    RampTriangles = rampTriangles.AsReadOnly();
    Level = level;
    Width = width;
    Depth = depth;
    Roofed = roofed;
    Approach = approach;
  }

  /// <summary>Clearance radius for a site kind.</summary>
  public static double Radius(FloorSiteKind kind) => kind switch
  {
    FloorSiteKind.Hall => 7.2d,
    FloorSiteKind.Quarry => 6.8d,
    FloorSiteKind.Gate or FloorSiteKind.Watch or FloorSiteKind.Shelter or FloorSiteKind.RootGarden => 6.6d,
    _ => 6d
  };

  /// <summary>Footprint width and depth for a site kind and variant.</summary>
  public static (double Width, double Depth) Footprint(int floor, FloorSiteKind kind, int variant) => kind switch
  {
    FloorSiteKind.Hall => (6, variant % 2 == 0 ? 6 : 4),
    FloorSiteKind.Watch => (6, 6),
    FloorSiteKind.Shelter => (4, variant % 2 == 0 ? 6 : 4),
    FloorSiteKind.Gate => (6, 4),
    FloorSiteKind.Quarry => (6, 6),
    FloorSiteKind.RootGarden => (6, 6),
    FloorSiteKind.Memorial => (6, 6),
    _ => (6, 4)
  };

  /// <summary>
  /// Local coordinates: x runs across the site, negative z is the front where the ramp sits, and y
  /// rises from Level.
  /// </summary>
  public static NumberedSiteBlueprint Build(int floor, FloorSite site)
  {
    var variation = site.Variation;
    // For example, a Hall with an odd variation is 6 by 4, so the contact range below is sampled
    // with half-extents 3.25 and 2.25.
    var (width, depth) = Footprint(floor, site.Kind, variation);
    var roofed = site.Kind is FloorSiteKind.Shelter or FloorSiteKind.Hall or FloorSiteKind.Watch;
    var contact = TerrainContact.Range(floor, site.X, site.Z, width / 2d + .25d, depth / 2d + .25d, site.Yaw);
    var level = contact.Item2 + .14d;
    var parts = new List<SitePart>();
    var ramp = new List<SitePoint>();
    var rampTriangles = new List<int>();
    // Degrees to radians; L and Local both capture cos and sin.
    var yaw = site.Yaw * Math.PI / 180d;
    var cos = Math.Cos(yaw);
    var sin = Math.Sin(yaw);
    // Slope runs before the switch, so its plates, footings and ramp come ahead of the kind's own
    // parts; level, cos and sin must already be set when it runs.
    if (roofed) Slope();
    // Local-to-world mapping. At yaw 90, local (1, 0, 0) maps to world offset X + 0, Z - 1.
    SitePoint L(double x, double y, double z) => new(site.X + cos * x + sin * z, level + y, site.Z - sin * x + cos * z);
    switch (site.Kind)
    {
      case FloorSiteKind.Shelter:
        Hall(2.2d);
        Wall("woodwall", -1, 0, depth / 2, 0, false);
        Wall("woodwall", 1, 0, depth / 2, 0, false);
        // Only the variant that is 6 deep gets the rotated inner wall.
        if (depth == 6d) Wall("woodwall", -2, 0, 1, 90);
        Col(3, 1, 1, 1, 90);
        Low(2.7d, 1, 0);
        Low(2.7d, 3, 0);
        Beam(2.7d, 0, 1, 2.7d, 2, 1);
        Beam(2.7d, 0, 3, 2.7d, 2, 3);
        Beam(2.7d, 2, 1, 2.7d, 2, 3);
        Plant(-3, depth / 2, 1.3d);
        break;
      case FloorSiteKind.Hall:
        Hall(2.8d, true);
        Col(-2, depth / 2, 3, 3, 0);
        // Even variations give this wall row two courses, odd ones three.
        Col(-width / 2, -1, 2, variation % 2 == 0 ? 2 : 3, 90);
        Col(width / 2, 1, 1, 1, 90);
        Plant(width / 2 + 1, -1, 1.7d);
        Plant(-width / 2, -depth / 2 + .5d, 1.1d);
        Low(3, 0, 0); Low(3, 2, 0);
        Beam(3, 0, 0, 3, 2, 0);
        Beam(3, 2, 0, 3, 2, 2);
        Beam(3, 0, 2, 3, 2, 2);
        break;
      case FloorSiteKind.Watch:
        // Four wooden plates at (±1, ±1), set 0.06 above the stone floor.
        for (var x = -1; x <= 1; x += 2) for (var z = -1; z <= 1; z += 2) Plate("wood_floor", x, .06d, z);
        Hall(4.2d, true);
        // Ten spots 36 degrees apart on a ring of radius 2.7; steps 7 and 8 are skipped, which
        // leaves a gap in the ring.
        for (var step = 0; step < 10; step++)
        {
          if (step is 7 or 8) continue;
          var angle = step * Math.PI / 5;
          var x = Math.Cos(angle) * 2.7d;
          var z = Math.Sin(angle) * 2.7d;
          Low(x, z, 90 - step * 36);
          // Each ring spot gets 1 to 4 courses; step 2 with variation 3 gives 1 + 5 % 4 = 2.
          for (var course = 0; course < 1 + (step + variation) % 4; course++)
            Wall("stone_wall_2x1", x, course - .08d, z, 90 - step * 36);
        }
        Beam(-2, 2.5d, -3, 2, 2.5d, -3);
        Beam(-2, 2.5d, 3, 2, 2.5d, 3);
        foreach (var x in new[] { -1, 1 }) Beam(x * 2, 2.5d, -3, x * 2, 2.5d, 3);
        Plant(3.6d, -1, 1.8d);
        break;
      case FloorSiteKind.Quarry:
        Col(-2, 2.8d, 3, 2, 0);
        Col(-3, -2, 2, 1, 90);
        // Two A-frames, at z 0 and z 2. Each leg runs from below the terrain at local x ±2 up to
        // an apex at height 2.6, and the beam after the loop joins the two apexes.
        foreach (var rx in new[] { 0, 2 })
        foreach (var rz in new[] { -1, 1 })
        {
          var rootPoint = Point(rz * 2, 0, rx);
          // The first range value at the leg foot, made relative to Level and sunk a further 0.2.
          var rootY = TerrainContact.Range(floor, rootPoint.X, rootPoint.Z, .2, .2, site.Yaw).Item1 - level - .2d;
          Beam(rz * 2, rootY, rx, 0, 2.6d, rx);
        }
        Beam(0, 2.6d, 0, 0, 2.6d, 2);
        // Five rocks in a zig-zag: x steps by 1.1 from -2.2, z alternates between -1.8 and -0.5,
        // and sizes cycle through 1.1, 1.5 and 1.9.
        for (var i = 0; i < 5; i++) Plant(-2.2d + i * 1.1d, -1.8d + i % 2 * 1.3d, 1.1d + i % 3 * .4d);
        break;
      case FloorSiteKind.RootGarden:
        Col(-3, 3, 3, 1, 0);
        Col(3, 0, 2, variation % 2 + 1, 90);
        Col(-3, -2, 1, 1, 90);
        Plant(-1, -2, 2.0);
        Plant(2, 2, 1.2);
        var root = Point(-1, 0, 1);
        // The log sits on the raw terrain height at local (-1, 1) rather than on Level, at scale 5
        // and turned 51 degrees past the site yaw.
        parts.Add(new SitePart(SitePartKind.Natural, "SwampTree2_log", new SitePoint(root.X, FloorTerrain.Height(floor, root.X, root.Z), root.Z), default, site.Yaw + 51, 5, 5, 5, false));
        break;
      case FloorSiteKind.Gate:
        foreach (var side in new[] { -1, 1 })
        {
          Low(side * 2.5, -.5, 90);
          // The left pier gets four courses and the right pier three.
          for (var course = 0; course < (side < 0 ? 4 : 3); course++) Wall("stone_wall_2x1", side * 2.5, course, -.5d, 90);
          Col(side * 2.5, 2, 1, 1, 90);
          Plant(side * 3, 3.3d, 1.6d);
        }
        Beam(-2.5, 3, -.5, 2.5, 3, -.5);
        Col(-3, 3, 2, 1, 0);
        break;
      case FloorSiteKind.Shrine:
        foreach (var side in new[] { -1, 1 })
        {
          Plant(side * 2.6d, 1.3d, 3.6d + side * .3d, true);
          Plant(side * 1.5d, 3, 2.5d, true);
        }
        Col(-2, 3, 2, 1, 0);
        Plant(0, .6d, 1.8d);
        Plant(-3, -1, 1);
        break;
      case FloorSiteKind.Memorial:
        foreach (var side in new[] { -1, 1 })
          for (var i = 0; i < 3; i++) Plant(side * (2.1d + i * .25d), -2 + i * 2, 2.3d + (variation + i) % 3 * .65d, true);
        Col(-1, 3, 2, 1, 0);
        Plant(0, 2.8d, 1);
        break;
    }
    var route = FloorRoute.For(floor);
    var nearest = route.NearestTrailPoint(site.X, site.Z);
    var approach = new SitePoint(nearest.Item1, FloorTerrain.Height(floor, nearest.Item1, nearest.Item2), nearest.Item2);
    // More than 240 parts aborts the whole build with an exception instead of returning a partial
    // blueprint.
    if (parts.Count > 240) throw new InvalidOperationException("Numbered site exceeded its bounded authored part budget.");
    return new NumberedSiteBlueprint(floor, site, parts, ramp, rampTriangles, level, width, depth, roofed, approach);

    SitePoint Point(double x, double y, double z) => L(x, y, z);
    // The yaw is relative to the site yaw. A woodwall is 2 high and 0.18 deep; any other id is 1
    // by 1.
    void Wall(string id, double x, double y, double z, double yaw = 0, bool foundation = false) => parts.Add(
      new SitePart(SitePartKind.Piece, id, Point(x, y, z), default, site.Yaw + yaw, 2, id == "woodwall" ? 2 : 1, id == "woodwall" ? .18 : 1, foundation));
    void Plate(string id, double x, double y, double z) => parts.Add(new SitePart(SitePartKind.Surface, id, Point(x, y, z), default, site.Yaw, 2, .2, 2, false));
    // A beam gets no yaw; its direction comes entirely from the two world endpoints.
    void Beam(double x, double y, double z, double xx, double yy, double zz) => parts.Add(
      new SitePart(SitePartKind.Beam, "wood_pole2", Point(x, y, z), Point(xx, yy, zz), 0, .16, 2, .16, false));
    // Stacks foundation courses downward from top - 1 while y > ground - 1. With top 0 and ground
    // -2.3, courses go at -1, -2 and -3.
    void Low(double x, double z, double yaw = 0, double top = 0) {
      var foot = Point(x, 0, z);
      var ground = TerrainContact.Range(floor, foot.X, foot.Z, 1, .5, site.Yaw + yaw).Item1 - level - .25;
      for (var y = top - 1; y > ground - 1; y--) Wall("stone_wall_2x1", x, y, z, yaw, true);
    }
    // Bays sit 2 apart along the wall's direction. The first course is always placed; higher
    // courses are dropped where (bay + variation) % 3 == 0, so with variation 1, bay 2 stays one
    // course high.
    void Col(double x, double z, int bays, int courses, double yaw) {
      var angle = yaw * Math.PI / 180;
      for (var bay = 0; bay < bays; bay++)
      {
        var px = x + Math.Cos(angle) * bay * 2;
        var pz = z - Math.Sin(angle) * bay * 2;
        Low(px, pz, yaw);
        for (var course = 0; course < courses; course++) if (course <= 0 || (bay + variation) % 3 != 0)
          Wall("stone_wall_2x1", px, course - .08d, pz, yaw);
      }
    }
    // The yaw is offset by x*19 + z*37, so rocks at different spots face different ways.
    void Plant(double x, double z, double size, bool column = false)
    {
      var p = Point(x, 0, z);
      p = new SitePoint(p.X, FloorTerrain.Height(floor, p.X, p.Z), p.Z);
      parts.Add(new SitePart(SitePartKind.Natural, column ? "highstone" : "Rock_3", p, default,
        site.Yaw + x * 19 + z * 37, size, size, size, false));
    }
    // Plates sit on 2-unit centres starting at -half + 1, and each gets footings 0.5 in front of
    // and behind its centre. For Watch only the cross where |x| ≤ 1 or |z| ≤ 1 is kept, so a 6 by
    // 6 site drops its four corner plates.
    void Slope()
    {
      for (var x = -width / 2 + 1; x < width / 2; x += 2) for (var z = -depth / 2 + 1; z < depth / 2; z += 2)
        if (site.Kind != FloorSiteKind.Watch || Math.Abs(x) <= 1 || Math.Abs(z) <= 1)
        {
          Plate("stone_floor_2x2", x, 0, z);
          Low(x, z - .5d);
          Low(x, z + .5d);
        }
      // The ramp runs from 0.18 inside the front edge to 2.25 beyond it; for depth 6 that is from
      // -2.82 to -5.25.
      var start = -depth / 2 + .18d; var end = -depth / 2 - 2.25d;
      var foot = Point(0, 0, end);
      var endY = TerrainContact.Range(floor, foot.X, foot.Z, 1.1d, 0, site.Yaw).Item1 + .025d;
      // A world grid snapped to even coordinates that covers the site radius. For X = 5 and radius
      // 6.6, x runs from -2 up to 12.
      var firstX = (int)Math.Floor((site.X - site.Radius) / 2) * 2;
      var lastX = (int)Math.Ceiling((site.X + site.Radius) / 2) * 2;
      var firstZ = (int)Math.Floor((site.Z - site.Radius) / 2) * 2;
      var lastZ = (int)Math.Ceiling((site.Z + site.Radius) / 2) * 2;
      for (var z = firstZ; z < lastZ; z += 2) for (var x = firstX; x < lastX; x += 2)
      {
        EmitRampTriangle((x, z), (x, z + 2), (x + 2, z), start, end, endY);
        EmitRampTriangle((x + 2, z), (x, z + 2), (x + 2, z + 2), start, end, endY);
      }
    }

    (double X, double Z) Local(double x, double z) => (cos * (x - site.X) - sin * (z - site.Z), sin * (x - site.X) + cos * (z - site.Z));
    // Converts the world cell corners to local space, clips them to |x| ≤ 1.1 and end ≤ z ≤ start,
    // lifts them to height, then fan-triangulates.
    void EmitRampTriangle((double X, double Z) sa, (double X, double Z) sb, (double X, double Z) sc, double start, double end, double endY)
    {
      var poly = new List<(double X, double Z)> { Local(sa.X, sa.Z), Local(sb.X, sb.Z), Local(sc.X, sc.Z) };
      // Clip to the ramp strip in front of the site.
      Clip(0, -1.1, true); Clip(0, 1.1, false); Clip(1, end, true); Clip(1, start, false);
      // A triangle that lies fully outside the strip adds nothing.
      if (poly.Count < 3) return;
      var vertexStart = ramp.Count;
      foreach (var point in poly)
      {
        var p = Point(point.X, 0d, point.Z);
        // amount is 0 at start and 1 at end, so the height moves linearly from Level to endY.
        var amount = (point.Z - start) / (end - start);
        var ground = FloorTerrain.Height(floor, p.X, p.Z) + .025d;
        // The ramp never dips below the terrain.
        var y = Math.Max(ground, level + (endY - level) * amount);
        ramp.Add(new SitePoint(p.X, y, p.Z));
      }
      // The fan triangles share the first vertex. A skipped triangle leaves its vertices in Ramp
      // without any index pointing to them.
      for (var i = 1; i < poly.Count - 1; i++)
      {
        var a = poly[0]; var b = poly[i]; var c = poly[i + 1];
        // Skip degenerate triangles.
        if (Math.Abs((b.X - a.X) * (c.Z - a.Z) - (b.Z - a.Z) * (c.X - a.X)) < 1e-9) continue;
        rampTriangles.Add(vertexStart); rampTriangles.Add(vertexStart + i); rampTriangles.Add(vertexStart + i + 1);
      }

      // Clips against one axis line with a 1e-9 tolerance; lower keeps values at or above the
      // limit. Where an edge crosses the line, a point is inserted at t = pv / (pv - cv), so pv
      // 0.5 and cv -1.5 give t = 0.25.
      void Clip(int axis, double limit, bool lower)
      {
        if (poly.Count == 0) return;
        var output = new List<(double X, double Z)>();
        double Value((double X, double Z) p) => (axis == 0 ? p.X : p.Z) - limit;
        var previous = poly[^1];
        foreach (var current in poly)
        {
          var pv = Value(previous); var cv = Value(current);
          var pin = lower ? pv >= -1e-9 : pv <= 1e-9;
          var cin = lower ? cv >= -1e-9 : cv <= 1e-9;
          if (pin != cin) { var t = pv / (pv - cv); output.Add((previous.X + (current.X - previous.X) * t, previous.Z + (current.Z - previous.Z) * t)); }
          if (cin) output.Add(current);
          previous = current;
        }
        poly = output;
      }
    }
    // Posts at x ±2 on the front and rear edges, a beam along each side at eave height, a ridge at
    // eave + 2 over x 0, and rafters at both ends.
    void Hall(double eave, bool broken = false)
    {
      var rearZ = depth / 2;
      foreach (var x in new[] { -1, 1 })
      {
        foreach (var z in new[] { -1, 1 }) { Low(x * 2, z * rearZ); Beam(x * 2, 0, z * rearZ, x * 2, eave, z * rearZ); }
        Beam(x * 2, eave, -rearZ, x * 2, eave, rearZ);
      }
      Beam(0, eave + 2, -rearZ, 0, eave + 2, rearZ);
      foreach (var z in new[] { -1, 1 }) foreach (var x in new[] { -1, 1 }) Beam(x * 2, eave, z * rearZ, 0, eave + 2, z * rearZ);
      // Each side gets depth/2 roof panels, one per 2-unit course. When broken, the +x side loses
      // the panel at course variation % count; for depth 6 and variation 4 that is course 1.
      foreach (var side in new[] { -1, 1 }) for (var course = 0; course < (int)depth / 2; course++) if (!broken || side != 1 || course != variation % ((int)depth / 2))
        {
          var lower = Point(side * 2d, eave, -rearZ + 1 + course * 2);
          var upper = Point(0, eave + 2, -rearZ + 1 + course * 2);
          parts.Add(new SitePart(SitePartKind.Roof, "wood_roof_45", lower, upper, site.Yaw, 2, 2, 2, false));
        }
    }
  }
}
