/*
 * Turns one evaluated analysis check into a readable sentence. Summary formats both values, then
 * picks one of three sentence shapes. Checks against today mention only FieldA. Literal
 * comparisons put FieldA first and turn the operator round. Field-to-field comparisons read FieldB
 * first. A condition with no phrase prints its raw text.
 */
namespace VisualNavigator.ConfigModels;

public class AnalysisCheckResult
{
    public object? FieldAValue { get; set; }
    public object? FieldBValue { get; set; }
    public bool Triggered { get; set; }
    public bool FieldBIsLiteral { get; set; }
    public string FieldADisplayName { get; set; } = string.Empty;
    public string FieldBDisplayName { get; set; } = string.Empty;
    public string Condition { get; set; } = string.Empty;

    public string Summary()
    {
        var valueA = FormatValue(FieldAValue);
        var valueB = FormatValue(FieldBValue);

        // Today-based conditions ignore FieldB entirely, so a FieldA named Due holding a DateTime
        // reads "Due (dd MMM yyyy) is overdue" for Value2BeforeToday.
        if (Condition is "Value2AfterToday" or "Value2BeforeToday" or "Value2IsToday")
        {
            var datePhrase = Condition switch
            {
                "Value2AfterToday" => "is in the future",
                "Value2BeforeToday" => "is overdue",
                "Value2IsToday" => "is today",
                _ => Condition
            };
            return $"{FieldADisplayName} ({valueA}) {datePhrase}";
        }

        // For a literal there is no display name for FieldB, so only its value is printed, e.g.
        // "Status is not Closed". FieldA leads the sentence, so each Value2-versus-Value1 comparison is turned round.
        if (FieldBIsLiteral)
        {
            // With FieldA Qty, literal 5 and Value2ExceedsValue1 (5 > Qty), this reads "Qty is
            // less than 5". The After, Before and SameDay conditions have no phrase here and print
            // their raw condition name.
            var literalPhrase = Condition switch
            {
                "Value2EqualsValue1" => "is",
                "Value2NotEqualsValue1" => "is not",
                "Value2ExceedsValue1" => "is less than",
                "Value2MeetsOrExceedsValue1" => "is less than or equal to",
                "Value2BelowOrEqualsValue1" => "is greater than or equal to",
                "Value2BelowValue1" => "is greater than",
                _ => Condition
            };
            return $"{FieldADisplayName} {literalPhrase} {valueB}";
        }

        // Field comparisons keep the condition's direction by naming FieldB first, e.g.
        // Value2ExceedsValue1 reads "Billed (120) is greater than Total (100)".
        var phrase = Condition switch
        {
            "Value2ExceedsValue1" => "is greater than",
            "Value2MeetsOrExceedsValue1" => "is greater than or equal to",
            "Value2EqualsValue1" => "equals",
            "Value2NotEqualsValue1" => "does not equal",
            "Value2BelowOrEqualsValue1" => "is less than or equal to",
            "Value2BelowValue1" => "is less than",
            "Value2AfterValue1" => "is after",
            "Value2BeforeValue1" => "is before",
            "Value2SameDayAsValue1" => "is the same day as",
            _ => Condition
        };
        return $"{FieldBDisplayName} ({valueB}) {phrase} {FieldADisplayName} ({valueA})";
    }

    private static string FormatValue(object? val)
    {
        // Null and DBNull both print as an em dash, so unset values and database nulls look the
        // same.
        if (val == null || val == DBNull.Value)
            return "—";
        if (val is DateTime date)
            return date.ToString("dd MMM yyyy");
        // At most two decimal places are shown, with trailing zeros dropped, so 12.50 prints as
        // 12.5 and 3.456 as 3.46.
        if (val is decimal number)
            return number.ToString("0.##");
        return val.ToString() ?? "—";
    }
}
