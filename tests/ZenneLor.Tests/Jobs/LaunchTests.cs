/*
 * Tests the app's start-up and its per-frame work end to end. Each test prepares a data folder (a
 * session written with StoreSession, a Garvolin folder, or a sign-in through SignedIn) and starts
 * an AppHost or AppProcess against the shared BackendStandIn, a short-lived one, a Relay or an
 * Unreachable URL. It then reads the screen, the server's request log, the key store files and the
 * PlayerPrefs draft. Retry schedules and autosave quiet periods advance through Frames and its
 * time step, while token expiry uses real sleeps against a backend whose access tokens last two
 * seconds.
 */
using System.Text.Json.Nodes;
using SFB;
using UnityEngine.StandIn;
using UnityEngine.UIElements;
using VelvoVo.ZenneLor.AR;
using VelvoVo.ZenneLor.UI.Navigation;
using Xunit;
using ZenneLor.Tests.App;
using ZenneLor.Tests.Runtime;
using static ZenneLor.Tests.Jobs.LaunchSteps;

namespace ZenneLor.Tests.Jobs;

// Launch and background (jobs 83-97): what GameBootstrapper does at the start and every frame after it, from the
// example's scene against the backend stand-in. Screens behind the product-key gate are opened on the router (AppHost.Show).
public class LaunchTests(BackendStandIn server) : IClassFixture<BackendStandIn>
{
    /// <summary>
    /// Login shows this when a stored or in-use session is refused; tests match it against the
    /// screen text, so it has to stay word for word what the app displays.
    /// </summary>
    const string SessionEnded = "Your session has ended. Please sign in again.";
    /// <summary>
    /// Shown on Login when offline use is no longer allowed, either because the refresh window has
    /// passed or because the clock reads earlier than the last recorded start.
    /// </summary>
    const string GoOnline = "You need to go online to keep using ZenneLor. Connect to the internet and sign in.";

    /// <summary>
    /// The session is stored only under the Garvolin folder, so the first launch has to carry it
    /// over into the persistent key store and refresh it; the second launch shows the carry-over is
    /// not repeated.
    /// </summary>
    [Fact] // 83, 84
    public void A_session_the_app_kept_as_Garvolin_is_carried_over_once_and_resumed_from_the_key_store()
    {
        string email = server.CreateAccount(Password);
        string dataDir = NewDataDir();
        var tokens = Issue(server.BaseUrl, email);
        // Thirty days ahead keeps the refresh window open, so the carried-over session is resumed
        // online rather than refused as expired.
        StoreSession(Path.Combine(dataDir, "Garvolin"), tokens, DateTime.UtcNow.AddDays(30));

        using (var app = new AppHost(server.BaseUrl, dataDir))
        {
            app.WaitFor("#activate-button", $"Signed in as {email}.");
            // Reads the key store the app now uses under persistent, not the Garvolin copy written
            // above.
            string kept = File.ReadAllText(SecureFile(app, "zennelor_refresh_token"));
            Assert.NotEqual((string)tokens["refresh_token"], kept); // refreshed, and the new pair stored
            // Signing out empties the persistent store, so any session the next launch resumes
            // could only have come from Garvolin again.
            app.Click("sign-out-button");
            app.WaitFor("#login-button");
        }

        using var again = new AppHost(server.BaseUrl, dataDir);
        again.WaitFor("#login-button");
        // Extra frames give a late carry-over or resume time to show before the screen is checked.
        again.Frames(10);
        // The old folder is not copied a second time: no session comes back from it, not even one the server refuses.
        Assert.DoesNotContain("#activate-button", again.Screen);
        Assert.DoesNotContain(SessionEnded, again.Screen);
        // The Garvolin files are still in place, so the once-only rule does not depend on the old
        // folder being deleted.
        Assert.True(File.Exists(Path.Combine(dataDir, "Garvolin", "Secure", "zennelor_refresh_token.txt")), "the old folder was changed");
    }

