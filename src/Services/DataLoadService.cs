using System.Data;
using System.Text.RegularExpressions;
using ClosedXML.Excel;
using Microsoft.Data.SqlClient;
using VisualNavigator.ConfigModels;

namespace VisualNavigator.Services;

public class DataLoadService
{
    private readonly ConfigService _configService;
    private readonly IConfiguration _configuration;
    private readonly DataSourceEncryptionService _encryption;
    private readonly ErrorLogService _errorLog;

    // Temporary diagnostic flag for the linked dedicated source reconnection
    // investigation. When set, CreateLinkedDataSourceAsync logs the raw
    // connection string with the password masked plus the parsed
    // server/database/username/password-length/windows-auth values into
    // ErrorLog. Set false to disable without removing the mechanism.
    private const bool LinkedDataSourceDebugLogging = true;

    // Non-fatal issues found while loading — e.g. measures/dates that could
    // not be parsed and were loaded as NULL. Cleared whenever the stored
    // upload state is stored or cleared, except that a completed load keeps
    // the warnings it produced.
    public List<string> LoadWarnings { get; } = [];

    public DataLoadService(
        ConfigService configService,
        IConfiguration configuration,
        DataSourceEncryptionService encryption,
        ErrorLogService errorLog)
    {
        _configService = configService;
        _configuration = configuration;
        _encryption = encryption;
        _errorLog = errorLog;
    }

    private SqlConnection CreateUserDataConnection()
    {
        string connectionString = _configuration.GetConnectionString("UserDataConnection")
            ?? throw new InvalidOperationException("UserDataConnection is not configured.");
        return new SqlConnection(connectionString);
    }

    internal static string ToSqlType(string dataType) => dataType switch
    {
        "Boolean" => "BIT NOT NULL DEFAULT 0",
        "Integer" => "BIGINT NULL",
        "Decimal" => "DECIMAL(18,4) NULL",
        "Date"    => "DATE NULL",
        _         => "NVARCHAR(MAX) NULL"
    };

    // The physical table name is the dataset code plus the friendly name
    // reduced to letters and digits.
    internal static string BuildPhysicalTableName(string datasetCode, string friendlyName)
    {
        string cleaned = new string(friendlyName.Where(c => char.IsLetterOrDigit(c)).ToArray());
        return datasetCode + "_" + cleaned;
    }

    internal static string BuildHistoryTableName(string physicalTableName)
        => physicalTableName + "_History";

    /// <summary>
    /// Creates the admin-facing data source record for a newly Active
    /// dataset — one row in the same DataSources tab as a user-created
    /// dedicated source, but flagged as created by the data loader rather
    /// than by a user. The record is filled from UserDataConnection.
    /// </summary>
    public async Task CreateLinkedDataSourceAsync(int datasetKey, int createdByUserKey)
    {
        ConfigDataLoadDataset? dataset = await _configService.GetDatasetAsync(datasetKey);
        if (dataset is null) return;

        string name = $"{dataset.DatasetCode} — {dataset.Name}";
        string connectionString =
            _configuration.GetConnectionString("UserDataConnection") ?? string.Empty;

        var (server, database, username, password, useWindowsAuth) = ParseConnectionString(connectionString);

        if (LinkedDataSourceDebugLogging)
        {
            _errorLog.Log("LinkedDataSourceDebug",
                $"Dataset={dataset.DatasetCode} \"{dataset.Name}\"\n" +
                $"Raw connection string (password masked): {MaskPassword(connectionString)}\n" +
                $"Parsed -> Server=\"{server}\" Database=\"{database}\" " +
                $"Username=\"{username}\" PasswordLength={password.Length} " +
                $"UseWindowsAuth={useWindowsAuth}");
        }

        var source = new ConfigDataSource
        {
            Name = name,
            ServerName = server,
            DatabaseName = database,
            UseWindowsAuth = useWindowsAuth,
            Username = useWindowsAuth ? null : username,
            PasswordHash = (useWindowsAuth || string.IsNullOrEmpty(password))
                ? null
                : _encryption.Encrypt(password),
            CreatedByUserKey = createdByUserKey,
            CreatedDate = DateTime.UtcNow
        };

        await _configService.SaveDataSourceAsync(source);
        await _configService.SetDatasetDataSourceKeyAsync(datasetKey, source.DataSourceKey);
    }

    /// <summary>
    /// Removes the linked data source row for a dataset being permanently
    /// deleted. Returns null on success, or a plain-language reason if
    /// deletion is blocked because the linked source is in use by one or
    /// more dashboard templates. Nothing is deleted when blocked.
    /// </summary>
    public async Task<string?> DeleteLinkedDataSourceAsync(int datasetKey)
    {
        ConfigDataLoadDataset? dataset = await _configService.GetDatasetAsync(datasetKey);
        if (dataset?.DataSourceKey is null) return null;

        return await _configService
            .DeleteDataSourceWithDependentTemplatesAsync(dataset.DataSourceKey.Value);
    }

    // Parses a standard SQL connection string (key=value pairs separated by
    // semicolons) into its component parts. Recognition is by meaning, not
    // position — the order of fields is not assumed. Any key that is absent
    // or has an empty value is simply left at its empty/false default.
    private static (string server, string database, string username, string password, bool useWindowsAuth)
        ParseConnectionString(string connectionString)
    {
        string server = string.Empty;
        string database = string.Empty;
        string username = string.Empty;
        string password = string.Empty;
        bool useWindowsAuth = false;

        foreach (string segment in connectionString.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            string[] parts = segment.Split('=', 2);
            if (parts.Length != 2) continue;

            string key = parts[0].Trim().ToLowerInvariant();
            string value = parts[1].Trim();

            if (key == "server" || key == "data source") server = value;
            else if (key == "database" || key == "initial catalog") database = value;
            else if (key == "user id" || key == "uid" || key == "user") username = value;
            else if (key == "password" || key == "pwd") password = value;
            else if (key == "integrated security" || key == "trusted_connection")
            {
                var normalized = value.ToLowerInvariant();
                useWindowsAuth = normalized == "true" || normalized == "yes" || normalized == "sspi";
            }
        }

        return (server, database, username, password, useWindowsAuth);
    }

    // Returns the connection string with the value of any Password/Pwd key
    // replaced by "****". Does not reconstruct or alter any other segment.
    private static string MaskPassword(string connectionString)
    {
        string[] segments = connectionString.Split(';');
        for (int i = 0; i < segments.Length; i++)
        {
            string[] parts = segments[i].Split('=', 2);
            if (parts.Length == 2 && parts[0].Trim().ToLowerInvariant() is "password" or "pwd")
            {
                segments[i] = $"{parts[0]}=****";
            }
        }
        return string.Join(';', segments);
    }

    /// <summary>
    /// Drops all data tables (and their history tables) for every sheet in the
    /// dataset, then removes the linked data source and the dataset
    /// configuration rows. If a table drop fails, the configuration rows are
    /// left intact so the operation can be retried.
    /// </summary>
    public async Task<string?> DeleteDatasetAndTablesAsync(int datasetKey)
    {
        ConfigDataLoadDataset? dataset = await _configService.GetDatasetAsync(datasetKey);
        if (dataset?.DataSourceKey is not null)
        {
            // Dependency pre-check: if any dashboard templates still point
            // at this dataset's linked source, block the whole deletion
            // now rather than deleting data tables and then failing at the
            // source/configuration step.
            string? blockedReason = await _configService
                .CheckDataSourceDeleteBlockedAsync(dataset.DataSourceKey.Value);
            if (blockedReason is not null) return blockedReason;
        }

        var sheets = await _configService.GetSheetsForDatasetAsync(datasetKey);

        if (sheets.Count > 0)
        {
            var physicalTables = sheets
                .Select(s => s.PhysicalTableName)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Drop tables first. If any DROP fails, the configuration is
            // left intact.
            try
            {
                await using var conn = CreateUserDataConnection();
                await conn.OpenAsync();
                foreach (var physicalTable in physicalTables)
                {
                    await using var dropCmd = conn.CreateCommand();
                    dropCmd.CommandText =
                        $"IF OBJECT_ID(@tn, N'U') IS NOT NULL DROP TABLE dbo.{EscapeIdentifier(physicalTable)}";
                    dropCmd.Parameters.AddWithValue("@tn", $"dbo.{physicalTable}");
                    await dropCmd.ExecuteNonQueryAsync();

                    // Revision history: drop the {table}_History sibling so
                    // tables never linger after the user data store is
                    // reclaimed.
                    string historyTable = BuildHistoryTableName(physicalTable);
                    await using var dropHistoryCmd = conn.CreateCommand();
                    dropHistoryCmd.CommandText =
                        $"IF OBJECT_ID(@tn, N'U') IS NOT NULL DROP TABLE dbo.{EscapeIdentifier(historyTable)}";
                    dropHistoryCmd.Parameters.AddWithValue("@tn", $"dbo.{historyTable}");
                    await dropHistoryCmd.ExecuteNonQueryAsync();
                }
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(
                    $"Failed to drop data tables for dataset {datasetKey}. " +
                    $"The dataset configuration has not been removed and the operation can be retried. " +
                    $"Details: {ex.Message}", ex);
            }
        }

        // Data tables are gone — remove the dedicated linked data source
        // record BEFORE deleting configuration rows. If source deletion is
        // blocked (dependent templates), abort before touching configuration
        // rows so the dataset is never left half-deleted.
        {
            string? sourceFailure = await DeleteLinkedDataSourceAsync(datasetKey);
            if (sourceFailure is not null) return sourceFailure;
        }

        // Remove the configuration rows
        await _configService.DeleteDatasetAsync(datasetKey);

        return null;
    }

