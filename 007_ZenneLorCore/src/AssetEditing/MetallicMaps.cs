/*
 * Classifies RGBA metallic textures and repacks them into one layout, with metallic copied into
 * red, green and blue and smoothness in alpha, all on flat arrays of four bytes per pixel.
 * Classify reads alpha statistics and colour spread to decide how a texture is packed, and the
 * From methods and Pack then write that layout through Put. Pack and WithOcclusion first run each
 * Map through Fit, which resamples it to the target size, so that one index i addresses the same
 * pixel in every array. Each converter writes to a new or cloned array.
 */
using VelvoVo.ZenneLor.Contracts.Equipment;

namespace VelvoVo.ZenneLor.Core.AssetEditing;

// A URP Lit material reads metallic from red and smoothness from alpha. The workshop
// checks what it has been given against those channels and, where they are not there,
// repacks them in code. Kept to pure byte arithmetic so the rules are testable where no
// engine is.
public static class MetallicMaps
{
    public static MetallicMapKind Classify(byte[] rgba, TextureRole role)
    {
        const double gloss = 0.99;

        // Integer division keeps the stride at 1 below 65536 pixels. A 4096 by 4096 texture has
        // 16,777,216 pixels, which gives a stride of 256, so every 256th pixel is sampled.
        var stride = Math.Max(1, rgba.Length / 4 / 65536);
        double alpha = 0, square = 0, spread = 0;
        var samples = 0;
        for (var i = 0; i < rgba.Length / 4; i += stride)
        {
            var a = rgba[i * 4 + 3] / 255.0;
            alpha += a; square += a * a;
            // Adds up the normalised differences between red and green and between green and blue.
            // A total near zero means the three channels carry the same value.
            spread += (Math.Abs(rgba[i * 4] - rgba[i * 4 + 1])
                + Math.Abs(rgba[i * 4 + 1] - rgba[i * 4 + 2])) / 255.0;
            samples++;
        }
        // An empty array leaves samples at zero and mean at NaN. Every later comparison is then
        // false, so the method returns MetallicRoughness.
        var mean = alpha / samples;
        // Variance is worked out as the mean of the squares minus the square of the mean. The
        // clamp stops rounding from producing a small negative value under the root.
        var deviation = Math.Sqrt(Math.Max(0, square / samples - mean * mean));

        // Alpha that is not uniformly near 255 carries data. The role decides whether that data is
        // read as roughness or as smoothness.
        if (mean < gloss || deviation > 0.01)
            return role is TextureRole.Roughness or TextureRole.MetallicRoughness
                ? MetallicMapKind.RoughnessInAlpha
                : MetallicMapKind.MetallicSmoothness;

        // With alpha flat and opaque, equal colour channels mean a plain greyscale map. Otherwise
        // the channels are read as a metallic-roughness packing.
        return spread / samples < 0.02 ? MetallicMapKind.Greyscale
            : MetallicMapKind.MetallicRoughness;
    }

    public static byte[] FromMetallicRoughness(byte[] rgba)
    {
        var result = new byte[rgba.Length];
        for (var i = 0; i < rgba.Length; i += 4)
            Put(result, i, rgba[i + 2], (byte)(255 - rgba[i + 1]));
        return result;
    }

    public static byte[] FromRoughnessInAlpha(byte[] rgba)
    {
        var result = new byte[rgba.Length];
        for (var i = 0; i < rgba.Length; i += 4)
            Put(result, i, rgba[i], (byte)(255 - rgba[i + 3]));
        return result;
    }

    // Metallic into the colour channels, smoothness into alpha. A missing map falls back
    // to its value; without a smoothness map, roughness is inverted into it.
    public static byte[] Pack(int width, int height, Map metallic, Map roughness,
        Map smoothness, float metallicValue, float smoothnessValue)
    {
        var m = Fit(metallic, width, height);
        var r = Fit(roughness, width, height);
        var s = Fit(smoothness, width, height);
        var metal = ToByte(metallicValue);
        // Clamps to the range 0 to 1 before scaling, so 0.5 gives Math.Round(127.5), which is 128.
        var gloss = ToByte(smoothnessValue);
        var result = new byte[width * height * 4];
        for (var i = 0; i < result.Length; i += 4)
            Put(result, i, m != null ? m[i] : metal,
                s != null ? s[i] : r != null ? (byte)(255 - r[i]) : gloss);
        return result;
    }

