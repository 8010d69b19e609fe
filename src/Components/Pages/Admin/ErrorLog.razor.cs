/*
 * Lists application error records from the configuration database for administrators, with text
 * and date filters, paging, a confirmed delete-all action and an Excel export. The markup is built
 * by hand in BuildRenderTree, and every handler changes the filter or paging fields before calling
 * LoadEntries. LoadEntries runs the shared BuildQuery against a fresh DbContext, counts the
 * matching rows and then fetches one page of them. The export runs the same filtered query without
 * paging, so the spreadsheet holds every matching row. Stored timestamps are treated as UTC and
 * converted to the server's local time wherever they are shown.
 */
using ClosedXML.Excel;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using Microsoft.JSInterop;
using System.Globalization;
using VisualNavigator.Auth;
using VisualNavigator.ConfigModels;
using VisualNavigator.Data;
using VisualNavigator.Services;

namespace VisualNavigator.Components.Pages.Admin
{
    /// <summary>
    /// The policy guards the route, and BuildRenderTree repeats the login and admin check before it
    /// renders any data.
    /// </summary>
    [Authorize(Policy = "AdminOnly")]
    [Route("/admin/errorlog")]
    public class ErrorLog : ComponentBase
    {
        [Inject] private AppAuthStateProvider AuthState { get; set; } = null!;
        [Inject] private NavigationManager Navigation { get; set; } = null!;
        [Inject] private IJSRuntime JS { get; set; } = null!;
        /// <summary>
        /// Each load, delete and export opens its own short-lived context from this factory, so no
        /// context outlives a single operation.
        /// </summary>
        [Inject] private IDbContextFactory<ConfigDbContext> DbFactory { get; set; } = null!;
        /// <summary>
        /// EnsureLoadedAsync is awaited in OnInitializedAsync before the first load, so the Back
        /// button's tooltip text is available when it renders.
        /// </summary>
        [Inject] private TooltipTextService TooltipTextSvc { get; set; } = null!;

        /// <summary>
        /// Starts as true so that the first render, which can happen before OnInitializedAsync
        /// finishes, shows the loading text and not the empty-state message.
        /// </summary>
        private bool isLoading = true;
        /// <summary>
        /// While set, the export button is disabled and its label reads "Exporting...".
        /// </summary>
        private bool isExporting;
        /// <summary>
        /// Only controls whether the confirmation modal is rendered. Setting it does not delete
        /// anything.
        /// </summary>
        private bool showClearConfirm;
        /// <summary>
        /// The page number is 1-based. Applying, clearing or deleting resets it to 1.
        /// </summary>
        private int currentPage = 1;
        private int pageSize = 50;
        /// <summary>
        /// Holds the number of rows matching the current filters, not the number on the current
        /// page. The footer, the pager and the modal text all read it.
        /// </summary>
        private int totalCount;
        /// <summary>
        /// Empty strings and null dates mean no filter. The inputs write to these fields as they
        /// change, but the list only reloads when Apply is pressed.
        /// </summary>
        private string filterSource = "";
        private string filterTemplate = "";
        private string filterUsername = "";
        private DateTime? filterFrom;
        private DateTime? filterTo;
        /// <summary>
        /// Rounds up so a partial last page counts as a page. For example, 120 rows at 50 per page
        /// gives 2.4, which becomes 3 pages. Zero rows gives 0.
        /// </summary>
        private int totalPages => (int)Math.Ceiling((double)totalCount / pageSize);

        private List<ConfigErrorLog> entries = new();

        /// <summary>
        /// Sequence numbers are fixed literals that the renderer uses to match frames between
        /// renders. They must not depend on runtime values, and any new element needs numbers of
        /// its own.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PageTitle>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Error Log")));
            builder.CloseComponent();

            // When the user is not an admin, only the title and the denial message are emitted.
            // The early return skips the filters, the modal and the table.
            if (!AuthState.IsLoggedIn || !AuthState.IsAdmin)
            {
                builder.AddMarkupContent(3,
                    "<div class=\"login-container\"><div class=\"login-box\"><h2>Access Denied</h2>" +
                    "<p>You do not have permission to access this area.</p></div></div>");
                return;
            }

            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "admin-container");

