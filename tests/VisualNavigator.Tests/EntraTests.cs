/*
 * Runs the program against a separately started Entra.dll process and drives Microsoft sign-in
 * over real HTTP. EntraFixture starts that process first, reads its HTTPS address from the console
 * output, publishes it as the Entra__Instance environment variable and inserts an enabled
 * Config_Entra row with the encrypted secret, so the program starts already configured.
 * MicrosoftSignInAsync acts both as the program's client and as the browser: it follows the
 * challenge to the authorize URL, posts the sign-in answer there, scrapes the returned form and
 * posts it to /signin-oidc. The tests check where the program redirects cancelled, known, unknown
 * and newly registered users, and exercise the SSO settings page.
 */
using System.Diagnostics;
using System.Net;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using VisualNavigator.Components.Pages.Admin;
using VisualNavigator.Services;

namespace VisualNavigator.Tests;

/// <summary>
/// The program with Microsoft sign-in configured (a Config_Entra row as the SSO page saves it) and
/// Entra:Instance pointing at the Entra stand-in, started on a free port before the program.
/// </summary>
public class EntraFixture : AppFixture, IAsyncLifetime
{
    /// <summary>
    /// The same client secret is passed to the Entra process and stored encrypted in Config_Entra,
    /// and the settings test expects the stored value to read back as this one.
    /// </summary>
    public const string Secret = "stand-in~secret.1";
    /// <summary>
    /// Fresh GUIDs for each fixture, so the authorize URL checked in MicrosoftSignInAsync must
    /// carry this fixture's own tenant and client.
    /// </summary>
    public string TenantId { get; } = Guid.NewGuid().ToString();
    public string ClientId { get; } = Guid.NewGuid().ToString();
    /// <summary>
    /// Empty until BeforeStartAsync reads the listening address, then always ends in exactly one
    /// slash so the tenant path can be appended directly.
    /// </summary>
    public string Instance { get; private set; } = "";
    /// <summary>
    /// The Entra process, which DisposeAsync kills if it is still running.
    /// </summary>
    Process? entra;

