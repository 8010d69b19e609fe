/*
 * Data holder granting a template, by key, to another user's key.
 */
namespace VisualNavigator.ConfigModels;

public class ConfigTemplateSharing
{
    public int SharingKey { get; set; }
    public int TemplateKey { get; set; }
    public int SharedWithUserKey { get; set; }
}
