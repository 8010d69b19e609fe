using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Text;

using Microsoft.Data.SqlClient;
using Npgsql;
using Oracle.ManagedDataAccess.Client;

using VisualNavigator.ConfigModels;

namespace VisualNavigator.Services;

/// <summary>
/// Runs dynamic, cross-database queries for Dashboard templates.
///
/// ConfigService provides the template, level and column metadata for each level.
/// This service reads the actual data rows at runtime using ADO.NET directly.
///
/// Identifier values that come from config (schema, table, column names) are
/// wrapped by the connection's escaping function. Key values are always bound
/// as command parameters.
/// </summary>
public partial class DynamicDataService
{
    private readonly ConfigService _configService;
    private readonly DataConnectionFactory _connectionFactory;
    private readonly ILogger<DynamicDataService> _logger;
    private readonly IConfiguration _configuration;

    // ---------------------------------
    // Paging and limit constants
    // ---------------------------------

    public const int SideStructurePageSize = 20;
    public const int TrendMeasureLimit = 8;

    /// <summary>
    /// Computes an aggregate (depending on aggregate.AggregationType) for each row in `rows`
    /// by traversing only the relationship chain that exists between `currentLevel`'s table and
    /// the aggregate's defining level table.
    ///
    /// Strategy: batch approach —
    ///
    ///   1. Resolves the data source for the level chain.
    ///   2. Collects all parent primary-key values and issues one query per chunk
    ///      of keys, joining the chain of tables in SQL.
    ///   3. Maps the aggregated results back to parent rows.
    ///
    /// When the chain does not share one data source, the values are walked level by level.
    /// </summary>
    public async Task<Dictionary<string, decimal>> GetRolledUpAggregatesAsync(int templateKey, DynamicLevel currentLevel, List<DynamicLevel> allLevels, List<DynamicRow> rows, ConfigLevelAggregate aggregate)
    {
        var result = new Dictionary<string, decimal>();
        if (!rows.Any()) return result;

        var template = await _configService.GetTemplateAsync(templateKey);
        if (template == null) return result;

        int levelIndex = allLevels.IndexOf(currentLevel);
        string primaryKey = currentLevel.PrimaryKeyField;

        var rowKeys = rows
            .Select(r => r.Fields.TryGetValue(primaryKey, out var v) ? v : null)
            .Where(v => v != null)
            .Distinct()
            .ToList();

        if (!rowKeys.Any()) return result;

        int sourceLevelIndex = allLevels.FindIndex(l => l.Level.LevelKey == aggregate.LevelKey);
        // If the aggregate's level lies above the drill level, or is not found (-1), it is clamped
        // to the drill level, so the aggregate runs on the row's own table.
        if (sourceLevelIndex < levelIndex) sourceLevelIndex = levelIndex;

        // ---- Step 1: Resolve data sources for the full level chain ----------
        List<ConfigDataSource?> chainDataSources;

        if (sourceLevelIndex == levelIndex)
        {
            chainDataSources = new List<ConfigDataSource?>
            {
                await GetLevelDataSourceAsync(template, currentLevel.Level)
            };
        }
        else
        {
            // Example: levelIndex 1 and sourceLevelIndex 3 give Range(1, 3), the levels 1, 2 and
            // 3. Both ends are included so the common data source covers every joined table.
            var chainLevels = Enumerable.Range(levelIndex, sourceLevelIndex - levelIndex + 1)
                .Select(i => allLevels[i].Level)
                .ToList();

            var commonDs = await ResolveCommonDataSourceAsync(template, chainLevels);

            if (commonDs == null)
            {
                // Not all levels share one DataSource — walk level-by-level instead.
                var walkedValues = await LoadSourceChildValuesAsync(
                    template, currentLevel, sourceLevelIndex, levelIndex,
                    rowKeys, aggregate.FieldName, allLevels, templateKey);

                foreach (var (primaryKeyValue, values) in walkedValues)
                    result[primaryKeyValue] = AggregateValues(values, aggregate.AggregationType);

                return result;
            }

            chainDataSources = new List<ConfigDataSource?> { commonDs };
        }

        var ds = chainDataSources.Where(d => d != null).FirstOrDefault();
        if (ds == null) return result;

        await using var dc = await CreateConnectionAsync(ds);
        var esc = dc.Esc;
        string p = dc.ParamPrefix;

        if (sourceLevelIndex == levelIndex)
        {
            // Aggregate is on the row's own level — no joins needed.
            // Still use batch-fetch: one query per chunk of 2000 key values.
            foreach (var chunk in ChunkList(rowKeys, 2000))
            {
                // Parameter names restart at pk0 in every chunk. That is safe because each chunk
                // runs as its own command. With chunks of 2000, 4500 keys run as three queries of
                // 2000, 2000 and 500 parameters.
                var paramNames = chunk.Select((_, i) => $"{p}pk{i}").ToList();
                var inClause = string.Join(", ", paramNames);

                string sql = $@"
                    SELECT {esc(primaryKey)},
                           {BuildAggExpression(aggregate.AggregationType, esc(aggregate.FieldName), dc.ProviderType)} AS AggValue
                    FROM {esc(currentLevel.Level.SchemaName)}.{esc(currentLevel.Level.TableName)}
                    WHERE {esc(primaryKey)} IN ({inClause})
                    GROUP BY {esc(primaryKey)}";

                await ExecuteAggregateQuery(dc, sql, primaryKey, chunk, paramNames, result);
            }

            return result;
        }
        else
        {
            // Cross-level aggregate — build a JOIN chain using only the tables
            // that actually exist between currentLevel and sourceLevel, not the
            // full allLevels range (which may include unrelated conditional levels).
            var join = new StringBuilder();
            string alias0 = "t0";
            string baseTable = esc(currentLevel.Level.SchemaName) + "." + esc(currentLevel.Level.TableName);
            join.AppendLine($"FROM {baseTable} {alias0}");

            for (int i = levelIndex + 1; i <= sourceLevelIndex; i++)
            {
                var jLevel = allLevels[i];
                // Aliases are relative to the drill level. The drill table is t0, and level
                // levelIndex+k becomes tk. The parent of tk is always t(k-1).
                string parentAlias = $"t{i - levelIndex - 1}";
                string childAlias = $"t{i - levelIndex}";
                string childTable = esc(jLevel.Level.SchemaName) + "." + esc(jLevel.Level.TableName);

                // Stop if a nested level has no relationships.
                if (jLevel.Relationships.Count == 0)
                    return result;

                // Multiple relationships form a composite key joined with AND. LEFT JOIN keeps
                // parents with no children, so they still come back grouped, with a NULL
                // aggregate.
                string relClause = string.Join(" AND ", jLevel.Relationships.Select(r =>
                    $"{parentAlias}.{esc(r.ParentFieldExpression)} = {childAlias}.{esc(r.ChildFieldExpression)}"));

                join.AppendLine($"LEFT JOIN {childTable} {childAlias} ON {relClause}");
            }

            // The aggregate field lives in the source level's table,
            // which is alias tN (last table in the join chain).
            string sourceAlias = $"t{sourceLevelIndex - levelIndex}";
            string joinFieldExpr = sourceAlias + "." + esc(aggregate.FieldName);

            foreach (var chunk in ChunkList(rowKeys, 2000))
            {
                var paramNames = chunk.Select((_, i) => $"{p}pk{i}").ToList();
                var inClause = string.Join(", ", paramNames);

                string sql = $@"
                SELECT
                    {alias0}.{esc(primaryKey)},
                    {BuildAggExpression(aggregate.AggregationType, joinFieldExpr, dc.ProviderType)} AS AggValue
                {join}
                WHERE {alias0}.{esc(primaryKey)} IN ({inClause})
                GROUP BY {alias0}.{esc(primaryKey)}";

                await ExecuteAggregateQuery(dc, sql, primaryKey, chunk, paramNames, result);
            }

            return result;
        }
    }

