using UnityEngine;

namespace Beyond.Plugin.World
{
    internal static class ServerPresentation
    {
        /// <summary>Dedicated Valheim can run without any native swap chain.</summary>
        internal static bool Headless
        {
            // A null graphics device means no rendering, so visual setup must be skipped.
            get { return SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null; }
        }
    }
}
