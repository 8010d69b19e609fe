/*
 * Handles the Home page's lifecycle and navigation. On start it subscribes to template events,
 * loads the user's view preferences and the template's levels, and restores saved or pending
 * navigation. After the first render it reads the window height and tooltip state through JS and
 * publishes the top bar buttons. Later it reacts to template switches, Manhattan and slider
 * changes, and alert jumps by resetting or advancing `currentLevelIndex` and `breadcrumbRows` and
 * then reloading filters and level data. Size sliders save preferences only after a 500 ms pause,
 * and `Dispose` detaches the handlers and timers that initialisation and input set up.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using VisualNavigator.Auth;
using VisualNavigator.ConfigModels;
using VisualNavigator.Services;

namespace VisualNavigator.Components.Pages;

public partial class Home : ComponentBase, IDisposable
{
    /// <summary>
    /// Jumps from the current level to the alert's deeper level. It first resolves the primary keys
    /// of the in-between levels backwards from the alert, then walks forward from the anchor row,
    /// collecting one row per level. The breadcrumb is committed only after the whole walk
    /// finishes. The anchor row counts as one step, so with current 0 and target 3 it commits
    /// anchor plus rows for levels 1 and 2, and the index ends at 3.
    /// </summary>
    private async Task NavigateToAlertDetail(AlertDetail detail)
    {
        // The popup is closed before any early return or await, so it never stays open with stale
        // details.
        popupVisible = false;
        popupAlertDetails = [];

        // Both steps need an anchor row to walk from and a template key to query with, so without
        // either there is nothing to navigate.
        if (popupAnchorRow == null || TemplateState.CurrentTemplate == null)
            return;

        // Find the target level index by matching the alert's LevelKey to our loaded levels
        int targetLevelIndex = levels.FindIndex(l => l.Level.LevelKey == detail.LevelKey);
        if (targetLevelIndex < 0 || targetLevelIndex <= currentLevelIndex)
            return; // don't support going backwards or unknown levels

        int templateKey = TemplateState.CurrentTemplate.TemplateKey;

        // Pending state — not committed to breadcrumbRows until the target level has loaded successfully.
        // This means if anything fails, we leave the user on their original screen rather than
        // displaying a half-built breadcrumb trail.
        var pendingBreadcrumb = new List<DynamicRow> { popupAnchorRow };

        // Phase 1: resolve intermediate-level PKs backwards from the target level.
        try
        {
            var pkByLevel = new Dictionary<int, string>();

            // With no key value the map stays empty, Phase 1 stops at once, and Phase 2 falls back
            // to the first row at each level.
            if (!string.IsNullOrEmpty(detail.KeyFieldValue))
                pkByLevel[targetLevelIndex - 1] = detail.KeyFieldValue;

            // Runs from the level just above the target down to two below the anchor. For current
            // 0 and target 3 it runs only for i = 2, which yields the key for level 1; level 1's
            // parent is the anchor itself, so it needs no lookup.
            for (int i = targetLevelIndex - 1; i > currentLevelIndex + 1; i--)
            {
                // The chain continues only while the previous step produced a key for this level,
                // so any gap ends Phase 1 and leaves the higher levels unresolved.
                if (!pkByLevel.TryGetValue(i, out var knownPk)) break;

                // Fetches every row of level i reachable from the anchor through the join chain.
                // The known key can then be matched without knowing the rows in between.
                var rows = await DynamicDataService.GetRowsViaJoinChainAsync(
                    templateKey, levels, currentLevelIndex, i, popupAnchorRow);
                // Keys are compared as strings, so the stored value and the field value must
                // format the same way.
                var row = rows.FirstOrDefault(r =>
                    r.Fields.TryGetValue(levels[i].PrimaryKeyField, out var v) &&
                    v?.ToString() == knownPk);
                if (row == null) break;

                // Only the first relationship of the level is used to read its parent's key. A
                // level without relationships ends the backward resolution.
                var rel = levels[i].Relationships.FirstOrDefault();
                if (rel == null) break;
                // A missing or null parent field leaves no key for i - 1, so the next iteration
                // stops at the TryGetValue check.
                if (row.Fields.TryGetValue(rel.ChildFieldExpression, out var grandPk) && grandPk != null)
                    pkByLevel[i - 1] = grandPk.ToString()!;
            }

            // Phase 2: forward-traverse from the anchor down to the target level,
            // collecting rows into the pending breadcrumb along the way.
            var parentRow = popupAnchorRow;
            // Each level is loaded as children of the row chosen one level above, starting from
            // the anchor.
            for (int i = currentLevelIndex + 1; i < targetLevelIndex; i++)
            {
                var rows = await DynamicDataService.GetRowsAsync(
                    templateKey, levels[i], levels[i - 1], parentRow);

                DynamicRow? match = null;
                if (pkByLevel.TryGetValue(i, out var targetPk))
                    match = rows.FirstOrDefault(r =>
                        r.Fields.TryGetValue(levels[i].PrimaryKeyField, out var v) &&
                        v?.ToString() == targetPk);
                // When no key was resolved, or the keyed row is not among the children, the first
                // child is taken instead.
                match ??= rows.FirstOrDefault();

                // An empty level ends the walk early. The rows gathered so far are still committed
                // below, so the index stops at the deepest level reached rather than at the
                // target.
                if (match == null) break;

                pendingBreadcrumb.Add(match);
                parentRow = match;
            }
        }
        catch (Exception ex)
        {
            // Any exception from either phase lands here before anything is committed.
            Logger.LogError(ex,
                "NavigateToAlertDetail failed for template {TemplateKey} from level {CurrentLevelIndex} to level {TargetLevelIndex}",
                templateKey, currentLevelIndex, targetLevelIndex);
            // Leave breadcrumbRows and currentLevelIndex untouched — the user stays on
            // their original level rather than seeing a broken partial breadcrumb.
            detailMessage = "Could not navigate to the alerting record. Please try again.";
            // Renders the error message, because nothing else will repaint after this early
            // return.
            StateHasChanged();
            return;
        }

        // Commit the breadcrumb only once we know the whole traversal worked
        foreach (var r in pendingBreadcrumb) breadcrumbRows.Add(r);
        // Each committed row advances one level, which keeps the breadcrumb count and the level
        // index in step.
        currentLevelIndex += pendingBreadcrumb.Count;

        // Paging is reset and the loading state is rendered before the awaits. Filters load before
        // the level data so the data can be loaded under this level's filters.
        ResetListViewPaging();
        isLoading = true;
        StateHasChanged();
        await LoadFiltersForCurrentLevel();
        await LoadCurrentLevel(false);
        isLoading = false;
        StateHasChanged();
    }




    /// <summary>
    /// Services supplied by Blazor's dependency injection; they are set before `OnInitializedAsync`
    /// runs.
    /// </summary>
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private DynamicDataService DynamicDataService { get; set; } = default!;
    [Inject] private ConfigService ConfigService { get; set; } = default!;
    [Inject] private TemplateStateService TemplateState { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private AppAuthStateProvider AuthState { get; set; } = default!;
    [Inject] private TopBarService TopBar { get; set; } = default!;
    [Inject] private AppearanceService Appearance { get; set; } = default!;
    [Inject] private ErrorLogService ErrorLog { get; set; } = default!;
    [Inject] private ILogger<Home> Logger { get; set; } = default!;


    /// <summary>
    /// Null when the index is past the loaded levels, for example before any levels have loaded.
    /// </summary>
    private DynamicLevel? currentDynamicLevel =>
        levels.Count > currentLevelIndex ? levels[currentLevelIndex] : null;

    /// <summary>
    /// Falls back to the first level's name, or to "Home" when no levels are loaded.
    /// </summary>
    private string currentLevelName =>
        currentDynamicLevel?.Level.DisplayName ?? (levels.Count > 0 ? levels[0].Level.DisplayName : "Home");

    /// <summary>
    /// While expand-all is on and a deeper level exists, the page shows that child level instead of
    /// the current one.
    /// </summary>
    private DynamicLevel? displayLevel =>
        (_expandAllActive && currentLevelIndex < levels.Count - 1)
            ? levels[currentLevelIndex + 1]
            : currentDynamicLevel;

    /// <summary>
    /// Measures with no per-level setting use `DefaultMeasureVis`.
    /// </summary>
    private ConfigLevelMeasureVisibility GetMeasureVis(ConfigTemplateMeasure agg) =>
        currentLevelMeasureVisibility.TryGetValue(agg.MeasureKey, out var v)
            ? v
            : DefaultMeasureVis;

    /// <summary>
    /// A plain wrapper over `_tileSize`, which the slider writes through.
    /// </summary>
    private int tileSize
    {
        get => _tileSize;
        set => _tileSize = value;
    }

    private bool isManhattan => _manhattanMode;

    /// <summary>
    /// Steps the font size up with the tile size: 100 or less gives 0.75rem, 101 to 150 gives
    /// 0.85rem, and larger tiles give 0.95rem.
    /// </summary>
    private string tileFontSize => _tileSize switch
    {
        <= 100 => "0.75rem",
        <= 150 => "0.85rem",
        _ => "0.95rem"
    };


    /// <summary>
    /// Sub text uses 0.75rem up to 150 and 0.85rem above it.
    /// </summary>
    private string tileSubFontSize => _tileSize switch
    {
        <= 150 => "0.75rem",
        _ => "0.85rem"
    };

    /// <summary>
    /// The slider allows up to 400, but squares are drawn at most 250 wide.
    /// </summary>
    private int manhattanSquareSize => Math.Min(_manhattanSize, 250);

    /// <summary>
    /// Dots show from 30 and titles from 50, and dots are 8 px below 50 and 10 px at or above it.
    /// </summary>
    private bool manhattanShowDots => manhattanSquareSize >= 30;
    private bool manhattanShowTitle => manhattanSquareSize >= 50;
    private int manhattanDotSize => manhattanSquareSize < 50 ? 8 : 10;

    /// <summary>
    /// Fits squares into 65% of the window height, with 2 px per square for spacing. For height 800
    /// and size 200: 520 / 202 = 2.57, truncated to 2.
    /// </summary>
    private int SquaresPerColumn => (int)((windowHeight * 0.65) / (manhattanSquareSize + 2));

    /// <summary>
    /// Splits squares into columns of `SquaresPerColumn`. For 5 squares at 2 per column: ceil(2.5)
    /// = 3 columns, and 2 or fewer squares give 1 column.
    /// </summary>
    private int GetColumnCount(int totalSquares)
    {
        var perCol = SquaresPerColumn;
        if (totalSquares <= perCol) return 1;
        return (int)Math.Ceiling(totalSquares / (double)perCol);
    }
    /// <summary>
    /// Removes the handlers before adding them, so running initialisation again cannot attach each
    /// handler twice.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        TemplateState.OnTemplateChanged -= OnTemplateStateChanged;
        TemplateState.OnNavigateToTop -= OnNavigateToTop;
        TemplateState.OnTemplateChanged += OnTemplateStateChanged;
        TemplateState.OnNavigateToTop += OnNavigateToTop;

        // Preferences load only for a signed-in user. Without one, the defaults below apply.
        var currentUser = await AuthState.GetCurrentUserAsync();
        if (currentUser != null)
        {
            var preference = await ConfigService.GetUserPreferenceAsync(currentUser.UserKey);
            progressMode = preference.ProgressMode;
            _savedTileSize = preference.TileSize;
            _savedManhattanSize = preference.ManhattanSize;
            _manhattanMode = preference.ManhattanMode;
        }

        // Template resolution uses the user key and admin flag, so it must follow the user lookup.
        await TemplateState.InitialiseAsync(ConfigService,
            currentUser?.UserKey, currentUser?.IsAdmin ?? false);

        // With no template, the page shows the not-found state and stops loading.
        if (TemplateState.CurrentTemplate == null)
        {
            templateNotFound = true;
            isLoading = false;
            return;
        }

        // A maximum of zero or less means none is set, so the slider tops out at 400.
        _sliderMax = TemplateState.CurrentTemplate.MaxTileSize > 0
            ? TemplateState.CurrentTemplate.MaxTileSize
            : 400;
        // A saved size is clamped into 1 to `_sliderMax`; a saved 500 with a maximum of 400 gives
        // 400. Without a saved size, the template default is used, or 300 if that is zero or less.
        _tileSize = _savedTileSize.HasValue
            ? Math.Clamp(_savedTileSize.Value, 1, _sliderMax)
            : TemplateState.CurrentTemplate.DefaultTileSize > 0
                ? TemplateState.CurrentTemplate.DefaultTileSize
                : 300;

        // A saved Manhattan size is clamped to 100 to 400, and the default is 200.
        _manhattanSize = _savedManhattanSize.HasValue
            ? Math.Clamp(_savedManhattanSize.Value, 100, 400)
            : 200;

        levels = await DynamicDataService.GetTemplateLevelsAsync(
            TemplateState.CurrentTemplate.TemplateKey);

        // A template with no levels is treated the same as a missing one.
        if (!levels.Any())
        {
            templateNotFound = true;
            isLoading = false;
            return;
        }

        // Restores the level and breadcrumb saved earlier, then clears them so they are applied
        // once. The list is copied so later changes do not alter the saved list.
        if (TemplateState.HasSavedState)
        {
            currentLevelIndex = TemplateState.SavedLevelIndex;
            breadcrumbRows = TemplateState.SavedBreadcrumbRows.ToList();
            TemplateState.ClearNavigationState();
        }

        // Filters are loaded before the saved filter preferences are applied, and both come before
        // the level data, which depends on them.
        await LoadFiltersForCurrentLevel();
        await LoadSavedFilterPreferences();
        await LoadCurrentLevel(false);
        isLoading = false;

        // Handle a pending 'jump to alert' navigation requested from elsewhere
        if (TemplateState.PendingAlertNavigation != null)
        {
            // The pending request is cleared before navigating so it runs once. The anchor row is
            // set first because `NavigateToAlertDetail` returns at once without one.
            var pending = TemplateState.PendingAlertNavigation;
            TemplateState.PendingAlertNavigation = null;
            popupAnchorRow = pending.TopLevelRow;
            await NavigateToAlertDetail(pending.Detail);
        }
    }

    /// <summary>
    /// The JS functions run only after a render, since JS interop is not available during
    /// prerendering.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            windowHeight = await JS.InvokeAsync<int>("getWindowHeight");
            await JS.InvokeVoidAsync("initTooltip");
            _tileTooltipsEnabled = await JS.InvokeAsync<bool>("tileTooltips.load");
            // The top bar is built after the tooltip state loads, so its button reflects the
            // stored setting.
            TopBar.Controls = BuildTopBarControls();
            StateHasChanged();
        }

        // Manhattan scrolling is set up once per entry into Manhattan mode, after loading ends and
        // the squares are rendered. `ToggleManhattan` clears the flag to allow setting it up
        // again.
        if (isManhattan && !listView && !isLoading && !_manhattanScrollInitialized)
        {
            await JS.InvokeVoidAsync("initManhattanScroll");
            _manhattanScrollInitialized = true;
        }
    }
    /// <summary>
    /// Builds the top bar buttons from the page's current flags. The view toggles assign a fresh
    /// fragment to `TopBar.Controls` whenever those flags change.
    /// </summary>
    private RenderFragment BuildTopBarControls() => builder =>
    {
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "class", "topbar-tool-btn topbar-lock-btn");
        // In list view the title offers the view the button returns to, Manhattan or tile,
        // depending on `_manhattanMode`.
        builder.AddAttribute(2, "title",
            listView
                ? (_manhattanMode ? "Switch to Manhattan view" : "Switch to tile view")
                : "Switch to list view");
        builder.AddAttribute(3, "onclick", EventCallback.Factory.Create(this, ToggleListView));
        builder.AddAttribute(5, "aria-label",
            listView
                ? (_manhattanMode ? "Switch to Manhattan view" : "Switch to tile view")
                : "Switch to list view");

        // The icon shows the view a click will switch to, and the list icon appears when not in
        // list view.
        if (listView && _manhattanMode)
        {
            // Manhattan icon
            builder.AddMarkupContent(4, """<svg width="16" height="16" viewBox="0 0 16 16" fill="none" xmlns="http://www.w3.org/2000/svg" style="display:block;"><rect x="1" y="10" width="3" height="5" rx="0.8" fill="#a8c4e0"/><rect x="5" y="6" width="3" height="9" rx="0.8" fill="#a8c4e0"/><rect x="9" y="3" width="3" height="12" rx="0.8" fill="#a8c4e0"/><rect x="13" y="7" width="3" height="8" rx="0.8" fill="#a8c4e0"/></svg>""");
        }
        else if (listView && !_manhattanMode)
        {
            // Tile icon
            builder.AddMarkupContent(4, """<svg width="16" height="16" viewBox="0 0 16 16" fill="none" xmlns="http://www.w3.org/2000/svg" style="display:block;"><rect x="1" y="1" width="6" height="6" rx="1.2" fill="#a8c4e0"/><rect x="9" y="1" width="6" height="6" rx="1.2" fill="#a8c4e0"/><rect x="1" y="9" width="6" height="6" rx="1.2" fill="#a8c4e0"/><rect x="9" y="9" width="6" height="6" rx="1.2" fill="#a8c4e0"/></svg>""");
        }
        else
        {
            builder.AddMarkupContent(4, """<svg width="16" height="16" viewBox="0 0 16 16" fill="none" xmlns="http://www.w3.org/2000/svg" style="display:block;"><circle cx="2.5" cy="4" r="1.5" fill="#a8c4e0"/><rect x="5" y="3" width="10" height="2" rx="1" fill="#a8c4e0"/><circle cx="2.5" cy="8" r="1.5" fill="#a8c4e0"/><rect x="5" y="7" width="10" height="2" rx="1" fill="#a8c4e0"/><circle cx="2.5" cy="12" r="1.5" fill="#a8c4e0"/><rect x="5" y="11" width="10" height="2" rx="1" fill="#a8c4e0"/></svg>""");
        }
        builder.CloseElement(); // button toggle list/tile

        // Manhattan
        builder.OpenElement(20, "button");
        // The active style marks Manhattan mode as on.
        builder.AddAttribute(21, "class", "topbar-tool-btn " + (_manhattanMode ? "topbar-tool-btn-active" : ""));
        builder.AddAttribute(22, "title", _manhattanMode ? "Switch to tile view" : "Switch to Manhattan view");
        // The mouse event argument is discarded so the parameterless `ToggleManhattan` can serve
        // as the click handler.
        builder.AddAttribute(23, "onclick", EventCallback.Factory.Create(this, (MouseEventArgs _) => ToggleManhattan()));
        builder.AddAttribute(25, "aria-label", _manhattanMode ? "Switch to tile view" : "Switch to Manhattan view");
        builder.AddMarkupContent(24, _manhattanMode
            ? """<svg width="16" height="16" viewBox="0 0 16 16" fill="none" xmlns="http://www.w3.org/2000/svg" style="display:block;"><rect x="1" y="1" width="6" height="6" rx="1.2" fill="#a8c4e0"/><rect x="9" y="1" width="6" height="6" rx="1.2" fill="#a8c4e0"/><rect x="1" y="9" width="6" height="6" rx="1.2" fill="#a8c4e0"/><rect x="9" y="9" width="6" height="6" rx="1.2" fill="#a8c4e0"/></svg>"""
            : """<svg width="16" height="16" viewBox="0 0 16 16" fill="none" xmlns="http://www.w3.org/2000/svg" style="display:block;"><rect x="1" y="10" width="3" height="5" rx="0.8" fill="#a8c4e0"/><rect x="5" y="6" width="3" height="9" rx="0.8" fill="#a8c4e0"/><rect x="9" y="3" width="3" height="12" rx="0.8" fill="#a8c4e0"/><rect x="13" y="7" width="3" height="8" rx="0.8" fill="#a8c4e0"/></svg>""");
        builder.CloseElement();

        // Progress display — cycles off → fill → bar → off
        builder.OpenElement(30, "button");
        // The button is highlighted for every progress mode except "off".
        builder.AddAttribute(31, "class", "topbar-tool-btn " + (progressMode != "off" ? "topbar-tool-btn-active" : ""));
        // Any value other than "fill" or "bar" is shown as off.
        builder.AddAttribute(32, "title", progressMode switch
        {
            "fill" => "Progress: Glass fill (click for bar)",
            "bar" => "Progress: Bar (click to hide)",
            _ => "Progress: Off (click for fill)"
        });
        builder.AddAttribute(33, "onclick", EventCallback.Factory.Create(this, ToggleProgressModeAndReload));
        builder.AddAttribute(35, "aria-label", progressMode switch
        {
            "fill" => "Progress display: glass fill (activate for bar)",
            "bar" => "Progress display: bar (activate to hide)",
            _ => "Progress display: off (activate for fill)"
        });
        builder.AddContent(34, "📊");
        builder.CloseElement();

        // Tile tooltips toggle
        builder.OpenElement(40, "button");
        // The button is highlighted while tooltips are enabled, and the icon is drawn at 35%
        // opacity when they are off.
        builder.AddAttribute(41, "class", "topbar-tool-btn " + (_tileTooltipsEnabled ? "topbar-tool-btn-active" : ""));
        builder.AddAttribute(42, "title", _tileTooltipsEnabled ? "Hide tile tooltips" : "Show tile tooltips");
        builder.AddAttribute(43, "onclick", EventCallback.Factory.Create(this, ToggleTileTooltips));
        builder.AddAttribute(45, "aria-label", _tileTooltipsEnabled ? "Tile tooltips on (click to hide)" : "Tile tooltips off (click to show)");
        builder.AddMarkupContent(44, _tileTooltipsEnabled
            ? """<svg width="16" height="16" viewBox="0 0 16 16" fill="none" xmlns="http://www.w3.org/2000/svg" style="display:block;"><rect x="1" y="1" width="14" height="10" rx="2" fill="#a8c4e0"/><path d="M4 14 L4 11 L7 11 Z" fill="#a8c4e0"/></svg>"""
            : """<svg width="16" height="16" viewBox="0 0 16 16" fill="none" xmlns="http://www.w3.org/2000/svg" style="display:block;"><rect x="1" y="1" width="14" height="10" rx="2" fill="#a8c4e0" opacity="0.35"/><path d="M4 14 L4 11 L7 11 Z" fill="#a8c4e0" opacity="0.35"/></svg>""");
        builder.CloseElement();
    };
    /// <summary>
    /// Runs the action for Enter or Space, so keyboard users can activate elements that respond
    /// only to clicks. "Spacebar" is the key name older browsers report.
    /// </summary>
    private async Task OnActivateKey(KeyboardEventArgs e, Func<Task> action)
    {
        if (e.Key == "Enter" || e.Key == " " || e.Key == "Spacebar")
            await action();
    }

    /// <summary>
    /// Undoes what initialisation and input set up: the top bar content, the two event handlers and
    /// every debounce timer.
    /// </summary>
    public void Dispose()
    {
        TopBar.Controls = null;
        TemplateState.OnTemplateChanged -= OnTemplateStateChanged;
        TemplateState.OnNavigateToTop -= OnNavigateToTop;
        _textDebounceTimer?.Dispose();
        _popupHideTimer?.Dispose();
        _tileSizeDebounceTimer?.Dispose();
        _manhattanSizeDebounceTimer?.Dispose();
        // The JS cleanup is not awaited. The continuation observes a failed call, such as a lost
        // connection, so the fault is not left unobserved.
        _ = JS.InvokeVoidAsync("destroyManhattanScroll")
            .AsTask().ContinueWith(_ => { }, TaskContinuationOptions.OnlyOnFaulted);
    }
    /// <summary>
    /// The event can fire outside the component's render context, so the work is marshalled through
    /// `InvokeAsync`. Navigation, filters and expand-all are reset before the new template's levels
    /// load.
    /// </summary>
    private void OnTemplateStateChanged()
    {
        InvokeAsync(async () =>
        {
            if (TemplateState.CurrentTemplate == null) return;

            currentLevelIndex = 0;
            breadcrumbRows = new List<DynamicRow>();
            detailMessage = string.Empty;
            levelError = string.Empty;
            levelActiveFilters = [];
            dropdownValues = [];
            showFilterPanel = true;
            showIndicatorPanel = true;
            _expandAllActive = false;
            indicatorKeyFilters.Clear();

            isLoading = true;
            templateNotFound = false;

            // Recomputes the slider range and tile size for the new template, with the same rules
            // used at start-up. The Manhattan size is kept.
            _sliderMax = TemplateState.CurrentTemplate.MaxTileSize > 0
                ? TemplateState.CurrentTemplate.MaxTileSize
                : 400;
            _tileSize = _savedTileSize.HasValue
                ? Math.Clamp(_savedTileSize.Value, 1, _sliderMax)
                : TemplateState.CurrentTemplate.DefaultTileSize > 0
                    ? TemplateState.CurrentTemplate.DefaultTileSize
                    : 300;
            // Renders the loading state before the first await, so the old template's data is not
            // shown during the load.
            StateHasChanged();

            try
            {
                levels = await DynamicDataService.GetTemplateLevelsAsync(
                    TemplateState.CurrentTemplate.TemplateKey);

                if (!levels.Any())
                {
                    templateNotFound = true;
                    isLoading = false;
                    StateHasChanged();
                    return;
                }

                await LoadFiltersForCurrentLevel();
                await LoadSavedFilterPreferences();
                await LoadCurrentLevel(false);
            }
            catch (Exception ex)
            {
                // Load failures are shown on the page rather than thrown out of the event handler.
                levelError = "Failed to load template: " + ex.Message;
            }
            finally
            {
                isLoading = false;
                StateHasChanged();
            }
        });
    }

    private async Task OnTemplateChanged(ChangeEventArgs e)
    {
        // Ignores select values that are not integers or do not match a published template.
        if (int.TryParse(e.Value?.ToString(), out var key))
        {
            var template = TemplateState.PublishedTemplates.FirstOrDefault(x => x.TemplateKey == key);
            if (template != null)
            {
                TemplateState.SetTemplate(template);
                // The chosen template is saved as a preference only for a signed-in user.
                var currentUser = await AuthState.GetCurrentUserAsync();
                if (currentUser != null)
                    await ConfigService.SaveUserTemplatePreferenceAsync(currentUser.UserKey, key);
            }
        }
    }

    /// <summary>
    /// Entering Manhattan mode rereads the window height and reloads the level, so the column
    /// layout uses current figures. Leaving it while expand-all is on clears the expand-all data
    /// and reloads the normal view.
    /// </summary>
    private async Task ToggleManhattan()
    {
        _manhattanMode = !_manhattanMode;
        // Cleared so `OnAfterRenderAsync` sets up scrolling again the next time Manhattan squares
        // render.
        _manhattanScrollInitialized = false;

        if (_manhattanMode)
        {
            windowHeight = await JS.InvokeAsync<int>("getWindowHeight");
            isLoading = true;
            StateHasChanged();
            await LoadCurrentLevel(false);
            isLoading = false;
        }
        else if (_expandAllActive)
        {
            _expandAllActive = false;
            _expandAllParentRows = [];
            _expandAllGroupLabels = [];
            _totalChildCount = 0;
            isLoading = true;
            StateHasChanged();
            await LoadCurrentLevel(false);
            isLoading = false;
        }

        // The new mode is written into the stored preference record, so the other saved settings
        // are kept.
        var currentUser = await AuthState.GetCurrentUserAsync();
        if (currentUser != null)
        {
            var preference = await ConfigService.GetUserPreferenceAsync(currentUser.UserKey);
            preference.ManhattanMode = _manhattanMode;
            await ConfigService.SaveUserPreferenceAsync(preference);
        }

        TopBar.Controls = BuildTopBarControls();
        StateHasChanged();
    }

    /// <summary>
    /// Applies the slider value at once to whichever size the current mode uses, and saves it only
    /// after 500 ms without further input. Each input disposes the previous timer, so for inputs at
    /// 0, 200 and 400 ms only the last value is saved, at about 900 ms.
    /// </summary>
    private void OnSliderInput(ChangeEventArgs e)
    {
        if (!int.TryParse(e.Value?.ToString(), out var v)) return;

        if (_manhattanMode)
        {
            _manhattanSize = v;
            _manhattanSizeDebounceTimer?.Dispose();
            _manhattanSizeDebounceTimer = new System.Timers.Timer(500);
            // The timer fires on a thread-pool thread, so the saving work is marshalled through
            // `InvokeAsync`.
            _manhattanSizeDebounceTimer.Elapsed += (_, _) =>
            {
                // The field is cleared before disposing, so `Dispose` or a later input does not
                // dispose the same timer again.
                var timer = _manhattanSizeDebounceTimer;
                _manhattanSizeDebounceTimer = null;
                timer?.Dispose();
                InvokeAsync(async () =>
                {
                    _savedManhattanSize = _manhattanSize;
                    var currentUser = await AuthState.GetCurrentUserAsync();
                    if (currentUser != null)
                    {
                        var preference = await ConfigService.GetUserPreferenceAsync(currentUser.UserKey);
                        preference.ManhattanSize = _manhattanSize;
                        await ConfigService.SaveUserPreferenceAsync(preference);
                    }
                });
            };
            // With `AutoReset` off the timer fires once per pause.
            _manhattanSizeDebounceTimer.AutoReset = false;
            _manhattanSizeDebounceTimer.Start();
        }
        else
        {
            tileSize = v;
            _tileSizeDebounceTimer?.Dispose();
            _tileSizeDebounceTimer = new System.Timers.Timer(500);
            _tileSizeDebounceTimer.Elapsed += (_, _) =>
            {
                // Same pattern as the Manhattan branch. The tile size is read when the save runs,
                // which gives the latest slider value.
                var timer = _tileSizeDebounceTimer;
                _tileSizeDebounceTimer = null;
                timer?.Dispose();
                InvokeAsync(async () =>
                {
                    _savedTileSize = _tileSize;
                    var currentUser = await AuthState.GetCurrentUserAsync();
                    if (currentUser != null)
                    {
                        var preference = await ConfigService.GetUserPreferenceAsync(currentUser.UserKey);
                        preference.TileSize = _tileSize;
                        await ConfigService.SaveUserPreferenceAsync(preference);
                    }
                });
            };
            _tileSizeDebounceTimer.AutoReset = false;
            _tileSizeDebounceTimer.Start();
        }
    }

}
