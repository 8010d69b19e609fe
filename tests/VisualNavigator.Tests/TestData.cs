using System.Runtime.CompilerServices;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.DependencyInjection;
using VisualNavigator.ConfigModels;
using VisualNavigator.Services;

namespace VisualNavigator.Tests;

/// <summary>Keys of the seeded dashboard: template "TD Regions" (published, public) on data source "TD Stores".</summary>
public sealed record Seed(int DataSourceKey, int TemplateKey, int RegionLevelKey, int StoreLevelKey, int AnalysisKey, string Database)
{
    public const string TemplateName = "TD Regions";
    // Data: regions 1 North (stores 1 Alpha 1500.00 open 2020-01-15, 2 Bravo 250.50 closed 2021-06-01) and
    // 2 South (store 3 Charlie 1200.00 open 2022-03-10).
}

/// <summary>
/// Builds a small dashboard once per fixture through the program's own ConfigService, as the designer pages do:
/// data source (SQL Server on the stand-in) → template → levels Region → Store with fields, join, filters,
/// an indicator (red when a store is closed), indicator report fields, an analysis (alert when Sales &lt; 1000)
/// and a detail layout for stores.
/// </summary>
public static class TestData
{
    /// <summary>Waits for the assertion to pass, then until the page stops rendering (its load has ended), so clicks hit the final markup.</summary>
    public static void WaitUntil<T>(this IRenderedComponent<T> page, Action assertion) where T : Microsoft.AspNetCore.Components.IComponent
    {
        page.WaitForAssertion(assertion, Admin.Wait);
        for (var n = -1; n != page.RenderCount;) { n = page.RenderCount; Thread.Sleep(150); }
        assertion();
    }

    static readonly ConditionalWeakTable<AppFixture, Task<Seed>> Cache = new();
    static readonly ConditionalWeakTable<AppFixture, Task<int>> Snapshots = new();

    /// <summary>Returns the seed of this fixture, building it on first call.</summary>
    public static Task<Seed> EnsureAsync(AppFixture app)
    {
        lock (Cache) return Cache.GetValue(app, a => BuildAsync(a));
    }

    /// <summary>Adds (if missing) an enabled plain User with that name, as the Users page does, and returns its key.</summary>
    public static async Task<int> UserAsync(AppFixture app, string username, string password = "User#Pass12")
    {
        using var scope = app.Factory.Services.CreateScope();
        var cfg = scope.ServiceProvider.GetRequiredService<ConfigService>();
        if (await cfg.GetUserAsync(username) is { } found) return found.UserKey;
        var user = new ConfigUser { Username = username, CreatedDate = DateTime.Now, LastPasswordChanged = DateTime.UtcNow };
        user.PasswordHash = scope.ServiceProvider.GetRequiredService<AuthService>().HashPassword(user, password);
        await cfg.SaveUserAsync(user);
        return user.UserKey;
    }

    /// <summary>
    /// Returns the key of snapshot "TD store sales" (store level, Sales) captured twice by "Run now", as the Snapshots
    /// page does: revision 1 with Alpha at 1500.00, revision 2 with Alpha at 1700.00 (the store is set back to 1500.00 after).
    /// </summary>
    public static Task<int> EnsureSnapshotAsync(AppFixture app)
    {
        lock (Snapshots) return Snapshots.GetValue(app, a => BuildSnapshotAsync(a));
    }

    static async Task<int> BuildSnapshotAsync(AppFixture app)
    {
        var seed = await EnsureAsync(app);
        using var scope = app.Factory.Services.CreateScope();
        var cfg = scope.ServiceProvider.GetRequiredService<ConfigService>();
        var key = await cfg.CreateSnapshotDefinitionAsync(new ConfigSnapshotDefinition
        {
            TemplateKey = seed.TemplateKey, LevelKey = seed.StoreLevelKey, Name = "TD store sales", Frequency = "Monthly", DayReference = "1", CreatedBy = "admin"
        });
        await cfg.SaveSnapshotFieldsAsync(key, [new ConfigSnapshotField { FieldExpression = "Sales" }]);
        var run = scope.ServiceProvider.GetRequiredService<SnapshotExecutionService>();
        await using var conn = new SqlConnection(app.DataSourceConnection(seed.Database));
        await conn.OpenAsync();
        foreach (var sales in new[] { "1700.00", "1500.00" })
        {
            if ((await run.ExecuteSnapshotAsync(key, "admin")) is { Success: false } r) throw new InvalidOperationException(r.Error);
            await new SqlCommand($"UPDATE dbo.Store SET Sales = {sales} WHERE StoreId = 1", conn).ExecuteNonQueryAsync();
        }
        return key;
    }

