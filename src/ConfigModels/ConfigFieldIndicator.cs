/*
 * Configures an indicator tied to one field of a level, with its display name, colour, priority
 * and detail visibility, plus a FireOnTrue flag that defaults to true.
 */
namespace VisualNavigator.ConfigModels;

public class ConfigFieldIndicator
{
    public int IndicatorKey { get; set; }
    public int LevelKey { get; set; }
    public string FieldName { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string IndicatorColor { get; set; } = "#FF0000";
    public int Priority { get; set; } = 1;
    public bool ShowOnDetail { get; set; } = true;
    public bool FireOnTrue { get; set; } = true;
}
