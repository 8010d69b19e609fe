/*
 * Renders a signed-in report page that lists the current template's report rows with their
 * indicator status, level and indicator filters, paging, row navigation and Excel export.
 * OnInitializedAsync resolves the user, initialises TemplateState and calls LoadReport. LoadReport
 * fetches levels, report fields and rows from the data services, then derives the dynamic columns,
 * the level list and the indicator list from the returned rows. Filtering runs through
 * FilteredRows, a deferred query over reportRows. The toolbar count, the grid (via PagedRows), the
 * pager and the export each re-evaluate it, so a changed filter field shows on the next render
 * without reloading data. Filter handlers return to page 1, and switching template reloads
 * everything through LoadReport.
 */
using ClosedXML.Excel;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using System.Globalization;
using System.IO;
using VisualNavigator.Auth;
using VisualNavigator.ConfigModels;
using VisualNavigator.Services;

namespace VisualNavigator.Components.Pages.Reports;

/// <summary>
/// The markup is built by hand in BuildRenderTree rather than from a template, and the page
/// requires an authorised user.
/// </summary>
[Authorize]
[Route("/reports/indicators")]
public class IndicatorStatusReport : ComponentBase
{
    [Inject] private ILogger<IndicatorStatusReport> Logger { get; set; } = default!;
    [Inject] private AppAuthStateProvider AuthState { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private ConfigService ConfigService { get; set; } = default!;
    [Inject] private DynamicDataService DynamicDataService { get; set; } = default!;
    /// <summary>
    /// Supplies the current template, the published template list and the PendingAlertNavigation
    /// slot that NavigateToRow writes to.
    /// </summary>
    [Inject] private TemplateStateService TemplateState { get; set; } = default!;

    // ── State ─────────────────────────────────────────────────────────────────
    private bool isLoading = true;
    /// <summary>
    /// Indicator keys chosen in the toolbar; an empty set disables indicator filtering entirely
    /// (see MatchesIndicatorFilter).
    /// </summary>
    private HashSet<int> indicatorKeyFilters = new();
    private List<IndicatorReportRow> reportRows = new();
    private List<string> availableLevels = new();
    /// <summary>
    /// Key to name and colour, filled only with indicators that occur in at least one loaded row,
    /// so every toolbar button can match something.
    /// </summary>
    private Dictionary<int, (string Name, string Color)> availableIndicators = new();
    private List<string> reportFieldColumns = new(); // dynamic columns from report config
    /// <summary>
    /// When false, rows with no active indicators are hidden even if they pass the level and
    /// indicator filters.
    /// </summary>
    private bool showNoIndicator;
    /// <summary>
    /// Null means all levels; OnLevelFilterChanged maps the empty "All" option value back to null.
    /// </summary>
    private string? selectedLevel;
    private string topLevelLabel = "Record"; // actual name of the top level
    private bool indicatorFilterMatchAll = false; // false=match any, true=match all

    // Pagination
    private int currentPage = 1;
    /// <summary>
    /// Default page size; it is one of pageSizeOptions so the size dropdown can preselect it.
    /// </summary>
    private int pageSize = 50;
    private static readonly int[] pageSizeOptions = [25, 50, 100, 250];
    /// <summary>
    /// Deferred query re-run on every access: a row must pass the level filter, the indicator
    /// filter, and either have an indicator or have the no-indicator toggle on. With selectedLevel
    /// null, no indicator filters and showNoIndicator false, only rows with at least one indicator
    /// remain.
    /// </summary>
    private IEnumerable<IndicatorReportRow> FilteredRows =>
        reportRows.Where(r =>
            (string.IsNullOrEmpty(selectedLevel) || r.LevelName == selectedLevel) &&
            MatchesIndicatorFilter(r) &&
            (r.ActiveIndicators.Any() || showNoIndicator));

    /// <summary>
    /// One-based paging over FilteredRows: with currentPage 3 and pageSize 50 it skips 100 rows and
    /// takes rows 101–150.
    /// </summary>
    private IEnumerable<IndicatorReportRow> PagedRows =>
        FilteredRows.Skip((currentPage - 1) * pageSize).Take(pageSize);

    /// <summary>
    /// ANY mode passes a row holding at least one selected key; ALL mode requires every selected
    /// key. With filters {3, 7}, a row holding only key 3 passes ANY but fails ALL.
    /// </summary>
    private bool MatchesIndicatorFilter(IndicatorReportRow row)
    {
        // No selection means no restriction, which also keeps ANY mode from rejecting every row
        // when the set is empty.
        if (indicatorKeyFilters.Count == 0) return true;
        // Builds the row's keys as a set once so each Contains check below is a hash lookup.
        var rowKeys = row.ActiveIndicators.Select(i => i.Key).ToHashSet();
        return indicatorFilterMatchAll
            ? indicatorKeyFilters.All(k => rowKeys.Contains(k))
            : indicatorKeyFilters.Any(k => rowKeys.Contains(k));
    }

    // ── Markup ────────────────────────────────────────────────────────────────
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The breadcrumb uses sequence numbers 0–20 and this method continues from 21. Each
        // builder call keeps a fixed sequence number, and items repeated in loops reuse theirs, so
        // Blazor's diffing can line up frames between renders.
        RenderBreadcrumb(builder);
        builder.AddMarkupContent(21, "\r\n\r\n");
        builder.OpenElement(22, "div");
        builder.AddAttribute(23, "style", "padding: 1.25rem 1.5rem; display:flex; flex-direction:column; height:calc(100% - 3rem); box-sizing:border-box;");
        // Three states: loading, loaded with no rows (which also covers no user, no template or no
        // levels), and the full report.
        if (isLoading)
        {
            builder.AddMarkupContent(24, "<div style=\"display:flex; align-items:center; justify-content:center; flex:1; color:#999; font-size:0.9rem;\">\r\n            Loading report...\r\n        </div>");
        }
        else if (!reportRows.Any())
        {
            builder.AddMarkupContent(25, "<div style=\"display:flex; align-items:center; justify-content:center; flex:1; color:#bbb; font-size:0.9rem;\">\r\n            No indicator data found. Configure indicators in the Analysis Designer.\r\n        </div>");
        }
        else
        {
            RenderToolbar(builder);
            RenderGrid(builder);
            RenderPager(builder);
        }
        builder.CloseElement();
    }

