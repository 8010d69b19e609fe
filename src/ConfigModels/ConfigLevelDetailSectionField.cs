namespace VisualNavigator.ConfigModels;

public class ConfigLevelDetailSectionField
{
    /// <summary>
    /// RowNumber is 1-based; ColumnWidthPercent is a multiple of 5 up to 100 and RowSpan is 1-20.
    /// </summary>
    public int SectionFieldKey { get; set; }
    public int SectionKey { get; set; }
    public int SourceLevelKey { get; set; }
    public string FieldName { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public int FieldOrder { get; set; }
    public int RowNumber { get; set; } = 1;
    public int ColumnWidthPercent { get; set; } = 100;
    public int RowSpan { get; set; } = 1;
}
