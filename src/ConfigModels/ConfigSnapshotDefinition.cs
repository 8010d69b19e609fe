/*
 * Data holder describing a snapshot tied to a template and a level by key, with its code, name,
 * schedule text and flags. A new instance starts active, with history enabled and Frequency
 * "Monthly".
 */
namespace VisualNavigator.ConfigModels;

public class ConfigSnapshotDefinition
{
    public int SnapshotKey { get; set; }
    public int TemplateKey { get; set; }
    public int LevelKey { get; set; }
    public string SnapshotCode { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string Frequency { get; set; } = "Monthly";
    public string DayReference { get; set; } = string.Empty;
    public bool IsActive { get; set; } = true;
    public bool HistoryEnabled { get; set; } = true;
    /// <summary>
    /// Nullable; stays null until a capture time is assigned.
    /// </summary>
    public DateTime? LastCapturedAt { get; set; }
    public DateTime CreatedAt { get; set; }
    public string? CreatedBy { get; set; }
}
