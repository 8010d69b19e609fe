namespace VisualNavigator.ConfigModels;

public class ConfigLevelFilter
{
    /// <summary>
    /// FilterType is "Dropdown", "Text", "Boolean", "DateRange" or "NumericRange".
    /// </summary>
    public int FilterKey { get; set; }
    public int LevelKey { get; set; }
    public string FieldName { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string FilterType { get; set; } = "Dropdown";
    public int FilterOrder { get; set; }
}
