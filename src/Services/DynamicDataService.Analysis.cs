/*
 * Evaluates configured analysis checks and builds keyed aggregate totals for rows of a multi-level
 * drill-down. EvaluateAnalysisAsync runs every check against each parent row and folds the
 * per-check results into one flag per row key. A check whose second field is on the same level is
 * compared in memory. A check whose second field is on an ancestor level is fetched either with
 * one joined SQL query or by a hop-by-hop walk over several connections, and EvaluateCondition
 * compares the two values in both cases. The two keyed-aggregate methods run GROUP BY sums over a
 * child level and flag each group by comparing its two totals.
 */
using System.Data;
using System.Data.Common;
using System.Text;
using Microsoft.Extensions.Logging;
using VisualNavigator.ConfigModels;

namespace VisualNavigator.Services;

public partial class DynamicDataService
{
    // ===================================================================
    // ANALYSIS CHECKS
    // ===================================================================

    public async Task<Dictionary<string, bool>> EvaluateAnalysisAsync(
        int templateKey,
        List<DynamicLevel> allLevels,
        int currentLevelIndex,
        List<DynamicRow> parentRows,
        ConfigLevelKeyedAggregate config,
        List<ConfigLevelAnalysisCheck> checks)
    {
        // Keyed by the string form of each parent row's primary key; rows without a key get no
        // entry, and rows whose keys print the same overwrite each other.
        var result = new Dictionary<string, bool>();

        // No checks means no work: callers get an empty dictionary rather than a flag per row.
        if (!checks.Any())
            return result;

        // A missing template also yields an empty result, so callers cannot tell it apart from "no
        // checks".
        var template = await _configService.GetTemplateAsync(templateKey);
        if (template == null)
            return result;

        // Its PrimaryKeyField keys both the result dictionary and the lookups on the cross-level
        // paths.
        var currentLevel = allLevels[currentLevelIndex];

        // Open each distinct datasource connection once and reuse across check rows
        var connCache = new Dictionary<int, DataConnection>();

        // The try spans every row, so an exception stops the whole evaluation; rows finished
        // before it keep their entries in the result, and the finally block still disposes every
        // cached connection.
        try
        {
            foreach (var parentRow in parentRows)
            {
                // TryGetValue leaves rawKey null when the field is absent, and that row is skipped
                // just like one holding a null key.
                parentRow.Fields.TryGetValue(currentLevel.PrimaryKeyField, out var rawKey);
                if (rawKey == null) continue;

                var parentKeyStr = rawKey.ToString() ?? string.Empty;
                var checkResults = new List<bool>();

                // Checks run in list order, and cross-level ones share connCache, so a datasource
                // opened for one row is reused by later rows.
                foreach (var check in checks)
                {
                    // A check whose FieldBLevelKey matches no loaded level falls back to the
                    // current level and is compared in memory.
                    var checkLevel = allLevels.FindIndex(l => l.Level.LevelKey == check.FieldBLevelKey);
                    if (checkLevel < 0) checkLevel = currentLevelIndex;

                    // The cross-level path expects FieldB's level to be an ancestor, which is a
                    // lower index than currentLevelIndex.
                    bool conditionMet;
                    if (checkLevel == currentLevelIndex)
                        conditionMet = EvaluateSameLevelCheck(parentRow, check);
                    else
                        conditionMet = await EvaluateCrossLevelCheckAsync(
                            connCache, template, allLevels, currentLevelIndex,
                            checkLevel, parentRow, currentLevel, check);

                    // Every outcome is recorded in order; a missing value or a failed query shows
                    // up here as false.
                    checkResults.Add(conditionMet);
                }

                // With results [true, false, true], AlertIfAnyFail gives true (at least one met);
                // otherwise All gives false. If every check returned false, both modes give false.
                result[parentKeyStr] = config.AlertIfAnyFail
                    ? checkResults.Any(r => r)
                    : checkResults.All(r => r);
            }
        }
        catch (Exception ex)
        {
            // The error is only written to the console; the method still returns whatever was
            // collected.
            Console.WriteLine($"EvaluateAnalysisAsync error ({config.DisplayName}): {ex.Message}");
        }
        finally
        {
            // Connections are disposed only here, after all rows, because the hop-by-hop and join
            // paths both reuse entries from the cache.
            foreach (var dcConn in connCache.Values)
                await dcConn.DisposeAsync();
        }

        // May be partial if an exception stopped the loop.
        return result;
    }

