/*
 * Manages DataLoad datasets, their sheets and columns, and each dataset's link to a data source,
 * all through EF Core. Every method creates its own context with CreateContext and disposes it on
 * return, so no tracked entity outlives a call, and read methods use AsNoTracking. Dataset codes
 * come from a database sequence rather than from existing rows. Sheet and column saves replace the
 * whole stored set instead of merging, and a dataset delete removes its dependants from the bottom
 * up inside one transaction.
 */
using System.Data;
using System.Data.Common;
using Microsoft.EntityFrameworkCore;
using VisualNavigator.ConfigModels;
using VisualNavigator.Data;

namespace VisualNavigator.Services;

public partial class ConfigService
{
    /// <summary>
    /// Returns null when the delete may go ahead, otherwise a message naming the blocking snapshot
    /// definitions. It first finds the templates bound to the data source, then the snapshot
    /// definitions that use any of them. It takes the caller's context instead of creating one.
    /// </summary>
    private async Task<string?> CheckSnapshotBlockForDataSourceAsync(ConfigDbContext db, int dataSourceKey)
    {
        var dependentTemplateKeys = await db.DashboardTemplates
            .AsNoTracking()
            .Where(t => t.DataSourceKey == dataSourceKey)
            .Select(t => t.TemplateKey)
            .ToListAsync();

        // With no dependent templates no snapshot can block, so the second query is skipped.
        if (dependentTemplateKeys.Count == 0) return null;

        var blocking = await db.SnapshotDefinitions
            .AsNoTracking()
            .Where(s => dependentTemplateKeys.Contains(s.TemplateKey))
            .ToListAsync();

        if (blocking.Count == 0) return null;

        // Snapshots named A and B give "A, B"; a name appears once for each matching definition.
        var names = string.Join(", ", blocking.Select(s => s.Name));
        return "Cannot delete — the following snapshot definitions use a template that " +
            $"depends on this data source: {names}";
    }

    /// <summary>
    /// Atomically increments the shared DataLoad dataset sequence and returns the
    /// formatted DatasetCode (DS{n}). Must be called immediately before creating a
    /// brand-new dataset — not for revision bumps or restructure-and-reload operations
    /// on an existing dataset.
    /// </summary>
    public async Task<string> GenerateDatasetCodeAsync()
    {
        using var db = CreateContext();
        // The connection is opened explicitly because the raw command runs on EF's underlying
        // connection, and the finally block closes it again.
        await db.Database.OpenConnectionAsync();
        try
        {
            var cmd = db.Database.GetDbConnection().CreateCommand();
            await using (cmd)
            {
                // The number comes from a database sequence, so concurrent callers get distinct
                // values, and a value is used up even if no dataset is created afterwards, leaving
                // gaps.
                cmd.CommandText = "SELECT NEXT VALUE FOR dbo.Seq_DatasetCode";
                // A sequence value of 42 gives "DS42"; Convert.ToInt32 throws OverflowException
                // for a value above int.MaxValue.
                var val = Convert.ToInt32(await cmd.ExecuteScalarAsync());
                return $"DS{val}";
            }
        }
        finally
        {
            await db.Database.CloseConnectionAsync();
        }
    }

    // ==================================================================
    // DataLoad Dataset & Revision CRUD
    // ==================================================================

    public async Task<List<ConfigDataLoadDataset>> GetAllDatasetsAsync()
    {
        using var db = CreateContext();
        // This is string ordering, so "DS10" sorts before "DS2".
        return await db.DataLoadDatasets.AsNoTracking()
            .OrderBy(d => d.DatasetCode)
            .ToListAsync();
    }

    public async Task<ConfigDataLoadDataset?> GetDatasetAsync(int datasetKey)
    {
        using var db = CreateContext();
        return await db.DataLoadDatasets.AsNoTracking()
            .FirstOrDefaultAsync(d => d.DatasetKey == datasetKey);
    }

    public async Task<ConfigDataLoadDataset?> GetDatasetByCodeAsync(string datasetCode)
    {
        using var db = CreateContext();
        return await db.DataLoadDatasets.AsNoTracking()
            .FirstOrDefaultAsync(d => d.DatasetCode == datasetCode);
    }

    public async Task<ConfigDataLoadDataset?> GetDatasetByDataSourceKeyAsync(int dataSourceKey)
    {
        using var db = CreateContext();
        // There is no ordering, so when several datasets share a data source key, which one is
        // returned is not fixed.
        return await db.DataLoadDatasets.AsNoTracking()
            .FirstOrDefaultAsync(d => d.DataSourceKey == dataSourceKey);
    }