    [Fact] // 85
    public void A_launcher_token_signs_in_and_a_token_the_server_refuses_leaves_its_reason_on_Login()
    {
        string email = server.CreateAccount(Password);
        string token = (string)Issue(server.BaseUrl, email)["access_token"];

        // Two separate app processes receive the token on their command line, and each checks it
        // through GET /v1/auth/token.
        using var launched = new AppProcess(server.BaseUrl, null, "--token", token);
        // Keeps everything up to the token's last dot and replaces the rest, so for example a.b.c
        // becomes a.b.forged, which the server refuses.
        using var refused = new AppProcess(server.BaseUrl, null, "--token", token[..token.LastIndexOf('.')] + ".forged");

        launched.WaitFor("#activate-button", $"Signed in as {email}.");
        // The refused launch lands on Login with the server's reason in the error label.
        refused.WaitFor("#login-button", "Label #error-label \"Not authenticated.\"");
        // Both outcomes are also confirmed in the server's request log, not only on screen.
        Assert.Contains("GET /v1/auth/token -> 200", server.Requests);
        Assert.Contains("GET /v1/auth/token -> 401", server.Requests);
    }

    [Fact] // 86
    public void A_stored_session_the_server_refuses_is_cleared_and_Login_says_it_ended()
    {
        string email = server.CreateAccount(Password);
        string dataDir = NewDataDir();
        var tokens = Issue(server.BaseUrl, email);
        StoreSession(Path.Combine(dataDir, "persistent"), tokens, DateTime.UtcNow.AddDays(30));
        // Spending the refresh token after it was stored makes the stored copy stale, so the app's
        // launch-time refresh is refused just as if another copy of the session had used it.
        Refresh(server.BaseUrl, (string)tokens["refresh_token"]);

        using var app = new AppHost(server.BaseUrl, dataDir);

        app.WaitFor("#login-button", SessionEnded);
        // Both token files must be gone, so a later launch cannot try the refused session again.
        Assert.False(File.Exists(SecureFile(app, "zennelor_refresh_token")), "the refused session's tokens were kept");
        Assert.False(File.Exists(SecureFile(app, "zennelor_access_token")), "the refused session's tokens were kept");
    }

    [Fact] // 86
    public void A_stored_session_opens_offline_while_the_server_is_unreachable()
    {
        string email = server.CreateAccount(Password);
        string dataDir = NewDataDir();
        StoreSession(Path.Combine(dataDir, "persistent"), Issue(server.BaseUrl, email), DateTime.UtcNow.AddDays(30));

        // Nothing listens on this URL, so the launch-time refresh fails to connect instead of
        // being refused, and the stored session is kept.
        using var app = new AppHost(Unreachable(), dataDir);

        app.WaitFor("#activate-button", $"Signed in as {email}.", "You're offline.");
        // The last-seen time written on an offline start is what the clock-set-back check compares
        // against on later offline starts.
        Assert.True(File.Exists(SecureFile(app, "zennelor_last_seen")), "the offline start was not recorded");
    }

    [Fact] // 87
    public void Offline_use_is_refused_past_the_refresh_tokens_lifetime_and_with_the_clock_set_back()
    {
        string email = server.CreateAccount(Password);
        var tokens = Issue(server.BaseUrl, email);
        string expired = NewDataDir(), setBack = NewDataDir();
        // A refresh expiry one minute in the past ends offline use even though the token files
        // themselves are intact.
        StoreSession(Path.Combine(expired, "persistent"), tokens, DateTime.UtcNow.AddMinutes(-1));
        // Last seen later than the window's end: the clock now reads earlier than it did then.
        StoreSession(Path.Combine(setBack, "persistent"), tokens, DateTime.UtcNow.AddDays(1), lastSeen: DateTime.UtcNow.AddDays(2));

        // Both apps start with the server unreachable, so only the stored times decide; each must
        // fall back to Login with the go-online message.
        using (var app = new AppHost(Unreachable(), expired))
        {
            app.WaitFor("#login-button", GoOnline);
        }
        using (var app = new AppHost(Unreachable(), setBack))
        {
            app.WaitFor("#login-button", GoOnline);
        }
    }

