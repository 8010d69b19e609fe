/*
 * Drives the admin pages as rendered components and checks each change twice: once in the markup
 * and once in what ConfigService or a fresh ConfigDbContext reads back. Some tests also sign in
 * over HTTP to check what a login or page request returns. The static Admin helpers create users,
 * data sources, templates and levels under unique names, so tests that share one running app don't
 * collide. They also find buttons and rows by their exact text, retrying for up to Wait because
 * the pages render asynchronously. Tests that change shared settings put the stored row back
 * afterwards.
 */
using AngleSharp.Dom;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using VisualNavigator.Components.Pages;
using VisualNavigator.Components.Pages.Admin;
using VisualNavigator.ConfigModels;
using VisualNavigator.Data;
using VisualNavigator.Services;

namespace VisualNavigator.Tests;

/// <summary>What the admin tests share: unique names, users, templates and finding buttons and rows by their text.</summary>
static class Admin
{
    /// <summary>
    /// The time limit used by every retrying helper here; a WaitForAssertion or Until that has not
    /// succeeded by then fails the test.
    /// </summary>
    public static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);
    /// <summary>
    /// The Add User test shows the page accepts this password, while "weak" is refused for being
    /// under 8 characters, so users made with it can sign in.
    /// </summary>
    public const string Password = "Tadm#Pass1";

    /// <summary>
    /// Takes the first 22 characters of "tadm_", the label, "_" and a 32-hex-digit GUID. For
    /// example, "u" gives "tadm_u_" plus 15 random hex digits, and "lvl" leaves 13. A longer label
    /// leaves fewer random digits.
    /// </summary>
    public static string Name(string what) => $"tadm_{what}_{Guid.NewGuid():N}"[..22];

    /// <summary>
    /// The password is hashed with the app's own hasher, so a real sign-in with Password succeeds.
    /// The set callback runs after hashing and before the save, so flags such as IsLocked or
    /// LoginAttempts are what gets stored.
    /// </summary>
    public static async Task<ConfigUser> NewUserAsync(PageContext ctx, bool powerUser = false, Action<ConfigUser>? set = null)
    {
        var user = new ConfigUser { Username = Name("u"), IsPowerUser = powerUser, CreatedDate = DateTime.UtcNow, LastPasswordChanged = DateTime.UtcNow };
        user.PasswordHash = ctx.Get<IPasswordHasher<ConfigUser>>().HashPassword(user, Password);
        set?.Invoke(user);
        await ctx.Get<ConfigService>().SaveUserAsync(user);
        return user;
    }

    public static async Task<ConfigDataSource> NewDataSourceAsync(PageContext ctx, AppFixture app)
    {
        var ds = new ConfigDataSource
        {
            Name = Name("ds"), ServerName = $"localhost,{app.SqlPort}", DatabaseName = "tadm_data", Username = "sa",
            PasswordHash = ctx.Get<DataSourceEncryptionService>().Encrypt("x"), CreatedDate = DateTime.Now,
            CreatedByUserKey = (await ctx.Get<ConfigService>().GetUserAsync("admin"))!.UserKey
        };
        await ctx.Get<ConfigService>().SaveDataSourceAsync(ds);
        return ds;
    }

    /// <summary>A template on a new data source, with one level when asked, stored as the designer pages store them.</summary>
    public static async Task<ConfigDashboardTemplate> NewTemplateAsync(PageContext ctx, AppFixture app, bool published = false, bool withLevel = true)
    {
        var cs = ctx.Get<ConfigService>();
        var t = new ConfigDashboardTemplate
        {
            Name = Name("t"), DataSourceKey = (await NewDataSourceAsync(ctx, app)).DataSourceKey, IsPublished = published,
            CreatedDate = DateTime.Now, CreatedByUserKey = (await cs.GetUserAsync("admin"))!.UserKey
        };
        await cs.SaveTemplateAsync(t);
        if (withLevel) await AddLevelAsync(ctx, t.TemplateKey);
        return t;
    }

    public static async Task<ConfigTemplateLevel> AddLevelAsync(PageContext ctx, int templateKey)
    {
        var level = new ConfigTemplateLevel
        {
            TemplateKey = templateKey, TableName = "Projects", DisplayName = Name("lvl"), LevelOrder = 1, PrimaryKeyField = "Id"
        };
        // The test fails unless the save returns null; any other value is treated as a refusal.
        Assert.Null(await ctx.Get<ConfigService>().SaveTemplateLevelAsync(level));
        return level;
    }

    /// <summary>
    /// Each call creates a new context, so its reads are not affected by entities tracked
    /// elsewhere; callers dispose it with await using.
    /// </summary>
    public static ConfigDbContext Db(PageContext ctx) => ctx.Get<IDbContextFactory<ConfigDbContext>>().CreateDbContext();

    /// <summary>Renders the page and waits until it has loaded its data.</summary>
    public static IRenderedComponent<T> Open<T>(PageContext ctx) where T : IComponent
    {
        // Renders with the PageContext's signed-in user, then retries until "Loading..." is gone
        // from the markup or Wait runs out.
        var page = ctx.Render<T>();
        page.WaitForAssertion(() => Assert.DoesNotContain("Loading...", page.Markup), Wait);
        return page;
    }

    public static IElement Button<T>(IRenderedComponent<T> page, string text, IElement? within = null) where T : IComponent
    {
        IElement? found = null;
        // Searches only inside within when given, otherwise the whole page, and matches the
        // trimmed text exactly. Assert.Single keeps retrying while there are zero or several
        // matches. found keeps the element from the attempt that passed.
        page.WaitForAssertion(() => found = Assert.Single(
            (within?.QuerySelectorAll("button") ?? page.FindAll("button")).Where(b => b.TextContent.Trim() == text)), Wait);
        return found!;
    }

    /// <summary>The table row whose cells include the given text.</summary>
    public static IElement Row<T>(IRenderedComponent<T> page, string cellText) where T : IComponent
    {
        IElement? found = null;
        // Only direct children of each tr are compared. If no row or more than one row has the
        // text, Single throws and the wait retries.
        page.WaitForAssertion(() => found = page.FindAll("tr").Single(r => r.Children.Any(c => c.TextContent.Trim() == cellText)), Wait);
        return found!;
    }

    public static async Task Until(Func<Task<bool>> condition)
    {
        // Checks the condition before each 100 ms pause, so a condition that already holds returns
        // at once. The deadline is only checked after a failed check, then a TimeoutException is
        // thrown.
        for (var end = DateTime.UtcNow + Wait; !await condition(); await Task.Delay(100))
            if (DateTime.UtcNow > end) throw new TimeoutException("condition not met");
    }
}