    public static byte[] WithOcclusion(byte[] rgba, int width, int height, Map occlusion,
        int channel, bool fromSrgb)
    {
        var result = (byte[])rgba.Clone();
        // Fit returns null only for a null map, so occlusion must be supplied.
        var fitted = Fit(occlusion, width, height)!;
        var linear = fromSrgb ? DecodeTable() : null;
        for (var i = 0; i < result.Length; i += 4)
        {
            // The source channel, 0 to 3, is written into green. Every other channel keeps the
            // input's value.
            var value = fitted[i + channel];
            result[i + 1] = linear != null ? linear[value] : value;
        }
        return result;
    }

    // The alpha value every pixel shares, or null where it varies.
    public static byte? FlatAlpha(byte[] rgba)
    {
        if (rgba == null || rgba.Length < 4) return null;
        var alpha = rgba[3];
        // Starts at the second pixel's alpha, because the first pixel's alpha is the reference.
        for (var i = 7; i < rgba.Length; i += 4)
            if (rgba[i] != alpha) return null;
        return alpha;
    }

    // Every pixel brought to opaque in one stroke.
    public static byte[] Opaque(byte[] rgba)
    {
        var result = (byte[])rgba.Clone();
        for (var i = 3; i < result.Length; i += 4) result[i] = 255;
        return result;
    }

    // One channel spread over grey and made opaque; channel 0 returns the map as it is.
    public static Map? Channel(Map? map, int channel)
    {
        if (map == null || channel == 0) return map;
        var channelOnly = new byte[map.Rgba.Length];
        for (var i = 0; i < channelOnly.Length; i += 4)
        {
            var value = map.Rgba[i + channel];
            channelOnly[i] = value;
            channelOnly[i + 1] = value;
            channelOnly[i + 2] = value;
            channelOnly[i + 3] = 255;
        }
        return new Map(channelOnly, map.Width, map.Height);
    }

    private static byte[]? Fit(Map? map, int width, int height)
    {
        if (map == null) return null;
        // When the sizes match, the caller gets the map's own array and not a copy.
        if (map.Width == width && map.Height == height) return map.Rgba;
        var result = new byte[width * height * 4];
        for (var y = 0; y < height; y++)
        {
            // Maps pixel centres onto the source and clamps at the edges. Resizing height 2 to
            // height 4 gives -0.25, clamped to 0, then 0.25, 0.75 and 1.25, clamped to 1.
            var posY = Math.Max(0, Math.Min(map.Height - 1, (y + 0.5) * map.Height / height - 0.5));
            var y0 = (int)Math.Floor(posY);
            var y1 = Math.Min(map.Height - 1, y0 + 1);
            var fractionY = posY - y0;
            for (var x = 0; x < width; x++)
            {
                var posX = Math.Max(0, Math.Min(map.Width - 1, (x + 0.5) * map.Width / width - 0.5));
                var x0 = (int)Math.Floor(posX);
                var x1 = Math.Min(map.Width - 1, x0 + 1);
                var fractionX = posX - x0;
                for (var channel = 0; channel < 4; channel++)
                {
                    double At(int px, int py) => map.Rgba[(py * map.Width + px) * 4 + channel];
                    var top = At(x0, y0) * (1 - fractionX) + At(x1, y0) * fractionX;
                    var bottom = At(x0, y1) * (1 - fractionX) + At(x1, y1) * fractionX;
                    // Blends the two rows by their vertical fraction and rounds the result to a
                    // byte.
                    result[(y * width + x) * 4 + channel] =
                        (byte)Math.Round(top * (1 - fractionY) + bottom * fractionY);
                }
            }
        }
        return result;
    }

    private static void Put(byte[] target, int i, byte metallic, byte smoothness)
    {
        target[i] = metallic; target[i + 1] = metallic;
        target[i + 2] = metallic; target[i + 3] = smoothness;
    }

    private static byte ToByte(float value) =>
        (byte)Math.Round(Math.Max(0f, Math.Min(1f, value)) * 255);

    private static byte[] DecodeTable()
    {
        var table = new byte[256];
        for (var i = 0; i < 256; i++)
            table[i] = (byte)Math.Round(TextureSampler.ToLinear(i) * 255);
        return table;
    }

    /// <summary>
    /// Fit indexes Rgba row by row with four bytes per pixel, using Width and Height.
    /// </summary>
    public sealed class Map
    {
        public Map(byte[] rgba, int width, int height)
        {
            Rgba = rgba;
            Width = width;
            Height = height;
        }

        public byte[] Rgba { get; }
        public int Width { get; }
        public int Height { get; }
    }
}
