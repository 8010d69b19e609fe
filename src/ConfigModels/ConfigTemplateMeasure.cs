/*
 * Data holder for one measure on a template: the source level and field, how values are
 * aggregated, its order and how it is drawn.
 */
namespace VisualNavigator.ConfigModels;

public class ConfigTemplateMeasure
{
    public int MeasureKey { get; set; }
    public int TemplateKey { get; set; }
    public int SourceLevelKey { get; set; }
    public string FieldName { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    /// <summary>
    /// New instances use "Average" aggregation and have fill display turned off.
    /// </summary>
    public string AggregationType { get; set; } = "Average";
    public int MeasureOrder { get; set; }
    public string FillColor { get; set; } = "#4CAF50";
    public string DisplayStyle { get; set; } = string.Empty;
    public bool ShowAsFill { get; set; } = false;
    /// <summary>
    /// Nullable; null when no paired field name is set.
    /// </summary>
    public string? PairedFieldName { get; set; }
}
