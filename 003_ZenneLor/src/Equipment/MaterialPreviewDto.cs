/*
 * Describes one material for a preview: its name, shader, optional colour, texture name and size
 * with PNG bytes, and a use count. Rgba is an immutable four-float colour with a White preset.
 */
namespace VelvoVo.ZenneLor.Contracts.Equipment;

public sealed class MaterialPreviewDto {
    public string? Name { get; init; }
    public string? ShaderName { get; init; }
    public Rgba? Color { get; init; }

    public string? TextureName { get; init; }
    public int TextureWidth { get; init; }
    public int TextureHeight { get; init; }
    public byte[]? TexturePng { get; init; }

    public int Uses { get; init; }
}

public readonly struct Rgba {
    public readonly float R;
    public readonly float G;
    public readonly float B;
    public readonly float A;

    public Rgba(float r, float g, float b, float a) {
        R = r;
        G = g;
        B = b;
        A = a;
    }

    public static Rgba White => new(1, 1, 1, 1);
}
