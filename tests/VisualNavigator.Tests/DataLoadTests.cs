/*
 * Exercises the data-load admin pages (new dataset, upload, review, structure and the data loads
 * list) by rendering them, uploading workbooks built in memory with ClosedXML, and checking the
 * markup, the config records and the user-data tables. Workbook builds a filled-in template.
 * Upload and ReviewAndLoad press through their two pages in that order, and LoadAsync combines
 * them in a fresh context, adding the extra confirmation that re-uploading an Active dataset asks
 * for. Results are read back through ConfigService, and through UserDataScalarAsync, which queries
 * the user-data database directly. Physical tables are named {DatasetCode}_{sheet}, with a
 * _History table for archived revisions, and each test works on a dataset it creates.
 */
using ClosedXML.Excel;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.DependencyInjection;
using VisualNavigator.Components.Pages.Admin;
using VisualNavigator.ConfigModels;
using VisualNavigator.Services;

namespace VisualNavigator.Tests;

/// <summary>Datasets, workbook upload, schema review and load, structure, history, delete.</summary>
[Collection("app")]
public class DataLoadTests(AppFixture app)
{
    /// <summary>
    /// Passed to each WaitForAssertion here, because upload, validation and load complete
    /// asynchronously.
    /// </summary>
    static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

    /// <summary>A filled-in template: the Header registry names one root sheet, Customers, with the given rows.</summary>
    static byte[] Workbook(string code, (string Cust, int Qty, decimal Amount)[] rows, string? extraColumn = null)
    {
        using var wb = new XLWorkbook();
        var h = wb.Worksheets.Add("Header");
        h.Cell("B4").Value = code;
        h.Cell("B5").Value = "Sales";
        h.Cell("A9").Value = "Customers";
        h.Cell("B9").Value = "Customers";
        var s = wb.Worksheets.Add("Customers");
        // extraColumn adds a fifth header with no data under it, used to trigger a structure
        // mismatch on re-upload.
        string[] headers = extraColumn == null ? ["CustCode", "Qty", "Amount", "Since"] : ["CustCode", "Qty", "Amount", "Since", extraColumn];
        for (var c = 0; c < headers.Length; c++) s.Cell(1, c + 1).Value = headers[c];
        for (var r = 0; r < rows.Length; r++)
        {
            s.Cell(r + 2, 1).Value = rows[r].Cust;
            s.Cell(r + 2, 2).Value = rows[r].Qty;
            s.Cell(r + 2, 3).Value = rows[r].Amount;
            // Since is set to 2026-01-(r+1), giving consecutive January dates. Because the day is
            // r+1, a workbook can hold at most 31 rows; a 32nd would throw.
            s.Cell(r + 2, 4).Value = new DateTime(2026, 1, r + 1);
        }
        using var ms = new MemoryStream();
        wb.SaveAs(ms);
        return ms.ToArray();
    }

    async Task<ConfigDataLoadDataset> NewDatasetAsync(PageContext ctx, string name)
    {
        var config = ctx.Get<ConfigService>();
        // The dataset is created directly through ConfigService with a generated code, skipping
        // the New page. It is then read back by key to get the stored record and its status.
        var code = await config.GenerateDatasetCodeAsync();
        var key = await config.CreateDatasetAsync(new ConfigDataLoadDataset { DatasetCode = code, Name = name, CreatedByUserKey = 1 });
        return (await config.GetDatasetAsync(key))!;
    }

    /// <summary>Upload page: picks the file and presses Validate &amp; Continue.</summary>
    static IRenderedComponent<DataLoadUpload> Upload(PageContext ctx, int key, byte[] file, string? period = null)
    {
        var page = ctx.Render<DataLoadUpload>(p => p.Add(x => x.DatasetKey, key));
        // Waiting for the InputFile component means the page has loaded the dataset before the
        // file is picked.
        page.WaitForAssertion(() => page.FindComponent<InputFile>(), Wait);
        page.FindComponent<InputFile>().UploadFiles(InputFileContent.CreateFromBinary(file, "data.xlsx"));
        // When a period is given, it fills the date input before validation.
        if (period != null) page.Find("input[type=date]").Change(period);
        // The first admin button is Validate & Continue; callers wait for its outcome themselves.
        page.Find("button.admin-btn").Click();
        return page;
    }

