/*
 * Holds the Home dashboard's page state and its drill-down navigation. The fields track the loaded
 * levels, the rows shown at the current level, the trail of rows drilled through, and per-row
 * lookups for indicator colors, alert dots, fill values and note counts. DrillDown moves one level
 * deeper when the clicked row has children, or up to two levels when an Expand All view is open
 * and the row's in-between parent is found. For either move it loads the new level's filters and
 * then its rows while isLoading is true. A row without children opens a detail page if its level
 * has a detail layout, and otherwise shows a message.
 */
using ClosedXML.Excel;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using VisualNavigator.ConfigModels;
using VisualNavigator.Services;

namespace VisualNavigator.Components.Pages;

/* ========================================================================
 * Home.razor.cs — Main dashboard: navigation, filtering, tile display,
 * indicators, alert dots, tooltips, and export.
 * ======================================================================== */

public partial class Home : ComponentBase, IDisposable
{
    // ── A. Fields & initialization ──────────────────────────────────────────

    private static readonly bool ExpandAllDebugLogging = false;

    // Fixed style snapshot for alert indicator sub-grid (no interactivity/popups)
    private static readonly ConfigLevelMeasureVisibility DefaultMeasureVis = new() { ShowOnTile = true, ShowOnTooltip = true, ShowInList = true };
    private List<AlertDetail> popupAlertDetails = [];
    private string popupAlertColor = "#cc0000";
    private Dictionary<string, ElementReference> alertDotRefs = [];
    private bool showFilterPanel = true;
    private bool showIndicatorPanel = true;
    private HashSet<int> indicatorKeyFilters = [];
    private List<ConfigLevelFilter> currentLevelFilters = [];
    private Dictionary<int, Dictionary<int, ActiveFilter>> levelActiveFilters = [];
    private Dictionary<int, List<string>> dropdownValues = [];
    private int currentPage = 1;
    private int pageSize = 25;
    private bool isLoading = true;
    private int windowHeight = 900;
    private string detailMessage = string.Empty;
    private string levelError = string.Empty;

    // Expand All accumulator — parent rows and group labels gathered while expanding;
    // DrillDown looks up the intermediate parent row here.
    private List<DynamicRow> _expandAllParentRows = [];
    /// <summary>
    /// Cleared together with _expandAllParentRows whenever DrillDown leaves an Expand All view.
    /// </summary>
    private Dictionary<string, string> _expandAllGroupLabels = [];

    /// <summary>
    /// currentLevelIndex indexes this list, and DrillDown clamps that index to levels.Count - 1.
    /// </summary>
    private List<DynamicLevel> levels = [];
    private List<DynamicRow> currentRows = [];
    /// <summary>
    /// Normal drill-down appends one row per step. Expand All drill-down appends two rows when the
    /// in-between parent is found.
    /// </summary>
    private List<DynamicRow> breadcrumbRows = [];

    // child counts per row PK for drill-down indicator
    private Dictionary<object, int> childCounts = [];

    // per-row indicator color (row field key → hex color), populated after rows load
    private Dictionary<string, string> rowIndicatorColors = [];

    // per-row alert dots (row field key → TileState), rendered as a colored dot on the tile
    private Dictionary<string, TileState> rowAlertDots = [];

    // progress fill mode — "cul" = accumulate from level minimum, "fill" = fill child tile
    private string progressMode = "fill";

    // per-row fill values (row field key → 0.0–1.0), populated after rows load
    private Dictionary<string, decimal> rowFillValues = [];

    // ── Custom-field template state ─────────────────────────────────────────
    private List<ConfigTemplateMeasure> currentValueAggregates = [];

    // per-row decimal values for aggregate calculation (parallel to currentRows)
    private List<Dictionary<string, decimal>> rowValueValuesList = [];

    // per-level measure visibility (LevelKey → visibility settings), refreshed on level change
    private Dictionary<int, ConfigLevelMeasureVisibility> currentLevelMeasureVisibility = [];

    // per-row note counts (RowKeyHash → count), populated after rows load
    private Dictionary<string, int> tileNoteCounts = [];

    // true when the current level has a saved tooltip layout
    private bool _tileTooltipsEnabled = true;

    private int _tileSize = 300;
    private int _sliderMax = 400;
    private int _manhattanSize = 100;

    private record DotPosition(double X, double Y);

    // ── B. Navigation ───────────────────────────────────────────────────────

