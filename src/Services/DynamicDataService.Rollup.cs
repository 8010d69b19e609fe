/*
 * Builds the per-row tile state (indicator colour, active indicator lists and child presence) for
 * one level of a dynamic navigator. GetRolledUpTileStateAsync creates a TileState per primary-key
 * value, resolves the template and the level's data source, and opens one connection. It then
 * hands that connection, the shared result dictionary and any parent-row filter to the indicator,
 * keyed-aggregate and child-count steps, awaited one after another. Each step either runs joined
 * SQL on that connection, sending keys in chunks of 2000 parameters, or falls back to cross-source
 * lookups when the levels do not share a source.
 */
using System.Data.Common;
using VisualNavigator.ConfigModels;

namespace VisualNavigator.Services;

/// <summary>
/// Partial of <see cref="DynamicDataService"/> exposing methods that compute the "rolled-up"
/// per-row state (indicator colour, legend dots, child presence) displayed on the dynamic
/// Navigator tiles.
///
/// Naming convention for indicator columns in the generated SQL:
///     [FieldName]_[IndicatorKey]
/// </summary>
public partial class DynamicDataService
{
    /// <summary>
    /// Computes all rolled-up state for one level's rows: indicator colours (own level + deeper
    /// levels), legend dots and child presence. When <paramref name="parentRow"/> is given, the
    /// queries are restricted to that parent via the level's relationships.
    /// </summary>
    public async Task<Dictionary<string, TileState>> GetRolledUpTileStateAsync(
        int templateKey,
        DynamicLevel currentLevel,
        List<DynamicLevel> allLevels,
        List<DynamicRow> currentRows,
        DynamicRow? parentRow = null)
    {
        // Keyed by the primary key's string form, which is also how query results are matched back
        // to tiles later.
        var result = new Dictionary<string, TileState>();
        // No rows means no tiles, so no database work is done at all.
        if (!currentRows.Any()) return result;

        string primaryKey = currentLevel.PrimaryKeyField;
        var rowKeys = new List<object>();
        foreach (var row in currentRows)
        {
            // A row without a primary-key value gets no tile. A repeated key replaces the earlier
            // TileState but is still appended to rowKeys a second time.
            var pkValue = row.Fields.TryGetValue(primaryKey, out var v) ? v : null;
            if (pkValue is null) continue;
            result[pkValue.ToString() ?? ""] = new TileState();
            rowKeys.Add(pkValue);
        }

        // Every row lacked a primary key, so there is nothing to query for.
        if (!rowKeys.Any()) return result;

        // A missing template or data source returns the tiles exactly as constructed, with no
        // colour and no child flag set.
        var template = await _configService.GetTemplateAsync(templateKey);
        if (template is null) return result;

        var dataSource = await GetLevelDataSourceAsync(template, currentLevel.Level);
        if (dataSource is null) return result;

        // The one connection is shared by all three steps and disposed when this method returns.
        await using var dc = await CreateConnectionAsync(dataSource);

        int levelIndex = allLevels.IndexOf(currentLevel);
        // Built once here and reused by every step, so all queries apply the same restriction to
        // the parent row.
        var parentFkConditions = BuildParentFkConditions(currentLevel, parentRow);

        // The steps run sequentially on the same connection and each writes into the same result
        // entries.
        await ComputeIndicatorColorsAsync(templateKey, template, dc, currentLevel, allLevels, levelIndex, rowKeys, result, parentFkConditions);

        await ComputeKeyedAggregateDotsAsync(templateKey, template, dc, currentLevel, allLevels, levelIndex, rowKeys, result, parentFkConditions);

        await ComputeChildCountsAsync(templateKey, template, dc, currentLevel, allLevels, levelIndex, rowKeys, result, parentFkConditions, currentRows);

        return result;
    }

    /// <summary>
    /// Builds one condition per relationship of <paramref name="currentLevel"/>: the child column
    /// must equal the parent row's value of the related parent field.
    /// </summary>
    private static List<ParentFkCondition> BuildParentFkConditions(DynamicLevel currentLevel, DynamicRow? parentRow)
    {
        // Without a parent row or relationships the list is empty, so later queries are not
        // restricted to any parent.
        if (parentRow is null || !currentLevel.Relationships.Any())
            return new List<ParentFkCondition>();

        var conditions = new List<ParentFkCondition>();
        foreach (var rel in currentLevel.Relationships)
        {
            // A parent field that is missing from the row still yields a condition, with a null
            // value.
            var value = parentRow.Fields.TryGetValue(rel.ParentFieldExpression, out var v) ? v : null;
            conditions.Add(new ParentFkCondition(rel.ChildFieldExpression, value));
        }

        return conditions;
    }

