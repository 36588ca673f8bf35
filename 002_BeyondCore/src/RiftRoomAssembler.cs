/*
 * Defines immutable descriptions of a rift room: floor tiles on an integer grid, placed dressing,
 * enemy battle pads, and a blueprint that bundles them with a template, openings and layout flags.
 * The blueprint exposes its arrays through read-only views and derives ceiling, door and wall
 * sizes from the template's category, prefab name and Heavy value. Its constructor is internal, so
 * blueprints are created only inside this assembly.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Beyond.Core
{
    public readonly struct RiftFloorTile
    {
        public RiftFloorTile(int x, int z, float height = 0, float slope = 0, bool timber = false)
        {
            X = x; Z = z; Height = height; Slope = slope; Timber = timber;
        }
        public int X { get; }
        public int Z { get; }
        public float Height { get; }
        public float Slope { get; }
        public bool Timber { get; }
    }
    public readonly struct RiftDressing
    {
        public RiftDressing(string prefab, float x, float y, float z, float yaw, RiftDressingKind kind, float length = 0)
        {
            Prefab = prefab; X = x; Y = y; Z = z; Yaw = yaw; Kind = kind; Length = length;
        }
        public string Prefab { get; }
        public float X { get; }
        public float Y { get; }
        public float Z { get; }
        public float Yaw { get; }
        public RiftDressingKind Kind { get; }
        public float Length { get; }
    }
    public readonly struct RiftBattlePad
    {
        /// <summary>
        /// Pads default to a 2.5 maximum body radius, ground height 0, melee use and no aquatic
        /// flag.
        /// </summary>
        public RiftBattlePad(float x, float z, float radius, bool ranged = false, float height = 0,
            float maximumBodyRadius = 2.5f, bool aquatic = false)
        {
            X = x; Z = z; Radius = radius; Ranged = ranged; Height = height;
            MaximumBodyRadius = maximumBodyRadius; Aquatic = aquatic;
        }
        public float X { get; }
        public float Z { get; }
        public float Radius { get; }
        public bool Ranged { get; }
        public float Height { get; }
        public float MaximumBodyRadius { get; }
        public bool Aquatic { get; }
    }
    public sealed class RiftRoomBlueprint
    {
        internal RiftRoomBlueprint(RiftRoomTemplate template, RiftSocket openings, string identity, RiftFloorTile[] floor,
            RiftDressing[] dressing, RiftBattlePad[] enemies, float bossRadius, bool cavern,
            bool smallEncountersOnly, int encounterPackLimit, float maximumEncounterBodyRadius,
            RiftNaturalLayout natural = null, RiftAquaticLayout aquatic = null)
        {
            // Array.AsReadOnly throws on a null array, so floor, dressing and enemies are
            // required, while the natural and aquatic layouts may be null. The views wrap the
            // arrays without copying them, so later writes through the original arrays remain
            // visible.
            Template = template; Openings = openings; Identity = identity; Floor = Array.AsReadOnly(floor);
            Dressing = Array.AsReadOnly(dressing); Enemies = Array.AsReadOnly(enemies); BossClearRadius = bossRadius; Cavern = cavern;
            SmallEncountersOnly = smallEncountersOnly; EncounterPackLimit = encounterPackLimit; MaximumEncounterBodyRadius = maximumEncounterBodyRadius; Natural = natural; Aquatic = aquatic;
        }
        public RiftRoomTemplate Template { get; }
        public RiftSocket Openings { get; }
        public string Identity { get; }
        public ReadOnlyCollection<RiftFloorTile> Floor { get; }
        public ReadOnlyCollection<RiftDressing> Dressing { get; }
        public ReadOnlyCollection<RiftBattlePad> Enemies { get; }
        public RiftNaturalLayout Natural { get; }
        public RiftAquaticLayout Aquatic { get; }
        public float BossClearRadius { get; }
        public bool Cavern { get; }
        public bool SmallEncountersOnly { get; }
        public int EncounterPackLimit { get; }
        public float MaximumEncounterBodyRadius { get; }
        /// <summary>
        /// Any Heavy value gives 36. Otherwise the checks run in order: Guardian 28, a prefab
        /// ending in "SkyWell" 32 (ordinal, case-sensitive), Named 20, cavern 16, and 14 for
        /// everything else. A Guardian whose prefab ends in "SkyWell" therefore still gets 28.
        /// </summary>
        public int CeilingHeight => !Template.Heavy.HasValue ? (Template.Category == RiftRoomCategory.Guardian ? 28 :
            Template.Prefab.EndsWith("SkyWell", StringComparison.Ordinal) ? 32 :
            Template.Category == RiftRoomCategory.Named ? 20 : Cavern ? 16 : 14) : 36;
        /// <summary>
        /// Guardian or Heavy rooms get 12-unit doors; every other room gets 8, and the width
        /// follows the same rule.
        /// </summary>
        public int DoorHeight => Template.Category == RiftRoomCategory.Guardian || Template.Heavy.HasValue ? 12 : 8;
        public int DoorWidth => Template.Category == RiftRoomCategory.Guardian || Template.Heavy.HasValue ? 12 : 8;
        /// <summary>
        /// Walls always match the ceiling height.
        /// </summary>
        public int WallHeight => CeilingHeight;
        public int HalfExtent => Template.ReservedHalfExtent;
        /// <summary>
        /// Linear scan over every tile on each call; duplicate coordinates are harmless because any
        /// match returns true.
        /// </summary>
        public bool HasFloor(int x, int z) => Floor.Any(tile => tile.X == x && tile.Z == z);
    }
}
