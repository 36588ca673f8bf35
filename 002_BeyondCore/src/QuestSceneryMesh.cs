/*
 * Turns quest scenery pieces into render meshes, picks a material family for each, and derives a
 * tint and an emission colour from that family. Build is the entry point: it returns prepared
 * geometry untouched, checks the dimensions, then routes the piece by asset name or kind to a
 * dedicated procedural generator, a refit of a kit mesh, or a bevelled block. Most generators draw
 * into a Builder, which scales points, computes flat per-face normals, assigns planar UVs and
 * collects unwelded triangles. Key gives the mesh identity string that Build passes to every
 * generator as the mesh id. Tint and Emission both run through MaterialFamily, so a change there
 * moves colour and glow together.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Beyond.Core;

public static class QuestSceneryMesh
{
    public const string Revision = "last-ember-kit-8-rescue-cage";

    /// <summary>
    /// A piece with prepared geometry uses that geometry's id; otherwise the id joins kind, asset
    /// and the three sizes, written with the "R" round-trip format in the invariant culture so the
    /// same float always gives the same text. For example, a Chain piece with asset "x" and size
    /// 1.5 × 2 × 0.5 gives "Chain/x/1.5/2/0.5". Arch pieces also add X, Z and yaw, because Build
    /// bakes their world position and rotation into the top-face UVs, so two equal arches in
    /// different places give different meshes.
    /// </summary>
    public static string Key(QuestSceneryPiece piece) => piece.PreparedGeometry?.Id ?? piece.Kind + "/" + piece.Asset + "/" +
        piece.Width.ToString("R", CultureInfo.InvariantCulture) + "/" + piece.Height.ToString("R", CultureInfo.InvariantCulture) + "/" + piece.Depth.ToString("R", CultureInfo.InvariantCulture) + (piece.Kind == QuestSceneryKind.Arch
            ? "/" + piece.X.ToString("R", CultureInfo.InvariantCulture) + "/" + piece.Z.ToString("R", CultureInfo.InvariantCulture) + "/" + piece.Yaw.ToString("R", CultureInfo.InvariantCulture) : "");

    /// <summary>
    /// The checks run in order and the first match wins. Arch is tested first, so an arch is only
    /// ever "masonry" or "floor". Exact asset names come before prefixes, and prefixes come before
    /// the Chain/Hazard kind test. For example, a Hazard piece whose asset starts with "masonry_"
    /// gets "masonry", not "iron". Anything that matches nothing is "stone".
    /// </summary>
    public static string MaterialFamily(QuestSceneryPiece piece) =>
        piece.Kind == QuestSceneryKind.Arch ? (piece.Asset.Contains("bridge", StringComparison.OrdinalIgnoreCase) || piece.Asset.Contains("abutment", StringComparison.OrdinalIgnoreCase)
            || piece.Asset is "Arrival vestibule" or "High cut gallery bedrock" or "Forge excavation bedrock" or "Forward excavation fan" or "Altar approach" or "Altar alcove"
            ? "masonry" : "floor")
        : piece.Kind == QuestSceneryKind.Azurite ? "azurite" : piece.Asset == "coals" ? "coals" : piece.Asset == "cooling_water" ? "water" : piece.Asset == "foreman_book_cover" ? "book_leather" : piece.Asset == "foreman_book_pages" ? "book_paper"
        : piece.Asset == "foreman_book_ink" ? "book_ink" : piece.Asset == "foreman_book_fittings" ? "iron" : piece.Asset.StartsWith("sediment_", StringComparison.Ordinal) ? "sediment"
        : piece.Asset.StartsWith("soot_", StringComparison.Ordinal) ? "soot" : piece.Asset.StartsWith("masonry_", StringComparison.Ordinal) || piece.Asset == "carved_wall_relief" ? "masonry" : piece.Kind is QuestSceneryKind.Chain or QuestSceneryKind.Hazard || piece.Asset is "warning_bell" or "mechanical_wheel" || piece.Asset.StartsWith("iron_", StringComparison.Ordinal) ? "iron" : piece.Asset.StartsWith("timber", StringComparison.Ordinal) ? "timber" : "stone";

    /// <summary>
    /// Each family MaterialFamily can return has its own arm except "coals", which falls through to
    /// the default warm dark-red colour, as would any new family that is not added here.
    /// </summary>
    public static (float R, float G, float B) Tint(QuestSceneryPiece piece) => MaterialFamily(piece) switch
    {
        "floor" => (.69f, .72f, .73f),
        "stone" => (.64f, .68f, .70f),
        "masonry" => (.52f, .55f, .57f),
        "timber" => (.46f, .37f, .28f),
        "iron" => (.42f, .45f, .48f),
        "water" => (.14f, .26f, .28f),
        "sediment" => (0.40f, 0.37f, 0.32f),
        "soot" => (0.47f, 0.47f, 0.46f),
        "book_leather" => (0.24f, 0.115f, 0.065f),
        "book_paper" => (.87f, .79f, .6f), "book_ink" => (.075f, .058f, .04f),
        "azurite" => (.04f, .26f, .43f),
        _ => (.35f, .11f, .025f)
    };

    /// <summary>
    /// Only azurite and coals glow. The coals red channel of 2.1 goes above 1, so this emission is
    /// not limited to the 0–1 colour range.
    /// </summary>
    public static (float R, float G, float B) Emission(QuestSceneryPiece piece) => MaterialFamily(piece) switch
    {
        "azurite" => (.012f, .085f, .16f),
        "coals" => (2.1f, .35f, .035f),
        _ => (0f, 0f, 0f)
    };

    /// <summary>
    /// Builds a thin slab (0.07 high) at 94% of the brazier's height, 67% of its width and depth,
    /// sharing its X, Z and yaw. The asset name "coals" is what MaterialFamily keys on to give it
    /// the "coals" family and its emission.
    /// </summary>
    public static QuestSceneryPiece Coals(QuestSceneryPiece brazier) => new(QuestSceneryKind.Altar, "coals", brazier.X, brazier.Y + brazier.Height * .94f,
        brazier.Z, brazier.Width * .67f, .07f, brazier.Depth * .67f, brazier.Yaw);

    public static RiftStoneMesh Build(QuestSceneryPiece piece)
    {
        // Prepared geometry returns before the size check, so its dimensions are never validated
        // here.
        if (piece.PreparedGeometry is not null) return piece.PreparedGeometry.Mesh.Value;
        var id = Key(piece);
        // NaN fails none of the "<= 0" comparisons, so the finite-sum test is what rejects it.
        // Adding the three values makes the sum NaN or infinite whenever any one of them is.
        if (piece.Width <= 0 || piece.Height <= 0 || piece.Depth <= 0 || !float.IsFinite(piece.Width + piece.Height + piece.Depth))
            throw new ArgumentException("Quest scenery dimensions must be finite and positive.");
        // Pieces that have a native prefab and the perimeter backing both get a single plain box
        // the size of the piece, sitting on y = 0.
        if (QuestNativeAssets.PrefabFor(piece) is not null)
        {
            var pb = new Builder(id, 3.5f); pb.Box(0, piece.Height / 2, 0, piece.Width, piece.Height, piece.Depth);
            return pb.Mesh(RiftStoneKind.Pillar);
        }
        if (piece.Asset == "perimeter_backing")
        {
            var pb = new Builder(id, 3.5f);
            pb.Box(0, piece.Height / 2, 0, piece.Width, piece.Height, piece.Depth);
            return pb.Mesh(RiftStoneKind.Pillar);
        }
        // A kit mesh with the same id as the asset wins over every procedural generator below and
        // is rescaled to the piece size by Fit.
        if (RiftStoneKit.ById.TryGetValue(piece.Asset, out var original)) return Fit(id, original, piece);
        if (piece.Kind == QuestSceneryKind.Azurite) return Crystals(id, piece.Width, piece.Height, piece.Depth);
        if (piece.Asset.StartsWith("foreman_book_", StringComparison.Ordinal)) return ForemanBook(id, piece);
        if (piece.Asset.StartsWith("iron_cage_", StringComparison.Ordinal)) return Cage(id, piece);
        if (piece.Kind == QuestSceneryKind.Chain) return Chain(id, piece.Width, piece.Height, piece.Depth);
        if (piece.Kind == QuestSceneryKind.Brazier) return Turned(id, piece.Width, piece.Height, piece.Depth, false);
        if (piece.Asset == "warning_bell") return Turned(id, piece.Width, piece.Height, piece.Depth, true);
        if (piece.Asset == "masonry_column") return Column(id, piece.Width, piece.Height, piece.Depth);
        if (piece.Asset == "mechanical_wheel") return Wheel(id, piece.Width, piece.Height, piece.Depth);
        if (piece.Asset == "rekindling_altar") return Altar(id, piece.Width, piece.Height, piece.Depth);
        if (piece.Asset is "masonry_vault" or "rock_vault") return Vault(id, piece.Width, piece.Height, piece.Depth);
        if (piece.Asset == "iron_hook") return Hook(id, piece.Width, piece.Height, piece.Depth);
        if (piece.Asset == "masonry_hearth") return Hearth(id, piece.Width, piece.Height, piece.Depth);
        // Every name listed here has a matching case in MineProp. A name added here without a case
        // there would give an empty mesh.
        if (piece.Asset is "timber_barrel" or "timber_ore_cart" or "iron_pipe_elbow" or "iron_anvil" or "iron_grate" or "iron_pickaxe" or
            "timber_spool" or "iron_shovel" or "timber_tool_rack" or "iron_barrel_hoop" or "timber_braced_frame" or "carved_wall_relief" or "iron_pipe_straight")
            return MineProp(id, piece.Asset, piece.Width, piece.Height, piece.Depth);
        if (piece.Asset is "sediment_patch" or "soot_patch")
            return SurfacePatch(id, piece.Width, piece.Height, piece.Depth);
        // Floor-family blocks tile their texture every 12 units; all others use 3.5.
        var tile = MaterialFamily(piece) == "floor" ? 12f : 3.5f;
        // Bedrock is passed as Block's floor flag, which caps the top chamfer at 0.045 instead of
        // 0.16.
        var block = Block(id, piece.Width, piece.Height, piece.Depth, piece.Kind == QuestSceneryKind.Bedrock, tile);
        if (piece.Kind != QuestSceneryKind.Arch) return block;
        // Fresh arrays are needed because the arch's top UVs are replaced. Positions and normals
        // are copied unchanged.
        var uv = new (float U, float V)[block.UV.Count];
        var vertices = new (float X, float Y, float Z)[uv.Length];
        var normals = new (float X, float Y, float Z)[uv.Length];
        // Yaw is in degrees and is turned into radians for the rotation below.
        var angle = piece.Yaw * MathF.PI / 180f; var c = MathF.Cos(angle); var s = MathF.Sin(angle);
        for (var i = 0; i < uv.Length; i++)
        {
            uv[i] = block.UV[i]; vertices[i] = block.Vertices[i]; normals[i] = block.Normals[i];
            // Upward faces take world-space planar UVs, so their tile lines up
            // with the floor around the arch.
            if (normals[i].Y > .6f)
            {
                var v = block.Vertices[i];
                // The local vertex is rotated by yaw and offset by the piece's X and Z, then
                // divided by the same tile as the floor. For example, with yaw 90 (c ≈ 0, s = 1),
                // a local point (1, h, 0) maps to U = X/12 and V = (Z − 1)/12.
                uv[i] = ((piece.X + c * v.X + s * v.Z) / tile, (piece.Z - s * v.X + c * v.Z) / tile);
            }
        }
        // Triangles are reused from the block because only UVs change; the vertex order is the
        // same.
        return new RiftStoneMesh(block.Id, block.Kind, vertices, block.Triangles, uv, normals, 0, 0);
    }

    /// <summary>
    /// Draws cage parts in real units: the Builder has no scale and a 0.55 texture tile, so the bar
    /// spacings below are fixed distances, not fractions of the piece.
    /// </summary>
    private static RiftStoneMesh Cage(string id, QuestSceneryPiece p)
    {
        var b = new Builder(id, .55f);
        // A post is a solid box. A roof is a frame plus slats. Any other iron_cage_ asset is a
        // wall panel, and the gate panel adds one extra block.
        var post = p.Asset == "iron_cage_post";
        if (post) { b.Box(0, p.Height * .5f, 0, p.Width, p.Height, p.Depth); }
        else if (p.Asset == "iron_cage_roof")
        {
            foreach (var side in new[] { -1f, 1f })
            {
                // Frame members are 0.16 thick and inset by half that, so their outer faces sit
                // flush with the piece's edges.
                b.Box(side * (p.Width * .5f - .08f), p.Height * .5f, 0, .16f, p.Height, p.Depth);
                b.Box(0, p.Height * .5f, side * (p.Depth * .5f - .08f), p.Width, p.Height, .16f);
            }
            // Slats start 0.35 from the left edge and repeat every 0.34 while they stay more than
            // 0.2 inside the right edge. For a width of 2, that gives slats at −0.65, −0.31, 0.03,
            // 0.37 and 0.71, which is five.
            for (float x = -p.Width * .5f + .35f; x < p.Width * .5f - .2f; x += .34f)
                b.Box(x, p.Height * .5f, 0, .065f, p.Height, p.Depth - .24f);
        }
        else
        {
            foreach (var side in new[] { -1f, 1f }) b.Box(side * (p.Width * .5f - .07f), p.Height * .5f, 0, .14f, p.Height, p.Depth);
            // Rails sit at 0.12, 0.86 and 0.12 below the top. The middle rail stays at a fixed
            // height whatever the panel height.
            foreach (var y in new[] { .12f, .86f, p.Height - .12f }) b.Box(0, y, 0, p.Width, .13f, p.Depth);
            // Bars are 0.32 apart, shortened by 0.24 to sit between the rails and thinned to 70%
            // of the depth.
            for (float x = -p.Width * .5f + .32f; x < p.Width * .5f - .2f; x += .32f)
                b.Box(x, p.Height * .5f, 0, .065f, p.Height - .24f, p.Depth * .7f);
            // The gate block is centred at −0.8 of the depth, so it stands out beyond the front
            // face (which is at −0.5), at a fixed height of 1.35.
            if (p.Asset == "iron_cage_gate") b.Box(p.Width * .3f, 1.35f, -p.Depth * .8f, .24f, .32f, .12f);
        }
        return b.Mesh(RiftStoneKind.Pillar);
    }

    /// <summary>
    /// Height of the open page surface across the book, with |x| scaled so 0.465 is the outer edge.
    /// It gives 0.38 at the spine, about 0.845 at mid-page (0.2325) and 0.63 at the edge, where the
    /// sine term returns to zero. Pages, ink strokes and page-edge lines all sit on this curve.
    /// </summary>
    private static float BookLeaf(float x) => .38f + .34f * MathF.Sin(MathF.PI * MathF.Abs(x) / .465f) + .25f * MathF.Abs(x) / .465f;

    private static RiftStoneMesh ForemanBook(string id, QuestSceneryPiece piece)
    {
        // Top height of the cover board. It rises from 0.17 at the spine to 0.42 at 0.465, so the
        // cover follows the same outward tilt as the pages.
        float Cover(float az) => .17f + .25f * MathF.Abs(az) / .465f;
        // The book is authored in a unit box and stretched to the piece size by the Builder's
        // scale in Face.
        var b = new Builder(id, .18f, piece.Width, piece.Height, piece.Depth);
        // Draws a flat ink quad lifted 0.009 above the page curve, with both ends sampled from
        // BookLeaf so the stroke follows the page. xp runs across the page (X), xx along it (Z),
        // and width and depth are the stroke's extents on those two axes.
        void Stroke(float xp, float xx, float width, float depth) { var z0 = xp - width * .5f; var z1 = xp + width * .5f; b.Quad((z0, BookLeaf(z0) + .009f, xx - depth * .5f), (z0, BookLeaf(z0) + .009f, xx + depth * .5f), (z1, BookLeaf(z1) + .009f, xx + depth * .5f), (z1, BookLeaf(z1) + .009f, xx - depth * .5f)); }
        if (piece.Asset == "foreman_book_cover")
        {
            // Each cover board is an eight-point outline, mirrored to the negative side by sx,
            // fanned from a point at X = ±0.25, with a bottom face 0.1 lower and edge quads
            // between the two.
            foreach (var sx in new[] { -1f, 1f })
            {
                // Bevelled corners.
                (float Az, float Y)[] outline = { (.015f, -.47f), (.045f, -.5f), (.455f, -.5f), (.5f, -.455f), (.5f, .455f), (.455f, .5f), (.045f, .5f), (.015f, .47f) };
                for (var i = 0; i < outline.Length; i++)
                {
                    var a = outline[i]; var n = outline[(i + 1) % outline.Length];
                    var ax = a.Az * sx; var nx = n.Az * sx; var topA = Cover(ax); var topN = Cover(nx);
                    // Mirroring in X flips triangle handedness, and Face takes its normal from the
                    // winding. So the negative side lists each triangle's points in the opposite
                    // order, which keeps both boards' normals pointing outward.
                    if (sx > 0)
                    {
                        b.Face((.25f, Cover(.25f), 0), (nx, topN, n.Y), (ax, topA, a.Y));
                        b.Face((.25f, Cover(.25f) - .1f, 0), (ax, topA - .1f, a.Y), (nx, topN - .1f, n.Y));
                        b.Quad((ax, topA, a.Y), (nx, topN, n.Y), (nx, topN - .1f, n.Y), (ax, topA - .1f, a.Y));
                    }
                    else
                    {
                        b.Face((-.25f, Cover(.25f), 0), (ax, topA, a.Y), (nx, topN, n.Y));
                        b.Face((-.25f, Cover(.25f) - .1f, 0), (nx, topN - .1f, n.Y), (ax, topA - .1f, a.Y));
                        b.Quad((nx, topN, n.Y), (ax, topA, a.Y), (ax, topA - .1f, a.Y), (nx, topN - .1f, n.Y));
                    }
                }
            }
            // The spine block and three bands across it span the 0.94-deep book centre.
            b.Box(0, .1f, 0, .07f, .18f, .94f);
            foreach (var az in new[] { -.3f, 0f, .3f }) b.Box(0, .11f, az, .09f, .12f, .035f);
        }
        else if (piece.Asset == "foreman_book_pages")
        {
            foreach (var side in new[] { -1f, 1f })
            {
                // The page block outline starts at the spine bottom, goes to the outer bottom
                // corner at height 0.4, then climbs back along 13 BookLeaf samples from x = 0.465
                // to 0.018. This closed shape is extruded along Z by Prism.
                var profile = new List<(float Az, float Y)> { (side * .018f, .15967743f), (side * .465f, .4f) };
                for (var i = 12; i >= 0; i--) { var x = .018f + i * .447f / 12; profile.Add((side * x, BookLeaf(x))); }
                b.Prism(profile.ToArray(), -.453f, .453f);
            }
            // Four thin strips on each outer page edge, 0.045 apart, stand for separate leaves.
            foreach (var side in new[] { -1f, 1f }) for (var i = 0; i < 4; i++) b.Box(side * .466f, .43f + i * .045f, 0, .006f, .009f, .902f - i * .002f);
        }
        else if (piece.Asset == "foreman_book_ink")
        {
            // Eight lines of five words on each page, 80 slots per side.
            foreach (var side in new[] { -1f, 1f }) for (var line = 0; line < 8; line++) for (var field = 0; field < 5; field++)
            {
                // Slots where line × 3 + field is a multiple of 11 stay blank: (0,0), (3,2), (6,4)
                // and (7,1). That leaves 36 words per page.
                if ((line * 3 + field) % 11 == 0) continue;
                var xp = side * (.085f + field * .069f); var xx = -.32f + line * .084f;
                // Word length cycles through 0.028, 0.035 and 0.042 with (line + field) mod 3.
                // Each word also gets a short crossing tick just beside it.
                Stroke(xp, xx, .028f + (line + field) % 3 * .007f, .006f);
                Stroke(xp + side * .011f, xx - .01f, .006f, .024f);
            }
            // Marginal paraph ticks on the outer page edge.
            foreach (var side in new[] { -1f, 1f }) for (var i = 0; i < 14; i++) b.Box(side * .485f, Cover(.485f) + .008f, -.405f + i * .062f, .007f, .008f, .023f);
        }
        else if (piece.Asset == "foreman_book_fittings")
        {
            foreach (var sx in new[] { -1f, 1f }) foreach (var sz in new[] { -1f, 1f })
            {
                // Each of the four corners gets two small plates lifted 0.012 above the cover
                // height at that X.
                b.Box(sx * .474f, Cover(.474f) + .012f, sz * .473f, .04f, .022f, .032f);
                b.Box(sx * .477f, Cover(.477f) + .012f, sz * .446f, .027f, .022f, .025f);
            }
        }
        return b.Mesh(RiftStoneKind.Slab);
    }

    /// <summary>
    /// Draws a hearth in a unit box stretched by the Builder scale: base slabs, three courses of
    /// side and back blocks, a tapering fire collar, then a small grate on top.
    /// </summary>
    private static RiftStoneMesh Hearth(string id, float width, float height, float depth)
    {
        var b = new Builder(id, 1.4f, width, height, depth);
        b.Box(0, .055f, 0, 1f, .11f, 1f); b.Box(0, .125f, -.05f, .94f, .07f, .9f); b.Box(0, .18f, -.43f, .94f, .04f, .1f);
        for (var band = 0; band < 3; band++)
        {
            var y = .23f + band * .14f;
            // Side blocks split at a Z that alternates between −0.02 and 0.15 from course to
            // course, so the joints do not line up vertically. The 0.004 trimmed from each length
            // leaves a visible gap at the joint.
            var zw = band % 2 == 0 ? -.02f : .15f;
            foreach (var sx in new[] { -1f, 1f })
            {
                b.Box(sx * .415f, y, (-.31f + zw) / 2, .17f, .136f, zw + .31f - .004f);
                b.Box(sx * .415f, y, (zw + .49f) / 2, .17f, .136f, .49f - zw - .004f);
            }
            b.Box(0, y, .415f, .66f, .136f, .17f);
        }
        // Four rectangular loops at two heights: inner and floor at y = 0.57, ring and fire at y =
        // 0.83. The quads below bridge matching corners of these loops to close the collar.
        var inner = new[] { (-.5f, .57f, -.34f), (.5f, .57f, -.34f), (.5f, .57f, .5f), (-.5f, .57f, .5f) };
        var floor = new[] { (-.39f, .57f, -.25f), (.39f, .57f, -.25f), (.39f, .57f, .39f), (-.39f, .57f, .39f) };
        var ring = new[] { (-.24f, .83f, 0f), (.24f, .83f, 0f), (.24f, .83f, .44f), (-.24f, .83f, .44f) };
        var fire = new[] { (-.16f, .83f, .08f), (.16f, .83f, .08f), (.16f, .83f, .36f), (-.16f, .83f, .36f) };
        for (var i = 0; i < 4; i++)
        {
            var j = (i + 1) % 4;
            b.Quad(inner[i], ring[i], ring[j], inner[j]);
            b.Quad(floor[i], floor[j], fire[j], fire[i]);
            b.Quad(inner[i], inner[j], floor[j], floor[i]);
            b.Quad(ring[i], fire[i], fire[j], ring[j]);
            b.Quad(inner[i], floor[i], fire[i], ring[i]);
            b.Quad(inner[j], ring[j], fire[j], floor[j]);
        }
        // Two bars along Z and two along X at y = 0.915 form the grate above the collar.
        foreach (var sx in new[] { -1f, 1f })
        {
            b.Box(sx * .2f, .915f, .22f, .08f, .17f, .28f);
            b.Box(0, .915f, .22f + sx * .18f, .48f, .17f, .08f);
        }
        return b.Mesh(RiftStoneKind.Pillar);
    }

    /// <summary>
    /// Builds a half-elliptic arch extruded along Z. The outer curve spans half the width and the
    /// full height; the inner one spans 0.47 of the width and 0.83 of the height. The UVs are then
    /// replaced so curved faces run their texture along the arc.
    /// </summary>
    private static RiftStoneMesh Vault(string id, float width, float height, float depth)
    {
        var b = new Builder(id, 3.5f);
        const int segments = 20;
        // Step 0 to 20 sweeps from +X over the top to −X. At divides by the literal 20, so that
        // literal and segments must change together. Y is forced to exactly 0 at both ends because
        // sin(π) in floats is not exactly zero, which would lift one foot slightly.
        static (float X, float Y, float Z) At(int step, bool inner, bool back, float width, float height, float depth)
        {
            var angle = step * MathF.PI / 20;
            var x = MathF.Cos(angle) * width * (inner ? .47f : .5f);
            var y = step is 0 or 20 ? 0f : MathF.Sin(angle) * height * (inner ? .83f : 1f);
            return (x, y, (back ? 1 : -1) * depth / 2);
        }
        for (var step = 0; step < segments; step++)
        {
            // For each step: the outer surface, the inner surface, the front face and the back
            // face. The vertex order sets which way each face points.
            b.Quad(At(step, false, false, width, height, depth), At(step + 1, false, false, width, height, depth), At(step + 1, false, true, width, height, depth), At(step, false, true, width, height, depth));
            b.Quad(At(step, true, false, width, height, depth), At(step, true, true, width, height, depth), At(step + 1, true, true, width, height, depth), At(step + 1, true, false, width, height, depth));
            b.Quad(At(step, false, false, width, height, depth), At(step, true, false, width, height, depth), At(step + 1, true, false, width, height, depth), At(step + 1, false, false, width, height, depth));
            b.Quad(At(step, false, true, width, height, depth), At(step + 1, false, true, width, height, depth), At(step + 1, true, true, width, height, depth), At(step, true, true, width, height, depth));
        }
        // These two quads close the arch's feet on the ground at each end.
        b.Quad(At(0, false, false, width, height, depth), At(0, false, true, width, height, depth), At(0, true, true, width, height, depth), At(0, true, false, width, height, depth));
        b.Quad(At(segments, false, false, width, height, depth), At(segments, true, false, width, height, depth), At(segments, true, true, width, height, depth), At(segments, false, true, width, height, depth));
        var mesh = b.Mesh(RiftStoneKind.Arch);
        var vertices = new (float X, float Y, float Z)[mesh.Vertices.Count];
        var normals = new (float X, float Y, float Z)[vertices.Length]; var uv = new (float U, float V)[vertices.Length];
        // Running arc lengths along the outer and inner curves: entry n is the sum of the chord
        // lengths of the first n segments, and entry 0 stays zero.
        var acrossByStep = new float[segments + 1]; var squareAcrossByStep = new float[segments + 1];
        float Across(int n, bool inner) { var previous = At(n - 1, inner, false, width, height, depth); var current = At(n, inner, false, width, height, depth); return MathF.Sqrt((previous.X - current.X) * (previous.X - current.X) + (previous.Y - current.Y) * (previous.Y - current.Y)); }
        for (var i = 1; i <= segments; i++) { acrossByStep[i] = acrossByStep[i - 1] + Across(i, false); squareAcrossByStep[i] = squareAcrossByStep[i - 1] + Across(i, true); }
        for (var i = 0; i < vertices.Length; i++)
        {
            var vertex = mesh.Vertices[i]; var normal = mesh.Normals[i]; vertices[i] = vertex; normals[i] = normal;
            // Front and back faces keep a plain X/Y projection at the 3.5 tile.
            if (MathF.Abs(normal.Z) > .6f) uv[i] = (vertex.X / 3.5f, vertex.Y / 3.5f);
            else
            {
                // Each ellipse equation gives a residual for the vertex; the smaller one tells
                // whether the vertex lies on the inner or the outer curve.
                var ellipse = MathF.Abs(vertex.X * vertex.X / (width * width * .25f) + vertex.Y * vertex.Y / (height * height) - 1);
                var square = MathF.Abs(vertex.X * vertex.X / (width * width * .47f * .47f) + vertex.Y * vertex.Y / (height * height * .83f * .83f) - 1);
                // The vertex is normalised by the chosen ellipse's semi-axes, so atan2 gives the
                // same angle that At used. Rounding it back to a step gives a whole step index.
                var a = MathF.Atan2(vertex.Y / (height * (square < ellipse ? .83f : 1f)), vertex.X / (width * (square < ellipse ? .47f : .5f)));
                // The clamp keeps rounding noise at the two feet inside 0..20.
                var step = Math.Max(0, Math.Min(segments, (int)MathF.Round(a * segments / MathF.PI)));
                // U is the arc length to that step on the chosen curve and V is depth, both over
                // 3.5. For example, a vertex at the crown (step 10) on the outer curve takes the
                // chord sum of the first ten outer segments.
                uv[i] = ((square < ellipse ? squareAcrossByStep[step] : acrossByStep[step]) / 3.5f, vertex.Z / 3.5f);
            }
        }
        return new RiftStoneMesh(id, RiftStoneKind.Arch, vertices, mesh.Triangles, uv, normals, 0, 0);
    }

    /// <summary>
    /// Sweeps a tube along a path in a unit box stretched by the Builder scale. Path points are (Z,
    /// Y) pairs, but At places the path coordinate on X and the tube's side-to-side offset on Z.
    /// </summary>
    private static RiftStoneMesh Hook(string id, float width, float height, float depth)
    {
        var b = new Builder(id, 1.4f, width, height, depth);
        // The shank runs straight down at 0.325 from 0.94 to 0.5, then joins the bend.
        var path = new List<(float Z, float Y)> { (.325f, .94f), (.325f, .72f), (.325f, .5f) };
        const int sweep = 16;
        // The bend has 17 points on a circle of radius 0.325 about (0, 0.38). It starts at angle
        // 0, which is (0.325, 0.38) directly below the shank, and turns 1.12 half-turns, going
        // under and up past the far side.
        for (var i = 0; i <= sweep; i++) { var angle = -i * MathF.PI * 1.12f / sweep; path.Add((MathF.Cos(angle) * .325f, .38f + MathF.Sin(angle) * .325f)); }
        const int sides = 8;
        // The tangent comes from the two neighbours, clamped at the ends, and the offset is
        // perpendicular to it within the path plane. side × π/4 goes round in eight steps, so side
        // 8 repeats side 0 and the tube closes.
        static (float X, float Y, float Z) At(int point, int side, List<(float Z, float Y)> path)
        {
            var previous = path[Math.Max(0, point - 1)]; var next = path[Math.Min(path.Count - 1, point + 1)];
            var dz = next.Z - previous.Z; var dy = next.Y - previous.Y; var length = MathF.Sqrt(dz * dz + dy * dy);
            // The in-plane thickness is 0.06, narrowing to 0.028 at the last point to form the
            // tip. The out-of-plane offset of 0.5 becomes half the piece width once scaled.
            var angle = side * MathF.PI / 4; var stretch = point == path.Count - 1 ? .028f : .06f;
            return (path[point].Z - dy / length * MathF.Cos(angle) * stretch, path[point].Y + dz / length * MathF.Cos(angle) * stretch, MathF.Sin(angle) * .5f);
        }
        for (var point = 0; point < path.Count - 1; point++) for (var side = 0; side < sides; side++) b.Quad(At(point, side, path), At(point, side + 1, path), At(point + 1, side + 1, path), At(point + 1, side, path));
        // Both ends are capped with a fan around the path point, wound in opposite directions so
        // each cap faces outward.
        for (var side = 0; side < sides; side++) { b.Face((path[0].Z, path[0].Y, 0), At(0, side + 1, path), At(0, side, path)); b.Face((path[^1].Z, path[^1].Y, 0), At(path.Count - 1, side, path), At(path.Count - 1, side + 1, path)); }
        return b.Mesh(RiftStoneKind.Pillar);
    }

    /// <summary>
    /// Makes a low twelve-sided mound: a raised centre fan, a band sloping down to an outer rim at
    /// 0.025, a skirt down to y = 0 and a bottom fan.
    /// </summary>
    private static RiftStoneMesh SurfacePatch(string id, float width, float height, float depth)
    {
        var b = new Builder(id, 2.4f, width, height, depth);
        for (var index = 0; index < 12; index++)
        {
            var inner0 = Vertex(index, true); var inner1 = Vertex(index + 1, true);
            var outer0 = Vertex(index, false); var outer1 = Vertex(index + 1, false);
            // The top fan centre (0, 1, 0) is the highest point; inner ring points alternate
            // between 0.82 and 1.0.
            b.Face((0, 1, 0), inner1, inner0); b.Quad(inner0, inner1, outer1, outer0);
            b.Quad(outer0, outer1, (outer1.Item1, 0, outer1.Item3), (outer0.Item1, 0, outer0.Item3));
            b.Face((0, 0, 0), (outer0.Item1, 0, outer0.Item3), (outer1.Item1, 0, outer1.Item3));
        }
        return b.Mesh(RiftStoneKind.Slab);
    }

    /// <summary>
    /// Returns ring point k of the mound. The angle is k × 30°, the radius is half the unit size
    /// times a jitter of 0.91, 1 or 0.84 (cycling with k mod 3), and inner points use 61% of that.
    /// For example, inner k = 2 is at 60° with radius 0.5 × 0.84 × 0.61 ≈ 0.256 and height 0.82. k
    /// = 12 gives the same jitter, height and angle as k = 0, so the ring closes exactly.
    /// </summary>
    internal static (float X, float Y, float Z) Vertex(int k, bool inner)
    {
        var angle = k * MathF.PI / 6;
        var jitter = k % 3 == 0 ? .91f : k % 3 == 1 ? 1f : .84f;
        var radius = .5f * jitter * (inner ? .61f : 1);
        return (MathF.Cos(angle) * radius, inner ? .82f + k % 2 * .18f : .025f, MathF.Sin(angle) * radius);
    }

    /// <summary>
    /// Rescales a kit mesh to the piece size: centred in X and Z, with its lowest point placed on y
    /// = 0.
    /// </summary>
    private static RiftStoneMesh Fit(string id, RiftStoneMesh original, QuestSceneryPiece piece)
    {
        var size = original.Bounds.Size; var centre = original.Bounds.Centre;
        var factorX = piece.Width / size.X; var factorY = piece.Height / size.Y; var factorZ = piece.Depth / size.Z;
        // One output vertex per triangle corner, so the result is unwelded and each face can take
        // its own UV projection.
        var vertices = new (float X, float Y, float Z)[original.Triangles.Length]; var normals = new (float X, float Y, float Z)[vertices.Length]; var uv = new (float U, float V)[vertices.Length];
        for (var i = 0; i < vertices.Length; i++)
        {
            var source = original.Vertices[original.Triangles[i]]; var normal = original.Normals[original.Triangles[i]];
            vertices[i] = ((source.X - centre.X) * factorX, (source.Y - original.Bounds.Min.Y) * factorY, (source.Z - centre.Z) * factorZ);
            // Normals are divided by the scale factors rather than multiplied, then renormalised.
            // This keeps them perpendicular to faces that have been stretched unevenly.
            var nx = normal.X / factorX; var ny = normal.Y / factorY; var nz = normal.Z / factorZ;
            var unit = MathF.Sqrt(nx * nx + ny * ny + nz * nz); normals[i] = (nx / unit, ny / unit, nz / unit);
        }
        var triangles = new int[vertices.Length];
        for (var i = 0; i < vertices.Length; i += 3)
        {
            var a = vertices[i]; var b = vertices[i + 1]; var c = vertices[i + 2];
            var ux = b.X - a.X; var uz = b.Z - a.Z; var vx = c.X - a.X; var vz = c.Z - a.Z;
            // x, y and zAngular are the absolute X, Y and Z parts of the triangle's cross product,
            // that is, of its unnormalised face normal.
            var x = Math.Abs(uz * (c.Y - a.Y) - (b.Y - a.Y) * vz);
            var y = Math.Abs(uz * vx - ux * vz);
            var zAngular = Math.Abs(ux * (c.Y - a.Y) - (b.Y - a.Y) * vx);
            for (var j = i; j < i + 3; j++)
            {
                var current = vertices[j];
                triangles[j] = j;
                // The dominant normal axis picks the projection for all three corners, so a
                // triangle never mixes projections. Ties go to the top (X/Z) projection. For
                // example, a flat floor triangle has only a Y part and maps to (X, Z)/3.5.
                uv[j] = y >= x && y >= zAngular ? (current.X / 3.5f, current.Z / 3.5f) : x > zAngular ? (current.Z / 3.5f, current.Y / 3.5f) : (current.X / 3.5f, current.Y / 3.5f);
            }
        }
        return new RiftStoneMesh(id, original.Kind, vertices, triangles, uv, normals, 0, 0);
    }

    /// <summary>Closed bevelled slab with the given surface tile.</summary>
    private static RiftStoneMesh Block(string id, float width, float height, float depth, bool floor, float tile)
    {
        // The floor flag only lowers the chamfer cap; the tile is passed in by the caller.
        var b = new Builder(id, tile); var hw = width / 2; var hd = depth / 2;
        // Bevel lengths are absolute and capped by face size: a short spill lip
        // gets proportionally smaller, never ghost-sized, stone facets.
        var bevel = Math.Min(.26f, Math.Min(width, depth) * .075f);
        // foot is the height of the sloped band between the top and the vertical sides. It is the
        // smallest of the cap (0.045 when floor, else 0.16), 15% of the height, and 45% of the
        // smaller half-size.
        var foot = Math.Min(floor ? .045f : .16f, Math.Min(height * .15f, Math.Min(hw, hd) * .45f));
        (float X, float Z)[] profile = { (-hw + bevel, -hd), (hw - bevel, -hd), (hw, -hd + bevel), (hw, hd - bevel), (hw - bevel, hd), (-hw + bevel, hd), (-hw, hd - bevel), (-hw, -hd + bevel) };
        var top = new (float X, float Y, float Z)[8]; var lower = new (float X, float Y, float Z)[8];
        // The top octagon is shrunk by one ratio on both axes, so the inset is larger on the
        // longer side. For example, width 4, depth 2 and height 1 (not floor) give bevel 0.15,
        // foot 0.15 and ratio 0.85, so the top is inset 0.3 on X and 0.15 on Z.
        var ratio = 1f - foot / Math.Min(hw, hd);
        for (var i = 0; i < 8; i++) { top[i] = (profile[i].X * ratio, height, profile[i].Z * ratio); lower[i] = (profile[i].X, height - foot, profile[i].Z); }
        for (var i = 0; i < 8; i++)
        {
            var next = (i + 1) % 8;
            // Per edge: a top fan slice, the sloped band, a vertical side down to y = 0, and a
            // bottom fan slice wound to face down.
            b.Face((0, height, 0), top[next], top[i]);
            b.Quad(top[i], top[next], lower[next], lower[i]);
            b.Quad(lower[i], lower[next], (profile[next].X, 0, profile[next].Z), (profile[i].X, 0, profile[i].Z));
            b.Face((0, 0, 0), (profile[i].X, 0, profile[i].Z), (profile[next].X, 0, profile[next].Z));
        }
        return b.Mesh(RiftStoneKind.Slab);
    }

    /// <summary>
    /// Draws each mine prop in a unit box stretched to the piece size by the Builder scale. The
    /// Builder's 1.4 tile applies after that scaling.
    /// </summary>
    private static RiftStoneMesh MineProp(string id, string asset, float width, float height, float depth)
    {
        var b = new Builder(id, 1.4f, width, height, depth);
        switch (asset)
        {
            case "timber_barrel":
                // The barrel body is turned with 14 sides; its profile bulges to 0.5 near
                // mid-height and closes at the axis at both ends.
                b.Lathe(new (float X, float Y)[] { (0, 0), (.39f, 0), (.44f, .07f), (.49f, .31f), (.5f, .53f), (.47f, .77f), (.4f, .96f), (0, .96f) }, 14);
                for (var band = -3; band <= 3; band++)
                {
                    // The lid is made of planks along X spaced 0.105 apart in Z. Each plank's
                    // length is the chord of a circle of radius 0.39 at that offset, trimmed to
                    // 96%. For example, the outer planks at ±0.315 are about 0.44 long.
                    var y = band * .105f; var ring = MathF.Sqrt(.39f * .39f - y * y) * .96f;
                    b.Box(0, .98f, y, ring * 2, .04f, .099f);
                }
                // Fourteen thin staves follow the outside of the bulge from 0.08 up to 0.76.
                for (var stave = 0; stave < 14; stave++) { var angle = stave * MathF.PI * 2 / 14; b.Beam((.4f * MathF.Cos(angle), .08f, .4f * MathF.Sin(angle)), (.46f * MathF.Cos(angle), .76f, .46f * MathF.Sin(angle)), .018f, .018f); }
                break;
            case "timber_ore_cart":
                b.Box(0, .31f, 0, .76f, .12f, .84f);
                // Four side courses step outward and grow slightly longer with height, so the cart
                // body flares.
                for (var tier = 0; tier < 4; tier++) { var y = .43f + tier * .15f; var inset = .38f + tier * .027f; foreach (var sx in new[] { -1f, 1f }) { b.Box(sx * inset, y, 0, .085f, .135f, .84f + tier * .035f); b.Box(0, y, sx * (.39f + tier * .025f), inset * 2, .135f, .075f); } }
                foreach (var sy in new[] { -.29f, .29f }) { b.Box(0, .23f, sy, 1, .09f, .09f); foreach (var sx in new[] { -1f, 1f }) b.Box(sx * .35f, .61f, sy, .07f, .78f, .07f); }
                b.Box(0, .13f, .37f, .12f, .09f, .26f); foreach (var sx in new[] { -1f, 1f }) b.Box(sx * .27f, .13f, 0, .08f, .12f, .76f);
                break;
            case "iron_anvil":
                // Structural foot, body with reentrant waist, and horned dome.
                b.Box(.05f, .1f, 0, .72f, .2f, 1); b.Prism(new[] { (-.25f, .16f), (.32f, .16f), (.16f, .34f), (.13f, .65f), (.34f, .79f), (-.22f, .79f), (-.08f, .65f), (-.1f, .34f) }, -.31f, .31f);
                b.Box(.16f, .88f, 0, .68f, .24f, .72f);
                // ClothDepth gives ten points on an upright ellipse at X = −0.18. Each tooth adds
                // a horn triangle to the tip at (−0.5, 0.83, 0) and a cap triangle to the ellipse
                // centre, with the cap wound the other way.
                for (var tooth = 0; tooth < 10; tooth++) { b.Face((-.5f, .83f, 0f), ClothDepth(tooth + 1), ClothDepth(tooth)); b.Face((-.18f, .88f, 0f), ClothDepth(tooth), ClothDepth(tooth + 1)); }
                break;
            case "iron_pickaxe":
                // A Beam taller than it is wide gives the handle; the head is an extruded crescent
                // outline across the full unit depth.
                b.Beam((.035f, .025f, 0), (0, .93f, 0), .075f, .2f);
                b.Prism(new[] { (-.5f, .77f), (-.27f, .96f), (0, 1), (.3f, .91f), (.5f, .72f), (.24f, .85f), (0, .9f), (-.25f, .88f) }, -.5f, .5f);
                break;
            case "iron_shovel":
                b.Beam((0, .24f, .05f), (0, .92f, .05f), .07f, .16f);
                // The blade outline spans the full width, extruded from −0.5 to −0.26 in Z. The
                // handle grip is built from two side boxes and a cross box near the top.
                b.Prism(new[] { (0, 0f), (.37f, .04f), (.5f, .14f), (.43f, .31f), (-.43f, .31f), (-.5f, .14f), (-.37f, .04f) }, -.5f, -.26f);
                foreach (var sx in new[] { -1f, 1f }) b.Box(sx * .16f, .93f, .05f, .055f, .14f, .2f);
                b.Box(0, .975f, .05f, .36f, .05f, .2f);
                break;
            case "timber_tool_rack":
                // Each upright gets a foot rail along Z and a diagonal brace from the rail's front
                // end up to the upright.
                foreach (var sx in new[] { -1f, 1f }) { b.Box(sx * .43f, .5f, 0, .1f, 1, .2f); b.Box(sx * .43f, .04f, 0, .14f, .08f, 1); b.Beam((sx * .43f, .05f, -.4f), (sx * .43f, .43f, 0), .06f, .09f); }
                b.Box(0, .82f, .015f, .9f, .11f, .17f); b.Box(0, .32f, .015f, .9f, .09f, .17f);
                for (int x = -2; x <= 2; x++) b.Box(x * .16f, .82f, -.2f, .035f, .035f, .46f); break;
            case "timber_braced_frame":
                foreach (var sx in new[] { -1f, 1f })
                {
                    b.Box(sx * .445f, .46f, 0, .11f, .92f, 1);
                    // Angled knee braces run from each post up toward the top beam.
                    b.Beam((sx * .4f, .68f, 0), (sx * .2f, .92f, 0), .075f, .72f);
                }
                b.Box(0, .94f, 0, 1, .12f, 1);
                break;
            case "iron_grate":
                // The frame is four border boxes, with nine bars 0.09 apart and two cross rails at
                // ±0.23.
                foreach (var sx in new[] { -1f, 1f }) { b.Box(sx * .47f, .5f, 0, .06f, 1, 1); b.Box(0, .5f, sx * .47f, .88f, 1, .06f); }
                for (int r = -4; r <= 4; r++) b.Box(r * .09f, .44f, 0, .025f, .76f, .88f);
                foreach (var sz in new[] { -.23f, .23f }) b.Box(0, .3f, sz, .88f, .24f, .035f);
                break;
            case "carved_wall_relief":
                // A back slab, a raised border frame and a recessed panel, with the carved figures
                // drawn as Beams and a base line at Z = −0.23.
                b.Box(0, .5f, .38f, 1, 1, .24f);
                foreach (var sx in new[] { -1f, 1f }) { b.Box(sx * .445f, .5f, .08f, .11f, 1, .42f); b.Box(0, .5f + sx * .445f, .08f, .78f, .11f, .42f); }
                b.Box(0, .5f, .22f, .78f, .78f, .1f); b.Beam((-.31f, .27f, -.23f), (0, .75f, -.23f), .045f, .12f); b.Beam((0, .75f, -.23f), (.31f, .27f, -.23f), .045f, .12f); b.Beam((-.12f, .27f, -.23f), (.12f, .62f, -.23f), .044f, .12f); b.Beam((-.02f, .65f, -.23f), (.21f, .52f, -.23f), .085f, .14f); b.Box(0, .18f, -.23f, .61f, .035f, .12f);
                break;
            case "timber_spool":
                b.Lathe(new (float X, float Y)[] { (0, 0), (.5f, 0), (.5f, .12f), (.28f, .12f), (.28f, .88f), (.5f, .88f), (.5f, 1), (0, 1) }, 12);
                // Eight thin rings of wound line sit just outside the 0.28 core, each 0.06 tall
                // and 0.09 apart.
                for (var finNumber = 0; finNumber < 8; finNumber++) { var y = .17f + finNumber * .09f; b.Lathe(new (float X, float Y)[] { (.277f, y), (.301f, y + .016f), (.301f, y + .044f), (.277f, y + .06f), (.277f, y) }, 12); }
                break;
            case "iron_pipe_straight":
                // The profile closes at the axis at both ends and has a narrow collar at the
                // bottom and a wider flange at the top.
                b.Lathe(new (float X, float Y)[] { (0, 0), (.44f, 0), (.44f, .08f), (.33f, .08f), (.33f, .92f), (.5f, .92f), (.5f, 1), (0, 1) }, 12);
                break;
            case "iron_pipe_elbow":
                const int rings = 8; const int sides = 12;
                // Samples a quarter-turn bend: bend steps are π/16, so bend 8 is 90°, around a
                // centre at (−0.325, 0.175). The tube section has radius 0.175 in the bend plane
                // and 0.5 across it. Bend 0 centres at (0.325, 0.175) and bend 8 at (−0.325,
                // 0.825), which are the two cap centres used below.
                static (float X, float Y, float Z) Wave(int bend, int side)
                {
                    var angle = bend * MathF.PI / 16; var wave = side * 2 * MathF.PI / 12;
                    var radius = .65f + .175f * MathF.Cos(wave); return (-.325f + radius * MathF.Cos(angle), .175f + radius * MathF.Sin(angle), .5f * MathF.Sin(wave));
                }
                // side + 1 reaches 12 at the last side, which is a full turn, so the tube wall
                // closes on itself.
                for (var ring = 0; ring < rings; ring++) for (var side = 0; side < sides; side++) b.Quad(Wave(ring, side), Wave(ring + 1, side), Wave(ring + 1, side + 1), Wave(ring, side + 1));
                for (var side = 0; side < sides; side++) { b.Face((.325f, .175f, 0), Wave(0, side), Wave(0, side + 1)); b.Face((-.325f, .825f, 0), Wave(rings, side + 1), Wave(rings, side)); }
                break;
            case "iron_barrel_hoop":
                // The closed rectangle profile between radius 0.46 and 0.5 gives a hollow band
                // with inner and outer walls and both rims.
                b.Lathe(new (float X, float Y)[] { (.46f, 0), (.5f, 0), (.5f, 1), (.46f, 1), (.46f, 0) }, 14);
                break;
        }
        return b.Mesh(RiftStoneKind.Pillar);
    }

    /// <summary>
    /// Returns point `side` of ten on an ellipse in the Y/Z plane at X = −0.18, centred at height
    /// 0.88, with radius 0.12 in Y and 0.28 in Z. Index 10 wraps to index 0.
    /// </summary>
    private static (float X, float Y, float Z) ClothDepth(int side)
    {
        var angle = side * MathF.PI / 5;
        return (-.18f, .88f + MathF.Cos(angle) * .12f, MathF.Sin(angle) * .28f);
    }

    /// <summary>
    /// Builds seven hexagonal spars in real units (the Builder has no scale): one at the centre
    /// plus six offset to 28% of the width and depth around it.
    /// </summary>
    private static RiftStoneMesh Crystals(string id, float width, float height, float depth)
    {
        var b = new Builder(id, 3.5f); const int sides = 6;
        for (var k = 0; k < 7; k++)
        {
            // One tall spar with six lesser spikes growing around it.
            var angle = k * 2.399963f; var offset = k == 0 ? 0f : .28f;
            // Successive spars step round by a fixed angle, spreading them around the centre
            // without any two lining up.
            var cx = MathF.Cos(angle) * width * offset; var cz = MathF.Sin(angle) * depth * offset;
            // The centre spar is full height; the others cycle through 0.42, 0.59 and 0.76 of it
            // with k mod 3.
            var h = height * (k == 0 ? 1f : .42f + k % 3 * .17f);
            var radiusX = width * .13f; var radiusZ = depth * .13f;
            for (var i = 0; i < sides; i++)
            {
                var a = i * MathF.PI / 3; var c = (i + 1) * MathF.PI / 3;
                // The walls rise to 68% of the spar height. The point is shifted by a quarter
                // radius in X, so every tip leans the same way.
                var first = (cx + MathF.Cos(a) * radiusX, h * .68f, cz + MathF.Sin(a) * radiusZ);
                var second = (cx + MathF.Cos(c) * radiusX, h * .68f, cz + MathF.Sin(c) * radiusZ);
                b.Face(first, (cx + radiusX * .25f, h, cz), second); b.Quad((first.Item1, 0, first.Item3), first, second, (second.Item1, 0, second.Item3));
                b.Face((cx, 0, cz), (first.Item1, 0, first.Item3), (second.Item1, 0, second.Item3));
            }
        }
        return b.Mesh(RiftStoneKind.Boulder);
    }

    private static RiftStoneMesh Chain(string id, float width, float height, float depth)
    {
        var b = new Builder(id, 3.5f);
        // Link count is height / 0.6, held between 2 and 40, and the links share the height
        // equally. For example, height 3 gives 5 links of 0.6.
        var links = Math.Max(2, Math.Min(40, (int)(height / .6f))); var step = height / links;
        // The ring radius is a third of the smaller horizontal size. The tube section is 24% of
        // that, capped at 0.075, and is drawn with only four sides.
        var radius = Math.Min(width, depth) * .33f; var tube = Math.Min(.075f, radius * .24f);
        for (var link = 0; link < links; link++) for (var ring = 0; ring < 12; ring++) for (var face = 0; face < 4; face++)
        {
            (float X, float Y, float Z) Point(int angleStep, int tubeStep)
            {
                var angle = angleStep * MathF.PI / 6; var tubeAngle = tubeStep * MathF.PI / 2;
                var centreline = radius + tube * MathF.Cos(tubeAngle);
                var x = centreline * MathF.Cos(angle);
                // The vertical half-length is 0.64 of the step, so each link reaches past its
                // neighbour's centre line. With a step of 0.6, links 0.6 apart reach 0.384 each
                // way and overlap by 0.168.
                var y = (step * .64f + tube * MathF.Cos(tubeAngle)) * MathF.Sin(angle) + (link + .5f) * step;
                var z = tube * MathF.Sin(tubeAngle);
                // Odd links are turned 90° about Y so neighbouring links sit crosswise.
                return link % 2 == 0 ? (x, y, z) : (z, y, -x);
            }
            b.Quad(Point(ring, face), Point(ring + 1, face), Point(ring + 1, face + 1), Point(ring, face + 1));
        }
        return b.Mesh(RiftStoneKind.Pillar);
    }

    private static RiftStoneMesh Turned(string id, float width, float height, float depth, bool bell)
    {
        // Uses no scale; radii in the profile are fractions of width and depth, and heights are
        // fractions of height.
        var b = new Builder(id); const int sides = 12;
        // The bell profile is a closed loop (it starts and ends at (0.49, 0)), giving an outer and
        // an inner wall. The brazier profile starts and ends on the axis, closing the base at 0
        // and the bowl floor at 0.73.
        var profile = bell ? new[]
        {
            (.49f, 0f), (.46f, .12f), (.32f, .32f), (.23f, .68f), (.21f, .82f), (.09f, .92f), (0, .97f),
            (0, .84f), (.14f, .73f), (.18f, .35f), (.40f, .09f), (.43f, 0), (.49f, 0)
        } : new[]
        { (0, 0f), (.35f, 0), (.35f, .08f), (.16f, .15f), (.13f, .55f), (.32f, .64f), (.49f, .84f), (.49f, .96f),
          (.42f, .96f), (.39f, .84f), (.26f, .73f), (0, .73f) };
        // Twelve sides of 30°. angle + 1 at the last side equals a full turn, so the surface
        // closes.
        for (var ring = 0; ring < profile.Length - 1; ring++) for (var angle = 0; angle < sides; angle++)
        {
            (float X, float Y, float Z) At(int r, int a)
            { var p = profile[r]; var ang = a * MathF.PI / 6; return (MathF.Cos(ang) * width * p.Item1, p.Item2 * height, MathF.Sin(ang) * depth * p.Item1); }
            b.Quad(At(ring, angle), At(ring + 1, angle), At(ring + 1, angle + 1), At(ring, angle + 1));
        }
        return b.Mesh(RiftStoneKind.Pillar);
    }

    /// <summary>
    /// The shaft is turned with eight sides, with a flared base and capital from the profile.
    /// </summary>
    private static RiftStoneMesh Column(string id, float width, float height, float depth)
    {
        var b = new Builder(id, 3.5f);
        (float X, float Y)[] profile = { (0, 0), (.5f, 0), (.5f, .05f), (.44f, .08f), (.37f, .11f), (.31f, .15f), (.31f, .84f), (.38f, .87f), (.38f, .90f), (.5f, .95f), (.5f, 1), (0, 1) };
        // The extra π/8 puts the corners at 22.5° off the axes, so a flat side rather than a
        // corner faces each axis.
        for (var ring = 0; ring < profile.Length - 1; ring++) for (var angle = 0; angle < 8; angle++)
        {
            (float X, float Y, float Z) At(int r, int a) { var p = profile[r]; var ang = a * MathF.PI / 4 + MathF.PI / 8; return (MathF.Cos(ang) * width * p.Item1, p.Item2 * height, MathF.Sin(ang) * depth * p.Item1); }
            b.Quad(At(ring, angle), At(ring + 1, angle), At(ring + 1, angle + 1), At(ring, angle + 1));
        }
        return b.Mesh(RiftStoneKind.Pillar);
    }

    /// <summary>
    /// Eight sides with the same π/8 offset as Column. The profile steps in at the waist, flares at
    /// the rim, and drops to a dish at 0.78 inside the lip.
    /// </summary>
    private static RiftStoneMesh Altar(string id, float width, float height, float depth)
    {
        var b = new Builder(id);
        (float X, float Y)[] profile =
        {
            (0f, 0f), (.5f, 0f), (.5f, .13f), (.43f, .18f), (.43f, .28f), (.34f, .34f), (.32f, .67f),
            (.42f, .73f), (.46f, .86f), (.46f, 1f), (.37f, 1f), (.34f, .84f), (.23f, .78f), (0f, .78f)
        };
        for (var ring = 0; ring < profile.Length - 1; ring++) for (var angle = 0; angle < 8; angle++)
        {
            (float X, float Y, float Z) Point(int r, int a)
            {
                var point = profile[r]; var radians = a * MathF.PI / 4 + MathF.PI / 8;
                return (MathF.Cos(radians) * width * point.Item1, height * point.Item2, MathF.Sin(radians) * depth * point.Item1);
            }
            b.Quad(Point(ring, angle), Point(ring + 1, angle), Point(ring + 1, angle + 1), Point(ring, angle + 1));
        }
        return b.Mesh(RiftStoneKind.Pillar);
    }

    private static RiftStoneMesh Wheel(string id, float width, float height, float depth)
    {
        // A rim ring centred at half the height, made of 24 segments of 15°. The width and height
        // copies are what the local Spoke function reads.
        const int segments = 24; var b = new Builder(id); var width2 = width; var height2 = height;
        static (float X, float Y, float Z) Point(int n, float radius, float z, float width, float height)
        { var a = n * MathF.PI / 12; return (MathF.Cos(a) * width * radius, height * (.5f + MathF.Sin(a) * radius), z); }
        for (var segment = 0; segment < segments; segment++)
        {
            // The rim's outer edge is at half the width and height, and its inner edge at 0.37.
            // Back is +Z and front is −Z.
            var outerBack0 = Point(segment, .5f, depth / 2, width2, height2); var outerBack1 = Point(segment + 1, .5f, depth / 2, width2, height2);
            var innerBack0 = Point(segment, .37f, depth / 2, width2, height2); var innerBack1 = Point(segment + 1, .37f, depth / 2, width2, height2);
            var outerFront0 = Point(segment, .5f, -depth / 2, width2, height2); var outerFront1 = Point(segment + 1, .5f, -depth / 2, width2, height2);
            var innerFront0 = Point(segment, .37f, -depth / 2, width2, height2); var innerFront1 = Point(segment + 1, .37f, -depth / 2, width2, height2);
            // The four quads per segment are the back face, the front face, the outer tread and
            // the inner surface.
            b.Quad(outerBack0, outerBack1, innerBack1, innerBack0);
            b.Quad(outerFront0, innerFront0, innerFront1, outerFront1);
            b.Quad(outerBack0, outerFront0, outerFront1, outerBack1);
            b.Quad(innerBack0, innerBack1, innerFront1, innerFront0);
        }
        var spokeRim = Math.Min(width2, height2);
        // Eight spokes every 45°, centred at 0.23 of the smaller size and 0.38 long, so they run
        // from 0.04 to 0.42 of it.
        for (var number = 0; number < 8; number++) Spoke(number * MathF.PI / 4, spokeRim * .23f, spokeRim * .38f, spokeRim * .055f, depth * .7f);
        // A spoke of length 0 radial offset and equal size across makes a square hub. Its depth of
        // 1.6 times the wheel depth lets it stand out of both faces.
        Spoke(0, 0, spokeRim * .2f, spokeRim * .2f, depth * 1.6f);
        return b.Mesh(RiftStoneKind.Pillar);
        // Makes a box along a radial direction: `along` runs outward from the radial centre and
        // `across` is perpendicular to it in the wheel plane, both turned by the spoke angle and
        // raised to the wheel centre.
        void Spoke(float angle, float radial, float length, float thickness, float zDepth)
        {
            // Spokes intentionally pass through the rim and hub.
            var c = MathF.Cos(angle); var s = MathF.Sin(angle); var hl = length / 2; var ht = thickness / 2; var hz = zDepth / 2;
            (float X, float Y, float Z) Point(float along, float across, float z) => (c * (radial + along) - s * across, height2 / 2 + s * (radial + along) + c * across, z);
            var p000 = Point(-hl, -ht, -hz); var p100 = Point(hl, -ht, -hz); var p110 = Point(hl, ht, -hz); var p010 = Point(-hl, ht, -hz);
            var p001 = Point(-hl, -ht, hz); var p101 = Point(hl, -ht, hz); var p111 = Point(hl, ht, hz); var p011 = Point(-hl, ht, hz);
            b.Quad(p001, p101, p111, p011); b.Quad(p000, p010, p110, p100); b.Quad(p000, p100, p101, p001);
            b.Quad(p010, p011, p111, p110); b.Quad(p100, p110, p111, p101); b.Quad(p000, p001, p011, p010);
        }
    }

    /// <summary>
    /// Collects triangles for one mesh. Every Face applies the scale first, so generators work in
    /// unit coordinates while the normals and UVs come from the scaled result.
    /// </summary>
    private sealed class Builder
    {
        /// <summary>
        /// The tile divides world-space coordinates into UVs. The three scale factors stretch each
        /// point before anything else is computed.
        /// </summary>
        private readonly string _id; private readonly float _tile; private readonly float _scaleX; private readonly float _scaleY; private readonly float _scaleZ;
        private readonly List<(float X, float Y, float Z)> _vertices = new(); private readonly List<(float X, float Y, float Z)> _normals = new();
        private readonly List<(float U, float V)> _uv = new(); private readonly List<int> _triangles = new();

        internal Builder(string id, float tile = 3.5f, float scaleX = 1, float scaleY = 1, float scaleZ = 1)
        { _id = id; _tile = tile; _scaleX = scaleX; _scaleY = scaleY; _scaleZ = scaleZ; }

        /// <summary>
        /// Axis-aligned box centred on (x, y, z), with each side wound to face outward.
        /// </summary>
        internal void Box(float x, float y, float z, float width, float height, float depth)
        {
            var hw = width / 2; var hh = height / 2; var hd = depth / 2;
            var p000 = (x - hw, y - hh, z - hd); var p100 = (x + hw, y - hh, z - hd); var p110 = (x + hw, y + hh, z - hd); var p010 = (x - hw, y + hh, z - hd);
            var p001 = (x - hw, y - hh, z + hd); var p101 = (x + hw, y - hh, z + hd); var p111 = (x + hw, y + hh, z + hd); var p011 = (x - hw, y + hh, z + hd);
            Quad(p000, p010, p110, p100); Quad(p001, p101, p111, p011); Quad(p000, p100, p101, p001);
            Quad(p010, p011, p111, p110); Quad(p100, p110, p111, p101); Quad(p000, p001, p011, p010);
        }

        /// <summary>
        /// Box of the given width and depth running from start to end. The width axis lies in the
        /// XY plane and the depth axis is perpendicular to both.
        /// </summary>
        internal void Beam((float X, float Y, float Z) start, (float X, float Y, float Z) end, float width, float depth)
        {
            float ax;
            float ay;
            float az = 0;
            float bx;
            float by;
            float bz;
            var dx = end.X - start.X; var dy = end.Y - start.Y; var dz = end.Z - start.Z; var length = MathF.Sqrt(dx * dx + dy * dy + dz * dz);
            dx /= length; dy /= length; dz /= length;
            // (−dy, dx) is perpendicular to the direction within the XY plane. Dividing by the
            // planar length below keeps it at half the width.
            ax = -dy; ay = dx;
            var lateral = MathF.Sqrt(dx * dx + dy * dy);
            // A beam running along Z has no planar direction, so the width axis falls back to X.
            if (lateral < .001f) { ax = 1; ay = 0; lateral = 1; }
            ax = ax / lateral * width / 2; ay = ay / lateral * width / 2;
            // The depth axis is the direction crossed with the width axis. For example, a beam
            // pointing straight up gets width along −X and depth along +Z.
            bx = dy * az - dz * ay; by = dz * ax - dx * az; bz = dx * ay - dy * ax;
            var bl = MathF.Sqrt(bx * bx + by * by + bz * bz); bx = bx / bl * depth / 2; by = by / bl * depth / 2; bz = bz / bl * depth / 2;

            // Offsets a point by a multiple of each axis. The refs only pass the axis parts in;
            // nothing is changed through them.
            static (float X, float Y, float Z) Corner(
                (float X, float Y, float Z) point,
                float a,
                float b,
                ref float ax,
                ref float bx,
                ref float ay,
                ref float by,
                ref float az,
                ref float bz
            ) => (point.X + a * ax + b * bx, point.Y + a * ay + b * by, point.Z + a * az + b * bz);
            var p000 = Corner(start, -1, -1, ref ax, ref bx, ref ay, ref by, ref az, ref bz); var p100 = Corner(start, 1, -1, ref ax, ref bx, ref ay, ref by, ref az, ref bz);
            var p110 = Corner(start, 1, 1, ref ax, ref bx, ref ay, ref by, ref az, ref bz); var p010 = Corner(start, -1, 1, ref ax, ref bx, ref ay, ref by, ref az, ref bz);
            var q001 = Corner(end, -1, -1, ref ax, ref bx, ref ay, ref by, ref az, ref bz); var q101 = Corner(end, 1, -1, ref ax, ref bx, ref ay, ref by, ref az, ref bz);
            var q111 = Corner(end, 1, 1, ref ax, ref bx, ref ay, ref by, ref az, ref bz); var q011 = Corner(end, -1, 1, ref ax, ref bx, ref ay, ref by, ref az, ref bz);
            Quad(p000, p100, q101, q001); Quad(p100, p110, q111, q101); Quad(p110, p010, q011, q111);
            Quad(p010, p000, q001, q011); Quad(p000, p010, p110, p100); Quad(q001, q101, q111, q011);
        }

        /// <summary>
        /// Turns an (X, Y) profile about the Y axis; X is the radius. side + 1 at the last side is
        /// a full turn, so the surface closes. Profile points on the axis give zero-area triangles,
        /// which Face drops.
        /// </summary>
        internal void Lathe((float X, float Y)[] profile, int sides)
        {
            (float X, float Y, float Z) Point(int r, int side)
            {
                var angle = side * MathF.PI * 2 / sides;
                return (MathF.Cos(angle) * profile[r].X, profile[r].Y, MathF.Sin(angle) * profile[r].X);
            }
            for (var r = 0; r < profile.Length - 1; r++) for (var side = 0; side < sides; side++)
                Quad(Point(r, side), Point(r + 1, side), Point(r + 1, side + 1), Point(r, side + 1));
        }

        // A closed 2-D polygon extruded between two planes. Simple (possibly
        // non-convex) outlines are ear-clipped.
        internal void Prism((float Z, float Y)[] polygon, float front, float back)
        {
            var remaining = new List<int>();
            // Orders the corners so the outline always runs with positive signed area, reversing
            // it when it was given the other way round. The ear test below depends on that
            // direction.
            for (var i = 0; i < polygon.Length; i++) remaining.Add(Signed(polygon) >= 0 ? i : polygon.Length - 1 - i);
            while (remaining.Count > 2)
            {
                var removed = false;
                for (var i = 0; i < remaining.Count; i++)
                {
                    var a = remaining[(i + remaining.Count - 1) % remaining.Count];
                    var b = remaining[i];
                    var c = remaining[(i + 1) % remaining.Count];
                    var ax = polygon[a]; var bx = polygon[b]; var cx = polygon[c];
                    // A corner that turns the wrong way, or is nearly straight, cannot be an ear.
                    // Concave corners are skipped until their neighbours have been clipped.
                    if (Cross(ax, bx, cx) <= 1e-7f) continue;
                    var blocked = false;
                    // An ear is rejected if any other remaining corner lies inside or on its
                    // triangle.
                    foreach (var other in remaining)
                    {
                        if (other == a || other == b || other == c) continue;
                        if (Cross(ax, bx, polygon[other]) >= 0 && Cross(bx, cx, polygon[other]) >= 0 && Cross(cx, ax, polygon[other]) >= 0)
                        { blocked = true; break; }
                    }
                    if (blocked) continue;
                    // Each ear gives one back triangle and one front triangle with reversed order,
                    // so the two caps face opposite ways.
                    Face((ax.Z, ax.Y, back), (bx.Z, bx.Y, back), (cx.Z, cx.Y, back));
                    Face((ax.Z, ax.Y, front), (cx.Z, cx.Y, front), (bx.Z, bx.Y, front));
                    remaining.RemoveAt(i);
                    removed = true;
                    break;
                }
                // Reached only when a full pass finds no ear, for example with a self-crossing
                // outline.
                if (!removed) throw new InvalidOperationException("Mine prop contains an invalid solid profile.");
            }
            // Side walls follow the same ordered loop as the caps, so their winding agrees. In the
            // reversed case, b is the next corner in that reversed order.
            for (var i = 0; i < polygon.Length; i++)
            {
                var a = polygon[Signed(polygon) >= 0 ? i : polygon.Length - 1 - i];
                var b = polygon[Signed(polygon) >= 0 ? (i + 1) % polygon.Length : (polygon.Length - 2 - i + polygon.Length) % polygon.Length];
                Quad((a.Z, a.Y, front), (b.Z, b.Y, front), (b.Z, b.Y, back), (a.Z, a.Y, back));
            }

            static float Cross((float Z, float Y) a, (float Z, float Y) b, (float Z, float Y) c)
                => (b.Z - a.Z) * (c.Y - a.Y) - (b.Y - a.Y) * (c.Z - a.Z);
            static float Signed((float Z, float Y)[] polygon)
            {
                var sum = 0f;
                for (var i = 0; i < polygon.Length; i++) { var a = polygon[i]; var b = polygon[(i + 1) % polygon.Length]; sum += a.Z * b.Y - b.Z * a.Y; }
                return sum;
            }
        }

        /// <summary>
        /// Splits the quad along the a–c diagonal. The point order decides which way both triangles
        /// face.
        /// </summary>
        internal void Quad((float X, float Y, float Z) a, (float X, float Y, float Z) b, (float X, float Y, float Z) c, (float X, float Y, float Z) d)
        { Face(a, b, c); Face(a, c, d); }

        /// <summary>
        /// Adds one flat-shaded triangle as three new vertices, with nothing shared. The normal is
        /// (b − a) × (c − a) of the scaled points, so the order of a, b, c sets the facing.
        /// </summary>
        internal void Face((float X, float Y, float Z) a, (float X, float Y, float Z) b, (float X, float Y, float Z) c)
        {
            a = (a.X * _scaleX, a.Y * _scaleY, a.Z * _scaleZ);
            b = (b.X * _scaleX, b.Y * _scaleY, b.Z * _scaleZ);
            c = (c.X * _scaleX, c.Y * _scaleY, c.Z * _scaleZ);
            var ux = b.X - a.X; var uy = b.Y - a.Y; var uz = b.Z - a.Z;
            var vx = c.X - a.X; var vy = c.Y - a.Y; var vz = c.Z - a.Z;
            var nx = uy * vz - uz * vy; var ny = uz * vx - ux * vz; var nz = ux * vy - uy * vx;
            var unit = MathF.Sqrt(nx * nx + ny * ny + nz * nz);
            // Zero-area triangles are dropped, such as where lathe or fan points meet on the axis,
            // because they have no usable normal.
            if (unit < 1e-7f) return;
            var normal = (nx / unit, ny / unit, nz / unit);
            foreach (var vertex in new[] { a, b, c })
            {
                _triangles.Add(_vertices.Count); _vertices.Add(vertex); _normals.Add(normal);
                // The UV projection follows the dominant normal axis: mostly up or down uses (X,
                // Z), mostly along X uses (Z, Y), anything else uses (X, Y). All are divided by
                // the tile. For example, with tile 3.5 a top vertex at X = 7 gets U = 2.
                _uv.Add(Math.Abs(normal.Item2) > .6f ? (vertex.X / _tile, vertex.Z / _tile) : Math.Abs(normal.Item1) > .6f ? (vertex.Z / _tile, vertex.Y / _tile) : (vertex.X / _tile, vertex.Y / _tile));
            }
        }

        /// <summary>
        /// Copies the collected lists into a mesh with the chosen kind and this builder's id.
        /// </summary>
        internal RiftStoneMesh Mesh(RiftStoneKind kind) => new(_id, kind, _vertices.ToArray(), _triangles.ToArray(), _uv.ToArray(), _normals.ToArray(), 0, 0);
    }
}
