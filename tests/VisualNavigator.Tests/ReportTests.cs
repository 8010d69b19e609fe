/*
 * Tests that drive the report pages through a bUnit-style PageContext against the seeded dashboard
 * and check both what each page shows and what it exports. A typical test seeds data through
 * TestData, renders a report, waits for its rows, clicks toggles, filters or search boxes, and
 * then reads the workbook that the page sent to the triggerFileDownload JS call. OnSeedAsync gives
 * a context with the seeded template already chosen. Rows and TrendRows read the rendered grids as
 * text. ExportAsync turns the recorded JS invocation back into an XLWorkbook. TrendTableAsync and
 * FilterAsync repeat the clicks needed to set up the Trend graph, so the tests share one path:
 * pick a source, pick a measure, choose the table chart, press Run.
 */
using ClosedXML.Excel;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using VisualNavigator.Components.Pages;
using VisualNavigator.Components.Pages.Reports;
using VisualNavigator.ConfigModels;
using VisualNavigator.Services;

namespace VisualNavigator.Tests;

/// <summary>Alert Summary, Indicator Status, Trend graph, Data Matrices and Notes List reports on the seeded dashboard.</summary>
[Collection("app")]
public class ReportTests(AppFixture app)
{
    /// <summary>A page context (admin unless named) with the seeded template chosen, as the report's template picker does.</summary>
    async Task<(PageContext, Seed)> OnSeedAsync(string user = "admin")
    {
        // The template has to be set on TemplateStateService before Render, as the picker would
        // do. The null-forgiving operator assumes the seeded template key always resolves.
        var seed = await TestData.EnsureAsync(app);
        var ctx = new PageContext(app, user);
        ctx.Get<TemplateStateService>().SetTemplate((await ctx.Get<ConfigService>().GetTemplateAsync(seed.TemplateKey))!);
        return (ctx, seed);
    }

    /// <summary>
    /// Only tbody rows that carry the report-row class are read, so header rows and other rows are
    /// skipped. The query runs again on every call, so a call made after a click sees the markup as
    /// it was re-rendered.
    /// </summary>
    static List<string[]> Rows<T>(IRenderedComponent<T> page) where T : IComponent =>
        page.FindAll("table.report-grid tbody tr.report-row").Select(r => r.QuerySelectorAll("td").Select(c => c.TextContent.Trim()).ToArray()).ToList();

    /// <summary>Clicks the export button (or the button with this text) and opens the workbook handed to triggerFileDownload.</summary>
    static async Task<(XLWorkbook Book, string FileName)> ExportAsync<T>(PageContext ctx, IRenderedComponent<T> page, string? button = null) where T : IComponent
    {
        // With no text given, Find throws unless a .report-export-btn exists. With text given, the
        // first button whose text contains it is clicked.
        await (button == null ? page.Find(".report-export-btn") : page.FindAll("button").First(b => b.TextContent.Contains(button))).ClickAsync(new());
        // Assert.Single fails if there is more than one download call as well as none, so each
        // context can export only once.
        page.WaitUntil(() => Assert.Single(ctx.JSInterop.Invocations, i => i.Identifier == "triggerFileDownload"));
        var call = ctx.JSInterop.Invocations.Single(i => i.Identifier == "triggerFileDownload");
        // Argument 0 holds the workbook as base64 and argument 2 holds the file name. Argument 1
        // is not read. The caller must dispose the workbook that is returned.
        return (new XLWorkbook(new MemoryStream(Convert.FromBase64String((string)call.Arguments[0]!))), (string)call.Arguments[2]!);
    }

