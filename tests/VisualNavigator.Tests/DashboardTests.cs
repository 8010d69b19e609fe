/*
 * Drives the Home and DetailView components through a component-rendering test context against a
 * seeded template of regions over stores, and asserts what tiles, breadcrumbs, filters, the list
 * view, the Excel export and notes show. Most tests get a context from OnSeedAsync, or build one
 * for a named user. They render Home through RenderHome, which blocks until the expected tile
 * count appears, then click or change elements and wait again with WaitUntil, because loading and
 * re-rendering finish asynchronously. All tests share the seeded data and the config database
 * through the app fixture. Added templates and notes therefore get distinct names or GUIDs, and
 * saved filter preferences are cleared in a finally block.
 */
using AngleSharp.Dom;
using ClosedXML.Excel;
using Microsoft.AspNetCore.Components;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.DependencyInjection;
using VisualNavigator.Components.Pages;
using VisualNavigator.ConfigModels;
using VisualNavigator.Services;

namespace VisualNavigator.Tests;

/// <summary>Dashboard tiles, drill-down, filters, list view with Excel export, record detail with notes.</summary>
[Collection("app")]
public class DashboardTests(AppFixture app)
{
    /// <summary>A page context showing the seeded template, as if picked in the template picker.</summary>
    async Task<(PageContext, Seed)> OnSeedAsync()
    {
        // The returned Seed carries the template, level and data-source keys that later renders
        // and assertions use.
        var seed = await TestData.EnsureAsync(app);
        var ctx = new PageContext(app);
        // The template is put on the state service before any render, so Home starts on it; the !
        // assumes the seeded key resolves to a template.
        ctx.Get<TemplateStateService>().SetTemplate((await ctx.Get<ConfigService>().GetTemplateAsync(seed.TemplateKey))!);
        return (ctx, seed);
    }

    /// <summary>
    /// Each call queries the current markup, so callers see the latest render rather than elements
    /// from before a click.
    /// </summary>
    static IReadOnlyList<IElement> Tiles(IRenderedComponent<Home> page) => page.FindAll(".tile-container .tile");

    /// <summary>
    /// RenderHome blocks until the data has loaded and the tile count equals tiles, and fails on
    /// timeout. The count therefore also checks which level and filters are in effect.
    /// </summary>
    static IRenderedComponent<Home> RenderHome(PageContext ctx, int tiles)
    {
        var page = ctx.Render<Home>();
        page.WaitUntil(() => Assert.Equal(tiles, Tiles(page).Count));
        return page;
    }

    /// <summary>Clicks the tile showing <paramref name="text"/> and waits for a tile showing <paramref name="shown"/>.</summary>
    static async Task Click(IRenderedComponent<Home> page, string text, string shown)
    {
        // First throws if no tile contains text. Clicking drills into that tile's children, and
        // waiting for shown makes sure the next level has rendered before the caller asserts.
        await Tiles(page).First(t => t.TextContent.Contains(text)).ClickAsync(new());
        page.WaitUntil(() => Assert.Contains(shown, Texts(page)));
    }

    /// <summary>
    /// Joining with | gives a single string for the Contains checks, which match substrings of any
    /// tile's text.
    /// </summary>
    static string Texts(IRenderedComponent<Home> page) => string.Join("|", Tiles(page).Select(t => t.TextContent));

    [Fact]
    public async Task HomeShowsRegionTilesDrillsDownToStoresAndOpensAStoreDetail()
    {
        var (ctx, seed) = await OnSeedAsync();
        using var _ = ctx;
        var page = RenderHome(ctx, 2);
        Assert.Contains("North", Texts(page));
        Assert.Contains("South", Texts(page));
        // Drilling into North must show only its stores: Alpha and Bravo appear and Charlie does
        // not, so children are limited to the clicked parent.
        await Click(page, "North", "Alpha");
        Assert.Contains("Alpha", Texts(page));
        Assert.Contains("Bravo", Texts(page));
        Assert.DoesNotContain("Charlie", Texts(page));
        Assert.Contains("North", page.Find(".breadcrumb-bar").TextContent);
        // A store is the last level and has a detail layout: its tile opens the record.
        await Tiles(page).First(t => t.TextContent.Contains("Bravo")).ClickAsync(new());
        // The detail route is /detail/{template}/{level}/{record}; Bravo's record key is 2.
        page.WaitUntil(() => Assert.EndsWith($"/detail/{seed.TemplateKey}/{seed.StoreLevelKey}/2",
            ctx.Services.GetRequiredService<NavigationManager>().Uri));
    }