    /// <summary>
    /// The template selector appears only when more than one published template exists; choosing
    /// one goes through OnTemplateChanged, which reloads the report.
    /// </summary>
    private void RenderBreadcrumb(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "breadcrumb-bar");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "breadcrumb-left");
        builder.OpenElement(4, "span");
        builder.AddAttribute(5, "class", "breadcrumb-link");
        builder.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Navigation.NavigateTo("/")));
        builder.AddMarkupContent(7, "← Dashboard");
        builder.CloseElement();
        builder.AddMarkupContent(8, "\r\n        ");
        builder.AddMarkupContent(9, "<span>›</span>\r\n        ");
        builder.AddMarkupContent(10, "<span>Indicator Status</span>");
        builder.CloseElement();
        builder.AddMarkupContent(11, "\r\n    ");

        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "breadcrumb-right");
        if (TemplateState.PublishedTemplates.Count > 1)
        {
            builder.OpenElement(14, "select");
            builder.AddAttribute(15, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnTemplateChanged));
            builder.AddAttribute(16, "style", "font-size:0.85rem; border:1px solid #ccc; border-radius:4px; padding:2px 6px; height:1.8rem;");
            foreach (var tpl in TemplateState.PublishedTemplates)
            {
                builder.OpenElement(17, "option");
                builder.AddAttribute(18, "value", tpl.TemplateKey);
                // Marks the option for the current template as selected so the dropdown reflects
                // TemplateState after a reload.
                builder.AddAttribute(19, "selected", tpl.TemplateKey == TemplateState.CurrentTemplate?.TemplateKey);
                builder.AddContent(20, tpl.Name);
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Holds the level dropdown, the indicator filter buttons with the ANY/ALL switch and the clear
    /// button, the no-indicator toggle, and the row count with the export button.
    /// </summary>
    private void RenderToolbar(RenderTreeBuilder builder)
    {
        builder.OpenElement(26, "div");
        builder.AddAttribute(27, "style", "display:flex; align-items:center; gap:0.75rem; margin-bottom:1rem; flex-wrap:wrap;");

        // Level filter
        if (availableLevels.Count > 1)
        {
            builder.OpenElement(28, "div");
            builder.AddAttribute(29, "style", "display:flex; align-items:center; gap:0.35rem;");
            builder.AddMarkupContent(30, "<span style=\"font-size:0.8rem; color:#888; white-space:nowrap;\">Level</span>\r\n                    ");
            builder.OpenElement(31, "select");
            builder.AddAttribute(32, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnLevelFilterChanged));
            builder.AddAttribute(33, "style", "font-size:0.85rem; border:1px solid #ccc; border-radius:4px; padding:2px 8px; height:1.8rem; color:#333;");
            builder.OpenElement(34, "option");
            // The "All" option has an empty value, which OnLevelFilterChanged turns into a null
            // selectedLevel.
            builder.AddAttribute(35, "value");
            builder.AddContent(36, "All");
            builder.CloseElement();
            foreach (var level in availableLevels)
            {
                builder.OpenElement(37, "option");
                builder.AddAttribute(38, "value", level);
                builder.AddAttribute(39, "selected", selectedLevel == level);
                builder.AddContent(40, level);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        // Indicator filter
        if (availableIndicators.Any())
        {
            builder.OpenElement(41, "div");
            builder.AddAttribute(42, "style", "display:flex; align-items:center; gap:0.2rem; flex-wrap:wrap;");
            builder.AddMarkupContent(43, "<span style=\"font-size:0.8rem; color:#888; white-space:nowrap; margin-right:0.15rem;\">Indicator</span>");
            foreach (var ind in availableIndicators)
            {
                // Copies the entry so each button's click lambda toggles its own indicator key.
                var indicator = ind;
                bool active = indicatorKeyFilters.Contains(indicator.Key);
                builder.OpenElement(44, "button");
                builder.AddAttribute(45, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnIndicatorKeyToggled(indicator.Key)));
                builder.AddAttribute(46, "class", "ind-filter-btn");
                // Active buttons get a tinted background by appending "22" to the colour string,
                // which for a six-digit hex colour adds an alpha channel. Their border takes the
                // full colour; inactive buttons show neither.
                builder.AddAttribute(47, "style",
                    $"background:{(active ? indicator.Value.Color + "22" : "none")}; border-color:{(active ? indicator.Value.Color : "transparent")};");
                builder.AddAttribute(48, "title", $"{(active ? "Remove" : "Add")} {indicator.Value.Name} filter");
                builder.OpenElement(49, "span");
                builder.AddAttribute(50, "class", "ind-color-bar");
                builder.AddAttribute(51, "style", $"background-color:{indicator.Value.Color};");
                builder.CloseElement();
                builder.AddMarkupContent(52, "\r\n                            ");
                builder.OpenElement(53, "span");
                builder.AddAttribute(54, "class", "ind-filter-name");
                builder.AddContent(55, indicator.Value.Name);
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.OpenElement(56, "button");
            // Flips between ANY and ALL; the label shows the current mode and the tooltip names
            // the mode a click switches to.
            builder.AddAttribute(57, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleIndicatorMatchMode));
            builder.AddAttribute(58, "class", "ind-match-btn");
            builder.AddAttribute(59, "title", indicatorFilterMatchAll
                ? "Rows must match ALL selected indicators — click to switch to ANY"
                : "Rows must match ANY selected indicator — click to switch to ALL");
            builder.AddContent(60, indicatorFilterMatchAll ? "ALL" : "ANY");
            builder.CloseElement();

            // The clear button is only offered while at least one indicator key is selected.
            if (indicatorKeyFilters.Count > 0)
            {
                builder.OpenElement(61, "button");
                builder.AddAttribute(62, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearIndicatorKeyFilter));
                builder.AddAttribute(63, "class", "ind-clear-btn");
                builder.AddAttribute(64, "title", "Clear indicator filters");
                builder.AddMarkupContent(65, "✕ Clear");
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        // No-indicator toggle
        builder.OpenElement(66, "button");
        builder.AddAttribute(67, "class", "report-toggle-btn " + (showNoIndicator ? "report-toggle-active-green" : string.Empty));
        // Toggling the no-indicator view changes how many rows pass the filter, so the page resets
        // to avoid landing past the last page.
        builder.AddAttribute(68, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
        {
            showNoIndicator = !showNoIndicator;
            ResetPage();
        }));
        builder.AddMarkupContent(69, "<span style=\"width:8px;height:8px;border-radius:50%;background:#ccc;display:inline-block;margin-right:5px;\"></span>\r\n                No indicator (");
        // Counts rows without indicators across all loaded rows, ignoring the level and indicator
        // filters, so the number does not change as the other filters move.
        builder.AddContent(70, reportRows.Count(r => !r.ActiveIndicators.Any()));
        builder.AddMarkupContent(71, ")\r\n            ");
        builder.CloseElement();
        builder.AddMarkupContent(72, "\r\n\r\n            ");

        // Row count and export
        builder.OpenElement(73, "div");
        builder.AddAttribute(74, "style", "margin-left:auto; display:flex; gap:0.5rem; align-items:center;");
        builder.OpenElement(75, "span");
        builder.AddAttribute(76, "style", "font-size:0.8rem; color:#888;");
        // Shows the filtered total across all pages, not just the rows on the current page.
        builder.AddContent(77, FilteredRows.Count());
        builder.AddContent(78, " rows");
        builder.CloseElement();
        builder.AddMarkupContent(79, "\r\n                ");
        builder.OpenElement(80, "button");
        builder.AddAttribute(81, "class", "report-export-btn");
        // Export writes every filtered row, not only the visible page.
        builder.AddAttribute(82, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ExportExcel));
        builder.AddMarkupContent(83, "↓ Export Excel");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Column order is fixed: top-level name, level, record, then one column per entry in
    /// reportFieldColumns, then indicators. ExportExcel writes the same layout.
    /// </summary>
    private void RenderGrid(RenderTreeBuilder builder)
    {
        builder.OpenElement(84, "div");
        builder.AddAttribute(85, "class", "report-grid-wrapper");
        builder.AddAttribute(86, "style", "flex:1;");
        builder.OpenElement(87, "table");
        builder.AddAttribute(88, "class", "report-grid");

        builder.OpenElement(89, "thead");
        builder.OpenElement(90, "tr");
        builder.OpenElement(91, "th");
        // The first header uses the real name of the template's top level, taken from the first
        // level in LoadReport.
        builder.AddContent(92, topLevelLabel);
        builder.CloseElement();
        builder.AddMarkupContent(93, "\r\n                        ");
        builder.AddMarkupContent(94, "<th>Level</th>\r\n                        ");
        builder.AddMarkupContent(95, "<th>Record</th>");
        foreach (var column in reportFieldColumns)
        {
            builder.OpenElement(96, "th");
            builder.AddContent(97, column);
            builder.CloseElement();
        }
        builder.AddMarkupContent(98, "<th>Indicators</th>");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(99, "\r\n                ");

        builder.OpenElement(100, "tbody");
        foreach (var row in PagedRows)
        {
            // Captured per iteration so each row's click handler navigates to its own row.
            var rowToOpen = row;
            builder.OpenElement(101, "tr");
            builder.AddAttribute(102, "class", "report-row");
            builder.AddAttribute(103, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => NavigateToRow(rowToOpen)));

            builder.OpenElement(104, "td");
            builder.AddAttribute(105, "style", "font-weight:600; vertical-align:middle;");
            builder.AddContent(106, row.TopLevelName);
            builder.CloseElement();
            builder.AddMarkupContent(107, "\r\n                            ");
            builder.OpenElement(108, "td");
            builder.AddAttribute(109, "style", "color:#666; vertical-align:middle;");
            builder.AddContent(110, row.LevelName);
            builder.CloseElement();
            builder.AddMarkupContent(111, "\r\n                            ");
            builder.OpenElement(112, "td");
            builder.AddAttribute(113, "style", "vertical-align:middle;");
            builder.AddContent(114, row.RecordName);
            builder.CloseElement();

            foreach (var column in reportFieldColumns)
            {
                builder.OpenElement(115, "td");
                builder.AddAttribute(116, "style", "vertical-align:middle; font-size:0.85rem; color:#555;");
                // A row missing a value for a column shows a dash rather than an empty cell, since
                // columns are the union of keys across all rows.
                builder.AddContent(117, row.FieldValues.TryGetValue(column, out var value) ? value : "—");
                builder.CloseElement();
            }

            builder.OpenElement(118, "td");
            builder.AddAttribute(119, "style", "vertical-align:middle;");
            // Each active indicator renders as a coloured dot with its name as a tooltip; rows
            // without indicators get a grey dash.
            if (row.ActiveIndicators.Any())
            {
                builder.OpenElement(120, "div");
                builder.AddAttribute(121, "style", "display:flex; gap:4px; align-items:center;");
                foreach (var dot in row.ActiveIndicators)
                {
                    builder.OpenElement(122, "span");
                    builder.AddAttribute(123, "style", $"display:inline-block; width:12px; height:12px; border-radius:50%; background-color:{dot.Color}; flex-shrink:0;");
                    builder.AddAttribute(124, "title", dot.Name);
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            else
            {
                builder.AddMarkupContent(125, "<span style=\"color:#ccc; font-size:0.8rem;\">—</span>");
            }
            builder.CloseElement();

            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Nothing is rendered when the filtered rows fit on one page. With 120 filtered rows and
    /// pageSize 50, totalPages is ceil(2.4) = 3 and the pager shows.
    /// </summary>
    private void RenderPager(RenderTreeBuilder builder)
    {
        int filteredCount = FilteredRows.Count();
        int totalPages = (int)Math.Ceiling((double)filteredCount / pageSize);
        if (totalPages <= 1) return;

        builder.OpenElement(126, "div");
        builder.AddAttribute(127, "style", "display:flex; align-items:center; justify-content:space-between; padding-top:0.75rem; border-top:1px solid #e8e8e8; margin-top:0.5rem; flex-shrink:0;");

        builder.OpenElement(128, "div");
        builder.AddAttribute(129, "style", "font-size:0.8rem; color:#888;");
        builder.AddMarkupContent(130, "\r\n                    Showing ");
        // Range label: on page 3 of 120 rows at 50 per page this shows 101–120. The Min calls cap
        // both ends at the filtered total.
        builder.AddContent(131, Math.Min((currentPage - 1) * pageSize + 1, filteredCount));
        builder.AddMarkupContent(132, "–");
        builder.AddContent(133, Math.Min(currentPage * pageSize, filteredCount));
        builder.AddContent(134, " of ");
        builder.AddContent(135, filteredCount);
        builder.AddMarkupContent(136, " rows\r\n                ");
        builder.CloseElement();
        builder.AddMarkupContent(137, "\r\n\r\n                ");

        builder.OpenElement(138, "div");
        builder.AddAttribute(139, "style", "display:flex; align-items:center; gap:0.3rem;");

        builder.OpenElement(140, "button");
        builder.AddAttribute(141, "class", "lv-page-btn");
        // First and previous are disabled on page 1; GoToPage would clamp anyway.
        builder.AddAttribute(142, "disabled", currentPage == 1);
        builder.AddAttribute(143, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => GoToPage(1)));
        builder.AddAttribute(144, "title", "First page");
        builder.AddMarkupContent(145, "«");
        builder.CloseElement();
        builder.AddMarkupContent(146, "\r\n                    ");
        builder.OpenElement(147, "button");
        builder.AddAttribute(148, "class", "lv-page-btn");
        builder.AddAttribute(149, "disabled", currentPage == 1);
        builder.AddAttribute(150, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => GoToPage(currentPage - 1)));
        builder.AddAttribute(151, "title", "Previous page");
        builder.AddMarkupContent(152, "‹");
        builder.CloseElement();

        // GetPageNumbers returns page numbers with -1 standing for a gap, rendered as an ellipsis
        // rather than a button.
        foreach (var pageNumber in GetPageNumbers(totalPages))
        {
            // Captured per iteration so each button's click goes to its own page number.
            var page = pageNumber;
            if (page == -1)
            {
                builder.AddMarkupContent(153, "<span style=\"padding:0 0.2rem; color:#aaa; font-size:0.85rem;\">…</span>");
            }
            else
            {
                builder.OpenElement(154, "button");
                builder.AddAttribute(155, "class", "lv-page-btn " + (page == currentPage ? "lv-page-btn-active" : string.Empty));
                builder.AddAttribute(156, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => GoToPage(page)));
                builder.AddContent(157, page);
                builder.CloseElement();
            }
        }

        builder.OpenElement(158, "button");
        builder.AddAttribute(159, "class", "lv-page-btn");
        // Next and last are disabled on the final page; totalPages is captured in the last-page
        // lambda as computed during this render.
        builder.AddAttribute(160, "disabled", currentPage == totalPages);
        builder.AddAttribute(161, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => GoToPage(currentPage + 1)));
        builder.AddAttribute(162, "title", "Next page");
        builder.AddMarkupContent(163, "›");
        builder.CloseElement();
        builder.AddMarkupContent(164, "\r\n                    ");
        builder.OpenElement(165, "button");
        builder.AddAttribute(166, "class", "lv-page-btn");
        builder.AddAttribute(167, "disabled", currentPage == totalPages);
        builder.AddAttribute(168, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => GoToPage(totalPages)));
        builder.AddAttribute(169, "title", "Last page");
        builder.AddMarkupContent(170, "»");
        builder.CloseElement();
        builder.AddMarkupContent(171, "\r\n\r\n                    ");

        // Changing page size returns to page 1 through OnPageSizeChanged.
        builder.OpenElement(172, "select");
        builder.AddAttribute(173, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnPageSizeChanged));
        builder.AddAttribute(174, "style", "font-size:0.8rem; border:1px solid #ccc; border-radius:4px; padding:2px 6px; height:1.8rem; margin-left:0.5rem; color:#333;");
        foreach (var size in pageSizeOptions)
        {
            builder.OpenElement(175, "option");
            builder.AddAttribute(176, "value", size);
            builder.AddAttribute(177, "selected", size == pageSize);
            builder.AddContent(178, size);
            builder.AddContent(179, " per page");
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    // ── Init ──────────────────────────────────────────────────────────────────
    protected override async Task OnInitializedAsync()
    {
        // Without a user the page stops loading and falls through to the empty-data message, since
        // reportRows is still empty.
        var user = await AuthState.GetCurrentUserAsync();
        if (user == null) { isLoading = false; return; }

        // The template state must be initialised before LoadReport, which reads CurrentTemplate
        // from it.
        await TemplateState.InitialiseAsync(ConfigService, user.UserKey, user.IsAdmin);
        await LoadReport();
    }

    // ── Load ──────────────────────────────────────────────────────────────────
    private async Task LoadReport()
    {
        // Without a current template, isLoading is cleared and the page shows the no-data message.
        // This exit comes before the state is cleared, so any previous rows remain.
        if (TemplateState.CurrentTemplate == null) { isLoading = false; return; }
        isLoading = true;
        // Clears the previous template's data and the indicator selection, since indicator keys
        // and columns differ per template. Level selection, match mode and the no-indicator toggle
        // are left as they were.
        reportRows = new(); reportFieldColumns = new(); availableIndicators = new();
        indicatorKeyFilters.Clear(); currentPage = 1;
        // Forces a render so the loading message appears before the awaited calls below.
        StateHasChanged();

        try
        {
            int templateKey = TemplateState.CurrentTemplate.TemplateKey;
            var levels = await DynamicDataService.GetTemplateLevelsAsync(templateKey);
            // Returning here still runs the finally block, so the loading flag is cleared and the
            // page re-renders, showing the no-data message.
            if (!levels.Any()) { isLoading = false; return; }

            // Capture the actual top level name for the column header
            topLevelLabel = levels[0].Level.DisplayName;

            // Build field maps: levelKey → ordered field list (no user filter — all fields)
            var templateReportFields = await ConfigService.GetAllIndicatorReportFieldsForTemplateAsync(templateKey);
            // Groups report fields by level key and orders each group by FieldOrder, giving the
            // data service an ordered field list for each level.
            var fieldsByLevel = templateReportFields
                .GroupBy(f => f.LevelKey)
                .ToDictionary(g => g.Key, g => g.OrderBy(f => f.FieldOrder).ToList());

            reportRows = await DynamicDataService.GetIndicatorReportRowsAsync(
                templateKey, levels, fieldsByLevel);

            // Collect all field keys that appear across rows so columns can be built dynamically
            var fieldKeySet = new List<string>();
            // Builds columns in order of first appearance across rows: if row one has keys A and B
            // and row two has B and C, the columns are A, B, C. The list's Contains check keeps
            // the first position and drops repeats.
            foreach (var row in reportRows)
                foreach (var key in row.FieldValues.Keys)
                    if (!fieldKeySet.Contains(key)) fieldKeySet.Add(key);
            reportFieldColumns = fieldKeySet;

            // Distinct level names in alphabetical order; the level dropdown appears only when
            // there are two or more.
            availableLevels = reportRows.Select(r => r.LevelName).Distinct().OrderBy(l => l).ToList();
            // Only include indicators that appear in at least one row
            var activeInRows = new Dictionary<int, (string Name, string Color)>();
            // TryAdd keeps the name and colour from the first row that carries each indicator key
            // and ignores later repeats.
            foreach (var row in reportRows)
                foreach (var dot in row.ActiveIndicators)
                    activeInRows.TryAdd(dot.Key, (dot.Name, dot.Color));
            availableIndicators = activeInRows;
        }
        catch (Exception ex)
        {
            // A load failure is only logged; rows gathered before the failure stay in place and
            // the finally block still ends the loading state.
            Logger.LogError(ex, "IndicatorStatusReport load error");
        }
        finally
        {
            // Runs on success, on failure and on the early return for no levels, so the page never
            // stays stuck on the loading message.
            isLoading = false;
            StateHasChanged();
        }
    }

    // ── Filters ───────────────────────────────────────────────────────────────
    private void GoToPage(int page)
    {
        // Clamps the requested page into 1..totalPages; Math.Max keeps the upper bound at least 1
        // when no rows pass the filter, so page 1 is still valid.
        int totalPages = (int)Math.Ceiling((double)FilteredRows.Count() / pageSize);
        currentPage = Math.Clamp(page, 1, Math.Max(1, totalPages));
    }

    private void ResetPage() => currentPage = 1;

    /// <summary>
    /// Unparseable values are ignored. A new size goes back to page 1 because the old page number
    /// may exceed the new page count.
    /// </summary>
    private void OnPageSizeChanged(ChangeEventArgs e)
    {
        if (int.TryParse(e.Value?.ToString(), out int ps))
        {
            pageSize = ps;
            currentPage = 1;
        }
    }

    // Page number window: always show 1, last, and ±1 around current page
    private IEnumerable<int> GetPageNumbers(int totalPages)
    {
        var pages = new List<int>();
        var shown = new HashSet<int>();
        // Rejects numbers outside 1..totalPages, and the HashSet stops a page from being added
        // twice, as happens when the current page is 1 or next to an end.
        void Add(int p) { if (p >= 1 && p <= totalPages && shown.Add(p)) pages.Add(p); }
        Add(1);
        Add(currentPage - 1);
        Add(currentPage);
        Add(currentPage + 1);
        Add(totalPages);
        pages.Sort();
        // Insert -1 sentinels for gaps
        var result = new List<int>();
        for (int i = 0; i < pages.Count; i++)
        {
            // A -1 is inserted only where consecutive shown pages differ by more than one, so
            // adjacent pages such as 1 and 2 get no ellipsis.
            if (i > 0 && pages[i] - pages[i - 1] > 1) result.Add(-1);
            result.Add(pages[i]);
        }
        return result;
    }

    private void OnLevelFilterChanged(ChangeEventArgs e)
    {
        // The "All" option posts an empty value, which becomes null so FilteredRows skips the
        // level test.
        selectedLevel = string.IsNullOrEmpty(e.Value?.ToString()) ? null : e.Value.ToString();
        ResetPage();
    }

    /// <summary>
    /// Adds the key if absent and removes it if present, then returns to page 1 because the
    /// filtered count changes.
    /// </summary>
    private void OnIndicatorKeyToggled(int key)
    {
        if (indicatorKeyFilters.Contains(key))
            indicatorKeyFilters.Remove(key);
        else
            indicatorKeyFilters.Add(key);
        ResetPage();
    }

    private void ToggleIndicatorMatchMode()
    {
        indicatorFilterMatchAll = !indicatorFilterMatchAll;
        ResetPage();
    }

    private void ClearIndicatorKeyFilter()
    {
        indicatorKeyFilters.Clear();
        ResetPage();
    }

    // ── Template switcher ─────────────────────────────────────────────────────
    private async Task OnTemplateChanged(ChangeEventArgs e)
    {
        // Ignores values that do not parse or do not match a published template, leaving the
        // current report as it is.
        if (int.TryParse(e.Value?.ToString(), out int key))
        {
            var tpl = TemplateState.PublishedTemplates.FirstOrDefault(x => x.TemplateKey == key);
            if (tpl != null)
            {
                TemplateState.SetTemplate(tpl);
                await LoadReport();
            }
        }
    }

    // ── Navigation ────────────────────────────────────────────────────────────
    /// <summary>
    /// Navigate to the dashboard with a pending navigation to the selected row.
    /// </summary>
    private void NavigateToRow(IndicatorReportRow row)
    {
        if (TemplateState.CurrentTemplate == null) return;

        TemplateState.PendingAlertNavigation = new PendingAlertNav
        {
            TopLevelRow = row.TopLevelRow,
            Detail = new VisualNavigator.ConfigModels.AlertDetail
            {
                LevelKey = row.LevelKey,
                LevelName = row.LevelName,
                KeyFieldName = row.PrimaryKeyField,
                KeyFieldValue = row.PrimaryKeyValue
            },
            TemplateKey = TemplateState.CurrentTemplate.TemplateKey
        };

        Navigation.NavigateTo("/");
    }

    // ── Excel export ──────────────────────────────────────────────────────────
    private async Task ExportExcel()
    {
        using var wb = new XLWorkbook();
        var ws = wb.Worksheets.Add("Indicator Status");

        // Header order must match the cell positions below: three fixed columns, field columns
        // from column 4, then indicators.
        var headers = new List<string> { topLevelLabel, "Level", "Record" };
        headers.AddRange(reportFieldColumns);
        headers.Add("Indicators");

        for (int col = 0; col < headers.Count; col++)
        {
            var cell = ws.Cell(1, col + 1);
            cell.Value = headers[col];
            cell.Style.Font.Bold = true;
            cell.Style.Fill.BackgroundColor = XLColor.FromHtml("#DEEAF1");
        }

        int row = 2;
        foreach (var r in FilteredRows)
        {
            ws.Cell(row, 1).Value = r.TopLevelName;
            ws.Cell(row, 2).Value = r.LevelName;
            ws.Cell(row, 3).Value = r.RecordName;

            for (int fi = 0; fi < reportFieldColumns.Count; fi++)
            {
                var val = r.FieldValues.TryGetValue(reportFieldColumns[fi], out var fv) ? fv : "—";
                var cell = ws.Cell(row, fi + 4);
                // Field values that parse as numbers in invariant culture are written as numeric
                // cells with thousands grouping, so "1,234.5" becomes 1234.5. Other text,
                // including the dash placeholder, stays a string.
                if (decimal.TryParse(val, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal num))
                { cell.Value = num; cell.Style.NumberFormat.Format = "#,##0.##"; }
                else
                    cell.Value = val;
            }

            // The indicators column sits after the field columns; with two field columns it is
            // column 6. Names are comma-joined, or "None" when the row has no indicator.
            ws.Cell(row, reportFieldColumns.Count + 4).Value = r.ActiveIndicators.Any()
                ? string.Join(", ", r.ActiveIndicators.Select(i => i.Name))
                : "None";
            row++;
        }

        ws.Columns().AdjustToContents();
        using var ms = new MemoryStream();
        wb.SaveAs(ms);
        // The workbook bytes go to JavaScript as Base64 along with the spreadsheet MIME type and a
        // file name carrying the local date.
        var b64 = Convert.ToBase64String(ms.ToArray());
        var fn = $"indicator-status-{DateTime.Now:yyyy-MM-dd}.xlsx";
        await JS.InvokeVoidAsync("triggerFileDownload", b64,
            "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", fn);
    }
}
