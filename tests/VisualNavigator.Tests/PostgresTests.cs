/*
 * Runs the data source page, the template level designer, the home dashboard and the Indicator
 * Status report against a real PostgreSQL server. SeedAsync builds the test database and a
 * published Region→Store template once per AppFixture, and each test that awaits it gets the same
 * template. SourceAsync registers a data source for that database, reused by the seed and by the
 * designer test. Each test then opens a PageContext as admin, drives a page, and checks both the
 * rendered markup and what ConfigService stored.
 */
using System.Runtime.CompilerServices;
using AngleSharp.Dom;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using VisualNavigator.Components.Pages;
using VisualNavigator.Components.Pages.Admin;
using VisualNavigator.Components.Pages.Reports;
using VisualNavigator.ConfigModels;
using VisualNavigator.Services;

namespace VisualNavigator.Tests;

/// <summary>
/// Skipped only when VN_TEST_POSTGRES (an Npgsql connection string of a login role that may create databases) is
/// unset; .ci/run starts Debian's PostgreSQL and sets it, so CI runs these.
/// </summary>
public sealed class PgFactAttribute : FactAttribute
{
    /// <summary>
    /// Evaluated when the test is discovered: a non-null Skip makes xUnit report the test as
    /// skipped instead of running it.
    /// </summary>
    public PgFactAttribute() { if (PostgresTests.Server is null) Skip = "VN_TEST_POSTGRES is not set (no PostgreSQL server)"; }
}

/// <summary>Data sources, the designer's catalogue, dashboards and the Indicator Status report on a PostgreSQL data source: database "vn_test_pg", schema shop, quoted mixed-case names.</summary>
[Collection("app")]
public class PostgresTests(AppFixture app)
{
    /// <summary>
    /// Parsed once; null when the variable is missing or empty, which is what PgFact checks.
    /// </summary>
    public static readonly NpgsqlConnectionStringBuilder? Server =
        Environment.GetEnvironmentVariable("VN_TEST_POSTGRES") is { Length: > 0 } s ? new(s) : null;
    /// <summary>
    /// Spliced unquoted into DROP and CREATE DATABASE, so it must stay a plain lowercase
    /// identifier.
    /// </summary>
    const string Db = "vn_test_pg";
    /// <summary>
    /// The cache is keyed weakly on the fixture, so the seed task goes away with it. The lock stops
    /// two tests from starting BuildAsync together, and a failed task stays cached, so later tests
    /// see the same failure.
    /// </summary>
    static readonly ConditionalWeakTable<AppFixture, Task<ConfigDashboardTemplate>> Cache = new();

    /// <summary>Creates the database once per fixture and a published two-level template (Region → Store) on it.</summary>
    Task<ConfigDashboardTemplate> SeedAsync() { lock (Cache) return Cache.GetValue(app, _ => BuildAsync()); }

