namespace VisualNavigator.Services;

/// <summary>The lockout columns of a user after a failed sign-in (ConfigService.RegisterFailedLoginAsync).</summary>
public class LoginFailureState
{
    public int LoginAttempts { get; set; }
    public DateTime? LockoutUntil { get; set; }
    public bool IsLocked { get; set; }
}
