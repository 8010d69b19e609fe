/*
 * Renders the /admin landing page: a grid of cards, each leading to one administration route.
 * Besides the AdminOnly policy on the class, the render checks the injected auth state itself.
 * Anyone who is not both signed in and an admin gets a denial panel and nothing else. Past that
 * check, each card sits behind either IsPowerUserOrAdmin or IsAdmin. Every card wires a click and
 * a keydown to the same GoTo method. The keydown path goes through OnCardKey, which calls that
 * method only for Enter or Space. All GoTo methods navigate with forceLoad false, staying inside
 * the client router.
 */
#pragma warning disable CS1591, CS9237, CS8019, CS1573, CS8018, CS0105
using System;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using VisualNavigator.Auth;
using VisualNavigator.Data;
using VisualNavigator.Services;
namespace VisualNavigator.Components.Pages
{
    /// <summary>
    /// Names the AdminOnly policy for this routed page. Separately from it, BuildRenderTree checks
    /// IsLoggedIn and IsAdmin on the injected auth state. It renders a denial panel when either is
    /// false.
    /// </summary>
    [Microsoft.AspNetCore.Authorization.AuthorizeAttribute(Policy="AdminOnly")]
    [Microsoft.AspNetCore.Components.RouteAttribute("/admin")]
    public class AdminDashboard : ComponentBase
    {
        /// <summary>
        /// Builds the whole page in one pass, and every Open call is matched by a Close. Each
        /// builder call carries a literal sequence number that Blazor's diffing uses to match
        /// frames between renders. Those numbers are unique and tied to their call site, so a new
        /// card needs its own unused numbers placed in order rather than reused ones.
        /// </summary>
        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            // The title is added before the access check, so denied users also get Admin Dashboard
            // as the tab title.
            __builder.OpenComponent<global::Microsoft.AspNetCore.Components.Web.PageTitle>(0);
            __builder.AddAttribute(1, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                __builder2.AddContent(2, "Admin Dashboard");
            }
            ));
            __builder.CloseComponent();
#nullable restore
#line 23 "Components/Pages/AdminDashboard.razor"
 // Lets through only users who are both signed in and admins. Example: a signed-in user with
 // IsAdmin false takes this branch and sees the denial panel, even one for whom IsPowerUserOrAdmin
 // is true. So IsAdmin is already true by the time any card check below runs.
 if (!AuthState.IsLoggedIn || !AuthState.IsAdmin)
{

#line default
#line hidden
#nullable disable
            // Inserted as raw markup, not escaped text. It reuses the login-container and
            // login-box classes for the denial panel.
            __builder.AddMarkupContent(3, "<div class=\"login-container\"><div class=\"login-box\"><h2>Access Denied</h2>\n            <p>You do not have permission to access this area.</p>\n            <p style=\"font-size:0.85rem; color:#888; margin-top:0.5rem;\">Contact your administrator to request access.</p></div></div>");
#nullable restore
#line 26 "Components/Pages/AdminDashboard.razor"
    // Ends the render early. No element is open at this point, so the tree stays balanced. The
    // admin container, every card and all their handlers are skipped.
    return;
}

#line default
#line hidden
#nullable disable
            // Outer container for the admin view; its matching CloseElement is the final call of
            // the method.
            __builder.OpenElement(4, "div");
            __builder.AddAttribute(5, "class", "admin-container");
            __builder.AddMarkupContent(6, "<h2>Admin Dashboard</h2>\n        ");
            __builder.OpenElement(7, "p");
            __builder.AddAttribute(8, "class", "admin-welcome");
            __builder.AddContent(9, "Welcome, ");
            // CurrentUser is read with a null-conditional. A null user yields null content, so the
            // paragraph shows just Welcome, with nothing after it.
            __builder.AddContent(10, 
#nullable restore
#line 30 "Components/Pages/AdminDashboard.razor"
                                   AuthState.CurrentUser?.Username

#line default
#line hidden
#nullable disable
            );
            __builder.CloseElement();
            __builder.AddMarkupContent(11, "\n\n        ");
            // Holds every card and is closed by the second-to-last CloseElement.
            __builder.OpenElement(12, "div");
            __builder.AddAttribute(13, "class", "admin-cards");