    /// <summary>
    /// Recreates the database from scratch, fills it, then saves the data source and template that
    /// the tests read.
    /// </summary>
    async Task<ConfigDashboardTemplate> BuildAsync()
    {
        // Connects to the postgres maintenance database, because a database can't be dropped over
        // a connection to itself.
        await using (var conn = new NpgsqlConnection(new NpgsqlConnectionStringBuilder(Server!.ConnectionString) { Database = "postgres" }.ConnectionString))
        {
            await conn.OpenAsync();
            // WITH (FORCE) ends other sessions on the database, such as pooled connections left
            // from an earlier run, which would otherwise block the drop.
            await new NpgsqlCommand($"DROP DATABASE IF EXISTS {Db} WITH (FORCE)", conn).ExecuteNonQueryAsync();
            await new NpgsqlCommand($"CREATE DATABASE {Db}", conn).ExecuteNonQueryAsync();
        }
        await using (var conn = new NpgsqlConnection(new NpgsqlConnectionStringBuilder(Server.ConnectionString) { Database = Db }.ConnectionString))
        {
            await conn.OpenAsync();
            // Quoted mixed-case names fail unless the program quotes identifiers. The seed holds
            // Alpha and Bravo in North and Charlie in South; only Bravo is closed, and Sales over
            // 1000 holds only for Alpha (1500.00) and Charlie (1200.00).
            await new NpgsqlCommand("""
                CREATE SCHEMA shop;
                CREATE TABLE shop."Region" ("RegionId" integer PRIMARY KEY, "Name" varchar(100) NOT NULL);
                CREATE TABLE shop."Store" ("StoreId" integer PRIMARY KEY, "RegionId" integer NOT NULL, "Name" varchar(100) NOT NULL,
                    "Sales" numeric(18,2) NOT NULL, "IsOpen" boolean NOT NULL, "OpenedOn" date);
                INSERT INTO shop."Region" VALUES (1, 'North'), (2, 'South');
                INSERT INTO shop."Store" VALUES (1, 1, 'Alpha', 1500.00, true, '2020-01-15'), (2, 1, 'Bravo', 250.50, false, '2021-06-01'),
                    (3, 2, 'Charlie', 1200.00, true, '2022-03-10');
                """, conn).ExecuteNonQueryAsync();
        }
        // A scope of its own, since the seed runs outside any single test's PageContext.
        using var scope = app.Factory.Services.CreateScope();
        var cfg = scope.ServiceProvider.GetRequiredService<ConfigService>();
        var ds = await SourceAsync(cfg, "PG Stores");
        var t = new ConfigDashboardTemplate { Name = "PG Regions", DataSourceKey = ds.DataSourceKey, IsPublished = true, IsPublic = true, CreatedDate = DateTime.Now };
        await cfg.SaveTemplateAsync(t);
        var region = new ConfigTemplateLevel { TemplateKey = t.TemplateKey, SchemaName = "shop", TableName = "Region", DisplayName = "Region", LevelOrder = 1, PrimaryKeyField = "RegionId" };
        var store = new ConfigTemplateLevel { TemplateKey = t.TemplateKey, SchemaName = "shop", TableName = "Store", DisplayName = "Store", LevelOrder = 2, PrimaryKeyField = "StoreId" };
        // Each save must return null, and the saved objects' LevelKey values are used by the
        // field, relationship and filter rows below.
        foreach (var l in new[] { region, store }) Assert.Null(await cfg.SaveTemplateLevelAsync(l));
        var order = 0;
        // FieldOrder runs from 1 to 4 in list order, and the Name field of each level is its
        // tiles' first title field.
        foreach (var (l, f) in new[] { (region, "Name"), (store, "Name"), (store, "Sales"), (store, "OpenedOn") })
            await cfg.SaveLevelFieldAsync(new ConfigTemplateLevelField { LevelKey = l.LevelKey, FieldName = f, DisplayName = f, ShowOnTile = true, ShowInList = true, FieldOrder = ++order, IsTitleField1 = f == "Name" });
        // Joins each Store to its parent Region on RegionId, which makes clicking a Region tile
        // show only that region's stores.
        await cfg.SaveLevelRelationshipAsync(new ConfigTemplateLevelRelationship { LevelKey = store.LevelKey, ParentFieldExpression = "RegionId", ChildFieldExpression = "RegionId", JoinOrder = 1 });
        // One filter per kind the home test drives: a dropdown on Region name, plus a numeric
        // range on Sales and a Boolean on IsOpen at the Store level.
        await cfg.SaveLevelFilterAsync(new ConfigLevelFilter { LevelKey = region.LevelKey, FieldName = "Name", DisplayName = "Region name", FilterType = "Dropdown", FilterOrder = 1 });
        await cfg.SaveLevelFilterAsync(new ConfigLevelFilter { LevelKey = store.LevelKey, FieldName = "Sales", DisplayName = "Sales", FilterType = "NumericRange", FilterOrder = 1 });
        await cfg.SaveLevelFilterAsync(new ConfigLevelFilter { LevelKey = store.LevelKey, FieldName = "IsOpen", DisplayName = "Open", FilterType = "Boolean", FilterOrder = 2 });
        // FireOnTrue = false makes the indicator fire when IsOpen is false, so Bravo is the one
        // store the report lists.
        await cfg.SaveFieldIndicatorAsync(new ConfigFieldIndicator { LevelKey = store.LevelKey, FieldName = "IsOpen", DisplayName = "Closed", IndicatorColor = "#FF0000", FireOnTrue = false });
        return t;
    }

    /// <summary>
    /// Saves a PostgreSQL source for the test database with the server's own login, with the
    /// password encrypted as the program stores it, and returns it with its key set by the save.
    /// </summary>
    async Task<ConfigDataSource> SourceAsync(ConfigService cfg, string name)
    {
        var ds = new ConfigDataSource
        {
            Name = name, ProviderType = "PostgreSQL", ServerName = Server!.Host!, Port = Server.Port, DatabaseName = Db, Username = Server.Username,
            PasswordHash = app.Service<DataSourceEncryptionService>().Encrypt(Server.Password!), CreatedByUserKey = 1, CreatedDate = DateTime.Now
        };
        await cfg.SaveDataSourceAsync(ds);
        return ds;
    }

