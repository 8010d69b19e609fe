/*
 * Shows a fixed access-denied panel at the /access-denied route: a page title, a heading, two
 * short paragraphs and one button. When the component initializes, it reads the injected auth
 * state. If someone is already signed in, it navigates to the root route. The button's handler
 * goes to that same root route. Both navigations pass forceLoad false, so the router swaps pages
 * in place rather than reloading the browser.
 */
#pragma warning disable CS1591, CS9237, CS8019, CS1573, CS8018, CS0105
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
    [Microsoft.AspNetCore.Components.RouteAttribute("/access-denied")]
    public class AccessDenied : ComponentBase
    {
        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            // PageTitle sets the browser tab title to Access Denied while this page is shown.
            __builder.OpenComponent<global::Microsoft.AspNetCore.Components.Web.PageTitle>(0);
            __builder.AddAttribute(1, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                __builder2.AddContent(2, "Access Denied");
            }
            ));
            __builder.CloseComponent();
            __builder.AddMarkupContent(3, "\r\n\r\n");
            __builder.OpenElement(4, "div");
            // Reuses the login-container and login-box class names, so the panel takes whatever
            // styling those classes carry.
            __builder.AddAttribute(5, "class", "login-container");
            __builder.OpenElement(6, "div");
            __builder.AddAttribute(7, "class", "login-box");
            __builder.AddMarkupContent(8, "<h2>Access Denied</h2>\r\n        ");
            __builder.AddMarkupContent(9, "<p style=\"color:#555; font-size:0.95rem; margin-bottom:1.5rem;\">\r\n            You do not have access to Visual Navigator.\r\n        </p>\r\n        ");
            __builder.AddMarkupContent(10, "<p style=\"color:#888; font-size:0.85rem;\">\r\n            Please contact your administrator to request access.\r\n        </p>\r\n        ");
            __builder.OpenElement(11, "div");
            __builder.AddAttribute(12, "style", "margin-top:1.5rem;");
            __builder.OpenElement(13, "button");
            __builder.AddAttribute(14, "class", "login-btn");
            // Because the callback is created with this as receiver, the component re-renders
            // after GoHome runs. The MouseEventArgs value is ignored.
            __builder.AddAttribute(15, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
#nullable restore
#line 24 "Components/Pages/AccessDenied.razor"
                                   GoHome

#line default
#line hidden
#nullable disable
            ));
            __builder.AddMarkupContent(16, "← Back to Dashboard");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
        }
        #pragma warning restore 1998

        [global::Microsoft.AspNetCore.Components.InjectAttribute] private AppAuthStateProvider AuthState { get; set; } = default!;
        [global::Microsoft.AspNetCore.Components.InjectAttribute] private NavigationManager Navigation { get; set; } = default!;
        /// <summary>
        /// Runs before the first render, after the injected properties are set, so AuthState can be
        /// read here.
        /// </summary>
        protected override void OnInitialized()
        {
            if (AuthState.IsLoggedIn)
                Navigation.NavigateTo("/", forceLoad: false);
        }
    
        void GoHome() => Navigation.NavigateTo("/", forceLoad: false);
    }
}
#pragma warning restore 1591