/// <summary>
/// All tests in the "app" collection share one AppFixture instance, and xUnit does not run tests of
/// one collection in parallel.
/// </summary>
[Collection("app")]
public class AdminTests(AppFixture app)
{
    [Fact]
    public void AdminDashboard_ShowsEveryAdminCard_AndACardOpensItsPage()
    {
        using var ctx = new PageContext(app);
        var page = ctx.Render<AdminDashboard>();
        var cards = page.FindAll(".admin-card h3").Select(h => h.TextContent).ToList();
        // Assert.Equal on the list checks both the set of 15 card titles and their order.
        Assert.Equal(new[] { "Analysis Designer", "Appearance", "Audit Log", "Database Snapshots", "Data Sources", "Error Log",
            "Groups", "Licence", "Page Designer", "Single Sign-On", "Templates", "Tile Notes", "Tooltip Text", "Users", "Workbooks" }, cards);
        page.FindAll(".admin-card").Single(c => c.TextContent.Contains("Users")).Click();
        // Clicking the card navigates rather than rendering inline, so the result is read from the
        // NavigationManager's Uri.
        Assert.EndsWith("/admin/users", ctx.Services.GetRequiredService<NavigationManager>().Uri);
    }

    [Fact]
    public async Task AUserWithoutTheAdminRole_GetsAccessDenied_OnAnAdminPage()
    {
        string name;
        // The power user is created in a separate context that is disposed before the test renders
        // as that user.
        using (var setup = new PageContext(app)) name = (await Admin.NewUserAsync(setup, powerUser: true)).Username;
        using var ctx = new PageContext(app, name);
        var page = Admin.Open<Users>(ctx);
        Assert.Contains("Access Denied", page.Markup);
        Assert.Empty(page.FindAll("table"));
        Assert.DoesNotContain("admin-container", page.Markup);
        // Checks the HTTP side as well: a signed-in client asking for an admin page gets a
        // redirect whose Location is /access-denied.
        var denied = await (await app.SignInAsync(name, Admin.Password)).GetAsync("/admin/appearance");
        Assert.Equal("/access-denied", denied.Headers.Location?.AbsolutePath);
    }

