/*
 * Admin-side configuration storage: analysis checks and analysis report fields per keyed
 * aggregate, indicator report fields per level, the app-settings row, the cached setup-pending
 * flag, and the install identity with its signed licence grace state. Each public method opens its
 * own short-lived context via CreateContext, so no tracked entities are kept between calls. Reads
 * use AsNoTracking. Replace methods validate all input first, then delete and re-insert inside a
 * transaction. GetOrCreateInstallStateAsync fills in and persists a missing install id, install
 * time or grace token. Each grace token is built by CreateGraceState and checked by ReadGraceState
 * against the stored id and install time.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using VisualNavigator.ConfigModels;
using VisualNavigator.Data;

namespace VisualNavigator.Services;

public partial class ConfigService
{
    /// <summary>
    /// Length of the licence grace window, counted from the install time truncated to whole
    /// seconds.
    /// </summary>
    private const int GracePeriodDays = 30;
    /// <summary>
    /// Purpose string passed to both sign and verify, so a signature made for another purpose does
    /// not verify as a grace token.
    /// </summary>
    private const string GraceStatePurpose = "VisualNavigator.LicenceGrace.v1";
    /// <summary>
    /// Cache key under which IsSetupPendingAsync stores its result, whether true or false.
    /// </summary>
    private const string SetupPendingCacheKey = "cfg:setuppending";
    private const int TempLockoutThreshold = 5;
    private const int TempLockoutMinutes = 15;
    private const int PermanentLockoutThreshold = 50;
    private readonly IDbContextFactory<ConfigDbContext> _contextFactory;
    private readonly DataSourceEncryptionService _encryption;
    private readonly IMemoryCache _cache;
    private const int NoteExpiryDays = 90;

    // ── Data analysis checks ─────────────────────────────────────────────────

    public async Task<List<ConfigLevelAnalysisCheck>> GetAnalysisChecksAsync(int keyedAggregateKey)
    {
        using var db = CreateContext();
        return await db.LevelAnalysisChecks.AsNoTracking()
            .Where(c => c.KeyedAggregateKey == keyedAggregateKey)
            .OrderBy(c => c.CheckOrder)
            .ToListAsync();
    }

    /// <summary>
    /// Looks up the level's aggregate keys, then fetches their checks with a Contains filter. A
    /// level with no aggregates gives an empty result. Results are sorted by CheckOrder alone, so
    /// checks from different aggregates interleave by order number.
    /// </summary>
    public async Task<List<ConfigLevelAnalysisCheck>> GetAllAnalysisChecksForLevelAsync(int levelKey)
    {
        using var db = CreateContext();
        var aggKeys = await db.LevelKeyedAggregates.AsNoTracking()
            .Where(k => k.LevelKey == levelKey)
            .Select(k => k.KeyedAggregateKey)
            .ToListAsync();
        return await db.LevelAnalysisChecks.AsNoTracking()
            .Where(c => aggKeys.Contains(c.KeyedAggregateKey))
            .OrderBy(c => c.CheckOrder)
            .ToListAsync();
    }

    public async Task SaveAnalysisCheckAsync(ConfigLevelAnalysisCheck check)
    {
        // Field A is checked unless the right side is a measure and Field A is empty. For example,
        // FieldBType "measure" with FieldAName "" skips it, but "measure" with "Sales" is still
        // checked.
        if (check.FieldBType != "measure" || !string.IsNullOrEmpty(check.FieldAName))
        {
            IdentifierValidator.EnsureValidIdentifier(check.FieldAName, "Field A name");
        }
        if (check.FieldBType == "field")
        {
            IdentifierValidator.EnsureValidIdentifier(check.FieldBName, "Field B name");
        }
        using var db = CreateContext();
        // A key of 0 means a new row. Otherwise the existing row is overwritten field by field. An
        // unknown key matches nothing, and no row is added.
        if (check.CheckKey == 0)
        {
            db.LevelAnalysisChecks.Add(check);
        }
        else
        {
            var existing = await db.LevelAnalysisChecks.FindAsync(check.CheckKey);
            if (existing is not null)
            {
                db.Entry(existing).CurrentValues.SetValues(check);
            }
        }
        await db.SaveChangesAsync();
    }

    public async Task DeleteAnalysisCheckAsync(int checkKey)
    {
        using var db = CreateContext();
        var check = await db.LevelAnalysisChecks.FindAsync(checkKey);
        if (check is not null)
        {
            db.LevelAnalysisChecks.Remove(check);
            await db.SaveChangesAsync();
        }
    }

    /// <summary>
    /// Replaces every check under one aggregate with the given list, in list order. The passed
    /// objects are modified: keys reset, aggregate set, order renumbered.
    /// </summary>
    public async Task ReplaceAnalysisChecksAsync(int keyedAggregateKey, List<ConfigLevelAnalysisCheck> checks)
    {
        // All items are validated before any database work, so one bad identifier throws before
        // anything is deleted.
        foreach (var c in checks)
        {
            if (c.FieldBType != "measure" || !string.IsNullOrEmpty(c.FieldAName))
            {
                IdentifierValidator.EnsureValidIdentifier(c.FieldAName, "Field A name");
            }
            if (c.FieldBType == "field")
            {
                IdentifierValidator.EnsureValidIdentifier(c.FieldBName, "Field B name");
            }
        }
        using var db = CreateContext();
        await using var tx = await db.Database.BeginTransactionAsync();
        var existing = await db.LevelAnalysisChecks.Where(c => c.KeyedAggregateKey == keyedAggregateKey).ToListAsync();
        db.LevelAnalysisChecks.RemoveRange(existing);
        // Deletions are saved before the inserts run. Both saves sit in one transaction, so a
        // failure before the commit leaves the old set in place.
        await db.SaveChangesAsync();
        int order = 1;
        foreach (var c in checks)
        {
            // Resetting the key forces an insert even when the caller passed rows loaded earlier
            // with their old keys.
            c.CheckKey = 0;
            c.KeyedAggregateKey = keyedAggregateKey;
            // Orders are renumbered from 1: three items get 1, 2 and 3, whatever CheckOrder they
            // carried.
            c.CheckOrder = order++;
            db.LevelAnalysisChecks.Add(c);
        }
        await db.SaveChangesAsync();
        await tx.CommitAsync();
    }

    // ── Level analysis report fields ─────────────────────────────────────────

    public async Task<List<ConfigLevelAnalysisReportField>> GetAnalysisReportFieldsAsync(int keyedAggregateKey)
    {
        using var db = CreateContext();
        return await db.LevelAnalysisReportFields.AsNoTracking()
            .Where(f => f.KeyedAggregateKey == keyedAggregateKey)
            .OrderBy(f => f.FieldOrder)
            .ToListAsync();
    }

    /// <summary>
    /// Same delete-then-insert pattern as ReplaceAnalysisChecksAsync, applied to report fields and
    /// FieldOrder.
    /// </summary>
    public async Task ReplaceAnalysisReportFieldsAsync(int keyedAggregateKey, List<ConfigLevelAnalysisReportField> fields)
    {
        foreach (var f in fields)
        {
            IdentifierValidator.EnsureValidIdentifier(f.FieldName, "Analysis report field name");
        }
        using var db = CreateContext();
        await using var tx = await db.Database.BeginTransactionAsync();
        var existing = await db.LevelAnalysisReportFields.Where(f => f.KeyedAggregateKey == keyedAggregateKey).ToListAsync();
        db.LevelAnalysisReportFields.RemoveRange(existing);
        await db.SaveChangesAsync();
        int order = 1;
        foreach (var f in fields)
        {
            f.ReportFieldKey = 0;
            f.KeyedAggregateKey = keyedAggregateKey;
            f.FieldOrder = order++;
            db.LevelAnalysisReportFields.Add(f);
        }
        await db.SaveChangesAsync();
        await tx.CommitAsync();
    }

    // ── Indicator report fields ──────────────────────────────────────────────

    public async Task<List<ConfigIndicatorReportField>> GetAllIndicatorReportFieldsForTemplateAsync(int templateKey)
    {
        // Gathers the template's level keys first. The fields are then grouped by level and
        // ordered within each level by FieldOrder.
        using var db = CreateContext();
        var levelKeys = await db.TemplateLevels.AsNoTracking()
            .Where(l => l.TemplateKey == templateKey)
            .Select(l => l.LevelKey)
            .ToListAsync();
        return await db.IndicatorReportFields.AsNoTracking()
            .Where(f => levelKeys.Contains(f.LevelKey))
            .OrderBy(f => f.LevelKey).ThenBy(f => f.FieldOrder)
            .ToListAsync();
    }

    public async Task<List<ConfigIndicatorReportField>> GetIndicatorReportFieldsAsync(int levelKey)
    {
        using var db = CreateContext();
        return await db.IndicatorReportFields.AsNoTracking()
            .Where(f => f.LevelKey == levelKey)
            .OrderBy(f => f.FieldOrder)
            .ToListAsync();
    }

    public async Task SaveIndicatorReportFieldAsync(ConfigIndicatorReportField field)
    {
        IdentifierValidator.EnsureValidIdentifier(field.FieldName, "Indicator report field name");
        using var db = CreateContext();
        // A key of 0 inserts a new field. Otherwise the matching row is overwritten, and an
        // unknown key changes nothing.
        if (field.IndicatorFieldKey == 0)
        {
            db.IndicatorReportFields.Add(field);
        }
        else
        {
            var existing = await db.IndicatorReportFields.FindAsync(field.IndicatorFieldKey);
            if (existing is not null)
            {
                db.Entry(existing).CurrentValues.SetValues(field);
            }
        }
        await db.SaveChangesAsync();
    }

    public async Task DeleteIndicatorReportFieldAsync(int indicatorFieldKey)
    {
        using var db = CreateContext();
        var field = await db.IndicatorReportFields.FindAsync(indicatorFieldKey);
        if (field is not null)
        {
            db.IndicatorReportFields.Remove(field);
            await db.SaveChangesAsync();
        }
    }

    // ── App settings ─────────────────────────────────────────────────────────

    public async Task<ConfigAppSetting> GetAppSettingAsync()
    {
        using var db = CreateContext();
        // Takes the row with the lowest key as the single settings row. When there is none, a
        // fresh unsaved instance with default values is returned instead of null.
        var setting = await db.AppSettings.AsNoTracking().OrderBy(s => s.SettingKey).FirstOrDefaultAsync();
        return setting ?? new ();
    }

    /// <summary>Removes the cached setup-pending flag so the next
    /// <see cref="IsSetupPendingAsync"/> call re-reads from the database.</summary>
    internal void EvictSetupPending() => _cache.Remove(SetupPendingCacheKey);

    /// <summary>Returns true when the admin account has not yet been claimed/set up.</summary>
    public async Task<bool> IsSetupPendingAsync()
    {
        // Both true and false results are cached, so a change to setup state is seen only after
        // EvictSetupPending or once the entry expires.
        if (_cache.TryGetValue(SetupPendingCacheKey, out bool cached))
        {
            return cached;
        }

        var setting = await GetAppSettingAsync();
        bool result;
        // Once SetupCompleted is set, the admin user is not looked up at all.
        if (setting.SetupCompleted)
        {
            result = false;
        }
        else
        {
            var admin = await GetUserAsync("admin");
            // Setup is pending only if a user named "admin" exists and its hash still equals the
            // literal "PLACEHOLDER". A missing admin user gives false.
            result = admin is not null && admin.PasswordHash == "PLACEHOLDER";
        }
        _cache.Set(SetupPendingCacheKey, result, SetupPendingTtl);
        return result;
    }

    public async Task SaveAppSettingAsync(ConfigAppSetting setting)
    {
        using var db = CreateContext();
        // With key 0 the caller's values go into the lowest-key row if one exists. This keeps a
        // single settings row instead of adding a second one.
        if (setting.SettingKey == 0)
        {
            // Enforce single-row: if a row already exists use it, otherwise insert
            var existing = await db.AppSettings.OrderBy(s => s.SettingKey).FirstOrDefaultAsync();
            if (existing is not null)
            {
                // The key is copied first because SetValues also copies the key property, and it
                // must match the tracked row.
                setting.SettingKey = existing.SettingKey;
                db.Entry(existing).CurrentValues.SetValues(setting);
            }
            else
            {
                db.AppSettings.Add(setting);
            }
        }
        else
        {
            // With a non-zero key only that row is updated. If no row has that key, nothing is
            // saved.
            var existing = await db.AppSettings.FindAsync(setting.SettingKey);
            if (existing is not null)
            {
                db.Entry(existing).CurrentValues.SetValues(setting);
            }
        }
        await db.SaveChangesAsync();
    }

    public async Task<string> GetOrCreateInstallIdAsync()
    {
        var installState = await GetOrCreateInstallStateAsync();
        return installState.InstallId;
    }

    public async Task<InstallState> GetOrCreateInstallStateAsync()
    {
        using var db = CreateContext();
        // Loaded with tracking, so the id, time and token filled in below are written by the
        // SaveChangesAsync at the end.
        var setting = await db.AppSettings.OrderBy(s => s.SettingKey).FirstOrDefaultAsync();
        if (setting is null)
        {
            var installedAtUtc = UtcNowToSeconds();
            setting = new ConfigAppSetting
            {
                InstallId = NewInstallId(),
                InstalledAtUtc = installedAtUtc,
            };
            setting.LicenceGraceState = CreateGraceState(setting.InstallId, setting.InstalledAtUtc);
            db.AppSettings.Add(setting);
            await db.SaveChangesAsync();
            // A new install gets a token at once, so its expiry is 30 days after install and
            // IsGraceStateTrusted is true.
            return new InstallState(setting.InstallId, setting.InstalledAtUtc, setting.InstalledAtUtc.AddDays(GracePeriodDays), IsGraceStateTrusted: true);
        }

        if (string.IsNullOrWhiteSpace(setting.InstallId))
        {
            setting.InstallId = NewInstallId();
        }
        // A default install time is replaced with now. Any other value is normalised to UTC whole
        // seconds, the form that ReadGraceState compares against the signed ticks.
        if (setting.InstalledAtUtc == default)
        {
            setting.InstalledAtUtc = UtcNowToSeconds();
        }
        else
        {
            setting.InstalledAtUtc = ToUtcSeconds(setting.InstalledAtUtc);
        }

        // The stored token is read before the empty check. An install id regenerated above will
        // not match the token's id, so that token reads as untrusted.
        var graceState = ReadGraceState(setting.InstallId, setting.InstalledAtUtc, setting.LicenceGraceState);
        // A token is created only when none is stored and the grace window is still open. With an
        // empty token past the window, the state stays untrusted with a default expiry. A stored
        // token that fails to verify is kept as is.
        if (string.IsNullOrWhiteSpace(setting.LicenceGraceState))
        {
            var freshExpiry = setting.InstalledAtUtc.AddDays(GracePeriodDays);
            if (DateTime.UtcNow <= freshExpiry)
            {
                setting.LicenceGraceState = CreateGraceState(setting.InstallId, setting.InstalledAtUtc);
                graceState = new GraceState(freshExpiry, IsTrusted: true);
            }
        }
        await db.SaveChangesAsync();

        return new InstallState(setting.InstallId, setting.InstalledAtUtc, graceState.GraceExpiresUtc, graceState.IsTrusted);
    }

    private static string NewInstallId()
        => Guid.NewGuid().ToString("D").ToUpperInvariant();

    private static DateTime UtcNowToSeconds()
        => ToUtcSeconds(DateTime.UtcNow);

    /// <summary>
    /// Local and Unspecified values go through ToUniversalTime; Unspecified is treated as local
    /// time. The remainder below one second is then dropped. For example, 10:00:00.75 becomes
    /// 10:00:00, because 7,500,000 ticks of the 10,000,000 per second are removed.
    /// </summary>
    private static DateTime ToUtcSeconds(DateTime value)
    {
        var utc = value.Kind == DateTimeKind.Utc ? value : value.ToUniversalTime();
        return new DateTime(utc.Ticks - (utc.Ticks % TimeSpan.TicksPerSecond), DateTimeKind.Utc);
    }

    /// <summary>
    /// The token is Base64 of UTF-8 "ID|installTicks|expiryTicks|signature". The signature covers
    /// the first three fields, with the id upper-cased.
    /// </summary>
    private string CreateGraceState(string installId, DateTime installedAtUtc)
    {
        var installedAt = ToUtcSeconds(installedAtUtc);
        var expiresAt = installedAt.AddDays(GracePeriodDays);
        var value = $"{installId.ToUpperInvariant()}|{installedAt.Ticks}|{expiresAt.Ticks}";
        var signature = _encryption.SignLocalValue(GraceStatePurpose, value);
        return Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(value + "|" + signature));
    }

    /// <summary>
    /// Every failure gives a default expiry with IsTrusted false. This covers an empty token, a
    /// wrong part count, a bad signature, an id or install-time mismatch, unparsable ticks, or any
    /// exception.
    /// </summary>
    private GraceState ReadGraceState(string installId, DateTime installedAtUtc, string? licenceGraceState)
    {
        if (string.IsNullOrWhiteSpace(licenceGraceState))
        {
            return new GraceState(default, IsTrusted: false);
        }

        try
        {
            var decoded = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(licenceGraceState));
            var parts = decoded.Split('|');
            if (parts.Length != 4)
            {
                return new GraceState(default, IsTrusted: false);
            }

            // The three signed fields are joined back exactly as CreateGraceState joined them, so
            // the signature is checked over the same text.
            var value = string.Join('|', parts.Take(3));
            if (!_encryption.VerifyLocalValue(GraceStatePurpose, value, parts[3]))
            {
                return new GraceState(default, IsTrusted: false);
            }

            // The id is compared ignoring case, because CreateGraceState upper-cases it and the
            // stored id may differ in case.
            if (!string.Equals(parts[0], installId, StringComparison.OrdinalIgnoreCase))
            {
                return new GraceState(default, IsTrusted: false);
            }

            if (!long.TryParse(parts[1], out var installedTicks) || !long.TryParse(parts[2], out var expiresTicks))
            {
                return new GraceState(default, IsTrusted: false);
            }

            // The install ticks in the token must match the setting's install time after
            // truncation to whole seconds, which ties the token to that install time.
            if (installedTicks != ToUtcSeconds(installedAtUtc).Ticks)
            {
                return new GraceState(default, IsTrusted: false);
            }

            // The expiry comes from the signed payload, not from recomputing install time plus 30
            // days.
            return new GraceState(new DateTime(expiresTicks, DateTimeKind.Utc), IsTrusted: true);
        }
        catch
        {
            // Catches errors such as malformed Base64, which makes FromBase64String throw, and any
            // exception from verification.
            return new GraceState(default, IsTrusted: false);
        }
    }
}
