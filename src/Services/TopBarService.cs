using Microsoft.AspNetCore.Components;

namespace VisualNavigator.Services;

// Shares a RenderFragment of controls for the top bar; setting it notifies
// subscribers so they can re-render.
public class TopBarService
{
    private RenderFragment? _controls;
    public RenderFragment? Controls
    {
        get => _controls;
        // Raises OnChanged on every set, even with the same fragment or null.
        set { _controls = value; OnChanged?.Invoke(); }
    }

    public event Action? OnChanged;
}
