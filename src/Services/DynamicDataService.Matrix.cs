/*
 * Loads a template's level configuration into level descriptors, builds a revision-by-record
 * matrix of one measure column from a SQL Server table and its history table, and looks up display
 * titles for record keys. GetTemplateLevelsAsync fetches each configuration collection for the
 * template once and groups it by level key, so the per-level loop only does dictionary lookups.
 * GetMatrixDataAsync runs one query per revision over a single open connection and fills one array
 * slot per revision for each record. GetRecordTitlesAsync takes a DynamicLevel of the kind
 * GetTemplateLevelsAsync builds and reads its tile fields to choose the title columns.
 */
using System.Data;
using System.Data.Common;
using Microsoft.Data.SqlClient;
using VisualNavigator.ConfigModels;
using Npgsql;
using Oracle.ManagedDataAccess.Client;

namespace VisualNavigator.Services;

public partial class DynamicDataService
{
    public async Task<List<DynamicLevel>> GetTemplateLevelsAsync(int templateKey)
    {
        var levels = await _configService.GetTemplateLevelsAsync(templateKey);
        // Returns before the five bulk loads when the template has no levels.
        if (levels.Count == 0) return [];

        var allFields = await _configService.GetAllLevelFieldsForTemplateAsync(templateKey);
        var allRelationships = await _configService.GetAllLevelRelationshipsForTemplateAsync(templateKey);
        var allIndicators = await _configService.GetAllFieldIndicatorsForTemplateAsync(templateKey);
        var allAggregates = await _configService.GetAllLevelAggregatesForTemplateAsync(templateKey);
        var allComputedFields = await _configService.GetAllLevelComputedFieldsForTemplateAsync(templateKey);

        // Fields and computed fields are sorted by FieldOrder and relationships by JoinOrder, so
        // each level's lists keep that order; indicators are sorted by Priority later, and
        // aggregates keep their loaded order.
        var fieldsByLevel = allFields.GroupBy(f => f.LevelKey)
            .ToDictionary(g => g.Key, g => g.OrderBy(f => f.FieldOrder).ToList());
        var relationshipsByLevel = allRelationships.GroupBy(r => r.LevelKey)
            .ToDictionary(g => g.Key, g => g.OrderBy(r => r.JoinOrder).ToList());
        var indicatorsByLevel = allIndicators.GroupBy(i => i.LevelKey)
            .ToDictionary(g => g.Key, g => g.ToList());
        var aggregatesByLevel = allAggregates.GroupBy(a => a.LevelKey)
            .ToDictionary(g => g.Key, g => g.ToList());
        var computedFieldsByLevel = allComputedFields.GroupBy(c => c.LevelKey)
            .ToDictionary(g => g.Key, g => g.OrderBy(f => f.FieldOrder).ToList());

        var result = new List<DynamicLevel>();
        foreach (var level in levels)
        {
            // A level with no rows in a collection gets an empty list rather than null.
            var fields = fieldsByLevel.GetValueOrDefault(level.LevelKey, []);
            var relationships = relationshipsByLevel.GetValueOrDefault(level.LevelKey, []);
            var indicators = indicatorsByLevel.GetValueOrDefault(level.LevelKey, []);
            var aggregates = aggregatesByLevel.GetValueOrDefault(level.LevelKey, []);
            var computedFields = computedFieldsByLevel.GetValueOrDefault(level.LevelKey, []);

            // A field flagged as either title field goes on the tile even when ShowOnTile is
            // false, and GetRecordTitlesAsync relies on this because it searches only TileFields
            // for the title flags.
            var tileFields = fields
                .Where(f => f.ShowOnTile || f.IsTitleField1 || f.IsTitleField2)
                .ToList();

            var tooltipFields = fields
                .Where(f => f.ShowOnTooltip)
                .ToList();

            var listFields = fields
                .Where(f => f.ShowInList)
                .ToList();

            result.Add(new DynamicLevel
            {
                Level = level,
                TileFields = tileFields,
                TooltipFields = tooltipFields,
                ListFields = listFields,
                Relationships = relationships,
                Indicators = indicators.OrderBy(i => i.Priority).ToList(),
                Aggregates = aggregates,
                ComputedFields = computedFields,
                PrimaryKeyField = level.PrimaryKeyField
            });
        }

        return result;
    }

