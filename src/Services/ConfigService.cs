using Microsoft.EntityFrameworkCore;
using VisualNavigator.ConfigModels;
using VisualNavigator.Data;

namespace VisualNavigator.Services;

/// <summary>
/// Application config database CRUD service.
/// DashboardDBConfig stores all dashboard configuration,
/// users, data sources, templates, and app settings.
///
/// Read paths are cached in <see cref="Microsoft.Extensions.Caching.Memory.IMemoryCache"/> (process-local) and
/// updated entities are evicted by their save/delete helpers.
/// </summary>
public partial class ConfigService
{
    public ConfigService(IDbContextFactory<ConfigDbContext> contextFactory,
                         DataSourceEncryptionService encryption,
                         Microsoft.Extensions.Caching.Memory.IMemoryCache cache)
    {
        _contextFactory = contextFactory;
        _encryption = encryption;
        _cache = cache;
    }

    private ConfigDbContext CreateContext() => _contextFactory.CreateDbContext();

    // ========== Cache keys & eviction ==========

    private static string TemplateCacheKey(int key) => $"cfg:tmpl:{key}";
    private static string DataSourceCacheKey(int key) => $"cfg:ds:{key}";

    /// <summary>
    /// Eviction removes the entry only from this process's cache. Other instances keep their copies
    /// until those expire.
    /// </summary>
    private void EvictTemplate(int key) => _cache.Remove(TemplateCacheKey(key));
    private void EvictDataSource(int key) => _cache.Remove(DataSourceCacheKey(key));

    // Leaf-node clones: defend against callers that mutate metadata objects in
    // place after saving without eviction. Shallow copies are enough.

    private static ConfigDashboardTemplate CloneTemplate(ConfigDashboardTemplate t) => new()
    {
        TemplateKey = t.TemplateKey, Name = t.Name, Description = t.Description,
        DataSourceKey = t.DataSourceKey, IsDefault = t.IsDefault,
        IsPublished = t.IsPublished, IsPublic = t.IsPublic,
        CreatedByUserKey = t.CreatedByUserKey, CreatedDate = t.CreatedDate,
        DefaultTileSize = t.DefaultTileSize, MaxTileSize = t.MaxTileSize
    };

    /// <summary>
    /// PasswordHash is copied as stored, so the clone carries whatever form the database holds.
    /// </summary>
    private static ConfigDataSource CloneDataSource(ConfigDataSource d) => new()
    {
        DataSourceKey = d.DataSourceKey, Name = d.Name, ProviderType = d.ProviderType,
        ServerName = d.ServerName, Port = d.Port, DatabaseName = d.DatabaseName,
        Username = d.Username, PasswordHash = d.PasswordHash,
        UseWindowsAuth = d.UseWindowsAuth,
        CreatedByUserKey = d.CreatedByUserKey, CreatedDate = d.CreatedDate
    };

    // ========== Licensing ==========

