using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using VisualNavigator.Data;

namespace VisualNavigator.Services;

public partial class ConfigService
{
    // ---- Template Measures --------------------------------------------------

    /// <summary>Delete a template measure and its associated data.</summary>
    public async Task DeleteTemplateMeasureAsync(int measureKey)
    {
        using ConfigDbContext db = CreateContext();
        // Remove any visibility rows referencing this measure.
        List<ConfigModels.ConfigLevelMeasureVisibility> vis = await db.LevelMeasureVisibilities
            .Where(v => v.MeasureKey == measureKey)
            .ToListAsync();
        db.LevelMeasureVisibilities.RemoveRange(vis);

        ConfigModels.ConfigTemplateMeasure? measure = await db.TemplateMeasures.FindAsync(measureKey);
        // Even when the measure is gone, the visibility rows removed above are still saved, so
        // orphaned rows for a missing measure get cleaned up.
        if (measure == null) { await db.SaveChangesAsync(); return; }
        int templateKey = measure.TemplateKey;
        db.TemplateMeasures.Remove(measure);
        // The delete is saved before the renumber query runs, so the removed measure is no longer
        // in the list that gets renumbered.
        await db.SaveChangesAsync();

        // Re-number remaining measures.
        List<ConfigModels.ConfigTemplateMeasure> remaining = await db.TemplateMeasures
            .Where(m => m.TemplateKey == templateKey)
            .OrderBy(m => m.MeasureOrder)
            .ToListAsync();
        // Orders close up to run 1..n without gaps; deleting the second of orders 1,2,3 leaves
        // 1,2. Equal orders end up in whichever sequence the database returns them.
        for (int i = 0; i < remaining.Count; i++)
        {
            remaining[i].MeasureOrder = i + 1;
        }
        // Nothing is left to save when the template had no other measures.
        if (remaining.Any()) { await db.SaveChangesAsync(); }
    }

    // ---- Level Measure Visibility -------------------------------------------

    /// <summary>Returns (or null) the measure that should be used as a fill/background from the template.</summary>
    public async Task<ConfigModels.ConfigTemplateMeasure?> GetTemplateFillMeasureAsync(int templateKey)
    {
        using ConfigDbContext db = CreateContext();
        // If several measures are marked as fill, whichever one the database returns first is
        // used.
        return await db.TemplateMeasures.AsNoTracking()
            .FirstOrDefaultAsync(m => m.TemplateKey == templateKey && m.ShowAsFill);
    }
    /// <summary>Returns all visibility settings for a level.</summary>
    public async Task<List<ConfigModels.ConfigLevelMeasureVisibility>> GetLevelMeasureVisibilitiesAsync(int levelKey)
    {
        using ConfigDbContext db = CreateContext();
        return await db.LevelMeasureVisibilities.AsNoTracking()
            .Where(v => v.LevelKey == levelKey)
            .ToListAsync();
    }

    /// <summary>Returns a dictionary of MeasureKey → visibility settings for a level.</summary>
    public async Task<Dictionary<int, ConfigModels.ConfigLevelMeasureVisibility>> GetLevelMeasureVisibilityDictAsync(int levelKey)
    {
        List<ConfigModels.ConfigLevelMeasureVisibility> list = await GetLevelMeasureVisibilitiesAsync(levelKey);
        // ToDictionary throws if the level holds two rows for the same measure, so the store is
        // expected to keep one row per level and measure.
        return list.ToDictionary(v => v.MeasureKey);
    }

