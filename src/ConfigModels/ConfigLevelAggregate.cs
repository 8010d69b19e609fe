namespace VisualNavigator.ConfigModels;

public class ConfigLevelAggregate
{
    /// <summary>
    /// Aggregation defaults to "Average". PairedFieldName is optional and null when unused.
    /// </summary>
    public int AggregateKey { get; set; }
    public int LevelKey { get; set; }
    public string? PairedFieldName { get; set; }
    public string FieldName { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string AggregationType { get; set; } = "Average";
    public bool ShowAsFill { get; set; } = true;
    public string FillColor { get; set; } = "#4CAF50";
    public bool ShowValue { get; set; } = true;
    public bool ShowOnTooltip { get; set; } = true;
    public bool ShowInList { get; set; } = true;
    // Controls how this aggregate renders in the Display tab card preview.
    // "" = standard card
    // "stock" = stock movement card showing incoming/outgoing/closing balance with directional arrows
    public string DisplayStyle { get; set; } = string.Empty;
}
