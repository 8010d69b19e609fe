/*
 * Data holder for one user account: login name, password hash, role flags, and the state behind
 * login attempts, locking and password changes.
 */
namespace VisualNavigator.ConfigModels;

public class ConfigUser
{
    public int UserKey { get; set; }
    public string Username { get; set; } = string.Empty;
    public string PasswordHash { get; set; } = string.Empty;
    /// <summary>
    /// New users start enabled, with zero attempts, unlocked, and with no forced password change.
    /// </summary>
    public bool IsEnabled { get; set; } = true;
    public bool IsAdmin { get; set; }
    public bool IsPowerUser { get; set; }
    public DateTime CreatedDate { get; set; }
    // Login attempt tracking
    public int LoginAttempts { get; set; } = 0;
    public bool IsLocked { get; set; } = false;
    public bool MustChangePassword { get; set; } = false;
    public DateTime? LastPasswordChanged { get; set; }
    /// <summary>
    /// Null when no lockout end time is set.
    /// </summary>
    public DateTime? LockoutUntil { get; set; }
}
