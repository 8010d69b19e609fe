/*
 * Renders a slide-out navigation menu by writing Blazor's render tree directly. A toggle button is
 * always drawn. While the menu is open, it adds a backdrop and a panel holding Home, a collapsible
 * Reports section, Admin and Dashboard Designer sections shown only for the matching permission,
 * and an Account section with preferences and logout. Private boolean fields hold the open and
 * expanded states. Click and key handlers flip them, and the component re-renders afterwards
 * because every callback is created with this component as its receiver. Navigation helpers clear
 * the open flag before routing. OnInitialized fetches an antiforgery request token once, and the
 * logout form posts it back.
 */
using Microsoft.AspNetCore.Antiforgery;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using VisualNavigator.Auth;

namespace VisualNavigator.Components.Layout
{
    /// <summary>
    /// Derives straight from ComponentBase and overrides BuildRenderTree instead of using markup,
    /// so every element, attribute and sequence number is written by hand below.
    /// </summary>
    public class AppMenu : ComponentBase
    {
        /// <summary>
        /// Used only in OnInitialized to produce the request token that the logout form carries.
        /// </summary>
        [Inject] private IAntiforgery Antiforgery { get; set; } = null!;
        /// <summary>
        /// HttpContext may be null here, so OnInitialized checks it before asking for tokens.
        /// </summary>
        [Inject] private IHttpContextAccessor HttpContextAccessor { get; set; } = null!;
        /// <summary>
        /// Read on every render for IsAdmin, HasDesignerAccess and CurrentUser, so a change in
        /// these shows up the next time this component renders.
        /// </summary>
        [Inject] private AppAuthStateProvider AuthState { get; set; } = null!;
        [Inject] private NavigationManager Navigation { get; set; } = null!;

        /// <summary>
        /// Gates everything except the toggle button; it starts false, so the menu starts closed.
        /// </summary>
        private bool menuOpen;
        /// <summary>
        /// The three expanded flags start false and survive closing the menu, since CloseMenu only
        /// clears menuOpen: expand Reports, close the menu, reopen it, and Reports is still
        /// expanded.
        /// </summary>
        private bool reportsExpanded;
        private bool adminExpanded;
        private bool powerUserExpanded;
        /// <summary>
        /// Filled once in OnInitialized and written into the hidden field of the logout form on
        /// each render; it keeps its initial value when no HttpContext was available.
        /// </summary>
        private string antiforgeryToken = "";

