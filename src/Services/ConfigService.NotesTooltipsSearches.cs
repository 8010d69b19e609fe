/*
 * Stores and reads tile notes, admin tooltip text and trend saved searches through the class's
 * database context, and drops cached user-liveness entries. Each method opens its own context from
 * CreateContext and disposes it when the method ends, so no tracked state is shared between calls.
 * Notes expire: readers show only notes whose ExpiryDate is after the current UTC time, and the
 * purge removes the rest. Saved searches are filtered for ordinary users by following group
 * membership through templates and data sources to datasets, while updates and deletes check who
 * created the search.
 */
using VisualNavigator.ConfigModels;
using VisualNavigator.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;

namespace VisualNavigator.Services;

public partial class ConfigService
{
    // ── Tile Notes ────────────────────────────────────────────────────────────

    public async Task<List<ConfigTileNote>> GetTileNotesAsync(int templateKey, int levelKey, string recordKey)
    {
        using var db = CreateContext();
        // A note whose ExpiryDate equals the current time is already excluded, matching the <=
        // test used by the purge. The newest notes come first.
        var notes = await db.TileNotes.AsNoTracking()
            .Where(n => n.TemplateKey == templateKey && n.LevelKey == levelKey && n.RecordKey == recordKey
                     && n.ExpiryDate > DateTime.UtcNow)
            .OrderByDescending(n => n.CreatedDate)
            .ToListAsync();

        // Resolve usernames separately
        var userKeys = notes.Select(n => n.UserKey).Distinct().ToList();
        // All authors are loaded in one query instead of one per note. If there are no notes, the
        // key list is empty and no users match.
        var users = await db.Users.AsNoTracking().Where(u => userKeys.Contains(u.UserKey)).ToListAsync();
        // Each note scans the small user list. A note whose user row is missing gets "Unknown".
        // Because the notes are untracked, this display-only value is never saved.
        foreach (var note in notes)
            note.Username = users.FirstOrDefault(u => u.UserKey == note.UserKey)?.Username ?? "Unknown";

        return notes;
    }

    public async Task SaveTileNoteAsync(ConfigTileNote note)
    {
        using var db = CreateContext();
        // A NoteKey of 0 marks a new note. Its CreatedDate and ExpiryDate are set from the current
        // time and overwrite anything the caller supplied.
        if (note.NoteKey == 0)
        {
            note.CreatedDate = DateTime.UtcNow;
            note.ExpiryDate = DateTime.UtcNow.AddDays(NoteExpiryDays);
            db.TileNotes.Add(note);
        }
        else
        {
            // On update, only NoteText and ExpiryDate are copied, so template, level, record and
            // author stay as stored. An unknown key changes nothing and raises no error.
            var existing = await db.TileNotes.FindAsync(note.NoteKey);
            if (existing != null)
            {
                existing.NoteText = note.NoteText;
                existing.ExpiryDate = note.ExpiryDate;
            }
        }
        await db.SaveChangesAsync();
    }

    public async Task ExtendTileNoteAsync(int noteKey)
    {
        using var db = CreateContext();
        var note = await db.TileNotes.FindAsync(noteKey);
        if (note != null)
        {
            // Days are added to the stored expiry rather than to the current time, so a note that
            // expired long ago may still be expired after one call.
            note.ExpiryDate = note.ExpiryDate.AddDays(NoteExpiryDays);
            await db.SaveChangesAsync();
        }
    }

    public async Task DeleteTileNoteAsync(int noteKey)
    {
        using var db = CreateContext();
        // An unknown key is ignored silently.
        var note = await db.TileNotes.FindAsync(noteKey);
        if (note != null)
        {
            db.TileNotes.Remove(note);
            await db.SaveChangesAsync();
        }
    }

    public async Task DeleteTileNotesAsync(IEnumerable<int> noteKeys)
    {
        // Duplicates are removed, and an empty input returns before any context is created.
        var keys = noteKeys.Distinct().ToList();
        if (keys.Count == 0) return;
        using var db = CreateContext();
        // Keys with no matching row are skipped without error.
        var notes = await db.TileNotes.Where(n => keys.Contains(n.NoteKey)).ToListAsync();
        if (notes.Count > 0)
        {
            db.TileNotes.RemoveRange(notes);
            await db.SaveChangesAsync();
        }
    }

