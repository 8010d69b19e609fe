/*
 * Data holder for one saved trend search: its source keys and type, analysis mode, date range and
 * date field, chart settings and compare options. Dataset, sheet and snapshot keys are all
 * nullable, so a search may carry none of them.
 */
namespace VisualNavigator.ConfigModels;

public class ConfigTrendSavedSearch
{
    public int SavedSearchKey { get; set; }
    public string SavedSearchName { get; set; } = string.Empty;
    public string SourceType { get; set; } = "dataload";
    public int? DatasetKey { get; set; }
    public int? SheetKey { get; set; }
    public int? SnapshotKey { get; set; }
    /// <summary>'trend', 'compare', 'overlay', 'top_n'</summary>
    public string AnalysisMode { get; set; } = "trend";
    /// <summary>
    /// Filters and measures are kept as JSON text; FiltersJson may be null, while MeasuresJson
    /// defaults to empty.
    /// </summary>
    public string? FiltersJson { get; set; }
    public DateTime? DateFrom { get; set; }
    public DateTime? DateTo { get; set; }
    public string MeasuresJson { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to 10 revisions.
    /// </summary>
    public int RevisionLimit { get; set; } = 10;
    public string DateFilterField { get; set; } = "UploadedDate";
    public string ChartType { get; set; } = "line";
    public string? GraphTitle { get; set; }
    public string? CompareByColumn { get; set; }
    public string? CompareGroupByColumn { get; set; }
    /// <summary>
    /// Null unless a compare revision number is stored.
    /// </summary>
    public int? CompareRevisionNumber { get; set; }
    public int CreatedByUserKey { get; set; }
    public DateTime CreatedDate { get; set; }
}
