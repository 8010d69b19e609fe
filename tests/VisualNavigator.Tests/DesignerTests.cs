/*
 * Drives the dashboard designer's admin pages through rendered components and checks both the
 * markup and what ConfigService has stored afterwards. Each test builds its own template with
 * TemplateAsync, renders one page through Open, and works it with the small helpers that find
 * buttons, selects and inputs by visible text, option value or placeholder. Changes go through the
 * page, and the test then reads them back from the service in this test's own scope. Some tests
 * first create tables directly in a SQL Server database, or register extra data sources and
 * datasets, so the pages have something to list. One test changes the appearance settings that all
 * the tests use and restores them in a finally block.
 */
using System.Text.Json;
using AngleSharp.Dom;
using Microsoft.AspNetCore.Components;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.DependencyInjection;
using VisualNavigator.Components.Pages.Admin;
using VisualNavigator.ConfigModels;
using VisualNavigator.Services;

namespace VisualNavigator.Tests;

/// <summary>The dashboard designer pages on templates of their own over the seeded data source.</summary>
[Collection("app")]
public class DesignerTests(AppFixture app) : IDisposable
{
    /// <summary>
    /// xUnit makes a new class instance for each test, so each test gets a fresh service scope, and
    /// Dispose ends it when the test finishes.
    /// </summary>
    readonly IServiceScope scope = app.Factory.Services.CreateScope();
    /// <summary>
    /// Resolved from this test's scope on every access, so the service reads see what the pages
    /// saved.
    /// </summary>
    ConfigService Cfg => scope.ServiceProvider.GetRequiredService<ConfigService>();
    public void Dispose() => scope.Dispose();

    /// <summary>
    /// Upper bound for WaitForAssertion when a page fills in its content after an awaited load.
    /// </summary>
    static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

    /// <summary>A template on the seeded source: Region (1) → Store (2), with the fields the pickers offer.</summary>
    async Task<(int T, int Region, int Store)> TemplateAsync(string name, bool levels = true, int? source = null)
    {
        // Supplies the seeded data source key, which is used when no source is passed.
        var seed = await TestData.EnsureAsync(app);
        var cfg = Cfg;
        // The template is owned by the "admin" user; the ! means a missing admin user fails here
        // with a NullReferenceException.
        var t = new ConfigDashboardTemplate { Name = name, DataSourceKey = source ?? seed.DataSourceKey, CreatedByUserKey = (await cfg.GetUserAsync("admin"))!.UserKey, CreatedDate = DateTime.Now };
        // The template key is read from the object after saving, so the save must fill it in
        // before the levels can point at it.
        await cfg.SaveTemplateAsync(t);
        // With levels turned off, the two level keys come back as 0 and must not be used.
        if (!levels) return (t.TemplateKey, 0, 0);
        var region = new ConfigTemplateLevel { TemplateKey = t.TemplateKey, SchemaName = "dbo", TableName = "Region", DisplayName = "Region", LevelOrder = 1, PrimaryKeyField = "RegionId", DefaultFieldDisplayStyle = "twocol" };
        var store = new ConfigTemplateLevel { TemplateKey = t.TemplateKey, SchemaName = "dbo", TableName = "Store", DisplayName = "Store", LevelOrder = 2, PrimaryKeyField = "StoreId", DefaultFieldDisplayStyle = "twocol" };
        await cfg.SaveTemplateLevelAsync(region);
        await cfg.SaveTemplateLevelAsync(store);
        // Field orders run 1 to 4 through ++order: Region.Name is 1, then Store.Name 2,
        // Store.Sales 3 and Store.OpenedOn 4. Later tests count on Store already having Name,
        // Sales and OpenedOn.
        var order = 0;
        foreach (var (l, f) in new[] { (region, "Name"), (store, "Name"), (store, "Sales"), (store, "OpenedOn") })
            await cfg.SaveLevelFieldAsync(new ConfigTemplateLevelField { LevelKey = l.LevelKey, FieldName = f, DisplayName = f, ShowOnTile = true, FieldOrder = ++order });
        // Level keys are read after their saves too, for the same reason as the template key.
        return (t.TemplateKey, region.LevelKey, store.LevelKey);
    }

    /// <summary>
    /// Renders the page with the given parameters, then waits up to Wait for the "Loading..."
    /// marker to leave the markup, so later finds see the loaded page and not the placeholder.
    /// </summary>
    static IRenderedComponent<T> Open<T>(PageContext ctx, Action<ComponentParameterCollectionBuilder<T>> ps) where T : IComponent
    {
        // The page is rendered in the caller's PageContext, which the caller disposes.
        var page = ctx.Render(ps);
        // If the marker is still there after ten seconds, the test fails here and not at a later,
        // less clear find.
        page.WaitForAssertion(() => Assert.DoesNotContain("Loading...", page.Markup), Wait);
        return page;
    }

    /// <summary>
    /// Matches the trimmed text exactly, so "Save" does not match "Saving...". First throws when no
    /// button matches, and that fails the test.
    /// </summary>
    static IElement Button<T>(IRenderedComponent<T> p, string text) where T : IComponent =>
        p.FindAll("button").First(b => b.TextContent.Trim() == text);

    /// <summary>The first select that offers the value.</summary>
    static IElement Select<T>(IRenderedComponent<T> p, string value, int skip = 0) where T : IComponent =>
        p.FindAll("select").Where(s => Options(s).Contains(value)).Skip(skip).First();

    /// <summary>
    /// An option with no value attribute gives "", so an empty placeholder option shows up as "" at
    /// the front of the expected lists.
    /// </summary>
    static string[] Options(IElement select) => select.QuerySelectorAll("option").Select(o => o.GetAttribute("value") ?? "").ToArray();

    /// <summary>
    /// Finds the input by its placeholder text; Find throws when nothing matches.
    /// </summary>
    static IElement Input<T>(IRenderedComponent<T> p, string placeholder) where T : IComponent => p.Find($"input[placeholder='{placeholder}']");

    /// <summary>
    /// Joins the text of every validation message with spaces and gives "" when there are none, so
    /// Assert.Equal checks the whole message.
    /// </summary>
    static string Error<T>(IRenderedComponent<T> p) where T : IComponent => string.Join(" ", p.FindAll(".login-error").Select(e => e.TextContent.Trim()));

    /// <summary>
    /// Clicks the first button with that exact text using empty mouse event arguments. Pages with
    /// several same-named buttons need a row-scoped find.
    /// </summary>
    static Task Click<T>(IRenderedComponent<T> p, string text) where T : IComponent => Button(p, text).ClickAsync(new());

    [Fact]
    public async Task LevelsPageAddsALevelOnATableOfTheSourceWithItsDetectedKey()
    {
        // Starting with no levels means the level added here is the only one, which Assert.Single
        // then checks.
        var (t, _, _) = await TemplateAsync("DZ Levels", levels: false);
        using var ctx = new PageContext(app);
        var page = Open<TemplateLevels>(ctx, ps => ps.Add(p => p.TemplateKey, t));
        await Click(page, "+ Add Level");
        // Saving before a display name is entered must be refused with a validation message.
        await Click(page, "Save");
        Assert.Equal("Please enter a display name.", Error(page));
        await Input(page, "e.g. Projects").ChangeAsync("Regions");
        // The table dropdown is found by the value dbo.Region, and it must also list the seeded
        // dbo.Store table.
        Assert.Contains("dbo.Store", Options(Select(page, "dbo.Region")));
        await Select(page, "dbo.Region").ChangeAsync("dbo.Region");
        // Picking the table shows the primary key the designer found for it.
        Assert.Contains("Primary key: RegionId", page.Find(".admin-modal").TextContent);
        await Click(page, "Save");

        var level = Assert.Single(await Cfg.GetTemplateLevelsAsync(t));
        // DataSourceKey stays null because the level reads from the template's own source. Compare
        // the other-source test, where it holds that source's key.
        Assert.Equal(("dbo", "Region", "RegionId", 1, (int?)null), (level.SchemaName, level.TableName, level.PrimaryKeyField, level.LevelOrder, level.DataSourceKey));
        Assert.Contains("Regions", page.Find("table").TextContent);
    }