    /// <summary>
    /// Fills the add-source modal as a user would, tests the connection, saves, then checks the
    /// stored row and the Validate button on its grid row.
    /// </summary>
    [PgFact]
    public async Task DataSourcesPageTestsAndSavesAPostgreSqlSource()
    {
        await SeedAsync();
        using var ctx = new PageContext(app);
        var page = Admin.Open<DataSources>(ctx);
        var name = Admin.Name("pg");
        Admin.Button(page, "+ Add Data Source").Click();
        page.Find("input[placeholder='e.g. Production CYROVIK']").Change(name);
        page.Find(".admin-modal select").Change("PostgreSQL");
        page.Find("input[placeholder='e.g. localhost']").Change(Server!.Host!);
        page.Find("input[placeholder='5432']").Change(Server.Port.ToString());
        page.Find("input[placeholder='e.g. mydb']").Change(Db);
        page.Find("input[placeholder='PostgreSQL username']").Change(Server.Username!);
        page.Find("input[type=password]").Change(Server.Password!);
        await Admin.Button(page, "Test Connection").ClickAsync(new());
        page.WaitForAssertion(() => Assert.Equal("✓ Connection successful!", page.Find(".admin-modal .form-success").TextContent), Admin.Wait);
        await Admin.Button(page, "Save").ClickAsync(new());

        var saved = Assert.Single(await ctx.Get<ConfigService>().GetDataSourcesAsync(), d => d.Name == name);
        // The stored fields are compared as one tuple, and a PostgreSQL source is saved with
        // UseWindowsAuth off.
        Assert.Equal(("PostgreSQL", Server.Host, (int?)Server.Port, Db, false), (saved.ProviderType, saved.ServerName, saved.Port, saved.DatabaseName, saved.UseWindowsAuth));
        // The stored password is encrypted and decrypts back to the one typed into the modal.
        Assert.Equal(Server.Password, ctx.Get<DataSourceEncryptionService>().Decrypt(saved.PasswordHash!));
        await Admin.Button(page, "Validate", Admin.Row(page, name)).ClickAsync(new());
        page.WaitForAssertion(() => Assert.Contains("✓ Connected", Admin.Row(page, name).TextContent), Admin.Wait);
    }

    [PgFact] // the catalogue of a PostgreSQL source (tables, key, columns in SQL Server's type names)
    public async Task LevelsPageListsThePostgreSqlTablesAndDetectsTheKey()
    {
        await SeedAsync();
        using var ctx = new PageContext(app);
        var cfg = ctx.Get<ConfigService>();
        // A fresh source and an unpublished template, so the only level that appears is the one
        // this test saves.
        var ds = await SourceAsync(cfg, Admin.Name("pgds"));
        var t = new ConfigDashboardTemplate { Name = Admin.Name("pgt"), DataSourceKey = ds.DataSourceKey, CreatedDate = DateTime.Now };
        await cfg.SaveTemplateAsync(t);
        var page = ctx.Render<TemplateLevels>(ps => ps.Add(p => p.TemplateKey, t.TemplateKey));
        page.WaitForAssertion(() => Assert.DoesNotContain("Loading...", page.Markup), Admin.Wait);
        await Admin.Button(page, "+ Add Level").ClickAsync(new());
        await page.Find("input[placeholder='e.g. Projects']").ChangeAsync(new() { Value = "Stores" });
        // The table select is found by an option whose value has the schema.table form.
        var tables = page.FindAll("select").First(s => s.QuerySelector("option[value='shop.Store']") != null);
        // After the empty placeholder option, exactly the two shop tables are offered, in this
        // order.
        Assert.Equal(["shop.Region", "shop.Store"], tables.QuerySelectorAll("option").Select(o => o.GetAttribute("value")).Where(v => v != ""));
        await tables.ChangeAsync(new() { Value = "shop.Store" });
        // Choosing the table reads StoreId from the catalogue as the detected primary key.
        Assert.Contains("Primary key: StoreId", page.Find(".admin-modal").TextContent);
        await Admin.Button(page, "Save").ClickAsync(new());
        var level = Assert.Single(await cfg.GetTemplateLevelsAsync(t.TemplateKey));
        Assert.Equal(("shop", "Store", "StoreId"), (level.SchemaName, level.TableName, level.PrimaryKeyField));

        var columns = await ctx.Get<SchemaService>().GetColumnsAsync(ds.DataSourceKey, "shop", "Store");
        // PostgreSQL types arrive renamed and in table order: integer as int, varchar(100) as
        // varchar, numeric(18,2) as numeric, boolean as bit, and date unchanged.
        Assert.Equal(["StoreId int", "RegionId int", "Name varchar", "Sales numeric", "IsOpen bit", "OpenedOn date"], columns.Select(c => $"{c.ColumnName} {c.DataType}"));
        // IsOpen is the only boolean column, so it is the only one the Boolean lookup returns.
        Assert.Equal(["IsOpen"], (await ctx.Get<SchemaService>().GetBoolColumnsAsync(ds.DataSourceKey, "shop", "Store")).Select(c => c.ColumnName));
    }

