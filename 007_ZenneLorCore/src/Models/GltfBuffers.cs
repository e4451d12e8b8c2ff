using System;
using VelvoVo.ZenneLor.Contracts.Models;
using Newtonsoft.Json.Linq;

namespace VelvoVo.ZenneLor.Core.Models
{
    /// <summary>
    /// Holds the blocks a glTF file keeps its meshes in and reads numbers out of them: the ones the file names by
    /// view and accessor rather than putting in the json itself.
    /// </summary>
    internal sealed class GltfBuffers
    {
        private readonly JObject _json;
        private readonly byte[] _binary;
        private readonly IModelFolder _folder;
        private readonly System.Collections.Generic.Dictionary<int, byte[]> _buffers =
            new System.Collections.Generic.Dictionary<int, byte[]>();

        /// <param name="binary">
        /// What a .glb holds for the block the json doesn't name: null for a .gltf, which says where each block is.
        /// </param>
        public GltfBuffers(JObject json, byte[] binary, IModelFolder folder)
        { _json = json; _binary = binary; _folder = folder; }

        /// <summary>"data:…;base64,…", the way a glTF holds a block it hasn't a file name for: its bytes, as text.</summary>
        public static byte[] FromDataUri(string uri) =>
            Convert.FromBase64String(uri.Substring(uri.IndexOf(',') + 1));

        private byte[] Buffer(int index)
        {
            if (_buffers.TryGetValue(index, out var held)) { return held; }

            var uri = (string)_json["buffers"][index]["uri"];
            byte[] bytes;
            if (uri == null)
            {
                bytes = _binary ?? throw new ModelFormatException(
                    "The glTF file is damaged: its meshes aren't in it.");
            }
            else if (uri.StartsWith("data:", StringComparison.Ordinal))
            {
                bytes = FromDataUri(uri);
            }
            else
            {
                // A file beside it. The names in a glTF are URIs, so a space is held as %20, not as a space.
                var named = Uri.UnescapeDataString(uri);
                var file = _folder.Find(named) ?? throw new ModelFormatException(
                    "The file it keeps its meshes in, '" + named + "', isn't beside it.");
                bytes = _folder.Read(file);
            }
            _buffers.Add(index, bytes);
            return bytes;
        }

        /// <summary>What a view holds, as the bytes it holds: an image's usually, sometimes an animation's.</summary>
        public byte[] View(int index)
        {
            var view = _json["bufferViews"][index];
            int length = (int)view["byteLength"];
            var buffer = Buffer((int)view["buffer"]);
            int offset = (int?)view["byteOffset"] ?? 0;
            if (length < 0 || offset < 0 || offset > buffer.Length - length)
            {
                throw new ModelFormatException(
                    "The glTF file is damaged: one of its views runs past the end of its block.");
            }
            var bytes = new byte[length];
            System.Buffer.BlockCopy(buffer, offset, bytes, 0, bytes.Length);
            return bytes;
        }

        /// <summary>The list an indices accessor names, as whole numbers.</summary>
        public int[] Indices(int accessor)
        {
            var accessorJson = _json["accessors"][accessor];
            return Array.ConvertAll(Read(
                (int?)accessorJson["bufferView"],
                (int?)accessorJson["byteOffset"] ?? 0,
                (int)accessorJson["componentType"],
                (int)accessorJson["count"],
                1, false),
                value => (int)value);
        }

        /// <summary>The list an accessor names, read out: a vertex's place, a unit's turn…</summary>
        public float[] Floats(int accessor)
        {
            var accessorJson = _json["accessors"][accessor];
            int size = SizeOf((string)accessorJson["type"]);
            int type = (int)accessorJson["componentType"];
            bool isFraction = (bool?)accessorJson["normalized"] == true;
            var numbers = Array.ConvertAll(Read(
                (int?)accessorJson["bufferView"],
                (int?)accessorJson["byteOffset"] ?? 0,
                type,
                (int)accessorJson["count"],
                size, isFraction), value => (float)value);

            // A sparse list replaces only the numbers at the places it names: the odd vertex of an
            // animation that mostly stays put.
            if (accessorJson["sparse"] is JObject sparse)
            {
                int count = (int)sparse["count"];
                var places = Read(
                    (int)sparse["indices"]["bufferView"], (int?)sparse["indices"]["byteOffset"] ?? 0,
                    (int)sparse["indices"]["componentType"], count, 1, false);
                var values = Read(
                    (int)sparse["values"]["bufferView"], (int?)sparse["values"]["byteOffset"] ?? 0,
                    type, count, size, isFraction);
                for (int unit = 0; unit < count; unit++)
                {
                    double place = places[unit];
                    if (place < 0 || place >= numbers.Length / size)
                    {
                        throw new ModelFormatException(
                            "The glTF file is damaged: a sparse list names a place its list hasn't got.");
                    }
                    for (int n = 0; n < size; n++)
                    {
                        numbers[(int)place * size + n] = (float)values[unit * size + n];
                    }
                }
            }
            return numbers;
        }

        private static int SizeOf(string type)
        {
            switch (type)
            {
                case "SCALAR": return 1;
                case "VEC2": return 2;
                case "VEC3": return 3;
                case "VEC4": return 4;
                case "MAT4": return 16;
                default: throw new ModelFormatException(
                    "The glTF file is damaged: it has a list of an unknown kind ('" + type + "').");
            }
        }

        private double[] Read(int? viewIndex, int offset, int type, int count, int size, bool isFraction)
        {
            if (viewIndex is null) { return new double[checked(count * size)]; }   // nothing held, and the file said so by leaving the view out

            var view = _json["bufferViews"][viewIndex.Value];
            var bytes = Buffer((int)view["buffer"]);
            int viewOffset = (int?)view["byteOffset"] ?? 0;
            int componentSize = type == 5120 || type == 5121 ? 1 : type == 5122 || type == 5123 ? 2 : 4;
            int stride = (int?)view["byteStride"] ?? componentSize * size;   // tells where one unit's bytes end and the next's begin
            if (count < 0 || viewOffset < 0 || offset < 0 || stride < 0 ||
                count > 0 && (long)viewOffset + offset + (long)(count - 1) * stride + (long)size * componentSize > bytes.Length)
            {
                throw new ModelFormatException(
                    "The glTF file is damaged: one of its lists runs past the end of its block.");
            }
            int start = viewOffset + offset;
            var numbers = new double[checked(count * size)];

            for (int unit = 0; unit < count; unit++)
            {
                for (int n = 0; n < size; n++)
                {
                    int at = start + unit * stride + n * componentSize;
                    numbers[unit * size + n] = type switch
                    {
                        5120 => isFraction ? Math.Max((sbyte)bytes[at] / 127.0, -1) : (sbyte)bytes[at],
                        5121 => isFraction ? bytes[at] / 255.0 : bytes[at],
                        5122 => isFraction ? Math.Max(BitConverter.ToInt16(bytes, at) / 32767.0, -1) : BitConverter.ToInt16(bytes, at),
                        5123 => isFraction ? BitConverter.ToUInt16(bytes, at) / 65535.0 : BitConverter.ToUInt16(bytes, at),
                        5125 => BitConverter.ToUInt32(bytes, at),
                        5126 => BitConverter.ToSingle(bytes, at),
                        _ => throw new ModelFormatException(
                            $"The glTF file is damaged: it has numbers of an unknown type ({type}).")
                    };
                }
            }
            return numbers;
        }
    }
}
