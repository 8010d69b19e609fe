/*
 * Builds a paged, filterable table of notes for the signed-in user, covering either the current
 * dashboard template or every published template, and exports the filtered set to an Excel file.
 * On initialisation the component resolves the user and initialises TemplateState. LoadReport then
 * pulls notes per template through BuildRowsForTemplateAsync, which attaches level names and
 * record titles, and stores the flattened rows newest first in allRows. Rendering is written
 * directly against RenderTreeBuilder: BuildRenderTree picks a loading, error, empty or content
 * view, and the content view chains BuildToolbar, BuildGrid and BuildPager. Filter, search, page
 * and expand handlers only change fields, and the lazy FilteredRows and PagedRows projections
 * recompute from allRows on every render, so no filtered copy has to be kept in sync.
 */
#pragma warning disable BL0005

namespace VisualNavigator.Components.Pages.Reports;

using ClosedXML.Excel;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using VisualNavigator.Auth;
using VisualNavigator.ConfigModels;
using VisualNavigator.Services;

/// <summary>
/// Flat list report showing all notes across one or all templates.
/// Columns: Template | Level | Title | Identifier | Author | Date | Note
/// Filterable by note level and "my notes only". Exportable to Excel.
/// </summary>
[Authorize]
[Microsoft.AspNetCore.Components.Route("/reports/notes")]
public class NotesListReport : Microsoft.AspNetCore.Components.ComponentBase
{
    /// <summary>
    /// The framework fills these injected dependencies before OnInitializedAsync runs; the null!
    /// initialisers only silence nullable warnings.
    /// </summary>
    [Microsoft.AspNetCore.Components.Inject]
    private Microsoft.Extensions.Logging.ILogger<NotesListReport> Logger { get; set; } = null!;

    [Microsoft.AspNetCore.Components.Inject]
    private IJSRuntime JS { get; set; } = null!;

    [Microsoft.AspNetCore.Components.Inject]
    private AppAuthStateProvider AuthState { get; set; } = null!;

    [Microsoft.AspNetCore.Components.Inject]
    private Microsoft.AspNetCore.Components.NavigationManager Navigation { get; set; } = null!;

    [Microsoft.AspNetCore.Components.Inject]
    private ConfigService ConfigService { get; set; } = null!;

    [Microsoft.AspNetCore.Components.Inject]
    private DynamicDataService DynamicDataService { get; set; } = null!;

    [Microsoft.AspNetCore.Components.Inject]
    private TemplateStateService TemplateState { get; set; } = null!;

    /// <summary>
    /// Notes longer than this many characters are cut in the grid and get a more/less button. A
    /// 200-character note shows its first 120 characters plus an ellipsis, while a note of exactly
    /// 120 characters shows in full with no button.
    /// </summary>
    private const int NoteTruncateLength = 120;
    /// <summary>
    /// Valueless attribute added to every element and every raw markup string below; new elements
    /// need it too so that styling keyed on it applies to them.
    /// </summary>
    private const string Scope = "b-vmr6ynhtfk";

    /// <summary>
    /// Starts true so the first render, which happens before OnInitializedAsync finishes, shows the
    /// loading message rather than the empty-state text.
    /// </summary>
    private bool isLoading = true;
    /// <summary>
    /// Non-empty text switches BuildRenderTree to the error view and is shown as-is; LoadReport
    /// clears it at the start of every load.
    /// </summary>
    private string loadError = string.Empty;

    /// <summary>
    /// Unfiltered rows for the loaded template scope, sorted newest first; every filter, count,
    /// page and export is derived from this list.
    /// </summary>
    private List<NoteRow> allRows              = new();
    /// <summary>
    /// Distinct level names present in allRows, sorted, feeding the Level dropdown; rebuilt on each
    /// load.
    /// </summary>
    private List<string>  availableLevels      = new();
    /// <summary>
    /// Null means no level filter; set from the Level dropdown and cleared on every reload.
    /// </summary>
    private string?       selectedLevel;
    private string        searchText           = string.Empty;
    private bool          myNotesOnly;
    /// <summary>
    /// False limits loading to TemplateState.CurrentTemplate; true loads every published template.
    /// </summary>
    private bool          allTemplates          = false;
    /// <summary>
    /// Set from the signed-in user during initialisation and compared with NoteRow.UserKey when the
    /// My notes only box is ticked.
    /// </summary>
    private int           currentUserKey;

    /// <summary>
    /// NoteKeys whose full text is shown. Keying by note rather than by row position lets the
    /// expanded state follow a note across pages and filter changes; LoadReport clears the set.
    /// </summary>
    private readonly HashSet<int> expandedNotes = new();

    // ── Pagination ────────────────────────────────────────────────────────────

    private int currentPage = 1;
    /// <summary>
    /// Rows per page. OnPageSizeChanged accepts any integer the select posts, and the select offers
    /// only pageSizeOptions.
    /// </summary>
    private int pageSize    = 50;
    private static readonly int[] pageSizeOptions = new[] { 25, 50, 100, 250 };

