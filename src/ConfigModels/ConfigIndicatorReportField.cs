namespace VisualNavigator.ConfigModels;

/// <summary>
/// String properties start empty, so they are never null on a new instance.
/// </summary>
public class ConfigIndicatorReportField
{
    public int IndicatorFieldKey { get; set; }
    public int LevelKey { get; set; }
    public int SourceLevelKey { get; set; }
    public string FieldName { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public int FieldOrder { get; set; }
}
