using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using VisualNavigator.ConfigModels;
using VisualNavigator.Data;

namespace VisualNavigator.Services;

public partial class ConfigService
{
    /// <summary>Deletes every template that references data source <paramref name="dataSourceKey"/>
    /// plus the data source itself, in one transaction, unless a snapshot blocks the delete.
    /// Returns <c>null</c> on success, or an error message on failure.</summary>
    public async Task<string?> DeleteDataSourceWithDependentTemplatesAsync(int dataSourceKey)
    {
        using var db = CreateContext();

        // Refuse up front while a snapshot still depends on this data source.
        var blockError = await CheckSnapshotBlockForDataSourceAsync(db, dataSourceKey);
        if (blockError is not null) return blockError;

        // The template deletes and the data source removal commit together; if any step throws
        // before CommitAsync, disposing the transaction rolls all of them back.
        await using var tx = await db.Database.BeginTransactionAsync();

        // Keys are read inside the transaction so the same list drives both the deletes and the
        // cache evictions that follow the commit.
        var dependentTemplateKeys = await db.DashboardTemplates
            .Where(t => t.DataSourceKey == dataSourceKey)
            .Select(t => t.TemplateKey)
            .ToListAsync();

        foreach (var templateKey in dependentTemplateKeys)
        {
            await DeleteTemplateInternalAsync(db, templateKey);
        }

        // A missing data source is not an error: the dependent templates are still removed and the
        // method reports success.
        var ds = await db.DataSources.FindAsync(dataSourceKey);
        if (ds is not null) db.DataSources.Remove(ds);

        await db.SaveChangesAsync();
        await tx.CommitAsync();

        // Cache entries are evicted only after the commit succeeds, so a rolled-back delete never
        // drops cached values that are still valid.
        EvictDataSource(dataSourceKey);
        foreach (var templateKey in dependentTemplateKeys)
        {
            EvictTemplate(templateKey);
        }

        return null;
    }

    // ------------------------------------------------------------------
    // Data Source
    // ------------------------------------------------------------------

    public async Task<List<ConfigDataSource>> GetDataSourcesAsync()
    {
        using var db = CreateContext();
        return await db.DataSources.AsNoTracking().OrderBy(d => d.Name).ToListAsync();
    }

    public async Task<ConfigDataSource?> GetDataSourceAsync(int dataSourceKey)
    {
        // Cached for a few seconds to cut DB load on hot paths. Returns a clone of the cached value so the
        // caller can modify it without poisoning the cache for the next reader.
        string cacheKey = DataSourceCacheKey(dataSourceKey);
        // A miss, or a key with no row, falls through to the database; missing rows are not
        // cached, so repeated lookups of an absent key query every time.
        if (_cache.TryGetValue(cacheKey, out ConfigDataSource? cached) && cached is not null)
        {
            return CloneDataSource(cached);
        }

        using var db = CreateContext();
        var fromDb = await db.DataSources.AsNoTracking().FirstOrDefaultAsync(d => d.DataSourceKey == dataSourceKey);
        if (fromDb is not null)
        {
            // The cache holds the untracked instance read from the database, and every reader gets
            // a clone of it, so the cached object itself is never handed out.
            _cache.Set(cacheKey, fromDb, ConfigCacheTtl);
        }

        return fromDb is null ? null : CloneDataSource(fromDb);
    }

