/*
 * User, group-membership and per-user preference storage on the configuration database. Each
 * method opens its own short-lived context from CreateContext and disposes it before returning, so
 * no entity tracking carries over between calls. Reads use AsNoTracking and hand back detached
 * objects. User saves and deletes evict the user-liveness cache entry, and saves also evict the
 * setup-pending entry, so cached values never outlive a write by the full TTL. Filter preferences
 * are stored as whole snapshots per user and template rather than edited row by row.
 */
using VisualNavigator.ConfigModels;
using VisualNavigator.Data;
using Microsoft.EntityFrameworkCore;

namespace VisualNavigator.Services;

public partial class ConfigService
{
    // Config-data cache — short TTLs with explicit eviction on the
    // corresponding Save/Delete writes.
    private static readonly TimeSpan SetupPendingTtl = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan ConfigCacheTtl = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan UserLivenessTtl = TimeSpan.FromSeconds(30);

    // === Users ===

    public async Task<ConfigUser?> GetUserAsync(string username)
    {
        using var db = CreateContext();
        return await db.Users.AsNoTracking().FirstOrDefaultAsync(u => u.Username == username);
    }

    public async Task<ConfigUser?> GetUserByKeyAsync(int userKey)
    {
        using var db = CreateContext();
        return await db.Users.AsNoTracking().FirstOrDefaultAsync(u => u.UserKey == userKey);
    }

    public async Task<List<ConfigUser>> GetAllUsersAsync()
    {
        using var db = CreateContext();
        return await db.Users.AsNoTracking().OrderBy(u => u.Username).ToListAsync();
    }

    /// <summary>
    /// Counts enabled users, optionally leaving one out. With three enabled users where key 5 is
    /// one of them, passing 5 yields 2, so a caller can tell whether any other enabled user would
    /// remain.
    /// </summary>
    public async Task<int> GetEnabledUserCountAsync(int? excludingUserKey = null)
    {
        using var db = CreateContext();
        var query = db.Users.AsNoTracking().Where(u => u.IsEnabled);
        if (excludingUserKey.HasValue)
            query = query.Where(u => u.UserKey != excludingUserKey.Value);
        return await query.CountAsync();
    }

    public async Task SaveUserAsync(ConfigUser user)
    {
        using var db = CreateContext();
        // A UserKey of 0 marks a new user to insert. Any other key updates the stored row by
        // copying every scalar value of the passed object onto it.
        if (user.UserKey == 0)
        {
            db.Users.Add(user);
        }
        else
        {
            var existing = await db.Users.FindAsync(user.UserKey);
            // An unknown non-zero key changes nothing, but SaveChangesAsync still runs and both
            // cache evictions still happen.
            if (existing != null)
                db.Entry(existing).CurrentValues.SetValues(user);
        }
        await db.SaveChangesAsync();
        // Eviction runs only after the write succeeds and reads user.UserKey after the save.
        EvictUserLiveness(user.UserKey);
        EvictSetupPending();
    }

    /// <summary>
    /// Deletes a user and clears the FK rows that reference them. Returns null on
    /// success or an error message (e.g. data sources / templates / data loads exist for
    /// the user) instead of surfacing a bare DbUpdateException.
    /// </summary>
    public async Task<string?> DeleteUserAsync(int userKey)  // null = success
    {
        using var db = CreateContext();

        var user = await db.Users.FindAsync(userKey);
        // A missing user counts as success, so deleting the same key twice is harmless.
        if (user == null) return null;

        // Clean up all tables with FK references (no cascade delete configured)
        var prefs = db.UserPreferences.Where(p => p.UserKey == userKey);
        // Each RemoveRange enumerates its query, loading the matching rows so they can be marked
        // for deletion. Nothing is deleted until the single SaveChangesAsync below.
        db.UserPreferences.RemoveRange(prefs);

        var filterPrefs = db.UserFilterPreferences.Where(p => p.UserKey == userKey);
        db.UserFilterPreferences.RemoveRange(filterPrefs);

        var templatePrefs = db.UserTemplatePreferences.Where(p => p.UserKey == userKey);
        db.UserTemplatePreferences.RemoveRange(templatePrefs);

        var groupUsers = db.GroupUsers.Where(gu => gu.UserKey == userKey);
        db.GroupUsers.RemoveRange(groupUsers);

        var sharingRecords = db.TemplateSharing.Where(s => s.SharedWithUserKey == userKey);
        db.TemplateSharing.RemoveRange(sharingRecords);

        var registration = db.SelfRegistrations.Where(r => r.UserKey == userKey);
        db.SelfRegistrations.RemoveRange(registration);

        // The user row is removed in the same save as all its dependent rows, so the batch
        // succeeds or fails as a whole.
        db.Users.Remove(user);

        try
        {
            await db.SaveChangesAsync();
        }
        catch (DbUpdateException)
        {
            // Only DbUpdateException is turned into this message. Any other exception still
            // propagates to the caller. The cache is not evicted on this path.
            return $"Cannot delete {user.Username} — they still have associated records " +
                   "(data sources, templates, data loads, or saved searches created under " +
                   "their account). Reassign or remove those first, then try again.";
        }

        EvictUserLiveness(userKey);
        return null;
    }

