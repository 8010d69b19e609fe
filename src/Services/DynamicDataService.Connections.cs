/*
 * Computes computed-field values that combine row columns, measure values and fixed numbers, and
 * also reads single rows and walks up a level hierarchy to fetch the parent rows of a record.
 * Measure-based fields follow a set order. EnsureMeasuresForComputedFields first adds any measures
 * the fields reference. The caller then supplies one value dictionary per measure, in the same
 * order. ApplyMeasureBasedComputedFields pairs those by measure key and runs
 * EvaluateMeasureBasedField on each row. GetParentRowsAsync alternates a child lookup and a parent
 * lookup per level, reusing one open connection per data source key and disposing all of them when
 * the walk ends. The remaining helpers build parameters, pick parameter prefixes, and merge
 * report-field and indicator results into accumulators.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using Microsoft.Data.SqlClient;
using Oracle.ManagedDataAccess.Client;
using VisualNavigator.ConfigModels;

namespace VisualNavigator.Services;

public partial class DynamicDataService
{
    /// <summary>
    /// Returns null when an operand cannot be resolved, on division by zero, or for an unknown
    /// operator. A conditional field returns 0 when its condition fails and otherwise returns
    /// operand A alone. For example, with A as a measure whose value for key "42" is 10, B fixed
    /// "2" and operator "/", the result is 5.
    /// </summary>
    public decimal? EvaluateMeasureBasedField(
        ConfigLevelComputedField field,
        DynamicRow row,
        string primaryKeyValue,
        IReadOnlyDictionary<int, Dictionary<string, decimal>> measureValuesByMeasureKey)
    {
        // A "measure" operand reads measureValuesByMeasureKey[measureKey][primaryKeyValue]. Any
        // other type treats operandValue as a column name in the row. A miss at either dictionary
        // level yields null.
        decimal? ResolveOperand(string operandType, string operandValue, int? measureKey)
        {
            if (operandType == "measure")
            {
                if (measureKey == null || !measureValuesByMeasureKey.TryGetValue(measureKey.Value, out var valuesByPrimaryKey))
                {
                    return null;
                }

                return valuesByPrimaryKey.TryGetValue(primaryKeyValue, out var operandMeasureValue) ? operandMeasureValue : null;
            }

            // A missing, null or DBNull column returns null before GetDecimal runs, so an empty
            // column counts as unresolvable rather than reaching a conversion.
            if (!row.Fields.TryGetValue(operandValue, out var operandFieldValue) || operandFieldValue == null || operandFieldValue is DBNull)
                return null;

            return row.GetDecimal(operandValue);
        }

        if (field.FieldType == "conditional")
        {
            var conditionFieldName = field.ConditionField;
            // A null ConditionValue compares as "". The column's value also turns into "" when
            // null, so a null column matches an empty condition, but only if the column exists in
            // the row.
            var conditionValue = field.ConditionValue ?? "";
            var conditionMet = false;

            if (!string.IsNullOrEmpty(conditionFieldName) && row.Fields.TryGetValue(conditionFieldName, out var conditionFieldValue))
            {
                var actualConditionValue = conditionFieldValue?.ToString() ?? "";
                conditionMet = string.Equals(actualConditionValue, conditionValue, StringComparison.OrdinalIgnoreCase);
            }

            // A failed condition gives 0, not null. A met condition whose operand cannot be
            // resolved still gives null.
            if (!conditionMet)
            {
                return 0;
            }

            return ResolveOperand(field.FieldAType, field.FieldA, field.FieldAMeasureKey);
        }

        // Operand A is resolved first, and a null short-circuits before operand B is looked at.
        var leftOperand = ResolveOperand(field.FieldAType, field.FieldA, field.FieldAMeasureKey);
        if (leftOperand == null)
        {
            return null;
        }

        decimal rightOperand;
        // Fixed text is parsed with NumberStyles.Any and the invariant culture, so "1,000.5"
        // becomes 1000.5. Unparsable text becomes 0m instead of null, so "+" returns A unchanged
        // and "/" falls into the zero check and returns null.
        if (field.FieldBType == "fixed")
        {
            rightOperand = decimal.TryParse(field.FieldB, NumberStyles.Any, CultureInfo.InvariantCulture, out var fixedValue)
                ? fixedValue
                : 0m;
        }
        else
        {
            // Non-fixed right operands resolve like the left one. Only the fixed branch can never
            // be null.
            var resolvedRight = ResolveOperand(field.FieldBType, field.FieldB, field.FieldBMeasureKey);
            if (resolvedRight == null)
            {
                return null;
            }

            rightOperand = resolvedRight.Value;
        }

        // Decimal arithmetic throws OverflowException when a result exceeds decimal's range. "/"
        // returns null on a zero divisor instead of throwing DivideByZeroException.
        return field.Operator switch
        {
            "+" => leftOperand + rightOperand,
            "-" => leftOperand - rightOperand,
            "*" => leftOperand * rightOperand,
            "/" => rightOperand == 0 ? null : leftOperand / rightOperand,
            _ => null
        };
    }

    /// <summary>
    /// Mutates and returns the same measures list. Arithmetic fields contribute both measure keys,
    /// and other fields only key A. Null keys are dropped, so a fixed operand B adds nothing. A
    /// required key absent from allMeasures is simply not added, and appended measures keep
    /// allMeasures' order.
    /// </summary>
    public List<ConfigTemplateMeasure> EnsureMeasuresForComputedFields(
        List<ConfigTemplateMeasure> measures,
        IEnumerable<ConfigLevelComputedField> computedFields,
        IReadOnlyList<ConfigTemplateMeasure> allMeasures)
    {
        var requiredKeys = computedFields
            .Where(f => f.RequiresMeasureResolution)
            .SelectMany(f => f.FieldType == "arithmetic"
                ? new[] { f.FieldAMeasureKey, f.FieldBMeasureKey }
                : new[] { f.FieldAMeasureKey })
            .Where(k => k.HasValue)
            .Select(k => k!.Value)
            .ToHashSet();

        if (requiredKeys.Count > 0)
        {
            var missing = allMeasures
                .Where(m => requiredKeys.Contains(m.MeasureKey) && !measures.Any(v => v.MeasureKey == m.MeasureKey));
            measures.AddRange(missing);
        }

        return measures;
    }

    /// <summary>
    /// measureValuesList must be index-aligned with measures: measureValuesList[i] holds
    /// measures[i]'s values keyed by primary-key text. If two measures share a key, the later one
    /// wins. Each result is written under FieldAlias, replacing any existing column of that name.
    /// Because non-measure operands read row.Fields, a field later in the list can use an alias
    /// written earlier for the same row.
    /// </summary>
    public void ApplyMeasureBasedComputedFields(
        List<DynamicRow> rows,
        string primaryKeyField,
        IEnumerable<ConfigLevelComputedField> computedFields,
        List<ConfigTemplateMeasure> measures,
        List<Dictionary<string, decimal>> measureValuesList)
    {
        var fieldsNeedingMeasures = computedFields.Where(f => f.RequiresMeasureResolution).ToList();
        if (fieldsNeedingMeasures.Count == 0 || !rows.Any())
        {
            return;
        }

        var measureByKey = new Dictionary<int, Dictionary<string, decimal>>();
        for (var i = 0; i < measures.Count; i++)
        {
            measureByKey[measures[i].MeasureKey] = measureValuesList[i];
        }

        foreach (var row in rows)
        {
            // The key is compared as ToString text, so it must match the measure dictionaries'
            // keys exactly. Rows with a missing, null or empty key are skipped and get no alias
            // values.
            var pk = row.Fields.TryGetValue(primaryKeyField, out var pkVal) ? pkVal?.ToString() ?? "" : "";
            if (string.IsNullOrEmpty(pk)) continue;
            foreach (var field in fieldsNeedingMeasures)
            {
                row.Fields[field.FieldAlias] = EvaluateMeasureBasedField(field, row, pk, measureByKey);
            }
        }
    }

    /// <summary>
    /// Joins the values with the U+001F unit separator, so ("a","bc") and ("ab","c") give different
    /// keys. Null and "" both render as empty and produce the same key.
    /// </summary>
    private static string BuildJoinTupleKey(IEnumerable<object?> values) =>
        string.Join("\u001F", values.Select(v => v?.ToString() ?? ""));

    public DynamicDataService(
        ConfigService configService,
        DataConnectionFactory connectionFactory,
        ILogger<DynamicDataService> logger,
        IConfiguration configuration)
    {
        _configService = configService;
        _connectionFactory = connectionFactory;
        _logger = logger;
        _configuration = configuration;
    }

    /// <summary>
    /// The level's own DataSourceKey takes precedence, and the template's key is the fallback.
    /// </summary>
    private Task<ConfigDataSource?> GetLevelDataSourceAsync(ConfigDashboardTemplate template, ConfigTemplateLevel level) =>
        _configService.GetDataSourceAsync(level.DataSourceKey ?? template.DataSourceKey);

    /// <summary>
    /// Two sources count as the same connection when their keys match. Otherwise they must agree on
    /// provider, server and database (case-insensitively), and on port and Windows-auth mode.
    /// </summary>
    private static bool IsSamePhysicalConnection(ConfigDataSource a, ConfigDataSource b)
    {
        if (a.DataSourceKey == b.DataSourceKey)
        {
            return true;
        }

        return string.Equals(a.ProviderType, b.ProviderType, StringComparison.OrdinalIgnoreCase)
               && string.Equals(a.ServerName, b.ServerName, StringComparison.OrdinalIgnoreCase)
               && string.Equals(a.DatabaseName, b.DatabaseName, StringComparison.OrdinalIgnoreCase)
               && a.Port == b.Port
               && a.UseWindowsAuth == b.UseWindowsAuth;
    }

    /// <summary>
    /// Returns the first level's source only when every level resolves and all match it. It returns
    /// null when any level has no source, when any differs, or when levels is empty.
    /// </summary>
    private async Task<ConfigDataSource?> ResolveCommonDataSourceAsync(ConfigDashboardTemplate template, IEnumerable<ConfigTemplateLevel> levels)
    {
        ConfigDataSource? common = null;
        foreach (var level in levels)
        {
            var ds = await GetLevelDataSourceAsync(template, level);
            if (ds == null)
            {
                return null;
            }

            if (common == null)
            {
                common = ds;
            }
            else if (!IsSamePhysicalConnection(common, ds))
            {
                return null;
            }
        }

        return common;
    }

    /// <summary>
    /// The cache is keyed by DataSourceKey, not by IsSamePhysicalConnection, so two keys for the
    /// same server open two connections. The caller owns disposal of everything cached.
    /// </summary>
    private async Task<DataConnection> GetOrOpenConnectionAsync(Dictionary<int, DataConnection> cache, ConfigDataSource dataSource)
    {
        if (cache.TryGetValue(dataSource.DataSourceKey, out var existing))
        {
            return existing;
        }

        var opened = await CreateConnectionAsync(dataSource);
        cache[dataSource.DataSourceKey] = opened;
        return opened;
    }

    private Task<DataConnection> CreateConnectionAsync(ConfigDataSource dataSource) =>
        _connectionFactory.CreateConnectionAsync(dataSource);

    /// <summary>
    /// A null value is sent as DBNull.Value. Booleans become 1 or 0 for every provider except
    /// Npgsql.
    /// </summary>
    private static void AddParam(DbCommand command, string name, object? value)
    {
        var parameter = command.CreateParameter();
        parameter.ParameterName = name;
        parameter.Value = value ?? DBNull.Value;
        // PostgreSQL does not convert text to a column's type as SQL Server and Oracle do; an untyped string lets it infer one.
        if (parameter is Npgsql.NpgsqlParameter pg && value is string) pg.NpgsqlDbType = NpgsqlTypes.NpgsqlDbType.Unknown;
        // PostgreSQL compares a boolean column only with a boolean; SQL Server and Oracle take 0/1.
        else if (parameter is not Npgsql.NpgsqlParameter && value is bool b) parameter.Value = b ? 1 : 0;
        command.Parameters.Add(parameter);
    }

    /// <summary>
    /// The provider match is exact and case-sensitive, so only "Oracle" and "PostgreSQL" get ":".
    /// Every other value, including "oracle", gets "@".
    /// </summary>
    private static string ParamPrefix(ConfigDataSource dataSource) =>
        dataSource.ProviderType is "Oracle" or "PostgreSQL" ? ":" : "@";

    private static string EscId(string identifier) => SqlIdentifier.Sql(identifier);

    private static string OracleEscId(string identifier) => SqlIdentifier.Oracle(identifier);

    private static string PgEscId(string identifier) => SqlIdentifier.Pg(identifier);

    /// <summary>
    /// Yields consecutive copies of up to chunkSize items, with a shorter final slice. For example,
    /// 4500 items give 2000, 2000 and 500. An empty source yields nothing.
    /// </summary>
    private static IEnumerable<List<T>> ChunkList<T>(List<T> source, int chunkSize = 2000)
    {
        for (var i = 0; i < source.Count; i += chunkSize)
        {
            yield return source.GetRange(i, Math.Min(chunkSize, source.Count - i));
        }
    }

    /// <summary>
    /// Opens its own connection, which is disposed when the method ends. It returns null when the
    /// template or data source is missing or no row matches, and only the first row is read. Query
    /// failures are logged and rethrown, unlike in GetParentRowsAsync.
    /// </summary>
    public async Task<DynamicRow?> GetSingleRowAsync(int templateKey, DynamicLevel level, object primaryKeyValue)
    {
        const string tableAlias = "t0";

        var template = await _configService.GetTemplateAsync(templateKey);
        if (template == null)
            return null;

        var dataSource = await GetLevelDataSourceAsync(template, level.Level);
        if (dataSource == null)
            return null;

        try
        {
            await using var dc = await CreateConnectionAsync(dataSource);
            // The escaper comes from the open connection, so identifiers are quoted in that
            // provider's style.
            Func<string, string> esc = dc.Esc;
            var paramPrefix = ParamPrefix(dataSource);
            var computedSelect = BuildComputedSelectList(level, tableAlias, esc);
            // The key is bound as a parameter named with the provider's prefix. Computed columns
            // are appended after t0.* under their aliases.
            var sql = $"SELECT {tableAlias}.*{computedSelect}\n                         FROM {esc(level.Level.SchemaName)}.{esc(level.Level.TableName)} {tableAlias}\n                         WHERE {tableAlias}.{esc(level.PrimaryKeyField)} = {paramPrefix}keyValue";

            using var command = dc.Conn.CreateCommand();
            command.CommandText = sql;
            AddParam(command, paramPrefix + "keyValue", primaryKeyValue);
            using var reader = await command.ExecuteReaderAsync();
            if (await reader.ReadAsync())
            {
                var row = new DynamicRow();
                for (var i = 0; i < reader.FieldCount; i++)
                {
                    // Columns are stored by reader name, so a later column with a duplicate name
                    // overwrites an earlier one.
                    row.Fields[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                }
                return row;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "GetSingleRowAsync failed for template {TemplateKey} level {LevelKey} ({SchemaName}.{TableName})",
                templateKey, level.Level.LevelKey, level.Level.SchemaName, level.Level.TableName);
            throw;
        }

        return null;
    }

    /// <summary>
    /// allLevels is indexed parent-first, with allLevels[i - 1] as the parent of allLevels[i]. The
    /// walk runs from currentLevelIndex down to 1 and returns rows keyed by the parent's LevelKey.
    /// Index 0 returns an empty dictionary. SQL failures are logged and end the walk with the rows
    /// found so far instead of throwing.
    /// </summary>
    public async Task<Dictionary<int, DynamicRow>> GetParentRowsAsync(
        int templateKey,
        List<DynamicLevel> allLevels,
        int currentLevelIndex,
        object currentPrimaryKeyValue)
    {
        const string tableAlias = "t0";

        var parentRows = new Dictionary<int, DynamicRow>();
        var template = await _configService.GetTemplateAsync(templateKey);
        if (template == null)
            return parentRows;

        object? childKeyValue = currentPrimaryKeyValue;
        var openConnections = new Dictionary<int, DataConnection>();
        try
        {
            // Each step reads the child's join columns by its primary key, then selects the parent
            // row by those values.
            for (var i = currentLevelIndex; i > 0; i--)
            {
                var childLevel = allLevels[i];
                var parentLevel = allLevels[i - 1];
                if (!childLevel.Relationships.Any())
                    break;

                // Ordering by JoinOrder makes reader column x and parameter parentKey_n refer to
                // the same relationship index.
                var relationships = childLevel.Relationships.OrderBy(r => r.JoinOrder).ToList();
                var parentJoinValues = new object?[relationships.Count];

                var childDataSource = await GetLevelDataSourceAsync(template, childLevel.Level);
                if (childDataSource == null)
                    break;

                var childConnection = await GetOrOpenConnectionAsync(openConnections, childDataSource);
                Func<string, string> childEsc = childConnection.Esc;
                var childPrefix = childConnection.ParamPrefix;
                try
                {
                    // Each ChildFieldExpression goes through the identifier escaper, so it is
                    // quoted as one column name.
                    var joinColumns = string.Join(", ", relationships.Select(r => childEsc(r.ChildFieldExpression)));
                    var joinSql = $"SELECT {joinColumns}\n                                       FROM {childEsc(childLevel.Level.SchemaName)}.{childEsc(childLevel.Level.TableName)}\n                                       WHERE {childEsc(childLevel.PrimaryKeyField)} = {childPrefix}keyValue";
                    using var cmd = childConnection.Conn.CreateCommand();
                    cmd.CommandText = joinSql;
                    AddParam(cmd, childPrefix + "keyValue", childKeyValue ?? DBNull.Value);
                    using var rdr = await cmd.ExecuteReaderAsync();
                    // When no child row matches, parentJoinValues stays all null and the check
                    // below ends the walk.
                    if (await rdr.ReadAsync())
                    {
                        for (var x = 0; x < relationships.Count; x++)
                        {
                            parentJoinValues[x] = rdr.IsDBNull(x) ? null : rdr.GetValue(x);
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "GetParentRowsAsync walk failed at level index {LevelIndex} for template {TemplateKey} ({SchemaName}.{TableName})",
                        i, templateKey, childLevel.Level.SchemaName, childLevel.Level.TableName);
                    return parentRows;
                }

                // A composite join needs every part, so any null value stops the walk here.
                if (parentJoinValues.Any(v => v == null))
                    break;

                var parentDataSource = await GetLevelDataSourceAsync(template, parentLevel.Level);
                if (parentDataSource == null)
                    break;

                var parentConnection = await GetOrOpenConnectionAsync(openConnections, parentDataSource);
                Func<string, string> parentEsc = parentConnection.Esc;
                var parentPrefix = parentConnection.ParamPrefix;
                try
                {
                    var computedSelect = BuildComputedSelectList(parentLevel, tableAlias, parentEsc);
                    var conditions = new List<string>();
                    for (var n = 0; n < relationships.Count; n++)
                    {
                        var relationship = relationships[n];
                        // For two relationships on Oracle, this builds "t0.a = :parentKey_0 AND
                        // t0.b = :parentKey_1".
                        conditions.Add($"{tableAlias}.{parentEsc(relationship.ParentFieldExpression)} = {parentPrefix}parentKey_{n}");
                    }
                    var parentSql = $"SELECT {tableAlias}.*{computedSelect}\n                                        FROM {parentEsc(parentLevel.Level.SchemaName)}.{parentEsc(parentLevel.Level.TableName)} {tableAlias}\n                                        WHERE {string.Join(" AND ", conditions)}";
                    using var cmd = parentConnection.Conn.CreateCommand();
                    cmd.CommandText = parentSql;
                    for (var n = 0; n < relationships.Count; n++)
                    {
                        AddParam(cmd, $"{parentPrefix}parentKey_{n}", parentJoinValues[n]);
                    }
                    using var rdr = await cmd.ExecuteReaderAsync();
                    if (await rdr.ReadAsync())
                    {
                        var parentRow = new DynamicRow();
                        for (var c = 0; c < rdr.FieldCount; c++)
                        {
                            parentRow.Fields[rdr.GetName(c)] = rdr.IsDBNull(c) ? null : rdr.GetValue(c);
                        }
                        parentRows[parentLevel.Level.LevelKey] = parentRow;
                        // The parent's primary key becomes the child key for the next, higher
                        // level. A missing column gives null, which stops the walk.
                        childKeyValue = parentRow.Fields.TryGetValue(parentLevel.PrimaryKeyField, out var parentPk) ? parentPk : null;
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "GetParentRowsAsync fetch failed at level index {LevelIndex} for template {TemplateKey} ({SchemaName}.{TableName})",
                        i - 1, templateKey, parentLevel.Level.SchemaName, parentLevel.Level.TableName);
                    return parentRows;
                }

                if (childKeyValue == null)
                    break;
            }
        }
        finally
        {
            // Also runs after the early returns in the catch blocks, so every cached connection is
            // disposed.
            foreach (var connection in openConnections.Values)
            {
                await connection.DisposeAsync();
            }
        }

        return parentRows;
    }

    /// <summary>
    /// Returns "" when there are no computed fields. Otherwise the list starts with ", " so it can
    /// follow "t0.*" directly. Every expression receives the level's full list of computed fields.
    /// </summary>
    private static string BuildComputedSelectList(DynamicLevel level, string alias, Func<string, string> esc)
    {
        if (level.ComputedFields.Count == 0)
            return string.Empty;

        var columns = level.ComputedFields.Select(cf =>
            BuildComputedFieldExpression(cf, level.ComputedFields, alias, esc, null) + " AS " + esc(cf.FieldAlias));
        return ", " + string.Join(", ", columns);
    }

    /// <summary>
    /// Keeps the ordinal-greatest string per field key and ignores nulls. Existing "B" is replaced
    /// by "a" (97 &gt; 66), and numbers compare as text, so "9" beats "10".
    /// </summary>
    private static void MergeReportFieldValue(Dictionary<int, string> target, int fieldKey, string? value)
    {
        if (value == null)
            return;

        if (!target.TryGetValue(fieldKey, out var existing) || string.CompareOrdinal(value, existing) > 0)
        {
            target[fieldKey] = value;
        }
    }

    /// <summary>
    /// A missing column or a null value passes null, which the merge ignores.
    /// </summary>
    private static void ApplyReportFields(Dictionary<int, string> target, DynamicRow row, List<ConfigIndicatorReportField> fields)
    {
        foreach (var field in fields)
        {
            MergeReportFieldValue(target, field.IndicatorFieldKey,
                row.Fields.TryGetValue(field.FieldName, out var value) ? value?.ToString() : null);
        }
    }

    /// <summary>
    /// FireOnTrue of null or true expects 1, and false expects 0. A missing or null value never
    /// fires. Convert.ToInt32 maps true and "1" to 1 and rounds decimals to even (1.5 gives 2).
    /// Values it cannot convert are caught and count as not fired.
    /// </summary>
    private static bool IsIndicatorFired(DynamicRow row, ConfigFieldIndicator indicator)
    {
        if (!row.Fields.TryGetValue(indicator.FieldName, out var value) || value == null)
            return false;

        try
        {
            var expected = indicator.FireOnTrue != false ? 1 : 0;
            return Convert.ToInt32(value) == expected;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Only indicators whose level index equals levelIdx are checked. Each one that fires adds its
    /// key to acc.FiredIndicatorKeys.
    /// </summary>
    private static void ApplyIndicators(
        IndicatorReportAccumulator acc,
        DynamicRow row,
        int levelIdx,
        List<(int LevelIndex, ConfigFieldIndicator Indicator)> indicatorsInScope)
    {
        foreach (var (indicatorLevelIndex, indicator) in indicatorsInScope)
        {
            if (indicatorLevelIndex == levelIdx && IsIndicatorFired(row, indicator))
            {
                acc.FiredIndicatorKeys.Add(indicator.IndicatorKey);
            }
        }
    }
}