    // ----------------------------------------------------------
    // Same-level check: both fields on the current row's RecordSource.
    // Pure in-memory comparison — no DB round-trip needed.
    // ----------------------------------------------------------
    private bool EvaluateSameLevelCheck(DynamicRow row, ConfigLevelAnalysisCheck check)
    {
        // A missing field leaves the value null, and EvaluateCondition then returns false for all
        // but the today conditions.
        row.Fields.TryGetValue(check.FieldAName, out var fieldAValue);
        row.Fields.TryGetValue(check.FieldBName, out var fieldBValue);

        // The row values come straight from the already loaded DynamicRow.Fields, so FieldB must
        // be a column of that same row.
        return EvaluateCondition(fieldAValue, fieldBValue, check.AlertCondition);
    }

    // ----------------------------------------------------------
    // Cross-level check: FieldB lives on an ancestor level's table.
    //
    // Approach:
    //   1. Walk the full chain from allLevels[currentLevelIndex]
    //      up to allLevels[parentLevelIndex] and collect the
    //      levels in that span.
    //
    //   2a. If every level in the span shares the SAME datasource
    //       → single SQL query with INNER JOINs (fast path).
    //   2b. If any level has a DIFFERENT datasource
    //       → delegate to WalkUpToFieldValueAsync, which walks the
    //         chain hop-by-hop in C#, opening whichever connection
    //         is appropriate at each step.
    // ----------------------------------------------------------
    private async Task<bool> EvaluateCrossLevelCheckAsync(
        Dictionary<int, DataConnection> connCache,
        ConfigDashboardTemplate template,
        List<DynamicLevel> allLevels,
        int currentLevelIndex,
        int parentLevelIndex,
        DynamicRow currentRow,
        DynamicLevel currentLevel,
        ConfigLevelAnalysisCheck check)
    {
        // ---- Determine whether all relevant levels share one datasource ----
        var spanLevels = Enumerable.Range(parentLevelIndex, currentLevelIndex - parentLevelIndex + 1)
            .Select(i => allLevels[i].Level)
            .ToList();

        // For parentLevelIndex 1 and currentLevelIndex 3 the range is 1..3, so three levels are
        // checked; a non-null result selects the single-query path.
        var commonDataSource = await ResolveCommonDataSourceAsync(template, spanLevels);

        // The shared connection comes from the cache, so a later row on the same datasource skips
        // opening it again.
        if (commonDataSource != null)
        {
            // Fast path: all levels on same datasource — use inline JOINs
            var dataConnection = await GetOrOpenConnectionAsync(connCache, commonDataSource);
            return await EvaluateCrossLevelCheckSingleSourceAsync(
                dataConnection, allLevels, currentLevelIndex, parentLevelIndex,
                currentRow, currentLevel, check);
        }
        else
        {
            // Mixed datasources — walk the chain hop-by-hop
            currentRow.Fields.TryGetValue(currentLevel.PrimaryKeyField, out var currentKeyValue);
            // Without the current row's key there is nothing to start the walk from, and the check
            // counts as not met.
            if (currentKeyValue == null) return false;

            // Null comes back for any break in the chain: a missing row, a null join value, a
            // missing datasource or a query error.
            var fieldBValue = await WalkUpToFieldValueAsync(
                connCache, template, allLevels,
                currentLevelIndex, currentKeyValue,
                parentLevelIndex, check.FieldBName);

            // FieldA always comes from the current row in memory; only FieldB needs the database.
            currentRow.Fields.TryGetValue(check.FieldAName, out var fieldAValue);
            // A null fieldBValue makes every condition except the today ones false.
            return EvaluateCondition(fieldAValue, fieldBValue, check.AlertCondition);
        }
    }

