/*
 * Redeems a product key for a session that is already signed in. The key is normalized locally and
 * sent to the auth service. On success, the returned tokens are saved and the session store is
 * marked signed in with claims read from the new access token. Every rejected input or failed
 * answer comes back as a failed Result carrying a message for the user.
 */
using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Auth;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Logging;
using VelvoVo.ZenneLor.Core.Localization;

namespace VelvoVo.ZenneLor.Core.Auth;

/// <summary>
/// Redeems a product key for the signed-in account and takes over the session the service
/// issues with it.
/// </summary>
public sealed class RedeemProductKeyUseCase
{
    /// <summary>
    /// Used when the service fails without a message of its own and the failure is not classed as
    /// unreachable.
    /// </summary>
    private static readonly string FallbackMessage = Localizable.Text(
        "Couldn't add that key. Please try again.");

    private readonly IAuthService _authService;
    private readonly ISessionTokenStore _sessionTokenStore;
    private readonly SessionStore _sessionStore;
    private readonly IJwtClaimsReader _claimsReader;
    private readonly IClock _clock;
    private readonly ILogger _logger;

    public RedeemProductKeyUseCase(
        IAuthService authService,
        ISessionTokenStore sessionTokenStore,
        SessionStore sessionStore,
        IJwtClaimsReader claimsReader,
        IClock clock,
        ILogger logger)
    {
        _authService = authService;
        _sessionTokenStore = sessionTokenStore;
        _sessionStore = sessionStore;
        _claimsReader = claimsReader;
        _clock = clock;
        _logger = logger;
    }

    /// <summary>
    /// Checks run in order: session, then key format, then the network call. The first check that
    /// fails returns, so a malformed key never reaches the service.
    /// </summary>
    public async Task<Result<ProductDto>> ExecuteAsync(string productKey)
    {
        if (!_sessionStore.IsLoggedIn)
            return Result<ProductDto>.Fail(Localizable.Text("Sign in to add a key."));

        string? key = ProductKey.Normalize(productKey);
        if (key is null)
            return Result<ProductDto>.Fail(ProductKey.InvalidMessage);

        Result<RedeemProductKeyResponseDto> result = await _authService.RedeemProductKeyAsync(key);

        if (!result.IsSuccess)
        {
            // A null status code logs as "HTTP no response"; a status of 404 logs as "HTTP 404".
            _logger.LogWarning($"Key redemption failed: HTTP {result.StatusCode?.ToString() ?? "no response"}");

            // Like sign-in and registration: a server failure names the service, not the product key.
            if (ServerFailure.IsUnreachable(result.StatusCode))
                return Result<ProductDto>.Fail(ServerFailure.UnreachableMessage, result.StatusCode);

            // The server's own message is preferred over the fallback, and the status code travels
            // with it for callers that branch on it.
            return Result<ProductDto>.Fail(result.ServerMessage ?? FallbackMessage, result.StatusCode);
        }

        // A 200 that carries no tokens is still unusable: the session cannot be established.
        if (!result.Value!.CarriesTokens() || result.Value.product is null)
        {
            _logger.LogWarning("Key redemption answered without tokens; treating the server as unreachable.");
            // Unlike the failures above, no status code is attached here, since the HTTP call
            // itself succeeded.
            return Result<ProductDto>.Fail(ServerFailure.UnreachableMessage);
        }

        // Tokens are stored, stamped with the clock's current time, before the session is marked
        // signed in. This way the session store only shows the new claims after their tokens are
        // saved.
        _sessionTokenStore.SaveIssued(result.Value, _clock.UtcNow);
        _sessionStore.SetLoggedIn(SessionClaims.Read(_claimsReader, result.Value.access_token));

        _logger.Log($"Key redeemed for {result.Value.product.code}.");

        // The product checked for null above is what the caller receives.
        return Result<ProductDto>.Ok(result.Value.product);
    }
}
