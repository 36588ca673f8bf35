/*
 * Holds the 31 hand-authored natural room definitions and the lazily built data derived from them.
 * Each definition lists signed landforms, ruined walls, roof spans and a tree count. The Lazy
 * arrays turn a definition into mapped landforms, then a ground layout, then a prototype
 * blueprint, each built at most once on first use. AddTemplates exposes one template per
 * definition, using its table index as the natural index, and Sockets decides which openings each
 * template advertises.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Beyond.Core
{
    internal static partial class RiftNaturalRoomBlueprints
    {
        /// <summary>
        /// Matches the 31 entries of Definitions. Index 30 is the Mire Court entry, which the
        /// layout and blueprint code treat as aquatic.
        /// </summary>
        internal const int Count = 31;

        /// <summary>
        /// A hill or hollow along the segment from (X, Z) to (EndX, EndZ), or at a single point
        /// when both ends match. Positive Height raises ground and negative Height sinks it. Full
        /// height holds out to Plateau + 2 metres from the segment and then slopes off.
        /// </summary>
        private readonly struct Landform
        {
            /// <summary>
            /// The table's values stay as authored. MapLandforms builds new instances with snapped
            /// coordinates instead of changing these.
            /// </summary>
            internal readonly float X, Z, EndX, EndZ, Height, Plateau;
            internal Landform(float x, float z, float endX, float endZ, float height, float plateau)
            { X = x; Z = z; EndX = endX; EndZ = endZ; Height = height; Plateau = plateau; }
        }

        /// <summary>
        /// A ruined wall request: centre, yaw in degrees and length. BuildAuthored scales the
        /// centre toward the room centre outside Guardian rooms before placing it.
        /// </summary>
        private readonly struct Wall
        {
            internal readonly float X, Z, Yaw, Length;
            internal Wall(float x, float z, float yaw, float length)
            { X = x; Z = z; Yaw = yaw; Length = length; }
        }
        /// <summary>
        /// A roof span request. Side selects the outline side: 0 is +z, 1 is +x, 2 is -z and
        /// anything else is -x. Start and End bound the span along that side, Reach is the wanted
        /// inward depth and Height is the underside height.
        /// </summary>
        private readonly struct Roof
        {
            internal readonly int Side;
            internal readonly float Start, End, Reach, Height;
            internal Roof(int side, float start, float end, float reach, float height)
            { Side = side; Start = start; End = end; Reach = reach; Height = height; }
        }
        /// <summary>
        /// One authored room. Sockets is a default that Sockets(index, definition) may override,
        /// and Trees is how many leading landforms try to place a tree.
        /// </summary>
        private sealed class Definition
        {
            internal readonly string Suffix, Label;
            internal readonly RiftRoomCategory Category;
            internal readonly RiftSocket Sockets;
            internal readonly Landform[] Landforms;
            internal readonly Wall[] Walls;
            internal readonly Roof[] Roofs;
            internal readonly int Trees;
            /// <summary>
            /// When omitted, sockets default to all openings and trees to 0.
            /// </summary>
            internal Definition(string suffix, string label, RiftRoomCategory category,
                Landform[] landforms, Wall[] walls, Roof[] roofs,
                RiftSocket sockets = RiftSocket.All, int trees = 0)
            { Suffix = suffix; Label = label; Category = category; Landforms = landforms; Walls = walls; Roofs = roofs; Sockets = sockets; Trees = trees; }
        }

        /// <summary>
        /// Shorthands for the table. H is a point feature with both ends equal, R a segment
        /// feature, W a wall defaulting to yaw 0 and length 5, and K a roof defaulting to reach 3
        /// and height 12.
        /// </summary>
        private static Landform H(float x, float z, float height, float plateau = 1f) => new Landform(x, z, x, z, height, plateau);
        private static Landform R(float x, float z, float endX, float endZ, float height, float plateau = 1f) => new Landform(x, z, endX, endZ, height, plateau);
        private static Wall W(float x, float z, float yaw = 0f, float length = 5f) => new Wall(x, z, yaw, length);
        private static Roof K(int side, float start, float end, float reach = 3f, float height = 12f) => new Roof(side, start, end, reach, height);
        /// <summary>
        /// Shared empty roof list for rooms without roofs.
        /// </summary>
        private static readonly Roof[] OpenSky = Array.Empty<Roof>();

        /// <summary>
        /// The position in this table is the natural index used everywhere. Inserting or reordering
        /// entries changes which room index 30 and the socket overrides refer to, and changes every
        /// identity. MapLandforms moves each landform onto an even grid point inside the outline,
        /// at least 8 from both axes, so the authored coordinates are targets rather than final
        /// positions.
        /// </summary>
        private static readonly Definition[] Definitions =
        {
            new Definition("NaturalSunkenGarden", "Sunken Garden", RiftRoomCategory.Entry,
                new[] { H(-23, 22, 2.8f, 3), R(18, -24, 25, -17, 2.3f, 2), H(23, 23, -0.5f, 3) },
                new[] { W(-22, 17, 90, 6), W(-17, 23, 0, 4), W(23, -22, 35, 5) },
                OpenSky, RiftSocket.All, 1),
            new Definition("NaturalWindfallCourt", "Windfall Court", RiftRoomCategory.Entry,
                new[] { R(-25, -23, -16, -23, 3.2f, 2), R(24, 16, 24, 25, 2.5f, 1), H(-20, 20, 1.8f, 4) },
                new[] { W(-20, -21, 0, 7), W(21, 22, 90, 4), W(-22, 21, 20, 3) },
                new[] { K(2, -24, -14, 4, 12) }, RiftSocket.All, 2),
            new Definition("NaturalOpenCistern", "Open Cistern", RiftRoomCategory.Entry,
                new[] { H(-21, -21, -0.55f, 5), R(16, 24, 25, 24, 2.6f, 3), H(24, -19, 2.1f, 3) },
                new[] { W(-23, -17, 90, 6), W(-17, -24, 0, 6), W(21, 24, 0, 7) },
                new[] { K(0, 14, 24, 4, 13) }, RiftSocket.All, 0),
            new Definition("NaturalSplitBank", "Split Bank", RiftRoomCategory.Passage,
                new[] { R(-24, -22, -24, 23, 3.1f, 2), R(23, -25, 23, 18, 2.4f, 2) },
                new[] { W(-22, -17, 90, 7), W(23, 19, 90, 5) },
                OpenSky, RiftSocket.North | RiftSocket.South, 0),
            new Definition("NaturalBrokenAqueduct", "Broken Aqueduct", RiftRoomCategory.Passage,
                new[] { R(-24, 22, -16, 22, 2.7f, 3), R(18, -24, 25, -15, 3.3f, 2), H(22, 23, -0.4f, 2) },
                new[] { W(-22, 19, 0, 8), W(20, -21, 45, 7), W(24, -15, 90, 3) },
                new[] { K(0, -26, -15, 5, 13) }, RiftSocket.North | RiftSocket.East, 0),
            new Definition("NaturalFernSwitchback", "Fern Switchback", RiftRoomCategory.Passage,
                new[] { R(-25, -17, -18, -25, 2.6f, 2), R(17, 24, 25, 17, 3.5f, 3), H(-21, 23, 1.5f, 4) },
                new[] { W(-23, -20, 45, 4), W(20, 23, 45, 6), W(-23, 23, 0, 3) },
                OpenSky, RiftSocket.North | RiftSocket.East | RiftSocket.West, 1),
            new Definition("NaturalRavineCrossing", "Ravine Crossing", RiftRoomCategory.Passage,
                new[] { R(-25, -24, -17, -16, 3.6f, 1), R(17, 17, 25, 25, 3.6f, 1), H(-23, 21, -0.55f, 5), H(21, -23, -0.55f, 5) },
                new[] { W(-21, -22, 45, 6), W(22, 21, 45, 6) },
                new[] { K(3, -25, -15, 3, 14), K(1, 15, 25, 3, 14) }, RiftSocket.All, 0),
            new Definition("NaturalFallenGate", "Fallen Gate", RiftRoomCategory.Passage,
                new[] { R(-24, 16, -24, 25, 2.9f, 3), H(24, 24, 3.5f, 4), R(-23, -23, -15, -23, 1.9f, 1) },
                new[] { W(-23, 19, 90, 8), W(20, 22, 0, 7), W(24, 16, 90, 3) },
                new[] { K(0, 15, 26, 5, 12) }, RiftSocket.North | RiftSocket.South, 0),
            new Definition("NaturalHeatherBasin", "Heather Basin", RiftRoomCategory.Combat,
                new[] { H(-23, -22, 2.4f, 4), H(-22, 23, 2.8f, 2), H(23, -23, 2.7f, 3), H(22, 22, -0.5f, 4) },
                new[] { W(-23, -18, 90, 4), W(19, -23, 0, 6) },
                OpenSky, RiftSocket.All, 1),
            new Definition("NaturalRootTerraces", "Root Terraces", RiftRoomCategory.Combat,
                new[] { R(-25, 16, -17, 24, 3.6f, 4), R(16, -25, 24, -17, 2.8f, 4), H(24, 23, 1.5f, 2) },
                new[] { W(-22, 22, 45, 7), W(22, -21, 45, 6), W(23, 24, 0, 4) },
                new[] { K(3, 14, 25, 4, 13) }, RiftSocket.All, 2),
            new Definition("NaturalCliffAmphitheatre", "Cliff Amphitheatre", RiftRoomCategory.Combat,
                new[] { R(-25, -24, -25, -13, 3.6f, 4), R(-25, 14, -14, 25, 3.6f, 4), R(15, 25, 25, 25, 2.6f, 2) },
                new[] { W(-23, -19, 90, 8), W(-21, 23, 0, 7), W(20, 23, 0, 5) },
                new[] { K(3, -26, -13, 5, 14), K(0, -25, -15, 4, 14) }, RiftSocket.All, 0),
            new Definition("NaturalRaincourt", "Raincourt", RiftRoomCategory.Combat,
                new[] { H(-21, 22, -0.55f, 6), H(21, -22, -0.35f, 4), R(-24, -24, -17, -17, 2.8f, 2), R(16, 24, 25, 24, 3.1f, 3) },
                new[] { W(22, 21, 0, 7), W(-22, -19, 45, 5), W(-24, 20, 90, 4) },
                new[] { K(0, 15, 26, 5, 12), K(2, -25, -17, 3, 12) }, RiftSocket.All, 0),
            new Definition("NaturalShatteredOrchard", "Shattered Orchard", RiftRoomCategory.Combat,
                new[] { H(-24, 24, 3.1f, 2), H(-22, -23, 1.8f, 3), R(16, -24, 25, -18, 2.5f, 2), H(22, 22, 2.2f, 1) },
                new[] { W(-23, 19, 90, 5), W(22, 23, 0, 5), W(19, -23, 20, 4), W(-21, -22, 0, 3) },
                OpenSky, RiftSocket.All, 3),
            new Definition("NaturalScarpLoop", "Scarp Loop", RiftRoomCategory.Combat,
                new[] { R(-24, -24, -24, -13, 3.5f, 3), R(-24, -24, -13, -24, 3.5f, 3), R(16, 24, 25, 16, 2.4f, 2) },
                new[] { W(-23, -20, 90, 7), W(-18, -23, 0, 6), W(22, 21, 45, 4) },
                new[] { K(2, -26, -14, 4, 13) }, RiftSocket.All, 1),
            new Definition("NaturalTumbledRampart", "Tumbled Rampart", RiftRoomCategory.Combat,
                new[] { R(-25, 23, -16, 23, 3.2f, 2), R(16, 23, 25, 23, 3.2f, 2), H(-21, -22, 1.9f, 4), H(23, -21, -0.4f, 3) },
                new[] { W(-21, 22, 0, 8), W(20, 22, 0, 7), W(-23, -20, 90, 4) },
                new[] { K(0, -26, -14, 4, 12), K(0, 15, 25, 3, 12) }, RiftSocket.All, 0),
            new Definition("NaturalMossCauseway", "Moss Causeway", RiftRoomCategory.Combat,
                new[] { H(-23, -22, -0.55f, 5), H(22, 23, -0.55f, 5), R(-25, 16, -17, 24, 2.7f, 3), R(17, -24, 25, -16, 3.2f, 2) },
                new[] { W(-22, 21, 45, 6), W(21, -22, 45, 7) },
                OpenSky, RiftSocket.All, 2),
            new Definition("NaturalTwinKnolls", "Twin Knolls", RiftRoomCategory.Combat,
                new[] { H(-22, 22, 3.6f, 4), H(22, -22, 3.6f, 4), H(-24, -24, 1.6f, 1), H(24, 24, 1.9f, 1) },
                new[] { W(-23, 17, 90, 4), W(18, 23, 0, 5), W(23, -18, 90, 4) },
                new[] { K(1, -25, -15, 3, 13) }, RiftSocket.All, 1),
            new Definition("NaturalDryCascade", "Dry Cascade", RiftRoomCategory.Combat,
                new[] { R(-25, 25, -16, 16, 3.6f, 4), R(-25, -25, -18, -25, 2.2f, 2), H(24, 23, -0.5f, 5), H(24, -21, 2.7f, 2) },
                new[] { W(-22, 23, 0, 6), W(23, -19, 90, 5), W(-23, -22, 0, 4) },
                new[] { K(0, -26, -15, 5, 14) }, RiftSocket.All, 1),
            new Definition("NaturalCrownlessDais", "Crownless Dais", RiftRoomCategory.Named,
                new[] { R(-25, -25, -15, -25, 3.4f, 4), R(15, 25, 25, 25, 3.4f, 4), H(-23, 22, 2.1f, 3) },
                new[] { W(-20, -23, 0, 8), W(21, 23, 0, 8), W(-23, 18, 90, 4) },
                new[] { K(2, -26, -14, 5, 14), K(0, 14, 26, 4, 14) }, RiftSocket.All, 0),
            new Definition("NaturalStormObservatory", "Storm Observatory", RiftRoomCategory.Named,
                new[] { H(-24, 24, 3.6f, 5), R(24, -25, 24, -14, 3.1f, 3), H(-22, -22, -0.4f, 3) },
                new[] { W(-22, 22, 45, 8), W(22, -20, 90, 7), W(20, 23, 0, 4) },
                new[] { K(3, 14, 26, 6, 14) }, RiftSocket.All, 1),
            new Definition("NaturalBrokenRotunda", "Broken Rotunda", RiftRoomCategory.Named,
                new[] { R(-25, -16, -16, -25, 2.8f, 2), R(-25, 16, -16, 25, 3.3f, 2), R(16, -25, 25, -16, 2.8f, 2), R(16, 25, 25, 16, 3.3f, 2) },
                new[] { W(-22, 21, 45, 6), W(21, 22, 135, 6), W(-21, -22, 135, 5), W(22, -21, 45, 5) },
                new[] { K(0, -25, -15, 4, 14), K(1, -25, -15, 4, 14) }, RiftSocket.All, 0),
            new Definition("NaturalRootboundThrone", "Rootbound Throne", RiftRoomCategory.Named,
                new[] { R(-25, 25, -15, 25, 3.6f, 5), R(-25, 25, -25, 15, 3.6f, 5), H(22, -23, 2.5f, 3), H(-23, -22, 1.6f, 2) },
                new[] { W(-22, 23, 0, 8), W(-23, 18, 90, 6), W(22, -21, 45, 4) },
                new[] { K(0, -26, -14, 5, 14), K(3, 15, 25, 5, 14) }, RiftSocket.All, 2),
            new Definition("NaturalMoonwell", "Moonwell", RiftRoomCategory.Named,
                new[] { H(-22, -22, -0.55f, 6), H(22, 22, -0.55f, 6), H(-24, 23, 3.2f, 3), H(23, -24, 3.2f, 3) },
                new[] { W(-23, 20, 90, 6), W(20, -23, 0, 6), W(23, 18, 90, 4) },
                OpenSky, RiftSocket.All, 0),
            new Definition("NaturalTitanSink", "Titan Sink", RiftRoomCategory.Guardian,
                new[] { H(-26, -26, 3.6f, 4), R(-26, 20, -20, 26, 3.4f, 3), R(20, -26, 26, -20, 3.4f, 3), H(25, 25, 2.7f, 4) },
                new[] { W(-25, -22, 90, 4), W(23, 25, 0, 4), W(-23, 25, 0, 4) },
                OpenSky, RiftSocket.All, 0),
            new Definition("NaturalFloodplainArena", "Floodplain Arena", RiftRoomCategory.Guardian,
                new[] { H(-25, -25, -0.5f, 4), H(25, 25, -0.5f, 4), R(-27, 19, -19, 27, 3.3f, 4), R(19, -27, 27, -19, 3.1f, 4) },
                new[] { W(-25, 23, 90, 4), W(24, -24, 45, 4) },
                new[] { K(3, 20, 27, 3, 14) }, RiftSocket.All, 1),
            new Definition("NaturalSkyshatterCourt", "Skyshatter Court", RiftRoomCategory.Guardian,
                new[] { R(-27, -27, -19, -27, 3.6f, 4), R(-27, 19, -27, 27, 3.5f, 4), R(19, 27, 27, 27, 3.4f, 4), R(27, -27, 27, -19, 3.3f, 4) },
                new[] { W(-24, -25, 0, 5), W(25, 23, 90, 4), W(-25, 23, 90, 4) },
                new[] { K(0, 19, 27, 4, 14), K(2, -27, -19, 4, 14) }, RiftSocket.All, 0),
            new Definition("NaturalForgottenSpring", "Forgotten Spring", RiftRoomCategory.Optional,
                new[] { H(-22, 22, -0.55f, 6), R(16, -25, 25, -16, 3.4f, 4), H(-24, -22, 2.1f, 2), H(23, 23, 2.6f, 3) },
                new[] { W(-24, 18, 90, 5), W(23, -20, 45, 6) },
                OpenSky, RiftSocket.All, 2),
            new Definition("NaturalBuriedCloister", "Buried Cloister", RiftRoomCategory.Optional,
                new[] { R(-25, -23, -15, -23, 2.7f, 5), R(23, 15, 23, 25, 3.6f, 4), H(-22, 23, -0.35f, 4) },
                new[] { W(-20, -22, 0, 8), W(22, 19, 90, 8), W(-23, 20, 90, 4) },
                new[] { K(2, -25, -14, 5, 13), K(1, 15, 26, 5, 13) }, RiftSocket.All, 1),
            new Definition("NaturalAstralScarp", "Astral Scarp", RiftRoomCategory.Conclave,
                new[] { R(-27, -24, -16, -16, 3.6f, 2), R(16, 16, 24, 27, 3.6f, 2), H(-22, 24, -0.45f, 4), H(24, -22, 2.2f, 3) },
                new[] { W(-23, -21, 35, 7), W(22, 23, 55, 7), W(24, -19, 90, 4) },
                new[] { K(3, -26, -16, 4, 14) }, RiftSocket.All, 0),
            new Definition("NaturalFracturedConvergence", "Fractured Convergence", RiftRoomCategory.Conclave,
                new[] { R(-26, 26, -15, 18, 3.5f, 3), R(18, 15, 26, 26, 3f, 4), R(-26, -26, -18, -15, 2.5f, 2), R(15, -18, 26, -26, 3.6f, 3) },
                new[] { W(-23, 22, 35, 7), W(23, 22, 145, 6), W(-23, -21, 65, 5), W(22, -23, 25, 6) },
                new[] { K(0, -26, -15, 4, 14), K(2, 15, 26, 4, 14) }, RiftSocket.All, 0),
            new Definition("NaturalMireCourt", "Mire Court", RiftRoomCategory.Combat,
                new[] { H(-20, 18, 2.4f, 3), H(20, -18, 2.8f, 3), R(-24, 21, -16, 25, 2.1f, 2) },
                new[] { W(-20, 21, 35, 5), W(21, -20, 120, 5) },
                OpenSky, RiftSocket.All, 2),
        };

        /// <summary>
        /// Static initializers run in textual order, and these Select calls read Definitions
        /// immediately, so they must stay below it. Each Lazy defers its work to first use and
        /// builds its value at most once.
        /// </summary>
        private static readonly Lazy<Landform[]>[] Landforms = Definitions.Select((definition, index) =>
            new Lazy<Landform[]>(() => MapLandforms(definition, index))).ToArray();
        /// <summary>
        /// BuildLayout reads Landforms for the same index, so the first layout request also maps
        /// that room's landforms.
        /// </summary>
        private static readonly Lazy<RiftNaturalLayout>[] Layouts = Definitions.Select((definition, index) =>
            new Lazy<RiftNaturalLayout>(() => BuildLayout(definition, index))).ToArray();
        /// <summary>
        /// Prototypes are built by BuildAuthored with no openings, and Build derives the
        /// per-opening blueprints from them. The template's sockets come from Sockets, exactly as
        /// in AddTemplates, so both see the same openings.
        /// </summary>
        private static readonly Lazy<RiftRoomBlueprint>[] Prototypes = Definitions.Select((definition, index) =>
            new Lazy<RiftRoomBlueprint>(() => BuildAuthored(new RiftRoomTemplate(definition.Suffix,
                definition.Category, Sockets(index, definition), null, index)))).ToArray();

        /// <summary>
        /// Appends one template per definition in table order. The loop index becomes the natural
        /// index that Build and the Lazy arrays look up.
        /// </summary>
        internal static void AddTemplates(List<RiftRoomTemplate> rooms)
        {
            for (int i = 0; i < Definitions.Length; i++)
            {
                var definition = Definitions[i];
                rooms.Add(new RiftRoomTemplate(definition.Suffix, definition.Category,
                    Sockets(i, definition), null, i));
            }
        }

        /// <summary>
        /// Indices 1, 3, 10 and 17 open only north and south, and indices 9, 21 and 26 only east
        /// and west, whatever their definitions list. Every other index uses the definition's
        /// sockets.
        /// </summary>
        private static RiftSocket Sockets(int index, Definition definition) => index switch
        {
            1 or 3 or 10 or 17 => RiftSocket.North | RiftSocket.South,
            9 or 21 or 26 => RiftSocket.East | RiftSocket.West,
            _ => definition.Sockets,
        };
        /// <summary>
        /// Straight-line distance between two points in the horizontal x-z plane.
        /// </summary>
        private static float Distance(float x, float z, float endX, float endZ)
            => (float)Math.Sqrt((x - endX) * (x - endX) + (z - endZ) * (z - endZ));
    }
}
