/*
 * Shows a read-only view of one data-load dataset: its status, when it was last executed, and for
 * each sheet the source sheet name, target table, join to its parent and a table of columns with
 * data and SQL types. OnInitializedAsync loads tooltip text and then the dataset by the DatasetKey
 * route value. Only when that dataset exists does it also load the dataset's sheets and columns.
 * BuildRenderTree renders either access-denied markup or the page, which holds a loading message,
 * a not-found message or the structure. RenderSheet runs once per sheet and filters the shared
 * column list down to that sheet.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using VisualNavigator.Auth;
using VisualNavigator.ConfigModels;
using VisualNavigator.Services;

namespace VisualNavigator.Components.Pages.Admin;

/// <summary>
/// The route only matches an integer segment. The policy and the AuthState check in BuildRenderTree
/// must both pass for the structure to show.
/// </summary>
[Authorize(Policy = "DesignerAccess")]
[Route("/admin/dataloads/{DatasetKey:int}/structure")]
public class DataLoadStructure : ComponentBase
{
    /// <summary>
    /// Added as raw markup in place of the whole page body when the user is not logged in or lacks
    /// designer access.
    /// </summary>
    private const string AccessDeniedMarkup =
        "<div class=\"login-container\"><div class=\"login-box\"><h2>Access Denied</h2>\n            <p>You do not have permission to view this page.</p></div></div>";

    [Parameter] public int DatasetKey { get; set; }
    [Inject] private AppAuthStateProvider AuthState { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private ConfigService ConfigService { get; set; } = default!;
    [Inject] private DataLoadService DataLoadService { get; set; } = default!;
    [Inject] private TooltipTextService TooltipTextSvc { get; set; } = default!;

    /// <summary>
    /// Starts true so that a render before OnInitializedAsync finishes its awaits shows
    /// "Loading..." rather than "Dataset not found".
    /// </summary>
    private bool isLoading = true;

    /// <summary>
    /// Null both while loading and when no dataset matches DatasetKey; isLoading tells the two
    /// cases apart.
    /// </summary>
    private ConfigDataLoadDataset? dataset;
    private List<ConfigDataLoadSheet> sheets = new();
    /// <summary>
    /// Holds every column of the dataset across all sheets; RenderSheet selects each sheet's share
    /// by SheetKey.
    /// </summary>
    private List<ConfigDataLoadColumn> columns = new();

    protected override async Task OnInitializedAsync()
    {
        // Awaited first so that TooltipTextSvc.Get has text available when the back button
        // renders.
        await TooltipTextSvc.EnsureLoadedAsync();

        dataset = await ConfigService.GetDatasetAsync(DatasetKey);
        // Sheets and columns are fetched only for an existing dataset; otherwise both stay empty
        // lists.
        if (dataset != null)
        {
            sheets  = await ConfigService.GetSheetsForDatasetAsync(DatasetKey);
            columns = await ConfigService.GetColumnsForDatasetAsync(DatasetKey);
        }
        // Cleared only after every fetch has completed, so the next render shows either the
        // structure or the not-found message.
        isLoading = false;
    }

    private void GoBack() => Navigation.NavigateTo("/admin/dataloads");

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The title comes before the access check, so the denied page gets it too.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Dataset Structure")));
        builder.CloseComponent();

        // Returning here skips the container div that is otherwise opened below and closed at the
        // end of the method.
        if (!AuthState.IsLoggedIn || !AuthState.HasDesignerAccess)
        {
            builder.AddMarkupContent(3, AccessDeniedMarkup);
            return;
        }

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "admin-container");

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "admin-page-header");
        builder.OpenElement(8, "div");
        builder.AddMarkupContent(9, "<h2>Dataset Structure</h2>");
        // The subtitle reads "code — name" and appears only once the dataset is known.
        if (dataset != null)
        {
            builder.OpenElement(10, "p");
            builder.AddAttribute(11, "class", "admin-welcome");
            builder.AddContent(12, dataset.DatasetCode);
            builder.AddMarkupContent(13, " — ");
            builder.AddContent(14, dataset.Name);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(15, "\n");
        builder.OpenElement(16, "div");
        builder.OpenElement(17, "button");
        builder.AddAttribute(18, "class", "admin-btn-secondary");
        builder.AddAttribute(19, "data-tooltip", TooltipTextSvc.Get("Nav_Back"));
        builder.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoBack));
        builder.AddMarkupContent(21, "← Back");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // isLoading must be checked before the null test, because dataset is also null while
        // loading.
        if (isLoading)
        {
            builder.AddMarkupContent(22, "<p>Loading...</p>");
        }
        else if (dataset == null)
        {
            builder.AddMarkupContent(23, "<p class=\"admin-empty\">Dataset not found.</p>");
        }
        else
        {
            builder.OpenElement(24, "div");
            builder.AddAttribute(25, "class", "dl-structure-meta");
            builder.OpenElement(26, "span");
            builder.AddMarkupContent(27, "<strong>Status:</strong> ");
            builder.AddContent(28, dataset.Status);
            builder.CloseElement();
            builder.AddMarkupContent(29, "\n");
            builder.OpenElement(30, "span");
            builder.AddMarkupContent(31, "<strong>Last Executed:</strong> ");
            // Day, abbreviated month name, four-digit year and 24-hour time. The month name
            // follows the current culture. An em dash stands in when the dataset has no execution
            // recorded.
            builder.AddContent(32, dataset.LastExecutedDate.HasValue
                ? dataset.LastExecutedDate.Value.ToString("dd MMM yyyy HH:mm")
                : "—");
            builder.CloseElement();
            builder.CloseElement();

            // Sheets render in the order ConfigService returned them.
            foreach (var sheet in sheets)
                RenderSheet(builder, sheet);
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Renders one sheet as a header describing its source and target, followed by a table of its
    /// columns.
    /// </summary>
    private void RenderSheet(RenderTreeBuilder builder, ConfigDataLoadSheet sheet)
    {
        // Columns are matched on SheetKey and ordered by ColumnOrder. A sheet with no matching
        // columns still gets its header and an empty table body.
        var sheetColumns = columns
            .Where(c => c.SheetKey == sheet.SheetKey)
            .OrderBy(c => c.ColumnOrder)
            .ToList();

        builder.OpenElement(33, "div");
        builder.AddAttribute(34, "class", "dl-review-sheet");

        builder.OpenElement(35, "div");
        builder.AddAttribute(36, "class", "dl-review-sheet-header");
        builder.OpenElement(37, "strong");
        builder.AddContent(38, sheet.FriendlyName);
        builder.CloseElement();
        builder.AddMarkupContent(39, "\n");
        builder.OpenElement(40, "span");
        builder.AddAttribute(41, "class", "dl-review-sheet-sub");
        builder.AddMarkupContent(42, "\n(");
        builder.AddContent(43, sheet.SheetName);
        builder.AddMarkupContent(44, " → ");
        builder.OpenElement(45, "code");
        // The target is shown with a fixed "dbo." prefix; a PhysicalTableName of Sales displays as
        // dbo.Sales.
        builder.AddContent(46, "dbo.");
        builder.AddContent(47, sheet.PhysicalTableName);
        builder.CloseElement();
        builder.AddMarkupContent(48, ")\n");
        // A root sheet gets a badge; every other sheet shows its join as ParentJoinColumn →
        // ChildJoinColumn.
        if (sheet.IsRootSheet)
        {
            builder.AddMarkupContent(49, "<span class=\"dl-root-badge\">Root</span>");
        }
        else
        {
            builder.OpenElement(50, "span");
            builder.AddAttribute(51, "class", "dl-join-info");
            builder.AddMarkupContent(52, "\njoins on ");
            builder.OpenElement(53, "code");
            builder.AddContent(54, sheet.ParentJoinColumn);
            builder.CloseElement();
            builder.AddMarkupContent(55, " → ");
            builder.OpenElement(56, "code");
            builder.AddContent(57, sheet.ChildJoinColumn);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(58, "\n\n");

        builder.OpenElement(59, "div");
        builder.AddAttribute(60, "class", "admin-table dl-review-table");
        builder.OpenElement(61, "table");
        builder.AddMarkupContent(62, "<thead><tr><th>Column</th>\n<th>Data Type</th>\n<th>SQL Type</th></tr></thead>\n");
        builder.OpenElement(63, "tbody");
        foreach (var column in sheetColumns)
        {
            builder.OpenElement(64, "tr");
            builder.OpenElement(65, "td");
            builder.AddContent(66, column.ColumnName);
            builder.CloseElement();
            builder.AddMarkupContent(67, "\n");
            builder.OpenElement(68, "td");
            builder.AddContent(69, column.DataType);
            builder.CloseElement();
            builder.AddMarkupContent(70, "\n");
            builder.OpenElement(71, "td");
            builder.OpenElement(72, "code");
            // The SQL type is not stored on the column; DataLoadService.ToSqlType derives it from
            // DataType for each row at render time.
            builder.AddContent(73, DataLoadService.ToSqlType(column.DataType));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }
}
