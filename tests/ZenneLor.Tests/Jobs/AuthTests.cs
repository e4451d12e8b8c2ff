/*
 * Drives the app's account screens through AppHost against an HTTP server fixture that all tests
 * in the class share. Because the fixture and its request log are shared, each test makes its own
 * account with CreateAccount or NewEmail, and counts requests before and after an action rather
 * than asserting totals. Outcomes are read from screen text through WaitFor and Screen, from
 * server.Requests, and from files under the app's DataDir. The private helpers at the end launch a
 * fresh app and leave it on a given screen; the caller disposes the host with using.
 */
using System.Net.Http.Json;
using System.Text.RegularExpressions;
using UnityEngine;
using VelvoVo.ZenneLor.UI.Navigation;
using ZenneLor.Tests.App;
using ZenneLor.Tests.Runtime;
using Xunit;

namespace ZenneLor.Tests.Jobs;

// The account screens before the product-key gate (jobs 1-17): Login, Change Password, Create Account, Enter Key,
// Reset Password, reached from Login as a user does, against the backend stand-in.
public class AuthTests(BackendStandIn server) : IClassFixture<BackendStandIn>
{
    /// <summary>
    /// Shared by CreateAccount, SignIn, SignedIn and FillSignUp, so every account here signs in
    /// with it unless a test changes the password.
    /// </summary>
    const string Password = "Auth-pass1";

    // ---- Login (1-5) ----

    [Fact]
    public void Signing_in_shows_the_servers_refusal_of_a_wrong_password_then_stores_the_session()
    {
        string email = server.CreateAccount(Password);
        using var app = new AppHost(server.BaseUrl);
        app.WaitFor("#login-button");

        SignIn(app, email, "Wrong-pass1");
        app.WaitFor("Label #error-label \"Incorrect email or password.\"");
        app.Type("password-field", Password);
        // Taken before the retry so the later assertion counts only this retry; the trailing space
        // stops longer paths that begin with the same text from matching.
        int logins = Regex.Count(server.Requests, "POST /v1/auth/login ");
        // With the server's answers held back, the first Return's sign-in is still in flight when
        // the second Return arrives.
        server.Suspend(true); // the sign-in stays busy
        app.Key(KeyCode.Return);
        app.Key(KeyCode.Return);
        server.Suspend(false);

        app.WaitFor($"Signed in as {email}.", "#activate-button");
        app.Until(() => server.Requests.Contains("GET /v1/auth/account-secret"), () => server.Requests); // asked after signing in
        // The two Return presses must have produced exactly one login request.
        Assert.Equal(logins + 1, Regex.Count(server.Requests, "POST /v1/auth/login "));
        // This token file is the stored session that signing out deletes and that a relaunch
        // depends on.
        Assert.True(File.Exists(Path.Combine(app.DataDir, "persistent/Secure/zennelor_refresh_token.txt")));
    }

    [Fact]
    public void Signing_in_with_no_server_says_it_cannot_be_reached()
    {
        // FreePort supplies a port with nothing listening on it, so the login request cannot
        // connect.
        using var app = new AppHost("http://127.0.0.1:" + BackendStandIn.FreePort());
        app.WaitFor("#login-button");

        SignIn(app, "someone@example.com", Password);

        // The expected text stops before the label's closing quote, so only the start of the
        // message is pinned.
        app.WaitFor("Label #error-label \"Can't reach the ZenneLor servers.");
    }

    [Fact]
    public void Agreements_missing_from_the_account_are_asked_after_sign_in_and_a_child_is_refused()
    {
        // The account is created without its agreements, so the app must ask for them after
        // sign-in.
        string email = server.CreateAccount(Password, agreements: false);
        using var app = new AppHost(server.BaseUrl);
        app.WaitFor("#login-button");
        SignIn(app, email, Password);
        // The EULA appears together with a Sign Out label, meaning it is shown after sign-in
        // rather than before it.
        app.WaitFor("End User License Agreement", "Label \"Sign Out\"");
        // Only successful agreement posts are counted, so a refused one does not move the count.
        int accepted = Count("POST /v1/users/me/agreements -> 200");

        app.Click("eula-eula-checkbox-row");
        app.Click("eula-confirm-btn");
        app.WaitFor("Biometric Data Consent");
        // A birth year ten years before the current one is under age.
        ConsentWithBirthYear(app, DateTime.Now.Year - 10);
        app.WaitFor("Label #biometric-status \"Sorry, you're not old enough to use ZenneLor.\"");
        // The EULA was posted even though the consent was refused, so the two agreements are sent
        // separately.
        Assert.Equal(accepted + 1, Count("POST /v1/users/me/agreements -> 200"));
        // Only the year is re-typed; day and month stay at 1 and the notice checkbox stays ticked
        // from ConsentWithBirthYear.
        app.Type("biometric-dob-year", "1990");
        app.Click("biometric-confirm-btn");

        app.WaitFor($"Signed in as {email}.", "#activate-button");
        // The second post is the biometric consent that the adult year now lets through.
        Assert.Equal(accepted + 2, Count("POST /v1/users/me/agreements -> 200"));
    }

