/*
 * Checks a SQL Server database for the dbo tables and columns the application depends on, and
 * reports each absent one as a readable message. CheckAsync opens one connection and reads
 * INFORMATION_SCHEMA.TABLES for the names in RequiredTables. It then reads
 * INFORMATION_SCHEMA.COLUMNS for every table named in RequiredColumns and compares both results
 * case-insensitively against the two lists. Columns of a table already reported missing are not
 * reported again. Failures to connect or query do not throw; they are logged and added to the
 * returned list, so an empty list means every item was found.
 */
using Microsoft.Data.SqlClient;

namespace VisualNavigator.Services;

public class DbSchemaChecker
{
    /// <summary>
    /// Tables listed here are checked for existence in their own right. A table that appears only
    /// in RequiredColumns, such as Config_Users, gets no table check, so if it is absent each of
    /// its columns is reported missing instead.
    /// </summary>
    private static readonly string[] RequiredTables =
    [
        "Config_LevelMeasureVisibility",
        "Config_LevelComputedFields", "Config_LevelKeyedAggregates",
        "Config_LevelDetailSections", "Config_LevelDetailSectionFields",
        "Config_DataLoadRevisions", "Config_TrendSavedSearches",
        "Config_UserPreferences", "Config_TileNotes",
        "Config_SelfRegistrations"
    ];

    /// <summary>
    /// Ten tables plus 78 columns gives 88 items. Reading RequiredColumns here works even though it
    /// is declared below, because a property body runs only after the static field initializers
    /// have completed.
    /// </summary>
    public static int CheckedItemCount => RequiredTables.Length + RequiredColumns.Length;

    /// <summary>
    /// Pairs of table and column name under the dbo schema, matched without regard to case. Some
    /// tables appear both here and in RequiredTables, which lets a missing table suppress its
    /// column messages.
    /// </summary>
    private static readonly (string Table, string Column)[] RequiredColumns =
    [
        // Users
        ("Config_Users",               "IsPowerUser"),
        ("Config_Users",               "LoginAttempts"),
        ("Config_Users",               "IsLocked"),
        ("Config_Users",               "MustChangePassword"),
        ("Config_Users",               "LastPasswordChanged"),
        ("Config_Users",               "IsEnabled"),
        ("Config_Users",               "LockoutUntil"),

        // Dashboard
        ("Config_DashboardTemplates",  "IsPublic"),

        // Template levels
        ("Config_TemplateLevels",      "DefaultFieldDisplayStyle"),
        ("Config_TemplateLevels",      "ShowTitleLabel"),
        ("Config_TemplateLevels",      "PrimaryKeyField"),
        ("Config_TemplateLevels",      "DataSourceKey"),

        // Template level fields
        ("Config_TemplateLevelFields", "ShowInList"),
        ("Config_TemplateLevelFields", "DisplayStyle"),
        ("Config_TemplateLevelFields", "IsTitleField1"),
        ("Config_TemplateLevelFields", "IsTitleField2"),
        ("Config_TemplateLevelFields", "IsSubtitleField"),
        ("Config_TemplateLevelFields", "NumberFormat"),

        // Field indicators
        ("Config_FieldIndicators",     "ShowOnDetail"),
        ("Config_FieldIndicators",     "FireOnTrue"),

        // Level aggregates
        ("Config_LevelAggregates",     "ShowOnTooltip"),
        ("Config_LevelAggregates",     "ShowInList"),
        ("Config_LevelAggregates",     "DisplayStyle"),
        ("Config_LevelAggregates",     "PairedFieldName"),

        // Level computed fields
        ("Config_LevelComputedFields", "FieldType"),
        ("Config_LevelComputedFields", "ConditionField"),
        ("Config_LevelComputedFields", "ConditionValue"),
        ("Config_LevelComputedFields", "FieldAType"),
        ("Config_LevelComputedFields", "FieldAMeasureKey"),
        ("Config_LevelComputedFields", "FieldBMeasureKey"),

        // Level keyed aggregates
        ("Config_LevelKeyedAggregates","FieldBType"),
        ("Config_LevelKeyedAggregates","FixedValue"),
        ("Config_LevelKeyedAggregates","AlertIfAnyFail"),
        ("Config_LevelKeyedAggregates","ShowAlertDot"),
        ("Config_LevelKeyedAggregates","ShowOkDot"),

        // Level side structure
        ("Config_LevelSideStructureFields", "ShowInTable"),
        ("Config_LevelSideStructureFields", "SourceSchemaName"),
        ("Config_LevelSideStructureFields", "SourceTableName"),

        // App settings
        ("Config_AppSettings","PasswordExpiryDays"),
        ("Config_AppSettings","SessionTimeoutMinutes"),
        ("Config_AppSettings","SetupCompleted"),
        ("Config_AppSettings","InstallId"),
        ("Config_AppSettings","InstalledAtUtc"),
        ("Config_AppSettings","LicenceGraceState"),
        ("Config_AppSettings","TileHoverLift"),
        ("Config_AppSettings","TileHoverHighlight"),
        ("Config_AppSettings","AllowSelfRegistration"),
        ("Config_AppSettings","ReadOnlyDesignerMode"),

        // User preferences
        ("Config_UserPreferences","ProgressMode"),
        ("Config_UserPreferences","TileSize"),
        ("Config_UserPreferences","ManhattanSize"),
        ("Config_UserPreferences","ManhattanMode"),
        ("Config_UserPreferences","TileHoverLift"),
        ("Config_UserPreferences","TileHoverHighlight"),
        ("Config_UserPreferences","ColourPalette"),
        ("Config_UserPreferences","CustomBgColor"),
        ("Config_UserPreferences","CustomTileColor"),
        ("Config_UserPreferences","BackgroundGrid"),

        // Data load
        ("Config_DataLoadDatasets","DataSourceKey"),
        ("Config_DataLoadDatasets","CurrentRevisionKey"),
        ("Config_DataLoadDatasets","HistoryEnabled"),

        // Data sources
        ("Config_DataSources","ProviderType"),
        ("Config_DataSources","Port"),

        // Tile notes
        ("Config_TileNotes","TemplateKey"),
        ("Config_TileNotes","UserKey"),

        // Detail sections & fields
        ("Config_LevelDetailSections",     "SectionTitle"),
        ("Config_LevelDetailSectionFields","ColumnWidthPercent"),
        ("Config_LevelDetailSectionFields","RowSpan"),

        // Data load revisions
        ("Config_DataLoadRevisions","DataPeriodDate"),

        // Trend saved searches
        ("Config_TrendSavedSearches","FiltersJson"),
        ("Config_TrendSavedSearches","GraphTitle"),
        ("Config_TrendSavedSearches","SourceType"),
        ("Config_TrendSavedSearches","SnapshotKey"),
        ("Config_TrendSavedSearches","AnalysisMode"),
        ("Config_TrendSavedSearches","CompareByColumn"),
        ("Config_TrendSavedSearches","CompareGroupByColumn"),
        ("Config_TrendSavedSearches","CompareRevisionNumber"),

        // Level analysis checks
        ("Config_LevelAnalysisChecks","MeasureKey"),
    ];

