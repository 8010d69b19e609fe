/*
 * Defines a titled, ordered section of a level's detail view that holds its own field list, empty
 * by default.
 */
namespace VisualNavigator.ConfigModels;

public class ConfigLevelDetailSection
{
    public int SectionKey { get; set; }
    public int LevelKey { get; set; }
    public string SectionTitle { get; set; } = string.Empty;
    public int SectionOrder { get; set; }
    public List<ConfigLevelDetailSectionField> Fields { get; set; } = new();
}
