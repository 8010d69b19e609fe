using System.Text.RegularExpressions;

namespace VisualNavigator.ConfigModels;

/// <summary>
/// Turns field names into readable labels.
/// </summary>
public static class DisplayNameHelper
{
    // Converts identifier-safe names to readable labels:
    // e.g. "customer_name" → "Customer Name", "CustomerName" → "Customer Name"
    public static string ToDisplayName(string fieldName)
    {
        // Underscores and hyphens become spaces before the case split, e.g. "order-date" gives
        // "order date". Case is not changed, and null input throws.
        var spaced = fieldName.Replace('_', ' ').Replace('-', ' ');
        // Insert space before capital letters (camelCase handling)
        spaced = Regex.Replace(spaced, "([a-z])([A-Z])", "$1 $2");
        // Splits a run of capitals from the capitalised word after it, e.g. "XMLParser" gives "XML
        // Parser".
        spaced = Regex.Replace(spaced, "([A-Z]{2,})([A-Z][a-z])", "$1 $2");
        // Clean up double spaces
        spaced = Regex.Replace(spaced, @"\s+", " ").Trim();
        // Fix common abbreviations
        spaced = Regex.Replace(spaced, @"\bId\b", "ID");
        // Whole-word "Id" only, e.g. "CustomerId" gives "Customer ID" while "Idle" is left alone.
        return spaced;
    }
}
