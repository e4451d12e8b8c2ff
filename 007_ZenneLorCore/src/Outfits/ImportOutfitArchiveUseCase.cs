using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Logging;
using VelvoVo.ZenneLor.Contracts.Outfits;
using VelvoVo.ZenneLor.Core.Scenes;
namespace VelvoVo.ZenneLor.Core.Outfits
{
    /// <summary>
    /// Loads an archive chosen on disk straight into the build session, with no library write.
    ///
    /// <see cref="LoadOutfitUseCase"/> puts the outfit on, and the build session is then given an
    /// unsaved draft scene named after it.
    /// </summary>
    public sealed class ImportOutfitArchiveUseCase
    {
        private readonly IOutfitArchiver _archiver;
        private readonly LoadOutfitUseCase _loadOutfit;
        private readonly SelectDraftSceneUseCase _selectDraftScene;
        private readonly ILogger _logger;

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

        /// <summary>
        /// The manifest's <c>name</c> is preferred over the outfit's own name when present.
        /// </summary>
        /// <returns>The outfit's display name on success; the reason otherwise.</returns>
        public async Task<Result<string>> ExecuteAsync(string path)
        {
            var read = await _archiver.ReadArchiveFileAsync(path);
            if (!read.IsSuccess)
            {
                _logger.LogWarning($"[ImportOutfitArchive] '{path}' rejected: {read.Error}");
                return Result<string>.Fail(read.Error);
            }

            var outfit = read.Value.outfit;
            var name = read.Value.manifest?.name ?? outfit.name;

            var load = await _loadOutfit.ExecuteAsync(outfit);
            if (!load.IsSuccess)
            {
                _logger.LogWarning($"[ImportOutfitArchive] '{name}' failed to load: {load.Error}");
                return Result<string>.Fail($"'{name}' could not be loaded: {load.Error}");
            }

            // Selected as an unsaved draft (id == null), named after the outfit.
            _selectDraftScene.Execute(null, name);

            _logger.Log($"[ImportOutfitArchive] Imported '{name}' into the build session from '{path}'.");
            return Result<string>.Ok(name);
        }
    }
}