#nullable restore
#line 34 "Components/Pages/AdminDashboard.razor"
             // First of the role checks, which alternate between IsPowerUserOrAdmin and IsAdmin.
             // The card headings run in alphabetical order. A new card therefore goes into
             // whichever check block sits at its place in that order, or into a new block when the
             // neighbouring block uses the other check.
             if (AuthState.IsPowerUserOrAdmin)
            {

#line default
#line hidden
#nullable disable
            // Each card is a div with role button and tabindex 0. The role makes assistive tools
            // announce it as a button. The tabindex puts it in the Tab order; a plain div takes no
            // focus, so without it the keydown handler below could never fire.
            __builder.OpenElement(14, "div");
            __builder.AddAttribute(15, "class", "admin-card");
            __builder.AddAttribute(16, "role", "button");
            __builder.AddAttribute(17, "tabindex", "0");
            // A click goes straight to GoToAnalysis, which navigates to /admin/analysis.
            __builder.AddAttribute(18, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
#nullable restore
#line 36 "Components/Pages/AdminDashboard.razor"
                                                  GoToAnalysis

#line default
#line hidden
#nullable disable
            ));
            // Passes the key event and GoToAnalysis, as an Action, into OnCardKey. Example:
            // pressing Enter while the card has focus calls GoToAnalysis and moves to
            // /admin/analysis. Pressing A or Tab calls nothing, so Tab still moves focus to the
            // next card.
            __builder.AddAttribute(19, "onkeydown", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.KeyboardEventArgs>(this, 
#nullable restore
#line 37 "Components/Pages/AdminDashboard.razor"
                                                                                              e => OnCardKey(e, GoToAnalysis)

#line default
#line hidden
#nullable disable
            ));
            // The icon div is aria-hidden, so screen readers skip it and the heading below names
            // the card.
            __builder.AddMarkupContent(20, "<div class=\"admin-card-icon\" aria-hidden=\"true\">⚙️</div>\n                    ");
            __builder.AddMarkupContent(21, "<h3>Analysis Designer</h3>\n                    ");
            __builder.AddMarkupContent(22, "<p>Configure indicators, aggregates, filters and keyed comparisons per level</p>");
            __builder.CloseElement();
#nullable restore
#line 39 "Components/Pages/AdminDashboard.razor"
            }

#line default
#line hidden
#nullable disable
#nullable restore
#line 40 "Components/Pages/AdminDashboard.razor"
             // IsAdmin block holding the Appearance and Audit Log cards. Past the guard IsAdmin is
             // already true, so this block renders whenever the page gets this far. If the guard
             // is ever loosened, this check alone decides whether these two cards appear.
             if (AuthState.IsAdmin)
            {

#line default
#line hidden
#nullable disable
            // Appearance card: a click, Enter or Space ends in GoToAppearance, which opens
            // /admin/appearance.
            __builder.OpenElement(23, "div");
            __builder.AddAttribute(24, "class", "admin-card");
            __builder.AddAttribute(25, "role", "button");
            __builder.AddAttribute(26, "tabindex", "0");
            __builder.AddAttribute(27, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
#nullable restore
#line 42 "Components/Pages/AdminDashboard.razor"
                                                  GoToAppearance

#line default
#line hidden
#nullable disable
            ));
            __builder.AddAttribute(28, "onkeydown", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.KeyboardEventArgs>(this, 
#nullable restore
#line 43 "Components/Pages/AdminDashboard.razor"
                                                                                              e => OnCardKey(e, GoToAppearance)

#line default
#line hidden
#nullable disable
            ));
            __builder.AddMarkupContent(29, "<div class=\"admin-card-icon\" aria-hidden=\"true\">🎨</div>\n                    ");
            __builder.AddMarkupContent(30, "<h3>Appearance</h3>\n                    ");
            __builder.AddMarkupContent(31, "<p>Configure fonts and tile display style for all users</p>");
            __builder.CloseElement();
            // Audit Log card, second in the same IsAdmin block. Its click and keyboard handlers
            // both end in GoToAuditLog, which opens /admin/auditlog.
            __builder.OpenElement(32, "div");
            __builder.AddAttribute(33, "class", "admin-card");
            __builder.AddAttribute(34, "role", "button");
            __builder.AddAttribute(35, "tabindex", "0");
            __builder.AddAttribute(36, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
#nullable restore
#line 44 "Components/Pages/AdminDashboard.razor"
                                                  GoToAuditLog

#line default
#line hidden
#nullable disable
            ));
            __builder.AddAttribute(37, "onkeydown", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.KeyboardEventArgs>(this, 
#nullable restore
#line 45 "Components/Pages/AdminDashboard.razor"
                                                                                              e => OnCardKey(e, GoToAuditLog)

#line default
#line hidden
#nullable disable
            ));
            __builder.AddMarkupContent(38, "<div class=\"admin-card-icon\" aria-hidden=\"true\">📋</div>\n                    ");
            __builder.AddMarkupContent(39, "<h3>Audit Log</h3>\n                    ");
            __builder.AddMarkupContent(40, "<p>View authentication events and configuration changes</p>");
            __builder.CloseElement();
