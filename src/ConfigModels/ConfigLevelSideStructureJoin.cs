/*
 * Holds one join step for a side structure: the joined table by schema and name, the parent and
 * child expressions, and an order number.
 */
namespace VisualNavigator.ConfigModels;

public class ConfigLevelSideStructureJoin
{
    public int SideJoinKey { get; set; }
    public int SideStructureKey { get; set; }
    public string JoinSchemaName { get; set; } = "dbo";
    public string JoinTableName { get; set; } = string.Empty;
    public string ParentExpression { get; set; } = string.Empty;
    public string ChildExpression { get; set; } = string.Empty;
    /// <summary>
    /// Starts at 1 unless set otherwise.
    /// </summary>
    public int JoinOrder { get; set; } = 1;
}
