/*
 * Layout that renders the routed page's Body and nothing else, with no navigation, header or
 * wrapper element. Pages assigned this layout appear with no surrounding chrome.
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
    public class BlankLayout : LayoutComponentBase
    {
        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            // Body holds the page content; when it is null, nothing is rendered.
            __builder.AddContent(0, Body);
        }
    }
}
#pragma warning restore 1591
