/*
 * Checks for an admin session, validates the item id and the trimmed note, and passes them to the
 * item admin repository, logging the outcome. Each check that fails returns a failed Result<bool>
 * before the repository is called.
 */
using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Inventory;
using VelvoVo.ZenneLor.Contracts.Logging;
using VelvoVo.ZenneLor.Core.Auth;

namespace VelvoVo.ZenneLor.Core.Inventory
{
    /// <summary>
    /// Appends a textual note to an item in the item list. Requires an admin session.
    /// </summary>
    public sealed class AppendItemNoteUseCase
    {
        private readonly IItemAdminRepository _repository;
        private readonly SessionStore _session;
        private readonly ILogger _logger;

        public AppendItemNoteUseCase(IItemAdminRepository repository, SessionStore session, ILogger logger)
        {
            _repository = repository;
            _session = session;
            _logger = logger;
        }

        public async Task<Result<bool>> ExecuteAsync(string itemId, string note)
        {
            // The session check runs before input validation, so a non-admin call gets the
            // authorisation message even when its arguments are also invalid.
            if (!_session.IsAdmin)
            {
                return Result<bool>.Fail("Not authorised: admin session required.");
            }

            if (string.IsNullOrEmpty(itemId))
            {
                return Result<bool>.Fail("itemId is required.");
            }

            // A null note stays null and a whitespace-only note trims to empty, so the next check
            // rejects both; for example "  " fails with "note is empty.", and only the trimmed
            // text is stored.
            string trimmedNote = note?.Trim();
            if (string.IsNullOrEmpty(trimmedNote))
            {
                return Result<bool>.Fail("note is empty.");
            }

            Result<bool> result = await _repository.AppendNoteAsync(itemId, trimmedNote);
            if (!result.IsSuccess)
            {
                // The repository's error text is logged with the item id, then passed on unchanged
                // in a new failed result, so the caller sees the same message.
                _logger.LogWarning("AppendItemNote failed for '" + itemId + "': " + result.Error);
                return Result<bool>.Fail(result.Error);
            }

            _logger.Log("Appended note to item '" + itemId + "'.");
            return Result<bool>.Ok(true);
        }
    }
}