    /// <summary>
    /// Validates required schema objects and returns a list of human-readable discrepancies.
    /// Returns an empty list when the schema is up-to-date.
    /// </summary>
    public static async Task<List<string>> CheckAsync(
        string connectionString,
        Microsoft.Extensions.Logging.ILogger logger)
    {
        // Messages are collected in order: table messages first, then column messages, then at
        // most one query-failure message.
        var problems = new List<string>();

        try
        {
            // await using closes the connection on every exit path, including when a query below
            // throws into the catch.
            await using var conn = new SqlConnection(connectionString);
            await conn.OpenAsync();

            // Table check
            var tableList = string.Join(",", RequiredTables.Select(t => $"'{t}'"));
            // The names are inlined as quoted SQL literals, such as 'Config_TileNotes', giving one
            // IN list of all ten tables. Because of the TABLE_SCHEMA filter, a table of the same
            // name in another schema does not count.
            var tableSql = $"""
                SELECT TABLE_NAME
                FROM INFORMATION_SCHEMA.TABLES
                WHERE TABLE_SCHEMA = 'dbo'
                AND   TABLE_NAME IN ({tableList})
                """;
            // The set is case-insensitive, so a table stored as config_tilenotes still matches the
            // constant name.
            var existingTables = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            await using (var cmd = new SqlCommand(tableSql, conn))
            await using (var reader = await cmd.ExecuteReaderAsync())
                while (await reader.ReadAsync())
                    existingTables.Add(reader.GetString(0));

            // Each message uses the exact text "Missing table: dbo.{name}", which the column loop
            // below searches for; changing the wording here breaks that skip.
            foreach (var t in RequiredTables)
                if (!existingTables.Contains(t))
                    problems.Add($"Missing table: dbo.{t}");

            // Column check — single query covering all required tables
            var colTableList = string.Join(",", RequiredColumns.Select(c => c.Table).Distinct().Select(t => $"'{t}'"));
            // Distinct keeps each table once in the IN list, even though Config_Users contributes
            // seven columns.
            var colSql = $"""
                SELECT TABLE_NAME, COLUMN_NAME
                FROM INFORMATION_SCHEMA.COLUMNS
                WHERE TABLE_SCHEMA = 'dbo'
                AND   TABLE_NAME IN ({colTableList})
                """;
            // The comparer treats pairs as equal ignoring case. The hash upper-cases both parts so
            // that pairs equal under the comparer also hash alike, which HashSet lookups require.
            var existingColumns = new HashSet<(string, string)>(
                EqualityComparer<(string, string)>.Create(
                    (a, b) => string.Equals(a.Item1, b.Item1, StringComparison.OrdinalIgnoreCase)
                           && string.Equals(a.Item2, b.Item2, StringComparison.OrdinalIgnoreCase),
                    x => HashCode.Combine(x.Item1.ToUpperInvariant(), x.Item2.ToUpperInvariant())));
            // Every column of the listed tables is loaded, not only the required ones; membership
            // is tested afterwards.
            await using (var cmd = new SqlCommand(colSql, conn))
            await using (var reader = await cmd.ExecuteReaderAsync())
                while (await reader.ReadAsync())
                    existingColumns.Add((reader.GetString(0), reader.GetString(1)));

            // If dbo.Config_TileNotes is absent, the table loop adds one message and both of its
            // columns are skipped here. If dbo.Config_Users is absent, seven "Missing column"
            // messages appear, because there is no table message to match. The Any scan runs over
            // the problem list once per required column.
            foreach (var (table, col) in RequiredColumns)
                if (!problems.Any(p => p == $"Missing table: dbo.{table}")   // skip if table itself is missing
                    && !existingColumns.Contains((table, col)))
                    problems.Add($"Missing column: dbo.{table}.{col}");
        }
        catch (Exception ex)
        {
            // Any failure, whether connecting or running either query, is logged and turned into a
            // single message. Problems found before the failure stay in the list, so the result is
            // never empty in this case.
            logger.LogError(ex, "DbSchemaChecker: failed to connect or query schema.");
            problems.Add($"Could not query schema: {ex.Message}");
        }

        // The list is returned even after a failure, so schema and connection problems reach the
        // caller as messages rather than exceptions.
        return problems;
    }
}
