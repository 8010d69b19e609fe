/*
 * Renders the first-time setup page where the admin password is chosen. OnInitializedAsync issues
 * an antiforgery token and maps the error query code to a message. It then redirects to /login
 * unless setup is not marked complete, a user named admin exists, and that user's PasswordHash
 * equals one specific literal. The form posts Password, ConfirmPassword and the token to
 * /account/setup; the page checks nothing about the password itself.
 */
using System;
using System.Threading.Tasks;
using System.Web;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Antiforgery;
using VisualNavigator.Services;

namespace VisualNavigator.Components.Pages;

[Route("/setup")]
[Layout(typeof(BlankLayout))]
public class Setup : ComponentBase
{
    [Inject] private IHttpContextAccessor HttpContextAccessor { get; set; } = default!;
    [Inject] private IAntiforgery Antiforgery { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private ConfigService ConfigService { get; set; } = default!;

    /// <summary>
    /// Holds either mapped text or, for an unknown code, the raw code itself.
    /// </summary>
    private string errorMessage     = "";
    private string antiforgeryToken = "";

    /// <summary>
    /// The form is rendered unconditionally; whether the visitor may stay on this page is decided
    /// only by the redirect in OnInitializedAsync.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "PRIVIVIK — First Time Setup")));
        builder.CloseComponent();

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "login-page");
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "login-card");
        builder.AddMarkupContent(7,
            "<div class=\"login-logo-wrap\"><img src=\"logo.png\" alt=\"Privivik Software\" class=\"login-logo\">\n" +
            "    <div class=\"login-logo-text\"><span class=\"login-logo-name\">Privivik Software</span>\n" +
            "        <span class=\"login-logo-product\">Visual Navigator</span></div></div>");
        builder.AddMarkupContent(8,
            "<p style=\"text-align:center; margin-bottom:1rem; color: var(--text-muted);\">\n" +
            "    Welcome! Set your admin password to get started.\n" +
            "</p>");

        if (!string.IsNullOrEmpty(errorMessage))
        {
            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "login-error");
            builder.AddContent(11, errorMessage);
            builder.CloseElement();
        }

        builder.OpenElement(12, "form");
        builder.AddAttribute(13, "method", "post");
        // Native post to /account/setup; Password and ConfirmPassword are read by their name
        // attributes, so those spellings must stay.
        builder.AddAttribute(14, "action", "/account/setup");

        builder.OpenElement(15, "input");
        builder.AddAttribute(16, "name", "__RequestVerificationToken");
        builder.AddAttribute(17, "type", "hidden");
        // Request token issued in OnInitializedAsync, under the field name the antiforgery check
        // reads; it is empty when no HttpContext existed.
        builder.AddAttribute(18, "value", antiforgeryToken);
        builder.CloseElement();

        builder.OpenElement(19, "div");
        builder.AddAttribute(20, "class", "login-field");
        builder.AddMarkupContent(21, "<label>Password</label>");
        builder.OpenElement(22, "input");
        builder.AddAttribute(23, "type", "password");
        builder.AddAttribute(24, "name", "Password");
        builder.AddAttribute(25, "placeholder", "Min 8 chars: upper, lower, number, symbol");
        builder.AddAttribute(26, "autocomplete", "new-password");
        builder.CloseElement();
        builder.CloseElement();

        // The confirm field needs no binding, so static markup is enough; only its name
        // ConfirmPassword matters to the post.
        builder.AddMarkupContent(27,
            "<div class=\"login-field\"><label>Confirm Password</label>\n" +
            "    <input type=\"password\" name=\"ConfirmPassword\" placeholder=\"Confirm new password\" autocomplete=\"new-password\"></div>");
        builder.AddMarkupContent(28, "<button type=\"submit\" class=\"login-btn\">Set Password</button>");
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// The token and message are prepared before the setup check, so they are already set even when
    /// the visitor is about to be redirected.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        var httpContext = HttpContextAccessor.HttpContext;
        if (httpContext != null)
        {
            var tokens = Antiforgery.GetAndStoreTokens(httpContext);
            antiforgeryToken = tokens.RequestToken ?? "";
        }

        var query = System.Web.HttpUtility.ParseQueryString(new Uri(Nav.Uri).Query);
        // A missing error key becomes the empty string, which maps to no message, so the switch
        // needs no null case.
        var error = query["error"] ?? "";
        // Example: error=weak shows the password rule, while error=abc shows the text abc as
        // typed; AddContent renders it as text, not markup.
        errorMessage = error switch
        {
            "mismatch" => "Passwords do not match.",
            "empty"    => "Password cannot be empty.",
            "weak"     => "Password must be at least 8 characters and include an uppercase letter, a lowercase letter, a number, and a symbol.",
            ""         => "",
            _          => error
        };

        // redirect away if setup already done
        var settings = await ConfigService.GetAppSettingAsync();
        // Looks up the user named admin directly; if no such user exists, the redirect below
        // applies.
        var adminUser = await ConfigService.GetUserAsync("admin");
        // Any one of the three conditions sends the visitor away: setup flagged complete, no admin
        // user, or an admin whose PasswordHash differs from the compared literal. Only an
        // unfinished setup with that exact hash keeps the page.
        if (settings.SetupCompleted || adminUser == null ||
            adminUser.PasswordHash != "PLACEHOLDER")
        {
            // replace: true overwrites the current history entry, so Back does not return to
            // /setup.
            Nav.NavigateTo("/login", forceLoad: false, replace: true);
        }
    }
}
