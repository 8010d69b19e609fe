/*
 * Renders the schema-review step of a data load. It shows the column types inferred from an
 * uploaded workbook, lets the user override them, and then runs the load. OnInitializedAsync
 * fetches the dataset, pulls the file bytes, validation result and data period date that
 * DataLoadService holds for the dataset key, and rebuilds the schema review from those bytes.
 * BuildRenderTree picks one of five views, checked in this order: loading, dataset missing, no
 * upload state, load complete, or the editable review. The type selects write straight into the
 * review's column objects, and ConfirmAndLoad passes that same object to ExecuteLoadAsync and
 * writes an audit entry on success.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using VisualNavigator.Auth;
using VisualNavigator.Services;
using VisualNavigator.ConfigModels;
using static VisualNavigator.Services.DataLoadService;

namespace VisualNavigator.Components.Pages.Admin;

/// <summary>
/// The ":int" constraint means only integer segments match this route, and the matched value fills
/// DatasetKey.
/// </summary>
[Authorize(Policy = "DesignerAccess")]
[Route("/admin/dataloads/{DatasetKey:int}/review")]
public class DataLoadReview : ComponentBase
{
    /// <summary>
    /// This key is used to fetch the dataset, look up the upload state, run the load, fill the
    /// audit detail and build the upload link.
    /// </summary>
    [Parameter] public int DatasetKey { get; set; }

    [Inject] private AppAuthStateProvider AuthState { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private ConfigService ConfigService { get; set; } = default!;
    [Inject] private DataLoadService DataLoadService { get; set; } = default!;
    [Inject] private AuditService AuditService { get; set; } = default!;

    /// <summary>
    /// This flag starts as true so that a render happening while OnInitializedAsync is still
    /// awaiting shows "Loading..." and not "Dataset not found", since dataset is still null at that
    /// point.
    /// </summary>
    private bool isLoading = true;
    private bool isExecuting;
    private bool loadComplete;
    /// <summary>
    /// This is set when the service holds no bytes or no validation result for this key, for
    /// example when the page is opened without a prior upload.
    /// </summary>
    private bool noState;
    private string errorMessage = string.Empty;

    private ConfigDataLoadDataset? dataset;
    private SchemaReviewDataset? schemaReview;
    private ValidationResult? validationResult;
    /// <summary>
    /// The bytes are kept for the page's lifetime so that ConfirmAndLoad can open a fresh stream;
    /// the stream used during initialization is disposed right after BuildSchemaReview.
    /// </summary>
    private byte[]? fileBytes;
    private DateTime? dataPeriodDate;
    /// <summary>
    /// Holds the names of the sheets that are currently collapsed. It starts empty, so every sheet
    /// is expanded at first. Because it is keyed by SheetName, sheets that share a name toggle
    /// together.
    /// </summary>
    private HashSet<string> collapsedSheets = new();

    [Inject] private TooltipTextService TooltipTextSvc { get; set; } = default!;
    protected override async Task OnInitializedAsync()
    {
        await TooltipTextSvc.EnsureLoadedAsync();
        // When no dataset is found, the upload state is never read and noState stays false, so the
        // render shows "Dataset not found".
        dataset = await ConfigService.GetDatasetAsync(DatasetKey);
        if (dataset != null)
        {
            // Both the bytes and the validation result must be present for the review to be built.
            // The saved date may be null and is passed on unchanged to the load.
            var (bytes, result, savedDate) = DataLoadService.GetUploadState(DatasetKey);
            if (bytes == null || result == null)
            {
                noState = true;
            }
            else
            {
                fileBytes        = bytes;
                validationResult = result;
                dataPeriodDate   = savedDate;
                // The using declaration disposes this stream when the else block ends.
                using var ms = new MemoryStream(fileBytes);
                // The review's column objects carry both InferredType and ConfirmedType, and the
                // select boxes below edit ConfirmedType in place.
                schemaReview = DataLoadService.BuildSchemaReview(ms, validationResult);
            }
        }
        isLoading = false;
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Schema Review")));
        builder.CloseComponent();

        // This view renders the denial box unless the user is logged in and IsAdmin is true. The
        // check applies on top of the DesignerAccess policy on the route.
        if (!AuthState.IsLoggedIn || !AuthState.IsAdmin)
        {
            builder.AddMarkupContent(3, "<div class=\"login-container\"><div class=\"login-box\"><h2>Access Denied</h2>\n            <p>You do not have permission to view this page.</p></div></div>");
            return;
        }

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "admin-container");

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "admin-page-header");
        builder.OpenElement(8, "div");
        builder.AddMarkupContent(9, "<h2>Schema Review</h2>");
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
        builder.AddMarkupContent(15, "\n            ");
        builder.OpenElement(16, "div");
        builder.OpenElement(17, "button");
        builder.AddAttribute(18, "class", "admin-btn-secondary");
        builder.AddAttribute(19, "data-tooltip", TooltipTextSvc.Get("Nav_Back"));
        builder.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoBack));
        builder.AddMarkupContent(21, "← Back");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // The order of these branches matters. Loading and a missing dataset take precedence, and
        // loadComplete is tested before schemaReview so that a finished load replaces the review.
        if (isLoading)
        {
            builder.AddMarkupContent(22, "<p>Loading...</p>");
        }
        else if (dataset == null)
        {
            builder.AddMarkupContent(23, "<p class=\"admin-empty\">Dataset not found.</p>");
        }
        else if (noState)
        {
            builder.OpenElement(24, "div");
            builder.AddAttribute(25, "class", "admin-form-panel");
            builder.AddMarkupContent(26, "<p>No uploaded workbook found for this dataset. Please upload the workbook first.</p>\n                ");
            builder.OpenElement(27, "div");
            builder.AddAttribute(28, "class", "admin-modal-actions");
            builder.OpenElement(29, "button");
            builder.AddAttribute(30, "class", "admin-btn");
            builder.AddAttribute(31, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoToUpload));
            builder.AddContent(32, "Go to Upload");
            builder.CloseElement();
            builder.AddMarkupContent(33, "\n                    ");
            builder.OpenElement(34, "button");
            builder.AddAttribute(35, "class", "admin-btn-secondary");
            builder.AddAttribute(36, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoBack));
            builder.AddContent(37, "Back to Data Loads");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        else if (loadComplete)
        {
            builder.OpenElement(38, "div");
            builder.AddAttribute(39, "class", "admin-form-panel");
            builder.OpenElement(40, "div");
            builder.AddAttribute(41, "class", "dl-success-banner");
            builder.AddMarkupContent(42, "<strong>Data loaded successfully.</strong> Dataset ");
            builder.AddContent(43, dataset.DatasetCode);
            builder.AddMarkupContent(44, " is now Active.\n                ");
            builder.CloseElement();

            // The warnings are read from the service after ExecuteLoadAsync has run. The count
            // chooses singular or plural: one warning renders "1 data quality notice:", and three
            // render "3 data quality notices:".
            var warnings = DataLoadService.LoadWarnings;
            if (warnings.Count > 0)
            {
                builder.OpenElement(45, "div");
                builder.AddAttribute(46, "class", "dl-info-banner");
                builder.AddAttribute(47, "style", "margin-top:0.75rem;");
                builder.OpenElement(48, "strong");
                builder.AddContent(49, warnings.Count);
                builder.AddContent(50, " data quality ");
                builder.AddContent(51, warnings.Count == 1 ? "notice" : "notices");
                builder.AddContent(52, ":");
                builder.CloseElement();
                builder.AddMarkupContent(53, "\n                        ");
                builder.OpenElement(54, "ul");
                builder.AddAttribute(55, "class", "dl-diff-list");
                foreach (var warning in warnings)
                {
                    builder.OpenElement(56, "li");
                    builder.AddContent(57, warning);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.AddMarkupContent(58, "\n                        Data was loaded successfully, but the items above indicate cells where values were stored in an unexpected format and required fallback parsing. Review the source workbook if this is unexpected.\n                    ");
                builder.CloseElement();
            }

            builder.AddMarkupContent(59, "<p>The dataset tables are now available for configuration as data sources in Visual Navigator.</p>\n                ");
            builder.OpenElement(60, "div");
            builder.AddAttribute(61, "class", "admin-modal-actions");
            builder.OpenElement(62, "button");
            builder.AddAttribute(63, "class", "admin-btn-secondary");
            builder.AddAttribute(64, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoBack));
            builder.AddContent(65, "Back to Data Loads");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        else if (schemaReview != null)
        {
            builder.AddMarkupContent(66, "<div class=\"dl-review-intro\"><p>Review the inferred column types below. Correct any types that are wrong before confirming — particularly codes or reference numbers that should be <strong>Text</strong> even if they look like numbers.</p>\n                <p>Once you confirm, the tables will be created and data loaded. This cannot be undone without deleting the dataset.</p></div>");

            if (!string.IsNullOrEmpty(errorMessage))
            {
                builder.OpenElement(67, "div");
                builder.AddAttribute(68, "class", "login-error");
                builder.AddContent(69, errorMessage);
                builder.CloseElement();
            }

            // Frames inside this loop reuse the same sequence numbers on every pass, which Blazor
            // allows. Rows are then matched by their position in the list.
            foreach (var sheet in schemaReview.Sheets)
            {
                var isCollapsed = collapsedSheets.Contains(sheet.SheetName);

                builder.OpenElement(70, "div");
                builder.AddAttribute(71, "class", "dl-review-sheet");
                builder.OpenElement(72, "div");
                builder.AddAttribute(73, "class", "dl-review-sheet-header");
                // C# foreach gives each pass its own sheet variable, so each header's lambda
                // toggles its own sheet.
                builder.AddAttribute(74, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleSheet(sheet.SheetName)));
                builder.OpenElement(75, "span");
                builder.AddAttribute(76, "class", "dl-review-sheet-toggle");
                builder.AddContent(77, isCollapsed ? "▸" : "▾");
                builder.CloseElement();
                builder.AddMarkupContent(78, "\n                        ");
                builder.OpenElement(79, "strong");
                builder.AddContent(80, sheet.FriendlyName);
                builder.CloseElement();
                if (sheet.IsMerged)
                    builder.AddMarkupContent(81, "<span class=\"dl-merged-badge\">merged</span>");
                builder.OpenElement(82, "span");
                builder.AddAttribute(83, "class", "dl-review-sheet-sub");
                builder.AddContent(84, "(");
                // The column count is followed by an "s" unless it is exactly one, giving "(1
                // column)" or "(4 columns)".
                builder.AddContent(85, sheet.Columns.Count);
                builder.AddContent(86, " column");
                builder.AddContent(87, sheet.Columns.Count == 1 ? "" : "s");
                builder.AddContent(88, ")");
                builder.CloseElement();
                builder.CloseElement();

                if (!isCollapsed)
                {
                    builder.OpenElement(89, "div");
                    builder.AddAttribute(90, "class", "admin-table dl-review-table");
                    builder.OpenElement(91, "table");
                    builder.AddMarkupContent(92, "<thead><tr><th>Column</th>\n                                        <th>Inferred Type</th>\n                                        <th>Confirmed Type</th>\n                                        <th>Sample Value</th></tr></thead>\n                                ");
                    builder.OpenElement(93, "tbody");

                    foreach (var col in sheet.Columns)
                    {
                        // The discriminator styling wins over the changed styling. A row counts as
                        // changed when the two type strings differ, so picking the inferred type
                        // again removes the highlight.
                        var rowClass = col.IsDiscriminator ? "dl-row-discriminator"
                                     : col.ConfirmedType != col.InferredType ? "dl-row-changed"
                                     : "";

                        builder.OpenElement(94, "tr");
                        builder.AddAttribute(95, "class", rowClass);

                        builder.OpenElement(96, "td");
                        builder.AddContent(97, col.ColumnName);
                        if (col.IsDiscriminator)
                            builder.AddMarkupContent(98, "<span class=\"dl-discriminator-hint\"> — source sheet column</span>");
                        builder.CloseElement();
                        builder.AddMarkupContent(99, "\n                                            ");

                        builder.OpenElement(100, "td");
                        builder.AddAttribute(101, "class", "dl-type-inferred");
                        builder.AddContent(102, col.InferredType);
                        builder.CloseElement();
                        builder.AddMarkupContent(103, "\n                                            ");

                        builder.OpenElement(104, "td");
                        // The discriminator column gets no select box. It is shown fixed as Text,
                        // and this page offers no way to change its type.
                        if (col.IsDiscriminator)
                        {
                            builder.AddMarkupContent(105, "<span class=\"dl-type-locked\">Text</span>");
                        }
                        else
                        {
                            builder.OpenElement(106, "select");
                            builder.AddAttribute(107, "class", "dl-type-select");
                            builder.AddAttribute(108, "value", BindConverter.FormatValue(col.ConfirmedType));
                            // The binder writes the chosen option into col.ConfirmedType on the
                            // shared schemaReview object, which is the same object ConfirmAndLoad
                            // later hands to ExecuteLoadAsync.
                            builder.AddAttribute(109, "onchange", EventCallback.Factory.CreateBinder(this, value => col.ConfirmedType = value, col.ConfirmedType));
                            builder.SetUpdatesAttributeName("value");
                            builder.OpenElement(110, "option");
                            builder.AddAttribute(111, "value", "Text");
                            builder.AddContent(112, "Text");
                            builder.CloseElement();
                            builder.AddMarkupContent(113, "\n                                                        ");
                            builder.OpenElement(114, "option");
                            builder.AddAttribute(115, "value", "Integer");
                            builder.AddContent(116, "Integer");
                            builder.CloseElement();
                            builder.AddMarkupContent(117, "\n                                                        ");
                            builder.OpenElement(118, "option");
                            builder.AddAttribute(119, "value", "Decimal");
                            builder.AddContent(120, "Decimal");
                            builder.CloseElement();
                            builder.AddMarkupContent(121, "\n                                                        ");
                            builder.OpenElement(122, "option");
                            builder.AddAttribute(123, "value", "Date");
                            builder.AddContent(124, "Date");
                            builder.CloseElement();
                            builder.AddMarkupContent(125, "\n                                                        ");
                            builder.OpenElement(126, "option");
                            builder.AddAttribute(127, "value", "Boolean");
                            builder.AddContent(128, "Boolean");
                            builder.CloseElement();
                            builder.CloseElement();
                        }
                        builder.CloseElement();
                        builder.AddMarkupContent(129, "\n                                            ");

                        builder.OpenElement(130, "td");
                        builder.AddAttribute(131, "class", "dl-sample-value");
                        builder.AddContent(132, col.SampleValue);
                        builder.CloseElement();

                        builder.CloseElement();
                    }

                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                }

                builder.CloseElement();
            }

            builder.OpenElement(133, "div");
            builder.AddAttribute(134, "class", "dl-review-actions");
            builder.OpenElement(135, "button");
            builder.AddAttribute(136, "class", "admin-btn");
            builder.AddAttribute(137, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmAndLoad));
            // Both action buttons are disabled during execution, which keeps a second load or a
            // navigation from starting mid-load.
            builder.AddAttribute(138, "disabled", isExecuting);
            builder.AddContent(139, isExecuting ? "Loading data..." : "Confirm & Load Data");
            builder.CloseElement();
            builder.AddMarkupContent(140, "\n                ");
            builder.OpenElement(141, "button");
            builder.AddAttribute(142, "class", "admin-btn-secondary");
            builder.AddAttribute(143, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoToUpload));
            builder.AddAttribute(144, "disabled", isExecuting);
            builder.AddMarkupContent(145, "\n                    ← Re-upload Workbook\n                ");
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Each call flips the sheet between collapsed and expanded, and the next render shows the
    /// matching arrow and table.
    /// </summary>
    private void ToggleSheet(string sheetName)
    {
        if (collapsedSheets.Contains(sheetName))
            collapsedSheets.Remove(sheetName);
        else
            collapsedSheets.Add(sheetName);
    }

    private async Task ConfirmAndLoad()
    {
        // There is nothing to load unless initialization produced all three values. The confirm
        // button is only rendered when schemaReview is set.
        if (fileBytes == null || validationResult == null || schemaReview == null) return;
        isExecuting   = true;
        errorMessage  = string.Empty;
        try
        {
            // Each attempt opens a new stream over the kept bytes, so a retry after a failure
            // reads the workbook from the start.
            using var ms = new MemoryStream(fileBytes);
            await DataLoadService.ExecuteLoadAsync(
                ms, DatasetKey, validationResult, schemaReview,
                AuthState.CurrentUser?.UserKey ?? 0,
                dataPeriodDate);
            // loadComplete is set and the audit entry is written only after ExecuteLoadAsync
            // returns without throwing. The entry's username falls back to "unknown".
            loadComplete = true;
            var username = AuthState.CurrentUser?.Username ?? "unknown";
            AuditService.Log("DATASET_LOADED", username, $"DatasetKey: {DatasetKey}");
        }
        catch (Exception ex)
        {
            // On failure, the message is shown above the sheets and the review stays editable, so
            // types can be changed and the load confirmed again.
            errorMessage = "Load failed: " + ex.Message;
        }
        // This is reset after either outcome, which re-enables the buttons.
        isExecuting = false;
    }

    /// <summary>
    /// Sends the user back to the upload page for this dataset key, where a new workbook can
    /// replace the stored upload state.
    /// </summary>
    private void GoToUpload() => Navigation.NavigateTo($"/admin/dataloads/{DatasetKey}/upload");
    private void GoBack()     => Navigation.NavigateTo("/admin/dataloads");
}
