/*
 * Holds a dashboard template's settings: the data source it draws on, default and maximum tile
 * sizes, its default, published and public flags, and its creator and creation date.
 */
namespace VisualNavigator.ConfigModels;

public class ConfigDashboardTemplate
{
    public int TemplateKey { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public int DataSourceKey { get; set; }
    public int DefaultTileSize { get; set; } = 300;
    public int MaxTileSize { get; set; } = 400;
    public bool IsDefault { get; set; }
    public bool IsPublished { get; set; }
    public bool IsPublic { get; set; } = false;
    public int CreatedByUserKey { get; set; }
    public DateTime CreatedDate { get; set; }
}