    /// <summary>
    /// Computes an aggregate (SUM/MIN/MAX/COUNT/AVG) over `measure`'s source level rows,
    /// scoped per drill row. Same traversal strategy as
    /// <see cref="GetRolledUpAggregatesAsync"/> — builds a JOIN chain when the measure's
    /// source level is a descendant of the drill level, or queries directly when the
    /// measure lives on the drill level itself.
    ///
    /// Expression-aware: when the measure's source level has any ConfigLevelComputedField,
    /// the measure's field name may be a computed field's FieldAlias rather than a physical
    /// column. In that case the computed field's full expression tree is resolved (including
    /// nested/recursive computed fields) and the aggregate is applied to THAT expression, so
    /// the expression is evaluated per record before aggregating.
    /// </summary>
    public async Task<Dictionary<string, decimal>> GetRolledUpMeasureAsync(
        int templateKey,
        DynamicLevel currentLevel,
        List<DynamicLevel> allLevels,
        List<DynamicRow> rows,
        ConfigTemplateMeasure measure,
        IReadOnlyList<ConfigLevelComputedField> allComputedFields)
    {
        var result = new Dictionary<string, decimal>();
        if (!rows.Any()) return result;

        var template = await _configService.GetTemplateAsync(templateKey);
        if (template == null) return result;

        int levelIndex = allLevels.IndexOf(currentLevel);
        string primaryKey = currentLevel.PrimaryKeyField;

        var rowKeys = rows
            .Select(r => r.Fields.TryGetValue(primaryKey, out var v) ? v : null)
            .Where(v => v != null)
            .Distinct()
            .ToList();

        if (!rowKeys.Any()) return result;

        int sourceLevelIndex = allLevels.FindIndex(l => l.Level.LevelKey == measure.SourceLevelKey);
        // Unlike GetRolledUpAggregatesAsync, a measure whose source level is missing or sits above
        // the drill level yields an empty result rather than being clamped.
        if (sourceLevelIndex < 0 || sourceLevelIndex < levelIndex) return result;

        // ---- Step 1: Resolve data sources for the full level chain ----------

        List<ConfigDataSource?> chainDataSources;

        if (sourceLevelIndex == levelIndex)
        {
            chainDataSources = new List<ConfigDataSource?>
            {
                await GetLevelDataSourceAsync(template, currentLevel.Level)
            };
        }
        else
        {
            var chainLevels = Enumerable.Range(levelIndex, sourceLevelIndex - levelIndex + 1)
                .Select(i => allLevels[i].Level)
                .ToList();

            var commonDs = await ResolveCommonDataSourceAsync(template, chainLevels);

            if (commonDs == null)
            {
                // Not all levels in the chain share one DataSource — walk level-by-level.
                var walkedValues = await LoadSourceChildValuesAsync(
                    template, currentLevel, sourceLevelIndex, levelIndex,
                    rowKeys, measure.FieldName, allLevels, templateKey);

                foreach (var (primaryKeyValue, values) in walkedValues)
                    result[primaryKeyValue] = AggregateValues(values, measure.AggregationType);

                return result;
            }

            chainDataSources = new List<ConfigDataSource?> { commonDs };
        }

        var ds = chainDataSources.Where(d => d != null).FirstOrDefault();
        if (ds == null) return result;

        DynamicLevel sourceLevel = allLevels[sourceLevelIndex];

        // ALL computed fields on the measure's source level, not just the one named
        // by measure.FieldName — a computed field's formula can legitimately reference
        // ANOTHER computed field on the same level (recursive resolution).
        var sourceComputed = allComputedFields
            .Where(f => f.LevelKey == sourceLevel.Level.LevelKey)
            .OrderBy(f => f.FieldOrder)
            .ThenBy(f => f.ComputedFieldKey)
            .ToList();

        await using var dc = await CreateConnectionAsync(ds);
        var esc = dc.Esc;
        string p = dc.ParamPrefix;

        if (sourceLevelIndex == levelIndex)
        {
            // The own-level query aliases the table as t0 so that computed-field expressions,
            // which always qualify columns with an alias, resolve against it.
            string fieldExpr = ResolveFieldExpression(measure.FieldName, sourceComputed, "t0", esc);
            foreach (var chunk in ChunkList(rowKeys, 2000))
            {
                var paramNames = chunk.Select((_, i) => $"{p}pk{i}").ToList();
                var inClause = string.Join(", ", paramNames);

                string sql = $@"
                    SELECT {"t0"}.{esc(primaryKey)},
                           {BuildAggExpression(measure.AggregationType, fieldExpr, dc.ProviderType)} AS AggValue
                    FROM {esc(currentLevel.Level.SchemaName)}.{esc(currentLevel.Level.TableName)} {"t0"}
                    WHERE {"t0"}.{esc(primaryKey)} IN ({inClause})
                    GROUP BY {"t0"}.{esc(primaryKey)}";

                await ExecuteAggregateQuery(dc, sql, primaryKey, chunk, paramNames, result);
            }

            return result;
        }
        else
        {
            // Cross-level measure — build a JOIN chain using only the tables
            // that actually exist between currentLevel and sourceLevel.
            var join = new StringBuilder();
            string baseAlias = "t0";
            string baseTable = esc(currentLevel.Level.SchemaName) + "." + esc(currentLevel.Level.TableName);
            join.AppendLine($"FROM {baseTable} {baseAlias}");

            for (int i = levelIndex + 1; i <= sourceLevelIndex; i++)
            {
                var jLevel = allLevels[i];
                string parentAlias = $"t{i - levelIndex - 1}";
                string childAlias = $"t{i - levelIndex}";
                string childTable = esc(jLevel.Level.SchemaName) + "." + esc(jLevel.Level.TableName);

                if (jLevel.Relationships.Count == 0) return result;

                string relClause = string.Join(" AND ", jLevel.Relationships.Select(r =>
                    $"{parentAlias}.{esc(r.ParentFieldExpression)} = {childAlias}.{esc(r.ChildFieldExpression)}"));

                join.AppendLine($"LEFT JOIN {childTable} {childAlias} ON {relClause}");
            }

            string sourceAlias = $"t{sourceLevelIndex - levelIndex}";
            string joinFieldExpr = ResolveFieldExpression(measure.FieldName, sourceComputed, sourceAlias, esc);

            foreach (var chunk in ChunkList(rowKeys, 2000))
            {
                var paramNames = chunk.Select((_, i) => $"{p}pk{i}").ToList();
                var inClause = string.Join(", ", paramNames);

                string sql = $@"
                SELECT
                    {baseAlias}.{esc(primaryKey)},
                    {BuildAggExpression(measure.AggregationType, joinFieldExpr, dc.ProviderType)} AS AggValue
                {join}
                WHERE {baseAlias}.{esc(primaryKey)} IN ({inClause})
                GROUP BY {baseAlias}.{esc(primaryKey)}";

                await ExecuteAggregateQuery(dc, sql, primaryKey, chunk, paramNames, result);
            }

            return result;
        }
    }

