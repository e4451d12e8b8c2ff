using VelvoVo.ZenneLor.Contracts.Auth;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Logging;

namespace VelvoVo.ZenneLor.Core.Auth;

/// <summary>
/// Adds a product key to the signed-in account (API docs §13.4.6, §17.5), mirroring the
/// Registration use case.
///
/// On success the returned token pair replaces the stored one and the session is re-read from
/// its access token.
/// </summary>
public sealed class RedeemProductKeyUseCase
{
    private const string FallbackMessage = "Couldn't add that key. Please try again.";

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

    /// <returns>
    /// The product the server attributed the key to, on success.
    /// </returns>
    public async Task<Result<ProductDto>> ExecuteAsync(string? productKey)
    {
        // Step 1 of every API flow: an access token first, so the request below carries one.
        if (!_sessionStore.IsLoggedIn)
            return Result<ProductDto>.Fail("Sign in to add a key.");

        var normalized = ProductKey.Normalize(productKey);
        if (normalized is null)
            return Result<ProductDto>.Fail(ProductKey.InvalidMessage);

        var result = await _authService.RedeemProductKeyAsync(normalized);
        if (!result.IsSuccess)
        {
            _logger.LogWarning($"Key redemption failed: HTTP {result.StatusCode?.ToString() ?? "no response"}");
            return ServerFailure.IsUnreachable(result.StatusCode)
                ? Result<ProductDto>.Fail(ServerFailure.UnreachableMessage, result.StatusCode)
                : Result<ProductDto>.Fail(result.ServerMessage ?? FallbackMessage, result.StatusCode);
        }

        // The success envelope is supposed to carry tokens and the attributed product. A response
        // that claims success without either is indistinguishable from an unreadable one, so treat
        // it the same way: the server could not be reasoned about, and the stored session stands.
        if (!result.Value!.CarriesTokens() || result.Value.product is null)
        {
            _logger.LogWarning("Key redemption answered without tokens; treating the server as unreachable.");
            return Result<ProductDto>.Fail(ServerFailure.UnreachableMessage);
        }

        _sessionTokenStore.SaveIssued(result.Value, _clock.UtcNow);
        _sessionStore.SetLoggedIn(SessionClaims.Read(_claimsReader, result.Value.access_token));

        _logger.Log($"Key redeemed for {result.Value.product.code}.");
        return Result<ProductDto>.Ok(result.Value.product);
    }
}
