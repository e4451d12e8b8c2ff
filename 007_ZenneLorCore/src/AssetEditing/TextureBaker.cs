/*
 * Bakes a copy of a texture onto a new UV layout. Each triangle carries its vertex UVs in both the
 * old and the new layout, and every output pixel inside a triangle's new-UV footprint is sampled
 * from the source at the matching point of the old layout. Bake runs Fill (or FillCentre for
 * slivers), then Pad, then FillEmpty, all sharing one pixel buffer and a filled mask that marks
 * pixels holding real samples. For normal maps, NormalTurn builds a per-triangle 2x2 matrix from
 * the tangent frames of both layouts, and Write applies it through TurnNormal so stored directions
 * follow the remapping. The result has repeat switched off in both directions.
 */
using System;
using VelvoVo.ZenneLor.Contracts.Equipment;

namespace VelvoVo.ZenneLor.Core.AssetEditing;


public static class TextureBaker
{
    /// <summary>
    /// The size divided by 256, kept between 2 and 4: a size of 256 gives 1 and so 2, 1024 gives 4,
    /// and 2048 gives 8 and so 4.
    /// </summary>
    public static int PaddingFor(int textureSize) =>
        Math.Max(2, Math.Min(4, textureSize / 256));

    public static MeshTextureDto Bake(
        MeshTextureDto source,
        string name,
        int width,
        int height,
        BakeTriangles triangles)
    {
        var sampler = new TextureSampler(source);
        // Four bytes per pixel in RGBA order, row by row, with filled holding one flag per pixel
        // at the same index; the colour buffer below is reused by every Write.
        var pixels = new byte[width * height * 4];
        var filled = new bool[width * height];
        var color = new double[4];
        var normal = source.Role == MeshTextureRole.Normal;

        // Triangles are drawn in order, so where two overlap in the new layout the later one
        // overwrites the earlier one's pixels.
        for (var index = 0; index < triangles.Count; index++)
        {
            // Null for colour textures and for triangles whose frame can't be built; Write then
            // keeps the sampled normal as it is.
            var turn = normal ? NormalTurn(triangles, index) : null;

            // A triangle too thin to cover any pixel centre still leaves one sample at its
            // centroid.
            if (!Fill(triangles, index, width, height, sampler, turn, pixels, filled, color))
            {
                FillCentre(triangles, index, width, height, sampler, turn, pixels, filled, color);
            }
        }

        // Two rings more than PaddingFor gives, so a 1024 texture gets 6 passes. Pad must run
        // before FillEmpty, which treats every pixel still unfilled as outside all triangles.
        Pad(pixels, filled, width, height, PaddingFor(Math.Max(width, height)) + 2);
        FillEmpty(pixels, filled, normal);
        return new MeshTextureDto
        {
            Property = source.Property,
            Name = name,
            Role = source.Role,
            IsMain = source.IsMain,
            Width = width,
            Height = height,
            Pixels = pixels,
            RepeatU = false,
            RepeatV = false,
        };
    }

