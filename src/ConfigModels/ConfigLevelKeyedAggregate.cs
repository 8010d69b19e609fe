namespace VisualNavigator.ConfigModels;

/// <summary>
/// A Keyed Aggregate groups records by a key field and evaluates one or
/// more Analysis Checks per group. For example, KeyField = Project,
/// Value 1 = ProjectTotal, and two checks:
///   Check 1: ProjectBilled &gt;= ProjectTotal
///   Check 2: ProjectBilled &gt; ProjectAllocatedBudget
/// The group fires if ANY check condition is met.
/// </summary>
public class ConfigLevelKeyedAggregate
{
    /// <summary>
    /// Checks link here through ConfigLevelAnalysisCheck.KeyedAggregateKey. The Value fields supply
    /// the panel columns shown in AlertDetail.
    /// </summary>
    public int KeyedAggregateKey { get; set; }
    public int LevelKey { get; set; }
    public string DisplayName { get; set; } = string.Empty;
    public string KeyFieldName { get; set; } = string.Empty;

    /// <summary>Field holding the value shown in the Alert Détail panel column 1</summary>
    public string Value1FieldName { get; set; } = string.Empty;

    /// <summary>Label for the Value 1 column in the Alert Détail panel</summary>
    public string Value1Label { get; set; } = string.Empty;

    /// <summary>Field holding the value shown in the Alert Détail panel column 2</summary>
    public string Value2FieldName { get; set; } = string.Empty;

    /// <summary>Label for the Value 2 column in the Alert Détail panel</summary>
    public string Value2Label { get; set; } = string.Empty;

    /// <summary>
    /// Legacy condition field — retained for backward compatibility with existing configs.
    /// New configs use Config_LevelAnalysisCheck rows instead.
    /// </summary>
    public string AlertCondition { get; set; } = string.Empty;

    /// <summary>
    /// All display flags except ShowOkDot default to on, so passing groups get no dot unless it is
    /// enabled.
    /// </summary>
    public bool AlertIfAnyFail { get; set; } = true;
    public string AlertColor { get; set; } = "#cc0000";
    public int Priority { get; set; } = 1;
    public bool ShowAlertDot { get; set; } = true;
    public bool ShowOkDot { get; set; }
    public bool ShowOnDetail { get; set; } = true;
    /// <summary>
    /// AggregateOrder defaults to 1 like CheckOrder.
    /// </summary>
    public int AggregateOrder { get; set; } = 1;

    /// <summary>
    /// Comparison mode for the legacy AlertCondition field — same system as Analysis Checks.
    /// Controls what appears at the @CompareValue1 parameter in the SQL check query.
    ///   "field"     = level column compared directly          e.g. CompareValue1 = 30
    ///   "fixed"     = @FixedValue as a named parameter         e.g. CompareValue1 = @FixedValue
    ///   "aggregate" = keyed aggregate correlated subquery      e.g. CompareValue1 = (SELECT ...)
    ///   "measure"   = measure threshold subquery               e.g. CompareValue1 = (SELECT ...)
    /// </summary>
    public string FieldBType { get; set; } = "field";

    /// <summary>Value substituted at @FixedValue when FieldBType = "fixed"</summary>
    public string? FixedValue { get; set; }
}