    [Fact]
    public async Task AlertSummaryListsTheLowSalesAlertAndTheOkRegionAndExportsThem()
    {
        var (ctx, _) = await OnSeedAsync();
        // A using declaration cannot take a deconstructed tuple, so the context is bound again
        // here so that it is disposed when the test ends.
        using var __ = ctx;
        var page = ctx.Render<AlertSummaryReport>();
        // Two rows are expected: North, which has the low-sales alert on store Bravo, and South,
        // which has no issues.
        page.WaitUntil(() => Assert.Equal(2, Rows(page).Count));
        var north = Rows(page).Single(r => r[0] == "North");
        // The range takes the first four cells (region, record, alert name, level). The fifth cell
        // holds the condition text, which is checked with Contains.
        Assert.Equal(["North", "Bravo", "Low sales", "Store"], north[..4]);
        Assert.Contains("Sales is less than 1000", north[4]);
        Assert.Contains("No issues found", Rows(page).Single(r => r[0] == "South")[4]);

        // "Alerts" toggled off leaves the OK row only.
        await page.FindAll(".report-toggle-btn").First(b => b.TextContent.Contains("Alerts")).ClickAsync(new());
        Assert.Equal("South", Assert.Single(Rows(page))[0]);

        // The export runs after the Alerts toggle, so it holds only what the grid shows.
        var (book, name) = await ExportAsync(ctx, page);
        using var _b = book;
        // The name is the report's slug plus today's local date, e.g.
        // alert-summary-2025-01-31.xlsx.
        Assert.Equal($"alert-summary-{DateTime.Now:yyyy-MM-dd}.xlsx", name);
        var ws = book.Worksheet("Alert Summary");
        // Row 1 holds the six headers. An OK row exports "OK" in the Status column, and row 3
        // being empty shows that the hidden North alert was left out.
        Assert.Equal(["Region", "Analysis", "Level", "Context", "Condition", "Status"], Enumerable.Range(1, 6).Select(c => ws.Cell(1, c).GetString()));
        Assert.Equal("South", ws.Cell(2, 1).GetString());
        Assert.Equal("OK", ws.Cell(2, 6).GetString());
        Assert.True(ws.Cell(3, 1).IsEmpty());
    }

    [Fact]
    public async Task AlertSummaryRowOpensTheDashboardAtTheAlertingRegionsStores()
    {
        var (ctx, _) = await OnSeedAsync();
        using var __ = ctx;
        var page = ctx.Render<AlertSummaryReport>();
        page.WaitUntil(() => Assert.Equal(2, Rows(page).Count));
        // Clicking the alerting region's row should navigate once, to the dashboard root.
        await page.FindAll("tr.report-row").First(r => r.TextContent.Contains("North")).ClickAsync(new());
        // Single asserts that exactly one navigation was recorded.
        Assert.Equal("/", ctx.Services.GetRequiredService<Bunit.TestDoubles.BunitNavigationManager>().History.Single().Uri);
        // Home is rendered in the same context, so it sees whatever state the row click left in
        // the shared services.
        var home = ctx.Render<Home>();
        home.WaitUntil(() => Assert.Contains("Bravo", string.Join("|", home.FindAll(".tile-container .tile").Select(t => t.TextContent))));
        // Exactly two tiles are expected: the stores of North, which include Bravo. The breadcrumb
        // shows that the view has drilled into that region.
        Assert.Equal(2, home.FindAll(".tile-container .tile").Count);
        Assert.Contains("North", home.Find(".breadcrumb-bar").TextContent);
    }

    [Fact]
    public async Task IndicatorStatusListsTheClosedStoreAndExportsIt()
    {
        var (ctx, _) = await OnSeedAsync();
        using var __ = ctx;
        var page = ctx.Render<IndicatorStatusReport>();
        page.WaitUntil(() => Assert.Single(Rows(page)));
        // The five column headers are checked in order. Indicators is the last column.
        Assert.Equal(["Region", "Level", "Record", "Store name", "Indicators"], page.FindAll("table.report-grid th").Select(h => h.TextContent.Trim()));
        var row = Rows(page)[0];
        // Record and Store name both read "Bravo" for this seeded store.
        Assert.Equal(["North", "Store", "Bravo", "Bravo"], row[..4]);
        // In the grid the indicator status appears only as the title of a span in the last cell,
        // not as text.
        Assert.Equal("Closed", page.Find("tr.report-row td:last-child span[title]").GetAttribute("title"));

        var (book, name) = await ExportAsync(ctx, page);
        using var _b = book;
        Assert.Equal($"indicator-status-{DateTime.Now:yyyy-MM-dd}.xlsx", name);
        var ws = book.Worksheet("Indicator Status");
        // The export writes that status as plain text in column 5.
        Assert.Equal(["North", "Store", "Bravo", "Bravo", "Closed"], Enumerable.Range(1, 5).Select(c => ws.Cell(2, c).GetString()));
        Assert.True(ws.Cell(3, 1).IsEmpty());
    }

