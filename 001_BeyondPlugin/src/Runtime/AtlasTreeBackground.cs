/*
 * Lazily decodes one embedded PNG into a Texture2D on the first Get and returns that same texture
 * afterward, until Dispose destroys it and makes later Get calls throw.
 */
using System;
using System.IO;
using UnityEngine;

namespace Beyond.Plugin.Runtime;

/// <summary>Owns the one authored universe-map background loaded from the local artwork resource.</summary>
internal sealed class AtlasTreeBackground : IDisposable
{
    private Texture2D _texture;
    private bool _disposed;

    internal Texture2D Get()
    {
        if (_disposed) throw new ObjectDisposedException(nameof(AtlasTreeBackground));
        // Once decoded, the cached texture is returned without reading the resource again.
        if (_texture != null) return _texture;
        const string resource = "Beyond.Atlas.TreeBackground.png";
        using Stream stream = typeof(AtlasTreeBackground).Assembly.GetManifestResourceStream(resource)
            ?? throw new InvalidOperationException("Beyond tree background artwork is missing: " + resource);
        using MemoryStream memory = new();
        stream.CopyTo(memory);
        Texture2D texture = new(2, 2, TextureFormat.RGBA32, false)
        {
            name = "Beyond universe tree background",
            filterMode = FilterMode.Bilinear,
            wrapMode = TextureWrapMode.Clamp
        };
        try
        {
            // Passing true drops the CPU pixel copy after upload; each side must lie between 512
            // and 4096 inclusive, and the image need not be square.
            if (!ImageConversion.LoadImage(texture, memory.ToArray(), true)
                || texture.width < 512 || texture.height < 512 || texture.width > 4096 || texture.height > 4096)
                throw new InvalidOperationException("Beyond tree background artwork has invalid PNG dimensions.");
            _texture = texture;
            return texture;
        }
        catch { UnityEngine.Object.Destroy(texture); throw; }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        if (_texture != null) UnityEngine.Object.Destroy(_texture);
        _texture = null;
    }
}
