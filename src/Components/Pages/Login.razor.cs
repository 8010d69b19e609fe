/*
 * Renders the sign-in page and prepares everything it shows before the first render. OnInitialized
 * reads two feature switches from injected services and issues an antiforgery token for the
 * current request. It also turns the error and message query parameters into banner text.
 * BuildRenderTree then emits a plain HTML form that posts Username, Password and the token to
 * /account/login. The page never checks credentials itself; it only displays outcomes encoded in
 * its own query string.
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

[Route("/login")]
[Layout(typeof(BlankLayout))]
public class Login : ComponentBase
{
    /// <summary>
    /// Both switches are copied once in OnInitialized and never refreshed, so a change to either
    /// setting shows only when the page is initialized again.
    /// </summary>
    private bool entraEnabled;
    private bool registrationOpen;
    
    [Inject] private IHttpContextAccessor HttpContextAccessor { get; set; } = default!;
    [Inject] private IAntiforgery Antiforgery { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private AppearanceService AppearanceSvc { get; set; } = default!;
    [Inject] private EntraRuntimeState EntraState { get; set; } = default!;

    private string username        = "";
    private string password        = "";
    private string errorMessage    = "";
    private string successMessage  = "";
    /// <summary>
    /// Request token from the antiforgery service, written into the hidden form field; it stays
    /// empty when no HttpContext was available during initialization.
    /// </summary>
    private string antiforgeryToken = "";

    /// <summary>
    /// Sequence numbers are fixed per call site and rise in source order, across the conditional
    /// blocks too, because the renderer diffs by them; give any added element new constant numbers
    /// rather than computing them.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "PRIVIVIK — Login")));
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

        // The error and success banners are independent, so a query carrying both an error and
        // message=setup shows both.
        if (!string.IsNullOrEmpty(errorMessage))
        {
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "login-error");
            builder.AddContent(10, errorMessage);
            builder.CloseElement();
        }

        if (!string.IsNullOrEmpty(successMessage))
        {
            builder.OpenElement(11, "div");
            builder.AddAttribute(12, "class", "login-success");
            builder.AddContent(13, successMessage);
            builder.CloseElement();
        }

        // A native form post: the browser submits the inputs by their name attributes, so Username
        // and Password must keep these exact spellings for the /account/login endpoint.
        builder.OpenElement(14, "form");
        builder.AddAttribute(15, "method", "post");
        builder.AddAttribute(16, "action", "/account/login");

        builder.OpenElement(17, "input");
        // __RequestVerificationToken is the default form field name the ASP.NET Core antiforgery
        // check reads; under another name the posted token would not be found.
        builder.AddAttribute(18, "name", "__RequestVerificationToken");
        builder.AddAttribute(19, "type", "hidden");
        builder.AddAttribute(20, "value", antiforgeryToken);
        builder.CloseElement();

        builder.OpenElement(21, "div");
        builder.AddAttribute(22, "class", "login-field");
        builder.AddMarkupContent(23, "<label>Username</label>");
        builder.OpenElement(24, "input");
        builder.AddAttribute(25, "type", "text");
        builder.AddAttribute(26, "name", "Username");
        builder.AddAttribute(27, "placeholder", "Enter username");
        builder.AddAttribute(28, "autocomplete", "username");
        builder.AddAttribute(29, "value", BindConverter.FormatValue(username));
        // The binder copies typed text into username on change; the post itself sends whatever the
        // input element holds.
        builder.AddAttribute(30, "onchange", EventCallback.Factory.CreateBinder(this, value => username = value, username));
        // Declares value as the attribute the onchange binder keeps in sync, which the renderer
        // needs to diff a two-way bound input correctly.
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(31, "div");
        builder.AddAttribute(32, "class", "login-field");
        builder.AddMarkupContent(33, "<label>Password</label>");
        builder.OpenElement(34, "input");
        builder.AddAttribute(35, "type", "password");
        builder.AddAttribute(36, "name", "Password");
        builder.AddAttribute(37, "placeholder", "Enter password");
        builder.AddAttribute(38, "autocomplete", "current-password");
        builder.AddAttribute(39, "value", BindConverter.FormatValue(password));
        builder.AddAttribute(40, "onchange", EventCallback.Factory.CreateBinder(this, value => password = value, password));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(41, "<button type=\"submit\" class=\"login-btn\">Login</button>");
        builder.CloseElement();

        // The divider and Microsoft sign-in link appear only when the runtime state reported
        // enabled at initialization; the link is an ordinary navigation outside the form, so it
        // carries no token.
        if (entraEnabled)
        {
            builder.AddMarkupContent(42, "<div class=\"login-divider\"><span>or</span></div>");
            builder.AddMarkupContent(43,
                "<a href=\"/account/login-microsoft\" class=\"login-btn-microsoft\">" +
                "<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 21 21\" width=\"20\" height=\"20\">" +
                "<rect x=\"1\" y=\"1\" width=\"9\" height=\"9\" fill=\"#f25022\"></rect>\n" +
                "<rect x=\"11\" y=\"1\" width=\"9\" height=\"9\" fill=\"#7fba00\"></rect>\n" +
                "<rect x=\"1\" y=\"11\" width=\"9\" height=\"9\" fill=\"#00a4ef\"></rect>\n" +
                "<rect x=\"11\" y=\"11\" width=\"9\" height=\"9\" fill=\"#ffb900\"></rect></svg>\n" +
                "    Sign in with Microsoft\n" +
                "</a>");
        }

        // The register link appears only when self-registration is allowed; the register page
        // reads the same setting again itself.
        if (registrationOpen)
        {
            builder.AddMarkupContent(44, "<div class=\"login-back\"><a href=\"/register\" class=\"login-back-link\">Don't have an account? Register</a></div>");
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Runs before the first render, so every field BuildRenderTree reads is already set when the
    /// markup is produced.
    /// </summary>
    protected override void OnInitialized()
    {
        entraEnabled = EntraState.IsEnabled;
        registrationOpen = AppearanceSvc.AllowSelfRegistration;
        var httpContext = HttpContextAccessor.HttpContext;
        if (httpContext != null)
        {
            // GetAndStoreTokens issues the cookie half of the token pair on the response and
            // returns the matching request token that goes into the form.
            var tokens = Antiforgery.GetAndStoreTokens(httpContext);
            antiforgeryToken = tokens.RequestToken ?? "";
        }

        // Example: for /login?error=locked&message=setup, query["error"] is locked and
        // query["message"] is setup; a missing key yields null.
        var query = System.Web.HttpUtility.ParseQueryString(new Uri(Navigation.Uri).Query);
        var error = query["error"];
        if (!string.IsNullOrEmpty(error))
        {
            // Unrecognized codes fall back to the same text as invalid, so any unknown code still
            // reads as a failed login.
            errorMessage = error switch
            {
                "invalid"       => "Invalid username or password.",
                "locked"        => "Your account has been locked after too many failed attempts. Please wait a few minutes and try again, or contact an administrator if the problem persists.",
                "tokenexpired"  => "Your password change session has expired. Please log in again.",
                "entra"         => "Microsoft sign-in failed. Please try again or use your username and password.",
                "entranoaccount" => "Your Microsoft account is not set up in VisualNavigator. Contact your administrator.",
                _               => "Invalid username or password."
            };
        }

        // success messages (e.g. after setup)
        var message = query["message"];
        // Only the exact value setup sets the success banner; any other value, or no message key,
        // clears it.
        if (message == "setup")
            successMessage = "✓ Password set successfully. Please log in.";
        else
            successMessage = string.Empty;
    }
}