    public async Task<MatrixResult> GetMatrixDataAsync(
        string physicalTableName,
        string recordColumn,
        string measureColumn,
        string? labelColumn,
        string? scopeColumn,
        string? scopeValue,
        List<(int rev, DateTime date, bool isCurrent)> revisions)
    {
        var result = new MatrixResult();
        // Blank record or measure columns, or no revisions, give an empty result with no
        // snapshots.
        if (string.IsNullOrWhiteSpace(recordColumn) || string.IsNullOrWhiteSpace(measureColumn) || revisions.Count == 0) return result;

        var hasScope = !string.IsNullOrWhiteSpace(scopeColumn) && !string.IsNullOrWhiteSpace(scopeValue);
        // A label column equal to the record column, ignoring case, is skipped because it would
        // only repeat the record key.
        var hasLabel = !string.IsNullOrWhiteSpace(labelColumn)
            && !labelColumn.Equals(recordColumn, StringComparison.OrdinalIgnoreCase);
        // Sorting by revision number makes snapshot index i match value index i in every row; for
        // input revisions 5, 3, 7 the snapshots are 3, 5, 7, and a record's value from revision 7
        // lands in Values[2].
        var ordered = revisions.OrderBy(r => r.rev).ToList();
        result.Snapshots = ordered.Select(r => new MatrixSnapshot
            { RevisionNumber = r.rev, CapturedDate = r.date }).ToList();

        var connectionString = _configuration.GetConnectionString("UserDataConnection")
            ?? throw new InvalidOperationException("UserDataConnection is not configured.");

        // The matrix always reads through the UserDataConnection string as SQL Server, not through
        // a level's data source.
        await using var conn = new SqlConnection(connectionString);
        await conn.OpenAsync();

        var rowMap = new Dictionary<string, decimal?[]>();
        var labelMap = new Dictionary<string, string>();
        var recordOrder = new List<string>();

        for (var i = 0; i < ordered.Count; i++)
        {
            var (rev, _, isCurrent) = ordered[i];
            // The current revision reads the live table with no revision filter; every other
            // revision reads the table with the "_History" suffix, filtered by _RevisionNumber.
            var table = isCurrent ? "dbo." + EscId(physicalTableName) : "dbo." + EscId(physicalTableName + "_History");

            var conditions = new List<string>();
            if (!isCurrent) conditions.Add("[_RevisionNumber] = @rev");
            if (hasScope) conditions.Add(EscId(scopeColumn!) + " = @scope");
            var where = conditions.Count > 0 ? "WHERE " + string.Join(" AND ", conditions) : string.Empty;

            var selectCols = $"{EscId(recordColumn)} AS Rec, {EscId(measureColumn)} AS Val";
            if (hasLabel) selectCols += $", {EscId(labelColumn!)} AS Lbl";

            await using var cmd = conn.CreateCommand();
            cmd.CommandText = $"SELECT {selectCols} FROM {table} {where}";
            cmd.CommandTimeout = 120;
            if (!isCurrent) cmd.Parameters.AddWithValue("@rev", rev);
            if (hasScope) cmd.Parameters.AddWithValue("@scope", scopeValue!);

            await using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                // Null record keys all map to "(blank)" and share one row; if a key repeats within
                // one revision, the last value read wins.
                var recKey = reader.IsDBNull(0) ? "(blank)" : reader.GetValue(0)?.ToString() ?? "(blank)";
                // A measure value that Convert.ToDecimal cannot convert throws and ends the whole
                // call.
                decimal? val = reader.IsDBNull(1) ? null : Convert.ToDecimal(reader.GetValue(1));

                if (!rowMap.TryGetValue(recKey, out var vals))
                {
                    // The array has one slot per revision, and revisions in which the record is
                    // absent leave its slot null. recordOrder keeps first-seen order, so rows
                    // appear in the order their keys first occur in the revision sequence.
                    vals = new decimal?[ordered.Count];
                    rowMap[recKey] = vals;
                    recordOrder.Add(recKey);
                }
                vals[i] = val;

                if (hasLabel)
                {
                    var lbl = reader.IsDBNull(2) ? null : reader.GetValue(2)?.ToString();
                    // Empty labels are ignored, and a non-empty label from a later revision
                    // replaces an earlier one.
                    if (!string.IsNullOrEmpty(lbl)) labelMap[recKey] = lbl;
                }
            }
        }

