using System.Data.Common;
using System.Text;
using VisualNavigator.ConfigModels;

namespace VisualNavigator.Services;

public partial class DynamicDataService
{
    // ── Generic side-structure fetch ────────────────────────────────
    // Fetches the display columns for a single structure over a set of
    // parent keys, recursively chasing each structure's own side
    // structures (grandchildren). Every child tree reads
    // ParentLinkField = its immediate parent's ParentKeyField, so the
    // recursion is uniform at every depth. Throws on a SQL error so
    // callers can handle presentation.
    private async Task<SideStructureResult> FetchSideStructureAsync(
        DataConnection dc,
        ConfigLevelSideStructure structure,
        List<object> parentKeyValues,
        int page = 1,
        int pageSize = 0)
    {
        // ── Side-structure → side-structure → ... direct path ──
        var rows = new List<DynamicRow>();
        int totalRows = 0;
        var esc = dc.Esc;
        var p = dc.ParamPrefix;
        bool paginate = pageSize > 0;

        var visibleFields = structure.Fields
            .Where(f => f.ShowInTable)
            .OrderBy(f => f.FieldOrder)
            .ToList();
        // Child-link handles we must keep loaded even when the operator
        // hasn't ticked them into Fields — each child structure reads its
        // own ParentKeyField from these. Compared case-insensitively so
        // the same column is only selected once.
        var childParentKeyFields = structure.Children
            .Select(c => c.ParentKeyField)
            .Where(k => !string.IsNullOrWhiteSpace(k))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Structures with no visible fields and no child links return an
        // empty result instead of issuing an invalid SELECT.
        if (!visibleFields.Any() && !childParentKeyFields.Any())
        {
            // A structure that has nothing to select still returns a result object with zero rows
            // and no children. Callers can therefore always walk the tree.
            return new SideStructureResult
            {
                Structure = structure,
                Rows = rows,
                TotalRows = 0,
                Children = new List<SideStructureResult>()
            };
        }

        try
        {
            var fieldParts = new List<string>();
            foreach (var field in visibleFields)
            {
                // A field with no SourceTableName is taken from the structure's own table.
                // Otherwise it comes from a joined table.
                var colTable = string.IsNullOrWhiteSpace(field.SourceTableName)
                    ? structure.TableName : field.SourceTableName;
                // Each column is aliased by its bare field name, so DynamicRow keys are field
                // names. If two visible fields share a name, the later column overwrites the
                // earlier one when the row is read.
                fieldParts.Add($"{esc(colTable)}.{esc(field.FieldName)} AS {esc(field.FieldName)}");
            }
            // Surface each child structure's parent-key column with a
            // reserved alias so the recursion below can read it without
            // colliding with a legitimately-ticked field that happens to
            // share the same name.
            foreach (var ck in childParentKeyFields)
                fieldParts.Add($"{esc(structure.TableName)}.{esc(ck)} AS {esc("__ck_" + ck)}");

            var fieldList = string.Join(", ", fieldParts);
            var fromClause = $"{esc(structure.SchemaName)}.{esc(structure.TableName)}";

            var joinClause = new StringBuilder();
            // Joins are appended in JoinOrder, so a later join can reference a table brought in by
            // an earlier one.
            foreach (var join in structure.Joins.OrderBy(j => j.JoinOrder))
            {
                // Qualify both sides so the saved expression can be written
                // either as a bare column name (assumed to live on the
                // relevant table) or as a dotted path.
                var parent = QualifyExpression(join.ParentExpression, structure.TableName, esc);
                // The child side defaults to the join's own table, and the parent side defaults to
                // the structure's table.
                var child = QualifyExpression(join.ChildExpression, join.JoinTableName, esc);
                joinClause.Append(
                    $" LEFT JOIN {esc(join.JoinSchemaName)}.{esc(join.JoinTableName)} ON {parent} = {child}");
            }

            var whereField = $"{esc(structure.TableName)}.{esc(structure.ParentLinkField)}";
            // SQL-side paging is only used when every key fits in a single chunk;
            // otherwise all rows are read and the page is taken afterwards.
            bool sqlPaginate = paginate && parentKeyValues.Count <= 2000;
            // Each chunk gets its own commands, so parameter names restart at pk0 in every chunk.
            // With 4500 keys this runs three rounds: 2000, 2000 and 500.
            foreach (var chunk in ChunkList(parentKeyValues, 2000))
            {
                var paramNames = chunk.Select((_, i) => $"{p}pk{i}").ToList();
                var paramList = string.Join(", ", paramNames);
                var whereClause = $"WHERE {whereField} IN ({paramList})";

                if (paginate)
                {
                    using var countCmd = dc.Conn.CreateCommand();
                    countCmd.CommandText = $"SELECT COUNT(*) FROM {fromClause}{joinClause} {whereClause}";
                    for (int i = 0; i < chunk.Count; i++)
                        AddParam(countCmd, paramNames[i], chunk[i] ?? DBNull.Value);
                    var cRes = await countCmd.ExecuteScalarAsync();
                    // A null or DBNull count is treated as zero. Counts from all chunks are summed
                    // into one total.
                    totalRows += cRes is null or DBNull ? 0 : Convert.ToInt32(cRes);
                }

                var paginationClause = sqlPaginate
                    ? BuildSidePaginationClause(dc.ProviderType, p)
                    : String.Empty;
                // Offset counts rows to skip before the requested page. For example, page 3 with
                // pageSize 25 skips 50 rows.
                var offset = paginate ? (page - 1) * pageSize : 0;

                var sql = sqlPaginate
                    ? $"SELECT {fieldList} FROM {fromClause}{joinClause} {whereClause} {paginationClause}"
                    : $"SELECT {fieldList} FROM {fromClause}{joinClause} {whereClause}";
                using var command = dc.Conn.CreateCommand();
                command.CommandText = sql;
                for (int i = 0; i < chunk.Count; i++)
                    AddParam(command, paramNames[i], chunk[i] ?? DBNull.Value);
                if (sqlPaginate)
                {
                    AddParam(command, p + "ssOffset", offset);
                    AddParam(command, p + "ssPageSize", pageSize);
                }

                using var reader = await command.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    var dRow = new DynamicRow();
                    for (int i = 0; i < reader.FieldCount; i++)
                        dRow.Fields[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                    rows.Add(dRow);
                }

                if (!paginate)
                    totalRows += rows.Count;
            }

            if (paginate && !sqlPaginate)
                rows = rows.Skip((page - 1) * pageSize).Take(pageSize).ToList();
        }
        catch (Exception ex)
        {
            // The error is logged with the structure's identity, then rethrown unchanged so the
            // caller decides how to present it.
            _logger.LogError(ex, "FetchSideStructureAsync failed for structure {StructureKey} ({DisplayName}) on {SchemaName}.{TableName}",
                structure.SideStructureKey, structure.DisplayName, structure.SchemaName, structure.TableName);
            throw;
        }

        // ── Recurse into this structure's own side structures ───
        // Children read ParentLinkField = this structure's ParentKeyField,
        // and that value comes from this structure's fetch result. One
        // child fetch per child structure (chunked IN (...) so big parent
        // sets don't blow the provider parameter ceiling) so the
        // recursion carries grandchildren through to any depth.
        var childResults = new List<SideStructureResult>();
        // Recursion stops when this structure has no rows or no children. An empty parent set
        // never produces a child query.
        if (structure.Children.Any() && rows.Any())
        {
            foreach (var childStruct in structure.Children.OrderBy(c => c.DisplayOrder))
            {
                // A child without a ParentKeyField was never given a "__ck_" column, so there is
                // nothing to link it by.
                if (string.IsNullOrWhiteSpace(childStruct.ParentKeyField))
                    continue;

                // This must match the "__ck_" alias built in the SELECT. The reader reports the
                // alias as the column name, so that is the key the row's Fields dictionary holds.
                var aliasName = "__ck_" + childStruct.ParentKeyField;
                // NULL values were stored as null when the row was read, so rows without a link
                // value drop out here. Distinct uses each value's own equality, so repeated parent
                // keys produce a single parameter.
                var childKeys = rows
                    .Select(r => r.Fields.TryGetValue(aliasName, out var v) ? v : null)
                    .Where(v => v is not null)
                    .Distinct()
                    .Cast<object>()
                    .ToList();

                if (!childKeys.Any())
                    continue;

                // Children are always fetched in full (page 1, pageSize 0). Paging applies only to
                // the top structure the caller asked for.
                childResults.Add(await FetchSideStructureAsync(dc, childStruct, childKeys, 1, 0));
            }
        }

        return new SideStructureResult
        {
            Structure = structure,
            Rows = rows,
            TotalRows = paginate ? totalRows : rows.Count,
            Children = childResults
        };
    }

