namespace VisualNavigator.ConfigModels;

public class ConfigDataLoadColumn
{
    /// <summary>
    /// DataType is "Text", "Integer", "Decimal", "Date" or "Boolean".
    /// </summary>
    public int ColumnKey { get; set; }
    public int SheetKey { get; set; }
    public string ColumnName { get; set; } = string.Empty;
    public string DataType { get; set; } = "Text";
    public int ColumnOrder { get; set; }
}