    static async Task<Seed> BuildAsync(AppFixture app)
    {
        const string db = "VnTestStores";
        // The customer database: two related tables, filled with plain T-SQL.
        await using (var conn = new SqlConnection(app.DataSourceConnection(db)))
        {
            await conn.OpenAsync();
            foreach (var sql in new[]
            {
                "CREATE TABLE dbo.Region (RegionId INT NOT NULL PRIMARY KEY, Name NVARCHAR(100) NOT NULL)",
                "CREATE TABLE dbo.Store (StoreId INT NOT NULL PRIMARY KEY, RegionId INT NOT NULL, Name NVARCHAR(100) NOT NULL, Sales DECIMAL(18,2) NOT NULL, IsOpen BIT NOT NULL, OpenedOn DATE NULL)",
                "INSERT INTO dbo.Region (RegionId, Name) VALUES (1, 'North'), (2, 'South')",
                "INSERT INTO dbo.Store (StoreId, RegionId, Name, Sales, IsOpen, OpenedOn) VALUES (1, 1, 'Alpha', 1500.00, 1, '2020-01-15'), (2, 1, 'Bravo', 250.50, 0, '2021-06-01'), (3, 2, 'Charlie', 1200.00, 1, '2022-03-10')"
            })
                await new SqlCommand(sql, conn).ExecuteNonQueryAsync();
        }

        using var scope = app.Factory.Services.CreateScope();
        var cfg = scope.ServiceProvider.GetRequiredService<ConfigService>();
        var admin = (await cfg.GetUserAsync("admin"))!;

        // Data source as the Data sources page saves it (password encrypted). SQL Server sources have no port
        // field (DataConnectionFactory uses ServerName only), so the port goes in the server name: "localhost,PORT".
        var ds = new ConfigDataSource
        {
            Name = "TD Stores", ProviderType = "SqlServer", ServerName = $"localhost,{app.SqlPort}", DatabaseName = db,
            UseWindowsAuth = false, Username = "sa", PasswordHash = app.Service<DataSourceEncryptionService>().Encrypt("x"),
            CreatedByUserKey = admin.UserKey, CreatedDate = DateTime.Now
        };
        await cfg.SaveDataSourceAsync(ds);

        // Published, public template on that source.
        var t = new ConfigDashboardTemplate
        {
            Name = Seed.TemplateName, Description = "test data", DataSourceKey = ds.DataSourceKey, IsPublished = true, IsPublic = true,
            CreatedByUserKey = admin.UserKey, CreatedDate = DateTime.Now
        };
        await cfg.SaveTemplateAsync(t);

        // Levels on the template's own source (DataSourceKey null), as the Levels page adds them.
        var region = new ConfigTemplateLevel { TemplateKey = t.TemplateKey, SchemaName = "dbo", TableName = "Region", DisplayName = "Region", LevelOrder = 1, PrimaryKeyField = "RegionId", DefaultFieldDisplayStyle = "twocol" };
        var store = new ConfigTemplateLevel { TemplateKey = t.TemplateKey, SchemaName = "dbo", TableName = "Store", DisplayName = "Store", LevelOrder = 2, PrimaryKeyField = "StoreId", DefaultFieldDisplayStyle = "twocol" };
        foreach (var l in new[] { region, store })
            if (await cfg.SaveTemplateLevelAsync(l) is { } err) throw new InvalidOperationException(err);

        // Fields: the name is the title; stores show Sales, IsOpen and OpenedOn on tile and in the list.
        var order = 0;
        async Task Field(ConfigTemplateLevel l, string name, bool title = false, string format = "") =>
            await cfg.SaveLevelFieldAsync(new ConfigTemplateLevelField
            {
                LevelKey = l.LevelKey, FieldName = name, DisplayName = name, ShowOnTile = true, ShowOnTooltip = true, ShowInList = true,
                FieldOrder = ++order, IsTitleField1 = title, NumberFormat = format
            });
        await Field(region, "Name", title: true);
        await Field(store, "Name", title: true);
        await Field(store, "Sales", format: "N2");
        await Field(store, "IsOpen");
        await Field(store, "OpenedOn");

        // Join Store.RegionId to its parent Region.RegionId (kept on the child level).
        await cfg.SaveLevelRelationshipAsync(new ConfigTemplateLevelRelationship { LevelKey = store.LevelKey, ParentFieldExpression = "RegionId", ChildFieldExpression = "RegionId", JoinOrder = 1 });

        // Filters: region name (dropdown); store open flag (boolean), sales (number range) and opening date (date range).
        await cfg.SaveLevelFilterAsync(new ConfigLevelFilter { LevelKey = region.LevelKey, FieldName = "Name", DisplayName = "Region name", FilterType = "Dropdown", FilterOrder = 1 });
        await cfg.SaveLevelFilterAsync(new ConfigLevelFilter { LevelKey = store.LevelKey, FieldName = "IsOpen", DisplayName = "Open", FilterType = "Boolean", FilterOrder = 1 });
        await cfg.SaveLevelFilterAsync(new ConfigLevelFilter { LevelKey = store.LevelKey, FieldName = "Sales", DisplayName = "Sales", FilterType = "NumericRange", FilterOrder = 2 });
        await cfg.SaveLevelFilterAsync(new ConfigLevelFilter { LevelKey = store.LevelKey, FieldName = "OpenedOn", DisplayName = "Opened", FilterType = "DateRange", FilterOrder = 3 });

        // Indicator: a closed store (IsOpen = 0) is marked; its report shows the store name.
        await cfg.SaveFieldIndicatorAsync(new ConfigFieldIndicator { LevelKey = store.LevelKey, FieldName = "IsOpen", DisplayName = "Closed", IndicatorColor = "#FF0000", FireOnTrue = false });
        await cfg.SaveIndicatorReportFieldAsync(new ConfigIndicatorReportField { LevelKey = store.LevelKey, SourceLevelKey = store.LevelKey, FieldName = "Name", DisplayName = "Store name", FieldOrder = 1 });

        // Analysis on stores: alert when the fixed value 1000 exceeds Sales (Bravo only); OK dots shown too.
        var ka = new ConfigLevelKeyedAggregate
        {
            LevelKey = store.LevelKey, DisplayName = "Low sales", KeyFieldName = "StoreId", Value1FieldName = "Sales", Value1Label = "Sales",
            ShowOkDot = true
        };
        await cfg.SaveLevelKeyedAggregateAsync(ka);
        await cfg.ReplaceAnalysisChecksAsync(ka.KeyedAggregateKey, [new ConfigLevelAnalysisCheck
        {
            FieldALevelKey = store.LevelKey, FieldAName = "Sales", FieldBType = "fixed", FixedValue = "1000", AlertCondition = "Value2ExceedsValue1"
        }]);

        // Detail layout of a store: one section with the store's name and sales and its region's name.
        var section = new ConfigLevelDetailSection { LevelKey = store.LevelKey, SectionTitle = "Store facts", SectionOrder = 1 };
        await cfg.SaveLevelDetailSectionAsync(section);
        order = 0;
        foreach (var (lvl, name, label) in new[] { (store, "Name", "Store name"), (store, "Sales", "Sales"), (region, "Name", "Region name") })
            await cfg.SaveSectionFieldAsync(new ConfigLevelDetailSectionField
            {
                SectionKey = section.SectionKey, SourceLevelKey = lvl.LevelKey, FieldName = name, DisplayName = label, FieldOrder = ++order, ColumnWidthPercent = 33
            });

        return new Seed(ds.DataSourceKey, t.TemplateKey, region.LevelKey, store.LevelKey, ka.KeyedAggregateKey, db);
    }
}