    public async Task SaveDataSourceAsync(ConfigDataSource dataSource)
    {
        // Validate on save so admins get a friendly reject rather than a confusing connection error at the
        // next runtime call. ServerName feeds a semicolon-delimited connection string; allowing arbitrary
        // chars here would let an admin enter "localhost;Trusted_Connection=True" and bypass the
        // runtime's intended driver-owned construction.
        ValidateConnectionStringSafe(dataSource.ServerName, "Server name");
        IdentifierValidator.EnsureValidIdentifier(dataSource.DatabaseName, "Database name");
        IdentifierValidator.EnsureValidIdentifierOrEmpty(dataSource.Username, "Username");
        // A null port is accepted; only a supplied value outside 1 to 65535 is rejected.
        if (dataSource.Port is { } p && (p < 1 || p > 65535))
            throw new ArgumentException($"Port {p} is out of range (1..65535).");

        using var db = CreateContext();
        // A key of 0 means a new row and is inserted; any other key updates the stored row, and an
        // unknown non-zero key is skipped without error.
        if (dataSource.DataSourceKey == 0)
        {
            db.DataSources.Add(dataSource);
        }
        else
        {
            var existing = await db.DataSources.FindAsync(dataSource.DataSourceKey);
            if (existing is not null)
            {
                db.Entry(existing).CurrentValues.SetValues(dataSource);
            }
        }
        await db.SaveChangesAsync();
        // Evict after the save so the next GetDataSourceAsync reloads the stored row instead of
        // serving the old cached copy for up to ConfigCacheTtl.
        EvictDataSource(dataSource.DataSourceKey);
    }

    /// <summary>
    /// Forbids characters that would let an admin-set value inject extra connection string keys:
    /// semicolons, quotes, equals signs and control characters.
    /// </summary>
    private static void ValidateConnectionStringSafe(string? value, string fieldLabel)
    {
        if (string.IsNullOrWhiteSpace(value))
            throw new ArgumentException($"{fieldLabel} is required.");
        foreach (char c in value)
        {
            // Anything below a space (U+0000 to U+001F) counts as a control character, which also
            // rejects tabs and newlines.
            if (c == ';' || c == '\'' || c == '"' || c == '=' || c < ' ')
                throw new ArgumentException($"{fieldLabel} '{value}' contains an invalid character. Semicolons, quotes, equals signs and control characters are not allowed.");
        }
    }

    public async Task<List<string>> GetTemplateNamesUsingDataSourceAsync(int dataSourceKey)
    {
        using var db = CreateContext();
        return await db.DashboardTemplates
            .AsNoTracking()
            .Where(t => t.DataSourceKey == dataSourceKey)
            .OrderBy(t => t.Name)
            .Select(t => t.Name)
            .ToListAsync();
    }

    /// <summary>All <c>TemplateKey</c>s that reference <paramref name="dataSourceKey"/>.</summary>
    public async Task<List<int>> GetTemplateKeysUsingDataSourceAsync(int dataSourceKey)
    {
        using var db = CreateContext();
        return await db.DashboardTemplates
            .AsNoTracking()
            .Where(t => t.DataSourceKey == dataSourceKey)
            .Select(t => t.TemplateKey)
            .ToListAsync();
    }

    /// <summary>
    /// Returns null on success, or an error message to show the admin on refusal.
    /// Refuses if any dashboard template still references this data source.
    /// </summary>
    public async Task<string?> DeleteDataSourceAsync(int dataSourceKey)
    {
        using var db = CreateContext();
        // Unlike DeleteDataSourceWithDependentTemplatesAsync, this variant refuses while any
        // template still uses the data source and deletes nothing in that case.
        var blocking = await db.DashboardTemplates
            .Where(t => t.DataSourceKey == dataSourceKey)
            .ToListAsync();
        if (blocking.Any())
        {
            var names = string.Join(", ", blocking.Select(t => t.Name));
            return $"Cannot delete — the following templates use this data source: {names}";
        }

        var ds = await db.DataSources.FindAsync(dataSourceKey);
        if (ds is not null)
        {
            db.DataSources.Remove(ds);
            await db.SaveChangesAsync();
            EvictDataSource(dataSourceKey);
        }
        return null;
    }

    // ------------------------------------------------------------------
    // Entra
    // ------------------------------------------------------------------

