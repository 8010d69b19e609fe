/*
 * Collects, for each primary key of a drill level, the values of one field held on a deeper level,
 * by walking the configured relationships one level at a time. The first query reads the current
 * level's own table in batches to get each key's link value. After that, each level is fetched
 * through GetRowsForParentsAsync. Two maps carry every fetched row back to the key it started
 * from. DynamicRow stores a row as a name-to-value dictionary with typed getters and display
 * formatting, DynamicLevel bundles one level's configuration, and the remaining classes are plain
 * holders for reports and side structures.
 */
using System.Globalization;
using VisualNavigator.ConfigModels;

namespace VisualNavigator.Services;

public partial class DynamicDataService
{
    /// <summary>
    /// Walks every level from the one above the current level up to and including sourceLevelIndex.
    /// Filters each level by the parent values already collected from the previous level — the same
    /// parent-filter pattern used by the main drill path. Builds a child map: currentLevelPk → source field values.
    /// Read-only; no COUNT queries per row (batch only).
    /// </summary>
    public async Task<Dictionary<string, List<object?>>> LoadSourceChildValuesAsync(
        ConfigDashboardTemplate template,
        DynamicLevel currentLevel,
        int sourceLevelIndex,
        int levelIndex,
        List<object?> currentLevelPkValues,
        string sourceFieldName,
        List<DynamicLevel> allLevels,
        int templateKey)
    {
        // Keys are current-level primary keys as strings. A key appears only if its row came back
        // with non-null key and link values, and its list, possibly empty, gathers the
        // source-field values found for it.
        var childMap = new Dictionary<string, List<object?>>();

        // The source level must lie beyond the current one in allLevels; otherwise, or with no
        // keys to look up, an empty map is returned.
        if (sourceLevelIndex <= levelIndex || !currentLevelPkValues.Any())
            return childMap;

        var immediateParentLevel = allLevels[levelIndex + 1];
        if (!immediateParentLevel.Relationships.Any())
            return childMap;

        // Only the relationship with the lowest JoinOrder is used; its ParentFieldExpression names
        // the second column read from the current level's table below.
        var immediateRel = immediateParentLevel.Relationships.OrderBy(r => r.JoinOrder).First();

        var levelDataSource = await GetLevelDataSourceAsync(template, currentLevel.Level);
        if (levelDataSource == null)
            return childMap;

        var parentRows = new List<DynamicRow>();
        var parentRowPkMap = new Dictionary<DynamicRow, string>();

        await using (var conn = await CreateConnectionAsync(levelDataSource))
        {
            var p = conn.ParamPrefix;
            // Keys go out in chunks of at most 2000 parameters per query; with prefix "@" a chunk
            // of three yields "@p0, @p1, @p2" in the IN list.
            foreach (var batch in ChunkList(currentLevelPkValues, 2000))
            {
                using var cmd = conn.Conn.CreateCommand();
                var paramNames = batch.Select((_, i) => $"{p}p{i}").ToList();
                for (int i = 0; i < batch.Count; i++)
                    AddParam(cmd, paramNames[i], batch[i]);

                cmd.CommandText = $@"SELECT {conn.Esc(currentLevel.PrimaryKeyField)}, {conn.Esc(immediateRel.ParentFieldExpression)}
                                          FROM {conn.Esc(currentLevel.Level.SchemaName)}.{conn.Esc(currentLevel.Level.TableName)}
                                          WHERE {conn.Esc(currentLevel.PrimaryKeyField)} IN ({string.Join(", ", paramNames)})";

                using var reader = await cmd.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    var pkVal     = reader.IsDBNull(0) ? null : reader.GetValue(0);
                    var parentFkV = reader.IsDBNull(1) ? null : reader.GetValue(1);
                    // Rows lacking either value cannot be traced further and leave no entry in the
                    // map.
                    if (pkVal == null || parentFkV == null) continue;

                    var row = new DynamicRow();
                    // The synthetic row carries only the link value, under the same field name the
                    // loop reads through rel.ParentFieldExpression on its first pass.
                    row.Fields[immediateRel.ParentFieldExpression] = parentFkV;
                    parentRows.Add(row);
                    var pkStr = pkVal.ToString()!;
                    // DynamicRow has no equality override, so these maps key on the row object
                    // itself; two rows with equal fields stay distinct.
                    parentRowPkMap[row] = pkStr;
                    childMap.TryAdd(pkStr, new List<object?>());
                }
            }
        }

