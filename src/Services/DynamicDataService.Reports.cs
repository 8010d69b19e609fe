/*
 * Builds a flat indicator report over a hierarchy of levels, listing each record at a level whose
 * indicators fire alongside the top-level record it descends from. GetIndicatorReportRowsAsync
 * walks the levels from the top down and skips any level without indicators. For each remaining
 * level it checks whether levels 0 through that level share one data source. If they do, it builds
 * a single joined, grouped SQL query; if not, it fetches each level separately and tracks
 * ancestors in memory. Both builders append to one shared result list and draw on one connection
 * cache, which the entry method disposes only after every level has been processed.
 */
using System.Data.Common;
using System.Text;
using Microsoft.Data.SqlClient;
using VisualNavigator.ConfigModels;

namespace VisualNavigator.Services;

public partial class DynamicDataService
{
    /// <summary>
    /// levels[0] is treated as the top level and every report row is tied to one of its records;
    /// the lists produced per level are merged and sorted before returning.
    /// </summary>
    public async Task<List<IndicatorReportRow>> GetIndicatorReportRowsAsync(
        int templateKey,
        List<DynamicLevel> levels,
        Dictionary<int, List<ConfigIndicatorReportField>> reportFieldsByLevel)
    {
        var result = new List<IndicatorReportRow>();
        // No levels or an unknown template yields an empty list rather than an exception.
        if (!levels.Any()) return result;

        var template = await _configService.GetTemplateAsync(templateKey);
        if (template == null) return result;

        var topLevel = levels[0];
        // The display name of a top record comes from its first tile field; with no tile fields
        // the primary key doubles as the name.
        var topNameField = topLevel.TileFields.FirstOrDefault()?.FieldName ?? topLevel.PrimaryKeyField;
        var topPrimaryKey = topLevel.PrimaryKeyField;

        // ── Open one connection per unique data source ────────────────────────
        var connCache = new Dictionary<int, DataConnection>();
        // The finally block disposes every cached connection even if a builder throws; the
        // builders log their own query failures but not every possible error.
        try
        {
            // ── One query per level (from top down to that level) ─────────────
            for (int levelIndex = 0; levelIndex < levels.Count; levelIndex++)
            {
                var currentLevel = levels[levelIndex];

                // Only the current level's indicators are taken, each tagged with its level index,
                // which the builders turn into the table alias t{index}.
                var indicatorsInScope = currentLevel.Indicators
                    .Select(ind => (LevelIndex: levelIndex, Indicator: ind))
                    .ToList();

                // A level without indicators produces no rows, but the loop index still advances
                // so aliases stay aligned with positions in levels.
                if (!indicatorsInScope.Any()) continue;

                // ── Resolve common data source across all levels 0..levelIndex ─
                var rangeLevels = Enumerable.Range(0, levelIndex + 1)
                                            .Select(i => levels[i].Level);

                // A non-null common source selects the single-query path, reusing or opening one
                // cached connection for it.
                if (await ResolveCommonDataSourceAsync(template, rangeLevels) is { } common)
                {
                    // ── Single-source path: keyset joins + GROUP BY ───────────
                    var cachedConn = await GetOrOpenConnectionAsync(connCache, common);
                    await BuildIndicatorReportRowsSingleSourceAsync(cachedConn, levels, topLevel, topNameField,
                        topPrimaryKey, levelIndex, currentLevel, indicatorsInScope, reportFieldsByLevel, result);
                }
                else
                {
                    // ── Cross-source: in-memory ancestor tracking ──────────────
                    await BuildIndicatorReportRowsCrossSourceAsync(connCache, template, templateKey, levels, topLevel,
                        topNameField, topPrimaryKey, levelIndex, currentLevel, indicatorsInScope, reportFieldsByLevel, result);
                }
            }
        }
        finally
        {
            // Connections are shared across levels, so they are released here only after the loop
            // ends.
            foreach (var cached in connCache.Values)
                await cached.DisposeAsync();
        }

        // Rows are grouped by top record, then by depth, then by name; for example top "A" level
        // 0, top "A" level 1, then top "B" level 0.
        return result
            .OrderBy(r => r.TopLevelName)
            .ThenBy(r => r.LevelIndex)
            .ThenBy(r => r.RecordName)
            .ToList();
    }