    [Fact]
    public void Forgot_password_opens_Reset_Password_with_the_typed_email()
    {
        using var app = new AppHost(server.BaseUrl);
        app.WaitFor("#login-button");
        app.Type("email-field", "forgetful@example.com");

        app.Click("forgot-password-button");

        // The form 'TextField #id "label" = "value"' checks the field's current value, here
        // carried over from Login.
        app.WaitFor("TextField #email-field \"Email\" = \"forgetful@example.com\"", "#send-code-button");
    }

    [Fact]
    public void Create_Account_opens_from_Login_with_its_agreement_gate_and_Back_returns()
    {
        using var app = new AppHost(server.BaseUrl);
        app.WaitFor("#login-button");

        app.Click("create-account-button");
        app.WaitFor("#create-button", "End User License Agreement", "Label \"Back\"");
        app.Click("eula-exit-btn");

        app.WaitFor("#login-button");
        // Screen is read once, after Login is shown, so this checks that the agreement was closed
        // rather than merely covered.
        Assert.DoesNotContain("End User License Agreement", app.Screen);
    }

    [Fact]
    public void Login_says_the_session_ended_when_the_server_refuses_the_stored_session()
    {
        string email = server.CreateAccount(Password);
        using var app = SignedIn(email);
        ResetOverTheApi(email, "Other-pass1"); // e.g. from another device: the stand-in revokes the refresh tokens

        // Regaining focus makes the app try its stored session, which the server now refuses.
        app.Do("focus on");

        app.WaitFor("#login-button", "Label #error-label \"Your session has ended. Please sign in again.\"");
    }

    // ---- Change Password (6, 7) ----

    [Fact]
    public void Changing_the_password_signed_in_refuses_a_wrong_current_one_then_goes_to_Login()
    {
        string email = server.CreateAccount(Password);
        using var app = SignedIn(email);
        app.Show(ScreenId.ChangePassword);
        // WaitFor returns the screen text; signed in, the form has no email field because the
        // account is already known.
        Assert.DoesNotContain("#username-field", app.WaitFor("#old-password-field"));

        FillChangePassword(app, "Wrong-pass1", "Changed-pass1");
        app.WaitFor("Label #error-label \"Your current password isn't right.\"");
        // FillChangePassword re-types all three password fields, so the retry does not depend on
        // what the error left in them.
        FillChangePassword(app, Password, "Changed-pass1");

        app.WaitFor("#login-button");
        // The server logs this line in Requests next to the request lines, so Contains finds it
        // there.
        Assert.Contains($"password changed for {email}", server.Requests);
    }

    [Fact]
    public void Changing_the_password_signed_out_signs_in_with_email_and_current_password_first()
    {
        string email = server.CreateAccount(Password);
        using var app = new AppHost(server.BaseUrl);
        app.WaitFor("#login-button");
        app.Show(ScreenId.ChangePassword);

        // Typed once; FillChangePassword never touches this field, so the second attempt reuses
        // it.
        app.Type("username-field", email);
        FillChangePassword(app, "Wrong-pass1", "Changed-pass1");
        app.WaitFor("Label #error-label \"Email or current password don't match.\"");
        FillChangePassword(app, Password, "Changed-pass1");

        app.WaitFor("#login-button");
        Assert.Contains($"password changed for {email}", server.Requests);
    }

    [Fact]
    public void Back_from_Change_Password_returns_to_the_previous_screen_or_else_to_Settings()
    {
        using var app = SignedIn(server.CreateAccount(Password));
        app.Show(ScreenId.ChangePassword); // from Enter Key, which is no back target

        app.Click("back-button");
        // With no back target, Back lands on the Settings account tab.
        app.WaitFor("#settings-tab-account");
        // Showing Play first makes Play the previous screen for the second Back.
        app.Show(ScreenId.Play);
        app.Show(ScreenId.ChangePassword);
        app.Click("back-button");

        app.WaitFor("#play-feature-logo");
    }