#nullable restore
#line 47 "Components/Pages/AdminDashboard.razor"
            }

#line default
#line hidden
#nullable disable
#nullable restore
#line 48 "Components/Pages/AdminDashboard.razor"
             // Database Snapshots card, under IsPowerUserOrAdmin. It is reached only by users the
             // IsAdmin guard has admitted. Its handlers call GoToSnapshots, which opens
             // /admin/snapshots.
             if (AuthState.IsPowerUserOrAdmin)
            {

#line default
#line hidden
#nullable disable
            __builder.OpenElement(41, "div");
            __builder.AddAttribute(42, "class", "admin-card");
            __builder.AddAttribute(43, "role", "button");
            __builder.AddAttribute(44, "tabindex", "0");
            __builder.AddAttribute(45, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
#nullable restore
#line 50 "Components/Pages/AdminDashboard.razor"
                                                  GoToSnapshots

#line default
#line hidden
#nullable disable
            ));
            __builder.AddAttribute(46, "onkeydown", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.KeyboardEventArgs>(this, 
#nullable restore
#line 51 "Components/Pages/AdminDashboard.razor"
                                                                                              e => OnCardKey(e, GoToSnapshots)

#line default
#line hidden
#nullable disable
            ));
            __builder.AddMarkupContent(47, "<div class=\"admin-card-icon\" aria-hidden=\"true\">📸</div>\n                    ");
            __builder.AddMarkupContent(48, "<h3>Database Snapshots</h3>\n                    ");
            __builder.AddMarkupContent(49, "<p>Schedule periodic captures of dashboard data for trend reporting</p>");
            __builder.CloseElement();
#nullable restore
#line 53 "Components/Pages/AdminDashboard.razor"
            }

#line default
#line hidden
#nullable disable
#nullable restore
#line 54 "Components/Pages/AdminDashboard.razor"
             // IsAdmin block holding the Data Sources and Error Log cards. As with the other
             // IsAdmin blocks, the guard above has already required IsAdmin.
             if (AuthState.IsAdmin)
            {

#line default
#line hidden
#nullable disable
            // Data Sources card; both handlers call GoToDataSources, which opens
            // /admin/datasources.
            __builder.OpenElement(50, "div");
            __builder.AddAttribute(51, "class", "admin-card");
            __builder.AddAttribute(52, "role", "button");
            __builder.AddAttribute(53, "tabindex", "0");
            __builder.AddAttribute(54, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
#nullable restore
#line 56 "Components/Pages/AdminDashboard.razor"
                                                  GoToDataSources

#line default
#line hidden
#nullable disable
            ));
            __builder.AddAttribute(55, "onkeydown", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.KeyboardEventArgs>(this, 
#nullable restore
#line 57 "Components/Pages/AdminDashboard.razor"
                                                                                              e => OnCardKey(e, GoToDataSources)

#line default
#line hidden
#nullable disable
            ));
            __builder.AddMarkupContent(56, "<div class=\"admin-card-icon\" aria-hidden=\"true\">🗄️</div>\n                    ");
            __builder.AddMarkupContent(57, "<h3>Data Sources</h3>\n                    ");
            __builder.AddMarkupContent(58, "<p>Manage SQL Server connections</p>");
            __builder.CloseElement();
            // Error Log card, last in this block; GoToErrorLog opens /admin/errorlog.
            __builder.OpenElement(59, "div");
            __builder.AddAttribute(60, "class", "admin-card");
            __builder.AddAttribute(61, "role", "button");
            __builder.AddAttribute(62, "tabindex", "0");
            __builder.AddAttribute(63, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
#nullable restore
#line 58 "Components/Pages/AdminDashboard.razor"
                                                  GoToErrorLog

#line default
#line hidden
#nullable disable
            ));
            __builder.AddAttribute(64, "onkeydown", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.KeyboardEventArgs>(this, 
#nullable restore
#line 59 "Components/Pages/AdminDashboard.razor"
                                                                                              e => OnCardKey(e, GoToErrorLog)

#line default
#line hidden
#nullable disable
            ));
            __builder.AddMarkupContent(65, "<div class=\"admin-card-icon\" aria-hidden=\"true\">⚠️</div>\n                    ");
            __builder.AddMarkupContent(66, "<h3>Error Log</h3>\n                    ");
            __builder.AddMarkupContent(67, "<p>View application errors encountered by users</p>");
            __builder.CloseElement();