    /// <summary>
    /// Creates a keyless table in the seed database, then checks that the designer asks for a key
    /// and only saves once one is chosen by hand.
    /// </summary>
    [Fact] // no primary key in the catalogue → the designer picks one from the columns
    public async Task LevelOnATableWithoutPrimaryKeyTakesTheKeyPickedByHand()
    {
        var seed = await TestData.EnsureAsync(app);
        // The table goes straight into the seed database, so the levels page finds it when it
        // reads that source's tables.
        await using (var conn = new SqlConnection(app.DataSourceConnection(seed.Database)))
        {
            await conn.OpenAsync();
            await new SqlCommand("CREATE TABLE dbo.DzVisit (VisitId INT NOT NULL, StoreId INT NOT NULL, VisitedOn DATE NULL)", conn).ExecuteNonQueryAsync();
        }
        var (t, _, _) = await TemplateAsync("DZ Keyless", levels: false);
        using var ctx = new PageContext(app);
        var page = Open<TemplateLevels>(ctx, ps => ps.Add(p => p.TemplateKey, t));
        await Click(page, "+ Add Level");
        await Input(page, "e.g. Projects").ChangeAsync("Visits");
        await Select(page, "dbo.DzVisit").ChangeAsync("dbo.DzVisit");
        Assert.Contains("No primary key detected", page.Markup);
        // With no key detected, the picker offers an empty choice and then every column of the
        // table in declaration order.
        Assert.Equal(["", "VisitId", "StoreId", "VisitedOn"], Options(Select(page, "VisitId")));
        await Click(page, "Save");
        // Saving with the empty key choice must be refused.
        Assert.Equal("Please select a primary key field.", Error(page));
        await Select(page, "VisitId").ChangeAsync("VisitId");
        await Click(page, "Save");

        var level = Assert.Single(await Cfg.GetTemplateLevelsAsync(t));
        Assert.Equal(("DzVisit", "VisitId"), (level.TableName, level.PrimaryKeyField));
    }

    /// <summary>
    /// Registers a second SQL Server source on its own database, then checks that both the level's
    /// table list and the field import read from that database.
    /// </summary>
    [Fact] // a level on another SQL Server source lists and imports that source's table
    public async Task LevelOnAnotherDataSourceIsReadFromThatSource()
    {
        // A separate database for this source, holding a single table with VisitNo as its primary
        // key.
        await using (var conn = new SqlConnection(app.DataSourceConnection("VnDesignOther")))
        {
            await conn.OpenAsync();
            await new SqlCommand("CREATE TABLE dbo.Visit (VisitNo INT NOT NULL PRIMARY KEY, Note NVARCHAR(50) NULL)", conn).ExecuteNonQueryAsync();
        }
        // The record stores the password encrypted with the app's own DataSourceEncryptionService,
        // so the app can decrypt it when it connects.
        var other = new ConfigDataSource
        {
            Name = "DZ Other", ProviderType = "SqlServer", ServerName = $"localhost,{app.SqlPort}", DatabaseName = "VnDesignOther", Username = "sa",
            PasswordHash = app.Service<DataSourceEncryptionService>().Encrypt("x"), CreatedByUserKey = 1, CreatedDate = DateTime.Now
        };
        await Cfg.SaveDataSourceAsync(other);
        var (t, _, _) = await TemplateAsync("DZ Other source", levels: false);
        using var ctx = new PageContext(app);
        var page = Open<TemplateLevels>(ctx, ps => ps.Add(p => p.TemplateKey, t));
        await Click(page, "+ Add Level");
        // The source dropdown's option values are data source keys; choosing one reloads the table
        // list from that source.
        await Select(page, other.DataSourceKey.ToString()).ChangeAsync(other.DataSourceKey.ToString());
        // Only dbo.Visit is listed, showing the list comes from the other database and not the
        // seeded one.
        Assert.Equal(["dbo.Visit"], Options(Select(page, "dbo.Visit")));
        await Input(page, "e.g. Projects").ChangeAsync("Visits");
        await Select(page, "dbo.Visit").ChangeAsync("dbo.Visit");
        await Click(page, "Save");
        var level = Assert.Single(await Cfg.GetTemplateLevelsAsync(t));
        // The level keeps the other source's key, and its key field VisitNo was found in that
        // database's catalogue.
        Assert.Equal((other.DataSourceKey, "VisitNo"), (level.DataSourceKey, level.PrimaryKeyField));

        var fields = Open<TemplateLevelFields>(ctx, ps => ps.Add(p => p.TemplateKey, t).Add(p => p.LevelKey, level.LevelKey));
        await Click(fields, "⬇ Import Fields from Table");
        // The two imported fields are the Visit table's two columns, VisitNo and Note, read from
        // the other source.
        Assert.Contains("✓ Imported 2 new field(s).", fields.Markup);
    }

    [Fact] // editing a level keeps what its fields page set (the title label)
    public async Task EditingALevelKeepsItsTitleLabelSetting()
    {
        var (t, region, _) = await TemplateAsync("DZ Level edit");
        var level = (await Cfg.GetTemplateLevelAsync(region))!;
        // The title label is switched on through the service, as the fields page would do it.
        // Saving from the levels dialog must not reset it.
        level.ShowTitleLabel = true;
        await Cfg.SaveTemplateLevelAsync(level);
        using var ctx = new PageContext(app);
        var page = Open<TemplateLevels>(ctx, ps => ps.Add(p => p.TemplateKey, t));
        // The first body row is Region, since it has level order 1.
        await page.FindAll("tbody tr")[0].QuerySelectorAll("button").Single(b => b.TextContent == "Edit").ClickAsync(new());
        Assert.Contains("Primary key: RegionId", page.Find(".admin-modal").TextContent);
        await Input(page, "e.g. Projects").ChangeAsync("Regions");
        await Click(page, "Save");

        var saved = (await Cfg.GetTemplateLevelAsync(region))!;
        // Only the display name changed; the key and the title label survive the dialog save.
        Assert.Equal(("Regions", "RegionId", true), (saved.DisplayName, saved.PrimaryKeyField, saved.ShowTitleLabel));
    }

    [Fact] // deleting a level takes its fields and joins with it
    public async Task DeletingALevelRemovesItsFieldsAndJoins()
    {
        var (t, region, store) = await TemplateAsync("DZ Delete level");
        // Gives the Store level a join so the delete can be checked for removing it too.
        await Cfg.SaveLevelRelationshipAsync(new ConfigTemplateLevelRelationship { LevelKey = store, ParentFieldExpression = "RegionId", ChildFieldExpression = "RegionId", JoinOrder = 1 });
        using var ctx = new PageContext(app);
        var page = Open<TemplateLevels>(ctx, ps => ps.Add(p => p.TemplateKey, t));
        // The second row is Store (level order 2). Delete opens a confirmation modal, and its
        // danger button carries out the delete.
        await page.FindAll("tbody tr")[1].QuerySelectorAll("button").Single(b => b.TextContent == "Delete").ClickAsync(new());
        await page.Find(".admin-modal button.admin-btn-danger").ClickAsync(new());

        // Only Region is left, and Store's four fields and its join are gone with it.
        Assert.Equal([region], (await Cfg.GetTemplateLevelsAsync(t)).Select(l => l.LevelKey));
        Assert.Empty(await Cfg.GetLevelFieldsAsync(store));
        Assert.Empty(await Cfg.GetLevelRelationshipsAsync(store));
        Assert.Single(page.FindAll("tbody tr"));
    }

