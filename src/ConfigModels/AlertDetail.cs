/*
 * Carries one keyed-aggregate alert result for a level: two decimal totals and their labels,
 * whether it fired, the check results behind it and extra report field values. AlertDotEntry
 * groups such details under one reference key, colour and left offset.
 */
namespace VisualNavigator.ConfigModels;

public class AlertDetail
{
    public int LevelKey { get; set; }
    public decimal Value1Total { get; set; }
    public decimal Value2Total { get; set; }
    public bool IsAlert { get; set; }
    public bool IsCheckBased { get; set; }
    public bool ShowOnDetail { get; set; }
    public string DisplayName { get; set; } = string.Empty;
    public string LevelName { get; set; } = string.Empty;
    public string Value1Label { get; set; } = string.Empty;
    public string Value2Label { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to a dark red hex colour when no colour is assigned.
    /// </summary>
    public string AlertColor { get; set; } = "#cc0000";
    public string KeyFieldName { get; set; } = string.Empty;
    public string KeyFieldValue { get; set; } = string.Empty;
    public string KeyFieldDisplayValue { get; set; } = string.Empty;
    /// <summary>
    /// Starts as an empty list, so callers can add results without a null check.
    /// </summary>
    public List<AnalysisCheckResult> CheckResults { get; set; } = new();
    public Dictionary<string, string> ReportFieldValues { get; set; } = new();
}

public record AlertDotEntry(string RefKey, string Color, List<AlertDetail> Details, int Left);