    // Provider-specific pagination suffix for the side-structure
    // container fetches. PostgreSQL uses the LIMIT/OFFSET form; every
    // other provider gets the SQL:2008 `OFFSET ... FETCH NEXT ...` syntax.
    private static string BuildSidePaginationClause(string providerType, string p)
    {
        // The ORDER BY 1 sorts on the first selected column so that successive pages come from one
        // ordering. The OFFSET ... FETCH form also needs an ORDER BY clause to be present.
        return providerType switch
        {
            "PostgreSQL" =>
                $"ORDER BY 1 LIMIT {p}ssPageSize OFFSET {p}ssOffset",
            _ =>
                $"ORDER BY 1 OFFSET {p}ssOffset ROWS FETCH NEXT {p}ssPageSize ROWS ONLY"
        };
    }

    // Side-structure JOIN expressions are saved as one of:
    //   - bare column (implicit target table)     e.g. "RECORDID"
    //   - dotted path (table.column or schema.table.column)
    // A bare column is qualified with the default table; a dotted path
    // has each segment escaped on its own.
    private static string QualifyExpression(
        string expression,
        string defaultTable,
        Func<string, string> esc)
    {
        if (string.IsNullOrWhiteSpace(expression))
        {
            // Empty parent or child join expressions are rejected outright rather than producing
            // an "ON x = " fragment.
            throw new InvalidOperationException(
                $"Side structure join on table '{defaultTable}' has an empty expression. " +
                "Check the join configuration — both parent and child expressions are required.");
        }

        // A value with no dot is a bare column and gets qualified with the default table.
        if (!expression.Contains('.'))
        {
            return $"{esc(defaultTable)}.{esc(expression)}";
        }

        var parts = expression.Split('.');
        // Each segment is escaped separately. For example, "dbo.T.C" becomes
        // esc("dbo").esc("T").esc("C").
        return string.Join(".", parts.Select(esc));
    }


