using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using VisualNavigator.ConfigModels;
using VisualNavigator.Services;

namespace VisualNavigator.Components.Pages;

/// <summary>
/// Renders a single-level summary visualization using a Manhattan skyline layout.
/// Each group of rows (grouped by child join key when relationships exist) produces a
/// vertical stack of in-place tile divs; extra rows wrap into additional columns.
/// Supports tooltip, fill progress, drill-down, circle indicators, and title overlay.
/// </summary>
public class Home_ManhattanView : ComponentBase
{
    // ── Parameters ────────────────────────────────────────────────────────

    /// <summary>Fully-filtered and sorted rows to display as tiles.</summary>
    [Parameter, EditorRequired]
    public IEnumerable<DynamicRow> FilteredRows { get; set; } = default!;

    /// <summary>Effective tile square size in px, accounting for text space and slider settings.</summary>
    [Parameter, EditorRequired]
    public int SquareSize { get; set; }

    /// <summary>Number of squares stacked vertically per column before wrapping to the next column.</summary>
    [Parameter, EditorRequired]
    public int SquaresPerColumn { get; set; }

    /// <summary>Progress display mode: "fill" shades the tile background, "bar" draws a bar, anything else shows nothing.</summary>
    [Parameter, EditorRequired]
    public string ProgressMode { get; set; } = "off";

    /// <summary>Grid relationships; drives group-by child join key for Manhattan skyline columns.</summary>
    [Parameter, EditorRequired]
    public IReadOnlyList<ConfigTemplateLevelRelationship> Relationships { get; set; } = Array.Empty<ConfigTemplateLevelRelationship>();

    /// <summary>Whether to render alert dots along the top of each tile.</summary>
    [Parameter, EditorRequired]
    public bool ShowDots { get; set; }

    /// <summary>Whether to show the title overlay on each tile.</summary>
    [Parameter, EditorRequired]
    public bool ShowTitle { get; set; }

    /// <summary>Diameter of the alert dots, in pixels.</summary>
    [Parameter, EditorRequired]
    public int DotSize { get; set; }

    /// <summary>Fill progress aggregate configuration; supplies the progress fill color.</summary>
    [Parameter, EditorRequired]
    public ConfigTemplateMeasure? FillAggregate { get; set; }

    /// <summary>Fires with the tooltip text when the pointer enters a tile.</summary>
    [Parameter, EditorRequired]
    public EventCallback<string> ShowTooltip { get; set; }

    /// <summary>Fires when the pointer leaves a tile and the tooltip should be hidden.</summary>
    [Parameter, EditorRequired]
    public EventCallback HideTooltip { get; set; }

    /// <summary>Fires when the user clicks a tile; parent drills into the drilldown child level.</summary>
    [Parameter, EditorRequired]
    public EventCallback<DynamicRow> DrillDown { get; set; }

    /// <summary>Returns the number of columns needed for the given number of squares in a group.</summary>
    [Parameter, EditorRequired]
    public Func<int, int> GetColumnCount { get; set; } = default!;

    /// <summary>Builds the tooltip string for a specific row.</summary>
    [Parameter, EditorRequired]
    public Func<DynamicRow, string> BuildTooltip { get; set; } = default!;

    /// <summary>Resolves indicator entries for a row.</summary>
    [Parameter, EditorRequired]
    public Func<DynamicRow, List<(int IndicatorKey, string Color, string Label)>> GetIndicators { get; set; } = default!;

    /// <summary>Returns the TileState for the specified row.</summary>
    [Parameter, EditorRequired]
    public Func<DynamicRow, TileState> GetTileState { get; set; } = default!;

    /// <summary>Returns the decimal value to use for fill progress calculation.</summary>
    [Parameter, EditorRequired]
    public Func<DynamicRow, decimal> GetFillValue { get; set; } = default!;

    /// <summary>Returns the stable key for the specified row (used for dot ElementReference tracking).</summary>
    [Parameter, EditorRequired]
    public Func<DynamicRow, string> GetRowKey { get; set; } = default!;

    /// <summary>Returns the title text for a tile; also used as its accessible label.</summary>
    [Parameter, EditorRequired]
    public Func<DynamicRow, string> GetSquareTitleText { get; set; } = default!;

