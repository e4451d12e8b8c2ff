/*
 * Holds the settings for four post-processing effects as immutable value structs, each with a
 * constructor that stores its arguments unchanged and a Default preset, and two classes that
 * gather them into a saved record. A PostFxSaveDto carries a name, a type number and a
 * PostFxSettingsDto, which holds one state for each effect. Because every property is init-only, a
 * setting is changed by building a new value rather than editing one in place.
 */
namespace VelvoVo.ZenneLor.Contracts.PostEffects;

// Vignette settings: strength, edge smoothness, rounding and colour.

public readonly struct VignetteState
{
    public float Intensity { get; init; }
    public float Smoothness { get; init; }
    public bool Rounded { get; init; }
    public Equipment.Rgba Color { get; init; }

    /// <summary>
    /// Each argument is copied straight to its property with no range check or clamping, so
    /// out-of-range numbers pass through as given.
    /// </summary>
    public VignetteState(float intensity, float smoothness, bool rounded, Equipment.Rgba color)
    {
        Intensity = intensity;
        Smoothness = smoothness;
        Rounded = rounded;
        Color = color;
    }

    /// <summary>
    /// This preset is built anew on each read, and it differs from default(VignetteState), whose
    /// Smoothness is 0 and whose Color has alpha 0.
    /// </summary>
    public static VignetteState Default => new()
    {
        Intensity = 0f,
        Smoothness = 0.2f,
        Rounded = false,
        Color = new Equipment.Rgba(0f, 0f, 0f, 1f)
    };
}

// Color Adjustments — colour grading settings.

public readonly struct ColorAdjustmentsState
{
    public Equipment.Rgba ColorFilter { get; init; }
    public float Intensity { get; init; }
    public float Contrast { get; init; }
    public float Exposure { get; init; }
    public float Saturation { get; init; }
    public bool Tonemapping { get; init; }

    public ColorAdjustmentsState(Equipment.Rgba colorFilter, float intensity,
        float contrast, float exposure, float saturation, bool tonemapping)
    {
        ColorFilter = colorFilter;
        Intensity = intensity;
        Contrast = contrast;
        Exposure = exposure;
        Saturation = saturation;
        Tonemapping = tonemapping;
    }

    /// <summary>
    /// default(ColorAdjustmentsState) would instead have an all-zero ColorFilter and Tonemapping
    /// false, so code that needs this preset must read Default.
    /// </summary>
    public static ColorAdjustmentsState Default => new()
    {
        ColorFilter = Equipment.Rgba.White,
        Intensity = 0f,
        Contrast = 0f,
        Exposure = 0f,
        Saturation = 0f,
        Tonemapping = true
    };
}

// Bloom — glow settings; Threshold drives the brightness cutoff.

public readonly struct BloomState
{
    public float Intensity { get; init; }
    public float Threshold { get; init; }
    public Equipment.Rgba Tint { get; init; }
    public float Scatter { get; init; }
    public float DirtIntensity { get; init; }

    public BloomState(float intensity, float threshold, Equipment.Rgba tint, float scatter,
        float dirtIntensity)
    {
        Intensity = intensity;
        Threshold = threshold;
        Tint = tint;
        Scatter = scatter;
        DirtIntensity = dirtIntensity;
    }

    public static BloomState Default => new()
    {
        Intensity = 0f,
        Threshold = 0.9f,
        Tint = Equipment.Rgba.White,
        Scatter = 0.7f,
        DirtIntensity = 0f
    };
}

// Distortion — the centre is held as an offset from ViewportCenter, so zero
// offsets are centred. FollowFace keeps the centre on the tracked face.

public readonly struct DistortionState
{
    /// <summary>
    /// The centre on each axis is ViewportCenter plus that axis's offset, so a CenterOffsetX of 0.1
    /// gives 0.6 and a CenterOffsetY of -0.5 gives 0.
    /// </summary>
    public const float ViewportCenter = 0.5f;

    public float Intensity { get; init; }
    public float CenterOffsetX { get; init; }
    public float CenterOffsetY { get; init; }
    public float Scale { get; init; }
    public float Blur { get; init; }
    public bool FollowFace { get; init; }

    public DistortionState(float intensity, float centerOffsetX, float centerOffsetY,
        float scale, float blur, bool followFace)
    {
        Intensity = intensity;
        CenterOffsetX = centerOffsetX;
        CenterOffsetY = centerOffsetY;
        Scale = scale;
        Blur = blur;
        FollowFace = followFace;
    }

    /// <summary>
    /// Scale and Blur start at 1 here, while default(DistortionState) leaves both at 0.
    /// </summary>
    public static DistortionState Default => new()
    {
        Intensity = 0f,
        CenterOffsetX = 0f,
        CenterOffsetY = 0f,
        Scale = 1f,
        Blur = 1f,
        FollowFace = false
    };
}

// The saved shape of a postfx part: the colour, bloom, distortion and
// vignette groups.
public sealed class PostFxSettingsDto
{
    /// <summary>
    /// A group left out of the initializer holds the struct's zero value, not its Default preset.
    /// </summary>
    public ColorAdjustmentsState color { get; init; }
    public BloomState bloom { get; init; }
    public DistortionState distortion { get; init; }
    public VignetteState vignette { get; init; }
}

// A saved postfx row: a free-text name, the stored type number and the settings.
public sealed class PostFxSaveDto
{
    /// <summary>
    /// name has no initializer, so it is null unless set.
    /// </summary>
    public string name { get; init; }
    public int type { get; init; }
    public PostFxSettingsDto settings { get; init; }
}