    /// <summary>
    /// Runs before the program starts, so the environment variable and the Config_Entra row already
    /// exist when the program first reads its configuration.
    /// </summary>
    protected override async Task BeforeStartAsync()
    {
        (entra, var listening) = await StartAsync("Entra.dll", @"Now listening on: (https://\S+)", "--urls", "https://127.0.0.1:0",
            "--client-id", ClientId, "--client-secret", Secret, "--tenant-id", TenantId);
        Instance = listening.Groups[1].Value.TrimEnd('/') + "/";
        // The double underscore maps to the Entra:Instance key in the environment-variable
        // configuration provider.
        Environment.SetEnvironmentVariable("Entra__Instance", Instance);

        // The secret is encrypted with configuration built from environment variables alone, so
        // the program has to resolve the same key setting to decrypt the row.
        var encryption = new DataSourceEncryptionService(new ConfigurationBuilder().AddEnvironmentVariables().Build());
        await using var conn = new SqlConnection(ConfigConnection);
        await conn.OpenAsync();
        await using var cmd = new SqlCommand("INSERT INTO dbo.Config_Entra (IsEnabled, TenantId, ClientId, ClientSecretEncrypted) VALUES (1, @t, @c, @s)", conn);
        cmd.Parameters.AddWithValue("@t", TenantId);
        cmd.Parameters.AddWithValue("@c", ClientId);
        cmd.Parameters.AddWithValue("@s", encryption.Encrypt(Secret));
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Disposes the program first, then clears the variable so later fixtures in the same test
    /// process don't inherit it, and only then stops the Entra process.
    /// </summary>
    async Task IAsyncLifetime.DisposeAsync()
    {
        await DisposeAsync();
        Environment.SetEnvironmentVariable("Entra__Instance", null);
        // The pattern skips a null or already exited process, and Kill(true) also ends any child
        // processes.
        if (entra is { HasExited: false }) { entra.Kill(true); await entra.WaitForExitAsync(); }
    }
}

/// <summary>
/// Every class in the "entra" collection shares one EntraFixture, so the Entra process and the
/// program start once for all of them.
/// </summary>
[CollectionDefinition("entra")]
public class EntraCollection : ICollectionFixture<EntraFixture> { }

/// <summary>Microsoft sign-in, complete registration and SSO settings, through the Entra stand-in.</summary>
[Collection("entra")]
public class EntraTests(EntraFixture app)
{
    /// <summary>
    /// Starts Microsoft sign-in as the login page's link does, answers the stand-in's sign-in page as the
    /// user would in a browser, and delivers its answer to /signin-oidc. Returns the client and where the program sends it.
    /// </summary>
    async Task<(HttpClient Client, string? Location)> MicrosoftSignInAsync(string username, bool cancel = false)
    {
        // The method reads Location headers from this client's responses, so it depends on the
        // client returning redirects instead of following them.
        var client = app.NewClient();
        var challenge = await client.GetAsync("/account/login-microsoft");
        var authorize = challenge.Headers.Location!;
        Assert.StartsWith($"{app.Instance}{app.TenantId}/oauth2/v2.0/authorize?", authorize.AbsoluteUri);

        // A separate client plays the browser talking to the Entra process and carries none of the
        // program's cookies.
        using var browser = new HttpClient();
        // Every authorize query parameter is echoed back as a form field, and username and action
        // are added as the sign-in page's form would add them.
        var fields = QueryHelpers.ParseQuery(authorize.Query).ToDictionary(q => q.Key, q => q.Value.ToString());
        fields["username"] = username;
        fields["action"] = cancel ? "cancel" : "signin";
        // GetLeftPart(Path) drops the query string, since all the parameters now travel in the
        // form body.
        var answer = await (await browser.PostAsync(authorize.GetLeftPart(UriPartial.Path), new FormUrlEncodedContent(fields))).Content.ReadAsStringAsync();
        // Scrapes name/value pairs from the returned HTML form. The regex needs name before value,
        // and the values are HTML-decoded so entities such as &amp; become the characters the
        // program expects.
        var form = Regex.Matches(answer, "name=\"(\\w+)\" value=\"([^\"]*)\"").ToDictionary(m => m.Groups[1].Value, m => WebUtility.HtmlDecode(m.Groups[2].Value));
        // Posted with the program's own client so that the cookies set during the challenge go
        // along with it.
        var back = await client.PostAsync("/signin-oidc", new FormUrlEncodedContent(form));
        var location = back.Headers.Location?.OriginalString;
        // A successful sign-in first lands on /account/entra-callback, which redirects again; one
        // more GET turns that into the final target, such as / or /complete-registration.
        if (location == "/account/entra-callback")
            location = (await client.GetAsync(location)).Headers.Location?.OriginalString;
        return (client, location);
    }

    /// <summary>
    /// A cancelled sign-in ends at /login?error=entra, while an existing password user signs in
    /// through Microsoft by username alone and gets a working session.
    /// </summary>
    [Fact]
    public async Task LoginPageOffersMicrosoft_CancelledSignInIsAnEntraError_ExistingUserIsSignedIn()
    {
        Assert.Contains("/account/login-microsoft", await app.NewClient().GetStringAsync("/login"));
        Assert.Equal("/login?error=entra", (await MicrosoftSignInAsync("someone@contoso.test", cancel: true)).Location);

        // The slice keeps 14 characters, "tacc-" plus 9 hex digits, so every run gets a fresh
        // username under the test domain.
        var user = await AccountTests.NewUserAsync(app, name: $"tacc-{Guid.NewGuid():N}"[..14] + "@contoso.test");
        var (client, location) = await MicrosoftSignInAsync(user.Username);
        Assert.Equal("/", location);
        // A 200 on preferences, which redirects when no session exists, shows that the sign-in
        // issued a session cookie.
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/account/preferences")).StatusCode);
    }

