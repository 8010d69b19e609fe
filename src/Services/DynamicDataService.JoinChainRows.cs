/*
 * Builds and runs SQL at runtime to read rows for configured template levels: a chained INNER JOIN
 * from an anchor row to a deeper level, the distinct values of one column, one page of a level's
 * rows with a total count, and side-structure rows for a current row. Each public method first
 * loads the template through _configService and resolves a data source, returning an empty result
 * if either is missing. The queries built here quote identifiers with the connection's Esc
 * function and bind values as parameters named with ParamPrefix. Rows come back as DynamicRow
 * objects whose Fields map column names to values, with database nulls stored as null. The
 * join-chain method falls back to level-by-level GetRowsForParentsAsync calls when
 * ResolveCommonDataSourceAsync finds no single data source for the chain.
 */
using System.Data;
using System.Text;
using Microsoft.Extensions.Logging;
using VisualNavigator.ConfigModels;

namespace VisualNavigator.Services;

public partial class DynamicDataService
{
    /// <summary>
    /// Chain query: fetch all rows of targetLevel reachable from anchorRow through the intermediate
    /// levels between anchorLevelIndex and targetLevelIndex in the current navigation path.
    ///
    /// This uses INNER JOINs from the anchor level's data table through each intermediate level
    /// to the target.
    ///
    /// For example, path [Customer(0), Order(1), OrderItem(2), Warehouse(3)]:
    ///   anchorLevelIndex=2 (OrderItem), targetLevelIndex=3 (Warehouse)
    ///   SQL: SELECT t1.* FROM order_items t0
    ///        INNER JOIN warehouse t1 ON t0.warehouseId = t1.warehouseId
    ///        WHERE t0.orderItemId = @anchorKey
    /// </summary>
    public async Task<List<DynamicRow>> GetRowsViaJoinChainAsync(
        int templateKey,
        List<DynamicLevel> allLevels,
        int anchorLevelIndex,
        int targetLevelIndex,
        DynamicRow anchorRow)
    {
        var result = new List<DynamicRow>();
        // The anchor must sit above the target in the path; equal or reversed indexes return an
        // empty list without any database call.
        if (targetLevelIndex <= anchorLevelIndex) return result;

        var template = await _configService.GetTemplateAsync(templateKey);
        if (template == null) return result;

        // Levels from anchor to target inclusive
        var chainLevels = Enumerable.Range(anchorLevelIndex, targetLevelIndex - anchorLevelIndex + 1)
            .Select(i => allLevels[i].Level).ToList();

        var dataSource = await ResolveCommonDataSourceAsync(template, chainLevels);
        if (dataSource == null)
        {
            // Mixed data sources across databases — fall back to level-by-level traversal.
            return await GetRowsViaJoinChainFallbackAsync(templateKey, allLevels, anchorLevelIndex, targetLevelIndex, anchorRow);
        }

        var anchorLevel = allLevels[anchorLevelIndex];
        var targetLevel = allLevels[targetLevelIndex];
        var alias0      = "t0";
        // Aliases count from t0 at the anchor, so level i gets t{i - anchorLevelIndex}; with
        // anchor 2 and target 3 the target alias is t1.
        var targetAlias = $"t{targetLevelIndex - anchorLevelIndex}";

        // Collect all target fields we need
        var allFields = targetLevel.TileFields
            .Concat(targetLevel.TooltipFields)
            .Concat(targetLevel.Indicators.Select(i => new ConfigTemplateLevelField { FieldName = i.FieldName, DisplayName = i.DisplayName }))
            .GroupBy(f => f.FieldName)
            .Select(g => g.First())
            .ToList();

        // The primary key is put first in the select list when it is not already requested, so
        // returned rows carry the key that a later anchor lookup reads from Fields.
        if (!string.IsNullOrEmpty(targetLevel.PrimaryKeyField) && !allFields.Any(f => f.FieldName == targetLevel.PrimaryKeyField))
        {
            allFields.Insert(0, new ConfigTemplateLevelField { FieldName = targetLevel.PrimaryKeyField, DisplayName = targetLevel.PrimaryKeyField });
        }

        // Also include any relationship child expressions from the target level itself
        foreach (var rel in targetLevel.Relationships)
        {
            // Grouping by FieldName above keeps the first occurrence, so a tile field wins over a
            // tooltip or indicator field of the same name; relationship columns are then added
            // only if still absent.
            if (!allFields.Any(f => f.FieldName == rel.ChildFieldExpression))
                allFields.Add(new ConfigTemplateLevelField { FieldName = rel.ChildFieldExpression, DisplayName = rel.ChildFieldExpression });
        }

        // The connection is disposed when the method returns, after the reader and command below.
        await using var dc = await CreateConnectionAsync(dataSource);
        var esc = dc.Esc;
        var prefix = ParamPrefix(dataSource);

        // SELECT list: use t{targetIndex}.{field} for the target level's fields
        var fieldList = string.Join(", ", allFields.Select(f => ResolveFieldExpression(f.FieldName, targetLevel.ComputedFields, targetAlias, esc) + " AS " + esc(f.FieldName)));

        // Build FROM + INNER JOINs from anchor level to target level
        var sb = new StringBuilder();
        // The anchor level's table is the root of the join as t0; every later level hangs off the
        // alias of the level before it.
        string fromTable = $"{esc(anchorLevel.Level.SchemaName)}.{esc(anchorLevel.Level.TableName)}";
        sb.AppendLine($"FROM {fromTable} {alias0}");

        // With anchor 1 and target 3 this runs for i = 2 (t0 joined to t1) and i = 3 (t1 joined to
        // t2), ending at the target alias.
        for (int i = anchorLevelIndex + 1; i <= targetLevelIndex; i++)
        {
            var lvl         = allLevels[i];
            var parentAlias = $"t{i - anchorLevelIndex - 1}"; // previous level
            var childAlias  = $"t{i - anchorLevelIndex}";     // current level

            var rels = lvl.Relationships;
            // Any level in the chain without relationships ends the method with an empty list
            // before a query runs; the fallback is not used here.
            if (!rels.Any()) return result; // can't join without a relationship

            // Several relationships on one level become a composite join combined with AND; each
            // parent field is read on the previous alias and each child field on the current one.
            var joinCond = string.Join(" AND ", rels.Select(r =>
                $"{parentAlias}.{esc(r.ParentFieldExpression)} = {childAlias}.{esc(r.ChildFieldExpression)}"));

            sb.AppendLine($"INNER JOIN {esc(lvl.Level.SchemaName)}.{esc(lvl.Level.TableName)} {childAlias} ON {joinCond}");
        }

        // WHERE on anchor row's PK
        var anchorKey = anchorRow.Fields.TryGetValue(anchorLevel.PrimaryKeyField, out var ak) ? ak : null;
        // A missing or null anchor key returns an empty list; this check comes after the joins are
        // built, so the SQL text is discarded.
        if (anchorKey == null) return result;

        // The WHERE restricts t0 to the anchor row's primary key; the placeholder name must match
        // the prefix + "anchorKey" name bound below.
        var sql = $"""
            SELECT {fieldList}
            {sb}
            WHERE {alias0}.{esc(anchorLevel.PrimaryKeyField)} = {prefix}anchorKey
            """;

        try
        {
            await using var command = dc.Conn.CreateCommand();
            command.CommandText = sql;
            AddParam(command, prefix + "anchorKey", anchorKey);
            await using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                var row = new DynamicRow();
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    var colName = reader.GetName(i);
                    // Keys are the column names the reader reports, which are the AS aliases from
                    // fieldList; DBNull becomes null.
                    row.Fields[colName] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                }
                result.Add(row);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "GetRowsViaJoinChainAsync failed for template {TemplateKey} anchor level {AnchorLevelIndex} target level {TargetLevelIndex}",
                templateKey, anchorLevelIndex, targetLevelIndex);
            // The bare throw rethrows after logging, keeping the original stack trace for the
            // caller.
            throw;
        }

        return result;
    }

    /// <summary>
    /// Walks the path one level at a time, replacing current with the rows of level i whose parents
    /// are the previous step's rows. With anchor 1 and target 3 it makes two calls: level 2 with
    /// [anchorRow] as parents, then level 3 with those level-2 rows. The level after i, or null at
    /// the end of the path, is passed as childLevel.
    /// </summary>
    private async Task<List<DynamicRow>> GetRowsViaJoinChainFallbackAsync(
        int templateKey,
        List<DynamicLevel> allLevels,
        int anchorLevelIndex,
        int targetLevelIndex,
        DynamicRow anchorRow)
    {
        var current = new List<DynamicRow> { anchorRow };
        for (int i = anchorLevelIndex + 1; i <= targetLevelIndex; i++)
        {
            var currentLevel = allLevels[i];
            var parentLevel  = allLevels[i - 1];
            var childLevel   = i + 1 < allLevels.Count ? allLevels[i + 1] : null;
            current          = await GetRowsForParentsAsync(templateKey, currentLevel, parentLevel, current, childLevel, null);
            // An empty step returns at once, since no deeper level can be reached from no parents.
            if (!current.Any()) return new List<DynamicRow>();
        }
        return current;
    }

    /// <summary>
    /// Returns the distinct non-null values of one column of the level's table as strings. The
    /// values can be narrowed to the children of parentRow through the level's relationships and by
    /// the active filters, with fieldName also passed to AppendActiveFilterConditions as its last
    /// argument.
    /// </summary>
    public async Task<List<string>> GetDistinctValuesAsync(
        int templateKey,
        DynamicLevel level,
        string fieldName,
        DynamicLevel? parentLevel = null,
        DynamicRow? parentRow = null,
        List<ActiveFilter>? activeFilters = null)
    {
        var template = await _configService.GetTemplateAsync(templateKey);
        if (template == null) return new List<string>();
        var dataSource = await GetLevelDataSourceAsync(template, level.Level);
        if (dataSource == null) return new List<string>();

        await using var dc = await CreateConnectionAsync(dataSource);
        var esc   = dc.Esc;
        var prefix = ParamPrefix(dataSource);
        // Starting with IS NOT NULL means every later condition can be appended with a plain AND.
        string? where = $"WHERE t0.{esc(fieldName)} IS NOT NULL";
        // Parameters are added straight to this command as conditions are built, so it has to
        // exist before the WHERE text.
        using var command = dc.Conn.CreateCommand();

        if (parentRow != null && parentLevel != null && level.Relationships.Any())
        {
            var parentConditions = new List<string>();
            foreach (var rel in level.Relationships)
            {
                // JoinOrder keeps each relationship's parameter name distinct; with a prefix of @
                // and JoinOrder 1 the name is @parent_1.
                var paramName = $"{prefix}parent_{rel.JoinOrder}";
                // A parent field missing from the row binds null, and since = NULL is never true
                // in SQL, no values are returned for that parent.
                var value = parentRow.Fields.TryGetValue(rel.ParentFieldExpression, out var v) ? v : null;
                parentConditions.Add($"t0.{esc(rel.ChildFieldExpression)} = {paramName}");
                AddParam(command, paramName, value);
            }
            where += " AND " + string.Join(" AND ", parentConditions);
        }

        if (activeFilters != null)
        {
            var filterConditions = new List<string>();
            AppendActiveFilterConditions(activeFilters, "t0", prefix, esc, filterConditions,
                (name, value) => AddParam(command, name, value), fieldName);
            if (filterConditions.Any())
                where += " AND " + string.Join(" AND ", filterConditions);
        }

        // Sorting uses the raw column, so numbers keep numeric order (2 before 10) even though
        // they are converted to strings afterwards.
        var sql = $"SELECT DISTINCT t0.{esc(fieldName)}\n                     FROM {esc(level.Level.SchemaName)}.{esc(level.Level.TableName)} t0\n                     {where}\n                     ORDER BY t0.{esc(fieldName)}";

        var values = new List<string>();
        try
        {
            command.CommandText = sql;
            await using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
                values.Add(reader.GetValue(0).ToString() ?? "");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "GetDistinctValuesAsync failed for template {TemplateKey} level {LevelKey} field {FieldName}",
                templateKey, level.Level.LevelKey, fieldName);
            throw;
        }

        return values;
    }

    /// <summary>
    /// Returns one page of the level's rows plus the number of rows matching the same conditions
    /// across all pages. pageNumber is 1-based: page 3 with pageSize 20 gives offset 40, which
    /// returns rows 41 to 60 of the ordered result.
    /// </summary>
    public async Task<(List<DynamicRow> Rows, int TotalCount)> GetRowsPagedAsync(
        int templateKey,
        DynamicLevel currentLevel,
        DynamicLevel? parentLevel,
        DynamicRow? parentRow,
        List<ActiveFilter>? activeFilters,
        int pageNumber,
        int pageSize,
        DynamicLevel? childLevel = null)
    {
        var template = await _configService.GetTemplateAsync(templateKey);
        if (template == null) return (new List<DynamicRow>(), 0);
        var dataSource = await GetLevelDataSourceAsync(template, currentLevel.Level);
        if (dataSource == null) return (new List<DynamicRow>(), 0);

        var allFields = currentLevel.TileFields
            .Concat(currentLevel.TooltipFields)
            .Concat(currentLevel.ListFields)
            .Concat(currentLevel.Indicators.Select(i => new ConfigTemplateLevelField { FieldName = i.FieldName, DisplayName = i.DisplayName }))
            .GroupBy(f => f.FieldName)
            .Select(g => g.First())
            .ToList();

        if (!string.IsNullOrEmpty(currentLevel.PrimaryKeyField) && !allFields.Any(f => f.FieldName == currentLevel.PrimaryKeyField))
        {
            allFields.Insert(0, new ConfigTemplateLevelField { FieldName = currentLevel.PrimaryKeyField, DisplayName = currentLevel.PrimaryKeyField });
        }

        foreach (var rel in currentLevel.Relationships)
        {
            if (!allFields.Any(f => f.FieldName == rel.ChildFieldExpression))
                allFields.Add(new ConfigTemplateLevelField { FieldName = rel.ChildFieldExpression, DisplayName = rel.ChildFieldExpression } );
        }

        // The child level's parent-side columns are selected too, so each returned row holds the
        // values needed to query its children.
        if (childLevel != null)
        {
            foreach (var rel in childLevel.Relationships)
            {
                if (!allFields.Any(f => f.FieldName == rel.ParentFieldExpression))
                    allFields.Add(new ConfigTemplateLevelField { FieldName = rel.ParentFieldExpression, DisplayName = rel.ParentFieldExpression });
            }
        }

        AddMeasureOperandColumns(allFields, currentLevel.ComputedFields);

        await using var dc = await CreateConnectionAsync(dataSource);
        {
            var esc   = dc.Esc;
            var prefix = ParamPrefix(dataSource);
            var fieldList = string.Join(", ", allFields.Select(f => ResolveFieldExpression(f.FieldName, currentLevel.ComputedFields, "t0", esc) + " AS " + esc(f.FieldName)));
            string? where = null;
            // Conditions record their parameters here instead of on a command, so the same values
            // can be bound to both the count command and the data command.
            var paramSnapshot = new List<(string name, object? value)>();

            if (parentRow != null && parentLevel != null && currentLevel.Relationships.Any())
            {
                var parentConditions = new List<string>();
                foreach (var rel in currentLevel.Relationships)
                {
                    var paramName = $"{prefix}parent_{rel.JoinOrder}";
                    var value = parentRow.Fields.TryGetValue(rel.ParentFieldExpression, out var v) ? v : null;
                    parentConditions.Add($"t0.{esc(rel.ChildFieldExpression)} = {paramName}");
                    paramSnapshot.Add((paramName, value));
                }
                where = "WHERE " + string.Join(" AND ", parentConditions);
            }

            if (activeFilters != null && activeFilters.Any())
            {
                var filterConditions = new List<string>();
                AppendActiveFilterConditions(activeFilters, "t0", prefix, esc, filterConditions, (name, value) => paramSnapshot.Add((name, value)), null);
                if (filterConditions.Any())
                    where = string.IsNullOrEmpty(where) ? "WHERE " + string.Join(" AND ", filterConditions) : where + " AND " + string.Join(" AND ", filterConditions);
            }

            var fromTable = $"{esc(currentLevel.Level.SchemaName)}.{esc(currentLevel.Level.TableName)} t0";
            // OFFSET and FETCH need an ORDER BY on some databases; without a primary key it falls
            // back to ORDER BY 1, the first selected column.
            var orderByExpr = string.IsNullOrWhiteSpace(currentLevel.PrimaryKeyField)
                ? "1"
                : "t0." + esc(currentLevel.PrimaryKeyField);
            var offset      = (pageNumber - 1) * pageSize;

            // The count uses the same FROM and WHERE but no ORDER BY or paging, so it covers every
            // matching row.
            var countSql = $"SELECT COUNT(*) FROM {fromTable} {where}";
            var dataSql  = $"""
                SELECT {fieldList}
                  FROM {fromTable}
                  {where}
                  ORDER BY {orderByExpr}
                  OFFSET {prefix}offset ROWS FETCH NEXT {prefix}pageSize ROWS ONLY
                """;

            var rows = new List<DynamicRow>();
            var totalCount = 0;

            try
            {
                await using var countCmd = dc.Conn.CreateCommand();
                countCmd.CommandText = countSql;
                foreach (var (paramName, paramValue) in paramSnapshot)
                    AddParam(countCmd, paramName, paramValue);
                var countObj = await countCmd.ExecuteScalarAsync();
                // A null or DBNull scalar counts as 0; Convert.ToInt32 also accepts the wider
                // integer types some providers return for COUNT(*).
                totalCount = countObj == null || countObj is DBNull ? 0 : Convert.ToInt32(countObj);

                await using var dataCmd = dc.Conn.CreateCommand();
                dataCmd.CommandText = dataSql;
                foreach (var (paramName, paramValue) in paramSnapshot)
                    AddParam(dataCmd, paramName, paramValue);
                // The paging values are bound only on the data command, since the count query has
                // no such placeholders.
                AddParam(dataCmd, prefix + "offset", offset);
                AddParam(dataCmd, prefix + "pageSize", pageSize);
                await using var reader = await dataCmd.ExecuteReaderAsync();

                while (await reader.ReadAsync())
                {
                    var row = new DynamicRow();
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        var colName = reader.GetName(i);
                        row.Fields[colName] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                    }
                    rows.Add(row);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "GetRowsPagedAsync failed for template {TemplateKey} level {LevelKey} ({SchemaName}.{TableName}) page {PageNumber}",
                    templateKey, currentLevel.Level.LevelKey, currentLevel.Level.SchemaName, currentLevel.Level.TableName, pageNumber);
                throw;
            }

            return (rows, totalCount);
        }
    }

    /// <summary>
    /// Produces one result per side structure configured for the level, in DisplayOrder, each keyed
    /// by the current row's value in the structure's ParentKeyField. The data source comes from the
    /// template's DataSourceKey rather than from a level, and a single connection is shared by
    /// every fetch.
    /// </summary>
    public async Task<List<SideStructureResult>> GetSideStructureDataAsync(
        int templateKey, int levelKey, DynamicRow currentRow,
        Dictionary<int, int>? pageByStructure = null)
    {
        var template = await _configService.GetTemplateAsync(templateKey);
        if (template == null) return new List<SideStructureResult>();
        var dataSource = await _configService.GetDataSourceAsync(template.DataSourceKey);
        if (dataSource == null) return new List<SideStructureResult>();

        var structures = await _configService.GetLevelSideStructuresAsync(levelKey);
        if (!structures.Any()) return new List<SideStructureResult>();

        var results = new List<SideStructureResult>();
        await using var dc = await CreateConnectionAsync(dataSource);
        {
            foreach (var structure in structures.OrderBy(s => s.DisplayOrder))
            {
                object? parentKeyValue = null;
                if (!string.IsNullOrWhiteSpace(structure.ParentKeyField))
                    currentRow.Fields.TryGetValue(structure.ParentKeyField, out parentKeyValue);

                // A blank key field or a missing or null key value still adds a result with empty
                // rows and children, so every structure keeps its place in the output.
                if (parentKeyValue == null)
                {
                    results.Add(new SideStructureResult { Structure = structure, Rows = new List<DynamicRow>(), Children = new List<SideStructureResult>() });
                    continue;
                }

                // Pages are tracked per SideStructureKey; a structure not in the dictionary, or a
                // null dictionary, starts at page 1.
                var currentPage = pageByStructure != null && pageByStructure.TryGetValue(structure.SideStructureKey, out var p) ? p : 1;
                var fetched = await FetchSideStructureAsync(dc, structure, new List<object?> { parentKeyValue }, currentPage, SideStructurePageSize);
                results.Add(fetched);
            }

            return results;
        }
    }
}