    public async Task PurgeExpiredNotesAsync()
    {
        using var db = CreateContext();
        // The rows are loaded and then removed one by one, so the cost grows with the number of
        // expired notes.
        var expired = await db.TileNotes.Where(n => n.ExpiryDate <= DateTime.UtcNow).ToListAsync();
        if (expired.Any())
        {
            db.TileNotes.RemoveRange(expired);
            await db.SaveChangesAsync();
        }
    }

    public async Task<List<ConfigTileNote>> GetActiveNotesForTemplateAsync(int templateKey)
    {
        using var db = CreateContext();
        // The time is captured once, so the filter uses a single fixed moment.
        var now = DateTime.UtcNow;
        var notes = await db.TileNotes.AsNoTracking()
            .Where(n => n.TemplateKey == templateKey && n.ExpiryDate > now)
            .OrderByDescending(n => n.CreatedDate)
            .ToListAsync();

        var userKeys = notes.Select(n => n.UserKey).Distinct().ToList();
        var users = await db.Users.AsNoTracking().Where(u => userKeys.Contains(u.UserKey)).ToListAsync();
        foreach (var note in notes)
            note.Username = users.FirstOrDefault(u => u.UserKey == note.UserKey)?.Username ?? "Unknown";

        return notes;
    }

    public async Task<List<ConfigTileNote>> GetAllNotesAsync()
    {
        using var db = CreateContext();
        // Expired notes are included here, ordered with the latest expiry first.
        var notes = await db.TileNotes.AsNoTracking()
            .OrderByDescending(n => n.ExpiryDate)
            .ToListAsync();

        var userKeys = notes.Select(n => n.UserKey).Distinct().ToList();
        var users = await db.Users.AsNoTracking().Where(u => userKeys.Contains(u.UserKey)).ToListAsync();
        foreach (var note in notes)
            note.Username = users.FirstOrDefault(u => u.UserKey == note.UserKey)?.Username ?? "Unknown";

        return notes;
    }

    // ── Tooltips ──────────────────────────────────────────────────────────────

    public async Task<List<ConfigAdminTooltip>> GetAllTooltipsAsync()
    {
        using var db = CreateContext();
        // Sorted by PageGroup, then by TooltipKey.
        return await db.AdminTooltips.AsNoTracking()
            .OrderBy(t => t.PageGroup).ThenBy(t => t.TooltipKey)
            .ToListAsync();
    }

    public async Task SaveTooltipAsync(string tooltipKey, string tooltipText)
    {
        using var db = CreateContext();
        // Only existing tooltips can be changed. An unknown key is a silent no-op and creates no
        // row.
        var tooltip = await db.AdminTooltips.FirstOrDefaultAsync(t => t.TooltipKey == tooltipKey);
        if (tooltip == null) return;
        tooltip.TooltipText = tooltipText;
        await db.SaveChangesAsync();
    }

    // ── Saved Searches ───────────────────────────────────────────────────────

    public async Task<List<ConfigTrendSavedSearch>> GetAccessibleSavedSearchesAsync(int? userKey, bool isAdminOrPowerUser)
    {
        using var db = CreateContext();
        // Every search is loaded before the access check. The name order carries through the
        // filter at the end.
        var all = await db.TrendSavedSearches.AsNoTracking()
            .OrderBy(s => s.SavedSearchName)
            .ToListAsync();

        // Only admins and power users get every search. Any other caller, including one with a
        // null userKey, gets the access filter below.
        if (isAdminOrPowerUser)
            return all;

        // A null userKey matches no group rows, so that caller reaches only searches linked
        // through public templates.
        var groupKeys = await db.GroupUsers.AsNoTracking()
            .Where(gu => gu.UserKey == userKey)
            .Select(gu => gu.GroupKey)
            .ToListAsync();

        var groupTemplateKeys = await db.GroupTemplates.AsNoTracking()
            .Where(gt => groupKeys.Contains(gt.GroupKey))
            .Select(gt => gt.TemplateKey)
            .ToListAsync();

        // A template grants access if it is public or assigned to one of the user's groups. Its
        // data source then makes every dataset of that source visible.
        var accessibleDataSourceKeys = await db.DashboardTemplates.AsNoTracking()
            .Where(t => t.IsPublic || groupTemplateKeys.Contains(t.TemplateKey))
            .Select(t => t.DataSourceKey)
            .Distinct()
            .ToListAsync();

        // Datasets without a data source can never be reached this way.
        var accessibleDatasetKeys = await db.DataLoadDatasets.AsNoTracking()
            .Where(d => d.DataSourceKey != null && accessibleDataSourceKeys.Contains(d.DataSourceKey.Value))
            .Select(d => d.DatasetKey)
            .ToListAsync();

        // Searches with no DatasetKey are hidden from ordinary users. For example, a search on
        // dataset 5 is shown if dataset 5's data source is used by any accessible template.
        return all.Where(s => s.DatasetKey != null && accessibleDatasetKeys.Contains(s.DatasetKey.Value)).ToList();
    }

