using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Inventory;
using VelvoVo.ZenneLor.Contracts.Logging;
using VelvoVo.ZenneLor.Core.Auth;

namespace VelvoVo.ZenneLor.Core.Inventory
{
    /// <summary>
    /// Appends a piece of feedback in note form to an existing item. Admin-
    /// only; the panel surfaces the error rather than the request rejecting
    /// silently.
    /// </summary>
    public sealed class AppendItemNoteUseCase
    {
        private readonly IItemAdminRepository _repository;
        private readonly SessionStore _session;
        private readonly ILogger _logger;

        public AppendItemNoteUseCase(
            IItemAdminRepository repository,
            SessionStore session,
            ILogger logger)
        {
            _repository = repository;
            _session = session;
            _logger = logger;
        }

        public async Task<Result<bool>> ExecuteAsync(string itemId, string note)
        {
            if (!_session.IsAdmin)
                return Result<bool>.Fail("Not authorised: admin session required.");

            if (string.IsNullOrEmpty(itemId))
                return Result<bool>.Fail("itemId is required.");

            // Trim whitespace-only input before sending so accidental
            // Enter-presses never reach the server as a blank note.
            var trimmed = note?.Trim();
            if (string.IsNullOrEmpty(trimmed))
                return Result<bool>.Fail("note is empty.");

            var result = await _repository.AppendNoteAsync(itemId, trimmed);
            if (!result.IsSuccess)
            {
                _logger.LogWarning($"AppendItemNote failed for '{itemId}': {result.Error}");
                return Result<bool>.Fail(result.Error);
            }

            // Don't mutate the inventory store: the items list doesn't
            // carry notes, so the panel can surface "saved" without a
            // local refresh.
            _logger.Log($"Appended note to item '{itemId}'.");
            return Result<bool>.Ok(true);
        }
    }
}