    public async Task<ConfigEntra> GetEntraAsync()
    {
        using var db = CreateContext();
        // Only the row with the lowest EntraKey is used, so the settings behave as a single record
        // even if more rows exist.
        var entra = await db.Entra.AsNoTracking().OrderBy(e => e.EntraKey).FirstOrDefaultAsync();
        // When no row exists yet, a new default instance is returned rather than null, so callers
        // need no null check.
        return entra ?? new ConfigEntra();
    }

    public async Task<string> GetEntraSecretAsync()
    {
        var entra = await GetEntraAsync();
        // An empty stored secret yields an empty string without calling Decrypt.
        return string.IsNullOrEmpty(entra.ClientSecretEncrypted)
            ? string.Empty
            : _encryption.Decrypt(entra.ClientSecretEncrypted);
    }

    public async Task SaveEntraAsync(bool isEnabled, string? tenantId, string? clientId, string? newPlaintextSecret)
    {
        using var db = CreateContext();
        var entra = await db.Entra.OrderBy(e => e.EntraKey).FirstOrDefaultAsync();
        // Both the read and the write use the lowest-key row, so repeated saves update one row
        // instead of adding more.
        bool isNew = (entra is null);
        if (entra is null)
        {
            entra = new ConfigEntra();
        }

        entra.IsEnabled = isEnabled;
        entra.TenantId = (tenantId ?? string.Empty).Trim();
        entra.ClientId = (clientId ?? string.Empty).Trim();
        // A null or empty secret leaves the stored encrypted secret unchanged, so the other
        // settings can be saved without re-entering it.
        if (!string.IsNullOrEmpty(newPlaintextSecret))
        {
            entra.ClientSecretEncrypted = _encryption.Encrypt(newPlaintextSecret);
        }

        if (isNew) db.Entra.Add(entra);
        await db.SaveChangesAsync();
    }

    // ------------------------------------------------------------------
    // Groups — admin-managed role groups that grant template access to mapped members
    // ------------------------------------------------------------------

    public async Task<List<ConfigGroup>> GetAllGroupsAsync()
    {
        using var db = CreateContext();
        return await db.Groups.AsNoTracking().OrderBy(g => g.GroupName).ToListAsync();
    }

    public async Task SaveGroupAsync(ConfigGroup group)
    {
        using var db = CreateContext();
        if (group.GroupKey == 0)
        {
            db.Groups.Add(group);
        }
        else
        {
            var existing = await db.Groups.FindAsync(group.GroupKey);
            if (existing is not null)
            {
                // Only the name and description are copied; other fields of the incoming group are
                // not applied to an existing row.
                existing.GroupName = group.GroupName;
                existing.Description = group.Description;
            }
        }
        await db.SaveChangesAsync();
    }

    public async Task DeleteGroupAsync(int groupKey)
    {
        using var db = CreateContext();
        var group = await db.Groups.FindAsync(groupKey);
        if (group is not null)
        {
            db.Groups.Remove(group);
            db.GroupUsers.RemoveRange(db.GroupUsers.Where(gu => gu.GroupKey == groupKey));
            db.GroupTemplates.RemoveRange(db.GroupTemplates.Where(gt => gt.GroupKey == groupKey));
            await db.SaveChangesAsync();
        }
    }

    public async Task<List<int>> GetGroupTemplateKeysAsync(int groupKey)
    {
        using var db = CreateContext();
        return await db.GroupTemplates
            .AsNoTracking()
            .Where(gt => gt.GroupKey == groupKey)
            .Select(gt => gt.TemplateKey)
            .ToListAsync();
    }

    public async Task SetGroupTemplatesAsync(int groupKey, List<int> templateKeys)
    {
        using var db = CreateContext();
        // This is a full replace: every current mapping for the group is removed and the given
        // list added in the same SaveChanges, so an empty list clears all access.
        var existing = await db.GroupTemplates.Where(gt => gt.GroupKey == groupKey).ToListAsync();
        db.GroupTemplates.RemoveRange(existing);
        foreach (var tk in templateKeys)
        {
            // Duplicate keys in the list are added as separate rows.
            db.GroupTemplates.Add(new ConfigGroupTemplate { GroupKey = groupKey, TemplateKey = tk });
        }
        await db.SaveChangesAsync();
    }

