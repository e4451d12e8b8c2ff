/*
 * Tests the navigation chrome shared by the in-app screens against BackendStandIn. Each test signs
 * a new account in through SignIn, opens a screen on the router with Show, then clicks, types and
 * waits on the screen dump. Saved state is read straight from playerprefs.json through Prefs and
 * Draft, and restarts reuse the same data folder. Opened links are seen in the log, which Logged
 * captures by swapping standard error for a buffer. A backend set to a newer release drives the
 * update capsule, and suspending the shared server holds gear loading long enough to see its
 * indicator.
 */
using System.Globalization;
using System.Text.Json;
using UnityEngine.StandIn;
using UnityEngine.UIElements;
using VelvoVo.ZenneLor.UI.Navigation;
using Xunit;
using ZenneLor.Tests.App;
using ZenneLor.Tests.Runtime;

namespace ZenneLor.Tests.Jobs;

// The chrome every in-app screen shares: the primary navigation, its collapse, quit, back, the community
// links, the update capsule and the offline and gear-loading indicators (jobs 76-82).
public class NavigationChromeTests(BackendStandIn server) : IClassFixture<BackendStandIn>
{
    /// <summary>
    /// Every account these tests create signs in with this password, both through SignIn and in the
    /// community-links test.
    /// </summary>
    const string Password = "Nav-pass1";

    [Fact]
    public void The_primary_navigation_moves_between_screens_builds_the_last_aspect_and_asks_to_save_a_campaign_build()
    {
        using var app = SignIn(server);
        app.Show(ScreenId.Play);

        app.Click("nav-item-settings");
        app.WaitFor("#settings-tab-about");
        app.Click("nav-item-campaign");
        app.WaitFor("#campaign-add-btn");
        app.Click("nav-item-build");
        // The builder first opens on Equipment; after Location is chosen and Play visited,
        // returning to the builder reopens it on Location.
        app.WaitFor("#sb-character-aspect \"Equipment,\"");
        app.Click("sb-feature-location");
        app.Click("nav-item-play");
        app.WaitFor("#play-section-title");
        app.Click("nav-item-build");
        app.WaitFor("#sb-character-aspect \"Location,\"");

        app.Click("nav-item-campaign");
        app.ClickText("Campaign 01");
        app.ClickText("Libraries");
        // Adds a character from the campaign's library row, creating a build tied to Campaign 01
        // that has not been saved.
        app.Press(CampaignSteps.Row(app, "All Characters").Q(className: "campaign-node__icon--add")); // New Character
        app.Click("name-campaign-ok-btn");
        app.WaitFor("#sb-character-library \" - Campaign 01\"");
        app.Click("nav-item-play");
        // Leaving a campaign build asks first, and Play must not appear until the prompt is
        // answered.
        app.WaitFor("Would you like to save your Character before leaving?");
        Assert.DoesNotContain("#play-section-title", app.Screen);
        app.Click("confirm-cancel-btn"); // Discard
        app.WaitFor("#play-section-title");
        Assert.DoesNotContain("before leaving?", app.Screen);
    }

    [Fact]
    public void Collapsing_the_navigation_is_kept_across_a_restart()
    {
        string dataDir;
        using (var app = SignIn(server))
        {
            app.Show(ScreenId.Play);
            Assert.True(NavBar(app).ClassListContains("nav-bar--full"));
            app.Click("nav-collapse-toggle");
            Assert.True(NavBar(app).ClassListContains("nav-bar--minimal"));
            dataDir = app.DataDir;
        }
        // Read after the app is disposed: the collapsed size is stored as 1, and 0 stands for the
        // full bar.
        Assert.Equal(1, Prefs(dataDir).GetProperty("Layout.PrimaryNavSize").GetInt32());

        using var again = new AppHost(server.BaseUrl, dataDir);
        again.WaitFor("#activate-button");
        again.Show(ScreenId.Settings);
        // The restarted app applies the saved size on Settings, a different screen, so it is not
        // tied to Play.
        Assert.True(NavBar(again).ClassListContains("nav-bar--minimal"));
        again.Click("nav-collapse-toggle");
        Assert.True(NavBar(again).ClassListContains("nav-bar--full"));
        // Toggling back writes 0 immediately; this is read while the app is still running.
        Assert.Equal(0, Prefs(dataDir).GetProperty("Layout.PrimaryNavSize").GetInt32());
    }

