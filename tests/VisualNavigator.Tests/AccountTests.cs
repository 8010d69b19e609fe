using System.Net;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.DependencyInjection;
using VisualNavigator.Components.Layout;
using VisualNavigator.Components.Pages.Account;
using VisualNavigator.ConfigModels;
using VisualNavigator.Services;

namespace VisualNavigator.Tests;

/// <summary>Account jobs: sign-in, self-registration, password change, sign-out, preferences, top bar.</summary>
[Collection("app")]
public class AccountTests(AppFixture app)
{
    /// <summary>
    /// Every user made by NewUserAsync signs in with this; it must also pass the registration
    /// strength check, since the registration test succeeds with it.
    /// </summary>
    public const string Password = "User#Pass1";

    /// <summary>A user saved as the Users page saves one (ConfigService.SaveUserAsync with a hashed password).</summary>
    public static async Task<ConfigUser> NewUserAsync(AppFixture app, Action<ConfigUser>? edit = null, string? name = null)
    {
        using var scope = app.Factory.Services.CreateScope();
        // "tacc-" plus the first 13 hex digits of a new GUID gives an 18-character name, so users
        // from repeated runs against the shared database don't collide.
        var user = new ConfigUser { Username = name ?? $"tacc-{Guid.NewGuid():N}"[..18], CreatedDate = DateTime.UtcNow, LastPasswordChanged = DateTime.UtcNow };
        // Hashed before edit runs, so an edit changes flags or dates of a user that already signs
        // in with Password.
        user.PasswordHash = scope.ServiceProvider.GetRequiredService<AuthService>().HashPassword(user, Password);
        edit?.Invoke(user);
        await scope.ServiceProvider.GetRequiredService<ConfigService>().SaveUserAsync(user);
        return user;
    }

    /// <summary>Turns self-registration on or off as the Appearance page does (saved, then applied).</summary>
    public static async Task SetSelfRegistrationAsync(AppFixture app, bool on)
    {
        using var scope = app.Factory.Services.CreateScope();
        var config = scope.ServiceProvider.GetRequiredService<ConfigService>();
        var settings = await config.GetAppSettingAsync();
        settings.AllowSelfRegistration = on;
        await config.SaveAppSettingAsync(settings);
        // Saving alone does not change the running app; Apply hands the saved settings to the
        // AppearanceService that the register endpoint reads.
        app.Service<AppearanceService>().Apply(settings);
    }

    public static async Task<string?> RegistrationMethodAsync(AppFixture app, int userKey)
    {
        await using var conn = new SqlConnection(app.ConfigConnection);
        await conn.OpenAsync();
        await using var cmd = new SqlCommand("SELECT RegistrationMethod FROM dbo.Config_SelfRegistrations WHERE UserKey = @k", conn);
        cmd.Parameters.AddWithValue("@k", userKey);
        // Null when the user has no self-registration row.
        return (string?)await cmd.ExecuteScalarAsync();
    }

    ConfigUser? Load(string username)
    {
        using var scope = app.Factory.Services.CreateScope();
        return scope.ServiceProvider.GetRequiredService<ConfigService>().GetUserAsync(username).GetAwaiter().GetResult();
    }

    static Task<(HttpStatusCode Status, string? Location)> LoginAsync(HttpClient client, string username, string password, string returnUrl = "/") =>
        AppFixture.PostFormAsync(client, "/login", "/account/login",
            new() { ["Username"] = username, ["Password"] = password, ["ReturnUrl"] = returnUrl });

    [Fact]
    public async Task SignIn_IgnoresForeignReturnUrl_WrongPasswordIsInvalid_FifthFailureLocks_DisabledIsInvalid()
    {
        var user = await NewUserAsync(app);
        var client = app.NewClient();
        // A return URL starting with "//" points at another host, so sign-in must fall back to
        // "/".
        Assert.Equal("/", (await LoginAsync(client, user.Username, Password, "//evil.example/")).Location);
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/account/preferences")).StatusCode);

        var other = app.NewClient();
        // Attempts one to four report invalid; the fifth wrong password locks the account.
        for (var i = 1; i <= 4; i++)
            Assert.Equal("/login?error=invalid", (await LoginAsync(other, user.Username, "Wrong#Pass1")).Location);
        Assert.Equal("/login?error=locked", (await LoginAsync(other, user.Username, "Wrong#Pass1")).Location);
        // Once locked, even the right password is refused as locked.
        Assert.Equal("/login?error=locked", (await LoginAsync(other, user.Username, Password)).Location);
        Assert.NotNull(Load(user.Username)!.LockoutUntil);

        var disabled = await NewUserAsync(app, u => u.IsEnabled = false);
        // A disabled account gets the same "invalid" answer as a wrong password, not a separate
        // error.
        Assert.Equal("/login?error=invalid", (await LoginAsync(app.NewClient(), disabled.Username, Password)).Location);
    }