        /// <summary>
        /// Sequence numbers are fixed literals per call site, and Blazor's diff matches frames by
        /// them across renders, so never compute them in a loop or reuse one number at two sites;
        /// when adding elements, pick unused numbers that keep source order increasing.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "button");
            builder.AddAttribute(1, "class", "hamburger-btn");
            // Creating the callback with this as receiver makes Blazor re-render this component
            // after ToggleMenu runs, which is how the flipped flag becomes visible.
            builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleMenu));
            builder.AddAttribute(3, "title", "Menu");
            builder.AddAttribute(4, "aria-label", "Toggle navigation menu");
            // Mirrors menuOpen as the literal strings that ARIA expects, rather than a bool
            // attribute value.
            builder.AddAttribute(5, "aria-expanded", menuOpen ? "true" : "false");
            builder.AddMarkupContent(6, "<svg width=\"18\" height=\"18\" viewBox=\"0 0 18 18\" xmlns=\"http://www.w3.org/2000/svg\" aria-hidden=\"true\" focusable=\"false\"><rect y=\"2\" width=\"18\" height=\"2.2\" rx=\"1.1\" fill=\"currentColor\"></rect>\n        <rect y=\"8\" width=\"18\" height=\"2.2\" rx=\"1.1\" fill=\"currentColor\"></rect>\n        <rect y=\"14\" width=\"18\" height=\"2.2\" rx=\"1.1\" fill=\"currentColor\"></rect></svg>");
            builder.CloseElement();

            // Closing removes the backdrop and panel from the DOM rather than hiding them, so only
            // the boolean fields carry state from one opening to the next.
            if (menuOpen)
            {
                builder.OpenElement(7, "div");
                builder.AddAttribute(8, "class", "menu-backdrop");
                // Clicking anywhere on the backdrop outside the panel closes the menu through the
                // same handler as the close button.
                builder.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseMenu));
                builder.CloseElement();

                builder.OpenElement(10, "div");
                builder.AddAttribute(11, "class", "menu-panel menu-panel-open");

                builder.OpenElement(12, "div");
                builder.AddAttribute(13, "class", "menu-panel-header");
                // AddMarkupContent inserts raw HTML without encoding, which is acceptable here
                // only because every such string in this file is a constant.
                builder.AddMarkupContent(14, "<span class=\"menu-panel-title\">Menu</span>\n            ");
                builder.OpenElement(15, "button");
                builder.AddAttribute(16, "class", "menu-close-btn");
                // Same CloseMenu handler as the backdrop, so both paths leave the menu in one
                // state.
                builder.AddAttribute(17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseMenu));
                builder.AddAttribute(18, "aria-label", "Close menu");
                builder.AddMarkupContent(19, "✕");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(20, "\n\n        \n        ");

                // Home
                builder.OpenElement(21, "div");
                // Each section is a plain div with this class; Home has no header and no expanded
                // flag, so its single item always shows when the menu is open.
                builder.AddAttribute(22, "class", "menu-section");
                // AddMenuItem opens region 23, and inside it numbering restarts at 0; for example,
                // the item's div is 0 and its content 6 within the region, so the outer sequence
                // 30 that follows cannot clash.
                AddMenuItem(builder, 23, "menu-item", GoHome,
                    "<svg width=\"14\" height=\"14\" viewBox=\"0 0 14 14\" xmlns=\"http://www.w3.org/2000/svg\" style=\"margin-right:8px; opacity:0.7;\" aria-hidden=\"true\" focusable=\"false\"><path d=\"M7 1L1 6.5V13h4V9h4v4h4V6.5L7 1z\" fill=\"currentColor\"></path></svg>\n                Home\n            ");
                builder.CloseElement();
                builder.AddMarkupContent(30, "\n\n        \n        ");

                // Reports
                builder.OpenElement(31, "div");
                builder.AddAttribute(32, "class", "menu-section");
                // The header is always drawn and carries reportsExpanded for its aria-expanded and
                // chevron; the five report items below exist only while that flag is true.
                AddSectionHeader(builder, 33, "<span class=\"menu-section-label\" style=\"margin:0;\">Reports</span>\n                ", reportsExpanded, ToggleReports);
                if (reportsExpanded)
                {
                    // Each indented item gets its own fixed region number (45, 53, 61, 69, 77)
                    // with whitespace markup between them, keeping the diff stable whether the
                    // block is present or not.
                    AddMenuItem(builder, 45, "menu-item menu-item-indented", GoToAlertSummary,
                        "<svg width=\"14\" height=\"14\" viewBox=\"0 0 14 14\" xmlns=\"http://www.w3.org/2000/svg\" style=\"margin-right:8px; opacity:0.7;\" aria-hidden=\"true\" focusable=\"false\"><circle cx=\"7\" cy=\"7\" r=\"6\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.5\"></circle>\n                        <rect x=\"6.3\" y=\"3.5\" width=\"1.4\" height=\"4.5\" rx=\"0.7\" fill=\"currentColor\"></rect>\n                        <circle cx=\"7\" cy=\"10\" r=\"0.9\" fill=\"currentColor\"></circle></svg>\n                    Alert Summary\n                ");
                    builder.AddMarkupContent(52, "\n                ");
                    AddMenuItem(builder, 53, "menu-item menu-item-indented", GoToIndicatorStatus,
                        "<svg width=\"14\" height=\"14\" viewBox=\"0 0 14 14\" xmlns=\"http://www.w3.org/2000/svg\" style=\"margin-right:8px; opacity:0.7;\" aria-hidden=\"true\" focusable=\"false\"><circle cx=\"7\" cy=\"7\" r=\"5.5\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.5\"></circle>\n                        <circle cx=\"7\" cy=\"7\" r=\"2.5\" fill=\"currentColor\"></circle></svg>\n                    Indicator Status\n                ");
                    builder.AddMarkupContent(60, "\n                ");
                    AddMenuItem(builder, 61, "menu-item menu-item-indented", GoToTrendGraph,
                        "<svg width=\"14\" height=\"14\" viewBox=\"0 0 14 14\" xmlns=\"http://www.w3.org/2000/svg\" style=\"margin-right:8px; opacity:0.7;\" aria-hidden=\"true\" focusable=\"false\"><polyline points=\"1,11 4,7 7,9 10,4 13,2\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.5\" stroke-linejoin=\"round\" stroke-linecap=\"round\"></polyline></svg>\n                    Trend Graph\n                ");
                    builder.AddMarkupContent(68, "\n                ");
                    AddMenuItem(builder, 69, "menu-item menu-item-indented", GoToDataMatrices,
                        "<svg width=\"14\" height=\"14\" viewBox=\"0 0 14 14\" xmlns=\"http://www.w3.org/2000/svg\" style=\"margin-right:8px; opacity:0.7;\" aria-hidden=\"true\" focusable=\"false\"><rect x=\"1\" y=\"1\" width=\"12\" height=\"12\" rx=\"1.2\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.3\"></rect>\n                        <line x1=\"1\" y1=\"5\" x2=\"13\" y2=\"5\" stroke=\"currentColor\" stroke-width=\"1.1\"></line>\n                        <line x1=\"1\" y1=\"9\" x2=\"13\" y2=\"9\" stroke=\"currentColor\" stroke-width=\"1.1\"></line>\n                        <line x1=\"5\" y1=\"1\" x2=\"5\" y2=\"13\" stroke=\"currentColor\" stroke-width=\"1.1\"></line>\n                        <line x1=\"9\" y1=\"1\" x2=\"9\" y2=\"13\" stroke=\"currentColor\" stroke-width=\"1.1\"></line></svg>\n                    Data Matrices\n                ");
                    builder.AddMarkupContent(76, "\n                ");
                    AddMenuItem(builder, 77, "menu-item menu-item-indented", GoToNotesList,
                        "<svg width=\"14\" height=\"14\" viewBox=\"0 0 14 14\" xmlns=\"http://www.w3.org/2000/svg\" style=\"margin-right:8px; opacity:0.7;\" aria-hidden=\"true\" focusable=\"false\"><rect x=\"2\" y=\"1.5\" width=\"10\" height=\"11\" rx=\"1.2\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.3\"></rect>\n                        <line x1=\"4\" y1=\"4.5\" x2=\"10\" y2=\"4.5\" stroke=\"currentColor\" stroke-width=\"1.1\"></line>\n                        <line x1=\"4\" y1=\"7\" x2=\"10\" y2=\"7\" stroke=\"currentColor\" stroke-width=\"1.1\"></line>\n                        <line x1=\"4\" y1=\"9.5\" x2=\"8\" y2=\"9.5\" stroke=\"currentColor\" stroke-width=\"1.1\"></line></svg>\n                    Notes List\n                ");
                }
                // Closes the Reports section div in both the expanded and collapsed branches.
                builder.CloseElement();

                // Admin
                if (AuthState.IsAdmin)
                {
                    // IsAdmin is re-read on every render; this check only decides whether the
                    // Admin section appears in the menu.
                    builder.OpenElement(84, "div");
                    builder.AddAttribute(85, "class", "menu-section");
                    AddSectionHeader(builder, 86, "<span class=\"menu-section-label\" style=\"margin:0;\">Admin</span>\n                    ", adminExpanded, ToggleAdmin);
                    if (adminExpanded)
                    {
                        // Shown only while adminExpanded is true; the admin items use sequences 98
                        // and 106 inside their own regions.
                        AddMenuItem(builder, 98, "menu-item menu-item-indented", GoToAdmin,
                            "<svg width=\"14\" height=\"14\" viewBox=\"0 0 14 14\" xmlns=\"http://www.w3.org/2000/svg\" style=\"margin-right:8px; opacity:0.7;\" aria-hidden=\"true\" focusable=\"false\"><circle cx=\"7\" cy=\"7\" r=\"2\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.3\"></circle>\n                            <path d=\"M7 1v2M7 11v2M1 7h2M11 7h2M2.93 2.93l1.41 1.41M9.66 9.66l1.41 1.41M2.93 11.07l1.41-1.41M9.66 4.34l1.41-1.41\" stroke=\"currentColor\" stroke-width=\"1.3\"></path></svg>\n                        Admin Dashboard\n                    ");
                        builder.AddMarkupContent(105, "\n                    ");
                        AddMenuItem(builder, 106, "menu-item menu-item-indented", GoToUsers,
                            "<svg width=\"14\" height=\"14\" viewBox=\"0 0 14 14\" xmlns=\"http://www.w3.org/2000/svg\" style=\"margin-right:8px; opacity:0.7;\" aria-hidden=\"true\" focusable=\"false\"><circle cx=\"5\" cy=\"4.5\" r=\"2.5\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.3\"></circle>\n                            <path d=\"M1 12c0-2.2 1.8-4 4-4s4 1.8 4 4\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.3\"></path>\n                            <path d=\"M10 7.5c1.1 0 2 .9 2 2v2\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.3\"></path>\n                            <circle cx=\"10.5\" cy=\"5\" r=\"1.8\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.3\"></circle></svg>\n                        Users\n                    ");
                    }
                    builder.CloseElement();
                }

                // Dashboard designer
                if (AuthState.HasDesignerAccess)
                {
                    // HasDesignerAccess is checked independently of IsAdmin, so a user may see
                    // both sections, either one, or neither.
                    builder.OpenElement(113, "div");
                    builder.AddAttribute(114, "class", "menu-section");
                    AddSectionHeader(builder, 115, "<span class=\"menu-section-label\" style=\"margin:0;\">Dashboard Designer</span>\n                    ", powerUserExpanded, TogglePowerUser);
                    if (powerUserExpanded)
                    {
                        // Item labels and helper names differ here: the "Workbooks" item calls
                        // GoToDataLoads, which routes to /admin/dataloads, so search by route when
                        // tracing an item.
                        AddMenuItem(builder, 127, "menu-item menu-item-indented", GoToDataLoads,
                            "<svg width=\"14\" height=\"14\" viewBox=\"0 0 14 14\" xmlns=\"http://www.w3.org/2000/svg\" style=\"margin-right:8px; opacity:0.7;\" aria-hidden=\"true\" focusable=\"false\"><rect x=\"1\" y=\"1\" width=\"12\" height=\"12\" rx=\"1.5\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.3\"></rect>\n                            <line x1=\"7\" y1=\"4\" x2=\"7\" y2=\"10\" stroke=\"currentColor\" stroke-width=\"1.3\"></line>\n                            <polyline points=\"4.5,6.5 7,4 9.5,6.5\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.3\"></polyline></svg>\n                        Workbooks\n                    ");
                        builder.AddMarkupContent(134, "\n                    ");
                        AddMenuItem(builder, 135, "menu-item menu-item-indented", GoToSnapshots,
                            "<svg width=\"14\" height=\"14\" viewBox=\"0 0 14 14\" xmlns=\"http://www.w3.org/2000/svg\" style=\"margin-right:8px; opacity:0.7;\" aria-hidden=\"true\" focusable=\"false\"><rect x=\"1\" y=\"1\" width=\"12\" height=\"12\" rx=\"1.5\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.3\"></rect>\n                            <circle cx=\"7\" cy=\"7\" r=\"2.2\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.3\"></circle></svg>\n                        Database Snapshots\n                    ");
                        builder.AddMarkupContent(142, "\n                    ");
                        AddMenuItem(builder, 143, "menu-item menu-item-indented", GoToTemplates,
                            "<svg width=\"14\" height=\"14\" viewBox=\"0 0 14 14\" xmlns=\"http://www.w3.org/2000/svg\" style=\"margin-right:8px; opacity:0.7;\" aria-hidden=\"true\" focusable=\"false\"><rect x=\"1\" y=\"1\" width=\"12\" height=\"12\" rx=\"1.5\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.3\"></rect>\n                            <line x1=\"1\" y1=\"4.5\" x2=\"13\" y2=\"4.5\" stroke=\"currentColor\" stroke-width=\"1.1\"></line>\n                            <line x1=\"4\" y1=\"7\" x2=\"10\" y2=\"7\" stroke=\"currentColor\" stroke-width=\"1.1\"></line>\n                            <line x1=\"4\" y1=\"9.5\" x2=\"8\" y2=\"9.5\" stroke=\"currentColor\" stroke-width=\"1.1\"></line></svg>\n                        Templates\n                    ");
                        builder.AddMarkupContent(150, "\n                    ");
                        AddMenuItem(builder, 151, "menu-item menu-item-indented", GoToGroups,
                            "<svg width=\"14\" height=\"14\" viewBox=\"0 0 14 14\" xmlns=\"http://www.w3.org/2000/svg\" style=\"margin-right:8px; opacity:0.7;\" aria-hidden=\"true\" focusable=\"false\"><rect x=\"1\" y=\"1\" width=\"5.5\" height=\"5.5\" rx=\"1\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.3\"></rect>\n                            <rect x=\"7.5\" y=\"1\" width=\"5.5\" height=\"5.5\" rx=\"1\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.3\"></rect>\n                            <rect x=\"1\" y=\"7.5\" width=\"5.5\" height=\"5.5\" rx=\"1\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.3\"></rect>\n                            <rect x=\"7.5\" y=\"7.5\" width=\"5.5\" height=\"5.5\" rx=\"1\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.3\"></rect></svg>\n                        Groups\n                    ");
                        builder.AddMarkupContent(158, "\n                    ");
                        AddMenuItem(builder, 159, "menu-item menu-item-indented", GoToAnalysisDesigner,
                            "<svg width=\"14\" height=\"14\" viewBox=\"0 0 14 14\" xmlns=\"http://www.w3.org/2000/svg\" style=\"margin-right:8px; opacity:0.7;\" aria-hidden=\"true\" focusable=\"false\"><circle cx=\"7\" cy=\"7\" r=\"5.5\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.3\"></circle>\n                            <line x1=\"7\" y1=\"3\" x2=\"7\" y2=\"7\" stroke=\"currentColor\" stroke-width=\"1.5\"></line>\n                            <circle cx=\"7\" cy=\"7\" r=\"1\" fill=\"currentColor\"></circle></svg>\n                        Analysis Builder\n                    ");
                        builder.AddMarkupContent(166, "\n                    ");
                        AddMenuItem(builder, 167, "menu-item menu-item-indented", GoToPageDesigner,
                            "<svg width=\"14\" height=\"14\" viewBox=\"0 0 14 14\" xmlns=\"http://www.w3.org/2000/svg\" style=\"margin-right:8px; opacity:0.7;\" aria-hidden=\"true\" focusable=\"false\"><rect x=\"1\" y=\"1\" width=\"12\" height=\"12\" rx=\"1.5\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.3\"></rect>\n                            <line x1=\"1\" y1=\"5\" x2=\"13\" y2=\"5\" stroke=\"currentColor\" stroke-width=\"1.1\"></line>\n                            <line x1=\"7\" y1=\"5\" x2=\"7\" y2=\"13\" stroke=\"currentColor\" stroke-width=\"1.1\"></line></svg>\n                        Page Designer\n                    ");
                    }
                    builder.CloseElement();
                }

                // Account
                builder.OpenElement(174, "div");
                builder.AddAttribute(175, "class", "menu-section");
                // The Account label is static markup with no toggle, so its rows show whenever the
                // menu is open.
                builder.AddMarkupContent(176, "<div class=\"menu-section-label\">Account</div>\n            ");
                builder.OpenElement(177, "div");
                // Built inline rather than through AddMenuItem because it appends the username as
                // encoded text after the icon markup.
                builder.AddAttribute(178, "class", "menu-item menu-item-user");
                builder.AddAttribute(179, "role", "button");
                builder.AddAttribute(180, "tabindex", "0");
                builder.AddAttribute(181, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoToPreferences));
                // The lambda hands GoToPreferences to OnItemKey, so Enter or Space behaves like a
                // click on this row.
                builder.AddAttribute(182, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, e => OnItemKey(e, GoToPreferences)));
                builder.AddAttribute(183, "title", "Preferences");
                builder.AddMarkupContent(184, "<svg width=\"14\" height=\"14\" viewBox=\"0 0 14 14\" xmlns=\"http://www.w3.org/2000/svg\" style=\"margin-right:8px; opacity:0.5;\" aria-hidden=\"true\" focusable=\"false\"><circle cx=\"7\" cy=\"4.5\" r=\"2.5\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.3\"></circle>\n                    <path d=\"M2 12c0-2.8 2.2-5 5-5s5 2.2 5 5\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.3\"></path></svg>\n                ");
                // AddContent HTML-encodes the text; when CurrentUser is null the null-conditional
                // yields null and only the icon shows.
                builder.AddContent(185, AuthState.CurrentUser?.Username);
                builder.CloseElement();
                builder.AddMarkupContent(186, "\n            ");
                // The form has no Blazor submit handler, so the browser sends an ordinary POST to
                // /account/logout instead of a client-side navigation.
                builder.OpenElement(187, "form");
                builder.AddAttribute(188, "method", "post");
                builder.AddAttribute(189, "action", "/account/logout");
                // display:contents removes the form's own box from layout, so the logout button
                // lays out like a direct child of the section.
                builder.AddAttribute(190, "style", "display:contents;");
                builder.OpenElement(191, "input");
                // __RequestVerificationToken is the default form field name that ASP.NET Core
                // antiforgery reads, so the logout endpoint can validate the token posted from
                // here.
                builder.AddAttribute(192, "name", "__RequestVerificationToken");
                builder.AddAttribute(193, "type", "hidden");
                builder.AddAttribute(194, "value", antiforgeryToken);
                builder.CloseElement();
                builder.AddMarkupContent(195, "\n                ");
                // A real submit button, so it needs none of the keyboard handling that the div
                // rows get from OnItemKey.
                builder.AddMarkupContent(196, "<button type=\"submit\" class=\"menu-item menu-item-logout\"><svg width=\"14\" height=\"14\" viewBox=\"0 0 14 14\" xmlns=\"http://www.w3.org/2000/svg\" style=\"margin-right:8px; opacity:0.7;\" aria-hidden=\"true\" focusable=\"false\"><path d=\"M5 2H2a1 1 0 0 0-1 1v8a1 1 0 0 0 1 1h3\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.3\"></path>\n                        <line x1=\"9\" y1=\"7\" x2=\"13\" y2=\"7\" stroke=\"currentColor\" stroke-width=\"1.3\"></line>\n                        <polyline points=\"11,5 13,7 11,9\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.3\"></polyline></svg>\n                    Logout\n                </button>");
                builder.CloseElement();
                builder.CloseElement();

                // Closes the menu panel div opened at sequence 10.
                builder.CloseElement();
            }
        }

        // Clickable row with role=button that also reacts to the keyboard
        private void AddMenuItem(RenderTreeBuilder builder, int sequence, string cssClass, Action action, string content)
        {
            // Opening a region gives the caller's single sequence number to the whole item, so the
            // inner numbers 0 to 6 are local and the same helper can be called from many call
            // sites.
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", cssClass);
            builder.AddAttribute(2, "role", "button");
            builder.AddAttribute(3, "tabindex", "0");
            builder.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, action));
            // The lambda captures action, so click and keyboard activation always run the same
            // handler.
            builder.AddAttribute(5, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, e => OnItemKey(e, action)));
            // Inserted as raw markup, so callers must pass constant HTML such as the icon and
            // label strings above.
            builder.AddMarkupContent(6, content);
            builder.CloseElement();
            builder.CloseRegion();
        }

        // Collapsible section heading with a chevron
        private void AddSectionHeader(RenderTreeBuilder builder, int sequence, string labelMarkup, bool expanded, Action toggle)
        {
            // Wrapped in a region for the same reason as AddMenuItem, so the header's inner
            // numbers 0 to 11 never collide with the caller's.
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "menu-section-label-row");
            builder.AddAttribute(2, "role", "button");
            builder.AddAttribute(3, "tabindex", "0");
            // Screen readers read the expanded state from here, while sighted users get it from
            // the chevron class below.
            builder.AddAttribute(4, "aria-expanded", expanded ? "true" : "false");
            builder.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, toggle));
            builder.AddAttribute(6, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, e => OnItemKey(e, toggle)));
            builder.AddMarkupContent(7, labelMarkup);
            builder.OpenElement(8, "span");
            // With expanded true the class is "menu-chevron menu-chevron-open"; with false it is
            // "menu-chevron " and the trailing space is harmless.
            builder.AddAttribute(9, "class", "menu-chevron " + (expanded ? "menu-chevron-open" : ""));
            builder.AddAttribute(10, "aria-hidden", "true");
            // Added with AddContent, so the glyph is inserted as encoded text rather than markup.
            builder.AddContent(11, "⌄");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Runs once per component instance before the first render, so every later render reuses
        /// the same token.
        /// </summary>
        protected override void OnInitialized()
        {
            var httpContext = HttpContextAccessor.HttpContext;
            if (httpContext is not null)
            {
                // GetAndStoreTokens also stores the cookie half of the antiforgery pair on the
                // response, which the posted request token is checked against.
                var tokens = Antiforgery.GetAndStoreTokens(httpContext);
                // A null RequestToken falls back to the field's initial value, so the hidden input
                // always gets a string.
                antiforgeryToken = tokens.RequestToken ?? "";
            }
        }

        // Keyboard handler used on non-button rows with role=button
        private void OnItemKey(KeyboardEventArgs e, Action action)
        {
            // Enter and " " are the standard key values; "Spacebar" is an older name some browsers
            // report for the space key.
            if (e.Key == "Enter" || e.Key == " " || e.Key == "Spacebar")
            {
                // Calls action directly, not through an EventCallback; the re-render still follows
                // because the surrounding onkeydown callback was created with this component as
                // receiver.
                action();
            }
        }

        /// <summary>
        /// Used only by the hamburger button; every other path into closing goes through CloseMenu.
        /// </summary>
        private void ToggleMenu() => menuOpen = !menuOpen;
        /// <summary>
        /// Clears only menuOpen and leaves the section flags as they were, which is what keeps
        /// expansion across openings.
        /// </summary>
        private void CloseMenu() => menuOpen = false;

        private void ToggleReports() => reportsExpanded = !reportsExpanded;
        private void ToggleAdmin() => adminExpanded = !adminExpanded;
        private void TogglePowerUser() => powerUserExpanded = !powerUserExpanded;

        // ── Navigation helpers ───────────────────────────────────────────────

        private void GoHome()
        {
            // Closing first means the panel is already gone on the render that follows; forceLoad
            // false lets the router handle the route in place, and replace false adds a history
            // entry so Back returns to the previous page.
            CloseMenu();
            Navigation.NavigateTo("/", forceLoad: false, replace: false);
        }

        private void GoToPreferences()
        {
            CloseMenu();
            Navigation.NavigateTo("/account/preferences", forceLoad: false, replace: false);
        }

        private void GoToAlertSummary()
        {
            CloseMenu();
            // Reached from the Alert Summary item; like every helper that follows, it closes the
            // menu and then navigates within the app.
            Navigation.NavigateTo("/reports/alerts", forceLoad: false, replace: false);
        }

        private void GoToIndicatorStatus()
        {
            CloseMenu();
            Navigation.NavigateTo("/reports/indicators", forceLoad: false, replace: false);
        }

        private void GoToTrendGraph()
        {
            CloseMenu();
            Navigation.NavigateTo("/reports/trend", forceLoad: false, replace: false);
        }

        private void GoToDataMatrices()
        {
            CloseMenu();
            Navigation.NavigateTo("/reports/matrices", forceLoad: false, replace: false);
        }

        private void GoToNotesList()
        {
            CloseMenu();
            Navigation.NavigateTo("/reports/notes", forceLoad: false, replace: false);
        }

        private void GoToDataSources()
        {
            CloseMenu();
            Navigation.NavigateTo("/admin/datasources", forceLoad: false, replace: false);
        }

        private void GoToTemplates()
        {
            CloseMenu();
            Navigation.NavigateTo("/admin/templates", forceLoad: false, replace: false);
        }

        private void GoToUsers()
        {
            CloseMenu();
            // Reached from the Users item in the Admin section, which is drawn only for admins.
            Navigation.NavigateTo("/admin/users", forceLoad: false, replace: false);
        }

        private void GoToGroups()
        {
            CloseMenu();
            Navigation.NavigateTo("/admin/groups", forceLoad: false, replace: false);
        }

        private void GoToAdmin()
        {
            CloseMenu();
            Navigation.NavigateTo("/admin", forceLoad: false, replace: false);
        }

        private void GoToNotes()
        {
            CloseMenu();
            Navigation.NavigateTo("/admin/notes", forceLoad: false, replace: false);
        }

        private void GoToAppearance()
        {
            CloseMenu();
            Navigation.NavigateTo("/admin/appearance", forceLoad: false, replace: false);
        }

        private void GoToAuditLog()
        {
            CloseMenu();
            Navigation.NavigateTo("/admin/auditlog", forceLoad: false, replace: false);
        }

        private void GoToLicence()
        {
            CloseMenu();
            Navigation.NavigateTo("/admin/licence", forceLoad: false, replace: false);
        }

        private void GoToDataLoads()
        {
            CloseMenu();
            Navigation.NavigateTo("/admin/dataloads", forceLoad: false, replace: false);
        }

        private void GoToSnapshots()
        {
            CloseMenu();
            Navigation.NavigateTo("/admin/snapshots", forceLoad: false, replace: false);
        }

        private void GoToAnalysisDesigner()
        {
            CloseMenu();
            // The "Analysis Builder" item calls this helper, so its label, helper name and route
            // all differ.
            Navigation.NavigateTo("/admin/analysis", forceLoad: false, replace: false);
        }

        private void GoToPageDesigner()
        {
            CloseMenu();
            // Reached from the Page Designer item, the last entry in the Dashboard Designer
            // section.
            Navigation.NavigateTo("/admin/pagedesigner", forceLoad: false, replace: false);
        }
    }
}