    private async Task DrillDown(DynamicRow row)
    {
        // Ignores clicks while a load is running. Without this, a second click could add another
        // breadcrumb before the first level has finished loading.
        if (isLoading)
            return;

        detailMessage = string.Empty;
        await HideTooltip();

        // Expand All path. The clicked row is linked to an accumulated parent row so that both can
        // go onto the breadcrumb trail. This branch does not fetch child counts.
        if (_expandAllActive)
        {
            // Cleared first, so the flag is already false during the awaited loads below.
            _expandAllActive = false;
            if (ExpandAllDebugLogging)
            {
                Logger.LogInformation("[ExpandAll] DrillDown: currentLevelIndex={LevelIndex}, breadcrumbRows.Count={BreadcrumbCount}, _expandAllParentRows.Count={ParentCount}",
                    currentLevelIndex, breadcrumbRows.Count, _expandAllParentRows.Count);
            }

            // At the last level there is no next level, so no parent lookup is tried and the index
            // advances by one.
            var expandChildLevel = currentLevelIndex + 1 < levels.Count ? levels[currentLevelIndex + 1] : null;
            var foundParent = false;
            if (ExpandAllDebugLogging)
            {
                Logger.LogInformation("[ExpandAll] DrillDown: expandChildLevel={ChildLevel}, relationshipCount={RelationshipCount}",
                    expandChildLevel?.Level.DisplayName ?? "null", expandChildLevel?.Relationships.Count ?? 0);
            }

            if (expandChildLevel?.Relationships.Any() == true)
            {
                // Compares the row's child-side join values with each accumulated row's
                // parent-side join values. The first match wins, and if nothing matches, only the
                // clicked row is added.
                var childGroupKey = BuildChildJoinTupleKey(row, expandChildLevel.Relationships);
                var intermediateParent = _expandAllParentRows.FirstOrDefault(
                    r => BuildParentJoinTupleKey(r, expandChildLevel.Relationships) == childGroupKey);
                if (ExpandAllDebugLogging)
                {
                    Logger.LogInformation("[ExpandAll] DrillDown: intermediateParent found={Found}", intermediateParent != null);
                }
                if (intermediateParent != null)
                {
                    breadcrumbRows.Add(intermediateParent);
                    foundParent = true;
                }
            }
            else if (ExpandAllDebugLogging)
            {
                Logger.LogInformation("[ExpandAll] DrillDown: no child relationships available. Row fields: {Fields}",
                    string.Join(", ", row.Fields.Keys.Take(10)));
            }

            // Dropping the accumulator stops later drill-downs from matching against stale
            // parents.
            _expandAllParentRows = [];
            _expandAllGroupLabels = [];
            _totalChildCount = 0;
            breadcrumbRows.Add(row);
            // Worked example: with 4 levels, currentLevelIndex 2 and a found parent, the index
            // becomes 4 and is then clamped to 3.
            currentLevelIndex += foundParent ? 2 : 1;
            currentLevelIndex = Math.Min(currentLevelIndex, levels.Count - 1);
            if (ExpandAllDebugLogging)
            {
                Logger.LogInformation("[ExpandAll] DrillDown: foundParent={FoundParent}, new currentLevelIndex={LevelIndex}, new breadcrumbRows.Count={BreadcrumbCount}",
                    foundParent, currentLevelIndex, breadcrumbRows.Count);
            }

            ResetListViewPaging();
            // Filters for the new level are loaded before its rows. isLoading stays true through
            // both awaits, so the guard at the top rejects clicks until loading ends.
            await ClearIndicatorKeyFilter();
            isLoading = true;
            StateHasChanged();
            await LoadFiltersForCurrentLevel();
            await LoadCurrentLevel(false);
            isLoading = false;
            StateHasChanged();
            return;
        }

        _expandAllActive = false;
        // Without a current level or a primary key value there is nothing to count or navigate to,
        // so the click is ignored.
        if (currentDynamicLevel == null)
            return;

        var pkValue = row.Fields.TryGetValue(currentDynamicLevel.PrimaryKeyField, out var value) ? value : null;
        if (pkValue == null)
            return;

        // At the last level this block is skipped, and the code falls straight through to the
        // detail-layout check.
        if (currentLevelIndex < levels.Count - 1)
        {
            var childLevel = levels[currentLevelIndex + 1];
            Dictionary<object, int> counts;
            try
            {
                // Asks only about this one row. Any positive count in the result means the row has
                // children to show.
                counts = await DynamicDataService.GetChildCountsAsync(
                    TemplateState.CurrentTemplate.TemplateKey, currentDynamicLevel, childLevel, new List<DynamicRow> { row });
            }
            catch (Exception ex)
            {
                // On failure the level and breadcrumbs are left unchanged, and the user sees a
                // retry message.
                Logger.LogError(ex, "DrillDown failed to fetch child counts for template {TemplateKey} level {LevelKey}",
                    TemplateState.CurrentTemplate.TemplateKey, currentDynamicLevel.Level.LevelKey);
                detailMessage = "Could not load child records. Please try again.";
                StateHasChanged();
                return;
            }

            // If the counts are empty or all zero, the code falls through to the detail-layout
            // check instead of moving to an empty level.
            if (counts.Values.Any(count => count > 0))
            {
                breadcrumbRows.Add(row);
                currentLevelIndex++;
                _totalChildCount = 0;
                ResetListViewPaging();
                await ClearIndicatorKeyFilter();
                isLoading = true;
                StateHasChanged();
                await LoadFiltersForCurrentLevel();
                await LoadCurrentLevel(false);
                isLoading = false;
                StateHasChanged();
                return;
            }
        }

        if (await ConfigService.LevelHasDetailLayoutAsync(currentDynamicLevel.Level.LevelKey))
        {
            // Stores the current level index and breadcrumb trail in TemplateState before leaving
            // the page. The detail URL is built from the template key, the level key and the row's
            // primary key value.
            TemplateState.SaveNavigationState(currentLevelIndex, breadcrumbRows);
            Navigation.NavigateTo($"/detail/{TemplateState.CurrentTemplate.TemplateKey}/{currentDynamicLevel.Level.LevelKey}/{pkValue}", false, false);
            return;
        }

        // Reached when the row has no children (or is at the last level) and its level has no
        // detail layout.
        detailMessage = "No further detail is available for this record.";
        StateHasChanged();
    }
}