#nullable restore
#line 61 "Components/Pages/AdminDashboard.razor"
            }

#line default
#line hidden
#nullable disable
#nullable restore
#line 62 "Components/Pages/AdminDashboard.razor"
             // Groups card under IsPowerUserOrAdmin; both handlers call GoToGroups, which opens
             // /admin/groups.
             if (AuthState.IsPowerUserOrAdmin)
            {

#line default
#line hidden
#nullable disable
            __builder.OpenElement(68, "div");
            __builder.AddAttribute(69, "class", "admin-card");
            __builder.AddAttribute(70, "role", "button");
            __builder.AddAttribute(71, "tabindex", "0");
            __builder.AddAttribute(72, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
#nullable restore
#line 64 "Components/Pages/AdminDashboard.razor"
                                                  GoToGroups

#line default
#line hidden
#nullable disable
            ));
            __builder.AddAttribute(73, "onkeydown", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.KeyboardEventArgs>(this, 
#nullable restore
#line 65 "Components/Pages/AdminDashboard.razor"
                                                                                              e => OnCardKey(e, GoToGroups)

#line default
#line hidden
#nullable disable
            ));
            __builder.AddMarkupContent(74, "<div class=\"admin-card-icon\" aria-hidden=\"true\">🔐</div>\n                    ");
            __builder.AddMarkupContent(75, "<h3>Groups</h3>\n                    ");
            __builder.AddMarkupContent(76, "<p>Control which users can see which dashboards</p>");
            __builder.CloseElement();
#nullable restore
#line 67 "Components/Pages/AdminDashboard.razor"
            }

#line default
#line hidden
#nullable disable
#nullable restore
#line 68 "Components/Pages/AdminDashboard.razor"
             // IsAdmin block with only the Licence card. Its handlers call GoToLicence, which
             // opens /admin/licence.
             if (AuthState.IsAdmin)
            {

#line default
#line hidden
#nullable disable
            __builder.OpenElement(77, "div");
            __builder.AddAttribute(78, "class", "admin-card");
            __builder.AddAttribute(79, "role", "button");
            __builder.AddAttribute(80, "tabindex", "0");
            __builder.AddAttribute(81, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
#nullable restore
#line 70 "Components/Pages/AdminDashboard.razor"
                                                  GoToLicence

#line default
#line hidden
#nullable disable
            ));
            __builder.AddAttribute(82, "onkeydown", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.KeyboardEventArgs>(this, 
#nullable restore
#line 71 "Components/Pages/AdminDashboard.razor"
                                                                                              e => OnCardKey(e, GoToLicence)

#line default
#line hidden
#nullable disable
            ));
            __builder.AddMarkupContent(83, "<div class=\"admin-card-icon\" aria-hidden=\"true\">🔑</div>\n                    ");
            __builder.AddMarkupContent(84, "<h3>Licence</h3>\n                    ");
            __builder.AddMarkupContent(85, "<p>View and manage your Visual Navigator licence</p>");
            __builder.CloseElement();
#nullable restore
#line 73 "Components/Pages/AdminDashboard.razor"
            }