    [Fact]
    public async Task Users_AddUser_WeakPasswordIsRefused_ThenTheUserMustChangeItAtFirstSignIn()
    {
        using var ctx = new PageContext(app);
        var page = Admin.Open<Users>(ctx);
        var name = Admin.Name("new");
        Admin.Button(page, "+ Add User").Click();
        page.Find("input[placeholder='e.g. jsmith']").Change(name);
        page.Find("input[placeholder^='Min 8']").Change("weak");
        page.Find("input[placeholder='Repeat password']").Change("weak");
        // ClickAsync awaits the save handler, so the error and the store can be checked straight
        // after.
        await Admin.Button(page, "Save").ClickAsync(new());
        Assert.Contains("Password must be at least 8 characters", page.Find(".login-error").TextContent);
        // The refused save must not have stored the user.
        Assert.Null(await ctx.Get<ConfigService>().GetUserAsync(name));

        page.Find("input[placeholder^='Min 8']").Change(Admin.Password);
        page.Find("input[placeholder='Repeat password']").Change(Admin.Password);
        page.Find("#isPowerUser").Change(true);
        await Admin.Button(page, "Save").ClickAsync(new());
        Admin.Row(page, name);
        var saved = await ctx.Get<ConfigService>().GetUserAsync(name);
        // A user made on the page is enabled, has the power-user box as ticked, is not an admin,
        // and must change their password.
        Assert.True(saved is { IsPowerUser: true, IsAdmin: false, IsEnabled: true, MustChangePassword: true });

        // A correct password for such a user still does not reach ReturnUrl; the login redirects
        // to the change-password page with a token.
        var (_, location) = await AppFixture.PostFormAsync(app.NewClient(), "/login", "/account/login",
            new() { ["Username"] = name, ["Password"] = Admin.Password, ["ReturnUrl"] = "/" });
        Assert.StartsWith("/change-password?token=", location);
    }

    [Fact]
    public async Task Users_RenameToATakenNameIsRefused_ThenTheRenameKeepsThePasswordAndRoles()
    {
        using var ctx = new PageContext(app);
        var user = await Admin.NewUserAsync(ctx, powerUser: true);
        var page = Admin.Open<Users>(ctx);
        Admin.Button(page, "Edit Username", Admin.Row(page, user.Username)).Click();
        // "admin" is always present in the fixture, so renaming to it must clash.
        page.Find("input[placeholder='e.g. jsmith']").Change("admin");
        await Admin.Button(page, "Save").ClickAsync(new());
        Assert.Contains("That username already exists.", page.Markup);
        var newName = Admin.Name("ren");
        page.Find("input[placeholder='e.g. jsmith']").Change(newName);
        await Admin.Button(page, "Save").ClickAsync(new());
        Admin.Row(page, newName);

        var saved = await ctx.Get<ConfigService>().GetUserByKeyAsync(user.UserKey);
        Assert.True(saved is { IsPowerUser: true, IsEnabled: true });
        Assert.Equal(newName, saved!.Username);
        // Signing in under the new name with the old password shows the rename kept the password
        // hash.
        await app.SignInAsync(newName, Admin.Password);
    }

    [Fact]
    public async Task Users_TableCheckboxes_UnlockAndDisableAreSaved_AndADisabledUserCannotSignIn()
    {
        using var ctx = new PageContext(app);
        // A locked user with 50 failed attempts, so the unlock's reset to zero can be seen.
        var user = await Admin.NewUserAsync(ctx, set: u => { u.IsLocked = true; u.LoginAttempts = 50; });
        var cs = ctx.Get<ConfigService>();
        var page = Admin.Open<Users>(ctx);
        // The row's checkboxes are picked by position: index 3 is the lock box and index 2, below,
        // is the enabled box. Unticking the lock box saves at once, with no Save button.
        await Admin.Row(page, user.Username).QuerySelectorAll("input[type=checkbox]")[3].ChangeAsync(new() { Value = false });
        Assert.True(await cs.GetUserByKeyAsync(user.UserKey) is { IsLocked: false, LoginAttempts: 0 });

        await Admin.Row(page, user.Username).QuerySelectorAll("input[type=checkbox]")[2].ChangeAsync(new() { Value = false });
        Assert.False((await cs.GetUserByKeyAsync(user.UserKey))!.IsEnabled);
        var (_, location) = await AppFixture.PostFormAsync(app.NewClient(), "/login", "/account/login",
            new() { ["Username"] = user.Username, ["Password"] = Admin.Password, ["ReturnUrl"] = "/" });
        // A disabled user gets the same invalid-login redirect as a wrong password.
        Assert.Equal("/login?error=invalid", location);
    }

