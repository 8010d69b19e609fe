/*
 * Maps the Config_AdminTooltips table: each row, keyed by TooltipKey, holds a tooltip's text with
 * its page group and description, and data annotations declare a length cap on each column.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace VisualNavigator.ConfigModels;

[Table("Config_AdminTooltips")]
public class ConfigAdminTooltip
{
    [Key]
    [MaxLength(100)]
    public string TooltipKey { get; set; } = "";

    [MaxLength(100)]
    public string PageGroup { get; set; } = "";

    [MaxLength(200)]
    public string Description { get; set; } = "";

    [MaxLength(500)]
    public string TooltipText { get; set; } = "";
}
