namespace VisualNavigator.ConfigModels;

/// <summary>
/// String properties start empty, so they are never null on a new instance.
/// </summary>
public class ConfigLevelAnalysisReportField
{
    public int ReportFieldKey { get; set; }
    public int KeyedAggregateKey { get; set; }
    public int LevelKey { get; set; }
    public string FieldName { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public int FieldOrder { get; set; }
}
