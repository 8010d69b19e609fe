using ClosedXML.Excel;
using Microsoft.EntityFrameworkCore;
using VisualNavigator.Components.Pages.Admin;
using VisualNavigator.ConfigModels;
using VisualNavigator.Services;

namespace VisualNavigator.Tests;

/// <summary>
/// Tests in the "app" collection share one fixture and its database, so every name they create
/// comes from Admin.Name and every count is narrowed by that name.
/// </summary>
[Collection("app")]
public class AdminDataTests(AppFixture app)
{
    /// <summary>The workbook the page handed to the browser's download function, with its file name.</summary>
    static (string Name, IXLWorksheet Sheet) Downloaded(PageContext ctx)
    {
        // The download call passes the base64 workbook, then the MIME type, then the file name.
        // The last matching call is taken so that an earlier download in the same context cannot
        // be picked up.
        var args = ctx.JSInterop.Invocations.Last(i => i.Identifier == "triggerFileDownload").Arguments;
        Assert.Equal("application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", args[1]);
        var book = new XLWorkbook(new MemoryStream(Convert.FromBase64String((string)args[0]!)));
        return ((string)args[2]!, book.Worksheet(1));
    }

    [Fact]
    public async Task DataSources_MissingNameIsRefused_ConnectionTestsOk_AndTheSavedPasswordIsEncrypted()
    {
        using var ctx = new PageContext(app);
        var page = Admin.Open<DataSources>(ctx);
        var name = Admin.Name("src");
        Admin.Button(page, "+ Add Data Source").Click();
        page.Find("input[placeholder^='e.g. localhost']").Change($"localhost,{app.SqlPort}");
        page.Find("input[placeholder='e.g. CYROVIK']").Change("tadm_source");
        page.Find("input[placeholder='SQL username']").Change("sa");
        page.Find("input[type=password]").Change("x");
        await Admin.Button(page, "Save").ClickAsync(new());
        // Every other field is filled before the first Save, so the missing name is the only thing
        // that can cause the refusal shown.
        Assert.Equal("Please enter a name for this data source.", page.Find(".admin-modal .login-error").TextContent);

        page.Find("input[placeholder='e.g. Production CYROVIK']").Change(name);
        await Admin.Button(page, "Test Connection").ClickAsync(new());
        // The connection test finishes after the click returns, so the success text is waited for
        // rather than read at once.
        page.WaitForAssertion(() => Assert.Equal("✓ Connection successful!", page.Find(".admin-modal .form-success").TextContent), Admin.Wait);
        await Admin.Button(page, "Save").ClickAsync(new());

        var saved = Assert.Single(await ctx.Get<ConfigService>().GetDataSourcesAsync(), d => d.Name == name);
        Assert.True(saved is { ProviderType: "SqlServer", UseWindowsAuth: false, Username: "sa", DatabaseName: "tadm_source" });
        // The stored value must differ from the typed password and still decrypt back to it.
        Assert.NotEqual("x", saved.PasswordHash);
        Assert.Equal("x", ctx.Get<DataSourceEncryptionService>().Decrypt(saved.PasswordHash!));

        await Admin.Button(page, "Validate", Admin.Row(page, name)).ClickAsync(new());
        page.WaitForAssertion(() => Assert.Contains("✓ Connected", Admin.Row(page, name).TextContent), Admin.Wait);

        // Editing with the password left blank keeps the stored one.
        Admin.Button(page, "Edit", Admin.Row(page, name)).Click();
        // The password box is left untouched, so the save goes through with a blank password.
        page.Find("input[placeholder='e.g. CYROVIK']").Change("tadm_source2");
        await Admin.Button(page, "Save").ClickAsync(new());
        var edited = (await ctx.Get<ConfigService>().GetDataSourceAsync(saved.DataSourceKey))!;
        // Comparing both fields as one tuple shows the new database name and the unchanged
        // password together when it fails.
        Assert.Equal(("tadm_source2", saved.PasswordHash), (edited.DatabaseName, edited.PasswordHash));
    }

