/*
 * Records one numbered upload of a dataset, with its uploader, upload date, row count, optional
 * data period and notes.
 */
namespace VisualNavigator.ConfigModels;
public class ConfigDataLoadRevision
{
    public int RevisionKey { get; set; }
    public int DatasetKey { get; set; }
    public int RevisionNumber { get; set; }
    public int UploadedByUserKey { get; set; }
    public DateTime UploadedDate { get; set; }
    public int RowCount { get; set; }
    public DateTime? DataPeriodDate { get; set; }
    public string? Notes { get; set; }
}