    [Fact] // levels swap places with the arrows
    public async Task LevelArrowsSwapTheOrderOfTwoLevels()
    {
        var (t, region, store) = await TemplateAsync("DZ Level order");
        using var ctx = new PageContext(app);
        var page = Open<TemplateLevels>(ctx, ps => ps.Add(p => p.TemplateKey, t));
        // ▼ on the Region row swaps the level orders of the two levels, so Store becomes 1 and
        // Region 2.
        await page.FindAll("tbody tr")[0].QuerySelectorAll("button").Single(b => b.TextContent == "▼").ClickAsync(new());
        var levels = await Cfg.GetTemplateLevelsAsync(t);
        Assert.Equal([(store, 1), (region, 2)], levels.OrderBy(l => l.LevelOrder).Select(l => (l.LevelKey, l.LevelOrder)));
        // The table is redrawn in the new order: the first row's second cell now reads Store.
        Assert.Equal("Store", page.Find("tbody tr td:nth-child(2)").TextContent);
    }

    [Fact] // on a workbook dataset's source the table list keeps to that dataset's tables, history tables on request
    public async Task LevelTablesOnAWorkbookSourceAreThatDatasetsOwn()
    {
        // Three tables: one dataset table with the DZQ_ prefix, its history table, and an
        // unrelated table that must never be listed.
        await using (var conn = new SqlConnection(app.DataSourceConnection("VnDesignWorkbook")))
        {
            await conn.OpenAsync();
            foreach (var sql in new[] { "CREATE TABLE dbo.DZQ_Sites (SiteId INT NOT NULL PRIMARY KEY, Name NVARCHAR(50) NULL)",
                         "CREATE TABLE dbo.DZQ_Sites_History (SiteId INT NOT NULL, RevisionKey INT NOT NULL)", "CREATE TABLE dbo.Other (Id INT NOT NULL PRIMARY KEY)" })
                await new SqlCommand(sql, conn).ExecuteNonQueryAsync();
        }
        // No ProviderType is set on this source, unlike the other-source test.
        var ds = new ConfigDataSource
        {
            Name = "DZ Workbook", ServerName = $"localhost,{app.SqlPort}", DatabaseName = "VnDesignWorkbook", Username = "sa",
            PasswordHash = app.Service<DataSourceEncryptionService>().Encrypt("x"), CreatedByUserKey = 1, CreatedDate = DateTime.Now
        };
        await Cfg.SaveDataSourceAsync(ds);
        // Binds dataset code DZQ to this source, and that makes the levels page narrow the table
        // list to the dataset's tables.
        await Cfg.CreateDatasetAsync(new ConfigDataLoadDataset { DatasetCode = "DZQ", Name = "DZ workbook", CreatedByUserKey = 1, DataSourceKey = ds.DataSourceKey });
        // The template is built on the workbook source and not on the seeded one.
        var (t, _, _) = await TemplateAsync("DZ Workbook levels", levels: false, source: ds.DataSourceKey);
        using var ctx = new PageContext(app);
        var page = Open<TemplateLevels>(ctx, ps => ps.Add(p => p.TemplateKey, t));
        await Click(page, "+ Add Level");
        // By default only the dataset's main table is offered; dbo.Other and the history table are
        // left out.
        Assert.Equal(["dbo.DZQ_Sites"], Options(Select(page, "dbo.DZQ_Sites")));
        // The modal's checkbox adds the dataset's history tables to the list, and dbo.Other still
        // stays out.
        await page.Find(".admin-modal input[type=checkbox]").ChangeAsync(true);
        Assert.Equal(["dbo.DZQ_Sites", "dbo.DZQ_Sites_History"], Options(Select(page, "dbo.DZQ_Sites")));
    }

    [Fact]
    public async Task FieldsPageImportsNewColumnsAndValidationFlagsAFieldTheTableLacksButNotAComputedOne()
    {
        var (t, _, store) = await TemplateAsync("DZ Fields");
        // A computed field on Sales with a fixed second operand. It has no table column, and
        // validation below must not flag it.
        await Cfg.SaveLevelComputedFieldAsync(new ConfigLevelComputedField { LevelKey = store, FieldAlias = ComputedFieldAliasHelper.Generate(), DisplayName = "Margin", FieldA = "Sales", FieldBType = "fixed", FieldB = "2" });
        // A field for a column Store does not have. FieldOrder 9 puts it after the four seeded
        // fields, so anything imported later has an order above 9.
        await Cfg.SaveLevelFieldAsync(new ConfigTemplateLevelField { LevelKey = store, FieldName = "Retired", DisplayName = "Retired", FieldOrder = 9 });
        using var ctx = new PageContext(app);
        var page = Open<TemplateLevelFields>(ctx, ps => ps.Add(p => p.TemplateKey, t).Add(p => p.LevelKey, store));
        await Click(page, "⬇ Import Fields from Table");
        // Store has six columns: StoreId, RegionId, Name, Sales, IsOpen and OpenedOn. Name, Sales
        // and OpenedOn already exist, so only three are new.
        Assert.Contains("✓ Imported 3 new field(s).", page.Markup);
        // Filtering on FieldOrder > 9 keeps just the imported fields, in the order they were
        // added.
        var added = (await Cfg.GetLevelFieldsAsync(store)).Where(f => f.FieldOrder > 9).OrderBy(f => f.FieldOrder).ToList();
        Assert.Equal(["StoreId", "RegionId", "IsOpen"], added.Select(f => f.FieldName));
        // Imported fields are shown on the tile and in the list, but not in the tooltip.
        Assert.All(added, f => Assert.True(f.ShowOnTile && f.ShowInList && !f.ShowOnTooltip));
        // The display name is built from the column name: StoreId becomes "Store ID".
        Assert.Equal("Store ID", added[0].DisplayName);

        await Click(page, "✓ Validate Fields");
        // Only Retired is counted as missing; the computed field is not reported.
        page.WaitForAssertion(() => Assert.Contains("1 field not found in dbo.Store:", Error(page)), Wait);
        // The button in the flagged field's list item removes that field, and validation then
        // passes.
        await page.Find(".login-error li button").ClickAsync(new());
        page.WaitForAssertion(() => Assert.Contains("✓ All fields validated", page.Markup), Wait);
        Assert.DoesNotContain(await Cfg.GetLevelFieldsAsync(store), f => f.FieldName == "Retired");
    }

    [Fact] // the field dialog renames a field
    public async Task FieldDialogRenamesAFieldButNotToNothing()
    {
        var (t, _, store) = await TemplateAsync("DZ Field edit");
        using var ctx = new PageContext(app);
        var page = Open<TemplateLevelFields>(ctx, ps => ps.Add(p => p.TemplateKey, t).Add(p => p.LevelKey, store));
        await page.FindAll("tbody tr").First(r => r.TextContent.Contains("Sales")).QuerySelectorAll("button").Single(b => b.TextContent == "Edit").ClickAsync(new());
        // A single space counts as no name, so the display name is checked after trimming.
        await Input(page, "e.g. Project Code").ChangeAsync(" ");
        await Click(page, "Save");
        Assert.Equal("Please enter a display name.", Error(page));
        await Input(page, "e.g. Project Code").ChangeAsync("Turnover");
        await Click(page, "Save");

        // The rename changes only the display name; FieldName stays Sales.
        Assert.Equal("Turnover", (await Cfg.GetLevelFieldsAsync(store)).Single(f => f.FieldName == "Sales").DisplayName);
        Assert.Contains("Turnover", page.Find("table").TextContent);
    }

