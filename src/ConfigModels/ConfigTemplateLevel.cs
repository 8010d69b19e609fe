/*
 * Data holder for one level of a template: its source table by schema and name, display settings,
 * and its position through LevelOrder.
 */
namespace VisualNavigator.ConfigModels;

public class ConfigTemplateLevel
{
    public int LevelKey { get; set; }
    public int TemplateKey { get; set; }
    public string TableName { get; set; } = string.Empty;
    public string SchemaName { get; set; } = "dbo";
    public string DisplayName { get; set; } = string.Empty;
    public int LevelOrder { get; set; }
    public bool ShowTitleLabel { get; set; } = false;
    /// <summary>
    /// Nullable; null when no data source key is set.
    /// </summary>
    public int? DataSourceKey { get; set; }
    public string DefaultFieldDisplayStyle { get; set; } = "inline";
    public string PrimaryKeyField { get; set; } = string.Empty;
}
