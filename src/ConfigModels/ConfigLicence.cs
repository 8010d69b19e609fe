/*
 * Data holder for stored licence text, its key and load time.
 */
namespace VisualNavigator.ConfigModels;

public class ConfigLicence
{
    public int LicenceKey { get; set; }
    public DateTime LoadedDate { get; set; }
    public string LicenceContent { get; set; } = string.Empty;
}
