/*
 * Builds parameterised per-day aggregate SQL, resolves check operands from row columns or
 * precomputed measure tables, and assembles one indicator-report accumulator per record from
 * inherited and own values. It also declares the result shapes for matrix and trend queries.
 * BuildDailyQuerySql and ResolveOperand are static and keep no state between calls.
 * FinalizeAggregate writes into the accumulators dictionary its caller passes in.
 */
using ClosedXML.Excel;
using Microsoft.Data.SqlClient;
using Npgsql;
using Oracle.ManagedDataAccess.Client;
using System.Collections.Concurrent;
using System.Data;
using System.Data.Common;
using System.Text.Json;
using VisualNavigator.ConfigModels;
using VisualNavigator.Data;

namespace VisualNavigator.Services;

public partial class DynamicDataService
{
    private record QuerySql(string Sql, List<(string Name, object Value)> Parameters);

    /// <summary>
    /// QueryTrendAsync için: Day bazlı grupla ve split filter uygula.
    /// WHERE filtreleri GROUP BY'dan önce uygulanır (performans için kritik).
    /// </summary>
    private static QuerySql BuildDailyQuerySql(
        string tableExpr, string dateColumn, string aggSql,
        TrendFilter? splitFilter, List<TrendFilter> whereFilters,
        string? revisionColumn, int? revisionValue)
    {
        var parameters = new List<(string Name, object Value)>();
        var whereParts = new List<string>();
        // One counter runs across both the where filters and the split filter, so placeholder
        // names never repeat; two where values and one split value give @p0, @p1 and @p2.
        int pIdx = 0;

        // Revizyon filtresi
        if (revisionColumn != null && revisionValue.HasValue)
            whereParts.Add($"{revisionColumn} = {revisionValue.Value}");

        // WHERE dimension filtreleri (GROUP BY'dan önce uygulanır)
        foreach (var f in whereFilters)
        {
            var ph = new List<string>();
            foreach (var val in f.SelectedValues)
            {
                // Each selected value becomes its own bound parameter, so filter values are never
                // concatenated into the SQL text.
                var pn = $"@p{pIdx++}"; ph.Add(pn); parameters.Add((pn, val));
            }
            whereParts.Add($"{EscId(f.Column)} IN ({string.Join(",", ph)})");
        }

        // Split filtresi
        if (splitFilter != null && splitFilter.SelectedValues.Count > 0)
        {
            var ph = new List<string>();
            foreach (var val in splitFilter.SelectedValues)
            {
                var pn = $"@p{pIdx++}"; ph.Add(pn); parameters.Add((pn, val));
            }
            whereParts.Add($"{EscId(splitFilter.Column)} IN ({string.Join(",", ph)})");
        }

        // Conditions are joined with AND; with no conditions this is empty and the WHERE line is
        // left out of the query.
        var whereClause = whereParts.Count > 0
            ? "WHERE " + string.Join(" AND ", whereParts) : string.Empty;

        // Casting to DATE drops the time part, so every row from one calendar day falls into one
        // group; the same expression is reused in SELECT, GROUP BY and ORDER BY so they stay
        // consistent.
        var daySql = $"CAST({EscId(dateColumn)} AS DATE)";

        // Grup ifadesi:
        //   Split etkin  → "Day, SplitCol"
        //   Split yok    → "Day"
        // Her split grubu hem Day hem SplitColumn'a göre ayrı satır döner.
        string fullSql;
        // This tests only for null, while the filter above also needs values, so a split with no
        // selected values still groups by its column but does not restrict it.
        if (splitFilter != null)
        {
            fullSql =
                $"SELECT {daySql} AS [Day], {EscId(splitFilter.Column)}, {aggSql} AS [Value]\n" +
                $"FROM {tableExpr}\n" +
                (whereClause.Length > 0 ? whereClause + "\n" : "") +
                $"GROUP BY {daySql}, {EscId(splitFilter.Column)}\n" +
                $"ORDER BY {daySql}, {EscId(splitFilter.Column)}";
        }
        else
        {
            // Split gruplu değil → basit GROUP BY daySql
            fullSql =
                $"SELECT {daySql} AS [Day], {aggSql} AS [Value]\n" +
                $"FROM {tableExpr}\n" +
                (whereClause.Length > 0 ? whereClause + "\n" : "") +
                $"GROUP BY {daySql}\n" +
                $"ORDER BY {daySql}";
        }

        return new QuerySql(fullSql, parameters);
    }

