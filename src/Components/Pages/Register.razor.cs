/*
 * Renders the self-registration page with the same card structure as the login page. OnInitialized
 * reads whether self-registration is allowed, issues an antiforgery token and maps the error query
 * code to a message. BuildRenderTree then shows either a closed notice or a plain HTML form. That
 * form posts Email, CompanyName, ContactName, Password, ConfirmPassword and the token to
 * /account/register. The page validates nothing itself; each message comes from a code in its own
 * query string. A link back to /login is rendered in both cases.
 */
using System;
using System.Web;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Antiforgery;
using VisualNavigator.Services;

namespace VisualNavigator.Components.Pages;

[Route("/register")]
[Layout(typeof(BlankLayout))]
public class Register : ComponentBase
{
    /// <summary>
    /// Snapshot of AllowSelfRegistration taken once in OnInitialized; it decides whether any form
    /// is rendered at all.
    /// </summary>
    private bool registrationOpen;

    [Inject] private IHttpContextAccessor HttpContextAccessor { get; set; } = default!;
    [Inject] private IAntiforgery Antiforgery { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private AppearanceService AppearanceSvc { get; set; } = default!;

    /// <summary>
    /// Bound text for the three visible fields; the two password inputs have no backing fields and
    /// always render empty.
    /// </summary>
    private string email           = "";
    private string companyName     = "";
    private string contactName     = "";
    private string errorMessage    = "";
    private string antiforgeryToken = "";

    /// <summary>
    /// Sequence numbers run through both branches of the registrationOpen check without reuse,
    /// because the renderer needs constant, distinct numbers per call site; keep that when editing
    /// either branch.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "PRIVIVIK — Register")));
        builder.CloseComponent();

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "login-page");
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "login-card");
        builder.AddMarkupContent(7,
            "<div class=\"login-logo-wrap\"><img src=\"logo.png\" alt=\"Privivik Software\" class=\"login-logo\">\n" +
            "    <div class=\"login-logo-text\"><span class=\"login-logo-name\">Navi.</span>\n" +
            "        <span class=\"login-logo-product\">A Visual Navigator.</span>\n" +
            "        <span class=\"login-logo-rc\">Release Candidate 1.0</span>\n" +
            "        <span class=\"login-logo-rc\">by Privivik Software</span></div></div>");

        // When registration is closed only the notice and back link render, and any error from the
        // query string stays hidden, since the error banner sits inside the open branch.
        if (!registrationOpen)
        {
            builder.AddMarkupContent(8, "<div class=\"login-error\">Registration is not currently open. Contact your administrator.</div>");
        }
        else
        {
            if (!string.IsNullOrEmpty(errorMessage))
            {
                builder.OpenElement(9, "div");
                builder.AddAttribute(10, "class", "login-error");
                builder.AddContent(11, errorMessage);
                builder.CloseElement();
            }

            // Native form post; the server reads fields by name attribute, so Email, CompanyName,
            // ContactName, Password and ConfirmPassword must keep these exact spellings.
            builder.OpenElement(12, "form");
            builder.AddAttribute(13, "method", "post");
            builder.AddAttribute(14, "action", "/account/register");

            builder.OpenElement(15, "input");
            // Hidden field named as the antiforgery check expects, carrying the request token
            // issued in OnInitialized; it is empty when no HttpContext existed.
            builder.AddAttribute(16, "name", "__RequestVerificationToken");
            builder.AddAttribute(17, "type", "hidden");
            builder.AddAttribute(18, "value", antiforgeryToken);
            builder.CloseElement();

            builder.OpenElement(19, "div");
            builder.AddAttribute(20, "class", "login-field");
            builder.AddMarkupContent(21, "<label>Email</label>");
            builder.OpenElement(22, "input");
            // Type email lets the browser check the address format before submitting; the
            // invalidemail code covers a rejection reported back through the query string.
            builder.AddAttribute(23, "type", "email");
            builder.AddAttribute(24, "name", "Email");
            builder.AddAttribute(25, "placeholder", "you@company.com");
            builder.AddAttribute(26, "autocomplete", "email");
            builder.AddAttribute(27, "value", BindConverter.FormatValue(email));
            builder.AddAttribute(28, "onchange", EventCallback.Factory.CreateBinder(this, value => email = value, email));
            // Pairs the value attribute with the onchange binder so the renderer diffs the two-way
            // bound input correctly.
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(29, "div");
            builder.AddAttribute(30, "class", "login-field");
            builder.AddMarkupContent(31, "<label>Company Name</label>");
            builder.OpenElement(32, "input");
            builder.AddAttribute(33, "type", "text");
            builder.AddAttribute(34, "name", "CompanyName");
            builder.AddAttribute(35, "placeholder", "Your company");
            builder.AddAttribute(36, "autocomplete", "organization");
            builder.AddAttribute(37, "value", BindConverter.FormatValue(companyName));
            builder.AddAttribute(38, "onchange", EventCallback.Factory.CreateBinder(this, value => companyName = value, companyName));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(39, "div");
            builder.AddAttribute(40, "class", "login-field");
            builder.AddMarkupContent(41, "<label>Contact Name</label>");
            builder.OpenElement(42, "input");
            builder.AddAttribute(43, "type", "text");
            builder.AddAttribute(44, "name", "ContactName");
            builder.AddAttribute(45, "placeholder", "Your name");
            builder.AddAttribute(46, "autocomplete", "name");
            builder.AddAttribute(47, "value", BindConverter.FormatValue(contactName));
            builder.AddAttribute(48, "onchange", EventCallback.Factory.CreateBinder(this, value => contactName = value, contactName));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(49, "div");
            builder.AddAttribute(50, "class", "login-field");
            builder.AddMarkupContent(51, "<label>Password</label>");
            builder.OpenElement(52, "input");
            builder.AddAttribute(53, "type", "password");
            builder.AddAttribute(54, "name", "Password");
            // The placeholder states the same password rule the weak error text repeats; the page
            // itself does not enforce it.
            builder.AddAttribute(55, "placeholder", "Min 8 chars: upper, lower, number, symbol");
            builder.AddAttribute(56, "autocomplete", "new-password");
            builder.CloseElement();
            builder.CloseElement();

            // Static markup is enough here because the confirm field has no binding; only its name
            // ConfirmPassword matters to the post.
            builder.AddMarkupContent(57,
                "<div class=\"login-field\"><label>Confirm Password</label>\n" +
                "    <input type=\"password\" name=\"ConfirmPassword\" placeholder=\"Confirm password\" autocomplete=\"new-password\"></div>");
            builder.AddMarkupContent(58, "<button type=\"submit\" class=\"login-btn\">Register</button>");
            builder.CloseElement();
        }

        // The back link sits outside the open/closed branch, so it shows in both states.
        builder.AddMarkupContent(59, "<div class=\"login-back\"><a href=\"/login\" class=\"login-back-link\">← Back to login</a></div>");
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Runs before the first render and fills registrationOpen, the token and errorMessage, which
    /// BuildRenderTree reads.
    /// </summary>
    protected override void OnInitialized()
    {
        registrationOpen = AppearanceSvc.AllowSelfRegistration;

        var httpContext = HttpContextAccessor.HttpContext;
        if (httpContext != null)
        {
            var tokens = Antiforgery.GetAndStoreTokens(httpContext);
            antiforgeryToken = tokens.RequestToken ?? "";
        }

        // Example: /register?error=weak selects the password-rule text, /register?error=foo gets
        // the generic failure text, and a URL with no error key leaves errorMessage empty so no
        // banner shows.
        var query = System.Web.HttpUtility.ParseQueryString(new Uri(Navigation.Uri).Query);
        var error = query["error"];
        if (!string.IsNullOrEmpty(error))
        {
            // The disabled text matches the closed-registration notice, but it can only appear
            // while registrationOpen is true, because the error banner is drawn inside the open
            // branch.
            errorMessage = error switch
            {
                "empty"        => "Please fill in every field.",
                "invalidemail" => "Please enter a valid email address.",
                "mismatch"     => "Passwords do not match.",
                "weak"         => "Password must be at least 8 characters and include an uppercase letter, a lowercase letter, a number, and a symbol.",
                "duplicate"    => "An account with that email already exists. Try logging in instead.",
                "capreached"   => "Not accepting new registrations right now — the licensed user limit has been reached. Contact your administrator.",
                "disabled"     => "Registration is not currently open. Contact your administrator.",
                _              => "Registration failed. Please try again."
            };
        }
    }
}
