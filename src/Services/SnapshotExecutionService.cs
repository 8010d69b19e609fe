using System.Data;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using VisualNavigator.ConfigModels;
using VisualNavigator.Services;

namespace VisualNavigator.Services;

public class SnapshotExecutionService
{
    // Extra console diagnostics while this query shape is being validated.
    private const bool SnapshotDebugLogging = false;

    private readonly ConfigService _configService;
    private readonly DataConnectionFactory _connectionFactory;
    private readonly IConfiguration _configuration;
    private readonly ErrorLogService _errorLog;

    public SnapshotExecutionService(
        ConfigService configService,
        DataConnectionFactory connectionFactory,
        IConfiguration configuration,
        ErrorLogService errorLog)
    {
        _configService = configService;
        _connectionFactory = connectionFactory;
        _configuration = configuration;
        _errorLog = errorLog;
    }

    public async Task<SnapshotExecutionResult> ExecuteSnapshotAsync(int snapshotKey, string capturedBy)
    {
        var result = new SnapshotExecutionResult();

        try
        {
            var definition = await _configService.GetSnapshotDefinitionAsync(snapshotKey);
            if (definition == null)
            {
                result.Error = "Snapshot definition not found.";
                return result;
            }
            if (!definition.IsActive)
            {
                result.Error = "Snapshot definition is inactive.";
                return result;
            }

            var fields = await _configService.GetSnapshotFieldsAsync(snapshotKey);

            var baseLevel = await _configService.GetTemplateLevelAsync(definition.LevelKey);
            if (baseLevel == null)
            {
                result.Error = "Snapshot level not found.";
                return result;
            }

            var dataSourceKey = await _configService.GetDataSourceKeyForLevelAsync(definition.LevelKey);
            var dataSource = await _configService.GetDataSourceAsync(dataSourceKey);
            if (dataSource == null)
            {
                result.Error = "Data source not found for the snapshot level.";
                return result;
            }

            // Resolve the template's levels and the relationships between consecutive
            // levels. The snapshot's level is the deepest point any data expression may
            // reference; every level above it is pulled in through the template's joins.
            var allLevels = await _configService.GetTemplateLevelsAsync(definition.TemplateKey);
            var orderedLevels = allLevels.OrderBy(l => l.LevelOrder).ToList();

            var baseIndex = orderedLevels.FindIndex(l => l.LevelKey == definition.LevelKey);
            if (baseIndex < 0)
            {
                result.Error = "Snapshot level is not part of its template.";
                return result;
            }

            var allRels = await _configService.GetAllLevelRelationshipsForTemplateAsync(definition.TemplateKey);
            var relsByLevel = allRels
                .GroupBy(r => r.LevelKey)
                .ToDictionary(g => g.Key, g => g.OrderBy(r => r.JoinOrder).ToList());

            var allLevelFields = await _configService.GetAllLevelFieldsForTemplateAsync(definition.TemplateKey);
            var fieldsByLevel = allLevelFields
                .GroupBy(f => f.LevelKey)
                .ToDictionary(g => g.Key, g => g.ToList());

            var computedFields = await _configService.GetLevelComputedFieldsAsync(definition.LevelKey);

            var ctx = new CaptureContext
            {
                OrderedLevels = orderedLevels,
                BaseIndex = baseIndex,
                RelsByLevel = relsByLevel,
                FieldsByLevel = fieldsByLevel,
                MeasureColumns = fields.OrderBy(f => f.FieldKey).Select(f => f.FieldExpression).ToList(),
                ComputedFields = computedFields
            };

            // Pull captured data from the source database, resolved down the level chain.
            var captured = await ReadSourceAsync(dataSource, ctx);

            // Write to user data database
            var liveTable = definition.SnapshotCode;
            // The history table name is always the live table name plus this suffix;
            // DropSnapshotTablesAsync derives it the same way, so both must change together.
            var historyTable = liveTable + "_History";

            // The revision number is taken before the write, so a failed write consumes no
            // recorded revision; it is only stored after the user-data transaction has committed.
            var revisionNumber = await _configService.GetNextSnapshotRevisionNumberAsync(snapshotKey);

            await WriteToUserDataAsync(liveTable, historyTable, captured, definition.HistoryEnabled);

            // Record a revision even when no source rows were found. RowCount reports
            // how many rows were written; CapturedAt and the revision number drive the
            // "latest revision" view, so an empty capture must still be visible there.
            var now = DateTime.UtcNow;
            // Recorded only after the user-data write commits; a failure above goes to the catch,
            // and no revision is written.
            await _configService.RecordSnapshotCaptureAsync(new ConfigSnapshotRevision
            {
                SnapshotKey = snapshotKey,
                RevisionNumber = revisionNumber,
                RowCount = captured.Rows.Count,
                CapturedBy = capturedBy
            }, now);

            result.Success = true;
            result.RowCount = captured.Rows.Count;
            result.RevisionNumber = revisionNumber;
            return result;
        }
        catch (Exception ex)
        {
            _errorLog.Log("SnapshotExecution", ex, username: capturedBy);
            // Every failure is reported in the result rather than thrown, so callers must check
            // Success.
            result.Error = ex.Message;
            return result;
        }
    }

