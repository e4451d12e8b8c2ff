/*
 * Drive the login and create-account views, loaded from the project's templates, by typing,
 * clicking and pressing keys through ScreenText, and check that their events carry what was typed.
 * Click reports whether the click led anywhere; the create-account test counts on it being false
 * while the form is not yet valid.
 */
using UnityEngine.UIElements;
using UnityEngine.UIElements.StandIn;
using VelvoVo.ZenneLor.Core.Localization;
using VelvoVo.ZenneLor.UI.Screens.CreateAccount;
using VelvoVo.ZenneLor.UI.Screens.Login;
using Xunit;

namespace ZenneLor.Tests.UI;

public class LoginViewTests
{
    readonly LoginView _view = UiHost.Attach(new LoginView(
        UiHost.Template("002_ZenneLorUI/src/mobile-game/Bundles/com.velvovo.zennelor.ui/Navigation/Screens/Login/LoginView.uxml"),
        new LanguageStore()));

    [Fact]
    public void Sign_in_submits_the_typed_email_and_password()
    {
        (string Email, string Password)? submitted = null;
        _view.LoginSubmitted += (email, password) => submitted = (email, password);

        ScreenText.Type(_view, "email-field", "ada@example.com");
        ScreenText.Type(_view, "password-field", "Secret-12");
        // Click must report true, and the event must carry both typed values.
        Assert.True(ScreenText.Click(_view, "login-button"));

        Assert.Equal(("ada@example.com", "Secret-12"), submitted);
    }

    [Fact]
    public void Enter_in_the_password_field_submits_too()
    {
        string submittedPassword = null;
        _view.LoginSubmitted += (_, password) => submittedPassword = password;

        ScreenText.Type(_view, "password-field", "Secret-12");
        // Return in the password field submits just as the button does.
        ScreenText.PressKey(_view, UnityEngine.KeyCode.Return);

        Assert.Equal("Secret-12", submittedPassword);
    }

    [Fact]
    public void Forgot_password_carries_the_typed_email()
    {
        string email = null;
        _view.ForgotPasswordClicked += e => email = e;

        ScreenText.Type(_view, "email-field", "ada@example.com");
        ScreenText.Click(_view, "forgot-password-button");

        Assert.Equal("ada@example.com", email);
    }
}

public class CreateAccountViewTests
{
    [Fact]
    public void The_form_submits_once_valid_and_the_confirm_step_sends_the_dashed_code()
    {
        var view = UiHost.Attach(new CreateAccountView(
            UiHost.Template("002_ZenneLorUI/src/UI/Screens/CreateAccount/CreateAccountView.uxml"), new LanguageStore()));
        view.Render(new CreateAccountViewState { Step = CreateAccountStep.Form });
        string[] submitted = null;
        string code = null;
        view.SubmitClicked += (email, password, confirm, key) => submitted = new[] { email, password, confirm, key };
        view.ConfirmClicked += c => code = c;

        ScreenText.Type(view, "email-field", "ada@example.com");
        ScreenText.Type(view, "password-field", "Secret-12");
        ScreenText.Type(view, "confirm-password-field", "Secret-12");
        // Email and both passwords are filled, but without a product key the click reports false.
        Assert.False(ScreenText.Click(view, "create-button"));   // no product key yet
        ScreenText.Type(view, "product-key-field", "abcd1234efgh5678ijkl");
        Assert.True(ScreenText.Click(view, "create-button"));

        // The key typed as "abcd1234efgh5678ijkl" is submitted uppercased and split into groups of
        // four with dashes.
        Assert.Equal(new[] { "ada@example.com", "Secret-12", "Secret-12", "ABCD-1234-EFGH-5678-IJKL" }, submitted);

        view.Render(new CreateAccountViewState { Step = CreateAccountStep.Confirm, NoticeMessage = "Code sent." });
        // The confirm step no longer shows the create button.
        Assert.DoesNotContain("create-button", ScreenText.Describe(view));
        ScreenText.Type(view, "code-field", "ab12cd34");
        Assert.True(ScreenText.Click(view, "confirm-button"));

        // "ab12cd34" is sent uppercased and split into two groups of four.
        Assert.Equal("AB12-CD34", code);
    }
}
