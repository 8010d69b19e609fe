namespace VisualNavigator.Services;

/// <summary>
/// Describes one column of a data source for display and query building.
/// </summary>
public class ColumnInfo
{
    public string ColumnName { get; set; } = string.Empty;
    public string DataType { get; set; } = string.Empty;
    public bool IsNullable { get; set; }
    /// <summary>Column holds boolean values.</summary>
    public bool IsBool { get; set; }
    /// <summary>Human-readable label. Null means use raw column name.</summary>
    public string? DisplayLabel { get; set; }
}
