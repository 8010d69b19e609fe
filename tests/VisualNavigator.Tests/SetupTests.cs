/*
 * Drives first-run setup over HTTP on a fresh install. The first visit is redirected to /setup,
 * weak and mismatched passwords are refused with an error query, and a valid password leads to the
 * login page. After setup, a further setup post is sent back to /login rather than accepted. The
 * test ends signed in with the password it set.
 */
using System.Net;
using Xunit;

namespace VisualNavigator.Tests;

[Collection("fresh")]
public class SetupTests(FreshInstallFixture app)
{
    [Fact]
    public async Task FirstVisitGoesToSetup_WeakPasswordIsRefused_ThenSetupSetsTheAdminPassword()
    {
        var client = app.NewClient();
        var first = await client.GetAsync("/login");
        Assert.Equal(HttpStatusCode.Redirect, first.StatusCode);
        Assert.Equal("/setup", first.Headers.Location?.OriginalString);

        // The second value returned is the redirect target that the form post produced.
        var (_, weak) = await AppFixture.PostFormAsync(client, "/setup", "/account/setup",
            new() { ["Password"] = "short", ["ConfirmPassword"] = "short" });
        Assert.Equal("/setup?error=weak", weak);
        var (_, mismatch) = await AppFixture.PostFormAsync(client, "/setup", "/account/setup",
            new() { ["Password"] = AppFixture.AdminPassword, ["ConfirmPassword"] = AppFixture.AdminPassword + "x" });
        Assert.Equal("/setup?error=mismatch", mismatch);

        var (_, done) = await AppFixture.PostFormAsync(client, "/setup", "/account/setup",
            new() { ["Password"] = AppFixture.AdminPassword, ["ConfirmPassword"] = AppFixture.AdminPassword });
        Assert.Equal("/login?message=setup", done);
        // Once the admin password exists, the setup endpoint redirects to /login instead of
        // changing the password again.
        var (_, again) = await AppFixture.PostFormAsync(client, "/login", "/account/setup",
            new() { ["Password"] = "Other#Pass1", ["ConfirmPassword"] = "Other#Pass1" });
        Assert.Equal("/login", again);
        await app.SignInAsync();
    }
}