    [PgFact] // tiles, drill-down, filters and list view read from PostgreSQL
    public async Task HomeShowsPostgreSqlRowsDrillsDownAndFilters()
    {
        var t = await SeedAsync();
        using var ctx = new PageContext(app);
        // Sets the template Home reads, using a fresh read of the seeded template.
        ctx.Get<TemplateStateService>().SetTemplate((await ctx.Get<ConfigService>().GetTemplateAsync(t.TemplateKey))!);
        var page = ctx.Render<Home>();
        IReadOnlyList<IElement> Tiles() => page.FindAll(".tile-container .tile");
        string Texts() => string.Join("|", Tiles().Select(e => e.TextContent));
        // The top level shows two Region tiles, North and South.
        page.WaitUntil(() => Assert.Equal(2, Tiles().Count));
        Assert.Contains("North", Texts());
        Assert.Contains("South", Texts());

        await page.FindAll(".toolbar-btn").First(b => b.TextContent.Contains("Filters")).ClickAsync(new());
        // Choosing South in the Region name dropdown leaves one tile, and an empty value brings
        // both back.
        await page.Find(".filter-item select").ChangeAsync(new() { Value = "South" });
        page.WaitUntil(() => Assert.Contains("South", Assert.Single(Tiles()).TextContent));
        await page.Find(".filter-item select").ChangeAsync(new() { Value = "" });
        page.WaitUntil(() => Assert.Equal(2, Tiles().Count));

        // Drilling into North shows its two stores, Alpha and Bravo, while Charlie belongs to
        // South.
        await Tiles().First(e => e.TextContent.Contains("North")).ClickAsync(new());
        page.WaitUntil(() => Assert.Equal(2, Tiles().Count));
        Assert.Contains("Alpha", Texts());
        Assert.Contains("Bravo", Texts());
        // The Boolean filter cycles on, off, unset.
        await page.Find(".bool-toggle").ClickAsync(new());
        // The first click keeps open stores only, leaving Alpha.
        page.WaitUntil(() => Assert.Contains("Alpha", Assert.Single(Tiles()).TextContent));
        await page.Find(".bool-toggle").ClickAsync(new());
        // The second click keeps closed stores only, leaving Bravo.
        page.WaitUntil(() => Assert.Contains("Bravo", Assert.Single(Tiles()).TextContent));
        await page.Find(".bool-toggle").ClickAsync(new());
        // The third click unsets the filter and both stores return.
        page.WaitUntil(() => Assert.Equal(2, Tiles().Count));
        // A minimum of 1000 keeps Alpha (1500.00) and drops Bravo (250.50).
        await page.Find("input[placeholder=Min]").ChangeAsync(new() { Value = "1000" });
        page.WaitUntil(() => Assert.Contains("Alpha", Assert.Single(Tiles()).TextContent));

        // The list-view toggle is in the top-bar controls the page publishes through
        // TopBarService, so those controls are rendered on their own.
        var topBar = ctx.Render(ctx.Get<TopBarService>().Controls!);
        await topBar.Find("button[title='Switch to list view']").ClickAsync(new());
        page.WaitUntil(() => Assert.Contains("Alpha", Assert.Single(page.FindAll("tr.report-row")).TextContent));
        // The date column is shown in day, short-month, year form.
        Assert.Contains("15 Jan 2020", page.Find("tr.report-row").TextContent);
    }

    [PgFact] // the report's text casts in PostgreSQL's type names
    public async Task IndicatorStatusListsTheClosedPostgreSqlStore()
    {
        var t = await SeedAsync();
        using var ctx = new PageContext(app);
        ctx.Get<TemplateStateService>().SetTemplate((await ctx.Get<ConfigService>().GetTemplateAsync(t.TemplateKey))!);
        var page = ctx.Render<IndicatorStatusReport>();
        // Exactly one report row, Bravo, the one closed store in the seed.
        page.WaitUntil(() => Assert.Contains("Bravo", Assert.Single(page.FindAll("tr.report-row")).TextContent));
    }
}