    /// <summary>Upload (confirming the re-upload of an Active dataset) and load, in a circuit of its own.</summary>
    async Task LoadAsync(int key, byte[] file, string? period = null)
    {
        // A separate PageContext per load leaves the caller's context and rendered pages
        // untouched, and it is disposed when the load ends.
        using var ctx = new PageContext(app);
        // The status is read before uploading, because only an Active dataset shows the extra
        // confirmation step.
        var active = (await ctx.Get<ConfigService>().GetDatasetAsync(key))!.Status == "Active";
        var up = Upload(ctx, key, file, period);
        if (active)
        {
            // The &amp; is there because Markup is HTML-encoded.
            up.WaitForAssertion(() => Assert.Contains("Confirm &amp; Continue to Review", up.Markup), Wait);
            up.Find("button.admin-btn").Click();
        }
        up.WaitForAssertion(() => Assert.Contains("Workbook validated successfully.", up.Markup), Wait);
        ReviewAndLoad(ctx, key);
    }

    /// <summary>Review page: confirms the inferred schema and loads.</summary>
    static IRenderedComponent<DataLoadReview> ReviewAndLoad(PageContext ctx, int key)
    {
        var page = ctx.Render<DataLoadReview>(p => p.Add(x => x.DatasetKey, key));
        page.WaitForAssertion(() => Assert.Contains("Confirm &amp; Load Data", page.Markup), Wait);
        // Pressing the action button without touching the type selects accepts the inferred schema
        // as it stands.
        page.Find(".dl-review-actions button.admin-btn").Click();
        page.WaitForAssertion(() => Assert.Contains("Data loaded successfully.", page.Markup), Wait);
        return page;
    }

    async Task<object?> UserDataScalarAsync(string sql)
    {
        // Each call opens its own connection to the user-data database. ExecuteScalar returns the
        // first column of the first row, or null when there is no row.
        await using var conn = new SqlConnection(app.UserDataConnection);
        await conn.OpenAsync();
        await using var cmd = new SqlCommand(sql, conn);
        return await cmd.ExecuteScalarAsync();
    }

    [Fact]
    public async Task NewDataset_EmptyNameIsRefused_ThenCreatesTheDatasetAndDownloadsItsTemplate()
    {
        using var ctx = new PageContext(app);
        var page = ctx.Render<DataLoadNew>();
        page.WaitForAssertion(() => page.Find("button.admin-btn"), Wait);
        // Pressing Create with the name still empty must be refused with a message.
        page.Find("button.admin-btn").Click();
        page.WaitForAssertion(() => Assert.Contains("Please enter a dataset name.", page.Markup), Wait);

        // InvokeAsync runs the change and the click on the renderer's dispatcher.
        await page.InvokeAsync(() => page.Find("input[type=text]").Change("tdata new dataset"));
        await page.InvokeAsync(() => page.Find("button.admin-btn").Click());
        page.WaitForAssertion(() => Assert.Contains("created successfully.", page.Markup), Wait);

        var ds = (await ctx.Get<ConfigService>().GetAllDatasetsAsync()).Single(d => d.Name == "tdata new dataset");
        Assert.Contains($"Dataset {ds.DatasetCode} created successfully.", page.Find(".dl-success-banner").TextContent);
        // A set TemplateIssuedDate shows that creating the dataset also issued its template, whose
        // download is checked next.
        Assert.NotNull(ds.TemplateIssuedDate);
        // The download goes through triggerFileDownload, with base64 content in argument 0 and the
        // file name in argument 2. Its Header holds the code in B4 and the name in B5, the same
        // cells Workbook fills for uploads.
        var download = ctx.JSInterop.Invocations.Single(i => i.Identifier == "triggerFileDownload");
        Assert.Equal($"{ds.DatasetCode}_Template.xlsx", download.Arguments[2]);
        using var wb = new XLWorkbook(new MemoryStream(Convert.FromBase64String((string)download.Arguments[0]!)));
        Assert.Equal(ds.DatasetCode, wb.Worksheet("Header").Cell("B4").GetString());
        Assert.Equal("tdata new dataset", wb.Worksheet("Header").Cell("B5").GetString());
    }

