/*
 * Checks login credentials against stored users and decides the login outcome. It also hashes new
 * passwords. ValidateUserAsync runs its checks in a fixed order and returns the first LoginResult
 * that applies. Failed verifications are recorded through ConfigService, which returns the updated
 * lock state. The password expiry period comes from AppearanceService settings.
 */
using Microsoft.AspNetCore.Identity;
using VisualNavigator.ConfigModels;

namespace VisualNavigator.Services
{
    public class AuthService
    {
        private readonly ConfigService _configService;
        private readonly AppearanceService _appearanceService;
        private readonly LicenceService _licenceService;
        private readonly IPasswordHasher<ConfigUser> _passwordHasher;

        public AuthService(ConfigService configService,
                           AppearanceService appearanceService,
                           LicenceService licenceService,
                           IPasswordHasher<ConfigUser> passwordHasher)
        {
            _configService = configService;
            _appearanceService = appearanceService;
            _licenceService = licenceService;
            _passwordHasher = passwordHasher;
        }

        public async Task<LoginResult> ValidateUserAsync(string username, string password)
        {
            var user = await _configService.GetUserAsync(username);
            if (user is null) return LoginResult.Invalid;
            if (user.IsLocked) return LoginResult.Locked;
            // A lockout time still in the future counts as locked. One in the past is ignored, and
            // it is not cleared here.
            if (user.LockoutUntil is { } lu && lu > DateTime.UtcNow) return LoginResult.Locked;
            if (!user.IsEnabled) return LoginResult.Disabled;

            if (string.IsNullOrEmpty(user.PasswordHash)) return LoginResult.Invalid;

            var result = _passwordHasher.VerifyHashedPassword(user, user.PasswordHash!, password);
            if (result == PasswordVerificationResult.Failed)
            {
                // The returned state already includes this failure, so the attempt that trips the
                // lockout reports Locked.
                var state = await _configService.RegisterFailedLoginAsync(user.UserKey);
                return state.IsLocked || (state.LockoutUntil is { } until && until > DateTime.UtcNow)
                    ? LoginResult.Locked
                    : LoginResult.Invalid;
            }

            if (result == PasswordVerificationResult.SuccessRehashNeeded)
            {
                // Silently migrate the stored hash to the current algorithm using
                // the plaintext password we just received from the caller.
                user.PasswordHash = _passwordHasher.HashPassword(user, password);
                await _configService.SaveUserAsync(user);
            }

            // Reached only after a correct password, so the failure count is reset even if the
            // licence or expiry checks below then refuse the login.
            await _configService.ClearLoginFailuresAsync(user.UserKey);

            // Non-admins are refused when the licence is invalid or expired and no grace period
            // applies. Admins always pass this check.
            if ((!_licenceService.IsValid || _licenceService.IsExpired)
                && !_licenceService.IsInGracePeriod
                && !user.IsAdmin)
            {
                return LoginResult.LicenceExpired;
            }

            if (user.MustChangePassword)
                return LoginResult.ChangeRequired(user);

            var expiryDays = _appearanceService.PasswordExpiryDays;
            if (expiryDays > 0)
            {
                var last = user.LastPasswordChanged;
                // A missing LastPasswordChanged counts as expired, and the stored value is treated
                // as UTC. For example, with expiryDays 90, a change 90.5 days ago is expired,
                // while exactly 90 days is not.
                var expired = last is null
                    || (DateTime.UtcNow - DateTime.SpecifyKind(last.Value, DateTimeKind.Utc)).TotalDays > expiryDays;
                if (expired)
                {
                    // The flag is saved, so later logins hit the MustChangePassword check above
                    // even if the expiry setting is later set to zero.
                    user.MustChangePassword = true;
                    await _configService.SaveUserAsync(user);
                    return LoginResult.ChangeRequired(user);
                }
            }

            return LoginResult.Success(user);
        }

        public async Task<bool> ChangePasswordAsync(ConfigUser user, string newPassword)
        {
            // The result is always true; any exception from saving propagates to the caller.
            // Setting LastPasswordChanged restarts the expiry clock checked in ValidateUserAsync.
            user.PasswordHash = _passwordHasher.HashPassword(user, newPassword);
            user.LastPasswordChanged = DateTime.UtcNow;
            await _configService.SaveUserAsync(user);
            return true;
        }

        /// <summary>
        /// One-shot hash for admin-issued temporary passwords. Returns the
        /// hash string ready to stash on ConfigUser.PasswordHash.
        /// </summary>
        public string HashPassword(ConfigUser user, string password)
            => _passwordHasher.HashPassword(user, password);
    }
}