    /// <summary>
    /// Appends the parent FK conditions as parameterised <c>AND</c> clauses on
    /// <paramref name="alias0"/> and returns the SQL fragment (empty when not applied).
    /// </summary>
    private static string AppendParentFkSql(
        DbCommand command,
        string paramPrefix,
        Func<string, string> esc,
        string alias0,
        IReadOnlyList<ParentFkCondition> conditions,
        bool applyConditions)
    {
        // Returns an empty fragment and adds no parameters when the caller disables the conditions
        // or there are none.
        if (!applyConditions || !conditions.Any()) return string.Empty;

        var clauses = new List<string>();
        for (int i = 0; i < conditions.Count; i++)
        {
            // The names pfk0, pfk1 and so on cannot collide with the pk0, pk1 names of the IN list
            // sharing the same command.
            string paramName = $"{paramPrefix}pfk{i}";
            clauses.Add($"{alias0}.{esc(conditions[i].ColumnExpression)} = {paramName}");
            AddParam(command, paramName, conditions[i].Value);
        }

        // With prefix "@" and two conditions this yields a line break, then "  AND t0.<A> =
        // @pfk0", a line break, then "  AND t0.<B> = @pfk1", ready to append straight after the IN
        // clause.
        return "\r\n" + string.Join("\r\n", clauses.Select(c => "  AND " + c));
    }