    [Fact]
    public async Task Users_ResetPassword_MismatchIsRefused_ThenTheNewPasswordMustBeChangedAtSignIn()
    {
        using var ctx = new PageContext(app);
        // Failed attempts and an active lockout are stored first so the reset can be seen to clear
        // them.
        var user = await Admin.NewUserAsync(ctx, set: u => { u.LoginAttempts = 5; u.LockoutUntil = DateTime.UtcNow.AddMinutes(15); });
        var page = Admin.Open<Users>(ctx);
        Admin.Button(page, "Reset Password", Admin.Row(page, user.Username)).Click();
        const string fresh = "Reset#Pass2";
        page.Find("input[placeholder^='Min 8']").Change(fresh);
        page.Find("input[placeholder='Repeat password']").Change(fresh + "x");
        await Admin.Button(page, "Set Password").ClickAsync(new());
        // The mismatch is reported in the modal and nothing is saved.
        Assert.Equal("Passwords do not match.", page.Find(".login-error").TextContent);

        page.Find("input[placeholder='Repeat password']").Change(fresh);
        await Admin.Button(page, "Set Password").ClickAsync(new());
        // On success the modal closes.
        Assert.Empty(page.FindAll(".admin-modal"));
        // An admin-set password must be changed at the next sign-in, and the reset also clears
        // failed attempts and the lockout.
        Assert.True(await ctx.Get<ConfigService>().GetUserByKeyAsync(user.UserKey) is { MustChangePassword: true, LoginAttempts: 0, LockoutUntil: null });
        var (_, location) = await AppFixture.PostFormAsync(app.NewClient(), "/login", "/account/login",
            new() { ["Username"] = user.Username, ["Password"] = fresh, ["ReturnUrl"] = "/" });
        Assert.StartsWith("/change-password?token=", location);
    }

    [Fact]
    public async Task Users_Delete_RemovesTheUserAndTheirGroupMembershipAndPreferences_ButNotOneself()
    {
        using var ctx = new PageContext(app);
        var cs = ctx.Get<ConfigService>();
        var user = await Admin.NewUserAsync(ctx);
        var group = new ConfigGroup { GroupName = Admin.Name("g") };
        await cs.SaveGroupAsync(group);
        await cs.SetGroupUsersAsync(group.GroupKey, new() { user.UserKey });
        await cs.SaveUserPreferenceAsync(new ConfigUserPreference { UserKey = user.UserKey, Theme = "dark" });

        var page = Admin.Open<Users>(ctx);
        // The admin row, the account this context is signed in as, has no Delete button.
        Assert.Empty(Admin.Row(page, "admin").QuerySelectorAll("button").Where(b => b.TextContent == "Delete"));
        Admin.Button(page, "Delete", Admin.Row(page, user.Username)).Click();
        // The row's Delete only opens a confirmation modal; the Delete inside .admin-modal
        // performs it.
        await Admin.Button(page, "Delete", page.Find(".admin-modal")).ClickAsync(new());
        page.WaitForAssertion(() => Assert.DoesNotContain(user.Username, page.Markup), Admin.Wait);

        Assert.Null(await cs.GetUserByKeyAsync(user.UserKey));
        Assert.Empty(await cs.GetGroupUserKeysAsync(group.GroupKey));
        await using var db = Admin.Db(ctx);
        Assert.False(await db.UserPreferences.AnyAsync(p => p.UserKey == user.UserKey));
    }