    [Fact] // 88
    public void The_first_screen_is_Login_while_the_agreements_are_unaccepted_and_EnterKey_without_access_where_it_stays()
    {
        // Both accounts get live stored sessions; they differ only in whether the agreements were
        // accepted when the account was created.
        string unaccepted = NewDataDir(), accepted = NewDataDir();
        StoreSession(Path.Combine(unaccepted, "persistent"),
            Issue(server.BaseUrl, server.CreateAccount(Password, agreements: false)), DateTime.UtcNow.AddDays(30));
        StoreSession(Path.Combine(accepted, "persistent"),
            Issue(server.BaseUrl, server.CreateAccount(Password)), DateTime.UtcNow.AddDays(30));

        using (var app = new AppHost(server.BaseUrl, unaccepted))
        {
            // The unaccepted account's session resumes onto Login showing the licence agreement
            // instead of reaching the product-key gate.
            app.WaitFor("#login-button", "Label #eula-title \"End User License Agreement\"");
        }
        using (var app = new AppHost(server.BaseUrl, accepted))
        {
            app.WaitFor("#activate-button");
            // Frames with a 120 s step let many minutes of app time pass on EnterKey without a
            // key, and the screen still has to stay there afterwards.
            app.Frames(5, 120f);
            app.Frames(30);
            Assert.Contains("#activate-button", app.Screen);
        }
    }

    // 89, saved preferences applied at launch: the restarts in SettingsTests (language, segmentation, Edit Mode),
    // NavigationChromeTests (the navigation's size) and PlayAndPostEffectsTests (hotkeys) take that path.

    [Fact] // 90
    public void The_accounts_uploads_are_loaded_at_launch()
    {
        string email = server.CreateAccount(Password);
        string dataDir;
        using (var app = SignedIn(server.BaseUrl, email))
        {
            dataDir = app.DataDir;
            app.Show(ScreenId.CharacterBuilder);
            // The file is written into the data folder and queued on StandaloneFileBrowser, so the
            // upload button's file picker returns it without a dialog.
            string png = Path.Combine(dataDir, "Shiny Hat.png");
            File.WriteAllBytes(png, Convert.FromBase64String(
                "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8BQDwAEhQGAhKmMIQAAAABJRU5ErkJggg=="));
            StandaloneFileBrowser.Enqueue(png);
            app.Click("sb-upload-btn");
            // The upload counts as done once the builder shows it equipped under the file name
            // without its extension.
            app.WaitFor("Label #sb-equipped-name \"Shiny Hat\"");
        }
        // No draft to restore (restoring one loads the uploads too), so only the launch's own load can bring them.
        string prefs = Path.Combine(dataDir, "playerprefs.json");
        // Removes only the draft key and writes the rest back, so the other saved preferences
        // still apply at the next launch.
        var kept = JsonNode.Parse(File.ReadAllText(prefs)).AsObject();
        // Remove returns false when no draft was saved, which would leave the test's premise
        // unchecked, so it fails here instead.
        Assert.True(kept.Remove("Scene.Draft"), "no draft was kept");
        File.WriteAllText(prefs, kept.ToJsonString());

        using var again = new AppHost(server.BaseUrl, dataDir);
        again.WaitFor("#activate-button");
        again.Show(ScreenId.CharacterBuilder);

        // The delete button of an uploaded item appears only if the launch loaded the account's
        // uploads; the name is matched as a substring of the screen dump.
        again.WaitFor("#sb-item-delete-upload-");
    }