    /// <summary>
    /// Deletes all history rows for the given revision from every history
    /// table, then removes the revision metadata row. Rows are deleted first
    /// so that a failure leaves the revision record intact and the operation
    /// can be retried safely.
    /// </summary>
    public async Task DeleteRevisionDataAsync(int datasetKey, int revisionKey)
    {
        var revision = await _configService.GetRevisionAsync(revisionKey);
        if (revision is null || revision.DatasetKey != datasetKey) return;

        // Safety check: the current revision must never be deleted
        var dataset = await _configService.GetDatasetAsync(datasetKey);
        if (dataset?.CurrentRevisionKey == revisionKey)
            throw new InvalidOperationException(
                $"Cannot delete revision {revisionKey} — it is the current revision for dataset {datasetKey}.");

        // Collect all history table names for this dataset
        var sheets = await _configService.GetSheetsForDatasetAsync(datasetKey);

        if (sheets.Count > 0)
        {
            List<string> physicalTables = sheets
                .Select(s => s.PhysicalTableName)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Delete rows for this revision from each history table first
            try
            {
                await using var conn = CreateUserDataConnection();
                await conn.OpenAsync();

                foreach (var physicalTable in physicalTables)
                {
                    string historyTable = BuildHistoryTableName(physicalTable);
                    await using var cmd = conn.CreateCommand();
                    cmd.CommandText =
                        $"IF OBJECT_ID(@tn, N'U') IS NOT NULL DELETE FROM dbo.{EscapeIdentifier(historyTable)} WHERE [_RevisionNumber] = @rev";
                    cmd.Parameters.AddWithValue("@tn", $"dbo.{historyTable}");
                    cmd.Parameters.AddWithValue("@rev", revision.RevisionNumber);
                    await cmd.ExecuteNonQueryAsync();
                }
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(
                    $"Failed to delete history rows for revision {revision.RevisionNumber}. " +
                    $"The revision metadata has not been removed and the operation can be retried. " +
                    $"Details: {ex.Message}", ex);
            }
        }

        // Rows are gone — remove the revision metadata row
        await _configService.DeleteRevisionAsync(revisionKey);
    }

    /// <summary>
    /// Executes the load of the uploaded file into the dataset's physical tables.
    /// The sheet and column definitions are saved first; the table drops,
    /// truncations and data writes then run inside a single SQL transaction so
    /// that a failure during the data phase leaves the tables in their
    /// pre-upload state rather than an empty-table or partial-write state.
    /// </summary>
    public async Task ExecuteLoadAsync(
        Stream fileStream,
        int datasetKey,
        ValidationResult validationResult,
        SchemaReviewDataset schemaReview,
        int createdByUserKey = 0,
        DateTime? dataPeriodDate = null)
    {
        try
        {
            // Guard: every column name about to become a SQL identifier must
            // pass allow-list validation. This is the SQL-safety gate described
            // in IdentifierValidator.cs — the escape-by-doubling in
            // EscapeIdentifier is not relied on on its own.
            foreach (var sheet in schemaReview.Sheets)
                foreach (var column in sheet.Columns)
                    IdentifierValidator.EnsureValidIdentifier(
                        column.ColumnName, $"Column '{column.ColumnName}' on sheet '{sheet.SheetName}'");

            var sheetsToSave = new List<ConfigDataLoadSheet>();
            foreach (var s in validationResult.Sheets)
            {
                sheetsToSave.Add(new ConfigDataLoadSheet
                {
                    DatasetKey        = datasetKey,
                    SheetName         = s.SheetName,
                    FriendlyName      = s.FriendlyName,
                    PhysicalTableName = s.PhysicalTableName,
                    IsRootSheet       = s.IsRootSheet,
                    ParentJoinColumn  = s.ParentJoinColumn,
                    ChildJoinColumn   = s.ChildJoinColumn,
                    SheetOrder        = s.SheetOrder
                });
            }

            // For a physical table shared by several child sheets, the first
            // of those sheets (by order) takes the table's logical name — the
            // physical table name without the dataset-code prefix.
            var renamedTables = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var sheet in sheetsToSave.Where(s => !s.IsRootSheet).OrderBy(s => s.SheetOrder))
            {
                if (!renamedTables.Add(sheet.PhysicalTableName)) continue;

                int sharedCount = sheetsToSave.Count(s =>
                    !s.IsRootSheet && s.PhysicalTableName.Equals(sheet.PhysicalTableName, StringComparison.OrdinalIgnoreCase));
                if (sharedCount > 1)
                {
                    int underscore = sheet.PhysicalTableName.IndexOf('_');
                    sheet.FriendlyName = underscore >= 0
                        ? sheet.PhysicalTableName[(underscore + 1)..]
                        : sheet.PhysicalTableName;
                }
            }

            await _configService.SaveSheetsAsync(datasetKey, sheetsToSave);

            var sheets = await _configService.GetSheetsForDatasetAsync(datasetKey);

            // Approved column definitions come from the reviewed schema,
            // not the raw validation result. A merged group's columns are
            // saved once, against its first member's sheet row.
            var savedMergedGroups = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var parsedSheet in validationResult.Sheets)
            {
                // Find the matching saved sheet in the database for its SheetKey
                var saved = sheets.First(s =>
                    s.SheetName.Equals(parsedSheet.SheetName, StringComparison.OrdinalIgnoreCase));

                if (parsedSheet.MergedGroupId != null)
                {
                    if (savedMergedGroups.Contains(parsedSheet.MergedGroupId)) continue;
                    savedMergedGroups.Add(parsedSheet.MergedGroupId);

                    var reviewSheet = schemaReview.Sheets
                        .FirstOrDefault(rs => rs.SheetName.Equals(parsedSheet.MergedGroupId, StringComparison.OrdinalIgnoreCase));

                    if (reviewSheet is null) continue;

                    var columns = reviewSheet.Columns
                        .Select(c => new ConfigDataLoadColumn
                        {
                            SheetKey     = saved.SheetKey,
                            ColumnName   = c.ColumnName,
                            DataType     = c.ConfirmedType,
                            ColumnOrder  = c.ColumnOrder
                        }).ToList();
                    await _configService.SaveColumnsAsync(saved.SheetKey, columns);
                }
                else
                {
                    // Find the confirmed schema for this specific sheet
                    var reviewSheet = schemaReview.Sheets
                        .FirstOrDefault(rs => rs.SheetName.Equals(parsedSheet.SheetName, StringComparison.OrdinalIgnoreCase));

                    if (reviewSheet is null) continue;

                    var columns = reviewSheet.Columns
                        .Select(c => new ConfigDataLoadColumn
                        {
                            SheetKey     = saved.SheetKey,
                            ColumnName   = c.ColumnName,
                            DataType     = c.ConfirmedType,
                            ColumnOrder  = c.ColumnOrder
                        }).ToList();
                    await _configService.SaveColumnsAsync(saved.SheetKey, columns);
                }
            }

            fileStream.Position = 0;
            using var workbook = new XLWorkbook(fileStream);

            // Open the connection and transaction for the data-write phase
            await using var conn = CreateUserDataConnection();
            await conn.OpenAsync();

            var dataset = await _configService.GetDatasetAsync(datasetKey);
            bool isRevision = dataset?.CurrentRevisionKey is not null;
            bool historyEnabled = dataset?.HistoryEnabled ?? true;
            int currentRevisionNumber = isRevision ? (await _configService.GetRevisionAsync(dataset!.CurrentRevisionKey!.Value))?.RevisionNumber ?? 0 : 0;

