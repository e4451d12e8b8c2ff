using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Mediapipe.Unity;
using UnityEngine;
using UnityEngine.UIElements;
using VelvoVo.ZenneLor.AR;
using VelvoVo.ZenneLor.Runtime.Adapters.Updates;
using VelvoVo.ZenneLor.UI.Navigation;
using Xunit;
using ZenneLor.Tests.App;
using ZenneLor.Tests.Runtime;

namespace ZenneLor.Tests.Jobs;

// The user's steps on the Settings screen that the screen text has no name for (a choice in a popup menu,
// a slider in its host) and what the app keeps (PlayerPrefs, the camera the AR session opened).
static class SettingsSteps
{
    public const string Password = "Settings-pass1";

    // Signs the account in through Login and opens Settings behind the product-key gate.
    public static AppHost OpenSettings(BackendStandIn server, string email = null)
    {
        email = server.CreateAccount(Password, email: email);
        var app = new AppHost(server.BaseUrl);
        app.WaitFor("#login-button");
        app.Type("email-field", email);
        app.Type("password-field", Password);
        app.Click("login-button");
        app.WaitFor("#activate-button");
        app.Show(ScreenId.Settings);
        return app;
    }

    // A restart on the same data folder: the stored session is refreshed and meets the gate again.
    public static AppHost Restart(AppHost app, BackendStandIn server)
    {
        string dataDir = app.DataDir;
        app.Dispose();
        var next = new AppHost(server.BaseUrl, dataDir);
        next.WaitFor("#activate-button");
        next.Show(ScreenId.Settings);
        return next;
    }

    // Picks a row of the open popup menu by its label.
    public static void Choose(AppHost app, string choice)
    {
        var row = app.Root.Query(className: "popup-menu__item").ToList().FirstOrDefault(r => r.Q<Label>().text == choice);
        Assert.True(row != null, $"No \"{choice}\" in the menu:\n{app.Screen}");
        app.Press(row);
    }

    // Types a step into the slider's value box in the named host (e.g. "settings-smoothing-host").
    public static void SetStep(AppHost app, string host, int step) =>
        app.Type(app.Root.Q(host).Q<TextField>("stepper-slider-value"), step.ToString());

    public static Toggle Feature(AppHost app, string label) =>
        app.Root.Query<Toggle>(className: "settings-experimental-toggle").ToList().Single(t => t.label == label);

    // A PlayerPrefs value as the data folder holds it.
    public static JsonNode Pref(AppHost app, string key)
    {
        string file = Path.Combine(app.DataDir, "playerprefs.json");
        return File.Exists(file) ? JsonNode.Parse(File.ReadAllText(file))?[key] : null;
    }

    public static ArSessionController Ar(AppHost app) =>
        app.Scene.Bootstrapper.transform.parent.gameObject.GetComponentInChildren<ArSessionController>();

    // The webcam the AR session's image source opens (the stand-in keeps no name on the texture).
    public static string OpenedCamera(AppHost app)
    {
        var sources = (ImageSourceService)Field(Ar(app), "_imageSourceService");
        if (sources?.CurrentSource is not WebCamSource webcam) return null;
        return WebCamTexture.devices[(int)Field(webcam, "_deviceIndex")].name;
    }

    public static object Field(object target, string name) =>
        target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target);
}

// A second backend stand-in for Settings: an admin account, and a published release (9.9.9) whose package
// this fixture serves over HTTP, signed for this platform with its own key pair.
public sealed class SettingsReleaseBackend : IDisposable
{
    public const string Admin = "settings-admin@example.com";
    public const string Version = "9.9.9";

    readonly HttpListener _packages = new();

    public SettingsReleaseBackend()
    {
        using (var zip = new MemoryStream())
        {
            using (var archive = new ZipArchive(zip, ZipArchiveMode.Create))
            using (var entry = new StreamWriter(archive.CreateEntry("ZenneLor.exe").Open())) entry.Write("the new build");
            Package = zip.ToArray();
        }
        string url = $"http://127.0.0.1:{BackendStandIn.FreePort()}/";
        _packages.Prefixes.Add(url);
        _packages.Start();
        _ = Task.Run(Serve);
        PackageUrl = url + "ZenneLor-" + Version + ".zip";
        Sha256 = Convert.ToHexStringLower(SHA256.HashData(Package));
        Server = new BackendStandIn(null, new Dictionary<string, string>
        {
            ["ZENNELOR_BACKEND_ADMINS"] = Admin,
            ["ZENNELOR_BACKEND_RELEASE_VERSION"] = Version,
            ["ZENNELOR_BACKEND_RELEASE_URL"] = PackageUrl,
            ["ZENNELOR_BACKEND_RELEASE_SHA256"] = Sha256,
            ["ZENNELOR_BACKEND_RELEASE_SIGNATURE"] = Sign(Key, Sha256),
        });
    }

    public BackendStandIn Server { get; }
    public RSA Key { get; } = RSA.Create(2048);
    public byte[] Package { get; }
    public string PackageUrl { get; }
    public string Sha256 { get; }

    // The publisher's signature over this platform's release statement.
    public static string Sign(RSA key, string sha256) => Convert.ToBase64String(key.SignData(
        Encoding.UTF8.GetBytes(ReleaseSignature.Statement(AppPlatform.Current, Version, sha256)), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));

    async Task Serve()
    {
        while (_packages.IsListening)
        {
            try
            {
                var context = await _packages.GetContextAsync();
                context.Response.ContentLength64 = Package.Length;
                await context.Response.OutputStream.WriteAsync(Package);
                context.Response.Close();
            }
            catch (Exception) when (!_packages.IsListening)
            {
            }
        }
    }

    public void Dispose()
    {
        _packages.Stop();
        Server.Dispose();
        Key.Dispose();
    }
}