    [Fact] // measures rolling up into the level get visibility rows the designer can switch on
    public async Task FieldsPageShowsAMeasureOfALowerLevelAndSavesItsTileVisibility()
    {
        var (t, region, store) = await TemplateAsync("DZ Measure visibility");
        // A Sum measure whose source is the Store level. It is then looked at from the Region
        // page, one level above.
        var m = new ConfigTemplateMeasure { TemplateKey = t, SourceLevelKey = store, FieldName = "Sales", DisplayName = "Total sales", AggregationType = "Sum", MeasureOrder = 1 };
        await Cfg.SaveTemplateMeasureAsync(m);
        using var ctx = new PageContext(app);
        var page = Open<TemplateLevelFields>(ctx, ps => ps.Add(p => p.TemplateKey, t).Add(p => p.LevelKey, region));
        var row = page.FindAll("tr").Single(r => r.TextContent.Contains("(measure)"));
        Assert.Contains("Total sales", row.TextContent);
        // The visibility entry for the measure already exists before anything is ticked, with
        // ShowOnTile off; indexing it would throw if it were missing.
        Assert.False((await Cfg.GetLevelMeasureVisibilityDictAsync(region))[m.MeasureKey].ShowOnTile);
        // Ticking the row's checkbox saves straight away, with no Save click, as the read that
        // follows shows.
        await row.QuerySelector("input[type=checkbox]")!.ChangeAsync(true);
        Assert.True((await Cfg.GetLevelMeasureVisibilityDictAsync(region))[m.MeasureKey].ShowOnTile);
    }

    [Fact]
    public async Task JoinsPageSuggestsColumnsOfTheSameNameAndTypeAndSavesTheTickedOnes()
    {
        var (t, _, store) = await TemplateAsync("DZ Joins");
        using var ctx = new PageContext(app);
        var page = Open<TemplateLevelJoins>(ctx, ps => ps.Add(p => p.TemplateKey, t).Add(p => p.LevelKey, store));
        await Click(page, "+ Add Join");
        // Store and Region share two columns, RegionId and Name, and both are suggested.
        Assert.Contains("2 matching columns detected", page.Markup);
        await Click(page, "Configure manually instead");
        // The manual dialog starts empty, so saving must be refused for the missing parent
        // expression.
        await Click(page, "Save");
        Assert.Equal("Please enter a parent field expression.", Error(page));
        await Click(page, "Cancel");

        await Click(page, "+ Add Join");
        // Untick the Name suggestion so only RegionId stays ticked.
        await page.FindAll(".join-suggestion-check-row").Single(r => r.TextContent.Contains("Name")).QuerySelector("input")!.ChangeAsync(false);
        // The button label counts the ticked suggestions, so one left gives "Add 1 Join".
        await Click(page, "Add 1 Join");

        var join = Assert.Single(await Cfg.GetLevelRelationshipsAsync(store));
        // The saved join pairs RegionId with RegionId and is first in join order.
        Assert.Equal(("RegionId", "RegionId", 1), (join.ParentFieldExpression, join.ChildFieldExpression, join.JoinOrder));
        Assert.Contains("RegionId", page.Find("table").TextContent);
    }

    [Fact]
    public async Task FiltersPageTakesItsTypeFromTheColumnTypeAndRefusesTheSameFieldTwice()
    {
        var (t, _, store) = await TemplateAsync("DZ Filters");
        using var ctx = new PageContext(app);
        var page = Open<TemplateLevelFilters>(ctx, ps => ps.Add(p => p.TemplateKey, t).Add(p => p.LevelKey, store));
        await Click(page, "+ Add Filter");
        // The option text shows the column's SQL type next to its name.
        Assert.Contains("Sales (decimal)", Select(page, "Sales").TextContent);
        await Select(page, "Sales").ChangeAsync("Sales");
        await Click(page, "Save");
        var filter = Assert.Single(await Cfg.GetLevelFiltersAsync(store));
        // A decimal column becomes a NumericRange filter; the display name defaults to the field
        // name, and the first filter gets order 1.
        Assert.Equal(("Sales", "Sales", "NumericRange", 1), (filter.FieldName, filter.DisplayName, filter.FilterType, filter.FilterOrder));

        await Click(page, "+ Add Filter");
        await Select(page, "Sales").ChangeAsync("Sales");
        await Click(page, "Save");
        // A second filter on Sales is refused, and the store still holds only the first one.
        Assert.Equal("Sales is already configured as a filter.", Error(page));
        Assert.Single(await Cfg.GetLevelFiltersAsync(store));
    }

    [Fact]
    public async Task IndicatorsPageOffersOnlyBitColumnsAndSavesTheIndicatorAndAReportField()
    {
        var (t, _, store) = await TemplateAsync("DZ Indicators");
        using var ctx = new PageContext(app);
        var page = Open<TemplateLevelIndicators>(ctx, ps => ps.Add(p => p.TemplateKey, t).Add(p => p.LevelKey, store));
        await Click(page, "+ Add Indicator");
        // Only IsOpen is offered, after the empty choice; it is the only Store column the expected
        // list keeps.
        Assert.Equal(["", "IsOpen"], Options(Select(page, "IsOpen")));
        await Select(page, "IsOpen").ChangeAsync("IsOpen");
        await Click(page, "Save");
        Assert.Equal("Please enter a display name.", Error(page));
        await Input(page, "e.g. Blocked").ChangeAsync("Closed");
        // The second radio button ends up as FireOnTrue false, as the assertion below shows.
        await page.FindAll("input[type=radio]")[1].ChangeAsync(true);
        await Click(page, "Save");
        var ind = Assert.Single(await Cfg.GetFieldIndicatorsAsync(store));
        // The first indicator on the level gets priority 1.
        Assert.Equal(("IsOpen", "Closed", false, 1), (ind.FieldName, ind.DisplayName, ind.FireOnTrue, ind.Priority));

        // Report-field options are written as "levelKey:FieldName", so the same column name on two
        // levels stays apart.
        await Select(page, $"{store}:Name").ChangeAsync($"{store}:Name");
        // Adding a report field saves at once, as the read that follows shows; no further Save is
        // clicked.
        await page.Find("button[title='Add this field']").ClickAsync(new());
        var rf = Assert.Single(await Cfg.GetIndicatorReportFieldsAsync(store));
        Assert.Equal((store, "Name"), (rf.SourceLevelKey, rf.FieldName));
    }

