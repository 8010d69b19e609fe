/*
 * Records one uploaded dataset: its code, name and status, which starts at TemplateIssued. It also
 * keeps the dates of template issue, last upload and last execution, the last error, and optional
 * links to a data source and its current revision.
 */
namespace VisualNavigator.ConfigModels;
public class ConfigDataLoadDataset
{
    public int DatasetKey { get; set; }
    public string DatasetCode { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string Status { get; set; } = "TemplateIssued";
    public int CreatedByUserKey { get; set; }
    public DateTime CreatedDate { get; set; }
    public DateTime? TemplateIssuedDate { get; set; }
    public DateTime? LastUploadedDate { get; set; }
    public DateTime? LastExecutedDate { get; set; }
    public string? LastErrorMessage { get; set; }
    public bool HistoryEnabled { get; set; } = true;
    public int? DataSourceKey { get; set; }
    public int? CurrentRevisionKey { get; set; }
}
