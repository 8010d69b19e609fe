/*
 * Data holder for one captured revision of a snapshot: number, capture time, row count and who
 * captured it.
 */
namespace VisualNavigator.ConfigModels;

public class ConfigSnapshotRevision
{
    public int RevisionKey { get; set; }
    public int SnapshotKey { get; set; }
    public int RevisionNumber { get; set; }
    public DateTime CapturedAt { get; set; }
    public int RowCount { get; set; }
    public string? CapturedBy { get; set; }
}
