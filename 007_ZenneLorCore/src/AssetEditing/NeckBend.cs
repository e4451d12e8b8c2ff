using VelvoVo.ZenneLor.Contracts.Equipment;

namespace VelvoVo.ZenneLor.Core.AssetEditing;

/// <summary>
/// Where a shirt's neckline is: <see cref="Neck"/> is a height along
/// <i>this model's</i> hips-to-crown span, not a world position.
/// </summary>
public sealed class NeckBand
{
    public float Neck { get; init; }        //  where the neckline sits, fraction of the span

    public float Blend { get; init; }       //  how soft that cut is, as a fraction of the span

    public float Slope { get; init; }       //  degrees, forward-back

    /// <summary>The band with some values replaced, clamped to their ranges.</summary>
    public NeckBand With(float? neck = null, float? blend = null, float? slope = null) => new()
    {
        Neck = Math.Clamp(neck ?? Neck, 0f, 1f),
        Blend = Math.Clamp(blend ?? Blend, NeckBend.MinBlend, NeckBend.MaxBlend),
        Slope = Math.Clamp(slope ?? Slope, -NeckBend.MaxSlope, NeckBend.MaxSlope),
    };
}

/// <summary>
/// The neckline model. Pure arithmetic over vertex positions, so the same call
/// yields the same result every time.
/// </summary>
public static class NeckBend
{
    public const float MinBlend = 0.02f;
    public const float MaxBlend = 0.6f;

    public const float DefaultBlend = 0.15f;

    public const float MaxSlope = 45f;

    public const float DefaultNeck = 0.5f;

    private const int Levels = 32;

    private const float ShoulderWidening = 1.3f;

    /// <summary>
    /// The lowest and highest vertex heights over every part. Y is up on a
    /// character.
    /// </summary>
    public static (float Hips, float Crown) Heights(IEnumerable<float[]> parts)
    {
        float low = float.MaxValue, high = float.MinValue;
        foreach (var positions in parts ?? Enumerable.Empty<float[]>())
        {
            for (var i = 1; i < positions.Length; i += 3)
            {
                low = Math.Min(low, positions[i]);
                high = Math.Max(high, positions[i]);
            }
        }
        return low <= high ? (low, high) : (0f, 0f);
    }

    /// <summary>
    /// The band this shirt should start from: just above the highest level that is
    /// clearly wider than the typical width of the upper half of the shirt.
    /// </summary>
    public static NeckBand Guess(IReadOnlyList<float[]> parts)
    {
        var (hips, crown) = Heights(parts);
        var span = crown - hips;
        var defaults = new NeckBand { Neck = DefaultNeck, Blend = DefaultBlend, Slope = 0f };
        if (span <= 0f)
        {
            return defaults;
        }

        //  the horizontal extent of all vertices at each height level
        var left = Enumerable.Repeat(float.MaxValue, Levels).ToArray();
        var right = Enumerable.Repeat(float.MinValue, Levels).ToArray();
        foreach (var positions in parts)
        {
            for (var i = 0; i + 2 < positions.Length; i += 3)
            {
                var level = Math.Min(Levels - 1, (int)((positions[i + 1] - hips) / span * Levels));
                left[level] = Math.Min(left[level], positions[i]);
                right[level] = Math.Max(right[level], positions[i]);
            }
        }
        var width = Enumerable.Range(0, Levels)
            .Select(level => right[level] >= left[level] ? right[level] - left[level] : -1f)
            .ToArray();

        //  the median width of the upper half, and the first level from the top
        //  that is clearly wider than it
        var upperWidths = width.Skip(Levels / 2).Where(value => value >= 0f).OrderBy(value => value).ToList();
        if (upperWidths.Count == 0)
        {
            return defaults;
        }
        var shoulder = upperWidths[upperWidths.Count / 2];
        for (var level = Levels - 1; level >= 0; level--)
        {
            if (width[level] >= shoulder * ShoulderWidening)
            {
                var neck = (level + 1f) / Levels;
                return new NeckBand { Neck = Math.Min(1f, neck + 0.5f * DefaultBlend), Blend = DefaultBlend, Slope = 0f };
            }
        }
        return defaults;
    }