    [Fact] // 91, 92
    public void The_draft_is_autosaved_after_a_change_on_pause_and_on_quit_and_restored_at_the_next_launch()
    {
        string email = server.CreateAccount(Password);
        string dataDir;
        using (var app = SignedIn(server.BaseUrl, email))
        {
            dataDir = app.DataDir;
            app.Show(ScreenId.PostEffectsBuilder);
            app.Type("stepper-slider-value", "1.5");
            Assert.NotEqual(1.5f, DraftIntensity(app)); // not before the scene has been quiet a while
            // One 2.5 s frame passes the autosave's quiet period, so the change has reached
            // PlayerPrefs.
            app.Frames(1, 2.5f);
            Assert.Equal(1.5f, DraftIntensity(app));

            app.Type("stepper-slider-value", "2");
            // Pausing saves at once, with no quiet period: the draft already holds 2 without a
            // frame in between.
            Player.SetPaused(true);
            Assert.Equal(2f, DraftIntensity(app));
            Player.SetPaused(false);

            // This last value is left for the quit that happens when the app is disposed at the
            // end of the using block.
            app.Type("stepper-slider-value", "2.5");
        }

        using var again = new AppHost(server.BaseUrl, dataDir);
        // Checked before any frame runs: the value saved on quit is on disk before the new app
        // restores it.
        Assert.Equal(2.5f, DraftIntensity(again));
        again.WaitFor("#activate-button");
        again.Show(ScreenId.PostEffectsBuilder);

        // The slider is looked up on every poll because it exists only once the screen is built; a
        // null lookup keeps the condition false.
        again.Until(() => again.Root.Q<Slider>("stepper-slider-slider")?.value == 2.5f, () => "the draft's intensity:\n" + again.Screen);
    }

    [Fact] // 93
    public void A_request_refused_for_an_expired_access_token_refreshes_the_session_and_is_sent_again()
    {
        // Access tokens on this backend last two seconds, so a real sleep just past that leaves
        // the token expired for the next request.
        using var shortLived = new BackendStandIn(accessTtlSeconds: 2);
        string email = shortLived.CreateAccount(Password);
        using var app = SignedIn(shortLived.BaseUrl, email);
        Thread.Sleep(2100);

        app.Show(ScreenId.Play);

        // Waits for the resent request to succeed, then checks the log for the order: 401, refresh
        // 200, then 200.
        app.Until(() => shortLived.Requests.Contains("GET /v1/inventory?platform=win&engine=urp -> 200"), () => shortLived.Requests);
        string log = shortLived.Requests;
        int refused = log.IndexOf("GET /v1/inventory?platform=win&engine=urp -> 401");
        int refreshed = log.IndexOf("POST /v1/auth/refresh -> 200");
        // IndexOf returns -1 for a missing line, so refused >= 0 fails the test if no 401 ever
        // happened.
        Assert.True(refused >= 0 && refused < refreshed && refreshed < log.IndexOf("GET /v1/inventory?platform=win&engine=urp -> 200"), log);
        Assert.Contains("#nav-item-play", app.Screen);
    }

    [Fact] // 93
    public void An_outage_is_reported_retried_on_the_reconnect_schedule_and_the_inventory_reloaded_when_the_server_is_back()
    {
        string email = server.CreateAccount(Password);
        // The app talks to the relay rather than the server, so cutting the relay makes the server
        // unreachable without stopping it.
        using var line = new Relay(server.BaseUrl);
        using var app = SignedIn(line.BaseUrl, email);
        app.Show(ScreenId.Play);
        // Query collects every element with that name, and any one carrying the visible class
        // counts as offline.
        bool Offline() => app.Root.Query<VisualElement>("offline-indicator").ToList().Any(e => e.ClassListContains("offline-indicator--visible"));
        Assert.False(Offline());

        line.Cut();
        app.Show(ScreenId.Play); // its inventory request finds the server unreachable
        app.Until(Offline, () => "the offline indicator");

        app.Frames(10);
        // Dropped counts connections refused while the line is cut; its value after the first
        // failure is the baseline for counting retries.
        int attempts = line.Dropped;
        app.Frames(1, 59f);
        app.Frames(5);
        Assert.Equal(attempts, line.Dropped); // no retry before 60 s
        app.Frames(1, 2f); // 60 s: the first retry, still unreachable
        app.Until(() => line.Dropped > attempts, () => "a retry after 60 s");
        app.Frames(5);

        line.Restore();
        // Counted after the line is restored, so only inventory requests made once the server is
        // back can raise the count.
        int reloads = Count(server.Requests, "GET /v1/inventory");
        // After one failed retry the interval doubles from 60 to 120 s; 100 s plus five frames
        // stays short of that, so the restored line is not tried yet.
        app.Frames(1, 100f); // the next retry waits 120 s
        app.Frames(5);
        Assert.True(Offline(), "retried before its doubled interval");
        // Another 21 s carries the wait past 120 s, so the next retry reaches the server and the
        // indicator clears.
        app.Frames(1, 21f);
        app.Until(() => !Offline(), () => "the session back online");
        app.Until(() => Count(server.Requests, "GET /v1/inventory") > reloads, () => "the inventory reloaded:\n" + server.Requests);
    }

