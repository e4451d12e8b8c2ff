/*
 * Tests the Settings screen end to end through a running app host: camera choice, pose smoothing,
 * body segmentation, experimental features, language, Edit Mode, account, sign-out, the About tab
 * and the update path. Most tests open Settings with a signed-in account on the shared `server`.
 * They make changes as a user would, then check three things: the preference store through `Pref`,
 * live components found in the scene, and the request log the backend keeps. Persistence is proven
 * by `Restart` and, in two tests, by a new `AppHost` over the same data folder. The update tests
 * use `release`, whose server offers a newer version signed by `release.Key`. Private installer
 * members are reached through the reflection helpers at the bottom of the file.
 */
using UnityEngine.UIElements;
using VelvoVo.ZenneLor.AR;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Updates;
using VelvoVo.ZenneLor.Runtime.Adapters.Updates;
using VelvoVo.ZenneLor.Runtime.Config;
using VelvoVo.ZenneLor.UI.Navigation;
using Xunit;
using ZenneLor.Tests.App;
using ZenneLor.Tests.Runtime;
using static ZenneLor.Tests.Jobs.CampaignSteps;
using static ZenneLor.Tests.Jobs.SettingsSteps;

namespace ZenneLor.Tests.Jobs;

// Settings (jobs 53-64), reached behind the product-key gate.
public class SettingsTests(BackendStandIn server, SettingsReleaseBackend release) : IClassFixture<BackendStandIn>, IClassFixture<SettingsReleaseBackend>
{
    /// <summary>
    /// Checks that a picked camera is only a preview until Save, and that a saved camera survives a
    /// restart.
    /// </summary>
    [Fact]
    public void A_chosen_detection_camera_is_previewed_reverted_when_unsaved_and_kept_when_saved()
    {
        // The old value is kept so the `finally` block can put it back, because later tests in the
        // same process read this variable.
        string webcams = Environment.GetEnvironmentVariable("ZENNELOR_WEBCAMS");
        // The app takes its webcam list from this variable, so the test controls which cameras
        // exist.
        Environment.SetEnvironmentVariable("ZENNELOR_WEBCAMS", "OBS Virtual Camera,Camera A,Camera B");
        try
        {
            var app = OpenSettings(server);
            app.WaitFor("Button #settings-camera-btn \"Camera A\"");
            // `Until` polls the condition with the given description; the camera is opened
            // asynchronously after the label appears.
            app.Until(() => OpenedCamera(app) == "Camera A", () => "Camera A opened at the start");

            app.Click("settings-camera-btn");
            // The first listed device is expected to be left out of the chooser.
            Assert.DoesNotContain("OBS Virtual Camera", app.Screen);
            Choose(app, "Camera B");
            Assert.Equal("Camera B", OpenedCamera(app));
            // Leaving Settings without saving returns the opened camera to the saved one.
            app.Click("nav-item-play");
            Assert.Equal("Camera A", OpenedCamera(app));

            app.Click("nav-item-settings");
            app.Click("settings-camera-btn");
            Choose(app, "Camera B");
            app.Click("settings-save-btn");
            // Save writes the name to the `DefaultCam` preference.
            Assert.Equal("Camera B", (string)Pref(app, "DefaultCam"));

            // The restarted host is the one checked and disposed from here on.
            app = Restart(app, server);
            using (app)
            {
                app.WaitFor("Button #settings-camera-btn \"Camera B\"");
                app.Until(() => OpenedCamera(app) == "Camera B", () => "Camera B opened after the restart");
            }
        }
        finally
        {
            // A null value removes the variable again when it was unset before the test.
            Environment.SetEnvironmentVariable("ZENNELOR_WEBCAMS", webcams);
        }
    }