    /// <summary>
    /// Computes the colour-coding indicator state for <paramref name="currentLevel"/>'s rows from
    /// the indicators of this level and every deeper level.
    ///
    /// Levels whose join chain lives in one common data source are evaluated with a single
    /// joined SQL (MAX/MIN per indicator, grouped by the current level's PK). Otherwise the
    /// descendant values are collected by walking the levels row by row.
    /// </summary>
    private async Task ComputeIndicatorColorsAsync(
        int templateKey,
        ConfigDashboardTemplate template,
        DataConnection dc,
        DynamicLevel currentLevel,
        List<DynamicLevel> allLevels,
        int levelIndex,
        List<object> rowKeys,
        Dictionary<string, TileState> result,
        IReadOnlyList<ParentFkCondition> parentFkConditions)
    {
        if (!rowKeys.Any()) return;

        var esc = dc.Esc;
        var p = dc.ParamPrefix;
        var primaryKey = currentLevel.PrimaryKeyField;
        const string alias0 = "t0";

        // Collects the current level and each deeper level that has indicators, along with their
        // index in allLevels.
        var levelEffects = new List<(int LevelIdx, DynamicLevel Level, List<ConfigFieldIndicator> Indicators)>();
        if (currentLevel.Indicators.Any())
            levelEffects.Add((levelIndex, currentLevel, currentLevel.Indicators.ToList()));

        for (int i = levelIndex + 1; i < allLevels.Count; i++)
        {
            if (allLevels[i].Indicators.Any())
                levelEffects.Add((i, allLevels[i], allLevels[i].Indicators.ToList()));
        }

        // No indicators at or below this level leaves every tile as constructed.
        if (!levelEffects.Any()) return;

        // Per tile key, the active indicators keyed by IndicatorKey. An indicator found through
        // several descendant rows or chunks is recorded only once.
        var activeByKey = new Dictionary<string, Dictionary<int, ConfigFieldIndicator>>();
        foreach (var key in result.Keys) activeByKey[key] = new Dictionary<int, ConfigFieldIndicator>();

        try
        {
            foreach (var (indicatorLevelIdx, _, indicators) in levelEffects)
            {
                // Only deeper levels need a join chain, so the current level's own indicators
                // always take the SQL path.
                if (indicatorLevelIdx > levelIndex)
                {
                    // The chain covers the current level through the indicator level inclusive:
                    // levelIndex 1 and indicatorLevelIdx 3 give Range(1, 3), that is levels 1, 2
                    // and 3.
                    var chainLevels = Enumerable.Range(levelIndex, indicatorLevelIdx - levelIndex + 1)
                        .Select(i => allLevels[i].Level);
                    var commonSource = await ResolveCommonDataSourceAsync(template, chainLevels);

                    if (commonSource is null)
                    {
                        // No common source for the chain: collect the indicator values by walking
                        // the descendant rows, bucketed per current row.
                        foreach (var indicator in indicators)
                        {
                            // The result is iterated as pairs of a current-row key and the field
                            // values of its descendants.
                            var walkedValues = await LoadSourceChildValuesAsync(
                                template, currentLevel, indicatorLevelIdx, levelIndex,
                                rowKeys, indicator.FieldName, allLevels, templateKey);

                            // An indicator without a colour never becomes active, in this path or
                            // in the SQL path.
                            if (string.IsNullOrEmpty(indicator.IndicatorColor)) continue;

                            // Both paths compare against 1 for fire-on-true and 0 for
                            // fire-on-false.
                            int firedValue = indicator.FireOnTrue != false ? 1 : 0;
                            foreach (var (aggKey, vals) in walkedValues)
                            {
                                if (!activeByKey.TryGetValue(aggKey, out var activeSet)) continue;
                                // One matching descendant value is enough to fire the indicator.
                                // Null values are ignored.
                                bool hit = vals.Any(v => v is not null && Convert.ToInt32(v) == firedValue);
                                if (hit) activeSet[indicator.IndicatorKey] = indicator;
                            }
                        }
                        // The values were collected by walking, so the SQL join below is skipped
                        // for this indicator level.
                        continue;
                    }
                }

                // Build the join chain from currentLevel (t0) down to the indicator level (tN).
                var joins = new System.Text.StringBuilder();
                bool relationshipsBroken = false;

                // t0 is always the current level, so the GROUP BY and the IN filter act on its
                // primary key.
                joins.AppendLine($"FROM {esc(currentLevel.Level.SchemaName)}.{esc(currentLevel.Level.TableName)} {alias0}");
                for (int i = levelIndex + 1; i <= indicatorLevelIdx; i++)
                {
                    var curLvl = allLevels[i];
                    // Aliases are numbered relative to the current level. With levelIndex 1 and i
                    // = 3, the parent is t1 and the child is t2.
                    string parentAlias = $"t{i - levelIndex - 1}";
                    string childAlias = $"t{i - levelIndex}";

                    // If any level in the chain has no relationships, the chain cannot be joined
                    // and this indicator level is skipped entirely.
                    if (!curLvl.Relationships.Any())
                    {
                        relationshipsBroken = true;
                        break;
                    }

                    // Composite relationships are joined with AND, one equality per relationship.
                    var condition = string.Join(" AND ",
                        curLvl.Relationships.Select(r =>
                            $"{parentAlias}.{esc(r.ParentFieldExpression)} = {childAlias}.{esc(r.ChildFieldExpression)}"));

                    // LEFT JOIN keeps current rows that have no descendants. Their aggregates come
                    // back NULL and are skipped when read.
                    joins.AppendLine($"LEFT JOIN {esc(curLvl.Level.SchemaName)}.{esc(curLvl.Level.TableName)} {childAlias} ON {condition}");
                }

                if (relationshipsBroken) continue;

                // Reference the alias that represents the indicator level (t0 when it is the current level).
                string indicatorAlias = indicatorLevelIdx == levelIndex
                    ? alias0
                    : $"t{indicatorLevelIdx - levelIndex}";

                var selectCases = new System.Text.StringBuilder();
                foreach (var indicator in indicators)
                {
                    // "MAX" = fires if ANY row at this level has the flag true.
                    // "MIN" = fires if ANY row at this level has the flag false.
                    string aggFn = indicator.FireOnTrue ? "MAX" : "MIN";
                    // CAST to INT lets MAX/MIN aggregate flag columns. The alias
                    // FieldName_IndicatorKey, such as IsLate_7, must match the name looked up when
                    // reading.
                    selectCases.AppendLine($"    {aggFn}(CAST({indicatorAlias}.{esc(indicator.FieldName)} AS INT)) as {esc($"{indicator.FieldName}_{indicator.IndicatorKey}")},");
                }

                // FK constraints only apply when the indicators are on the current level itself.
                bool applyFkConditions = indicatorLevelIdx == levelIndex;

                // Process in chunks of 2000
                foreach (var chunk in ChunkList(rowKeys, 2000))
                {
                    // Parameter names restart at pk0 in each chunk because each chunk gets its own
                    // command.
                    var paramNames = chunk.Select((_, i) => $"{p}pk{i}").ToList();
                    string inClause = string.Join(", ", paramNames);

                    using var command = dc.Conn.CreateCommand();
                    string fkCondition = AppendParentFkSql(command, p, esc, alias0, parentFkConditions, applyFkConditions);

                    string aggSql = $@"
                        SELECT
                            {alias0}.{esc(primaryKey)},
{selectCases.ToString().TrimEnd().TrimEnd(',')}
                        {joins}
                        WHERE {alias0}.{esc(primaryKey)} IN ({inClause}){fkCondition}
                        GROUP BY {alias0}.{esc(primaryKey)}";

                    command.CommandText = aggSql;
                    for (int i = 0; i < chunk.Count; i++)
                        AddParam(command, paramNames[i], chunk[i]);

                    using var reader = await command.ExecuteReaderAsync();
                    while (await reader.ReadAsync())
                    {
                        // The key read back is converted to a string the same way as when the
                        // tiles were created, so it finds the same entry.
                        string aggKey = reader[primaryKey]?.ToString() ?? "";
                        if (!activeByKey.TryGetValue(aggKey, out var activeSet)) continue;

                        foreach (var indicator in indicators)
                        {
                            string columnName = $"{indicator.FieldName}_{indicator.IndicatorKey}";
                            // Looked up by the alias generated for this indicator, so a mismatch
                            // in that naming would throw here.
                            int colOrdinal = reader.GetOrdinal(columnName);
                            if (reader.IsDBNull(colOrdinal)) continue;

                            int fireVal = indicator.FireOnTrue ? 1 : 0;
                            // An aggregate equal to the fire value means at least one row in the
                            // group matched.
                            if (Convert.ToInt32(reader[colOrdinal]) == fireVal
                                && !string.IsNullOrEmpty(indicator.IndicatorColor))
                            {
                                activeSet[indicator.IndicatorKey] = indicator;
                            }
                        }
                    }
                }
            }

            // Apply the winning indicator (lowest priority value) as the tile colour.
            foreach (var (agg, activeSet) in activeByKey)
            {
                if (!result.ContainsKey(agg)) continue;
                // With nothing active, the colour is cleared and all three indicator collections
                // are replaced with empty ones.
                if (activeSet.Count == 0)
                {
                    result[agg].IndicatorColor = null;
                    result[agg].ActiveIndicatorKeys = new HashSet<int>();
                    result[agg].ActiveIndicators = new List<(int, string, string)>();
                    result[agg].AllActiveIndicators = new List<(int, string, string)>();
                }
                else
                {
                    // A lower Priority value wins: with active priorities 2 and 5, the indicator
                    // with priority 2 supplies the tile colour.
                    var candidatesByPriority = activeSet.Values
                        .OrderBy(i => i.Priority)
                        .ToList();
                    ConfigFieldIndicator winningIndicator = candidatesByPriority.First();

                    result[agg].IndicatorColor = winningIndicator.IndicatorColor;
                    result[agg].ActiveIndicatorKeys = candidatesByPriority
                        .Select(i => i.IndicatorKey)
                        .ToHashSet();
                    // Up to four active indicators (for the legend dots) ordered by priority.
                    result[agg].ActiveIndicators = candidatesByPriority
                        .Take(4)
                        .Select(i => (i.IndicatorKey, i.IndicatorColor!, i.DisplayName))
                        .ToList<(int Key, string Color, string Name)>();
                    // Unlike the four-item legend list, this keeps every active indicator. The
                    // null-forgiving colour holds because only coloured indicators were ever added
                    // to activeSet.
                    result[agg].AllActiveIndicators = candidatesByPriority
                        .Select(i => (i.IndicatorKey, i.IndicatorColor!, i.DisplayName))
                        .ToList<(int Key, string Color, string Name)>();
                }
            }
        }
        catch (Exception ex)
        {
            // Tiles are updated only after all queries succeed, so a failure logs and rethrows
            // before this step changes any tile.
            _logger.LogError(ex, "ComputeIndicatorColorsAsync failed for level {LevelKey} ({SchemaName}.{TableName})",
                currentLevel.Level.LevelKey, currentLevel.Level.SchemaName, currentLevel.Level.TableName);
            throw;
        }
    }