    [Fact]
    public void Quit_asks_first_and_then_saves_the_unsaved_draft()
    {
        using var app = SignIn(server);
        app.Show(ScreenId.Play);
        app.Click("nav-item-build");
        // The crown item appears only once the inventory has loaded, so the test polls for it
        // before clicking.
        app.Until(() => app.Root.Q("sb-item-item-crystal-crown") != null, () => app.Screen);
        app.Click("sb-item-item-crystal-crown");
        app.WaitFor("#sb-equipped-name \"Crystal Crown\"");

        app.Click("nav-item-quit");
        app.WaitFor("Are you sure you want to quit the app?");
        app.Click("confirm-cancel-btn");
        Assert.DoesNotContain("Are you sure you want to quit the app?", app.Screen);
        // Cancelling leaves the app running and the draft unsaved.
        Assert.False(Player.IsQuitting);
        Assert.DoesNotContain("item-crystal-crown", Draft(app.DataDir)); // autosave waits 2 s of quiet

        app.Click("nav-item-quit");
        app.Click("confirm-ok-btn");
        // Confirming quits, and the draft holds the crown straight away, with no quiet period.
        Assert.True(Player.IsQuitting);
        Assert.Contains("item-crystal-crown", Draft(app.DataDir));
    }

    [Fact]
    public void Back_returns_through_each_screen_with_its_selection()
    {
        using var app = SignIn(server);
        app.Show(ScreenId.Play);
        app.Click("play-feature-character");
        app.WaitFor("\"New Character\"");
        app.Click("nav-item-build");
        app.Click("sb-feature-location");
        app.Click("sb-tab-furniture");
        app.WaitFor("#sb-character-aspect \"Location,\"", "#sb-character-slot \"Furniture\"");
        app.Click("sb-feature-postfx");
        app.Click("pe-submenu-bloom");
        app.WaitFor("#pe-edit-title \"Bloom\"");
        app.Click("pe-feature-person");
        app.WaitFor("#sb-character-aspect \"Person,\"");

        // Back unwinds each screen in turn with its selection: the Bloom editor, then the Location
        // furniture tab, then Play with the chosen character.
        app.Click("sb-back-btn");
        app.WaitFor("#pe-edit-title \"Bloom\"");
        app.Click("pe-back-btn");
        app.WaitFor("#sb-character-aspect \"Location,\"", "#sb-character-slot \"Furniture\"");
        app.Click("sb-back-btn");
        app.WaitFor("#play-back-btn", "\"New Character\"");
    }

    [Fact]
    public void The_community_links_open_in_the_browser_from_Login_EnterKey_and_the_navigation()
    {
        string email = server.CreateAccount(Password);
        // A plain AppHost without SignIn, so Login's own icons can be clicked before signing in.
        using var app = new AppHost(server.BaseUrl);
        app.WaitFor("#login-button");
        // Clicks the three icons with the given name prefix and keeps only the trimmed OpenURL log
        // lines, in click order.
        string[] Opened(string prefix) => Logged(() =>
        {
            app.Click(prefix + "-web");
            app.Click(prefix + "-discord");
            app.Click(prefix + "-support");
        }).Split('\n').Where(line => line.Contains("OpenURL: ")).Select(line => line.Trim()).ToArray();

        Assert.Equal(new[] { "[Log] OpenURL: https://www.game-site.example/", "[Log] OpenURL: https://discord.com/invite/INVITE_CODE", "[Log] OpenURL: https://www.game-site.example/presale-faq" }, Opened("login-icon"));
        app.Type("email-field", email);
        app.Type("password-field", Password);
        app.Click("login-button");
        app.WaitFor("#activate-button");
        // After sign-in, EnterKey still has icons named with the login-icon prefix, and they open
        // three links.
        Assert.Equal(3, Opened("login-icon").Length);
        app.Show(ScreenId.Play);
        // The navigation's icons open their own set of addresses, checked in the same order.
        Assert.Equal(new[] { "[Log] OpenURL: https://www.homepage.example/", "[Log] OpenURL: https://discord.com/invite/DISCORD_INVITE_CODE", "[Log] OpenURL: https://www.homepage.example/presale-faq" }, Opened("nav-icon"));
    }