    // ----------------------------------------------------------
    // Same-datasource path: single SQL query with JOINs
    // ----------------------------------------------------------
    private async Task<bool> EvaluateCrossLevelCheckSingleSourceAsync(
        DataConnection dc,
        List<DynamicLevel> allLevels,
        int currentLevelIndex,
        int parentLevelIndex,
        DynamicRow currentRow,
        DynamicLevel currentLevel,
        ConfigLevelAnalysisCheck check)
    {
        // Identifier escaping and the parameter marker both come from this connection, so the SQL
        // matches its provider.
        var esc = dc.Esc;
        var pre = dc.ParamPrefix;

        // The current level is aliased t0 and each ancestor gets the next number going up the
        // chain.
        var fromSql = new StringBuilder();
        var currentAlias = "t0";
        fromSql.AppendLine($"FROM {esc(currentLevel.Level.SchemaName)}.{esc(currentLevel.Level.TableName)} {currentAlias}");

        // For current 3 and parent 1: i=2 joins level 2 as t1 on t0, then i=1 joins level 1 as t2
        // on t1.
        for (int i = currentLevelIndex - 1; i >= parentLevelIndex; i--)
        {
            var childAlias = $"t{(currentLevelIndex - i - 1)}";
            var parentAlias = $"t{(currentLevelIndex - i)}";
            var parentLevel = allLevels[i];
            var childLevel = allLevels[i + 1];

            // Every level in the span needs relationships to join on; a gap makes the check false
            // without running a query.
            if (!childLevel.Relationships.Any()) return false;

            // All relationship pairs of the child level are ANDed, so composite keys join on every
            // column.
            var joinConditions = string.Join(" AND ",
                childLevel.Relationships.Select(r =>
                    $"{childAlias}.{esc(r.ChildFieldExpression)} = {parentAlias}.{esc(r.ParentFieldExpression)}"));

            fromSql.AppendLine($"INNER JOIN {esc(parentLevel.Level.SchemaName)}.{esc(parentLevel.Level.TableName)} {parentAlias} ON {joinConditions}");
        }

        // For the example above this gives t2, the alias of the parent level that holds FieldB.
        var fieldBAlias = $"t{currentLevelIndex - parentLevelIndex}";
        var providerType = dc.ProviderType;
        string sql;
        // Only these two provider names get FETCH FIRST; any other value is treated as SQL Server
        // and gets TOP 1.
        if (providerType == "Oracle" || providerType == "PostgreSQL")
        {
            sql = $@"
                SELECT {fieldBAlias}.{esc(check.FieldBName)}
                {fromSql}
                WHERE {currentAlias}.{esc(currentLevel.PrimaryKeyField)} = {pre}currentKey
                FETCH FIRST 1 ROW ONLY";
        }
        else // SQL Server
        {
            sql = $@"
                SELECT TOP 1 {fieldBAlias}.{esc(check.FieldBName)}
                {fromSql}
                WHERE {currentAlias}.{esc(currentLevel.PrimaryKeyField)} = {pre}currentKey";
        }

        // The try wraps only the execution, so SQL text building cannot fail over to the false
        // below.
        try
        {
            using var command = dc.Conn.CreateCommand();
            command.CommandText = sql;
            currentRow.Fields.TryGetValue(currentLevel.PrimaryKeyField, out var pkVal);
            // Only the key is passed as a parameter; table and column names are spliced in through
            // esc.
            AddParam(command, pre + "currentKey", pkVal);

            // ExecuteScalarAsync returns the first column of the first row, null when no row joins
            // and DBNull when the column is NULL; EvaluateCondition treats both as missing.
            var fieldBValue = await command.ExecuteScalarAsync();

            currentRow.Fields.TryGetValue(check.FieldAName, out var fieldAValue);
            return EvaluateCondition(fieldAValue, fieldBValue, check.AlertCondition);
        }
        catch (Exception ex)
        {
            // A failed query counts as not met, just like a missing row.
            Console.WriteLine($"EvaluateCrossLevelCheckAsync error: {ex.Message}");
            return false;
        }
    }