        if (!parentRows.Any())
            return childMap;

        List<DynamicRow> currentRows       = parentRows;
        Dictionary<DynamicRow, string> currentRowPkMap = parentRowPkMap;

        // Each pass advances one level: it maps the link values of the rows in hand to their
        // original key, fetches that level's rows for those rows, and keeps only matched rows for
        // the next pass.
        for (int i = levelIndex + 1; i <= sourceLevelIndex; i++)
        {
            var lvl       = allLevels[i];
            var parentLvl = allLevels[i - 1];
            var isSource  = (i == sourceLevelIndex);
            var nextLvl   = (!isSource && i + 1 < allLevels.Count) ? allLevels[i + 1] : null;

            if (!lvl.Relationships.Any())
                break;

            var rel = lvl.Relationships.OrderBy(r => r.JoinOrder).First();

            // Keys are compared as ordinal text, so values of different CLR types match by their
            // ToString output, e.g. int 42 and string "42".
            var parentPkToTopPk = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var row in currentRows)
            {
                if (!row.Fields.TryGetValue(rel.ParentFieldExpression, out var pkVal) || pkVal == null) continue;
                if (!currentRowPkMap.TryGetValue(row, out var topPk)) continue;
                parentPkToTopPk[pkVal.ToString()!] = topPk;
            }

            // Only the source level requests the extra column; intermediate levels fetch no source
            // field.
            var extraCols = isSource ? new[] { sourceFieldName } : null;
            var levelRows = await GetRowsForParentsAsync(templateKey, lvl, parentLvl, currentRows, nextLvl, extraCols);

            if (!levelRows.Any())
                break;

            if (isSource)
            {
                foreach (var row in levelRows)
                {
                    if (!row.Fields.TryGetValue(rel.ChildFieldExpression, out var childPkV) || childPkV == null) continue;
                    if (!parentPkToTopPk.TryGetValue(childPkV.ToString()!, out var topPkStr)) continue;
                    var sv = row.Fields.TryGetValue(sourceFieldName, out var svRaw) ? svRaw : null;
                    // This indexer cannot miss, since every top key traces back to one added with
                    // TryAdd in the first query.
                    childMap[topPkStr].Add(sv);
                }
                // Reaching the source level ends the walk; a level without relationships or
                // without rows ends it earlier, leaving every list empty.
                break;
            }

            // Rows whose child value matches no earlier row are dropped, so later levels only
            // follow rows that lead back to a requested key.
            var newRowPkMap = new Dictionary<DynamicRow, string>();
            foreach (var row in levelRows)
            {
                if (!row.Fields.TryGetValue(rel.ChildFieldExpression, out var childPkV) || childPkV == null) continue;
                if (!parentPkToTopPk.TryGetValue(childPkV.ToString()!, out var topPkStr)) continue;
                newRowPkMap[row] = topPkStr;
            }

            currentRows       = levelRows;
            currentRowPkMap   = newRowPkMap;

            if (!currentRows.Any()) break;
        }

        return childMap;
    }
}

public class DynamicRow
{
    public Dictionary<string, object?> Fields { get; set; } = new();

    /// <summary>
    /// A missing field and a null value both give an empty string.
    /// </summary>
    public string GetString(string fieldName)
    {
        if (Fields.TryGetValue(fieldName, out var value))
            return value?.ToString() ?? "";
        return "";
    }

    public string GetDisplayString(string fieldName) => GetDisplayString(fieldName, false);

    /// <summary>
    /// Plain formatting applies only when NumberFormat is exactly "Plain"; any other value uses
    /// grouped formats.
    /// </summary>
    public string GetDisplayString(ConfigTemplateLevelField field) =>
        GetDisplayString(field.FieldName, field.NumberFormat == "Plain");

