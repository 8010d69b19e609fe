namespace VisualNavigator.ConfigModels;

/// <summary>
/// Design-time and runtime visibility overrides for measures at a specific level.
/// One row per measure, created when measures are assembled from the template designer.
/// Defaults are on for all three surfaces.
/// </summary>
public class ConfigLevelMeasureVisibility
{
    /// <summary>
    /// One row per LevelKey and MeasureKey pair.
    /// </summary>
    public int VisibilityKey { get; set; }
    public int LevelKey { get; set; }
    public int MeasureKey { get; set; }

    /// <summary>Show the measure value on the tile itself at runtime</summary>
    public bool ShowOnTile { get; set; } = true;

    /// <summary>Show the measure value in the hover tooltip at runtime</summary>
    public bool ShowOnTooltip { get; set; } = true;

    /// <summary>Show the measure value in list view at runtime</summary>
    public bool ShowInList { get; set; } = true;
}