    /// <summary>Saves visibility settings for one measure at one level (insert or update).</summary>
    public async Task SaveLevelMeasureVisibilityAsync(ConfigModels.ConfigLevelMeasureVisibility vis)
    {
        using ConfigDbContext db = CreateContext();
        // Key 0 marks an unsaved row; any other key is treated as an update of an existing one.
        if (vis.VisibilityKey == 0)
        {
            db.LevelMeasureVisibilities.Add(vis);
        }
        else
        {
            ConfigModels.ConfigLevelMeasureVisibility? existing = await db.LevelMeasureVisibilities.FindAsync(vis.VisibilityKey);
            // If the row was deleted in the meantime, the update is silently dropped.
            if (existing == null) { return; }
            // Only the three display flags are copied; LevelKey and MeasureKey on the stored row
            // never change here.
            existing.ShowOnTile = vis.ShowOnTile;
            existing.ShowOnTooltip = vis.ShowOnTooltip;
            existing.ShowInList = vis.ShowInList;
        }
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Ensures that visibility rows exist for every measure in a template at a given level.
    /// Missing rows are inserted with all flags false (hidden by default).
    /// </summary>
    public async Task EnsureMeasureVisibilityRowsForLevelAsync(int levelKey, int templateKey)
    {
        using ConfigDbContext db = CreateContext();
        List<int> measures = await db.TemplateMeasures.AsNoTracking()
            .Where(m => m.TemplateKey == templateKey)
            .Select(m => m.MeasureKey)
            .ToListAsync();

        List<int> existing = await db.LevelMeasureVisibilities.AsNoTracking()
            .Where(v => v.LevelKey == levelKey)
            .Select(v => v.MeasureKey)
            .ToListAsync();

        // The set makes each membership check constant time rather than a scan of the list.
        HashSet<int> existingSet = existing.ToHashSet();
        bool changed = false;
        foreach (int key in measures)
        {
            if (!existingSet.Contains(key))
            {
                db.LevelMeasureVisibilities.Add(new ConfigModels.ConfigLevelMeasureVisibility
                {
                    LevelKey = levelKey,
                    MeasureKey = key,
                    ShowOnTile = false,
                    ShowOnTooltip = false,
                    ShowInList = false
                });
                changed = true;
            }
        }
        // The database is only touched when at least one row was missing, so calling this
        // repeatedly after the first run writes nothing.
        if (changed) { await db.SaveChangesAsync(); }
    }

    // ---- Data Load History (Revisions) --------------------------------------

    /// <summary>Returns all revisions for a dataset, newest first.</summary>
    public async Task<List<ConfigModels.ConfigDataLoadRevision>> GetRevisionsForDatasetAsync(int datasetKey)
    {
        using ConfigDbContext db = CreateContext();
        return await db.DataLoadRevisions.AsNoTracking()
            .Where(r => r.DatasetKey == datasetKey)
            .OrderByDescending(r => r.RevisionNumber)
            .ToListAsync();
    }

    /// <summary>Returns a single revision by key.</summary>
    public async Task<ConfigModels.ConfigDataLoadRevision?> GetRevisionAsync(int revisionKey)
    {
        using ConfigDbContext db = CreateContext();
        return await db.DataLoadRevisions.AsNoTracking()
            .FirstOrDefaultAsync(r => r.RevisionKey == revisionKey);
    }

    /// <summary>Returns the next revision number for a dataset (max + 1, or 1).</summary>
    public async Task<int> GetNextRevisionNumberAsync(int datasetKey)
    {
        using ConfigDbContext db = CreateContext();
        int? max = await db.DataLoadRevisions.AsNoTracking()
            .Where(r => r.DatasetKey == datasetKey)
            .MaxAsync(r => (int?)r.RevisionNumber);
        // With no revisions the max is null, so numbering starts at 1; with revisions 1..4 the
        // next is 5. Two callers reading at once can get the same number.
        return (max ?? 0) + 1;
    }

    /// <summary>
    /// Creates a new revision record and updates the dataset's CurrentRevisionKey atomically.
    /// Returns the new revision key.
    /// </summary>
    public async Task<int> CreateRevisionAsync(ConfigModels.ConfigDataLoadRevision revision)
    {
        using ConfigDbContext db = CreateContext();
        // The revision insert and the dataset pointer update commit together or not at all, so
        // CurrentRevisionKey only ever points at a revision that was stored.
        await using Microsoft.EntityFrameworkCore.Storage.IDbContextTransaction tx = await db.Database.BeginTransactionAsync();

        revision.UploadedDate = DateTime.UtcNow;
        db.DataLoadRevisions.Add(revision);
        // This save fills in RevisionKey, which the dataset update below needs.
        await db.SaveChangesAsync();

        ConfigModels.ConfigDataLoadDataset? ds = await db.DataLoadDatasets.FindAsync(revision.DatasetKey);
        // If the dataset is missing, the revision is still committed and no current pointer
        // changes.
        if (ds != null)
        {
            ds.CurrentRevisionKey = revision.RevisionKey;
            await db.SaveChangesAsync();
        }

        await tx.CommitAsync();
        return revision.RevisionKey;
    }

    /// <summary>
    /// Deletes a revision.
    /// NOTE: This does NOT delete the summary DB tables — callers should
    /// delete those separately if not the current active revision.
    /// </summary>
    public async Task DeleteRevisionAsync(int revisionKey)
    {
        using ConfigDbContext db = CreateContext();
        ConfigModels.ConfigDataLoadRevision? rev = await db.DataLoadRevisions.FindAsync(revisionKey);
        if (rev == null) { return; }
        db.DataLoadRevisions.Remove(rev);
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Deletes ALL revisions for a dataset.
    /// </summary>
    public async Task DeleteAllRevisionsForDatasetAsync(int datasetKey)
    {
        using ConfigDbContext db = CreateContext();
        // Tracked query, since the rows have to be tracked to be removed.
        List<ConfigModels.ConfigDataLoadRevision> all = await db.DataLoadRevisions
            .Where(r => r.DatasetKey == datasetKey).ToListAsync();
        if (all.Count > 0)
        {
            db.DataLoadRevisions.RemoveRange(all);
            await db.SaveChangesAsync();
        }
    }

    /// <summary>Returns a username for the given user key, or "unknown".</summary>
    public async Task<string> GetUsernameForKeyAsync(int userKey)
    {
        using ConfigDbContext db = CreateContext();
        ConfigModels.ConfigUser? user = await db.Users.AsNoTracking()
            .FirstOrDefaultAsync(u => u.UserKey == userKey);
        // An unknown key or a null username both come back as "unknown" rather than null.
        return user?.Username ?? "unknown";
    }

    /// <summary>
    /// Creates a new user account and records self-registration details in a single transaction.
    /// Returns the newly created user.
    /// </summary>
    /// <param name="username">The new user's desired login name.</param>
    /// <param name="passwordHash">Hashed password — never store plaintext.</param>
    /// <param name="companyName">Company name supplied at registration.</param>
    /// <param name="contactName">Contact name supplied at registration.</param>
    /// <param name="registrationMethod">How the user registered.</param>
    public async Task<ConfigModels.ConfigUser> CreateSelfRegisteredUserAsync(
        string username,
        string passwordHash,
        string companyName,
        string contactName,
        string registrationMethod)
    {
        using ConfigDbContext db = CreateContext();
        // The user and the registration row commit together, so a failure in the second save
        // leaves no user without registration details.
        await using Microsoft.EntityFrameworkCore.Storage.IDbContextTransaction tx =
            await db.Database.BeginTransactionAsync();

        ConfigModels.ConfigUser user = new ConfigModels.ConfigUser
        {
            Username = username,
            PasswordHash = passwordHash,
            IsAdmin = false,
            IsPowerUser = false,
            IsEnabled = true,           // Self-registered accounts start as enabled.
            CreatedDate = DateTime.UtcNow,
            // A password chosen at registration counts as just changed.
            LastPasswordChanged = string.IsNullOrEmpty(passwordHash) ? null : DateTime.UtcNow
        };
        db.Users.Add(user);
        // The user is saved inside the open transaction so UserKey is assigned before it is used
        // as the registration's link.
        await db.SaveChangesAsync();   // Save first so we have the assigned UserKey.

        // Record the self-registration details linked to the user we just created.
        db.SelfRegistrations.Add(new ConfigModels.ConfigSelfRegistration
        {
            UserKey = user.UserKey,
            CompanyName = companyName,
            ContactName = contactName,
            RegistrationMethod = registrationMethod,
            RegisteredAtUtc = DateTime.UtcNow
        });
        await db.SaveChangesAsync();
        await tx.CommitAsync();

        // The returned user carries the key the database assigned.
        return user;
    }

    /// <summary>
    /// Returns all complex side structures for a level as a tree, ordered by DisplayOrder.
    /// Top-level structures (ParentSideStructureKey == null) are returned at the top of the
    /// tree; child structures are nested under their parent via <c>Children</c>.
    /// Each structure's <c>Fields</c> and <c>Joins</c> are also loaded.
    /// Uses <c>AsNoTracking()</c> — this is a read-only operation.
    /// </summary>
    /// <param name="levelKey">The level whose side structures to return.</param>
    public async Task<List<ConfigModels.ConfigLevelSideStructure>> GetLevelSideStructuresAsync(int levelKey)
    {
        using ConfigDbContext db = CreateContext();

        // Load all structures for this level, ordered by DisplayOrder.
        List<ConfigModels.ConfigLevelSideStructure> all = await db.LevelSideStructures.AsNoTracking()
            .Where(s => s.LevelKey == levelKey)
            .OrderBy(s => s.DisplayOrder)
            .ToListAsync();

        // Returning early skips the join and field queries when there is nothing to attach them
        // to.
        if (!all.Any())
        {
            return new List<ConfigModels.ConfigLevelSideStructure>();
        }

        // The key list becomes an IN filter, so joins and fields load in one query each whatever
        // the number of structures.
        List<int> allKeys = all.Select(s => s.SideStructureKey).ToList();

        // Load all joins and fields for all structures in one pass each (avoid N+1 queries).
        List<ConfigModels.ConfigLevelSideStructureJoin> allJoins = await db.LevelSideStructureJoins.AsNoTracking()
            .Where(j => allKeys.Contains(j.SideStructureKey))
            .OrderBy(j => j.JoinOrder)
            .ToListAsync();

        List<ConfigModels.ConfigLevelSideStructureField> allFields = await db.LevelSideStructureFields.AsNoTracking()
            .Where(f => allKeys.Contains(f.SideStructureKey))
            .OrderBy(f => f.FieldOrder)
            .ToListAsync();

        // Populate each structure's Joins and Fields collections.
        foreach (ConfigModels.ConfigLevelSideStructure s in all)
        {
            // Joins and fields keep the JoinOrder and FieldOrder sort from their queries, since
            // Where keeps input order.
            s.Joins = allJoins.Where(j => j.SideStructureKey == s.SideStructureKey).ToList();
            s.Fields = allFields.Where(f => f.SideStructureKey == s.SideStructureKey).ToList();
        }

        // Build the parent→children tree.
        Dictionary<int, ConfigModels.ConfigLevelSideStructure> byKey =
            all.ToDictionary(s => s.SideStructureKey);

        List<ConfigModels.ConfigLevelSideStructure> roots = new List<ConfigModels.ConfigLevelSideStructure>();
        // Walking the list in DisplayOrder means both roots and each parent's children come out in
        // DisplayOrder.
        foreach (ConfigModels.ConfigLevelSideStructure s in all)
        {
            if (!s.ParentSideStructureKey.HasValue)
            {
                roots.Add(s);
            }
            else if (byKey.TryGetValue(s.ParentSideStructureKey.Value, out ConfigModels.ConfigLevelSideStructure? parent))
            {
                // Children is filled on untracked objects loaded in this call; calling again
                // builds a fresh tree instead of adding to an earlier one.
                parent.Children.Add(s);
            }
        }

        return roots;
    }

    /// <summary>
    /// Returns true if the level has at least one complex side structure defined.
    /// </summary>
    /// <param name="levelKey">The level to check.</param>
    public async Task<bool> LevelHasSideStructuresAsync(int levelKey)
    {
        using ConfigDbContext db = CreateContext();
        return await db.LevelSideStructures.AsNoTracking()
            .AnyAsync(s => s.LevelKey == levelKey);
    }
}