    /// <summary>Builds alert dot entries for the given tile state and row key.</summary>
    [Parameter, EditorRequired]
    public Func<TileState, string, List<AlertDotEntry>> GetAlertDots { get; set; } = default!;

    /// <summary>Fires to show the alert popup with the specified parameters.</summary>
    [Parameter, EditorRequired]
    public EventCallback<(ElementReference element, List<AlertDetail> details, DynamicRow row, string color)> ShowAlertPopup { get; set; }

    /// <summary>Fires to schedule hiding of the alert popup after a delay.</summary>
    [Parameter, EditorRequired]
    public EventCallback ScheduleHideAlertPopup { get; set; }

    /// <summary>Whether to show group labels below each column.</summary>
    [Parameter]
    public bool ShowGroupLabels { get; set; }

    /// <summary>Optional resolver that returns a friendly label for a group key (e.g. parent grid-code).</summary>
    [Parameter]
    public Func<string, string>? GroupLabelResolver { get; set; }

    /// <summary>Prefix prepended to each group label (e.g. "Store" renders as "Store CO01").</summary>
    [Parameter]
    public string GroupLabelPrefix { get; set; } = string.Empty;

    // ── Hierarchy-dependent parameters ────────────────────────────────────

    /// <summary>Returns true when the specified row should show a detail button.</summary>
    [Parameter, EditorRequired]
    public Func<DynamicRow, bool> HasDetailLayout { get; set; } = default!;

    /// <summary>Returns the note count for the specified row.</summary>
    [Parameter, EditorRequired]
    public Func<DynamicRow, int> GetNoteCount { get; set; } = default!;

    /// <summary>Fires to navigate to the detail page for the specified row.</summary>
    [Parameter, EditorRequired]
    public EventCallback<DynamicRow> GoToDetail { get; set; }

    // ── Derived helpers ───────────────────────────────────────────────────

    /// <summary>
    /// Scales the title font to match the effective tile size.
    /// </summary>
    private string TitleFontSize => SquareSize switch
    {
        >= 200 => "0.95rem",
        >= 150 => "0.85rem",
        >= 100 => "0.75rem",
        >= 70  => "0.65rem",
        _      => "0.55rem",
    };

