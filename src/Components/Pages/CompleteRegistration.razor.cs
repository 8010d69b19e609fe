/*
 * Renders the last self-registration step for a signed-in user who has no stored user record yet.
 * The step is a plain form that posts a company name and a contact name to
 * /account/complete-registration. OnInitializedAsync checks in order: a request without an
 * authenticated user or without a preferred_username claim is sent to /login. If self-registration
 * is switched off, a closed notice is shown. A user who already has a record is sent to /. Only
 * after these checks does it set the email, the prefilled contact name, the antiforgery token and
 * any error message. canRegister is the one flag that BuildRenderTree uses to choose between the
 * closed notice and the form.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Antiforgery;
using Microsoft.AspNetCore.Http;
using System.Web;
using VisualNavigator.Services;

namespace VisualNavigator.Components.Pages;

[Layout(typeof(BlankLayout))]
[Route("/account/complete-registration")]
public class CompleteRegistration : ComponentBase
{
    [Inject] private IHttpContextAccessor HttpContextAccessor { get; set; } = null!;
    [Inject] private IAntiforgery Antiforgery { get; set; } = null!;
    [Inject] private NavigationManager Navigation { get; set; } = null!;
    [Inject] private AppearanceService AppearanceSvc { get; set; } = null!;
    [Inject] private ConfigService ConfigService { get; set; } = null!;

    private const string LogoMarkup =
        "<div class=\"login-logo-wrap\"><img src=\"logo.png\" alt=\"Privivik Software\" class=\"login-logo\">" +
        "<div class=\"login-logo-text\"><span class=\"login-logo-name\">Navi.</span>" +
        "<span class=\"login-logo-product\">A Visual Navigator.</span>" +
        "<span class=\"login-logo-rc\">Release Candidate 1.0</span>" +
        "<span class=\"login-logo-rc\">by Privivik Software</span></div></div>";

    /// <summary>
    /// Stays false unless every check in OnInitializedAsync passes, so the form renders only for a
    /// signed-in, unregistered user while registration is open.
    /// </summary>
    private bool canRegister;
    private string email          = "";
    private string companyName    = "";
    private string contactName    = "";
    private string errorMessage   = "";
    private string antiforgeryToken = "";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "PRIVIVIK — Complete Registration")));
        builder.CloseComponent();

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "login-page");
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "login-card");
        builder.AddMarkupContent(7, LogoMarkup);

        // The closed branch renders no form and needs no antiforgery token. That is why
        // OnInitializedAsync returns before requesting one.
        if (!canRegister)
        {
            builder.AddMarkupContent(8, "<div class=\"login-error\">Registration is not currently open. Contact your administrator.</div>");
            builder.AddMarkupContent(9, "<div class=\"login-back\"><a href=\"/login\" class=\"login-back-link\">← Back to login</a></div>");
        }
        else
        {
            builder.OpenElement(10, "p");
            builder.AddAttribute(11, "style", "text-align:center; margin-bottom:1rem; color: var(--text-muted);");
            builder.AddMarkupContent(12, "Signed in as ");
            builder.OpenElement(13, "strong");
            // AddContent encodes the claim value, so the email shows as text even if it holds
            // markup characters.
            builder.AddContent(14, email);
            builder.CloseElement();
            builder.AddMarkupContent(15, " — just need a couple more details.");
            builder.CloseElement();

            if (!string.IsNullOrEmpty(errorMessage))
            {
                builder.OpenElement(16, "div");
                builder.AddAttribute(17, "class", "login-error");
                builder.AddContent(18, errorMessage);
                builder.CloseElement();
            }

            builder.OpenElement(19, "form");
            builder.AddAttribute(20, "method", "post");
            builder.AddAttribute(21, "action", "/account/complete-registration");

            builder.OpenElement(22, "input");
            builder.AddAttribute(23, "name", "__RequestVerificationToken");
            builder.AddAttribute(24, "type", "hidden");
            builder.AddAttribute(25, "value", antiforgeryToken);
            builder.CloseElement();

            builder.OpenElement(26, "div");
            builder.AddAttribute(27, "class", "login-field");
            builder.AddMarkupContent(28, "<label>Company Name</label>");
            builder.OpenElement(29, "input");
            builder.AddAttribute(30, "type", "text");
            builder.AddAttribute(31, "name", "CompanyName");
            builder.AddAttribute(32, "placeholder", "Your company");
            builder.AddAttribute(33, "autocomplete", "organization");
            // FormatValue, CreateBinder and SetUpdatesAttributeName together are the compiled form
            // of a value binding. The field shows companyName, and onchange writes the edited text
            // back. When the form is posted natively, the browser sends whatever is typed under
            // the name CompanyName.
            builder.AddAttribute(34, "value", BindConverter.FormatValue(companyName));
            builder.AddAttribute(35, "onchange", EventCallback.Factory.CreateBinder(this, value => companyName = value, companyName));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(36, "div");
            builder.AddAttribute(37, "class", "login-field");
            builder.AddMarkupContent(38, "<label>Contact Name</label>");
            builder.OpenElement(39, "input");
            builder.AddAttribute(40, "type", "text");
            builder.AddAttribute(41, "name", "ContactName");
            builder.AddAttribute(42, "placeholder", "Your name");
            builder.AddAttribute(43, "autocomplete", "name");
            // Prefilled from the "name" claim, so the user usually only needs to confirm it.
            builder.AddAttribute(44, "value", BindConverter.FormatValue(contactName));
            builder.AddAttribute(45, "onchange", EventCallback.Factory.CreateBinder(this, value => contactName = value, contactName));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(46, "<button type=\"submit\" class=\"login-btn\">Complete Registration</button>");
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        var httpCtx = HttpContextAccessor.HttpContext;
        // Both claims are read through null-conditional access. A missing HttpContext or a missing
        // claim yields null instead of throwing, and the check below handles it.
        var upn  = httpCtx?.User.FindFirst("preferred_username")?.Value;
        var name = httpCtx?.User.FindFirst("name")?.Value;

        // forceLoad makes the browser do a full page load, so /login is requested from the server
        // and not handled by the client-side router.
        if (httpCtx is null || httpCtx.User.Identity?.IsAuthenticated != true || string.IsNullOrEmpty(upn))
        {
            Navigation.NavigateTo("/login", forceLoad: true);
            return;
        }

        // Checked before the user lookup, so a disabled registration shows the notice without
        // calling ConfigService.
        if (!AppearanceSvc.AllowSelfRegistration)
        {
            canRegister = false;
            return;
        }

        // The user is looked up by the preferred_username value. Any stored record means
        // registration is already done, so the user is sent to the dashboard root.
        var existing = await ConfigService.GetUserAsync(upn);
        if (existing is not null)
        {
            Navigation.NavigateTo("/", forceLoad: true);
            return;
        }

        canRegister  = true;
        email        = upn;
        // A missing name claim leaves the contact field empty and not null, which keeps
        // FormatValue and the binder on a non-null string.
        contactName  = name ?? "";

        // httpCtx is known to be non-null here because the first check returned otherwise.
        // GetAndStoreTokens also writes the matching antiforgery cookie.
        var tokens       = Antiforgery.GetAndStoreTokens(httpCtx);
        antiforgeryToken = tokens.RequestToken ?? "";

        var query = HttpUtility.ParseQueryString(new Uri(Navigation.Uri).Query);
        var error = query["error"];
        // The error is read only after every check has passed, so a redirected or closed page
        // never shows it. For example, ?error=capreached shows the user-limit text, and an unknown
        // code such as ?error=x gives "Registration failed. Please try again."
        if (!string.IsNullOrEmpty(error))
        {
            errorMessage = error switch
            {
                "empty"       => "Please fill in every field.",
                "capreached"  => "Not accepting new registrations right now — the licensed user limit has been reached. Contact your administrator.",
                "disabled"    => "Registration is not currently open. Contact your administrator.",
                _             => "Registration failed. Please try again."
            };
        }
    }
}
