/*
 * Apply sets a VisualElement's background from a URL. It uses the cached texture when one exists,
 * and otherwise fetches bytes through the loader, decodes them into a new texture, caches it and
 * applies it. Dispose marks the loader as disposed, destroys the cached textures and empties the
 * cache. A fetch that completes after disposal is discarded.
 */
using System;
using System.Collections.Generic;
using VelvoVo.ZenneLor.Contracts.Media;
using UnityEngine;
using UnityEngine.UIElements;

namespace VelvoVo.ZenneLor.UI.Components;

/// <summary>
/// Loads image URLs into <see cref="StyleBackground"/> textures through the host's
/// <see cref="IImageLoader"/>, caching by URL.
/// Created textures are not auto-destroyed, so Dispose frees them.
/// </summary>
public sealed class ThumbnailLoader
{
    readonly IImageLoader _imageLoader;
    readonly Dictionary<string, Texture2D> _cache = new();
    bool _disposed;

    public ThumbnailLoader(IImageLoader imageLoader) => _imageLoader = imageLoader;

    /// <summary>
    /// Control returns to the caller at the await. Two calls for the same URL can both fetch, but
    /// the second cache check keeps only the first texture decoded.
    /// </summary>
    public async void Apply(VisualElement target, string url)
    {
        if (_imageLoader == null || string.IsNullOrEmpty(url))
        {
            return;
        }

        if (_cache.TryGetValue(url, out var cached))
        {
            target.style.backgroundImage = new StyleBackground(cached);
            return;
        }

        var result = await _imageLoader.FetchAsync(url);
        // On disposal, failure or empty bytes, the background is left unchanged.
        if (_disposed || result?.IsSuccess != true || result.Value == null)
        {
            return;
        }

        if (_cache.TryGetValue(url, out var raced))
        {
            target.style.backgroundImage = new StyleBackground(raced);
            return;
        }

        var texture = new Texture2D(2, 2);
        // LoadImage replaces the 2x2 size with the image's size. The true argument makes the
        // texture non-readable after upload. A failed decode is destroyed because it is never
        // cached.
        if (!texture.LoadImage(result.Value, true))
        {
            UnityEngine.Object.Destroy(texture);
            return;
        }

        _cache[url] = texture;
        target.style.backgroundImage = new StyleBackground(texture);
    }

    public void Dispose()
    {
        _disposed = true;
        foreach (var texture in _cache.Values)
        {
            if (texture != null)
            {
                UnityEngine.Object.Destroy(texture);
            }
        }
        _cache.Clear();
    }
}