            // One physical table per reviewed sheet (the schema review is
            // per-logical-group, not per-sheet).
            var reviewedTables = schemaReview.Sheets
                .Select(rs => rs.IsMerged
                    ? rs.SheetName // Merged: rs.SheetName is the unified physical table name
                    : validationResult.Sheets.First(s =>
                        s.SheetName.Equals(rs.SheetName, StringComparison.OrdinalIgnoreCase)).PhysicalTableName)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            await using var tx = (SqlTransaction)await conn.BeginTransactionAsync();
            int totalRowsLoaded = 0;
            try
            {
                // For re-upload: if history is enabled — archive current data, truncate,
                // and append. If history is disabled — truncate and append. For the
                // first load (no current revision yet) drop and create the tables.
                foreach (var reviewSheet in schemaReview.Sheets.Where(rs => !rs.IsMerged))
                {
                    var parsedSheet = validationResult.Sheets.First(s =>
                        s.SheetName.Equals(reviewSheet.SheetName, StringComparison.OrdinalIgnoreCase));
                    string historyTable = BuildHistoryTableName(parsedSheet.PhysicalTableName);

                    if (isRevision)
                    {
                        if (historyEnabled)
                        {
                            // History is on — ensure history table exists, archive, then truncate
                            await EnsureHistoryTableExistsAsync(
                                conn, tx, parsedSheet.PhysicalTableName, historyTable, reviewSheet.Columns);
                            await ArchiveToHistoryAsync(
                                conn, tx, parsedSheet.PhysicalTableName, historyTable, currentRevisionNumber);
                            await TruncateTableAsync(conn, tx, parsedSheet.PhysicalTableName);
                        }
                        else
                        {
                            await TruncateTableAsync(conn, tx, parsedSheet.PhysicalTableName);
                        }
                    }
                    else
                    {
                        await DropAndCreateTableAsync(conn, tx, parsedSheet.PhysicalTableName, reviewSheet.Columns);
                        await CreateHistoryTableAsync(conn, tx, parsedSheet.PhysicalTableName, historyTable, reviewSheet.Columns);
                    }

                    var dataSheet = workbook.Worksheets.FirstOrDefault(w =>
                        w.Name.Equals(reviewSheet.SheetName, StringComparison.OrdinalIgnoreCase))
                        ?? throw new InvalidOperationException(
                            $"Sheet '{reviewSheet.SheetName}' was expected in the workbook but could not be found. " +
                            $"It may have been renamed or removed since the file was reviewed — " +
                            $"please re-upload the workbook.");

                    var dataTable = SheetToDataTable(dataSheet, reviewSheet, null, LoadWarnings);
                    totalRowsLoaded += dataTable.Rows.Count;

                    await BulkLoadAsync(conn, tx, parsedSheet.PhysicalTableName, reviewSheet.Columns, dataTable);
                }

                // Merged sub-sheets all load into one shared table: prepare it
                // once, then bulk load each member in sequence. With history:
                // archive into the single shared history table before truncating.
                foreach (var reviewSheet in schemaReview.Sheets.Where(rs => rs.IsMerged))
                {
                    string historyTable = BuildHistoryTableName(reviewSheet.SheetName);

                    if (isRevision)
                    {
                        if (historyEnabled)
                        {
                            await EnsureHistoryTableExistsAsync(
                                conn, tx, reviewSheet.SheetName, historyTable, reviewSheet.Columns);
                            await ArchiveToHistoryAsync(
                                conn, tx, reviewSheet.SheetName, historyTable, currentRevisionNumber);
                            await TruncateTableAsync(conn, tx, reviewSheet.SheetName);
                        }
                        else
                        {
                            await TruncateTableAsync(conn, tx, reviewSheet.SheetName);
                        }
                    }
                    else
                    {
                        await DropAndCreateTableAsync(conn, tx, reviewSheet.SheetName, reviewSheet.Columns);
                        await CreateHistoryTableAsync(conn, tx, reviewSheet.SheetName, historyTable, reviewSheet.Columns);
                    }

                    foreach (var parsedSheet in validationResult.Sheets
                        .Where(s => s.MergedGroupId != null && s.MergedGroupId.Equals(reviewSheet.SheetName, StringComparison.OrdinalIgnoreCase))
                        .OrderBy(s => s.FriendlyName, StringComparer.OrdinalIgnoreCase))
                    {
                        var dataSheet = workbook.Worksheets.FirstOrDefault(w =>
                            w.Name.Equals(parsedSheet.SheetName, StringComparison.OrdinalIgnoreCase))
                            ?? throw new InvalidOperationException(
                                $"Sheet '{parsedSheet.SheetName}' was expected in the workbook but could not be found. " +
                                $"It may have been renamed or removed since the file was reviewed — " +
                                $"please re-upload the workbook.");

                        var dataTable = SheetToDataTable(dataSheet, reviewSheet, parsedSheet.FriendlyName, LoadWarnings);
                        totalRowsLoaded += dataTable.Rows.Count;

                        await BulkLoadAsync(conn, tx, reviewSheet.SheetName, reviewSheet.Columns, dataTable);
                    }
                }

                // Save the revision row BEFORE committing.
                int nextRevisionNumber = await _configService.GetNextRevisionNumberAsync(datasetKey);
                await _configService.CreateRevisionAsync(new ConfigDataLoadRevision
                {
                    DatasetKey       = datasetKey,
                    RevisionNumber   = nextRevisionNumber,
                    UploadedByUserKey = createdByUserKey,
                    RowCount         = totalRowsLoaded,
                    DataPeriodDate   = dataPeriodDate
                });

                await tx.CommitAsync();
            }
            catch
            {
                try { await tx.RollbackAsync(); } catch { /* rollback best-effort */ }
                throw;
            }

            await _configService.UpdateDatasetStatusAsync(datasetKey, "Active", null);

            // The dedicated data source (a regular DataSource record, the same
            // as one a user creates in Admin > DataSources) is created when the
            // dataset first becomes Active, pre-filled from UserDataConnection.
            // Skipped on revisions.
            if (!isRevision)
            {
                await CreateLinkedDataSourceAsync(datasetKey, createdByUserKey);
            }