    [Fact]
    public async Task UploadReviewAndLoad_WritesTheTableAndConfig_ReuploadArchivesToHistory_StructureListsTypes()
    {
        using var ctx = new PageContext(app);
        var ds = await NewDatasetAsync(ctx, "tdata load");
        var config = ctx.Get<ConfigService>();
        var table = $"{ds.DatasetCode}_Customers";

        var upload = Upload(ctx, ds.DatasetKey, Workbook(ds.DatasetCode, [("C001", 3, 12.50m), ("C002", 5, 7.25m)]));
        upload.WaitForAssertion(() => Assert.Contains("Workbook validated successfully.", upload.Markup), Wait);
        // After validation the dataset waits in PendingReview until the review confirms the
        // schema.
        Assert.Equal("PendingReview", (await config.GetDatasetAsync(ds.DatasetKey))!.Status);

        ReviewAndLoad(ctx, ds.DatasetKey);
        // COUNT(*) comes back as int and matches the literal 2. Qty goes through Convert, so the
        // check does not depend on the width of the integer column.
        Assert.Equal(2, await UserDataScalarAsync($"SELECT COUNT(*) FROM dbo.[{table}]"));
        Assert.Equal(12.5m, await UserDataScalarAsync($"SELECT Amount FROM dbo.[{table}] WHERE CustCode = 'C001'"));
        Assert.Equal(5, Convert.ToInt32(await UserDataScalarAsync($"SELECT Qty FROM dbo.[{table}] WHERE CustCode = 'C002'")));
        var loaded = (await config.GetDatasetAsync(ds.DatasetKey))!;
        Assert.Equal("Active", loaded.Status);
        Assert.NotNull(loaded.DataSourceKey);
        var sheet = Assert.Single(await config.GetSheetsForDatasetAsync(ds.DatasetKey));
        Assert.Equal(table, sheet.PhysicalTableName);
        // The inferred types in column order: CustCode is text, Qty whole numbers, Amount
        // fractions and Since dates.
        Assert.Equal(["Text", "Integer", "Decimal", "Date"],
            (await config.GetColumnsForDatasetAsync(ds.DatasetKey)).OrderBy(c => c.ColumnOrder).Select(c => c.DataType));
        // The first load records one revision with RowCount 2.
        Assert.Equal(2, Assert.Single(await config.GetRevisionsForDatasetAsync(ds.DatasetKey)).RowCount);

        // Second upload of an Active dataset: confirm, then the old rows go to {table}_History as revision 1.
        await LoadAsync(ds.DatasetKey, Workbook(ds.DatasetCode, [("C001", 4, 20.5m), ("C002", 6, 8m), ("C003", 1, 1m)]));
        Assert.Equal(3, await UserDataScalarAsync($"SELECT COUNT(*) FROM dbo.[{table}]"));
        Assert.Equal(2, await UserDataScalarAsync($"SELECT COUNT(*) FROM dbo.[{table}_History] WHERE _RevisionNumber = 1"));
        Assert.Equal(12.5m, await UserDataScalarAsync($"SELECT Amount FROM dbo.[{table}_History] WHERE CustCode = 'C001'"));
        // Revision numbers 2 and 1 now exist; the newest load is revision 2.
        Assert.Equal([2, 1], (await config.GetRevisionsForDatasetAsync(ds.DatasetKey)).Select(r => r.RevisionNumber).OrderDescending());

        // The structure page shows the physical column types: Decimal becomes DECIMAL(18,4) NULL
        // and Date becomes DATE NULL.
        var structure = ctx.Render<DataLoadStructure>(p => p.Add(x => x.DatasetKey, ds.DatasetKey));
        structure.WaitForAssertion(() => Assert.Contains("dbo." + table, structure.Markup), Wait);
        Assert.Contains("DECIMAL(18,4) NULL", structure.Markup);
        Assert.Contains("DATE NULL", structure.Markup);
    }