    /// <summary>
    /// Rasterises one triangle in the new layout by testing the centre of every pixel in its
    /// clamped bounding box. Returns whether any pixel was written, which is also false for a
    /// zero-area triangle.
    /// </summary>
    private static bool Fill(
        BakeTriangles triangles,
        int triangle,
        int width,
        int height,
        TextureSampler sampler,
        double[]? turn,
        byte[] pixels,
        bool[] filled,
        double[] rgba)
    {
        var uvs = triangles.NewUvs;
        // Six floats per triangle (u0, v0, u1, v1, u2, v2), scaled here from 0..1 to pixel units.
        var at = triangle * 6;
        var x0 = uvs[at + 0] * width;
        var y0 = uvs[at + 1] * height;
        var x1 = uvs[at + 2] * width;
        var y1 = uvs[at + 3] * height;
        var x2 = uvs[at + 4] * width;
        var y2 = uvs[at + 5] * height;
        // Twice the signed area. Its sign depends on winding, and dividing the weights by it makes
        // them positive inside the triangle for either winding.
        var area = (x1 - x0) * (y2 - y0) - (x2 - x0) * (y1 - y0);

        if (Math.Abs(area) < 1e-12)
        {
            return false; // this triangle has collapsed to a line
        }

        // Floor and ceiling widen the box to whole pixels and clamping keeps it inside the image,
        // so UVs outside 0..1 only lose the part beyond the edge.
        var left = Math.Max(0, (int)Math.Floor(Math.Min(x0, Math.Min(x1, x2))));
        var right = Math.Min(width - 1, (int)Math.Ceiling(Math.Max(x0, Math.Max(x1, x2))));
        var top = Math.Max(0, (int)Math.Floor(Math.Min(y0, Math.Min(y1, y2))));
        var bottom = Math.Min(height - 1, (int)Math.Ceiling(Math.Max(y0, Math.Max(y1, y2))));
        var hit = false;

        for (var y = top; y <= bottom; y++)
        {
            var py = y + 0.5;

            for (var x = left; x <= right; x++)
            {
                var px = x + 0.5;
                // Barycentric weights of the pixel centre, each the sub-triangle opposite a vertex
                // over the whole area. For the triangle (0,0), (4,0), (0,4) and pixel (0,0), the
                // centre is (0.5,0.5) and the area is 16, giving w0 = (12.25 - 0.25) / 16 = 0.75,
                // w1 = 0.125 and w2 = 0.125.
                var w0 = ((x1 - px) * (y2 - py) - (x2 - px) * (y1 - py)) / area;
                var w1 = ((x2 - px) * (y0 - py) - (x0 - px) * (y2 - py)) / area;
                var w2 = 1 - w0 - w1;

                // A small negative weight is rounding at the edge; a larger one is not this triangle
                if (w0 < -1e-7 || w1 < -1e-7 || w2 < -1e-7)
                {
                    continue;
                }

                // The same weights pick the point in the old layout, so the pixel takes the source
                // colour from where this surface point sat before.
                Write(triangles, triangle, w0, w1, w2, sampler, turn, pixels, (y * width + x) * 4, rgba);
                filled[y * width + x] = true;
                hit = true;
            }
        }

        return hit;
    }

    // A sliver no pixel centre falls inside is sampled once, at its centroid
    private static void FillCentre(
        BakeTriangles triangles,
        int triangle,
        int width,
        int height,
        TextureSampler sampler,
        double[]? turn,
        byte[] pixels,
        bool[] filled,
        double[] rgba)
    {
        var uvs = triangles.NewUvs;
        var at = triangle * 6;
        // Centroid of the new UVs, floored to the pixel that holds it and then clamped into the
        // image.
        var x = (int)Math.Floor((uvs[at + 0] + uvs[at + 2] + uvs[at + 4]) / 3f * width);
        var y = (int)Math.Floor((uvs[at + 1] + uvs[at + 3] + uvs[at + 5]) / 3f * height);
        x = Math.Max(0, Math.Min(width - 1, x));
        y = Math.Max(0, Math.Min(height - 1, y));

        if (filled[y * width + x])
        {
            return; // a neighbour already filled this pixel
        }

        // Equal weights give the centroid in the old layout as well.
        Write(triangles, triangle, 1.0 / 3, 1.0 / 3, 1.0 / 3, sampler, turn, pixels, (y * width + x) * 4, rgba);
        filled[y * width + x] = true;
    }

    private static void Write(
        BakeTriangles triangles,
        int triangle,
        double w0,
        double w1,
        double w2,
        TextureSampler sampler,
        double[]? turn,
        byte[] pixels,
        int offset,
        double[] rgba)
    {
        // OldUvs here, against NewUvs in Fill: the pixel's position comes from the new layout, but
        // its colour is looked up in the old one.
        var uvs = triangles.OldUvs;
        var at = triangle * 6;
        sampler.Sample(
            uvs[at + 0] * w0 + uvs[at + 2] * w1 + uvs[at + 4] * w2,
            uvs[at + 1] * w0 + uvs[at + 3] * w1 + uvs[at + 5] * w2,
            rgba);

        if (turn != null)
        {
            TurnNormal(rgba, turn);
        }

        for (var channel = 0; channel < 4; channel++)
        {
            // Sampled channels are on the 0..255 scale and are rounded and clamped before storing,
            // so 255.6 becomes 255 and -0.4 becomes 0.
            pixels[offset + channel] = (byte)Math.Max(0, Math.Min(255, (int)Math.Round(rgba[channel])));
        }
    }

    // ---------------------------------------------------------------- Normal maps