    /// <summary>
    /// Sets <see cref="TileState.HasChildren"/> for the current rows from the next level.
    /// When both levels share a physical connection the children are counted with one joined
    /// SQL per chunk; otherwise the counts come from the cross-source child count lookup.
    /// </summary>
    private async Task ComputeChildCountsAsync(
        int templateKey,
        ConfigDashboardTemplate template,
        DataConnection dc,
        DynamicLevel currentLevel,
        List<DynamicLevel> allLevels,
        int levelIndex,
        List<object> rowKeys,
        Dictionary<string, TileState> result,
        IReadOnlyList<ParentFkCondition> parentFkConditions,
        List<DynamicRow> currentRows)
    {
        // The last level has no child level, so HasChildren stays at its constructed value.
        if (levelIndex + 1 >= allLevels.Count) return;
        if (!rowKeys.Any()) return;

        var childLevel = allLevels[levelIndex + 1];
        // A child level with no relationships cannot be linked to these rows, so no child flags
        // are set.
        if (!childLevel.Relationships.Any()) return;

        var currentDataSource = await GetLevelDataSourceAsync(template, currentLevel.Level);
        var childDataSource = await GetLevelDataSourceAsync(template, childLevel.Level);

        // The cross-source path runs when either data source cannot be resolved or the two levels
        // are on different physical connections, because the passed connection cannot reach the
        // child table.
        if (currentDataSource is null || childDataSource is null
            || !IsSamePhysicalConnection(currentDataSource, childDataSource))
        {
            try
            {
                var childCounts = await GetChildCountsAsync(templateKey, currentLevel, childLevel, currentRows);
                // Sorting by JoinOrder gathers the parent values in a fixed order when a composite
                // lookup key is built.
                var relationships = childLevel.Relationships
                    .OrderBy(r => r.JoinOrder)
                    .ToList();
                var parentPkField = currentLevel.PrimaryKeyField;

                foreach (var row in currentRows)
                {
                    if (!row.Fields.TryGetValue(parentPkField, out var pkValue) || pkValue is null) continue;

                    string key = pkValue.ToString() ?? "";
                    if (!result.ContainsKey(key)) continue;

                    var joinValues = relationships
                        .Select(r => row.Fields.TryGetValue(r.ParentFieldExpression, out var v) ? v : null)
                        .ToList();
                    // A row missing any join value cannot be matched, so its HasChildren is left
                    // unchanged.
                    if (joinValues.Any(v => v is null)) continue;

                    // A single relationship looks up the raw parent value. Several relationships
                    // are combined into one tuple key.
                    object lookupKey = relationships.Count == 1 ? joinValues[0]! : BuildJoinTupleKey(joinValues);
                    // Rows with no entry in the counts keep their default HasChildren.
                    if (childCounts.TryGetValue(lookupKey, out var count))
                        result[key].HasChildren = count > 0;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "ComputeChildCountsAsync cross-source fallback failed for level {LevelKey} ({SchemaName}.{TableName})",
                    currentLevel.Level.LevelKey, currentLevel.Level.SchemaName, currentLevel.Level.TableName);
                throw;
            }

            // The cross-source result is final, so the same-connection query below must not run.
            return;
        }

        var esc = dc.Esc;
        var p = dc.ParamPrefix;
        const string parentAlias = "p";
        const string childAlias = "c";
        string joinConditions = string.Join(" AND ",
            childLevel.Relationships.Select(r =>
                $"{parentAlias}.{esc(r.ParentFieldExpression)} = {childAlias}.{esc(r.ChildFieldExpression)}"));
        string primaryKey = currentLevel.PrimaryKeyField;

        try
        {
            foreach (var chunk in ChunkList(rowKeys, 2000))
            {
                var paramNames = chunk.Select((_, i) => $"{p}pk{i}").ToList();
                string inClause = string.Join(", ", paramNames);

                using var command = dc.Conn.CreateCommand();
                // Parent conditions are always applied here, since the parent alias is the current
                // level itself.
                string fkCondition = AppendParentFkSql(command, p, esc, parentAlias, parentFkConditions, true);

                // COUNT over the child primary key counts only matched children. A parent with no
                // children joins to NULLs and counts 0.
                string countSql = $@"
                    SELECT {parentAlias}.{esc(primaryKey)}, COUNT({childAlias}.{esc(childLevel.PrimaryKeyField)}) AS ChildCount
                    FROM {esc(currentLevel.Level.SchemaName)}.{esc(currentLevel.Level.TableName)} {parentAlias}
                    LEFT JOIN {esc(childLevel.Level.SchemaName)}.{esc(childLevel.Level.TableName)} {childAlias}
                        ON {joinConditions}
                    WHERE {parentAlias}.{esc(primaryKey)} IN ({inClause}){fkCondition}
                    GROUP BY {parentAlias}.{esc(primaryKey)}";

                command.CommandText = countSql;
                for (int i = 0; i < chunk.Count; i++)
                    AddParam(command, paramNames[i], chunk[i]);

                using var reader = await command.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    string key = reader[primaryKey]?.ToString() ?? "";
                    // Ordinal 1 is the ChildCount column. A NULL count is treated as no children.
                    int childCount = reader.IsDBNull(1) ? 0 : Convert.ToInt32(reader["ChildCount"]);
                    if (result.ContainsKey(key))
                        result[key].HasChildren = childCount > 0;
                }
            }
        }
        catch (Exception ex)
        {
            // Logs with the level's identity, then rethrows, so the caller's whole tile-state
            // request fails.
            _logger.LogError(ex, "ComputeChildCountsAsync failed for level {LevelKey} ({SchemaName}.{TableName})",
                currentLevel.Level.LevelKey, currentLevel.Level.SchemaName, currentLevel.Level.TableName);
            throw;
        }
    }
}