    [Fact]
    public async Task NotesListShowsNotesWithTheirRecordAndFiltersToMyNotes()
    {
        var (ctx, seed) = await OnSeedAsync();
        using var __ = ctx;
        var cfg = ctx.Get<ConfigService>();
        // A random 8-character tag keeps these notes apart from notes left by earlier runs in the
        // same database. The search below filters on it.
        var tag = Guid.NewGuid().ToString("N")[..8];
        var admin = (await cfg.GetUserAsync("admin"))!.UserKey;
        var viewer = await TestData.UserAsync(app, "t-dash-viewer");
        // One note is written by admin on store record 3, and one by the viewer on region record
        // 1, so the list mixes levels and users.
        await cfg.SaveTileNoteAsync(new() { TemplateKey = seed.TemplateKey, LevelKey = seed.StoreLevelKey, RecordKey = "3", UserKey = admin, NoteText = $"mine {tag}" });
        await cfg.SaveTileNoteAsync(new() { TemplateKey = seed.TemplateKey, LevelKey = seed.RegionLevelKey, RecordKey = "1", UserKey = viewer, NoteText = $"theirs {tag}" });

        var page = ctx.Render<NotesListReport>();
        // Waiting for the viewer's note shows that the list includes other users' notes, not only
        // the signed-in admin's.
        page.WaitUntil(() => Assert.Contains($"theirs {tag}", page.Markup));
        await page.Find("input[placeholder='Search notes…']").InputAsync(new() { Value = tag });
        var rows = Rows(page);
        Assert.Equal(2, rows.Count);
        // Cells 0–4 are template, level, record name, record key and user. Cell 6 is the note
        // text.
        Assert.Equal([Seed.TemplateName, "Store", "Charlie", "3", "admin"], rows.Single(r => r[6] == $"mine {tag}")[..5]);
        Assert.Equal([Seed.TemplateName, "Region", "North", "1", "t-dash-viewer"], rows.Single(r => r[6] == $"theirs {tag}")[..5]);

        // Ticking the checkbox limits the list to the signed-in user's notes, which leaves admin's
        // note alone.
        await page.Find("input[type=checkbox]").ChangeAsync(new() { Value = true });
        Assert.Equal($"mine {tag}", Assert.Single(Rows(page))[6]);

        var (book, name) = await ExportAsync(ctx, page);
        using var _b = book;
        Assert.Equal($"notes-list-{DateTime.Now:yyyy-MM-dd}.xlsx", name);
        var ws = book.Worksheets.First();
        // Excel columns are 1-based, so columns 3, 4, 5 and 7 match grid cells 2, 3, 4 and 6.
        // Those are the record, key, user and note of the one remaining row.
        Assert.Equal(["Charlie", "3", "admin", $"mine {tag}"], new[] { 3, 4, 5, 7 }.Select(c => ws.Cell(2, c).GetString()));
        Assert.True(ws.Cell(3, 1).IsEmpty());
    }