    [Fact]
    public async Task ExpiredPassword_ForcesAChange_MismatchIsRefused_ThenNewPasswordSignsIn_TokenCannotBeReused()
    {
        // 400 days back must be past the app's password age limit for this test to hold.
        var user = await NewUserAsync(app, u => u.LastPasswordChanged = DateTime.UtcNow.AddDays(-400));
        var client = app.NewClient();
        var (_, location) = await LoginAsync(client, user.Username, Password);
        Assert.StartsWith("/change-password?token=", location);
        Assert.True(Load(user.Username)!.MustChangePassword);
        // The token comes URL-escaped in the redirect's query, so it is unescaped before being
        // posted back.
        var token = Uri.UnescapeDataString(location!["/change-password?token=".Length..]);
        Dictionary<string, string> Form(string pw, string confirm) => new() { ["Token"] = token, ["NewPassword"] = pw, ["ConfirmPassword"] = confirm };

        Assert.StartsWith("/change-password?error=mismatch",
            (await AppFixture.PostFormAsync(client, location!, "/account/change-password", Form("New#Pass12", "New#Pass13"))).Location);
        // The mismatch above did not use up the token; this matching post still succeeds with it.
        Assert.Equal("/", (await AppFixture.PostFormAsync(client, location!, "/account/change-password", Form("New#Pass12", "New#Pass12"))).Location);
        Assert.False(Load(user.Username)!.MustChangePassword);
        await app.SignInAsync(user.Username, "New#Pass12");

        var again = app.NewClient();
        // A fresh client reposting the used token is sent to /login, so a token works only once.
        Assert.Equal("/login", (await AppFixture.PostFormAsync(again, location!, "/account/change-password", Form("Other#Pass1", "Other#Pass1"))).Location);
        // Form reads the captured token variable at each call, so this makes the next post carry
        // "forged".
        token = "forged";
        Assert.Equal("/login?error=tokenexpired", (await AppFixture.PostFormAsync(again, "/login", "/account/change-password", Form("Other#Pass1", "Other#Pass1"))).Location);
    }

    [Fact]
    public async Task VoluntaryChange_NeedsTheRightCurrentPassword()
    {
        var user = await NewUserAsync(app);
        var client = await app.SignInAsync(user.Username, Password);
        Dictionary<string, string> Form(string current) => new() { ["CurrentPassword"] = current, ["NewPassword"] = "Next#Pass12", ["ConfirmPassword"] = "Next#Pass12" };

        Assert.Equal("/change-password?error=currentinvalid", (await AppFixture.PostFormAsync(client, "/change-password", "/account/change-password", Form("Wrong#Pass1"))).Location);
        Assert.Equal("/", (await AppFixture.PostFormAsync(client, "/change-password", "/account/change-password", Form(Password))).Location);
        await app.SignInAsync(user.Username, "Next#Pass12");
    }

    [Fact]
    public async Task Register_RefusedWhileDisabled_WeakPasswordRefused_ThenSignsInAsNewUser_DuplicateRefused()
    {
        // "tacc-" plus 9 hex digits gives a 14-character local part.
        var email = $"tacc-{Guid.NewGuid():N}"[..14] + "@example.com";
        Dictionary<string, string> Form(string pw) => new()
        {
            ["Email"] = email, ["CompanyName"] = "Acme", ["ContactName"] = "Ann", ["Password"] = pw, ["ConfirmPassword"] = pw
        };
        var client = app.NewClient();
        // The finally below turns it off again for the other tests sharing the "app" fixture.
        await SetSelfRegistrationAsync(app, false);
        Assert.Equal("/register?error=disabled", (await AppFixture.PostFormAsync(client, "/register", "/account/register", Form(Password))).Location);
        await SetSelfRegistrationAsync(app, true);
        try
        {
            Assert.Equal("/register?error=weak", (await AppFixture.PostFormAsync(client, "/register", "/account/register", Form("weakpass"))).Location);
            Assert.Contains("class=\"login-error\"", await client.GetStringAsync("/register?error=weak"));
            Assert.Equal("/", (await AppFixture.PostFormAsync(client, "/register", "/account/register", Form(Password))).Location);
            Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/account/preferences")).StatusCode);
            // A self-registered user's username is the email.
            var user = Load(email)!;
            Assert.False(user.IsAdmin || user.IsPowerUser);
            Assert.Equal("Web", await RegistrationMethodAsync(app, user.UserKey));
            await app.SignInAsync(email, Password);
            // A second registration with the same email is refused as duplicate.
            Assert.Equal("/register?error=duplicate", (await AppFixture.PostFormAsync(app.NewClient(), "/login", "/account/register", Form(Password))).Location);
        }
        finally { await SetSelfRegistrationAsync(app, false); }
    }

