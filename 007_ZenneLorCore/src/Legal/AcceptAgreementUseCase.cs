using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Auth;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Logging;
using VelvoVo.ZenneLor.Core.Auth;

namespace VelvoVo.ZenneLor.Core.Legal
{
    /// <summary>
    /// Records the signed-in account's acceptance of one legal document. The server stores it and gives
    /// back fresh tokens, which are saved so the next request the account makes carries them, and the
    /// session is refreshed from the new access token.
    /// </summary>
    public sealed class AcceptAgreementUseCase
    {
        private const string FallbackMessage = "Couldn't save your acceptance. Please try again.";

        private readonly IAuthService _authService;
        private readonly ISessionTokenStore _sessionTokenStore;
        private readonly SessionStore _sessionStore;
        private readonly IJwtClaimsReader _claimsReader;
        private readonly IClock _clock;
        private readonly string _appVersion;
        private readonly ILogger _logger;

        public AcceptAgreementUseCase(IAuthService authService, ISessionTokenStore sessionTokenStore, SessionStore sessionStore, IJwtClaimsReader claimsReader, IClock clock, string appVersion, ILogger logger)
        {
            _authService = authService;
            _sessionTokenStore = sessionTokenStore;
            _sessionStore = sessionStore;
            _claimsReader = claimsReader;
            _clock = clock;
            _appVersion = appVersion;
            _logger = logger;
        }

        /// <summary>
        /// The version recorded is whatever this build ships, not something the caller supplies: scene
        /// code asking about the eula has no business knowing a version number.
        /// </summary>
        public async Task<Result<bool>> ExecuteAsync(string document)
        {
            if (!_sessionStore.IsLoggedIn)
            {
                return Result<bool>.Fail("Sign in to accept this.");
            }

            string version = LegalDocuments.VersionOf(document);
            if (version == null)
            {
                _logger.LogError($"No version for the legal document '{document}'.");
                return Result<bool>.Fail(FallbackMessage);
            }

            Result<LoginResponseDto> result = await _authService.AcceptAgreementsAsync(new AcceptAgreementsRequestDto
            {
                agreements = new[] { new AgreementDto { document = document, version = version } },
                app_version = _appVersion,
            });

            if (!result.IsSuccess)
            {
                _logger.LogWarning($"Accepting {document} {version} failed: HTTP {result.StatusCode?.ToString() ?? "no response"}");
                if (ServerFailure.IsUnreachable(result.StatusCode))
                {
                    return Result<bool>.Fail("Can't reach the ZenneLor servers. Check your internet connection and try again.", result.StatusCode);
                }

                return Result<bool>.Fail(result.ServerMessage ?? FallbackMessage, result.StatusCode);
            }

            // A 2xx with no tokens means the wire is not the API: keep the signed-in session rather
            // than saving blanks that the next launch would count as a session to keep.
            if (!result.Value.CarriesTokens())
            {
                _logger.LogWarning("Accepting an agreement answered without tokens; treating the server as unreachable.");
                return Result<bool>.Fail("Can't reach the ZenneLor servers. Check your internet connection and try again.");
            }

            _sessionTokenStore.SaveIssued(result.Value, _clock.UtcNow);
            _sessionStore.SetLoggedIn(SessionClaims.Read(_claimsReader, result.Value.access_token));
            _logger.Log($"Accepted {document} {version}.");
            return Result<bool>.Ok(true);
        }
    }
}