    [Fact]
    public async Task AggregatesPageRefusesASumOfAColumnTheParentLevelAlsoHas()
    {
        var (t, _, store) = await TemplateAsync("DZ Aggregates");
        // An Average aggregate on RegionId, a column the parent Region level also has. Average is
        // allowed there, and Sum is what is refused.
        await Cfg.SaveLevelAggregateAsync(new ConfigLevelAggregate { LevelKey = store, FieldName = "RegionId", DisplayName = "Avg region", AggregationType = "Average", ShowAsFill = false });
        using var ctx = new PageContext(app);
        var page = Open<TemplateLevelAggregates>(ctx, ps => ps.Add(p => p.TemplateKey, t).Add(p => p.LevelKey, store));
        // An Average aggregate switched to Sum is refused like a new one.
        await Click(page, "Edit");
        // Switching the existing aggregate's type to Sum shows the refusal at once, before any
        // Save.
        await Select(page, "Sum").ChangeAsync("Sum");
        Assert.StartsWith("RegionId exists at higher levels in this template", Error(page));
        await Click(page, "Cancel");
        await Click(page, "+ Add Aggregate");
        // The field list keeps StoreId, RegionId and Sales; Name, IsOpen and OpenedOn are not
        // offered.
        Assert.Equal(["", "StoreId", "RegionId", "Sales"], Options(Select(page, "Sales")));
        await Select(page, "RegionId").ChangeAsync("RegionId");
        await Select(page, "Sum").ChangeAsync("Sum");
        Assert.StartsWith("RegionId exists at higher levels in this template", Error(page));
        // Once Sum is chosen, RegionId is taken out of the field list; Sales is used to find the
        // select because it is still offered.
        Assert.DoesNotContain("RegionId", Options(Select(page, "Sales")));

        await Select(page, "Sales").ChangeAsync("Sales");
        await Input(page, "e.g. Progress").ChangeAsync("Total sales");
        // While the first save awaits, the button is already disabled against a second click.
        Task? save = null;
        // The click runs on the renderer's dispatcher and is kept in save, so the "Saving..."
        // state can be checked before the click's awaits complete.
        await page.InvokeAsync(() => { save = Button(page, "Save").ClickAsync(new()); Assert.NotNull(Button(page, "Saving...").GetAttribute("disabled")); });
        // Waits for the save to finish before reading from the store.
        await save!;
        var agg = Assert.Single(await Cfg.GetLevelAggregatesAsync(store), a => a.FieldName == "Sales");
        // ShowAsFill comes out true even though the dialog never sets it here.
        Assert.Equal(("Sales", "Total sales", "Sum", true), (agg.FieldName, agg.DisplayName, agg.AggregationType, agg.ShowAsFill));
    }

    [Fact]
    public async Task AnalysisBuilderSavesAFixedValueCheckOnANumericField()
    {
        var (t, _, store) = await TemplateAsync("DZ Analysis");
        using var ctx = new PageContext(app);
        var page = Open<TemplateLevelKeyedAggregates>(ctx, ps => ps.Add(p => p.TemplateKey, t).Add(p => p.LevelKey, store));
        await Click(page, "+ Add Analysis");
        await Input(page, "e.g. Project Date Check").ChangeAsync("Big sales");
        // Choosing the date column OpenedOn offers a "Today's date" comparison. The field is then
        // switched to Sales for the actual check.
        await Select(page, "OpenedOn").ChangeAsync("OpenedOn");
        Assert.Contains(page.FindAll("button"), b => b.TextContent.Trim() == "Today's date");
        await Select(page, "Sales").ChangeAsync("Sales");
        await Click(page, "Fixed value");
        await Click(page, "Save");
        // Fixed value is chosen but left empty, so saving must be refused.
        Assert.Equal("Please enter a fixed value for all checks.", Error(page));
        var value = Input(page, "e.g. 50");
        // For a numeric field A, the fixed value box is a number input.
        Assert.Equal("number", value.GetAttribute("type"));
        await value.ChangeAsync("500");
        await Select(page, $"{store}:Name").ChangeAsync($"{store}:Name");
        await page.Find("button[title='Add this field']").ClickAsync(new());
        await Click(page, "Save");

        Assert.Contains("1 check", page.Find("table").TextContent);
        var ka = Assert.Single(await Cfg.GetLevelKeyedAggregatesAsync(store));
        var check = Assert.Single(await Cfg.GetAnalysisChecksAsync(ka.KeyedAggregateKey));
        // No alert condition is picked in the dialog, so the stored Value2ExceedsValue1 is what
        // the builder sets for this check.
        Assert.Equal(("Big sales", "Sales", store, "fixed", "500", "Value2ExceedsValue1"),
            (ka.DisplayName, check.FieldAName, check.FieldALevelKey, check.FieldBType, check.FixedValue, check.AlertCondition));
        var rf = Assert.Single(await Cfg.GetAnalysisReportFieldsAsync(ka.KeyedAggregateKey));
        // The report field keeps its level key, takes the column name as its display name, and is
        // first in order.
        Assert.Equal((store, "Name", "Name", 1), (rf.LevelKey, rf.FieldName, rf.DisplayName, rf.FieldOrder));
    }

    [Fact] // Field B on the parent level is stored as that level's field
    public async Task AnalysisBuilderComparesAFieldWithTheSameKindOfFieldOnTheParentLevel()
    {
        var (t, region, store) = await TemplateAsync("DZ Analysis parent");
        using var ctx = new PageContext(app);
        var page = Open<TemplateLevelKeyedAggregates>(ctx, ps => ps.Add(p => p.TemplateKey, t).Add(p => p.LevelKey, store));
        await Click(page, "+ Add Analysis");
        await Input(page, "e.g. Project Date Check").ChangeAsync("Named like region");
        await Select(page, "Name").ChangeAsync("Name");
        // With the text field Name as field A, field B offers only the Region level's Name, in
        // "levelKey:FieldName" form.
        Assert.Equal(["", $"{region}:Name"], Options(Select(page, $"{region}:Name")));
        await Select(page, $"{region}:Name").ChangeAsync($"{region}:Name");
        await Click(page, "Save");

        var ka = Assert.Single(await Cfg.GetLevelKeyedAggregatesAsync(store));
        var check = Assert.Single(await Cfg.GetAnalysisChecksAsync(ka.KeyedAggregateKey));
        // Field B keeps the parent level's key, and the type is "field" because no fixed value was
        // chosen. The alert condition again comes from the builder.
        Assert.Equal(("Name", store, "Name", region, "field", "Value2EqualsValue1"),
            (check.FieldAName, check.FieldALevelKey, check.FieldBName, check.FieldBLevelKey, check.FieldBType, check.AlertCondition));
    }

    [Fact]
    public async Task ComputedFieldsPageOffersTheColumnsValuesForAConditionAndChecksAFixedNumber()
    {
        var (t, _, store) = await TemplateAsync("DZ Computed");
        using var ctx = new PageContext(app);
        var page = Open<LevelComputedFields>(ctx, ps => ps.Add(p => p.TemplateKey, t).Add(p => p.LevelKey, store));
        await Click(page, "+ Add Computed Field");
        await Input(page, "e.g. Total Value").ChangeAsync("Double sales");
        // Column operands are written as "col:" plus the column name in the operand selects.
        await Select(page, "col:Sales").ChangeAsync("col:Sales");
        await Select(page, "fixed").ChangeAsync("fixed");
        // A non-number fixed value must be refused on save; Cancel then drops the dialog.
        await Input(page, "e.g. 100").ChangeAsync("two");
        await Click(page, "Save");
        Assert.Equal("Fixed value must be a valid number.", Error(page));
        await Click(page, "Cancel");

        await Click(page, "+ Add Conditional Field");
        await Input(page, "e.g. Labour Cost").ChangeAsync("Bravo sales");
        await Select(page, "Name").ChangeAsync("Name");
        // Picking the condition column loads that column's values for the Store rows: Alpha, Bravo
        // and Charlie, after an empty choice.
        Assert.Equal(["", "Alpha", "Bravo", "Charlie"], Options(Select(page, "Bravo")));
        await Select(page, "Bravo").ChangeAsync("Bravo");
        await Select(page, "col:Sales").ChangeAsync("col:Sales");
        await Click(page, "Save");

        var cf = Assert.Single(await Cfg.GetLevelComputedFieldsAsync(store));
        // The conditional field keeps the condition column and value and uses Sales as its
        // operand.
        Assert.Equal(("conditional", "Name", "Bravo", "Sales", "Bravo sales"), (cf.FieldType, cf.ConditionField, cf.ConditionValue, cf.FieldA, cf.DisplayName));
        Assert.Contains("Bravo sales", page.Find("table").TextContent);
    }

