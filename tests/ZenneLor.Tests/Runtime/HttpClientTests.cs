/*
 * Tests the API client, session refresh, log redaction and encrypted bundle loading against a live
 * backend. Each test builds a `Client`, which wires a key store, token store, refreshing API
 * client and auth service the way the app does. It also counts refresh attempts and unreachable
 * reports through the callbacks it passes in. Async calls are driven to completion by
 * `Frames.Run`. Tests that need an account first call `SignUp` and then `SignIn`, which stores the
 * issued tokens.
 */
using System.Text;
using VelvoVo.ZenneLor.Contracts.Auth;
using VelvoVo.ZenneLor.Core.Auth;
using VelvoVo.ZenneLor.Runtime.Adapters.Auth;
using VelvoVo.ZenneLor.Runtime.Adapters.Clock;
using VelvoVo.ZenneLor.Runtime.Adapters.Equipment;
using VelvoVo.ZenneLor.Runtime.Adapters.Http;
using VelvoVo.ZenneLor.Runtime.Adapters.Licensing;
using VelvoVo.ZenneLor.Runtime.Adapters.Security;
using Xunit;

namespace ZenneLor.Tests.Runtime;

// The API client, its session refresh and the bundle keys against the backend stand-in, wired as the bootstrapper wires them.
[Collection("Unity frame loop")]
public class HttpClientTests(BackendStandIn server) : IClassFixture<BackendStandIn>
{
    /// <summary>
    /// One password serves both sign-up and sign-in.
    /// </summary>
    const string Password = "correct-horse-9";

    [Fact]
    public void Signing_in_saves_the_tokens_and_a_refusal_carries_the_servers_status_and_message()
    {
        var client = new Client(server.BaseUrl);
        string email = client.SignUp(server);

        // Run before the real sign-in, so the refusal is checked on its own.
        var refused = Frames.Run(() => client.Auth.LoginAsync(email, "wrong-password"));
        client.SignIn(email);

        Assert.Equal(400, refused.StatusCode);
        Assert.Equal("Incorrect email or password.", refused.ServerMessage);
        // `SignIn` stored the refresh token from the successful login.
        Assert.NotNull(client.Tokens.RefreshToken);
    }

    [Fact]
    public void An_expired_access_token_is_refreshed_once_and_the_request_sent_again()
    {
        // A separate backend whose access tokens last 2 seconds, so expiry comes quickly.
        using var shortLived = new BackendStandIn(accessTtlSeconds: 2);
        var client = new Client(shortLived.BaseUrl);
        client.SignIn(client.SignUp(shortLived));
        string expired = client.Tokens.AccessToken;
        // Sleeps until the token's own expiry claim has passed, plus 200 ms of margin.
        Thread.Sleep(new JwtClaimsReader().ReadExpiry(expired).Value - DateTime.UtcNow + TimeSpan.FromMilliseconds(200));

        // This call is made with the expired token; the client refreshes the session and sends it
        // again.
        var secret = Frames.Run(() => client.Auth.GetAccountSecretAsync());

        Assert.True(secret.IsSuccess, secret.Error);
        // Exactly one refresh: the retry succeeded without another one.
        Assert.Equal(1, client.Refreshes);
        Assert.NotEqual(expired, client.Tokens.AccessToken);
    }

    [Fact]
    public void A_server_that_does_not_answer_is_reported_unreachable()
    {
        // Nothing listens on a free port, so the connection fails.
        var client = new Client("http://127.0.0.1:" + BackendStandIn.FreePort());

        var result = Frames.Run(() => client.Auth.LoginAsync("nobody@example.com", Password));

        // A null status means no answer came; `IsUnreachable` treats that as unreachable.
        Assert.Null(result.StatusCode);
        Assert.True(ServerFailure.IsUnreachable(result.StatusCode));
        Assert.Equal(1, client.Unreachable);
    }

    [Fact]
    public void A_logged_body_masks_a_credential_field_whole_even_when_it_holds_an_escaped_quote()
    {
        // The token's value contains an escaped quote, `ab\"cd`; the whole value must be replaced,
        // not cut at that quote.
        string logged = LogRedaction.Body("/v1/users/me", "{\"api_token\":\"ab\\\"cd\",\"name\":\"Ann\"}");

        Assert.Equal("{\"api_token\":\"(redacted)\",\"name\":\"Ann\"}", logged);
    }

