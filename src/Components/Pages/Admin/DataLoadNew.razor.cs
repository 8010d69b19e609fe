/*
 * Renders an admin page that creates a dataset record and then downloads an Excel template for it.
 * The render output depends on the created flag: before creation it shows a name and description
 * form, and afterwards a success panel that offers a second download. Create checks the input and
 * the session, asks ConfigService for a new dataset code, saves the dataset, and then stores the
 * key, code and trimmed name. TriggerDownload and DownloadAgain both read those stored values.
 * TriggerDownload gets the workbook bytes from DataLoadService and passes them, base64-encoded, to
 * a browser-side JavaScript function, and each download that completes is recorded against the
 * saved key.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using VisualNavigator.Auth;
using VisualNavigator.Services;
using VisualNavigator.ConfigModels;

namespace VisualNavigator.Components.Pages.Admin;

/// <summary>
/// The policy gates the route, and BuildRenderTree checks the login and designer flags again so
/// that it renders an access-denied box instead of the form.
/// </summary>
[Authorize(Policy = "DesignerAccess")]
[Route("/admin/dataloads/new")]
public class DataLoadNew : ComponentBase
{
    /// <summary>
    /// These fields are bound to the two text inputs through change binders, so they update when
    /// the browser fires its change event (usually when the input loses focus), not on each
    /// keystroke.
    /// </summary>
    private string name = string.Empty;
    private string description = string.Empty;
    /// <summary>
    /// Any non-empty text here is shown above the form. Create clears it at the start of each
    /// attempt, after the read-only check.
    /// </summary>
    private string errorMessage = string.Empty;
    /// <summary>
    /// While this is true the create button is disabled and its label reads "Creating...", which
    /// keeps repeat clicks from starting a second create during the awaits.
    /// </summary>
    private bool isSaving;
    /// <summary>
    /// Once this is set to true, the page shows the success panel instead of the form, and nothing
    /// in this class sets it back to false.
    /// </summary>
    private bool created;
    /// <summary>
    /// The key, code and trimmed name are captured only after the save succeeds. The template is
    /// stamped with the code and name, and the key identifies the row whose template downloads are
    /// recorded.
    /// </summary>
    private int createdKey;
    private string createdCode = string.Empty;
    private string createdName = string.Empty;

    [Inject] private AppAuthStateProvider AuthState { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private ConfigService ConfigService { get; set; } = default!;
    [Inject] private DataLoadService DataLoadService { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;

    [Inject] private TooltipTextService TooltipTextSvc { get; set; } = default!;
    /// <summary>
    /// Loads the tooltip texts that the back button's data-tooltip attribute reads through Get.
    /// Blazor renders the page again once this task completes.
    /// </summary>
    protected override async Task OnInitializedAsync() => await TooltipTextSvc.EnsureLoadedAsync();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The integer in each builder call is a sequence number that Blazor's diffing uses to
        // match frames between renders. Each number must stay fixed for its place in the code, so
        // new elements get new numbers rather than renumbering the existing ones.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "New Dataset")));
        builder.CloseComponent();

        if (!AuthState.IsLoggedIn || !AuthState.HasDesignerAccess)
        {
            builder.AddMarkupContent(3, "<div class=\"login-container\"><div class=\"login-box\"><h2>Access Denied</h2>\n            <p>You do not have permission to view this page.</p></div></div>");
            return;
        }

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "admin-container");

        // The banner only warns the user. Create enforces read-only mode on its own before it
        // saves anything.
        if (AuthState.IsDesignerReadOnly)
            builder.AddMarkupContent(6, "<div class=\"admin-readonly-banner\">View only — read-only Designer mode is enabled. Changes cannot be saved.</div>");

        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "admin-page-header");
        builder.AddMarkupContent(9, "<div><h2>New Dataset</h2>\n                <p class=\"admin-welcome\">Create a new dataset and generate a pre-stamped Excel template for your supplier</p></div>\n            ");
        builder.OpenElement(10, "div");
        builder.OpenElement(11, "button");
        builder.AddAttribute(12, "class", "admin-btn-secondary");
        builder.AddAttribute(13, "data-tooltip", TooltipTextSvc.Get("Nav_Back"));
        builder.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoBack));
        builder.AddMarkupContent(15, "← Back");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // A single flag chooses between the entry form and the post-creation panel, so the two are
        // never rendered together.
        if (!created)
        {
            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "class", "admin-form-panel");

            if (!string.IsNullOrEmpty(errorMessage))
            {
                builder.OpenElement(18, "div");
                builder.AddAttribute(19, "class", "login-error");
                builder.AddContent(20, errorMessage);
                builder.CloseElement();
            }

            builder.OpenElement(21, "div");
            builder.AddAttribute(22, "class", "login-field");
            builder.AddMarkupContent(23, "<label>Dataset Name <span class=\"admin-required\">*</span></label>\n                    ");
            builder.OpenElement(24, "input");
            builder.AddAttribute(25, "type", "text");
            builder.AddAttribute(26, "placeholder", "e.g. 2026 Sales Data");
            builder.AddAttribute(27, "maxlength", "200");
            // FormatValue and CreateBinder together are the manual form of two-way binding: the
            // value attribute shows the field, and the change event writes the new string back.
            // SetUpdatesAttributeName tells the renderer that the browser changes "value" itself.
            builder.AddAttribute(28, "value", BindConverter.FormatValue(name));
            builder.AddAttribute(29, "onchange", EventCallback.Factory.CreateBinder(this, value => name = value, name));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(30, "\n\n                ");

            builder.OpenElement(31, "div");
            builder.AddAttribute(32, "class", "login-field");
            builder.AddMarkupContent(33, "<label>Description</label>\n                    ");
            builder.OpenElement(34, "input");
            builder.AddAttribute(35, "type", "text");
            builder.AddAttribute(36, "placeholder", "Optional — helps administrators identify this dataset later");
            builder.AddAttribute(37, "maxlength", "500");
            builder.AddAttribute(38, "value", BindConverter.FormatValue(description));
            builder.AddAttribute(39, "onchange", EventCallback.Factory.CreateBinder(this, value => description = value, description));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(40, "\n\n                ");

            builder.OpenElement(41, "div");
            builder.AddAttribute(42, "class", "admin-modal-actions");
            builder.OpenElement(43, "button");
            builder.AddAttribute(44, "class", "admin-btn");
            builder.AddAttribute(45, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Create));
            // The button is disabled while isSaving is true, so it cannot be pressed again until
            // Create finishes.
            builder.AddAttribute(46, "disabled", isSaving);
            builder.AddContent(47, isSaving ? "Creating..." : "Create & Download Template");
            builder.CloseElement();
            builder.AddMarkupContent(48, "\n                    ");
            builder.OpenElement(49, "button");
            builder.AddAttribute(50, "class", "admin-btn-secondary");
            builder.AddAttribute(51, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoBack));
            builder.AddContent(52, "Cancel");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(53, "div");
            builder.AddAttribute(54, "class", "admin-form-panel");
            builder.OpenElement(55, "div");
            builder.AddAttribute(56, "class", "dl-success-banner");
            builder.OpenElement(57, "strong");
            builder.AddContent(58, "Dataset ");
            builder.AddContent(59, createdCode);
            builder.AddContent(60, " created successfully.");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(61, "\n\n                ");
            builder.AddMarkupContent(62, "<p>The template workbook has been downloaded. Hand it to your data supplier and ask them to:</p>\n\n                ");
            builder.AddMarkupContent(63, "<ol class=\"dl-instructions\"><li>Fill in the <strong>Header</strong> sheet — report name, sheet names, table names, and join definitions.</li>\n                    <li>Add their data sheets to the workbook, matching the names declared in the Header.</li>\n                    <li>Return the completed workbook to you for upload.</li></ol>\n\n                ");
            builder.AddMarkupContent(64, "<p class=\"dl-note\">The template contains an <strong>Instructions</strong> sheet with full guidance for the supplier.</p>\n\n                ");

            builder.OpenElement(65, "div");
            builder.AddAttribute(66, "class", "admin-modal-actions");
            builder.OpenElement(67, "button");
            builder.AddAttribute(68, "class", "admin-btn");
            builder.AddAttribute(69, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DownloadAgain));
            builder.AddContent(70, "Download Template Again");
            builder.CloseElement();
            builder.AddMarkupContent(71, "\n                    ");
            builder.OpenElement(72, "button");
            builder.AddAttribute(73, "class", "admin-btn-secondary");
            builder.AddAttribute(74, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoBack));
            builder.AddContent(75, "Back to Data Loads");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    private async Task Create()
    {
        // The read-only check runs before errorMessage is cleared, so its message replaces any
        // earlier error.
        if (AuthState.IsDesignerReadOnly) { errorMessage = "Read-only mode is enabled — changes cannot be saved."; return; }
        errorMessage = string.Empty;

        // Names that are empty or only whitespace are rejected. The stored name is trimmed, so "
        // Q1 Sales  " is saved as "Q1 Sales".
        if (string.IsNullOrWhiteSpace(name))
        { errorMessage = "Please enter a dataset name."; return; }

        var currentUser = AuthState.CurrentUser;
        if (currentUser == null)
        { errorMessage = "Session expired — please log in again."; return; }

        // Nothing resets this flag if code generation or the save throws, so the button would stay
        // in its "Creating..." state.
        isSaving = true;

        // The generated code becomes both the dataset's DatasetCode and the prefix of the
        // downloaded file's name.
        var code = await ConfigService.GenerateDatasetCodeAsync();
        // A description that is blank or only whitespace is stored as null rather than as an empty
        // string. Any other description is trimmed.
        var dataset = new ConfigDataLoadDataset
        {
            DatasetCode      = code,
            Name             = name.Trim(),
            Description      = string.IsNullOrWhiteSpace(description) ? null : description.Trim(),
            CreatedByUserKey = currentUser.UserKey
        };

        // These three fields are set only after CreateDatasetAsync returns, because
        // TriggerDownload reads the code and name from them.
        createdKey  = await ConfigService.CreateDatasetAsync(dataset);
        createdCode = code;
        createdName = name.Trim();

        // If TriggerDownload throws, RecordTemplateDownloadAsync is skipped, so only downloads
        // that completed are recorded. In either case the method goes on to show the success
        // panel.
        try
        {
            await TriggerDownload();
            await ConfigService.RecordTemplateDownloadAsync(createdKey);
        }
        catch (Exception)
        {
            // The dataset is already saved; "Download Template Again" can retry the download.
        }

        // The form flips to the success panel only here, after the save and the download attempt
        // have both finished.
        isSaving = false;
        created  = true;
    }

    /// <summary>
    /// Repeats the download and its record for the dataset already saved. GenerateTemplateAsync is
    /// called again with the stored code and name.
    /// </summary>
    private async Task DownloadAgain()
    {
        await TriggerDownload();
        await ConfigService.RecordTemplateDownloadAsync(createdKey);
    }

    private async Task TriggerDownload()
    {
        // The bytes are base64-encoded so they can cross JS interop as a string. The file name
        // becomes "<code>_Template.xlsx", and the MIME type is the standard one for .xlsx
        // workbooks.
        var bytes    = await DataLoadService.GenerateTemplateAsync(createdCode, createdName);
        var base64   = Convert.ToBase64String(bytes);
        var fileName = $"{createdCode}_Template.xlsx";
        await JS.InvokeVoidAsync("triggerFileDownload", base64,
            "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
            fileName);
    }

    /// <summary>
    /// The back, cancel and "Back to Data Loads" buttons all share this one navigation target.
    /// </summary>
    private void GoBack() => Navigation.NavigateTo("/admin/dataloads");
}