    /// <summary>
    /// The three filters combine with AND: level, then the user's own notes, then a text search.
    /// The query is lazy, so each access re-runs it over allRows; BuildToolbar, BuildPager,
    /// GoToPage, PagedRows and ExportExcel each enumerate it separately.
    /// </summary>
    private IEnumerable<NoteRow> FilteredRows
    {
        get
        {
            IEnumerable<NoteRow> q = allRows;
            if (!string.IsNullOrEmpty(selectedLevel)) q = q.Where(r => r.LevelName == selectedLevel);
            if (myNotesOnly)                          q = q.Where(r => r.UserKey == currentUserKey);
            // Whitespace-only search text is ignored. Otherwise the trimmed term matches
            // case-insensitively as a substring of any of the six text fields, so 'smith' finds an
            // Author of 'J. Smith' or a note that mentions it.
            if (!string.IsNullOrWhiteSpace(searchText))
            {
                string term = searchText.Trim();
                q = q.Where(r =>
                    r.TemplateName.Contains(term, StringComparison.OrdinalIgnoreCase) ||
                    r.LevelName.Contains(term,   StringComparison.OrdinalIgnoreCase) ||
                    r.Title.Contains(term,       StringComparison.OrdinalIgnoreCase) ||
                    r.Identifier.Contains(term,  StringComparison.OrdinalIgnoreCase) ||
                    r.Author.Contains(term,      StringComparison.OrdinalIgnoreCase) ||
                    r.NoteText.Contains(term,    StringComparison.OrdinalIgnoreCase));
            }
            return q;
        }
    }

    /// <summary>
    /// Page window over FilteredRows: with currentPage 3 and pageSize 50 it skips 100 rows and
    /// takes up to 50, giving rows 101 to 150.
    /// </summary>
    private IEnumerable<NoteRow> PagedRows =>
        FilteredRows.Skip((currentPage - 1) * pageSize).Take(pageSize);

