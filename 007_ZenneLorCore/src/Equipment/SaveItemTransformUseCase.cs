/*
 * Writes an item's default position, rotation and scale to its asset-bundle row, and only for an
 * admin session and a bundle with an id. The transform's three vectors are copied axis by axis
 * into a DefaultTransformDto, which goes to the repository in a single update call. A failed
 * update is logged as a warning and its error passed back; a success is logged and returns
 * Ok(true).
 */
using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Equipment;
using VelvoVo.ZenneLor.Contracts.Inventory;
using VelvoVo.ZenneLor.Contracts.Logging;
using VelvoVo.ZenneLor.Core.Auth;

namespace VelvoVo.ZenneLor.Core.Equipment
{
    /// <summary>Admin-only — writes the bundle's default position, rotation and scale to its
    /// asset-bundle row through the repository. Emits an audit entry via the logger and
    /// returns a Result.</summary>
    public sealed class SaveItemTransformUseCase
    {
        private readonly IAssetBundleRepository _repository;
        private readonly SessionStore _session;
        private readonly ILogger _logger;

        public SaveItemTransformUseCase(
            IAssetBundleRepository repository,
            SessionStore session,
            ILogger logger)
        {
            _repository = repository;
            _session = session;
            _logger = logger;
        }

        public async Task<Result<bool>> ExecuteAsync(
            InventoryAssetBundleDto? bundle,
            TransformOverride transform)
        {
            // The admin check runs before the bundle check, so a non-admin caller gets the
            // authorisation failure even when the bundle is null or has no id.
            if (!_session.IsAdmin)
                return Result<bool>.Fail("Not authorised: admin session required.");

            if (bundle == null || string.IsNullOrEmpty(bundle.id))
                return Result<bool>.Fail("This item has no saveable asset bundle.");

            // Each axis is copied field by field; for example, a Position of (1, 2, 3) becomes pos
            // { x = 1, y = 2, z = 3 }, and rotation and scale follow the same pattern.
            var dto = new DefaultTransformDto
            {
                pos   = new Vec3Dto { x = transform.Position.X, y = transform.Position.Y, z = transform.Position.Z },
                rot   = new Vec3Dto { x = transform.Rotation.X, y = transform.Rotation.Y, z = transform.Rotation.Z },
                scale = new Vec3Dto { x = transform.Scale.X,    y = transform.Scale.Y,    z = transform.Scale.Z },
            };

            var result = await _repository.UpdateDefaultPositionAsync(bundle, dto);
            if (!result.IsSuccess)
            {
                _logger.LogWarning($"SaveItemTransform failed for bundle '{bundle.id}': {result.Error}");
                // The repository's error is wrapped in a new Result<bool> rather than returning
                // the repository result itself.
                return Result<bool>.Fail(result.Error);
            }

            _logger.Log($"Saved transform to registry for bundle '{bundle.id}'.");
            return Result<bool>.Ok(true);
        }
    }
}
