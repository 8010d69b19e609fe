using Microsoft.Extensions.DependencyInjection;

namespace VisualNavigator.Services;

/// <summary>
/// Licence and grace-period state, loaded once at startup and shared by every request.
/// This build holds no key with which a licence file could be verified, so no licence is ever
/// accepted: IsValid stays false, an uploaded file is refused, and a stored licence record is
/// reported as not verified. The 30-day grace period after install comes from ConfigService's
/// signed install state; during it everyone may sign in, after it only admins.
/// </summary>
public class LicenceService(IServiceProvider services)
{
    private const string NotVerifiedMessage = "The licence file could not be verified.";
    private DateTime _graceExpiresUtc;

    public bool IsLoaded { get; private set; }
    public bool LicenceFileExists { get; private set; }
    public bool IsValid => false;
    public bool IsExpired => false;
    public string? InstallId { get; private set; }
    public bool IsGraceStateTrusted { get; private set; }
    public bool IsInGracePeriod => IsGraceStateTrusted && DateTime.UtcNow < _graceExpiresUtc;
    public int GraceDaysRemaining => IsInGracePeriod ? (int)Math.Ceiling((_graceExpiresUtc - DateTime.UtcNow).TotalDays) : 0;
    public string CompanyName => string.Empty;
    public string LicenceType => string.Empty;
    public int UserCap => 0;
    public DateTime ExpiryDate => default;
    public string StatusMessage => LicenceFileExists
        ? "The stored licence could not be verified. Upload a valid licence file to activate Visual Navigator."
        : "No licence loaded.";

    public async Task LoadAsync()
    {
        using var scope = services.CreateScope();
        var config = scope.ServiceProvider.GetRequiredService<ConfigService>();
        var install = await config.GetOrCreateInstallStateAsync();
        InstallId = install.InstallId;
        IsGraceStateTrusted = install.IsGraceStateTrusted;
        _graceExpiresUtc = install.GraceExpiresUtc;
        LicenceFileExists = !string.IsNullOrWhiteSpace(await config.GetLicenceContentAsync());
        // The stored record was read, but it cannot be verified, so nothing from it is used.
        IsLoaded = LicenceFileExists;
    }

    /// <summary>Returns null on success, otherwise the message to show. A file is never accepted.</summary>
    public Task<string?> UploadLicenceAsync(string licenceContent) =>
        Task.FromResult<string?>(string.IsNullOrWhiteSpace(licenceContent) ? "The licence file is empty." : NotVerifiedMessage);
}
