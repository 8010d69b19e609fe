/*
 * An admin page that shows the state of the installed licence and lets an admin upload a new
 * licence file. The render tree is built by hand with RenderTreeBuilder. BuildRenderTree checks
 * the provider's cached role flags, then composes the header, the current-licence panel and the
 * upload panel. Picking a file runs OnFileSelected, which stores the file text in
 * selectedFileContent. That enables the Upload button, and UploadLicence passes the text to
 * LicenceService and shows either the returned error or a success message.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using VisualNavigator.Auth;
using VisualNavigator.Services;

namespace VisualNavigator.Components.Pages.Admin.Licence;

[Authorize(Policy = "AdminOnly")]
[Route("/admin/licence")]
public class Licence : ComponentBase
{
    /// <summary>
    /// Only the synchronous cached properties (IsLoggedIn, IsAdmin) are read here, because
    /// BuildRenderTree cannot await.
    /// </summary>
    [Inject] private AppAuthStateProvider AuthState { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private LicenceService LicenceService { get; set; } = default!;
    [Inject] private TooltipTextService TooltipTextSvc { get; set; } = default!;

    protected override async Task OnInitializedAsync()
    {
        // Blazor renders the component once when this await yields and again after it completes,
        // so the TooltipTextSvc.Get calls in the render methods can run on both sides of the load.
        await TooltipTextSvc.EnsureLoadedAsync();
    }
    /// <summary>
    /// Each handler clears both uploadError and uploadSuccess before setting at most one of them,
    /// so the panel never shows both at once.
    /// </summary>
    private string uploadError = string.Empty;
    private string uploadSuccess = string.Empty;
    /// <summary>
    /// When null, there is no usable file; this field alone gates the Upload button and the early
    /// return in UploadLicence.
    /// </summary>
    private string? selectedFileContent;
    private bool isUploading = false;

    /// <summary>
    /// Sequence numbers give Blazor's diff a stable identity for each call site, so every call uses
    /// a fixed literal. Each helper keeps its own range (10–18, 30–113, 210–255), so the ranges
    /// never collide when the helpers are called from here.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(0, "Licence")));
        builder.CloseComponent();

        // The check returns before the admin-container div at sequence 3 is opened, so no element
        // is left unclosed on the denied path.
        if (!AuthState.IsLoggedIn || !AuthState.IsAdmin)
        {
            builder.AddMarkupContent(2,
                "<div class=\"login-container\"><div class=\"login-box\"><h2>Access Denied</h2>\n            <p>You must be logged in as an admin to view this page.</p></div></div>");
            return;
        }

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "admin-container");

        RenderPageHeader(builder);
        builder.AddMarkupContent(20, "\n\n        ");
        RenderCurrentLicence(builder);
        builder.AddMarkupContent(200, "\n\n        ");
        RenderUploadPanel(builder);
        builder.AddMarkupContent(300, "\n\n        ");
        builder.AddMarkupContent(301,
            "<div style=\"margin-top:2rem; font-size:0.8rem; color:var(--clr-text-faint);\">\n            To renew or purchase a licence, contact\n            <a href=\"mailto:info@privivik.com\" style=\"color:var(--clr-accent);\">info@privivik.com</a></div>");

        // This closes the admin-container div opened at sequence 3, after all three panels have
        // written their content into it.
        builder.CloseElement();
    }

    private void RenderPageHeader(RenderTreeBuilder builder)
    {
        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "admin-page-header");
        builder.AddMarkupContent(12,
            "<div><h2>Licence</h2>\n                <p class=\"admin-welcome\">Manage your Visual Navigator licence</p></div>\n            ");

        builder.OpenElement(13, "div");
        builder.OpenElement(14, "button");
        builder.AddAttribute(15, "class", "admin-btn-secondary");
        builder.AddAttribute(16, "data-tooltip", TooltipTextSvc.Get("Nav_Back"));
        // Passing this as the receiver makes Blazor re-render the component after GoBack runs.
        builder.AddAttribute(17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoBack));
        builder.AddMarkupContent(18, "← Back");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    private void RenderCurrentLicence(RenderTreeBuilder builder)
    {
        builder.OpenElement(30, "div");
        builder.AddAttribute(31, "class", "admin-panel");
        builder.AddAttribute(32, "style", "margin-bottom:1.5rem;");
        builder.AddMarkupContent(33, "<h3 style=\"margin:0 0 1rem 0; font-size:1rem;\">Current Licence</h3>\n            ");

        // Install ID
        builder.OpenElement(34, "div");
        builder.AddAttribute(35, "style", "display:grid; grid-template-columns:max-content minmax(0,1fr); gap:0.3rem 1rem; font-size:0.9rem; margin-bottom:1rem;");
        builder.AddMarkupContent(36, "<span style=\"color:var(--clr-text-muted);\">Install ID</span>\n                ");
        builder.OpenElement(37, "code");
        builder.AddAttribute(38, "style", "overflow-wrap:anywhere;");
        builder.AddContent(39, LicenceService.InstallId);
        builder.CloseElement();
        builder.CloseElement();

        // Grace period notice
        bool notActive = !LicenceService.IsValid || LicenceService.IsExpired;
        // notActive is true when the licence is invalid or expired. For example, if IsValid is
        // false and IsInGracePeriod is true, the grace notice shows GraceDaysRemaining. The
        // untrusted-grace error appears only when the licence is not active and the grace period
        // is not running. An active licence shows neither message.
        if (notActive && LicenceService.IsInGracePeriod)
        {
            builder.OpenElement(40, "p");
            builder.AddAttribute(41, "style", "margin:0 0 0.75rem 0; color:#8a5a00; font-weight:600;");
            builder.AddMarkupContent(42, "\n                    Grace period active. ");
            builder.AddContent(43, LicenceService.GraceDaysRemaining);
            builder.AddMarkupContent(44, " day(s) remaining to upload a licence.\n                ");
            builder.CloseElement();
        }
        else if (notActive && !LicenceService.IsGraceStateTrusted)
        {
            builder.AddMarkupContent(45,
                "<p class=\"login-error\" style=\"margin:0 0 0.75rem 0;\">\n                    Grace period cannot be verified. Upload a licence file to activate Visual Navigator.\n                </p>");
        }

        // Licence details
        if (!LicenceService.LicenceFileExists)
        {
            // The order of the checks decides the message: a missing file comes first, then
            // expiry, then validity. An expired licence therefore takes the expiry branch even if
            // IsValid is also true.
            builder.AddMarkupContent(50,
                "<p class=\"login-error\" style=\"margin:0;\">No licence file loaded. Upload a licence file below to activate Visual Navigator.</p>");
        }
        else if (LicenceService.IsExpired)
        {
            builder.OpenElement(60, "p");
            builder.AddAttribute(61, "class", "login-error");
            builder.AddAttribute(62, "style", "margin:0 0 0.5rem 0;");
            builder.AddMarkupContent(63, "⚠ Licence expired on ");
            // ToString with a format and no provider uses the current culture, so the month
            // abbreviation follows the server's culture.
            builder.AddContent(64, LicenceService.ExpiryDate.ToString("dd MMM yyyy"));
            builder.AddContent(65, ". Non-admin users cannot log in until the licence is renewed.");
            builder.CloseElement();
            builder.AddMarkupContent(66, "\n                ");
            builder.OpenElement(67, "p");
            builder.AddAttribute(68, "style", "font-size:0.85rem; color:var(--clr-text-3); margin:0;");
            builder.AddContent(69, "Licensed to: ");
            builder.OpenElement(70, "strong");
            builder.AddContent(71, LicenceService.CompanyName);
            builder.CloseElement();
            builder.AddMarkupContent(72, " — ");
            builder.AddContent(73, LicenceService.LicenceType);
            builder.AddContent(74, ", ");
            builder.AddContent(75, LicenceService.UserCap);
            builder.AddContent(76, " users");
            builder.CloseElement();
        }
        else if (LicenceService.IsValid)
        {
            // The grid is a two-column grid of label and value pairs: each label span fills the
            // left column and the value element that follows it fills the right.
            builder.OpenElement(80, "div");
            builder.AddAttribute(81, "style", "display:grid; grid-template-columns:max-content 1fr; gap:0.3rem 1rem; font-size:0.9rem;");

            builder.AddMarkupContent(82, "<span style=\"color:var(--clr-text-muted);\">Company</span>      ");
            builder.OpenElement(83, "strong");
            builder.AddAttribute(84, "style", "overflow:hidden; text-overflow:ellipsis; white-space:nowrap;");
            builder.AddContent(85, LicenceService.CompanyName);
            builder.CloseElement();
            builder.AddMarkupContent(86, "\n                    ");

            builder.AddMarkupContent(87, "<span style=\"color:var(--clr-text-muted);\">Type</span>         ");
            builder.OpenElement(88, "span");
            builder.AddContent(89, LicenceService.LicenceType);
            builder.CloseElement();
            builder.AddMarkupContent(90, "\n                    ");

            builder.AddMarkupContent(91, "<span style=\"color:var(--clr-text-muted);\">User cap</span>     ");
            builder.OpenElement(92, "span");
            builder.AddContent(93, LicenceService.UserCap);
            builder.CloseElement();
            builder.AddMarkupContent(94, "\n                    ");

            builder.AddMarkupContent(95, "<span style=\"color:var(--clr-text-muted);\">Expires</span>      ");
            builder.OpenElement(96, "span");
            builder.AddContent(97, LicenceService.ExpiryDate.ToString("dd MMM yyyy"));
            builder.CloseElement();
            builder.AddMarkupContent(98, "\n                    ");

            builder.AddMarkupContent(99, "<span style=\"color:var(--clr-text-muted);\">Status</span>       ");
            // This branch is reached only when a file exists, has not expired and IsValid is true,
            // so the status is fixed text.
            builder.AddMarkupContent(100, "<span style=\"color:#26b050; font-weight:600;\">✓ Active</span>");

            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(110, "p");
            builder.AddAttribute(111, "class", "login-error");
            builder.AddAttribute(112, "style", "margin:0;");
            // AddContent writes the message as encoded text, not as markup.
            builder.AddContent(113, LicenceService.StatusMessage);
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    private void RenderUploadPanel(RenderTreeBuilder builder)
    {
        builder.OpenElement(210, "div");
        builder.AddAttribute(211, "class", "admin-panel");
        builder.AddMarkupContent(212, "<h3 style=\"margin:0 0 0.5rem 0; font-size:1rem;\">Upload Licence File</h3>\n            ");
        builder.AddMarkupContent(213,
            "<p style=\"font-size:0.85rem; color:var(--clr-text-3); margin:0 0 1rem 0;\">\n                Licence files are provided by Privivik Software as <code>.vdl</code> files.\n                Select the file and click Upload.\n            </p>");

        if (!string.IsNullOrEmpty(uploadError))
        {
            builder.OpenElement(220, "div");
            builder.AddAttribute(221, "class", "login-error");
            builder.AddAttribute(222, "style", "margin-bottom:0.75rem;");
            builder.AddContent(223, uploadError);
            builder.CloseElement();
        }

        if (!string.IsNullOrEmpty(uploadSuccess))
        {
            builder.OpenElement(230, "div");
            builder.AddAttribute(231, "class", "form-success");
            builder.AddAttribute(232, "style", "margin-bottom:0.75rem;");
            builder.AddContent(233, uploadSuccess);
            builder.CloseElement();
        }

        builder.OpenElement(240, "div");
        builder.AddAttribute(241, "style", "display:flex; align-items:center; gap:0.75rem; flex-wrap:wrap;");

        // The accept value only filters the browser's file picker, so OnFileSelected still
        // enforces its own size check.
        builder.OpenComponent<InputFile>(242);
        builder.AddComponentParameter(243, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, OnFileSelected));
        builder.AddComponentParameter(244, "accept", ".vdl");
        builder.AddComponentParameter(245, "style", "font-size:0.85rem;");
        builder.CloseComponent();
        builder.AddMarkupContent(246, "\n                ");

        builder.OpenElement(250, "button");
        builder.AddAttribute(251, "class", "admin-btn");
        builder.AddAttribute(252, "data-tooltip", TooltipTextSvc.Get("LIC_UploadLicence"));
        builder.AddAttribute(253, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, UploadLicence));
        // The button stays disabled during an upload, which stops a second click from starting a
        // concurrent UploadLicenceAsync call.
        builder.AddAttribute(254, "disabled", isUploading || selectedFileContent == null);
        builder.AddContent(255, isUploading ? "Uploading..." : "Upload");
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    private async Task OnFileSelected(InputFileChangeEventArgs e)
    {
        // Clearing selectedFileContent first means a rejected new selection cannot leave an
        // earlier file's text ready to upload.
        uploadError = string.Empty;
        uploadSuccess = string.Empty;
        selectedFileContent = null;

        var file = e.File;

        if (file == null) return;

        // Guard file size — licence files are tiny
        if (file.Size > 10_000)
        {
            // A 12,000-byte file gets this error and selectedFileContent stays null, so Upload
            // remains disabled.
            uploadError = "File is too large to be a valid licence file.";
            return;
        }

        // Read file content as string directly
        using var reader = new StreamReader(file.OpenReadStream(512_000));
        selectedFileContent = await reader.ReadToEndAsync();
    }

    private async Task UploadLicence()
    {
        if (selectedFileContent == null) return;
        isUploading = true;
        uploadError = string.Empty;
        uploadSuccess = string.Empty;
        // Re-rendering before the await shows "Uploading..." and the disabled button while the
        // service call runs.
        StateHasChanged();

        // A null result means success; any other value is an error message that is shown to the
        // admin unchanged.
        var result = await LicenceService.UploadLicenceAsync(selectedFileContent);

        if (result != null)
        {
            uploadError = result;
        }
        else
        {
            uploadSuccess = "✓ Licence loaded successfully.";
            // Content is cleared only on success, so after an error the same file can be retried
            // without being picked again.
            selectedFileContent = null;
        }

        isUploading = false;
        StateHasChanged();
    }

    private void GoBack()
    {
        // This does a client-side navigation without forcing a reload, and it adds a history entry
        // rather than replacing the current one.
        Navigation.NavigateTo("/admin", false, false);
    }
}
