/*
 * Builds the supported shapes of a connector run between two endpoint planes as plain triangle
 * meshes, then hands out those prebuilt instances. At type initialisation CreateWarmLayouts
 * enumerates each allowed mix of outdoor flags, planes, headroom and snow gateway profile and runs
 * the private constructor for it. The constructor derives the style, Key, roof and floor spans,
 * then appends Box, Wedge and Bank surfaces built through the nested Faces accumulator. Create
 * only validates its arguments and returns the matching instance from WarmLayouts. ContentHash
 * digests the constants and every layout's geometry, so it must stay declared below WarmLayouts
 * because static initialisers run in textual order.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Beyond.Core
{
    /// <summary>
    /// Complete warmed room family for the lower-biome Rift gateway sockets. Endpoints sit on
    /// the start planes 28 or 32 and the end planes 40 or 44 with 8 or 12 meters of headroom;
    /// outdoor endpoints keep the planes 28 and 44.
    /// </summary>
    public sealed class RiftConnectorLayout
    {
        /// <summary>
        /// Written first into ContentHash, so changing it changes the hash even when the geometry
        /// is identical.
        /// </summary>
        public const string Revision = "rift-connectors-3-solid-gateway-roof-returns";
        public const float IndoorFloorHalfWidth = 6f;
        public const float OutdoorFloorHalfWidth = 7.5f;

        /// <summary>
        /// Each name is fed into ContentHash in this order.
        /// </summary>
        public static IReadOnlyList<string> NativeSources { get; } = Array.AsReadOnly(new[]
        {
            "MountainKit_int_floor_2x2",
            "stone_wall_2x1"
        });

        /// <summary>
        /// Built once, before ContentHash, which reads it; Create scans it in this order and
        /// returns the first match.
        /// </summary>
        public static IReadOnlyList<RiftConnectorLayout> WarmLayouts { get; } = CreateWarmLayouts();

        public RiftConnectorStyle Style { get; }
        public bool StartOutdoor { get; }
        public bool EndOutdoor { get; }
        public bool StartSnow { get; }
        public bool EndSnow { get; }
        public RiftNaturalGateway? StartGateway { get; }
        public RiftNaturalGateway? EndGateway { get; }

        /// <summary>Globally unambiguous warming/cache discriminator for both endpoint planes.</summary>
        public string Key { get; }
        /// <summary>Corner connectors remain outdoor grasslands, so their sheltered run has no roof.</summary>
        public bool HasRoof { get; }
        /// <summary>Local roof overlap; indoor endpoints retain local zero.  Mixed runs have no gaps.</summary>
        public int RoofStart { get; }
        public int RoofEnd { get; }
        /// <summary>Local interior floor; outdoor endpoints extend to local zero for the natural approach.</summary>
        public int IndoorFloorStart { get; }
        public int IndoorFloorEnd { get; }
        public ReadOnlyCollection<RiftStoneRoomSurface> Surfaces { get; }

        /// <summary>
        /// Long maritime ceiling return for roofed outdoor endpoints. It now spans the outdoor
        /// entry and the whole indoor half of the run, so there is a continuous overhang above
        /// the cliffs marking the threshold.
        /// </summary>
        public float ShelterStart => Style != RiftConnectorStyle.OutdoorIndoor ? RoofStart : Start + 30.9f - 28f;
        /// <summary>
        /// Worked example: an indoor-to-outdoor run ending at 44 shelters up to 44 - 30.9 + 28 =
        /// 41.1; other styles fall back to RoofEnd, just as ShelterStart falls back to RoofStart.
        /// </summary>
        public float ShelterEnd => Style != RiftConnectorStyle.IndoorOutdoor ? RoofEnd : End - 30.9f + 28f;

        /// <summary>
        /// Endpoint-relative wetness in [0,1]. Returns exactly zero for indoor connectors and
        /// one for complete outdoor connectors.
        /// </summary>
        public float OutdoorAmountAt(float localZ)
        {
            // NaN and infinite positions yield 0 for every style, not only for indoor runs.
            if (float.IsNaN(localZ) || float.IsInfinity(localZ) || Style == RiftConnectorStyle.IndoorIndoor) return 0f;
            if (Style == RiftConnectorStyle.OutdoorOutdoor) return 1f;
            // For an outdoor start at 28, ShelterStart is 30.9, so t = (30.9 - z) / 2.9: 1 at the
            // socket and 0 at 30.9. For an indoor-to-outdoor run ending at 44, t = (z - 41.1) /
            // 2.9.
            float outside = StartOutdoor
                ? (ShelterStart - localZ) / (ShelterStart - Start)
                : (localZ - ShelterEnd) / (End - ShelterEnd);
            outside = Math.Max(0f, Math.Min(1f, outside));
            // Smoothstep 3t² - 2t³ on the clamped value gives zero slope at both ends; z = 29.45
            // gives t = 0.5 and a result of 0.5.
            return outside * outside * (3f - 2f * outside);
        }

        /// <summary>
        /// Private; only CreateWarmLayouts calls it. Start, End and Height are assigned before any
        /// geometry is built because FloorHalfWidth and the eave maths read the properties.
        /// </summary>
        private RiftConnectorLayout(
            bool startOutdoor,
            bool endOutdoor,
            int start,
            int end,
            int height,
            bool startSnow,
            bool endSnow,
            RiftNaturalGateway? startGateway,
            RiftNaturalGateway? endGateway)
        {
            StartOutdoor = startOutdoor;
            EndOutdoor = endOutdoor;
            Start = start;
            End = end;
            Height = height;
            StartSnow = startSnow;
            EndSnow = endSnow;
            StartGateway = startGateway;
            EndGateway = endGateway;
            // The two outdoor flags map one-to-one onto the four styles.
            Style = startOutdoor
                ? endOutdoor ? RiftConnectorStyle.OutdoorOutdoor : RiftConnectorStyle.OutdoorIndoor
                : endOutdoor ? RiftConnectorStyle.IndoorOutdoor : RiftConnectorStyle.IndoorIndoor;
            // Example: an indoor-to-indoor run from 28 to 40 with headroom 8 and no snow gives the
            // prefix, then the style byte, then /28/40/8/00/earth/earth. Absent gateways are
            // written as earth here but as an empty string in ContentHash.
            Key = "rift-connectors-3-solid-gateway-roof-returns/"
                + ((byte)Style).ToString() + '/' + start + '/' + end + '/' + height + '/'
                + (startSnow ? '1' : '0') + (endSnow ? '1' : '0') + '/'
                + (startGateway?.MeshId ?? "earth") + '/' + (endGateway?.MeshId ?? "earth");
            // Only the fully outdoor style is roofless.
            HasRoof = Style != RiftConnectorStyle.OutdoorOutdoor;

            // Integer division rounds the sheltered length down to an even number: 28→44 gives 8,
            // 28→40 gives 6, 32→44 gives 6, and 32→40 gives 4.
            int shelteredEnd = ((end - start) / 4) * 2;
            RoofStart = start;
            RoofEnd = end;
            // The roof keeps only the indoor end: outdoor 28 to indoor 40 is roofed from 34, and
            // to indoor 44 from 36.
            if (Style == RiftConnectorStyle.OutdoorIndoor) RoofStart = end - shelteredEnd;
            // Indoor 28 to outdoor 44 is roofed up to 36; from 32 it is roofed up to 38.
            if (Style == RiftConnectorStyle.IndoorOutdoor) RoofEnd = start + shelteredEnd;

            IndoorFloorStart = start;
            IndoorFloorEnd = end;
            // The indoor floor keeps the last 4 meters before the indoor socket, for example
            // 36..40 when the run ends at 40.
            if (Style == RiftConnectorStyle.OutdoorIndoor) IndoorFloorStart = end - 4;
            if (Style == RiftConnectorStyle.IndoorOutdoor) IndoorFloorEnd = start + 4;

            var surfaces = new List<RiftStoneRoomSurface>();
            // Outdoor endpoints use local zero; indoor endpoints leave room for the stone threshold.
            if (Style != RiftConnectorStyle.IndoorIndoor)
            {
                // For outdoor 28 to indoor 40 the earth path covers 28..34 and stops 2 meters
                // short of the indoor floor, leaving that gap to the threshold. For indoor 28 to
                // outdoor 44 it covers 34..44. A fully outdoor run covers the whole span.
                float clayStart = startOutdoor ? start : IndoorFloorEnd + 2;
                float clayEnd = endOutdoor ? end : IndoorFloorStart - 2;
                surfaces.Add(Box("Worn earth path between exact socket planes", -FloorHalfWidth, FloorHalfWidth, clayStart, clayEnd, -0.8f, 0f, false));
                // The threshold fills exactly the 2 meter gap, here 34..36, flush with the path at
                // -0.8..0.
                if (Style == RiftConnectorStyle.OutdoorIndoor) surfaces.Add(Box("Broken stone threshold", -FloorHalfWidth, FloorHalfWidth, IndoorFloorStart - 2, IndoorFloorStart, -0.8f, 0f, true));
                else if (Style == RiftConnectorStyle.IndoorOutdoor) surfaces.Add(Box("Broken stone threshold", -FloorHalfWidth, FloorHalfWidth, IndoorFloorEnd, IndoorFloorEnd + 2, -0.8f, 0f, true));
                // Roof and cheek returns are added only for mixed runs; the fully outdoor style
                // gets just path and banks.
                if (Style == RiftConnectorStyle.OutdoorIndoor || Style == RiftConnectorStyle.IndoorOutdoor)
                {
                    // The roof return starts this far in from the outdoor socket.
                    const float roofOverhang = 30.9f - 28f;
                    // The return runs from the outdoor socket to the sheltered roof, with a cheek
                    // return on each side below it.
                    float eaveStart = startOutdoor ? Start + roofOverhang : RoofEnd;
                    // Outdoor 28 to indoor 40 gives an eave from 30.9 to 34, ending where the roof
                    // starts. Indoor 28 to outdoor 44 gives 36 to 41.1, starting where the roof
                    // ends.
                    float eaveEnd = startOutdoor ? RoofStart : End - roofOverhang;
                    // The underside is 0.4 higher at the outdoor end, so the return slopes up
                    // towards the opening. leftEave applies at eaveStart and rightEave at eaveEnd.
                    float leftEave = startOutdoor ? Height + 0.4f : Height;
                    float rightEave = endOutdoor ? Height + 0.4f : Height;
                    // A stone slab 1.1 thick spanning the full floor width, flagged as ceiling.
                    surfaces.Add(Wedge("Solid stone gateway roof return", -FloorHalfWidth, FloorHalfWidth, eaveStart, eaveEnd, leftEave, rightEave, leftEave + 1.1f, rightEave + 1.1f, ceiling: true));
                    foreach (int side in new[] { -1, 1 })
                    {
                        // Each cheek is 1 meter wide just outside the floor, for example x
                        // -8.5..-7.5 and 7.5..8.5 at the 7.5 outdoor half width. Cheeks rise from
                        // the path bottom to the slab top.
                        surfaces.Add(Wedge("Solid stone gateway cheek return", side < 0 ? -FloorHalfWidth - 1f : FloorHalfWidth, side < 0 ? -FloorHalfWidth : FloorHalfWidth + 1f, eaveStart, eaveEnd, -0.8f, -0.8f, leftEave + 1.1f, rightEave + 1.1f, ceiling: false));
                    }
                }

                // Continue the outdoor bank through the indoor connector end so it meets
                // the room wall instead of terminating as a floating straight face.
                float bankStart = Style == RiftConnectorStyle.IndoorOutdoor ? RoofEnd : start;
                // Banks run over the unroofed stretch, here 28..34 for outdoor 28 to indoor 40 and
                // 36..44 for indoor 28 to outdoor 44. A fully outdoor run gets banks along its
                // whole length.
                float bankEnd = Style == RiftConnectorStyle.OutdoorIndoor ? RoofStart : end;
                // Side -1 is built as a mirrored copy of the +1 profile.
                foreach (int side in new[] { -1, 1 }) surfaces.Add(Bank(side, bankStart, bankEnd));
            }

            // Surface order is fixed (path, threshold, roof, cheeks, banks) and ContentHash
            // depends on it.
            Surfaces = surfaces.AsReadOnly();
        }

        /// <summary>
        /// Always returns a shared instance from WarmLayouts or throws; no new layout is built
        /// here. Natural indices are ignored for endpoints without snow.
        /// </summary>
        public static RiftConnectorLayout Create(
            bool startOutdoor,
            bool endOutdoor,
            int start,
            int end,
            int height,
            bool startSnow = false,
            bool endSnow = false,
            int startNaturalIndex = -1,
            int endNaturalIndex = -1)
        {
            // These checks mirror the filter in CreateWarmLayouts: outdoor starts must sit on 28,
            // outdoor ends on 44, and snow needs an outdoor endpoint.
            if ((start != 28 && start != 32)
                || (end != 40 && end != 44)
                || (height != 8 && height != 12)
                || (startOutdoor && start != 28)
                || (endOutdoor && end != 44)
                || (startSnow && !startOutdoor)
                || (endSnow && !endOutdoor))
            {
                throw new ArgumentException("Unsupported Rift connector endpoint planes or headroom.");
            }
            // Resolves an index of -1 to the default profile and throws for profiles that were
            // never warmed.
            var startGateway = SnowGateway(startSnow, startNaturalIndex, height);
            var endGateway = SnowGateway(endSnow, endNaturalIndex, height);
            // Native call sites may pass natural -1; warmed cache identity uses actual profiles.
            foreach (var candidate in WarmLayouts)
            {
                // Gateways are matched by MeshId, so two index values resolving to the same mesh
                // find the same layout.
                if (candidate.StartOutdoor == startOutdoor && candidate.EndOutdoor == endOutdoor
                    && candidate.Start == start && candidate.End == end && candidate.Height == height
                    && candidate.StartSnow == startSnow && candidate.EndSnow == endSnow
                    && candidate.StartGateway?.MeshId == startGateway?.MeshId && candidate.EndGateway?.MeshId == endGateway?.MeshId) return candidate;
            }
            throw new ArgumentException("Rift connector is not a warmed endpoint configuration.");
        }

        /// <summary>
        /// Native half widths: complete indoor corners keep six meters; any outdoor endpoint
        /// uses the long approach width.
        /// </summary>
        public static float HalfWidth(bool startOutdoor, bool endOutdoor) =>
            startOutdoor || endOutdoor ? OutdoorFloorHalfWidth : IndoorFloorHalfWidth;

        /// <summary>
        /// Any outdoor endpoint gives 7.5, otherwise 6; the constructor reads this for every path,
        /// threshold and cheek width.
        /// </summary>
        public float FloorHalfWidth => HalfWidth(StartOutdoor, EndOutdoor);
        public const float OutdoorRetentionHalfWidth = 11f;
        public const float IndoorRetentionHalfWidth = 6f;
        /// <summary>Native support-radar height width, including the outer lip of the outdoor bank.</summary>
        public static float RetentionWidth(bool startOutdoor, bool endOutdoor) =>
            startOutdoor || endOutdoor ? OutdoorRetentionHalfWidth : IndoorRetentionHalfWidth;
        /// <summary>
        /// Any outdoor endpoint gives 11, enough to contain the bank's outer x of 10.4; fully
        /// indoor runs give 6.
        /// </summary>
        public float RetentionHalfWidth => RetentionWidth(StartOutdoor, EndOutdoor);
        public int Start { get; }
        public int End { get; }
        public int Height { get; }

        /// <summary>
        /// The same eight-corner, six-quad topology as Wedge, but with flat top and bottom heights
        /// and a selectable material.
        /// </summary>
        internal static RiftStoneRoomSurface Box(string label, float left, float right, float start, float end, float bottom, float top, bool stone, bool ceiling = false)
        {
            var f = new Faces(stone, ceiling: ceiling);
            // Corners 0-3 lie on the start plane and 4-7 on the end plane, each ordered
            // bottom-left, bottom-right, top-right, top-left.
            var v = new (float x, float y, float z)[] { (left, bottom, start), (right, bottom, start), (right, top, start), (left, top, start), (left, bottom, end), (right, bottom, end), (right, top, end), (left, top, end) };
            f.Quad(v[0], v[3], v[2], v[1]);
            f.Quad(v[4], v[5], v[6], v[7]);
            f.Quad(v[0], v[1], v[5], v[4]);
            f.Quad(v[3], v[7], v[6], v[2]);
            f.Quad(v[0], v[4], v[7], v[3]);
            f.Quad(v[1], v[2], v[6], v[5]);
            return f.Surface(label);
        }

        /// <summary>
        /// A box whose bottom and top heights vary linearly from start to end; it is always stone.
        /// </summary>
        private static RiftStoneRoomSurface Wedge(
            string label,
            float left,
            float right,
            float start,
            float end,
            float bottomStart,
            float bottomEnd,
            float topStart,
            float topEnd,
            bool ceiling)
        {
            var f = new Faces(stone: true, ceiling: ceiling);
            var v = new (float x, float y, float z)[]
            {
                (left, bottomStart, start), (right, bottomStart, start), (right, topStart, start), (left, topStart, start),
                (left, bottomEnd, end), (right, bottomEnd, end), (right, topEnd, end), (left, topEnd, end)
            };
            f.Quad(v[0], v[3], v[2], v[1]);
            f.Quad(v[4], v[5], v[6], v[7]);
            f.Quad(v[0], v[1], v[5], v[4]);
            f.Quad(v[3], v[7], v[6], v[2]);
            f.Quad(v[0], v[4], v[7], v[3]);
            f.Quad(v[1], v[2], v[6], v[5]);
            return f.Surface(label);
        }

        /// <summary>
        /// A hollow tube swept along z from rings of six profile points, closed by fans at both
        /// ends.
        /// </summary>
        private static RiftStoneRoomSurface Bank(int side, float start, float end)
        {
            var f = new Faces(stone: true, mirror: side < 0);
            // Rings are spaced about 2 meters apart: a 28..34 bank has ceil(3) + 1 = 4 rings, at
            // 28, 30, 32 and 34.
            int rows = (int)Math.Ceiling((end - start) / 2f) + 1;
            var rings = new (float x, float y, float z)[rows][];
            for (int row = 0; row < rows; row++)
            {
                float z = start + (end - start) * row / (rows - 1);
                float local = (z - start) * 0.67f;
                // Small sine offsets move the upper three profile points by up to ±0.24, so the
                // crest wobbles along the run. They are fixed functions of z, so the mesh stays
                // deterministic.
                float distance = 7.6f + 0.24f * (float)Math.Sin(local + 0.8f);
                float apex = 6.8f + 0.14f * (float)Math.Sin(local - 0.5f);
                float tail = 5.6f + 0.16f * (float)Math.Sin(local + 0.3f);
                // Profile runs from the inner floor edge at x 7.5 out to 10.4, up a vertical face
                // to 3.2, then over a crest near 7.6 and back down to the floor edge.
                rings[row] = new[]
                {
                    (7.5f, -0.8f, z), (10.4f, -0.8f, z), (10.4f, 3.2f, z),
                    (9.65f, distance, z), (8.7f, apex, z),
                    (7.5f, tail, z)
                };
                // The first ring has nothing behind it to join.
                if (row == 0) continue;
                for (int j = 0; j < 6; j++)
                {
                    // The modulo closes the tube by joining point 5 back to point 0.
                    f.Quad(rings[row - 1][j], rings[row - 1][(j + 1) % 6], rings[row][(j + 1) % 6], rings[row][j]);
                }
            }
            // Four fan triangles from point 0 cap each six-point ring; the end cap uses the
            // opposite order so the two caps face opposite ways.
            for (int j = 1; j < 5; j++)
            {
                f.Triangle(rings[0][0], rings[0][j + 1], rings[0][j]);
                f.Triangle(rings[rows - 1][0], rings[rows - 1][j], rings[rows - 1][j + 1]);
            }
            return f.Surface(side < 0 ? "West fractured open path bank" : "East fractured open path bank");
        }

        /// <summary>
        /// Accumulates triangles for one surface; each triangle gets three fresh vertices, so
        /// normals and UVs are never shared across faces.
        /// </summary>
        private sealed class Faces
        {
            private readonly bool _stone;
            private readonly bool _mirror;
            private readonly bool _ceiling;
            private readonly List<(float, float, float)> _vertices = new List<(float, float, float)>();
            private readonly List<(float, float)> _uv = new List<(float, float)>();
            private readonly List<int> _triangles = new List<int>();
            internal Faces(bool stone, bool mirror = false, bool ceiling = false) { _stone = stone; _mirror = mirror; _ceiling = ceiling; }
            internal void Quad((float x, float y, float z) a, (float x, float y, float z) b, (float x, float y, float z) c, (float x, float y, float z) d)
            {
                Triangle(a, b, c);
                Triangle(a, c, d);
            }
            internal void Triangle((float x, float y, float z) a, (float x, float y, float z) b, (float x, float y, float z) c)
            {
                if (_mirror)
                {
                    // Negating x reflects the triangle, which reverses its winding; swapping b and
                    // c restores it, keeping mirrored faces pointing the same way.
                    a = (-a.x, a.y, a.z); b = (-b.x, b.y, b.z); c = (-c.x, c.y, c.z);
                    var swap = c; c = b; b = swap;
                }
                float ax = b.x - a.x, ay = b.y - a.y, az = b.z - a.z;
                float bx = c.x - a.x, by = c.y - a.y, bz = c.z - a.z;
                // Absolute cross-product components only pick the dominant axis for the UV
                // projection; they are not passed on as normals.
                float nx = Math.Abs(ay * bz - az * by);
                float ny = Math.Abs(az * bx - ax * bz);
                float nz = Math.Abs(ax * by - ay * bx);
                // Stone tiles every 3.5 meters and earth every 12.
                float scale = _stone ? 3.5f : 12f;
                foreach (var v in new[] { a, b, c })
                {
                    _triangles.Add(_vertices.Count);
                    _vertices.Add(v);
                    // Mostly horizontal faces project onto x/z, faces facing x onto z/y, and the
                    // rest onto x/y. Ties go to y first, then to x.
                    _uv.Add(ny >= nx && ny >= nz ? (v.x / scale, v.z / scale)
                        : (nx >= nz ? (v.z / scale, v.y / scale) : (v.x / scale, v.y / scale)));
                }
            }
            /// <summary>
            /// Vertices, triangle indices and UVs stay aligned one-to-one because Triangle appends
            /// all three together.
            /// </summary>
            internal RiftStoneRoomSurface Surface(string label) => new RiftStoneRoomSurface(label, _vertices, _triangles, _uv, _stone, ceiling: _ceiling);
        }

        /// <summary>
        /// Any change to constants, gateway content, enumeration order or a single vertex, normal
        /// or UV changes this hash.
        /// </summary>
        public static string ContentHash { get; } = RiftDigest.Compute(writer =>
        {
            writer.Write(Revision);
            writer.Write(IndoorFloorHalfWidth);
            writer.Write(OutdoorFloorHalfWidth);
            writer.Write(RiftNaturalGateway.ContentHash);
            writer.Write(IndoorRetentionHalfWidth);
            writer.Write(OutdoorRetentionHalfWidth);
            foreach (var source in NativeSources) writer.Write(source);
            foreach (var layout in WarmLayouts)
            {
                writer.Write(layout.Key);
                writer.Write(layout.StartSnow);
                writer.Write(layout.EndSnow);
                writer.Write(layout.RoofStart);
                writer.Write(layout.RoofEnd);
                // Absent gateways are written as an empty string here, whereas Key spells them as
                // earth.
                writer.Write(layout.StartGateway?.MeshId ?? "");
                writer.Write(layout.EndGateway?.MeshId ?? "");
                writer.Write(layout.IndoorFloorStart);
                writer.Write(layout.IndoorFloorEnd);
                foreach (var surface in layout.Surfaces)
                {
                    writer.Write(surface.Label);
                    writer.Write(surface.Stone);
                    writer.Write(surface.Ceiling);
                    writer.Write(surface.Vertices.Count);
                    writer.Write(surface.Triangles.Count);
                    for (int i = 0; i < surface.Vertices.Count; i++)
                    {
                        var vertex = surface.Vertices[i];
                        var normal = surface.Normals[i];
                        var uv = surface.UV[i];
                        writer.Write(vertex.X);
                        writer.Write(vertex.Y);
                        writer.Write(vertex.Z);
                        writer.Write(normal.X);
                        writer.Write(normal.Y);
                        writer.Write(normal.Z);
                        writer.Write(uv.U);
                        writer.Write(uv.V);
                    }
                    foreach (var index in surface.Triangles) writer.Write(index);
                }
            }
        });

        /// <summary>
        /// Nested loop order fixes the order of WarmLayouts, which in turn fixes Create's first
        /// match and ContentHash.
        /// </summary>
        private static IReadOnlyList<RiftConnectorLayout> CreateWarmLayouts()
        {
            var layouts = new List<RiftConnectorLayout>();
            foreach (bool startOutdoor in new[] { false, true })
            foreach (bool endOutdoor in new[] { false, true })
            foreach (bool startSnow in new[] { false, true })
            foreach (bool endSnow in new[] { false, true })
            foreach (int start in new[] { 28, 32 })
            foreach (int end in new[] { 40, 44 })
            foreach (int height in new[] { 8, 12 })
            {
                // Skips the same combinations that Create rejects, so every accepted argument set
                // has a warmed counterpart.
                if ((startOutdoor && start != 28)
                    || (endOutdoor && end != 44)
                    || (startSnow && !startOutdoor) || (endSnow && !endOutdoor)) continue;
                // Non-snow endpoints contribute one -1 entry, so only snow endpoints multiply
                // layouts per profile.
                foreach (var startSource in SnowSources(startSnow, height))
                foreach (var endSource in SnowSources(endSnow, height))
                    layouts.Add(new RiftConnectorLayout(startOutdoor, endOutdoor, start, end, height, startSnow, endSnow, SnowGateway(startSnow, startSource, height), SnowGateway(endSnow, endSource, height)));
            }
            return layouts.AsReadOnly();
        }

        private static IEnumerable<int> SnowSources(bool snow, int height)
        {
            // Non-snow endpoints yield the single value -1, which SnowGateway turns into null.
            if (!snow) { yield return -1; yield break; }
            // Every snow profile is warmed; profiles 23..25 only with the tall headroom.
            for (int index = 0; index < 31; index++)
            {
                if (RiftOutdoorDressing.StyleFor(index) != RiftOutdoorStyle.Snow) continue;
                // Profiles 23..25 are heavy and are skipped for the 8 meter headroom.
                if (index >= 23 && index <= 25 && height < 12) continue;
                yield return index;
            }
        }

        private static RiftNaturalGateway? SnowGateway(bool snow, int index, int height)
        {
            if (!snow) return null;
            // A -1 from native callers defaults to profile 3, which then passes through the same
            // checks as any other index.
            if (index == -1) index = 3;
            if (index < 0 || index >= 31 || RiftOutdoorDressing.StyleFor(index) != RiftOutdoorStyle.Snow
                || (index >= 23 && index <= 25 && height < 12)) throw new ArgumentException("Unsupported snow gateway profile or heavy endpoint headroom.");
            // The flag passed along is true exactly for the heavy profiles 23..25.
            return RiftNaturalGateway.For(index, index >= 23 && index <= 25);
        }
    }
}
