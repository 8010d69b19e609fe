/*
 * Renders the reconnection dialog: a module script loaded from the component's companion file,
 * followed by a fixed dialog with separate messages and buttons for first rejoin, repeated
 * attempts, failure, pause and failed resume. It holds no state and has no parameters, so every
 * render produces the same output.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace VisualNavigator.Components.Layout;

public class ReconnectModal : ComponentBase
{
    /// <summary>
    /// Added as a valueless attribute on the script tag, matching the same attribute inside the
    /// dialog markup, so scoped styles reach both.
    /// </summary>
    private const string ScopeId = "b-94kun3lwy1";

    private const string DialogMarkup =
        "<dialog id=\"components-reconnect-modal\" data-nosnippet b-94kun3lwy1><div class=\"components-reconnect-container\" b-94kun3lwy1><div class=\"components-rejoining-animation\" aria-hidden=\"true\" b-94kun3lwy1><div b-94kun3lwy1></div>\r\n            <div b-94kun3lwy1></div></div>\r\n        <p class=\"components-reconnect-first-attempt-visible\" b-94kun3lwy1>\r\n            Rejoining the server...\r\n        </p>\r\n        <p class=\"components-reconnect-repeated-attempt-visible\" b-94kun3lwy1>\r\n            Rejoin failed... trying again in <span id=\"components-seconds-to-next-attempt\" b-94kun3lwy1></span> seconds.\r\n        </p>\r\n        <p class=\"components-reconnect-failed-visible\" b-94kun3lwy1>\r\n            Failed to rejoin.<br b-94kun3lwy1>Please retry or reload the page.\r\n        </p>\r\n        <button id=\"components-reconnect-button\" class=\"components-reconnect-failed-visible\" b-94kun3lwy1>\r\n            Retry\r\n        </button>\r\n        <p class=\"components-pause-visible\" b-94kun3lwy1>\r\n            The session has been paused by the server.\r\n        </p>\r\n        <p class=\"components-resume-failed-visible\" b-94kun3lwy1>\r\n            Failed to resume the session.<br b-94kun3lwy1>Please retry or reload the page.\r\n        </p>\r\n        <button id=\"components-resume-button\" class=\"components-pause-visible components-resume-failed-visible\" b-94kun3lwy1>\r\n            Resume\r\n        </button></div></dialog>";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "script");
        builder.AddAttribute(1, "type", "module");
        // Assets resolves the logical path of the companion script to the URL the app actually
        // serves for it.
        builder.AddAttribute(2, "src", Assets["Components/Layout/ReconnectModal.razor.js"]);
        builder.AddAttribute(3, ScopeId);
        builder.CloseElement();
        builder.AddMarkupContent(4, "\r\n\r\n");
        builder.AddMarkupContent(5, DialogMarkup);
    }
}