    /// <summary>
    /// Checks that a smoothing step reaches the tracker at once but becomes a preference only on
    /// Save.
    /// </summary>
    [Fact]
    public void Pose_smoothing_is_previewed_on_the_tracker_and_saved()
    {
        using var app = OpenSettings(server);
        // The pose tracker sits under the bootstrapper's parent object, so the test reads the live
        // factor rather than a stored value.
        var pose = app.Scene.Bootstrapper.transform.parent.gameObject.GetComponentInChildren<PoseController>();

        // Step 9 is previewed as a factor of 0.925; the restore-defaults test shows the default
        // step 7 as 0.875.
        SetStep(app, "settings-smoothing-host", 9);
        Assert.Equal(0.925f, pose.SmoothingFactor, 3);
        // No preference is written before Save.
        Assert.Null(Pref(app, "ArSmoothingFactor"));
        app.Click("settings-save-btn");

        Assert.Equal(0.925f, (float)Pref(app, "ArSmoothingFactor"), 3);
        Assert.Equal(0.925f, pose.SmoothingFactor, 3); // leaving Settings keeps the saved step
    }

    [Fact]
    public void The_body_segmentation_level_is_saved_and_used_after_a_restart()
    {
        // This host is not in a `using` block, because `app` is reassigned to the restarted host
        // below.
        var app = OpenSettings(server);
        SetStep(app, "settings-segmentation-host", 5);
        app.Click("settings-save-btn");
        Assert.Equal(5, (int)Pref(app, "ArBodySegmentationLevel"));

        using (app = Restart(app, server))
        {
            // The stepper's text field shows the saved level as "5.00", two decimals.
            Assert.Equal("5.00", ScreenTextValue(app, "settings-segmentation-host"));
        }
    }

    /// <summary>
    /// Checks that feature switches saved off are followed by the builder's upload button and by
    /// the AR component.
    /// </summary>
    [Fact]
    public void Switched_off_experimental_features_are_what_the_builder_follows()
    {
        using var app = OpenSettings(server);
        // `Press` toggles the switch that `Feature` finds by its label.
        app.Press(Feature(app, "Video Uploads"));
        app.Press(Feature(app, "Hair Segmentation"));
        app.Click("settings-save-btn");

        // After Save, the app leaves for the builder screen, where the upload button is looked up.
        app.WaitFor("#sb-upload-btn");
        // The preference stores the switch as an int, 0 for off.
        Assert.Equal(0, (int)Pref(app, "ExperimentalVideoUploads"));
        // The hair flag is private, so it is read by reflection from the component `Ar` returns.
        Assert.False((bool)SettingsSteps.Field(Ar(app), "_hairSegmentationEnabled"));
        // The queued path is what the file dialog returns when the upload button opens it.
        SFB.StandaloneFileBrowser.Enqueue(Path.Combine(app.DataDir, "clip.mp4"));
        app.Click("sb-upload-btn");
        // The upload is refused with a message naming the switched-off feature.
        app.WaitFor("couldn't be uploaded. Video Uploads are switched off");
    }

    [Fact] // 57, and 97: a language change reloads the inventory
    public void A_new_language_is_shown_kept_and_reloads_the_inventory()
    {
        var app = OpenSettings(server);
        app.Click("nav-item-build");
        // The builder must load the inventory once first, so the count taken next is a real
        // baseline.
        app.Until(() => Count(server.Requests, "GET /v1/inventory") > 0, () => "the builder loaded the inventory");
        app.Click("nav-item-settings");
        // A reload after Save shows up as a count above this number.
        int inventoryLoads = Count(server.Requests, "GET /v1/inventory");
        app.Click("settings-language-btn");
        Choose(app, "Deutsch");
        app.Click("settings-save-btn");

        app.Until(() => Count(server.Requests, "GET /v1/inventory") > inventoryLoads, () => "the inventory reloaded");
        // The language is stored as the code "de".
        Assert.Equal("de", (string)Pref(app, "Settings.Language"));
        using (app = Restart(app, server))
        {
            // After the restart, the chooser, the Save button and the navigation item all show the
            // saved language.
            app.WaitFor("Button #settings-language-btn \"Deutsch\"", "Button #settings-save-btn \"Speichern\"", "Button #nav-item-settings \"Einstellungen\"");
        }
    }