    public async Task<int> CreateDatasetAsync(ConfigDataLoadDataset dataset)
    {
        using var db = CreateContext();
        // Whatever the caller set, dates and status are reset so every new dataset starts as
        // TemplateIssued with no issue, upload or execution dates.
        dataset.CreatedDate = DateTime.UtcNow;
        dataset.TemplateIssuedDate = null;
        dataset.LastUploadedDate = null;
        dataset.LastExecutedDate = null;
        dataset.Status = "TemplateIssued";
        db.DataLoadDatasets.Add(dataset);
        await db.SaveChangesAsync();
        // The key is read back after SaveChangesAsync, which fills in the generated key.
        return dataset.DatasetKey;
    }

    public async Task UpdateDatasetStatusAsync(int datasetKey, string status, string? errorMessage = null)
    {
        using var db = CreateContext();
        var ds = await db.DataLoadDatasets.FindAsync(datasetKey);
        if (ds is null) return;
        ds.Status = status;
        // Only "Active" and "PendingReview" stamp a date; any other status changes only Status.
        if (status == "Active") ds.LastExecutedDate = DateTime.UtcNow;
        if (status == "PendingReview") ds.LastUploadedDate = DateTime.UtcNow;
        // This is always assigned, so calling without an error message clears any earlier one.
        ds.LastErrorMessage = errorMessage;
        await db.SaveChangesAsync();
    }

    public async Task RecordTemplateDownloadAsync(int datasetKey)
    {
        using var db = CreateContext();
        var ds = await db.DataLoadDatasets.FindAsync(datasetKey);
        // Only the first download is recorded; later calls and unknown keys do nothing.
        if (ds is null || ds.TemplateIssuedDate is not null) return;
        ds.TemplateIssuedDate = DateTime.UtcNow;
        await db.SaveChangesAsync();
    }

    public async Task UpdateDatasetNameDescriptionAsync(int datasetKey, string name, string? description)
    {
        using var db = CreateContext();
        var ds = await db.DataLoadDatasets.FindAsync(datasetKey);
        if (ds is null) return;
        ds.Name = name;
        ds.Description = description;
        await db.SaveChangesAsync();
    }

    public async Task DeleteDatasetAsync(int datasetKey)
    {
        using var db = CreateContext();
        // All steps commit together; an exception before CommitAsync leaves the transaction
        // uncommitted, and disposing it rolls the steps back.
        await using var tx = await db.Database.BeginTransactionAsync();

        var dataset = await db.DataLoadDatasets.FindAsync(datasetKey);
        // The dataset's pointer to its current revision is cleared and saved first, so the dataset
        // no longer refers to a revision when the revisions are deleted.
        if (dataset?.CurrentRevisionKey is not null)
        {
            dataset.CurrentRevisionKey = null;
            await db.SaveChangesAsync();
        }

        var revisions = await db.DataLoadRevisions.Where(r => r.DatasetKey == datasetKey).ToListAsync();
        if (revisions.Count > 0)
        {
            db.DataLoadRevisions.RemoveRange(revisions);
            await db.SaveChangesAsync();
        }

        // Columns are removed before their sheets because columns refer to sheets through
        // SheetKey.
        var sheetKeys = await db.DataLoadSheets.Where(s => s.DatasetKey == datasetKey).Select(s => s.SheetKey).ToListAsync();
        if (sheetKeys.Count > 0)
        {
            var columns = await db.DataLoadColumns.Where(c => sheetKeys.Contains(c.SheetKey)).ToListAsync();
            if (columns.Count > 0)
            {
                db.DataLoadColumns.RemoveRange(columns);
                await db.SaveChangesAsync();
            }
            var sheets = await db.DataLoadSheets.Where(s => s.DatasetKey == datasetKey).ToListAsync();
            db.DataLoadSheets.RemoveRange(sheets);
            await db.SaveChangesAsync();
        }

        // If the dataset row is missing, its revisions, sheets and columns are still removed and
        // the transaction still commits.
        if (dataset is not null)
        {
            db.DataLoadDatasets.Remove(dataset);
            await db.SaveChangesAsync();
        }

        await tx.CommitAsync();
    }

    // ==================================================================
    // DataLoad Sheet & Column CRUD
    // ==================================================================

