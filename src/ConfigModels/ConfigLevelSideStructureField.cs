namespace VisualNavigator.ConfigModels;

public class ConfigLevelSideStructureField
{
    /// <summary>
    /// Empty SourceSchemaName/SourceTableName mean the side structure's own table; otherwise they
    /// name a join's table.
    /// </summary>
    public int SideFieldKey { get; set; }
    public int SideStructureKey { get; set; }
    public string FieldName { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public int FieldOrder { get; set; }
    public bool ShowInTable { get; set; } = true;
    public string? SourceSchemaName { get; set; }
    public string? SourceTableName { get; set; }
}