    [Fact]
    public async Task DataSources_DeleteIsRefusedWhileATemplateUsesTheSource()
    {
        using var ctx = new PageContext(app);
        // A template without levels is enough, because only the template's use of the data source
        // blocks the delete.
        var template = await Admin.NewTemplateAsync(ctx, app, withLevel: false);
        var ds = (await ctx.Get<ConfigService>().GetDataSourceAsync(template.DataSourceKey))!;
        var page = Admin.Open<DataSources>(ctx);
        Admin.Button(page, "Delete", Admin.Row(page, ds.Name)).Click();
        // The row also has a Delete button, so the confirming one is looked up inside the modal,
        // where it is the only match.
        await Admin.Button(page, "Delete", page.Find(".admin-modal")).ClickAsync(new());
        Assert.Equal($"Cannot delete — the following templates use this data source: {template.Name}", page.Find(".login-error").TextContent);
        Assert.NotNull(await ctx.Get<ConfigService>().GetDataSourceAsync(ds.DataSourceKey));
    }

    [Fact]
    public async Task Templates_MissingDataSourceIsRefused_ThenCreated_AndPublishNeedsALevel()
    {
        using var ctx = new PageContext(app);
        var cs = ctx.Get<ConfigService>();
        var ds = await Admin.NewDataSourceAsync(ctx, app);
        var page = Admin.Open<Templates>(ctx);
        var name = Admin.Name("tpl");
        Admin.Button(page, "+ Add Template").Click();
        page.Find("input[placeholder='e.g. Project Dashboard']").Change(name);
        await Admin.Button(page, "Save").ClickAsync(new());
        Assert.Equal("Please select a data source.", page.Find(".admin-modal .login-error").TextContent);
        // The select's option values are the data source keys as text.
        page.Find(".admin-modal select").Change(ds.DataSourceKey.ToString());
        await Admin.Button(page, "Save").ClickAsync(new());
        Assert.Contains(ds.Name, Admin.Row(page, name).TextContent);
        var saved = Assert.Single(await cs.GetAllTemplatesAsync(), t => t.Name == name);
        Assert.True(saved is { IsPublished: false, IsPublic: false });
        Assert.Equal((await cs.GetUserAsync("admin"))!.UserKey, saved.CreatedByUserKey);

        await Admin.Button(page, "Publish", Admin.Row(page, name)).ClickAsync(new());
        Assert.Equal("Cannot publish a template with no levels configured.", page.Find(".login-error").TextContent);
        Assert.False((await cs.GetAllTemplatesAsync()).Single(t => t.Name == name).IsPublished);

        await Admin.AddLevelAsync(ctx, saved.TemplateKey);
        await Admin.Button(page, "Publish", Admin.Row(page, name)).ClickAsync(new());
        // This call is the assertion: it waits for the row to show Unpublish, and fails after
        // Admin.Wait if the publish did not re-render the row.
        Admin.Button(page, "Unpublish", Admin.Row(page, name));
        Assert.True((await cs.GetAllTemplatesAsync()).Single(t => t.Name == name).IsPublished);

        // Only one template can be default across the shared database. The current one is
        // remembered and put back in finally, and 0 is passed when none was default before.
        var previousDefault = (await cs.GetAllTemplatesAsync()).SingleOrDefault(t => t.IsDefault);
        try
        {
            await Admin.Button(page, "Set Default", Admin.Row(page, name)).ClickAsync(new());
            Assert.Equal(saved.TemplateKey, Assert.Single(await cs.GetAllTemplatesAsync(), t => t.IsDefault).TemplateKey);
            Assert.Equal(saved.TemplateKey, (await cs.GetDefaultTemplateAsync())!.TemplateKey);
            // The default template's row no longer offers Set Default.
            Assert.Empty(Admin.Row(page, name).QuerySelectorAll("button").Where(b => b.TextContent == "Set Default"));
        }
        finally { await cs.SetDefaultTemplateAsync(previousDefault?.TemplateKey ?? 0); }
    }

