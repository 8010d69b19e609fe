/*
 * Holds the current theme name, starting at "light", and raises OnChanged only when a different
 * value is set.
 */
namespace VisualNavigator.Services;

public class ThemeStateService
{
    private string _currentTheme = "light";

    public string CurrentTheme
    {
        get => _currentTheme;
        set
        {
            if (_currentTheme == value) return;
            _currentTheme = value;
            OnChanged?.Invoke();
        }
    }

    public event Action? OnChanged;
}