    [Fact]
    public async Task RegionTileCarriesTheAlertOfItsLowSalesStoreAndClosedStoreIsMarked()
    {
        var (ctx, _) = await OnSeedAsync();
        using var __ = ctx;
        var page = RenderHome(ctx, 2);
        // Rolled up: North holds Bravo (sales 250.50 < 1000) so its tile has an alert dot; South does not.
        page.WaitUntil(() => Assert.NotNull(Tiles(page).First(t => t.TextContent.Contains("North")).QuerySelector(".tile-dot-alert")));
        Assert.Null(Tiles(page).First(t => t.TextContent.Contains("South")).QuerySelector(".tile-dot-alert"));
        await Click(page, "North", "Alpha");
        // The closed store gets the indicator stripe; filtering on the indicator leaves only it.
        page.WaitUntil(() => Assert.NotNull(Tiles(page).First(t => t.TextContent.Contains("Bravo")).QuerySelector(".tile-indicator-segment")));
        Assert.Null(Tiles(page).First(t => t.TextContent.Contains("Alpha")).QuerySelector(".tile-indicator-segment"));
        // Opening the Indicators panel exposes the indicator filter button. Pressing it keeps only
        // tiles with an indicator, here the closed store Bravo.
        await page.FindAll(".toolbar-btn").First(b => b.TextContent.Contains("Indicators")).ClickAsync(new());
        await page.Find(".ind-filter-btn").ClickAsync(new());
        page.WaitUntil(() => Assert.Single(Tiles(page)));
        Assert.Contains("Bravo", Texts(page));
    }

    [Fact]
    public async Task DropdownFilterNarrowsTilesAndSavedFilterValuesComeBackUntilCleared()
    {
        var (ctx, seed) = await OnSeedAsync();
        var cfg = ctx.Get<ConfigService>();
        // The admin user is fetched before the try, so the finally block can clear that user's
        // saved filters even when an assertion fails. Later tests then do not start filtered.
        var admin = (await cfg.GetUserAsync("admin"))!;
        try
        {
            using (ctx)
            {
                var page = RenderHome(ctx, 2);
                await page.FindAll(".toolbar-btn").First(b => b.TextContent.Contains("Filters")).ClickAsync(new());
                var select = page.Find(".filter-item select");
                // The empty first value means no filter, followed by the two region names.
                Assert.Equal(["", "North", "South"], select.QuerySelectorAll("option").Select(o => o.GetAttribute("value")));
                await select.ChangeAsync(new() { Value = "South" });
                page.WaitUntil(() => Assert.Single(Tiles(page)));
                Assert.Contains("South", Texts(page));
                // Save Filter Values stores the current selection for this user and template.
                await page.Find(".filter-actions-btn").ClickAsync(new());
                await page.FindAll(".filter-actions-item").First(i => i.TextContent.Contains("Save Filter Values")).ClickAsync(new());
            }
            // A new visit starts with the saved filter applied.
            var (ctx2, _) = await OnSeedAsync();
            using (ctx2)
            {
                // Expecting a single tile on the first render shows that the saved South filter
                // was applied on load.
                var page = RenderHome(ctx2, 1);
                Assert.Contains("South", Texts(page));
                await page.Find(".filter-actions-btn").ClickAsync(new());
                await page.FindAll(".filter-actions-item").First(i => i.TextContent.Contains("Clear Saved Values")).ClickAsync(new());
            }
            // After Clear Saved Values, a third visit shows both regions again; RenderHome's wait
            // for 2 tiles is the assertion.
            var (ctx3, _) = await OnSeedAsync();
            using (ctx3) RenderHome(ctx3, 2);
        }
        finally { await cfg.ClearUserFilterPreferencesAsync(admin.UserKey, seed.TemplateKey); }
    }

