/*
 * Builds an authenticated report page that lists alert and OK results for the current template,
 * with filters, paging, a print layout and an Excel export. OnInitializedAsync resolves the user
 * and sets up template state, then LoadReport fetches the template levels and report rows and
 * derives the analysis colors and level list that feed the toolbar. FilteredRows applies the
 * alert/OK toggles, the analysis chips and the level choice to the loaded rows. PagedRows slices
 * that for the on-screen grid, while the print table and the Excel export each walk the full
 * filtered set. Every filter handler resets to page one, and BuildRenderTree reads all of this
 * state on each render.
 */
using ClosedXML.Excel;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using VisualNavigator.Auth;
using VisualNavigator.ConfigModels;
using VisualNavigator.Services;

namespace VisualNavigator.Components.Pages.Reports;

/// <summary>
/// Anonymous visitors are kept off this route, but OnInitializedAsync still handles a null user by
/// showing an error instead of loading.
/// </summary>
[Authorize]
[Route("/reports/alerts")]
public class AlertSummaryReport : ComponentBase
{
    [Inject] private AppAuthStateProvider AuthState { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private NavigationManager Navigation { get; set; } = null!;
    [Inject] private ConfigService ConfigService { get; set; } = null!;
    [Inject] private DynamicDataService DynamicDataService { get; set; } = null!;
    [Inject] private TemplateStateService TemplateState { get; set; } = null!;
    [Inject] private ReportService ReportService { get; set; } = null!;
    [Inject] private ILogger<AlertSummaryReport> Logger { get; set; } = null!;

    /// <summary>
    /// Starts true so the first render shows the loading message before OnInitializedAsync has
    /// finished; LoadReport clears it in its finally block.
    /// </summary>
    private bool isLoading = true;
    /// <summary>
    /// showAlerts and showOk are independent toggles; with both off FilteredRows matches nothing
    /// and the grid is empty, while the counts on the two buttons stay unchanged.
    /// </summary>
    private bool showAlerts = true;
    private bool showOk = true;
    /// <summary>
    /// An empty string means no error; any other text replaces the toolbar and grid with that
    /// message, and BuildRenderTree checks it before the no-rows case.
    /// </summary>
    private string loadError = string.Empty;

    private List<ReportRow> reportRows = [];
    private List<DynamicLevel> levels = [];
    private string topLevelLabel = "Record";

    /// <summary>
    /// Maps each analysis display name to the color of its filter chip; LoadReport fills it sorted
    /// by name.
    /// </summary>
    private Dictionary<string, string> availableAnalyses = [];
    /// <summary>
    /// Empty means no analysis filter; otherwise a row passes only if its DisplayName is in the
    /// set.
    /// </summary>
    private HashSet<string> selectedAnalyses = [];
    /// <summary>
    /// Null or empty means all levels; set from the level dropdown and cleared on every reload.
    /// </summary>
    private string? selectedLevel;
    private List<string> availableLevels = [];

    /// <summary>
    /// One-based page index into FilteredRows; GoToPage clamps it and ResetPage returns it to 1.
    /// </summary>
    private int currentPage = 1;
    private int pageSize = 50;
    private static readonly int[] pageSizeOptions = [25, 50, 100, 250];

    /// <summary>
    /// A row passes when its status toggle is on, its analysis is selected or none are, and its
    /// level matches or none is chosen. For example an alert row with showAlerts off is dropped
    /// even when showOk is on. The query is lazy and re-evaluated on each use, so counts and pages
    /// follow the current fields without any cache.
    /// </summary>
    private IEnumerable<ReportRow> FilteredRows =>
        reportRows.Where(r =>
            (r.Detail.IsAlert && showAlerts || !r.Detail.IsAlert && showOk) &&
            (selectedAnalyses.Count == 0 || selectedAnalyses.Contains(r.Detail.DisplayName)) &&
            (string.IsNullOrEmpty(selectedLevel) || r.Detail.LevelName == selectedLevel));

    /// <summary>
    /// Skips the rows of earlier pages: with currentPage 3 and pageSize 50 it skips 100 rows and
    /// takes rows 101 to 150, or fewer on the last page.
    /// </summary>
    private IEnumerable<ReportRow> PagedRows =>
        FilteredRows.Skip((currentPage - 1) * pageSize).Take(pageSize);

    /// <summary>
    /// The integers passed to each builder call are sequence numbers the renderer uses to match
    /// frames between renders; each stays fixed per call site, including inside loops, so edits
    /// should add new unique constants rather than compute them at runtime.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "breadcrumb-bar no-print");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "breadcrumb-left");
        builder.OpenElement(4, "span");
        builder.AddAttribute(5, "class", "breadcrumb-link");
        // The back link changes no state; it only navigates to the root route.
        builder.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Navigation.NavigateTo("/")));
        builder.AddMarkupContent(7, "← Dashboard");
        builder.CloseElement();
        builder.AddMarkupContent(8, "\r\n        ");
        builder.AddMarkupContent(9, "<span>›</span>\r\n        ");
        builder.AddMarkupContent(10, "<span>Alert Summary</span>");
        builder.CloseElement();
        builder.AddMarkupContent(11, "\r\n    ");
        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "breadcrumb-right");
        // The template picker appears only when more than one published template exists, since
        // with one there is nothing to switch to.
        if (TemplateState.PublishedTemplates.Count > 1)
        {
            builder.OpenElement(14, "select");
            builder.AddAttribute(15, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnTemplateChanged));
            builder.AddAttribute(16, "style", "font-size:0.85rem; border:1px solid #ccc; border-radius:4px; padding:2px 6px; height:1.8rem;");
            foreach (var template in TemplateState.PublishedTemplates)
            {
                builder.OpenElement(17, "option");
                builder.AddAttribute(18, "value", template.TemplateKey);
                // Marks the option whose key matches the current template so the dropdown keeps
                // showing the selection across re-renders; a null CurrentTemplate leaves no option
                // selected.
                builder.AddAttribute(19, "selected", template.TemplateKey == TemplateState.CurrentTemplate?.TemplateKey);
                builder.AddContent(20, template.Name);
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(21, "\r\n\r\n");

        builder.OpenElement(22, "div");
        builder.AddAttribute(23, "style", "padding: 1.25rem 1.5rem; display:flex; flex-direction:column; height:calc(100% - 3rem); box-sizing:border-box;");
        // Exactly one of four states renders inside the outer div: loading, error, no rows, or the
        // full report. Error is checked before the empty case because LoadReport empties
        // reportRows when it fails.
        if (isLoading)
        {
            builder.AddMarkupContent(24, "<div style=\"display:flex; align-items:center; justify-content:center; flex:1; color:#999; font-size:0.9rem;\">\r\n            Loading report...\r\n        </div>");
        }
        else if (!string.IsNullOrEmpty(loadError))
        {
            builder.OpenElement(25, "div");
            builder.AddAttribute(26, "style", "display:flex; align-items:center; justify-content:center; flex:1; color:#bbb; font-size:0.9rem;");
            builder.AddContent(27, loadError);
            builder.CloseElement();
        }
        else if (!reportRows.Any())
        {
            builder.AddMarkupContent(28, "<div style=\"display:flex; align-items:center; justify-content:center; flex:1; color:#bbb; font-size:0.9rem;\">\r\n            No alert or OK data found for this template.\r\n        </div>");
        }
        else
        {
            // Toolbar
            builder.OpenElement(29, "div");
            builder.AddAttribute(30, "class", "no-print");
            builder.AddAttribute(31, "style", "display:flex; align-items:center; gap:0.75rem; margin-bottom:1rem; flex-wrap:wrap;");

            // The level dropdown is shown only when the loaded rows span at least two distinct
            // levels.
            if (availableLevels.Count > 1)
            {
                builder.OpenElement(32, "div");
                builder.AddAttribute(33, "style", "display:flex; align-items:center; gap:0.35rem;");
                builder.AddMarkupContent(34, "<span style=\"font-size:0.8rem; color:#888; white-space:nowrap;\">Level</span>\r\n                    ");
                builder.OpenElement(35, "select");
                builder.AddAttribute(36, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnLevelFilterChanged));
                builder.AddAttribute(37, "style", "font-size:0.85rem; border:1px solid #ccc; border-radius:4px; padding:2px 8px; height:1.8rem; color:#333;");
                builder.OpenElement(38, "option");
                // The blank value of the All option reaches OnLevelFilterChanged as an empty
                // string, which it turns back into a null selectedLevel.
                builder.AddAttribute(39, "value");
                builder.AddContent(40, "All");
                builder.CloseElement();
                foreach (var level in availableLevels)
                {
                    builder.OpenElement(41, "option");
                    builder.AddAttribute(42, "value", level);
                    builder.AddAttribute(43, "selected", selectedLevel == level);
                    builder.AddContent(44, level);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }

            if (availableAnalyses.Any())
            {
                builder.OpenElement(45, "div");
                builder.AddAttribute(46, "style", "display:flex; align-items:center; gap:0.2rem; flex-wrap:wrap;");
                builder.AddMarkupContent(47, "<span style=\"font-size:0.8rem; color:#888; white-space:nowrap; margin-right:0.15rem;\">Alert</span>");
                foreach (var analysis in availableAnalyses)
                {
                    // capturedName gives the click lambda this chip's own analysis name to toggle.
                    var capturedName = analysis.Key;
                    var color = analysis.Value;
                    var isSelected = selectedAnalyses.Contains(capturedName);
                    builder.OpenElement(48, "button");
                    builder.AddAttribute(49, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnAnalysisToggled(capturedName)));
                    builder.AddAttribute(50, "class", "ind-filter-btn");
                    // A selected chip appends two hex digits to the analysis color, so a six-digit
                    // color like #cc0000 becomes the eight-digit CSS color #cc000022, a
                    // translucent tint of it; unselected chips get no background and a transparent
                    // border.
                    builder.AddAttribute(51, "style", "background:" + (isSelected ? color + "22" : "none") + "; border-color:" + (isSelected ? color : "transparent") + ";");
                    builder.AddAttribute(52, "title", (isSelected ? "Remove" : "Add") + " " + capturedName + " filter");
                    builder.OpenElement(53, "span");
                    builder.AddAttribute(54, "class", "alert-color-dot");
                    builder.AddAttribute(55, "style", "background-color:" + color + ";");
                    builder.CloseElement();
                    builder.AddMarkupContent(56, "\r\n                            ");
                    builder.OpenElement(57, "span");
                    builder.AddAttribute(58, "class", "ind-filter-name");
                    builder.AddContent(59, capturedName);
                    builder.CloseElement();
                    builder.CloseElement();
                }
                // The clear button appears only while at least one analysis is selected.
                if (selectedAnalyses.Any())
                {
                    builder.OpenElement(60, "button");
                    builder.AddAttribute(61, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearAnalysisFilter));
                    builder.AddAttribute(62, "class", "ind-clear-btn");
                    builder.AddAttribute(63, "title", "Clear alert filters");
                    builder.AddMarkupContent(64, "✕ Clear");
                    builder.CloseElement();
                }
                builder.CloseElement();
            }

            builder.OpenElement(65, "button");
            builder.AddAttribute(66, "class", "report-toggle-btn " + (showAlerts ? "report-toggle-active-red" : string.Empty));
            // Each toggle flips its flag and returns to page one, since the filtered count can
            // shrink below the current page.
            builder.AddAttribute(67, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
            {
                showAlerts = !showAlerts;
                ResetPage();
            }));
            builder.AddMarkupContent(68, "<span style=\"width:8px;height:8px;border-radius:50%;background:#cc0000;display:inline-block;margin-right:5px;\"></span>\r\n                Alerts (");
            // The counts on both toggle buttons come from all loaded rows, not FilteredRows, so
            // they don't move when the analysis or level filters change.
            builder.AddContent(69, reportRows.Count(r => r.Detail.IsAlert));
            builder.AddMarkupContent(70, ")\r\n            ");
            builder.CloseElement();
            builder.AddMarkupContent(71, "\r\n            ");
            builder.OpenElement(72, "button");
            builder.AddAttribute(73, "class", "report-toggle-btn " + (showOk ? "report-toggle-active-green" : string.Empty));
            builder.AddAttribute(74, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
            {
                showOk = !showOk;
                ResetPage();
            }));
            builder.AddMarkupContent(75, "<span style=\"width:8px;height:8px;border-radius:50%;background:#4CAF50;display:inline-block;margin-right:5px;\"></span>\r\n                OK (");
            builder.AddContent(76, reportRows.Count(r => !r.Detail.IsAlert));
            builder.AddMarkupContent(77, ")\r\n            ");
            builder.CloseElement();
            builder.AddMarkupContent(78, "\r\n\r\n            ");

            builder.OpenElement(79, "div");
            builder.AddAttribute(80, "style", "margin-left:auto; display:flex; gap:0.5rem; align-items:center;");
            builder.OpenElement(81, "span");
            builder.AddAttribute(82, "style", "font-size:0.8rem; color:#888;");
            // This count does follow every filter, and it is the same set the pager, the printed
            // table and the export work from.
            builder.AddContent(83, FilteredRows.Count());
            builder.AddContent(84, " rows");
            builder.CloseElement();
            builder.AddMarkupContent(85, "\r\n                ");
            builder.OpenElement(86, "button");
            builder.AddAttribute(87, "class", "report-export-btn");
            builder.AddAttribute(88, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ExportExcel));
            builder.AddMarkupContent(89, "↓ Export Excel");
            builder.CloseElement();
            builder.AddMarkupContent(90, "\r\n                ");
            builder.OpenElement(91, "button");
            builder.AddAttribute(92, "class", "report-export-btn");
            builder.AddAttribute(93, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PrintReport));
            builder.AddMarkupContent(94, "🖨 Print");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // Interactive grid
            builder.OpenElement(95, "div");
            // The no-print class here and print-only on the later table split the page into an
            // on-screen view and a printed view.
            builder.AddAttribute(96, "class", "report-grid-wrapper no-print");
            builder.AddAttribute(97, "style", "flex:1;");
            builder.OpenElement(98, "table");
            builder.AddAttribute(99, "class", "report-grid");
            builder.OpenElement(100, "thead");
            builder.OpenElement(101, "tr");
            builder.OpenElement(102, "th");
            builder.AddContent(103, topLevelLabel);
            builder.CloseElement();
            builder.AddMarkupContent(104, "\r\n                        ");
            builder.AddMarkupContent(105, "<th>Source</th>\r\n                        ");
            builder.AddMarkupContent(106, "<th>Analysis</th>\r\n                        ");
            builder.AddMarkupContent(107, "<th>Level</th>\r\n                        ");
            builder.AddMarkupContent(108, "<th>Detail</th>");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(109, "\r\n                ");
            builder.OpenElement(110, "tbody");
            // Only the current page's rows are rendered here; the printed table further down
            // renders every filtered row.
            foreach (var pagedRow in PagedRows)
            {
                // capturedRow gives the click lambda its own reference to this iteration's row.
                var capturedRow = pagedRow;
                var detail = capturedRow.Detail;
                // Alert rows take their analysis color; OK rows use a fixed dark green, which
                // differs from the lighter green LoadReport gives OK analyses in the filter chips.
                var color = detail.IsAlert ? detail.AlertColor : "#2e7d32";

                builder.OpenElement(111, "tr");
                builder.AddAttribute(112, "class", "report-row");
                builder.AddAttribute(113, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => NavigateToRow(capturedRow)));
                builder.OpenElement(114, "td");
                builder.AddAttribute(115, "style", "font-weight:600; vertical-align:top;");
                builder.AddContent(116, capturedRow.TopLevelName);
                builder.CloseElement();
                builder.AddMarkupContent(117, "\r\n                            ");
                builder.OpenElement(118, "td");
                builder.AddAttribute(119, "style", "vertical-align:top; color:#555; font-size:0.85rem;");
                // The Source cell prefers the display value, falls back to the raw key value, and
                // shows a grey dash when both are null or empty.
                if (!string.IsNullOrEmpty(detail.KeyFieldDisplayValue))
                    builder.AddContent(120, detail.KeyFieldDisplayValue);
                else if (!string.IsNullOrEmpty(detail.KeyFieldValue))
                    builder.AddContent(121, detail.KeyFieldValue);
                else
                    builder.AddMarkupContent(122, "<span style=\"color:#ccc;\">—</span>");
                builder.CloseElement();
                builder.AddMarkupContent(123, "\r\n                            ");
                builder.OpenElement(124, "td");
                builder.AddAttribute(125, "style", "vertical-align:top;");
                builder.AddContent(126, detail.DisplayName);
                builder.CloseElement();
                builder.AddMarkupContent(127, "\r\n                            ");
                builder.OpenElement(128, "td");
                builder.AddAttribute(129, "style", "color:#666; vertical-align:top;");
                builder.AddContent(130, detail.LevelName);
                builder.CloseElement();
                builder.AddMarkupContent(131, "\r\n                            ");
                builder.OpenElement(132, "td");
                builder.AddAttribute(133, "style", "vertical-align:top;");
                // Check-based details with results list their check summaries; check-based details
                // without results show a plain status phrase; any other detail is shown as a
                // two-value comparison.
                if (detail.IsCheckBased && detail.CheckResults.Any())
                {
                    var triggered = detail.CheckResults.Where(c => c.Triggered).ToList();
                    // When no check triggered, every check is listed instead, so the cell is not
                    // empty: three untriggered checks give three lines.
                    if (!triggered.Any()) triggered = detail.CheckResults;

                    foreach (var check in triggered)
                    {
                        builder.OpenElement(134, "div");
                        builder.AddAttribute(135, "style", "font-size:0.85rem; color:" + color + "; margin-bottom:0.2rem;");
                        builder.AddMarkupContent(136, "\r\n                                                ⚠ ");
                        builder.AddContent(137, check.Summary());
                        builder.CloseElement();
                    }
                }
                else if (detail.IsCheckBased)
                {
                    builder.OpenElement(138, "span");
                    builder.AddAttribute(139, "style", "font-size:0.85rem; color:" + color + ";");
                    builder.AddContent(140, detail.IsAlert ? "Condition triggered" : "No issues found");
                    builder.CloseElement();
                }
                else
                {
                    // Delta is the second total minus the first. With 10 and 12.5 it is 2.5 and
                    // shows as "+2.5"; a negative delta keeps its own minus sign, as in "-3", and
                    // zero shows "0" with no sign. The "0.#" format keeps at most one decimal
                    // place.
                    var delta = detail.Value2Total - detail.Value1Total;
                    var deltaStr = delta > 0 ? "+" : "";
                    builder.OpenElement(141, "span");
                    builder.AddAttribute(142, "style", "font-size:0.85rem;");
                    builder.AddContent(143, detail.Value1Label);
                    builder.AddContent(144, " ");
                    builder.AddContent(145, detail.Value1Total.ToString("0.#"));
                    builder.AddMarkupContent(146, " vs\r\n                                        ");
                    builder.AddContent(147, detail.Value2Label);
                    builder.AddContent(148, " ");
                    builder.AddContent(149, detail.Value2Total.ToString("0.#"));
                    builder.AddMarkupContent(150, "\r\n                                        (");
                    builder.AddContent(151, deltaStr + delta.ToString("0.#"));
                    builder.AddMarkupContent(152, ")\r\n                                    ");
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // Pagination
            builder.OpenElement(153, "div");
            builder.AddAttribute(154, "class", "no-print");
            // Total pages round up: 120 filtered rows at 50 per page give 2.4, so 3 pages. The
            // whole pager, page size selector included, is hidden when everything fits on one
            // page.
            var filteredCount = FilteredRows.Count();
            var totalPages = (int)Math.Ceiling(filteredCount / (double)pageSize);
            if (totalPages > 1)
            {
                builder.OpenElement(155, "div");
                builder.AddAttribute(156, "style", "display:flex; align-items:center; justify-content:space-between; padding-top:0.75rem; border-top:1px solid #e8e8e8; margin-top:0.5rem; flex-shrink:0;");
                builder.OpenElement(157, "div");
                builder.AddAttribute(158, "style", "font-size:0.8rem; color:#888;");
                builder.AddMarkupContent(159, "\r\n                    Showing ");
                // The shown range is clipped to the filtered count: page 3 of 120 rows at 50 per
                // page reads 101–120.
                builder.AddContent(160, Math.Min((currentPage - 1) * pageSize + 1, filteredCount));
                builder.AddMarkupContent(161, "–");
                builder.AddContent(162, Math.Min(currentPage * pageSize, filteredCount));
                builder.AddContent(163, " of ");
                builder.AddContent(164, filteredCount);
                builder.AddMarkupContent(165, " rows\r\n                ");
                builder.CloseElement();
                builder.AddMarkupContent(166, "\r\n\r\n                ");

                builder.OpenElement(167, "div");
                builder.AddAttribute(168, "style", "display:flex; align-items:center; gap:0.3rem;");
                builder.OpenElement(169, "button");
                builder.AddAttribute(170, "class", "lv-page-btn");
                // The disabled attributes stop stepping past either end; GoToPage also clamps, so
                // a click rendered before the filter changed still lands inside the range.
                builder.AddAttribute(171, "disabled", currentPage == 1);
                builder.AddAttribute(172, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => GoToPage(1)));
                builder.AddAttribute(173, "title", "First page");
                builder.AddMarkupContent(174, "«");
                builder.CloseElement();
                builder.AddMarkupContent(175, "\r\n                    ");
                builder.OpenElement(176, "button");
                builder.AddAttribute(177, "class", "lv-page-btn");
                builder.AddAttribute(178, "disabled", currentPage == 1);
                // currentPage is read when the button is clicked, not when it was rendered,
                // because the lambda closes over the field.
                builder.AddAttribute(179, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => GoToPage(currentPage - 1)));
                builder.AddAttribute(180, "title", "Previous page");
                builder.AddMarkupContent(181, "‹");
                builder.CloseElement();
                // GetPageNumbers returns page numbers with -1 standing for a gap, which renders as
                // an ellipsis instead of a button.
                foreach (var pageNumber in GetPageNumbers(totalPages))
                {
                    var captured = pageNumber;
                    if (pageNumber == -1)
                    {
                        builder.AddMarkupContent(182, "<span style=\"padding:0 0.2rem; color:#aaa; font-size:0.85rem;\">…</span>");
                    }
                    else
                    {
                        builder.OpenElement(183, "button");
                        builder.AddAttribute(184, "class", "lv-page-btn " + (captured == currentPage ? "lv-page-btn-active" : string.Empty));
                        builder.AddAttribute(185, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => GoToPage(captured)));
                        builder.AddContent(186, captured);
                        builder.CloseElement();
                    }
                }
                builder.OpenElement(187, "button");
                builder.AddAttribute(188, "class", "lv-page-btn");
                builder.AddAttribute(189, "disabled", currentPage == totalPages);
                builder.AddAttribute(190, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => GoToPage(currentPage + 1)));
                builder.AddAttribute(191, "title", "Next page");
                builder.AddMarkupContent(192, "›");
                builder.CloseElement();
                builder.AddMarkupContent(193, "\r\n                    ");
                builder.OpenElement(194, "button");
                builder.AddAttribute(195, "class", "lv-page-btn");
                builder.AddAttribute(196, "disabled", currentPage == totalPages);
                builder.AddAttribute(197, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => GoToPage(totalPages)));
                builder.AddAttribute(198, "title", "Last page");
                builder.AddMarkupContent(199, "»");
                builder.CloseElement();
                builder.AddMarkupContent(200, "\r\n\r\n                    ");
                // The size selector lives inside the pager, so it is offered only while the
                // current size yields more than one page.
                builder.OpenElement(201, "select");
                builder.AddAttribute(202, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnPageSizeChanged));
                builder.AddAttribute(203, "style", "font-size:0.8rem; border:1px solid #ccc; border-radius:4px; padding:2px 6px; height:1.8rem; margin-left:0.5rem; color:#333;");
                foreach (var option in pageSizeOptions)
                {
                    builder.OpenElement(204, "option");
                    builder.AddAttribute(205, "value", option);
                    builder.AddAttribute(206, "selected", option == pageSize);
                    builder.AddContent(207, option);
                    builder.AddContent(208, " per page");
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();

            // Print layout
            builder.OpenElement(209, "div");
            // The print section repeats the table headings and cells but lists every filtered row,
            // with no click handlers or pagination.
            builder.AddAttribute(210, "class", "print-only");
            builder.OpenElement(211, "div");
            builder.AddAttribute(212, "class", "print-header");
            builder.OpenElement(213, "h2");
            builder.AddMarkupContent(214, "Alert Summary — ");
            builder.AddContent(215, TemplateState.CurrentTemplate?.Name ?? "");
            builder.CloseElement();
            builder.AddMarkupContent(216, "\r\n                ");
            builder.OpenElement(217, "p");
            builder.AddContent(218, "Generated ");
            // The timestamp is taken from the local clock when this render runs, so it reflects
            // the last render rather than the moment of printing.
            builder.AddContent(219, DateTime.Now.ToString("d MMM yyyy h:mm tt"));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(220, "\r\n            ");
            builder.OpenElement(221, "table");
            builder.AddAttribute(222, "class", "report-grid");
            builder.OpenElement(223, "thead");
            builder.OpenElement(224, "tr");
            builder.OpenElement(225, "th");
            builder.AddContent(226, topLevelLabel);
            builder.CloseElement();
            builder.AddMarkupContent(227, "\r\n                        ");
            builder.AddMarkupContent(228, "<th>Source</th>\r\n                        ");
            builder.AddMarkupContent(229, "<th>Analysis</th>\r\n                        ");
            builder.AddMarkupContent(230, "<th>Level</th>\r\n                        ");
            builder.AddMarkupContent(231, "<th>Detail</th>");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(232, "\r\n                ");
            builder.OpenElement(233, "tbody");
            foreach (var printRow in FilteredRows)
            {
                var detail = printRow.Detail;
                // Same color rule as the on-screen grid, applied here to the whole Detail cell.
                var color = detail.IsAlert ? detail.AlertColor : "#2e7d32";

                builder.OpenElement(234, "tr");
                builder.OpenElement(235, "td");
                builder.AddAttribute(236, "style", "font-weight:600; vertical-align:top;");
                builder.AddContent(237, printRow.TopLevelName);
                builder.CloseElement();
                builder.AddMarkupContent(238, "\r\n                            ");
                builder.OpenElement(239, "td");
                builder.AddAttribute(240, "style", "vertical-align:top; font-size:0.85rem;");
                if (!string.IsNullOrEmpty(detail.KeyFieldDisplayValue))
                    builder.AddContent(241, detail.KeyFieldDisplayValue);
                else if (!string.IsNullOrEmpty(detail.KeyFieldValue))
                    builder.AddContent(242, detail.KeyFieldValue);
                else
                    builder.AddMarkupContent(243, "<span>—</span>");
                builder.CloseElement();
                builder.AddMarkupContent(244, "\r\n                            ");
                builder.OpenElement(245, "td");
                builder.AddAttribute(246, "style", "vertical-align:top;");
                builder.AddContent(247, detail.DisplayName);
                builder.CloseElement();
                builder.AddMarkupContent(248, "\r\n                            ");
                builder.OpenElement(249, "td");
                builder.AddAttribute(250, "style", "vertical-align:top;");
                builder.AddContent(251, detail.LevelName);
                builder.CloseElement();
                builder.AddMarkupContent(252, "\r\n                            ");
                builder.OpenElement(253, "td");
                builder.AddAttribute(254, "style", "vertical-align:top; font-size:0.85rem; color:" + color + ";");
                // Same three-way choice and untriggered-check fallback as the on-screen grid,
                // without per-line styling.
                if (detail.IsCheckBased && detail.CheckResults.Any())
                {
                    var triggered = detail.CheckResults.Where(c => c.Triggered).ToList();
                    if (!triggered.Any()) triggered = detail.CheckResults;

                    foreach (var check in triggered)
                    {
                        builder.OpenElement(255, "div");
                        builder.AddMarkupContent(256, "⚠ ");
                        builder.AddContent(257, check.Summary());
                        builder.CloseElement();
                    }
                }
                else if (detail.IsCheckBased)
                {
                    builder.AddContent(258, detail.IsAlert ? "Condition triggered" : "No issues found");
                }
                else
                {
                    var delta = detail.Value2Total - detail.Value1Total;
                    var deltaStr = delta > 0 ? "+" : "";
                    builder.OpenElement(259, "span");
                    builder.AddContent(260, detail.Value1Label);
                    builder.AddContent(261, " ");
                    builder.AddContent(262, detail.Value1Total.ToString("0.#"));
                    builder.AddContent(263, " vs ");
                    builder.AddContent(264, detail.Value2Label);
                    builder.AddContent(265, " ");
                    builder.AddContent(266, detail.Value2Total.ToString("0.#"));
                    builder.AddContent(267, " (");
                    builder.AddContent(268, deltaStr + delta.ToString("0.#"));
                    builder.AddContent(269, ")");
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        // The user is resolved first; a null result sets an error message and ends loading, so
        // template state is never initialised in that case.
        var user = await AuthState.GetCurrentUserAsync();
        if (user is null)
        {
            loadError = "You must be logged in to view this report.";
            isLoading = false;
            return;
        }
        // Template state is initialised before LoadReport because LoadReport reads CurrentTemplate
        // and fetches nothing without one.
        await TemplateState.InitialiseAsync(ConfigService, user.UserKey, user.IsAdmin);
        await LoadReport();
    }

    /// <summary>
    /// Reloads everything derived from the current template and resets all filters and paging, so
    /// it serves both the first load and template switches. The first StateHasChanged lets the
    /// loading message appear before the awaits.
    /// </summary>
    private async Task LoadReport()
    {
        // With no current template nothing is fetched and loading simply ends; existing rows and
        // filters stay as they are.
        if (TemplateState.CurrentTemplate is null) { isLoading = false; return; }
        isLoading = true;
        loadError = string.Empty;
        StateHasChanged();
        try
        {
            levels = await DynamicDataService.GetTemplateLevelsAsync(TemplateState.CurrentTemplate.TemplateKey);
            if (levels.Any())
            {
                // The first level's display name labels the first column; with no levels the label
                // keeps its previous value, which is "Record" on a first load.
                topLevelLabel = levels[0].Level.DisplayName;
            }

            reportRows = await ReportService.GetAlertReportAsync(TemplateState.CurrentTemplate.TemplateKey);

            // TryAdd keeps the first color seen for each analysis name, so an analysis whose first
            // row is OK gets green even if later rows are alerts. The map is then sorted by name
            // to give the chips a stable order.
            var colorMap = new Dictionary<string, string>();
            foreach (var r in reportRows)
            {
                colorMap.TryAdd(r.Detail.DisplayName, r.Detail.IsAlert ? r.Detail.AlertColor : "#4CAF50");
            }
            availableAnalyses = colorMap
                .OrderBy(kv => kv.Key)
                .ToDictionary(kv => kv.Key, kv => kv.Value);

            // Distinct level names, sorted, feed the level dropdown; BuildRenderTree shows it only
            // when two or more remain.
            availableLevels = reportRows
                .Select(r => r.Detail.LevelName)
                .Distinct()
                .OrderBy(n => n)
                .ToList();

            // Filters from a previous template may name analyses or levels that no longer exist,
            // so they are cleared along with the page.
            selectedAnalyses.Clear();
            selectedLevel = null;
            ResetPage();
        }
        catch (Exception ex)
        {
            // On failure the error is logged with the template key, rows and chips are emptied,
            // and loadError shows a retry message; the finally block clears isLoading and
            // re-renders in both outcomes.
            Logger.LogError(ex, "AlertSummaryReport.LoadReport failed for template {TemplateKey}", TemplateState.CurrentTemplate.TemplateKey);
            reportRows = [];
            availableAnalyses = [];
            loadError = "The alert summary could not be loaded. Please try again.";
        }
        finally
        {
            isLoading = false;
            StateHasChanged();
        }
    }

    private void OnLevelFilterChanged(ChangeEventArgs e)
    {
        // An empty or null value, as sent by the All option, becomes null so FilteredRows stops
        // filtering by level.
        selectedLevel = string.IsNullOrEmpty(e.Value?.ToString()) ? null : e.Value.ToString();
        ResetPage();
    }

    /// <summary>
    /// Clicking a selected chip removes it, otherwise adds it; with several selected, rows from any
    /// of them pass.
    /// </summary>
    private void OnAnalysisToggled(string name)
    {
        if (selectedAnalyses.Contains(name))
            selectedAnalyses.Remove(name);
        else
            selectedAnalyses.Add(name);
        ResetPage();
    }

    private void ClearAnalysisFilter()
    {
        selectedAnalyses.Clear();
        ResetPage();
    }

    /// <summary>
    /// Non-numeric values and keys not among the published templates are ignored; a match becomes
    /// the current template and the report is reloaded, which also resets the filters.
    /// </summary>
    private async Task OnTemplateChanged(ChangeEventArgs e)
    {
        if (int.TryParse(e.Value?.ToString(), out var key))
        {
            var match = TemplateState.PublishedTemplates.FirstOrDefault(x => x.TemplateKey == key);
            if (match is not null)
            {
                TemplateState.SetTemplate(match);
                await LoadReport();
            }
        }
    }

    /// <summary>
    /// Stores the clicked row's top-level row, its detail and the current template key in
    /// TemplateState.PendingAlertNavigation, assigned before NavigateTo is called, then navigates
    /// to the root route; nothing happens when no template is selected.
    /// </summary>
    private void NavigateToRow(ReportRow row)
    {
        if (TemplateState.CurrentTemplate is null) return;

        TemplateState.PendingAlertNavigation = new PendingAlertNav
        {
            TopLevelRow = row.TopLevelRow,
            Detail = row.Detail,
            TemplateKey = TemplateState.CurrentTemplate.TemplateKey,
        };
        Navigation.NavigateTo("/");
    }

    /// <summary>
    /// Recomputes the page count from the current filters and clamps the request: with 3 pages, 0
    /// becomes 1 and 7 becomes 3. Math.Max(1, total) keeps the upper bound at least 1, because
    /// Math.Clamp throws when its minimum exceeds its maximum, as it would when no rows pass.
    /// </summary>
    private void GoToPage(int page)
    {
        var total = (int)Math.Ceiling(FilteredRows.Count() / (double)pageSize);
        currentPage = Math.Clamp(page, 1, Math.Max(1, total));
    }

    private void ResetPage() => currentPage = 1;

    /// <summary>
    /// Any integer from the select is accepted; the page goes back to 1 because the old page may
    /// lie past the new last page.
    /// </summary>
    private void OnPageSizeChanged(ChangeEventArgs e)
    {
        if (int.TryParse(e.Value?.ToString(), out var size))
        {
            pageSize = size;
            currentPage = 1;
        }
    }

    /// <summary>
    /// Picks the first page, the last page and the pages either side of the current one, keeps
    /// those within 1..totalPages without duplicates, sorts them, and inserts -1 wherever
    /// neighbours differ by more than one. With 10 pages and page 5 current this gives 1, -1, 4, 5,
    /// 6, -1, 10; on page 1 it gives 1, 2, -1, 10. A gap of a single page, as between 1 and 3,
    /// still gets an ellipsis rather than its number.
    /// </summary>
    private IEnumerable<int> GetPageNumbers(int totalPages)
    {
        var pages = new List<int>();
        var shown = new HashSet<int>();

        // shown.Add returns false for a number already present, which drops duplicates such as
        // page 1 being both first and current.
        void add(int p) { if (p >= 1 && p <= totalPages && shown.Add(p)) pages.Add(p); }

        add(1);
        add(currentPage - 1);
        add(currentPage);
        add(currentPage + 1);
        add(totalPages);

        pages.Sort();

        var result = new List<int>();
        for (var i = 0; i < pages.Count; i++)
        {
            if (i > 0 && pages[i] - pages[i - 1] > 1)
                result.Add(-1);
            result.Add(pages[i]);
        }
        return result;
    }

    /// <summary>
    /// Opens the browser print dialog through JS interop; what appears on paper comes from the
    /// print-only and no-print sections.
    /// </summary>
    private async Task PrintReport() => await JS.InvokeVoidAsync("window.print");

    /// <summary>
    /// Writes every filtered row, not just the current page, to a one-sheet workbook and hands it
    /// to the browser as a download. Row 1 holds bold, shaded headers and data starts at row 2; a
    /// check-based detail with results can take several spreadsheet rows, one per listed check.
    /// </summary>
    private async Task ExportExcel()
    {
        using var wb = new XLWorkbook();
        var ws = wb.Worksheets.Add("Alert Summary");

        // The columns differ from the grid: Source is replaced by Context, built from
        // ReportFieldValues, and a Status column states Alert or OK.
        var headers = new[]
        {
        topLevelLabel,
        "Analysis",
        "Level",
        "Context",
        "Condition",
        "Status"
    };
        for (var i = 0; i < headers.Length; i++)
        {
            var cell = ws.Cell(1, i + 1);
            cell.Value = headers[i];
            cell.Style.Font.Bold = true;
            cell.Style.Fill.BackgroundColor = XLColor.FromHtml("#DEEAF1");
        }

        var row = 2;
        foreach (var item in FilteredRows)
        {
            var d = item.Detail;
            var statusLabel = d.IsAlert ? "Alert" : "OK";
            // Context joins each report field as "key: value" with " | " between them, for example
            // "A: 1 | B: 2"; an empty collection gives an empty string.
            var contextStr = string.Join(" | ", d.ReportFieldValues.Select(kv => $"{kv.Key}: {kv.Value}"));

            if (d.IsCheckBased && d.CheckResults.Any())
            {
                var triggered = d.CheckResults.Where(c => c.Triggered).ToList();
                // Same fallback as the on-screen grid: with no triggered checks, each check gets
                // its own row.
                if (!triggered.Any()) triggered = d.CheckResults;

                foreach (var check in triggered)
                {
                    ws.Cell(row, 1).Value = item.TopLevelName;
                    ws.Cell(row, 2).Value = d.DisplayName;
                    ws.Cell(row, 3).Value = d.LevelName;
                    ws.Cell(row, 4).Value = contextStr;
                    ws.Cell(row, 5).Value = check.Summary();
                    ws.Cell(row, 6).Value = statusLabel;
                    row++;
                }
                // continue skips the branches below, which would otherwise add a second row for
                // the same detail.
                continue;
            }

            if (d.IsCheckBased)
            {
                ws.Cell(row, 1).Value = item.TopLevelName;
                ws.Cell(row, 2).Value = d.DisplayName;
                ws.Cell(row, 3).Value = d.LevelName;
                ws.Cell(row, 4).Value = contextStr;
                ws.Cell(row, 5).Value = d.IsAlert ? "Condition triggered" : "No issues found";
                ws.Cell(row, 6).Value = statusLabel;
                row++;
            }
            else
            {
                // The export formats with "0.##", keeping up to two decimal places where the grid
                // keeps one: totals 10 and 12.25 give "10 vs 12.25 (+2.25)".
                var delta = d.Value2Total - d.Value1Total;
                var deltaStr = delta > 0 ? "+" : "";
                var conditionStr = $"{d.Value1Label} {d.Value1Total:0.##} vs {d.Value2Label} {d.Value2Total:0.##} ({deltaStr}{delta:0.##})";

                ws.Cell(row, 1).Value = item.TopLevelName;
                ws.Cell(row, 2).Value = d.DisplayName;
                ws.Cell(row, 3).Value = d.LevelName;
                // Comparison rows leave Context blank; contextStr is written only for check-based
                // details.
                ws.Cell(row, 4).Value = string.Empty;
                ws.Cell(row, 5).Value = conditionStr;
                ws.Cell(row, 6).Value = statusLabel;
                row++;
            }
        }

        // Column widths are fitted after all rows are written, so they account for the longest
        // value in each column.
        ws.Columns().AdjustToContents();

        using var ms = new MemoryStream();
        wb.SaveAs(ms);
        // The saved workbook is passed to the triggerFileDownload JS function as a base64 string,
        // with the spreadsheet MIME type and a file name built from the local date in yyyy-MM-dd
        // form; the using declarations dispose the stream and workbook when the method returns.
        var base64 = Convert.ToBase64String(ms.ToArray());
        var fileName = $"alert-summary-{DateTime.Now:yyyy-MM-dd}.xlsx";
        await JS.InvokeVoidAsync("triggerFileDownload", base64, "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", fileName);
    }
}
