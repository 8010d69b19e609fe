/*
 * Data holder linking one field expression to a snapshot by its key.
 */
namespace VisualNavigator.ConfigModels;

public class ConfigSnapshotField
{
    public int FieldKey { get; set; }
    public int SnapshotKey { get; set; }
    public string FieldExpression { get; set; } = string.Empty;
}
