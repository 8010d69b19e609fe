/*
 * Renders a fixed Not Found heading and message at /not-found inside MainLayout, with no state or
 * parameters.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using VisualNavigator.Components.Layout;

namespace VisualNavigator.Components.Pages
{
    [Route("/not-found")]
    [Layout(typeof(MainLayout))]
    public class NotFound : ComponentBase
    {
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Static markup only; nothing is computed, so these two sequence numbers never need to
            // change.
            builder.AddMarkupContent(0, "<h3>Not Found</h3>\n");
            builder.AddMarkupContent(1, "<p>Sorry, the content you are looking for does not exist.</p>");
        }
    }
}