    [Fact]
    public async Task BooleanFilterOnStoresKeepsOnlyOpenThenOnlyClosedStores()
    {
        var (ctx, _) = await OnSeedAsync();
        using var __ = ctx;
        var page = RenderHome(ctx, 2);
        await Click(page, "North", "Alpha");
        await page.FindAll(".toolbar-btn").First(b => b.TextContent.Contains("Filters")).ClickAsync(new());
        // The first toggle click keeps only open stores (Alpha). The second click switches to
        // closed stores only (Bravo), which shows the toggle moves to a second state rather than
        // back to no filter.
        await page.Find(".bool-toggle").ClickAsync(new());
        page.WaitUntil(() => Assert.Single(Tiles(page)));
        Assert.Contains("Alpha", Texts(page));
        await page.Find(".bool-toggle").ClickAsync(new());
        page.WaitUntil(() => Assert.Contains("Bravo", Texts(page)));
        Assert.Single(Tiles(page));
    }

    [Fact]
    public async Task RangeFiltersOnStoresKeepStoresWithinTheBounds()
    {
        var (ctx, _) = await OnSeedAsync();
        using var __ = ctx;
        var page = RenderHome(ctx, 2);
        await Click(page, "North", "Alpha");
        await page.FindAll(".toolbar-btn").First(b => b.TextContent.Contains("Filters")).ClickAsync(new());
        // Sales from 1000: Alpha (1500.00) stays, Bravo (250.50) goes.
        await page.Find("input[placeholder=Min]").ChangeAsync(new() { Value = "1000" });
        page.WaitUntil(() => Assert.Contains("Alpha", Assert.Single(Tiles(page)).TextContent));
        // An empty value removes the Min bound, so the date checks start again from both stores.
        await page.Find("input[placeholder=Min]").ChangeAsync(new() { Value = "" });
        // Opened up to 2020-12-31: Alpha (2020-01-15) only; from 2021-01-01: Bravo (2021-06-01) only.
        var dates = page.FindAll("input[type=date]");
        // dates[1] acts as the upper bound and dates[0] as the lower, going by which store each
        // one keeps: up to 2020-12-31 keeps Alpha, from 2021-01-01 keeps Bravo.
        await dates[1].ChangeAsync(new() { Value = "2020-12-31" });
        page.WaitUntil(() => Assert.Contains("Alpha", Assert.Single(Tiles(page)).TextContent));
        // The inputs are found again because the re-render after the previous change may have
        // replaced the elements held in dates.
        await page.FindAll("input[type=date]")[1].ChangeAsync(new() { Value = "" });
        await page.FindAll("input[type=date]")[0].ChangeAsync(new() { Value = "2021-01-01" });
        page.WaitUntil(() => Assert.Contains("Bravo", Assert.Single(Tiles(page)).TextContent));
    }

    [Fact]
    public async Task TemplatePickerOffersOnlySharedTemplatesAndRemembersTheChoice()
    {
        var seed = await TestData.EnsureAsync(app);
        await TestData.UserAsync(app, "t-dash-picker");
        // A fresh scope from the application's service provider writes config outside any page
        // context.
        var cfg = app.Factory.Services.CreateScope().ServiceProvider.GetRequiredService<ConfigService>();
        // second is published and public, with a single Store level titled by Name, so choosing it
        // shows all three stores at its first level.
        var second = new VisualNavigator.ConfigModels.ConfigDashboardTemplate { Name = "t-dash second", DataSourceKey = seed.DataSourceKey, IsPublished = true, IsPublic = true, CreatedDate = DateTime.Now };
        await cfg.SaveTemplateAsync(second);
        // second.TemplateKey is read after SaveTemplateAsync, so the save fills in the key.
        await cfg.SaveTemplateLevelAsync(new() { TemplateKey = second.TemplateKey, TableName = "Store", DisplayName = "Shop", LevelOrder = 1, PrimaryKeyField = "StoreId" });
        var shop = (await cfg.GetTemplateLevelsAsync(second.TemplateKey)).Single();
        await cfg.SaveLevelFieldAsync(new() { LevelKey = shop.LevelKey, FieldName = "Name", DisplayName = "Name", ShowOnTile = true, IsTitleField1 = true });
        // This template is published but not public, so it must not be offered in the picker.
        await cfg.SaveTemplateAsync(new() { Name = "t-dash unshared", DataSourceKey = seed.DataSourceKey, IsPublished = true, CreatedDate = DateTime.Now });

        // The context acts as the user created above, not as the default user.
        using (var ctx = new PageContext(app, "t-dash-picker"))
        {
            ctx.Get<TemplateStateService>().SetTemplate((await cfg.GetTemplateAsync(seed.TemplateKey))!);
            var page = RenderHome(ctx, 2);
            var names = page.FindAll("select.toolbar-select option").Select(o => o.TextContent).ToList();
            Assert.Contains(Seed.TemplateName, names);
            Assert.Contains("t-dash second", names);
            Assert.DoesNotContain("t-dash unshared", names);
            // The option value is the template key. Three tiles means the Store-only template now
            // lists every store, Charlie included.
            await page.Find("select.toolbar-select").ChangeAsync(new() { Value = second.TemplateKey.ToString() });
            page.WaitUntil(() => Assert.Equal(3, Tiles(page).Count));
            Assert.Contains("Charlie", Texts(page));
        }
        // The next visit opens the template last picked.
        using var again = new PageContext(app, "t-dash-picker");
        RenderHome(again, 3);
        // The state service now holds the second template even though this test never set it, so
        // the choice was restored from the user's remembered pick.
        Assert.Equal(second.TemplateKey, again.Get<TemplateStateService>().CurrentTemplate!.TemplateKey);
    }