            // Header
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "admin-page-header");
            builder.AddMarkupContent(8,
                "<div><h2>Error Log</h2>" +
                "<p class=\"admin-welcome\">Application errors encountered by users — times shown in server local time</p></div>");
            builder.OpenElement(9, "div");
            builder.OpenElement(10, "button");
            builder.AddAttribute(11, "class", "admin-btn-secondary");
            builder.AddAttribute(12, "data-tooltip", TooltipTextSvc.Get("Nav_Back"));
            builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoBack));
            builder.AddMarkupContent(14, "← Back");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // Filters
            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "class", "filter-panel-inner");
            builder.AddAttribute(18, "style", "margin-bottom:1rem;");

            builder.OpenElement(19, "div");
            builder.AddAttribute(20, "class", "filter-item");
            builder.AddMarkupContent(21, "<label>Source</label>");
            builder.OpenElement(22, "input");
            builder.AddAttribute(23, "type", "text");
            builder.AddAttribute(24, "placeholder", "e.g. Dashboard");
            builder.AddAttribute(25, "style", "width:140px;");
            builder.AddAttribute(26, "value", BindConverter.FormatValue(filterSource));
            // This is the same binder-and-value pair that @bind generates. A text input commits on
            // change, which means on blur or Enter, not on every keystroke.
            builder.AddAttribute(27, "onchange", EventCallback.Factory.CreateBinder(this, value => filterSource = value, filterSource));
            // Tells the renderer the browser updates this value attribute, so the diff does not
            // overwrite what the user typed.
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(29, "div");
            builder.AddAttribute(30, "class", "filter-item");
            builder.AddMarkupContent(31, "<label>Template</label>");
            builder.OpenElement(32, "input");
            builder.AddAttribute(33, "type", "text");
            builder.AddAttribute(34, "placeholder", "Filter by template...");
            builder.AddAttribute(35, "style", "width:160px;");
            builder.AddAttribute(36, "value", BindConverter.FormatValue(filterTemplate));
            builder.AddAttribute(37, "onchange", EventCallback.Factory.CreateBinder(this, value => filterTemplate = value, filterTemplate));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(39, "div");
            builder.AddAttribute(40, "class", "filter-item");
            builder.AddMarkupContent(41, "<label>Username</label>");
            builder.OpenElement(42, "input");
            builder.AddAttribute(43, "type", "text");
            builder.AddAttribute(44, "placeholder", "Filter by user...");
            builder.AddAttribute(45, "style", "width:140px;");
            builder.AddAttribute(46, "value", BindConverter.FormatValue(filterUsername));
            builder.AddAttribute(47, "onchange", EventCallback.Factory.CreateBinder(this, value => filterUsername = value, filterUsername));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(49, "div");
            builder.AddAttribute(50, "class", "filter-item");
            builder.AddMarkupContent(51, "<label>From</label>");
            builder.OpenElement(52, "input");
            builder.AddAttribute(53, "type", "date");
            // A date input needs the value in yyyy-MM-dd form regardless of culture. Clearing the
            // input binds back as null, which removes that bound.
            builder.AddAttribute(54, "value", BindConverter.FormatValue(filterFrom, "yyyy-MM-dd", CultureInfo.InvariantCulture));
            builder.AddAttribute(55, "onchange", EventCallback.Factory.CreateBinder(this, value => filterFrom = value, filterFrom, "yyyy-MM-dd", CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(57, "div");
            builder.AddAttribute(58, "class", "filter-item");
            builder.AddMarkupContent(59, "<label>To</label>");
            builder.OpenElement(60, "input");
            builder.AddAttribute(61, "type", "date");
            builder.AddAttribute(62, "value", BindConverter.FormatValue(filterTo, "yyyy-MM-dd", CultureInfo.InvariantCulture));
            builder.AddAttribute(63, "onchange", EventCallback.Factory.CreateBinder(this, value => filterTo = value, filterTo, "yyyy-MM-dd", CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(65, "div");
            builder.AddAttribute(66, "class", "filter-actions-row");

            builder.OpenElement(67, "button");
            builder.AddAttribute(68, "class", "admin-btn");
            // ApplyFilter also returns to page 1 before reloading.
            builder.AddAttribute(69, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ApplyFilter));
            builder.AddContent(70, "Apply");
            builder.CloseElement();

            builder.OpenElement(72, "button");
            builder.AddAttribute(73, "class", "admin-btn-secondary");
            builder.AddAttribute(74, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearFilter));
            builder.AddContent(75, "Clear");
            builder.CloseElement();

            builder.OpenElement(77, "button");
            builder.AddAttribute(78, "class", "admin-btn-danger");
            // Only opens the confirmation modal. The delete itself runs from the modal's Clear All
            // button.
            builder.AddAttribute(79, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { showClearConfirm = true; }));
            builder.AddAttribute(80, "style", "margin-left:auto;");
            builder.AddContent(81, "Clear All Errors");
            builder.CloseElement();

            builder.OpenElement(83, "button");
            builder.AddAttribute(84, "class", "lv-export-btn");
            builder.AddAttribute(85, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ExportToExcel));
            // Disabling the button during an export keeps a second click from starting an
            // overlapping export.
            builder.AddAttribute(86, "disabled", isExporting);
            builder.AddAttribute(87, "title", "Export to Excel");
            builder.AddMarkupContent(88,
                "<svg width=\"13\" height=\"13\" viewBox=\"0 0 14 14\" xmlns=\"http://www.w3.org/2000/svg\">" +
                "<rect x=\"1\" y=\"1\" width=\"12\" height=\"12\" rx=\"1.5\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.3\"></rect>" +
                "<line x1=\"7\" y1=\"4\" x2=\"7\" y2=\"10\" stroke=\"currentColor\" stroke-width=\"1.3\"></line>" +
                "<polyline points=\"4.5,7.5 7,10 9.5,7.5\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.3\"></polyline></svg> ");
            builder.AddContent(89, isExporting ? "Exporting..." : "Export");
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();

            // Clear confirmation
            if (showClearConfirm)
            {
                builder.OpenElement(90, "div");
                builder.AddAttribute(91, "class", "admin-modal-backdrop");
                builder.OpenElement(92, "div");
                builder.AddAttribute(93, "class", "admin-modal");
                builder.AddMarkupContent(94, "<h3>Clear All Errors</h3>");
                builder.OpenElement(95, "p");
                builder.AddContent(96, $"This will permanently delete all {totalCount} error log entries. This cannot be undone.");
                builder.CloseElement();
                builder.OpenElement(100, "div");
                builder.AddAttribute(101, "class", "admin-modal-actions");
                builder.OpenElement(102, "button");
                builder.AddAttribute(103, "class", "admin-btn admin-btn-danger");
                // Runs the bulk delete, closes the modal and reloads the list.
                builder.AddAttribute(104, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearAllErrors));
                builder.AddContent(105, "Clear All");
                builder.CloseElement();
                builder.OpenElement(107, "button");
                builder.AddAttribute(108, "class", "admin-btn-secondary");
                // Cancel only hides the modal and leaves the data untouched.
                builder.AddAttribute(109, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { showClearConfirm = false; }));
                builder.AddContent(110, "Cancel");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }

            // Entries
            if (isLoading)
            {
                // The loading check comes before the empty check, so a reload never shows "No
                // entries" while it is in progress.
                builder.AddMarkupContent(111, "<p>Loading...</p>");
            }
            else if (entries.Count == 0)
            {
                // Also shown when the filters match no rows.
                builder.AddMarkupContent(112, "<div class=\"admin-empty\"><p>No error log entries found.</p></div>");
            }
            else
            {
                builder.OpenElement(113, "div");
                builder.AddAttribute(114, "class", "admin-table");
                builder.OpenElement(115, "table");
                builder.AddMarkupContent(116,
                    "<thead><tr><th>Time</th><th>Source</th><th>Template</th>" +
                    "<th>Level</th><th>User</th><th>Error Message</th></tr></thead>");
                builder.OpenElement(117, "tbody");
                // Rows carry no key, so the renderer diffs them by position when the page changes.
                foreach (var entry in entries)
                {
                    builder.OpenElement(118, "tr");

                    builder.OpenElement(119, "td");
                    builder.AddAttribute(120, "style", "white-space:nowrap; font-family:var(--font-mono); font-size:0.8rem;");
                    // The stored value is converted from UTC to server local time before
                    // formatting, so the column matches the page header's wording.
                    builder.AddContent(121, ToLocalTime(entry.Timestamp).ToString("dd MMM yyyy HH:mm:ss"));
                    builder.CloseElement();

                    builder.OpenElement(123, "td");
                    builder.OpenElement(124, "span");
                    builder.AddAttribute(125, "class", "audit-badge audit-badge-danger");
                    builder.AddContent(126, entry.ErrorSource);
                    builder.CloseElement();
                    builder.CloseElement();

                    builder.OpenElement(128, "td");
                    builder.AddAttribute(129, "style", "font-size:0.85rem;");
                    // Optional columns show a dash when they are null. The export writes an empty
                    // cell instead.
                    builder.AddContent(130, entry.TemplateName ?? "—");
                    builder.CloseElement();

                    builder.OpenElement(132, "td");
                    builder.AddAttribute(133, "style", "font-size:0.85rem;");
                    builder.AddContent(134, entry.LevelName ?? "—");
                    builder.CloseElement();

                    builder.OpenElement(136, "td");
                    builder.AddAttribute(137, "style", "font-size:0.85rem;");
                    builder.AddContent(138, entry.Username ?? "—");
                    builder.CloseElement();

                    builder.OpenElement(140, "td");
                    builder.AddAttribute(141, "style", "font-family:var(--font-mono); font-size:0.8rem; color:var(--clr-text-1); word-break:break-word; max-width:480px;");
                    builder.AddContent(142, entry.ErrorMessage);
                    builder.CloseElement();

                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(143, "div");
                builder.AddAttribute(144, "class", "lv-footer");
                builder.OpenElement(145, "span");
                builder.AddAttribute(146, "class", "lv-count");
                builder.AddContent(147, $"{totalCount} entries");
                builder.CloseElement();
                // The pager only appears when there is more than one page. With 50 rows and 50 per
                // page there is no pager, while 51 rows gives "Page 1 of 2".
                if (totalCount > pageSize)
                {
                    builder.OpenElement(149, "div");
                    builder.AddAttribute(150, "class", "lv-pager");
                    builder.OpenElement(151, "button");
                    builder.AddAttribute(152, "class", "lv-page-btn");
                    builder.AddAttribute(153, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PrevPage));
                    // Disabling at the edges mirrors the guards in PrevPage and NextPage, which
                    // also refuse to leave the range.
                    builder.AddAttribute(154, "disabled", currentPage == 1);
                    builder.AddMarkupContent(155, "←");
                    builder.CloseElement();
                    builder.OpenElement(157, "span");
                    builder.AddAttribute(158, "style", "font-size:0.82rem; padding:0 0.5rem;");
                    builder.AddContent(159, $"Page {currentPage} of {totalPages}");
                    builder.CloseElement();
                    builder.OpenElement(164, "button");
                    builder.AddAttribute(165, "class", "lv-page-btn");
                    builder.AddAttribute(166, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, NextPage));
                    builder.AddAttribute(167, "disabled", currentPage >= totalPages);
                    builder.AddMarkupContent(168, "→");
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        /// <summary>
        /// Tooltip text is loaded before the entries. The framework re-renders after this
        /// completes, which replaces the loading text with the table.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            await TooltipTextSvc.EnsureLoadedAsync();
            await LoadEntries();
        }

        /// <summary>
        /// Sets the flag and calls StateHasChanged first so the loading text appears before the
        /// awaits. It then counts and pages the same filtered query. On page 3 with 50 per page it
        /// skips 100 rows and takes the next 50, newest first.
        /// </summary>
        private async Task LoadEntries()
        {
            isLoading = true;
            StateHasChanged();
            using var db = DbFactory.CreateDbContext();
            var query = BuildQuery(db);
            totalCount = await query.CountAsync();
            entries = await query
                .OrderByDescending(e => e.Timestamp)
                .Skip((currentPage - 1) * pageSize)
                .Take(pageSize)
                .ToListAsync();
            isLoading = false;
        }

        /// <summary>
        /// The query is read-only, so tracking is turned off. A Where clause is added only for each
        /// filter that is set, and empty filters add nothing. Text filters are substring matches,
        /// and the nullable columns are null-checked inside the predicate.
        /// </summary>
        private IQueryable<ConfigErrorLog> BuildQuery(ConfigDbContext db)
        {
            IQueryable<ConfigErrorLog> query = db.ErrorLogs.AsNoTracking().AsQueryable();
            if (!string.IsNullOrEmpty(filterSource))
                query = query.Where(e => e.ErrorSource.Contains(filterSource));
            if (!string.IsNullOrEmpty(filterTemplate))
                query = query.Where(e => e.TemplateName != null && e.TemplateName.Contains(filterTemplate));
            if (!string.IsNullOrEmpty(filterUsername))
                query = query.Where(e => e.Username != null && e.Username.Contains(filterUsername));
            // The From date is inclusive from local midnight of that day. ToUniversalTime treats
            // an unspecified-kind date as local time, which lines the bound up with the UTC
            // timestamps.
            if (filterFrom.HasValue)
                query = query.Where(e => e.Timestamp >= filterFrom.Value.ToUniversalTime());
            // The To bound is exclusive at the start of the following day, so every entry on the
            // chosen To day, up to 23:59:59 local time, is included.
            if (filterTo.HasValue)
                query = query.Where(e => e.Timestamp < filterTo.Value.AddDays(1).ToUniversalTime());
            return query;
        }

        /// <summary>
        /// Returns to page 1 because the old page number may exceed the page count of the new
        /// result.
        /// </summary>
        private async Task ApplyFilter() { currentPage = 1; await LoadEntries(); }
        /// <summary>
        /// Resets all five filters and the page, then reloads the unfiltered list.
        /// </summary>
        private async Task ClearFilter()
        {
            filterSource = ""; filterTemplate = ""; filterUsername = "";
            filterFrom = null; filterTo = null;
            currentPage = 1;
            await LoadEntries();
        }

        /// <summary>
        /// ExecuteDeleteAsync issues one bulk DELETE on the whole table without loading any rows
        /// and without regard to the current filters. The list is then reloaded from page 1.
        /// </summary>
        private async Task ClearAllErrors()
        {
            showClearConfirm = false;
            using var db = DbFactory.CreateDbContext();
            await db.ErrorLogs.ExecuteDeleteAsync();
            currentPage = 1;
            await LoadEntries();
        }

        /// <summary>
        /// Each handler reloads only when the move stays between 1 and totalPages. At the edges a
        /// click does nothing.
        /// </summary>
        private async Task PrevPage() { if (currentPage > 1) { currentPage--; await LoadEntries(); } }
        private async Task NextPage() { if (currentPage < totalPages) { currentPage++; await LoadEntries(); } }

        /// <summary>
        /// Sets the flag and renders at once so the button shows as disabled during the query and
        /// the workbook build. Any exception is only written to the console, and finally always
        /// re-enables the button.
        /// </summary>
        private async Task ExportToExcel()
        {
            isExporting = true;
            StateHasChanged();
            try
            {
                using var db = DbFactory.CreateDbContext();
                // This query has no Skip or Take, so the file holds every row matching the current
                // filters, newest first.
                var list = await BuildQuery(db).OrderByDescending(e => e.Timestamp).ToListAsync();

                using var workbook = new XLWorkbook();
                var ws = workbook.Worksheets.Add("Error Log");

                var headers = new[] { "Time (Local)", "Source", "Template", "Level", "User", "Error Message" };
                // Headers fill row 1, with columns counted from 1.
                for (int i = 0; i < headers.Length; i++)
                    ws.Cell(1, i + 1).Value = headers[i];
                var hr = ws.Row(1);
                hr.Style.Font.Bold = true;
                hr.Style.Fill.BackgroundColor = XLColor.FromHtml("#1E6FD9");
                hr.Style.Font.FontColor = XLColor.White;

                // Data starts on row 2 below the header. The entry at index i goes to row i + 2,
                // so the first entry lands on row 2.
                for (int i = 0; i < list.Count; i++)
                {
                    var e = list[i];
                    int r = i + 2;
                    ws.Cell(r, 1).Value = ToLocalTime(e.Timestamp).ToString("dd MMM yyyy HH:mm:ss");
                    ws.Cell(r, 2).Value = e.ErrorSource;
                    ws.Cell(r, 3).Value = e.TemplateName ?? "";
                    ws.Cell(r, 4).Value = e.LevelName ?? "";
                    ws.Cell(r, 5).Value = e.Username ?? "";
                    ws.Cell(r, 6).Value = e.ErrorMessage;
                }

                // Column widths are fitted after all rows are written so that the data, not just
                // the headers, sets each width.
                ws.Columns().AdjustToContents();
                using var stream = new MemoryStream();
                workbook.SaveAs(stream);
                // The workbook is sent to the browser as a base64 string. The JS function
                // triggerFileDownload receives it together with the xlsx MIME type and the file
                // name.
                var base64 = Convert.ToBase64String(stream.ToArray());
                // The file name uses the server's current local time, in the same zone as the Time
                // column.
                var fileName = $"ErrorLog_{DateTime.Now:yyyyMMdd_HHmmss}.xlsx";
                await JS.InvokeVoidAsync("triggerFileDownload", base64,
                    "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", fileName);
            }
            catch (Exception ex) { Console.WriteLine($"Error log export failed: {ex.Message}"); }
            finally { isExporting = false; }
        }

        /// <summary>
        /// Converts from UTC using the server's time zone, not the browser's. A user in another
        /// zone therefore sees server time.
        /// </summary>
        private DateTime ToLocalTime(DateTime utc) =>
            TimeZoneInfo.ConvertTimeFromUtc(utc, TimeZoneInfo.Local);

        private void GoBack() => Navigation.NavigateTo("/admin");
    }
}