    [Fact]
    public void An_admin_turns_Edit_Mode_on_for_the_builder_and_it_is_kept_after_a_restart()
    {
        // Signs in as the release backend's admin, because only an admin sees the Edit Mode
        // toggle.
        var app = OpenSettings(release.Server, SettingsReleaseBackend.Admin);
        app.WaitFor("Toggle #settings-edit-mode-toggle \"Edit Mode\" = False");
        // The toggle is saved at once, with no click on Save, as the preference check shows.
        app.Click("settings-edit-mode-toggle");
        Assert.Equal(1, (int)Pref(app, "Settings.EditMode"));
        app.Click("nav-item-build");
        // With Edit Mode on, the builder shows this item note.
        app.WaitFor("#sb-item-note-item-crystal-crown");

        using (app = Restart(app, release.Server))
        {
            app.WaitFor("Toggle #settings-edit-mode-toggle \"Edit Mode\" = True");
            app.Click("nav-item-build");
            app.WaitFor("#sb-item-note-item-crystal-crown");
        }
    }

    [Fact]
    public void The_password_is_changed_inline_and_the_player_stays_signed_in()
    {
        // The first 10 hex digits of a new GUID make an e-mail unique to this run, so sign-up on
        // the shared server cannot clash.
        string email = Guid.NewGuid().ToString("N")[..10] + "@example.com";
        using var app = OpenSettings(server, email);
        app.Click("settings-tab-account");
        app.WaitFor($"Label #settings-account-email \"{email}\"");
        // While online, the offline notice is absent.
        Assert.DoesNotContain("settings-account-offline", app.Screen);
        app.Type("settings-current-password-field", SettingsSteps.Password);
        app.Type("settings-new-password-field", "Settings-pass2");
        app.Type("settings-confirm-password-field", "Settings-pass2");
        app.Click("settings-change-password-btn");

        // The sign-out button is still present after success, so the player stays signed in.
        app.WaitFor("Label #settings-password-feedback \"Password changed successfully.\"", "#settings-sign-out-btn");
        Assert.Contains("POST /v1/users/me/change-password -> 200", server.Requests);
        // A successful change clears the new-password field.
        Assert.Contains("TextField #settings-new-password-field \"New password\" = \"\"", app.Screen);
    }

    [Fact]
    public void Offline_the_Account_tab_says_the_password_can_be_changed_once_back_online()
    {
        // Same unique e-mail scheme, so the account shown offline is this test's own.
        string email = Guid.NewGuid().ToString("N")[..10] + "@example.com";
        string dataDir;
        // The first host signs in and is disposed; its data folder keeps the saved session for the
        // second host.
        using (var online = OpenSettings(server, email)) dataDir = online.DataDir;

        // Nothing listens on a free port, so the new host starts with the backend unreachable.
        using var app = new AppHost("http://127.0.0.1:" + BackendStandIn.FreePort(), dataDir);
        // The host is on its activation screen, so `Show` jumps straight to Settings.
        app.WaitFor("#activate-button");
        app.Show(ScreenId.Settings);
        app.Click("settings-tab-account");

        // Offline, the tab still shows the stored e-mail together with the notice.
        app.WaitFor($"Label #settings-account-email \"{email}\"",
            "Label #settings-account-offline \"Your account is offline. You can change your password once you're back online.\"");
    }

    [Fact]
    public void Signing_out_shows_Login_and_forgets_the_session()
    {
        var app = OpenSettings(server);
        app.Click("settings-tab-account");
        app.Click("settings-sign-out-btn");
        app.WaitFor("#login-button");

        string dataDir = app.DataDir;
        // Disposed by hand, because the host is not in a `using` block and its data folder is
        // reused next.
        app.Dispose();
        using var next = new AppHost(server.BaseUrl, dataDir);
        // A fresh host over the same data folder opens on Login, so signing out removed the stored
        // session.
        next.WaitFor("#login-button");
    }