    [Fact] // a computed field a measure is built on cannot be deleted
    public async Task ComputedFieldUsedByAMeasureIsNotDeleted()
    {
        var (t, _, store) = await TemplateAsync("DZ Computed in use");
        // A computed field whose generated alias is then used as a measure's field name, which
        // makes it referenced.
        var cf = new ConfigLevelComputedField { LevelKey = store, FieldAlias = ComputedFieldAliasHelper.Generate(), DisplayName = "Margin", FieldA = "Sales", FieldBType = "fixed", FieldB = "0.2", FieldOrder = 1 };
        await Cfg.SaveLevelComputedFieldAsync(cf);
        await Cfg.SaveTemplateMeasureAsync(new ConfigTemplateMeasure { TemplateKey = t, SourceLevelKey = store, FieldName = cf.FieldAlias, DisplayName = "Total margin", AggregationType = "Sum", MeasureOrder = 1 });
        using var ctx = new PageContext(app);
        var page = Open<LevelComputedFields>(ctx, ps => ps.Add(p => p.TemplateKey, t).Add(p => p.LevelKey, store));
        // The level has a single computed field, so the first Delete button belongs to it.
        await Click(page, "Delete");
        var modal = page.Find(".admin-modal").TextContent;
        Assert.Contains("Margin is still referenced and cannot be deleted.", modal);
        // The modal names each reference as the template name, an arrow, then the measure's
        // display name.
        Assert.Contains("DZ Computed in use → Total margin", modal);
        // The refused delete leaves the computed field in place.
        Assert.Single(await Cfg.GetLevelComputedFieldsAsync(store));
    }

    [Fact]
    public async Task SideStructuresPageLinksATableToTheLevelByColumnsFromBothTables()
    {
        var (t, region, _) = await TemplateAsync("DZ Side");
        using var ctx = new PageContext(app);
        var page = Open<TemplateLevelSideStructures>(ctx, ps => ps.Add(p => p.TemplateKey, t).Add(p => p.LevelKey, region));
        await Click(page, "+ Add Side Structure");
        // The table list loads after the dialog opens, so the test waits until a select offers
        // dbo.Store.
        page.WaitForAssertion(() => Select(page, "dbo.Store"), Wait);
        await Input(page, "e.g. Materials").ChangeAsync("Stores");
        await Click(page, "Save");
        Assert.Equal("Please select a table.", Error(page));
        await Select(page, "dbo.Store").ChangeAsync("dbo.Store");
        await Select(page, "StoreId").ChangeAsync("RegionId");             // link field on Store
        // Two selects offer RegionId; the second, the match field on Region, cannot offer StoreId
        // because Region has no such column.
        Assert.DoesNotContain("StoreId", Options(Select(page, "RegionId", skip: 1)));
        await Select(page, "RegionId", skip: 1).ChangeAsync("RegionId");   // match field on Region
        await Click(page, "Save");

        var ss = Assert.Single(await Cfg.GetLevelSideStructuresAsync(region));
        // ParentLinkField is the column on the structure's table, and ParentKeyField is the one it
        // matches on the level's table.
        Assert.Equal(("Stores", "Store", "RegionId", "RegionId"), (ss.DisplayName, ss.TableName, ss.ParentLinkField, ss.ParentKeyField));
    }

    [Fact] // a nested structure matches against its parent structure's table
    public async Task NestedSideStructureMatchesOnItsParentStructuresColumns()
    {
        var (t, region, _) = await TemplateAsync("DZ Side nested");
        var parent = await SideStructureAsync(region);
        using var ctx = new PageContext(app);
        var page = Open<TemplateLevelSideStructures>(ctx, ps => ps.Add(p => p.TemplateKey, t).Add(p => p.LevelKey, region));
        await Click(page, "+ Add Side Structure");
        await Input(page, "e.g. Materials").ChangeAsync("Store region");
        // Choosing a parent structure (its key is the option value) switches the match-field list
        // to that structure's Store table.
        await Select(page, parent.ToString()).ChangeAsync(parent.ToString());
        Assert.Contains("StoreId", Options(Select(page, "RegionId")));   // match field now on Store
        await Select(page, "dbo.Region").ChangeAsync("dbo.Region");
        // The first select offering RegionId is the link field on the Region table chosen just
        // above.
        await Select(page, "RegionId").ChangeAsync("RegionId");
        // The select offering StoreId is the match field on the parent structure's Store table.
        await Select(page, "StoreId").ChangeAsync("RegionId");
        await Click(page, "Save");

        // The new structure is stored as a child of the parent structure, so the level has one
        // top-level structure and it has one child.
        var child = (await Cfg.GetLevelSideStructuresAsync(region)).Single().Children.Single();
        Assert.Equal(("Region", "RegionId", "RegionId", parent), (child.TableName, child.ParentLinkField, child.ParentKeyField, child.ParentSideStructureKey));
    }

    [Fact] // deleting a side structure takes its nested structures, joins and fields with it
    public async Task DeletingASideStructureRemovesItsNestedStructures()
    {
        var (t, region, _) = await TemplateAsync("DZ Side delete");
        var parent = await SideStructureAsync(region);
        // A nested structure under the Store structure, with one field, so the delete can be
        // checked for taking both.
        var child = new ConfigLevelSideStructure { LevelKey = region, ParentSideStructureKey = parent, DisplayName = "Regions", TableName = "Region", ParentLinkField = "RegionId", ParentKeyField = "RegionId" };
        await Cfg.SaveSideStructureAsync(child);
        await Cfg.SaveSideStructureFieldAsync(new ConfigLevelSideStructureField { SideStructureKey = child.SideStructureKey, FieldName = "Name", DisplayName = "Name", FieldOrder = 1 });
        using var ctx = new PageContext(app);
        var page = Open<TemplateLevelSideStructures>(ctx, ps => ps.Add(p => p.TemplateKey, t).Add(p => p.LevelKey, region));
        // Parent and child each show as a row.
        Assert.Equal(2, page.FindAll("tbody tr").Count);
        // The first row is the parent; deleting it must also remove the child.
        await page.FindAll("tbody tr")[0].QuerySelectorAll("button").Single(b => b.TextContent.Trim() == "Delete").ClickAsync(new());
        await page.Find(".admin-modal button.admin-btn-danger").ClickAsync(new());

        Assert.Empty(await Cfg.GetLevelSideStructuresAsync(region));
        // The nested structure's field is gone as well, looked up by the child's key.
        Assert.Empty(await Cfg.GetSideStructureFieldsAsync(child.SideStructureKey));
        Assert.Contains("No side structures", page.Markup);
    }

    /// <summary>
    /// Adds a top-level side structure on Store, linked to the Region level by RegionId, and
    /// returns the key the save gives it.
    /// </summary>
    async Task<int> SideStructureAsync(int region)
    {
        var ss = new ConfigLevelSideStructure { LevelKey = region, DisplayName = "Stores", TableName = "Store", ParentLinkField = "RegionId", ParentKeyField = "RegionId" };
        await Cfg.SaveSideStructureAsync(ss);
        return ss.SideStructureKey;
    }