    [Fact]
    public async Task Review_AColumnSetToInteger_LoadsItsFractionsAsNull_WithADataQualityNotice()
    {
        using var ctx = new PageContext(app);
        var ds = await NewDatasetAsync(ctx, "tdata notices");
        // The third row tests the limits: a 600-character code and a ten-digit amount.
        var upload = Upload(ctx, ds.DatasetKey, Workbook(ds.DatasetCode, [("C001", 1, 100.5m), ("C002", 2, 50.25m), (new string('C', 600), 3, 10000000000m)]));
        upload.WaitForAssertion(() => Assert.Contains("Workbook validated successfully.", upload.Markup), Wait);
        var page = ctx.Render<DataLoadReview>(p => p.Add(x => x.DatasetKey, ds.DatasetKey));
        page.WaitForAssertion(() => Assert.Contains("Confirm &amp; Load Data", page.Markup), Wait);
        // Index 2 is the Amount select, with columns in CustCode, Qty, Amount, Since order. As
        // Integer, C001's 100.5 cannot load, becomes NULL and is reported in the notice.
        page.FindAll("select.dl-type-select")[2].Change("Integer");
        page.Find(".dl-review-actions button.admin-btn").Click();
        page.WaitForAssertion(() => Assert.Contains("1 data quality notice:", page.Markup), Wait);
        Assert.Contains("value '100.5' is not a valid Integer and was loaded as empty (NULL).", page.Markup);
        Assert.Equal(DBNull.Value, await UserDataScalarAsync($"SELECT Amount FROM dbo.[{ds.DatasetCode}_Customers] WHERE CustCode = 'C001'"));
        // A ten-digit integer and a 600-character text load as they are.
        Assert.Equal(10000000000L, Convert.ToInt64(await UserDataScalarAsync($"SELECT Amount FROM dbo.[{ds.DatasetCode}_Customers] WHERE Qty = 3")));
        Assert.Equal(600, Convert.ToInt32(await UserDataScalarAsync($"SELECT LEN(CustCode) FROM dbo.[{ds.DatasetCode}_Customers] WHERE Qty = 3")));
    }

    [Fact]
    public async Task Upload_WorkbookOfAnotherDataset_IsRefused()
    {
        using var ctx = new PageContext(app);
        var ds = await NewDatasetAsync(ctx, "tdata wrong id");
        // DS-OTHER in B4 differs from the dataset's code, so validation refuses the workbook.
        var page = Upload(ctx, ds.DatasetKey, Workbook("DS-OTHER", [("C001", 1, 1m)]));
        page.WaitForAssertion(() => Assert.Contains(
            $"The Dataset ID in the workbook (DS-OTHER) does not match the expected ID ({ds.DatasetCode}).", page.Markup), Wait);
        // The status stays TemplateIssued, the status the dataset had on creation.
        Assert.Equal("TemplateIssued", (await ctx.Get<ConfigService>().GetDatasetAsync(ds.DatasetKey))!.Status);
    }

    [Fact]
    public async Task Reupload_WithAnAddedColumn_ShowsTheStructureMismatch()
    {
        using var ctx = new PageContext(app);
        var ds = await NewDatasetAsync(ctx, "tdata mismatch");
        // The first load makes the dataset Active with an approved four-column schema.
        await LoadAsync(ds.DatasetKey, Workbook(ds.DatasetCode, [("C001", 1, 1m)]));

        // Region is added as a fifth header, and the upload stops at the structure check.
        var page = Upload(ctx, ds.DatasetKey, Workbook(ds.DatasetCode, [("C001", 1, 1m)], extraColumn: "Region"));
        page.WaitForAssertion(() => Assert.Contains("Structure mismatch detected.", page.Markup), Wait);
        Assert.Contains("Sheet 'Customers': new column 'Region' not in approved schema.", page.Markup);
        // Only the first load's revision exists, so nothing was loaded.
        Assert.Single(await ctx.Get<ConfigService>().GetRevisionsForDatasetAsync(ds.DatasetKey));
    }

