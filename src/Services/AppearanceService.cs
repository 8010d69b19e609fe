/*
 * Holds the current settings object and exposes selected values as read-only properties. Apply
 * swaps in the whole object, then notifies subscribers through OnChanged.
 */
using VisualNavigator.ConfigModels;

namespace VisualNavigator.Services
{
    public class AppearanceService
    {
        private ConfigAppSetting _settings = new();

        public string BodyFont => _settings.BodyFont;
        public string MonoFont => _settings.MonoFont;
        public int PasswordExpiryDays => _settings.PasswordExpiryDays;
        public int SessionTimeoutMinutes => _settings.SessionTimeoutMinutes;
        public bool TileHoverLift => _settings.TileHoverLift;
        public bool TileHoverHighlight => _settings.TileHoverHighlight;
        public bool AllowSelfRegistration => _settings.AllowSelfRegistration;
        public bool ReadOnlyDesignerMode => _settings.ReadOnlyDesignerMode;

        public event Action? OnChanged;

        public void Apply(ConfigAppSetting settings)
        {
            // The reference is replaced before the event fires, so handlers see the new values.
            // Until the first Apply, a default ConfigAppSetting supplies every value.
            _settings = settings;
            OnChanged?.Invoke();
        }

        public ConfigAppSetting Current => _settings;
    }
}