            ClearUploadState();
        }
        catch (Exception ex)
        {
            await _configService.UpdateDatasetStatusAsync(datasetKey, "Failed", ex.Message);
            throw;
        }
    }

    private static async Task DropAndCreateTableAsync(
        SqlConnection conn,
        SqlTransaction tx,
        string physicalTable,
        List<SchemaReviewColumn> columns)
    {
        // Drop
        await using var dropCmd = conn.CreateCommand();
        dropCmd.Transaction = tx;
        dropCmd.CommandText = $"IF OBJECT_ID(@tn, N'U') IS NOT NULL DROP TABLE dbo.{EscapeIdentifier(physicalTable)}";
        dropCmd.Parameters.AddWithValue("@tn", $"dbo.{physicalTable}");
        await dropCmd.ExecuteNonQueryAsync();

        // Create
        var columnDefs = columns
            .OrderBy(c => c.ColumnOrder)
            .Select(c => $"    {EscapeIdentifier(c.ColumnName)} {ToSqlType(c.ConfirmedType)}")
            .ToList();

        string createSql =
            $"CREATE TABLE dbo.{EscapeIdentifier(physicalTable)} (\n" +
            $"    [_RowId] INT IDENTITY(1,1) PRIMARY KEY,\n" +
            $"{string.Join(",\n", columnDefs)}\n)";

        await using var createCmd = conn.CreateCommand();
        createCmd.Transaction = tx;
        createCmd.CommandText = createSql;
        await createCmd.ExecuteNonQueryAsync();
    }

    private static async Task CreateHistoryTableAsync(
        SqlConnection conn,
        SqlTransaction tx,
        string physicalTable,
        string historyTable,
        List<SchemaReviewColumn> columns)
    {
        // Drop any stale history table first
        await using var dropCmd = conn.CreateCommand();
        dropCmd.Transaction = tx;
        dropCmd.CommandText = $"IF OBJECT_ID(@tn, N'U') IS NOT NULL DROP TABLE dbo.{EscapeIdentifier(historyTable)}";
        dropCmd.Parameters.AddWithValue("@tn", $"dbo.{historyTable}");
        await dropCmd.ExecuteNonQueryAsync();

        var columnDefs = columns
            .OrderBy(c => c.ColumnOrder)
            .Select(c => $"    {EscapeIdentifier(c.ColumnName)} {ToSqlType(c.ConfirmedType)}")
            .ToList();

        // Mirror the data table but without the IDENTITY _RowId,
        // with an added _RevisionNumber column and a non-clustered index on it.
        string createSql =
            $"CREATE TABLE dbo.{EscapeIdentifier(historyTable)} (\n" +
            $"    [_RowId]         INT NOT NULL,\n" +
            $"    [_RevisionNumber] INT NOT NULL,\n" +
            $"{string.Join(",\n", columnDefs)}\n);\n" +
            $"CREATE NONCLUSTERED INDEX {EscapeIdentifier("IX_" + historyTable + "_Rev")} " +
            $"ON dbo.{EscapeIdentifier(historyTable)} ([_RevisionNumber]);";

        await using var createCmd = conn.CreateCommand();
        createCmd.Transaction = tx;
        createCmd.CommandText = createSql;
        await createCmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Ensures the history table exists, creating it when it is missing.
    /// </summary>
    private static async Task EnsureHistoryTableExistsAsync(
        SqlConnection conn,
        SqlTransaction tx,
        string physicalTable,
        string historyTable,
        List<SchemaReviewColumn> columns)
    {
        await using var checkCmd = conn.CreateCommand();
        checkCmd.Transaction = tx;
        checkCmd.CommandText =
            "SELECT COUNT(1) FROM sys.tables WHERE name = @tn AND schema_id = SCHEMA_ID('dbo')";
        checkCmd.Parameters.AddWithValue("@tn", historyTable);
        bool exists = (int)(await checkCmd.ExecuteScalarAsync() ?? 0) > 0;
        if (!exists)
        {
            await CreateHistoryTableAsync(conn, tx, physicalTable, historyTable, columns);
        }
    }

    /// <summary>
    /// Archives the current data rows into the history table tagged with the
    /// current revision's number, the number the history readers and revision
    /// delete filter on. Must be called before TruncateTableAsync
    /// for the re-upload / revision path.
    /// </summary>
    private static async Task ArchiveToHistoryAsync(
        SqlConnection conn,
        SqlTransaction tx,
        string physicalTable,
        string historyTable,
        int revisionNumber)
    {
        await using var archiveCmd = conn.CreateCommand();
        archiveCmd.Transaction = tx;

        // Column-specific INSERT… SELECT — the explicit column list is
        // fetched from the live table.
        await using var colCmd = conn.CreateCommand();
        colCmd.Transaction = tx;
        colCmd.CommandText =
            "SELECT COLUMN_NAME FROM INFORMATION_SCHEMA.COLUMNS " +
            "WHERE TABLE_SCHEMA = 'dbo' AND TABLE_NAME = @tn " +
            "AND COLUMN_NAME NOT IN ('_RowId', '_RevisionNumber') ORDER BY ORDINAL_POSITION";
        colCmd.Parameters.AddWithValue("@tn", physicalTable);
        var dataCols = new List<string>();
        await using (var reader = await colCmd.ExecuteReaderAsync())
        {
            while (await reader.ReadAsync())
                dataCols.Add(reader.GetString(0));
        }

        if (dataCols.Count == 0) return; // No columns to archive

        var dataColList    = string.Join(", ", dataCols.Select(EscapeIdentifier));
        var historyColList = "[_RowId], [_RevisionNumber], " + dataColList;
        string archiveSql =
            $"INSERT INTO dbo.{EscapeIdentifier(historyTable)} ({historyColList})\n" +
            $"SELECT [_RowId], {revisionNumber}, {dataColList}\n" +
            $"FROM dbo.{EscapeIdentifier(physicalTable)}";

        archiveCmd.CommandText = archiveSql;
        await archiveCmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Truncates the data table ready for the new revision. The history table
    /// retains the previous current data.
    /// </summary>
    private static async Task TruncateTableAsync(
        SqlConnection conn,
        SqlTransaction tx,
        string physicalTable)
    {
        await using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = $"TRUNCATE TABLE dbo.{EscapeIdentifier(physicalTable)}";
        await cmd.ExecuteNonQueryAsync();
    }

    private static async Task BulkLoadAsync(
        SqlConnection conn,
        SqlTransaction tx,
        string physicalTable,
        List<SchemaReviewColumn> columns,
        DataTable dataTable)
    {
        using var bulkCopy = new SqlBulkCopy(conn, SqlBulkCopyOptions.Default, tx)
        {
            DestinationTableName = $"dbo.{EscapeIdentifier(physicalTable)}",
            BulkCopyTimeout      = 300
        };

        foreach (var col in columns.OrderBy(c => c.ColumnOrder))
            bulkCopy.ColumnMappings.Add(col.ColumnName, col.ColumnName);

        await bulkCopy.WriteToServerAsync(dataTable);
    }

    // Converts an Excel worksheet's rows into a DataTable whose columns and
    // C# types match the confirmed schema review. A sheet's own column
    // order may differ from the confirmed schema's column list, so cells
    // are matched by column name (case-insensitively) rather than by
    // position. parseWarnings collects non-fatal issues (e.g. an
    // unparseable date being treated as empty) rather than failing the load.
    // discriminatorValue: when loading a member of a merged group, the value
    // to stamp into the discriminator column for every row produced by this
    // worksheet — the member's friendly name. Null for normal, non-merged
    // sheets.
    private static DataTable SheetToDataTable(
        IXLWorksheet ws,
        SchemaReviewSheet reviewSheet,
        string? discriminatorValue,
        ICollection<string> parseWarnings)
    {
        var dt = new DataTable();
        var confirmedColumns = reviewSheet.Columns.OrderBy(c => c.ColumnOrder).ToList();
        foreach (var col in confirmedColumns)
            dt.Columns.Add(col.ColumnName, DotNetType(col.ConfirmedType));

        // Map sheet header -> 1-based column index in the worksheet
        var sheetColIndex = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (int c = 1; ; c++)
        {
            var header = ws.Cell(1, c).GetString().Trim();
            if (string.IsNullOrWhiteSpace(header)) break;
            sheetColIndex[header] = c;
        }

        var lastUsedRow = ws.LastRowUsed()?.RowNumber() ?? 1;
        var rowWarnings = new List<string>();

        for (int row = 2; row <= lastUsedRow; row++)
        {
            // Skip fully blank rows
            var anyCells = sheetColIndex.Values.Any(ci =>
            {
                var cell = ws.Cell(row, ci);
                return !cell.IsEmpty() || !string.IsNullOrEmpty(cell.GetString());
            });

            if (!anyCells) continue;

            var dr = dt.NewRow();
            foreach (var col in confirmedColumns)
            {
                if (col.IsDiscriminator)
                {
                    dr[col.ColumnName] = (object?)discriminatorValue ?? DBNull.Value;
                }
                else if (sheetColIndex.TryGetValue(col.ColumnName, out var ci))
                {
                    dr[col.ColumnName] = ParseCellValue(
                        ws.Cell(row, ci), col.ConfirmedType, rowWarnings);
                }
                else
                {
                    // Confirmed column has no matching header on this sheet — leave NULL.
                    dr[col.ColumnName] = DBNull.Value;
                }
            }
            dt.Rows.Add(dr);
        }

        // Keep only the first warning per column so a bad column does not
        // produce one message per row.
        var seen = new HashSet<string>();
        foreach (var wp in rowWarnings)
        {
            int colon = wp.IndexOf(':');
            string prefix = colon > 0 ? wp[..colon] : wp;
            if (seen.Add(prefix))
                parseWarnings.Add(wp);
        }

        return dt;
    }

    // Converts one worksheet cell to the .NET value matching the confirmed
    // column type. Number/date cells fall back to parsing the cell text;
    // unparseable values are nulled (never thrown on). Text is loaded
    // verbatim from GetString() — no numeric conversion is applied, so a
    // leading zero is preserved.
    private static object ParseCellValue(IXLCell cell, string dataType, ICollection<string>? parseWarnings = null)
    {
        if (dataType == "Text")
        {
            var raw = cell.GetString();
            return string.IsNullOrEmpty(raw) ? DBNull.Value : raw;
        }

        if (cell.IsEmpty()) return DBNull.Value;

        try
        {
            switch (dataType)
            {
                case "Boolean":
                    if (cell.TryGetValue<long>(out var longValue))
                        return longValue != 0;
                    break;
                case "Integer":
                    if (cell.TryGetValue<long>(out var intValue))
                        return intValue;
                    if (long.TryParse(cell.GetString().Trim(), out var parsedInt))
                        return parsedInt;
                    break;
                case "Decimal":
                    if (cell.TryGetValue<decimal>(out var decimalValue))
                        return decimalValue;
                    if (decimal.TryParse(cell.GetString().Trim(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var parsedDecimal))
                        return parsedDecimal;
                    break;
                case "Date":
                    if (cell.TryGetValue<DateTime>(out var dateValue))
                        return dateValue;

                    // Check whether a fallback parse of the cell text can
                    // recover the value before treating it as a failure.
                    var dateStr = cell.GetString().Trim();
                    if (!string.IsNullOrEmpty(dateStr) &&
                        DateTime.TryParse(dateStr, System.Globalization.CultureInfo.InvariantCulture,
                            System.Globalization.DateTimeStyles.None, out var recovered))
                    {
                        parseWarnings?.Add(
                            $"Column '{cell.WorksheetColumn().ColumnLetter()}': " +
                            $"date value '{dateStr}' was stored as text and parsed via fallback. " +
                            $"Consider formatting the source column as a date in the workbook.");
                        return recovered;
                    }
                    break;
            }

            var rawValue = cell.GetString().Trim();
            if (!string.IsNullOrEmpty(rawValue))
                parseWarnings?.Add(
                    $"Column '{cell.WorksheetColumn().ColumnLetter()}': value '{rawValue}' is not a valid {dataType} " +
                    $"and was loaded as empty (NULL). Check the data type of the source column.");
        }
        catch { }

        return DBNull.Value;
    }

    private static Type DotNetType(string dataType) => dataType switch
    {
        "Boolean" => typeof(bool),
        "Integer" => typeof(long),
        "Decimal" => typeof(decimal),
        "Date"    => typeof(DateTime),
        _         => typeof(string)
    };

    private static string EscapeIdentifier(string name)
        => "[" + name.Replace("]", "]]") + "]";

    /// <summary>
    /// Generates a dashboard template for the dataset's linked data source:
    /// one level per physical table, with the sheet's join columns as the
    /// level relationship and every usable column as a field. Returns the
    /// new template's key.
    /// </summary>
    public async Task<int> GenerateTemplateFromDatasetAsync(int datasetKey, int createdByUserKey)
    {
        var dataset = await _configService.GetDatasetAsync(datasetKey);
        if (dataset is null)
            throw new InvalidOperationException($"Dataset {datasetKey} not found.");
        if (dataset.DataSourceKey is null)
            throw new InvalidOperationException("Dataset has no linked data source. Ensure the dataset is Active.");

        var allSheets = await _configService.GetSheetsForDatasetAsync(datasetKey);
        allSheets = [.. allSheets.OrderBy(s => s.SheetOrder)];

        if (allSheets.Count == 0)
            throw new InvalidOperationException("Dataset has no sheets.");

        // Pick one representative logical sheet per unique physical table.
        // A merged group shares one PhysicalTableName across several
        // DataLoadSheets rows; iterating all of them would create a duplicate
        // ConfigTemplateLevel for the same TableName. Root sheets are always
        // kept; for other tables the first sheet in order with a parent join
        // column is kept.
        var representativeSheets = new List<ConfigDataLoadSheet>();
        var seenTables = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var s in allSheets)
        {
            if (s.IsRootSheet)
            {
                representativeSheets.Add(s);
                seenTables.Add(s.PhysicalTableName);
            }
            else if (!string.IsNullOrWhiteSpace(s.ParentJoinColumn) &&
                     seenTables.Add(s.PhysicalTableName))
            {
                representativeSheets.Add(s);
            }
        }

        var template = new ConfigDashboardTemplate
        {
            Name        = dataset.Name,
            Description = dataset.Description,
            DataSourceKey = dataset.DataSourceKey.Value,
            IsDefault   = false,
            IsPublished = false,
            IsPublic    = false,
            CreatedByUserKey = createdByUserKey,
            CreatedDate = DateTime.UtcNow
        };
        await _configService.SaveTemplateAsync(template);

        int levelOrder = 1;
        foreach (var sheet in representativeSheets)
        {
            var sheetColumns = await _configService.GetColumnsForSheetAsync(sheet.SheetKey);
            var usableColumns = sheetColumns
                .OrderBy(c => c.ColumnOrder)
                .Where(c => !c.ColumnName.StartsWith("_", StringComparison.OrdinalIgnoreCase))
                .ToList();

            var primaryKeyCandidate =
                usableColumns.FirstOrDefault() ??
                sheetColumns.OrderBy(c => c.ColumnOrder).FirstOrDefault();

            if (primaryKeyCandidate is null) continue;

            var level = new ConfigTemplateLevel
            {
                TemplateKey = template.TemplateKey,
                LevelOrder = levelOrder++,
                TableName = sheet.PhysicalTableName,
                SchemaName = "dbo",
                DisplayName = sheet.FriendlyName,
                DefaultFieldDisplayStyle = "inline",
                PrimaryKeyField = primaryKeyCandidate.ColumnName
            };
            await _configService.SaveTemplateLevelAsync(level);

            // Capture the join relationship when the sheet has one.
            // Root sheets have no relationship.
            if (!sheet.IsRootSheet
                && !string.IsNullOrWhiteSpace(sheet.ParentJoinColumn)
                && !string.IsNullOrWhiteSpace(sheet.ChildJoinColumn))
            {
                await _configService.SaveLevelRelationshipAsync(new ConfigTemplateLevelRelationship
                {
                    LevelKey = level.LevelKey,
                    ParentFieldExpression = sheet.ParentJoinColumn,
                    ChildFieldExpression = sheet.ChildJoinColumn,
                    JoinOrder = 1
                });
            }

            // TitleField1 — the first text column (or else the first usable
            // column) is the default title field on the root level; the
            // administrator can change it later in the admin template editor.
            var titleField = usableColumns.FirstOrDefault(c => c.DataType == "Text")
                             ?? usableColumns.FirstOrDefault();

            int tileCount = 0;
            int fieldOrder = 1;
            foreach (var column in usableColumns)
            {
                bool showOnTile = tileCount < 4
                    && !column.ColumnName.Equals("SheetName", StringComparison.OrdinalIgnoreCase);
                if (showOnTile) tileCount++;

                await _configService.SaveLevelFieldAsync(new ConfigTemplateLevelField
                {
                    LevelKey    = level.LevelKey,
                    FieldName   = column.ColumnName,
                    DisplayName = HumaniseColumnName(column.ColumnName),
                    ShowOnTile  = showOnTile,
                    ShowOnTooltip = false,
                    ShowInList  = true,
                    FieldOrder  = fieldOrder++,
                    DisplayStyle = string.Empty,
                    IsTitleField1 = sheet.IsRootSheet
                        && titleField is not null
                        && column.ColumnName.Equals(titleField.ColumnName, StringComparison.OrdinalIgnoreCase),
                    IsTitleField2 = false,
                    NumberFormat  = string.Empty
                });
            }
        }

        return template.TemplateKey;
    }

    // "customer_code" -> "Customer Code". Handles underscores and
    // camelCase so codegen-friendly names read cleanly as defaults; the
    // administrator can always refine these in the later template authoring UI.
    private static string HumaniseColumnName(string columnName)
    {
        var spaced = columnName.Replace('_', ' ').Replace('-', ' ');
        spaced = Regex.Replace(spaced, "([a-z])([A-Z])", "$1 $2");
        spaced = Regex.Replace(spaced, "([A-Z]+)([A-Z][a-z])", "$1 $2");

        var words = spaced.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return string.Join(" ", words.Select(w =>
            w.Length == 0 ? w : char.ToUpper(w[0]) + w[1..].ToLower()));
    }

    public SchemaReviewDataset BuildSchemaReview(Stream fileStream, ValidationResult validationResult)
    {
        var review = new SchemaReviewDataset();

        using var workbook = new XLWorkbook(fileStream);

        // Non-merged sheets are reviewed per sheet.
        foreach (var parsedSheet in validationResult.Sheets.Where(s => s.MergedGroupId == null))
        {
            var ws = workbook.Worksheets.FirstOrDefault(w =>
                w.Name.Equals(parsedSheet.SheetName, StringComparison.OrdinalIgnoreCase));
            if (ws is null) continue;

            var reviewSheet = new SchemaReviewSheet
            {
                SheetName = parsedSheet.SheetName,
                FriendlyName = parsedSheet.FriendlyName
            };
            BuildColumnsFromWorksheet(ws, reviewSheet);
            review.Sheets.Add(reviewSheet);
        }

        // Merged sub-sheets are reviewed once per group, over the union of
        // their columns. Members are taken in alphabetical order of friendly
        // name so the result is independent of sheet order in the workbook.
        var mergedGroups = validationResult.Sheets
            .Where(s => s.MergedGroupId != null)
            .GroupBy(s => s.MergedGroupId!);

        foreach (var group in mergedGroups)
        {
            var members = group.OrderBy(s => s.FriendlyName, StringComparer.OrdinalIgnoreCase).ToList();
            var union = new List<(string ColumnName, string InferredType, string SampleValue)>();
            var seenColumns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var member in members)
            {
                var ws = workbook.Worksheets.FirstOrDefault(w =>
                    w.Name.Equals(member.SheetName, StringComparison.OrdinalIgnoreCase));
                if (ws is null) continue;

                var headerNames = GetHeaderNames(ws);
                for (int ci = 0; ci < headerNames.Count; ci++)
                {
                    var name = headerNames[ci];
                    if (!seenColumns.Add(name)) continue;

                    var sampleValues = new List<string>();
                    for (int row = 2; row <= 21; row++)
                    {
                        var cell = ws.Cell(row, ci + 1);
                        var s = cell.GetString().Trim();
                        if (!string.IsNullOrEmpty(s)) sampleValues.Add(s);
                    }
                    var inferred = InferDataType(ws, ci + 1, sampleValues);
                    var sample = sampleValues.FirstOrDefault() ?? string.Empty;
                    union.Add((name, inferred, sample));
                }
            }

            // Find a user-safe discriminator column name
            var baseName = "_SourceSheet";
            int suffix = 0;
            while (seenColumns.Contains(baseName))
            {
                suffix++;
                baseName = $"_SourceSheet_{suffix}";
            }

            // Every member of a merged group carries the same
            // PhysicalTableName, so members[0]'s is used.
            var mergedPhysicalTable = members[0].PhysicalTableName;

            // The logical merged group name is the physical table name
            // without the dataset-code prefix.
            int underscore = mergedPhysicalTable.IndexOf('_');
            var logicalMergedName = underscore >= 0 ? mergedPhysicalTable[(underscore + 1)..] : mergedPhysicalTable;

            var memberFriendlyNames = members.Select(m => m.FriendlyName)
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                .ToList();

            var mergedReviewSheet = new SchemaReviewSheet
            {
                SheetName = group.Key,
                FriendlyName = logicalMergedName + " (merged: " + string.Join(", ", memberFriendlyNames) + ")",
                IsMerged = true,
                MergedSourceSheets = memberFriendlyNames
            };

            mergedReviewSheet.Columns.Add(new SchemaReviewColumn
            {
                ColumnName = baseName,
                InferredType = "Text",
                ConfirmedType = "Text",
                SampleValue = members[0].FriendlyName,
                ColumnOrder = 1,
                IsDiscriminator = true
            });

            int order = 2;
            foreach (var (columnName, inferredType, sampleValue) in union)
            {
                mergedReviewSheet.Columns.Add(new SchemaReviewColumn
                {
                    ColumnName = columnName,
                    InferredType = inferredType,
                    ConfirmedType = inferredType,
                    SampleValue = sampleValue,
                    ColumnOrder = order++
                });
            }

            review.Sheets.Add(mergedReviewSheet);
        }

        return review;
    }

    private static string InferDataType(IXLWorksheet ws, int col, List<string> samples)
    {
        if (samples.Count == 0) return "Text";

        // Check if the cell is a date first
        // The first sample cell is at row 2; probe a few cells for the dates
        for (int r = 2; r <= 21; r++)
        {
            var cell = ws.Cell(r, col);
            if (cell.IsEmpty() && string.IsNullOrEmpty(cell.GetString())) continue;
            if (cell.DataType == XLDataType.DateTime) return "Date";
            break;
        }

        if (samples.All(s => long.TryParse(s, out _))) return "Integer";
        if (samples.All(s => decimal.TryParse(s, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out _))) return "Decimal";
        if (samples.All(s => DateTime.TryParse(s, out _))) return "Date";
        return "Text";
    }

    private static void BuildColumnsFromWorksheet(IXLWorksheet ws, SchemaReviewSheet reviewSheet)
    {
        for (int c = 1; ; c++)
        {
            var header = ws.Cell(1, c).GetString().Trim();
            if (string.IsNullOrWhiteSpace(header)) break;

            var sampleValues = new List<string>();
            for (int r = 2; r <= 21; r++)
            {
                var cell = ws.Cell(r, c);
                var v = cell.GetString().Trim();
                if (!string.IsNullOrEmpty(v)) sampleValues.Add(v);
            }

            var inferred = InferDataType(ws, c, sampleValues);

            reviewSheet.Columns.Add(new SchemaReviewColumn
            {
                ColumnName    = header,
                InferredType  = inferred,
                ConfirmedType = inferred,
                SampleValue   = sampleValues.FirstOrDefault() ?? string.Empty,
                ColumnOrder   = c
            });
        }
    }

    public class SchemaReviewDataset
    {
        public List<SchemaReviewSheet> Sheets { get; set; } = [];
    }

    public class SchemaReviewSheet
    {
        public int SheetKey { get; set; }
        public string SheetName { get; set; } = string.Empty;
        public string FriendlyName { get; set; } = string.Empty;
        public bool IsMerged { get; set; }
        public List<string> MergedSourceSheets { get; set; } = [];
        public List<SchemaReviewColumn> Columns { get; set; } = [];
    }

    public class SchemaReviewColumn
    {
        public string ColumnName { get; set; } = string.Empty;
        public string InferredType { get; set; } = string.Empty;
        public string ConfirmedType { get; set; } = string.Empty;
        public string SampleValue { get; set; } = string.Empty;
        public int ColumnOrder { get; set; }
        public bool IsDiscriminator { get; set; }
    }

    // ---- stored upload state ----
    private int? _stateDatasetKey;
    private byte[]? _stateFileBytes;
    private ValidationResult? _stateValidation;
    private DateTime? _stateDataPeriodDate;

    /// <summary>
    /// Stores the uploaded file bytes, validation result, and data period
    /// date until the upload state is cleared.
    /// </summary>
    public Task StoreUploadStateAsync(
        int datasetKey,
        Stream fileStream,
        ValidationResult validation,
        DateTime? dataPeriodDate = null)
    {
        fileStream.Position = 0;
        using var ms = new MemoryStream();
        fileStream.CopyTo(ms);
        _stateFileBytes = ms.ToArray();
        _stateDatasetKey = datasetKey;
        _stateValidation = validation;
        _stateDataPeriodDate = dataPeriodDate;
        LoadWarnings.Clear();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Returns the state stored by StoreUploadStateAsync, or nulls if none
    /// exists for the dataset.
    /// </summary>
    public (byte[]? FileBytes, ValidationResult? Validation, DateTime? DataPeriodDate)
        GetUploadState(int datasetKey)
    {
        if (_stateDatasetKey != datasetKey)
            return (null, null, null);
        return (_stateFileBytes, _stateValidation, _stateDataPeriodDate);
    }

    public void ClearUploadState()
    {
        _stateDatasetKey = null;
        _stateFileBytes  = null;
        _stateValidation = null;
        _stateDataPeriodDate = null;
        // LoadWarnings stay for the review page to show; the next StoreUploadStateAsync clears them.
    }

    // ---- Template generation ----

/// <summary>
/// Generates a blank template workbook containing the dataset code, name,
/// an empty description and an example sheet registry with friendly names and
/// join columns for the administrator to complete. Returns the file
/// bytes of a .xlsx workbook ready for download.
/// </summary>
public Task<byte[]> GenerateTemplateAsync(string datasetCode, string datasetName)
{
    using var wb = new XLWorkbook();

    // ── Header sheet ──────────────────────────────────────────────────────
    var header = wb.Worksheets.Add("Header");

    // Instructions
    header.Cell("A1").Value = "VisualNavigator — Data Load Template";
    header.Cell("A1").Style.Font.Bold = true;
    header.Cell("A1").Style.Font.FontSize = 14;
    header.Range("A1:F1").Merge();

    header.Cell("A2").Value = "Complete this sheet, then add your data sheets. Do not edit the Dataset ID cell.";
    header.Cell("A2").Style.Font.Italic = true;
    header.Range("A2:F2").Merge();

    header.Row(3).Height = 6;

    // Dataset ID — pre-filled in cell B4; the upload is matched against
    // the dataset record by this value
    header.Cell("A4").Value = "Dataset ID";
    header.Cell("A4").Style.Font.Bold = true;
    header.Cell("B4").Value = datasetCode;
    header.Cell("B4").Style.Font.Bold = true;
    header.Cell("B4").Style.Fill.BackgroundColor = XLColor.LightYellow;
    header.Cell("C4").Value = "← Do not edit this cell";
    header.Cell("C4").Style.Font.Italic = true;
    header.Cell("C4").Style.Font.FontColor = XLColor.Red;

    // Report Name
    header.Cell("A5").Value = "Report Name";
    header.Cell("A5").Style.Font.Bold = true;
    header.Cell("B5").Value = datasetName;
    header.Cell("B5").Style.Fill.BackgroundColor = XLColor.LightBlue;

    // Description
    header.Cell("A6").Value = "Description";
    header.Cell("A6").Style.Font.Bold = true;
    header.Cell("B6").Value = "";           // blank — admin fills in the dataset's plain-language description here
    header.Cell("B6").Style.Fill.BackgroundColor = XLColor.LightBlue;
    header.Range("B6:F6").Merge();

    header.Row(7).Height = 6;

    // Sheet registry headers
    header.Cell("A8").Value = "Sheet Name";
    header.Cell("B8").Value = "Table Name";
    header.Cell("C8").Value = "Parent Sheet";
    header.Cell("D8").Value = "Parent Join Column";
    header.Cell("E8").Value = "Child Join Column";
    var regHeaders = header.Range("A8:E8");
    regHeaders.Style.Font.Bold = true;
    regHeaders.Style.Fill.BackgroundColor = XLColor.FromHtml("#1A2B4A");
    regHeaders.Style.Font.FontColor = XLColor.White;
    regHeaders.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

    // One example row (root sheet — no parent)
    var exampleFill = XLColor.FromHtml("#F2F2F2");

    header.Cell("A9").Value = "Customers";
    header.Cell("B9").Value = "Customer Master";
    header.Cell("C9").Value = "";
    header.Cell("D9").Value = "";
    header.Cell("E9").Value = "CustomerCode";
    header.Range("A9:E9").Style.Fill.BackgroundColor = exampleFill;
    header.Range("A9:E9").Style.Font.Italic = true;

    // Second example row showing a child sheet with join columns
    header.Cell("A10").Value = "Jan Sales";
    header.Cell("B10").Value = "Sales January";
    header.Cell("C10").Value = "Customers";
    header.Cell("D10").Value = "CustomerCode";  // join column in the parent (Customers) sheet
    header.Cell("E10").Value = "CustCode";      // join column in this sheet
    header.Range("A10:E10").Style.Font.Italic = true;

    header.Cell("A11").Value = "← Replace example rows above with your own sheet declarations";
    header.Cell("A11").Style.Font.Italic = true;
    header.Cell("A11").Style.Font.FontColor = XLColor.Gray;
    header.Range("A11:E11").Merge();

    // Column widths
    header.Column("A").Width = 22;
    header.Column("B").Width = 28;
    header.Column("C").Width = 22;
    header.Column("D").Width = 24;
    header.Column("E").Width = 24;
    header.Column("F").Width = 30;

    // Borders on registry table
    header.Range("A8:E11").Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
    header.Range("A8:E11").Style.Border.InsideBorder = XLBorderStyleValues.Hair;

    // Freeze panes below registry header
    header.SheetView.FreezeRows(8);

    // ── Instructions sheet ────────────────────────────────────────────────
    var instr = wb.Worksheets.Add("Instructions");
    instr.Cell("A1").Value = "How to complete this template";
    instr.Cell("A1").Style.Font.Bold = true;
    instr.Cell("A1").Style.Font.FontSize = 13;

    var instructionLines = new[]
    {
        (3,  "1. Do not edit or delete the Dataset ID cell on the Header sheet. It links this workbook to VisualNavigator."),
        (4,  "2. Enter a Report Name on the Header sheet. This is how your dataset will be identified in VisualNavigator."),
        (5,  "3. Optionally add a Description to help administrators understand what this dataset contains."),
        (7,  "4. Fill in the Sheet Registry table on the Header sheet — one row per data sheet in this workbook:"),
        (8,  "     Sheet Name       — the exact name of the Excel tab (case sensitive)"),
        (9,  "     Table Name       — a friendly name for this sheet as it will appear in VisualNavigator"),
        (10, "     Parent Sheet     — the Sheet Name of the parent sheet. Leave blank for the root (top-level) sheet."),
        (11, "     Parent Join Col  — the column name in the PARENT sheet that links to this sheet. Leave blank for root."),
        (12, "     Child Join Col   — the column name in THIS sheet that links to the parent sheet. Leave blank for root."),
        (14, "5. Add your data sheets to this workbook. Sheet names must exactly match what you declared in the Header."),
        (15, "6. Row 1 of each data sheet must contain column headers. Data starts at row 2."),
        (16, "7. Return the completed workbook to your administrator for upload."),
        (18, "Notes:"),
        (19, "  - Join column names may differ between parent and child sheets — declare both sides explicitly."),
        (20, "  - The administrator will review and confirm data types before loading. Leading zeros in codes will be preserved if flagged."),
        (21, "  - Only .xlsx format is supported."),
    };

    foreach (var (row, text) in instructionLines)
        instr.Cell($"A{row}").Value = text;

    instr.Column("A").Width = 100;

    // ── Save and return bytes ─────────────────────────────────────────────
    using var ms = new MemoryStream();
    wb.SaveAs(ms);
    return Task.FromResult(ms.ToArray());
}

    // ---- two-step validation pipeline ----

    /// <summary>
    /// Validates an uploaded workbook against the dataset record and checks its
    /// declared sheet structure and join columns. Dataset code mismatch is a
    /// whole-file rejection. A missing Header sheet is also a whole-file
    /// rejection. Other problems are collected as errors.
    /// </summary>
    public async Task<ValidationResult> ValidateUploadAsync(Stream fileStream, int datasetKey)
    {
        var result = new ValidationResult();

        XLWorkbook workbook;
        try
        {
            workbook = new XLWorkbook(fileStream);
        }
        catch
        {
            result.Errors.Add("The file could not be read as a valid Excel workbook (.xlsx).");
            return result;
        }

        using (workbook)
        {

        // Find the Header sheet (case-insensitive)
        var headerSheet = workbook.Worksheets
            .FirstOrDefault(ws => ws.Name.Equals("Header", StringComparison.OrdinalIgnoreCase));

        if (headerSheet is null)
        {
            // Missing Header sheet is a whole-file rejection.
            result.Errors.Add("The workbook does not contain a sheet named 'Header'.");
            return result;
        }

        // Read B4 — Dataset ID
        var datasetCode = headerSheet.Cell("B4").GetString().Trim();
        if (string.IsNullOrWhiteSpace(datasetCode))
        {
            result.Errors.Add("The Dataset ID cell (B4) is empty. Do not modify the Header sheet structure.");
            return result;
        }

        // Match against the selected dataset. Mismatch is a hard whole-file error.
        var expectedDataset = await _configService.GetDatasetAsync(datasetKey);
        if (expectedDataset is null)
        {
            result.Errors.Add("The dataset record could not be found in VisualNavigator.");
            return result;
        }
        if (!datasetCode.Equals(expectedDataset.DatasetCode, StringComparison.OrdinalIgnoreCase))
        {
            result.Errors.Add(
                $"The Dataset ID in the workbook ({datasetCode}) does not match the expected ID ({expectedDataset.DatasetCode})."
            );
            return result;
        }

        result.DatasetCode = datasetCode;
        result.ReportName  = headerSheet.Cell("B5").GetString().Trim();

        if (string.IsNullOrWhiteSpace(result.ReportName))
        {
            result.Errors.Add("The Report Name cell (B5) is empty.");
        }

        // Read sheet registry rows starting at row 9 (row 8 is the registry header)
        var registeredSheets = new List<ParsedSheet>();
        int row = 9;

        while (true)
        {
            var sheetName = headerSheet.Cell(row, 1).GetString().Trim();
            if (string.IsNullOrWhiteSpace(sheetName)) break;

            var friendlyName    = headerSheet.Cell(row, 2).GetString().Trim();
            var parentSheetName = headerSheet.Cell(row, 3).GetString().Trim();
            var parentJoinCol   = headerSheet.Cell(row, 4).GetString().Trim();
            var childJoinCol    = headerSheet.Cell(row, 5).GetString().Trim();

            if (string.IsNullOrWhiteSpace(friendlyName))
            {
                result.Errors.Add($"Row {row}: Table Name is required.");
            }

            bool isRoot = string.IsNullOrWhiteSpace(parentSheetName);
            if (!isRoot)
            {
                if (string.IsNullOrWhiteSpace(parentJoinCol))
                    result.Errors.Add($"Row {row}: Parent Join Column is required for non-root sheet '{sheetName}'.");
                if (string.IsNullOrWhiteSpace(childJoinCol))
                    result.Errors.Add($"Row {row}: Child Join Column is required for non-root sheet '{sheetName}'.");
            }

            registeredSheets.Add(new ParsedSheet
            {
                SheetName        = sheetName,
                FriendlyName     = friendlyName,
                PhysicalTableName = BuildPhysicalTableName(datasetCode, friendlyName), // adjusted for merged groups below
                IsRootSheet      = isRoot,
                ParentSheetName  = isRoot ? null : parentSheetName,
                ParentJoinColumn = isRoot ? null : parentJoinCol,
                ChildJoinColumn  = isRoot ? null : childJoinCol,
                SheetOrder       = row - 8
            });

            row++;
        }

        if (registeredSheets.Count == 0)
        {
            result.Errors.Add("No sheets are declared in the Header sheet registry.");
            return result;
        }

        // Verify at least one root sheet
        var roots = registeredSheets.Where(s => s.IsRootSheet).ToList();
        if (roots.Count == 0)
            result.Errors.Add("No root sheet declared. At least one sheet must have no Parent Sheet.");

        // Build set of actual workbook sheet names (case-insensitive)
        var actualSheetNames = workbook.Worksheets
            .Select(ws => ws.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Verify every registered sheet exists in the workbook and every parent is registered
        foreach (var sheet in registeredSheets)
        {
            if (!actualSheetNames.Contains(sheet.SheetName))
            {
                result.Errors.Add($"Sheet '{sheet.SheetName}' is declared in the registry but does not exist in the workbook.");
            }
        }

        var registeredNames = registeredSheets
            .Select(s => s.SheetName)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        foreach (var sheet in registeredSheets.Where(s => !s.IsRootSheet))
        {
            if (!registeredNames.Contains(sheet.ParentSheetName!))
            {
                result.Errors.Add($"Sheet '{sheet.SheetName}' references parent '{sheet.ParentSheetName}' which is not declared in the registry.");
            }
        }

        // Circular-reference check: walk each non-root sheet's parent chain
        // looking for a sheet already visited. Reported — no automatic resolution.
        var sheetByName = registeredSheets.ToDictionary(s => s.SheetName, StringComparer.OrdinalIgnoreCase);
        var circularNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var sheet in registeredSheets.Where(s => !s.IsRootSheet))
        {
            if (circularNames.Contains(sheet.SheetName)) continue;
            var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { sheet.SheetName };
            var current = sheet;
            while (current.ParentSheetName is not null && !current.IsRootSheet)
            {
                if (!sheetByName.TryGetValue(current.ParentSheetName, out var parent))
                    break; // unregistered parent — already reported above
                if (visited.Contains(parent.SheetName))
                {
                    result.Errors.Add($"Sheet '{sheet.SheetName}' is part of a circular parent reference chain.");
                    circularNames.UnionWith(visited);
                    break;
                }
                visited.Add(parent.SheetName);
                current = parent;
            }
        }

        // Verify join columns against the live workbook headers
        if (result.IsValid)
        {
            foreach (var sheet in registeredSheets.Where(s => !s.IsRootSheet))
            {
                var ws = workbook.Worksheets.FirstOrDefault(w =>
                    w.Name.Equals(sheet.SheetName, StringComparison.OrdinalIgnoreCase));

                if (ws is not null)
                {
                    var sheetHeaders = GetHeaderNames(ws);
                    if (!sheetHeaders.Contains(sheet.ChildJoinColumn!, StringComparer.OrdinalIgnoreCase))
                    {
                        result.Errors.Add($"Sheet '{sheet.SheetName}': Child Join Column '{sheet.ChildJoinColumn}' was not found in row 1 of the sheet.");
                    }
                }

                var parentWs = workbook.Worksheets.FirstOrDefault(w =>
                    w.Name.Equals(sheet.ParentSheetName, StringComparison.OrdinalIgnoreCase));

                if (parentWs is not null)
                {
                    var parentHeaders = GetHeaderNames(parentWs);
                    if (!parentHeaders.Contains(sheet.ParentJoinColumn!, StringComparer.OrdinalIgnoreCase))
                    {
                        result.Errors.Add($"Sheet '{sheet.SheetName}': Parent Join Column '{sheet.ParentJoinColumn}' was not found in row 1 of sheet '{sheet.ParentSheetName}'.");
                    }
                }
            }
        }

        // Every header on every registered data sheet becomes a SQL column
        // identifier at load time, so a header containing anything outside
        // letters/digits/underscore is rejected here, before upload, rather
        // than at load time — see IdentifierValidator.cs for the shared rule.
        if (result.IsValid)
        {
            foreach (var sheet in registeredSheets)
            {
                var ws = workbook.Worksheets.FirstOrDefault(w =>
                    w.Name.Equals(sheet.SheetName, StringComparison.OrdinalIgnoreCase));
                if (ws is null) continue;

                var sheetHeaders = GetHeaderNames(ws);
                foreach (var header in sheetHeaders)
                {
                    if (!IdentifierValidator.IsValidIdentifier(header))
                    {
                        result.Errors.Add(
                            $"Sheet '{sheet.SheetName}': column header '{header}' is not a valid identifier. " +
                            $"Allowed characters: letters, digits, underscore. Must start with a letter or underscore. " +
                            $"Please rename the column in the workbook and re-upload.");
                    }
                }
            }
        }

        if (!result.IsValid) return result;

        // Group child sheets that share a parent into merged tables.
        AssignMergeGroups(registeredSheets, datasetCode);

        result.Sheets = registeredSheets;
        } // end workbook

        return result;
    }

    // Groups non-root sheets that share the same parent sheet (two or more
    // per parent) into one merged table. The group's name is the longest
    // word common to all members' friendly names (e.g. "Sales" from
    // "Sales January" + "Sales February"); when no common word exists,
    // "Merged01", "Merged02", etc. is used as a fallback. Each member's
    // PhysicalTableName and MergedGroupId become "{datasetCode}_{name}".
    private static void AssignMergeGroups(List<ParsedSheet> sheets, string datasetCode)
    {
        var childGroups = sheets
            .Where(s => !s.IsRootSheet && s.ParentSheetName is not null)
            .GroupBy(s => s.ParentSheetName!, StringComparer.OrdinalIgnoreCase)
            .Where(g => g.Count() > 1)
            .ToList();

        int mergedCounter = 1;

        foreach (var group in childGroups)
        {
            var friendlyNames = group
                .OrderBy(s => s.FriendlyName, StringComparer.OrdinalIgnoreCase)
                .Select(s => s.FriendlyName)
                .ToList();

            // Find the longest word present in all friendly names (case-insensitive).
            string? commonWord = FindCommonWord(friendlyNames);
            string groupName = !string.IsNullOrEmpty(commonWord)
                ? commonWord
                : $"Merged{mergedCounter++:D2}";

            var physicalTable = BuildPhysicalTableName(datasetCode, groupName);
            foreach (var parsedSheet in group)
            {
                parsedSheet.PhysicalTableName = physicalTable;
                parsedSheet.MergedGroupId = physicalTable;
            }
        }
    }

    // Splits each friendly name into words and returns the longest word that
    // appears in every name (case-insensitive match). Returns null if no
    // common word is found or the list is empty.
    private static string? FindCommonWord(List<string> friendlyNames)
    {
        if (friendlyNames.Count == 0) return null;

        // Candidates = words from the first name; test each against all others.
        var candidateWords = friendlyNames[0]
            .Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(w => w.Trim())
            .Where(w => w.Length > 0)
            .ToList();

        var common = candidateWords
            .Where(candidate => friendlyNames.All(name =>
                name.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                    .Any(w => w.Equals(candidate, StringComparison.OrdinalIgnoreCase))))
            .ToList();

        if (common.Count == 0) return null;

        // Return the longest candidate (first longest alphabetically on ties).
        return common
            .OrderByDescending(w => w.Length)
            .ThenBy(w => w, StringComparer.OrdinalIgnoreCase)
            .First();
    }

    /// <summary>
    /// Compares an uploaded Revision workbook against the stored schema fingerprint.
    /// Returns a list of human-readable differences; empty list means no change.
    /// </summary>
    public async Task<List<string>> CompareToFingerprintAsync(Stream fileStream, int datasetKey)
    {
        var differences = new List<string>();

        var storedSheets = await _configService.GetSheetsForDatasetAsync(datasetKey);
        var storedColumns = await _configService.GetColumnsForDatasetAsync(datasetKey);

        XLWorkbook workbook;
        try
        {
            workbook = new XLWorkbook(fileStream);
        }
        catch
        {
            differences.Add("The file could not be read as a valid Excel workbook.");
            return differences;
        }

    using (workbook)
    {
        var headerSheet = workbook.Worksheets
            .FirstOrDefault(ws => ws.Name.Equals("Header", StringComparison.OrdinalIgnoreCase));

        if (headerSheet is null)
        {
            differences.Add("Header sheet is missing.");
            return differences;
        }

        // Read registered sheets from the uploaded file
        var uploadedSheetNames = new List<string>();
        int row = 9;
        while (true)
        {
            var name = headerSheet.Cell(row, 1).GetString().Trim();
            if (string.IsNullOrWhiteSpace(name)) break;
            uploadedSheetNames.Add(name);
            row++;
        }

        var storedSheetNames = storedSheets.Select(s => s.SheetName).ToList();

        // New sheets
        foreach (var name in uploadedSheetNames.Except(storedSheetNames, StringComparer.OrdinalIgnoreCase))
            differences.Add($"New sheet declared: '{name}' (not in approved schema).");

        // Removed sheets
        foreach (var name in storedSheetNames.Except(uploadedSheetNames, StringComparer.OrdinalIgnoreCase))
            differences.Add($"Sheet removed: '{name}' (was in approved schema).");

        // Column changes within matching sheets
        foreach (var storedSheet in storedSheets)
        {
            var ws = workbook.Worksheets.FirstOrDefault(w =>
                w.Name.Equals(storedSheet.SheetName, StringComparison.OrdinalIgnoreCase));

            if (ws is null) continue; // already reported as removed

            var uploadedHeaders = GetHeaderNames(ws);
            var storedColNames = storedColumns
                .Where(c => c.SheetKey == storedSheet.SheetKey)
                .OrderBy(c => c.ColumnOrder)
                .Select(c => c.ColumnName)
                .ToList();

            if (storedColNames.Count == 0) continue;

            // A merged group's columns are stored once, against its first
            // member, with the discriminator first: compare them with the
            // headers of every member instead.
            var groupSheets = storedSheets
                .Where(s => !s.IsRootSheet && s.PhysicalTableName.Equals(storedSheet.PhysicalTableName, StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (groupSheets.Count > 1)
            {
                storedColNames.RemoveAt(0);
                foreach (var member in groupSheets)
                {
                    var memberWs = workbook.Worksheets.FirstOrDefault(w =>
                        w.Name.Equals(member.SheetName, StringComparison.OrdinalIgnoreCase));
                    if (memberWs is not null)
                        uploadedHeaders = uploadedHeaders
                            .Union(GetHeaderNames(memberWs), StringComparer.OrdinalIgnoreCase).ToList();
                }
            }

            var newCols = uploadedHeaders.Except(storedColNames, StringComparer.OrdinalIgnoreCase).ToList();
            var removedCols = storedColNames.Except(uploadedHeaders, StringComparer.OrdinalIgnoreCase).ToList();

            foreach (var col in newCols)
                differences.Add($"Sheet '{storedSheet.SheetName}': new column '{col}' not in approved schema.");

            foreach (var col in removedCols)
                differences.Add($"Sheet '{storedSheet.SheetName}': column '{col}' from approved schema is missing.");

            // Re-validate any new uploaded header against the identifier
            // rule so a header that violates it is reported explicitly, same
            // as the import-time validation in ValidateUploadAsync.
            foreach (var header in newCols)
            {
                if (!IdentifierValidator.IsValidIdentifier(header))
                    differences.Add(
                        $"Sheet '{storedSheet.SheetName}': column header '{header}' is not a valid identifier " +
                        $"(letters, digits, underscore; must start with a letter or underscore).");
            }

            // Join-column definition changes for non-root sheets
            if (!storedSheet.IsRootSheet)
            {
                int childRow = 9;
                while (true)
                {
                    var sheetName = headerSheet.Cell(childRow, 1).GetString().Trim();
                    if (string.IsNullOrWhiteSpace(sheetName)) break;

                    if (sheetName.Equals(storedSheet.SheetName, StringComparison.OrdinalIgnoreCase))
                    {
                        var parentCol = headerSheet.Cell(childRow, 4).GetString().Trim();
                        var childCol  = headerSheet.Cell(childRow, 5).GetString().Trim();

                        if (!string.Equals(parentCol, storedSheet.ParentJoinColumn ?? "", StringComparison.OrdinalIgnoreCase) ||
                            !string.Equals(childCol,  storedSheet.ChildJoinColumn  ?? "", StringComparison.OrdinalIgnoreCase))
                        {
                            differences.Add($"Sheet '{storedSheet.SheetName}': join definition has changed. This requires administrator review.");
                        }
                        break;
                    }
                    childRow++;
                }
            }
        }
    }

        return differences;
    }

    private static List<string> GetHeaderNames(IXLWorksheet ws)
    {
        var headers = new List<string>();
        for (int c = 1; ; c++)
        {
            var name = ws.Cell(1, c).GetString().Trim();
            if (string.IsNullOrWhiteSpace(name)) break;
            headers.Add(name);
        }
        return headers;
    }

    public class ValidationResult
    {
        public List<string> Errors { get; } = [];
        public string DatasetCode { get; set; } = string.Empty;
        public string ReportName { get; set; } = string.Empty;
        public List<ParsedSheet> Sheets { get; set; } = [];
        public bool IsValid => Errors.Count == 0;
    }

    public class ParsedSheet
    {
        public string SheetName { get; set; } = string.Empty;
        public string FriendlyName { get; set; } = string.Empty;
        public string PhysicalTableName { get; set; } = string.Empty;
        public bool IsRootSheet { get; set; }
        public string? ParentSheetName { get; set; }
        public string? ParentJoinColumn { get; set; }
        public string? ChildJoinColumn { get; set; }
        public int SheetOrder { get; set; }
        public int? ParentSheetKey { get; set; }
        public string? MergedGroupId { get; set; }
    }
}
