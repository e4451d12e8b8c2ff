/*
 * Turns glTF 2.0 bytes into a ModelDto. Open detects GLB by its leading mark and splits out the
 * JSON and binary chunks, or treats the whole input as JSON text. Parse checks the asset version,
 * then GltfScene builds the model and ModelMath.MirrorX adjusts it.
 */
using System.Text;
using VelvoVo.ZenneLor.Contracts.Models;
using Newtonsoft.Json.Linq;
namespace VelvoVo.ZenneLor.Core.Models;
public static class GltfReader
{
    private const uint GlbMark = 0x46546C67, JsonChunk = 0x4E4F534A, BinaryChunk = 0x004E4942;
    /// <summary>Reads a glTF 2.0 file, whether JSON or GLB.</summary>
    public static ModelDto Read(byte[] bytes, string name, IModelFolder? folder)
    {
        try
        {
            var (document, embedded) = Open(bytes);
            var model = new GltfScene(document, embedded, folder).Read(name);
            ModelMath.MirrorX(model);
            return model;
        }
        catch (Newtonsoft.Json.JsonException exception) { throw new ModelFormatException("The glTF file is damaged: " + exception.Message); }
        catch (Exception exception) when (FbxDocument.IsDamage(exception)) { throw new ModelFormatException("The glTF file can't be read: " + exception.Message); }
    }
    private static (JObject, byte[]?) Open(byte[] bytes)
    {
        if (bytes == null || bytes.Length < 4) throw new ModelFormatException("It's too short to be a glTF file.");
        // Input without the GLB mark is decoded whole as UTF-8 JSON, with no binary buffer.
        if (BitConverter.ToUInt32(bytes, 0) != GlbMark) return (Parse(Encoding.UTF8.GetString(bytes)), null);
        string? json = null;
        byte[]? binary = null;
        // Chunks start after the 12-byte GLB header.
        var offset = 12;
        while (offset + 8 <= bytes.Length)
        {
            var length = BitConverter.ToInt32(bytes, offset);
            var kind = BitConverter.ToUInt32(bytes, offset + 4);
            offset += 8;
            // This keeps every chunk read in range: with 100 bytes and offset 20, a length of 90
            // exceeds the 80 remaining and throws.
            if (length < 0 || length > bytes.Length - offset) throw new ModelFormatException("The GLB file is damaged: it ends too soon.");
            // A later JSON chunk replaces an earlier one, while only the first binary chunk is
            // kept.
            if (kind == JsonChunk) json = Encoding.UTF8.GetString(bytes, offset, length);
            if (kind == BinaryChunk && binary == null) { binary = new byte[length]; Buffer.BlockCopy(bytes, offset, binary, 0, length); }
            offset += length;
        }
        if (json == null) throw new ModelFormatException("The GLB file is damaged: it has no scene.");
        return (Parse(json), binary);
    }
    private static JObject Parse(string json)
    {
        // GetString keeps a leading byte-order mark as a character, so it is trimmed before
        // parsing.
        var document = JObject.Parse(json.TrimStart('\uFEFF'));
        var version = (string?)document["asset"]?["version"];
        // Any version beginning with "2", such as "2.0", passes; a missing asset.version is
        // rejected.
        if (version == null || !version.StartsWith("2", StringComparison.Ordinal)) throw new ModelFormatException("It isn't a glTF 2.0 file.");
        return document;
    }
}
