using System.Globalization;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using UnityEngine.UIElements;
using Xunit;
using ZenneLor.Tests.App;
using ZenneLor.Tests.Runtime;

namespace ZenneLor.Tests.Jobs;

// Steps the launch tests share: a signed-in app, a session as the key store files hold it.
static class LaunchSteps
{
    public const string Password = "Launch-pass1";

    // The app on a fresh data folder (or the given one), signed in through Login; it meets the product-key gate.
    public static AppHost SignedIn(string baseUrl, string email, string dataDir = null)
    {
        var app = new AppHost(baseUrl, dataDir);
        app.WaitFor("#login-button");
        app.Type("email-field", email);
        app.Type("password-field", Password);
        app.Click("login-button");
        app.WaitFor("#activate-button");
        return app;
    }

    // A token pair the stand-in issues at sign-in (access_token, refresh_token, refresh_token_expiry in minutes).
    public static JsonObject Issue(string baseUrl, string email)
    {
        using var http = new HttpClient { BaseAddress = new Uri(baseUrl) };
        var form = new FormUrlEncodedContent(new Dictionary<string, string> { ["username"] = email, ["password"] = Password });
        var response = http.PostAsync("/v1/auth/login", form).Result;
        response.EnsureSuccessStatusCode();
        return response.Content.ReadFromJsonAsync<JsonObject>().Result;
    }

    // Uses a refresh token elsewhere (it is good once), as another copy of the session would.
    public static void Refresh(string baseUrl, string refreshToken)
    {
        using var http = new HttpClient { BaseAddress = new Uri(baseUrl) };
        http.PostAsJsonAsync("/v1/auth/refresh", new { refresh_token = refreshToken }).Result.EnsureSuccessStatusCode();
    }

    // A stored session as SessionTokenStore keeps it in the file key store (<folder>/Secure/<key>.txt, times round-trip UTC).
    public static void StoreSession(string folder, JsonObject tokens, DateTime refreshExpires, DateTime? lastSeen = null)
    {
        string secure = Directory.CreateDirectory(Path.Combine(folder, "Secure")).FullName;
        File.WriteAllText(Path.Combine(secure, "zennelor_access_token.txt"), (string)tokens["access_token"]);
        File.WriteAllText(Path.Combine(secure, "zennelor_refresh_token.txt"), (string)tokens["refresh_token"]);
        File.WriteAllText(Path.Combine(secure, "zennelor_refresh_expires_at.txt"), refreshExpires.ToString("o", CultureInfo.InvariantCulture));
        if (lastSeen != null)
        {
            File.WriteAllText(Path.Combine(secure, "zennelor_last_seen.txt"), lastSeen.Value.ToString("o", CultureInfo.InvariantCulture));
        }
    }

    public static string SecureFile(AppHost app, string key) => Path.Combine(app.DataDir, "persistent", "Secure", key + ".txt");

    // A data folder of its own, for an app started on it later.
    public static string NewDataDir() => Directory.CreateTempSubdirectory("zennelor-app-").FullName;

    // A base URL nothing answers on: the server is unreachable.
    public static string Unreachable() => "http://127.0.0.1:" + BackendStandIn.FreePort();

    // The draft as PlayerPrefs keeps it ("Scene.Draft").
    public static JsonNode Draft(AppHost app)
    {
        string prefs = Path.Combine(app.DataDir, "playerprefs.json");
        string draft = File.Exists(prefs) ? (string)JsonNode.Parse(File.ReadAllText(prefs))?["Scene.Draft"] : null;
        return draft == null ? null : JsonNode.Parse(draft);
    }

    // The colour intensity post effect the draft holds.
    public static float? DraftIntensity(AppHost app) =>
        (float?)Draft(app)?["saved_auras"]?["postfx"]?[0]?["settings"]?["color"]?["intensity"];

    public static int Count(string log, string line) => log.Split('\n').Count(each => each.Contains(line));
}

// The line between the app and the stand-in, cut for an outage and restored: a TCP relay in front of it.
sealed class Relay : IDisposable
{
    readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    readonly int _target;
    readonly List<TcpClient> _open = new();
    volatile bool _cut;

    public Relay(string baseUrl)
    {
        _target = new Uri(baseUrl).Port;
        _listener.Start();
        _ = AcceptAsync();
    }

    public string BaseUrl => "http://127.0.0.1:" + ((IPEndPoint)_listener.LocalEndpoint).Port;

    int _dropped;

    // Connections the relay dropped while cut: the app's attempts to reach the server.
    public int Dropped => Volatile.Read(ref _dropped);

    public void Cut()
    {
        _cut = true;
        lock (_open) _open.ForEach(client => client.Close());
    }

    public void Restore() => _cut = false;

    public void Dispose()
    {
        Cut();
        _listener.Stop();
    }

    async Task AcceptAsync()
    {
        while (true)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(); }
            catch (Exception e) when (e is SocketException or ObjectDisposedException) { return; }
            _ = ServeAsync(client);
        }
    }

    async Task ServeAsync(TcpClient client)
    {
        using var server = new TcpClient();
        try
        {
            if (_cut)
            {
                Interlocked.Increment(ref _dropped);
                return;
            }
            await server.ConnectAsync(IPAddress.Loopback, _target);
            lock (_open) _open.AddRange(new[] { client, server });
            await Task.WhenAny(client.GetStream().CopyToAsync(server.GetStream()), server.GetStream().CopyToAsync(client.GetStream()));
        }
        catch (Exception e) when (e is IOException or SocketException or ObjectDisposedException or InvalidOperationException)
        {
        }
        finally
        {
            lock (_open) _open.RemoveAll(each => each == client || each == server);
            client.Close();
        }
    }
}
