/*
 * Holds two summed values for one key, plus an alert flag.
 */
namespace VisualNavigator.Services;

public class KeyedAggregateResult
{
    public string KeyValue { get; set; } = string.Empty;
    public decimal Value1Total { get; set; }
    public decimal Value2Total { get; set; }
    public bool IsAlert { get; set; }

    /// <summary>
    /// Alert wins; otherwise differing totals, such as 5 versus 7, give the check mark, and equal
    /// totals the arrow.
    /// </summary>
    public string StatusIcon => IsAlert ? "🔴" : Value2Total != Value1Total ? "✅" : "➡";
}