    /// <summary>
    /// The pivot the band places: at the band's height, centred on the
    /// horizontal bounds of the vertices near it.
    /// </summary>
    public static AxisVec3 Pivot(IReadOnlyList<float[]> parts, NeckBand band)
    {
        var (hips, crown) = Heights(parts);
        var span = crown - hips;
        var height = hips + band.Neck * span;
        var half = Math.Max(band.Blend * span / 2f, span * MinBlend);

        //  the region above the band is tried first, then the band itself, then every vertex
        var bounds = Box(parts, height + half, float.MaxValue) ?? Box(parts, height - half, height + half) ?? Box(parts, float.MinValue, float.MaxValue);
        if (bounds is null)
        {
            return new AxisVec3(0f, height, 0f);
        }
        var (x0, x1, z0, z1) = bounds.Value;
        return new AxisVec3((x0 + x1) / 2f, height, (z0 + z1) / 2f);
    }

    /// <summary>
    /// Per-vertex head weights for one part: 0 below the band, 1 above it,
    /// smoothstepped across it, measured against a plane tilted by the band's
    /// slope around the pivot - a slope of 0 is the plain ring at the neck height.
    /// </summary>
    public static float[] HeadWeights(float[] positions, NeckBand band, (float Hips, float Crown) heights, AxisVec3 pivot)
    {
        var count = positions.Length / 3;
        var weights = new float[count];
        var span = heights.Crown - heights.Hips;
        var neckHeight = heights.Hips + band.Neck * span;
        var half = Math.Max(band.Blend * span / 2f, 1e-6f);
        var shear = (float)Math.Tan(band.Slope * Math.PI / 180.0);
        for (var v = 0; v < count; v++)
        {
            var y = positions[v * 3 + 1];
            var z = positions[v * 3 + 2];
            var t = Math.Clamp((y + (z - pivot.Z) * shear - (neckHeight - half)) / (2f * half), 0f, 1f);
            weights[v] = t * t * (3f - 2f * t);
        }
        return weights;
    }

    /// <summary>
    /// The whole plan for the parts of <paramref name="model"/> that are not
    /// refused and are in <paramref name="included"/>: the pivot and each
    /// part's head weights.
    /// </summary>
    public static NeckBendDto Plan(NeckModelDto? model, IReadOnlyCollection<string>? included, NeckBand band)
    {
        var worn = (model?.Parts ?? Array.Empty<NeckPartDto>())
            .Where(part => part.Refusal is null && included is not null && included.Contains(part.Id))
            .ToList();
        var positions = worn.Select(part => part.Positions).ToList();
        var heights = Heights(positions);
        var pivot = Pivot(positions, band);
        return new NeckBendDto
        {
            Pivot = pivot,
            Parts = worn.Select(part => new NeckWeightsDto
            {
                Id = part.Id,
                HeadWeights = HeadWeights(part.Positions, band, heights, pivot),
            }).ToList(),
        };
    }

    /// <summary>
    /// The band that reproduces a pivot already stored on a shirt: the guessed
    /// band with its neck moved to the pivot's height.
    /// </summary>
    public static NeckBand FromPivot(IReadOnlyList<float[]> parts, AxisVec3 pivot)
    {
        var (hips, crown) = Heights(parts);
        var span = crown - hips;
        var guess = Guess(parts);
        return span <= 0f ? guess : guess.With(neck: (pivot.Y - hips) / span);
    }

    private static (float X0, float X1, float Z0, float Z1)? Box(IReadOnlyList<float[]> parts, float low, float high)
    {
        float x0 = float.MaxValue, x1 = float.MinValue, z0 = float.MaxValue, z1 = float.MinValue;
        foreach (var positions in parts)
        {
            for (var i = 0; i + 2 < positions.Length; i += 3)
            {
                if (positions[i + 1] < low || positions[i + 1] > high)
                {
                    continue;
                }
                x0 = Math.Min(x0, positions[i]); x1 = Math.Max(x1, positions[i]);
                z0 = Math.Min(z0, positions[i + 2]); z1 = Math.Max(z1, positions[i + 2]);
            }
        }
        return x0 <= x1 ? (x0, x1, z0, z1) : null;
    }
}