    public async Task<int> CreateSavedSearchAsync(ConfigTrendSavedSearch search)
    {
        using var db = CreateContext();
        // CreatedDate is always set here. SavedSearchKey is read after SaveChangesAsync, once the
        // database has assigned it.
        search.CreatedDate = DateTime.UtcNow;
        db.TrendSavedSearches.Add(search);
        await db.SaveChangesAsync();
        return search.SavedSearchKey;
    }

    public async Task UpdateSavedSearchAsync(ConfigTrendSavedSearch search, int requestingUserKey, bool isAdminOrPowerUser)
    {
        using var db = CreateContext();
        // A missing search returns before the permission check. Otherwise, anyone who is neither
        // an admin nor a power user, and is not the creator, gets UnauthorizedAccessException.
        var existing = await db.TrendSavedSearches.FindAsync(search.SavedSearchKey);
        if (existing == null) return;
        if (!isAdminOrPowerUser && existing.CreatedByUserKey != requestingUserKey)
            throw new UnauthorizedAccessException("You do not have permission to update this saved search.");
        // Fields are copied one by one. CreatedByUserKey and CreatedDate are not copied, so
        // ownership and creation time stay fixed.
        existing.SavedSearchName   = search.SavedSearchName;
        existing.SourceType        = search.SourceType;
        existing.DatasetKey        = search.DatasetKey;
        existing.SheetKey          = search.SheetKey;
        existing.SnapshotKey       = search.SnapshotKey;
        existing.AnalysisMode      = search.AnalysisMode;
        existing.MeasuresJson      = search.MeasuresJson;
        existing.FiltersJson       = search.FiltersJson;
        existing.RevisionLimit     = search.RevisionLimit;
        existing.DateFilterField   = search.DateFilterField;
        existing.DateFrom          = search.DateFrom;
        existing.DateTo            = search.DateTo;
        existing.ChartType         = search.ChartType;
        existing.GraphTitle        = search.GraphTitle;
        existing.CompareByColumn      = search.CompareByColumn;
        existing.CompareGroupByColumn = search.CompareGroupByColumn;
        existing.CompareRevisionNumber = search.CompareRevisionNumber;
        await db.SaveChangesAsync();
    }

    public async Task DeleteSavedSearchAsync(int savedSearchKey, int requestingUserKey, bool isAdminOrPowerUser)
    {
        using var db = CreateContext();
        var existing = await db.TrendSavedSearches.FindAsync(savedSearchKey);
        // This uses the same rules as update: a missing row is a no-op, and a non-owner who is not
        // privileged gets an exception.
        if (existing == null) return;
        if (!isAdminOrPowerUser && existing.CreatedByUserKey != requestingUserKey)
            throw new UnauthorizedAccessException("You do not have permission to delete this saved search.");
        db.TrendSavedSearches.Remove(existing);
        await db.SaveChangesAsync();
    }

    // ── User liveness ─────────────────────────────────────────────────────────

    private static string UserLivenessCacheKey(int userKey) => $"cfg:userlive:{userKey}";

    /// <summary>
    /// Removes the cache entry whose key is built from the user key, for example "cfg:userlive:42"
    /// for user 42.
    /// </summary>
    private void EvictUserLiveness(int userKey) => _cache.Remove(UserLivenessCacheKey(userKey));
}