    /// <summary>
    /// In-memory counterpart of BuildAggExpression for the level-by-level walk. Nulls are skipped.
    /// An empty input gives 0 for Min, Max and the average, because DefaultIfEmpty supplies a
    /// single zero. Any aggType other than Sum, Min, Max or Count is treated as an average,
    /// matching the SQL default branch.
    /// </summary>
    private static decimal AggregateValues(List<object?> values, string aggType) =>
        aggType switch
        {
            "Sum"   => values.Where(v => v != null).Select(v => Convert.ToDecimal(v)).Sum(),
            "Min"   => values.Where(v => v != null).Select(v => Convert.ToDecimal(v)).DefaultIfEmpty().Min(),
            "Max"   => values.Where(v => v != null).Select(v => Convert.ToDecimal(v)).DefaultIfEmpty().Max(),
            "Count" => values.Count(v => v != null),
            _       => values.Where(v => v != null).Select(v => Convert.ToDecimal(v)).DefaultIfEmpty().Average(),
        };

    /// <summary>
    /// Precision 18 with scale 4 leaves 14 integer digits. A source value that is larger fails the
    /// CAST in the database rather than being truncated.
    /// </summary>
    private static string DecimalCastType(string providerType) => providerType switch
    {
        "Oracle" => "NUMBER(18,4)",
        _        => "DECIMAL(18,4)",
    };