    // The normal map stores directions in tangent space, so turning it back needs the frame
    // the old and the new mapping each apply to the triangle's flat surface. Four numbers: x
    // and y are turned, z is kept and the result renormalised.
    public static double[]? NormalTurn(BakeTriangles triangles, int triangle)
    {
        var p = triangles.Positions;
        // Nine floats per triangle, the xyz of each vertex. e1 and e2 are the edges from vertex 0,
        // matching the UV deltas Frame takes from the same vertices.
        var at = triangle * 9;
        var e1 = new double[] { p[at + 3] - p[at + 0], p[at + 4] - p[at + 1], p[at + 5] - p[at + 2] };
        var e2 = new double[] { p[at + 6] - p[at + 0], p[at + 7] - p[at + 1], p[at + 8] - p[at + 2] };
        var n = Cross(e1, e2);

        // A face with no area has no normal, so its normal map is copied unturned.
        if (!Normalise(n))
        {
            return null;
        }

        // Both frames share the face's edges and normal and differ only in UVs, so the matrix
        // captures how the remapping turned and mirrored the tangent plane.
        var before = Frame(e1, e2, n, triangles.OldUvs, triangle * 6);
        var after = Frame(e1, e2, n, triangles.NewUvs, triangle * 6);

        if (before == null || after == null)
        {
            return null;
        }

        // The old frame's tangent and bitangent projected onto the new frame's axes
        return new[]
        {
            Dot(before, 0, after, 0), Dot(before, 3, after, 0),
            Dot(before, 0, after, 3), Dot(before, 3, after, 3),
        };
    }

    /// <summary>
    /// Returns the unit tangent followed by the bitangent as six numbers. Returns null when the UVs
    /// span no area or the tangent lies along the normal.
    /// </summary>
    private static double[]? Frame(double[] e1, double[] e2, double[] n, float[] uvs, int at)
    {
        // UV deltas from vertex 0 to vertices 1 and 2. Solving the 2x2 system with det gives the
        // surface directions along which u and v increase.
        var s1 = uvs[at + 2] - uvs[at + 0];
        var t1 = uvs[at + 3] - uvs[at + 1];
        var s2 = uvs[at + 4] - uvs[at + 0];
        var t2 = uvs[at + 5] - uvs[at + 1];
        var det = s1 * t2 - s2 * t1;

        if (Math.Abs(det) < 1e-20)
        {
            return null;
        }

        var tangent = new[]
        {
            (e1[0] * t2 - e2[0] * t1) / det,
            (e1[1] * t2 - e2[1] * t1) / det,
            (e1[2] * t2 - e2[2] * t1) / det,
        };
        var bitangent = new[]
        {
            (e2[0] * s1 - e1[0] * s2) / det,
            (e2[1] * s1 - e1[1] * s2) / det,
            (e2[2] * s1 - e1[2] * s2) / det,
        };

        // The part of the tangent along the normal is removed so that it lies in the face.
        var along = tangent[0] * n[0] + tangent[1] * n[1] + tangent[2] * n[2];
        tangent[0] -= n[0] * along;
        tangent[1] -= n[1] * along;
        tangent[2] -= n[2] * along;

        if (!Normalise(tangent))
        {
            return null;
        }

        // The bitangent is rebuilt at right angles to the tangent, keeping only the handedness of
        // the UV-derived one; a mirrored mapping gives a sign of -1.
        var across = Cross(n, tangent);
        var sign = across[0] * bitangent[0] + across[1] * bitangent[1] + across[2] * bitangent[2] < 0 ? -1 : 1;
        return new[]
        {
            tangent[0], tangent[1], tangent[2],
            across[0] * sign, across[1] * sign, across[2] * sign,
        };
    }

    private static void TurnNormal(double[] rgba, double[] turn)
    {
        // Direction space: map 0..255 to -1..1 and back after the multiply
        var x = rgba[0] / 127.5 - 1;
        var y = rgba[1] / 127.5 - 1;
        var z = rgba[2] / 127.5 - 1;
        // x and y are turned by the 2x2 matrix, while z, along the face normal, is the same in
        // both frames. A mapping mirrored in u gives turn [-1,0,0,1], so red 255 (x=1) becomes
        // x=-1 and is stored as red 0.
        var nx = turn[0] * x + turn[1] * y;
        var ny = turn[2] * x + turn[3] * y;
        var length = Math.Sqrt(nx * nx + ny * ny + z * z);

        if (length <= 0)
        {
            return;
        }

        rgba[0] = (nx / length + 1) * 127.5;
        rgba[1] = (ny / length + 1) * 127.5;
        rgba[2] = (z / length + 1) * 127.5;
    }

    // ---------------------------------------------------------------- Padding

