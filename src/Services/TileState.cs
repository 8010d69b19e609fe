using VisualNavigator.ConfigModels;

namespace VisualNavigator.Services;

/// <summary>
/// Indicator and alert state for one tile. AlertSummary and OkSummary are rebuilt from AlertDetails
/// and OkDetails on every read, so changes to those lists show at once. Values use "0.#"
/// formatting, e.g. 12.34 becomes 12.3 and 12 becomes 12. ActiveIndicators leaves OK indicators
/// out, but AllActiveIndicators includes them, so the two lists can differ.
/// </summary>
public class TileState
{
    /// <summary>Indicator keys (ValueKey) that are currently triggered.</summary>
    public HashSet<int> ActiveIndicatorKeys { get; set; } = new();

    /// <summary>Color + label pairs for warning/info indicators only. Used for the Active Indicators dots section.</summary>
    public List<(int ValueKey, string Color, string Label)> ActiveIndicators { get; set; } = new();

    /// <summary>Color + label pairs for ALL active indicators including OK. Used for the tile color box.</summary>
    public List<(int ValueKey, string Color, string Label)> AllActiveIndicators { get; set; } = new();

    /// <summary>The display color for the tile box. Null if no indicators are active.</summary>
    public string? IndicatorColor { get; set; }

    /// <summary>Grouped and summarised alert details. Used for the tile tooltip.</summary>
    public List<AlertDetail> AlertDetails { get; set; } = new();

    /// <summary>Alert details grouped by color.</summary>
    public List<(string Color, List<AlertDetail> Details)> AlertDetailsByColor { get; set; } = new();

    /// <summary>Flat list of one-line alert summaries.</summary>
    public List<string> AlertSummary => AlertDetails.Select(d =>
        $"⚠ {d.DisplayName} ({d.LevelName}): {d.Value2Label} {d.Value2Total:0.#} vs {d.Value1Label} {d.Value1Total:0.#}").ToList();

    /// <summary>Flat list of one-line progress summaries for indicators that are currently within target.</summary>
    public List<string> OkSummary => OkDetails.Select(d =>
        $"✓ {d.DisplayName} ({d.LevelName}): within target").ToList();

    /// <summary>True if this tile's node has at least one child node.</summary>
    public bool HasChildren { get; set; } = false;

    /// <summary>True if there are active OK indicators.</summary>
    public bool HasOkDot { get; set; } = false;

    /// <summary>OK indicator details.</summary>
    public List<AlertDetail> OkDetails { get; set; } = new();
}