    // ── Rendering ─────────────────────────────────────────────────────────────

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Breadcrumb bar with optional template selector
        builder.OpenElement(0, "div");
        // Each sequence number is a constant tied to its call site, and the numbers rise through
        // the class; the framework's diffing uses them to match frames between renders. Calls
        // inside loops reuse the same numbers for every item.
        builder.AddAttribute(1, "class", "breadcrumb-bar");
        builder.AddAttribute(2, Scope);
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "breadcrumb-left");
        builder.AddAttribute(5, Scope);

        builder.OpenElement(6, "span");
        builder.AddAttribute(7, "class", "breadcrumb-link");
        // Clicking the breadcrumb navigates to the root path, labelled Dashboard.
        builder.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => this.Navigation.NavigateTo("/")));
        builder.AddAttribute(9, Scope);
        builder.AddMarkupContent(10, "← Dashboard");
        builder.CloseElement();
        builder.AddMarkupContent(11, " ");
        builder.AddMarkupContent(12, "<span " + Scope + ">›</span> ");
        builder.AddMarkupContent(13, "<span " + Scope + ">Notes List</span>");

        // The template selector only renders when there is more than one published template; with
        // one or none, the report shows whatever LoadReport loaded and offers no way to switch.
        if (this.TemplateState.PublishedTemplates.Count > 1)
        {
            builder.OpenElement(14, "select");
            builder.AddAttribute(15, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, this.OnTemplateChanged));
            builder.AddAttribute(16, "style", "font-size:0.85rem; border:1px solid #ccc; border-radius:4px; padding:2px 6px; height:1.8rem; margin-left:1rem;");
            builder.AddAttribute(17, Scope);

            builder.OpenElement(18, "option");
            builder.AddAttribute(19, "value", "all");
            // Marked selected only in all-templates mode; otherwise the option matching
            // CurrentTemplate is marked in the loop below.
            builder.AddAttribute(20, "selected", this.allTemplates);
            builder.AddAttribute(21, Scope);
            builder.AddContent(22, "All dashboards");
            builder.CloseElement();

            foreach (ConfigDashboardTemplate template in this.TemplateState.PublishedTemplates)
            {
                // The null-conditional covers a missing current template, in which case no
                // template option is marked.
                bool isCurrent = !this.allTemplates
                                 && template.TemplateKey == this.TemplateState.CurrentTemplate?.TemplateKey;

                builder.OpenElement(23, "option");
                builder.AddAttribute(24, "value", template.TemplateKey);
                builder.AddAttribute(25, "selected", isCurrent);
                builder.AddAttribute(26, Scope);
                builder.AddContent(27, template.Name);
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        // These two closes end breadcrumb-left and breadcrumb-bar; the select, when rendered, was
        // already closed inside the if.
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(28, "\n\n");

        // Page body
        builder.OpenElement(29, "div");
        builder.AddAttribute(30, "style", "padding: 1.25rem 1.5rem; display:flex; flex-direction:column; height:calc(100% - 3rem); box-sizing:border-box;");
        builder.AddAttribute(31, Scope);

        // Exactly one of four views renders: loading, error, empty, or toolbar plus grid plus
        // pager. The empty check uses allRows, so filters that match nothing still show the
        // toolbar with a zero count and an empty table rather than this message.
        if (this.isLoading)
        {
            builder.AddMarkupContent(32,
                "<div style=\"display:flex; align-items:center; justify-content:center; flex:1; color:#999; font-size:0.9rem;\" "
                + Scope + ">\n            Loading notes...\n        </div>");
        }
        else if (!string.IsNullOrEmpty(this.loadError))
        {
            builder.OpenElement(33, "div");
            builder.AddAttribute(34, "style", "display:flex; align-items:center; justify-content:center; flex:1; color:#bbb; font-size:0.9rem;");
            builder.AddAttribute(35, Scope);
            // AddContent encodes the text, unlike the AddMarkupContent calls used for fixed
            // strings.
            builder.AddContent(36, this.loadError);
            builder.CloseElement();
        }
        else if (!this.allRows.Any())
        {
            builder.OpenElement(37, "div");
            builder.AddAttribute(38, "style", "display:flex; align-items:center; justify-content:center; flex:1; color:#bbb; font-size:0.9rem;");
            builder.AddAttribute(39, Scope);
            builder.AddContent(40, this.allTemplates ? "No notes found across your dashboards." : "No notes found for this template.");
            builder.CloseElement();
        }
        else
        {
            this.BuildToolbar(builder);
            this.BuildGrid(builder);
            this.BuildPager(builder);
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Renders the filter row: an optional Level select and the My notes only checkbox, then a
    /// right-aligned group with the search box, the count and the export button.
    /// </summary>
    private void BuildToolbar(RenderTreeBuilder builder)
    {
        builder.OpenElement(41, "div");
        builder.AddAttribute(42, "style", "display:flex; align-items:center; gap:0.75rem; margin-bottom:1rem; flex-wrap:wrap;");
        builder.AddAttribute(43, Scope);

        // With one level or none the Level filter could change nothing, so it is omitted.
        if (this.availableLevels.Count > 1)
        {
            builder.OpenElement(44, "div");
            builder.AddAttribute(45, "style", "display:flex; align-items:center; gap:0.35rem;");
            builder.AddAttribute(46, Scope);
            builder.AddMarkupContent(47, "<span style=\"font-size:0.8rem; color:#888; white-space:nowrap;\" " + Scope + ">Level</span>\n                    ");

            builder.OpenElement(48, "select");
            builder.AddAttribute(49, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, this.OnLevelFilterChanged));
            builder.AddAttribute(50, "style", "font-size:0.85rem; border:1px solid #ccc; border-radius:4px; padding:2px 8px; height:1.8rem; color:#333;");
            builder.AddAttribute(51, Scope);

            builder.OpenElement(52, "option");
            // The All option has an empty value, which OnLevelFilterChanged turns into null to
            // clear the level filter.
            builder.AddAttribute(53, "value");
            builder.AddAttribute(54, Scope);
            builder.AddContent(55, "All");
            builder.CloseElement();

            foreach (string level in this.availableLevels)
            {
                builder.OpenElement(56, "option");
                builder.AddAttribute(57, "value", level);
                // Marks the option that equals selectedLevel; when no level is selected no level
                // option is marked, so All, the first option, shows.
                builder.AddAttribute(58, "selected", this.selectedLevel == level);
                builder.AddAttribute(59, Scope);
                builder.AddContent(60, level);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(61, "label");
        builder.AddAttribute(62, "style", "display:flex; align-items:center; gap:0.35rem; font-size:0.85rem; color:#555; white-space:nowrap; cursor:pointer;");
        builder.AddAttribute(63, Scope);
        builder.OpenElement(64, "input");
        builder.AddAttribute(65, "type", "checkbox");
        // checked follows myNotesOnly, so a reload that resets the flag also unticks the box.
        builder.AddAttribute(66, "checked", this.myNotesOnly);
        builder.AddAttribute(67, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, this.OnMyNotesChanged));
        builder.AddAttribute(68, Scope);
        builder.CloseElement();
        builder.AddMarkupContent(69, "\n                My notes only\n            ");
        builder.CloseElement();

        builder.AddMarkupContent(70, "\n\n            ");

        builder.OpenElement(71, "div");
        builder.AddAttribute(72, "style", "margin-left:auto; display:flex; gap:0.75rem; align-items:center;");
        builder.AddAttribute(73, Scope);

        builder.OpenElement(74, "input");
        builder.AddAttribute(75, "type", "text");
        builder.AddAttribute(76, "placeholder", "Search notes…");
        // The value is written back from searchText, so a reload that clears the search also
        // clears the box. oninput fires on every keystroke, so filtering, counts and the page
        // reset happen while the user types.
        builder.AddAttribute(77, "value", this.searchText);
        builder.AddAttribute(78, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, this.OnSearchChanged));
        builder.AddAttribute(79, "style", "font-size:0.85rem; border:1px solid #ccc; border-radius:4px; padding:3px 8px; height:1.8rem; min-width:220px;");
        builder.AddAttribute(80, Scope);
        builder.CloseElement();

        builder.AddMarkupContent(81, "\n                ");

        builder.OpenElement(82, "span");
        builder.AddAttribute(83, "style", "font-size:0.8rem; color:#888; white-space:nowrap;");
        builder.AddAttribute(84, Scope);
        // Filtered count against the total loaded, for example '12 of 340 notes'; Count()
        // enumerates the lazy filter once here.
        builder.AddContent(85, this.FilteredRows.Count());
        builder.AddContent(86, " of ");
        builder.AddContent(87, this.allRows.Count);
        builder.AddContent(88, " notes");
        builder.CloseElement();

        builder.AddMarkupContent(89, "\n                ");

        builder.OpenElement(90, "button");
        builder.AddAttribute(91, "class", "report-export-btn");
        // Exports the rows that currently pass the filters, not just the visible page.
        builder.AddAttribute(92, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, this.ExportExcel));
        builder.AddAttribute(93, Scope);
        builder.AddMarkupContent(94, "↓ Export Excel");
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Only PagedRows are rendered, so the table never holds more than pageSize rows.
    /// </summary>
    private void BuildGrid(RenderTreeBuilder builder)
    {
        builder.OpenElement(95, "div");
        builder.AddAttribute(96, "class", "report-grid-wrapper");
        builder.AddAttribute(97, "style", "flex:1;");
        builder.AddAttribute(98, Scope);
        builder.OpenElement(99, "table");
        builder.AddAttribute(100, "class", "report-grid");
        builder.AddAttribute(101, Scope);

        // Header order must match the cell order below and the headers in ExportExcel, which
        // repeat the same seven names.
        string[] columns = { "Template", "Level", "Title", "Identifier", "Author", "Date", "Note" };
        // The header row is emitted as one markup string; the column names are fixed literals, so
        // nothing in it comes from note data.
        string headerCells = string.Concat(columns.Select(c => "<th " + Scope + ">" + c + "</th>"));
        builder.AddMarkupContent(102, "<thead " + Scope + "><tr " + Scope + ">" + headerCells + "</tr></thead>\n                ");

        builder.OpenElement(103, "tbody");
        builder.AddAttribute(104, Scope);

        foreach (NoteRow row in this.PagedRows)
        {
            bool expanded = this.expandedNotes.Contains(row.NoteKey);
            // isLong decides whether a toggle button appears at all. shownText is cut only while
            // the note is long and not in expandedNotes, and TrimEnd drops trailing spaces before
            // the ellipsis is added.
            bool isLong   = row.NoteText.Length > NoteTruncateLength;
            string shownText = isLong && !expanded
                ? row.NoteText.Substring(0, NoteTruncateLength).TrimEnd() + "…"
                : row.NoteText;

            builder.OpenElement(105, "tr");
            builder.AddAttribute(106, "class", "report-row");
            builder.AddAttribute(107, Scope);

            builder.OpenElement(108, "td");
            builder.AddAttribute(109, "style", "vertical-align:top; color:#555;");
            builder.AddAttribute(110, Scope);
            builder.AddContent(111, row.TemplateName);
            builder.CloseElement();
            builder.AddMarkupContent(112, "\n                            ");

            builder.OpenElement(113, "td");
            builder.AddAttribute(114, "style", "vertical-align:top; color:#666;");
            builder.AddAttribute(115, Scope);
            builder.AddContent(116, row.LevelName);
            builder.CloseElement();
            builder.AddMarkupContent(117, "\n                            ");

            builder.OpenElement(118, "td");
            builder.AddAttribute(119, "style", "vertical-align:top; font-weight:600;");
            builder.AddAttribute(120, Scope);
            // Empty titles come from records whose title lookup found nothing; a grey dash stands
            // in for them.
            if (string.IsNullOrEmpty(row.Title))
                builder.AddMarkupContent(121, "<span style=\"color:#ccc;\" " + Scope + ">—</span>");
            else
                builder.AddContent(122, row.Title);
            builder.CloseElement();
            builder.AddMarkupContent(123, "\n                            ");

            builder.OpenElement(124, "td");
            builder.AddAttribute(125, "style", "vertical-align:top; font-family:monospace; font-size:0.82rem; color:#555;");
            builder.AddAttribute(126, Scope);
            builder.AddContent(127, row.Identifier);
            builder.CloseElement();
            builder.AddMarkupContent(128, "\n                            ");

            builder.OpenElement(129, "td");
            builder.AddAttribute(130, "style", "vertical-align:top;");
            builder.AddAttribute(131, Scope);
            builder.AddContent(132, row.Author);
            builder.CloseElement();
            builder.AddMarkupContent(133, "\n                            ");

            builder.OpenElement(134, "td");
            builder.AddAttribute(135, "style", "vertical-align:top; white-space:nowrap; color:#666;");
            builder.AddAttribute(136, Scope);
            // Shown in local time as day, short month name and year. DateTime.ToLocalTime treats
            // values whose Kind is Unspecified as UTC and leaves values already marked Local
            // unchanged.
            builder.AddContent(137, row.Date.ToLocalTime().ToString("dd MMM yyyy"));
            builder.CloseElement();
            builder.AddMarkupContent(138, "\n                            ");

            builder.OpenElement(139, "td");
            builder.AddAttribute(140, "style", "vertical-align:top; max-width:420px; word-break:break-word;");
            builder.AddAttribute(141, Scope);
            // AddContent encodes the note text, so markup typed into a note shows as plain text.
            builder.AddContent(142, shownText);
            if (isLong)
            {
                // The key is copied into a local that the click lambda captures, so each button
                // toggles its own note.
                int noteKey = row.NoteKey;
                builder.OpenElement(143, "button");
                builder.AddAttribute(144, "class", "note-expand-btn");
                builder.AddAttribute(145, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => this.ToggleExpand(noteKey)));
                builder.AddAttribute(146, Scope);
                builder.AddContent(147, expanded ? "less" : "more");
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    private void BuildPager(RenderTreeBuilder builder)
    {
        // The page count rounds up, so 101 filtered rows at 50 per page give 3 pages; with one
        // page or none the pager is left out entirely.
        int filteredCount = this.FilteredRows.Count();
        int totalPages    = (int)Math.Ceiling(filteredCount / (double)this.pageSize);
        if (totalPages <= 1)
            return;

        builder.OpenElement(148, "div");
        builder.AddAttribute(149, "style", "display:flex; align-items:center; justify-content:space-between; padding-top:0.75rem; border-top:1px solid #e8e8e8; margin-top:0.5rem; flex-shrink:0;");
        builder.AddAttribute(150, Scope);

        builder.OpenElement(151, "div");
        builder.AddAttribute(152, "style", "font-size:0.8rem; color:#888;");
        builder.AddAttribute(153, Scope);
        builder.AddMarkupContent(154, "\n                    Showing ");
        // Range label: on page 3 of those 101 rows the start is min(101, 101) and the end is
        // min(150, 101), giving '101–101 of 101'. The Math.Min calls keep both ends no greater
        // than the filtered count.
        builder.AddContent(155, Math.Min((this.currentPage - 1) * this.pageSize + 1, filteredCount));
        builder.AddMarkupContent(156, "–");
        builder.AddContent(157, Math.Min(this.currentPage * this.pageSize, filteredCount));
        builder.AddContent(158, " of ");
        builder.AddContent(159, filteredCount);
        builder.AddMarkupContent(160, " notes\n                ");
        builder.CloseElement();

        builder.AddMarkupContent(161, "\n\n                ");

        builder.OpenElement(162, "div");
        builder.AddAttribute(163, "style", "display:flex; align-items:center; gap:0.3rem;");
        builder.AddAttribute(164, Scope);

        builder.OpenElement(165, "button");
        builder.AddAttribute(166, "class", "lv-page-btn");
        // First and previous are disabled on page 1, and next and last on the final page; GoToPage
        // also clamps, so a click cannot leave the valid range.
        builder.AddAttribute(167, "disabled", this.currentPage == 1);
        builder.AddAttribute(168, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => this.GoToPage(1)));
        builder.AddAttribute(169, "title", "First page");
        builder.AddAttribute(170, Scope);
        builder.AddMarkupContent(171, "«");
        builder.CloseElement();
        builder.AddMarkupContent(172, "\n                    ");

        builder.OpenElement(173, "button");
        builder.AddAttribute(174, "class", "lv-page-btn");
        builder.AddAttribute(175, "disabled", this.currentPage == 1);
        builder.AddAttribute(176, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => this.GoToPage(this.currentPage - 1)));
        builder.AddAttribute(177, "title", "Previous page");
        builder.AddAttribute(178, Scope);
        builder.AddMarkupContent(179, "‹");
        builder.CloseElement();

        // A -1 from GetPageNumbers marks a gap and renders as an ellipsis instead of a button.
        foreach (int pageNum in this.GetPageNumbers(totalPages))
        {
            if (pageNum == -1)
            {
                builder.AddMarkupContent(180, "<span style=\"padding:0 0.2rem; color:#aaa; font-size:0.85rem;\" " + Scope + ">…</span>");
                continue;
            }

            // Copied per iteration for the click lambda, so each button jumps to its own page.
            int target = pageNum;
            builder.OpenElement(181, "button");
            builder.AddAttribute(182, "class", "lv-page-btn " + (target == this.currentPage ? "lv-page-btn-active" : string.Empty));
            builder.AddAttribute(183, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => this.GoToPage(target)));
            builder.AddAttribute(184, Scope);
            builder.AddContent(185, target);
            builder.CloseElement();
        }

        builder.OpenElement(186, "button");
        builder.AddAttribute(187, "class", "lv-page-btn");
        builder.AddAttribute(188, "disabled", this.currentPage == totalPages);
        builder.AddAttribute(189, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => this.GoToPage(this.currentPage + 1)));
        builder.AddAttribute(190, "title", "Next page");
        builder.AddAttribute(191, Scope);
        builder.AddMarkupContent(192, "›");
        builder.CloseElement();
        builder.AddMarkupContent(193, "\n                    ");

        builder.OpenElement(194, "button");
        builder.AddAttribute(195, "class", "lv-page-btn");
        builder.AddAttribute(196, "disabled", this.currentPage == totalPages);
        builder.AddAttribute(197, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => this.GoToPage(totalPages)));
        builder.AddAttribute(198, "title", "Last page");
        builder.AddAttribute(199, Scope);
        builder.AddMarkupContent(200, "»");
        builder.CloseElement();
        builder.AddMarkupContent(201, "\n\n                    ");

        builder.OpenElement(202, "select");
        builder.AddAttribute(203, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, this.OnPageSizeChanged));
        builder.AddAttribute(204, "style", "font-size:0.8rem; border:1px solid #ccc; border-radius:4px; padding:2px 6px; height:1.8rem; margin-left:0.5rem; color:#333;");
        builder.AddAttribute(205, Scope);
        // Each option's selected state follows pageSize, so after a re-render the select shows the
        // size in use.
        foreach (int size in pageSizeOptions)
        {
            builder.OpenElement(206, "option");
            builder.AddAttribute(207, "value", size);
            builder.AddAttribute(208, "selected", size == this.pageSize);
            builder.AddAttribute(209, Scope);
            builder.AddContent(210, size);
            builder.AddContent(211, " per page");
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    // ── Lifecycle ──────────────────────────────────────────────────────────────

    protected override async Task OnInitializedAsync()
    {
        // A null user leaves the page showing the error message; TemplateState is not initialised
        // and nothing is loaded.
        ConfigUser? user = await this.AuthState.GetCurrentUserAsync();
        if (user is null)
        {
            this.loadError = "You must be logged in to view this report.";
            this.isLoading = false;
            return;
        }
        this.currentUserKey = user.UserKey;

        // Must run before LoadReport, which reads PublishedTemplates and CurrentTemplate from
        // TemplateState to decide which templates to query.
        await this.TemplateState.InitialiseAsync(this.ConfigService, user.UserKey, user.IsAdmin);
        await this.LoadReport();
    }

    // ── Data loading ──────────────────────────────────────────────────────────

    /// <summary>
    /// Loads notes for the current template or all templates depending on
    /// <see cref="allTemplates"/>, resolves record titles, and builds the
    /// flat <see cref="allRows"/> list.
    /// </summary>
    private async Task LoadReport()
    {
        this.isLoading  = true;
        this.loadError  = string.Empty;
        this.expandedNotes.Clear();
        // Renders the loading view before the awaits below, so switching templates replaces the
        // old table while the new data is fetched. expandedNotes is cleared because its keys
        // belonged to the previous load.
        this.StateHasChanged();

        try
        {
            // In single-template mode with no current template the list is empty, and the page
            // falls through to the no-notes message.
            List<ConfigDashboardTemplate> templates = this.allTemplates
                ? this.TemplateState.PublishedTemplates.ToList()
                : this.TemplateState.CurrentTemplate is null
                    ? new List<ConfigDashboardTemplate>()
                    : new List<ConfigDashboardTemplate> { this.TemplateState.CurrentTemplate };

            var rows = new List<NoteRow>();

            // Templates are queried one after another, each awaited before the next starts.
            foreach (ConfigDashboardTemplate template in templates)
            {
                rows.AddRange(await this.BuildRowsForTemplateAsync(template));
            }

            // Newest first; filtering and paging keep this order.
            this.allRows         = rows.OrderByDescending(r => r.Date).ToList();
            this.availableLevels = this.allRows.Select(r => r.LevelName).Distinct().OrderBy(n => n).ToList();
            // Filters and paging are reset because the level list and the row set have just
            // changed, and the old level or page may not exist in the new data.
            this.selectedLevel   = null;
            this.searchText      = string.Empty;
            this.myNotesOnly     = false;
        this.currentPage     = 1;
        }
        catch (Exception ex)
        {
            // On failure the rows are emptied and a generic message replaces the table; the
            // exception detail goes only to the log.
            this.Logger.LogError(ex,
                "NotesListReport.LoadReport failed (allTemplates={AllTemplates})",
                this.allTemplates);
            this.allRows   = new List<NoteRow>();
            this.loadError = "The notes list could not be loaded. Please try again.";
        }
        finally
        {
            // Runs on both success and failure, so the loading view never stays on screen.
            this.isLoading = false;
            this.StateHasChanged();
        }
    }

    /// <summary>
    /// Fetches all notes for a single template, resolves each record's title
    /// per level, and returns the completed row list.
    /// Records whose title cannot be resolved get an empty title.
    /// </summary>
    private async Task<List<NoteRow>> BuildRowsForTemplateAsync(ConfigDashboardTemplate template)
    {
        int templateKey = template.TemplateKey;

        List<ConfigTileNote> notes =
            await this.ConfigService.GetActiveNotesForTemplateAsync(templateKey);

        // Skips the level and title queries for a template with no notes.
        if (notes.Count == 0)
            return new List<NoteRow>();

        List<VisualNavigator.Services.DynamicLevel> levels =
            await this.DynamicDataService.GetTemplateLevelsAsync(templateKey);

        // ToDictionary throws on a duplicate LevelKey; that exception reaches the catch in
        // LoadReport, which shows the load error.
        var levelByKey = levels.ToDictionary(l => l.Level.LevelKey, l => l);

        var titlesByLevel = new Dictionary<int, Dictionary<string, string>>();
        // Notes are grouped by level so that titles are fetched once per level with distinct
        // record keys. Five notes on one level for records A, A, B, B, C produce a single lookup
        // for [A, B, C]. Levels missing from levelByKey are skipped, and their notes get no title.
        foreach (IGrouping<int, ConfigTileNote> group in notes.GroupBy(n => n.LevelKey))
        {
            if (!levelByKey.TryGetValue(group.Key, out VisualNavigator.Services.DynamicLevel? level))
                continue;
            List<string> keys = group.Select(n => n.RecordKey).Distinct().ToList();
            titlesByLevel[group.Key] =
                await this.DynamicDataService.GetRecordTitlesAsync(templateKey, level, keys);
        }

        return notes.Select(n =>
        {
            // A note whose level is not among the template's levels is labelled 'Unknown'.
            string levelName = levelByKey.TryGetValue(n.LevelKey, out VisualNavigator.Services.DynamicLevel? lv)
                               ? lv.Level.DisplayName : "Unknown";

            // The title falls back to empty when the level's lookup was skipped or the record key
            // is absent from the returned map.
            string title = titlesByLevel.TryGetValue(n.LevelKey, out Dictionary<string, string>? titles)
                           && titles.TryGetValue(n.RecordKey, out string? t)
                ? t
                : string.Empty;

            return new NoteRow(
                NoteKey:      n.NoteKey,
                UserKey:      n.UserKey,
                TemplateName: template.Name,
                LevelName:    levelName,
                Title:        title,
                Identifier:   n.RecordKey,
                Author:       n.Username,
                Date:         n.CreatedDate,
                NoteText:     n.NoteText);
        }).ToList();
    }

    // ── Event handlers ─────────────────────────────────────────────────────────

    private async Task OnTemplateChanged(Microsoft.AspNetCore.Components.ChangeEventArgs e)
    {
        // The posted value is either 'all' or a TemplateKey from one of the selector options.
        string? raw = e.Value?.ToString();

        if (raw == "all")
        {
            this.allTemplates = true;
            await this.LoadReport();
        }
        else if (int.TryParse(raw, out int key))
        {
            // A parsed key that matches no published template is ignored, and nothing reloads.
            ConfigDashboardTemplate? match = this.TemplateState.PublishedTemplates
                .FirstOrDefault(x => x.TemplateKey == key);

            if (match is not null)
            {
                this.allTemplates = false;
                // The new template is set on TemplateState before reloading because LoadReport
                // reads CurrentTemplate from it.
                this.TemplateState.SetTemplate(match);
                await this.LoadReport();
            }
        }
    }

    private async Task ExportExcel()
    {
        // The workbook and the stream are disposed when the method returns, after the download
        // call has completed.
        using var wb = new XLWorkbook();
        var ws       = wb.Worksheets.Add("Notes");

        // Same column order as the grid. Row 1 holds bold headers and data starts at row 2, since
        // ClosedXML cell indexes are 1-based.
        string[] headers = { "Template", "Level", "Title", "Identifier", "Author", "Date", "Note" };
        for (int c = 0; c < headers.Length; c++)
        {
            IXLCell cell = ws.Cell(1, c + 1);
            cell.Value                 = headers[c];
            cell.Style.Font.Bold       = true;
            cell.Style.Fill.BackgroundColor = XLColor.FromHtml("#DEEAF1");
        }

        int row = 2;
        // Exports every filtered row across all pages, with the full note text rather than the
        // truncated grid text.
        foreach (NoteRow r in this.FilteredRows)
        {
            ws.Cell(row, 1).Value = r.TemplateName;
            ws.Cell(row, 2).Value = r.LevelName;
            ws.Cell(row, 3).Value = r.Title;
            ws.Cell(row, 4).Value = r.Identifier;
            ws.Cell(row, 5).Value = r.Author;
            // The date is written as a formatted string, so Excel sees text in this column rather
            // than a date value.
            ws.Cell(row, 6).Value = r.Date.ToLocalTime().ToString("dd MMM yyyy");
            ws.Cell(row, 7).Value = r.NoteText;
            row++;
        }

        // Column widths are fitted after all rows are written; fitting earlier would size the
        // columns to the headers alone.
        ws.Columns().AdjustToContents();

        using var ms = new MemoryStream();
        wb.SaveAs(ms);
        // The whole file is sent to the browser as one base64 string, together with its MIME type
        // and file name, through the triggerFileDownload JavaScript function.
        string base64   = Convert.ToBase64String(ms.ToArray());
        // The file name carries the current local date from DateTime.Now in year-month-day form.
        string fileName = $"notes-list-{DateTime.Now:yyyy-MM-dd}.xlsx";
        await this.JS.InvokeVoidAsync("triggerFileDownload",
            base64,
            "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
            fileName);
    }

    private void OnLevelFilterChanged(Microsoft.AspNetCore.Components.ChangeEventArgs e)
    {
        // An empty value, as posted by the All option, clears the filter; any other value must
        // equal a LevelName exactly to match.
        this.selectedLevel = string.IsNullOrEmpty(e.Value?.ToString()) ? null : e.Value!.ToString();
        // Goes back to page 1 because the filtered count may now fall below the current page.
        this.ResetPage();
    }

    private void OnSearchChanged(Microsoft.AspNetCore.Components.ChangeEventArgs e)
    {
        // Stores the raw text; trimming happens in FilteredRows.
        this.searchText = e.Value?.ToString() ?? string.Empty;
        this.ResetPage();
    }

    private void OnMyNotesChanged(Microsoft.AspNetCore.Components.ChangeEventArgs e)
    {
        // A checkbox change event carries a bool; any other value is treated as unticked.
        this.myNotesOnly = e.Value is bool b && b;
        this.ResetPage();
    }

    private void ToggleExpand(int noteKey)
    {
        // HashSet.Add returns false when the key is already present, so a second click removes it
        // and each call toggles.
        if (!this.expandedNotes.Add(noteKey))
            this.expandedNotes.Remove(noteKey);
    }

    // ── Pagination methods ─────────────────────────────────────────────────────

    private void GoToPage(int page)
    {
        // Recounts the filtered rows. With zero rows the total is 0, and Math.Max keeps the upper
        // bound at 1 so the Clamp range stays valid.
        int total = (int)Math.Ceiling(this.FilteredRows.Count() / (double)this.pageSize);
        this.currentPage = Math.Clamp(page, 1, Math.Max(1, total));
    }

    private void ResetPage() => this.currentPage = 1;

    private void OnPageSizeChanged(Microsoft.AspNetCore.Components.ChangeEventArgs e)
    {
        if (int.TryParse(e.Value?.ToString(), out int size))
        {
            this.pageSize    = size;
            // Back to page 1 because the old page number may exceed the new page count; page 8 at
            // 25 per page has no counterpart when switching to 250 per page.
            this.currentPage = 1;
        }
    }

    private IEnumerable<int> GetPageNumbers(int totalPages)
    {
        var pages = new List<int>();
        var shown = new HashSet<int>();
        // add keeps a page only if it is in range and not already added, so neighbours of the
        // first or last page neither duplicate nor go out of range.
        void add(int pageNum) { if (pageNum >= 1 && pageNum <= totalPages && shown.Add(pageNum)) pages.Add(pageNum); }
        // The candidates are the first page, the current page with its two neighbours, and the
        // last page.
        add(1); add(this.currentPage - 1); add(this.currentPage); add(this.currentPage + 1); add(totalPages);
        pages.Sort();
        var result = new List<int>();
        // A -1 gap marker goes in wherever consecutive pages differ by more than one. With 10
        // pages and current page 5, the pages 1, 4, 5, 6, 10 become 1, -1, 4, 5, 6, -1, 10; on
        // page 1, the pages 1, 2, 10 become 1, 2, -1, 10.
        for (int i = 0; i < pages.Count; i++)
        {
            if (i > 0 && pages[i] - pages[i - 1] > 1) result.Add(-1);
            result.Add(pages[i]);
        }
        return result;
    }

    // ── Row record ─────────────────────────────────────────────────────────────

    /// <summary>Minimal projection used by both the grid and the Excel export.</summary>
    private record NoteRow(
        int      NoteKey,
        int      UserKey,
        string   TemplateName,
        string   LevelName,
        string   Title,
        string   Identifier,
        string   Author,
        DateTime Date,
        string   NoteText);
}
