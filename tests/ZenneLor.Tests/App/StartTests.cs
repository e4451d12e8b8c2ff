/*
 * Runs the example program as a child process through AppProcess against one BackendStandIn shared
 * by the class. It checks which screen a launch opens with and without a stored session.
 */
using ZenneLor.Tests.Runtime;
using Xunit;

namespace ZenneLor.Tests.App;

// The start: GameBootstrapper as the example's scene runs it, against the backend stand-in.
public class StartTests(BackendStandIn server) : IClassFixture<BackendStandIn>
{
    [Fact]
    public void A_first_launch_with_no_stored_session_opens_Login()
    {
        using var app = new AppProcess(server.BaseUrl);

        app.WaitFor("#login-button", "#create-account-button");
    }

    [Fact]
    public void A_stored_session_is_refreshed_at_launch_and_meets_the_product_key_gate()
    {
        string email = server.CreateAccount("Launch-pass1");
        string dataDir;
        using (var first = new AppProcess(server.BaseUrl))
        {
            first.WaitFor("#login-button");
            first.Send($"type email-field {email}");
            first.Send("type password-field Launch-pass1");
            first.Send("click login-button");
            first.WaitFor("#activate-button");
            first.Quit();
            dataDir = first.DataDir;
        }

        // The first process has quit and been disposed by here. Passing its data folder is what
        // carries the stored session over to this second launch.
        using var second = new AppProcess(server.BaseUrl, dataDir);

        second.WaitFor("#activate-button");
        Assert.DoesNotContain("#login-button", second.Screen);
        Assert.Contains("POST /v1/auth/refresh", server.Requests);
    }
}
