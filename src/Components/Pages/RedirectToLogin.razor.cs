/*
 * Sends an interactive user to /login by client-side navigation; during non-interactive rendering
 * it does nothing.
 */
using Microsoft.AspNetCore.Components;
namespace VisualNavigator.Components.Pages;

public class RedirectToLogin : ComponentBase
{
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    protected override void OnInitialized()
    {
        if (!RendererInfo.IsInteractive) return;
        Navigation.NavigateTo("/login", forceLoad: false);
    }
}
