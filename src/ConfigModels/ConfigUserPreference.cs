/*
 * Data holder for one user's display preferences: theme, tile sizes, progress mode, palette, hover
 * effects and custom colours.
 */
namespace VisualNavigator.ConfigModels;

public class ConfigUserPreference
{
    public int PreferenceKey { get; set; }
    public int UserKey { get; set; }
    public string Theme { get; set; } = "light";
    /// <summary>
    /// The nullable size, hover and colour settings stay null when no value is stored; the rest
    /// carry defaults such as "light" and "fill".
    /// </summary>
    public int? TileSize { get; set; }
    public int? ManhattanSize { get; set; }
    public bool ManhattanMode { get; set; } = false;
    public string ProgressMode { get; set; } = "fill";
    public string ColourPalette { get; set; } = "default";
    public bool? TileHoverLift { get; set; }
    public bool? TileHoverHighlight { get; set; }
    public string? CustomBgColor { get; set; }
    public string? CustomTileColor { get; set; }
    public bool BackgroundGrid { get; set; } = false;
}