    [Fact]
    public async Task Templates_CopyRefusesATakenName_CopiesTheLevels_AndDeleteRemovesTheTemplateWithItsLevels()
    {
        using var ctx = new PageContext(app);
        var cs = ctx.Get<ConfigService>();
        var source = await Admin.NewTemplateAsync(ctx, app);
        var page = Admin.Open<Templates>(ctx);
        Admin.Button(page, "Copy", Admin.Row(page, source.Name)).Click();
        page.Find(".admin-modal input[type=text]").Change(source.Name);
        await Admin.Button(page, "Copy Template").ClickAsync(new());
        Assert.Equal($"A template named \"{source.Name}\" already exists.", page.Find(".admin-modal .login-error").TextContent);

        var copyName = Admin.Name("copy");
        page.Find(".admin-modal input[type=text]").Change(copyName);
        await Admin.Button(page, "Copy Template").ClickAsync(new());
        // The copy's row is waited for before its levels are read from the store.
        Admin.Row(page, copyName);
        var copy = (await cs.GetAllTemplatesAsync()).Single(t => t.Name == copyName);
        Assert.Equal((await cs.GetTemplateLevelsAsync(source.TemplateKey)).Select(l => (l.DisplayName, l.TableName)),
            (await cs.GetTemplateLevelsAsync(copy.TemplateKey)).Select(l => (l.DisplayName, l.TableName)));

        Admin.Button(page, "Delete", Admin.Row(page, source.Name)).Click();
        await Admin.Button(page, "Delete", page.Find(".admin-modal")).ClickAsync(new());
        page.WaitForAssertion(() => Assert.DoesNotContain(source.Name, page.Markup), Admin.Wait);
        Assert.DoesNotContain(await cs.GetAllTemplatesAsync(), t => t.TemplateKey == source.TemplateKey);
        Assert.Empty(await cs.GetTemplateLevelsAsync(source.TemplateKey));
        // The copy keeps its own level after the source and its levels are gone, so levels are
        // copied rather than shared.
        Assert.Single(await cs.GetTemplateLevelsAsync(copy.TemplateKey));
    }

    [Fact]
    public async Task TileNotes_ListsNotesWithTheirTemplateAndLevel_AndDeletesOneOrTheSelected()
    {
        using var ctx = new PageContext(app);
        var cs = ctx.Get<ConfigService>();
        var template = await Admin.NewTemplateAsync(ctx, app);
        var level = (await cs.GetTemplateLevelsAsync(template.TemplateKey)).Single();
        var admin = (await cs.GetUserAsync("admin"))!;
        var texts = new[] { Admin.Name("n1"), Admin.Name("n2"), Admin.Name("n3") };
        // The record keys follow each note's position: R0, R1, R2.
        foreach (var (text, i) in texts.Select((t, i) => (t, i)))
            await cs.SaveTileNoteAsync(new ConfigTileNote
            {
                TemplateKey = template.TemplateKey, LevelKey = level.LevelKey, RecordKey = $"R{i}", NoteText = text,
                UserKey = admin.UserKey, Username = admin.Username
            });

        var page = Admin.Open<TileNotes>(ctx);
        var row = Admin.Row(page, texts[0]);
        // The first cell is left out. The next five are user, template, level, record key and note
        // text, in that order.
        Assert.Equal(new[] { "admin", template.Name, level.DisplayName, "R0", texts[0] }, row.Children.Skip(1).Take(5).Select(c => c.TextContent));
        Admin.Button(page, "Delete", row).Click();
        await Admin.Button(page, "Delete", page.Find(".admin-modal")).ClickAsync(new());
        page.WaitForAssertion(() => Assert.DoesNotContain(texts[0], page.Markup), Admin.Wait);

        await Admin.Row(page, texts[1]).QuerySelector("input[type=checkbox]")!.ChangeAsync(new() { Value = true });
        await Admin.Row(page, texts[2]).QuerySelector("input[type=checkbox]")!.ChangeAsync(new() { Value = true });
        // The button text carries the count of ticked rows, so it only matches once both
        // checkboxes have registered.
        Admin.Button(page, "Delete Selected (2)").Click();
        await Admin.Button(page, "Delete 2", page.Find(".admin-modal")).ClickAsync(new());
        Assert.DoesNotContain(await cs.GetAllNotesAsync(), n => texts.Contains(n.NoteText));
        Assert.DoesNotContain(texts[2], page.Markup);
    }