    [Fact]
    public async Task Groups_EmptyNameIsRefused_ThenTheGroupGivesItsUsersItsDashboards_UntilDeleted()
    {
        using var ctx = new PageContext(app);
        var cs = ctx.Get<ConfigService>();
        var template = await Admin.NewTemplateAsync(ctx, app, published: true);
        var user = await Admin.NewUserAsync(ctx);
        // Before any group grants it, the published template is not visible to the new user.
        Assert.DoesNotContain(await cs.GetPublishedTemplatesAsync(user.UserKey), t => t.TemplateKey == template.TemplateKey);

        var page = Admin.Open<Groups>(ctx);
        var name = Admin.Name("grp");
        Admin.Button(page, "+ Add Group").Click();
        await Admin.Button(page, "Save").ClickAsync(new());
        // Saving with an empty name shows the error, and the group is only created after a name is
        // entered.
        Assert.Equal("Please enter a group name.", page.Find(".login-error").TextContent);
        page.Find("input[placeholder='e.g. Project Managers']").Change(name);
        await Admin.Button(page, "Save").ClickAsync(new());
        var group = Assert.Single(await cs.GetAllGroupsAsync(), g => g.GroupName == name);

        // The header is looked up again on each use, since a re-render replaces the elements. The
        // group's header element is two levels above its strong name label.
        IElement GroupHeader() => page.FindAll("strong").Single(s => s.TextContent == name).ParentElement!.ParentElement!;
        await Admin.Button(page, "Dashboards", GroupHeader()).ClickAsync(new());
        await page.FindAll(".admin-modal input[type=checkbox]").Single(c => c.ParentElement!.TextContent.Contains(template.Name)).ChangeAsync(new() { Value = true });
        await Admin.Button(page, "Save").ClickAsync(new());
        await Admin.Button(page, "Users", GroupHeader()).ClickAsync(new());
        await page.FindAll(".admin-modal input[type=checkbox]").Single(c => c.ParentElement!.TextContent.Contains(user.Username)).ChangeAsync(new() { Value = true });
        await Admin.Button(page, "Save").ClickAsync(new());

        Assert.Contains(template.Name, GroupHeader().ParentElement!.TextContent);
        Assert.Equal(new[] { user.UserKey }, await cs.GetGroupUserKeysAsync(group.GroupKey));
        Assert.Contains(await cs.GetPublishedTemplatesAsync(user.UserKey), t => t.TemplateKey == template.TemplateKey);
        // The audit entry is polled with Until rather than read once, so the test does not rely on
        // it being written by the time Save returns.
        await using (var db = Admin.Db(ctx))
            await Admin.Until(() => db.AuditLogs.AnyAsync(a => a.EventType == "GROUP_MEMBER_ADDED" && a.Detail!.Contains(user.Username)));

        Admin.Button(page, "Delete", GroupHeader()).Click();
        await Admin.Button(page, "Delete", page.Find(".admin-modal")).ClickAsync(new());
        Assert.DoesNotContain(await cs.GetAllGroupsAsync(), g => g.GroupKey == group.GroupKey);
        // Deleting the group removes the template from the user's published list again.
        Assert.DoesNotContain(await cs.GetPublishedTemplatesAsync(user.UserKey), t => t.TemplateKey == template.TemplateKey);
    }

