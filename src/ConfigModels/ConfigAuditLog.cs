namespace VisualNavigator.ConfigModels;

public class ConfigAuditLog
{
    /// <summary>
    /// Timestamp is UTC; Detail and IPAddress are null when not known.
    /// </summary>
    public int AuditKey { get; set; }
    public string EventType { get; set; } = string.Empty;
    public string Username { get; set; } = string.Empty;
    public string? Detail { get; set; }
    public string? IPAddress { get; set; }
    public DateTime Timestamp { get; set; }
}