#line default
#line hidden
#nullable disable
#nullable restore
#line 75 "Components/Pages/AdminDashboard.razor"
             // Page Designer card under IsPowerUserOrAdmin. Its handlers call GoToPageDesigner,
             // which opens /admin/pagedesigner.
             if (AuthState.IsPowerUserOrAdmin)
            {

#line default
#line hidden
#nullable disable
            __builder.OpenElement(86, "div");
            __builder.AddAttribute(87, "class", "admin-card");
            __builder.AddAttribute(88, "role", "button");
            __builder.AddAttribute(89, "tabindex", "0");
            __builder.AddAttribute(90, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
#nullable restore
#line 77 "Components/Pages/AdminDashboard.razor"
                                                  GoToPageDesigner

#line default
#line hidden
#nullable disable
            ));
            __builder.AddAttribute(91, "onkeydown", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.KeyboardEventArgs>(this, 
#nullable restore
#line 78 "Components/Pages/AdminDashboard.razor"
                                                                                              e => OnCardKey(e, GoToPageDesigner)

#line default
#line hidden
#nullable disable
            ));
            // Same icon as the Appearance card, so only the heading tells the two apart.
            __builder.AddMarkupContent(92, "<div class=\"admin-card-icon\" aria-hidden=\"true\">🎨</div>\n                    ");
            __builder.AddMarkupContent(93, "<h3>Page Designer</h3>\n                    ");
            __builder.AddMarkupContent(94, "<p>Design the detail view layout for each level</p>");
            __builder.CloseElement();
#nullable restore
#line 80 "Components/Pages/AdminDashboard.razor"
            }

#line default
#line hidden
#nullable disable
#nullable restore
#line 81 "Components/Pages/AdminDashboard.razor"
             // IsAdmin block with only the Single Sign-On card. Its handlers call GoToSso, which
             // opens /admin/sso.
             if (AuthState.IsAdmin)
            {

#line default
#line hidden
#nullable disable
            __builder.OpenElement(95, "div");
            __builder.AddAttribute(96, "class", "admin-card");
            __builder.AddAttribute(97, "role", "button");
            __builder.AddAttribute(98, "tabindex", "0");
            __builder.AddAttribute(99, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
#nullable restore
#line 83 "Components/Pages/AdminDashboard.razor"
                                                  GoToSso

#line default
#line hidden
#nullable disable
            ));
            __builder.AddAttribute(100, "onkeydown", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.KeyboardEventArgs>(this, 
#nullable restore
#line 84 "Components/Pages/AdminDashboard.razor"
                                                                                              e => OnCardKey(e, GoToSso)

#line default
#line hidden
#nullable disable
            ));
            __builder.AddMarkupContent(101, "<div class=\"admin-card-icon\" aria-hidden=\"true\">🔒</div>\n                    ");
            __builder.AddMarkupContent(102, "<h3>Single Sign-On</h3>\n                    ");
            __builder.AddMarkupContent(103, "<p>Configure Microsoft Entra ID sign-in</p>");
            __builder.CloseElement();
#nullable restore
#line 86 "Components/Pages/AdminDashboard.razor"
            }

#line default
#line hidden
#nullable disable
#nullable restore
#line 87 "Components/Pages/AdminDashboard.razor"
             // Templates card under IsPowerUserOrAdmin; its handlers call GoToTemplates, which
             // opens /admin/templates.
             if (AuthState.IsPowerUserOrAdmin)
            {

#line default
#line hidden
#nullable disable
            __builder.OpenElement(104, "div");
            __builder.AddAttribute(105, "class", "admin-card");
            __builder.AddAttribute(106, "role", "button");
            __builder.AddAttribute(107, "tabindex", "0");
            __builder.AddAttribute(108, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
#nullable restore
#line 89 "Components/Pages/AdminDashboard.razor"
                                                  GoToTemplates

#line default
#line hidden
#nullable disable
            ));
            __builder.AddAttribute(109, "onkeydown", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.KeyboardEventArgs>(this, 
#nullable restore
#line 90 "Components/Pages/AdminDashboard.razor"
                                                                                              e => OnCardKey(e, GoToTemplates)

#line default
#line hidden
#nullable disable
            ));
            __builder.AddMarkupContent(110, "<div class=\"admin-card-icon\" aria-hidden=\"true\">📋</div>\n                    ");
            __builder.AddMarkupContent(111, "<h3>Templates</h3>\n                    ");
            __builder.AddMarkupContent(112, "<p>Create templates, define levels, fields and joins</p>");
            __builder.CloseElement();
