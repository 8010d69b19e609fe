/*
 * Makes and reads back computed-field aliases. Generate adds the _cf_ prefix to the first eight
 * hex characters of a new GUID. Decode strips that prefix, ignoring case, and returns any other
 * string unchanged.
 */
namespace VisualNavigator.ConfigModels;

public static class ComputedFieldAliasHelper
{
    public const string Prefix = "_cf_";

    public static string Generate() =>
        Prefix + Guid.NewGuid().ToString("N").Substring(0, 8);

    public static string Decode(string storedAlias)
    {
        if (!storedAlias.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase))
            return storedAlias;
        return storedAlias.Substring(Prefix.Length);
    }
}

public record ComputedFieldUsage(List<string> DependentComputedFields, List<string> DependentMeasures)
{
    public bool IsInUse => DependentComputedFields.Count > 0 || DependentMeasures.Count > 0;
}