    private string GetDisplayString(string fieldName, bool plainNumber)
    {
        if (!Fields.TryGetValue(fieldName, out var value))
            return "";

        if (value is DateTime date)
            return date.ToString("dd MMM yyyy");

        if (value is int or long or short or byte or sbyte or uint or ulong or ushort)
        {
            var whole = Convert.ToDecimal(value);
            // No culture is passed, so the current culture applies: under an English culture
            // 1234567 gives "1,234,567" grouped or "1234567" plain.
            return plainNumber ? whole.ToString("F0") : whole.ToString("N0");
        }

        if (value is decimal or double or float)
        {
            var number = Convert.ToDecimal(value);
            // 12.0 prints as "12" while 12.5 prints as "12.50"; a double that is NaN, infinite or
            // beyond decimal's range makes Convert.ToDecimal throw OverflowException.
            var isWhole = number == Math.Floor(number);
            if (plainNumber)
                return isWhole ? number.ToString("F0") : number.ToString("F2");
            return isWhole ? number.ToString("N0") : number.ToString("N2");
        }

        return value?.ToString() ?? "";
    }

    public DateTime? GetDate(string fieldName)
    {
        // Only a boxed DateTime counts; a date held as a string or DateTimeOffset yields null.
        if (Fields.TryGetValue(fieldName, out var value) && value is DateTime date)
            return date;
        return null;
    }

    public bool GetBool(string fieldName)
    {
        // Only a real bool can return true; 1, "true" or a missing field all give false.
        if (Fields.TryGetValue(fieldName, out var value) && value is bool flag)
            return flag;
        return false;
    }

    public decimal GetDecimal(string fieldName)
    {
        if (Fields.TryGetValue(fieldName, out var value) && value != null && value is not DBNull)
        {
            if (value is decimal or double or float or int or long or short or byte or sbyte or uint or ulong or ushort)
                return Convert.ToDecimal(value);

            // Text is parsed invariantly with NumberStyles.Any, so "1,234.5" gives 1234.5 and
            // "(12)" gives -12; unparseable text, DBNull, null and other types return 0.
            if (value is string text
                && decimal.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out var parsed))
                return parsed;
        }
        return 0m;
    }
}

/// <summary>
/// One configured level with its field lists; the drill code takes Relationships in JoinOrder and
/// uses PrimaryKeyField as a column name in queries.
/// </summary>
public class DynamicLevel
{
    public ConfigTemplateLevel Level { get; set; } = new();
    public List<ConfigTemplateLevelField> TileFields { get; set; } = new();
    public List<ConfigTemplateLevelField> TooltipFields { get; set; } = new();
    public List<ConfigTemplateLevelField> ListFields { get; set; } = new();
    public List<ConfigTemplateLevelRelationship> Relationships { get; set; } = new();
    public List<ConfigFieldIndicator> Indicators { get; set; } = new();
    public List<ConfigLevelAggregate> Aggregates { get; set; } = new();
    public List<ConfigLevelComputedField> ComputedFields { get; set; } = new();
    public string PrimaryKeyField { get; set; } = "";
}

/// <summary>
/// As a record, two conditions with the same column expression and value compare equal.
/// </summary>
internal sealed record ParentFkCondition(string ColumnExpression, object? Value);

/// <summary>
/// Flat report entry: where a record sits (level, key field and value), the top-level row it
/// belongs to, its active indicator dots and its field values as strings.
/// </summary>
public class IndicatorReportRow
{
    public string TopLevelName { get; set; } = string.Empty;
    public DynamicRow TopLevelRow { get; set; } = new();
    public string LevelName { get; set; } = string.Empty;
    public string PrimaryKeyField { get; set; } = string.Empty;
    public string PrimaryKeyValue { get; set; } = string.Empty;
    public string RecordName { get; set; } = string.Empty;
    public int LevelIndex { get; set; }
    public int LevelKey { get; set; }
    public List<IndicatorReportDot> ActiveIndicators { get; set; } = new();
    public Dictionary<string, string> FieldValues { get; set; } = new();
}

public class IndicatorReportDot
{
    public int Key { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Color { get; set; } = string.Empty;
}

/// <summary>
/// Tree node whose Children nest further results of the same shape; TotalRows is a separate value
/// from Rows.Count.
/// </summary>
public class SideStructureResult
{
    public ConfigLevelSideStructure Structure { get; set; } = new();
    public List<DynamicRow> Rows { get; set; } = new();
    public List<SideStructureResult> Children { get; set; } = new();
    public int TotalRows { get; set; }
}