    // ----------------------------------------------------------
    // Mixed-datasource path: walk up the chain hop-by-hop.
    //
    // For each hop from startLevelIndex up to targetLevelIndex:
    //   a) Query the CHILD table for the relationship join-value
    //      fields, using whichever connection the CHILD level
    //      belongs to.
    //   b) Query the PARENT table for the target field (or for
    //      the next level's PK, continuing the walk), using
    //      whichever connection the PARENT level belongs to.
    //
    // No parameters are reused across providers — each hop is a
    // fresh command on the appropriate connection.
    //
    // Parameters:
    //   startLevelIndex  - Level index whose PK we already have
    //   startPkValue     - That PK's value
    //   targetLevelIndex - The level index owning targetFieldName
    //   targetFieldName  - Field to retrieve from that level
    // ----------------------------------------------------------
    private async Task<object?> WalkUpToFieldValueAsync(
        Dictionary<int, DataConnection> connCache,
        ConfigDashboardTemplate template,
        List<DynamicLevel> allLevels,
        int startLevelIndex,
        object startPkValue,
        int targetLevelIndex,
        string targetFieldName)
    {
        // Each hop replaces this with the next ancestor's primary key until the target level is
        // reached.
        object? currentKeyValue = startPkValue;
        var currentLevelIndex = startLevelIndex;

        // With start 3 and target 1, the first hop (child 3, parent 2) yields level 2's key, and
        // the second hop (child 2, parent 1) is the target hop and returns the field.
        while (currentLevelIndex > targetLevelIndex)
        {
            var childLevel = allLevels[currentLevelIndex];      // level whose row we have / want to fetch
            var parentLevel = allLevels[currentLevelIndex - 1]; // ancestor level we will query

            if (!childLevel.Relationships.Any()) return null;

            // Sorting by JoinOrder fixes the order of columns, so reader ordinal k,
            // parentJoinValues[k] and parameter parentKey_k all refer to the same relationship.
            var relationships = childLevel.Relationships.OrderBy(r => r.JoinOrder).ToList();

            // A level with no resolvable datasource ends the walk with null rather than throwing.
            var childDs = await GetLevelDataSourceAsync(template, childLevel.Level);
            if (childDs == null) return null;

            var childConn = await GetOrOpenConnectionAsync(connCache, childDs);
            var childEsc = childConn.Esc;
            var childPre = childConn.ParamPrefix;

            // 1a. Fetch the join-value columns from the CHILD table
            object?[] parentJoinValues = new object?[relationships.Count];

            // cmd and rdr are scoped to this try block, so the child reader is closed before the
            // parent query runs, which matters when both levels resolve to the same cached
            // connection.
            try
            {
                var joinFields = string.Join(", ",
                    relationships.Select(r => childEsc(r.ChildFieldExpression)));

                var fetchSql = $@"SELECT {joinFields}
                                   FROM {childEsc(childLevel.Level.SchemaName)}.{childEsc(childLevel.Level.TableName)}
                                   WHERE {childEsc(childLevel.PrimaryKeyField)} = {childPre}keyValue";

                using var cmd = childConn.Conn.CreateCommand();
                cmd.CommandText = fetchSql;
                // The loop stops when currentKeyValue is null, so the DBNull fallback only guards
                // the parameter type.
                AddParam(cmd, childPre + "keyValue", currentKeyValue ?? (object)DBNull.Value);

                using var rdr = await cmd.ExecuteReaderAsync();
                // No child row for the key means no ancestor can be found.
                if (!await rdr.ReadAsync()) return null;

                // Only the first child row is read; DBNull becomes null, so the null check below
                // catches it.
                for (int k = 0; k < relationships.Count; k++)
                    parentJoinValues[k] = rdr.IsDBNull(k) ? null : rdr.GetValue(k);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex,
                    "WalkUpToFieldValueAsync child fetch failed at level index {LevelIndex} ({SchemaName}.{TableName})",
                    currentLevelIndex, childLevel.Level.SchemaName, childLevel.Level.TableName);
                return null;
            }

            // A null join value could not match in an equality WHERE, so the walk stops before
            // querying.
            if (parentJoinValues.Any(v => v == null)) return null;

            // 1b. Query the PARENT table using the parent level's own connection
            var parentDs = await GetLevelDataSourceAsync(template, parentLevel.Level);
            // The parent may sit on a different datasource than the child, so its connection is
            // resolved separately.
            if (parentDs == null) return null;

            var parentConn = await GetOrOpenConnectionAsync(connCache, parentDs);
            var parentEsc = parentConn.Esc;
            var parentPre = parentConn.ParamPrefix;

            // True only on the last hop, whose parent is the level that owns targetFieldName.
            var isTargetHop = currentLevelIndex - 1 == targetLevelIndex;

            try
            {
                // Always select the parent's PK (needed to continue
                // walking up); also select targetFieldName if this is
                // the final hop.
                var selectCols = new List<string> { parentLevel.PrimaryKeyField };
                // Compared case-insensitively so that a target field equal to the primary key is
                // not selected twice.
                if (isTargetHop && !selectCols.Contains(targetFieldName, StringComparer.OrdinalIgnoreCase))
                    selectCols.Add(targetFieldName);

                var selectClause = string.Join(", ", selectCols.Select(f => parentEsc(f)));

                // One equality per relationship, ANDed, matching the child columns fetched above
                // by position k.
                var whereParts = new List<string>();
                for (int k = 0; k < relationships.Count; k++)
                    whereParts.Add($"{parentEsc(relationships[k].ParentFieldExpression)} = {parentPre}parentKey_{k}");

                var sql = $@"SELECT {selectClause}
                                    FROM {parentEsc(parentLevel.Level.SchemaName)}.{parentEsc(parentLevel.Level.TableName)}
                                    WHERE {string.Join(" AND ", whereParts)}";

                using var cmd = parentConn.Conn.CreateCommand();
                cmd.CommandText = sql;

                for (int k = 0; k < relationships.Count; k++)
                    AddParam(cmd, $"{parentPre}parentKey_{k}", parentJoinValues[k]);

                using var rdr = await cmd.ExecuteReaderAsync();
                // If several parent rows match, only the first returned is used; none returning
                // means null.
                if (!await rdr.ReadAsync()) return null;

                if (isTargetHop)
                {
                    // Looked up by name, because the target column may have been merged into the
                    // primary key column.
                    var targetOrdinal = rdr.GetOrdinal(targetFieldName);
                    return rdr.IsDBNull(targetOrdinal) ? null : rdr.GetValue(targetOrdinal);
                }

                // Not the target hop yet: the parent's key becomes the starting key for the next
                // hop up.
                var pkOrdinal = rdr.GetOrdinal(parentLevel.PrimaryKeyField);
                currentKeyValue = rdr.IsDBNull(pkOrdinal) ? null : rdr.GetValue(pkOrdinal);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex,
                    "WalkUpToFieldValueAsync parent fetch failed at level index {LevelIndex} ({SchemaName}.{TableName})",
                    currentLevelIndex - 1,
                    parentLevel.Level.SchemaName,
                    parentLevel.Level.TableName);
                return null;
            }