    [Fact]
    public async Task Review_AFailedLoadIsShownAndCanBeRetried_WithTheConfirmedTypeChanged()
    {
        using var ctx = new PageContext(app);
        var ds = await NewDatasetAsync(ctx, "tdata types");
        // 1E20 has 21 integer digits. DECIMAL(18,4) holds at most 14, so a load with Amount as
        // Decimal fails.
        var upload = Upload(ctx, ds.DatasetKey, Workbook(ds.DatasetCode, [("C001", 1, 100000000000000000000m), ("C002", 2, 2m)]));
        upload.WaitForAssertion(() => Assert.Contains("Workbook validated successfully.", upload.Markup), Wait);
        var page = ctx.Render<DataLoadReview>(p => p.Add(x => x.DatasetKey, ds.DatasetKey));
        // Four selects, one per column, show the review has finished inferring.
        page.WaitForAssertion(() => Assert.Equal(4, page.FindAll("select.dl-type-select").Count), Wait);

        // An amount too large for DECIMAL(18,4) fails the load; the dataset is marked Failed.
        page.Find(".dl-review-actions button.admin-btn").Click();
        // The failure text starts with "Load failed: " and is shown in the review page's error
        // element.
        page.WaitForAssertion(() => Assert.StartsWith("Load failed: ", page.Find(".login-error").TextContent), Wait);
        var failed = (await ctx.Get<ConfigService>().GetDatasetAsync(ds.DatasetKey))!;
        Assert.Equal("Failed", failed.Status);
        var list = ctx.Render<Dataloads>();
        // The list shows the stored error in a row of its own. The row is matched by the first
        // cell of the preceding row, which holds the dataset code.
        list.WaitForAssertion(() => Assert.Contains(failed.LastErrorMessage!, list.FindAll(".dl-error-row").Single(r =>
            r.Closest("tr")!.PreviousElementSibling!.QuerySelector("td")!.TextContent == ds.DatasetCode).TextContent), Wait);

        // With Amount confirmed as Text the same workbook loads.
        page.FindAll("select.dl-type-select")[2].Change("Text");
        // The review page stays usable after the failure, so the same rendered page retries with
        // the changed type.
        page.Find(".dl-review-actions button.admin-btn").Click();
        page.WaitForAssertion(() => Assert.Contains("Data loaded successfully.", page.Markup), Wait);
        // Stored as text, the amount reads back as '1E+20' rather than as expanded digits.
        Assert.Equal("1E+20", await UserDataScalarAsync($"SELECT Amount FROM dbo.[{ds.DatasetCode}_Customers] WHERE CustCode = 'C001'"));
        Assert.Equal("Active", (await ctx.Get<ConfigService>().GetDatasetAsync(ds.DatasetKey))!.Status);
    }