    [Fact]
    public async Task TrendGraphTabulatesStoreSalesAcrossTwoSnapshotCapturesAndExportsThem()
    {
        var snapshot = await TestData.EnsureSnapshotAsync(app);
        using var ctx = new PageContext(app);
        var page = ctx.Render<TrendGraph>();
        // Snapshot sources are listed with an "ss:" prefix; datasets use "ds:" further down.
        page.WaitUntil(() => Assert.NotEmpty(page.FindAll($"option[value='ss:{snapshot}']")));
        // The page has several trend-select drop-downs, so the one that holds the option is found
        // first.
        await page.FindAll("select.trend-select").First(x => x.QuerySelector($"option[value='ss:{snapshot}']") != null).ChangeAsync(new() { Value = $"ss:{snapshot}" });
        // The measure drop-down only lists Sales after a source is chosen, hence the wait.
        page.WaitUntil(() => Assert.NotNull(page.Find("select.trend-measure-select option[value='Sales']")));
        await page.Find("select.trend-measure-select").ChangeAsync(new() { Value = "Sales" });
        // The chart-type drop-down is the one that offers "table", which makes the results a grid
        // that can be read.
        await page.FindAll("select.trend-select").First(x => x.QuerySelector("option[value='table']") != null).ChangeAsync(new() { Value = "table" });
        await page.FindAll("button.admin-btn").First(b => b.TextContent == "Run").ClickAsync(new());
        // Sum of Sales per capture: 1500 + 250.50 + 1200, then 1700 + 250.50 + 1200.
        page.WaitUntil(() => Assert.Equal(["2,950.5", "3,150.5"], page.FindAll("table.trend-table tbody td.trend-table-value").Select(c => c.TextContent)));

        var (book, name) = await ExportAsync(ctx, page, "Export Excel");
        using var _b = book;
        Assert.Equal($"trend-graph-{DateTime.Now:yyyy-MM-dd}.xlsx", name);
        var ws = book.Worksheet("Workbook Trend");
        // Each data row holds the capture number in column 1 and the sum in column 4, read as
        // decimals. Row 4 being empty shows there are exactly two captures.
        Assert.Equal([1m, 2950.5m, 2m, 3150.5m], new[] { (2, 1), (2, 4), (3, 1), (3, 4) }.Select(rc => ws.Cell(rc.Item1, rc.Item2).GetValue<decimal>()));
        Assert.True(ws.Cell(4, 1).IsEmpty());
    }

    /// <summary>Trend graph on a source with the Table chart type and the measure (Sum) picked.</summary>
    static async Task<IRenderedComponent<TrendGraph>> TrendTableAsync(PageContext ctx, string source, string measure)
    {
        // The page is left without Run pressed, so a caller can change settings before running.
        var page = ctx.Render<TrendGraph>();
        page.WaitUntil(() => Assert.NotEmpty(page.FindAll($"option[value='{source}']")));
        await page.FindAll("select.trend-select").First(x => x.QuerySelector($"option[value='{source}']") != null).ChangeAsync(new() { Value = source });
        page.WaitUntil(() => Assert.NotNull(page.Find($"select.trend-measure-select option[value='{measure}']")));
        await page.Find("select.trend-measure-select").ChangeAsync(new() { Value = measure });
        await page.FindAll("select.trend-select").First(x => x.QuerySelector("option[value='table']") != null).ChangeAsync(new() { Value = "table" });
        return page;
    }

    /// <summary>"+ Add Filter", picks the column, ticks the values in its drop-down and presses Apply (which reruns the graph).</summary>
    static async Task FilterAsync(IRenderedComponent<TrendGraph> page, string column, params string[] values)
    {
        await page.FindAll("button.trend-add-btn").First(b => b.TextContent.Contains("Add Filter")).ClickAsync(new());
        await page.Find("select.trend-filter-field-select").ChangeAsync(new() { Value = column });
        foreach (var v in values)
        {
            // WaitUntil retries until a label with exactly this trimmed text exists, so values
            // must be passed exactly as the drop-down shows them.
            page.WaitUntil(() => Assert.Contains(page.FindAll(".trend-filter-drop label"), l => l.TextContent.Trim() == v));
            // The checkbox is the input inside the matching label. The null-forgiving operator
            // assumes the label has one.
            await page.FindAll(".trend-filter-drop label").First(l => l.TextContent.Trim() == v).QuerySelector("input")!.ChangeAsync(new() { Value = true });
        }
        // Apply both closes the filter and reruns the graph, so no separate Run click is needed.
        await page.Find("button.trend-pill-apply").ClickAsync(new());
    }