    public async Task<List<int>> GetGroupUserKeysAsync(int groupKey)
    {
        using var db = CreateContext();
        return await db.GroupUsers
            .AsNoTracking()
            .Where(gu => gu.GroupKey == groupKey)
            .Select(gu => gu.UserKey)
            .ToListAsync();
    }

    public async Task SetGroupUsersAsync(int groupKey, List<int> userKeys)
    {
        using var db = CreateContext();
        // Same full-replace rule as SetGroupTemplatesAsync: an empty list removes every member of
        // the group.
        var existing = await db.GroupUsers.Where(gu => gu.GroupKey == groupKey).ToListAsync();
        db.GroupUsers.RemoveRange(existing);
        foreach (var uk in userKeys)
        {
            db.GroupUsers.Add(new ConfigGroupUser { GroupKey = groupKey, UserKey = uk });
        }
        await db.SaveChangesAsync();
    }

    // ------------------------------------------------------------------
    // Field indicators — column-value-driven CSS styling per template level
    // ------------------------------------------------------------------

    /// <summary>Returns every indicator rule defined on <paramref name="levelKey"/>, unsorted —
    /// callers that need deterministic precedence do their own ordering.</summary>
    public async Task<List<ConfigFieldIndicator>> GetFieldIndicatorsAsync(int levelKey)
    {
        using var db = CreateContext();
        return await db.FieldIndicators
            .AsNoTracking()
            .Where(i => i.LevelKey == levelKey)
            .ToListAsync();
    }

    /// <summary>Every indicator across every level of a template, loaded in one pass rather than one
    /// DB lookup per level.</summary>
    public async Task<List<ConfigFieldIndicator>> GetAllFieldIndicatorsForTemplateAsync(int templateKey)
    {
        using var db = CreateContext();
        // Level keys are loaded first and then matched with Contains, so indicators come from two
        // queries in total, not one per level.
        var levelKeys = await db.TemplateLevels
            .AsNoTracking()
            .Where(l => l.TemplateKey == templateKey)
            .Select(l => l.LevelKey)
            .ToListAsync();
        return await db.FieldIndicators
            .AsNoTracking()
            .Where(i => levelKeys.Contains(i.LevelKey))
            .ToListAsync();
    }

    public async Task SaveFieldIndicatorAsync(ConfigFieldIndicator indicator)
    {
        // Run the column name through the SQL-identifier allowlist before it is stored.
        IdentifierValidator.EnsureValidIdentifier(indicator.FieldName, "Indicator field name");

        using var db = CreateContext();
        if (indicator.IndicatorKey == 0)
        {
            db.FieldIndicators.Add(indicator);
        }
        else
        {
            var existing = await db.FieldIndicators.FindAsync(indicator.IndicatorKey);
            if (existing is not null)
            {
                db.Entry(existing).CurrentValues.SetValues(indicator);
            }
        }
        await db.SaveChangesAsync();
    }

    public async Task DeleteFieldIndicatorAsync(int indicatorKey)
    {
        using var db = CreateContext();
        var existing = await db.FieldIndicators.FindAsync(indicatorKey);
        if (existing is not null)
        {
            db.FieldIndicators.Remove(existing);
            await db.SaveChangesAsync();
        }
    }

    // ------------------------------------------------------------------
    // Level metrics — aggregate cards computed from underlying rows
    // ------------------------------------------------------------------

    public async Task<List<ConfigLevelAggregate>> GetLevelAggregatesAsync(int levelKey)
    {
        using var db = CreateContext();
        return await db.LevelAggregates
            .AsNoTracking()
            .Where(a => a.LevelKey == levelKey)
            .ToListAsync();
    }
}