    [Fact]
    public async Task SideStructureJoinsPageSavesAJoinToAnotherTable()
    {
        var (t, region, _) = await TemplateAsync("DZ Side joins");
        var ss = await SideStructureAsync(region);
        using var ctx = new PageContext(app);
        var page = Open<TemplateLevelSideStructureJoins>(ctx, ps => ps.Add(p => p.TemplateKey, t).Add(p => p.LevelKey, region).Add(p => p.SideStructureKey, ss));
        await Click(page, "+ Add Join");
        await Click(page, "Save");
        // Saving before a table is chosen must be refused.
        Assert.Equal("Please select a join table.", Error(page));
        await Select(page, "dbo.Region").ChangeAsync("dbo.Region");
        // The first select offering StoreId lists the Store columns of the side structure; it is
        // set to RegionId.
        await Select(page, "StoreId").ChangeAsync("RegionId");            // on the side structure's table
        // The second select offering RegionId belongs to the joined Region table.
        await Select(page, "RegionId", skip: 1).ChangeAsync("RegionId");  // on the joined table
        await Click(page, "Save");

        var join = Assert.Single(await Cfg.GetSideStructureJoinsAsync(ss));
        // The join stores the table name without its schema, and the first join gets order 1.
        Assert.Equal(("Region", "RegionId", "RegionId", 1), (join.JoinTableName, join.ParentExpression, join.ChildExpression, join.JoinOrder));
        Assert.Contains("dbo.Region", page.Find("table").TextContent);
    }

    [Fact]
    public async Task SideStructureFieldsPageImportsTheTablesColumnsAndThoseOfAJoinedTable()
    {
        var (t, region, _) = await TemplateAsync("DZ Side fields");
        var ss = await SideStructureAsync(region);
        // A join from the Store side structure to Region, so the joined-table import has columns
        // to offer.
        var join = new ConfigLevelSideStructureJoin { SideStructureKey = ss, JoinTableName = "Region", ParentExpression = "RegionId", ChildExpression = "RegionId" };
        await Cfg.SaveSideStructureJoinAsync(join);
        using var ctx = new PageContext(app);
        var page = Open<TemplateLevelSideStructureFields>(ctx, ps => ps.Add(p => p.TemplateKey, t).Add(p => p.LevelKey, region).Add(p => p.SideStructureKey, ss));
        await Click(page, "⬇ Import Fields from Table");
        // The own-table import brings in all six Store columns.
        Assert.Contains("6 fields imported successfully.", page.Markup);
        await Click(page, "⬇ Import Fields from Joined Table");
        // The joined-table picker's option values are side join keys; choosing one loads that
        // table's columns.
        await Select(page, join.SideJoinKey.ToString()).ChangeAsync(join.SideJoinKey.ToString());
        // Region has two columns, RegionId and Name.
        page.WaitForAssertion(() => Assert.Contains("2 column(s) available", page.Markup), Wait);
        await Click(page, "Import");
        Assert.Contains("2 fields imported from Region.", page.Markup);

        var fields = (await Cfg.GetSideStructureFieldsAsync(ss)).OrderBy(f => f.FieldOrder).ToList();
        // The joined columns are added after the own ones, even where names repeat (RegionId and
        // Name twice).
        Assert.Equal(["StoreId", "RegionId", "Name", "Sales", "IsOpen", "OpenedOn", "RegionId", "Name"], fields.Select(f => f.FieldName));
        // Only fields from the joined table record their source table; the Store ones leave it
        // null.
        Assert.Equal([null, null, null, null, null, null, "Region", "Region"], fields.Select(f => f.SourceTableName));
    }

    [Fact]
    public async Task DetailLayoutPageAddsASectionWithAFieldOfTheParentLevel()
    {
        var (t, region, store) = await TemplateAsync("DZ Detail");
        using var ctx = new PageContext(app);
        var page = Open<TemplateLevelDetailLayout>(ctx, ps => ps.Add(p => p.TemplateKey, t).Add(p => p.LevelKey, store));
        await Click(page, "+ Add Section");
        await Click(page, "Save");
        // Saving a section without a title must be refused.
        Assert.Equal("Please enter a section title.", Error(page));
        await Input(page, "e.g. General Info").ChangeAsync("General");
        await Click(page, "Save");
        // "+ Field" opens the field dialog on the newly saved section.
        await Click(page, "+ Field");
        // The level select's option values are level keys; picking Region's key lists that level's
        // columns.
        await Select(page, region.ToString()).ChangeAsync(region.ToString());
        // The parent level's Region table offers RegionId and Name.
        Assert.Equal(["", "RegionId", "Name"], Options(Select(page, "Name")));
        await Select(page, "Name").ChangeAsync("Name");
        await Click(page, "Save");

        var section = Assert.Single(await Cfg.GetLevelDetailSectionsAsync(store));
        var field = Assert.Single(section.Fields);
        // A new field starts in row 1 at 100% width and takes the column name as its display name.
        Assert.Equal(("General", region, "Name", "Name", 1, 100), (section.SectionTitle, field.SourceLevelKey, field.FieldName, field.DisplayName, field.RowNumber, field.ColumnWidthPercent));
        Assert.Contains("General", page.Markup);
    }

    [Fact] // the layout of a level above replaces this level's layout
    public async Task DetailLayoutIsCopiedFromAParentLevel()
    {
        var (t, region, store) = await TemplateAsync("DZ Detail copy");
        var section = new ConfigLevelDetailSection { LevelKey = region, SectionTitle = "Region info", SectionOrder = 1 };
        await Cfg.SaveLevelDetailSectionAsync(section);
        await Cfg.SaveSectionFieldAsync(new ConfigLevelDetailSectionField { SectionKey = section.SectionKey, SourceLevelKey = region, FieldName = "Name", DisplayName = "Region name", FieldOrder = 1, ColumnWidthPercent = 50 });
        // Store already has an "Old" section, which the copy must replace and not add to.
        await Cfg.SaveLevelDetailSectionAsync(new ConfigLevelDetailSection { LevelKey = store, SectionTitle = "Old", SectionOrder = 1 });
        using var ctx = new PageContext(app);
        var page = Open<TemplateLevelDetailLayout>(ctx, ps => ps.Add(p => p.TemplateKey, t).Add(p => p.LevelKey, store));
        await Select(page, region.ToString()).ChangeAsync(region.ToString());
        await Click(page, "Copy");
        // The confirmation counts what the copy brings over: one section and one field from
        // Region.
        Assert.Contains("This will copy 1 section(s) and 1 field(s) from Region", page.Find(".admin-modal").TextContent);
        await Click(page, "Yes, Copy");

        var copied = Assert.Single(await Cfg.GetLevelDetailSectionsAsync(store));
        var field = Assert.Single(copied.Fields);
        // The copied field keeps its source level, display name and 50% width.
        Assert.Equal(("Region info", region, "Name", "Region name", 50), (copied.SectionTitle, field.SourceLevelKey, field.FieldName, field.DisplayName, field.ColumnWidthPercent));
        // The source level keeps its own section.
        Assert.Single(await Cfg.GetLevelDetailSectionsAsync(region));
    }

