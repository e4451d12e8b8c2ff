using System;

namespace VelvoVo.ZenneLor.Core.Layout
{
    /// <summary>
    /// The adjustable camera view's size. The width follows the drag and the
    /// slider, published each change so the screen resizes, and a reset drops it back to
    /// the default.
    ///
    /// <para>
    /// The view's height is this width over <see cref="ArViewLayoutStore.AspectRatio"/>.
    /// </para>
    /// </summary>
    public sealed class ArViewLayoutStore
    {
        /// <summary>The default width — the 720p image.</summary>
        public const float DefaultWidth = 1280f;

        /// <summary>A hard floor for the width.</summary>
        public const float MinWidth = 640f;

        /// <summary>A hard ceiling at the 4K image.</summary>
        public const float MaxWidth = 3840f;

        /// <summary>The view's aspect ratio, 16:9.</summary>
        public const float AspectRatio = 16f / 9f;

        /// <summary>Published when the width changes.</summary>
        public event Action Changed;

        /// <summary>The view's width.</summary>
        public float Width { get; private set; } = DefaultWidth;

        /// <summary>The view's height — the width over <see cref="AspectRatio"/>.</summary>
        public float Height => Width / AspectRatio;

        /// <summary>Whether the view is at the default size — drives the Reset button.</summary>
        public bool IsDefault => Math.Abs(Width - DefaultWidth) < 0.5f;

        /// <summary>Clamps a requested width into the allowed range, or to the default when it's not a finite width.</summary>
        public static float Clamp(float width)
        {
            if (float.IsNaN(width) || float.IsInfinity(width)) return DefaultWidth;
            return Math.Max(MinWidth, Math.Min(MaxWidth, width));
        }

        /// <summary>Applies a width, publishing the change when it differs from the current one.</summary>
        internal void Resized(float width)
        {
            if (Math.Abs(width - Width) < 0.01f) return;
            Width = width;
            Changed?.Invoke();
        }
    }
}
