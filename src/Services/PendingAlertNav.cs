/*
 * Carries a template key, a top-level row and alert details between pages.
 */
using VisualNavigator.ConfigModels;

namespace VisualNavigator.Services;

public class PendingAlertNav
{
    public int TemplateKey { get; set; }
    public DynamicRow TopLevelRow { get; set; } = new();
    public AlertDetail Detail { get; set; } = new();
}