    internal static void Pad(byte[] pixels, bool[] filled, int width, int height, int passes)
    {
        // next collects this pass's growth while filled still holds only earlier pixels. Each pass
        // therefore grows exactly one ring, and a pixel filled in this pass feeds its neighbours
        // only in the next.
        var next = new bool[filled.Length];
        var sum = new int[4];

        for (var pass = 0; pass < passes; pass++)
        {
            Array.Copy(filled, next, filled.Length);
            var grew = false;

            for (var y = 0; y < height; y++)
            {
                for (var x = 0; x < width; x++)
                {
                    var index = y * width + x;

                    if (filled[index])
                    {
                        continue;
                    }

                    var count = 0;
                    sum[0] = sum[1] = sum[2] = sum[3] = 0;

                    for (var dy = -1; dy <= 1; dy++)
                    {
                        var ny = y + dy;

                        if (ny < 0 || ny >= height)
                        {
                            continue;
                        }

                        for (var dx = -1; dx <= 1; dx++)
                        {
                            var nx = x + dx;

                            // Averages the filled pixels among the eight neighbours; the centre
                            // pixel itself is skipped because it is unfilled.
                            if (nx < 0 || nx >= width || !filled[ny * width + nx])
                            {
                                continue;
                            }

                            var from = (ny * width + nx) * 4;
                            sum[0] += pixels[from + 0];
                            sum[1] += pixels[from + 1];
                            sum[2] += pixels[from + 2];
                            sum[3] += pixels[from + 3];
                            count++;
                        }
                    }

                    if (count == 0)
                    {
                        continue;
                    }

                    for (var channel = 0; channel < 4; channel++)
                    {
                        // Rounded mean: three neighbours of 10, 11 and 11 give (32 + 1) / 3 = 11.
                        pixels[index * 4 + channel] = (byte)((sum[channel] + count / 2) / count);
                    }
                    next[index] = true;
                    grew = true;
                }
            }

            Array.Copy(next, filled, filled.Length);

            // Stops early once a pass adds nothing, as when nothing was filled at all or the whole
            // image is covered.
            if (!grew)
            {
                break;
            }
        }
    }

    // What padding never reached is a part of the texture no triangle touches: it gets a flat
    // normal, or the average of the filled colours (white when nothing was filled)
    internal static void FillEmpty(byte[] pixels, bool[] filled, bool normal)
    {
        // The sums are long because a 4096 by 4096 image of 255s would overflow an int.
        var sum = new long[4];
        var count = 0;

        for (var index = 0; index < filled.Length; index++)
        {
            if (!filled[index])
            {
                continue;
            }
            for (var channel = 0; channel < 4; channel++)
            {
                sum[channel] += pixels[index * 4 + channel];
            }
            count++;
        }

        byte[] empty;
        if (normal || count == 0)
        {
            empty = [128, 128, 255, 255];
        }
        else
        {
            // A truncated mean, unlike the rounded one in Pad.
            empty = [
                (byte)(sum[0] / count),
                (byte)(sum[1] / count),
                (byte)(sum[2] / count),
                (byte)(sum[3] / count),
            ];
        }

        // For a colour texture with nothing filled, this replaces the flat normal chosen above
        // with white.
        if (!normal && count == 0)
        {
            empty = [255, 255, 255, 255];
        }

        for (var index = 0; index < filled.Length; index++)
        {
            if (filled[index])
            {
                continue;
            }
            for (var channel = 0; channel < 4; channel++)
            {
                pixels[index * 4 + channel] = empty[channel];
            }
        }
    }

    /// <summary>
    /// Right-handed cross product, so Cross(e1, e2) follows the winding of vertices 0, 1 and 2.
    /// </summary>
    private static double[] Cross(double[] a, double[] b) => [
        a[1] * b[2] - a[2] * b[1],
        a[2] * b[0] - a[0] * b[2],
        a[0] * b[1] - a[1] * b[0],
    ];

    private static bool Normalise(double[] vector)
    {
        var length = Math.Sqrt(vector[0] * vector[0] + vector[1] * vector[1] + vector[2] * vector[2]);
        // Below this length the vector is left unchanged, and false tells the caller there is no
        // direction.
        if (length <= 1e-30)
        {
            return false;
        }
        vector[0] /= length;
        vector[1] /= length;
        vector[2] /= length;
        return true;
    }

    /// <summary>
    /// Dots the three numbers starting at each offset, so one call can read a frame's tangent at
    /// offset 0 or its bitangent at offset 3.
    /// </summary>
    private static double Dot(double[] a, int at, double[] b, int bt) =>
        a[at + 0] * b[bt + 0] + a[at + 1] * b[bt + 1] + a[at + 2] * b[bt + 2];
}