    [Fact]
    public async Task UnknownUser_IsRefusedWhileSelfRegistrationIsOff_AndCompletesRegistrationWhenOn()
    {
        // Same 14-character prefix as above, giving a UPN that has no user row yet.
        var upn = $"tacc-{Guid.NewGuid():N}"[..14] + "@contoso.test";
        var (refused, refusal) = await MicrosoftSignInAsync(upn);
        Assert.Equal("/login?error=entranoaccount", refusal);
        // A redirect instead of 200 shows that no session was created for the refused user.
        Assert.Equal(HttpStatusCode.Redirect, (await refused.GetAsync("/account/preferences")).StatusCode);

        // Self-registration is a setting shared by every test on this fixture, so the finally
        // block switches it off again even when an assertion fails.
        await AccountTests.SetSelfRegistrationAsync(app, true);
        try
        {
            var (client, location) = await MicrosoftSignInAsync(upn);
            Assert.Equal("/account/complete-registration", location);
            Dictionary<string, string> Form(string company) => new() { ["CompanyName"] = company, ["ContactName"] = "Ann" };
            const string page = "/account/complete-registration";
            // A company name made only of whitespace is refused with ?error=empty, and a real name
            // finishes registration and redirects to /.
            Assert.Equal(page + "?error=empty", (await AppFixture.PostFormAsync(client, page, page, Form(" "))).Location);
            Assert.Equal("/", (await AppFixture.PostFormAsync(client, page, page, Form("Contoso"))).Location);
            Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/account/preferences")).StatusCode);

            using var scope = app.Factory.Services.CreateScope();
            // Reads the new user straight from config to check how the account was created.
            var user = (await scope.ServiceProvider.GetRequiredService<ConfigService>().GetUserAsync(upn))!;
            // An empty password hash: an account registered through Microsoft has no local
            // password.
            Assert.Equal("", user.PasswordHash);
            Assert.Equal("Microsoft", await AccountTests.RegistrationMethodAsync(app, user.UserKey));
        }
        finally { await AccountTests.SetSelfRegistrationAsync(app, false); }
    }

    /// <summary>
    /// Renders the admin SSO page with bUnit; the fixture's Config_Entra row makes it report that a
    /// secret is already stored.
    /// </summary>
    [Fact]
    public async Task SsoSettings_TestRejectsAWrongSecret_EnablingNeedsAPassingTest_StoredSecretPasses_AndIsKeptOnSave()
    {
        using var ctx = new PageContext(app);
        var page = ctx.Render<EntraSettings>();
        page.WaitForAssertion(() => Assert.Contains("A client secret is currently configured", page.Markup), Admin.Wait);
        // Both lambdas look up the button at click time, so no element is held across rerenders.
        var test = () => page.FindAll("button").First(b => b.TextContent.Contains("Test connection")).ClickAsync(new());
        var save = () => page.FindAll("button").First(b => b.TextContent.Trim() == "Save").ClickAsync(new());

        // A typed secret overrides the stored one for the test, and the Entra process rejects it
        // with a 401.
        page.Find("input[type=password]").Change("wrong-secret");
        await test();
        Assert.Contains("Entra ID rejected the credentials (401)", page.Markup);
        // With a failed test, enabling is refused until a test passes for the details currently
        // entered.
        await save();
        Assert.Contains("Run a successful Test connection for the current details before enabling.", page.Markup);

        // Clearing the field makes the test fall back to the stored secret, which the Entra
        // process accepts, so the following save is allowed.
        page.Find("input[type=password]").Change("");
        await test();
        Assert.Contains("Connection successful", page.Markup);
        await save();
        Assert.Contains("Settings saved.", page.Markup);
        // This save must not show the notice about restarting the service.
        Assert.DoesNotContain("Restart the Visual Navigator service to", page.Markup);
        // Saving with an empty field kept the stored secret instead of overwriting it.
        Assert.Equal(EntraFixture.Secret, await ctx.Get<ConfigService>().GetEntraSecretAsync());
    }
}
