namespace VisualNavigator.ConfigModels;

/// <summary>
/// Defines a side table related to a level's main data — joined and/or
/// linked by parent key — whose fields appear in collapsible lozenges
/// below the alert dots on template instances.
/// </summary>
public class ConfigLevelSideStructure
{
    /// <summary>
    /// Nesting goes through ParentSideStructureKey. Joins, Fields and Children start empty, never
    /// null, so rendering can iterate directly.
    /// </summary>
    public int SideStructureKey { get; set; }
    public int LevelKey { get; set; }

    /// <summary>Lozenge header display name e.g. "Interim Assessments"</summary>
    public string DisplayName { get; set; } = string.Empty;

    /// <summary>SQL schema owning the table — defaults to dbo</summary>
    public string SchemaName { get; set; } = "dbo";

    /// <summary>Physical SQL table name for the side structure</summary>
    public string TableName { get; set; } = string.Empty;

    /// <summary>Field in the side table that links records to the main level table row</summary>
    public string ParentLinkField { get; set; } = string.Empty;

    /// <summary>Field in the main level table that the link field references</summary>
    public string ParentKeyField { get; set; } = string.Empty;

    /// <summary>
    /// For nested structures — the structure this sits inside.
    /// Null means this is a top-level structure directly under the level.
    /// </summary>
    public int? ParentSideStructureKey { get; set; }

    /// <summary>Display order within the level or parent structure</summary>
    public int DisplayOrder { get; set; } = 1;

    /// <summary>Whether the lozenge collapses to header only — default true</summary>
    public bool IsCollapsible { get; set; } = true;

    /// <summary>The text "false" marks a structure that keeps the level's absolute filters</summary>
    public string? OmitAbsoluteFilters { get; set; }

    /// <summary>
    /// Optional table join after the primary ParentLinkField join — fan-out joins
    /// that do not produce a field in this structure but link additional related tables.
    /// </summary>
    public List<ConfigLevelSideStructureJoin> Joins { get; set; } = new();

    /// <summary>Fields to surface in the lozenge — show only what matters</summary>
    public List<ConfigLevelSideStructureField> Fields { get; set; } = new();

    /// <summary>
    /// Child side structures for nested structures — populated when this
    /// structure's ParentSideStructureKey is null and child rows exist.
    /// </summary>
    public List<ConfigLevelSideStructure> Children { get; set; } = new();
}
