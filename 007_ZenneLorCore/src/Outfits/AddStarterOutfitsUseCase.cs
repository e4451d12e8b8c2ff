using System;
using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Auth;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Logging;
using VelvoVo.ZenneLor.Contracts.Outfits;
namespace VelvoVo.ZenneLor.Core.Outfits
{
    /// <summary>
    /// Puts the outfits shipped with the app into this account's own local library, once per
    /// account per launch.
    ///
    /// The attempt is scoped to the account rather than to the app session: a guest who signs in mid
    /// session, or who signs out and back in as someone else, still picks up the starters even though the
    /// app itself never restarted. Gated on a subject change rather than a single boolean for exactly that reason.
    ///
    /// It runs only while signed in — there is no account to receive the starters beforehand.
    /// </summary>
    public sealed class AddStarterOutfitsUseCase
    {
        private readonly ILocalOutfitStore _localStore;
        private readonly IStarterOutfitSource _starters;
        private readonly ISessionTokenStore _tokenStore;
        private readonly IJwtClaimsReader _claimsReader;
        private readonly ILogger _logger;

        private string? _attemptedSubject;

        public AddStarterOutfitsUseCase(
            ILocalOutfitStore localStore,
            IStarterOutfitSource starters,
            ISessionTokenStore tokenStore,
            IJwtClaimsReader claimsReader,
            ILogger logger)
        {
            _localStore = localStore;
            _starters = starters;
            _tokenStore = tokenStore;
            _claimsReader = claimsReader;
            _logger = logger;
        }

        /// <summary>
        /// Count of newly added outfits, or 0 when this account was already handled this launch.
        /// Fails when no one is signed in.
        /// </summary>
        public async Task<Result<int>> EnsureAddedAsync()
        {
            var subject = _claimsReader.ReadSubject(_tokenStore.AccessToken);
            if (string.IsNullOrEmpty(subject))
            {
                return Result<int>.Fail("Not signed in — no account to add the starter outfits to yet.");
            }

            if (subject == _attemptedSubject)
            {
                return Result<int>.Ok(0);
            }

            var result = await _localStore.AddStartersAsync(_starters);
            _attemptedSubject = subject;

            if (!result.IsSuccess)
            {
                // A failed seed still counts as attempted; the next launch tries again.
                _logger.LogWarning($"[StarterOutfits] {result.Error} Will retry next launch.");
                return result;
            }

            if (result.Value > 0)
            {
                _logger.Log($"[StarterOutfits] Added {result.Value} outfit(s) shipped with the app.");
            }

            return result;
        }
    }
}