    [Fact]
    public async Task ChildSheetsOfOneParent_AreMergedIntoOneTableWithTheirSourceSheet()
    {
        using var ctx = new PageContext(app);
        var ds = await NewDatasetAsync(ctx, "tdata merged");
        using var wb = new XLWorkbook();
        var h = wb.Worksheets.Add("Header");
        h.Cell("B4").Value = ds.DatasetCode;
        h.Cell("B5").Value = "Sales";
        // Registry rows start at row 9. Customers is the root, while Jan and Feb name Customers in
        // column C, CustCode in D and their own Cust column in E, with display names Sales January
        // and Sales February.
        string[][] registry = [["Customers", "Customers", "", "", ""], ["Jan", "Sales January", "Customers", "CustCode", "Cust"], ["Feb", "Sales February", "Customers", "CustCode", "Cust"]];
        for (var r = 0; r < registry.Length; r++)
            for (var c = 0; c < 5; c++) h.Cell(9 + r, c + 1).Value = registry[r][c];
        // The first row of each sheet is its header. Customers has 2 data rows, Jan 2 and Feb 1.
        foreach (var (sheet, rows) in new[] { ("Customers", new[] { "CustCode", "C1", "C2" }), ("Jan", new[] { "Cust", "C1", "C2" }), ("Feb", new[] { "Cust", "C1" }) })
        {
            var ws = wb.Worksheets.Add(sheet);
            for (var r = 0; r < rows.Length; r++) ws.Cell(r + 1, 1).Value = rows[r];
        }
        using var ms = new MemoryStream();
        wb.SaveAs(ms);

        var upload = Upload(ctx, ds.DatasetKey, ms.ToArray());
        upload.WaitForAssertion(() => Assert.Contains("Workbook validated successfully.", upload.Markup), Wait);
        var review = ctx.Render<DataLoadReview>(p => p.Add(x => x.DatasetKey, ds.DatasetKey));
        // The review merges the two child sheets into one Sales table and adds a _SourceSheet
        // column for each row's origin.
        review.WaitForAssertion(() => Assert.Contains("Sales (merged: Sales February, Sales January)", review.Markup), Wait);
        Assert.Contains("_SourceSheet", review.Markup);
        review.Find(".dl-review-actions button.admin-btn").Click();
        review.WaitForAssertion(() => Assert.Contains("Data loaded successfully.", review.Markup), Wait);

        var table = $"{ds.DatasetCode}_Sales";
        // _SourceSheet holds the sheet's display name, so the 2 January rows are counted by 'Sales
        // January'.
        Assert.Equal(2, await UserDataScalarAsync($"SELECT COUNT(*) FROM dbo.[{table}] WHERE _SourceSheet = 'Sales January'"));
        Assert.Equal(1, await UserDataScalarAsync($"SELECT COUNT(*) FROM dbo.[{table}] WHERE _SourceSheet = 'Sales February' AND Cust = 'C1'"));
        Assert.Equal(2, await UserDataScalarAsync($"SELECT COUNT(*) FROM dbo.[{ds.DatasetCode}_Customers]"));
        var sheets = await ctx.Get<ConfigService>().GetSheetsForDatasetAsync(ds.DatasetKey);
        // There are three sheet records, and Jan and Feb both point to the one _Sales table.
        Assert.Equal([$"{ds.DatasetCode}_Customers", table, table], sheets.OrderBy(x => x.SheetOrder).Select(x => x.PhysicalTableName));
        // RowCount 5 totals every sheet: Customers 2 + Jan 2 + Feb 1.
        Assert.Equal(5, Assert.Single(await ctx.Get<ConfigService>().GetRevisionsForDatasetAsync(ds.DatasetKey)).RowCount);

        // The same workbook uploads again: the group's stored columns match its members' headers.
        await LoadAsync(ds.DatasetKey, ms.ToArray());
        // A second revision shows the repeat upload passed the structure check and loaded.
        Assert.Equal(2, (await ctx.Get<ConfigService>().GetRevisionsForDatasetAsync(ds.DatasetKey)).Count);
    }

    [Fact]
    public async Task Review_IsForAdminsOnly_APowerUserUploadsButIsDeniedTheReview()
    {
        await TestData.UserAsync(app, "tdata-power");
        // The user is made a power user in a separate scope before a page context acts as them.
        using (var scope = app.Factory.Services.CreateScope())
        {
            var cfg = scope.ServiceProvider.GetRequiredService<ConfigService>();
            var user = (await cfg.GetUserAsync("tdata-power"))!;
            user.IsPowerUser = true;
            await cfg.SaveUserAsync(user);
        }
        using var ctx = new PageContext(app, "tdata-power");
        // Creating and uploading both succeed for a power user; only the review refuses.
        var ds = await NewDatasetAsync(ctx, "tdata power");
        var upload = Upload(ctx, ds.DatasetKey, Workbook(ds.DatasetCode, [("C001", 1, 1m)]));
        upload.WaitForAssertion(() => Assert.Contains("Workbook validated successfully.", upload.Markup), Wait);
        var review = ctx.Render<DataLoadReview>(p => p.Add(x => x.DatasetKey, ds.DatasetKey));
        // The denial is asserted straight after render, without waiting.
        Assert.Contains("Access Denied", review.Markup);
        // With no buttons, there is no way to confirm the load.
        Assert.Empty(review.FindAll("button"));
    }

    /// <summary>
    /// Finds the row whose first cell equals code and clicks the button whose trimmed label
    /// matches. First throws if either is missing.
    /// </summary>
    static void RowButton(IRenderedComponent<Dataloads> page, string code, string label) =>
        page.FindAll("tbody tr").First(r => r.QuerySelector("td")?.TextContent == code)
            .QuerySelectorAll("button").First(b => b.TextContent.Trim() == label).Click();