    /// <summary>
    /// Drops a snapshot's live and history tables from the user data database.
    /// Used when a snapshot is unmounted; the caller is responsible for clearing
    /// the snapshot's definition record afterwards. Idempotent - missing tables
    /// are simply skipped.
    /// </summary>
    public async Task DropSnapshotTablesAsync(string snapshotCode)
    {
        // A blank code means there is nothing to drop, and the method returns without touching the
        // database.
        if (string.IsNullOrWhiteSpace(snapshotCode)) return;

        IdentifierValidator.EnsureValidIdentifier(snapshotCode, "Snapshot code");

        var userDataConn = _configuration.GetConnectionString("UserDataConnection")
            ?? throw new InvalidOperationException("UserDataConnection is not configured.");

        var live = snapshotCode;
        var history = snapshotCode + "_History";

        await using var conn = new SqlConnection(userDataConn);
        await conn.OpenAsync();

        await using var cmd = conn.CreateCommand();
        // OBJECT_ID takes the name inside a string literal, so the code validated above is what
        // keeps the quote safe. The DROP uses the bracket-escaped name.
        cmd.CommandText =
            $"IF OBJECT_ID('dbo.{live}', 'U') IS NOT NULL DROP TABLE dbo.{EscId(live)};\n" +
            $"IF OBJECT_ID('dbo.{history}', 'U') IS NOT NULL DROP TABLE dbo.{EscId(history)};";
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Runs the capture query against the snapshot's source database and loads the
    /// result into a <see cref="DataTable"/>.
    /// </summary>
    private async Task<DataTable> ReadSourceAsync(ConfigDataSource dataSource, CaptureContext ctx)
    {
        await using var dc = await _connectionFactory.CreateConnectionAsync(dataSource);
        var sql = BuildCaptureSql(dc, ctx);

        await using var cmd = dc.Conn.CreateCommand();
        cmd.CommandText = sql;
        // Timeout in seconds; SqlBulkCopy on the write side uses the same value.
        cmd.CommandTimeout = 300;

        await using var reader = await cmd.ExecuteReaderAsync();
        var table = new DataTable();
        // The whole result is buffered in memory before the user-data connection is opened, so the
        // source connection is released before writing starts.
        table.Load(reader);
        return table;
    }

    // ------------------------------------------------------------------ capture query

    /// <summary>
    /// Everything the capture query needs besides the dataset itself.
    /// </summary>
    private sealed class CaptureContext
    {
        public List<ConfigTemplateLevel> OrderedLevels { get; set; } = new();
        public int BaseIndex { get; set; }
        public Dictionary<int, List<ConfigTemplateLevelRelationship>> RelsByLevel { get; set; } = new();
        public Dictionary<int, List<ConfigTemplateLevelField>> FieldsByLevel { get; set; } = new();
        /// <summary>Measure field expressions (the snapshot's own field set).</summary>
        public List<string> MeasureColumns { get; set; } = new();
        /// <summary>Computed fields of the snapshot's level.</summary>
        public List<ConfigLevelComputedField> ComputedFields { get; set; } = new();
    }

    /// <summary>
    /// Builds the capture SELECT: the base level's table aliased <c>a{idx}</c>, then
    /// each level above it joined via its template relationship. The snapshot's level
    /// uses the snapshot's own measure expressions; each ancestor level contributes its
    /// primary key and title field as <c>_RollupKey_{levelKey}</c> /
    /// <c>_RollupLabel_{levelKey}</c>, so presentation can aggregate up to any level of
    /// the tree without re-querying the source database.
    /// </summary>
    private static string BuildCaptureSql(DataConnection dc, CaptureContext ctx)
    {
        // Escape for the CONNECTED source database, not the user data database this
        // capture is written to.
        Func<string, string> esc = dc.Esc;
        var orderedLevels = ctx.OrderedLevels;
        var baseIndex = ctx.BaseIndex;
        var baseLevel = orderedLevels[baseIndex];
        var baseAlias = "a" + baseIndex;

        // Walk up from the base level while consecutive levels are actually joinable -
        // a missing or incomplete relationship ends the chain early.
        var topIndex = baseIndex;
        // Level i+1 is joined to level i only when level i+1 has at least one relationship row.
        // The first level without one stops the walk, so every level above that gap is left out of
        // the query, even if those levels have relationships.
        for (var i = baseIndex - 1; i >= 0; i--)
        {
            var child = orderedLevels[i + 1];
            if (!ctx.RelsByLevel.TryGetValue(child.LevelKey, out var rels) || rels.Count == 0)
                break;
            topIndex = i;
        }

        var selectCols = new List<string>();
        var baseCols = new List<string>();

        void AddCol(string? col)
        {
            if (string.IsNullOrWhiteSpace(col)) return;
            // Duplicates are compared case-insensitively, so a measure that names the primary key
            // or a title field is selected only once. This avoids a duplicate column alias in the
            // result, which the DataTable and the live table could not hold.
            if (!baseCols.Any(c => c.Equals(col, StringComparison.OrdinalIgnoreCase)))
                baseCols.Add(col);
        }

        // The snapshot level's own columns: primary key, titles, subtitle, measures.
        AddCol(baseLevel.PrimaryKeyField);
        var (titleField1, titleField2) = TitleFields(baseLevel.LevelKey, ctx.FieldsByLevel);
        AddCol(titleField1);
        AddCol(titleField2);
        AddCol(SubtitleField(baseLevel.LevelKey, ctx.FieldsByLevel));
        foreach (var m in ctx.MeasureColumns)
            AddCol(m);

        foreach (var colRef in baseCols)
        {
            // Every base column name must pass as an identifier, including measure expressions. A
            // measure that is a real expression rather than a column or computed-field name
            // therefore throws here.
            IdentifierValidator.EnsureValidIdentifier(colRef, "Field");
            // Computed fields resolve to a source expression instead of selecting
            // the name directly.
            var expr = DynamicDataService.ResolveFieldExpression(colRef, ctx.ComputedFields, baseAlias, esc);
            selectCols.Add($"{expr} AS {esc(colRef)}");
        }

        // Rollup keys for each level above the base level in the unbroken chain.
        for (var i = topIndex; i < baseIndex; i++)
        {
            var level = orderedLevels[i];
            var alias = "a" + i;
            var (t1, _) = TitleFields(level.LevelKey, ctx.FieldsByLevel);
            // When a level has no primary key field, its title field doubles as the key. A level
            // with neither contributes no rollup columns.
            var keyCol = !string.IsNullOrWhiteSpace(level.PrimaryKeyField)
                ? level.PrimaryKeyField
                : t1;
            if (!string.IsNullOrWhiteSpace(keyCol))
            {
                // When a level has no title field, the label repeats the key column.
                var labelCol = !string.IsNullOrWhiteSpace(t1) ? t1 : keyCol;
                IdentifierValidator.EnsureValidIdentifier(keyCol, "Rollup key");
                // Rollup column names embed the level key, for example _RollupKey_7 and
                // _RollupLabel_7, so they stay unique per level and stable across captures for
                // EnsureColumnsExistAsync.
                selectCols.Add($"{alias}.{esc(keyCol)} AS {esc($"_RollupKey_{level.LevelKey}")}");
                IdentifierValidator.EnsureValidIdentifier(labelCol, "Rollup label");
                selectCols.Add($"{alias}.{esc(labelCol)} AS {esc($"_RollupLabel_{level.LevelKey}")}");
            }
        }

        // This check only matters when no base columns resolved and no ancestor contributed a key.
        // Without it, an empty SELECT list would be sent.
        if (selectCols.Count == 0)
            throw new InvalidOperationException("Snapshot has no columns to capture.");

        IdentifierValidator.EnsureValidIdentifier(baseLevel.SchemaName, "Schema");
        IdentifierValidator.EnsureValidIdentifier(baseLevel.TableName, "Table");

        var sb = new System.Text.StringBuilder();
        sb.AppendLine("SELECT " + string.Join(", ", selectCols));
        sb.AppendLine($"FROM {esc(baseLevel.SchemaName)}.{esc(baseLevel.TableName)} {baseAlias}");

        // Joins run upward from the base level so that each parent alias joins against a child
        // alias that is already in the FROM clause. LEFT JOIN keeps base rows whose parents are
        // missing, and their rollup columns come back NULL.
        for (var i = baseIndex - 1; i >= topIndex; i--)
        {
            var parent = orderedLevels[i];
            var child = orderedLevels[i + 1];
            var parentAlias = "a" + i;
            var childAlias = "a" + (i + 1);

            // This lookup cannot miss, because the walk above stopped before any child that has no
            // relationships.
            var rels = ctx.RelsByLevel[child.LevelKey];
            IdentifierValidator.EnsureValidIdentifier(parent.SchemaName, "Schema");
            IdentifierValidator.EnsureValidIdentifier(parent.TableName, "Table");
            var join = string.Join(" AND ", rels.Select(r =>
            {
                IdentifierValidator.EnsureValidIdentifier(r.ParentFieldExpression, "Join parent field");
                IdentifierValidator.EnsureValidIdentifier(r.ChildFieldExpression, "Join child field");
                return $"{parentAlias}.{esc(r.ParentFieldExpression)} = {childAlias}.{esc(r.ChildFieldExpression)}";
            }));
            sb.AppendLine($"LEFT JOIN {esc(parent.SchemaName)}.{esc(parent.TableName)} {parentAlias} ON {join}");
        }

        return sb.ToString();
    }

    /// <summary>Title field names of a template level, or null when it has none.</summary>
    private static (string? Title1, string? Title2) TitleFields(int levelKey, Dictionary<int, List<ConfigTemplateLevelField>> fieldsByLevel)
    {
        // A level with no configured fields yields no title columns, and the rollup code then
        // falls back to the primary key.
        if (!fieldsByLevel.TryGetValue(levelKey, out var fields))
            return (null, null);
        return (fields.FirstOrDefault(f => f.IsTitleField1)?.FieldName,
                fields.FirstOrDefault(f => f.IsTitleField2)?.FieldName);
    }

    private static string? SubtitleField(int levelKey, Dictionary<int, List<ConfigTemplateLevelField>> fieldsByLevel)
    {
        if (!fieldsByLevel.TryGetValue(levelKey, out var fields))
            return null;
        return fields.FirstOrDefault(f => f.IsSubtitleField)?.FieldName;
    }

    // ------------------------------------------------------------------ user-data write

    /// <summary>
    /// Writes <paramref name="data"/> into the user data database's live table and,
    /// when <paramref name="historyEnabled"/> is true, archives the previous live
    /// contents into a history table first.
    /// When <paramref name="historyEnabled"/> is false, the previous live contents are
    /// discarded instead of archived, but the history table (if one already exists) is
    /// left in place untouched.
    /// </summary>
    private async Task WriteToUserDataAsync(
        string liveTable, string historyTable, DataTable data, bool historyEnabled)
    {
        var userDataConn = _configuration.GetConnectionString("UserDataConnection")
            ?? throw new InvalidOperationException("UserDataConnection is not configured.");

        await using var conn = new SqlConnection(userDataConn);
        await conn.OpenAsync();
        // Every step of the write, DDL included, shares this one transaction, so the table
        // creation, column additions, archive, truncate and load either all commit or all roll
        // back.
        await using var tx = (SqlTransaction)await conn.BeginTransactionAsync();

        try
        {
            var tableExists = await TableExistsAsync(conn, tx, liveTable);

            // Existence is checked only for the live table. If the history table exists without
            // the live table, CreateHistoryTableAsync will fail on the duplicate name and the
            // whole write rolls back.
            if (!tableExists)
            {
                // First run: create tables from the captured column definitions.
                await CreateLiveTableAsync(conn, tx, liveTable, data);
                if (historyEnabled)
                    await CreateHistoryTableAsync(conn, tx, historyTable, data);
            }
            else
            {
                if (historyEnabled)
                {
                    // Ensure the history table exists (it may have been created when
                    // history was previously enabled, or may not exist yet at all).
                    await EnsureHistoryTableExistsAsync(conn, tx, historyTable, data);

                    // Add any new columns to both tables.
                    await EnsureColumnsExistAsync(conn, tx, historyTable, data);
                }
                // New columns must be added to the live table before archiving and bulk loading.
                // Otherwise SqlBulkCopy fails on a mapped column that does not exist. Columns
                // removed from the capture stay in both tables and are filled with NULL from then
                // on.
                await EnsureColumnsExistAsync(conn, tx, liveTable, data);

                if (historyEnabled)
                    await ArchiveToHistoryAsync(conn, tx, liveTable, historyTable);

                // The truncate runs inside the transaction and after archiving, so a failure
                // anywhere rolls back both steps together, and the previous live rows are never
                // lost without being archived.
                await TruncateTableAsync(conn, tx, liveTable);
            }

            // Bulk insert fresh data
            await BulkLoadAsync(conn, tx, liveTable, data);

            await tx.CommitAsync();
        }
        catch
        {
            await tx.RollbackAsync();
            throw;
        }
    }

    private static async Task<bool> TableExistsAsync(
        SqlConnection conn, SqlTransaction tx, string tableName)
    {
        await using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "SELECT COUNT(1) FROM sys.tables WHERE name = @tn AND schema_id = SCHEMA_ID('dbo')";
        cmd.Parameters.AddWithValue("@tn", tableName);
        // COUNT returns an int, so the cast holds; a missing table gives 0.
        var count = (int)(await cmd.ExecuteScalarAsync() ?? 0);
        return count > 0;
    }

    private static async Task CreateLiveTableAsync(
        SqlConnection conn, SqlTransaction tx, string liveTable, DataTable data)
    {
        var colDefs = data.Columns.Cast<DataColumn>()
            .Select(c => $"    {EscId(c.ColumnName)} {MapClrToSql(c.DataType)}");

        var ddl = $"CREATE TABLE dbo.{EscId(liveTable)} (\n" +
                  $"    [_RowId] INT IDENTITY(1,1) PRIMARY KEY,\n" +
                  $"{string.Join(",\n", colDefs)}\n" +
                  $")";

        await using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = ddl;
        await cmd.ExecuteNonQueryAsync();
    }

    private static async Task CreateHistoryTableAsync(
        SqlConnection conn, SqlTransaction tx, string historyTable, DataTable data)
    {
        var colDefs = data.Columns.Cast<DataColumn>()
            .Select(c => $"    {EscId(c.ColumnName)} {MapClrToSql(c.DataType)}");

        // History rows carry the live table's RowId plus the revision number they were archived under.
        var ddl = $"CREATE TABLE dbo.{EscId(historyTable)} (\n" +
                  $"    [_RowId]          INT NOT NULL,\n" +
                  $"    [_RevisionNumber] INT NOT NULL,\n" +
                  $"{string.Join(",\n", colDefs)}\n" +
                  $");\n" +
                  $"CREATE NONCLUSTERED INDEX {EscId("IX_" + historyTable + "_Rev")} " +
                  $"ON dbo.{EscId(historyTable)} ([_RevisionNumber]);";

        await using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = ddl;
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Creates the history table if it does not already exist (for the first capture
    /// while history is enabled).
    /// </summary>
    private static async Task EnsureHistoryTableExistsAsync(
        SqlConnection conn, SqlTransaction tx, string historyTable, DataTable data)
    {
        var exists = await TableExistsAsync(conn, tx, historyTable);
        if (!exists)
            await CreateHistoryTableAsync(conn, tx, historyTable, data);
    }

    private static async Task EnsureColumnsExistAsync(
        SqlConnection conn, SqlTransaction tx, string tableName, DataTable data)
    {
        // Get existing columns
        var existing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        await using (var cmd = conn.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = "SELECT COLUMN_NAME FROM INFORMATION_SCHEMA.COLUMNS " +
                              "WHERE TABLE_SCHEMA = 'dbo' AND TABLE_NAME = @tn";
            cmd.Parameters.AddWithValue("@tn", tableName);
            await using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync()) existing.Add(reader.GetString(0));
        }

        // Add any columns from source data not in the table
        foreach (DataColumn col in data.Columns)
        {
            if (!existing.Contains(col.ColumnName))
            {
                await using var cmd = conn.CreateCommand();
                cmd.Transaction = tx;
                cmd.CommandText = $"ALTER TABLE dbo.{EscId(tableName)} ADD {EscId(col.ColumnName)} {MapClrToSql(col.DataType)}";
                await cmd.ExecuteNonQueryAsync();
            }
        }
    }

    private static async Task ArchiveToHistoryAsync(
        SqlConnection conn, SqlTransaction tx, string liveTable, string historyTable)
    {
        // Get current max revision number from history
        await using var revCmd = conn.CreateCommand();
        revCmd.Transaction = tx;
        revCmd.CommandText = "SELECT ISNULL(MAX([_RevisionNumber]), 0) FROM dbo." + EscId(historyTable);
        // This revision counter is local to the history table and is independent of the revision
        // number recorded for the capture run. The first archive into an empty history table gets
        // 1, and the next gets the highest existing value plus one.
        var revisionNumber = (int)(await revCmd.ExecuteScalarAsync() ?? 0) + 1;

        // Get column names (excluding _RowId) to copy
        await using var colCmd = conn.CreateCommand();
        colCmd.Transaction = tx;
        colCmd.CommandText = "SELECT COLUMN_NAME FROM INFORMATION_SCHEMA.COLUMNS " +
                               "WHERE TABLE_SCHEMA = 'dbo' AND TABLE_NAME = @tn " +
                               "AND COLUMN_NAME NOT IN ('_RowId', '_RevisionNumber') " +
                               "AND COLUMN_NAME IN (SELECT COLUMN_NAME FROM INFORMATION_SCHEMA.COLUMNS " +
                               "WHERE TABLE_SCHEMA = 'dbo' AND TABLE_NAME = @hn) " +
                               "ORDER BY ORDINAL_POSITION";
        colCmd.Parameters.AddWithValue("@tn", liveTable);
        colCmd.Parameters.AddWithValue("@hn", historyTable);

        var dataCols = new List<string>();
        await using (var reader = await colCmd.ExecuteReaderAsync())
            while (await reader.ReadAsync()) dataCols.Add(reader.GetString(0));

        // When the live table has no data columns shared with the history table, nothing is archived, and the truncate that
        // follows still discards its rows.
        if (dataCols.Count == 0) return;

        var colList = string.Join(", ", dataCols.Select(EscId));
        // The live [_RowId] identity values are copied as they are. Because the live table is
        // truncated after archiving, which reseeds the identity, the same _RowId repeats across
        // revisions. Rows are told apart only by the pair (_RowId, _RevisionNumber).
        var allCols = "[_RowId], [_RevisionNumber], " + colList;

        await using var archiveCmd = conn.CreateCommand();
        archiveCmd.Transaction = tx;
        archiveCmd.CommandText =
            $"INSERT INTO dbo.{EscId(historyTable)} ({allCols})\n" +
            $"SELECT [_RowId], {revisionNumber}, {colList}\n" +
            $"FROM dbo.{EscId(liveTable)}";
        await archiveCmd.ExecuteNonQueryAsync();
    }

    private static async Task TruncateTableAsync(
        SqlConnection conn, SqlTransaction tx, string liveTable)
    {
        await using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "TRUNCATE TABLE dbo." + EscId(liveTable);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Bulk-loads <paramref name="data"/> into the destination table using SqlBulkCopy.
    /// Much faster than parameterized INSERT for inter-database transfers.
    /// </summary>
    private static async Task BulkLoadAsync(
        SqlConnection conn, SqlTransaction tx, string liveTable, DataTable data)
    {
        using var bulkCopy = new SqlBulkCopy(conn, SqlBulkCopyOptions.Default, tx)
        {
            DestinationTableName = "dbo." + EscId(liveTable),
            BulkCopyTimeout = 300
        };

        foreach (DataColumn col in data.Columns)
            bulkCopy.ColumnMappings.Add(col.ColumnName, col.ColumnName);

        await bulkCopy.WriteToServerAsync(data);
    }

    // ---------------------------------------------------------------- helpers

    /// <summary>
    /// Maps a CLR type from source database metadata to the appropriate SQL Server column
    /// type for the user data database. All columns are nullable.
    /// </summary>
    private static string MapClrToSql(Type type)
    {
        // Nullable CLR types map to the same SQL type as the type beneath them. Every SQL type is
        // nullable either way, because DataTable cells can hold DBNull.
        type = Nullable.GetUnderlyingType(type) ?? type;

        return type switch
        {
            _ when type == typeof(bool)            => "BIT NULL",
            _ when type == typeof(byte)            => "INT NULL",
            _ when type == typeof(short)           => "INT NULL",
            _ when type == typeof(int)             => "INT NULL",
            _ when type == typeof(long)            => "BIGINT NULL",
            _ when type == typeof(decimal)         => "DECIMAL(38,10) NULL",
            _ when type == typeof(float)           => "FLOAT NULL",
            _ when type == typeof(double)          => "FLOAT NULL",
            _ when type == typeof(DateTime)        => "DATETIME2 NULL",
            _ when type == typeof(DateTimeOffset)  => "DATETIMEOFFSET NULL",
            _ when type == typeof(Guid)            => "UNIQUEIDENTIFIER NULL",
            _                                       => "NVARCHAR(MAX) NULL"
        };
    }

    private static string EscId(string name) =>
        "[" + name.Replace("]", "]]") + "]";
}