    [Fact]
    public async Task ListViewShowsStoresAndExportsThemToExcel()
    {
        var (ctx, _) = await OnSeedAsync();
        using var __ = ctx;
        var page = RenderHome(ctx, 2);
        await Click(page, "North", "Alpha");
        // The list/tile switch is part of the controls the page publishes through TopBarService.
        // They are rendered on their own to reach the button.
        var topBar = ctx.Render(ctx.Get<TopBarService>().Controls!);
        await topBar.Find("button[title='Switch to list view']").ClickAsync(new());
        // The two report rows are Alpha and Bravo, the North stores at the current drill level.
        page.WaitUntil(() => Assert.Equal(2, page.FindAll("tr.report-row").Count));
        // Blank header cells are dropped before the column names are compared.
        Assert.Equal(["Name", "Sales", "IsOpen", "OpenedOn"], page.FindAll(".report-grid th").Select(h => h.TextContent.Trim()).Where(t => t != ""));
        Assert.Contains("Bravo", page.Find(".report-grid").TextContent);

        await page.Find(".lv-export-btn").ClickAsync(new());
        // The export goes through JS interop: argument 0 is the workbook as base64, and argument 2
        // is the file name, built from the level's table name and today's date.
        page.WaitUntil(() => Assert.Single(ctx.JSInterop.Invocations, i => i.Identifier == "triggerFileDownload"));
        var call = ctx.JSInterop.Invocations.Single(i => i.Identifier == "triggerFileDownload");
        Assert.Equal($"Store-{DateTime.Now:yyyy-MM-dd}.xlsx", call.Arguments[2]);
        using var wb = new XLWorkbook(new MemoryStream(Convert.FromBase64String((string)call.Arguments[0]!)));
        var ws = wb.Worksheet("Store");
        Assert.Equal("Name", ws.Cell(1, 1).GetString());
        // Rows 2 and 3 map store name to sales (Alpha 1500, Bravo 250.5), and the empty A4 shows
        // no further rows were written.
        var rows = Enumerable.Range(2, 2).ToDictionary(r => ws.Cell(r, 1).GetString(), r => ws.Cell(r, 2).GetValue<decimal>());
        Assert.Equal(new Dictionary<string, decimal> { ["Alpha"] = 1500m, ["Bravo"] = 250.5m }, rows);
        Assert.True(ws.Cell(4, 1).IsEmpty());
    }

