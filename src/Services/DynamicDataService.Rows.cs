using VisualNavigator.ConfigModels;

namespace VisualNavigator.Services;

/// <summary>
/// Central database service. Opens connections against a tile's <see cref="ConfigDataSource"/>
/// and loads rows for each dashboard level.
/// </summary>
public partial class DynamicDataService
{
    /// <summary>Appends WHERE conditions and their parameters for a set of active filters.
    /// <paramref name="excludeFieldName"/> skips the filter bound to that field.</summary>
    private static void AppendActiveFilterConditions(
        IEnumerable<ActiveFilter> filters, string alias, string paramPrefix,
        Func<string, string> esc, List<string> conditions, Action<string, object?> addParam,
        string? excludeFieldName = null)
    {
        foreach (var f in filters)
        {
            // A filter on excludeFieldName adds neither a condition nor a parameter.
            if (excludeFieldName != null && f.FieldName == excludeFieldName) continue;
            var col = $"{alias}.{esc(f.FieldName)}";
            // FilterKey keeps parameter names distinct between filters. Range filters add _from
            // and _to suffixes to this name.
            var pName = $"{paramPrefix}filter_{f.FilterKey}";

            switch (f.FilterType)
            {
                case "Text":
                    // Oracle has no ILIKE — use LIKE (case-sensitive depends on DB collation).
                    conditions.Add($"{col} LIKE {pName}");
                    // The value is wrapped in % wildcards, so the filter matches any substring.
                    addParam(pName, $"%{f.Value}%");
                    break;

                // Dropdown is an exact equality match against the stored value.
                case "Dropdown":
                    conditions.Add($"{col} = {pName}");
                    addParam(pName, f.Value);
                    break;

                case "Boolean":
                    // A value that does not parse as a boolean adds no condition, so the filter is
                    // ignored.
                    if (bool.TryParse(f.Value?.ToString(), out var bv))
                    {
                        conditions.Add($"{col} = {pName}");
                        addParam(pName, bv);  // AddParam binds 0/1 for MSSQL and Oracle
                    }
                    break;

                case "DateRange":
                    // Both bounds are inclusive and either may be absent. With neither set, the
                    // filter adds nothing.
                    if (f.Value != null)
                    {
                        var fromP = pName + "_from";
                        conditions.Add($"{col} >= {fromP}");
                        addParam(fromP, f.Value);
                    }
                    if (f.ValueTo != null)
                    {
                        var toP = pName + "_to";
                        conditions.Add($"{col} <= {toP}");
                        addParam(toP, f.ValueTo);
                    }
                    break;

                case "NumericRange":
                    // Same inclusive, optional bounds as DateRange, reusing the _from and _to
                    // suffixes.
                    if (f.Value != null)
                    {
                        var minP = pName + "_from";
                        conditions.Add($"{col} >= {minP}");
                        addParam(minP, f.Value);
                    }
                    if (f.ValueTo != null)
                    {
                        var maxP = pName + "_to";
                        conditions.Add($"{col} <= {maxP}");
                        addParam(maxP, f.ValueTo);
                    }
                    break;
            }
        }
    }