    // ── Rendering ─────────────────────────────────────────────────────────

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "manhattan-container");
        // Leaving the whole container hides the tooltip, covering exits that no single tile's
        // mouseout catches.
        builder.AddAttribute(2, "onmouseleave", EventCallback.Factory.Create<MouseEventArgs>(this, () => HideTooltip.InvokeAsync()));

        foreach (var group in GetGroups())
        {
            var groupRows = group.Rows;
            // An empty group still counts as one square so GetColumnCount receives at least 1 and
            // one empty stack is drawn; the row lookup below skips indexes with no row.
            var squareCount = groupRows.Count > 0 ? groupRows.Count : 1;
            var columnCount = GetColumnCount(squareCount);
            // When no fill aggregate is configured, progress uses a fixed green.
            var fillColor = FillAggregate?.FillColor ?? "#4CAF50";

            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "manhattan-group");
            builder.AddAttribute(5, "onmouseout", EventCallback.Factory.Create<MouseEventArgs>(this, () => HideTooltip.InvokeAsync()));

            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "manhattan-squares");

            for (var column = 0; column < columnCount; column++)
            {
                // Rows fill columns top to bottom, e.g. with 7 rows and SquaresPerColumn 3 the
                // columns hold indexes 0–2, 3–5 and 6; end is clamped so the last column stays
                // short.
                var start = column * SquaresPerColumn;
                var end = Math.Min(start + SquaresPerColumn, squareCount);

                builder.OpenElement(8, "div");
                builder.AddAttribute(9, "class", "manhattan-stack");

                for (var index = start; index < end; index++)
                {
                    // The bounds check covers the placeholder square of an empty group and any
                    // column count larger than the rows need.
                    var row = groupRows.Count > index ? groupRows[index] : null;
                    if (row != null)
                    {
                        RenderSquare(builder, row, fillColor);
                    }
                }

                builder.CloseElement();
            }

            builder.CloseElement();

            if (ShowGroupLabels && !string.IsNullOrEmpty(group.Label))
            {
                builder.OpenElement(101, "div");
                builder.AddAttribute(102, "class", "manhattan-label");
                builder.AddContent(103, string.IsNullOrEmpty(GroupLabelPrefix) ? group.Label : GroupLabelPrefix + " " + group.Label);
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>Renders one tile with its progress, indicators, title, alert dots and detail button.</summary>
    private void RenderSquare(RenderTreeBuilder builder, DynamicRow row, string fillColor)
    {
        // The fill value is clamped to 0–100 before it is used as a CSS percentage, e.g. 130
        // becomes 100 and -5 becomes 0; a value of 0 draws no fill or bar at all.
        var fillPercent = Math.Min(100d, Math.Max(0d, (double)GetFillValue(row)));
        var tooltip = BuildTooltip(row);
        var indicators = GetIndicators(row);
        var tileState = GetTileState(row);
        var titleText = ShowTitle ? GetSquareTitleText(row) : string.Empty;
        var rowKey = GetRowKey(row);
        var alertDots = ShowDots ? GetAlertDots(tileState, rowKey) : new List<AlertDotEntry>();
        // The label is fetched even when titles are hidden so the tile always has an accessible
        // name; newlines become spaces and a blank title falls back to "Open record".
        var ariaLabel = GetSquareTitleText(row);
        ariaLabel = string.IsNullOrWhiteSpace(ariaLabel) ? "Open record" : ariaLabel.Replace("\n", " ");

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "manhattan-square");
        builder.AddAttribute(12, "style", $"width:{SquareSize}px; height:{SquareSize}px;");
        builder.AddAttribute(13, "role", "button");
        builder.AddAttribute(14, "tabindex", "0");
        builder.AddAttribute(15, "aria-label", ariaLabel);
        builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DrillDown.InvokeAsync(row)));
        // Stopping click and keydown propagation keeps an enclosing element from also handling the
        // same activation as the tile.
        builder.AddEventStopPropagationAttribute(17, "onclick", true);
        builder.AddAttribute(18, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, e => OnSquareKey(e, row)));
        builder.AddEventStopPropagationAttribute(19, "onkeydown", true);
        builder.AddAttribute(20, "onmouseover", EventCallback.Factory.Create<MouseEventArgs>(this, () => ShowTooltip.InvokeAsync(tooltip)));
        builder.AddAttribute(21, "onmouseout", EventCallback.Factory.Create<MouseEventArgs>(this, () => HideTooltip.InvokeAsync()));

        if (ProgressMode == "fill" && fillPercent > 0d)
        {
            builder.OpenElement(22, "div");
            builder.AddAttribute(23, "style", $"position:absolute; bottom:0; left:0; right:0; height:{fillPercent}%; background-color:{fillColor}; opacity:0.25; pointer-events:none;");
            builder.CloseElement();
        }

        if (ProgressMode == "bar" && fillPercent > 0d)
        {
            builder.OpenElement(24, "div");
            builder.AddAttribute(25, "class", "tile-bar-wrap");
            builder.OpenElement(26, "div");
            builder.AddAttribute(27, "class", "tile-bar-fill");
            builder.AddAttribute(28, "style", $"width:{fillPercent}%; background-color:{fillColor};");
            builder.CloseElement();
            builder.CloseElement();
        }

        if (indicators.Any())
        {
            builder.OpenElement(29, "div");
            builder.AddAttribute(30, "class", "msq-indicator-bar");
            // Only the first four indicators are drawn, in the order GetIndicators returns them.
            foreach (var indicator in indicators.Take(4))
            {
                builder.OpenElement(31, "div");
                builder.AddAttribute(32, "class", "msq-indicator-segment");
                builder.AddAttribute(33, "style", "background-color:" + indicator.Color + ";");
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        if (ShowTitle && !string.IsNullOrEmpty(titleText))
        {
            // The first line of the title is shown as the code span and any remaining lines are
            // rejoined with newlines into a second span.
            var titleLines = titleText.Split('\n');
            var titleCode = titleLines[0];
            var titleRest = titleLines.Length > 1 ? string.Join("\n", titleLines.Skip(1)) : null;

            builder.OpenElement(34, "div");
            builder.AddAttribute(35, "class", "msq-title");
            builder.AddAttribute(36, "style", "font-size:" + TitleFontSize + ";");
            builder.OpenElement(37, "span");
            builder.AddAttribute(38, "class", "msq-title-code");
            builder.AddContent(39, titleCode);
            builder.CloseElement();
            if (!string.IsNullOrEmpty(titleRest))
            {
                builder.OpenElement(40, "span");
                builder.AddContent(41, titleRest);
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        if (ShowDots)
        {
            for (var dotIndex = 0; dotIndex < alertDots.Count && dotIndex < 6; dotIndex++)
            {
                var dot = alertDots[dotIndex];
                var refKey = dot.RefKey;
                // The key is seeded before the element capture runs, because the mouseover handler
                // reads _dotRefs[refKey] and a missing key would throw; until the capture fires
                // the entry holds a default ElementReference.
                if (!_dotRefs.ContainsKey(refKey))
                {
                    _dotRefs[refKey] = default;
                }

                // Dots at index 4 and 5 are drawn as badges with centred text sized two pixels
                // below the dot, e.g. a 10px dot gets 8px text.
                var isBadge = dotIndex >= 4;
                // Index 5 is always the overflow badge; index 4 is the overflow badge only when
                // its key ends in "_overflow", otherwise it renders as an empty badge. At most six
                // dots are drawn even if more entries are returned.
                var isOverflow = dotIndex == 5 || (dotIndex == 4 && refKey.EndsWith("_overflow"));
                var style = $"width:{DotSize}px; height:{DotSize}px; left:{dot.Left}px; background-color:{dot.Color}; top:{DotTopOffset}px; cursor:pointer;";
                if (isBadge)
                {
                    style += $" font-size:{DotSize - 2}px; display:flex; align-items:center; justify-content:center; color:#fff; font-weight:700;";
                }

                builder.OpenElement(42, "div");
                builder.AddAttribute(43, "class", isOverflow ? "msq-dot msq-dot-overflow" : "msq-dot");
                builder.AddAttribute(44, "style", style);
                builder.AddAttribute(45, "onmouseover", EventCallback.Factory.Create<MouseEventArgs>(this, async _ =>
                {
                    // The popup opens first and the tile tooltip is hidden after, so hovering a
                    // dot never leaves both visible; stopping propagation keeps the tile's own
                    // mouseover from reopening the tooltip.
                    await ShowAlertPopup.InvokeAsync((_dotRefs[refKey], dot.Details, row, dot.Color));
                    await HideTooltip.InvokeAsync();
                }));
                builder.AddEventStopPropagationAttribute(46, "onmouseover", true);
                builder.AddAttribute(47, "onmouseout", EventCallback.Factory.Create<MouseEventArgs>(this, () => ScheduleHideAlertPopup.InvokeAsync()));
                // Stops a click on a dot from bubbling to the tile, which would otherwise drill
                // down.
                builder.AddEventStopPropagationAttribute(48, "onclick", true);
                builder.AddElementReferenceCapture(49, element => _dotRefs[refKey] = element);
                if (isBadge)
                {
                    builder.AddContent(50, isOverflow ? "+" : "");
                }
                builder.CloseElement();
            }
        }

        if (HasDetailLayout(row))
        {
            var noteCount = GetNoteCount(row);
            builder.OpenElement(92, "div");
            builder.AddAttribute(93, "class", "tile-detail-btn msq-detail-btn");
            builder.AddAttribute(94, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => GoToDetail.InvokeAsync(row)));
            // Stops the detail click from also triggering the tile's drill-down.
            builder.AddEventStopPropagationAttribute(95, "onclick", true);
            builder.AddAttribute(96, "title", noteCount > 0 ? $"View detail ({noteCount} note(s))" : "View detail");
            builder.AddMarkupContent(97, DetailIconMarkup);
            if (noteCount > 0)
            {
                builder.OpenElement(98, "div");
                builder.AddAttribute(99, "class", "tile-note-badge");
                // The badge caps at "9+" so the text stays inside the badge; the title attribute
                // still shows the exact count.
                builder.AddContent(100, noteCount > 9 ? "9+" : noteCount.ToString());
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    private const string DetailIconMarkup =
        "<svg width=\"14\" height=\"14\" viewBox=\"0 0 16 16\" class=\"tile-detail-icon\" xmlns=\"http://www.w3.org/2000/svg\"><rect x=\"2\" y=\"1\" width=\"10\" height=\"13\" rx=\"1.5\" fill=\"#006bb7\"></rect>\r\n" +
        "                                            <line x1=\"4.5\" y1=\"5\" x2=\"9.5\" y2=\"5\" stroke=\"white\" stroke-width=\"1.2\" stroke-linecap=\"round\"></line>\r\n" +
        "                                            <line x1=\"4.5\" y1=\"7.5\" x2=\"9.5\" y2=\"7.5\" stroke=\"white\" stroke-width=\"1.2\" stroke-linecap=\"round\"></line>\r\n" +
        "                                            <line x1=\"4.5\" y1=\"10\" x2=\"7.5\" y2=\"10\" stroke=\"white\" stroke-width=\"1.2\" stroke-linecap=\"round\"></line></svg>";

    // ── Manhattan column grouping ─────────────────────────────────────────

    private record ManhattanGroup(string Label, List<DynamicRow> Rows);

    private List<ManhattanGroup> GetGroups()
    {
        var rows = FilteredRows.ToList();

        // No rows produce no groups, so nothing but the empty container is rendered.
        if (!rows.Any())
        {
            return new List<ManhattanGroup>();
        }

        // A null Relationships is treated as empty; with no relationships every row lands in a
        // single unlabeled group, which never shows a label.
        var relationships = Relationships?.OrderBy(r => r.JoinOrder).ToList()
            ?? new List<ConfigTemplateLevelRelationship>();

        if (!relationships.Any())
        {
            return new List<ManhattanGroup> { new ManhattanGroup(string.Empty, rows) };
        }

        // Group by child's foreign key tuple so all children sharing the same parent key land in one stack.
        return rows
            .GroupBy(r => BuildChildJoinTupleKey(r, relationships))
            .Select(g =>
            {
                // Without a resolver the raw tuple key becomes the label; keys joined from several
                // fields contain the unit separator character.
                var label = GroupLabelResolver != null
                    ? GroupLabelResolver(g.Key)
                    : g.Key;
                return new ManhattanGroup(label, g.ToList());
            })
            .ToList();
    }

    /// <summary>
    /// Concatenates the specified row's child fields for all relationship steps in join order
    /// to produce a stable grouping tuple key.
    /// </summary>
    private static string BuildChildJoinTupleKey(DynamicRow row, IReadOnlyList<ConfigTemplateLevelRelationship> relationships)
    {
        var parts = new List<string>();
        foreach (var rel in relationships.OrderBy(r => r.JoinOrder))
        {
            // A row missing any join field, or holding null in it, gets an empty key, so all such
            // rows share one group whose label is empty unless the resolver maps it.
            if (!row.Fields.TryGetValue(rel.ChildFieldExpression, out var val) || val == null)
                return string.Empty;
            parts.Add(val.ToString() ?? string.Empty);
        }
        return string.Join("\u001F", parts);
    }

    // ── Keyboard activation (delegate to DrillDown) ──────────────────────

    /// <summary>Triggers the specified row's tile drill-down on Enter or Space.</summary>
    private async Task OnSquareKey(KeyboardEventArgs e, DynamicRow row)
    {
        // Enter and Space mirror a click for the role="button" tile; "Spacebar" is the key value
        // some older browsers report.
        if (e.Key == "Enter" || e.Key == " " || e.Key == "Spacebar")
        {
            await DrillDown.InvokeAsync(row);
        }
    }

    // ── ElementReference tracking for alert popup ──────────────────────

    private Dictionary<string, ElementReference> _dotRefs = new();

    private int DotTopOffset
    {
        get
        {
            // Small tiles sit the dots one pixel higher, 3px instead of 4px from the top.
            if (SquareSize < 50) return 3;
            return 4;
        }
    }

    protected override void OnParametersSet()
    {
        // A new FilteredRows instance drops all captured dot references, so stale keys from
        // earlier data do not accumulate; the same instance passed again keeps them, and the popup
        // anchors stay valid between renders.
        if (!ReferenceEquals(_previousFilteredRows, FilteredRows))
        {
            _dotRefs = new Dictionary<string, ElementReference>();
            _previousFilteredRows = FilteredRows;
        }
    }

    private IEnumerable<DynamicRow>? _previousFilteredRows;
}
