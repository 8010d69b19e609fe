/*
 * Holds a snapshot run's outcome: success flag, row count, revision number and optional error
 * text.
 */
namespace VisualNavigator.Services;

/// <summary>Outcome of SnapshotExecutionService.ExecuteSnapshotAsync.</summary>
public class SnapshotExecutionResult
{
    public bool Success { get; set; }
    public int RowCount { get; set; }
    public int RevisionNumber { get; set; }
    public string? Error { get; set; }
}