    // === Groups ===

    public async Task<List<string>> GetGroupNamesForUserAsync(int userKey)
    {
        using var db = CreateContext();
        // Fetches the key list first, and the second query then filters groups by those keys. A
        // user in no groups gives an empty key list and so an empty name list.
        var groupKeys = await db.GroupUsers.AsNoTracking()
            .Where(gu => gu.UserKey == userKey)
            .Select(gu => gu.GroupKey)
            .ToListAsync();

        return await db.Groups.AsNoTracking()
            .Where(g => groupKeys.Contains(g.GroupKey))
            .OrderBy(g => g.GroupName)
            .Select(g => g.GroupName)
            .ToListAsync();
    }

    // === User Filter Preferences === (per-user, per-template, per-level)

    public async Task<List<ConfigUserFilterPreference>> GetUserFilterPreferencesAsync(int userKey, int templateKey)
    {
        using var db = CreateContext();
        return await db.UserFilterPreferences.AsNoTracking()
            .Where(p => p.UserKey == userKey && p.TemplateKey == templateKey)
            .ToListAsync();
    }

    public async Task SaveUserFilterPreferencesAsync(int userKey, int templateKey,
        Dictionary<int, Dictionary<int, ActiveFilter>> levelActiveFilters)
    {
        using var db = CreateContext();

        var existing = await db.UserFilterPreferences
            .Where(p => p.UserKey == userKey && p.TemplateKey == templateKey)
            .ToListAsync();
        // Saving replaces the whole snapshot: old rows for this user and template are removed and
        // the new ones are added in one save.
        db.UserFilterPreferences.RemoveRange(existing);

        // Adds one row per level and filter pair. For example, {1: {10, 11}, 2: {20}} produces
        // three rows. An empty dictionary simply clears all rows.
        foreach (var (levelKey, activeFilters) in levelActiveFilters)
        foreach (var (filterKey, active) in activeFilters)
        {
            db.UserFilterPreferences.Add(new ConfigUserFilterPreference
            {
                UserKey = userKey,
                TemplateKey = templateKey,
                LevelKey = levelKey,
                FilterKey = filterKey,
                Value = active.Value?.ToString(),
                ValueTo = active.ValueTo?.ToString()
            });
        }

        await db.SaveChangesAsync();
    }

    public async Task ClearUserFilterPreferencesAsync(int userKey, int templateKey)
    {
        using var db = CreateContext();
        var existing = await db.UserFilterPreferences
            .Where(p => p.UserKey == userKey && p.TemplateKey == templateKey)
            .ToListAsync();
        db.UserFilterPreferences.RemoveRange(existing);
        await db.SaveChangesAsync();
    }

    // === User Template Preference ===

    public async Task<int?> GetUserTemplatePreferenceAsync(int userKey)
    {
        using var db = CreateContext();
        // With no stored preference this returns null, and callers must then pick a template
        // themselves.
        var pref = await db.UserTemplatePreferences.AsNoTracking()
            .FirstOrDefaultAsync(p => p.UserKey == userKey);
        return pref?.TemplateKey;
    }

    public async Task SaveUserTemplatePreferenceAsync(int userKey, int templateKey)
    {
        using var db = CreateContext();
        var existing = await db.UserTemplatePreferences
            .FirstOrDefaultAsync(p => p.UserKey == userKey);

        // Upsert: one preference row per user is created on first save and updated in place
        // afterwards.
        if (existing == null)
        {
            db.UserTemplatePreferences.Add(new ConfigUserTemplatePreference
            {
                UserKey = userKey,
                TemplateKey = templateKey
            });
        }
        else
        {
            existing.TemplateKey = templateKey;
        }

        await db.SaveChangesAsync();
    }
}
