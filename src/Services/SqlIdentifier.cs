namespace VisualNavigator.Services;

// Identifier quoting for SQL Server, Oracle and PostgreSQL. Quotes wrap every dynamic table
// and column name before it is interpolated into SQL, keeping identifiers out of
// the injection path and valid for names that aren't plain identifiers.
internal static class SqlIdentifier
{
    /// <summary>
    /// Doubling the closing bracket keeps a name containing "]" inside a single quoted identifier.
    /// </summary>
    public static string Sql(string identifier)
        => "[" + identifier.Replace("]", "]]") + "]";

    /// <summary>
    /// Doubling embedded double quotes keeps the name inside one quoted identifier.
    /// </summary>
    public static string Oracle(string identifier)
        => "\"" + identifier.Replace("\"", "\"\"") + "\"";

    public static string Pg(string identifier)
        => "\"" + identifier.Replace("\"", "\"\"") + "\"";
}