    /// <summary>
    /// Returns the licence XML content of the most recently added licence record,
    /// or null if no licence is found.
    /// </summary>
    public async Task<string?> GetLicenceContentAsync()
    {
        // Any failure, including an unreachable database, is reported the same way as "no
        // licence".
        try
        {
            using var db = CreateContext();
            // The highest LicenceKey is treated as the newest record.
            var licence = await db.Licences.AsNoTracking()
                .OrderByDescending(l => l.LicenceKey)
                .FirstOrDefaultAsync();
            return licence?.LicenceContent;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Saves the licence XML content.
    /// Creates a new record if none exist, otherwise updates the most recent one.
    /// </summary>
    public async Task SaveLicenceContentAsync(string content)
    {
        using var db = CreateContext();
        // Only the newest record is updated, and older licence rows are left untouched.
        var existing = await db.Licences
            .OrderByDescending(l => l.LicenceKey)
            .FirstOrDefaultAsync();

        if (existing is not null)
        {
            existing.LicenceContent = content;
            existing.LoadedDate = DateTime.UtcNow;
        }
        else
        {
            db.Licences.Add(new ConfigLicence
            {
                LicenceContent = content,
                LoadedDate = DateTime.UtcNow
            });
        }

        await db.SaveChangesAsync();
    }

    // ========== User Preferences ==========

    /// <summary>
    /// Gets soft user preferences for a given user.
    /// Returns default preferences if none exist.
    /// </summary>
    public async Task<ConfigUserPreference?> GetUserPreferenceAsync(int userKey)
    {
        using var db = CreateContext();
        var pref = await db.UserPreferences.AsNoTracking()
            .FirstOrDefaultAsync(p => p.UserKey == userKey);
        // The default is a detached object that is not stored. Callers that save it go through the
        // insert path in SaveUserPreferenceAsync.
        return pref ?? new ConfigUserPreference
        {
            UserKey = userKey,
            Theme = "light",
            ProgressMode = "fill",
            TileSize = null
        };
    }

    /// <summary>
    /// Saves user preferences for a given user (insert or update by user key).
    /// </summary>
    public async Task SaveUserPreferenceAsync(ConfigUserPreference preference)
    {
        using var db = CreateContext();
        var existing = await db.UserPreferences
            .FirstOrDefaultAsync(p => p.UserKey == preference.UserKey);

        if (existing is null)
            db.UserPreferences.Add(preference);
        else
            db.Entry(existing).CurrentValues.SetValues(preference);

        await db.SaveChangesAsync();
    }


    // ========== Login Lifecycle ==========

    /// <summary>
    /// Records a failed login attempt. Uses a single atomic UPDATE with a CASE
    /// expression so the increment and the lockout-threshold comparison observe
    /// the same value under concurrent attempts (no load-then-save race).
    /// Evicts cached state so readers pick up the new values.
    /// </summary>
    public async Task<LoginFailureState> RegisterFailedLoginAsync(int userKey)
    {
        using var db = CreateContext();

        // Each new attempt count from 5 up to one below PermanentLockoutThreshold restarts the
        // temporary lockout from now. For example, with 4 stored attempts this call stores 5 and
        // sets LockoutUntil to now plus TempLockoutMinutes. From the threshold onward IsLocked is
        // set and LockoutUntil is left as it was. An unknown userKey matches no row and changes
        // nothing.
        await db.Database.ExecuteSqlInterpolatedAsync($@"
            UPDATE dbo.Config_Users
               SET LoginAttempts = LoginAttempts + 1,
                   LockoutUntil  = CASE
                                       WHEN LoginAttempts + 1 >= {TempLockoutThreshold}
                                        AND LoginAttempts + 1 <  {PermanentLockoutThreshold}
                                       THEN DATEADD(MINUTE, {TempLockoutMinutes}, SYSUTCDATETIME())
                                       ELSE LockoutUntil
                                   END,
                   IsLocked      = CASE
                                       WHEN LoginAttempts + 1 >= {PermanentLockoutThreshold}
                                       THEN CAST(1 AS BIT)
                                       ELSE IsLocked
                                   END
             WHERE UserKey = {userKey}
        ");

        // Eviction runs after the UPDATE commits, so a reader cannot re-cache the pre-increment
        // values from before the write.
        EvictUserLiveness(userKey);

        // This read is a separate statement from the UPDATE, so a concurrent attempt may already
        // be reflected in the returned counts.
        var state = await db.Users.AsNoTracking()
            .Where(u => u.UserKey == userKey)
            .Select(u => new LoginFailureState
            {
                LoginAttempts = u.LoginAttempts,
                LockoutUntil = u.LockoutUntil,
                IsLocked = u.IsLocked
            })
            .FirstOrDefaultAsync();

        // A missing user yields a default state rather than null, so callers need no null check.
        return state ?? new LoginFailureState();
    }

    /// <summary>
    /// Resets login-attempt and temp-lockout state after a successful login.
    /// Single UPDATE without prior read, so it cannot race with
    /// RegisterFailedLoginAsync running concurrently for the same user.
    /// </summary>
    public async Task ClearLoginFailuresAsync(int userKey)
    {
        using var db = CreateContext();

        // Only LoginAttempts and LockoutUntil are reset. IsLocked is never touched, so a permanent
        // lock survives a successful login. The AND filter makes the call a no-op write for users
        // with no failures.
        await db.Database.ExecuteSqlInterpolatedAsync($@"
            UPDATE dbo.Config_Users
               SET LoginAttempts = 0,
                   LockoutUntil  = NULL
             WHERE UserKey = {userKey}
               AND (LoginAttempts > 0 OR LockoutUntil IS NOT NULL)
        ");

        EvictUserLiveness(userKey);
    }

    /// <summary>
    /// Marks the first-login setup gate complete. Upserts the first
    /// Config_AppSettings row, creating it if it does not exist.
    /// Evicts the cached SetupPending value.
    /// </summary>
    public async Task MarkSetupCompletedAsync()
    {
        using var db = CreateContext();
        // SERIALIZABLE: blocks interleaved first-run setups from both observing
        // SetupPending = true and racing to create duplicate Config_AppSettings rows.
        await using var tx = await db.Database.BeginTransactionAsync(System.Data.IsolationLevel.Serializable);
        // Ordering by SettingKey makes "the first row" deterministic if more than one row ever
        // exists. Under SERIALIZABLE this read also takes the range lock that blocks a concurrent
        // insert.
        var settings = await db.AppSettings.OrderBy(s => s.SettingKey).FirstOrDefaultAsync();
        if (settings is null)
        {
            db.AppSettings.Add(new ConfigAppSetting
            {
                SetupCompleted = true
            });
        }
        else if (!settings.SetupCompleted)
        {
            settings.SetupCompleted = true;
        }
        else
        {
            // Already completed concurrently — nothing to change, no eviction needed.
            await tx.RollbackAsync();
            return;
        }
        await db.SaveChangesAsync();
        await tx.CommitAsync();
        // Eviction happens only after commit, so no reader can cache SetupPending from uncommitted
        // state.
        EvictSetupPending();
    }

    // ========== Level Computed Fields ==========

    /// <summary>
    /// Fetches computed fields defined on the levels of a template,
    /// ordered by LevelKey, then FieldOrder.
    /// </summary>
    public async Task<List<ConfigLevelComputedField>> GetAllLevelComputedFieldsForTemplateAsync(int templateKey)
    {
        using var db = CreateContext();
        var levelKeys = await db.TemplateLevels.AsNoTracking()
            .Where(l => l.TemplateKey == templateKey)
            .Select(l => l.LevelKey)
            .ToListAsync();
        // Returning early avoids sending a Contains over an empty list to the database.
        if (levelKeys.Count == 0)
            return new List<ConfigLevelComputedField>();
        // Equal FieldOrder values have no tie-breaker here, unlike GetLevelComputedFieldsAsync, so
        // their relative order is not fixed.
        return await db.LevelComputedFields.AsNoTracking()
            .Where(f => levelKeys.Contains(f.LevelKey))
            .OrderBy(f => f.LevelKey)
            .ThenBy(f => f.FieldOrder)
            .ToListAsync();
    }

    /// <summary>
    /// Fetches computed fields for a single node level, ordered by FieldOrder, then
    /// ComputedFieldKey as a tie-breaker.
    /// </summary>
    public async Task<List<ConfigLevelComputedField>> GetLevelComputedFieldsAsync(int levelKey)
    {
        using var db = CreateContext();
        return await db.LevelComputedFields.AsNoTracking()
            .Where(f => f.LevelKey == levelKey)
            .OrderBy(f => f.FieldOrder)
            .ThenBy(f => f.ComputedFieldKey)
            .ToListAsync();
    }

    /// <summary>
    /// Returns the set of computed-field aliases on a level that require measure resolution
    /// (case-insensitive).
    /// </summary>
    public async Task<HashSet<string>> GetMeasureBasedFieldAliasesAsync(int levelKey)
    {
        var fields = await GetLevelComputedFieldsAsync(levelKey);
        // Aliases that differ only in case collapse into one entry.
        return fields.Where(f => f.RequiresMeasureResolution)
                     .Select(f => f.FieldAlias)
                     .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns what references a computed field: peer computed fields on the same level and
    /// measures on any template that targets this computed field's level.
    /// </summary>
    public async Task<ComputedFieldUsage> GetComputedFieldUsagesAsync(int computedFieldKey)
    {
        using var db = CreateContext();
        var field = await db.LevelComputedFields.AsNoTracking()
            .FirstOrDefaultAsync(f => f.ComputedFieldKey == computedFieldKey);
        if (field is null)
            return new ComputedFieldUsage([], []);

        // A column segment may match a sibling computed field's alias.
        var dependentComputedFields = await db.LevelComputedFields.AsNoTracking()
            .Where(f => f.LevelKey == field.LevelKey &&
                        f.ComputedFieldKey != computedFieldKey &&
                        (f.FieldA == field.FieldAlias ||
                         (f.FieldBType == "column" && f.FieldB == field.FieldAlias)))
            .Select(f => f.DisplayName)
            .ToListAsync();

        // Measures match by source level and field name across all templates. The join drops
        // measures whose template row is missing, and each entry is formatted as "Template →
        // Measure".
        var dependentMeasures = await db.TemplateMeasures.AsNoTracking()
            .Where(m => m.SourceLevelKey == field.LevelKey &&
                        m.FieldName == field.FieldAlias)
            .Join(db.DashboardTemplates.AsNoTracking(),
                  m => m.TemplateKey,
                  t => t.TemplateKey,
                  (m, t) => t.Name + " → " + m.DisplayName)
            .ToListAsync();

        return new ComputedFieldUsage(dependentComputedFields, dependentMeasures);
    }

    /// <summary>
    /// Saves (insert or update) a computed field on a node level. On update, if the alias changed,
    /// drops the shadow template level field row keyed by the old alias. Key is ComputedFieldKey,
    /// not Alias, to keep renamed aliases from forking into two rows. The shadow row is synthesized
    /// so the field participates in tile/list/tooltip templates (DisplayName = label, hidden by default).
    /// </summary>
    public async Task SaveLevelComputedFieldAsync(ConfigLevelComputedField field)
    {
        using var db = CreateContext();
        string? oldAlias = null;

        // A key of 0 means a new entity. The database assigns the key on the first
        // SaveChangesAsync, and the shadow-row logic below relies on field.LevelKey rather than
        // the key.
        if (field.ComputedFieldKey == 0)
        {
            db.LevelComputedFields.Add(field);
        }
        else
        {
            // An unknown non-zero key is silently ignored, and no field row is written. The shadow
            // row below is still created or updated for that level and alias.
            var existing = await db.LevelComputedFields.FindAsync(field.ComputedFieldKey);
            if (existing is not null)
            {
                oldAlias = existing.FieldAlias;
                db.Entry(existing).CurrentValues.SetValues(field);
            }
        }

        // The field is saved before the shadow rows are changed, so the two saves are not one
        // transaction. If the second save fails, the field can exist without its shadow row.
        await db.SaveChangesAsync();

        // Remove stale shadow row if the alias changed.
        if (oldAlias is not null && oldAlias != field.FieldAlias)
        {
            var stale = await db.TemplateLevelFields.FirstOrDefaultAsync(f =>
                f.LevelKey == field.LevelKey && f.FieldName == oldAlias);
            if (stale is not null)
                db.TemplateLevelFields.Remove(stale);
        }

        // The lookup is by level and alias, so a shadow row the user already configured keeps its
        // Show* flags and order. Only the label is refreshed.
        var shadow = await db.TemplateLevelFields.FirstOrDefaultAsync(f =>
            f.LevelKey == field.LevelKey && f.FieldName == field.FieldAlias);

        if (shadow is not null)
        {
            shadow.DisplayName = field.DisplayName;
        }
        else
        {
            // New shadow rows go after the current last field. An empty level gives -1 + 1 = 0,
            // and a level whose max FieldOrder is 3 gives 4.
            var nextOrder = await db.TemplateLevelFields
                .Where(f => f.LevelKey == field.LevelKey)
                .MaxAsync(f => (int?)f.FieldOrder) ?? -1;
            db.TemplateLevelFields.Add(new ConfigTemplateLevelField
            {
                LevelKey = field.LevelKey,
                FieldName = field.FieldAlias,
                DisplayName = field.DisplayName,
                ShowOnTile = false,
                ShowInList = false,
                ShowOnTooltip = false,
                FieldOrder = nextOrder + 1,
                DisplayStyle = string.Empty
            });
        }

        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Deletes a computed field, removes its synthesized shadow row, and compacts the
    /// remaining fields on the same level (FieldOrder starts at 1).
    /// </summary>
    public async Task DeleteLevelComputedFieldAsync(int computedFieldKey)
    {
        using var db = CreateContext();
        var field = await db.LevelComputedFields.FindAsync(computedFieldKey);
        if (field is null)
            return;

        var shadow = await db.TemplateLevelFields.FirstOrDefaultAsync(f =>
            f.LevelKey == field.LevelKey && f.FieldName == field.FieldAlias);
        if (shadow is not null)
            db.TemplateLevelFields.Remove(shadow);

        var levelKey = field.LevelKey;
        db.LevelComputedFields.Remove(field);
        await db.SaveChangesAsync();

        // Renumbering starts at 1 here, while new shadow rows in SaveLevelComputedFieldAsync start
        // at 0 on an empty level. Remaining orders 2, 5, 9 become 1, 2, 3.
        var remaining = await db.LevelComputedFields
            .Where(f => f.LevelKey == levelKey)
            .OrderBy(f => f.FieldOrder)
            .ToListAsync();
        for (var i = 0; i < remaining.Count; i++)
            remaining[i].FieldOrder = i + 1;
        // With nothing left on the level, the second save is skipped.
        if (remaining.Any())
            await db.SaveChangesAsync();
    }
}
