/*
 * Tests database snapshots on the seeded Region → Store template through three routes: the
 * Snapshots admin page, SnapshotExecutionService called directly, and SnapshotSchedulerService.
 * Results are checked against the ConfigService records and by raw SQL on the snapshot tables,
 * through ScalarAsync. Each capture writes a live table named after the snapshot code; where
 * history is kept, earlier captures are copied into a matching _History table when the next
 * capture runs. The theory at the end checks SnapshotScheduleCalculator.IsCaptureDue, the
 * due-or-not rule the scheduler uses. Definitions made by a test are deleted at its end.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using VisualNavigator.Components.Pages.Admin;
using VisualNavigator.ConfigModels;
using VisualNavigator.Services;

namespace VisualNavigator.Tests;

/// <summary>Database snapshots on the seeded Region → Store template; the snapshot scheduler and its schedule rules.</summary>
[Collection("app")]
public class SnapshotTests(AppFixture app)
{
    /// <summary>
    /// This is the timeout for every WaitForAssertion on the Snapshots page.
    /// </summary>
    static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Each call opens its own connection and returns the first column of the first row. COUNT(*)
    /// comes back as an int, so the results are compared with int literals.
    /// </summary>
    async Task<object?> ScalarAsync(string connection, string sql)
    {
        await using var conn = new SqlConnection(connection);
        await conn.OpenAsync();
        return await new SqlCommand(sql, conn).ExecuteScalarAsync();
    }

    /// <summary>
    /// Matches the first row whose first cell equals the code exactly. First throws when there is
    /// no match, which WaitForAssertion treats as "retry".
    /// </summary>
    static AngleSharp.Dom.IElement Row(IRenderedComponent<Snapshots> page, string code) =>
        page.FindAll("tbody tr").First(r => r.QuerySelector("td")?.TextContent == code);

    static void RowButton(IRenderedComponent<Snapshots> page, string code, string label) =>
        Row(page, code).QuerySelectorAll("button").First(b => b.TextContent.Trim() == label).Click();

    /// <summary>
    /// Single requires exactly one checkbox whose label text is the field name.
    /// </summary>
    static AngleSharp.Dom.IElement Check(IRenderedComponent<Snapshots> page, string field) =>
        page.FindAll(".admin-form-check").Single(c => c.TextContent.Trim() == field).QuerySelector("input")!;

    [Fact]
    public async Task DefineRunNowEditRunAgainShowHistoryAndDelete_WritesTheSnapshotAndItsHistory()
    {
        var seed = await TestData.EnsureAsync(app);
        using var ctx = new PageContext(app);
        var page = ctx.Render<Snapshots>();
        // WaitForAssertion repeats the click until the button exists and the click does not throw.
        page.WaitForAssertion(() => page.Find("button.admin-btn").Click(), Wait);
        page.WaitForAssertion(() => page.FindAll("select")[0].Change(seed.TemplateKey.ToString()), Wait);
        // The second select stays disabled until a template is chosen in the first, so the test
        // waits for that before picking the Store level.
        page.WaitForAssertion(() => Assert.False(page.FindAll("select")[1].HasAttribute("disabled")), Wait);
        page.FindAll("select")[1].Change(seed.StoreLevelKey.ToString());
        // The level's key fields, StoreId and Name, are listed as always captured, apart from the
        // fields the user ticks.
        page.WaitForAssertion(() => Assert.Contains("Always captured so each row can be identified: StoreId, Name", page.Markup), Wait);
        page.Find("input[type=text]").Change("tdata store sales");
        page.Find("button.admin-btn").Click();
        // Saving with no field ticked is refused with a warning and nothing is stored.
        page.WaitForAssertion(() => Assert.Contains("Select at least one field to capture.", page.Find(".admin-warning").TextContent), Wait);

        Check(page, "Sales").Change(true);
        page.Find("button.admin-btn").Click();
        page.WaitForAssertion(() => Assert.Contains("Snapshot saved.", page.Markup), Wait);
        var def = (await ctx.Get<ConfigService>().GetSnapshotDefinitionsAsync()).Single(d => d.Name == "tdata store sales");
        // Only the ticked Sales is stored as a field. The always-captured key fields are not
        // stored as fields.
        Assert.Equal(["Sales"], (await ctx.Get<ConfigService>().GetSnapshotFieldsAsync(def.SnapshotKey)).Select(f => f.FieldExpression));
        // A new definition shows the schedule "Monthly — 1" when the form's defaults are left
        // alone.
        Assert.Contains("Monthly — 1", Row(page, def.SnapshotCode).TextContent);

        RowButton(page, def.SnapshotCode, "Snapshot Now");
        // Three rows, one per seeded store, as revision 1.
        page.WaitForAssertion(() => Assert.Contains($"{def.SnapshotCode}: captured 3 rows (revision 1).", page.Markup), Wait);
        // Edited: weekly, and IsOpen captured too; the next capture adds that column to both tables.
        // A fresh page, so the ticked Sales box can only come from the loaded definition.
        page = ctx.Render<Snapshots>();
        page.WaitForAssertion(() => RowButton(page, def.SnapshotCode, "Edit"), Wait);
        page.WaitForAssertion(() => Assert.True(Check(page, "Sales").HasAttribute("checked")), Wait);
        Check(page, "IsOpen").Change(true);
        // The third select is the frequency. Switching to Weekly brings in Monday as the day.
        page.FindAll("select")[2].Change("Weekly");
        page.Find("button.admin-btn").Click();
        page.WaitForAssertion(() => Assert.Contains("Weekly — Monday", Row(page, def.SnapshotCode).TextContent), Wait);
        RowButton(page, def.SnapshotCode, "Snapshot Now");
        page.WaitForAssertion(() => Assert.Contains($"{def.SnapshotCode}: captured 3 rows (revision 2).", page.Markup), Wait);

        // The live table holds the store columns and the region rolled up from the parent level;
        // the first capture went to the history table when the second ran.
        var code = def.SnapshotCode;
        // The live table holds only the latest capture, so it has 3 rows.
        Assert.Equal(3, await ScalarAsync(app.UserDataConnection, $"SELECT COUNT(*) FROM dbo.[{code}]"));
        Assert.Equal(1500m, Convert.ToDecimal(await ScalarAsync(app.UserDataConnection, $"SELECT Sales FROM dbo.[{code}] WHERE Name = 'Alpha'")));
        // The parent region's label is captured in a column named _RollupLabel_ plus the Region
        // level key. Charlie rolls up to South.
        Assert.Equal("South", await ScalarAsync(app.UserDataConnection, $"SELECT [_RollupLabel_{seed.RegionLevelKey}] FROM dbo.[{code}] WHERE Name = 'Charlie'"));
        Assert.Equal(3, await ScalarAsync(app.UserDataConnection, $"SELECT COUNT(*) FROM dbo.[{code}_History] WHERE _RevisionNumber = 1"));
        // Two of the three stores are open in the second capture.
        Assert.Equal(2, await ScalarAsync(app.UserDataConnection, $"SELECT COUNT(*) FROM dbo.[{code}] WHERE IsOpen = 1"));
        // Revision 1 did not capture IsOpen, so its archived rows hold NULL in the column added
        // later.
        Assert.Equal(3, await ScalarAsync(app.UserDataConnection, $"SELECT COUNT(*) FROM dbo.[{code}_History] WHERE IsOpen IS NULL"));

        RowButton(page, code, "History");
        page.WaitForAssertion(() => Assert.Equal(2, page.FindAll(".admin-form-section table tbody tr").Count), Wait);
        Assert.Contains($"Capture History — {code}", page.Markup);
        var revs = page.FindAll(".admin-form-section table tbody tr").Select(r => r.TextContent).ToList();
        // The history list shows the newest revision first, and each row names who captured it.
        Assert.StartsWith("2", revs[0]);
        Assert.Contains("admin", revs[0]);

        RowButton(page, code, "Delete");
        // Delete only asks for confirmation. Confirm, in the same row, is what removes the
        // snapshot.
        RowButton(page, code, "Confirm");
        page.WaitForAssertion(() => Assert.Contains($"{code} deleted.", page.Markup), Wait);
        Assert.Null(await ctx.Get<ConfigService>().GetSnapshotDefinitionAsync(def.SnapshotKey));
        Assert.Empty(await ctx.Get<ConfigService>().GetRevisionsForSnapshotAsync(def.SnapshotKey));
        // Deleting a snapshot drops both its live table and its history table, as well as the
        // config records.
        Assert.Equal(0, await ScalarAsync(app.UserDataConnection, $"SELECT COUNT(*) FROM sys.tables WHERE name IN ('{code}', '{code}_History')"));
    }

    [Fact]
    public async Task Scheduler_CapturesWhatIsDue_SkipsWhatWasCaptured_LogsAFailedCapture()
    {
        var seed = await TestData.EnsureAsync(app);
        using var scope = app.Factory.Services.CreateScope();
        var config = scope.ServiceProvider.GetRequiredService<ConfigService>();
        // Every helper definition is Weekly on today's weekday, so it is due today unless it was
        // already captured or is inactive.
        async Task<ConfigSnapshotDefinition> Define(string code, int levelKey, bool active = true)
        {
            var d = new ConfigSnapshotDefinition
            {
                SnapshotCode = code, Name = code, TemplateKey = seed.TemplateKey, LevelKey = levelKey, Frequency = "Weekly",
                DayReference = DateTime.Now.DayOfWeek.ToString(), IsActive = active
            };
            await config.CreateSnapshotDefinitionAsync(d);
            await config.SaveSnapshotFieldsAsync(d.SnapshotKey, [new ConfigSnapshotField { FieldExpression = "Sales" }]);
            return d;
        }
        // Taken in code order: a definition whose level is gone, one captured today, an inactive one, one due.
        var broken = await Define("TdSchedA", 999999);
        var captured = await Define("TdSchedB", seed.StoreLevelKey);
        // Marking this one as captured now makes the scheduler skip it.
        await config.SetSnapshotLastCapturedAsync(captured.SnapshotKey, DateTime.UtcNow);
        var inactive = await Define("TdSchedC", seed.StoreLevelKey, active: false);
        var due = await Define("TdSchedD", seed.StoreLevelKey);

        // No startup delay and an earliest hour of 0 let a due capture run straight away at any
        // hour the test runs.
        var settings = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Snapshots:StartupDelaySeconds"] = "0", ["Snapshots:EarliestCaptureHour"] = "0"
        }).Build();
        var scheduler = new SnapshotSchedulerService(app.Service<IServiceScopeFactory>(), settings, app.Service<ErrorLogService>());
        await scheduler.StartAsync(default);
        try
        {
            // Polls every 100 ms, up to 100 times (about 10 seconds), until the due definition has
            // its first revision.
            for (var i = 0; i < 100 && (await config.GetRevisionsForSnapshotAsync(due.SnapshotKey)).Count == 0; i++) await Task.Delay(100);
        }
        finally { await scheduler.StopAsync(default); }

        var rev = Assert.Single(await config.GetRevisionsForSnapshotAsync(due.SnapshotKey));
        // Scheduled captures are recorded as made by "Scheduler".
        Assert.Equal("Scheduler", rev.CapturedBy);
        Assert.Equal(3, rev.RowCount);
        Assert.Empty(await config.GetRevisionsForSnapshotAsync(captured.SnapshotKey));
        Assert.Empty(await config.GetRevisionsForSnapshotAsync(broken.SnapshotKey));
        object? logged = 0;
        // The error log row is polled for up to 50 × 100 ms. Equals compares the boxed COUNT
        // result with 0, so the loop ends once a row is found.
        for (var i = 0; i < 50 && Equals(logged, 0); i++, await Task.Delay(100))
            logged = await ScalarAsync(app.ConfigConnection,
                "SELECT COUNT(*) FROM dbo.Config_ErrorLog WHERE ErrorSource = 'SnapshotScheduler' AND ErrorMessage = 'Snapshot TdSchedA capture failed: Snapshot level not found.'");
        Assert.Equal(1, logged);
        // No log entry mentions the inactive definition, so it was not treated as a failed
        // capture.
        Assert.Equal(0, await ScalarAsync(app.ConfigConnection, "SELECT COUNT(*) FROM dbo.Config_ErrorLog WHERE ErrorMessage LIKE '%TdSchedC%'"));
        foreach (var d in new[] { broken, captured, inactive, due }) await config.DeleteSnapshotDefinitionAsync(d.SnapshotKey);
    }

    [Fact]
    public async Task SnapshotNow_OnAnInactiveDefinition_ShowsTheErrorAndCapturesNothing()
    {
        var seed = await TestData.EnsureAsync(app);
        using var ctx = new PageContext(app);
        var config = ctx.Get<ConfigService>();
        // No code is set here. The test relies on CreateSnapshotDefinitionAsync to fill in the
        // SnapshotCode that it reads below.
        var def = new ConfigSnapshotDefinition { TemplateKey = seed.TemplateKey, LevelKey = seed.StoreLevelKey, Name = "tdata inactive", DayReference = "1", IsActive = false };
        await config.CreateSnapshotDefinitionAsync(def);
        var page = ctx.Render<Snapshots>();
        page.WaitForAssertion(() => RowButton(page, def.SnapshotCode, "Snapshot Now"), Wait);
        // Snapshot Now on an inactive definition shows the error, prefixed with the code, in the
        // warning box.
        page.WaitForAssertion(() => Assert.Contains($"{def.SnapshotCode}: Snapshot definition is inactive.", page.Find(".admin-warning").TextContent), Wait);
        Assert.Contains("No", Row(page, def.SnapshotCode).TextContent);
        Assert.Empty(await config.GetRevisionsForSnapshotAsync(def.SnapshotKey));
        // The failed request leaves no live table behind.
        Assert.Equal(0, await ScalarAsync(app.UserDataConnection, $"SELECT COUNT(*) FROM sys.tables WHERE name = '{def.SnapshotCode}'"));
        await config.DeleteSnapshotDefinitionAsync(def.SnapshotKey);
    }

    [Fact]
    public async Task HistoryTurnedOnAfterAFieldWasDropped_TheNextCaptureArchivesTheColumnsBothTablesHold()
    {
        var seed = await TestData.EnsureAsync(app);
        using var ctx = new PageContext(app);
        var config = ctx.Get<ConfigService>();
        var run = ctx.Get<SnapshotExecutionService>();
        var def = new ConfigSnapshotDefinition { TemplateKey = seed.TemplateKey, LevelKey = seed.StoreLevelKey, Name = "tdata late history", DayReference = "1", HistoryEnabled = false };
        await config.CreateSnapshotDefinitionAsync(def);
        await config.SaveSnapshotFieldsAsync(def.SnapshotKey, [new ConfigSnapshotField { FieldExpression = "Sales" }]);
        // The first capture runs with history off and Sales as its only field, so only the live
        // table exists afterwards.
        Assert.True((await run.ExecuteSnapshotAsync(def.SnapshotKey, "admin")).Success);

        // The live table keeps Sales; the history table is made from the capture, which lacks it.
        def.HistoryEnabled = true;
        await config.UpdateSnapshotDefinitionAsync(def);
        // The saved fields are replaced with IsOpen alone, so Sales is dropped from the next
        // capture.
        await config.SaveSnapshotFieldsAsync(def.SnapshotKey, [new ConfigSnapshotField { FieldExpression = "IsOpen" }]);
        var second = await run.ExecuteSnapshotAsync(def.SnapshotKey, "admin");
        Assert.True(second.Success, second.Error);
        // All 3 rows of revision 1 are archived even though the two tables hold different field
        // columns.
        Assert.Equal(3, await ScalarAsync(app.UserDataConnection, $"SELECT COUNT(*) FROM dbo.[{def.SnapshotCode}_History] WHERE _RevisionNumber = 1"));
        await config.DeleteSnapshotDefinitionAsync(def.SnapshotKey);
    }

    // The schedule rules the scheduler rests on (2026-12-14 is a Monday; the earliest capture hour is 2).
    [Theory]
    [InlineData("Weekly", "Monday", "2026-12-14 03:00", null, true)]               // today's occurrence, after the earliest hour
    [InlineData("Weekly", "Monday", "2026-12-14 01:00", null, false)]              // today's occurrence is held until 02:00
    [InlineData("Weekly", "Friday", "2026-12-14 01:00", null, true)]               // last Friday's occurrence catches up at any hour
    [InlineData("Weekly", "Friday", "2026-12-14 09:00", "2026-12-12 10:00", false)] // captured since last Friday
    [InlineData("Fortnightly", "Monday", "2026-12-14 09:00", "2026-12-07 09:00", false)] // only a week since the last capture
    [InlineData("Fortnightly", "Monday", "2026-12-21 09:00", "2026-12-07 09:00", true)]  // two weeks on
    [InlineData("Monthly", "Last", "2026-12-14 09:00", "2026-11-29 09:00", true)]  // November's last day (30th) not yet captured
    [InlineData("Monthly", "31", "2026-12-14 09:00", "2026-11-30 09:00", false)]   // day 31 is clamped to 30 November
    [InlineData("Daily", "Monday", "2026-12-14 09:00", null, false)]               // unknown frequency never runs
    public void ScheduleCalculator_DecidesWhetherACaptureIsDue(string frequency, string day, string now, string? last, bool due) =>
        Assert.Equal(due, SnapshotScheduleCalculator.IsCaptureDue(frequency, day,
            new DateTimeOffset(DateTime.Parse(now), TimeSpan.Zero), last == null ? null : DateTime.Parse(last), 2));
}