    [Fact] // 81, and 95: the update check at launch feeds the capsule
    public void A_newer_release_shows_the_update_capsule_which_opens_Settings_on_About()
    {
        // A separate backend reports a higher release version through its environment, so the
        // app's update check finds a newer release while the shared fixture stays unchanged.
        using var newer = new BackendStandIn(null, new Dictionary<string, string> { ["ZENNELOR_BACKEND_RELEASE_VERSION"] = "9.9.9" });
        using var app = SignIn(newer);
        Assert.DoesNotContain("#update-notice", app.Screen); // not on the account screens
        app.Show(ScreenId.Play);
        app.WaitFor("Button #update-notice \"Update available\"");

        app.Click("update-notice");
        // The capsule opens Settings on its About tab: the version label and update button show,
        // and the language button from another tab does not.
        app.WaitFor("#settings-version-label", "#settings-update-btn");
        Assert.DoesNotContain("#settings-language-btn", app.Screen);
        Assert.DoesNotContain("#update-notice", app.Screen);
        // Confirms the release check was actually requested, not only that the capsule appeared.
        Assert.Contains("GET /v1/app-releases/latest", newer.Requests);
    }

    [Fact]
    public void Offline_at_launch_shows_the_offline_indicator_with_its_connect_by_date()
    {
        // Taken before sign-in so that, together with the time after, the expected dates bracket
        // the refresh expiry the server set.
        DateTime before = DateTime.UtcNow;
        string dataDir;
        // The first app only signs in and is disposed, leaving its stored session in dataDir.
        using (var online = SignIn(server)) dataDir = online.DataDir;

        // A free port with nothing listening makes the restarted app start offline.
        using var app = new AppHost("http://127.0.0.1:" + BackendStandIn.FreePort(), dataDir);
        app.WaitFor("#activate-button");
        app.Show(ScreenId.Play);
        var indicator = app.Root.Q("offline-indicator");
        Assert.True(indicator.ClassListContains("offline-indicator--visible"));
        // Hovering the indicator shows its tooltip, where the connect-by date is displayed.
        app.Hover(indicator);
        string tip = app.WaitFor("Connect by ").Split('\n').Single(line => line.Contains("Connect by "));

        // The refresh token the stand-in issued at sign-in lasts 30 days.
        string[] dates = new[] { before, DateTime.UtcNow }
            .Select(now => $"Connect by {now.AddDays(30).ToLocalTime().ToString("d MMMM yyyy", CultureInfo.CurrentCulture)} to stay signed in.").ToArray();
        // Either date is accepted, since a day boundary can fall between before and now, for
        // example on a sign-in just before local midnight.
        Assert.Contains(dates, tip.Contains);
    }

    [Fact]
    public void Gear_that_takes_a_while_to_mount_shows_the_loading_indicator()
    {
        using var app = SignIn(server);
        app.Show(ScreenId.Play);
        app.Click("nav-item-build");
        app.Until(() => app.Root.Q("sb-item-item-crystal-crown") != null, () => app.Screen);

        // Suspending the shared server stalls the gear request so the loading label can be seen;
        // finally resumes it even if the wait fails, because later tests share this server.
        server.Suspend(true);
        try
        {
            app.Click("sb-item-item-crystal-crown");
            app.WaitFor("Label #gear-load-indicator-label \"Loading “Crystal Crown”…\"");
        }
        finally
        {
            server.Suspend(false);
        }
        app.WaitFor("#sb-equipped-name \"Crystal Crown\"");
        // Once the gear is mounted, the loading label has to leave the screen.
        app.Until(() => !app.Screen.Contains("#gear-load-indicator-label"), () => app.Screen);
    }

    // A new account signed in through Login; the stand-in grants no product key, so the app stops at its gate.
    static AppHost SignIn(BackendStandIn backend)
    {
        string email = backend.CreateAccount(Password);
        var app = new AppHost(backend.BaseUrl);
        app.WaitFor("#login-button");
        app.Type("email-field", email);
        app.Type("password-field", Password);
        app.Click("login-button");
        app.WaitFor("#activate-button");
        return app;
    }

    static VisualElement NavBar(AppHost app) => app.Root.Q("nav-bar");

    static JsonElement Prefs(string dataDir) => JsonDocument.Parse(File.ReadAllText(Path.Combine(dataDir, "playerprefs.json"))).RootElement;

    /// <summary>
    /// Returns an empty string when there is no prefs file or no draft key, so DoesNotContain
    /// passes before the first save.
    /// </summary>
    static string Draft(string dataDir) =>
        File.Exists(Path.Combine(dataDir, "playerprefs.json")) && Prefs(dataDir).TryGetProperty("Scene.Draft", out var draft) ? draft.GetString() : "";

    // What the program logged (the Unity stand-in's Debug.Log writes standard error) while acting.
    static string Logged(Action act)
    {
        // Standard error is restored in finally even if the action throws, so later output does
        // not keep going into this buffer.
        var log = new StringWriter();
        var was = Console.Error;
        Console.SetError(log);
        try { act(); }
        finally { Console.SetError(was); }
        return log.ToString();
    }
}
