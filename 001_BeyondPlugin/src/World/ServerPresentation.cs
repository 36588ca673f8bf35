using UnityEngine;
using UnityEngine.Rendering;

namespace Beyond.Plugin.World;

/// <summary>Shared dedicated-server predicates for presentation-only runtime parts.</summary>
internal static class ServerPresentation
{
    /// <summary>
    /// A Null graphics device means no rendering, as on a dedicated server.
    /// </summary>
    internal static bool Headless => SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null;
}
