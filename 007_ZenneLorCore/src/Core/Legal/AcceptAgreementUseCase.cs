/*
 * Records acceptance of one legal document and refreshes the session from the server's reply. The
 * method first requires a signed-in session and looks up the document's current version. It then
 * sends a single agreement, along with the app version, to the auth service. On success it stores
 * the returned tokens and resets the logged-in session from the new access token's claims. Each
 * failure ends in a failed Result with a localized message.
 */
using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Auth;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Logging;
using VelvoVo.ZenneLor.Core.Auth;
using VelvoVo.ZenneLor.Core.Localization;

namespace VelvoVo.ZenneLor.Core.Legal
{
    /// <summary>
    /// Records that the signed-in player accepted a legal document at its current version, then saves
    /// the fresh session tokens the server answers with.
    /// </summary>
    public sealed class AcceptAgreementUseCase
    {
        /// <summary>
        /// Shared text for a failed version lookup and for server errors that carry no message of
        /// their own.
        /// </summary>
        private static readonly string FallbackMessage =
            Localizable.Text("Couldn't save your acceptance. Please try again.");

        private readonly IAuthService        _authService;
        private readonly ISessionTokenStore  _sessionTokenStore;
        private readonly SessionStore        _sessionStore;
        private readonly IJwtClaimsReader    _claimsReader;
        private readonly IClock              _clock;
        private readonly string              _appVersion;
        private readonly ILogger             _logger;

        public AcceptAgreementUseCase(
            IAuthService       authService,
            ISessionTokenStore sessionTokenStore,
            SessionStore       sessionStore,
            IJwtClaimsReader   claimsReader,
            IClock             clock,
            string             appVersion,
            ILogger            logger)
        {
            _authService       = authService;
            _sessionTokenStore = sessionTokenStore;
            _sessionStore      = sessionStore;
            _claimsReader      = claimsReader;
            _clock             = clock;
            _appVersion        = appVersion;
            _logger            = logger;
        }

        /// <summary>
        /// Returns Ok(true) only after the tokens are saved and the session is updated; every
        /// earlier exit returns Fail and leaves both stores untouched.
        /// </summary>
        public async Task<Result<bool>> ExecuteAsync(string document)
        {
            if (!_sessionStore.IsLoggedIn)
                return Result<bool>.Fail(Localizable.Text("Sign in to accept this."));

            string version = LegalDocuments.VersionOf(document);
            // A null version means LegalDocuments has no entry for this name, so no request is
            // sent.
            if (version == null)
            {
                _logger.LogError($"No version for the legal document '{document}'.");
                return Result<bool>.Fail(FallbackMessage);
            }

            var request = new AcceptAgreementsRequestDto
            {
                agreements = new[] { new AgreementDto { document = document, version = version } },
                app_version = _appVersion,
            };
            Result<LoginResponseDto> response = await _authService.AcceptAgreementsAsync(request);

            if (!response.IsSuccess)
            {
                // StatusCode is nullable; with no response at all, the log reads "HTTP no
                // response".
                string status = response.StatusCode?.ToString() ?? "no response";
                _logger.LogWarning($"Accepting {document} {version} failed: HTTP {status}");
                // Unreachable statuses get the generic unreachable message; any other failure
                // prefers the server's message over the fallback.
                if (ServerFailure.IsUnreachable(response.StatusCode))
                    return Result<bool>.Fail(ServerFailure.UnreachableMessage, response.StatusCode);
                return Result<bool>.Fail(response.ServerMessage ?? FallbackMessage, response.StatusCode);
            }

            // A success reply without tokens leaves nothing to store, so it is reported like an
            // unreachable server, with no status code.
            if (!response.Value.CarriesTokens())
            {
                _logger.LogWarning("Accepting an agreement answered without tokens; treating the server as unreachable.");
                return Result<bool>.Fail(ServerFailure.UnreachableMessage);
            }

            // The server answered with a new pair of tokens, so the saved ones become these.
            _sessionTokenStore.SaveIssued(response.Value, _clock.UtcNow);

            // Claims are read from the access token just saved, so the session matches the stored
            // tokens.
            var claims = SessionClaims.Read(_claimsReader, response.Value.access_token);
            _sessionStore.SetLoggedIn(claims);
            _logger.Log($"Accepted {document} {version}.");
            return Result<bool>.Ok(true);
        }
    }
}
