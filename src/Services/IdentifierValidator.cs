using System.Text.RegularExpressions;

namespace VisualNavigator.Services;

/// <summary>
/// SQL identifier allow-list: letters, digits and underscore, starting with a letter or underscore.
/// Names that pass are safe to put into SQL text; quoting alone is not relied on.
/// </summary>
public static class IdentifierValidator
{
    private static readonly Regex Identifier = new(@"^[A-Za-z_][A-Za-z0-9_]*\z", RegexOptions.Compiled);
    private static readonly Regex Qualified = new(@"^([A-Za-z_][A-Za-z0-9_]*\.)?[A-Za-z_][A-Za-z0-9_]*\z", RegexOptions.Compiled);

    public static bool IsValidIdentifier(string? name) => name is not null && Identifier.IsMatch(name);

    /// <summary>A plain identifier or "alias.column".</summary>
    public static bool IsValidQualifiedIdentifier(string? name) => name is not null && Qualified.IsMatch(name);

    public static void EnsureValidIdentifier(string? name, string what)
    {
        if (!IsValidIdentifier(name)) throw Invalid(name, what);
    }

    public static void EnsureValidIdentifierOrEmpty(string? name, string what)
    {
        if (!string.IsNullOrEmpty(name)) EnsureValidIdentifier(name, what);
    }

    public static void EnsureValidQualifiedIdentifier(string? name, string what)
    {
        if (!IsValidQualifiedIdentifier(name)) throw Invalid(name, what);
    }

    private static ArgumentException Invalid(string? name, string what) => new(
        $"{what} '{name}' is not a valid identifier. Allowed characters: letters, digits, underscore. " +
        "Must start with a letter or underscore.");
}