    /// <summary>
    /// Text of up to 500 characters, in each provider's own type name.
    /// </summary>
    private static string TextCastType(string providerType) => providerType switch
    {
        "Oracle"     => "NVARCHAR2(500)",
        "PostgreSQL" => "VARCHAR(500)",
        _            => "NVARCHAR(500)",
    };

    /// <summary>
    /// Count uses COUNT(expr), so rows where the expression is NULL, including unmatched LEFT JOIN
    /// rows, are not counted.
    /// </summary>
    internal static string BuildAggExpression(string aggType, string fieldExpr, string providerType) => aggType switch
    {
        "Sum"   => $"SUM(CAST({fieldExpr} AS {DecimalCastType(providerType)}))",
        "Min"   => $"MIN(CAST({fieldExpr} AS {DecimalCastType(providerType)}))",
        "Max"   => $"MAX(CAST({fieldExpr} AS {DecimalCastType(providerType)}))",
        "Count" => "COUNT(" + fieldExpr + ")",// no need to CAST to DECIMAL; COUNT returns an integer regardless of the field's type.
        _       => $"AVG(CAST({fieldExpr} AS {DecimalCastType(providerType)}))", 
        // Cast to DECIMAL so the SQL engine does not round.
    };

    private async Task ExecuteAggregateQuery(
        DataConnection dc,
        string sql,
        string primaryKey,
        List<object> chunkValues,
        List<string> chunkParamNames,
        Dictionary<string, decimal> result)
    {
        await using var command = dc.Conn.CreateCommand();
        command.CommandText = sql;

        for (int i = 0; i < chunkValues.Count; i++)
            AddParam(command, chunkParamNames[i], chunkValues[i]);

        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            // Rows are keyed by the string form of the primary key, so callers must look up with
            // the same ToString form. A later chunk overwrites an earlier value for the same key.
            var pkObj = reader[primaryKey];
            if (pkObj == null || pkObj is DBNull) continue;
            string key = pkObj.ToString() ?? "";
            // A NULL aggregate, for example SUM over rows where every LEFT JOIN missed, is stored
            // as 0, so such a parent row still gets an entry.
            decimal aggVal = reader.IsDBNull(1) ? 0 : Convert.ToDecimal(reader["AggValue"]);
            result[key] = aggVal;
        }
    }

    /// <summary>
    /// Builds the resolved SQL expression for a computed field. Handles both the
    /// affine form (fieldA {op} fieldB) and the conditional-override form
    /// (CASE WHEN conditionField = conditionValue THEN measureValue ELSE 0 END).
    ///
    ///   - computed fields always resolve to their own source table's explicit alias
    ///     (tableAlias), never a default
    ///   - a column operand maps to its physical column; a fixed operand is emitted
    ///     as a number; a measure-derived field whose RequiresMeasureResolution is
    ///     true resolves to NULL here.
    ///
    /// `visited` tracks FieldAlias names already being resolved in the current chain
    /// to catch A→B→A circular references. Callers do not normally pass this — it is
    /// an internal recursion guard.
    /// </summary>
    internal static string BuildComputedFieldExpression(
        ConfigLevelComputedField field,
        IReadOnlyList<ConfigLevelComputedField> allFields,
        string tableAlias,
        Func<string, string> esc,
        HashSet<string>? visited = null)
    {
        // The set is shared down the recursion. The Add and Remove pair around each field means
        // only the current path is tracked, so a field reused by two sibling operands (A uses B
        // twice) is not flagged as circular.
        visited ??= new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // The check happens before the RequiresMeasureResolution shortcut, so even a
        // measure-derived field on a cycle path is reported.
        if (!visited.Add(field.FieldAlias))
            throw new InvalidOperationException(
                $"Circular reference detected in computed field '{field.FieldAlias}'. " +
                $"A computed field cannot depend on itself, directly or indirectly.");

        try
        {
            // A measure-derived computed field has no row-level column/fixed value to
            // resolve here — its value is a runtime aggregate injected separately. Returning
            // NULL keeps any nested aggregate expression harmlessly null rather than
            // attempting to dereference a column that doesn't exist.
            if (field.RequiresMeasureResolution)
                return "NULL";

            // Conditional form: measure overridden to a fixed 0 when the condition fails.
            // No arithmetic operator / FieldB involved — FieldA carries the measure value.
            if (field.FieldType == "conditional")
            {
                // ConditionField is always treated as a physical column on the alias and is never
                // resolved as a computed field.
                string condCol = tableAlias + "." + esc(field.ConditionField!);
                string thenVal = ResolveFieldExpressionCore(field.FieldA, allFields, tableAlias, esc, visited);

                // Quote the value only when it is not numeric, to keep the emitted
                // expression injection-safe and typed correctly for the driver.
                string condValue = field.ConditionValue ?? string.Empty;
                // NumberStyles.Any with the invariant culture accepts forms such as " 1,000.5 "
                // and re-emits them canonically as 1000.5. Any other text becomes a quoted string
                // literal, with embedded single quotes doubled.
                string conditionLiteral = decimal.TryParse(condValue, NumberStyles.Any, CultureInfo.InvariantCulture, out var condNum)
                    ? condNum.ToString(CultureInfo.InvariantCulture)
                    : $"'{condValue.Replace("'", "''")}'";

                return $"(CASE WHEN {condCol} = {conditionLiteral} THEN {thenVal} ELSE 0 END)";
            }

            string fieldAExpr = ResolveFieldExpressionCore(field.FieldA, allFields, tableAlias, esc, visited);

            string fieldBExpr;
            // Only a "fixed" FieldB is parsed as a number. Every other FieldBType, including
            // "column", goes through name resolution and may therefore hit a computed field.
            if (field.FieldBType == "fixed")
            {
                // Emitted as a plain number; anything non-numeric falls back to 0.
                fieldBExpr = decimal.TryParse(field.FieldB, NumberStyles.Any, CultureInfo.InvariantCulture, out var fixedNum)
                    ? fixedNum.ToString(CultureInfo.InvariantCulture)
                    : "0";
            }
            else
            {
                fieldBExpr = ResolveFieldExpressionCore(field.FieldB, allFields, tableAlias, esc, visited);
            }

            string? op = field.Operator;
            // The operator is checked after both operands are resolved, so a circular or other
            // operand error surfaces before an invalid-operator error.
            if (op is not ("+" or "-" or "*" or "/"))
                throw new InvalidOperationException(
                    $"Computed field '{field.FieldAlias}' has an invalid operator '{field.Operator}'. " +
                    $"Only +, -, *, / are permitted.");

            // Division uses NULLIF to safely produce NULL instead of a divide-by-zero
            // error for any row where the divisor is 0. Left operand is cast to decimal
            // to prevent integer divide-truncation (e.g. 3/4 = 0) before the division.
            if (field.Operator == "/")
            {
                // A fixed divisor is not wrapped in NULLIF, so a fixed FieldB of 0, or one that
                // fell back to 0 after failing to parse, emits a literal division by zero.
                string divisor = field.FieldBType == "fixed" ? fieldBExpr : $"NULLIF({fieldBExpr}, 0)";
                // This cast always uses decimal(18,4) regardless of provider, unlike
                // DecimalCastType.
                return $"(CAST({fieldAExpr} AS decimal(18,4)) / {divisor})";
            }

            return $"({fieldAExpr} {field.Operator} {fieldBExpr})";
        }
        finally
        {
            visited.Remove(field.FieldAlias);
        }
    }

    /// <summary>
    /// Resolves a field name (and recursively any computed fields it depends on)
    /// to the SQL expression that produces its value on the given table alias.
    /// If the name matches a computed field on this level, the full expression
    /// tree for that field is built; otherwise it is treated as a plain column
    /// reference on the given alias.
    /// </summary>
    internal static string ResolveFieldExpression(
        string fieldName,
        IReadOnlyList<ConfigLevelComputedField> computedFields,
        string tableAlias,
        Func<string, string> esc)
    {
        return ResolveFieldExpressionCore(
            fieldName, computedFields, tableAlias, esc,
            new HashSet<string>(StringComparer.OrdinalIgnoreCase));
    }

    private static string ResolveFieldExpressionCore(
        string fieldName,
        IReadOnlyList<ConfigLevelComputedField> computedFields,
        string tableAlias,
        Func<string, string> esc,
        HashSet<string> visited)
    {
        var match = computedFields.FirstOrDefault(f =>
            string.Equals(f.FieldAlias, fieldName, StringComparison.OrdinalIgnoreCase));

        // Any name that is not a computed-field alias is emitted as an escaped column on the
        // alias; it is not checked to exist.
        if (match == null)
            return tableAlias + "." + esc(fieldName);

        return BuildComputedFieldExpression(match, computedFields, tableAlias, esc, visited);
    }

    /// <summary>
    /// Ensures that every plain-column operand used by a measure-derived computed
    /// field is present in the level's field list. This method is pure over its
    /// inputs (no I/O).
    /// </summary>
    internal static void AddMeasureOperandColumns(
        List<ConfigTemplateLevelField> allFields,
        IEnumerable<ConfigLevelComputedField> computedFields)
    {
        void AddIfColumnOperand(List<ConfigTemplateLevelField> fields, string operandType, string operandValue)
        {
            // Only "column" operands are added. Fixed numbers and empty operands need no column in
            // the field list.
            if (operandType != "column" || string.IsNullOrEmpty(operandValue))
                return;
            // Field names are compared ordinally and case-sensitively here, unlike the
            // case-insensitive alias matching used for computed fields.
            if (fields.Any(f => f.FieldName == operandValue))
                return;
            fields.Add(new ConfigTemplateLevelField
            {
                FieldName = operandValue,
                DisplayName = operandValue,
            });
        }

        foreach (var cf in computedFields.Where(f => f.RequiresMeasureResolution))
        {
            AddIfColumnOperand(allFields, cf.FieldAType, cf.FieldA);
            // FieldB is an operand only for the arithmetic form; a conditional field carries its
            // value in FieldA alone.
            if (cf.FieldType == "arithmetic")
                AddIfColumnOperand(allFields, cf.FieldBType, cf.FieldB);
        }
    }
}
