using System.Globalization;
using Microsoft.Data.SqlClient;
using VisualNavigator.ConfigModels;

namespace VisualNavigator.Services;

/// <summary>
/// Trend Graph and Data Matrices reads of the user-data database: a dataset sheet's or snapshot's
/// live table and its {table}_History sibling.
/// </summary>
public partial class DynamicDataService
{
    private async Task<SqlConnection> OpenUserDataConnectionAsync()
    {
        var conn = new SqlConnection(_configuration.GetConnectionString("UserDataConnection")
            ?? throw new InvalidOperationException("UserDataConnection is not configured."));
        await conn.OpenAsync();
        return conn;
    }

    // Revisions other than the current one live in the history table under their _RevisionNumber.
    private static string TrendTable(string tableName, ConfigDataLoadRevision rev, ConfigDataLoadRevision current)
        => "dbo." + EscId(rev.RevisionNumber == current.RevisionNumber ? tableName : DataLoadService.BuildHistoryTableName(tableName));

    private static string TrendLabel(TrendMeasure m) => $"{m.Aggregation} of {m.DisplayName ?? m.MeasureColumn}";

    /// <summary>
    /// Midnight dates print as date only, like 2024-03-01. The invariant culture keeps the text the
    /// same whatever the server's culture.
    /// </summary>
    private static string TrendText(object? v) => v is null or DBNull ? "(blank)"
        : v is DateTime d ? d.ToString(d.TimeOfDay == TimeSpan.Zero ? "yyyy-MM-dd" : "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
        : Convert.ToString(v, CultureInfo.InvariantCulture) ?? "";

    /// <summary>Columns of a live user-data table (without _RowId); empty when the table does not exist yet.</summary>
    public async Task<List<ConfigDataLoadColumn>> GetUserDataTableColumnsAsync(string tableName)
    {
        await using var conn = await OpenUserDataConnectionAsync();
        await using var cmd = conn.CreateCommand();
        // A missing table returns no result set, so FieldCount is 0 and the list is empty. TOP 0
        // reads only the schema.
        cmd.CommandText = $"IF OBJECT_ID(@tn, N'U') IS NOT NULL SELECT TOP 0 * FROM dbo.{EscId(tableName)}";
        cmd.Parameters.AddWithValue("@tn", "dbo." + tableName);
        await using var reader = await cmd.ExecuteReaderAsync();
        var cols = new List<ConfigDataLoadColumn>();
        for (var i = 0; i < reader.FieldCount; i++)
        {
            var name = reader.GetName(i);
            // Both bookkeeping columns are skipped, so ColumnOrder counts data columns only, from
            // 1 without gaps.
            if (name is "_RowId" or "_RevisionNumber") continue;
            var t = reader.GetFieldType(i);
            cols.Add(new ConfigDataLoadColumn
            {
                ColumnName = name,
                ColumnOrder = cols.Count + 1,
                DataType = t == typeof(bool) ? "Boolean"
                    : t == typeof(int) || t == typeof(long) || t == typeof(short) || t == typeof(byte) ? "Integer"
                    : t == typeof(decimal) || t == typeof(double) || t == typeof(float) ? "Decimal"
                    : t == typeof(DateTime) || t == typeof(DateTimeOffset) ? "Date" : "Text",
            });
        }
        return cols;
    }

    public async Task<List<string>> GetDistinctColumnValuesAsync(string tableName, string columnName)
    {
        await using var conn = await OpenUserDataConnectionAsync();
        await using var cmd = conn.CreateCommand();
        var col = EscId(columnName);
        // SQL sorts by the column's own type before the values become text, so numbers come out as
        // 2 before 10.
        cmd.CommandText = $"SELECT DISTINCT {col} FROM dbo.{EscId(tableName)} WHERE {col} IS NOT NULL ORDER BY {col}";
        cmd.CommandTimeout = 120;
        var values = new List<string>();
        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync()) values.Add(TrendText(reader.GetValue(0)));
        return values;
    }

