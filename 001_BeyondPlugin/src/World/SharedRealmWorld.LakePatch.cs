using UnityEngine;

namespace Beyond.Plugin.World;

internal sealed partial class SharedRealmWorld
{
    // What one lake patch collects while its triangles are clipped against the shore: the mesh
    // being built, whether any triangle survived, and the bounds of those that did.
    private struct LakePatchContext
    {
        internal SharedRealmWorld owner;
        internal BasinMeshBuilder mesh;
        internal bool any;
        internal Bounds bounds;
    }
}