    /// <summary>
    /// Fetches all rows for a level, scoped to the parent row via relationship joins.
    /// Query is built with the client's data source engine (aliasing, quoting, parameters).
    /// </summary>
    public async Task<List<DynamicRow>> GetRowsAsync(
        int templateKey,
        DynamicLevel currentLevel,
        DynamicLevel? parentLevel,
        DynamicRow? parentRow,
        List<ActiveFilter>? activeFilters = null,
        DynamicLevel? childLevel = null,
        int? maxRows = null)
    {
        var template = await _configService.GetTemplateAsync(templateKey);
        if (template == null) return [];

        var dataSource = await GetLevelDataSourceAsync(template, currentLevel.Level);
        if (dataSource == null) return [];

        // Build select list steered by level config (include fields needed by child relationships)
        var allFields = currentLevel.TileFields
            .Concat(currentLevel.TooltipFields)
            // Include indicator fields — they must be in the SELECT list to be readable
            .Concat(currentLevel.Indicators.Select(i => new ConfigTemplateLevelField
            {
                FieldName   = i.FieldName,
                DisplayName = i.DisplayName
            }))
            .GroupBy(f => f.FieldName)
            .Select(g => g.First())
            .ToList();

        // Ensure the explicitly configured Level.PrimaryKeyField is always in the SELECT list.
        if (!string.IsNullOrEmpty(currentLevel.PrimaryKeyField) &&
            !allFields.Any(f => f.FieldName == currentLevel.PrimaryKeyField))
        {
            // The primary key is inserted at position 0, so it is the first column selected.
            allFields.Insert(0, new ConfigTemplateLevelField
            {
                FieldName   = currentLevel.PrimaryKeyField,
                DisplayName = currentLevel.PrimaryKeyField
            });
        }

        // Always include relationship ChildFieldExpression columns in SELECT
        foreach (var rel in currentLevel.Relationships)
        {
            // Relationship columns are selected even if no tile shows them, so that rows can be
            // matched to their parent.
            if (!allFields.Any(f => f.FieldName == rel.ChildFieldExpression))
            {
                allFields.Add(new ConfigTemplateLevelField
                {
                    FieldName = rel.ChildFieldExpression,
                    DisplayName = rel.ChildFieldExpression
                });
            }
        }

        // Also include ParentFieldExpression from the CHILD level so we can match rows later
        if (childLevel != null)
        {
            foreach (var rel in childLevel.Relationships)
            {
                // The child level's parent-side columns are added so the next level down can be
                // joined from these rows.
                if (!allFields.Any(f => f.FieldName == rel.ParentFieldExpression))
                {
                    allFields.Add(new ConfigTemplateLevelField
                    {
                        FieldName = rel.ParentFieldExpression,
                        DisplayName = rel.ParentFieldExpression
                    });
                }
            }
        }

        // Force-select every column the level's computed fields reference.
        AddMeasureOperandColumns(allFields, currentLevel.ComputedFields);

        await using var dc = await CreateConnectionAsync(dataSource);
        var esc = dc.Esc;
        var p = ParamPrefix(dataSource);

        // Each column is aliased to its FieldName, including computed expressions. This makes the
        // reader's column names match the configured field names.
        var fieldList = string.Join(", ", allFields.Select(f =>
            ResolveFieldExpression(f.FieldName, currentLevel.ComputedFields, "t0", esc) + " AS " + esc(f.FieldName)));

        // Build WHERE clause for relationship joins to parent
        var whereClause = "";
        await using var cmd = dc.Conn.CreateCommand();
        // Without a parent row, a parent level or relationships, only the active filters scope the
        // query. With no filters either, the whole table is read.
        if (parentRow != null && parentLevel != null && currentLevel.Relationships.Any())
        {
            var conditions = new List<string>();

            foreach (var rel in currentLevel.Relationships)
            {
                // Each parameter name comes from JoinOrder. If the parent row lacks the field,
                // null is bound for it.
                var paramName = $"{p}parent_{rel.JoinOrder}";
                var parentValue = parentRow.Fields.TryGetValue(rel.ParentFieldExpression, out var pv) ? pv : null;
                conditions.Add($"t0.{esc(rel.ChildFieldExpression)} = {paramName}");
                AddParam(cmd, paramName, parentValue);
            }

            whereClause = "WHERE " + string.Join(" AND ", conditions);
        }

        // Add active filter conditions (applicable to any level)
        if (activeFilters != null && activeFilters.Any())
        {
            var filterConds = new List<string>();
            AppendActiveFilterConditions(activeFilters, "t0", p, esc, filterConds, (n, v) => AddParam(cmd, n, v));

            if (filterConds.Any())
            {
                // Filter conditions are ANDed onto the parent scope, so they narrow it and never
                // widen it.
                whereClause = string.IsNullOrEmpty(whereClause)
                    ? "WHERE " + string.Join(" AND ", filterConds)
                    : whereClause + " AND " + string.Join(" AND ", filterConds);
            }
        }

        // Schema and table names are quoted with the connection's escaper, like the column names.
        var sql = $"SELECT {fieldList} FROM {esc(currentLevel.Level.SchemaName)}.{esc(currentLevel.Level.TableName)} t0 {whereClause}";
        var rows = new List<DynamicRow>();

        try
        {
            cmd.CommandText = sql;
            await using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                var dynRow = new DynamicRow();
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    var name = reader.GetName(i);
                    // Normalise DBNull to null.
                    var raw = reader.IsDBNull(i) ? null : reader.GetValue(i);
                    // If two columns share a name, the later one overwrites the earlier in Fields.
                    dynRow.Fields[name] = raw;
                }
                rows.Add(dynRow);

                // Optional row cap chosen by the caller (null = unbounded).
                if (maxRows.HasValue && rows.Count > maxRows.Value)
                {
                    break;
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "GetRowsAsync failed for template {TemplateKey} level {LevelKey} ({SchemaName}.{TableName})",
                templateKey, currentLevel.Level.LevelKey, currentLevel.Level.SchemaName, currentLevel.Level.TableName);
            // The error is logged with the level's table, then rethrown so the caller still sees
            // the failure.
            throw;
        }