    /// <summary>
    /// Emits one row per (top PK, current PK) pair by inner-joining t0..tN along each level's
    /// relationships, grouping on both keys and keeping only groups where at least one indicator
    /// aggregate reaches its required value.
    /// </summary>
    private async Task BuildIndicatorReportRowsSingleSourceAsync(
        DataConnection dc,
        List<DynamicLevel> levels,
        DynamicLevel topLevel,
        string topNameField,
        string topPrimaryKey,
        int levelIndex,
        DynamicLevel currentLevel,
        List<(int LevelIndex, ConfigFieldIndicator Indicator)> indicatorsInScope,
        Dictionary<int, List<ConfigIndicatorReportField>> reportFieldsByLevel,
        List<IndicatorReportRow> result)
    {
        // Esc quotes identifiers in the provider's dialect and is applied to every schema, table,
        // column and alias name.
        var esc = dc.Esc;
        var currentPrimaryKey = currentLevel.PrimaryKeyField;

        var currentNameField = currentLevel.TileFields.FirstOrDefault()?.FieldName
                               ?? currentPrimaryKey;

        var topAlias = "t0";
        // At levelIndex 0 both aliases are t0, so the query reads the top table alone and the top
        // and current keys are the same column.
        var curAlias = $"t{levelIndex}";

        var fromClause = new StringBuilder();
        fromClause.AppendLine(
            $"FROM {esc(topLevel.Level.SchemaName)}.{esc(topLevel.Level.TableName)} {topAlias}");

        bool hasBadJoin = false;
        for (int jl = 1; jl <= levelIndex; jl++)
        {
            var jlLevel     = levels[jl];
            var parentAlias = $"t{jl - 1}";
            var childAlias  = $"t{jl}";

            // A level in the chain with no relationships cannot be joined; the whole level is then
            // skipped with no rows and no log entry.
            if (!jlLevel.Relationships.Any())
            {
                hasBadJoin = true;
                break;
            }

            // Multiple relationships form a composite join; two pairs give "t0.A = t1.B AND t0.C =
            // t1.D".
            var conds = string.Join(" AND ",
                jlLevel.Relationships.Select(r =>
                    $"{parentAlias}.{esc(r.ParentFieldExpression)} = {childAlias}.{esc(r.ChildFieldExpression)}"));
            // INNER JOIN drops top records that have no descendants at the current level.
            fromClause.AppendLine(
                $"INNER JOIN {esc(jlLevel.Level.SchemaName)}.{esc(jlLevel.Level.TableName)} {childAlias} ON {conds}");
        }
        if (hasBadJoin) return;

        var reportFields = reportFieldsByLevel.TryGetValue(
            currentLevel.Level.LevelKey, out var rf)
            ? rf : new List<ConfigIndicatorReportField>();

        // Names and report fields are cast to the provider's text type so MAX works on any column
        // type and the value can be read back as a string.
        var textCast = TextCastType(dc.ProviderType);
        var selectList = new StringBuilder();
        // Both primary keys are grouped columns and are selected bare; the names are not grouped,
        // so MAX picks a single value per group.
        selectList.AppendLine(
            $"    {topAlias}.{esc(topPrimaryKey)}                                AS __top_pk,");
        selectList.AppendLine(
            $"    MAX(CAST({topAlias}.{esc(topNameField)} AS {textCast}))     AS __top_name,");
        selectList.AppendLine(
            $"    {curAlias}.{esc(currentPrimaryKey)}                            AS __cur_pk,");
        selectList.AppendLine(
            $"    MAX(CAST({curAlias}.{esc(currentNameField)} AS {textCast})) AS __cur_name");

        foreach (var field in reportFields)
        {
            // A report field whose source level is unknown or deeper than the current level falls
            // back to the current alias; at levelIndex 1, a field sourced from level 3 reads from
            // t1.
            var srcIdx   = levels.FindIndex(l => l.Level.LevelKey == field.SourceLevelKey);
            var srcAlias = srcIdx >= 0 && srcIdx <= levelIndex
                ? $"t{srcIdx}"
                : curAlias;
            var colRef   = $"{srcAlias}.{esc(field.FieldName)}";
            // The __rf_{IndicatorFieldKey} alias lets the reader find the column again by the
            // field's key.
            selectList.AppendLine(
                $"    , MAX(CAST({colRef} AS {textCast})) AS {esc($"__rf_{field.IndicatorFieldKey}")}");
        }

        foreach (var (indIdx, indicator) in indicatorsInScope)
        {
            var indAlias = $"t{indIdx}";
            // For a fire-on-true indicator MAX is 1 when any joined row is 1; otherwise MIN is 0
            // when any row is 0. The INT cast lets bit columns aggregate.
            var aggFn    = indicator.FireOnTrue ? "MAX" : "MIN";
            selectList.AppendLine(
                $"    , {aggFn}(CAST({indAlias}.{esc(indicator.FieldName)} AS INT)) AS {esc($"__ind_{indicator.IndicatorKey}")}");
        }

        // GROUP BY both PKs (guaranteed unique identifiers)
        var groupBy = $"GROUP BY {topAlias}.{esc(topPrimaryKey)}, {curAlias}.{esc(currentPrimaryKey)}";

        // The aggregates are repeated rather than referenced by alias, and joined with OR so a
        // group survives when any single indicator fires; the list is never empty because the
        // caller skips levels with no indicators.
        var havingParts = indicatorsInScope.Select(x =>
        {
            var aggFn    = x.Indicator.FireOnTrue ? "MAX" : "MIN";
            int required = x.Indicator.FireOnTrue ? 1 : 0;
            return $"{aggFn}(CAST(t{x.LevelIndex}.{esc(x.Indicator.FieldName)} AS INT)) = {required}";
        });
        var having = "HAVING " + string.Join("\n    OR ", havingParts);

        var sql = $"SELECT\n{selectList}\n{fromClause}\n{groupBy}\n{having}";

        // A query failure is logged and drops only this level's rows; the remaining levels still
        // run.
        try
        {
            using var command = dc.Conn.CreateCommand();
            command.CommandText = sql;
            using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                // A NULL column comes back as DBNull, whose string form is empty, so missing keys
                // or names become "".
                var topKeyStr      = reader["__top_pk"]?.ToString() ?? "";
                var topNameVal     = reader["__top_name"]?.ToString() ?? "";
                var curKeyStr      = reader["__cur_pk"]?.ToString() ?? "";
                var curNameVal     = reader["__cur_name"]?.ToString() ?? "";

                // TopLevelRow carries only the top key and name, not the full top record.
                var topRowData = new DynamicRow();
                topRowData.Fields[topPrimaryKey] = topKeyStr;
                topRowData.Fields[topNameField]  = topNameVal;

                var activeDots = new List<IndicatorReportDot>();
                foreach (var (_, indicator) in indicatorsInScope)
                {
                    var alias  = $"__ind_{indicator.IndicatorKey}";
                    var ordinal = reader.GetOrdinal(alias);
                    int required = indicator.FireOnTrue ? 1 : 0;
                    // Each indicator is tested again per row to decide which dots to show; a NULL
                    // aggregate, meaning all values were null, never fires.
                    if (!reader.IsDBNull(ordinal) && Convert.ToInt32(reader[alias]) == required)
                        activeDots.Add(new IndicatorReportDot
                        {
                            Key = indicator.IndicatorKey,
                            Name = indicator.DisplayName,
                            Color = indicator.IndicatorColor
                        });
                }

                var fieldValues = new Dictionary<string, string>();
                foreach (var rfField in reportFields)
                {
                    var alias = $"__rf_{rfField.IndicatorFieldKey}";
                    var ordinal = reader.GetOrdinal(alias);
                    // Values are keyed by DisplayName, so two fields sharing a display name
                    // overwrite each other; NULL is shown as a dash.
                    fieldValues[rfField.DisplayName] =
                        reader.IsDBNull(ordinal) ? "—" : reader[alias]?.ToString() ?? "—";
                }

                result.Add(new IndicatorReportRow
                {
                    TopLevelName    = topNameVal,
                    TopLevelRow     = topRowData,
                    LevelName       = currentLevel.Level.DisplayName,
                    LevelIndex      = levelIndex,
                    LevelKey        = currentLevel.Level.LevelKey,
                    PrimaryKeyField = currentPrimaryKey,
                    PrimaryKeyValue = curKeyStr,
                    RecordName      = curNameVal,
                    ActiveIndicators = activeDots,
                    FieldValues      = fieldValues
                });
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "GetIndicatorReportRowsAsync error (level '{LevelName}')",
                currentLevel.Level.DisplayName);
        }
    }

    /// <summary>
    /// Used when the levels span several sources. It reads the whole top table, then fetches
    /// children level by level through GetRowsForParentsAsync, tagging every row with its top PK.
    /// Records at the current level are fed into FinalizeAggregate accumulators, and one row is
    /// emitted per accumulator with a fired indicator.
    /// </summary>
    private async Task BuildIndicatorReportRowsCrossSourceAsync(
        Dictionary<int, DataConnection> connCache,
        ConfigDashboardTemplate template,
        int templateKey,
        List<DynamicLevel> levels,
        DynamicLevel topLevel,
        string topNameField,
        string topPrimaryKey,
        int levelIndex,
        DynamicLevel currentLevel,
        List<(int LevelIndex, ConfigFieldIndicator Indicator)> indicatorsInScope,
        Dictionary<int, List<ConfigIndicatorReportField>> reportFieldsByLevel,
        List<IndicatorReportRow> result)
    {
        var currentPrimaryKey = currentLevel.PrimaryKeyField;
        var currentNameField = currentLevel.TileFields.FirstOrDefault()?.FieldName
                               ?? currentPrimaryKey;

        var reportFields = reportFieldsByLevel.TryGetValue(
            currentLevel.Level.LevelKey, out var rf)
            ? rf : new List<ConfigIndicatorReportField>();

        // 1. Build source-level → field array index map
        var fieldsBySourceIdx = new Dictionary<int, List<ConfigIndicatorReportField>>();
        foreach (var f in reportFields)
        {
            // Fields are bucketed by source level index using the same fallback as the
            // single-source path: unknown or deeper sources count as the current level.
            int srcIdx = levels.FindIndex(l => l.Level.LevelKey == f.SourceLevelKey);
            if (srcIdx < 0 || srcIdx > levelIndex) srcIdx = levelIndex;

            if (!fieldsBySourceIdx.TryGetValue(srcIdx, out var fl))
                fieldsBySourceIdx[srcIdx] = fl = new List<ConfigIndicatorReportField>();
            fl.Add(f);
        }

        // 2. Fetch all level-0 rows (and their needed columns)
        var topDataSource = await GetLevelDataSourceAsync(template, topLevel.Level);
        // Without a source for the top level nothing can be fetched, so the level yields no rows.
        if (topDataSource == null) return;

        var topCachedConn = await GetOrOpenConnectionAsync(
            connCache, topDataSource);
        var topEsc   = topCachedConn.Esc;
        var topConn  = topCachedConn.Conn;

        string? relTopExpr = null;
        // When descending, the top rows must include the column level 1 joins on; only the
        // relationship with the lowest JoinOrder is used for matching.
        if (levelIndex > 0)
        {
            var ch1 = levels[1];
            if (!ch1.Relationships.Any())
                return;
            relTopExpr = ch1.Relationships.OrderBy(r => r.JoinOrder).First().ParentFieldExpression;
        }

        var topReportFields = fieldsBySourceIdx.TryGetValue(0, out var trf2)
    ? trf2 : new List<ConfigIndicatorReportField>();

        // The columns fetched are the PK, the name, the level-0 report fields and the join column,
        // without duplicates.
        var topFieldNames = new List<string> { topPrimaryKey, topNameField };
        foreach (var f in topReportFields)
            if (!topFieldNames.Contains(f.FieldName)) topFieldNames.Add(f.FieldName);
        if (relTopExpr != null && !topFieldNames.Contains(relTopExpr)) topFieldNames.Add(relTopExpr);

        var topRows = new List<DynamicRow>();
        try
        {
            using var tcmd = topConn.CreateCommand();
            var selTop = string.Join(", ", topFieldNames.Select(topEsc));
            // There is no WHERE clause, so every top record is read into memory.
            tcmd.CommandText = $"SELECT {selTop} FROM {topEsc(topLevel.Level.SchemaName)}.{topEsc(topLevel.Level.TableName)}";
            using var trdr = await tcmd.ExecuteReaderAsync();
            while (await trdr.ReadAsync())
            {
                var rd = new DynamicRow();
                foreach (var fn in topFieldNames)
                {
                    int ord = trdr.GetOrdinal(fn);
                    // Database nulls are stored as null so the later lookups can tell them apart
                    // from empty strings.
                    rd.Fields[fn] = trdr.IsDBNull(ord) ? null : trdr.GetValue(ord);
                }
                topRows.Add(rd);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
        "GetIndicatorReportRowsAsync cross-source top-level fetch failed (level '{LevelName}')",
                topLevel.Level.DisplayName);
            return;
        }

        if (!topRows.Any()) return;

        // 3. Build ancestor maps and apply level-0 report fields
        var topNameByPk        = new Dictionary<string, string>();  // topPk → display name
        var topReportValuesByPk = new Dictionary<string, Dictionary<int, string>>(); // topPk → field array index → value

        // Maps each row object of the level being walked to its top PK string; rows with a null PK
        // get no tag and are dropped from the descent.
        var ancestorTag = new Dictionary<DynamicRow, string>();
        foreach (var tr in topRows)
        {
            if (tr.Fields.TryGetValue(topPrimaryKey, out var pkVal) && pkVal != null)
            {
                var pkStr  = pkVal.ToString()!;
                var name   = tr.Fields.TryGetValue(topNameField, out var nv) ? nv?.ToString() ?? "" : "";
                // Keys are compared as strings; two top rows whose keys print alike overwrite each
                // other here.
                topNameByPk[pkStr] = name;
                ancestorTag[tr]    = pkStr;

                var topVals = new Dictionary<int, string>();
                ApplyReportFields(topVals, tr, topReportFields);
                topReportValuesByPk[pkStr] = topVals;
            }
        }

        // 4. Accumulators: one per (top, current-level record)
        var accumulators        = new Dictionary<string, IndicatorReportAccumulator>();
        // Pending ancestor report values for intermediate levels
        var pendingAncestorValues = new Dictionary<string, Dictionary<int, string>>();
        // The local function captures the shared maps, so each call supplies only the per-record
        // data.
        void AccumulateRecord(string topPk, string curPk, string curName, DynamicRow row, int rowLevelIdx, List<ConfigIndicatorReportField> ownFields) =>
            FinalizeAggregate(topPk, curPk, curName, row, rowLevelIdx, ownFields, topNameByPk, topReportValuesByPk, pendingAncestorValues, indicatorsInScope, accumulators);

        // Level-0 indicators: emit record immediately
        if (levelIndex == 0)
        {
            // At level 0 the record is its own ancestor, so the top PK is passed as both the top
            // key and the record key.
            foreach (var tr in topRows)
                if (ancestorTag.TryGetValue(tr, out var tp))
                    AccumulateRecord(tp, tp,
                        topNameByPk.TryGetValue(tp, out var tn) ? tn : "",
                        tr, 0, topReportFields);
        }

        var currentRows = topRows;
        // Each pass turns the current rows into their children; any early return inside the loop
        // skips step 5, so a broken chain yields no rows at all for this level.
        for (int ch = 1; ch <= levelIndex; ch++)
        {
            var childLevel = levels[ch];
            var parLevel   = levels[ch - 1];

            if (!childLevel.Relationships.Any())
                return;

            var nxtLevel = ch + 1 <= levelIndex ? levels[ch + 1] : null;

            var levelReportFields = fieldsBySourceIdx.TryGetValue(ch, out var lrf)
                ? lrf : new List<ConfigIndicatorReportField>();
            var childSelectFields = levelReportFields.Select(f => f.FieldName).ToList();

            // Only the report fields sourced at this level are requested as extra columns; the
            // next level is null on the last pass.
            var children = await GetRowsForParentsAsync(templateKey,
                childLevel, parLevel, currentRows, nxtLevel, childSelectFields);
            if (!children.Any()) return;

            var rel      = childLevel.Relationships.OrderBy(r => r.JoinOrder).First();

            // Build parentPkStr → ancestor pk string from CURRENT rows
            var parentPkToAncestor =
                new Dictionary<string, string>(StringComparer.Ordinal);
            // Parent join values are stringified with ordinal comparison, so an int 5 on one
            // source matches the text "5" on another.
            foreach (var par in currentRows)
                if (par.Fields.TryGetValue(rel.ParentFieldExpression, out var pv)
                    && pv != null
                    && ancestorTag.TryGetValue(par, out var atp))
                    parentPkToAncestor[pv.ToString()!] = atp;

            // Match children → parent-pk strings, tag each child
            var newTag = new Dictionary<DynamicRow, string>();
            foreach (var ch2 in children)
            {
                // Children whose join value matches no tagged parent are dropped, along with their
                // descendants.
                if (ch2.Fields.TryGetValue(rel.ChildFieldExpression, out var cp) && cp != null
                    && parentPkToAncestor.TryGetValue(cp.ToString()!, out var ancestorPk))
                {
                    newTag[ch2] = ancestorPk;

                    if (ch == levelIndex)
                    {
                        // Leaf: accumulate now (one call per matching child)
                        var recPk  = ch2.Fields.TryGetValue(currentPrimaryKey, out var rp) ? rp?.ToString() : null;
                        // A leaf without a primary key value cannot be keyed in the accumulators,
                        // so it is skipped.
                        if (recPk == null) continue;
                        var recName = ch2.Fields.TryGetValue(currentNameField, out var rn) ? rn?.ToString() ?? "" : "";
                        AccumulateRecord(ancestorPk, recPk, recName, ch2, ch, levelReportFields);
                    }
                    else if (levelReportFields.Any())
                    {
                        // Intermediate: carry field values
                        if (!pendingAncestorValues.TryGetValue(ancestorPk, out var pav))
                            pendingAncestorValues[ancestorPk] = pav = new Dictionary<int, string>();

                        ApplyReportFields(pav, ch2, levelReportFields);
                    }
                }
            }

            // The children become the parents of the next pass, and their tags replace the
            // previous level's tags.
            currentRows   = children;
            ancestorTag   = newTag;
        }

        // 5. Emit one result row per (top, current-level record)
        foreach (var def in accumulators.Values)
        {
            // An accumulator with no fired indicator is skipped, matching the HAVING filter of the
            // single-source path.
            if (!def.FiredIndicatorKeys.Any()) continue;

            var activeDots = new List<IndicatorReportDot>();
            foreach (var (_, ind) in indicatorsInScope)
                if (def.FiredIndicatorKeys.Contains(ind.IndicatorKey))
                    activeDots.Add(new IndicatorReportDot
                    {
                        Key = ind.IndicatorKey,
                        Name = ind.DisplayName,
                        Color = ind.IndicatorColor
                    });

            var fieldValues = new Dictionary<string, string>();
            // Any report field that has no accumulated value is shown as a dash.
            foreach (var rfField in reportFields)
                fieldValues[rfField.DisplayName] =
                    def.ReportFieldValues.TryGetValue(rfField.IndicatorFieldKey, out var rv)
                        ? rv
                        : "—";

            // The top key stored here is the stringified PK, matching the string form of the
            // single-source path.
            var topRowData = new DynamicRow();
            topRowData.Fields[topPrimaryKey] = def.TopPk;
            topRowData.Fields[topNameField]  = def.TopName;

            result.Add(new IndicatorReportRow
            {
                TopLevelName     = def.TopName,
                TopLevelRow      = topRowData,
                LevelName        = currentLevel.Level.DisplayName,
                LevelIndex       = levelIndex,
                LevelKey         = currentLevel.Level.LevelKey,
                PrimaryKeyField  = currentPrimaryKey,
                PrimaryKeyValue  = def.CurPk,
                RecordName       = def.CurName,
                ActiveIndicators = activeDots,
                FieldValues      = fieldValues
            });
        }
    }
}
