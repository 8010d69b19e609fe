using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Authorization;
using System.Security.Claims;
using VisualNavigator.Auth;
using VisualNavigator.ConfigModels;
using VisualNavigator.Data;

namespace VisualNavigator.Services
{
    public partial class ConfigService
    {
        // Loads the user's accessible dataset list in one pass, with revision counts bulk-queried once.
        //
        // Visibility rules:
        //   admin/power-user or no user key → all Active HistoryEnabled datasets with at least 2 revisions
        //   normal user                     → datasets whose data source is used by a public template
        //                                     or by a template of a group the user belongs to
        public async Task<List<ConfigDataLoadDataset>> GetAccessibleHistoryDatasetsBulkAsync(int? userKey, bool isAdminOrPowerUser)
        {
            using var db = CreateContext();

            var revisionCounts = await db.DataLoadRevisions
                .AsNoTracking()
                .GroupBy(r => r.DatasetKey)
                .Select(g => new { DatasetKey = g.Key, Count = g.Count() })
                .Where(x => x.Count >= 2)
                .ToDictionaryAsync(x => x.DatasetKey, x => x.Count);

            var all = await db.DataLoadDatasets
                .AsNoTracking()
                .Where(d => d.Status == "Active" && d.HistoryEnabled && d.DataSourceKey != null)
                .OrderBy(d => d.Name)
                .ToListAsync();

            // Datasets with fewer than two revisions are absent from the dictionary, so they drop
            // out here and never reach any caller.
            all = all.Where(d => revisionCounts.TryGetValue(d.DatasetKey, out int count) && count >= 2).ToList();

            // Admins/power-users and callers without a user key get the full list
            if (isAdminOrPowerUser || !userKey.HasValue)
                return all;

            // With no group memberships this list is empty, and only public templates grant access
            // below.
            var groupKeys = await db.GroupUsers
                .AsNoTracking()
                .Where(gu => gu.UserKey == userKey.Value)
                .Select(gu => gu.GroupKey)
                .ToListAsync();

            var groupTemplateKeys = await db.GroupTemplates
                .AsNoTracking()
                .Where(gt => groupKeys.Contains(gt.GroupKey))
                .Select(gt => gt.TemplateKey)
                .ToListAsync();

            // Distinct keeps the in-memory Contains check below from scanning repeated data source
            // keys.
            var accessibleDataSourceKeys = await db.DashboardTemplates
                .AsNoTracking()
                .Where(t => t.IsPublic || groupTemplateKeys.Contains(t.TemplateKey))
                .Select(t => t.DataSourceKey)
                .Distinct()
                .ToListAsync();

            // The non-null assertion holds because the dataset query kept only rows with a data
            // source key.
            return all.Where(d => accessibleDataSourceKeys.Contains(d.DataSourceKey!.Value)).ToList();
        }

        // Splits the given levels by their side structures: levels whose side structures all have
        // fields go into the first set, all other levels into the second.
        // The side structures are queried once; grouping per level happens in memory.
        public async Task<(HashSet<int> completeLevels, HashSet<int> fieldlessLevels)> SplitSideStructureLevelsByFieldsAsync(IEnumerable<int> levelKeys)
        {
            using var db = CreateContext();

            var keys = levelKeys.ToList();
            // HasFields runs as a correlated subquery in the same database round trip, not as one
            // query per structure.
            var structures = await db.LevelSideStructures
                .AsNoTracking()
                .Where(s => keys.Contains(s.LevelKey))
                .Select(s => new
                {
                    s.LevelKey,
                    s.SideStructureKey,
                    HasFields = db.LevelSideStructureFields.Any(f => f.SideStructureKey == s.SideStructureKey)
                })
                .ToListAsync();

            var complete = new HashSet<int>();
            var fieldless = new HashSet<int>();
            // A level with no side structures yields no rows, so it lands in neither returned set.
            foreach (var levelKey in structures.Select(s => s.LevelKey).Distinct())
            {
                var levelStructures = structures.Where(s => s.LevelKey == levelKey).ToList();
                // Any one side structure without fields moves the whole level into the second set.
                if (levelStructures.All(s => s.HasFields))
                {
                    complete.Add(levelKey);
                }
                else
                {
                    fieldless.Add(levelKey);
                }
            }

            return (complete, fieldless);
        }

#if LEGACY_MODEL
        public async Task<Dictionary<string, int>> GetRevisionKeysByNameAsync(int templateKey, int levelKey, List<string> recordKeys)
        {
            using var db = CreateContext();

            // Padding is done in the query so it matches record keys that hold ten-digit,
            // zero-filled text, e.g. revision 42 becomes "0000000042".
            var revisions = await db.DataLoadRevisions
                .AsNoTracking()
                .Where(r => r.DatasetKey == templateKey && r.Status == ConfigLookupTable.RevisionStatus.Loaded)
                .OrderByDescending(r => r.LoadDts)
                .Select(r => new { r.RevisionKey, Padded = r.RevisionKey.ToString().PadLeft(10, '0') })
                .ToListAsync();

            // Only revisions whose padded key appears in recordKeys are returned; keys with no
            // loaded revision are left out of the result.
            return revisions
                .Where(r => recordKeys.Contains(r.Padded))
                .ToDictionary(r => r.Padded, r => r.RevisionKey);
        }
#endif
    }
}
