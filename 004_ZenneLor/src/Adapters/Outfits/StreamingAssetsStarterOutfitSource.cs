/*
 * Reads the starter outfit catalog from a JSON file under StreamingAssets, and each outfit's PNG
 * thumbnail from a Thumbnails folder beside it, named by outfit id.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Outfits;
using Newtonsoft.Json;
using UnityEngine;

namespace VelvoVo.ZenneLor.Runtime.Adapters.Outfits
{
    /// <summary>
    /// Reads the bundled starter outfits. They ship in StreamingAssets, with their thumbnails
    /// beside the catalog itself.
    /// </summary>
    public sealed class StreamingAssetsStarterOutfitSource : IStarterOutfitSource
    {
        private readonly string _folder;

        public StreamingAssetsStarterOutfitSource()
        {
            _folder = Path.Combine(Application.streamingAssetsPath, "StarterOutfits");
        }

        public async Task<Result<IReadOnlyList<EquippableGroupDto>>> ListAsync()
        {
            var path = Path.Combine(_folder, "outfits.json");
            try
            {
                var json = await File.ReadAllTextAsync(path);
                var outfits = JsonConvert.DeserializeObject<List<EquippableGroupDto>>(json);
                // A file holding only JSON null deserializes to null and is reported as empty
                // rather than returned.
                return outfits == null
                    ? Result<IReadOnlyList<EquippableGroupDto>>.Fail(path + " is empty.")
                    : Result<IReadOnlyList<EquippableGroupDto>>.Ok(outfits);
            }
            catch (System.Exception e)
            {
                // A missing file, a read error or bad JSON all end here as a failed result instead
                // of a thrown exception.
                return Result<IReadOnlyList<EquippableGroupDto>>.Fail("Couldn't read " + path + ": " + e.Message);
            }
        }

        public async Task<byte[]> ReadThumbnailAsync(string outfitId)
        {
            var path = Path.Combine(_folder, "Thumbnails", outfitId + ".png");
            // An id with no thumbnail file gives null rather than a failure, so an outfit can ship
            // without one.
            return File.Exists(path) ? await File.ReadAllBytesAsync(path) : null;
        }
    }
}
