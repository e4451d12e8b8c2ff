using UnityEngine;

namespace VelvoVo.ZenneLor.UI.Components;

/// <summary>
/// Panel fills and borders that are gradients, each baked once into a one-pixel-wide
/// column texture; baking preserves per-stop alpha.
/// </summary>
public static class PanelGradient
{
    // #8A6523 and #49310D (the brass panels) and #5E3A8C and #9B6FD0 (the purple panels).
    private static readonly Color BrassTop = new(0.5411765f, 0.39607844f, 0.13725491f, 1f);
    private static readonly Color BrassBottom = new(0.28627452f, 0.19215687f, 0.050980393f, 1f);
    private static readonly Color ArcaneViolet = new(0.36862746f, 0.22745098f, 0.54901963f, 1f);
    private static readonly Color RoyalAmethyst = new(0.60784316f, 0.43529412f, 0.8156863f, 1f);

    private static Texture2D _editPanel;
    private static Texture2D _navTopBox;
    private static Texture2D _featureBarBorder;
    private static Texture2D _editPanelPurple;

    /// <summary>#49310D at 60% → #8A6523 at 30%.</summary>
    public static Texture2D EditPanel() =>
        _editPanel != null ? _editPanel : (_editPanel = TwoStop(WithAlpha(BrassBottom, 0.6f), WithAlpha(BrassTop, 0.3f)));

    /// <summary>Both navigation boxes' top box: #49310D → #8A6523, 55%.</summary>
    public static Texture2D NavTopBox() =>
        _navTopBox != null ? _navTopBox : (_navTopBox = TwoStop(WithAlpha(BrassBottom, 0.55f), WithAlpha(BrassTop, 0.55f)));

    /// <summary>
    /// The feature bar's window border: #352104 → #FFD28F → #794800, three stops at full
    /// opacity, the middle one halfway along.
    /// </summary>
    public static Texture2D FeatureBarBorder()
    {
        if (_featureBarBorder != null) return _featureBarBorder;

        var deepBrown = new Color(0.20784314f, 0.12941177f, 0.015686275f, 1f);
        var paleGold = new Color(1f, 0.8235294f, 0.56078434f, 1f);
        var goldenBrown = new Color(0.4745098f, 0.28235295f, 0f, 1f);

        var column = new Color[256];
        for (var i = 0; i < 256; i++)
        {
            var t = i / 255f;
            column[i] = t < 0.5f
                ? Color.Lerp(deepBrown, paleGold, t * 2)
                : Color.Lerp(paleGold, goldenBrown, (t - 0.5f) * 2);
        }

        return _featureBarBorder = Bake(column);
    }

    /// <summary>#5E3A8C at 60% → #9B6FD0 at 30%.</summary>
    public static Texture2D EditPanelPurple() =>
        _editPanelPurple != null ? _editPanelPurple : (_editPanelPurple = TwoStop(WithAlpha(ArcaneViolet, 0.6f), WithAlpha(RoyalAmethyst, 0.3f)));

    private static Texture2D TwoStop(Color bottom, Color top)
    {
        const int steps = 128;
        var column = new Color[steps];
        for (var i = 0; i < steps; i++)
        {
            var t = (float)i / (steps - 1);
            column[i] = Color.Lerp(bottom, top, t);
        }

        // A one-pixel column: the renderer stretches it to whatever shape the element
        // has, and a linear gradient doesn't change across itself.
        return Bake(column);
    }

    private static Texture2D Bake(Color[] column)
    {
        var bands = new Texture2D(1, column.Length, TextureFormat.RGBA32, mipChain: false)
        {
            wrapMode = TextureWrapMode.Clamp,
            filterMode = FilterMode.Bilinear,
        };
        bands.SetPixels(column);
        bands.Apply(updateMipmaps: false);
        return bands;
    }

    private static Color WithAlpha(Color c, float a) => new(c.r, c.g, c.b, a);
}