    /// <summary>
    /// Each row becomes its cells joined by "|", e.g. "30 Nov 25|35".
    /// </summary>
    static List<string> TrendRows(IRenderedComponent<TrendGraph> page) =>
        page.FindAll("table.trend-table tbody tr").Select(r => string.Join("|", r.QuerySelectorAll("td").Select(c => c.TextContent.Trim()))).ToList();

    [Fact]
    public async Task TrendGraphLabelsUploadsByTheirDataPeriod_DailyCumulativeTakesEachDayFromTheNewestUpload_AndFiltersOnTheDateColumn()
    {
        using var ctx = new PageContext(app);
        var config = ctx.Get<ConfigService>();
        var code = await config.GenerateDatasetCodeAsync();
        // A new dataset with a newly generated code is made on every run, so earlier runs' uploads
        // never mix into these sums.
        var key = await config.CreateDatasetAsync(new ConfigDataLoadDataset { DatasetCode = code, Name = "t-trend daily", CreatedByUserKey = 1 });
        // Upload 1 has days 1 and 2, upload 2 (current) days 2 and 3: day 2 is taken from upload 2 alone.
        var period = new DateTime(2025, 11, 30);
        // Each tuple is (customer, amount, day of January 2026). The first array is upload 1 and
        // the second is upload 2.
        foreach (var rows in new[] { new[] { ("C1", 10m, 1), ("C2", 20m, 2), ("C3", 5m, 2) }, [("C1", 11m, 2), ("C4", 7m, 3)] })
        {
            using var wb = new XLWorkbook();
            var h = wb.Worksheets.Add("Header");
            (h.Cell("B4").Value, h.Cell("B5").Value, h.Cell("A9").Value, h.Cell("B9").Value) = (code, "Sales", "Sales", "Sales");
            var ws = wb.Worksheets.Add("Sales");
            (ws.Cell(1, 1).Value, ws.Cell(1, 2).Value, ws.Cell(1, 3).Value) = ("Cust", "Amount", "Since");
            for (var r = 0; r < rows.Length; r++)
                (ws.Cell(r + 2, 1).Value, ws.Cell(r + 2, 2).Value, ws.Cell(r + 2, 3).Value) = (rows[r].Item1, rows[r].Item2, new DateTime(2026, 1, rows[r].Item3));
            using var ms = new MemoryStream();
            wb.SaveAs(ms);
            // What the Upload and Review pages run: validate, review the inferred schema, load.
            using var scope = app.Factory.Services.CreateScope();
            var load = scope.ServiceProvider.GetRequiredService<DataLoadService>();
            var file = ms.ToArray();
            // Every step gets a new MemoryStream over the same bytes, because reading a stream
            // moves its position.
            var result = await load.ValidateUploadAsync(new MemoryStream(file), key);
            Assert.True(result.IsValid, string.Join("; ", result.Errors));
            // The load is recorded as user 1 with the current data period. The first upload gets
            // 30 Nov 2025.
            await load.ExecuteLoadAsync(new MemoryStream(file), key, result, load.BuildSchemaReview(new MemoryStream(file), result), 1, period);
            // Adding 31 days gives upload 2 the period 31 Dec 2025.
            period = period.AddDays(31);
        }

        var page = await TrendTableAsync(ctx, $"ds:{key}", "Amount");
        await page.FindAll("button.admin-btn").First(b => b.TextContent == "Run").ClickAsync(new());
        // Labels are data periods, not upload times. Upload 1 sums to 10+20+5 = 35, and upload 2
        // sums to 11+7 = 18.
        page.WaitUntil(() => Assert.Equal(["30 Nov 25|35", "31 Dec 25|18"], TrendRows(page)));
        // The export keeps each revision's upload time beside its data period.
        using (var book = (await ExportAsync(ctx, page, "Export Excel")).Book)
        {
            // The test looks up revision 1's upload time so it can compare it with column 2 of the
            // export. Column 3 holds the data period.
            var first = (await config.GetRevisionsForDatasetAsync(key)).Single(r => r.RevisionNumber == 1);
            Assert.Equal([first.UploadedDate.ToString("dd MMM yyyy HH:mm"), "30 Nov 2025"], new[] { 2, 3 }.Select(c => book.Worksheet("Workbook Trend").Cell(2, c).GetString()));
        }
        await page.FindAll("select.trend-select").First(x => x.QuerySelector("option[value='daily-cumulative']") != null).ChangeAsync(new() { Value = "daily-cumulative" });
        await page.FindAll("button.admin-btn").First(b => b.TextContent == "Run").ClickAsync(new());
        // Day 1 comes only from upload 1, giving 10. Day 2 comes only from upload 2, so C2's 20
        // and C3's 5 are dropped and the total is 10+11 = 21. Day 3 adds 7, giving 28.
        page.WaitUntil(() => Assert.Equal(["01 Jan 26|10", "02 Jan 26|21", "03 Jan 26|28"], TrendRows(page)));

        // A filter on the date column itself (values as its drop-down lists them) keeps days 2 and 3.
        await FilterAsync(page, "Since", "2026-01-02", "2026-01-03");
        // With day 1 filtered out, the running total starts at day 2's 11 and then adds 7 to reach
        // 18.
        page.WaitUntil(() => Assert.Equal(["02 Jan 26|11", "03 Jan 26|18"], TrendRows(page)));
    }

