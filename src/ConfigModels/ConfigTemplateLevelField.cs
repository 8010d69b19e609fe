/*
 * Data holder for one field shown on a template level, with its display name, where it appears
 * (tile, tooltip, list), its order, style and number format.
 */
namespace VisualNavigator.ConfigModels;

public class ConfigTemplateLevelField
{
    public int FieldKey { get; set; }
    public int LevelKey { get; set; }
    public string FieldName { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public bool ShowOnTile { get; set; }
    public bool ShowOnTooltip { get; set; }
    public bool ShowInList { get; set; }
    public int FieldOrder { get; set; }
    public string DisplayStyle { get; set; } = string.Empty;
    /// <summary>
    /// The two title flags and the subtitle flag each default to false and are set separately.
    /// </summary>
    public bool IsTitleField1 { get; set; } = false;
    public bool IsTitleField2 { get; set; } = false;
    public bool IsSubtitleField { get; set; } = false;
    public string NumberFormat { get; set; } = string.Empty;
}