#nullable restore
#line 92 "Components/Pages/AdminDashboard.razor"
            }

#line default
#line hidden
#nullable disable
#nullable restore
#line 93 "Components/Pages/AdminDashboard.razor"
             // IsAdmin block with three cards, in this order: Tile Notes, Tooltip Text and Users.
             // It is the largest block, so removing this one check would hide all three at once.
             if (AuthState.IsAdmin)
            {

#line default
#line hidden
#nullable disable
            // Tile Notes card; GoToNotes opens /admin/notes.
            __builder.OpenElement(113, "div");
            __builder.AddAttribute(114, "class", "admin-card");
            __builder.AddAttribute(115, "role", "button");
            __builder.AddAttribute(116, "tabindex", "0");
            __builder.AddAttribute(117, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
#nullable restore
#line 94 "Components/Pages/AdminDashboard.razor"
                                                  GoToNotes

#line default
#line hidden
#nullable disable
            ));
            __builder.AddAttribute(118, "onkeydown", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.KeyboardEventArgs>(this, 
#nullable restore
#line 95 "Components/Pages/AdminDashboard.razor"
                                                                                              e => OnCardKey(e, GoToNotes)

#line default
#line hidden
#nullable disable
            ));
            __builder.AddMarkupContent(119, "<div class=\"admin-card-icon\" aria-hidden=\"true\">📝</div>\n                    ");
            __builder.AddMarkupContent(120, "<h3>Tile Notes</h3>\n                    ");
            __builder.AddMarkupContent(121, "<p>View and manage notes left by users on dashboard tiles</p>");
            __builder.CloseElement();
            // Tooltip Text card; GoToTooltipText opens /admin/tooltip-text, the only admin route
            // here with a hyphen.
            __builder.OpenElement(122, "div");
            __builder.AddAttribute(123, "class", "admin-card");
            __builder.AddAttribute(124, "role", "button");
            __builder.AddAttribute(125, "tabindex", "0");
            __builder.AddAttribute(126, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
#nullable restore
#line 96 "Components/Pages/AdminDashboard.razor"
                                                  GoToTooltipText

#line default
#line hidden
#nullable disable
            ));
            __builder.AddAttribute(127, "onkeydown", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.KeyboardEventArgs>(this, 
#nullable restore
#line 97 "Components/Pages/AdminDashboard.razor"
                                                                                              e => OnCardKey(e, GoToTooltipText)

#line default
#line hidden
#nullable disable
            ));
            __builder.AddMarkupContent(128, "<div class=\"admin-card-icon\" aria-hidden=\"true\">💬</div>\n                    ");
            __builder.AddMarkupContent(129, "<h3>Tooltip Text</h3>\n                    ");
            __builder.AddMarkupContent(130, "<p>Edit the help text shown on buttons and column headers</p>");
            __builder.CloseElement();
            // Users card, last in this block; GoToUsers opens /admin/users.
            __builder.OpenElement(131, "div");
            __builder.AddAttribute(132, "class", "admin-card");
            __builder.AddAttribute(133, "role", "button");
            __builder.AddAttribute(134, "tabindex", "0");
            __builder.AddAttribute(135, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
#nullable restore
#line 98 "Components/Pages/AdminDashboard.razor"
                                                  GoToUsers

#line default
#line hidden
#nullable disable
            ));
            __builder.AddAttribute(136, "onkeydown", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.KeyboardEventArgs>(this, 
#nullable restore
#line 99 "Components/Pages/AdminDashboard.razor"
                                                                                              e => OnCardKey(e, GoToUsers)

#line default
#line hidden
#nullable disable
            ));
            __builder.AddMarkupContent(137, "<div class=\"admin-card-icon\" aria-hidden=\"true\">👥</div>\n                    ");
            __builder.AddMarkupContent(138, "<h3>Users</h3>\n                    ");
            __builder.AddMarkupContent(139, "<p>Manage user access and roles</p>");
            __builder.CloseElement();
#nullable restore
#line 101 "Components/Pages/AdminDashboard.razor"
            }

