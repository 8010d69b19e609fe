/*
 * Holds an on/off tooltip flag, initially off, and raises OnChange on every set.
 */
namespace VisualNavigator.Services;

public class TooltipService
{
    public bool IsEnabled { get; private set; }

    public event Action? OnChange;

    public void SetEnabled(bool value)
    {
        IsEnabled = value;
        OnChange?.Invoke();
    }
}
