namespace VisualNavigator.ConfigModels;

/// <summary>
/// An Analysis Check is an alert rule within a keyed aggregate. It compares
/// two values per key group — FieldA typically comes from the keyed aggregate's
/// shared data source (Value 1) and FieldB can be a field from any data source
/// via the field-pair picker (Value 2). Multiple checks per keyed aggregate
/// are supported — the group fires if ANY check condition is met.
/// CheckOrder determines display order top-to-bottom in the Designer card.
/// </summary>
public class ConfigLevelAnalysisCheck
{
    /// <summary>
    /// CheckOrder defaults to 1, so new checks tie until they are reordered.
    /// </summary>
    public int CheckKey { get; set; }
    public int KeyedAggregateKey { get; set; }

    /// <summary>
    /// Level that FieldA belongs to — may differ from the keyed aggregate's own level
    /// when the check uses cross-level fields in an advanced config.
    /// </summary>
    public int FieldALevelKey { get; set; }

    /// <summary>
    /// FieldA and FieldB are resolved against their own level keys, which can point at different
    /// levels.
    /// </summary>
    public string FieldAName { get; set; } = string.Empty;

    /// <summary>
    /// Level that FieldB belongs to — may differ from FieldALevelKey,
    /// supporting cross-level comparison checks in advanced configs.
    /// </summary>
    public int FieldBLevelKey { get; set; }

    public string FieldBName { get; set; } = string.Empty;

    /// <summary>
    /// Uses the same condition strings that AnalysisCheckResult.Summary turns into phrases.
    /// </summary>
    public string AlertCondition { get; set; } = string.Empty;

    /// <summary>Display order top-to-bottom in the Designer card</summary>
    public int CheckOrder { get; set; } = 1;

    /// <summary>
    /// Comparison mode — controls how FieldB is treated in the check expression:
    ///   "field"     = bracketed field comparison    e.g. [OrderDate] &lt; [DueDate]
    ///   "fixed"     = @FixedValue parameter         e.g. [DueDate] &lt; @FixedValue
    ///   "aggregate" = keyed aggregate correlated    e.g. [Value1] * 0.1 &gt; (SELECT ...)
    ///   "measure"   = measure threshold             e.g. [Value1] &lt; (SELECT ... FROM MeasureThreshold ...)
    /// </summary>
    public string FieldBType { get; set; } = "field";

    /// <summary>Value passed as @FixedValue when FieldBType = "fixed"</summary>
    public string? FixedValue { get; set; }

    /// <summary>
    /// Level key of the level whose aggregate FieldB references —
    /// required when FieldBType is "aggregate" or "measure"
    /// </summary>
    public int? AggregateSourceLevelKey { get; set; }

    /// <summary>
    /// AggregateKey of the SUM or AVERAGE aggregate referenced by FieldB
    /// when FieldBType is "aggregate"
    /// </summary>
    public int? AggregateConfigKey { get; set; }

    /// <summary>
    /// Threshold as a decimal when FieldBType is "aggregate" or "measure" —
    /// e.g. 0.1 for 10% means the check uses Value1 &gt; AggregateValue * 0.1.
    /// The percentage is applied as an arithmetic expression on the bracketed
    /// column reference so the engine handles the multiplication server-side.
    /// </summary>
    public decimal? ThresholdPercent { get; set; }

    /// <summary>
    /// MeasureKey for pre-calculated threshold comparisons
    /// </summary>
    public int? MeasureKey { get; set; }
}
