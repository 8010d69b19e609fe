/*
 * Data holder pairing a user key with a preferred template key.
 */
namespace VisualNavigator.ConfigModels;

public class ConfigUserTemplatePreference
{
    public int PreferenceKey { get; set; }
    public int UserKey { get; set; }
    public int TemplateKey { get; set; }   // -1 = no template selected
}
