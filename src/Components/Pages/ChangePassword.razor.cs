/*
 * Renders a password-change page as a plain HTML form that posts to /account/change-password, so
 * the component itself never handles the submission. OnInitialized runs before the first render
 * and reads the query string. A "token" parameter switches the page into forced mode, which hides
 * the current-password field and the back link, and an "error" code becomes the message shown
 * above the form. The form carries that token and an antiforgery request token from the current
 * HTTP context as hidden fields, next to the typed passwords.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Antiforgery;
using Microsoft.AspNetCore.Http;
using System.Web;

namespace VisualNavigator.Components.Pages;

[Layout(typeof(BlankLayout))]
[Route("/change-password")]
public class ChangePassword : ComponentBase
{
    [Inject] private NavigationManager Navigation { get; set; } = null!;
    [Inject] private IHttpContextAccessor HttpContextAccessor { get; set; } = null!;
    [Inject] private IAntiforgery Antiforgery { get; set; } = null!;

    /// <summary>
    /// Added with AddMarkupContent, so this is inserted as raw HTML and not encoded.
    /// </summary>
    private const string LogoMarkup =
        "<div class=\"login-logo-wrap\"><img src=\"logo.png\" alt=\"Privivik Software\" class=\"login-logo\">" +
        "<div class=\"login-logo-text\"><span class=\"login-logo-name\">Privivik Software</span>" +
        "<span class=\"login-logo-product\">Visual Navigator</span></div></div>";

    private string token = "";
    private bool isForced;
    private string errorMessage = "";
    private string antiforgeryToken = "";

    /// <summary>
    /// Sequence numbers are fixed literals, so the renderer can match elements between renders.
    /// Each conditional block keeps its own numbers, so toggling isForced or errorMessage leaves
    /// the numbers of the other elements unchanged.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "PRIVIVIK — Change Password")));
        builder.CloseComponent();

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "login-page");
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "login-card");
        builder.AddMarkupContent(7, LogoMarkup);

        builder.OpenElement(8, "h2");
        builder.AddAttribute(9, "class", "login-heading");
        builder.AddContent(10, isForced ? "Password Change Required" : "Change Password");
        builder.CloseElement();

        if (isForced)
        {
            builder.AddMarkupContent(11, "<p class=\"login-subtext\">Your password must be changed before you can continue.</p>");
        }

        // AddContent HTML-encodes the message, so any text placed in errorMessage shows as plain
        // text.
        if (!string.IsNullOrEmpty(errorMessage))
        {
            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "login-error");
            builder.AddContent(14, errorMessage);
            builder.CloseElement();
        }

        // The browser posts this form itself. The field names Token, CurrentPassword, NewPassword
        // and ConfirmPassword are what the endpoint receives, so renaming one changes the posted
        // data.
        builder.OpenElement(15, "form");
        builder.AddAttribute(16, "method", "post");
        builder.AddAttribute(17, "action", "/account/change-password");

        // __RequestVerificationToken is the default form field name that ASP.NET Core antiforgery
        // validation reads. The value stays empty if OnInitialized had no HttpContext.
        builder.OpenElement(18, "input");
        builder.AddAttribute(19, "name", "__RequestVerificationToken");
        builder.AddAttribute(20, "type", "hidden");
        builder.AddAttribute(21, "value", antiforgeryToken);
        builder.CloseElement();

        builder.OpenElement(22, "input");
        builder.AddAttribute(23, "name", "Token");
        builder.AddAttribute(24, "type", "hidden");
        builder.AddAttribute(25, "value", token);
        builder.CloseElement();

        // Only a voluntary change asks for the current password. A forced change sends the token
        // instead.
        if (!isForced)
        {
            builder.AddMarkupContent(26,
                "<div class=\"login-field\"><label>Current Password</label>" +
                "<input type=\"password\" name=\"CurrentPassword\" placeholder=\"Enter current password\" autocomplete=\"current-password\"></div>");
        }

        builder.OpenElement(27, "div");
        builder.AddAttribute(28, "class", "login-field");
        builder.AddMarkupContent(29, "<label>New Password</label>");
        builder.OpenElement(30, "input");
        builder.AddAttribute(31, "type", "password");
        builder.AddAttribute(32, "name", "NewPassword");
        builder.AddAttribute(33, "placeholder", "Min 8 chars: upper, lower, number, symbol");
        builder.AddAttribute(34, "autocomplete", "new-password");
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(35,
            "<div class=\"login-field\"><label>Confirm New Password</label>" +
            "<input type=\"password\" name=\"ConfirmPassword\" placeholder=\"Repeat new password\" autocomplete=\"new-password\"></div>");
        builder.AddMarkupContent(36, "<button type=\"submit\" class=\"login-btn\">Set Password</button>");
        builder.CloseElement();

        if (!isForced)
        {
            builder.AddMarkupContent(37, "<div style=\"margin-top: 1rem; text-align: center;\"><a href=\"/\" class=\"login-back-link\">← Back to dashboard</a></div>");
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    protected override void OnInitialized()
    {
        var uri     = new Uri(Navigation.Uri);
        var query   = HttpUtility.ParseQueryString(uri.Query);
        token       = query["token"] ?? "";
        // Any non-empty token counts as forced. For example, ?token=abc gives isForced true, while
        // ?token= or no token gives "" and a normal change.
        isForced    = !string.IsNullOrEmpty(token);

        var errorCode = query["error"] ?? "";
        // A missing or empty code maps to "", and no error box is rendered. Unknown codes fall
        // through to the generic text, so ?error=foo shows "An error occurred. Please try again."
        errorMessage = errorCode switch
        {
            "empty"           => "Please enter a new password.",
            "mismatch"        => "Passwords do not match.",
            "weak"            => "Password must be at least 8 characters and include an uppercase letter, a lowercase letter, a number, and a symbol.",
            "currentrequired" => "Please enter your current password.",
            "currentinvalid"  => "Current password is incorrect.",
            ""                => "",
            _                 => "An error occurred. Please try again."
        };

        // HttpContext is null when no HTTP request is in progress. In that case antiforgeryToken
        // keeps its "" default.
        var httpCtx = HttpContextAccessor.HttpContext;
        if (httpCtx is not null)
        {
            // GetAndStoreTokens also stores the cookie half of the token pair on the response, so
            // it must run before the response has started.
            var tokens = Antiforgery.GetAndStoreTokens(httpCtx);
            antiforgeryToken = tokens.RequestToken ?? "";
        }
    }
}