    [Fact]
    public async Task DataLoadsList_ShowsTheRevisionHistory_AndDeletesAnOldRevisionWithItsHistoryRows()
    {
        using var ctx = new PageContext(app);
        var ds = await NewDatasetAsync(ctx, "tdata history");
        var table = $"{ds.DatasetCode}_Customers";
        // Two loads give revisions 1 and 2. The second carries the period 2026-02-01, which the
        // history shows as 01 Feb 2026.
        await LoadAsync(ds.DatasetKey, Workbook(ds.DatasetCode, [("C001", 1, 1m)]));
        await LoadAsync(ds.DatasetKey, Workbook(ds.DatasetCode, [("C001", 2, 2m), ("C002", 3, 3m)]), period: "2026-02-01");

        var page = ctx.Render<Dataloads>();
        page.WaitForAssertion(() => Assert.Contains(ds.DatasetCode, page.Markup), Wait);
        RowButton(page, ds.DatasetCode, "History");
        page.WaitForAssertion(() => Assert.Equal(2, page.FindAll(".dl-history-table tbody tr").Count), Wait);
        // Revision 2 is current, loaded by admin, and has no button, so it cannot be deleted from
        // here.
        var current = page.FindAll(".dl-history-table tbody tr").Single(r => r.QuerySelector(".dl-history-revnum")!.TextContent == "2");
        Assert.Contains("current", current.TextContent);
        Assert.Contains("admin", current.TextContent);
        Assert.Contains("01 Feb 2026", current.TextContent);
        Assert.Null(current.QuerySelector("button"));

        // Revision 1's button opens a confirmation modal. Its danger button confirms, and the
        // click is retried until the modal appears.
        page.FindAll(".dl-history-table tbody tr").Single(r => r.QuerySelector(".dl-history-revnum")!.TextContent == "1")
            .QuerySelector("button")!.Click();
        page.WaitForAssertion(() => page.Find(".admin-modal button.admin-btn-danger").Click(), Wait);
        page.WaitForAssertion(() => Assert.Single(page.FindAll(".dl-history-table tbody tr")), Wait);
        // Deleting revision 1 removes its archived rows from _History and leaves the two live
        // rows.
        Assert.Equal(0, await UserDataScalarAsync($"SELECT COUNT(*) FROM dbo.[{table}_History]"));
        Assert.Equal(2, await UserDataScalarAsync($"SELECT COUNT(*) FROM dbo.[{table}]"));
        Assert.Equal(2, Assert.Single(await ctx.Get<ConfigService>().GetRevisionsForDatasetAsync(ds.DatasetKey)).RevisionNumber);

        // The next upload archives revision 2's rows under its own number, where the trend and matrix reports read them.
        await LoadAsync(ds.DatasetKey, Workbook(ds.DatasetCode, [("C009", 9, 9m)]));
        // Revision 2's two rows (C001 and C002) are now in _History under number 2.
        Assert.Equal(2, await UserDataScalarAsync($"SELECT COUNT(*) FROM dbo.[{table}_History] WHERE _RevisionNumber = 2"));
    }

