using Microsoft.AspNetCore.DataProtection;

namespace VisualNavigator.Services
{
    /// <summary>
    /// Short-lived tokens that authorise a user to set a new password without
    /// first entering their old one. Used by flows that run before a session
    /// cookie has been issued, so the old-password gate can't be used there.
    /// Tokens are time-boxed (10 minutes) and bound to a specific user key so
    /// they can't be replayed against someone else.
    /// </summary>
    public sealed class ChangePasswordTokenService
    {
        private readonly IDataProtector _protector;
        private const int ExpiryMinutes = 10;

        public ChangePasswordTokenService(IDataProtectionProvider provider)
        {
            // The purpose string isolates these tokens from other protectors; changing it
            // invalidates every outstanding token.
            _protector = provider.CreateProtector("VisualNavigator.ChangePasswordToken.v1");
        }

        public string Generate(int userKey)
        {
            // Expiry is carried inside the protected payload as Unix seconds, ten minutes from
            // issue.
            var exp = DateTimeOffset.UtcNow.AddMinutes(ExpiryMinutes).ToUnixTimeSeconds();
            var payload = $"{userKey}:{exp}";
            return _protector.Protect(payload);
        }

        /// <summary>
        /// Returns the userKey the token is bound to, or null if the token is
        /// malformed, tampered with, or expired.
        /// </summary>
        public int? Validate(string token)
        {
            // Every failure path returns null rather than throwing, so callers need only a null
            // check.
            if (string.IsNullOrEmpty(token)) return null;
            try
            {
                var payload = _protector.Unprotect(token);
                var parts = payload.Split(':');
                if (parts.Length != 2) return null;
                if (!int.TryParse(parts[0], out var userKey)) return null;
                if (!long.TryParse(parts[1], out var exp)) return null;
                // A token stays valid up to and including its expiry second.
                if (DateTimeOffset.UtcNow.ToUnixTimeSeconds() > exp) return null;
                return userKey;
            }
            catch
            {
                return null;
            }
        }
    }
}