    public async Task<List<ConfigDataLoadSheet>> GetSheetsForDatasetAsync(int datasetKey)
    {
        using var db = CreateContext();
        return await db.DataLoadSheets.AsNoTracking()
            .Where(s => s.DatasetKey == datasetKey)
            .OrderBy(s => s.SheetOrder)
            .ToListAsync();
    }

    /// <summary>
    /// Replaces every sheet of the dataset, and the columns of the old sheets go with them, so
    /// columns must be saved again against the new sheet keys. The delete and the insert are
    /// separate saves with no transaction, so a failure while adding leaves the dataset with no
    /// sheets.
    /// </summary>
    public async Task SaveSheetsAsync(int datasetKey, List<ConfigDataLoadSheet> sheets)
    {
        using var db = CreateContext();
        var existingSheets = await db.DataLoadSheets.Where(s => s.DatasetKey == datasetKey).ToListAsync();
        if (existingSheets.Count > 0)
        {
            var existingSheetKeys = existingSheets.Select(s => s.SheetKey).ToList();
            var existingColumns = await db.DataLoadColumns.Where(c => existingSheetKeys.Contains(c.SheetKey)).ToListAsync();
            if (existingColumns.Count > 0) db.DataLoadColumns.RemoveRange(existingColumns);
            db.DataLoadSheets.RemoveRange(existingSheets);
            await db.SaveChangesAsync();
        }
        foreach (var s in sheets)
        {
            // DatasetKey is overwritten so each sheet is attached to the given dataset.
            s.DatasetKey = datasetKey;
            db.DataLoadSheets.Add(s);
        }
        await db.SaveChangesAsync();
    }

    public async Task<List<ConfigDataLoadColumn>> GetColumnsForSheetAsync(int sheetKey)
    {
        using var db = CreateContext();
        return await db.DataLoadColumns.AsNoTracking()
            .Where(c => c.SheetKey == sheetKey)
            .OrderBy(c => c.ColumnOrder)
            .ToListAsync();
    }

    public async Task<List<ConfigDataLoadColumn>> GetColumnsForDatasetAsync(int datasetKey)
    {
        using var db = CreateContext();
        var sheetKeys = await db.DataLoadSheets.AsNoTracking()
            .Where(s => s.DatasetKey == datasetKey).Select(s => s.SheetKey).ToListAsync();
        // Columns are grouped by SheetKey, not by SheetOrder, then ordered within each sheet.
        return await db.DataLoadColumns.AsNoTracking()
            .Where(c => sheetKeys.Contains(c.SheetKey))
            .OrderBy(c => c.SheetKey).ThenBy(c => c.ColumnOrder)
            .ToListAsync();
    }

    /// <summary>
    /// Removal and insertion go through one SaveChangesAsync; an empty list simply deletes all
    /// columns of the sheet.
    /// </summary>
    public async Task SaveColumnsAsync(int sheetKey, List<ConfigDataLoadColumn> columns)
    {
        using var db = CreateContext();
        var existingColumns = await db.DataLoadColumns.Where(c => c.SheetKey == sheetKey).ToListAsync();
        if (existingColumns.Count > 0) db.DataLoadColumns.RemoveRange(existingColumns);
        foreach (var c in columns)
        {
            c.SheetKey = sheetKey;
            db.DataLoadColumns.Add(c);
        }
        await db.SaveChangesAsync();
    }

    public async Task UpdateDatasetHistoryEnabledAsync(int datasetKey, bool enabled)
    {
        using var db = CreateContext();
        var ds = await db.DataLoadDatasets.FindAsync(datasetKey);
        if (ds is null) return;
        ds.HistoryEnabled = enabled;
        await db.SaveChangesAsync();
    }

    // ==================================================================
    // DataLoad Dataset - Data Source Link
    // ==================================================================

    public async Task SetDatasetDataSourceKeyAsync(int datasetKey, int dataSourceKey)
    {
        using var db = CreateContext();
        var ds = await db.DataLoadDatasets.FindAsync(datasetKey);
        if (ds is null) return;
        // The key is stored without checking that the data source exists.
        ds.DataSourceKey = dataSourceKey;
        await db.SaveChangesAsync();
    }

    public async Task<string?> CheckDataSourceDeleteBlockedAsync(int dataSourceKey)
    {
        using var db = CreateContext();
        // The result is passed straight through: null allows the delete, otherwise the message
        // explains what blocks it.
        return await CheckSnapshotBlockForDataSourceAsync(db, dataSourceKey);
    }

}