    [Fact]
    public async Task DetailViewShowsTheRecordWithItsRegionAndKeepsANewNote()
    {
        var (ctx, seed) = await OnSeedAsync();
        using var __ = ctx;
        // The GUID suffix makes the note unique, so the database count below is exactly 1 whatever
        // earlier runs stored.
        var note = $"t-dash note {Guid.NewGuid():N}";
        var page = ctx.Render<DetailView>(p => p.Add(x => x.TemplateKey, seed.TemplateKey).Add(x => x.LevelKey, seed.StoreLevelKey).Add(x => x.RecordKey, "2"));
        page.WaitUntil(() => Assert.Contains("Store facts", page.Markup));
        // Field cells are keyed by their label text. Region name is filled from the store's parent
        // region.
        var facts = page.FindAll(".dv-field-cell").ToDictionary(c => c.QuerySelector(".dv-field-label")!.TextContent.Trim(), c => c.QuerySelector(".dv-field-value")!.TextContent.Trim());
        Assert.Equal("Bravo", facts["Store name"]);
        Assert.Equal("North", facts["Region name"]);
        // Contains rather than Equal allows for however 250.50 is formatted.
        Assert.Contains("250", facts["Sales"]);

        page.Find("textarea.dv-note-textarea").Input(note);
        await page.FindAll("button.admin-btn").First(b => b.TextContent == "Add Note").ClickAsync(new());
        page.WaitUntil(() => Assert.Contains(note, page.Find(".dv-note-text").TextContent));
        // Querying the config database directly shows the note was stored, not only shown.
        await using var conn = new SqlConnection(app.ConfigConnection);
        await conn.OpenAsync();
        // RecordKey is compared as the text '2', the same string passed to the page as RecordKey.
        var cmd = new SqlCommand("SELECT COUNT(*) FROM dbo.Config_TileNotes WHERE NoteText = @n AND RecordKey = '2' AND LevelKey = @l", conn);
        cmd.Parameters.AddWithValue("@n", note);
        cmd.Parameters.AddWithValue("@l", seed.StoreLevelKey);
        Assert.Equal(1, (int)(await cmd.ExecuteScalarAsync())!);
    }

    [Fact]
    public async Task OnlyTheAuthorCanExtendOrDeleteANote()
    {
        var (ctx, seed) = await OnSeedAsync();
        using var __ = ctx;
        var cfg = ctx.Get<ConfigService>();
        var other = await TestData.UserAsync(app, "t-dash-viewer");
        var theirs = $"t-dash theirs {Guid.NewGuid():N}";
        // The note is saved directly under another user's key, so the page must treat it as
        // someone else's.
        await cfg.SaveTileNoteAsync(new() { TemplateKey = seed.TemplateKey, LevelKey = seed.StoreLevelKey, RecordKey = "1", UserKey = other, NoteText = theirs });
        var page = ctx.Render<DetailView>(p => p.Add(x => x.TemplateKey, seed.TemplateKey).Add(x => x.LevelKey, seed.StoreLevelKey).Add(x => x.RecordKey, "1"));
        page.WaitUntil(() => Assert.Contains(theirs, page.Markup));
        var mine = $"t-dash mine {Guid.NewGuid():N}";
        page.Find("textarea.dv-note-textarea").Input(mine);
        await page.FindAll("button.admin-btn").First(b => b.TextContent == "Add Note").ClickAsync(new());
        // Card queries again on each call, because every click re-renders the notes list.
        IElement Card(string text) => page.FindAll(".dv-note-card").Single(c => c.TextContent.Contains(text));
        // The other user's card has no actions block, so only the author's card offers +90 days
        // and Delete.
        Assert.Null(Card(theirs).QuerySelector(".dv-note-actions"));
        Assert.Equal("t-dash-viewer", Card(theirs).QuerySelector(".dv-note-user")!.TextContent);

        // +90 days moves the expiry from 90 to 180 days ahead; Delete removes the note.
        await Card(mine).QuerySelectorAll("button").Single(b => b.TextContent == "+90 days").ClickAsync(new());
        // The expected date is taken in UTC, shown in local time and formatted dd MMM yyyy. A new
        // note starts 90 days out, so one extension gives 180.
        page.WaitUntil(() => Assert.Equal("Expires " + DateTime.UtcNow.AddDays(180).ToLocalTime().ToString("dd MMM yyyy"),
            Card(mine).QuerySelector(".dv-note-expiry")!.TextContent));
        await Card(mine).QuerySelectorAll("button").Single(b => b.TextContent == "Delete").ClickAsync(new());
        page.WaitUntil(() => Assert.DoesNotContain(mine, page.Markup));
        // Checking the service as well confirms the delete reached storage.
        Assert.DoesNotContain((await cfg.GetTileNotesAsync(seed.TemplateKey, seed.StoreLevelKey, "1")), n => n.NoteText == mine);
    }