    [Fact]
    public void An_encrypted_bundle_is_granted_fetched_and_opened_and_a_plain_one_is_told_apart()
    {
        var client = new Client(server.BaseUrl);
        client.SignIn(client.SignUp(server));
        var log = new NullLogger();
        // The key chain is built as the app builds it: account secret, tokens, claims reader and
        // device binding.
        var keys = new BundleKeyProvider(new AccountSecretProvider(client.Keys, client.Auth, log), client.Tokens,
            new JwtClaimsReader(), DeviceBinding.Resolve(client.Keys, log), log);
        var fetcher = new PresignedBundleFetcher(new UnityBundleDownloadRepository(client.Api), UnityHttpBytes.GetAsync, log);
        var loader = new EncryptedBundleLoader(new UnityBundleGrantRepository(client.Api), keys, fetcher, log);

        // The crown bundle is encrypted; the download returns its container and the plaintext.
        var crown = Frames.Run(() => loader.DownloadAsync("bundle-crystal-crown"));
        Assert.True(crown.IsSuccess, crown.Error);
        // Opening the stored container again must give the same plaintext.
        var reopened = Frames.Run(() => loader.OpenContainerAsync(crown.Value.Container));
        var helm = Frames.Run(() => loader.DownloadAsync("bundle-iron-helm"));

        Assert.Equal("assets/zennelor/hat/crystal_crown.prefab\nassets/zennelor/hat/crystal_crown.mat\n",
            Encoding.UTF8.GetString(crown.Value.Plaintext));
        Assert.Equal(crown.Value.Plaintext, reopened.Value);
        // The helm bundle is plain, and the loader reports what the server said instead of
        // failing.
        Assert.True(helm.Value.ServerSaysNotEncrypted);
    }

    // An API client over a fresh key store, refreshing through the real RefreshSessionUseCase.
    sealed class Client
    {
        /// <summary>
        /// A new in-memory store per client keeps tokens from leaking between tests.
        /// </summary>
        public readonly MemoryKeyStore Keys = new();
        public readonly SessionTokenStore Tokens;
        public readonly SessionRefreshingApiClient Api;
        public readonly AuthService Auth;
        public int Refreshes;
        public int Unreachable;

        public Client(string baseUrl)
        {
            var log = new NullLogger();
            var claims = new JwtClaimsReader();
            var clock = new SystemClock();
            var session = new SessionStore();
            Tokens = new SessionTokenStore(Keys, log);
            // Declared null first because the refresh callback refers to it before it is assigned;
            // the use case needs `Auth`, which needs `Api`.
            RefreshSessionUseCase refresh = null;
            // Requests carry the install identity and the language "en".
            Api = new SessionRefreshingApiClient(new UnityApiClient(baseUrl, Tokens, InstallIdentity.Resolve(Keys, log), () => "en"),
                Tokens,
                async () =>
                {
                    // Counted on each attempt, before the outcome is known.
                    Refreshes++;
                    // Only the `Refreshed` outcome counts as success, so the client resends the
                    // request only then.
                    return await refresh.ExecuteAsync() == SessionRefreshOutcome.Refreshed;
                },
                () => Unreachable++);
            Auth = new AuthService(Api);
            refresh = new RefreshSessionUseCase(Auth, Tokens, session, claims, clock,
                new ResumeOfflineSessionUseCase(Tokens, session, claims, clock, log), log);
        }

        // A new account, made with the code the stand-in prints; returns its e-mail.
        public string SignUp(BackendStandIn server)
        {
            string email = Guid.NewGuid().ToString("N")[..10] + "@example.com";
            // A sign-up code request sends no code; registration sends the code the backend issued
            // for this e-mail.
            RegisterRequestDto Request(string code) =>
                new() { email = email, password = Password, confirm_password = Password, email_code = code };
            Assert.True(Frames.Run(() => Auth.RequestSignUpCodeAsync(Request(null))).IsSuccess);
            Assert.True(Frames.Run(() => Auth.RegisterAsync(Request(server.SignUpCode(email)))).IsSuccess);
            return email;
        }

        public void SignIn(string email)
        {
            var login = Frames.Run(() => Auth.LoginAsync(email, Password));
            Assert.True(login.IsSuccess, login.Error);
            // The tokens are saved so later calls are authorised.
            Tokens.Save(login.Value.access_token, login.Value.refresh_token, null);
        }
    }
}