    // Computes IsAlert/IsOk dot visibility for all keyed aggregates on the
    // visible level and the levels below it, folding the results into `result`.
    // When any aggregate has analysis checks configured (newer model), dispatches to
    // ComputeAnalysisCheckDotsAsync instead of the legacy Value1/Value2/AlertCondition path.
    private async Task ComputeKeyedAggregateDotsAsync(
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
        var primaryKey   = currentLevel.PrimaryKeyField;
        var alias0       = "t0";
        var esc          = dc.Esc;
        var p            = dc.ParamPrefix;

        // With no row keys there is nothing to mark, and an empty IN () list would not be valid
        // SQL.
        if (!rowKeys.Any()) return;

        // Walks from the visible level down to the last level. Each lower level's aggregates are
        // grouped back onto the visible level's rows.
        for (int aggLevelIndex = levelIndex; aggLevelIndex < allLevels.Count; aggLevelIndex++)
        {
            var aggLevel  = allLevels[aggLevelIndex];
            var keyedAggs = await _configService.GetLevelKeyedAggregatesAsync(aggLevel.Level.LevelKey);
            var dotAggs   = keyedAggs
                .Where(k => k.ShowAlertDot || k.ShowOkDot)
                .OrderBy(k => k.Priority)
                .ToList();
            if (!dotAggs.Any()) continue;

            // ── Same-source chain detection ───────────────────────────
            // The aggregate is computed in ONE query over the chained JOIN
            // of the parent level → aggLevel. For that query to be valid
            // every level in the chain must resolve to the SAME data source.
            var chainLevels = Enumerable.Range(levelIndex, aggLevelIndex - levelIndex + 1)
                .Select(i => allLevels[i].Level).ToList();
            var commonDataSource = await ResolveCommonDataSourceAsync(template, chainLevels);
            bool chainSameSource = commonDataSource is not null;

            // Build join fragments for each level in the chain (only used
            // when chainSameSource is true). Aliases are positional
            // (t0=parent, tN=Nth child) because two chain levels can
            // both reference the same physical table.
            var joins = new System.Text.StringBuilder();
            bool broken = false;
            if (chainSameSource)
            {
                joins.AppendLine($"FROM {esc(currentLevel.Level.SchemaName)}.{esc(currentLevel.Level.TableName)} {alias0}");
                for (int level = levelIndex + 1; level <= aggLevelIndex; level++)
                {
                    var child       = allLevels[level];
                    // Aliases are relative to the visible level. For example, with levelIndex 1
                    // and level 3, the parent is t1 and the child is t2.
                    var parentAlias = $"t{level - levelIndex - 1}";
                    var childAlias  = $"t{level - levelIndex}";

                    // A level with no relationships cannot be joined to its parent, so the whole
                    // aggregated level is skipped.
                    if (!child.Relationships.Any())
                    {
                        broken = true;
                        break;
                    }

                    var conditions = string.Join(" AND ", child.Relationships.Select(r =>
                        $"{parentAlias}.{esc(r.ParentFieldExpression)} = {childAlias}.{esc(r.ChildFieldExpression)}"));
                    joins.AppendLine($"LEFT JOIN {esc(child.Level.SchemaName)}.{esc(child.Level.TableName)} {childAlias} ON {conditions}");
                }
                // This skips every dot aggregate on this level, including ones that would
                // otherwise go to the analysis-check path.
                if (broken) continue;
            }

            // The aggregated level's own alias within the chain.
            var aggAlias = aggLevelIndex == levelIndex ? alias0 : $"t{aggLevelIndex - levelIndex}";

            foreach (var config in dotAggs)
            {
                var checks = await _configService.GetAnalysisChecksAsync(config.KeyedAggregateKey);

                // When checks are configured they take precedence, and Value1/Value2 settings are
                // then ignored. Configs with neither checks nor both value fields produce no dots.
                if (checks.Any())
                {
                    // Newer model: structured checks → per-row evaluation.
                    await ComputeAnalysisCheckDotsAsync(
                        dc, currentLevel, allLevels, levelIndex, checks, config,
                        aggLevel, aggLevelIndex, template, result, parentFkConditions);
                }
                else if (!string.IsNullOrEmpty(config.Value1FieldName) && !string.IsNullOrEmpty(config.Value2FieldName))
                {
                    // Legacy model: Value1/Value2 + AlertCondition
                    //
                    // The single chained query only works on one source;
                    // when the chain crosses a source boundary, hand off
                    // to the cross-source path.
                    if (!chainSameSource)
                    {
                        await ComputeLegacyKeyedAggregateDotsCrossSourceAsync(
                            levelIndex, aggLevelIndex, rowKeys, template, currentLevel,
                            allLevels, templateKey, aggLevel, config, result);
                        // This moves on to the next config; the same-source query below is not
                        // attempted.
                        continue;
                    }

                    var value1Expr    = ResolveFieldExpression(config.Value1FieldName!, aggLevel.ComputedFields, aggAlias, esc);
                    var value2Expr    = ResolveFieldExpression(config.Value2FieldName!, aggLevel.ComputedFields, aggAlias, esc);
                    var keyFieldExpr  = ResolveFieldExpression(config.KeyFieldName,     aggLevel.ComputedFields, aggAlias, esc);
                    var v1Sum = $"SUM(CAST({value1Expr} AS {DecimalCastType(dc.ProviderType)}))";
                    var v2Sum = $"SUM(CAST({value2Expr} AS {DecimalCastType(dc.ProviderType)}))";

                    // An unrecognised AlertCondition becomes "1 = 0". Its groups then never alert
                    // and always count as OK.
                    var alertConditionSql = config.AlertCondition switch
                    {
                        "Value2ExceedsValue1"        => $"{v2Sum} > {v1Sum}",
                        "Value2MeetsOrExceedsValue1" => $"{v2Sum} >= {v1Sum}",
                        "Value2BelowValue1"          => $"{v2Sum} < {v1Sum}",
                        _                            => "1 = 0"
                    };

                    try
                    {
                        foreach (var chunk in ChunkList(rowKeys, 2000))
                        {
                            var paramNames = chunk.Select((_, i) => $"{p}pk{i}").ToList();
                            var paramList  = string.Join(", ", paramNames);

                            // A fresh command is created per chunk, so parameter names such as pk0
                            // never clash across chunks.
                            using var command = dc.Conn.CreateCommand();

                            // Apply level-1 FK filter per chunk so the
                            // result stays correct at any row count.
                            var dotPfkSql = AppendParentFkSql(
                                command, p, esc,
                                alias0,
                                parentFkConditions,
                                aggLevelIndex == levelIndex);

                            // Surface both the raw keyed-aggregate value (KeyValue) and
                            // the thresholded 0/1 (IsAlert/IsOk) per group. The legacy
                            // path uses 0/1 integer literals as a provider-agnostic
                            // equivalent of T-SQL's `THEN 1 ELSE 0 END`.
                            command.CommandText = $@"
                            SELECT {alias0}.{esc(primaryKey)},
                                   {keyFieldExpr} as KeyValue,
                                   {v1Sum} as V1Total,
                                   {v2Sum} as V2Total,
                                   CASE WHEN {alertConditionSql} THEN 1 ELSE 0 END as IsAlert,
                                   CASE WHEN NOT ({alertConditionSql}) THEN 1 ELSE 0 END as IsOk
                            {joins}
                            WHERE {alias0}.{esc(primaryKey)} IN ({paramList}){dotPfkSql}
                              AND {value1Expr} IS NOT NULL
                              AND {value2Expr} IS NOT NULL
                            GROUP BY {alias0}.{esc(primaryKey)}, {keyFieldExpr}";

                            for (int i = 0; i < chunk.Count; i++)
                                AddParam(command, paramNames[i], chunk[i]);

                            using var reader = await command.ExecuteReaderAsync();
                            while (await reader.ReadAsync())
                            {
                                // Tile state is keyed by the primary key's string form. Rows whose
                                // key is not already in result are ignored and never added.
                                var rowKeyStr = reader[primaryKey]?.ToString() ?? "";
                                if (result.ContainsKey(rowKeyStr))
                                {
                                    // A NULL group key is shown as "?" in the detail name and in
                                    // KeyFieldValue.
                                    var groupKey  = reader.IsDBNull(reader.GetOrdinal("KeyValue"))
                                        ? "?" : (reader["KeyValue"]?.ToString() ?? "?");
                                    // Within one group IsAlert and IsOk are complements, because
                                    // NULL values were filtered out. Across several groups or
                                    // configs, a row can carry both alert and OK details.
                                    var isAlert   = !reader.IsDBNull(reader.GetOrdinal("IsAlert")) && Convert.ToInt32(reader["IsAlert"]) == 1;
                                    var isOk      = !reader.IsDBNull(reader.GetOrdinal("IsOk"))    && Convert.ToInt32(reader["IsOk"])    == 1;
                                    var v1Total   = !reader.IsDBNull(reader.GetOrdinal("V1Total"))  ? Convert.ToDecimal(reader["V1Total"])  : 0m;
                                    var v2Total   = !reader.IsDBNull(reader.GetOrdinal("V2Total"))  ? Convert.ToDecimal(reader["V2Total"])  : 0m;

                                    var state = result[rowKeyStr];
                                    if (config.ShowAlertDot && isAlert)
                                    {
                                        var detail = new AlertDetail
                                        {
                                            DisplayName  = $"{config.DisplayName} — {groupKey}",
                                            LevelName    = aggLevel.Level.DisplayName,
                                            LevelKey     = aggLevel.Level.LevelKey,
                                            Value1Label  = config.Value1Label,
                                            Value2Label  = config.Value2Label,
                                            Value1Total  = v1Total,
                                            Value2Total  = v2Total,
                                            IsAlert      = true,
                                            AlertColor   = config.AlertColor ?? "#cc0000",
                                            KeyFieldName  = config.KeyFieldName,
                                            KeyFieldValue = groupKey,
                                            ShowOnDetail  = config.ShowOnDetail
                                        };
                                        state.AlertDetails.Add(detail);
                                        AddToAlertDetailsByColor(state, config.AlertColor ?? "#cc0000", detail);
                                    }
                                    if (config.ShowOkDot && isOk)
                                    {
                                        // HasOkDot is only ever set to true here, never cleared.
                                        // One OK group anywhere marks the row.
                                        state.HasOkDot = true;
                                        state.OkDetails.Add(new AlertDetail
                                        {
                                            DisplayName  = $"{config.DisplayName} — {groupKey}",
                                            LevelName    = aggLevel.Level.DisplayName,
                                            LevelKey     = aggLevel.Level.LevelKey,
                                            Value1Label  = config.Value1Label,
                                            Value2Label  = config.Value2Label,
                                            Value1Total  = v1Total,
                                            Value2Total  = v2Total,
                                            IsAlert      = false,
                                            KeyFieldName  = config.KeyFieldName,
                                            KeyFieldValue = groupKey,
                                            ShowOnDetail  = config.ShowOnDetail
                                        });
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // The log records which level and aggregate failed, then the exception is
                        // rethrown to the caller.
                        _logger.LogError(ex, "ComputeKeyedAggregateDotsAsync (legacy) failed for level {LevelKey} keyed aggregate {KeyedAggregateKey} ({DisplayName})",
                            aggLevel.Level.LevelKey, config.KeyedAggregateKey, config.DisplayName);
                        throw;
                    }
                }
            }
        }
    }

    // Opens a second ADO.NET handle of the same provider type on the
    // data source's connection string.
    private static async Task<DbConnection> OpenSecondaryConnectionAsync(DataConnection dc)
    {
        // The connection is built by reflection from the existing connection's runtime type, so
        // that type needs a constructor taking a connection string. The caller owns and must
        // dispose the returned connection.
        var clone = (DbConnection)Activator.CreateInstance(dc.Conn.GetType(), dc.ConnectionString)!;
        await clone.OpenAsync();
        return clone;
    }

    // Positional alias for a level relative to the current one: t0 for the
    // current level, tN for the Nth level below it and tpN for the Nth
    // level above it. Unknown levels fall back to t0.
    private string GetAliasForLevelExtended(List<DynamicLevel> allLevels, int currentLevelIndex, int targetLevelKey)
    {
        var targetIndex = allLevels.FindIndex(l => l.Level.LevelKey == targetLevelKey);
        // A level key that is not in allLevels falls back to the current level's alias.
        if (targetIndex < 0)
            return "t0";

        // Offset is the signed distance between levels. For example, with the current index at 2,
        // a target at index 4 gives "t2" and a target at index 0 gives "tp2".
        var offset = targetIndex - currentLevelIndex;
        if (offset == 0)
            return "t0";
        if (offset > 0)
            return $"t{offset}";
        return $"tp{-offset}";
    }

    // Positional alias for a level below the current one; the current level,
    // levels above it and unknown levels all map to t0.
    private string GetAliasForLevel(List<DynamicLevel> allLevels, int currentLevelIndex, int targetLevelKey)
    {
        var targetIndex = allLevels.FindIndex(l => l.Level.LevelKey == targetLevelKey);
        if (targetIndex < 0)
            return "t0";

        var offset = targetIndex - currentLevelIndex;
        // Only levels below the current one get their own alias. Levels above are folded onto t0.
        if (offset > 0)
            return $"t{offset}";
        return "t0";
    }

    // Files an alert detail under its colour group, creating the group on
    // first use.
    private static void AddToAlertDetailsByColor(TileState state, string color, AlertDetail detail)
    {
        // The search is linear and compares colours with exact string equality. Groups keep the
        // order in which each colour first appeared.
        var index = state.AlertDetailsByColor.FindIndex(g => g.Item1 == color);
        if (index >= 0)
        {
            state.AlertDetailsByColor[index].Item2.Add(detail);
            return;
        }

        state.AlertDetailsByColor.Add((color, new List<AlertDetail> { detail }));
    }
}
