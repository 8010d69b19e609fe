/*
 * Defines user groups and two link tables. ConfigGroupUser pairs a group with a user, and
 * ConfigGroupTemplate pairs a group with a template, with each row carrying its own key.
 */
namespace VisualNavigator.ConfigModels;

public class ConfigGroup
{
    public int GroupKey { get; set; }
    public string GroupName { get; set; } = string.Empty;
    public string? Description { get; set; }
}

public class ConfigGroupUser
{
    public int GroupUserKey { get; set; }
    public int GroupKey { get; set; }
    public int UserKey { get; set; }
}

public class ConfigGroupTemplate
{
    public int GroupTemplateKey { get; set; }
    public int GroupKey { get; set; }
    public int TemplateKey { get; set; }
}