    [Fact]
    public async Task DataLoadsList_EditRefusesAnEmptyName_GeneratesATemplate_DeleteIsBlockedByASnapshotThenRemovesDatasetTemplateAndTables()
    {
        using var ctx = new PageContext(app);
        var ds = await NewDatasetAsync(ctx, "tdata generate");
        await LoadAsync(ds.DatasetKey, Workbook(ds.DatasetCode, [("C001", 1, 1m)]));
        var config = ctx.Get<ConfigService>();
        // Loading has created both the live table and its _History table.
        Assert.Equal(2, await UserDataScalarAsync(
            $"SELECT COUNT(*) FROM sys.tables WHERE name IN ('{ds.DatasetCode}_Customers', '{ds.DatasetCode}_Customers_History')"));
        var page = ctx.Render<Dataloads>();
        page.WaitForAssertion(() => Assert.Contains(ds.DatasetCode, page.Markup), Wait);

        RowButton(page, ds.DatasetCode, "Edit");
        // A name of only spaces counts as empty.
        page.WaitForAssertion(() => page.Find(".admin-modal input").Change("  "), Wait);
        page.Find(".admin-modal button.admin-btn").Click();
        // The required-name error is asserted without waiting.
        Assert.Contains("Dataset Name is required.", page.Find(".admin-modal .login-error").TextContent);
        page.Find(".admin-modal input").Change("tdata renamed");
        // The second modal input is the description, checked below through ConfigService.
        page.FindAll(".admin-modal input")[1].Change("described");
        page.Find(".admin-modal button.admin-btn").Click();
        page.WaitForAssertion(() => Assert.Contains("tdata renamed", page.Find("tbody").TextContent), Wait);
        Assert.Equal("described", (await config.GetDatasetAsync(ds.DatasetKey))!.Description);

        RowButton(page, ds.DatasetCode, "Generate Template");
        // Generate Template asks for confirmation, then navigates to the new template's levels
        // page.
        page.WaitForAssertion(() => page.Find(".admin-modal button.admin-btn").Click(), Wait);
        var nav = ctx.Services.GetRequiredService<NavigationManager>();
        page.WaitForAssertion(() => Assert.Matches(@"/admin/templates/\d+/levels$", nav.Uri), Wait);
        // The template key is the URL segment just before /levels.
        var templateKey = int.Parse(nav.Uri.Split('/')[^2]);
        var level = Assert.Single(await config.GetTemplateLevelsAsync(templateKey));
        Assert.Equal($"{ds.DatasetCode}_Customers", level.TableName);
        // The generated single level points at the Customers table, with CustCode as its primary
        // key.
        Assert.Equal("CustCode", level.PrimaryKeyField);

        // A snapshot on the generated template blocks the delete; nothing is removed.
        var snapshot = new ConfigSnapshotDefinition { TemplateKey = templateKey, LevelKey = level.LevelKey, Name = "tdata blocker", DayReference = "1" };
        await config.CreateSnapshotDefinitionAsync(snapshot);
        // The page is rendered again, so the delete runs with the snapshot in place.
        page = ctx.Render<Dataloads>();
        page.WaitForAssertion(() => Assert.Contains(ds.DatasetCode, page.Markup), Wait);
        RowButton(page, ds.DatasetCode, "Delete");
        // The warning list shows the dataset's current name before the delete is confirmed.
        page.WaitForAssertion(() => Assert.Contains("tdata renamed", page.Find(".admin-warning-list").TextContent), Wait);
        page.Find(".admin-modal button.admin-btn-danger").Click();
        page.WaitForAssertion(() => Assert.Equal(
            "Cannot delete — the following snapshot definitions use a template that depends on this data source: tdata blocker",
            page.Find(".admin-modal .login-error").TextContent), Wait);
        // After the refused delete, both the dataset and its table still exist.
        Assert.NotNull(await config.GetDatasetAsync(ds.DatasetKey));
        Assert.Equal(1, await UserDataScalarAsync($"SELECT COUNT(*) FROM dbo.[{ds.DatasetCode}_Customers]"));

        await config.DeleteSnapshotDefinitionAsync(snapshot.SnapshotKey);
        // With the snapshot gone, the same modal's danger button is pressed again.
        page.Find(".admin-modal button.admin-btn-danger").Click();
        page.WaitForAssertion(() => Assert.DoesNotContain(page.FindAll("tbody tr > td:first-child"), td => td.TextContent == ds.DatasetCode), Wait);
        // The delete removes the dataset and its generated template, and the check below shows
        // both physical tables are gone.
        Assert.Null(await config.GetDatasetAsync(ds.DatasetKey));
        Assert.Empty((await config.GetAllTemplatesAsync()).Where(t => t.TemplateKey == templateKey));
        Assert.Equal(0, await UserDataScalarAsync(
            $"SELECT COUNT(*) FROM sys.tables WHERE name IN ('{ds.DatasetCode}_Customers', '{ds.DatasetCode}_Customers_History')"));
    }
}
