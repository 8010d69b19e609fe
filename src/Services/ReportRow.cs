using VisualNavigator.ConfigModels;

namespace VisualNavigator.Services;

/// <summary>One alert or OK result of the Alert Summary report, with its top-level record.</summary>
public class ReportRow
{
    public DynamicRow TopLevelRow { get; set; } = new();
    public string TopLevelName { get; set; } = string.Empty;
    public AlertDetail Detail { get; set; } = new();
}
