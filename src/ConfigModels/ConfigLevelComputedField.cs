namespace VisualNavigator.ConfigModels;

public class ConfigLevelComputedField
{
    /// <summary>
    /// FieldAlias should come from ComputedFieldAliasHelper.Generate. Decode strips the "_cf_"
    /// prefix for display.
    /// </summary>
    public int ComputedFieldKey { get; set; }
    public int LevelKey { get; set; }

    /// <summary>Internal SQL alias — generated as _cf_[8-char-hex] at save time, never user-entered.</summary>
    public string FieldAlias { get; set; } = string.Empty;

    /// <summary>Analyst-friendly display name shown in oToggles and reporting field pickers.</summary>
    public string DisplayName { get; set; } = string.Empty;

    // Field A
    public string FieldA { get; set; } = string.Empty;
    /// <summary>
    /// Either "column" or "measure". "measure" switches to FieldAMeasureKey.
    /// </summary>
    public string FieldAType { get; set; } = "column";

    /// <summary>When FieldAType = "measure", references Config_TemplateMeasures.MeasureKey</summary>
    public int? FieldAMeasureKey { get; set; }

    /// <summary>"arithmetic" or "conditional"</summary>
    public string FieldType { get; set; } = "arithmetic";

    // Arithmetic operator: *, /, +, -
    public string Operator { get; set; } = "*";

    // Field B — populated for arithmetic, leave empty for conditional
    public string FieldBType { get; set; } = "column";
    /// <summary>
    /// Ignored for conditional fields, so a measure set on FieldB does not trigger measure
    /// resolution there.
    /// </summary>
    public string FieldB { get; set; } = string.Empty;

    /// <summary>When FieldBType = "measure", references Config_TemplateMeasures.MeasureKey</summary>
    public int? FieldBMeasureKey { get; set; }

    // Conditional IIF only
    // Condition field — level-prefixed e.g. "ParentLevel.FieldName"
    public string? ConditionField { get; set; }

    // Condition value — the value to test against e.g. "Dubai"
    public string? ConditionValue { get; set; }

    /// <summary>
    /// Position of this field among the level's computed fields.
    /// </summary>
    public int FieldOrder { get; set; }

    // Non-persisted — true when FieldA, or FieldB of an arithmetic field, is a measure.
    // Never written to the database.
    public bool RequiresMeasureResolution =>
        FieldAType == "measure" ||
        (FieldType == "arithmetic" && FieldBType == "measure");
}