    [Fact]
    public void About_reports_a_newer_release_as_available()
    {
        // The release backend offers version 9.9.9 against the build's 1.0.0.
        using var app = OpenSettings(release.Server);
        app.Click("settings-tab-about");

        app.WaitFor("Label #settings-version-label \"Version 1.0.0\"",
            "Label #settings-update-status \"Version 9.9.9 is available. ZenneLor will restart to install it.\"",
            "Button #settings-update-btn \"Update\"");
        // Log lines read "METHOD path -> status"; the platform query is the one this run sends.
        Assert.Contains("GET /v1/app-releases/latest?platform=linux -> 200", release.Server.Requests);
    }

    [Fact]
    public void Installing_an_update_on_Linux_is_refused_as_the_installer_says_and_the_app_is_left_as_it_is()
    {
        // The build must carry the release key for the Update button to be offered.
        using var app = OpenSettingsWithReleaseKey();
        app.Click("settings-tab-about");
        app.WaitFor("#settings-update-btn");
        app.Click("settings-update-btn");

        // The install is refused, the button turns into Try Again, and the version shown stays
        // 1.0.0.
        app.WaitFor("Label #settings-update-status \"ZenneLor can't update itself on this platform yet.\"",
            "Button #settings-update-btn \"Try Again\"", "Label #settings-version-label \"Version 1.0.0\"");
        // No Updates cache folder exists afterwards, so nothing was staged.
        Assert.False(Directory.Exists(Path.Combine(app.DataDir, "cache", "Updates")));
    }

    // Linux stops PrepareAsync at CannotInstallReason, so the download and the checks it rests on run here directly.
    [Fact]
    public async Task An_update_package_is_downloaded_and_refused_when_its_hash_or_signature_is_wrong()
    {
        using var app = OpenSettingsWithReleaseKey();
        // The config is private on the bootstrapper and is read by reflection; it holds the key
        // loaded while Settings opened.
        var config = (AppConfig)SettingsSteps.Field(app.Scene.Bootstrapper, "_appConfig");
        string key = config.ReleaseSigningPublicKey; // the example's setting: the key of the release the backend serves
        var installer = new UnityAppUpdateInstaller(config, new NullLogger());
        string package = Path.Combine(app.DataDir, "package.zip");
        // The private `DownloadAsync` is called by reflection with the backend's package URL and a
        // target path; its result is a `Result<bool>` task.
        var download = (Task<Result<bool>>)Invoke(installer, "DownloadAsync", release.PackageUrl, package, 0L, null);
        // The app's frames run until the download task completes, and only then is it awaited.
        app.Until(() => download.IsCompleted, () => "the download");

        var downloaded = await download;
        Assert.True(downloaded.IsSuccess, downloaded.Error);
        // The saved file must match the served package byte for byte.
        Assert.Equal(release.Package, File.ReadAllBytes(package));
        // A release record with the right hash and a signature made by the release key.
        var genuine = new AppReleaseDto { version = SettingsReleaseBackend.Version, sha256 = release.Sha256, signature = SettingsReleaseBackend.Sign(release.Key, release.Sha256) };
        // `Verify` returns null when it accepts the package, and otherwise the message to show.
        Assert.Null(Verify(package, genuine, key));
        Assert.Equal("The download was damaged on the way. Try again.",
            Verify(package, new AppReleaseDto { version = genuine.version, sha256 = new string('0', 64), signature = genuine.signature }, key));
        // A second, unrelated 2048-bit RSA key, used only to produce a wrong signature and a wrong
        // public key.
        using var other = System.Security.Cryptography.RSA.Create(2048);
        // A correct hash signed by the wrong key is refused as unsigned.
        Assert.Equal("The update isn't signed by VelvoVo, so ZenneLor won't install it.",
            Verify(package, new AppReleaseDto { version = genuine.version, sha256 = release.Sha256, signature = SettingsReleaseBackend.Sign(other, release.Sha256) }, key));
        // A genuine signature checked against a different public key is refused the same way.
        Assert.Equal("The update isn't signed by VelvoVo, so ZenneLor won't install it.",
            Verify(package, genuine, other.ExportSubjectPublicKeyInfoPem()));
    }

