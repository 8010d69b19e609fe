namespace VisualNavigator.Auth;

/// <summary>
/// Scoped service that holds the authenticated Windows username for the current circuit.
/// </summary>
public class WindowsUserService
{
    public string? Username { get; private set; }

    /// <summary>
    /// Later calls are ignored once a non-empty name is stored; an empty name never blocks a later
    /// write.
    /// </summary>
    public void SetUsername(string username)
    {
        // First write wins
        if (string.IsNullOrEmpty(Username))
            Username = username;
    }
}