    /// <summary>
    /// Check operand'ını resolve eder: sütun okumak veya measure lookup.
    /// </summary>
    internal static decimal? ResolveOperand(
        string operandType, string operandValue, int? measureKey,
        DynamicRow row, string pk,
        IReadOnlyDictionary<int, Dictionary<string, decimal>> measuresByKey)
    {
        // A measure operand is looked up as measuresByKey[measureKey][pk]; a missing measureKey,
        // an unknown key or a missing pk all give null. Any other operandType is read as a column.
        if (operandType == "measure")
        {
            if (measureKey.HasValue && measuresByKey.TryGetValue(measureKey.Value, out var m)
                && m.TryGetValue(pk, out var mv))
                return mv;
            return null;
        }

        // column
        if (!row.Fields.TryGetValue(operandValue, out var v)
            || v == null || v is DBNull) return null;
        // Reached only when the field exists and is neither null nor DBNull, so a missing column
        // yields null rather than a conversion attempt.
        return row.GetDecimal(operandValue);
    }

    // ── Aggregate reconstruction over config levels ──────────────────────

    /// <summary>Stack-level accumulator for a single IndicatorReport record instance.</summary>
    private class IndicatorReportAccumulator
    {
        /// <summary>
        /// TopPk and TopName identify the top-level record; CurPk and CurName identify the record
        /// this accumulator is stored under.
        /// </summary>
        public string TopPk = "";
        public string TopName = "";
        public string CurPk = "";
        public string CurName = "";
        public Dictionary<int, string> ReportFieldValues { get; } = new();
        /// <summary>
        /// A set, so an indicator key added more than once is kept only once.
        /// </summary>
        public HashSet<int> FiredIndicatorKeys { get; } = new();
    }

    private static void FinalizeAggregate(
        string topPk, string curPk, string curName, DynamicRow row, int rowLevelIdx,
        List<ConfigIndicatorReportField> ownFields,
        Dictionary<string, string> topNameByPk,
        Dictionary<string, Dictionary<int, string>> topReportValuesByPk,
        Dictionary<string, Dictionary<int, string>> pendingAncestorValues,
        List<(int LevelIndex, ConfigFieldIndicator Indicator)> indicatorsInScope,
        Dictionary<string, IndicatorReportAccumulator> accumulators)
    {
        // TopName falls back to an empty string when topPk has no entry in topNameByPk.
        var acc = new IndicatorReportAccumulator
        {
            TopPk = topPk,
            TopName = topNameByPk.TryGetValue(topPk, out var n) ? n : "",
            CurPk = curPk,
            CurName = curName,
        };

        // Values arrive in a fixed order: the top record's report values, then pending ancestor
        // values stored under the same topPk, then this row's own fields, then the indicators in
        // scope.
        if (topReportValuesByPk.TryGetValue(topPk, out var topVals))
            foreach (var kv in topVals)
                MergeReportFieldValue(acc.ReportFieldValues, kv.Key, kv.Value);

        if (pendingAncestorValues.TryGetValue(topPk, out var ancVals))
            foreach (var kv in ancVals)
                MergeReportFieldValue(acc.ReportFieldValues, kv.Key, kv.Value);

        ApplyReportFields(acc.ReportFieldValues, row, ownFields);
        ApplyIndicators(acc, row, rowLevelIdx, indicatorsInScope);
        // Keyed by curPk, so a second call with the same curPk replaces the earlier accumulator.
        accumulators[curPk] = acc;
    }

    // ── Matrix approach ──────────────────────────────────────────────────

    public class MatrixSnapshot
    {
        public int RevisionNumber { get; set; }
        public DateTime CapturedDate { get; set; }
    }

    public class MatrixRecordRow
    {
        /// <summary>
        /// Unlike Record, Label has no initializer and stays null until it is set.
        /// </summary>
        public string Label { get; set; }
        public string Record { get; set; } = string.Empty;
        /// <summary>
        /// Nullable entries allow a cell with no value to be kept as null.
        /// </summary>
        public List<decimal?> Values { get; set; } = new();
    }

    public class MatrixResult
    {
        public List<MatrixSnapshot> Snapshots { get; set; } = new();
        public List<MatrixRecordRow> Rows { get; set; } = new();
    }

    // ── Trend approach ───────────────────────────────────────────────────

    public class TrendMeasure
    {
        public string? DisplayName { get; set; }
        public string MeasureColumn { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to "Sum" when no aggregation is given.
        /// </summary>
        public string Aggregation { get; set; } = "Sum";
    }

    public class TrendFilter
    {
        public string Column { get; set; } = string.Empty;
        public bool Split { get; set; }
        public List<string> SelectedValues { get; set; } = new();
    }

    public class TrendDataPoint
    {
        public DateTime UploadedDate { get; set; }
        public int RevisionNumber { get; set; }
        public string MeasureLabel { get; set; } = string.Empty;
        public string GroupLabel { get; set; } = string.Empty;
        public decimal Value { get; set; }
    }

    public class TrendResult
    {
        public List<TrendDataPoint> Points { get; set; } = new();
    }
}