    // ---- Create Account (8-11) ----

    [Fact]
    public void Create_Account_asks_both_agreements_locally_before_its_form()
    {
        using var app = new AppHost(server.BaseUrl);
        app.WaitFor("#login-button");
        // This pattern has no method or status, so it counts every agreements request of any kind.
        int accepted = Count("/v1/users/me/agreements");
        app.Click("create-account-button");

        app.WaitFor("End User License Agreement");
        app.Click("eula-eula-checkbox-row");
        app.Click("eula-confirm-btn");
        // The EULA must already be gone once the consent screen appears.
        Assert.DoesNotContain("End User License Agreement", app.WaitFor("Biometric Data Consent"));
        ConsentWithBirthYear(app, 1990);

        // Waiting for the consent to close first keeps the typing in FillSignUp from landing on
        // the consent screen.
        app.Until(() => !app.Screen.Contains("Biometric Data Consent"), () => "the consent to close:\n" + app.Screen);
        FillSignUp(app, NewEmail());
        // The trailing newline pins the line's end, so a " (disabled)" suffix would fail: the
        // button must be enabled.
        app.WaitFor("Button #create-button \"Create Account\"\n");
        // An unchanged count means both agreements were kept locally, with no request sent.
        Assert.Equal(accepted, Count("/v1/users/me/agreements"));
    }

    [Fact]
    public void Creating_an_account_requests_a_code_and_says_it_was_sent()
    {
        string email = NewEmail();
        using var app = AtSignUpForm();
        FillSignUp(app, email);

        app.Click("create-button");

        app.WaitFor($"We've sent a code to {email}.", "#confirm-button");
        // Only a 200 answer to the code request passes.
        Assert.Contains("POST /v1/auth/register/code -> 200", server.Requests);
    }

    [Fact]
    public void Confirming_the_code_creates_the_account_signs_in_and_meets_the_key_gate()
    {
        string email = NewEmail();
        using var app = AtSignUpForm();
        FillSignUp(app, email);
        app.Click("create-button");
        app.WaitFor("#code-field");

        // SignUpCode reads back the code the server issued for this email.
        app.Type("code-field", server.SignUpCode(email));
        app.Click("confirm-button");

        // Both agreements travelled with the sign-up: no re-ask, straight to the key gate, whose key was refused.
        app.WaitFor($"Signed in as {email}.", "#activate-button");
        // The key typed in FillSignUp is well formed, but the server refuses it, which is why the
        // key gate shows.
        Assert.Contains($"product key for {email} refused", server.Requests);
    }

    [Fact]
    public void The_code_step_resends_changes_the_email_and_goes_back_to_sign_in()
    {
        string email = NewEmail();
        using var app = AtSignUpForm();
        FillSignUp(app, email);
        app.Click("create-button");
        app.WaitFor("#resend-code-button");

        app.Click("resend-code-button");
        app.WaitFor($"We've sent a new code to {email}. Only the newest code works.");
        app.Click("change-email-button");
        app.WaitFor("#create-button");
        // After Change email the code step is gone and the form is back.
        Assert.DoesNotContain("#confirm-button", app.Screen);
        app.Click("sign-in-button");

        app.WaitFor("#login-button");
    }

    // ---- Enter Key (12-14) ----

    [Fact]
    public void A_malformed_key_is_refused_before_any_request_and_a_well_formed_one_shows_the_servers_answer()
    {
        using var app = SignedIn(server.CreateAccount(Password));
        // Counts every product-key request, so even a refused one after the malformed key would
        // show.
        int redeems = Count("/v1/users/me/product-keys");

        // Two groups of four are malformed; the later key has five groups of four.
        app.Type("product-key-field", "ABCD-1234");
        Assert.Contains("Button #activate-button \"Activate\" (disabled)", app.Screen);
        // Return on a disabled Activate button; the ten frames give any request time to be logged
        // before counting.
        app.Key(KeyCode.Return);
        app.Frames(10);
        Assert.Equal(redeems, Count("/v1/users/me/product-keys"));
        app.Type("product-key-field", "ABCD-EFGH-JKLM-NPQR-STUV");
        app.Click("activate-button");

        app.WaitFor("Label #error-label \"That key isn't valid.\"", "#activate-button");
        // The server answered 400 to the well-formed key.
        Assert.Contains("POST /v1/users/me/product-keys -> 400", server.Requests);
    }

