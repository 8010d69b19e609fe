namespace VisualNavigator.ConfigModels;

/// <summary>
/// One saved filter value for a user, template and level.
/// </summary>
public class ConfigUserFilterPreference
{
    public int PreferenceKey { get; set; }
    public int UserKey { get; set; }
    public int TemplateKey { get; set; }
    public int LevelKey { get; set; }     // -1 = overall filter, 0+ = per-level
    public int FilterKey { get; set; }
    public string? Value { get; set; }
    /// <summary>
    /// Null for single-value operators.
    /// </summary>
    public string? ValueTo { get; set; }  // upper bound for Between, Is between
}
