using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace VelvoVo.ZenneLor.UI.Components
{
    /// <summary>
    /// Byte→Texture2D→element wiring for thumbnail previews, used by <see cref="ThumbnailPickerModal"/>'s
    /// tiles. Keyed on array identity: callers that hand back the same byte array get the same texture,
    /// so a list refresh doesn't re-upload. Re-encoded bytes are a cache miss and a new texture.
    /// </summary>
    public sealed class ThumbnailTextures
    {
        private readonly Dictionary<byte[], Texture2D> _textures = new Dictionary<byte[], Texture2D>();

        /// <summary>
        /// Shows <paramref name="png"/> on the element, or clears it when there are none.
        /// Clearing restores whatever background a stylesheet gave it, or fills it with
        /// <paramref name="colour"/> when one is given.
        /// </summary>
        public void Show(VisualElement element, byte[] png, Color? colour = null)
        {
            var texture = Get(png);
            element.style.backgroundImage = texture != null
                ? new StyleBackground(texture)
                : new StyleBackground(StyleKeyword.Null);
            element.style.backgroundColor = texture == null && colour.HasValue
                ? new StyleColor(colour.Value)
                : new StyleColor(StyleKeyword.Null);
        }

        /// <summary>Destroys every cached texture – call when the thing showing them goes away.</summary>
        public void Clear()
        {
            foreach (var texture in _textures.Values)
                if (texture != null) Object.Destroy(texture);
            _textures.Clear();
        }

        private Texture2D Get(byte[] png)
        {
            if (png == null || png.Length == 0) return null;
            if (_textures.TryGetValue(png, out var cached)) return cached;
            var texture = new Texture2D(2, 2) { name = "Thumbnail" };
            // An undecodable payload caches a null, so a wedged asset isn't re-tried every refresh.
            if (!texture.LoadImage(png, true))
            {
                Object.Destroy(texture);
                texture = null;
            }
            _textures[png] = texture;
            return texture;
        }
    }
}
