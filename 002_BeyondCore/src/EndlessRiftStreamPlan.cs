/*
 * Data types for a rolling window of the endless walking stream. Each room carries its stream id,
 * spine position, layout, socket mask and a content hash, and links store the lower id first. A
 * plan bundles a window's rooms and links under a combined hash. It also turns itself into an
 * ordinary RiftPlan by replacing long stream ids with each room's layout index.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Beyond.Core;

public sealed class EndlessRiftStreamRoom
{
    /// <summary>
    /// The hash covers identity, cell, template, turn, role, openings and flags but not
    /// Layout.Index, so a room hashes the same wherever it falls in a window.
    /// </summary>
    internal EndlessRiftStreamRoom(long id, long ordinal, int depth,
        bool sideRoute, bool bossCandidate, RiftRoom layout, RiftSocket openings)
    {
        Id = id;
        SpineOrdinal = ordinal;
        BranchDepth = depth;
        IsSideRoute = sideRoute;
        IsBossCandidate = bossCandidate;
        // Only boss candidates get a checkpoint, namely their own ordinal; all other rooms report
        // -1.
        CheckpointOrdinal = bossCandidate ? ordinal : -1;
        Layout = layout;
        Openings = openings;
        ContentHash = RiftDigest.Compute(writer =>
        {
            writer.Write("endless-rift-walking-stream-5-divergent-forks");
            writer.Write(id); writer.Write(ordinal); writer.Write(depth);
            writer.Write(layout.X); writer.Write(layout.Z);
            writer.Write(layout.Prefab); writer.Write(layout.QuarterTurns);
            writer.Write((int)layout.Role); writer.Write((int)openings);
            writer.Write(sideRoute); writer.Write(bossCandidate);
        });
    }

    public long Id { get; }
    public long SpineOrdinal { get; }
    public int BranchDepth { get; }
    public bool IsSideRoute { get; }
    public bool IsBossCandidate { get; }
    public long CheckpointOrdinal { get; }
    public bool IsDetour => IsSideRoute;
    public RiftRoom Layout { get; }
    public RiftSocket Openings { get; }
    public string ContentHash { get; }
}

public readonly struct EndlessRiftStreamLink
{
    /// <summary>
    /// Stores the ends sorted, so (5, 3) and (3, 5) become the same link with A = 3.
    /// </summary>
    public EndlessRiftStreamLink(long a, long b)
    {
        A = Math.Min(a, b); B = Math.Max(a, b);
    }
    public long A { get; }
    public long B { get; }
}

/// <summary>A finite rolling section of one conceptually infinite Rift.</summary>
public sealed class EndlessRiftStreamPlan
{
    /// <summary>
    /// The hash also takes the catalogue and blueprint hashes, so changing either changes every
    /// plan hash even for the same seed and range.
    /// </summary>
    internal EndlessRiftStreamPlan(uint seed, long first, long last,
        EndlessRiftStreamRoom[] rooms, EndlessRiftStreamLink[] links)
    {
        Seed = seed;
        FirstSpine = first;
        LastSpine = last;
        Rooms = Array.AsReadOnly(rooms);
        Links = Array.AsReadOnly(links);
        ContentHash = RiftDigest.Compute(writer =>
        {
            writer.Write("endless-rift-walking-stream-5-divergent-forks");
            writer.Write(RiftRoomCatalogue.ContentHash);
            writer.Write(RiftRoomBlueprints.ContentHash);
            writer.Write(seed); writer.Write(first); writer.Write(last);
            writer.Write(rooms.Length);
            foreach (var room in rooms) writer.Write(room.ContentHash);
            writer.Write(links.Length);
            foreach (var link in links) { writer.Write(link.A); writer.Write(link.B); }
        });
        // ToDictionary throws if two rooms share an id. MapPlan links use these layout indices
        // with the lower one first, and its request uses rank 1 and an atlas with no entries.
        var indices = rooms.ToDictionary(room => room.Id, room => room.Layout.Index);
        var request = new RiftRequest(seed, 1,
            new AtlasSnapshot(Array.Empty<string>(), AtlasAffixFocus.Lightning,
                "beyond-atlas-7"));
        MapPlan = new RiftPlan(request,
            rooms.Select(room => room.Layout).ToArray(),
            links.Select(link => new RiftLink(
                Math.Min(indices[link.A], indices[link.B]),
                Math.Max(indices[link.A], indices[link.B]))).ToArray(),
            rooms.Length, seed, first, true);
    }

    public uint Seed { get; }
    public long FirstSpine { get; }
    public long LastSpine { get; }
    public ReadOnlyCollection<EndlessRiftStreamRoom> Rooms { get; }
    public ReadOnlyCollection<EndlessRiftStreamLink> Links { get; }
    public string ContentHash { get; }
    /// <summary>
    /// Largest room id in this section, or -1 when it holds no room; a room with a higher id lies
    /// past the visible end of the section.
    /// </summary>
    public long LastVisiblePhysical => Rooms.Count == 0 ? -1 : Rooms.Max(room => room.Id);

    public RiftPlan MapPlan { get; }
}
