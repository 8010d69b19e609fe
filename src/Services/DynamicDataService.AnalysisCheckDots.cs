/*
 * Computes, for one keyed aggregate's analysis checks, which tiles of the current level get an
 * alert dot and which get an OK dot, and attaches per-row alert details to alerting tiles. A main
 * query joins the tile table to the levels above it and below it. It evaluates field, fixed and
 * today checks on each joined row. Aggregate and measure checks then run grouped queries on
 * secondary connections. Every phase writes into per-tile maps keyed by tile primary key and,
 * below the tile level, by the aggregate level's row key, so later phases merge into the same row
 * groups. A final pass combines each row's results with the tile-level aggregate results and sets
 * AlertDetails, AlertDetailsByColor, HasOkDot and OkDetails on the TileState entries in result.
 */
using System.Globalization;
using System.Text;
using Microsoft.Extensions.Logging;
using VisualNavigator.ConfigModels;

namespace VisualNavigator.Services
{
    public partial class DynamicDataService
    {
        /// <summary>
        /// Computes alert/OK dots for a keyed aggregate's analysis checks on every tile of the current level.
        /// Each check compares FieldA (read on the aggregate's level) against another field, today, a fixed value,
        /// a template aggregate or a template measure. When the aggregate's level lies below the tile's level,
        /// per-row results are grouped by the aggregate level's own row so each alerting row gets its own detail.
        /// </summary>
        private async Task ComputeAnalysisCheckDotsAsync(
            DataConnection dc,
            DynamicLevel currentLevel,
            List<DynamicLevel> allLevels,
            int levelIndex,
            List<ConfigLevelAnalysisCheck> checks,
            ConfigLevelKeyedAggregate config,
            DynamicLevel aggLevel,
            int aggLevelIndex,
            ConfigDashboardTemplate template,
            Dictionary<string, TileState> result,
            IReadOnlyList<ParentFkCondition> parentFkConditions)
        {
            // Local helper so the many SQL fragments below quote schema, table, column and alias
            // names through the connection's own escaping.
            string Esc(string name) => dc.Esc(name);
            // Prefix for every parameter name built below (p0, p1, ...), taken from the
            // connection.
            var paramPrefix = dc.ParamPrefix;
            var pkField = currentLevel.PrimaryKeyField;
            // The tile table always takes alias t0 in the main query, and every other alias in
            // that query is chosen relative to it.
            string t0 = "t0";

            // Without a primary key on the tile level there is no column to filter tiles by or to
            // map rows back to result keys, so the method returns and leaves result unchanged.
            if (string.IsNullOrEmpty(pkField)) return;

            // Pre-resolve human-readable names for every check's FieldA/FieldB column.
            var checkFieldDisplayNames = new Dictionary<string, string>();
            // Keys have the form "levelKey:fieldName", e.g. "5:Amount". A field without a
            // DisplayName maps to its own FieldName. Fields are loaded per check for both its
            // FieldA and FieldB levels, so repeated level keys overwrite earlier entries.
            foreach (var check in checks)
            {
                var fieldAFields = await _configService.GetLevelFieldsAsync(check.FieldALevelKey);
                foreach (var f in fieldAFields)
                    checkFieldDisplayNames[$"{check.FieldALevelKey}:{f.FieldName}"] = string.IsNullOrEmpty(f.DisplayName) ? f.FieldName : f.DisplayName;

                var fieldBFields = await _configService.GetLevelFieldsAsync(check.FieldBLevelKey);
                foreach (var f in fieldBFields)
                    checkFieldDisplayNames[$"{check.FieldBLevelKey}:{f.FieldName}"] = string.IsNullOrEmpty(f.DisplayName) ? f.FieldName : f.DisplayName;
            }

            // Report fields belong to the keyed aggregate, not to single checks; they are selected
            // per row and shown on each alerting row's detail.
            var reportFields = await _configService.GetAnalysisReportFieldsAsync(config.KeyedAggregateKey);

            // Field-to-field checks may reference a level above the tile's level; the FROM chain must reach it.
            int minLevelIndex = levelIndex;
            // Example: tile level index 3 and a field check whose FieldB level sits at index 1
            // lower minLevelIndex to 1, so tp1 and tp2 get joined. FieldB levels at or below the
            // tile, or with keys not found (index -1), leave it unchanged.
            foreach (var check in checks)
            {
                if (check.FieldBType != "field") continue;
                var fieldBIndex = allLevels.FindIndex(l => l.Level.LevelKey == check.FieldBLevelKey);
                if (fieldBIndex >= 0 && fieldBIndex < minLevelIndex) minLevelIndex = fieldBIndex;
            }

            // Levels whose tables take part in this computation, used to make sure they share one data source.
            var levelIndices = new HashSet<int>();
            // Every level from the highest FieldB level down to the aggregate's level is included,
            // since the main query joins all of them.
            for (int i = minLevelIndex; i <= aggLevelIndex; i++) levelIndices.Add(i);

            // Aggregate and measure checks read from their own source levels through separate
            // queries. Those source levels are added too, so they are held to the same single data
            // source.
            foreach (var check in checks)
            {
                if (check.FieldBType == "aggregate")
                {
                    if (check.AggregateSourceLevelKey is not null)
                    {
                        var aggSourceIndex = allLevels.FindIndex(l => l.Level.LevelKey == check.AggregateSourceLevelKey);
                        if (aggSourceIndex >= 0) levelIndices.Add(aggSourceIndex);
                    }

                    continue;
                }

                if (check.FieldBType != "measure") continue;
                if (check.MeasureKey is null) continue;
                // A measure that cannot be found adds no level here; the measure phase looks it up
                // again and skips the check.
                var templateMeasure1 = await _configService.GetTemplateMeasureAsync(check.MeasureKey.Value);
                if (templateMeasure1 is null) continue;
                var measureSourceIndex = allLevels.FindIndex(l => l.Level.LevelKey == templateMeasure1.SourceLevelKey);
                if (measureSourceIndex >= 0) levelIndices.Add(measureSourceIndex);
            }

            // A null result means the involved levels do not resolve to one data source. The
            // method then logs a warning and returns, so this keyed aggregate sets no dots.
            var resolvedDataSource = await ResolveCommonDataSourceAsync(template,
                levelIndices.Select(i => allLevels[i].Level));
            if (resolvedDataSource is null)
            {
                _logger.LogWarning("ComputeAnalysisCheckDotsAsync skipped for level {LevelKey} keyed aggregate {KeyedAggregateKey} ({DisplayName}): the check's level chain spans more than one data source, which this analysis-check engine does not yet support — no dots will be shown for this specific check until cross-source support is added for this path.",
                    aggLevel.Level.LevelKey, config.KeyedAggregateKey, config.DisplayName);
                return;
            }

            // Build FROM clause: the tile's own level, then each level above it (tp1, tp2, ...) as far as the
            // field checks need, then each level below it down to the aggregate's level (t1, t2, ...).
            var fromSql = new System.Text.StringBuilder();
            // Every later alias in the main query is derived from t0: tp1, tp2, ... above it and
            // t1, t2, ... below it.
            fromSql.AppendLine($"FROM {Esc(currentLevel.Level.SchemaName)}.{Esc(currentLevel.Level.TableName)} {t0}");

            // Walks upward from the tile level. Example with levelIndex 3 and minLevelIndex 1: i =
            // 2 joins tp1 onto t0, then i = 1 joins tp2 onto tp1. The child level's relationships
            // supply the join columns, with the child side on the lower alias.
            for (int i = levelIndex - 1; i >= minLevelIndex; i--)
            {
                var parent = allLevels[i];
                var child = allLevels[i + 1];
                var childAlias = i == levelIndex - 1 ? t0 : $"tp{levelIndex - i - 1}";
                var parentAlias = $"tp{levelIndex - i}";

                // Joining stops at the first child with no relationships, so any level above that
                // point gets no alias in this FROM clause.
                if (child.Relationships.Count == 0) break;

                var condition = string.Join(" AND ", child.Relationships.Select(r =>
                    $"{childAlias}.{Esc(r.ChildFieldExpression)} = {parentAlias}.{Esc(r.ParentFieldExpression)}"));

                // LEFT JOIN keeps the tile row even when no parent row matches, so parent columns
                // then read as null.
                fromSql.AppendLine($"LEFT JOIN {Esc(parent.Level.SchemaName)}.{Esc(parent.Level.TableName)} {parentAlias} ON {condition}");
            }

            // Walks downward from the tile level to the aggregate's level. Example with levelIndex
            // 1 and aggLevelIndex 3: i = 2 joins t1 onto t0 and i = 3 joins t2 onto t1, giving one
            // result row per combination of joined child rows.
            for (int i = levelIndex + 1; i <= aggLevelIndex; i++)
            {
                var child = allLevels[i];
                var parentAlias = $"t{i - levelIndex - 1}";
                var childAlias = $"t{i - levelIndex}";

                if (child.Relationships.Count == 0) break;

                var condition = string.Join(" AND ", child.Relationships.Select(r =>
                    $"{childAlias}.{Esc(r.ChildFieldExpression)} = {parentAlias}.{Esc(r.ParentFieldExpression)}"));

                // LEFT JOIN means a tile without child rows still yields one row, with nulls in
                // every column of the lower levels.
                fromSql.AppendLine($"LEFT JOIN {Esc(child.Level.SchemaName)}.{Esc(child.Level.TableName)} {childAlias} ON {condition}");
            }

            // The alias holding aggLevel's own row.
            var aggAlias = aggLevelIndex == levelIndex ? t0 : $"t{aggLevelIndex - levelIndex}";

            // Tile keys are cast to object so they can be passed as command parameters; tileKeys
            // is a separate list of the same keys for the evaluation loops.
            var rowPks = result.Keys.Cast<object>().ToList();
            var tileKeys = result.Keys.ToList();

            // The tile primary key is selected without an alias, so the reader later finds it
            // under the column name pkField.
            var extraSelects = new List<string> { $"{t0}.{Esc(pkField)}" };
            var colAliases = new Dictionary<string, string>();
            int colIndex = 0;

            // The child-side column of the aggregate level's first relationship, that is, the
            // column on the aggregate table that joins it to its parent. It is empty when the
            // aggregate level has no relationships.
            var aggChildFkExpr = aggLevel.Relationships.FirstOrDefault()?.ChildFieldExpression ?? string.Empty;
            var aggFkAlias = "aggFk";
            // The FK and title columns are only selected when the aggregate level differs from the
            // tile level and that join column exists. hasAggJoin also decides whether alert
            // details carry a KeyFieldName.
            bool hasAggJoin = aggLevelIndex != levelIndex && !string.IsNullOrEmpty(aggChildFkExpr);

            // Title lookup order: the field flagged IsTitleField1, else IsTitleField2, else the
            // lowest FieldOrder among fields shown on the tile. The result is null when none of
            // these applies.
            var aggTitleField = aggLevel.TileFields.FirstOrDefault(f => f.IsTitleField1)?.FieldName
                ?? aggLevel.TileFields.FirstOrDefault(f => f.IsTitleField2)?.FieldName
                ?? aggLevel.TileFields.Where(f => f.ShowOnTile).OrderBy(f => f.FieldOrder).FirstOrDefault()?.FieldName;
            const string aggTitleAlias = "aggTitle";
            if (hasAggJoin && !string.IsNullOrEmpty(aggTitleField))
                extraSelects.Add($"{aggAlias}.{Esc(aggTitleField)} AS {Esc(aggTitleAlias)}");
            if (hasAggJoin)
                extraSelects.Add($"{aggAlias}.{Esc(aggChildFkExpr)} AS {Esc(aggFkAlias)}");

            const string aggRowPkAlias = "aggRowPk";
            // The aggregate row's own primary key is selected only below the tile level, where one
            // tile can join many aggregate rows. It becomes the grouping key for per-row results.
            bool emitAggRowPk = aggLevelIndex != levelIndex && !string.IsNullOrEmpty(aggLevel.PrimaryKeyField);
            if (emitAggRowPk)
                extraSelects.Add($"{aggAlias}.{Esc(aggLevel.PrimaryKeyField!)} AS {Esc(aggRowPkAlias)}");

            // Columns get sequential aliases col0, col1, ... and are recorded in colAliases under
            // "alias.fieldName" keys, so a column used by several checks is selected once.
            // Example: two checks on the same FieldA "Amount" at alias t2 share one col0.
            foreach (var check in checks)
            {
                // FieldA is selected for every check except measure checks without a FieldA (those use a fixed threshold).
                if (check.FieldBType != "measure" || !string.IsNullOrEmpty(check.FieldAName))
                {
                    var aliasKey = $"{aggAlias}.{check.FieldAName}";
                    if (!colAliases.ContainsKey(aliasKey))
                    {
                        var alias = $"col{colIndex++}";
                        colAliases[aliasKey] = alias;
                        // FieldA is resolved with the aggregate level's computed fields and
                        // aggAlias, so it is always read from the aggregate level's row.
                        var expr = ResolveFieldExpression(check.FieldAName, aggLevel.ComputedFields, aggAlias, Esc);
                        extraSelects.Add($"{expr} AS {Esc(alias)}");
                    }
                }

                // FieldB columns are keyed by the alias GetAliasForLevelExtended returns for the
                // FieldB level. The row loop rebuilds that same key to find the column again.
                if (check.FieldBType == "field" && !string.IsNullOrEmpty(check.FieldBName))
                {
                    var fieldAlias = GetAliasForLevelExtended(allLevels, levelIndex, check.FieldBLevelKey);
                    var fieldAliasKey = $"{fieldAlias}.{check.FieldBName}";
                    if (!colAliases.ContainsKey(fieldAliasKey))
                    {
                        var fieldAlias2 = $"col{colIndex++}";
                        colAliases[fieldAliasKey] = fieldAlias2;
                        var fieldBLevel = allLevels.FirstOrDefault(l => l.Level.LevelKey == check.FieldBLevelKey);
                        // An unknown FieldB level falls back to an empty computed-field list.
                        var expr = ResolveFieldExpression(check.FieldBName, fieldBLevel?.ComputedFields ?? new(), fieldAlias, Esc);
                        extraSelects.Add($"{expr} AS {Esc(fieldAlias2)}");
                    }
                }
            }

            // Report fields are selected only when their level is already part of the FROM chain.
            var reportLevelKeys = allLevels.Skip(levelIndex).Take(aggLevelIndex - levelIndex + 1).Select(l => l.Level.LevelKey).ToHashSet();
            for (int i = minLevelIndex; i < levelIndex; i++)
                reportLevelKeys.Add(allLevels[i].Level.LevelKey);

            foreach (var rf in reportFields)
            {
                // A report field on any other level gets no column. The row loop then skips it,
                // because its slot key is missing from colAliases.
                if (!reportLevelKeys.Contains(rf.LevelKey)) continue;

                var rfAlias = GetAliasForLevelExtended(allLevels, levelIndex, rf.LevelKey);
                // Report-field slots use an "rf:" prefix, which keeps them apart from check
                // columns even when both name the same field.
                var rfSlotKey = $"rf:{rf.LevelKey}:{rf.FieldName}";
                if (!colAliases.ContainsKey(rfSlotKey))
                {
                    var alias = $"col{colIndex++}";
                    colAliases[rfSlotKey] = alias;
                    var rfLevel = allLevels.FirstOrDefault(l => l.Level.LevelKey == rf.LevelKey);
                    var expr = ResolveFieldExpression(rf.FieldName, rfLevel?.ComputedFields ?? new(), rfAlias, Esc);
                    extraSelects.Add($"{expr} AS {Esc(alias)}");
                }
            }

            // Per-tile state, all keyed by tile primary key: the alert and OK tile sets, alerting
            // row groups, FieldA values deferred by CheckKey, aggregate results, and per-row
            // results (by tile, then row key). It also holds tile-level results and the report and
            // key values captured for each row key.
            var alertTiles = new HashSet<string>();
            var okTiles = new HashSet<string>();
            var alertGroupsByTile = new Dictionary<string, List<(List<AnalysisCheckResult> CheckResults, Dictionary<string, string> ReportFieldValues, string KeyFieldValue, string KeyFieldDisplayValue)>>();
            var fieldAValuesByTile = new Dictionary<string, Dictionary<int, object?>>();
            var aggregateResultsByTile = new Dictionary<string, List<AnalysisCheckResult>>();
            var perRowResultsByKey = new Dictionary<string, Dictionary<string, List<AnalysisCheckResult>>>();
            var tileLevelResults = new Dictionary<string, List<AnalysisCheckResult>>();
            var groupInfoByTile = new Dictionary<string, Dictionary<string, (Dictionary<string, string> ReportFieldValues, string KeyFieldValue, string KeyFieldDisplayValue)>>();

            // Appends rather than replaces, so the main query and the later measure phase can add
            // results to the same tile and row key. A row then alerts on their combination.
            void AddPerRowResults(string tileKey, string rowKey, List<AnalysisCheckResult> rowResults)
            {
                if (!perRowResultsByKey.TryGetValue(tileKey, out var byRow))
                {
                    byRow = new Dictionary<string, List<AnalysisCheckResult>>();
                    perRowResultsByKey[tileKey] = byRow;
                }

                if (!byRow.TryGetValue(rowKey, out var list))
                {
                    list = new List<AnalysisCheckResult>();
                    byRow[rowKey] = list;
                }

                list.AddRange(rowResults);
            }

            try
            {
                // Tile keys are sent in chunks of 2000. Each chunk gets its own command and
                // parameters p0 to p1999, and rows from all chunks collect in the shared maps.
                foreach (var chunk in ChunkList(rowPks, 2000))
                {
                    var paramNames = chunk.Select((_, i) => paramPrefix + "p" + i).ToList();
                    var inList = string.Join(", ", paramNames);

                    using var cmd = dc.Conn.CreateCommand();
                    // AppendParentFkSql receives the command being built, and the text it returns
                    // is appended after the IN list to narrow the rows by the parent conditions.
                    var parentFkSql = AppendParentFkSql(cmd, paramPrefix, Esc, t0, parentFkConditions, levelIndex == aggLevelIndex);
                    // Example shape: SELECT t0.pk, t2.title AS aggTitle, t2.fk AS aggFk, t2.pk AS
                    // aggRowPk, ... AS col0 FROM ... WHERE t0.pk IN (p0, p1) followed by the
                    // parent conditions.
                    cmd.CommandText = $"SELECT {string.Join(", ", extraSelects)} {fromSql} WHERE {t0}.{Esc(pkField)} IN ({inList}){parentFkSql}";
                    for (int i = 0; i < chunk.Count; i++)
                        AddParam(cmd, paramNames[i], chunk[i]);

                    using var reader = await cmd.ExecuteReaderAsync();
                    while (await reader.ReadAsync())
                    {
                        // Rows are matched back to tiles by the string form of the primary key. A
                        // row whose key string is not in result is skipped.
                        var pk = reader[pkField]?.ToString() ?? "";
                        if (!result.ContainsKey(pk)) continue;

                        // Report field map for this row.
                        var reportFieldMap = new Dictionary<string, string>();
                        foreach (var rf in reportFields)
                        {
                            var key = $"rf:{rf.LevelKey}:{rf.FieldName}";
                            if (!colAliases.TryGetValue(key, out var alias)) continue;

                            var ordinal = reader.GetOrdinal(alias);
                            // Null report values are shown as "—".
                            var displayValue = reader.IsDBNull(ordinal) ? "—" : reader.GetValue(ordinal)?.ToString() ?? "—";
                            var levelDisplayName = allLevels.FirstOrDefault(l => l.Level.LevelKey == rf.LevelKey)?.Level.DisplayName;
                            // Fields from levels other than the aggregate's are labelled with
                            // their level's display name, e.g. "(Order) Status", so equal field
                            // names from different levels stay distinct.
                            var fieldMapKey = rf.LevelKey != aggLevel.Level.LevelKey && !string.IsNullOrEmpty(levelDisplayName)
                                ? $"({levelDisplayName}) {rf.DisplayName}"
                                : rf.DisplayName;
                            reportFieldMap[fieldMapKey] = displayValue;
                        }

                        var pkResults = new List<AnalysisCheckResult>();
                        var pkFieldAValues = new Dictionary<int, object?>();
                        // Field, fixed and today checks are evaluated right here on each joined
                        // row. Aggregate and measure checks only record FieldA for later.
                        foreach (var check in checks)
                        {
                            var aliasKey = $"{aggAlias}.{check.FieldAName}";
                            // Checks with no FieldA column, namely measure checks that use a fixed
                            // threshold, are skipped here.
                            if (!colAliases.TryGetValue(aliasKey, out var alias)) continue;

                            var fieldAValue = reader.IsDBNull(reader.GetOrdinal(alias)) ? (object?)null : reader.GetValue(reader.GetOrdinal(alias));

                            // These checks add nothing to pkResults; their FieldA waits in
                            // pkFieldAValues under the CheckKey.
                            if (check.FieldBType is "aggregate" or "measure")
                            {
                                // Evaluated later against the aggregate/measure queries.
                                pkFieldAValues[check.CheckKey] = fieldAValue;
                                continue;
                            }

                            bool triggered;
                            if (check.FieldBType == "today")
                            {
                                // FieldB is passed as null for today checks. The result row below
                                // records DateTime.Today as the FieldB value.
                                triggered = EvaluateCondition(fieldAValue, null, check.AlertCondition);
                            }
                            else if (check.FieldBType == "fixed")
                            {
                                // FixedValue is passed as the raw configured string.
                                triggered = EvaluateCondition(fieldAValue, check.FixedValue, check.AlertCondition);
                            }
                            else
                            {
                                // Any other type is treated as a field check. If its FieldB column
                                // was never selected, for example because FieldBName was empty,
                                // the check is skipped for this row and leaves no result.
                                var fieldBAlias = GetAliasForLevelExtended(allLevels, levelIndex, check.FieldBLevelKey);
                                var fieldBKey = $"{fieldBAlias}.{check.FieldBName}";
                                if (!colAliases.TryGetValue(fieldBKey, out var alias2)) continue;
                                var fieldBValue = reader.IsDBNull(reader.GetOrdinal(alias2)) ? (object?)null : reader.GetValue(reader.GetOrdinal(alias2));
                                triggered = EvaluateCondition(fieldAValue, fieldBValue, check.AlertCondition);
                            }

                            // FieldB labels are "Today", the fixed value text, or the field's
                            // display name from checkFieldDisplayNames, falling back to
                            // FieldBName.
                            var fieldBDisplayName = check.FieldBType switch
                            {
                                "today" => "Today",
                                "fixed" => check.FixedValue ?? string.Empty,
                                _ => checkFieldDisplayNames.TryGetValue($"{check.FieldBLevelKey}:{check.FieldBName}", out var fBDisplayName) ? fBDisplayName : check.FieldBName
                            };

                            // The FieldB value stored for display is read from the reader again,
                            // giving null when the column is missing or the cell is null.
                            object? fieldBValueForRow;
                            switch (check.FieldBType)
                            {
                                case "today":
                                    fieldBValueForRow = DateTime.Today;
                                    break;
                                case "fixed":
                                    fieldBValueForRow = check.FixedValue;
                                    break;
                                default:
                                    var fieldBAliasForRow = $"{GetAliasForLevelExtended(allLevels, levelIndex, check.FieldBLevelKey)}.{check.FieldBName}";
                                    fieldBValueForRow = colAliases.TryGetValue(fieldBAliasForRow, out var aliasForRow) && !reader.IsDBNull(reader.GetOrdinal(aliasForRow)) ? reader.GetValue(reader.GetOrdinal(aliasForRow)) : null;
                                    break;
                            }

                            // FieldBIsLiteral marks fixed-value comparisons, where the stored
                            // FieldBValue is the configured text rather than a database value.
                            pkResults.Add(new AnalysisCheckResult
                            {
                                FieldADisplayName = checkFieldDisplayNames.TryGetValue($"{check.FieldALevelKey}:{check.FieldAName}", out var fieldADisplayName) ? fieldADisplayName : check.FieldAName,
                                FieldBDisplayName = fieldBDisplayName,
                                FieldAValue = fieldAValue,
                                FieldBValue = fieldBValueForRow,
                                Condition = check.AlertCondition,
                                Triggered = triggered,
                                FieldBIsLiteral = check.FieldBType == "fixed",
                            });
                        }

                        // The map is stored per tile key, so when several joined rows share a tile
                        // the last row read replaces earlier ones. The aggregate path below the
                        // tile level later writes summed values into the same map.
                        if (pkFieldAValues.Count > 0)
                        {
                            fieldAValuesByTile[pk] = pkFieldAValues;
                        }

                        if (pkResults.Count > 0)
                        {
                            // Group by the aggregate level's own row when it lies below the tile's level.
                            var rowKey = pk;
                            // Example: a tile with key 7 joined to aggregate rows 41 and 42 gives
                            // row keys "41" and "42". A null aggregate row key, as from an
                            // unmatched LEFT JOIN, falls back to the tile key "7".
                            if (emitAggRowPk)
                            {
                                var rowPkOrdinal = reader.GetOrdinal(aggRowPkAlias);
                                if (!reader.IsDBNull(rowPkOrdinal))
                                    rowKey = reader.GetValue(rowPkOrdinal)?.ToString() ?? pk;
                            }

                            var keyFieldValue = string.Empty;
                            var keyFieldDisplayValue = string.Empty;
                            // The key display value prefers the aggregate row's title and falls
                            // back to its FK value. Both stay empty when hasAggJoin is false.
                            if (hasAggJoin)
                            {
                                var fkOrdinal = reader.GetOrdinal(aggFkAlias);
                                if (!reader.IsDBNull(fkOrdinal))
                                    keyFieldValue = reader.GetValue(fkOrdinal)?.ToString() ?? "";

                                if (!string.IsNullOrEmpty(aggTitleField))
                                {
                                    var titleOrdinal = reader.GetOrdinal(aggTitleAlias);
                                    var title = reader.IsDBNull(titleOrdinal) ? "" : reader.GetValue(titleOrdinal)?.ToString() ?? "";
                                    keyFieldDisplayValue = !string.IsNullOrEmpty(title) ? title : keyFieldValue;
                                }
                                else
                                {
                                    keyFieldDisplayValue = keyFieldValue;
                                }
                            }

                            // Row info is stored after the results for the same key. A later row
                            // with the same row key replaces the stored report and key values.
                            AddPerRowResults(pk, rowKey, pkResults);
                            if (!groupInfoByTile.TryGetValue(pk, out var groupInfo))
                            {
                                groupInfo = new Dictionary<string, (Dictionary<string, string> ReportFieldValues, string KeyFieldValue, string KeyFieldDisplayValue)>();
                                groupInfoByTile[pk] = groupInfo;
                            }
                            groupInfo[rowKey] = (reportFieldMap, keyFieldValue, keyFieldDisplayValue);
                        }
                    }
                }

                // Aggregate checks: compare FieldA (optionally scaled by ThresholdPercent) against a template aggregate.
                var aggregateChecks = checks.Where(c => c.FieldBType == "aggregate" && c.AggregateConfigKey.HasValue).ToList();
                // aggValues maps (AggregateKey, tile key) to the aggregate value; a missing entry
                // is read as 0 during evaluation.
                if (aggregateChecks.Any())
                {
                    var aggValues = new Dictionary<(int AggregateKey, string PkValue), decimal>();

                    // Secondary connection, so these queries never overlap a reader on the main connection.
                    var aggConnection = await OpenSecondaryConnectionAsync(dc);
                    // The wrapper reuses the main connection's escaping, parameter prefix,
                    // connection string and provider type, and await using disposes it when this
                    // block ends.
                    await using var aggDc = new DataConnection(aggConnection, dc.Esc, dc.ParamPrefix, dc.ConnectionString, dc.ProviderType);

                    // Checks whose source level or aggregate definition cannot be found are
                    // skipped without a log entry and produce no result.
                    foreach (var check in aggregateChecks)
                    {
                        if (!check.AggregateConfigKey.HasValue) continue;
                        if (!check.AggregateSourceLevelKey.HasValue) continue;

                        var sourceIndex = allLevels.FindIndex(l => l.Level.LevelKey == check.AggregateSourceLevelKey.Value);
                        if (sourceIndex < 0) continue;

                        var sourceLevel = allLevels[sourceIndex];
                        var aggregate = sourceLevel.Aggregates.FirstOrDefault(a => a.AggregateKey == check.AggregateConfigKey.Value);
                        if (aggregate is null) continue;

                        var joinSql = new StringBuilder();
                        var joinOk = true;

                        if (levelIndex == aggLevelIndex)
                        {
                            // Aggregate level is the tile level: aggregate the source rows per tile directly.
                            joinSql.AppendLine($"FROM {Esc(aggLevel.Level.SchemaName)}.{Esc(aggLevel.Level.TableName)} t0");
                            // Inner-joins from the aggregate level down to the source level; a
                            // child without relationships marks the path broken and the check is
                            // dropped. Example: aggLevelIndex 2 and sourceIndex 4 join t1 and t2,
                            // and the source alias is t2.
                            for (int i = aggLevelIndex + 1; i <= sourceIndex; i++)
                            {
                                var child = allLevels[i];
                                if (child.Relationships.Count == 0)
                                {
                                    joinOk = false;
                                    break;
                                }

                                var parentAlias = $"t{i - aggLevelIndex - 1}";
                                var childAlias = $"t{i - aggLevelIndex}";
                                var condition = string.Join(" AND ", child.Relationships.Select(r =>
                                    $"{childAlias}.{Esc(r.ChildFieldExpression)} = {parentAlias}.{Esc(r.ParentFieldExpression)}"));
                                // INNER JOIN means a tile with no source rows returns no row, and
                                // its aggregate value is later taken as 0.
                                joinSql.AppendLine($"INNER JOIN {Esc(child.Level.SchemaName)}.{Esc(child.Level.TableName)} {childAlias} ON {condition}");
                            }

                            if (!joinOk) continue;

                            var sourceAlias = $"t{sourceIndex - aggLevelIndex}";
                            var aggExpr = ResolveFieldExpression(aggregate.FieldName, sourceLevel.ComputedFields, sourceAlias, Esc);

                            foreach (var chunk in ChunkList(rowPks, 2000))
                            {
                                var paramNames = chunk.Select((_, i) => paramPrefix + "p" + i).ToList();
                                var inList = string.Join(", ", paramNames);
                                // Grouped by the aggregate level's primary key, which here is also
                                // the tile key, giving one aggregate value per tile.
                                var sql = $"""
                                    SELECT t0.{Esc(aggLevel.PrimaryKeyField!)},
                                           {BuildAggExpression(aggregate.AggregationType, aggExpr, aggDc.ProviderType)} AS AggValue
                                    {joinSql}
                                    WHERE t0.{Esc(aggLevel.PrimaryKeyField!)} IN ({inList})
                                    GROUP BY t0.{Esc(aggLevel.PrimaryKeyField!)}
                                    """;

                                try
                                {
                                    using var cmd = aggDc.Conn.CreateCommand();
                                    cmd.CommandText = sql;
                                    for (int i = 0; i < chunk.Count; i++)
                                        AddParam(cmd, paramNames[i], chunk[i]);

                                    using var reader = await cmd.ExecuteReaderAsync();
                                    while (await reader.ReadAsync())
                                    {
                                        var rowPk = reader[aggLevel.PrimaryKeyField!]?.ToString() ?? "";
                                        // A null aggregate, e.g. a SUM over only null values, is
                                        // stored as 0.
                                        var aggValue = reader.IsDBNull(reader.GetOrdinal("AggValue")) ? 0m : reader.GetDecimal(reader.GetOrdinal("AggValue"));
                                        aggValues[(check.AggregateConfigKey.Value, rowPk)] = aggValue;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    _logger.LogError(ex, "ComputeAnalysisCheckDotsAsync aggregate query failed for level {LevelKey} check {CheckKey} (aggregate config {AggregateConfigKey})",
                                        aggLevel.Level.LevelKey, check.CheckKey, check.AggregateConfigKey);
                                    // Rethrowing ends the whole computation. The outer handler
                                    // logs it again, and no tile gets dots, since dots are written
                                    // only in the final loops.
                                    throw;
                                }
                            }
                        }
                        else
                        {
                            // Aggregate level lies below the tile level: compute FieldA and the aggregate per aggregate-level
                            // row first, then sum those per-row values up to each tile.
                            var sourceJoinSql = new StringBuilder();
                            var sourceJoinOk = true;
                            // The inner path uses sa aliases so it does not collide with the t
                            // aliases of the outer tile join it is nested in. Example:
                            // aggLevelIndex 2 and sourceIndex 3 give sa0 and sa1, with sa1 as the
                            // source alias.
                            sourceJoinSql.AppendLine($"FROM {Esc(aggLevel.Level.SchemaName)}.{Esc(aggLevel.Level.TableName)} sa0");
                            for (int i = aggLevelIndex + 1; i <= sourceIndex; i++)
                            {
                                var child = allLevels[i];
                                if (child.Relationships.Count == 0)
                                {
                                    sourceJoinOk = false;
                                    break;
                                }

                                var parentAlias = $"sa{i - aggLevelIndex - 1}";
                                var childAlias = $"sa{i - aggLevelIndex}";
                                var condition = string.Join(" AND ", child.Relationships.Select(r =>
                                    $"{childAlias}.{Esc(r.ChildFieldExpression)} = {parentAlias}.{Esc(r.ParentFieldExpression)}"));
                                sourceJoinSql.AppendLine($"INNER JOIN {Esc(child.Level.SchemaName)}.{Esc(child.Level.TableName)} {childAlias} ON {condition}");
                            }

                            // A broken source path skips the check silently, as a broken tile path
                            // does below.
                            if (!sourceJoinOk) continue;

                            var sourceAlias = $"sa{sourceIndex - aggLevelIndex}";

                            var tileJoinSql = new StringBuilder();
                            var tileJoinOk = true;
                            // The outer path inner-joins from the tile table down to the aggregate
                            // level, so its aggregate rows can be matched against the subquery.
                            tileJoinSql.AppendLine($"FROM {Esc(currentLevel.Level.SchemaName)}.{Esc(currentLevel.Level.TableName)} t0");
                            for (int i = levelIndex + 1; i <= aggLevelIndex; i++)
                            {
                                var child = allLevels[i];
                                if (child.Relationships.Count == 0)
                                {
                                    tileJoinOk = false;
                                    break;
                                }

                                var parentAlias = $"t{i - levelIndex - 1}";
                                var childAlias = $"t{i - levelIndex}";
                                var condition = string.Join(" AND ", child.Relationships.Select(r =>
                                    $"{childAlias}.{Esc(r.ChildFieldExpression)} = {parentAlias}.{Esc(r.ParentFieldExpression)}"));
                                tileJoinSql.AppendLine($"INNER JOIN {Esc(child.Level.SchemaName)}.{Esc(child.Level.TableName)} {childAlias} ON {condition}");
                            }

                            if (!tileJoinOk) continue;

                            var aggLevelAlias = $"t{aggLevelIndex - levelIndex}";
                            var fieldAExpr = ResolveFieldExpression(check.FieldAName, aggLevel.ComputedFields, "sa0", Esc);
                            var aggExpr = ResolveFieldExpression(aggregate.FieldName, sourceLevel.ComputedFields, sourceAlias, Esc);

                            tileJoinSql.AppendLine("INNER JOIN (");
                            tileJoinSql.AppendLine($"    SELECT sa0.{Esc(aggLevel.PrimaryKeyField!)},");
                            // MAX collapses the FieldA value, which repeats once per joined source
                            // row, back to one value per aggregate row. The value is cast to a
                            // decimal type for the outer SUM.
                            tileJoinSql.AppendLine($"           MAX(CAST({fieldAExpr} AS {DecimalCastType(aggDc.ProviderType)})) AS FieldAPerRow,");
                            tileJoinSql.AppendLine($"           {BuildAggExpression(aggregate.AggregationType, aggExpr, aggDc.ProviderType)} AS AggPerRow");
                            tileJoinSql.AppendLine($"    {sourceJoinSql}");
                            tileJoinSql.AppendLine($"    GROUP BY sa0.{Esc(aggLevel.PrimaryKeyField!)}");
                            // The subquery is joined on the aggregate level's primary key, so each
                            // aggregate row under a tile contributes its one FieldA and one
                            // aggregate value.
                            tileJoinSql.AppendLine($") sub ON sub.{Esc(aggLevel.PrimaryKeyField!)} = {aggLevelAlias}.{Esc(aggLevel.PrimaryKeyField!)}");

                            foreach (var chunk in ChunkList(rowPks, 2000))
                            {
                                var paramNames = chunk.Select((_, i) => paramPrefix + "p" + i).ToList();
                                var inList = string.Join(", ", paramNames);
                                // Example: a tile whose aggregate rows have FieldA 10 and 20 and
                                // aggregates 5 and 7 yields FieldAValue 30 and AggValue 12.
                                var sql = $"""
                                    SELECT t0.{Esc(pkField)},
                                           SUM(sub.FieldAPerRow) AS FieldAValue,
                                           SUM(sub.AggPerRow) AS AggValue
                                    {tileJoinSql}
                                    WHERE t0.{Esc(pkField)} IN ({inList})
                                    GROUP BY t0.{Esc(pkField)}
                                    """;

                                try
                                {
                                    using var cmd = aggDc.Conn.CreateCommand();
                                    cmd.CommandText = sql;
                                    for (int i = 0; i < chunk.Count; i++)
                                        AddParam(cmd, paramNames[i], chunk[i]);

                                    using var reader = await cmd.ExecuteReaderAsync();
                                    while (await reader.ReadAsync())
                                    {
                                        var tilePk = reader[pkField]?.ToString() ?? "";
                                        var aggValue = reader.IsDBNull(reader.GetOrdinal("AggValue")) ? 0m : reader.GetDecimal(reader.GetOrdinal("AggValue"));
                                        // Null FieldA sums become 0 here. The equal-level path
                                        // instead keeps a null FieldA as null.
                                        var fieldAValue = reader.IsDBNull(reader.GetOrdinal("FieldAValue")) ? 0m : reader.GetDecimal(reader.GetOrdinal("FieldAValue"));
                                        if (!fieldAValuesByTile.ContainsKey(tilePk))
                                            fieldAValuesByTile[tilePk] = new Dictionary<int, object?>();
                                        // This write replaces the raw FieldA captured by the main
                                        // query with the summed decimal.
                                        fieldAValuesByTile[tilePk][check.CheckKey] = fieldAValue;
                                        aggValues[(check.AggregateConfigKey.Value, tilePk)] = aggValue;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    _logger.LogError(ex, "ComputeAnalysisCheckDotsAsync aggregate query failed for level {LevelKey} check {CheckKey} (aggregate config {AggregateConfigKey})",
                                        aggLevel.Level.LevelKey, check.CheckKey, check.AggregateConfigKey);
                                    throw;
                                }
                            }
                        }
                    }

                    // Builds one result per aggregate check for each tile. A tile with no stored
                    // FieldA for a check gets no result for that check.
                    foreach (var tileKey in tileKeys)
                    {
                        if (!result.ContainsKey(tileKey)) continue;

                        var tileFieldAValues = fieldAValuesByTile.TryGetValue(tileKey, out var storedFieldAValues) ? storedFieldAValues : new Dictionary<int, object?>();
                        var tileResults = new List<AnalysisCheckResult>();
                        foreach (var check in aggregateChecks)
                        {
                            if (!check.AggregateConfigKey.HasValue || !tileFieldAValues.TryGetValue(check.CheckKey, out var rawFieldA)) continue;

                            var aggValue = aggValues.TryGetValue((check.AggregateConfigKey.Value, tileKey), out var storedAggValue) ? storedAggValue : 0m;
                            // Example: ThresholdPercent 80 gives factor 0.8, so FieldA 250 is
                            // compared as 200 against the aggregate. Without a percentage the
                            // factor is 1.
                            var factor = check.ThresholdPercent.HasValue ? check.ThresholdPercent.Value / 100m : 1m;
                            // FieldA is parsed from its string form. Null or unparsable text gives
                            // null, which is still passed to EvaluateCondition.
                            decimal? fieldA = rawFieldA != null && decimal.TryParse(rawFieldA.ToString(), out var parsedFieldA) ? parsedFieldA : null;
                            decimal? scaledFieldA = fieldA.HasValue ? fieldA.Value * factor : null;
                            var triggered = EvaluateCondition(scaledFieldA, aggValue, check.AlertCondition);

                            var sourceLevel = allLevels.FirstOrDefault(l => l.Level.LevelKey == check.AggregateSourceLevelKey);
                            var aggregate = sourceLevel?.Aggregates.FirstOrDefault(a => a.AggregateKey == check.AggregateConfigKey.Value);

                            var fieldAName = checkFieldDisplayNames.TryGetValue($"{check.FieldALevelKey}:{check.FieldAName}", out var fieldADisplayName) ? fieldADisplayName : check.FieldAName;
                            // Format "0.#" shows at most one decimal: 80 prints "80% of Amount"
                            // and 12.5 prints "12.5% of Amount".
                            var fieldADisplay = check.ThresholdPercent.HasValue
                                ? $"{check.ThresholdPercent.Value:0.#}% of {fieldAName}"
                                : fieldAName;

                            tileResults.Add(new AnalysisCheckResult
                            {
                                FieldADisplayName = fieldADisplay,
                                FieldBDisplayName = aggregate?.DisplayName ?? "Aggregate",
                                FieldAValue = scaledFieldA,
                                FieldBValue = aggValue,
                                Condition = check.AlertCondition,
                                Triggered = triggered,
                            });
                        }

                        // Aggregate results go into tileLevelResults, which the final pass adds to
                        // every row of the tile. They also go into aggregateResultsByTile for the
                        // alert detail.
                        if (tileResults.Count > 0)
                        {
                            if (!tileLevelResults.ContainsKey(tileKey))
                                tileLevelResults[tileKey] = new List<AnalysisCheckResult>();
                            tileLevelResults[tileKey].AddRange(tileResults);
                            if (!aggregateResultsByTile.ContainsKey(tileKey))
                                aggregateResultsByTile[tileKey] = tileResults;
                        }
                    }
                }

                // Measure checks: compare FieldA (or a fixed threshold) against a template measure.
                var measureChecks = checks.Where(c => c.FieldBType == "measure" && c.MeasureKey.HasValue).ToList();
                if (measureChecks.Any())
                {
                    // measureValues serves the equal-level case and is keyed like aggValues.
                    // measureRowsByCheck serves the below case and keeps, per CheckKey and tile,
                    // one entry per aggregate-level row.
                    var measureValues = new Dictionary<(int MeasureKey, string PkValue), decimal>();
                    var measureRowsByCheck = new Dictionary<int, Dictionary<string, List<(decimal? FieldAValue, decimal MeasureValue, string AggFkValue, string AggDisplayValue, string AggRowPk)>>>();

                    var measureConnection = await OpenSecondaryConnectionAsync(dc);
                    await using var measureDc = new DataConnection(measureConnection, dc.Esc, dc.ParamPrefix, dc.ConnectionString, dc.ProviderType);

                    // Each template measure is fetched once per key, even when several checks
                    // share it. A null entry marks a measure that was not found.
                    var measuresByKey = new Dictionary<int, ConfigTemplateMeasure?>();
                    foreach (var check in measureChecks)
                    {
                        if (!check.MeasureKey.HasValue) continue;
                        if (measuresByKey.ContainsKey(check.MeasureKey.Value)) continue;
                        measuresByKey[check.MeasureKey.Value] = await _configService.GetTemplateMeasureAsync(check.MeasureKey.Value);
                    }

                    foreach (var check in measureChecks)
                    {
                        if (!check.MeasureKey.HasValue) continue;

                        var templateMeasure = measuresByKey.GetValueOrDefault(check.MeasureKey.Value);
                        if (templateMeasure is null) continue;

                        var sourceIndex = allLevels.FindIndex(l => l.Level.LevelKey == templateMeasure.SourceLevelKey);
                        // Unlike the aggregate path, skipped measure checks are logged.
                        if (sourceIndex < 0)
                        {
                            _logger.LogWarning("Measure check {CheckKey} skipped: source level {SourceLevelKey} not found in template for measure {MeasureKey}",
                                check.CheckKey, templateMeasure.SourceLevelKey, check.MeasureKey);
                            continue;
                        }

                        if (levelIndex == aggLevelIndex)
                        {
                            var joinSql = new StringBuilder();
                            var joinOk = true;
                            // Same join shape as the equal-level aggregate query: t0 is the
                            // aggregate table, which is also the tile table, joined down to the
                            // source level.
                            joinSql.AppendLine($"FROM {Esc(aggLevel.Level.SchemaName)}.{Esc(aggLevel.Level.TableName)} t0");
                            for (int i = aggLevelIndex + 1; i <= sourceIndex; i++)
                            {
                                var child = allLevels[i];
                                if (child.Relationships.Count == 0)
                                {
                                    joinOk = false;
                                    break;
                                }

                                var parentAlias = $"t{i - aggLevelIndex - 1}";
                                var childAlias = $"t{i - aggLevelIndex}";
                                var condition = string.Join(" AND ", child.Relationships.Select(r =>
                                    $"{childAlias}.{Esc(r.ChildFieldExpression)} = {parentAlias}.{Esc(r.ParentFieldExpression)}"));
                                joinSql.AppendLine($"INNER JOIN {Esc(child.Level.SchemaName)}.{Esc(child.Level.TableName)} {childAlias} ON {condition}");
                            }

                            if (!joinOk)
                            {
                                _logger.LogWarning("Measure check {CheckKey} skipped: broken join path from level {LevelKey} to source level {SourceLevelKey} for measure {MeasureKey}",
                                    check.CheckKey, aggLevel.Level.LevelKey, templateMeasure.SourceLevelKey, check.MeasureKey);
                                continue;
                            }

                            var sourceAlias = $"t{sourceIndex - aggLevelIndex}";
                            // The measure's field is resolved against the source level's computed
                            // fields at the source alias.
                            var measureExpr = ResolveFieldExpression(templateMeasure.FieldName, allLevels[sourceIndex].ComputedFields, sourceAlias, Esc);

                            foreach (var chunk in ChunkList(rowPks, 2000))
                            {
                                var paramNames = chunk.Select((_, i) => paramPrefix + "p" + i).ToList();
                                var inList = string.Join(", ", paramNames);
                                var sql = $"""
                                    SELECT t0.{Esc(aggLevel.PrimaryKeyField!)},
                                           {BuildAggExpression(templateMeasure.AggregationType, measureExpr, measureDc.ProviderType)} AS MeasureValue
                                    {joinSql}
                                    WHERE t0.{Esc(aggLevel.PrimaryKeyField!)} IN ({inList})
                                    GROUP BY t0.{Esc(aggLevel.PrimaryKeyField!)}
                                    """;

                                try
                                {
                                    using var cmd = measureDc.Conn.CreateCommand();
                                    cmd.CommandText = sql;
                                    for (int i = 0; i < chunk.Count; i++)
                                        AddParam(cmd, paramNames[i], chunk[i]);

                                    using var reader = await cmd.ExecuteReaderAsync();
                                    while (await reader.ReadAsync())
                                    {
                                        var rowPk = reader[aggLevel.PrimaryKeyField!]?.ToString() ?? "";
                                        // A null measure is stored as 0, and a tile with no row
                                        // gets no entry and is read as 0 later.
                                        var measureValue = reader.IsDBNull(reader.GetOrdinal("MeasureValue")) ? 0m : reader.GetDecimal(reader.GetOrdinal("MeasureValue"));
                                        measureValues[(check.MeasureKey.Value, rowPk)] = measureValue;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    _logger.LogError(ex, "ComputeAnalysisCheckDotsAsync measure query failed for level {LevelKey} check {CheckKey} (measure {MeasureKey})",
                                        aggLevel.Level.LevelKey, check.CheckKey, check.MeasureKey);
                                    throw;
                                }
                            }
                        }
                        else
                        {
                            // Aggregate level lies below the tile level: one result row per (tile, aggregate-level row).
                            var tileJoinSql = new StringBuilder();
                            var tileJoinOk = true;
                            tileJoinSql.AppendLine($"FROM {Esc(currentLevel.Level.SchemaName)}.{Esc(currentLevel.Level.TableName)} t0");
                            // Joins from the tile down to the measure's source level in one chain,
                            // passing through the aggregate level, so the query can group per
                            // aggregate row.
                            for (int i = levelIndex + 1; i <= sourceIndex; i++)
                            {
                                var child = allLevels[i];
                                if (child.Relationships.Count == 0)
                                {
                                    tileJoinOk = false;
                                    break;
                                }

                                var parentAlias = $"t{i - levelIndex - 1}";
                                var childAlias = $"t{i - levelIndex}";
                                var condition = string.Join(" AND ", child.Relationships.Select(r =>
                                    $"{childAlias}.{Esc(r.ChildFieldExpression)} = {parentAlias}.{Esc(r.ParentFieldExpression)}"));
                                tileJoinSql.AppendLine($"INNER JOIN {Esc(child.Level.SchemaName)}.{Esc(child.Level.TableName)} {childAlias} ON {condition}");
                            }

                            if (!tileJoinOk)
                            {
                                _logger.LogWarning("Measure check {CheckKey} skipped: broken join chain from current level {CurrentLevelKey} to source level {SourceLevelKey} for measure {MeasureKey}",
                                    check.CheckKey, currentLevel.Level.LevelKey, templateMeasure.SourceLevelKey, check.MeasureKey);
                                continue;
                            }

                            // Example: levelIndex 1, aggLevelIndex 2 and sourceIndex 3 give the
                            // aggregate alias t1 and the source alias t2.
                            var aggLevelAlias = $"t{aggLevelIndex - levelIndex}";
                            var sourceAlias = $"t{sourceIndex - levelIndex}";
                            if (!measureRowsByCheck.ContainsKey(check.CheckKey))
                                measureRowsByCheck[check.CheckKey] = new Dictionary<string, List<(decimal? FieldAValue, decimal MeasureValue, string AggFkValue, string AggDisplayValue, string AggRowPk)>>();
                            var rowsByTile = measureRowsByCheck[check.CheckKey];

                            foreach (var chunk in ChunkList(rowPks, 2000))
                            {
                                var paramNames = chunk.Select((_, i) => paramPrefix + "p" + i).ToList();
                                var inList = string.Join(", ", paramNames);
                                // Placeholder NULL columns keep the select list the same shape, so
                                // the reader always finds AggFkValue and AggTitleValue.
                                var aggFkSelect = !string.IsNullOrEmpty(aggChildFkExpr)
                                    ? $", MAX({aggLevelAlias}.{Esc(aggChildFkExpr)}) AS AggFkValue"
                                    : ", NULL AS AggFkValue";
                                var aggTitleSelect = !string.IsNullOrEmpty(aggTitleField)
                                    ? $", MAX({aggLevelAlias}.{Esc(aggTitleField)}) AS AggTitleValue"
                                    : ", NULL AS AggTitleValue";
                                // FieldA is constant within an aggregate row's group, so MAX just
                                // extracts it. Without a FieldA, a typed NULL keeps the column
                                // present.
                                var fieldASelect = !string.IsNullOrEmpty(check.FieldAName)
                                    ? $"MAX(CAST({ResolveFieldExpression(check.FieldAName, aggLevel.ComputedFields, aggLevelAlias, Esc)} AS {DecimalCastType(measureDc.ProviderType)})) AS FieldAValue,"
                                    : $"CAST(NULL AS {DecimalCastType(measureDc.ProviderType)}) AS FieldAValue,";
                                var measureExpr = ResolveFieldExpression(templateMeasure.FieldName, allLevels[sourceIndex].ComputedFields, sourceAlias, Esc);
                                // GROUP BY tile key and aggregate row key returns one row per
                                // aggregate row under each tile, with the measure aggregated over
                                // that row's source rows.
                                var sql = $"""
                                    SELECT t0.{Esc(pkField)} AS ParentKey,
                                           {fieldASelect}
                                           {BuildAggExpression(templateMeasure.AggregationType, measureExpr, measureDc.ProviderType)} AS MeasureValue
                                           {aggFkSelect}
                                           {aggTitleSelect}
                                           , {aggLevelAlias}.{Esc(aggLevel.PrimaryKeyField!)} AS AggRowPk
                                    {tileJoinSql}
                                    WHERE t0.{Esc(pkField)} IN ({inList})
                                    GROUP BY t0.{Esc(pkField)}, {aggLevelAlias}.{Esc(aggLevel.PrimaryKeyField!)}
                                    """;

                                try
                                {
                                    using var cmd = measureDc.Conn.CreateCommand();
                                    cmd.CommandText = sql;
                                    for (int i = 0; i < chunk.Count; i++)
                                        AddParam(cmd, paramNames[i], chunk[i]);

                                    using var reader = await cmd.ExecuteReaderAsync();
                                    while (await reader.ReadAsync())
                                    {
                                        var parentKey = reader["ParentKey"]?.ToString() ?? "";
                                        decimal? fieldAValue = !reader.IsDBNull(reader.GetOrdinal("FieldAValue"))
                                            ? reader.GetDecimal(reader.GetOrdinal("FieldAValue"))
                                            : null;
                                        var measureValue = reader.IsDBNull(reader.GetOrdinal("MeasureValue")) ? 0m : reader.GetDecimal(reader.GetOrdinal("MeasureValue"));
                                        // FK, title and aggregate row key are read as strings,
                                        // with empty text for nulls, and the display value prefers
                                        // the title.
                                        var aggFkValue = !reader.IsDBNull(reader.GetOrdinal("AggFkValue")) ? reader["AggFkValue"]?.ToString() ?? string.Empty : string.Empty;
                                        var aggTitleValue = !reader.IsDBNull(reader.GetOrdinal("AggTitleValue")) ? reader["AggTitleValue"]?.ToString() ?? string.Empty : string.Empty;
                                        var aggDisplayValue = !string.IsNullOrEmpty(aggTitleValue) ? aggTitleValue : aggFkValue;
                                        var aggRowPkValue = !reader.IsDBNull(reader.GetOrdinal("AggRowPk")) ? reader["AggRowPk"]?.ToString() ?? string.Empty : string.Empty;

                                        if (!rowsByTile.ContainsKey(parentKey))
                                            rowsByTile[parentKey] = new List<(decimal? FieldAValue, decimal MeasureValue, string AggFkValue, string AggDisplayValue, string AggRowPk)>();
                                        // Rows are appended under their tile across all chunks.
                                        rowsByTile[parentKey].Add((fieldAValue, measureValue, aggFkValue, aggDisplayValue, aggRowPkValue));
                                    }
                                }
                                catch (Exception ex)
                                {
                                    _logger.LogError(ex, "ComputeAnalysisCheckDotsAsync measure query (parent-level) failed for level {LevelKey} check {CheckKey} (measure {MeasureKey})",
                                        aggLevel.Level.LevelKey, check.CheckKey, check.MeasureKey);
                                    throw;
                                }
                            }
                        }
                    }

                    // Equal-level measure evaluation: FieldA comes from the main query's deferred
                    // values, or from the fixed threshold when the check has no FieldA.
                    if (levelIndex == aggLevelIndex)
                    {
                        foreach (var tileKey in tileKeys)
                        {
                            if (!result.ContainsKey(tileKey)) continue;

                            var tileFieldAValues = fieldAValuesByTile.TryGetValue(tileKey, out var storedFieldAValues) ? storedFieldAValues : new Dictionary<int, object?>();
                            var tileResults = new List<AnalysisCheckResult>();
                            foreach (var check in measureChecks)
                            {
                                if (!check.MeasureKey.HasValue) continue;

                                if (!tileFieldAValues.TryGetValue(check.CheckKey, out var rawFieldA))
                                {
                                    // Without a FieldA, the fixed value is the threshold.
                                    if (!string.IsNullOrEmpty(check.FieldAName) || string.IsNullOrEmpty(check.FixedValue)
                                        || !decimal.TryParse(check.FixedValue, NumberStyles.Any, CultureInfo.InvariantCulture, out var threshold))
                                        continue;
                                    // Example: FixedValue "1,000.5" parses with NumberStyles.Any
                                    // in the invariant culture to 1000.5, which then stands in for
                                    // FieldA. Checks that have a FieldA but no stored value, or
                                    // whose fixed value does not parse, are skipped.
                                    rawFieldA = threshold;
                                }

                                // A tile with no measure row, e.g. because the inner joins found
                                // no source rows, is compared against 0.
                                var measureValue = measureValues.TryGetValue((check.MeasureKey.Value, tileKey), out var storedMeasureValue) ? storedMeasureValue : 0m;
                                // The threshold decimal is turned into text and parsed back, the
                                // same route that database values take.
                                decimal? fieldA = rawFieldA != null && decimal.TryParse(rawFieldA.ToString(), out var parsedFieldA) ? parsedFieldA : null;
                                var triggered = EvaluateCondition(fieldA, measureValue, check.AlertCondition);
                                var measure = measuresByKey.GetValueOrDefault(check.MeasureKey.Value);
                                var fieldADisplay = string.IsNullOrEmpty(check.FieldAName)
                                    ? $"Threshold ({check.FixedValue ?? "0"})"
                                    : checkFieldDisplayNames.TryGetValue($"{check.FieldALevelKey}:{check.FieldAName}", out var fieldADisplayName) ? fieldADisplayName : check.FieldAName;

                                tileResults.Add(new AnalysisCheckResult
                                {
                                    FieldADisplayName = fieldADisplay,
                                    FieldBDisplayName = measure?.DisplayName ?? "Measure",
                                    FieldAValue = fieldA,
                                    FieldBValue = measureValue,
                                    Condition = check.AlertCondition,
                                    Triggered = triggered,
                                });
                            }

                            // These are stored as per-row results under the tile key itself. At
                            // this level that is also the row key the main query used, so they
                            // merge with the tile's field checks.
                            if (tileResults.Count > 0)
                                AddPerRowResults(tileKey, tileKey, tileResults);
                        }
                    }
                    else if (measureRowsByCheck.Count > 0)
                    {
                        foreach (var tileKey in tileKeys)
                        {
                            if (!result.ContainsKey(tileKey)) continue;

                            foreach (var check in measureChecks)
                            {
                                if (!check.MeasureKey.HasValue
                                    || !measureRowsByCheck.TryGetValue(check.CheckKey, out var rowsByTile)
                                    || !rowsByTile.TryGetValue(tileKey, out var rows)
                                    || rows.Count == 0)
                                    continue;

                                var measure = measuresByKey.GetValueOrDefault(check.MeasureKey.Value);
                                // Without a FieldA, each row is compared using the parsed fixed
                                // threshold.
                                var usesThreshold = string.IsNullOrEmpty(check.FieldAName);
                                decimal? threshold = usesThreshold && !string.IsNullOrEmpty(check.FixedValue)
                                    && decimal.TryParse(check.FixedValue, NumberStyles.Any, CultureInfo.InvariantCulture, out var parsedThreshold)
                                    ? parsedThreshold
                                    : null;
                                var fieldADisplay = usesThreshold
                                    ? $"Threshold ({check.FixedValue ?? "0"})"
                                    : checkFieldDisplayNames.TryGetValue($"{check.FieldALevelKey}:{check.FieldAName}", out var fieldADisplayName) ? fieldADisplayName : check.FieldAName;

                                foreach (var (rowFieldA, measureValue, aggFkValue, aggDisplayValue, aggRowPkValue) in rows)
                                {
                                    // A null row FieldA falls back to the threshold, which is
                                    // non-null only for checks without a FieldA.
                                    var effectiveFieldA = rowFieldA ?? threshold;
                                    var triggered = EvaluateCondition(effectiveFieldA, measureValue, check.AlertCondition);
                                    // The aggregate row's key matches the row key the main query
                                    // used, so measure results join the same row group. An empty
                                    // key falls back to the display value.
                                    var rowKey = !string.IsNullOrEmpty(aggRowPkValue) ? aggRowPkValue : aggDisplayValue;

                                    AddPerRowResults(tileKey, rowKey, new List<AnalysisCheckResult>
                                    {
                                        new AnalysisCheckResult
                                        {
                                            FieldADisplayName = fieldADisplay,
                                            FieldBDisplayName = measure?.DisplayName ?? "Measure",
                                            FieldAValue = effectiveFieldA,
                                            FieldBValue = measureValue,
                                            Condition = check.AlertCondition,
                                            Triggered = triggered,
                                        }
                                    });

                                    if (!groupInfoByTile.TryGetValue(tileKey, out var groupInfo))
                                    {
                                        groupInfo = new Dictionary<string, (Dictionary<string, string> ReportFieldValues, string KeyFieldValue, string KeyFieldDisplayValue)>();
                                        groupInfoByTile[tileKey] = groupInfo;
                                    }
                                    // Group info from the main query, which carries report field
                                    // values, is kept. Only unseen row keys get empty report
                                    // fields with the measure query's FK and display value.
                                    if (!groupInfo.ContainsKey(rowKey))
                                        groupInfo[rowKey] = (new Dictionary<string, string>(), aggFkValue, aggDisplayValue);
                                }
                            }
                        }
                    }
                }

                // Decide alert/OK per tile: every row's checks are combined with the tile-level aggregate results.
                foreach (var tileKey in perRowResultsByKey.Keys.Union(tileLevelResults.Keys))
                {
                    var rowResults = perRowResultsByKey.TryGetValue(tileKey, out var storedRowResults) ? storedRowResults : new Dictionary<string, List<AnalysisCheckResult>>();
                    var tileResults = tileLevelResults.TryGetValue(tileKey, out var storedTileResults) ? storedTileResults : new List<AnalysisCheckResult>();
                    var groupInfo = groupInfoByTile.TryGetValue(tileKey, out var storedGroupInfo) ? storedGroupInfo : new Dictionary<string, (Dictionary<string, string> ReportFieldValues, string KeyFieldValue, string KeyFieldDisplayValue)>();

                    var isAlert = false;
                    // With no per-row results, the tile alerts from its tile-level results alone.
                    if (rowResults.Count == 0)
                    {
                        if (tileResults.Count == 0) continue;
                        // AlertIfAnyFail picks Any over All. Example: results [true, false] alert
                        // under Any and stay OK under All.
                        isAlert = config.AlertIfAnyFail ? tileResults.Any(c => c.Triggered) : tileResults.All(c => c.Triggered);
                    }
                    else
                    {
                        foreach (var (rowKey, rowChecks) in rowResults)
                        {
                            // Each row is judged on its own results plus all tile-level results.
                            // Example under All: row [true] and tile [false] give [true, false],
                            // so the row does not alert; under Any it does.
                            var combined = tileResults.Count == 0 ? rowChecks : rowChecks.Concat(tileResults).ToList();
                            var rowAlert = config.AlertIfAnyFail ? combined.Any(c => c.Triggered) : combined.All(c => c.Triggered);
                            if (!rowAlert) continue;

                            // One alerting row is enough to make the tile alert. Every alerting
                            // row adds its own group, and non-alerting rows add none.
                            isAlert = true;
                            // A row key with no stored info gets empty report values and empty key
                            // values.
                            var (reportFieldValues, keyFieldValue, keyFieldDisplayValue) = groupInfo.TryGetValue(rowKey, out var info)
                                ? info
                                : (new Dictionary<string, string>(), string.Empty, string.Empty);

                            if (!alertGroupsByTile.ContainsKey(tileKey))
                                alertGroupsByTile[tileKey] = new List<(List<AnalysisCheckResult> CheckResults, Dictionary<string, string> ReportFieldValues, string KeyFieldValue, string KeyFieldDisplayValue)>();
                            // The group keeps only the row's own results; tile-level aggregate
                            // results are shown as a separate detail.
                            alertGroupsByTile[tileKey].Add((rowChecks, reportFieldValues, keyFieldValue, keyFieldDisplayValue));
                        }
                    }

                    if (isAlert)
                        alertTiles.Add(tileKey);
                    else
                        okTiles.Add(tileKey);
                }

                foreach (var tileKey in alertTiles)
                {
                    var tile = result[tileKey];
                    // With ShowAlertDot off, the tile stays classified as alerting but gets no
                    // details.
                    if (!config.ShowAlertDot) continue;

                    var alertColor = config.AlertColor ?? "#cc0000";
                    var details = new List<AlertDetail>();
                    var groups = alertGroupsByTile.TryGetValue(tileKey, out var storedGroups)
                        ? storedGroups
                        : new List<(List<AnalysisCheckResult> CheckResults, Dictionary<string, string> ReportFieldValues, string KeyFieldValue, string KeyFieldDisplayValue)>();

                    // No groups means the tile alerted from tile-level results alone, so a single
                    // detail lists the aggregate results.
                    if (groups.Count == 0)
                    {
                        var aggResults = aggregateResultsByTile.TryGetValue(tileKey, out var storedAggResults) ? storedAggResults : new List<AnalysisCheckResult>();
                        details.Add(new AlertDetail
                        {
                            DisplayName = config.DisplayName,
                            LevelName = aggLevel.Level.DisplayName,
                            LevelKey = aggLevel.Level.LevelKey,
                            IsAlert = true,
                            AlertColor = alertColor,
                            IsCheckBased = true,
                            CheckResults = aggResults,
                            ShowOnDetail = config.ShowOnDetail,
                        });
                    }
                    else
                    {
                        // When row groups exist, the aggregate detail comes first, and only if one
                        // of its results triggered.
                        if (aggregateResultsByTile.TryGetValue(tileKey, out var aggResults) && aggResults.Any(c => c.Triggered))
                        {
                            details.Add(new AlertDetail
                            {
                                DisplayName = config.DisplayName,
                                LevelName = aggLevel.Level.DisplayName,
                                LevelKey = aggLevel.Level.LevelKey,
                                IsAlert = true,
                                AlertColor = alertColor,
                                IsCheckBased = true,
                                CheckResults = aggResults,
                                ShowOnDetail = config.ShowOnDetail,
                            });
                        }

                        // One detail per alerting row, carrying its report values. When hasAggJoin
                        // is set, it also carries the aggregate level's FK column name with the
                        // row's FK and display values.
                        foreach (var (checkResults, reportFieldValues, keyFieldValue, keyFieldDisplayValue) in groups)
                        {
                            details.Add(new AlertDetail
                            {
                                DisplayName = config.DisplayName,
                                LevelName = aggLevel.Level.DisplayName,
                                LevelKey = aggLevel.Level.LevelKey,
                                IsAlert = true,
                                AlertColor = alertColor,
                                IsCheckBased = true,
                                CheckResults = checkResults,
                                ReportFieldValues = reportFieldValues,
                                KeyFieldName = hasAggJoin ? aggChildFkExpr : string.Empty,
                                KeyFieldValue = keyFieldValue,
                                KeyFieldDisplayValue = keyFieldDisplayValue,
                                ShowOnDetail = config.ShowOnDetail,
                            });
                        }
                    }

                    // Details go into the flat list and, as one group under the alert colour, into
                    // AlertDetailsByColor; both refer to the same list.
                    if (details.Count > 0)
                    {
                        tile.AlertDetails.AddRange(details);
                        tile.AlertDetailsByColor.Add((alertColor, details));
                    }
                }

                foreach (var tileKey in okTiles)
                {
                    var tile = result[tileKey];
                    // With ShowOkDot off, OK tiles are left unmarked.
                    if (!config.ShowOkDot) continue;

                    tile.HasOkDot = true;
                    // The OK detail carries no check results, only the keyed aggregate's and
                    // level's names.
                    tile.OkDetails.Add(new AlertDetail
                    {
                        DisplayName = config.DisplayName,
                        LevelName = aggLevel.Level.DisplayName,
                        LevelKey = aggLevel.Level.LevelKey,
                        IsAlert = false,
                        IsCheckBased = true,
                    });
                }
            }
            catch (Exception ex)
            {
                // Inner query failures are logged by their own handlers and again here before the
                // exception propagates to the caller.
                _logger.LogError(ex, "ComputeAnalysisCheckDotsAsync failed for level {LevelKey} keyed aggregate {KeyedAggregateKey} ({DisplayName})",
                    aggLevel.Level.LevelKey, config.KeyedAggregateKey, config.DisplayName);
                throw;
            }
        }
    }
}
