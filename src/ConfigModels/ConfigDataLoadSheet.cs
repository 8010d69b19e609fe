/*
 * Describes one sheet of a dataset and the physical table it loads into. A sheet may name a parent
 * sheet, along with the parent and child columns that join the two.
 */
namespace VisualNavigator.ConfigModels;
public class ConfigDataLoadSheet
{
    public int SheetKey { get; set; }
    public int DatasetKey { get; set; }
    public string SheetName { get; set; } = string.Empty;
    public string FriendlyName { get; set; } = string.Empty;
    public string PhysicalTableName { get; set; } = string.Empty;
    public int SheetOrder { get; set; } = 1;
    public bool IsRootSheet { get; set; } = false;
    public int? ParentSheetKey { get; set; }
    public string? ParentJoinColumn { get; set; }
    public string? ChildJoinColumn { get; set; }
}
