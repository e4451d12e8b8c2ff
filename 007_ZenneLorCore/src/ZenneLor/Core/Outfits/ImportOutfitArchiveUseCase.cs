using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Logging;
using VelvoVo.ZenneLor.Contracts.Outfits;
using VelvoVo.ZenneLor.Core.Scenes;

namespace VelvoVo.ZenneLor.Core.Outfits
{
    // Unpacks a shared outfit archive and drops it into the session the user is building:
    // LoadOutfitUseCase makes it the loaded outfit, SelectDraftSceneUseCase starts the draft page.
    // It does not add the outfit to the library.
    public sealed class ImportOutfitArchiveUseCase
    {
        readonly IOutfitArchiver _archiver;
        readonly LoadOutfitUseCase _loadOutfit;
        readonly SelectDraftSceneUseCase _selectDraftScene;
        readonly ILogger _logger;

        public ImportOutfitArchiveUseCase(
            IOutfitArchiver archiver,
            LoadOutfitUseCase loadOutfit,
            SelectDraftSceneUseCase selectDraftScene,
            ILogger logger)
        {
            _archiver = archiver;
            _loadOutfit = loadOutfit;
            _selectDraftScene = selectDraftScene;
            _logger = logger;
        }

        // Returns the imported outfit's name, so the caller can tell the user what came in.
        public async Task<Result<string>> ExecuteAsync(string path)
        {
            Result<OutfitArchiveDto> read = await _archiver.ReadArchiveFileAsync(path);
            if (!read.IsSuccess)
            {
                _logger.LogWarning($"[ImportOutfitArchive] '{path}' rejected: {read.Error}");
                return Result<string>.Fail(read.Error);
            }

            EquippableGroupDto outfit = read.Value.outfit;
            string displayName = read.Value.manifest?.name ?? outfit.name;

            Result<bool> loaded = await _loadOutfit.ExecuteAsync(outfit);
            if (!loaded.IsSuccess)
            {
                _logger.LogWarning($"[ImportOutfitArchive] '{displayName}' failed to load: {loaded.Error}");
                return Result<string>.Fail($"'{displayName}' could not be loaded: {loaded.Error}");
            }

            _selectDraftScene.Execute(null, displayName);

            _logger.Log($"[ImportOutfitArchive] Imported '{displayName}' into the build session from '{path}'.");
            return Result<string>.Ok(displayName);
        }
    }
}
