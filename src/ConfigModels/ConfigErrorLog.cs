/*
 * Holds one logged error with its source and message, optional template, level and user names, and
 * a timestamp.
 */
namespace VisualNavigator.ConfigModels;
public class ConfigErrorLog
{
    public int ErrorKey { get; set; }
    public string ErrorSource { get; set; } = string.Empty;
    public string ErrorMessage { get; set; } = string.Empty;
    public string? TemplateName { get; set; }
    public string? LevelName { get; set; }
    public string? Username { get; set; }
    public DateTime Timestamp { get; set; }
}
