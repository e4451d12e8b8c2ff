using System.Collections.Generic;
using VelvoVo.ZenneLor.Contracts.Media;
using UnityEngine;
using UnityEngine.UIElements;

namespace VelvoVo.ZenneLor.UI.Components
{
    /// <summary>
    /// Paints a remote thumbnail onto a <see cref="VisualElement"/>'s background,
    /// sharing one texture per URL between every element that asks for it.
    ///
    /// The bytes are fetched through the <see cref="IImageLoader"/> the caller
    /// passes in; nothing here touches the network directly.
    /// </summary>
    public sealed class ThumbnailLoader
    {
        private readonly IImageLoader _imageLoader;
        private readonly Dictionary<string, Texture2D> _cache = new Dictionary<string, Texture2D>();
        private bool _disposed;

        public ThumbnailLoader(IImageLoader imageLoader)
        {
            _imageLoader = imageLoader;
        }

        /// <summary>
        /// Paints <paramref name="url"/> onto the element, fetching it first if it is
        /// not already cached. A null or empty URL leaves the element untouched rather
        /// than blanking a placeholder the caller set up for exactly that case.
        /// </summary>
        public async void Apply(VisualElement target, string url)
        {
            if (_imageLoader == null || string.IsNullOrEmpty(url)) return;

            if (_cache.TryGetValue(url, out var cached))
            {
                target.style.backgroundImage = new StyleBackground(cached);
                return;
            }

            var result = await _imageLoader.FetchAsync(url);
            // Re-check the cache: a second Apply for the same URL racing this
            // one would otherwise build and leak a duplicate texture.
            if (_disposed || result?.IsSuccess != true || result.Value == null) return;
            if (_cache.TryGetValue(url, out var raced))
            {
                target.style.backgroundImage = new StyleBackground(raced);
                return;
            }

            // 2x2 is just a seed LoadImage replaces; the size on the wire is the
            // file's, not this one's.
            var texture = new Texture2D(2, 2);
            if (!texture.LoadImage(result.Value, true))
            {
                Object.Destroy(texture);
                return;
            }
            _cache[url] = texture;
            target.style.backgroundImage = new StyleBackground(texture);
        }

        /// <summary>
        /// Destroys every cached texture; fetches still in flight are dropped when they finish.
        /// </summary>
        public void Dispose()
        {
            _disposed = true;
            foreach (var texture in _cache.Values)
                if (texture != null) Object.Destroy(texture);
            _cache.Clear();
        }
    }
}
