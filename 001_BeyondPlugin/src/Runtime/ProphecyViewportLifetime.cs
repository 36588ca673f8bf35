using UnityEngine;

namespace Beyond.Plugin.Runtime {
    // This lifetime belongs to the silhouette's parented viewport subtree
    // and is never marked persistent. If the head UI task loses its toggle gate
    // or otherwise unwinds before reaching UI removal, destroying that subtree
    // reliably releases the pooled camera, RenderTexture, light, and GameObjects.
    internal sealed class ProphecyViewportLifetime : MonoBehaviour {
        /// <summary>
        /// Unity calls this when the viewport subtree is destroyed, so the view is told even when
        /// the UI task never reaches its own removal step.
        /// </summary>
        private void OnDestroy() {
            ProphecyView.ViewportDestroyed(this);
        }
    }
}
