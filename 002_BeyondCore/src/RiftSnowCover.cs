/*
 * Works out which parts of snowy outdoor rooms and connectors carry exposed snow and which stay
 * bare under overhead rock. Shelter geometry (gateway meshes, natural sections, gateway
 * transitions, connector ceilings and roofs) becomes a Coverage: a list of Cover prisms, each
 * bounded by edge planes in XZ and often by an underside plane just below its roof. SnowAt and
 * ConnectorSnowAt test a single point against those prisms. Surfaces, PlacedStoneSurfaces and
 * ConnectorSurfaces run Partition, which clips each upward-facing triangle against the prisms and
 * regroups the pieces into snow and bare surfaces. Coverage and partition results are cached per
 * blueprint or connector layout under a per-object lock, and Warm fills those caches ahead of use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Beyond.Core {
    /// <summary>Outdoor snow shelters. Find the natural barrier for a room or connector, clip exposed snow, and keep the shelter under it bare.</summary>
    public static class RiftSnowCover {
        public const string Revision = "rift-snow-2-recessed-gateway-shelter";
        public const float MinimumTopNormal = 0.55f;
        public const float OverheadClearance = 0.035f;
        public const int MaximumVerticesPerPart = 12000;
        public const int MaximumParts = 16;
        /// <summary>
        /// ConditionalWeakTable ties each state to its blueprint or layout without keeping the key
        /// alive, so a cache is dropped once its key is collected.
        /// </summary>
        static readonly ConditionalWeakTable<RiftRoomBlueprint, RoomState> Rooms = new();
        static readonly ConditionalWeakTable<RiftConnectorLayout, ConnectorState> Connectors = new();
        /// <summary>
        /// The digest covers the revision tag, the four tuning constants and the gateway and
        /// transition hashes, so a new tuning value belongs in this list too.
        /// </summary>
        public static string ContentHash { get; } = RiftDigest.Compute(writer => {
            writer.Write(Revision);
            writer.Write(MinimumTopNormal);
            writer.Write(OverheadClearance);
            writer.Write(MaximumVerticesPerPart);
            writer.Write(MaximumParts);
            writer.Write(RiftNaturalGateway.ContentHash);
            writer.Write(RiftGatewayTransition.ContentHash);
        });

        /// <summary>
        /// GetValue creates at most one state per key even under races, so every caller shares the
        /// same RoomState and Gate.
        /// </summary>
        static RoomState State(RiftRoomBlueprint room) => Rooms.GetValue(room, _ => new RoomState());
        static ConnectorState State(RiftConnectorLayout layout) => Connectors.GetValue(layout, _ => new ConnectorState());
        /// <summary>
        /// Every triangle of the gateways, sections and transitions becomes a roof cover, ground
        /// included. A point lying on the terrain sits 0.035 above its own triangle's underside
        /// plane, so terrain shelters only what lies below it by more than the clearance.
        /// </summary>
        static Coverage BuildShelters(RiftRoomBlueprint source) {
            Coverage result = new();
            if (source.Natural == null) return result;
            RiftNaturalGateway sharedGateway = RiftNaturalGateway.For(source);
            // Bits 0 to 3 of Openings select sockets, and the one shared gateway mesh is placed at
            // each open socket by Transform(index, ...).
            for (int index = 0; index < 4; index++) {
                if (!source.Openings.HasFlag((RiftSocket)(1 << index))) continue;
                for (int t = 0; t < sharedGateway.Mesh.Triangles.Length; t += 3) {
                    RiftStoneMesh sourceMesh = sharedGateway.Mesh;
                    result.RoofTriangle(
                        sharedGateway.Transform(index, sourceMesh.Vertices[sourceMesh.Triangles[t]]),
                        sharedGateway.Transform(index, sourceMesh.Vertices[sourceMesh.Triangles[t + 1]]),
                        sharedGateway.Transform(index, sourceMesh.Vertices[sourceMesh.Triangles[t + 2]]));
                }
            }
            foreach (RiftNaturalSection section in source.Natural.Sections)
                for (int t = 0; t < section.Triangles.Count; t += 3)
                    result.RoofTriangle(section.Vertices[section.Triangles[t]], section.Vertices[section.Triangles[t + 1]], section.Vertices[section.Triangles[t + 2]]);
            foreach (RiftStoneRoomSurface transition in RiftGatewayTransition.Build(source))
                for (int t = 0; t < transition.Triangles.Count; t += 3)
                    result.RoofTriangle(transition.Vertices[transition.Triangles[t]], transition.Vertices[transition.Triangles[t + 1]], transition.Vertices[transition.Triangles[t + 2]]);
            return result;
        }
        /// <summary>
        /// Builds the coverage once under Gate. Surfaces calls this while already holding the same
        /// Gate, which works because C# lock is reentrant.
        /// </summary>
        static Coverage Shelters(RiftRoomBlueprint room) { RoomState state = State(room); lock (state.Gate) return state.Coverage ??= BuildShelters(room); }
        public static RiftStoneRoomLayout Layout(RiftRoomBlueprint room) { RoomState state = State(room); lock (state.Gate) return state.Layout ??= RiftStoneRoomLayout.Build(room); }
        /// <summary>Prepare all cached shelter, surface, and placement results on a worker thread.</summary>
        public static void Warm(RiftRoomBlueprint room) {
            // Rooms without natural terrain or snow style have nothing to prepare.
            if (room.Natural == null || RiftOutdoorDressing.StyleFor(room.Template.NaturalIndex) != RiftOutdoorStyle.Snow) return;
            RiftStoneRoomLayout layout = Layout(room); foreach (RiftStoneRoomSurface surface in layout.Surfaces) Surfaces(room, surface);
            foreach (RiftStoneRoomPlacement placement in layout.Placements) PlacedStoneSurfaces(room, placement);
        }
        public static void Warm(RiftConnectorLayout layout) {
            if (!layout.StartSnow && !layout.EndSnow) return;
            foreach (RiftStoneRoomSurface surface in layout.Surfaces) ConnectorSurfaces(layout, surface);
        }
        public static bool SnowAt(RiftRoomBlueprint room, float x, float z) {
            // Points outside the ±28 square report no snow. The sample height is the terrain
            // height at (x, z), so only covers more than 0.035 above the ground can shelter it.
            if (room.Natural == null || RiftOutdoorDressing.StyleFor(room.Template.NaturalIndex) != RiftOutdoorStyle.Snow || Math.Abs(x) > 28f || Math.Abs(z) > 28f) return false;
            return !Shelters(room).Sheltered((x, room.Natural.HeightAt(x, z), z));
        }
        /// <summary>
        /// Invisible surfaces and non-snow rooms get the source back marked bare, without caching.
        /// Anything else is partitioned once in room space (no offset, no yaw, unit scale) and
        /// cached per source surface.
        /// </summary>
        public static IReadOnlyList<(RiftStoneRoomSurface Surface, bool Snow)> Surfaces(RiftRoomBlueprint room, RiftStoneRoomSurface source) {
            if (!source.Visible || room.Natural == null || RiftOutdoorDressing.StyleFor(room.Template.NaturalIndex) != RiftOutdoorStyle.Snow)
                return new[] { (source, false) };
            RoomState state = State(room);
            lock (state.Gate) {
                if (state.Surfaces.TryGetValue(source, out var cached)) return cached;
                var result = Partition(source, Shelters(room), (0, 0, 0), 0, 1);
                state.Surfaces.Add(source, result);
                return result;
            }
        }
        /// <summary>
        /// Unlike Surfaces, this checks the cache before the style test, so pass-through results
        /// for non-snow rooms are cached as well.
        /// </summary>
        public static IReadOnlyList<(RiftStoneRoomSurface Surface, bool Snow)> PlacedStoneSurfaces(RiftRoomBlueprint room, RiftStoneRoomPlacement placement) {
            RoomState state = State(room);
            lock (state.Gate) {
                if (state.Placements.TryGetValue(placement, out var cached)) return cached;
                // The kit mesh is wrapped as a surface in its own local space; Partition then
                // applies the placement's yaw, scale and position.
                RiftStoneMesh mesh = RiftStoneKit.ById[placement.MeshId]; RiftStoneRoomSurface source = new(mesh.Id, mesh.Vertices.ToList(), mesh.Triangles.ToList(), mesh.UV.ToList(), true, false, true, false, mesh.Normals);
                var result = room.Natural != null && RiftOutdoorDressing.StyleFor(room.Template.NaturalIndex) == RiftOutdoorStyle.Snow
                    ? Partition(source, Shelters(room), (placement.X, placement.Y, placement.Z), placement.Yaw, placement.Scale)
                    : new[] { (source, false) };
                state.Placements.Add(placement, result);
                return result;
            }
        }
        /// <summary>
        /// The Sockets local function captures result, so it may only run after result is created
        /// on this same line.
        /// </summary>
        static Coverage BuildConnectorShelters(RiftConnectorLayout layout) {
            Coverage result = new(); Sockets(layout.StartGateway, true); Sockets(layout.EndGateway, false);
            foreach (RiftStoneRoomSurface roof in layout.Surfaces.Where(surface => surface.Ceiling))
                for (int t = 0; t < roof.Triangles.Count; t += 3) result.RoofTriangle(roof.Vertices[roof.Triangles[t]], roof.Vertices[roof.Triangles[t + 1]], roof.Vertices[roof.Triangles[t + 2]]);
            // Flat roof: a rectangle from x −64 to 64 and z RoofStart to RoofEnd, with its
            // underside at y = Height − 0.035 and MaxY = Height.
            if (layout.HasRoof) result.Covers.Add(new Cover(new[] { (-64f, (float)layout.RoofStart), (64f, (float)layout.RoofStart), (64f, (float)layout.RoofEnd), (-64f, (float)layout.RoofEnd) }, new Plane(0, -1, 0, layout.Height - OverheadClearance), layout.Height));
            // With two outdoor ends and exactly one of them snowy, 16 strips shelter the non-snow
            // side. They have no height plane, so they shelter at any height.
            if (layout.Style == RiftConnectorStyle.OutdoorOutdoor && layout.StartSnow != layout.EndSnow) {
                float middle = (layout.Start + layout.End) * .5f;
                // Wavy boundary near the midpoint. Example: Start 0, End 20 gives middle 10, and
                // Edge(0) = 10 + 1.3·cos 0 + 0.25·sin 0 = 11.3.
                float Edge(float x) => middle + 1.3f * (float)Math.Cos(x * .17f) + .25f * (float)Math.Sin(x * .49f);
                // Strips are 2 wide and cover x from −16 to 16 (index 0 spans −16..−14, index 15
                // spans 14..16). If the start is snowy, each strip runs from Edge up to End + 2,
                // leaving the end side bare; otherwise it runs from Start − 2 up to Edge.
                for (int index = 0; index < MaximumParts; index++) { float a = -16 + index * 2, b = a + 2; var polygon = layout.StartSnow ? new[] { (a, Edge(a)), (b, Edge(b)), (b, layout.End + 2), (a, layout.End + 2) } : new[] { (a, layout.Start - 2), (b, layout.Start - 2), (b, Edge(b)), (a, Edge(a)) }; result.Covers.Add(new Cover(polygon)); }
            }
            return result;
            // Maps gateway-local geometry into connector space. The start gateway is shifted along
            // z by CentreOutward + Start − 28. The end gateway is turned a half turn (x and z
            // negated) and placed from End + 28.
            void Sockets(RiftNaturalGateway? gateway, bool start) {
                if (gateway == null) return;
                RiftStoneMesh mesh = gateway.Mesh;
                for (int t = 0; t < mesh.Triangles.Length; t += 3) result.RoofTriangle(Map(mesh.Vertices[mesh.Triangles[t]]), Map(mesh.Vertices[mesh.Triangles[t + 1]]), Map(mesh.Vertices[mesh.Triangles[t + 2]]));
                // Transition surfaces use the same placement as the gateway but without the Y lift
                // and the CentreOutward shift.
                RiftStoneRoomSurface transition = RiftGatewayTransition.SurfaceFor(gateway, 0);
                for (int t = 0; t < transition.Triangles.Count; t += 3) result.RoofTriangle(MapTransition(transition.Vertices[transition.Triangles[t]]), MapTransition(transition.Vertices[transition.Triangles[t + 1]]), MapTransition(transition.Vertices[transition.Triangles[t + 2]]));
                (float, float, float) Map((float x, float y, float z) p) => start
                    ? (p.x, p.y + gateway.Y, p.z + gateway.CentreOutward + layout.Start - 28f)
                    : (-p.x, p.y + gateway.Y, layout.End + 28f - gateway.CentreOutward - p.z);
                (float, float, float) MapTransition((float x, float y, float z) p) => start
                    ? (p.x, p.y, p.z + layout.Start - 28f)
                    : (-p.x, p.y, layout.End + 28f - p.z);
            }
        }
        static Coverage ConnectorShelters(RiftConnectorLayout layout) { ConnectorState state = State(layout); lock (state.Gate) return state.Coverage ??= BuildConnectorShelters(layout); }
        /// <summary>
        /// The point is sampled at y = 0, so a roof shelters it only if its height minus the
        /// clearance is at least 0. Connectors with neither end snowy always return false.
        /// </summary>
        public static bool ConnectorSnowAt(RiftConnectorLayout layout, float x, float z) => (layout.StartSnow || layout.EndSnow) && !ConnectorShelters(layout).Sheltered((x, 0, z));
        /// <summary>
        /// Same flow as Surfaces, with results cached per source surface in the layout's
        /// ConnectorState.
        /// </summary>
        public static IReadOnlyList<(RiftStoneRoomSurface Surface, bool Snow)> ConnectorSurfaces(RiftConnectorLayout layout, RiftStoneRoomSurface source) {
            if (!source.Visible || (!layout.StartSnow && !layout.EndSnow)) return new[] { (source, false) };
            ConnectorState state = State(layout);
            lock (state.Gate) { if (state.Surfaces.TryGetValue(source, out var existing)) return existing; var result = Partition(source, ConnectorShelters(layout), (0, 0, 0), 0, 1); state.Surfaces.Add(source, result); return result; }
        }

        /// <summary>
        /// Per-room cache. Every field is read and written only under Gate, and Coverage and Layout
        /// stay null until first built.
        /// </summary>
        sealed class RoomState {
            internal Coverage Coverage;
            internal RiftStoneRoomLayout Layout;
            internal readonly object Gate = new();
            internal readonly Dictionary<RiftStoneRoomSurface, IReadOnlyList<(RiftStoneRoomSurface Surface, bool Snow)>> Surfaces = new();
            internal readonly Dictionary<RiftStoneRoomPlacement, IReadOnlyList<(RiftStoneRoomSurface Surface, bool Snow)>> Placements = new();
        }
        sealed class ConnectorState {
            internal Coverage Coverage;
            internal readonly object Gate = new();
            internal readonly Dictionary<RiftStoneRoomSurface, IReadOnlyList<(RiftStoneRoomSurface Surface, bool Snow)>> Surfaces = new();
        }
        /// <summary>
        /// Unnormalised linear function of a point. Throughout this file At ≥ 0 means the inner
        /// side: inside an edge, or below a roof's underside.
        /// </summary>
        readonly struct Plane { readonly double X, Y, Z, Constant; internal Plane(double x, double y, double z, double constant) { X = x; Y = y; Z = z; Constant = constant; } internal double At((float X, float Y, float Z) p) => X * p.X + Y * p.Y + Z * p.Z + Constant; }
        /// <summary>
        /// Prism over an XZ polygon, used as the intersection of half-spaces. That matches the
        /// polygon only when it is convex, which holds for the triangles and rectangles built here.
        /// </summary>
        sealed class Cover {
            internal readonly float MinX, MaxX, MinZ, MaxZ, MaxY; internal readonly Plane[] Planes;
            internal Cover(IReadOnlyList<(float X, float Z)> polygon, Plane? height = null, float maximumY = float.MaxValue) {
                MinX = polygon.Min(p => p.X); MaxX = polygon.Max(p => p.X); MinZ = polygon.Min(p => p.Z); MaxZ = polygon.Max(p => p.Z); MaxY = maximumY;
                // Shoelace sum (twice the signed area). Its sign flips edge planes inward for
                // either winding. Example: (0,0),(1,0),(0,1) sums to 1, so direction is 1. Edge
                // (0,0)→(1,0) then gives plane (0,0,1,0), and At = z is inside for z ≥ 0.
                double area = 0; for (int i = 0; i < polygon.Count; i++) { var a = polygon[i]; var b = polygon[(i + 1) % polygon.Count]; area += a.X * b.Z - b.X * a.Z; }
                double direction = area > 0 ? 1 : -1; var planes = new List<Plane>();
                for (int i = 0; i < polygon.Count; i++) { var a = polygon[i]; var b = polygon[(i + 1) % polygon.Count]; double x = b.X - a.X, z = b.Z - a.Z; planes.Add(new Plane(-z * direction, 0, x * direction, (z * a.X - x * a.Z) * direction)); }
                if (height.HasValue) planes.Add(height.Value);
                Planes = planes.ToArray();
            }
            /// <summary>
            /// Bounding box first, with a 1e-5 tolerance, then every half-space within −1e-6, so
            /// points on an edge count as sheltered. MaxY is not checked; height comes from the
            /// underside plane.
            /// </summary>
            internal bool Contains((float X, float Y, float Z) p) => p.X >= MinX - 1e-5f && p.X <= MaxX + 1e-5f && p.Z >= MinZ - 1e-5f && p.Z <= MaxZ + 1e-5f && Planes.All(plane => plane.At(p) >= -1e-6);
            /// <summary>
            /// Conservative test. It rejects only when the lowest vertex is at or above MaxY, the
            /// boxes miss, or every vertex lies outside one plane. A polygon passing near a corner
            /// may still pass, but clipping then finds no inside area.
            /// </summary>
            internal bool Overlaps(List<Vertex> polygon) { float minX = float.MaxValue, maxX = float.MinValue, minZ = float.MaxValue, maxZ = float.MinValue, minY = float.MaxValue; foreach (var vertex in polygon) { minX = Math.Min(minX, vertex.World.X); maxX = Math.Max(maxX, vertex.World.X); minZ = Math.Min(minZ, vertex.World.Z); maxZ = Math.Max(maxZ, vertex.World.Z); minY = Math.Min(minY, vertex.World.Y); } if (minY >= MaxY || maxX < MinX || minX > MaxX || maxZ < MinZ || minZ > MaxZ) return false; foreach (Plane plane in Planes) { bool inside = false; foreach (var vertex in polygon) if (plane.At(vertex.World) >= 0) { inside = true; break; } if (!inside) return false; } return true; }
        }
        sealed class Coverage {
            internal readonly List<Cover> Covers = new();
            /// <summary>
            /// Turns one triangle into a cover using its cross-product normal. The sign of ny
            /// cancels in the divisions, so winding does not matter.
            /// </summary>
            internal void RoofTriangle((float X, float Y, float Z) a, (float X, float Y, float Z) b, (float X, float Y, float Z) c) {
                double abx = b.X-a.X, aby=b.Y-a.Y, abz=b.Z-a.Z, acx=c.X-a.X, acy=c.Y-a.Y, acz=c.Z-a.Z;
                double nx = aby*acz-abz*acy, ny=abz*acx-abx*acz, nz=abx*acy-aby*acx;
                // Near-vertical triangles are skipped, because their underside cannot be written
                // as a height over x and z.
                if (Math.Abs(ny)<1e-6) return;
                // Exact offset plane tangent to this roof: height(x,z) = constant - A*x - C*z.
                Plane underside = new(-nx/ny, -1, -nz/ny, a.Y + nx*a.X/ny + nz*a.Z/ny - RiftSnowCover.OverheadClearance);
                // At = roof height − 0.035 − y. Example: a flat roof at y 3 gives plane
                // (0,−1,0,2.965), so y 2 gives 0.965 (sheltered) and y 2.98 gives −0.015
                // (exposed). MaxY is the highest vertex.
                Covers.Add(new Cover(new[] { (a.X,a.Z), (b.X,b.Z), (c.X,c.Z) }, underside, Math.Max(a.Y,Math.Max(b.Y,c.Y))));
            }
            /// <summary>
            /// An empty coverage shelters nothing.
            /// </summary>
            internal bool Sheltered((float X, float Y, float Z) point) => Covers.Any(cover => cover.Contains(point));
        }
        /// <summary>
        /// P is the local position written to output meshes, World the placed position used for
        /// every test. Lerp blends position, normal and UV together, so clipped edges keep matching
        /// attributes.
        /// </summary>
        readonly struct Vertex { internal readonly (float X,float Y,float Z) P, World, Normal; internal readonly (float U,float V) UV; internal Vertex((float,float,float) p,(float,float,float) world,(float,float,float) normal,(float,float)uv){P=p;World=world;Normal=normal;UV=uv;} internal Vertex Lerp(Vertex other,float t)=>new((P.X+(other.P.X-P.X)*t,P.Y+(other.P.Y-P.Y)*t,P.Z+(other.P.Z-P.Z)*t),(World.X+(other.World.X-World.X)*t,World.Y+(other.World.Y-World.Y)*t,World.Z+(other.World.Z-World.Z)*t),(Normal.X+(other.Normal.X-Normal.X)*t,Normal.Y+(other.Normal.Y-Normal.Y)*t,Normal.Z+(other.Normal.Z-Normal.Z)*t),(UV.U+(other.UV.U-UV.U)*t,UV.V+(other.UV.V-UV.V)*t)); }
        /// <summary>
        /// Every triangle appends three fresh vertices with no sharing, so a 12000-vertex buffer
        /// holds 4000 triangles. Zero-length normals become straight up.
        /// </summary>
        sealed class Buffer { internal readonly List<(float,float,float)> Vertices=new(), Normals=new(); internal readonly List<(float,float)> UV=new(); internal readonly List<int> Triangles=new(); internal void Triangle(Vertex a,Vertex b,Vertex c){foreach(var v in new[]{a,b,c}){var n=v.Normal;float length=(float)Math.Sqrt(n.X*n.X+n.Y*n.Y+n.Z*n.Z);Triangles.Add(Vertices.Count);Vertices.Add(v.P);Normals.Add(length>1e-6f?(n.X/length,n.Y/length,n.Z/length):(0,1,0));UV.Add(v.UV);}}}
        /// <summary>
        /// Splits a surface into snowy and bare surfaces: steep triangles stay bare, pieces inside
        /// any cover are bare, and the rest are snow.
        /// </summary>
        static IReadOnlyList<(RiftStoneRoomSurface Surface, bool Snow)> Partition(RiftStoneRoomSurface source, Coverage coverage, (float X,float Y,float Z) position, float yaw, float scale) {
            float radians = yaw * MathF.PI / 180; float cos=(float)Math.Cos(radians), sin=(float)Math.Sin(radians);
            Vertex[] vertices = new Vertex[source.Vertices.Count];
            // Rotates about Y by yaw in degrees, scales uniformly, then translates. Example: yaw
            // 90 gives cos 0, sin 1, so local (1,0,0) lands at position + (0,0,−scale).
            for(int i=0;i<source.Vertices.Count;i++){var p=source.Vertices[i];vertices[i]=new Vertex(p,(position.X+(p.X*cos+p.Z*sin)*scale,position.Y+p.Y*scale,position.Z+(-p.X*sin+p.Z*cos)*scale),source.Normals[i],source.UV[i]);}
            var snow=new List<Buffer>{new()}; var bare=new List<Buffer>{new()};
            for(int t=0;t<source.Triangles.Count;t+=3){
                var a=vertices[source.Triangles[t]];var b=vertices[source.Triangles[t+1]];var c=vertices[source.Triangles[t+2]];
                double x1=b.World.X-a.World.X,y1=b.World.Y-a.World.Y,z1=b.World.Z-a.World.Z,x2=c.World.X-a.World.X,y2=c.World.Y-a.World.Y,z2=c.World.Z-a.World.Z;
                double cx=y1*z2-z1*y2,cy=z1*x2-x1*z2,cz=x1*y2-y1*x2,length=Math.Sqrt(cx*cx+cy*cy+cz*cz);
                List<Vertex> original = new() { a, b, c };
                // Only generated top surfaces face the sky strongly enough to collect
                // storm snow. Walls, ledges, doors, gateway edges, rivers, and chamber
                // ceilings remain exactly stone. A roof, canopy, or overhang whose
                // normal falls below the threshold is also exact stone instead of being
                // given a snow-shaped permanent twin.
                if (length < 1e-12 || cy / length < MinimumTopNormal) { Emit(original, false); continue; }
                // Pieces of the triangle not yet found inside any cover.
                var remainders=new List<List<Vertex>>{original};
                float minimumX=MathF.Min(a.World.X,MathF.Min(b.World.X,c.World.X)), maximumX=MathF.Max(a.World.X,MathF.Max(b.World.X,c.World.X));
                float minimumZ=MathF.Min(a.World.Z,MathF.Min(b.World.Z,c.World.Z)), maximumZ=MathF.Max(a.World.Z,MathF.Max(b.World.Z,c.World.Z));
                float minimumY=MathF.Min(a.World.Y,MathF.Min(b.World.Y,c.World.Y));
                // Each cover in turn: inside pieces are emitted bare at once, and pieces beyond
                // any of its planes carry on to the next cover. The loop stops when nothing is
                // left.
                foreach(Cover cover in coverage.Covers) {
                    if(minimumY>=cover.MaxY || maximumX<cover.MinX || minimumX>cover.MaxX || maximumZ<cover.MinZ || minimumZ>cover.MaxZ) continue;
                    var outside = new List<List<Vertex>>();
                    foreach(List<Vertex> remainder in remainders) {
                        // Pieces with no possible overlap skip clipping and stay outside.
                        if (!cover.Overlaps(remainder)) { outside.Add(remainder); continue; }
                        var inside = remainder;
                        // At each plane, the part on the outer side is split off into outside.
                        // Because the prism is convex, the split pieces plus the final inside part
                        // tile the original piece exactly.
                        foreach(Plane plane in cover.Planes) {
                            var beyond = Clip(inside, plane, false); if(HasArea(beyond)) outside.Add(beyond);
                            inside = Clip(inside, plane, true); if(!HasArea(inside)) break;
                        }
                        if(HasArea(inside)) Emit(inside, false);
                    }
                    remainders=outside; if(remainders.Count==0) break;
                }
                // Pieces outside every cover are snowy, though Emit still sends any fan triangle
                // that fails the normal test to bare.
                foreach(List<Vertex> remainder in remainders) Emit(remainder, true);
            }
            // Snow surfaces come first in the result, then bare ones.
            List<(RiftStoneRoomSurface,bool)> result=new(); Convert(snow,true); Convert(bare,false); return result;
            // With inside = true this keeps At ≥ 0; with false it negates the values and keeps At
            // ≤ 0, so vertices on the plane go to both sides. The crossing uses t = prev/(prev −
            // value) clamped to [0,1]; for example, 2 and −1 give t = 2/3.
            List<Vertex> Clip(List<Vertex> polygon,Plane plane,bool inside){
                var output=new List<Vertex>(); if(polygon.Count==0)return output;
                Vertex previous=polygon[^1]; double previousValue=inside?plane.At(previous.World):-plane.At(previous.World);
                foreach(var vertex in polygon){double value=inside?plane.At(vertex.World):-plane.At(vertex.World);bool was=previousValue>=0,now=value>=0;if(was!=now)output.Add(previous.Lerp(vertex,(float)Math.Max(0,Math.Min(1,previousValue/(previousValue-value)))));if(now)output.Add(vertex);previous=vertex;previousValue=value;}
                return output;
            }
            // Area is taken in the XZ projection. Only triangles with normal y ≥ 0.55 reach
            // clipping, so real pieces project with area, and slivers under 1e-8 are dropped.
            bool HasArea(List<Vertex> polygon){if(polygon.Count<3)return false;double area=0;for(int i=0;i<polygon.Count;i++){var a=polygon[i].World;var b=polygon[(i+1)%polygon.Count].World;area+=a.X*b.Z-b.X*a.Z;}return Math.Abs(area)>1e-8;}
            // Fans from vertex 0, which suits the convex pieces that clipping produces.
            void Emit(List<Vertex> polygon,bool snowy){
                // The normal is recomputed from local P, and a triangle counts as snow only if it
                // still meets 0.55. A new buffer starts when 3 more vertices would pass 12000, and
                // more than 16 buffers in total throws.
                for(int i=1;i+1<polygon.Count;i++){var a=polygon[0];var b=polygon[i];var c=polygon[i+1];double e1x=b.P.X-a.P.X,e1y=b.P.Y-a.P.Y,e1z=b.P.Z-a.P.Z,e2x=c.P.X-a.P.X,e2y=c.P.Y-a.P.Y,e2z=c.P.Z-a.P.Z,cx=e1y*e2z-e1z*e2y,cy=e1z*e2x-e1x*e2z,cz=e1x*e2y-e1y*e2x,l=Math.Sqrt(cx*cx+cy*cy+cz*cz);if(cx*cx+cy*cy+cz*cz<1e-12)continue;var buffers=snowy&&cy/l>=RiftSnowCover.MinimumTopNormal?snow:bare;var target=buffers[^1];if(target.Vertices.Count+3>MaximumVerticesPerPart){target=new Buffer();buffers.Add(target);}if(snow.Count+bare.Count>MaximumParts)throw new InvalidOperationException($"Snow clipping exceeded its bounded visual buffer budget: {source.Label}");
                    target.Triangle(a,b,c);}
            }
            // One surface per non-empty buffer, labelled with a snow or bare suffix and keeping
            // the source's Stone and Ceiling values.
            void Convert(List<Buffer> buffers,bool snowy){foreach(Buffer buffer in buffers) if(buffer.Triangles.Count>0) result.Add((new RiftStoneRoomSurface(source.Label+(snowy ? " exposed snow":" bare/sheltered"),buffer.Vertices,buffer.Triangles,buffer.UV,source.Stone,source.Ceiling,true,false,buffer.Normals),snowy));}
        }
    }
}