    [Fact]
    public async Task ErrorLog_FilterBySource_ExportsTheFilteredRows_AndClearAllEmptiesTheLog()
    {
        using var ctx = new PageContext(app);
        var source = Admin.Name("src");
        // Logging returns before the row is stored, which is why the count below is polled.
        app.Service<ErrorLogService>().Log(source, "tadm export me", "TplX", "LvlY", "admin");
        app.Service<ErrorLogService>().Log(Admin.Name("other"), "tadm other error");
        // The count uses at least 2 rather than exactly 2, because other tests write to the same
        // shared log with the same prefix.
        await using (var db = Admin.Db(ctx)) await Admin.Until(async () => await db.ErrorLogs.CountAsync(e => e.ErrorMessage.StartsWith("tadm")) >= 2);

        var page = Admin.Open<ErrorLog>(ctx);
        page.Find("input[placeholder='e.g. Dashboard']").Change(source);
        await Admin.Button(page, "Apply").ClickAsync(new());
        // The source name is unique, so the filter must leave exactly this one entry.
        page.WaitForAssertion(() => Assert.Contains("1 entries", page.Markup), Admin.Wait);
        Assert.DoesNotContain("tadm other error", page.Markup);

        await page.Find("button.lv-export-btn").ClickAsync(new());
        var (file, sheet) = Downloaded(ctx);
        // The name is the prefix, eight digits, an underscore, six digits and .xlsx.
        Assert.Matches(@"^ErrorLog_\d{8}_\d{6}\.xlsx$", file);
        // Columns 2 to 6 are compared. Column 1 is not checked.
        Assert.Equal(new[] { "Source", "Template", "Level", "User", "Error Message" }, sheet.Row(1).Cells(2, 6).Select(c => c.GetString()));
        Assert.Equal(new[] { source, "TplX", "LvlY", "admin", "tadm export me" }, sheet.Row(2).Cells(2, 6).Select(c => c.GetString()));
        // An empty third row shows the export holds only the filtered entry, not the whole log.
        Assert.True(sheet.Row(3).IsEmpty());

        Admin.Button(page, "Clear All Errors").Click();
        // The confirming button is "Clear All", a different text from the "Clear All Errors"
        // button that opens the dialog.
        await Admin.Button(page, "Clear All").ClickAsync(new());
        page.WaitForAssertion(() => Assert.Contains("No error log entries found.", page.Markup), Admin.Wait);
        // Clearing removes every entry, including ones from other tests, so the whole table must
        // be empty.
        await using (var db = Admin.Db(ctx)) Assert.Equal(0, await db.ErrorLogs.CountAsync());
    }

    [Fact]
    public async Task AuditLog_FiltersByUserAndEventType_AndExportsTheFilteredRows()
    {
        using var ctx = new PageContext(app);
        var who = Admin.Name("aud");
        var audit = app.Service<AuditService>();
        audit.Log("USER_CREATED", who, "User: x1");
        audit.Log("PASSWORD_RESET", who, "Target: x1", "10.1.2.3");
        // The user name is unique, so exactly two rows are expected once both writes have landed.
        await using (var db = Admin.Db(ctx)) await Admin.Until(async () => await db.AuditLogs.CountAsync(a => a.Username == who) == 2);

        var page = Admin.Open<AuditLog>(ctx);
        page.Find("input[placeholder='Filter by user...']").Change(who);
        await Admin.Button(page, "Apply").ClickAsync(new());
        page.WaitForAssertion(() => Assert.Contains("2 entries", page.Markup), Admin.Wait);
        Assert.Contains("Target: x1", page.Markup);
        // The first select on the page is the event type filter.
        page.Find("select").Change("PASSWORD_RESET");
        await Admin.Button(page, "Apply").ClickAsync(new());
        page.WaitForAssertion(() => Assert.Contains("1 entries", page.Markup), Admin.Wait);
        Assert.DoesNotContain("User: x1", page.Markup);

        await page.Find("button.lv-export-btn").ClickAsync(new());
        var (file, sheet) = Downloaded(ctx);
        Assert.Matches(@"^AuditLog_\d{8}_\d{6}\.xlsx$", file);
        // Columns 2 to 5 hold event type, user, detail and IP address.
        Assert.Equal(new[] { "PASSWORD_RESET", who, "Target: x1", "10.1.2.3" }, sheet.Row(2).Cells(2, 5).Select(c => c.GetString()));
        Assert.True(sheet.Row(3).IsEmpty());
    }
}