    [Fact]
    public void Refocusing_the_window_on_Enter_Key_re_checks_the_session()
    {
        using var app = SignedIn(server.CreateAccount(Password));
        // Counted before the focus so the poll below waits for a new refresh.
        int refreshes = Count("POST /v1/auth/refresh -> 200");

        app.Do("focus on");

        app.Until(() => Count("POST /v1/auth/refresh -> 200") > refreshes, () => "a refresh after the focus");
        app.WaitFor("#activate-button");
    }

    [Fact]
    public void Signing_out_on_Enter_Key_forgets_the_session_so_the_next_launch_asks_for_a_login()
    {
        string email = server.CreateAccount(Password);
        string dataDir;
        // A block rather than using var, so the first app is disposed before the second launches
        // on the same data.
        using (var app = SignedIn(email))
        {
            app.Click("sign-out-button");
            app.WaitFor("#login-button");
            Assert.False(File.Exists(Path.Combine(app.DataDir, "persistent/Secure/zennelor_refresh_token.txt")));
            // Kept so the relaunch below reuses the same data directory.
            dataDir = app.DataDir;
        }

        // Passing dataDir makes this launch read the data the first app left, which no longer
        // holds a session.
        using var again = new AppHost(server.BaseUrl, dataDir);

        again.WaitFor("#login-button");
    }

    // ---- Reset Password (15-17) ----

    [Fact]
    public void Requesting_and_resending_a_reset_code_says_one_was_sent_if_the_account_exists()
    {
        string email = server.CreateAccount(Password);
        using var app = AtResetPassword(email);

        app.Click("send-code-button");

        app.WaitFor($"If there's an account for {email}, we've sent it a code.", "#reset-button");
        // The first code is kept so the resend can be shown to replace it.
        string first = server.ResetCode(email);
        app.Click("resend-code-button");

        app.WaitFor($"If there's an account for {email}, we've sent it a new code. Only the newest code works.");
        // Polled, since the new code may be issued after the message appears.
        app.Until(() => server.ResetCode(email) != first, () => "a second reset code");
    }

    [Fact]
    public void A_new_password_is_checked_locally_then_set_with_the_code_and_Login_opens_prefilled()
    {
        string email = server.CreateAccount(Password);
        using var app = AtResetPassword(email);
        app.Click("send-code-button");
        app.WaitFor("#code-field");
        string code = server.ResetCode(email);
        // Counted before the local checks so the assertion below shows none of them reached the
        // server.
        int resets = Count("POST /v1/auth/reset-password");

        // Matching but rejected locally: the Reset button stays disabled.
        FillReset(app, code, "weakpass", "weakpass");
        Assert.Contains("Button #reset-button \"Reset Password\" (disabled)", app.Screen);
        // Passwords that differ keep the button disabled too.
        FillReset(app, code, "Reset-pass1", "Reset-pass2");
        Assert.Contains("Button #reset-button \"Reset Password\" (disabled)", app.Screen);
        // Return with the button disabled sends nothing; the ten frames let any request be logged
        // first.
        app.Key(KeyCode.Return);
        app.Frames(10);
        Assert.Equal(resets, Count("POST /v1/auth/reset-password"));
        FillReset(app, code, "Reset-pass1", "Reset-pass1");
        app.Click("reset-button");

        // Login opens with the email already filled in, so SignIn below only re-types it.
        app.WaitFor("#login-button", $"TextField #email-field \"Email\" = \"{email}\"",
            "Your password has been changed. Sign in with your new password.");
        // The new password must now sign in as far as the key gate.
        SignIn(app, email, "Reset-pass1");
        app.WaitFor("#activate-button");
    }

    [Fact]
    public void Reset_Password_changes_the_email_and_goes_back_to_sign_in()
    {
        string email = server.CreateAccount(Password);
        using var app = AtResetPassword(email);
        app.Click("send-code-button");
        app.WaitFor("#change-email-button");

        app.Click("change-email-button");
        app.WaitFor("#send-code-button");
        // Change email returns to the request step, with the reset form gone.
        Assert.DoesNotContain("#reset-button", app.Screen);
        app.Click("request-sign-in-button");

        app.WaitFor("#login-button");
    }

    // ---- Steps ----

    static void SignIn(AppHost app, string email, string password)
    {
        // Fills both fields and clicks the button; it waits for nothing, so callers wait for the
        // outcome.
        app.Type("email-field", email);
        app.Type("password-field", password);
        app.Click("login-button");
    }