    [Fact]
    public async Task Appearance_SavedSettingsApplyAtOnce_AndReadOnlyDesignerModeStopsADesignerSaving()
    {
        using var ctx = new PageContext(app);
        var appearance = ctx.Get<AppearanceService>();
        // The service's current settings and the stored row are captured first so the finally
        // block can restore both for the other tests in the shared fixture.
        var original = appearance.Current;
        ConfigAppSetting stored;
        await using (var db = Admin.Db(ctx)) stored = await db.AppSettings.AsNoTracking().SingleAsync();
        try
        {
            var page = Admin.Open<Appearance>(ctx);
            page.FindAll("select")[0].Change("Inter");
            // The expiry input is the one with max 3650. A value of -5 is stored as 0, as checked
            // below.
            page.Find("input[max='3650']").Change("-5");
            page.Find("input[max='480']").Change("45");
            // The last checkbox on the page is the read-only designer switch, which is stored as
            // ReadOnlyDesignerMode.
            page.FindAll("input[type=checkbox]").Last().Change(true);
            await Admin.Button(page, "Save").ClickAsync(new());
            page.WaitForAssertion(() => Assert.Contains("Appearance settings saved.", page.Markup), Admin.Wait);

            await using (var db = Admin.Db(ctx))
            {
                var row = await db.AppSettings.AsNoTracking().SingleAsync();
                Assert.Equal(("Inter", 0, 45, true), (row.BodyFont, row.PasswordExpiryDays, row.SessionTimeoutMinutes, row.ReadOnlyDesignerMode));
            }
            // The singleton service already holds the new values, so the change applies without a
            // restart.
            Assert.True(appearance is { BodyFont: "Inter", PasswordExpiryDays: 0, ReadOnlyDesignerMode: true });

            using var dctx = new PageContext(app, (await Admin.NewUserAsync(ctx, powerUser: true)).Username);
            var groups = Admin.Open<Groups>(dctx);
            // A power user in read-only mode sees a view-only notice, and their save is refused
            // with an error while the group is not stored.
            groups.WaitForAssertion(() => Assert.Contains("View only — read-only Designer mode is enabled", groups.Markup), Admin.Wait);
            var name = Admin.Name("ro");
            Admin.Button(groups, "+ Add Group").Click();
            groups.Find("input[placeholder='e.g. Project Managers']").Change(name);
            await Admin.Button(groups, "Save").ClickAsync(new());
            Assert.Equal("Read-only mode is enabled — changes cannot be saved.", groups.Find(".login-error").TextContent);
            Assert.DoesNotContain(await ctx.Get<ConfigService>().GetAllGroupsAsync(), g => g.GroupName == name);
        }
        finally
        {
            await ctx.Get<ConfigService>().SaveAppSettingAsync(stored);
            // Restoring the database row alone would not reset the in-memory settings, so the
            // original values are applied to the service too.
            appearance.Apply(original);
        }
    }

    [Fact]
    public async Task TooltipText_EditedTextIsSaved_AndShownOnTheButtonItDescribes()
    {
        using var ctx = new PageContext(app);
        var text = Admin.Name("tip");
        var page = Admin.Open<AdminTooltipText>(ctx);
        // The select filters the tooltip rows by page; each row is keyed by a tooltip key such as
        // Users_AddUser.
        page.Find("select").Change("Users");
        Admin.Row(page, "Users_AddUser").QuerySelector("textarea")!.Change(text);
        Admin.Button(page, "Save", Admin.Row(page, "Users_AddUser")).Click();
        // The row shows a check mark once its own Save finishes; that Save is per row.
        page.WaitForAssertion(() => Assert.Contains("✓", Admin.Row(page, "Users_AddUser").TextContent), Admin.Wait);

        await using (var db = Admin.Db(ctx))
            Assert.Equal(text, (await db.AdminTooltips.AsNoTracking().SingleAsync(t => t.TooltipKey == "Users_AddUser")).TooltipText);
        var users = Admin.Open<Users>(ctx);
        // The Users page reads the saved text into the button's data-tooltip attribute.
        Assert.Equal(text, Admin.Button(users, "+ Add User").GetAttribute("data-tooltip"));
    }
}

/// <summary>The appearance page on a first start, whose settings were loaded before the licence state was stamped.</summary>
[Collection("fresh")]
public class FirstStartAppearanceTests(FreshInstallFixture app)
{
    /// <summary>
    /// Runs against a fixture of its own, so its first-start state is not affected by the other
    /// tests.
    /// </summary>
    [Fact]
    public async Task Appearance_SaveKeepsTheStoredInstallIdInstallTimeAndGraceState()
    {
        using var ctx = new PageContext(app);
        ConfigAppSetting before, after;
        await using (var db = Admin.Db(ctx)) before = await db.AppSettings.AsNoTracking().SingleAsync();
        // The install stamp must already be stored before the page opens, so the save has
        // something it could overwrite.
        Assert.NotEqual("", before.InstallId);
        var page = Admin.Open<Appearance>(ctx);
        await Admin.Button(page, "Save").ClickAsync(new());
        page.WaitForAssertion(() => Assert.Contains("Appearance settings saved.", page.Markup), Admin.Wait);
        await using (var db = Admin.Db(ctx)) after = await db.AppSettings.AsNoTracking().SingleAsync();
        // The four fields are compared as one tuple: saving the page's loaded settings must leave
        // each of them as stored.
        Assert.Equal((before.InstallId, before.InstalledAtUtc, before.LicenceGraceState, before.SetupCompleted),
            (after.InstallId, after.InstalledAtUtc, after.LicenceGraceState, after.SetupCompleted));
    }
}