    // The macOS updater as StartMacHelper runs it: from the staging folder, with the plan.sh it writes, ZenneLor gone.
    [Fact]
    public void The_macOS_updater_puts_the_new_app_in_place_of_the_installed_one_writes_ok_and_starts_it()
    {
        // Each run gets a fresh temp folder, with the staging folder inside it.
        string dir = Directory.CreateTempSubdirectory("zennelor-update-").FullName, staging = Path.Combine(dir, "staging");
        // The installed bundle sits under `Applications`; the new one sits in the staging payload.
        string installed = Path.Combine(dir, "Applications", "ZenneLor.app"), payload = Path.Combine(staging, "payload", "ZenneLor.app");
        // Each bundle gets an executable whose text names its build, so the swap can be checked by
        // content.
        foreach (var (app, build) in new[] { (installed, "the old build"), (payload, "the new build") })
        {
            Directory.CreateDirectory(Path.Combine(app, "Contents", "MacOS"));
            File.WriteAllText(Path.Combine(app, "Contents", "MacOS", "ZenneLor"), build);
        }
        // The repository's own updater script is copied into staging, so that exact script is
        // tested.
        File.Copy(Path.Combine(AppHost.RepositoryRoot, "006_Assets/src/Assets/StreamingAssets/Updater/apply-update.sh"), Path.Combine(staging, "apply-update.sh"));
        // `true` exits at once; after `WaitForExit` its id belongs to a finished process, so the
        // script's wait on `parent_pid` does not block.
        using var quit = System.Diagnostics.Process.Start("true");
        quit.WaitForExit();
        // The plan holds single-quoted shell assignments pointing the script at this temp layout.
        File.WriteAllText(Path.Combine(staging, "plan.sh"), $"parent_pid={quit.Id}\napp_path='{installed}'\npayload_app='{payload}'\nversion='9.9.9'\n" +
            $"staging_dir='{staging}'\nresult_path='{dir}/last-update-result.txt'\nlog_path='{dir}/update.log'\n");
        File.WriteAllText(Path.Combine(dir, "open"), "#!/bin/sh\necho \"$1\" > \"$(dirname \"$0\")/opened\"\n"); // macOS's open, which starts the app
        // Without the execute bit, the shell would not run this `open` when searching `PATH`.
        File.SetUnixFileMode(Path.Combine(dir, "open"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        var helper = new System.Diagnostics.ProcessStartInfo("/bin/bash", "apply-update.sh plan.sh") { WorkingDirectory = staging };
        // The temp folder goes first on `PATH`, so the script's `open` resolves to the recording
        // script.
        helper.Environment["PATH"] = dir + ":" + Environment.GetEnvironmentVariable("PATH");
        // The updater gets 30 seconds; a timeout fails with the given message.
        using (var run = System.Diagnostics.Process.Start(helper)) Assert.True(run.WaitForExit(30000), "the updater finished");

        Assert.Equal("the new build", File.ReadAllText(Path.Combine(installed, "Contents", "MacOS", "ZenneLor")));
        // Only the new `ZenneLor.app` remains in `Applications`, with no leftover copy beside it.
        Assert.Equal(new[] { "ZenneLor.app" }, Directory.GetFileSystemEntries(Path.GetDirectoryName(installed)).Select(Path.GetFileName));
        // The result file records success and the version.
        Assert.Equal("ok 9.9.9\n", File.ReadAllText(Path.Combine(dir, "last-update-result.txt")));
        // The recording `open` received the installed app's path.
        Assert.Equal(installed + "\n", File.ReadAllText(Path.Combine(dir, "opened")));
    }

    /// <summary>
    /// Checks the About tab against the shared server, which offers no newer release, and the
    /// credits dialog.
    /// </summary>
    [Fact]
    public void About_says_up_to_date_with_no_newer_release_and_shows_the_credits_and_licences()
    {
        using var app = OpenSettings(server);
        app.Click("settings-tab-about");
        app.WaitFor("Label #settings-update-status \"ZenneLor is up to date.\"");
        // With nothing to install, no Update button is shown.
        Assert.DoesNotContain("#settings-update-btn", app.Screen);
        app.Click("settings-credits-btn");

        // The credits dialog lists libraries with their licences.
        app.WaitFor("Label #credits-title \"Credits & Licences\"", "Json.NET", "MediaPipe, Apache License 2.0");
        app.Click("credits-ok-btn");
        // OK closes the dialog.
        Assert.DoesNotContain("#credits-title", app.Screen);
    }

    [Fact]
    public void Restore_defaults_only_previews_and_Cancel_leaves_without_saving()
    {
        using var app = OpenSettings(server);
        var pose = app.Scene.Bootstrapper.transform.parent.gameObject.GetComponentInChildren<PoseController>();
        Assert.DoesNotContain("settings-edit-mode-toggle", app.Screen); // a player is no admin
        SetStep(app, "settings-smoothing-host", 2);
        SetStep(app, "settings-segmentation-host", 6);
        app.Press(Feature(app, "Model Uploads"));
        // Restore defaults changes the controls only; nothing is saved yet.
        app.Click("settings-restore-defaults-btn");

        // The defaults shown are step 7 for smoothing and level 3 for segmentation.
        Assert.Equal("7.00", ScreenTextValue(app, "settings-smoothing-host"));
        Assert.Equal("3.00", ScreenTextValue(app, "settings-segmentation-host"));
        // The switched-off feature is back on.
        Assert.True(Feature(app, "Model Uploads").value);
        // A new preview is made just before Cancel, so the check below tells a saved step apart
        // from a previewed one.
        SetStep(app, "settings-smoothing-host", 2);
        app.Click("settings-cancel-btn");
        // Cancel leaves for the builder screen.
        app.WaitFor("#sb-upload-btn");
        Assert.Equal(0.875f, pose.SmoothingFactor, 3); // the saved (default) step again, not the cancelled preview
        // None of the three preferences were written.
        Assert.Null(Pref(app, "ArSmoothingFactor"));
        Assert.Null(Pref(app, "ArBodySegmentationLevel"));
        Assert.Null(Pref(app, "ExperimentalModelUploads"));
    }

    // Settings with the release's public key as the build's update-signing key, from the example's setting (a PEM file).
    AppHost OpenSettingsWithReleaseKey()
    {
        // A new temp folder per call holds the PEM file.
        string pem = Path.Combine(Directory.CreateTempSubdirectory("zennelor-key-").FullName, "release.pem");
        File.WriteAllText(pem, release.Key.ExportSubjectPublicKeyInfoPem());
        // The variable is set only while Settings opens and is cleared in `finally`; the opened
        // app has already read the key, so other tests start without it.
        Environment.SetEnvironmentVariable("ZENNELOR_RELEASE_SIGNING_KEY", pem);
        try
        {
            return OpenSettings(release.Server);
        }
        finally
        {
            Environment.SetEnvironmentVariable("ZENNELOR_RELEASE_SIGNING_KEY", null);
        }
    }

    /// <summary>
    /// `Verify` is static, so it is invoked with no target; the arguments are the package path, the
    /// release record, the current platform and the PEM key.
    /// </summary>
    static string Verify(string package, AppReleaseDto release, string key) =>
        (string)Invoke(null, "Verify", package, release, AppPlatform.Current, key);

    /// <summary>
    /// Finds a non-public instance or static method by name on the installer type and invokes it;
    /// an overloaded name would make `GetMethod` throw.
    /// </summary>
    static object Invoke(object installer, string method, params object[] args) =>
        typeof(UnityAppUpdateInstaller).GetMethod(method, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static)
            .Invoke(installer, args);

    /// <summary>
    /// Counts log lines holding the request after a space, so a request is matched only where it
    /// starts a word.
    /// </summary>
    static int Count(string log, string request) => log.Split('\n').Count(line => line.Contains(" " + request));

    /// <summary>
    /// Reads the value text field inside the stepper whose host has the given name.
    /// </summary>
    static string ScreenTextValue(AppHost app, string host) => app.Root.Q(host).Q<TextField>("stepper-slider-value").value;
}
