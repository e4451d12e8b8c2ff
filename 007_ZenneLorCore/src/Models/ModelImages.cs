using System;
using System.Collections.Generic;
using System.IO;
using System.Numerics;

namespace VelvoVo.ZenneLor.Core.Models;

/// <summary>
/// Which image files a model folder may hold, known by their extension or by their
/// first bytes.
/// </summary>
public static class ModelImages
{
    private static readonly string[] Known = { "png", "jpg", "jpeg", "tga" };

    public static IReadOnlyList<string> Extensions => Known;
    public static bool IsReadable(string path) => Array.IndexOf(Known, ExtensionOf(path)) >= 0;

    public static bool IsReadable(byte[] bytes, string name)
        => IsPng(bytes) || IsJpeg(bytes) || ExtensionOf(name) == "tga";

    public static bool IsPng(byte[] bytes)
        => bytes != null && bytes.Length > 8 && bytes[0] == 0x89 && bytes[1] == (byte)'P' && bytes[2] == (byte)'N' && bytes[3] == (byte)'G';

    public static bool IsJpeg(byte[] bytes)
        => bytes != null && bytes.Length > 3 && bytes[0] == 0xff && bytes[1] == 0xd8 && bytes[2] == 0xff;

    /// <summary>
    /// Width and height, and only that: it reads headers, never a pixel, so it costs
    /// nothing.
    /// PNG carries the size in its own header, big-endian in a chunk like any of its
    /// others; JPEG buries it in the middle of the file, past the tables and profiles
    /// before it, and is read one segment at a time - not at all once the picture proves
    /// not to be one. A TGA is not sized here; it is decoded to find out what it holds.
    /// </summary>
    public static bool TryReadSize(byte[] bytes, out int width, out int height)
    {
        width = height = 0;
        if (IsPng(bytes) && bytes.Length >= 24)
        {
            width  = (bytes[16] << 24) | (bytes[17] << 16) | (bytes[18] << 8) | bytes[19];
            height = (bytes[20] << 24) | (bytes[21] << 16) | (bytes[22] << 8) | bytes[23];
            return width > 0 && height > 0;
        }
        if (!IsJpeg(bytes)) return false;

        for (var i = 2; i + 8 < bytes.Length && bytes[i] == 0xff; )
        {
            var marker = bytes[i + 1];
            //a start of frame: SOF0 to SOF15, minus DHT, JPG and DAC, which reuse the range
            if (marker >= 0xc0 && marker <= 0xcf && marker != 0xc4 && marker != 0xc8 && marker != 0xcc)
            {
                height = (bytes[i + 5] << 8) | bytes[i + 6];
                width  = (bytes[i + 7] << 8) | bytes[i + 8];
                return width > 0 && height > 0;
            }
            i += marker == 0xff ? 1 : 2 + ((bytes[i + 2] << 8) | bytes[i + 3]);
        }
        return false;
    }

    public static string NameOf(string path)
        => Path.GetFileNameWithoutExtension((path ?? string.Empty).Replace('\\', '/'));

    private static string ExtensionOf(string path)
        => Path.GetExtension(path ?? string.Empty).TrimStart('.').ToLowerInvariant();

    /// <summary>
    /// A TGA, undressed, as four bytes a pixel since browsers do not have the format.
    /// Type 2 is a grid of colours, 3 is the grid of one channel, and 10 and 11 are the
    /// same two compacted by a run length; the blue-first order of the colours and the
    /// origin bit are the two ways the writers found of making a file hard to read right,
    /// and both are handled here.
    /// </summary>
    public static bool TryReadTga(byte[] bytes, out int width, out int height, out byte[] rgba)
    {
        (width, height, rgba) = (0, 0, null);
        if (bytes == null || bytes.Length < 18) return false;

        var type = bytes[2];
        var rle = type is 10 or 11;
        var gray = type is 3 or 11;
        var depth = bytes[16] / 8;
        width = bytes[12] | (bytes[13] << 8); height = bytes[14] | (bytes[15] << 8);
        if ((type != 2 && !gray && !rle) || width == 0 || height == 0) return false;
        if (gray ? depth != 1 : (depth != 3 && depth != 4)) return false;

        var at = 18 + bytes[0] + (bytes[1] != 0 ? (bytes[5] | (bytes[6] << 8)) * ((bytes[7] + 7) / 8) : 0);
        var topDown = (bytes[17] & 0x20) != 0;
        if (at > bytes.Length) return false;

        //the header's size is only a claim: the bytes after it have to be able to hold that
        //many pixels - one each unpacked, at most 128 for every packet when run-length
        //compacted - and the picture has to fit one array before anything is set aside
        long available = bytes.Length - at;
        var most = rle ? available / (1 + depth) * 128 : available / depth;
        var claimed = (long)width * height;
        if (claimed > most || claimed * 4 > int.MaxValue) return false;

        var pixels = width * height; var rgba8 = new byte[pixels * 4];
        for (var drawn = 0; drawn < pixels; )
        {
            var run = 1; var repeat = false;
            if (rle)
            {
                if (at >= bytes.Length) return false;
                run = (bytes[at] & 0x7f) + 1; repeat = (bytes[at] & 0x80) != 0; at++;
            }
            for (var i = 0; i < run && drawn < pixels; i++, drawn++)
            {
                if (at + depth > bytes.Length) return false;
                var row = drawn / width;
                var o = ((topDown ? height - 1 - row : row) * width + drawn % width) * 4;
                rgba8[o]     = bytes[at + (gray ? 0 : 2)];
                rgba8[o + 1] = bytes[at + (gray ? 0 : 1)];
                rgba8[o + 2] = bytes[at];
                rgba8[o + 3] = depth == 4 ? bytes[at + 3] : (byte)255;
                if (!repeat || i == run - 1) at += depth;
            }
        }
        rgba = rgba8;
        return true;
    }
}