        // Each row's values are copied out of rowMap into a new collection.
        foreach (var recKey in recordOrder)
            result.Rows.Add(new MatrixRecordRow
            {
                Record = recKey,
                Label = labelMap.TryGetValue(recKey, out var lbl) ? lbl : null,
                Values = [.. rowMap[recKey]]
            });
        return result;
    }

    /// <summary>
    /// Resolves the display title for each of the given record keys, using the
    /// level's configured title fields (falls back to the first tile field).
    /// </summary>
    public async Task<Dictionary<string, string>> GetRecordTitlesAsync(
        int templateKey, DynamicLevel level, List<string> recordKeys)
    {
        var titles = new Dictionary<string, string>();
        if (recordKeys == null || recordKeys.Count == 0) return titles;

        var pkField = level.PrimaryKeyField;
        if (string.IsNullOrWhiteSpace(pkField)) return titles;

        // If neither title flag is set on any tile field, the first tile field is used as the only
        // title.
        var titleField1 = level.TileFields.FirstOrDefault(f => f.IsTitleField1);
        var titleField2 = level.TileFields.FirstOrDefault(f => f.IsTitleField2);
        if (titleField1 == null && titleField2 == null)
            titleField1 = level.TileFields.FirstOrDefault();
        if (titleField1 == null && titleField2 == null) return titles;

        var template = await _configService.GetTemplateAsync(templateKey);
        if (template == null) return titles;

        // Titles come from the level's own data source, so the provider can differ from the SQL
        // Server connection used for the matrix.
        var dataSource = await GetLevelDataSourceAsync(template, level.Level);
        if (dataSource == null) return titles;

        try
        {
            // The connection is opened inside the outer try, so a connection failure is logged and
            // an empty dictionary is returned.
            var dc = await CreateConnectionAsync(dataSource);
            try
            {
                var esc = dc.Esc;
                // The prefix comes from the data source, so parameter names follow that provider's
                // syntax.
                var prefix = ParamPrefix(dataSource);

                var selectFields = new List<string> { esc(pkField) };
                if (titleField1 != null) selectFields.Add(esc(titleField1.FieldName));
                // When both flags name the same column, it is selected only once.
                if (titleField2 != null && titleField2.FieldName != titleField1?.FieldName)
                    selectFields.Add(esc(titleField2.FieldName));
                var fieldList = string.Join(", ", selectFields);

                var from = esc(level.Level.SchemaName) + "." + esc(level.Level.TableName);

                // Keys are de-duplicated and sent in batches of up to 2000 parameters; 4500
                // distinct keys give three queries of 2000, 2000 and 500.
                foreach (var chunk in ChunkList(recordKeys.Distinct().Cast<object>().ToList(), 2000))
                {
                    // Names restart at pk0 in each chunk, which works because each chunk gets its
                    // own command.
                    var paramNames = chunk.Select((_, i) => $"{prefix}pk{i}").ToList();
                    var inList = string.Join(", ", paramNames);
                    var sql = $"SELECT {fieldList} FROM {from} WHERE {esc(pkField)} IN ({inList})";

                    using var command = dc.Conn.CreateCommand();
                    command.CommandText = sql;
                    for (var i = 0; i < chunk.Count; i++)
                        AddParam(command, paramNames[i], chunk[i] ?? DBNull.Value);

                    using var reader = await command.ExecuteReaderAsync();
                    while (await reader.ReadAsync())
                    {
                        var row = new DynamicRow();
                        for (var i = 0; i < reader.FieldCount; i++)
                            row.Fields[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);

                        // The key column is looked up by its configured name among the column
                        // names the reader returns, and rows whose key is null or empty are
                        // skipped.
                        var pkVal = row.Fields.TryGetValue(pkField, out var v) ? v?.ToString() : null;
                        if (string.IsNullOrEmpty(pkVal)) continue;

                        var t1 = titleField1 != null ? row.GetDisplayString(titleField1) : null;
                        var t2 = titleField2 != null ? row.GetDisplayString(titleField2) : null;
                        // Non-empty parts are joined with a space, so "Smith" and null give
                        // "Smith". An empty result is still stored for that key.
                        var combined = string.Join(" ", new[] { t1, t2 }.Where(s => !string.IsNullOrEmpty(s)));
                        titles[pkVal] = combined;
                    }
                }
            }
            finally
            {
                // Disposing in finally closes the connection even when a query throws.
                await dc.DisposeAsync();
            }
        }
        catch (Exception ex)
        {
            // The exception is logged and not rethrown, so titles read from earlier chunks are
            // still returned.
            _logger.LogError(ex, "GetRecordTitlesAsync failed for template {TemplateKey} level {LevelKey} ({SchemaName}.{TableName})",
                templateKey, level.Level.LevelKey, level.Level.SchemaName, level.Level.TableName);
        }

        return titles;
    }
}
