using VisualNavigator.ConfigModels;

namespace VisualNavigator.Services;

// Loads all tooltip text once and serves lookups by key, so the Razor template
// stays SQL-free. Exceptions raised while loading propagate to the caller.
public class TooltipTextService(ConfigService config)
{
    private bool _loaded;
    private Dictionary<string, string> _cache = new(StringComparer.OrdinalIgnoreCase);

    // True once the tooltip cache has loaded and holds at least one non-empty
    // entry.
    public bool HasAnyText => _loaded && _cache.Values.Any(v => !string.IsNullOrEmpty(v));

    /// <summary>
    /// Returns an empty string, never null, before loading or for an unknown key.
    /// </summary>
    public string Get(string key)
        => !_loaded
            ? ""
            : (_cache.TryGetValue(key, out var v) ? v : "");

    public async Task EnsureLoadedAsync()
    {
        if (_loaded) return;
        await RefreshAsync();
    }

    public async Task RefreshAsync()
    {
        var rows = await config.GetAllTooltipsAsync();
        // ToDictionary throws on keys that differ only in case, and that exception reaches the
        // caller with the old cache still in place.
        _cache = rows.ToDictionary(r => r.TooltipKey, r => r.TooltipText, StringComparer.OrdinalIgnoreCase);
        // Set only after the new cache is in place, so a failed load leaves the service unloaded
        // and EnsureLoadedAsync retries.
        _loaded = true;
    }
}
