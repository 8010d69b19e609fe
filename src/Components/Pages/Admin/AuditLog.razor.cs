/*
 * Shows an admin-only page of audit log records from the config database, newest first and fifty
 * rows to a page, with an Excel export of every matching row. The filters are event type, a
 * username substring and a local date range. Bound inputs only change the filter fields; the
 * database is read only at startup and when Apply, Clear or a pager button calls LoadEntries.
 * LoadEntries and ExportToExcel both start from BuildQuery, so the table and the spreadsheet apply
 * the same filters. Timestamps are treated as UTC in queries and converted to the server's local
 * zone only for display and export.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Authorization;
using Microsoft.JSInterop;
using Microsoft.EntityFrameworkCore;
using VisualNavigator.Auth;
using VisualNavigator.Services;
using VisualNavigator.Data;
using VisualNavigator.ConfigModels;
using ClosedXML.Excel;

namespace VisualNavigator.Components.Pages.Admin;

/// <summary>
/// The route is gated by the AdminOnly policy, and BuildRenderTree also checks AuthState itself,
/// rendering an access-denied box instead of the page when the user is not logged in or not an
/// admin.
/// </summary>
[Authorize(Policy = "AdminOnly")]
[Route("/admin/auditlog")]
public class AuditLog : ComponentBase
{
    [Inject] private AppAuthStateProvider AuthState  { get; set; } = default!;
    [Inject] private NavigationManager    Navigation { get; set; } = default!;
    [Inject] private IJSRuntime           JS         { get; set; } = default!;
    /// <summary>
    /// Each load and each export creates its own context and disposes it with await using, so no
    /// context is shared between overlapping event handlers.
    /// </summary>
    [Inject] private IDbContextFactory<ConfigDbContext> DbFactory { get; set; } = default!;
    [Inject] private TooltipTextService TooltipTextSvc { get; set; } = default!;

    /// <summary>
    /// Starts true so the first render, which happens before OnInitializedAsync finishes, shows
    /// "Loading..." instead of the empty-results message.
    /// </summary>
    private bool isLoading     = true;
    private bool isExporting   = false;
    private int  totalCount    = 0;
    /// <summary>
    /// Rounds up, so 101 entries at 50 per page give 101 / 50 = 2.02, which becomes 3 pages; zero
    /// entries give 0 pages, but the pager only renders when totalCount exceeds pageSize.
    /// </summary>
    private int  totalPages    => (int)Math.Ceiling((double)totalCount / pageSize);
    /// <summary>
    /// One-based page index; Skip in LoadEntries uses (currentPage - 1) * pageSize.
    /// </summary>
    private int  currentPage   = 1;
    private int  pageSize      = 50;

    /// <summary>
    /// An empty string or null in any of these four fields means that filter is not applied by
    /// BuildQuery. Edits take effect only on the next LoadEntries call.
    /// </summary>
    private string        filterEventType = "";
    private string        filterUsername  = "";
    private DateTime?     filterFrom      = null;
    private DateTime?     filterTo        = null;

    private List<ConfigAuditLog> entries = new();

    /// <summary>
    /// Values must equal the EventType strings stored in the log because BuildQuery compares them
    /// exactly; these labels are for the dropdown and differ in places from the shorter badge text
    /// in FormatEventType.
    /// </summary>
    private static readonly (string Value, string Label)[] EventTypeOptions =
    {
        ("LOGIN_SUCCESS",        "Login Success"),
        ("LOGIN_FAILED",         "Login Failed"),
        ("LOGIN_LOCKED",         "Login Locked"),
        ("LOGOUT",               "Logout"),
        ("PASSWORD_CHANGED",     "Password Changed"),
        ("PASSWORD_RESET",       "Password Reset"),
        ("USER_CREATED",         "User Created"),
        ("USER_DELETED",         "User Deleted"),
        ("USER_ROLE_CHANGED",    "Role Changed"),
        ("USER_UNLOCKED",        "User Unlocked"),
        ("USER_RENAMED",         "User Renamed"),
        ("DATASOURCE_CREATED",   "Data Source Created"),
        ("DATASOURCE_DELETED",   "Data Source Deleted"),
        ("DATASOURCE_MODIFIED",  "Data Source Modified"),
        ("GROUP_MEMBER_ADDED",   "Group Member Added"),
        ("GROUP_MEMBER_REMOVED", "Group Member Removed"),
        ("TEMPLATE_CREATED",     "Template Created"),
        ("TEMPLATE_DELETED",     "Template Deleted"),
        ("DATASET_LOADED",       "Dataset Loaded"),
        ("DATASET_DELETED",      "Dataset Deleted"),
    };

    /// <summary>
    /// Builds the markup by hand with fixed sequence numbers per source position; inside the loops
    /// each iteration reuses the same numbers, which is how Blazor's diff expects repeated content
    /// to be numbered.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Audit Log")));
        builder.CloseComponent();

        // Unauthenticated or non-admin users get only the page title and this message; no filters,
        // table or export button are rendered for them.
        if (!AuthState.IsLoggedIn || !AuthState.IsAdmin)
        {
            builder.AddMarkupContent(3, "<div class=\"login-container\"><div class=\"login-box\"><h2>Access Denied</h2>\n            <p>You do not have permission to access this area.</p></div></div>");
            return;
        }

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "admin-container");

        // Header
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "admin-page-header");
        builder.AddMarkupContent(8, "<div><h2>Audit Log</h2>\n                <p class=\"admin-welcome\">Authentication events and configuration changes — times shown in server local time</p></div>\n            ");
        builder.OpenElement(9, "div");
        builder.OpenElement(10, "button");
        builder.AddAttribute(11, "class", "admin-btn-secondary");
        builder.AddAttribute(12, "data-tooltip", TooltipTextSvc.Get("Nav_Back"));
        builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoBack));
        builder.AddMarkupContent(14, "← Back");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(15, "\n\n        ");

        // Filters
        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "class", "filter-panel-inner");
        builder.AddAttribute(18, "style", "margin-bottom:1rem;");

        builder.OpenElement(19, "div");
        builder.AddAttribute(20, "class", "filter-item");
        builder.AddMarkupContent(21, "<label>Event Type</label>\n                ");
        builder.OpenElement(22, "select");
        builder.AddAttribute(23, "style", "max-width:180px;");
        builder.AddAttribute(24, "value", BindConverter.FormatValue(filterEventType, (CultureInfo?)null));
        // The value attribute, this binder and SetUpdatesAttributeName together form two-way
        // binding: the browser's change event writes the chosen option back into filterEventType.
        builder.AddAttribute(25, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => filterEventType = value, filterEventType, (CultureInfo?)null));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(26, "option");
        // The "All" option carries an empty value, so choosing it sets filterEventType to "" and
        // BuildQuery skips the event-type condition.
        builder.AddAttribute(27, "value");
        builder.AddContent(28, "All");
        builder.CloseElement();
        foreach (var (value, label) in EventTypeOptions)
        {
            builder.AddMarkupContent(29, "\n                    ");
            builder.OpenElement(30, "option");
            builder.AddAttribute(31, "value", value);
            builder.AddContent(32, label);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(33, "\n            ");
        builder.OpenElement(34, "div");
        builder.AddAttribute(35, "class", "filter-item");
        builder.AddMarkupContent(36, "<label>Username</label>\n                ");
        builder.OpenElement(37, "input");
        builder.AddAttribute(38, "type", "text");
        builder.AddAttribute(39, "placeholder", "Filter by user...");
        builder.AddAttribute(40, "style", "width:140px;");
        builder.AddAttribute(41, "value", BindConverter.FormatValue(filterUsername, (CultureInfo?)null));
        builder.AddAttribute(42, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => filterUsername = value, filterUsername, (CultureInfo?)null));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(43, "\n            ");
        builder.OpenElement(44, "div");
        builder.AddAttribute(45, "class", "filter-item");
        builder.AddMarkupContent(46, "<label>From</label>\n                ");
        builder.OpenElement(47, "input");
        builder.AddAttribute(48, "type", "date");
        // Date inputs exchange values as yyyy-MM-dd, so both formatting and parsing use that
        // pattern with the invariant culture; clearing the field binds null, which removes the
        // bound.
        builder.AddAttribute(49, "value", BindConverter.FormatValue(filterFrom, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        builder.AddAttribute(50, "onchange", EventCallback.Factory.CreateBinder(this, (DateTime? value) => filterFrom = value, filterFrom, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(51, "\n            ");
        builder.OpenElement(52, "div");
        builder.AddAttribute(53, "class", "filter-item");
        builder.AddMarkupContent(54, "<label>To</label>\n                ");
        builder.OpenElement(55, "input");
        builder.AddAttribute(56, "type", "date");
        builder.AddAttribute(57, "value", BindConverter.FormatValue(filterTo, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        builder.AddAttribute(58, "onchange", EventCallback.Factory.CreateBinder(this, (DateTime? value) => filterTo = value, filterTo, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(59, "\n            ");
        builder.OpenElement(60, "div");
        builder.AddAttribute(61, "class", "filter-actions-row");
        builder.OpenElement(62, "button");
        builder.AddAttribute(63, "class", "admin-btn");
        builder.AddAttribute(64, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ApplyFilter));
        builder.AddContent(65, "Apply");
        builder.CloseElement();
        builder.AddMarkupContent(66, "\n                ");
        builder.OpenElement(67, "button");
        builder.AddAttribute(68, "class", "admin-btn-secondary");
        builder.AddAttribute(69, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearFilter));
        builder.AddContent(70, "Clear");
        builder.CloseElement();
        builder.AddMarkupContent(71, "\n                ");
        builder.OpenElement(72, "button");
        builder.AddAttribute(73, "class", "lv-export-btn");
        builder.AddAttribute(74, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ExportToExcel));
        // Disabled while an export runs so a second click cannot start a parallel export;
        // ExportToExcel re-renders right after setting the flag so this takes effect at once.
        builder.AddAttribute(75, "disabled", isExporting);
        builder.AddAttribute(76, "title", "Export to Excel");
        builder.AddMarkupContent(77, "<svg width=\"13\" height=\"13\" viewBox=\"0 0 14 14\" xmlns=\"http://www.w3.org/2000/svg\"><rect x=\"1\" y=\"1\" width=\"12\" height=\"12\" rx=\"1.5\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.3\"></rect>\n                        <line x1=\"7\" y1=\"4\" x2=\"7\" y2=\"10\" stroke=\"currentColor\" stroke-width=\"1.3\"></line>\n                        <polyline points=\"4.5,7.5 7,10 9.5,7.5\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.3\"></polyline></svg>\n                    ");
        builder.AddContent(78, isExporting ? "Exporting..." : "Export");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Results
        if (isLoading)
        {
            builder.AddMarkupContent(79, "<p>Loading...</p>");
        }
        else if (entries.Count == 0)
        {
            builder.AddMarkupContent(80, "<div class=\"admin-empty\"><p>No audit log entries found.</p></div>");
        }
        else
        {
            builder.OpenElement(81, "div");
            builder.AddAttribute(82, "class", "admin-table");
            builder.OpenElement(83, "table");
            builder.AddMarkupContent(84, "<thead><tr><th>Time</th>\n                            <th>Event</th>\n                            <th>User</th>\n                            <th>Detail</th>\n                            <th>IP Address</th></tr></thead>\n                    ");
            builder.OpenElement(85, "tbody");
            foreach (var entry in entries)
            {
                builder.OpenElement(86, "tr");

                builder.OpenElement(87, "td");
                builder.AddAttribute(88, "style", "white-space:nowrap; font-family:var(--font-mono); font-size:0.8rem;");
                // Shown in the server's local zone via ToLocalTime, matching the note in the page
                // header.
                builder.AddContent(89, ToLocalTime(entry.Timestamp).ToString("dd MMM yyyy HH:mm:ss"));
                builder.CloseElement();

                builder.AddMarkupContent(90, "\n                                ");
                builder.OpenElement(91, "td");
                builder.OpenElement(92, "span");
                // BadgeClass returns danger, info or neutral, giving classes such as "audit-badge
                // audit-badge-danger".
                builder.AddAttribute(93, "class", "audit-badge audit-badge-" + BadgeClass(entry.EventType));
                builder.AddContent(94, FormatEventType(entry.EventType));
                builder.CloseElement();
                builder.CloseElement();

                builder.AddMarkupContent(95, "\n                                ");
                builder.OpenElement(96, "td");
                builder.AddContent(97, entry.Username);
                builder.CloseElement();

                builder.AddMarkupContent(98, "\n                                ");
                builder.OpenElement(99, "td");
                builder.AddAttribute(100, "style", "font-size:0.85rem; color:var(--clr-text-3);");
                builder.AddContent(101, entry.Detail);
                builder.CloseElement();

                builder.AddMarkupContent(102, "\n                                ");
                builder.OpenElement(103, "td");
                builder.AddAttribute(104, "style", "font-size:0.8rem; color:var(--clr-text-muted);");
                builder.AddContent(105, entry.IPAddress);
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // Footer with count and pager
            builder.OpenElement(106, "div");
            builder.AddAttribute(107, "class", "lv-footer");
            builder.OpenElement(108, "span");
            builder.AddAttribute(109, "class", "lv-count");
            // totalCount is the filtered total across all pages, not the number of rows shown.
            builder.AddContent(110, totalCount);
            builder.AddContent(111, " entries");
            builder.CloseElement();
            // With 50 or fewer matching entries everything fits on one page and no pager is drawn.
            if (totalCount > pageSize)
            {
                builder.OpenElement(112, "div");
                builder.AddAttribute(113, "class", "lv-pager");
                builder.OpenElement(114, "button");
                builder.AddAttribute(115, "class", "lv-page-btn");
                builder.AddAttribute(116, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PrevPage));
                // These disabled states mirror the guards in PrevPage and NextPage, which also
                // refuse to move past the first or last page.
                builder.AddAttribute(117, "disabled", currentPage == 1);
                builder.AddMarkupContent(118, "←");
                builder.CloseElement();
                builder.AddMarkupContent(119, "\n                        ");
                builder.OpenElement(120, "span");
                builder.AddAttribute(121, "style", "font-size:0.82rem; padding:0 0.5rem;");
                builder.AddContent(122, "Page ");
                builder.AddContent(123, currentPage);
                builder.AddContent(124, " of ");
                builder.AddContent(125, totalPages);
                builder.CloseElement();
                builder.AddMarkupContent(126, "\n                        ");
                builder.OpenElement(127, "button");
                builder.AddAttribute(128, "class", "lv-page-btn");
                builder.AddAttribute(129, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, NextPage));
                builder.AddAttribute(130, "disabled", currentPage >= totalPages);
                builder.AddMarkupContent(131, "→");
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Tooltip text is awaited first so the Back button's tooltip is available when the loaded
    /// entries trigger the next render.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await TooltipTextSvc.EnsureLoadedAsync();
        await LoadEntries();
    }

    private async Task LoadEntries()
    {
        // The explicit StateHasChanged makes "Loading..." appear while the queries run; the final
        // re-render after isLoading is cleared comes from Blazor finishing the lifecycle method or
        // event handler that awaited this task.
        isLoading = true;
        StateHasChanged();

        await using var db = DbFactory.CreateDbContext();
        var query = BuildQuery(db);

        // Counting and paging run as two separate queries on the same filtered IQueryable. For
        // example, page 3 skips 100 rows and takes the next 50.
        totalCount = await query.CountAsync();
        entries = await query
            .OrderByDescending(a => a.Timestamp)
            .Skip((currentPage - 1) * pageSize)
            .Take(pageSize)
            .ToListAsync();

        isLoading = false;
    }

    /// <summary>
    /// Composes only the active filters onto a no-tracking query and returns it unexecuted, leaving
    /// ordering and paging to the caller. AsNoTracking fits because the rows are only displayed or
    /// exported.
    /// </summary>
    private IQueryable<ConfigAuditLog> BuildQuery(ConfigDbContext db)
    {
        var query = db.AuditLogs.AsNoTracking().AsQueryable();

        if (!string.IsNullOrEmpty(filterEventType))
            query = query.Where(a => a.EventType == filterEventType);

        if (!string.IsNullOrEmpty(filterUsername))
            query = query.Where(a => a.Username.Contains(filterUsername));

        // The picked date is midnight with unspecified kind, which ToUniversalTime treats as local
        // time. In a UTC+2 zone, From midnight becomes 22:00 UTC on the previous day, so the bound
        // follows the local calendar day.
        if (filterFrom.HasValue)
            query = query.Where(a => a.Timestamp >= filterFrom.Value.ToUniversalTime());

        // Exclusive bound at the next local midnight, so the whole To day is included; setting
        // From and To to the same date selects exactly that local day.
        if (filterTo.HasValue)
            query = query.Where(a => a.Timestamp < filterTo.Value.AddDays(1).ToUniversalTime());

        return query;
    }

    /// <summary>
    /// Resets to page 1 because the old page number may lie beyond the new filtered total.
    /// </summary>
    private async Task ApplyFilter() { currentPage = 1; await LoadEntries(); }
    /// <summary>
    /// Clears every filter and returns to page 1, then reloads; the bound inputs show the blank
    /// values on the next render.
    /// </summary>
    private async Task ClearFilter()
    {
        filterEventType = "";
        filterUsername  = "";
        filterFrom      = null;
        filterTo        = null;
        currentPage     = 1;
        await LoadEntries();
    }

    /// <summary>
    /// Both methods check the bound before changing the page, so a stray click at either end does
    /// nothing and does not reload.
    /// </summary>
    private async Task PrevPage() { if (currentPage > 1) { currentPage--; await LoadEntries(); } }
    private async Task NextPage() { if (currentPage < totalPages) { currentPage++; await LoadEntries(); } }

    /// <summary>
    /// Exports all rows matching the current filters, ignoring paging, as an .xlsx built in memory.
    /// The file is passed base64-encoded to the JavaScript function triggerFileDownload with its
    /// MIME type and name. Any exception is written to the console, and finally always re-enables
    /// the button.
    /// </summary>
    private async Task ExportToExcel()
    {
        isExporting = true;
        // Renders "Exporting..." and disables the button before the potentially long query and
        // workbook build begin.
        StateHasChanged();

        try
        {
            await using var db = DbFactory.CreateDbContext();
            // Uses the same ordering as the table, newest first, so the sheet reads like the page.
            var query = BuildQuery(db).OrderByDescending(a => a.Timestamp);
            var data = await query.ToListAsync();

            using var workbook = new XLWorkbook();
            var ws = workbook.Worksheets.Add("Audit Log");

            ws.Cell(1,1).Value = "Time (Local)";
            ws.Cell(1,2).Value = "Event Type";
            ws.Cell(1,3).Value = "User";
            ws.Cell(1,4).Value = "Detail";
            ws.Cell(1,5).Value = "IP Address";

            // Styles the whole first row, so the header look extends past the five used columns.
            var hdr = ws.Row(1);
            hdr.Style.Font.Bold        = true;
            hdr.Style.Fill.BackgroundColor = XLColor.FromHtml("#1E6FD9");
            hdr.Style.Font.FontColor   = XLColor.White;

            for (int i = 0; i < data.Count; i++)
            {
                var r = data[i];
                // ClosedXML rows are one-based and row 1 holds the headers, so data index 0 goes
                // to row 2.
                int row = i + 2;
                ws.Cell(row, 1).Value = ToLocalTime(r.Timestamp).ToString("dd MMM yyyy HH:mm:ss");
                // Writes the raw event code, not the badge label from FormatEventType, so the
                // sheet keeps the stored values.
                ws.Cell(row, 2).Value = r.EventType;
                ws.Cell(row, 3).Value = r.Username;
                // Null Detail or IPAddress becomes an empty cell value.
                ws.Cell(row, 4).Value = r.Detail ?? "";
                ws.Cell(row, 5).Value = r.IPAddress ?? "";
            }

            // Sizes columns after all rows are written so widths fit the longest content.
            ws.Columns().AdjustToContents();

            using var stream = new MemoryStream();
            workbook.SaveAs(stream);
            var base64 = Convert.ToBase64String(stream.ToArray());
            // The name uses the server's local clock, matching the local times inside the sheet.
            var fileName = $"AuditLog_{DateTime.Now:yyyyMMdd_HHmmss}.xlsx";
            await JS.InvokeVoidAsync("triggerFileDownload", base64,
                "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", fileName);
        }
        catch (Exception ex)
        {
            // A failure is logged to the server console only; the page shows no error and the
            // button is re-enabled by the finally block.
            Console.WriteLine($"Audit log export failed: {ex.Message}");
        }
        finally
        {
            isExporting = false;
        }
    }

    /// <summary>
    /// Converts to the server's local zone, not the browser's, so viewers in other zones see server
    /// local time.
    /// </summary>
    private DateTime ToLocalTime(DateTime utc) => TimeZoneInfo.ConvertTimeFromUtc(utc, TimeZoneInfo.Local);

    /// <summary>
    /// Gives shorter badge text than the dropdown labels, for example "DS Created" for data
    /// sources; any code not listed is shown unchanged.
    /// </summary>
    private string FormatEventType(string eventType) => eventType switch
    {
        "LOGIN_SUCCESS"       => "Login",
        "LOGIN_FAILED"        => "Login Failed",
        "LOGIN_LOCKED"        => "Locked",
        "LOGOUT"              => "Logout",
        "PASSWORD_CHANGED"    => "Password Changed",
        "PASSWORD_RESET"      => "Password Reset",
        "USER_CREATED"        => "User Created",
        "USER_DELETED"        => "User Deleted",
        "USER_ROLE_CHANGED"   => "Role Changed",
        "USER_UNLOCKED"       => "User Unlocked",
        "USER_RENAMED"        => "User Renamed",
        "DATASOURCE_CREATED"  => "DS Created",
        "DATASOURCE_DELETED"  => "DS Deleted",
        "DATASOURCE_MODIFIED" => "DS Modified",
        "GROUP_MEMBER_ADDED"  => "Group Added",
        "GROUP_MEMBER_REMOVED"=> "Group Removed",
        "TEMPLATE_CREATED"    => "Template Created",
        "TEMPLATE_DELETED"    => "Template Deleted",
        "DATASET_LOADED"      => "Dataset Loaded",
        "DATASET_DELETED"     => "Dataset Deleted",
        _ => eventType
    };

    /// <summary>
    /// Failed or locked logins and all deletions map to danger, and sign-in and sign-out to
    /// neutral. The two info arms give the same class and differ only in grouping. Unknown codes
    /// fall back to neutral.
    /// </summary>
    private string BadgeClass(string eventType) => eventType switch
    {
        "LOGIN_FAILED" or "LOGIN_LOCKED"                          => "danger",
        "USER_DELETED" or "DATASOURCE_DELETED"
            or "TEMPLATE_DELETED" or "DATASET_DELETED"           => "danger",
        "LOGIN_SUCCESS" or "LOGOUT"                               => "neutral",
        "USER_CREATED" or "USER_RENAMED" or "DATASOURCE_CREATED"
            or "GROUP_MEMBER_ADDED" or "PASSWORD_CHANGED"
            or "TEMPLATE_CREATED" or "USER_UNLOCKED"
            or "PASSWORD_RESET" or "DATASET_LOADED"             => "info",
        "USER_ROLE_CHANGED" or "DATASOURCE_MODIFIED"
            or "GROUP_MEMBER_REMOVED"                            => "info",
        _                                                         => "neutral"
    };

    /// <summary>
    /// The false arguments mean client-side navigation without a forced reload and a new history
    /// entry rather than replacing the current one.
    /// </summary>
    private void GoBack() => Navigation.NavigateTo("/admin", false, false);
}