#line default
#line hidden
#nullable disable
#nullable restore
#line 102 "Components/Pages/AdminDashboard.razor"
             // Workbooks card under IsPowerUserOrAdmin, last in the grid. Its heading says
             // Workbooks, but its handlers call GoToDataLoads, which opens /admin/dataloads. A
             // search by heading text will not find the route or method name.
             if (AuthState.IsPowerUserOrAdmin)
            {

#line default
#line hidden
#nullable disable
            __builder.OpenElement(140, "div");
            __builder.AddAttribute(141, "class", "admin-card");
            __builder.AddAttribute(142, "role", "button");
            __builder.AddAttribute(143, "tabindex", "0");
            __builder.AddAttribute(144, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
#nullable restore
#line 104 "Components/Pages/AdminDashboard.razor"
                                                  GoToDataLoads

#line default
#line hidden
#nullable disable
            ));
            __builder.AddAttribute(145, "onkeydown", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.KeyboardEventArgs>(this, 
#nullable restore
#line 105 "Components/Pages/AdminDashboard.razor"
                                                                                              e => OnCardKey(e, GoToDataLoads)

#line default
#line hidden
#nullable disable
            ));
            __builder.AddMarkupContent(146, "<div class=\"admin-card-icon\" aria-hidden=\"true\">📂</div>\n                    ");
            __builder.AddMarkupContent(147, "<h3>Workbooks</h3>\n                    ");
            __builder.AddMarkupContent(148, "<p>Upload Excel datasets and make them available for dashboard configuration</p>");
            __builder.CloseElement();
#nullable restore
#line 107 "Components/Pages/AdminDashboard.razor"
            }

#line default
#line hidden
#nullable disable
            // Closes admin-cards, and the next call closes admin-container; removing either leaves
            // the tree unbalanced.
            __builder.CloseElement();
            __builder.CloseElement();
        }
        #pragma warning restore 1998

        /// <summary>
        /// Set by injection before OnInitialized and the first render; default! only silences the
        /// nullable warning. Each render reads IsLoggedIn, IsAdmin, IsPowerUserOrAdmin and
        /// CurrentUser from it afresh, so the guard and cards reflect those values at render time.
        /// </summary>
        [global::Microsoft.AspNetCore.Components.InjectAttribute] private AppAuthStateProvider AuthState { get; set; } = default!;
        [global::Microsoft.AspNetCore.Components.InjectAttribute] private NavigationManager Navigation { get; set; } = default!;
        /// <summary>
        /// Keyboard handler shared by all cards. It compares KeyboardEventArgs.Key, the DOM key
        /// value. Enter reports Enter, and the space bar reports a single space in current browsers
        /// and Spacebar in some older ones. A match runs the card's navigation Action once. Any
        /// other key falls through, so arrows and Tab keep their normal behaviour.
        /// </summary>
        private void OnCardKey(KeyboardEventArgs e, Action action) { if (e.Key is "Enter" or " " or "Spacebar") action(); }
        /// <summary>
        /// Each GoTo method maps one card to one route. The positional false is forceLoad, so
        /// navigation stays inside the client router without a full page reload. Both the click and
        /// keyboard paths of a card call the same method, so changing a route here changes it for
        /// both.
        /// </summary>
        void GoToDataSources() => Navigation.NavigateTo("/admin/datasources", false);
        void GoToTemplates() => Navigation.NavigateTo("/admin/templates", false);
        void GoToPageDesigner() => Navigation.NavigateTo("/admin/pagedesigner", false);
        void GoToAnalysis() => Navigation.NavigateTo("/admin/analysis", false);
        void GoToUsers() => Navigation.NavigateTo("/admin/users", false);
        void GoToSso() => Navigation.NavigateTo("/admin/sso", false);
        void GoToGroups() => Navigation.NavigateTo("/admin/groups", false);
        void GoToNotes() => Navigation.NavigateTo("/admin/notes", false);
        void GoToAppearance() => Navigation.NavigateTo("/admin/appearance", false);
        void GoToTooltipText() => Navigation.NavigateTo("/admin/tooltip-text", false);
        void GoToAuditLog() => Navigation.NavigateTo("/admin/auditlog", false);
        void GoToErrorLog() => Navigation.NavigateTo("/admin/errorlog", false);
        void GoToLicence() => Navigation.NavigateTo("/admin/licence", false);
        void GoToDataLoads() => Navigation.NavigateTo("/admin/dataloads", false);
        void GoToSnapshots() => Navigation.NavigateTo("/admin/snapshots", false);
    }
}
#pragma warning restore 1591
