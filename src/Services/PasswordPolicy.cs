namespace VisualNavigator.Services;

/// <summary>
/// Password rule shown to users: at least 8 characters, with an upper-case letter, a lower-case
/// letter, a number and a symbol.
/// </summary>
public static class PasswordPolicy
{
    public static bool IsValid(string? password) =>
        password is { Length: >= 8 }
        && password.Any(char.IsUpper)
        && password.Any(char.IsLower)
        && password.Any(char.IsDigit)
        && password.Any(c => !char.IsLetterOrDigit(c));
}
