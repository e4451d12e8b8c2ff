using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using UnityEngine.StandIn;
using VelvoVo.ZenneLor.Contracts.Security;
using Xunit;

namespace ZenneLor.Tests.Runtime;

// The backend stand-in (stubs/Backend, built with the tests) run as a child process on a free 127.0.0.1 port.
public sealed class BackendStandIn : IDisposable
{
    readonly Process _process;
    readonly List<string> _output = new();

    public BackendStandIn() : this(null)
    {
    }

    // Settings are the stand-in's own (e.g. ZENNELOR_BACKEND_ADMINS, ZENNELOR_BACKEND_RELEASE_VERSION), read at its start.
    internal BackendStandIn(int? accessTtlSeconds, IReadOnlyDictionary<string, string> settings = null)
    {
        int port = FreePort();
        BaseUrl = "http://127.0.0.1:" + port;
        var bin = new DirectoryInfo(AppContext.BaseDirectory); // tests/ZenneLor.Tests/bin/<configuration>/<framework>
        string dll = Path.Combine(bin.FullName, "../../../../../stubs/Backend/bin", bin.Parent.Name, bin.Name, "ZenneLor.Backend.StandIn.dll");
        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet", $"\"{Path.GetFullPath(dll)}\"")
        {
            RedirectStandardOutput = true,
            Environment = { ["ZENNELOR_BACKEND_PORT"] = port.ToString() },
        };
        if (accessTtlSeconds != null)
        {
            start.Environment["ZENNELOR_BACKEND_ACCESS_TTL"] = accessTtlSeconds.ToString();
        }
        foreach (var (name, value) in settings ?? new Dictionary<string, string>())
        {
            start.Environment[name] = value;
        }
        _process = Process.Start(start);
        _process.OutputDataReceived += (_, line) => { lock (_output) _output.Add(line.Data); };
        _process.BeginOutputReadLine();
        Until(() => { using var probe = new TcpClient(); return probe.ConnectAsync(IPAddress.Loopback, port).Wait(500) && probe.Connected; });
    }

    public string BaseUrl { get; }

    // The sign-up code the stand-in printed for this address.
    public string SignUpCode(string email)
    {
        string code = null;
        Until(() =>
        {
            lock (_output) code = _output.LastOrDefault(line => line?.Contains($"sign-up code for {email}: ") == true)?.Split(": ")[^1];
            return code != null;
        });
        return code;
    }

    // The password reset code the stand-in printed for this address.
    public string ResetCode(string email)
    {
        string code = null;
        Until(() =>
        {
            lock (_output) code = _output.LastOrDefault(line => line?.Contains($"password reset code for {email}: ") == true)?.Split(": ")[^1];
            return code != null;
        });
        return code;
    }

    // Everything the stand-in logged: a line per request ("POST /v1/auth/refresh -> 200") and the codes it sent.
    public string Requests { get { lock (_output) return string.Join("\n", _output); } }

    // A new account with both agreements accepted (or none), made over the stand-in's API; returns its e-mail.
    public string CreateAccount(string password, bool agreements = true, string email = null)
    {
        email ??= Guid.NewGuid().ToString("N")[..10] + "@example.com";
        object Body(string code) => new
        {
            email, password, confirm_password = password, email_code = code,
            agreements = agreements ? new[] { new { document = "eula", version = "1.0.0" }, new { document = "biometric_consent", version = "1.0.0" } } : null,
        };
        using var http = new HttpClient { BaseAddress = new Uri(BaseUrl) };
        http.PostAsJsonAsync("/v1/auth/register/code", Body(null)).Result.EnsureSuccessStatusCode();
        http.PostAsJsonAsync("/v1/auth/register", Body(SignUpCode(email))).Result.EnsureSuccessStatusCode();
        return email;
    }

    // Holds the stand-in still (SIGSTOP) or lets it go on (SIGCONT): its answers wait meanwhile, as a slow server's would.
    public void Suspend(bool suspended) => Process.Start("kill", $"-{(suspended ? "STOP" : "CONT")} {_process.Id}").WaitForExit();

    public void Dispose() => _process.Kill(entireProcessTree: true);

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    static void Until(Func<bool> done)
    {
        var clock = Stopwatch.StartNew();
        while (!Guard(done))
        {
            Assert.True(clock.Elapsed < TimeSpan.FromSeconds(20), "The backend stand-in did not answer in time.");
            Thread.Sleep(50);
        }
    }

    static bool Guard(Func<bool> done)
    {
        try { return done(); }
        catch (Exception e) when (e is SocketException or AggregateException) { return false; }
    }
}

// Runs async client code the way Unity does: on a main thread whose frames complete the web requests.
static class Frames
{
    public static T Run<T>(Func<Task<T>> start)
    {
        var previous = SynchronizationContext.Current;
        try
        {
            Player.Install();
            var task = start();
            var clock = Stopwatch.StartNew();
            while (!task.IsCompleted)
            {
                Assert.True(clock.Elapsed < TimeSpan.FromSeconds(30), "The request did not finish.");
                Player.Frame(0.016f);
                Thread.Sleep(1);
            }
            return task.GetAwaiter().GetResult();
        }
        finally
        {
            SynchronizationContext.SetSynchronizationContext(previous);
        }
    }
}

sealed class MemoryKeyStore : ISecureKeyStore
{
    readonly Dictionary<string, string> _values = new();
    public string Get(string key) => _values.GetValueOrDefault(key);
    public bool Set(string key, string value) { _values[key] = value; return true; }
    public void Delete(string key) => _values.Remove(key);
}