    [Fact]
    public async Task SignOut_EndsTheSession()
    {
        var user = await NewUserAsync(app);
        var client = await app.SignInAsync(user.Username, Password);
        Assert.Equal("/login", (await AppFixture.PostFormAsync(client, "/account/preferences", "/account/logout", new())).Location);
        var after = await client.GetAsync("/account/preferences");
        Assert.Equal(HttpStatusCode.Redirect, after.StatusCode);
        // The redirect back to sign-in is an absolute URL, so only its start is compared.
        Assert.StartsWith("https://localhost/login", after.Headers.Location?.OriginalString);
    }

    [Fact]
    public async Task SignedInLayout_StartsTheIdleSignOutWithTheConfiguredTimeout()
    {
        var user = await NewUserAsync(app);
        using var ctx = new PageContext(app, user.Username);
        var timeout = ctx.Get<AppearanceService>().SessionTimeoutMinutes;
        ctx.Render<MainLayout>().WaitForAssertion(() => Assert.Contains(ctx.JSInterop.Invocations,
            i => i.Identifier == "sessionTracker.init" && Equals(i.Arguments[0], timeout * 60)), Admin.Wait);
    }

    [Fact]
    public async Task Preferences_PaletteAndTileLiftAreSavedAndApplied()
    {
        var user = await NewUserAsync(app);
        using var ctx = new PageContext(app, user.Username);
        var page = ctx.Render<Preferences>();
        page.WaitForAssertion(() => Assert.Contains("Slate", page.Markup), Admin.Wait);
        // No save step follows; the assertions below expect the click and the checkbox change to
        // be stored on their own.
        await page.FindAll(".palette-swatch").First(e => e.TextContent.Contains("Slate")).ClickAsync(new());
        await page.FindAll("label").First(l => l.TextContent.Contains("Lift tile")).QuerySelector("input")!.ChangeAsync(new() { Value = false });

        var pref = await ctx.Get<ConfigService>().GetUserPreferenceAsync(user.UserKey);
        // The swatch shows "Slate", but the stored value and the document attribute are lower
        // case.
        Assert.Equal("slate", pref!.ColourPalette);
        Assert.False(pref.TileHoverLift);
        Assert.Contains(ctx.JSInterop.Invocations, i => i.Identifier == "setDocAttribute" && i.Arguments.SequenceEqual(new object?[] { "data-palette", "slate" }));
        // TileHoverLift false is applied as the attribute value "off".
        Assert.Contains(ctx.JSInterop.Invocations, i => i.Identifier == "setDocAttribute" && i.Arguments.SequenceEqual(new object?[] { "data-tile-lift", "off" }));
    }

    [Fact]
    public async Task TopBar_ThemeToggleIsSaved_HelpTipsToggleIsRemembered()
    {
        var user = await NewUserAsync(app);
        using var ctx = new PageContext(app, user.Username);
        // The help-tips button shows once any tooltip text exists; the seeded rows have none.
        await using (var conn = new SqlConnection(app.ConfigConnection))
        {
            await conn.OpenAsync();
            // IF NOT EXISTS keeps one probe row however often this test runs against the shared
            // database.
            await new SqlCommand("IF NOT EXISTS (SELECT 1 FROM dbo.Config_AdminTooltips WHERE TooltipKey = 'TACC_Probe') " +
                "INSERT INTO dbo.Config_AdminTooltips (TooltipKey, PageGroup, Description, TooltipText) VALUES ('TACC_Probe', 'Tests', 'Probe', 'A help tip')", conn).ExecuteNonQueryAsync();
        }
        var layout = ctx.Render<MainLayout>();
        layout.WaitUntil(() => layout.Find("button.tooltip-toggle-btn"));
        await layout.Find("button.theme-toggle-btn").ClickAsync(new());
        // The new user must not start in dark theme, or one toggle would not give "dark".
        Assert.Equal("dark", (await ctx.Get<ConfigService>().GetUserPreferenceAsync(user.UserKey))!.Theme);
        Assert.Contains(ctx.JSInterop.Invocations, i => i.Identifier == "setDocAttribute" && i.Arguments.SequenceEqual(new object?[] { "data-theme", "dark" }));

        await layout.Find("button.tooltip-toggle-btn").ClickAsync(new());
        Assert.Contains("active", layout.Find("button.tooltip-toggle-btn").ClassName);
        Assert.Contains(ctx.JSInterop.Invocations, i => i.Identifier == "adminTooltips.save" && Equals(i.Arguments[0], true));
    }
}
