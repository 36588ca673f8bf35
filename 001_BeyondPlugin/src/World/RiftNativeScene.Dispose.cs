using System;
using Object = UnityEngine.Object;

namespace Beyond.Plugin.World;

// The scene's release, as written in RiftNativeScene.RoomStepsCopy.cs (the other copy of this class, left out
// of the build); the rest of the class here holds every member it releases.
internal sealed partial class RiftNativeScene : IDisposable
{
    public void Dispose()
    {
        if (_disposed) return;
        // Marked as disposed first, so that a re-entrant or repeated call returns at once.
        _disposed = true;
        DetachDraw();
        // The nested finally blocks make sure each later release still runs if an earlier one
        // throws.
        try
        {
            WalkingLights(null);
            EndReview();
        }
        finally
        {
            try
            {
                _work.Dispose();
                // A root that has been lost is not touched again.
                if (!_nativeRootLost && _root != null) { _root.SetActive(false); Object.Destroy(_root); }
                DisposeScreens(); DisposeAquatic(); DisposeQuestMaterials();
                foreach (var mesh in _terraceMeshes)
                {
                    if (mesh != null) Object.Destroy(mesh);
                }
                _terraceMeshes.Clear();
                foreach (var mesh in _naturalMeshes.Values)
                {
                    if (mesh != null) Object.Destroy(mesh);
                }
                _naturalMeshes.Clear();
                // Without a cache lease, the scene releases its own stone texture.
                if (_session == null) _scenery.ReleaseRiftStoneTexture();
            }
            finally
            {
                try
                {
                    // Sources are disposed only when this scene owns them.
                    if (_ownsSources) { try { _scenery.Dispose(); } finally { _assets.Dispose(); } }
                }
                finally { _session?.Dispose(); }
            }
        }
    }
}
