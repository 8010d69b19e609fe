namespace VisualNavigator.Services;

/// <summary>A filter the user has set on the dashboard: a ConfigLevelFilter plus the chosen value(s).</summary>
public class ActiveFilter
{
    public int FilterKey { get; set; }
    public int LevelKey { get; set; }
    public string FieldName { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string FilterType { get; set; } = string.Empty;
    public object? Value { get; set; }
    /// <summary>Upper bound of a range filter.</summary>
    public object? ValueTo { get; set; }
    public string DisplayValue { get; set; } = string.Empty;
}