    [Fact]
    public async Task DetailOfATemplateNotSharedWithTheUserIsRefused()
    {
        var seed = await TestData.EnsureAsync(app);
        await TestData.UserAsync(app, "t-dash-viewer");
        var cfg = app.Factory.Services.CreateScope().ServiceProvider.GetRequiredService<ConfigService>();
        // hidden is published but not public, so t-dash-viewer gets the refusal text and no note
        // box.
        var hidden = new ConfigDashboardTemplate { Name = "t-dash private", DataSourceKey = seed.DataSourceKey, IsPublished = true, CreatedDate = DateTime.Now };
        await cfg.SaveTemplateAsync(hidden);
        using var ctx = new PageContext(app, "t-dash-viewer");
        var page = ctx.Render<DetailView>(p => p.Add(x => x.TemplateKey, hidden.TemplateKey).Add(x => x.LevelKey, seed.StoreLevelKey).Add(x => x.RecordKey, "1"));
        page.WaitUntil(() => Assert.Contains("You do not have access to this dashboard.", page.Markup));
        Assert.Empty(page.FindAll("textarea"));
        // The public seeded template opens for the same user.
        var open = ctx.Render<DetailView>(p => p.Add(x => x.TemplateKey, seed.TemplateKey).Add(x => x.LevelKey, seed.StoreLevelKey).Add(x => x.RecordKey, "1"));
        open.WaitUntil(() => Assert.Contains("Alpha", open.Markup));
    }

    [Fact] // text columns that hold dates: "B equals A" compares the dates
    public async Task AnEqualsCheckOnTwoTextDatesAlertsOnTheRecordWhereTheyMatch()
    {
        var seed = await TestData.EnsureAsync(app);
        // The Inspection table goes into the seeded data-source database with its dates held as
        // NVARCHAR text. Depot's due and done dates are equal, and Yard's differ by two days.
        await using (var conn = new SqlConnection(app.DataSourceConnection(seed.Database)))
        {
            await conn.OpenAsync();
            await new SqlCommand("CREATE TABLE dbo.Inspection (InspectionId INT NOT NULL PRIMARY KEY, Site NVARCHAR(50) NOT NULL, DueOn NVARCHAR(10) NOT NULL, DoneOn NVARCHAR(10) NOT NULL);" +
                " INSERT INTO dbo.Inspection VALUES (1, 'Depot', '2024-05-01', '2024-05-01'), (2, 'Yard', '2024-05-01', '2024-05-03')", conn).ExecuteNonQueryAsync();
        }
        using var ctx = new PageContext(app);
        var cfg = ctx.Get<ConfigService>();
        var t = new ConfigDashboardTemplate { Name = "t-dash inspections", DataSourceKey = seed.DataSourceKey, IsPublished = true, IsPublic = true, CreatedDate = DateTime.Now };
        await cfg.SaveTemplateAsync(t);
        var level = new ConfigTemplateLevel { TemplateKey = t.TemplateKey, SchemaName = "dbo", TableName = "Inspection", DisplayName = "Inspection", LevelOrder = 1, PrimaryKeyField = "InspectionId" };
        // A null result from SaveTemplateLevelAsync is taken as success. The level then gets Site
        // as its tile title.
        Assert.Null(await cfg.SaveTemplateLevelAsync(level));
        await cfg.SaveLevelFieldAsync(new ConfigTemplateLevelField { LevelKey = level.LevelKey, FieldName = "Site", DisplayName = "Site", ShowOnTile = true, FieldOrder = 1, IsTitleField1 = true });
        // The keyed aggregate on InspectionId carries the check, and ReplaceAnalysisChecksAsync
        // sets its checks to this single one.
        var ka = new ConfigLevelKeyedAggregate { LevelKey = level.LevelKey, DisplayName = "Done on the day", KeyFieldName = "InspectionId", Value1FieldName = "DueOn" };
        await cfg.SaveLevelKeyedAggregateAsync(ka);
        await cfg.ReplaceAnalysisChecksAsync(ka.KeyedAggregateKey, [new ConfigLevelAnalysisCheck
        {
            // Value2EqualsValue1 compares DoneOn with DueOn. Depot (2024-05-01 for both) gets the
            // alert dot, and Yard (05-01 against 05-03) does not.
            FieldALevelKey = level.LevelKey, FieldAName = "DueOn", FieldBLevelKey = level.LevelKey, FieldBName = "DoneOn", AlertCondition = "Value2EqualsValue1"
        }]);
        // The template is set only after its level, field and check are saved, so Home loads it in
        // full.
        ctx.Get<TemplateStateService>().SetTemplate(t);
        var page = RenderHome(ctx, 2);
        Assert.NotNull(Tiles(page).First(e => e.TextContent.Contains("Depot")).QuerySelector(".tile-dot-alert"));
        Assert.Null(Tiles(page).First(e => e.TextContent.Contains("Yard")).QuerySelector(".tile-dot-alert"));
    }
}