    [Fact]
    public async Task DataMatricesShowsEachStoresSalesChangeBetweenCaptures()
    {
        var snapshot = await TestData.EnsureSnapshotAsync(app);
        using var ctx = new PageContext(app);
        var page = ctx.Render<DataMatrices>();
        // Unlike the Trend graph, Data Matrices lists snapshots by their bare key with no "ss:"
        // prefix.
        page.WaitUntil(() => Assert.NotEmpty(page.FindAll($"option[value='{snapshot}']")));
        await page.FindAll("select.trend-select").First(x => x.QuerySelector($"option[value='{snapshot}']") != null).ChangeAsync(new() { Value = snapshot.ToString() });
        page.WaitUntil(() => Assert.NotEmpty(page.FindAll("select.trend-select option[value='Sales']")));
        // The measure drop-down is the one that has both a Sales option and the "— select —"
        // placeholder, which tells it apart from other selects that also list Sales.
        await page.FindAll("select.trend-select").First(x => x.QuerySelector("option[value='Sales']") != null && x.QuerySelector("option[value='']")?.TextContent == "— select —")
            .ChangeAsync(new() { Value = "Sales" });
        await page.FindAll("button.admin-btn").First(b => b.TextContent == "Run").ClickAsync(new());
        // One row per seeded store: three in all.
        page.WaitUntil(() => Assert.Equal(3, page.FindAll("table.dm-grid tbody tr.report-row").Count));
        var rows = Rows(page).ToDictionary(r => r[0]);
        // Alpha's change of +200 is its rise between the captures: 1500 to 1700 in the trend sums.
        Assert.Equal(["Alpha", "↗Improving", "1,500", "↗ +200"], rows["Alpha"]);
        // Bravo's 250.5 is the same in both captures, so it is Stagnant with a change of 0.
        Assert.Equal(["Bravo", "→Stagnant", "250.5", "— 0"], rows["Bravo"]);

        // Turning "Stagnant" off leaves Alpha; the export holds the filtered rows with the change.
        await page.FindAll("button").First(b => b.TextContent.Contains("Stagnant")).ClickAsync(new());
        Assert.Equal("Alpha", Assert.Single(Rows(page))[0]);
        var (book, name) = await ExportAsync(ctx, page);
        using var _b = book;
        var ws = book.Worksheet("Data Matrix");
        Assert.Equal(["Alpha", "Improving"], new[] { 1, 2 }.Select(c => ws.Cell(2, c).GetString()));
        // Value and change are written as numbers, not as the formatted text shown on the page.
        Assert.Equal([1500m, 200m], new[] { 3, 4 }.Select(c => ws.Cell(2, c).GetValue<decimal>()));
        Assert.True(ws.Cell(3, 1).IsEmpty());
    }
}
