namespace VisualNavigator.Services;

/// <summary>Tables of one dataset, listed under one heading in the designer's table picker.</summary>
public class TableGroup
{
    public string Label { get; set; } = string.Empty;
    public List<string> Tables { get; set; } = new();
}