    /// <summary>
    /// Launches a fresh app and signs in with Password, returning once the key gate shows; the
    /// caller owns the host and disposes it.
    /// </summary>
    AppHost SignedIn(string email)
    {
        var app = new AppHost(server.BaseUrl);
        app.WaitFor("#login-button");
        SignIn(app, email, Password);
        app.WaitFor("#activate-button");
        return app;
    }

    /// <summary>
    /// Opens Create Account from Login and accepts both agreements with an adult birth year,
    /// returning on the sign-up form.
    /// </summary>
    AppHost AtSignUpForm()
    {
        var app = new AppHost(server.BaseUrl);
        app.WaitFor("#login-button");
        app.Click("create-account-button");
        app.WaitFor("End User License Agreement");
        AcceptSignUpAgreements(app);
        return app;
    }

    /// <summary>
    /// The email is typed on Login before Forgot password, since Reset Password opens with the
    /// typed email.
    /// </summary>
    AppHost AtResetPassword(string email)
    {
        var app = new AppHost(server.BaseUrl);
        app.WaitFor("#login-button");
        app.Type("email-field", email);
        app.Click("forgot-password-button");
        app.WaitFor("#send-code-button");
        return app;
    }

    /// <summary>
    /// Ticks the EULA, confirms, then gives consent with 1990 and waits for the consent to close.
    /// </summary>
    static void AcceptSignUpAgreements(AppHost app)
    {
        app.Click("eula-eula-checkbox-row");
        app.Click("eula-confirm-btn");
        app.WaitFor("Biometric Data Consent");
        ConsentWithBirthYear(app, 1990);
        app.Until(() => !app.Screen.Contains("Biometric Data Consent"), () => "the consent to close:\n" + app.Screen);
    }

    /// <summary>
    /// Day and month are always 1 and only the year varies; it ticks the notice and confirms.
    /// </summary>
    static void ConsentWithBirthYear(AppHost app, int year)
    {
        app.Type("biometric-dob-day", "1");
        app.Type("biometric-dob-month", "1");
        app.Type("biometric-dob-year", year.ToString());
        app.Click("biometric-notice-checkbox-row");
        app.Click("biometric-confirm-btn");
    }

    /// <summary>
    /// Fills the form without submitting; the key is well formed but the server refuses it.
    /// </summary>
    static void FillSignUp(AppHost app, string email)
    {
        app.Type("email-field", email);
        app.Type("password-field", Password);
        app.Type("confirm-password-field", Password);
        app.Type("product-key-field", "ABCD-EFGH-JKLM-NPQR-STUV");
    }

    /// <summary>
    /// Types the new password into both the new and confirm fields, then submits.
    /// </summary>
    static void FillChangePassword(AppHost app, string current, string changed)
    {
        app.Type("old-password-field", current);
        app.Type("new-password-field", changed);
        app.Type("confirm-password-field", changed);
        app.Click("change-button");
    }

    /// <summary>
    /// Does not submit, so callers can check whether the Reset button is enabled first.
    /// </summary>
    static void FillReset(AppHost app, string code, string password, string confirm)
    {
        app.Type("code-field", code);
        app.Type("new-password-field", password);
        app.Type("confirm-password-field", confirm);
    }

    /// <summary>
    /// Resets the password over HTTP, outside the app: forgot-password makes the server issue a
    /// code, which ResetCode reads back and reset-password posts with the new password.
    /// </summary>
    void ResetOverTheApi(string email, string password)
    {
        using var http = new HttpClient { BaseAddress = new Uri(server.BaseUrl) };
        // Result blocks until the answer arrives, and EnsureSuccessStatusCode throws on any
        // non-success status, failing the test.
        http.PostAsJsonAsync("/v1/auth/forgot-password", new { email }).Result.EnsureSuccessStatusCode();
        http.PostAsJsonAsync("/v1/auth/reset-password", new
        {
            email, code = server.ResetCode(email), new_password = password, confirm_new_password = password,
        }).Result.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Regex.Escape makes the line match literally, counting non-overlapping occurrences across the
    /// whole shared log.
    /// </summary>
    int Count(string line) => Regex.Matches(server.Requests, Regex.Escape(line)).Count;

    /// <summary>
    /// The first ten hex digits of a new GUID give a fresh address on each call.
    /// </summary>
    static string NewEmail() => Guid.NewGuid().ToString("N")[..10] + "@example.com";
}
