/*
 * Holds an id and a mesh builder that runs once, on first read of Mesh.Value.
 */
using System;

#nullable enable

namespace Beyond.Core;

internal sealed class QuestPreparedGeometry {
    internal readonly string Id;
    internal readonly Lazy<RiftStoneMesh> Mesh;
    internal QuestPreparedGeometry(string id, Func<RiftStoneMesh> build) { Id = id; Mesh = new(build); }
}
