/*
 * Imports the signed-in account's server outfits into local storage, at most once per account
 * subject for the life of an instance. The subject comes from the session's access token. The
 * local store is asked whether an import already happened, and if not, the remote catalog is
 * listed. Each usable outfit is paired with its thumbnail bytes and written in one batch. The
 * shared _attemptedSubject field is what stops repeat calls.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Auth;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Logging;
using VelvoVo.ZenneLor.Contracts.Media;
using VelvoVo.ZenneLor.Contracts.Outfits;

namespace VelvoVo.ZenneLor.Core.Outfits
{
    public sealed class ImportServerOutfitsUseCase
    {
        private readonly ILocalOutfitStore _localStore;
        private readonly IRemoteOutfitCatalog _remoteCatalog;
        private readonly IImageLoader _imageLoader;
        private readonly ISessionTokenStore _tokenStore;
        private readonly IJwtClaimsReader _claimsReader;
        private readonly ILogger _logger;

        /// <summary>
        /// Holds the subject last marked as attempted. A later call with the same subject returns
        /// Ok(0) without touching either store.
        /// </summary>
        private string _attemptedSubject;

        public ImportServerOutfitsUseCase(
            ILocalOutfitStore localStore,
            IRemoteOutfitCatalog remoteCatalog,
            IImageLoader imageLoader,
            ISessionTokenStore tokenStore,
            IJwtClaimsReader claimsReader,
            ILogger logger)
        {
            _localStore = localStore;
            _remoteCatalog = remoteCatalog;
            _imageLoader = imageLoader;
            _tokenStore = tokenStore;
            _claimsReader = claimsReader;
            _logger = logger;
        }

        public async Task<Result<int>> EnsureImportedAsync()
        {
            // An empty or null subject means there is no account yet, so the call fails before any
            // field changes.
            string subject = _claimsReader.ReadSubject(_tokenStore.AccessToken);
            if (string.IsNullOrEmpty(subject))
            {
                return Result<int>.Fail("Not signed in — no account to import outfits into yet.");
            }
            if (subject == _attemptedSubject)
            {
                return Result<int>.Ok(0);
            }

            // A failure here leaves _attemptedSubject unset, so the next call for this subject
            // checks again.
            Result<bool> importedCheck = await _localStore.IsImportedAsync();
            if (!importedCheck.IsSuccess)
            {
                return Result<int>.Fail(importedCheck.Error);
            }
            if (importedCheck.Value)
            {
                _attemptedSubject = subject;
                return Result<int>.Ok(0);
            }

            Result<IReadOnlyList<EquippableGroupDto>> listing = await _remoteCatalog.ListAsync();
            if (!listing.IsSuccess)
            {
                // The subject is marked before failing, so later calls for it in this instance
                // return Ok(0) rather than listing again.
                _attemptedSubject = subject;
                _logger.LogWarning(
                    $"[ImportServerOutfits] Could not read server outfits ({listing.Error}); will retry next launch.");
                return Result<int>.Fail(listing.Error);
            }

            List<ImportedOutfitDto> items = new List<ImportedOutfitDto>();
            foreach (EquippableGroupDto outfit in listing.Value)
            {
                // Entries without an id are dropped, so the count written can be smaller than the
                // listing.
                if (outfit == null || string.IsNullOrEmpty(outfit.id))
                {
                    continue;
                }

                items.Add(new ImportedOutfitDto
                {
                    outfit = outfit,
                    // Best-effort per outfit; null is fine if the thumbnail is unreachable.
                    thumbnailPng = await FetchThumbnailAsync(outfit),
                });
            }

            Result<int> write = await _localStore.ImportAsync(items);
            if (!write.IsSuccess)
            {
                _attemptedSubject = subject;
                _logger.LogWarning($"[ImportServerOutfits] Write failed ({write.Error}); will retry next launch.");
                return write;
            }

            _attemptedSubject = subject;
            _logger.Log($"[ImportServerOutfits] Carried {write.Value} server outfit(s) into local storage.");
            return write;
        }

        /// <summary>
        /// Yields null instead of failing, either when the outfit has no url or when the fetch
        /// fails. One missing image therefore never blocks the batch write.
        /// </summary>
        private async Task<byte[]> FetchThumbnailAsync(EquippableGroupDto outfit)
        {
            if (string.IsNullOrEmpty(outfit.url))
            {
                return null;
            }

            Result<byte[]> fetch = await _imageLoader.FetchAsync(outfit.url);
            if (!fetch.IsSuccess)
            {
                _logger.LogWarning($"[ImportServerOutfits] Thumbnail fetch failed for '{outfit.name}': {fetch.Error}");
                return null;
            }

            return fetch.Value;
        }
    }
}
