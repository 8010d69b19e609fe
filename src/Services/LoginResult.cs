using VisualNavigator.ConfigModels;

namespace VisualNavigator.Services;

/// <summary>Outcome of AuthService.ValidateUserAsync. User is set for Success and ChangeRequired.</summary>
public sealed class LoginResult
{
    /// <summary>
    /// Each instance holds exactly one outcome; callers test it through the Is properties.
    /// </summary>
    private enum Outcome { Succeeded, Invalid, Locked, Disabled, LicenceExpired, ChangeRequired }
    private readonly Outcome _outcome;

    private LoginResult(Outcome outcome, ConfigUser? user = null)
    {
        _outcome = outcome;
        User = user;
    }

    public ConfigUser? User { get; }
    public bool IsSucceeded => _outcome == Outcome.Succeeded;
    public bool IsInvalid => _outcome == Outcome.Invalid;
    public bool IsLocked => _outcome == Outcome.Locked;
    public bool IsDisabled => _outcome == Outcome.Disabled;
    public bool IsLicenceExpired => _outcome == Outcome.LicenceExpired;
    public bool IsChangeRequired => _outcome == Outcome.ChangeRequired;

    /// <summary>
    /// Shared instances for outcomes that carry no user, so User is null on them.
    /// </summary>
    public static LoginResult Invalid { get; } = new(Outcome.Invalid);
    public static LoginResult Locked { get; } = new(Outcome.Locked);
    public static LoginResult Disabled { get; } = new(Outcome.Disabled);
    public static LoginResult LicenceExpired { get; } = new(Outcome.LicenceExpired);
    /// <summary>
    /// These carry the user, so a new instance is made per call.
    /// </summary>
    public static LoginResult ChangeRequired(ConfigUser user) => new(Outcome.ChangeRequired, user);
    public static LoginResult Success(ConfigUser user) => new(Outcome.Succeeded, user);
}
