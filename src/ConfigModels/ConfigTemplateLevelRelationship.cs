/*
 * Data holder for one parent-to-child field expression pair that links a template level, ordered
 * by JoinOrder.
 */
namespace VisualNavigator.ConfigModels;

public class ConfigTemplateLevelRelationship
{
    public int RelationshipKey { get; set; }
    public int LevelKey { get; set; }
    public string ParentFieldExpression { get; set; } = string.Empty;
    public string ChildFieldExpression { get; set; } = string.Empty;
    public int JoinOrder { get; set; }
}