    [Fact] // 94
    public void Signing_out_from_an_in_app_screen_returns_to_Login_with_a_new_character()
    {
        string email = server.CreateAccount(Password);
        using var app = SignedIn(server.BaseUrl, email);
        app.Show(ScreenId.PostEffectsBuilder);
        app.Type("stepper-slider-value", "1.5");
        // Waiting out the autosave stores a non-default intensity, which gives sign-out something
        // to reset.
        app.Frames(1, 2.5f);
        Assert.Equal(1.5f, DraftIntensity(app));

        app.Show(ScreenId.Settings);
        app.Click("settings-tab-account");
        app.Click("settings-sign-out-btn");

        app.WaitFor("#login-button");
        // Signing out starts a new character, whose saved draft has intensity 0 instead of the 1.5
        // set above.
        Assert.Equal(0f, DraftIntensity(app));
    }

    [Fact] // 94
    public void A_session_the_server_ends_during_use_returns_to_Login_and_keeps_the_draft()
    {
        using var shortLived = new BackendStandIn(accessTtlSeconds: 2);
        string email = shortLived.CreateAccount(Password);
        using var app = SignedIn(shortLived.BaseUrl, email);
        app.Show(ScreenId.PostEffectsBuilder);
        app.Type("stepper-slider-value", "1.5");
        // Spends the app's current refresh token from outside, so the app's own refresh attempt
        // fails later.
        Refresh(shortLived.BaseUrl, File.ReadAllText(SecureFile(app, "zennelor_refresh_token"))); // used up elsewhere
        // Sleeping past the two-second access lifetime makes the Play screen's requests fail with
        // an expired token, which forces a refresh.
        Thread.Sleep(2100);

        app.Show(ScreenId.Play); // its requests are refused, and so is the refresh

        app.WaitFor("#login-button", SessionEnded);
        // Unlike a sign-out, a session ended by the server keeps the draft holding the 1.5 typed
        // before it ended.
        Assert.Equal(1.5f, DraftIntensity(app));
    }

    // 95, the update check at launch feeding the capsule: NavigationChromeTests' update-capsule test (81) takes that path.

    [Fact] // 96
    public void AR_tracking_runs_on_in_app_screens_and_stops_on_leaving_them()
    {
        string email = server.CreateAccount(Password);
        using var app = SignedIn(server.BaseUrl, email);
        int faces = 0;
        // Counts face results raised by the AR session controller; the event's three arguments are
        // ignored.
        UnityEngine.Object.FindAnyObjectByType<ArSessionController>().OnFaceRecognitionResult += (_, _, _) => faces++;
        app.Frames(5);
        Assert.Equal(0, faces); // not on the account screens

        app.Show(ScreenId.Play);
        app.Until(() => faces > 0, () => "a face result");

        app.Show(ScreenId.Settings);
        app.Click("settings-tab-account");
        app.Click("settings-sign-out-btn");
        app.WaitFor("#login-button");
        // Two frames give tracking time to stop after sign-out; from then on the count must not
        // grow.
        app.Frames(2);
        int stopped = faces;
        app.Frames(10);
        Assert.Equal(stopped, faces);
    }

    // 97, a language change reloading the inventory: SettingsTests' language test takes that path.
}