    /// <summary>One point per revision, measure and split value; every filter with selected values restricts the rows.</summary>
    public async Task<TrendResult> GetTrendDataAsync(string tableName, List<TrendMeasure> measures, List<TrendFilter> filters,
        List<ConfigDataLoadRevision> revisions, ConfigDataLoadRevision currentRevision)
    {
        var result = new TrendResult();
        // Nothing is queried when there are no measures or revisions.
        if (measures.Count == 0 || revisions.Count == 0) return result;
        // Only the first split filter counts. Its column comes first in each row, which shifts the
        // measure values by valueOffset.
        var split = filters.FirstOrDefault(f => f.Split);
        var splitCol = split != null ? EscId(split.Column) : null;
        var valueOffset = splitCol != null ? 1 : 0;
        var aggs = string.Join(", ", measures.Select((m, i) => $"{BuildAggExpression(m.Aggregation, EscId(m.MeasureColumn), "SqlServer")} AS [v{i}]"));

        await using var conn = await OpenUserDataConnectionAsync();
        foreach (var rev in revisions)
        {
            await using var cmd = conn.CreateCommand();
            var where = new List<string>();
            // The current revision is read from the live table unfiltered. Other revisions come
            // from the history table, narrowed to their number.
            if (rev.RevisionNumber != currentRevision.RevisionNumber)
            {
                where.Add("[_RevisionNumber] = @rev");
                cmd.Parameters.AddWithValue("@rev", rev.RevisionNumber);
            }
            foreach (var f in filters.Where(f => f.SelectedValues.Count > 0))
            {
                var ph = new List<string>();
                foreach (var val in f.SelectedValues)
                {
                    // Names come from the parameter count, so they stay unique across filters and
                    // after @rev. With @rev present, the first filter's values become @p1, @p2.
                    var pn = $"@p{cmd.Parameters.Count}"; ph.Add(pn); cmd.Parameters.AddWithValue(pn, val);
                }
                where.Add($"{EscId(f.Column)} IN ({string.Join(",", ph)})");
            }
            // Without a split there is no GROUP BY, so each revision yields exactly one row of
            // aggregates.
            cmd.CommandText = $"SELECT {(splitCol != null ? splitCol + ", " : "")}{aggs} FROM {TrendTable(tableName, rev, currentRevision)}"
                + (where.Count > 0 ? " WHERE " + string.Join(" AND ", where) : "")
                + (splitCol != null ? $" GROUP BY {splitCol}" : "");
            cmd.CommandTimeout = 120;

            await using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
                for (var i = 0; i < measures.Count; i++)
                    if (!reader.IsDBNull(i + valueOffset))
                        result.Points.Add(new TrendDataPoint
                        {
                            // The data period, where set, labels the revision on the chart.
                            UploadedDate = rev.DataPeriodDate ?? rev.UploadedDate,
                            RevisionNumber = rev.RevisionNumber,
                            MeasureLabel = TrendLabel(measures[i]),
                            GroupLabel = valueOffset == 1 ? TrendText(reader.GetValue(0)) : string.Empty,
                            Value = Convert.ToDecimal(reader.GetValue(i + valueOffset)),
                        });
        }
        return result;
    }

    /// <summary>
    /// One point per day of dateColumn, measure and split value. A day's figures come from the newest
    /// revision that has rows for that day. RevisionNumber holds the day's position (1, 2, …) and
    /// UploadedDate the day; cumulative gives each series' running total.
    /// </summary>
    public async Task<TrendResult> GetDailyTrendDataAsync(string tableName, string dateColumn, List<TrendMeasure> measures,
        List<TrendFilter> filters, List<ConfigDataLoadRevision> revisions, ConfigDataLoadRevision currentRevision, bool cumulative = false)
    {
        var result = new TrendResult();
        if (measures.Count == 0 || revisions.Count == 0) return result;
        var split = filters.FirstOrDefault(f => f.Split);
        // The split filter is kept out of whereFilters and handed over separately as split.
        var whereFilters = filters.Where(f => f != split && f.SelectedValues.Count > 0).ToList();

        var cells = new List<(DateTime Day, int MeasureIndex, string Group, decimal Value)>();
        await using var conn = await OpenUserDataConnectionAsync();
        // Ascending order lets each later revision overwrite the days it covers.
        foreach (var rev in revisions.OrderBy(r => r.RevisionNumber))
        {
            var isCurrent = rev.RevisionNumber == currentRevision.RevisionNumber;
            var revCells = new List<(DateTime Day, int MeasureIndex, string Group, decimal Value)>();
            for (var i = 0; i < measures.Count; i++)
            {
                var q = BuildDailyQuerySql(TrendTable(tableName, rev, currentRevision), dateColumn,
                    BuildAggExpression(measures[i].Aggregation, EscId(measures[i].MeasureColumn), "SqlServer"),
                    split, whereFilters, isCurrent ? null : "[_RevisionNumber]", isCurrent ? null : rev.RevisionNumber);
                await using var cmd = conn.CreateCommand();
                cmd.CommandText = q.Sql;
                cmd.CommandTimeout = 120;
                foreach (var (name, value) in q.Parameters) cmd.Parameters.AddWithValue(name, value);
                await using var reader = await cmd.ExecuteReaderAsync();
                // The value is the last column. Column 0 holds the day and column 1 holds the
                // split value. Rows with a null day or value are dropped.
                var valueIdx = reader.FieldCount - 1;
                while (await reader.ReadAsync())
                    if (!reader.IsDBNull(0) && !reader.IsDBNull(valueIdx))
                        revCells.Add((reader.GetDateTime(0), i, split != null ? TrendText(reader.GetValue(1)) : string.Empty,
                            Convert.ToDecimal(reader.GetValue(valueIdx))));
            }
            var revDays = revCells.Select(c => c.Day).ToHashSet();
            // A newer revision replaces a whole day across every measure and split value, not per
            // series. If revision 3 has rows for 5 March only for measure 0, measure 1's 5 March
            // figures from revision 2 are dropped too.
            cells.RemoveAll(c => revDays.Contains(c.Day));
            cells.AddRange(revCells);
        }

        // Day positions are shared by all series, so a series missing a day skips that position.
        // Days 1, 2 and 4 March get positions 1, 2 and 3.
        var days = cells.Select(c => c.Day).Distinct().Order().ToList();
        foreach (var series in cells.GroupBy(c => (c.MeasureIndex, c.Group)))
        {
            decimal running = 0;
            foreach (var c in series.OrderBy(c => c.Day))
            {
                // The running total starts again for each series. Values 5, 3, 2 give 5, 8, 10
                // when cumulative.
                running = cumulative ? running + c.Value : c.Value;
                result.Points.Add(new TrendDataPoint
                {
                    UploadedDate = c.Day,
                    RevisionNumber = days.IndexOf(c.Day) + 1,
                    MeasureLabel = TrendLabel(measures[c.MeasureIndex]),
                    GroupLabel = c.Group,
                    Value = running,
                });
            }
        }
        return result;
    }
}
