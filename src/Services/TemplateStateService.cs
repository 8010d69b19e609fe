/*
 * Holds one user's dashboard template selection, the published template list and a saved
 * drill-down position. InitialiseAsync loads templates under a semaphore and picks the current
 * template. SetTemplate and NavigateToTop only raise events for subscribers to act on.
 * SaveNavigationState and ClearNavigationState keep the level and breadcrumb between page visits,
 * and Reset clears selection and navigation together.
 */
using VisualNavigator.ConfigModels;

namespace VisualNavigator.Services;

public class TemplateStateService
{
    /// <summary>
    /// Serialises InitialiseAsync calls only; the setters and other methods take no lock.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);

    public ConfigDashboardTemplate? CurrentTemplate { get; private set; }
    public List<ConfigDashboardTemplate> PublishedTemplates { get; private set; } = [];
    public int SavedLevelIndex { get; private set; }
    public List<DynamicRow> SavedBreadcrumbRows { get; private set; } = [];
    public bool HasSavedState { get; private set; }

    // Alert navigation handed over to the dashboard page across a page transition.
    public PendingAlertNav? PendingAlertNavigation { get; set; }

    public event Action? OnTemplateChanged;
    public event Action? OnNavigateToTop;

    public async Task InitialiseAsync(ConfigService configService, int? userKey = null, bool isAdmin = false)
    {
        await _lock.WaitAsync();
        try
        {
            PublishedTemplates = await configService.GetPublishedTemplatesAsync(userKey, isAdmin);

            // On re-initialisation the same template key is kept if still published, otherwise the
            // default, otherwise the first; an empty list leaves it null.
            if (CurrentTemplate is not null)
            {
                // Refresh the cached template from the newly loaded list.
                CurrentTemplate = PublishedTemplates.FirstOrDefault(t => t.TemplateKey == CurrentTemplate.TemplateKey)
                                  ?? PublishedTemplates.FirstOrDefault(t => t.IsDefault)
                                  ?? PublishedTemplates.FirstOrDefault();
                return;
            }

            // The saved preference applies to the initial selection only; SetTemplate
            // does not store a preference.
            ConfigDashboardTemplate? preferred = null;
            // Without a user key, or when the saved key is no longer published, selection falls
            // through to the default template.
            if (userKey.HasValue)
            {
                var savedKey = await configService.GetUserTemplatePreferenceAsync(userKey.Value);
                if (savedKey.HasValue)
                    preferred = PublishedTemplates.FirstOrDefault(t => t.TemplateKey == savedKey.Value);
            }

            // If no template is published, CurrentTemplate stays null.
            CurrentTemplate = preferred
                              ?? PublishedTemplates.FirstOrDefault(t => t.IsDefault)
                              ?? PublishedTemplates.FirstOrDefault();
        }
        finally { _lock.Release(); }
    }

    public void SetTemplate(ConfigDashboardTemplate template)
    {
        CurrentTemplate = template;
        // Changing template does not clear saved navigation state.
        OnTemplateChanged?.Invoke();
    }

    public void NavigateToTop() => OnNavigateToTop?.Invoke();

    public void SaveNavigationState(int levelIndex, List<DynamicRow> breadcrumbRows)
    {
        SavedLevelIndex = levelIndex;
        // Copies the list so later changes to the caller's list do not alter the saved breadcrumb;
        // the rows themselves are shared.
        SavedBreadcrumbRows = [.. breadcrumbRows];
        HasSavedState = true;
    }

    public void ClearNavigationState()
    {
        SavedLevelIndex = 0;
        SavedBreadcrumbRows = [];
        HasSavedState = false;
    }

    public void Reset()
    {
        // PendingAlertNavigation and event subscribers are left as they are, and no event is
        // raised.
        CurrentTemplate = null;
        PublishedTemplates = [];
        ClearNavigationState();
    }
}
