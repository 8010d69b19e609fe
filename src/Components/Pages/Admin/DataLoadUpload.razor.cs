/*
 * Lets a designer upload an .xlsx workbook for a dataset, check it, and stage it for schema
 * review. Selecting a file only records it. Validate copies the file into a MemoryStream; for an
 * Active dataset it then compares the stream to the approved fingerprint. Validate then validates
 * the workbook and ends by showing errors, asking an Active dataset for re-upload confirmation, or
 * calling ProceedToReview. ProceedToReview stores the stream, validation result and optional data
 * period through DataLoadService and marks the dataset PendingReview. The state fields decide
 * which panel BuildRenderTree shows, Reset clears them, and Dispose releases the stream.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using VisualNavigator.Auth;
using VisualNavigator.ConfigModels;
using VisualNavigator.Services;

namespace VisualNavigator.Components.Pages.Admin;

[Authorize(Policy = "DesignerAccess")]
[Route("/admin/dataloads/{DatasetKey:int}/upload")]
public class DataLoadUpload : ComponentBase, IDisposable
{
    private const string AccessDeniedMarkup =
        "<div class=\"login-container\"><div class=\"login-box\"><h2>Access Denied</h2>\n            <p>You do not have permission to view this page.</p></div></div>";

    [Parameter] public int DatasetKey { get; set; }
    [Inject] private AppAuthStateProvider AuthState { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private ConfigService ConfigService { get; set; } = default!;
    [Inject] private DataLoadService DataLoadService { get; set; } = default!;
    [Inject] private TooltipTextService TooltipTextSvc { get; set; } = default!;

    /// <summary>
    /// Starts true so renders before the dataset fetch completes show "Loading..." rather than
    /// "Dataset not found".
    /// </summary>
    private bool isLoading = true;
    /// <summary>
    /// True while Validate runs. It disables the validate button and changes its label to
    /// "Validating...".
    /// </summary>
    private bool isValidating = false;
    /// <summary>
    /// Set only by ProceedToReview after the upload state is stored; it switches the page to the
    /// success panel.
    /// </summary>
    private bool uploadComplete = false;
    /// <summary>
    /// Set when an Active dataset passes both the fingerprint comparison and validation.
    /// RenderUploadPanel then shows the confirm/cancel choice instead of the file form.
    /// </summary>
    private bool showReuploadConfirm = false;
    /// <summary>
    /// Empty means no error; otherwise it is shown in a banner above the panel content.
    /// </summary>
    private string errorMessage = string.Empty;

    private ConfigDataLoadDataset? dataset;

    private IBrowserFile? selectedFile;
    /// <summary>
    /// Holds the whole workbook in memory. The fingerprint comparison, the validation and the store
    /// call each rewind and read it again, without reopening the browser file.
    /// </summary>
    private MemoryStream? fileStream;

    /// <summary>
    /// Null when no date has been entered; passed through to StoreUploadStateAsync.
    /// </summary>
    private DateTime? dataPeriodDate;

    /// <summary>
    /// Set by Validate and passed on by ProceedToReview. The confirmation path depends on the value
    /// left by the earlier Validate call.
    /// </summary>
    private DataLoadService.ValidationResult? validationResult;
    private List<string> validationErrors = new();
    /// <summary>
    /// A non-empty list means the fingerprint comparison failed. RenderUploadPanel then shows the
    /// mismatch panel ahead of anything else.
    /// </summary>
    private List<string> structureDifferences = new();

    protected override async Task OnInitializedAsync()
    {
        await TooltipTextSvc.EnsureLoadedAsync();
        dataset = await ConfigService.GetDatasetAsync(DatasetKey);
        isLoading = false;
    }

    /// <summary>
    /// An empty value clears the date, and text that DateTime.TryParse rejects leaves the previous
    /// value unchanged. The date input sends yyyy-MM-dd text, which TryParse reads under the
    /// current culture.
    /// </summary>
    private void OnDataPeriodDateChanged(ChangeEventArgs e)
    {
        var val = e.Value?.ToString();
        if (string.IsNullOrEmpty(val)) { dataPeriodDate = null; return; }
        if (DateTime.TryParse(val, out var parsed)) dataPeriodDate = parsed;
    }

    /// <summary>
    /// Only records the file and clears earlier errors; nothing is read from it until Validate
    /// runs.
    /// </summary>
    private void OnFileSelected(InputFileChangeEventArgs e)
    {
        selectedFile = e.File;
        validationErrors = new();
        errorMessage = string.Empty;
    }

    private async Task Validate()
    {
        // In read-only mode the method stops here, before the file is read or any state is
        // cleared.
        if (AuthState.IsDesignerReadOnly) { errorMessage = "Read-only mode is enabled — changes cannot be saved."; return; }
        // Without a selected file nothing happens; the button is also disabled in that case.
        if (selectedFile == null) return;
        isValidating = true;
        validationErrors = new();
        errorMessage = string.Empty;
        structureDifferences = new();

        // A stream left from an earlier attempt is disposed before a fresh copy is made.
        fileStream?.Dispose();
        fileStream = new MemoryStream();
        try
        {
            // The browser stream is capped at 52428800 bytes (50 × 1024 × 1024). Reading a larger
            // file throws an IOException, which the catch below turns into an error message.
            await selectedFile.OpenReadStream(maxAllowedSize: 52428800)
                .CopyToAsync(fileStream);
        }
        catch (IOException ex)
        {
            // Only IOException is caught; isValidating is cleared so the button is usable again.
            errorMessage = $"Could not read the selected file: {ex.Message}";
            isValidating = false;
            return;
        }
        // Copying leaves the position at the end, so each reader below rewinds the stream before
        // it reads.
        fileStream.Position = 0;

        // For Active datasets, compare uploaded structure to approved fingerprint first
        if (dataset!.Status == "Active")
        {
            // The file form that triggers Validate renders only when dataset is non-null, which
            // the ! above relies on.
            fileStream.Position = 0;
            structureDifferences = await DataLoadService.CompareToFingerprintAsync(
                fileStream, DatasetKey);

            // Any reported difference ends the flow. The page then shows the mismatch list and
            // skips validation entirely.
            if (structureDifferences.Count > 0)
            {
                isValidating = false;
                return; // Designer must start over and build a new dataset
            }
        }

        fileStream.Position = 0;
        validationResult = await DataLoadService.ValidateUploadAsync(
            fileStream, DatasetKey);

        // Failed validation replaces the error list and ends the flow; the file form stays visible
        // with the errors beneath it.
        if (!validationResult.IsValid)
        {
            validationErrors = validationResult.Errors;
            isValidating = false;
            return;
        }

        // For Active datasets, show the re-upload confirmation
        if (dataset!.Status == "Active")
        {
            // Active datasets pause here for explicit confirmation. ProceedAfterConfirm later
            // resumes with the same staged stream and validation result.
            showReuploadConfirm = true;
            isValidating = false;
            return;
        }

        // Non-Active datasets go straight to staging. isValidating is cleared only afterwards, so
        // the button stays disabled while the upload is stored.
        await ProceedToReview();
        isValidating = false;
    }

    /// <summary>
    /// Handler for the confirm button. The read-only check is repeated here because it is a
    /// separate entry point from Validate.
    /// </summary>
    private async Task ProceedAfterConfirm()
    {
        if (AuthState.IsDesignerReadOnly) { errorMessage = "Read-only mode is enabled — changes cannot be saved."; return; }
        // Data is kept staged in MemoryStream — no re-upload from disk needed
        await ProceedToReview();
    }

    /// <summary>
    /// The status update runs only after StoreUploadStateAsync returns. If storing throws, the
    /// dataset keeps its previous status and uploadComplete stays false.
    /// </summary>
    private async Task ProceedToReview()
    {
        if (AuthState.IsDesignerReadOnly) { errorMessage = "Read-only mode is enabled — changes cannot be saved."; return; }
        // Both fileStream and validationResult are set by Validate before either path reaches this
        // method.
        fileStream!.Position = 0;
        await DataLoadService.StoreUploadStateAsync(
            DatasetKey, fileStream, validationResult!, dataPeriodDate);
        await ConfigService.UpdateDatasetStatusAsync(DatasetKey, "PendingReview", null);
        uploadComplete = true;
    }

    /// <summary>
    /// Returns the page to an empty file form, and disposing the stream frees the buffered
    /// workbook.
    /// </summary>
    private void Reset()
    {
        selectedFile = null;
        fileStream?.Dispose();
        fileStream = null;
        validationResult = null;
        validationErrors = new();
        structureDifferences = new();
        showReuploadConfirm = false;
        errorMessage = string.Empty;
        dataPeriodDate = null;
    }

    private void GoToReview() => Navigation.NavigateTo(
        $"/admin/dataloads/{DatasetKey}/review");

    private void GoBack() => Navigation.NavigateTo("/admin/dataloads");

    /// <summary>
    /// Both the KB and MB branches use whole-number division on the long value. For example, 1536
    /// bytes shows "1 KB" and 3145728 bytes shows "3.0 MB".
    /// </summary>
    private static string FormatSize(long bytes) => bytes switch
    {
        < 1024 => $"{bytes} B",
        < 1_048_576 => $"{bytes / 1024:N0} KB",
        _ => $"{bytes / 1_048_576:N1} MB"
    };

    /// <summary>
    /// Releases the staged stream if the user leaves part-way through the flow.
    /// </summary>
    public void Dispose()
    {
        fileStream?.Dispose();
        fileStream = null;
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Upload Workbook")));
        builder.CloseComponent();

        if (!AuthState.IsLoggedIn || !AuthState.HasDesignerAccess)
        {
            builder.AddMarkupContent(3, AccessDeniedMarkup);
            return;
        }

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "admin-container");

        // The banner is informational only. Validate, ProceedAfterConfirm and ProceedToReview each
        // check IsDesignerReadOnly themselves.
        if (AuthState.IsDesignerReadOnly)
        {
            builder.AddMarkupContent(6, "<div class=\"admin-readonly-banner\">View only — read-only Designer mode is enabled. Changes cannot be saved.</div>");
        }

        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "admin-page-header");
        builder.OpenElement(9, "div");
        builder.AddMarkupContent(10, "<h2>Upload Workbook</h2>");
        if (dataset != null)
        {
            builder.OpenElement(11, "p");
            builder.AddAttribute(12, "class", "admin-welcome");
            builder.AddContent(13, dataset.DatasetCode);
            builder.AddMarkupContent(14, " — ");
            builder.AddContent(15, dataset.Name);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(16, "\n");
        builder.OpenElement(17, "div");
        builder.OpenElement(18, "button");
        builder.AddAttribute(19, "class", "admin-btn-secondary");
        builder.AddAttribute(20, "data-tooltip", TooltipTextSvc.Get("Nav_Back"));
        builder.AddAttribute(21, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoBack));
        builder.AddMarkupContent(22, "← Back");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Loading is tested first, then a missing dataset, then completion, and only then the
        // upload panel.
        if (isLoading)
        {
            builder.AddMarkupContent(23, "<p>Loading...</p>");
        }
        else if (dataset == null)
        {
            builder.AddMarkupContent(24, "<p class=\"admin-empty\">Dataset not found.</p>");
        }
        else if (uploadComplete)
        {
            RenderUploadComplete(builder);
        }
        else
        {
            RenderUploadPanel(builder, dataset);
        }

        builder.CloseElement();
    }

    private void RenderUploadComplete(RenderTreeBuilder builder)
    {
        builder.OpenElement(25, "div");
        builder.AddAttribute(26, "class", "admin-form-panel");
        builder.AddMarkupContent(27, "<div class=\"dl-success-banner\"><strong>Workbook validated successfully.</strong></div>\n");
        builder.AddMarkupContent(28, "<p>The workbook structure has been validated. Proceed to the schema review to confirm column data types before loading.</p>\n");
        builder.OpenElement(29, "div");
        builder.AddAttribute(30, "class", "admin-modal-actions");
        builder.OpenElement(31, "button");
        builder.AddAttribute(32, "class", "admin-btn");
        builder.AddAttribute(33, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoToReview));
        builder.AddContent(34, "Review Schema & Load →");
        builder.CloseElement();
        builder.AddMarkupContent(35, "\n");
        builder.OpenElement(36, "button");
        builder.AddAttribute(37, "class", "admin-btn-secondary");
        builder.AddAttribute(38, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoBack));
        builder.AddContent(39, "Back to Data Loads");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderUploadPanel(RenderTreeBuilder builder, ConfigDataLoadDataset current)
    {
        builder.OpenElement(40, "div");
        builder.AddAttribute(41, "class", "admin-form-panel");

        // The Active notice appears only on the initial view and is hidden once a mismatch or the
        // confirmation step is showing.
        if (current.Status == "Active" && structureDifferences.Count == 0 && !showReuploadConfirm)
        {
            builder.AddMarkupContent(42, "<div class=\"dl-info-banner\">\n                        This dataset is currently <strong>Active</strong>. Uploading a new workbook will replace all existing data once you confirm and execute the load.\n                    </div>");
        }

        if (!string.IsNullOrEmpty(errorMessage))
        {
            builder.OpenElement(43, "div");
            builder.AddAttribute(44, "class", "login-error");
            builder.AddContent(45, errorMessage);
            builder.CloseElement();
        }

        // The mismatch panel takes priority over the confirmation step, which takes priority over
        // the file form.
        if (structureDifferences.Count > 0)
            RenderStructureMismatch(builder);
        else if (showReuploadConfirm)
            RenderReuploadConfirm(builder);
        else
            RenderFileForm(builder);

        // Validation errors render beneath whichever panel was chosen above. Their sequence
        // numbers 115–121 lie outside the 46–114 range used by the three sub-renderers.
        if (validationErrors.Count > 0)
        {
            builder.OpenElement(115, "div");
            builder.AddAttribute(116, "class", "dl-error-banner");
            builder.AddMarkupContent(117, "<strong>Validation failed. Please correct the following issues in the workbook:</strong>\n");
            builder.OpenElement(118, "ul");
            builder.AddAttribute(119, "class", "dl-diff-list");
            foreach (var error in validationErrors)
            {
                builder.OpenElement(120, "li");
                builder.AddContent(121, error);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Offers only Reset or leaving the page. Reset empties structureDifferences, which brings back
    /// the file form.
    /// </summary>
    private void RenderStructureMismatch(RenderTreeBuilder builder)
    {
        builder.OpenElement(46, "div");
        builder.AddAttribute(47, "class", "dl-error-banner");
        builder.AddMarkupContent(48, "<strong>Structure mismatch detected.</strong> The uploaded workbook differs from the approved schema:\n");
        builder.OpenElement(49, "ul");
        builder.AddAttribute(50, "class", "dl-diff-list");
        foreach (var difference in structureDifferences)
        {
            builder.OpenElement(51, "li");
            builder.AddContent(52, difference);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(53, "\n");
        builder.AddMarkupContent(54, "<p>Schema changes require the dataset to be deleted and recreated. Please contact your supplier to correct the workbook, or delete this dataset and start fresh.</p>");
        builder.CloseElement();
        builder.AddMarkupContent(55, "\n");

        builder.OpenElement(56, "div");
        builder.AddAttribute(57, "class", "admin-modal-actions");
        builder.OpenElement(58, "button");
        builder.AddAttribute(59, "class", "admin-btn-secondary");
        builder.AddAttribute(60, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Reset));
        builder.AddContent(61, "Try Another File");
        builder.CloseElement();
        builder.AddMarkupContent(62, "\n");
        builder.OpenElement(63, "button");
        builder.AddAttribute(64, "class", "admin-btn-secondary");
        builder.AddAttribute(65, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoBack));
        builder.AddContent(66, "Back to Data Loads");
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Confirm resumes staging through ProceedAfterConfirm, and Cancel discards the staged stream
    /// through Reset.
    /// </summary>
    private void RenderReuploadConfirm(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(67, "<div class=\"dl-info-banner\">\n                        The workbook structure matches the approved schema. Proceeding will replace all existing data for this dataset.\n                    </div>\n");
        builder.OpenElement(68, "div");
        builder.AddAttribute(69, "class", "admin-modal-actions");
        builder.OpenElement(70, "button");
        builder.AddAttribute(71, "class", "admin-btn");
        builder.AddAttribute(72, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ProceedAfterConfirm));
        builder.AddContent(73, "Confirm & Continue to Review");
        builder.CloseElement();
        builder.AddMarkupContent(74, "\n");
        builder.OpenElement(75, "button");
        builder.AddAttribute(76, "class", "admin-btn-secondary");
        builder.AddAttribute(77, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Reset));
        builder.AddContent(78, "Cancel");
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderFileForm(RenderTreeBuilder builder)
    {
        builder.OpenElement(79, "div");
        builder.AddAttribute(80, "class", "login-field");
        builder.AddMarkupContent(81, "<label>Select Workbook (.xlsx) <span class=\"admin-required\">*</span></label>\n");
        // The accept value only filters the browser's file picker; nothing here checks the
        // extension after selection.
        builder.OpenComponent<InputFile>(82);
        builder.AddComponentParameter(83, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, OnFileSelected));
        builder.AddComponentParameter(84, "accept", ".xlsx");
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(85, "div");
        builder.AddAttribute(86, "class", "login-field");
        builder.AddMarkupContent(87, "<label>Data Period <span class=\"admin-field-optional\">(optional)</span></label>\n");
        builder.OpenElement(88, "input");
        builder.AddAttribute(89, "type", "date");
        builder.AddAttribute(90, "class", "admin-input-date");
        // A date input needs yyyy-MM-dd text, so the stored date is formatted that way and null
        // renders an empty input.
        builder.AddAttribute(91, "value", dataPeriodDate?.ToString("yyyy-MM-dd") ?? "");
        builder.AddAttribute(92, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnDataPeriodDateChanged));
        builder.CloseElement();
        builder.AddMarkupContent(93, "\n");
        builder.AddMarkupContent(94, "<small class=\"admin-field-hint\">The start date of the period this data covers, e.g. 01/01/2026 for January data. Used as the X axis label on trend charts — does not affect the recorded upload date.</small>");
        builder.CloseElement();

        // The name and size come from the browser's file metadata and are shown before any bytes
        // have been read.
        if (selectedFile != null)
        {
            builder.OpenElement(95, "p");
            builder.AddAttribute(96, "class", "dl-filename");
            builder.AddContent(97, "Selected: ");
            builder.OpenElement(98, "strong");
            builder.AddContent(99, selectedFile.Name);
            builder.CloseElement();
            builder.AddContent(100, " (");
            builder.AddContent(101, FormatSize(selectedFile.Size));
            builder.AddContent(102, ")");
            builder.CloseElement();
        }

        builder.OpenElement(103, "div");
        builder.AddAttribute(104, "class", "admin-modal-actions");
        builder.OpenElement(105, "button");
        builder.AddAttribute(106, "class", "admin-btn");
        builder.AddAttribute(107, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Validate));
        // Disabled with no file or while validating, so a second click cannot start another
        // Validate during the first.
        builder.AddAttribute(108, "disabled", selectedFile == null || isValidating);
        builder.AddContent(109, isValidating ? "Validating..." : "Validate & Continue");
        builder.CloseElement();
        builder.AddMarkupContent(110, "\n");
        builder.OpenElement(111, "button");
        builder.AddAttribute(112, "class", "admin-btn-secondary");
        builder.AddAttribute(113, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoBack));
        builder.AddContent(114, "Cancel");
        builder.CloseElement();
        builder.CloseElement();
    }
}
