/*
 * Produces gradient textures for panel backgrounds, each returned by a public accessor that builds
 * it on first request and keeps it in its own static field. Three accessors blend two
 * alpha-adjusted colours through TwoStop, while FeatureBarBorder fills its own 256-row column with
 * a three-stop ramp. Both paths pass the column to Bake, which turns it into a one-pixel-wide
 * texture. No call order is needed, since each texture is built on demand.
 */
using UnityEngine;

namespace VelvoVo.ZenneLor.UI.Components
{
    /// <summary>
    /// Builds the vertically graded, one pixel wide textures the panel backgrounds use.
    /// Each texture is built once and cached.
    /// </summary>
    public static class PanelGradient
    {
        static Texture2D _editPanel;
        static Texture2D _navTopBox;
        static Texture2D _featureBarBorder;
        static Texture2D _editPanelPurple;

        static readonly Color BrassTop = new Color(0.5411765f, 0.39607844f, 0.13725491f, 1f);
        static readonly Color BrassBottom = new Color(0.28627452f, 0.19215687f, 0.050980393f, 1f);
        static readonly Color ArcaneViolet = new Color(0.36862746f, 0.22745098f, 0.54901963f, 1f);
        static readonly Color RoyalAmethyst = new Color(0.60784316f, 0.43529412f, 0.8156863f, 1f);

        public static Texture2D EditPanel()
        {
            // Unity's overloaded null check also treats a destroyed texture as null, so a
            // destroyed cache entry is rebuilt here.
            if (_editPanel != null)
            {
                return _editPanel;
            }

            // The bottom stop has alpha 0.6 and the top stop 0.3, so the panel grows more
            // transparent toward its top.
            return _editPanel = TwoStop(WithAlpha(BrassBottom, 0.6f), WithAlpha(BrassTop, 0.3f));
        }

        public static Texture2D NavTopBox()
        {
            if (_navTopBox != null)
            {
                return _navTopBox;
            }

            return _navTopBox = TwoStop(WithAlpha(BrassBottom, 0.55f), WithAlpha(BrassTop, 0.55f));
        }

        public static Texture2D FeatureBarBorder()
        {
            if (_featureBarBorder != null)
            {
                return _featureBarBorder;
            }

            var dark = new Color(0.20784314f, 0.12941177f, 0.015686275f, 1f);
            var bright = new Color(1f, 0.8235294f, 0.56078434f, 1f);
            var darker = new Color(0.4745098f, 0.28235295f, 0f, 1f);

            var col = new Color[256];
            for (int i = 0; i < 256; i++)
            {
                float t = i / 255f;
                // The ramp peaks at bright when t is 0.5 and ends at darker when t is 1. For
                // example, i = 64 gives t ≈ 0.251, which is about halfway from dark to bright.
                col[i] = t < 0.5f
                    ? Color.Lerp(dark, bright, t * 2f)
                    : Color.Lerp(bright, darker, (t - 0.5f) * 2f);
            }

            return _featureBarBorder = Bake(col);
        }

        public static Texture2D EditPanelPurple()
        {
            if (_editPanelPurple != null)
            {
                return _editPanelPurple;
            }

            return _editPanelPurple = TwoStop(WithAlpha(ArcaneViolet, 0.6f), WithAlpha(RoyalAmethyst, 0.3f));
        }

        static Texture2D TwoStop(Color bottom, Color top)
        {
            var col = new Color[128];
            for (int i = 0; i < 128; i++)
            {
                // Dividing by 127 makes i = 127 reach top exactly, while i = 0 is exactly bottom.
                col[i] = Color.Lerp(bottom, top, i / 127f);
            }
            return Bake(col);
        }

        static Texture2D Bake(Color[] column)
        {
            // Clamp wrapping keeps the edges from repeating when the one-pixel width is stretched,
            // and bilinear filtering blends neighbouring rows.
            var tex = new Texture2D(1, column.Length, TextureFormat.RGBA32, mipChain: false);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            // SetPixels fills from the bottom row up, so index 0 is the bottom. Apply uploads the
            // pixels, and the texture shows no changes without it.
            tex.SetPixels(column);
            tex.Apply(updateMipmaps: false);

            return tex;
        }

        static Color WithAlpha(Color c, float a) => new Color(c.r, c.g, c.b, a);
    }
}