        return rows;
    }

    /// <summary>
    /// Batched parent-scoped fetch. Given a pre-loaded set of parent rows, returns every
    /// child row that matches ANY of those parents in a single query (SQL: WHERE
    /// (childKeyA = @p0A AND childKeyB = @p0B) OR (childKeyA = @p1A AND childKeyB = @p1B) OR ...).
    ///
    /// One query per chunk of parents instead of one per parent row, with the
    /// chunk size bounded below SQL Server's 2100-parameter limit.
    /// </summary>
    public async Task<List<DynamicRow>> GetRowsForParentsAsync(
        int templateKey,
        DynamicLevel childLevel,
        DynamicLevel parentLevel,
        List<DynamicRow> parentRows,
        DynamicLevel? grandchildLevel = null,
        IEnumerable<string>? extraFieldNames = null)
    {
        // An empty parent list returns before any template lookup or connection.
        if (!parentRows.Any()) return [];

        var template = await _configService.GetTemplateAsync(templateKey);
        if (template == null) return [];

        var dataSource = await GetLevelDataSourceAsync(template, childLevel.Level);
        if (dataSource == null) return [];

        // Ordering by JoinOrder fixes the tuple positions. Position j in each tuple must line up
        // with relationships[j] both when the values are gathered and when they are bound.
        var relationships = childLevel.Relationships.OrderBy(r => r.JoinOrder).ToList();
        // Without relationships nothing ties child rows to the parents, so an empty list is
        // returned.
        if (!relationships.Any()) return [];

        // Same field list logic as GetRowsAsync so tile/tooltip/indicator fields are present.
        var allFields = childLevel.TileFields
            .Concat(childLevel.TooltipFields)
            .Concat(childLevel.Indicators.Select(i => new ConfigTemplateLevelField
            {
                FieldName   = i.FieldName,
                DisplayName = i.DisplayName
            }))
            .GroupBy(f => f.FieldName)
            .Select(g => g.First())
            .ToList();

        if (!string.IsNullOrEmpty(childLevel.PrimaryKeyField) &&
            !allFields.Any(f => f.FieldName == childLevel.PrimaryKeyField))
        {
            allFields.Insert(0, new ConfigTemplateLevelField
            {
                FieldName   = childLevel.PrimaryKeyField,
                DisplayName = childLevel.PrimaryKeyField
            });
        }

        foreach (var rel in childLevel.Relationships)
        {
            if (!allFields.Any(f => f.FieldName == rel.ChildFieldExpression))
                allFields.Add(new ConfigTemplateLevelField { FieldName = rel.ChildFieldExpression, DisplayName = rel.ChildFieldExpression });
        }

        if (grandchildLevel != null)
        {
            foreach (var rel in grandchildLevel.Relationships)
            {
                if (!allFields.Any(f => f.FieldName == rel.ParentFieldExpression))
                    allFields.Add(new ConfigTemplateLevelField { FieldName = rel.ParentFieldExpression, DisplayName = rel.ParentFieldExpression });
            }
        }

        // Extra fields requested by the caller are always selected.
        if (extraFieldNames != null)
        {
            foreach (var fieldName in extraFieldNames)
            {
                if (!allFields.Any(f => f.FieldName == fieldName))
                    allFields.Add(new ConfigTemplateLevelField { FieldName = fieldName, DisplayName = fieldName });
            }
        }

        // Force-select every column the level's computed fields reference.
        AddMeasureOperandColumns(allFields, childLevel.ComputedFields);

        // Gather unique parent join-value tuples
        var parentJoinValues = new List<object?[]>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var pr in parentRows)
        {
            var tuple = new object?[relationships.Count];
            var valid = true;
            for (int i = 0; i < relationships.Count; i++)
            {
                var rel = relationships[i];
                pr.Fields.TryGetValue(rel.ParentFieldExpression, out var v);
                // A parent missing any join value is dropped entirely. An equality test against
                // NULL matches no rows anyway, so keeping it would only add parameters.
                if (v == null) { valid = false; break; }
                tuple[i] = v;
            }
            if (!valid) continue;
            // The dedupe key joins the tuple's string forms with the unit separator, so ("a","bc")
            // and ("ab","c") give different keys. Parents that share a join tuple add only one OR
            // clause.
            var key = string.Join("\u001F", tuple.Select(v => v?.ToString() ?? ""));
            if (seen.Add(key)) parentJoinValues.Add(tuple);
        }

        // If every parent lacked a join value, no connection is opened and no query runs.
        if (!parentJoinValues.Any()) return [];

        await using var dc = await CreateConnectionAsync(dataSource);
        var esc = dc.Esc;
        var p = ParamPrefix(dataSource);

        var fieldList = string.Join(", ", allFields.Select(f =>
            ResolveFieldExpression(f.FieldName, childLevel.ComputedFields, "t0", esc) + " AS " + esc(f.FieldName)));

        var allRows = new List<DynamicRow>();
        // Stays below SQL Server's 2100-parameter limit.
        int maxTuplesPerChunk = Math.Max(1, 2000 / relationships.Count);

        foreach (var chunk in ChunkList(parentJoinValues, maxTuplesPerChunk))
        {
            var orClauses = new List<string>();
            // Each chunk gets its own command. That way the key_i_j parameter names can restart at
            // zero without clashing with the previous chunk's parameters.
            await using var cmd = dc.Conn.CreateCommand();

            for (int i = 0; i < chunk.Count; i++)
            {
                var perTuple = new List<string>();
                for (int j = 0; j < relationships.Count; j++)
                {
                    var rel = relationships[j];
                    // The tuple index i and relationship index j make every parameter name unique
                    // within one chunk's command.
                    var pName = $"{p}key_{i}_{j}";
                    perTuple.Add($"t0.{esc(rel.ChildFieldExpression)} = {pName}");
                    AddParam(cmd, pName, chunk[i][j]);
                }
                orClauses.Add("(" + string.Join(" AND ", perTuple) + ")");
            }

            var sql = $"SELECT {fieldList} FROM {esc(childLevel.Level.SchemaName)}.{esc(childLevel.Level.TableName)} t0 " +
                      $"WHERE {string.Join(" OR ", orClauses)}";
            cmd.CommandText = sql;

            await using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                var fields = new Dictionary<string, object?>();
                // Values are read by ordinal, not by column name. This relies on the SELECT list
                // being built from allFields in the same order, so both must stay in step.
                for (int i = 0; i < allFields.Count; i++)
                    fields[allFields[i].FieldName] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                allRows.Add(new DynamicRow { Fields = fields });
            }
        }

        return allRows;
    }
}