    [Fact] // a second fill measure replaces the first once the designer confirms
    public async Task MeasuresPageReplacesTheFillMeasureOnConfirmation()
    {
        var (t, _, store) = await TemplateAsync("DZ Measures");
        // An existing Average measure on Store.Sales already marked as the fill measure.
        var first = new ConfigTemplateMeasure { TemplateKey = t, SourceLevelKey = store, FieldName = "Sales", DisplayName = "Avg sales", AggregationType = "Average", ShowAsFill = true, MeasureOrder = 1 };
        await Cfg.SaveTemplateMeasureAsync(first);
        using var ctx = new PageContext(app);
        var page = Open<TemplateMeasures>(ctx, ps => ps.Add(p => p.TemplateKey, t));
        await Click(page, "+ Add Measure");
        await Click(page, "Save");
        // Saving with no field chosen must be refused.
        Assert.Equal("Please select a field.", Error(page));
        // The measure field list leaves out Name and OpenedOn.
        Assert.Equal(["", "StoreId", "RegionId", "Sales", "IsOpen"], Options(Select(page, "Sales")));
        await Select(page, "Sales").ChangeAsync("Sales");
        await Input(page, "e.g. Total Cost").ChangeAsync("Sales fill");
        // #showFill marks the new measure as the fill measure, and that sets off the replace
        // prompt on save.
        await page.Find("#showFill").ChangeAsync(true);
        // While the fill lookup awaits, the button is already disabled against a second click.
        Task? save = null;
        await page.InvokeAsync(() => { save = Click(page, "Save"); Assert.NotNull(Button(page, "Saving...").GetAttribute("disabled")); });
        await save!;
        // The prompt opens above the edit dialog, so the last modal is the one checked. It names
        // the current fill as "Level — Measure".
        Assert.Contains("\"Store — Avg sales\" is currently set as the fill measure.", page.FindAll(".admin-modal").Last().TextContent);
        await Click(page, "Yes, Replace");

        var measures = await Cfg.GetTemplateMeasuresAsync(t);
        // Ordered by key: the first measure has lost its fill flag and the new one has it.
        Assert.Equal([("Avg sales", false), ("Sales fill", true)], measures.OrderBy(m => m.MeasureKey).Select(m => (m.DisplayName, m.ShowAsFill)));
    }

    [Fact]
    public async Task PageDesignerListsTheLevelsSectionCountsAndOpensTheDetailLayout()
    {
        var (t, _, store) = await TemplateAsync("DZ Pages");
        await Cfg.SaveLevelDetailSectionAsync(new ConfigLevelDetailSection { LevelKey = store, SectionTitle = "Main", SectionOrder = 1 });
        using var ctx = new PageContext(app);
        // The page designer takes no parameters and lists every template.
        var page = Open<Pagedesigner>(ctx, _ => { });
        var block = page.FindAll(".admin-behaviour-template").Single(b => b.QuerySelector("h3")!.TextContent == "DZ Pages");
        Assert.Contains("2 levels", block.TextContent);
        await block.QuerySelector(".admin-behaviour-template-header")!.ClickAsync(new());
        // The header click re-renders the list, so the block is found again before its rows are
        // read.
        block = page.FindAll(".admin-behaviour-template").Single(b => b.QuerySelector("h3")!.TextContent == "DZ Pages");
        var rows = block.QuerySelectorAll("tbody tr").Select(r => r.QuerySelectorAll("td").Select(c => c.TextContent.Trim()).Take(3).ToArray()).ToList();
        // Region has no detail sections ("—"); Store shows "✓ 1" for the section saved above.
        Assert.Equal([["Region", "dbo.Region", "—"], ["Store", "dbo.Store", "✓ 1"]], rows);
        await block.QuerySelectorAll("tbody tr")[1].QuerySelector("button")!.ClickAsync(new());
        // The row's button goes to the Store level's detail layout, carrying returnExpanded with
        // the template key.
        Assert.EndsWith($"/admin/templates/{t}/levels/{store}/detail?returnExpanded={t}", ctx.Services.GetRequiredService<NavigationManager>().Uri);
    }

    [Fact]
    public async Task AnalysisDesignerCountsEachLevelsSettingsAndLinksToTheirPages()
    {
        var (t, _, store) = await TemplateAsync("DZ Overview");
        await Cfg.SaveLevelFilterAsync(new ConfigLevelFilter { LevelKey = store, FieldName = "Name", DisplayName = "Name", FilterType = "Text", FilterOrder = 1 });
        await Cfg.SaveLevelFilterAsync(new ConfigLevelFilter { LevelKey = store, FieldName = "Sales", DisplayName = "Sales", FilterType = "NumericRange", FilterOrder = 2 });
        await Cfg.SaveFieldIndicatorAsync(new ConfigFieldIndicator { LevelKey = store, FieldName = "IsOpen", DisplayName = "Open" });
        using var ctx = new PageContext(app);
        var page = Open<Analysisdesigner>(ctx, _ => { });
        await page.FindAll(".admin-behaviour-template-header").Single(h => h.QuerySelector("h3")!.TextContent == "DZ Overview").ClickAsync(new());
        var block = page.FindAll(".admin-behaviour-template").Single(b => b.QuerySelector("h3")!.TextContent == "DZ Overview");
        var storeRow = block.QuerySelectorAll("tbody tr").Single(r => r.QuerySelector("td")!.TextContent == "Store");
        // After the level name and table come "✓ 1" and "✓ 2", matching the one indicator and two
        // filters saved above, and then two "—" cells.
        Assert.Equal(["Store", "dbo.Store", "✓ 1", "✓ 2", "—", "—"], storeRow.QuerySelectorAll("td").Select(c => c.TextContent.Trim()).Take(6));
        await storeRow.QuerySelectorAll("button").Single(b => b.TextContent == "Aggregates").ClickAsync(new());
        // Each designer link carries returnExpanded with the template key.
        Assert.EndsWith($"/admin/templates/{t}/levels/{store}/aggregates?returnExpanded={t}", ctx.Services.GetRequiredService<NavigationManager>().Uri);
    }

    [Fact] // DesignerAccess: a plain user is kept out, and with read-only designer mode sees the pages but saves nothing
    public async Task PlainUserSeesDesignerPagesOnlyInReadOnlyModeAndCannotSave()
    {
        var (t, _, store) = await TemplateAsync("DZ Read only");
        // A user with only a name and password fields set, used for the plain-user checks.
        await Cfg.SaveUserAsync(new ConfigUser { Username = "dz-viewer", PasswordHash = "x", CreatedDate = DateTime.Now });
        using (var ctx = new PageContext(app, "dz-viewer"))
            Assert.Contains("Access Denied", ctx.Render<TemplateLevelFilters>(ps => ps.Add(p => p.TemplateKey, t).Add(p => p.LevelKey, store)).Markup);

        var appearance = app.Service<AppearanceService>();
        var before = appearance.Current;
        // A JSON round trip makes an independent copy, so the change below leaves before untouched
        // for the restore.
        var readOnly = JsonSerializer.Deserialize<ConfigAppSetting>(JsonSerializer.Serialize(before))!;
        readOnly.ReadOnlyDesignerMode = true;
        // The service comes from the shared app fixture, so the changed settings would reach other
        // tests if they were not restored.
        appearance.Apply(readOnly);
        try
        {
            using var ctx = new PageContext(app, "dz-viewer");
            var page = Open<TemplateLevelFilters>(ctx, ps => ps.Add(p => p.TemplateKey, t).Add(p => p.LevelKey, store));
            // In read-only mode the plain user sees the page with a view-only notice.
            Assert.Contains("View only — read-only Designer mode is enabled.", page.Markup);
            await Click(page, "+ Add Filter");
            await Select(page, "Sales").ChangeAsync("Sales");
            await Click(page, "Save");
            // The dialog opens and accepts input, but the save is refused and nothing is stored.
            Assert.Equal("Read-only mode is enabled — changes cannot be saved.", Error(page));
            Assert.Empty(await Cfg.GetLevelFiltersAsync(store));
        }
        finally { appearance.Apply(before); }
    }
}