            // A null ancestor key cannot be matched on the next hop, so the walk ends here.
            if (currentKeyValue == null) return null;
            currentLevelIndex--;
        }

        // Reached only when startLevelIndex is not above targetLevelIndex, so no hop ran.
        return null;
    }

    // ----------------------------------------------------------
    // Condition evaluator — shared by both same-level and
    // cross-level checks.
    // ----------------------------------------------------------
    private bool EvaluateCondition(object? fieldA, object? fieldB, string condition)
    {
        // The today conditions are tested first and ignore fieldB, so they work even when fieldB
        // is null.
        if (condition is "Value2AfterToday" or "Value2BeforeToday" or "Value2IsToday")
            return EvaluateTodayCondition(fieldA, condition);

        // Any missing side, whether null or DBNull, makes every other condition false.
        if (fieldA == null || fieldB == null || fieldA == DBNull.Value || fieldB == DBNull.Value)
            return false;

        // Numeric comparison wins when both values parse as decimals under the current culture:
        // "10" and "12.5" with Value2ExceedsValue1 give 12.5 > 10, true. Date-only conditions such
        // as Value2AfterValue1 return false here and never fall through to the date branch.
        if (decimal.TryParse(fieldA.ToString(), out var dA) &&
            decimal.TryParse(fieldB.ToString(), out var dB))
        {
            return condition switch
            {
                "Value2ExceedsValue1" => dB > dA,
                "Value2MeetsOrExceedsValue1" => dB >= dA,
                "Value2EqualsValue1" => dB == dA,
                "Value2NotEqualsValue1" => dB != dA,
                "Value2BelowOrEqualsValue1" => dB <= dA,
                "Value2BelowValue1" => dB < dA,
                _ => false
            };
        }

        // Reached only when either value isn't numeric; both must parse as dates.
        // Value2SameDayAsValue1 ignores the time of day, while Value2EqualsValue1 compares to the
        // tick.
        if (DateTime.TryParse(fieldA.ToString(), out var dtA) &&
            DateTime.TryParse(fieldB.ToString(), out var dtB))
        {
            return condition switch
            {
                "Value2AfterValue1" => dtB > dtA,
                "Value2BeforeValue1" => dtB < dtA,
                "Value2SameDayAsValue1" => dtB.Date == dtA.Date,
                "Value2EqualsValue1" => dtB == dtA,
                "Value2NotEqualsValue1" => dtB != dtA,
                _ => false
            };
        }

        // Last resort for values that are neither numbers nor dates: only equality tests apply,
        // case-insensitively, so "abc" equals "ABC".
        var sA = fieldA.ToString() ?? string.Empty;
        var sB = fieldB.ToString() ?? string.Empty;
        return condition switch
        {
            "Value2EqualsValue1" => string.Equals(sA, sB, StringComparison.OrdinalIgnoreCase),
            "Value2NotEqualsValue1" => !string.Equals(sA, sB, StringComparison.OrdinalIgnoreCase),
            _ => false
        };
    }

    // Compares fieldA against today's date; field B is not used for these conditions.
    private bool EvaluateTodayCondition(object? fieldA, string condition)
    {
        // A null value or one that does not parse as a date fails the check.
        if (fieldA == null || fieldA == DBNull.Value) return false;

        if (!DateTime.TryParse(fieldA.ToString(), out var dtA)) return false;

        // DateTime.Today is local midnight, and dtA is cut to its date as well, so the time of day
        // never affects the result.
        var today = DateTime.Today;
        return condition switch
        {
            "Value2AfterToday" => dtA.Date > today,
            "Value2BeforeToday" => dtA.Date < today,
            "Value2IsToday" => dtA.Date == today,
            _ => false
        };
    }

    // ===================================================================
    // KEYED AGGREGATES — grouped sums with alert flag
    // ===================================================================

    public async Task<Dictionary<string, List<KeyedAggregateResult>>> GetKeyedAggregatesAsync(
        int templateKey,
        DynamicLevel currentLevel,
        DynamicLevel childLevel,
        List<DynamicRow> parentRows,
        ConfigLevelKeyedAggregate config)
    {
        // One list of grouped totals per parent row key; rows without a key get no entry.
        var result = new Dictionary<string, List<KeyedAggregateResult>>();

        var template = await _configService.GetTemplateAsync(templateKey);
        if (template == null) return result;

        // The child level's own datasource is used, because the aggregated table is the child
        // level's.
        var dataSource = await GetLevelDataSourceAsync(template, childLevel.Level);
        if (dataSource == null) return result;

        // Without relationships the child rows cannot be narrowed to a parent, so nothing is
        // aggregated.
        if (!childLevel.Relationships.Any()) return result;

        // All three field names feed the SELECT and GROUP BY, so any blank one skips the whole
        // config.
        if (string.IsNullOrWhiteSpace(config.KeyFieldName) ||
            string.IsNullOrWhiteSpace(config.Value1FieldName) ||
            string.IsNullOrWhiteSpace(config.Value2FieldName))
        {
            Console.WriteLine($"GetKeyedAggregatesAsync: skipping '{config.DisplayName}' — missing field name(s).");
            return result;
        }

        // One connection serves every parent row; each row runs its own grouped query, so N parent
        // rows mean N round trips.
        try
        {
            await using var dc = await CreateConnectionAsync(dataSource);
            var esc = dc.Esc;
            var prefix = ParamPrefix(dataSource);

            foreach (var parentRow in parentRows)
            {
                // Rows are keyed by the current level's primary key, while the filter values below
                // come from the relationship fields of the same row.
                parentRow.Fields.TryGetValue(currentLevel.PrimaryKeyField, out var rawKey);
                if (rawKey == null) continue;

                var parentKey = rawKey.ToString() ?? string.Empty;

                var whereClauses = new List<string>();
                // Declared inside the loop so that each row's command and reader are disposed
                // before the next row's query starts.
                using var command = dc.Conn.CreateCommand();
                foreach (var rel in childLevel.Relationships)
                {
                    // Parameter names use JoinOrder, so two relationships with the same JoinOrder
                    // would produce the same name.
                    var paramName = $"{prefix}parent_{rel.JoinOrder}";
                    parentRow.Fields.TryGetValue(rel.ParentFieldExpression, out var parentVal);
                    whereClauses.Add($"{esc(rel.ChildFieldExpression)} = {paramName}");
                    AddParam(command, paramName, parentVal);
                }

                // The relationship check above means this always gets a WHERE; the empty branch
                // only guards the join.
                var whereSql = whereClauses.Any() ? "WHERE " + string.Join(" AND ", whereClauses) : string.Empty;

                // Both totals are cast before SUM so that GetDecimal can read them; SUM skips
                // NULLs per column, so a row that has only one of the values still adds to the
                // other total.
                var sql = $@"SELECT
                    {esc(config.KeyFieldName)},
                    SUM(CAST({esc(config.Value1FieldName)} AS {DecimalCastType(dc.ProviderType)})) AS Value1Total,
                    SUM(CAST({esc(config.Value2FieldName)} AS {DecimalCastType(dc.ProviderType)})) AS Value2Total
                FROM {esc(childLevel.Level.SchemaName)}.{esc(childLevel.Level.TableName)}
                {whereSql}
                GROUP BY {esc(config.KeyFieldName)}
                ORDER BY {esc(config.KeyFieldName)}";

                command.CommandText = sql;
                using var reader = await command.ExecuteReaderAsync();
                var rows = new List<KeyedAggregateResult>();
                // Groups arrive ordered by key, and a NULL key becomes an empty string.
                while (await reader.ReadAsync())
                {
                    var rawKeyValue = reader.IsDBNull(0) ? null : reader.GetValue(0);
                    var keyValue = rawKeyValue?.ToString() ?? string.Empty;
                    // A group whose values are all NULL sums to NULL and is read as 0.
                    var value1 = reader.IsDBNull(1) ? 0m : reader.GetDecimal(1);
                    var value2 = reader.IsDBNull(2) ? 0m : reader.GetDecimal(2);
                    // Only three conditions raise an alert; any other name gives IsAlert false.
                    // Example: Value1Total 100, Value2Total 120 with Value2ExceedsValue1 is an
                    // alert.
                    var isAlert = config.AlertCondition switch
                    {
                        "Value2ExceedsValue1" => value2 > value1,
                        "Value2MeetsOrExceedsValue1" => value2 >= value1,
                        "Value2BelowValue1" => value2 < value1,
                        _ => false
                    };
                    rows.Add(new KeyedAggregateResult
                    {
                        KeyValue = keyValue,
                        Value1Total = value1,
                        Value2Total = value2,
                        IsAlert = isAlert
                    });
                }
                // A parent with no matching child rows still gets an entry, holding an empty list.
                result[parentKey] = rows;
            }
        }
        catch (Exception ex)
        {
            // Logged only; parents handled before the failure keep their lists.
            Console.WriteLine($"GetKeyedAggregatesAsync error: {ex.Message}");
        }

        return result;
    }

    // ===================================================================
    // GetKeyedAggregatesDeepAsync — keyed sums across N levels of descent.
    // Parameters:
    //   anchorLevelIndex  - index in allLevels of the level where record keys are known
    //   aggLevelIndex     - index in allLevels of the level being aggregated
    //   anchorRecordKey   - primary key value of the anchor level row
    // ===================================================================
    public async Task<List<KeyedAggregateResult>> GetKeyedAggregatesDeepAsync(
        int templateKey,
        List<DynamicLevel> allLevels,
        int anchorLevelIndex,
        int aggLevelIndex,
        string anchorRecordKey,
        ConfigLevelKeyedAggregate config)
    {
        var results = new List<KeyedAggregateResult>();

        var template = await _configService.GetTemplateAsync(templateKey);
        if (template == null) return results;

        // Uses the template's datasource for every level in the chain, since all of them are
        // joined in a single query on one connection.
        var dataSource = await _configService.GetDataSourceAsync(template.DataSourceKey);
        if (dataSource == null) return results;

        var anchorLevel = allLevels[anchorLevelIndex];
        var aggLevel = allLevels[aggLevelIndex];

        // Build join chain from anchor level to agg level
        var alias0 = "t0";
        // For anchor 1 and agg 3 this gives t2; when the two indexes are equal the anchor table is
        // aggregated directly as t0.
        var aggAlias = (aggLevelIndex == anchorLevelIndex) ? alias0 : $"t{aggLevelIndex - anchorLevelIndex}";

        try
        {
            await using var dc = await CreateConnectionAsync(dataSource);
            var esc = dc.Esc;
            var prefix = ParamPrefix(dataSource);

            // Build FROM + JOIN clause from anchor level down to agg level
            var join = new StringBuilder();
            join.AppendLine($"FROM {esc(anchorLevel.Level.SchemaName)}.{esc(anchorLevel.Level.TableName)} {alias0}");

            // Joins run downward: for anchor 1 and agg 3, i=2 joins level 2 as t1 on t0, then i=3
            // joins level 3 as t2 on t1.
            for (int i = anchorLevelIndex + 1; i <= aggLevelIndex; i++)
            {
                var childLevel = allLevels[i];
                var parentAlias = $"t{i - anchorLevelIndex - 1}";
                var childAlias = $"t{i - anchorLevelIndex}";

                // A level without relationships breaks the chain; the empty list is returned and
                // await using still disposes the connection.
                if (!childLevel.Relationships.Any()) return results;

                var joinConditions = string.Join(" AND ",
                    childLevel.Relationships.Select(r =>
                        $"{parentAlias}.{esc(r.ParentFieldExpression)} = {childAlias}.{esc(r.ChildFieldExpression)}"));

                join.AppendLine($"INNER JOIN {esc(childLevel.Level.SchemaName)}.{esc(childLevel.Level.TableName)} {childAlias} ON {joinConditions}");
            }

            // Unlike GetKeyedAggregatesAsync, rows where either value is NULL are left out
            // entirely, so both totals come from the same set of rows.
            var sql = $@"
                SELECT
                    {aggAlias}.{esc(config.KeyFieldName)},
                    SUM(CAST({aggAlias}.{esc(config.Value1FieldName)} AS {DecimalCastType(dc.ProviderType)})) AS Value1Total,
                    SUM(CAST({aggAlias}.{esc(config.Value2FieldName)} AS {DecimalCastType(dc.ProviderType)})) AS Value2Total
                {join}
                WHERE {alias0}.{esc(anchorLevel.PrimaryKeyField)} = {prefix}anchorKey
                  AND {aggAlias}.{esc(config.Value1FieldName)} IS NOT NULL
                  AND {aggAlias}.{esc(config.Value2FieldName)} IS NOT NULL
                GROUP BY {aggAlias}.{esc(config.KeyFieldName)}
                ORDER BY {aggAlias}.{esc(config.KeyFieldName)}";

            using var command = dc.Conn.CreateCommand();
            command.CommandText = sql;
            // The anchor key is bound as the string the caller passes, not converted to the
            // column's type.
            AddParam(command, prefix + "anchorKey", anchorRecordKey);

            using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                // A NULL group key becomes an empty string, matching GetKeyedAggregatesAsync.
                var keyValue = reader.IsDBNull(0) ? string.Empty : reader.GetValue(0).ToString() ?? string.Empty;
                var value1 = reader.IsDBNull(1) ? 0m : reader.GetDecimal(1);
                var value2 = reader.IsDBNull(2) ? 0m : reader.GetDecimal(2);

                // Uses the same three-condition alert rule as GetKeyedAggregatesAsync; any other
                // condition never alerts.
                var isAlert = config.AlertCondition switch
                {
                    "Value2ExceedsValue1" => value2 > value1,
                    "Value2MeetsOrExceedsValue1" => value2 >= value1,
                    "Value2BelowValue1" => value2 < value1,
                    _ => false
                };

                results.Add(new KeyedAggregateResult
                {
                    KeyValue = keyValue,
                    Value1Total = value1,
                    Value2Total = value2,
                    IsAlert = isAlert
                });
            }
        }
        catch (Exception ex)
        {
            // Logged only; the groups read before the failure are still returned.
            Console.WriteLine($"GetKeyedAggregatesDeepAsync error ({config.DisplayName}): {ex.Message}");
        }

        return results;
    }
}
