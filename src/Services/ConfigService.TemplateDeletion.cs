using System.Security.Claims;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using VisualNavigator.ConfigModels;
using VisualNavigator.Data;

namespace VisualNavigator.Services;

public partial class ConfigService
{
    /// <summary>
    /// Removes everything hanging off a template, working from the deepest rows up. Two
    /// intermediate SaveChangesAsync calls commit in stages. The levels, user template preferences
    /// and sharing grants are only marked for removal, so the caller must still save. Unless the
    /// caller wraps this in a transaction, a failure after the first save leaves the earlier stages
    /// already deleted.
    /// </summary>
    private async Task DeleteTemplateChildrenAsync(ConfigDbContext db, int templateKey)
    {
        // Delete level-deep owned config first (level-keyed aggregates + their analysis children, side
        // structures + their joins/fields, detail sections + their fields), then the template's template-level
        // tables.
        var levelKeys = await db.TemplateLevels.Where(l => l.TemplateKey == templateKey).Select(l => l.LevelKey).ToListAsync();
        // A template with no levels skips the level-owned tables below, including the filter
        // preferences and measures queried inside this block.
        if (levelKeys.Count > 0)
        {
            // Parent keys are read before any delete so the grandchild rows can still be found by
            // them.
            var keyedAggKeys = await db.LevelKeyedAggregates.Where(k => levelKeys.Contains(k.LevelKey)).Select(k => k.KeyedAggregateKey).ToListAsync();
            var sideStructureKeys = await db.LevelSideStructures.Where(s => levelKeys.Contains(s.LevelKey)).Select(s => s.SideStructureKey).ToListAsync();
            var sectionKeys = await db.LevelDetailSections.Where(s => levelKeys.Contains(s.LevelKey)).Select(s => s.SectionKey).ToListAsync();

            if (keyedAggKeys.Count > 0)
            {
                var checks = await db.LevelAnalysisChecks.Where(c => keyedAggKeys.Contains(c.KeyedAggregateKey)).ToListAsync();
                if (checks.Count > 0) db.LevelAnalysisChecks.RemoveRange(checks);
                var reportFields = await db.LevelAnalysisReportFields.Where(r => keyedAggKeys.Contains(r.KeyedAggregateKey)).ToListAsync();
                if (reportFields.Count > 0) db.LevelAnalysisReportFields.RemoveRange(reportFields);
            }
            if (sideStructureKeys.Count > 0)
            {
                var joins = await db.LevelSideStructureJoins.Where(j => sideStructureKeys.Contains(j.SideStructureKey)).ToListAsync();
                if (joins.Count > 0) db.LevelSideStructureJoins.RemoveRange(joins);
                var fields = await db.LevelSideStructureFields.Where(f => sideStructureKeys.Contains(f.SideStructureKey)).ToListAsync();
                if (fields.Count > 0) db.LevelSideStructureFields.RemoveRange(fields);
            }
            if (sectionKeys.Count > 0)
            {
                var sectionFields = await db.LevelDetailSectionFields.Where(f => sectionKeys.Contains(f.SectionKey)).ToListAsync();
                if (sectionFields.Count > 0) db.LevelDetailSectionFields.RemoveRange(sectionFields);
            }
            // Grandchildren are committed here, before their parent rows are removed below. The
            // parents are then no longer referenced when they go.
            await db.SaveChangesAsync();

            var keyedAggs = await db.LevelKeyedAggregates.Where(k => levelKeys.Contains(k.LevelKey)).ToListAsync();
            if (keyedAggs.Count > 0) db.LevelKeyedAggregates.RemoveRange(keyedAggs);
            var sides = await db.LevelSideStructures.Where(s => levelKeys.Contains(s.LevelKey)).ToListAsync();
            if (sides.Count > 0) db.LevelSideStructures.RemoveRange(sides);
            var sections = await db.LevelDetailSections.Where(s => levelKeys.Contains(s.LevelKey)).ToListAsync();
            if (sections.Count > 0) db.LevelDetailSections.RemoveRange(sections);
            var levelFilters = await db.LevelFilters.Where(f => levelKeys.Contains(f.LevelKey)).ToListAsync();
            if (levelFilters.Count > 0) db.LevelFilters.RemoveRange(levelFilters);
            var levelAggs = await db.LevelAggregates.Where(a => levelKeys.Contains(a.LevelKey)).ToListAsync();
            if (levelAggs.Count > 0) db.LevelAggregates.RemoveRange(levelAggs);
            var indicators = await db.FieldIndicators.Where(i => levelKeys.Contains(i.LevelKey)).ToListAsync();
            if (indicators.Count > 0) db.FieldIndicators.RemoveRange(indicators);
            var indicatorReportFields = await db.IndicatorReportFields.Where(r => levelKeys.Contains(r.LevelKey)).ToListAsync();
            if (indicatorReportFields.Count > 0) db.IndicatorReportFields.RemoveRange(indicatorReportFields);
            var relationships = await db.TemplateLevelRelationships.Where(r => levelKeys.Contains(r.LevelKey)).ToListAsync();
            if (relationships.Count > 0) db.TemplateLevelRelationships.RemoveRange(relationships);
            var levelFields = await db.TemplateLevelFields.Where(f => levelKeys.Contains(f.LevelKey)).ToListAsync();
            if (levelFields.Count > 0) db.TemplateLevelFields.RemoveRange(levelFields);
            var filterPrefs = await db.UserFilterPreferences.Where(p => p.TemplateKey == templateKey).ToListAsync();
            if (filterPrefs.Count > 0) db.UserFilterPreferences.RemoveRange(filterPrefs);
            // Measure keys are collected before the template measures are marked for removal, so
            // the visibility rows that point at them are removed in the same save.
            var measureKeys = await db.TemplateMeasures.Where(m => m.TemplateKey == templateKey).Select(m => m.MeasureKey).ToListAsync();
            if (measureKeys.Count > 0)
            {
                var visibilities = await db.LevelMeasureVisibilities.Where(v => measureKeys.Contains(v.MeasureKey)).ToListAsync();
                if (visibilities.Count > 0) db.LevelMeasureVisibilities.RemoveRange(visibilities);
            }
            var templateMeasures = await db.TemplateMeasures.Where(m => m.TemplateKey == templateKey).ToListAsync();
            if (templateMeasures.Count > 0) db.TemplateMeasures.RemoveRange(templateMeasures);
            var computedFields = await db.LevelComputedFields.Where(f => levelKeys.Contains(f.LevelKey)).ToListAsync();
            if (computedFields.Count > 0) db.LevelComputedFields.RemoveRange(computedFields);
            // All level-owned rows are committed before the levels themselves are removed.
            await db.SaveChangesAsync();

            var levels = await db.TemplateLevels.Where(l => l.TemplateKey == templateKey).ToListAsync();
            // The list is never empty here because levelKeys came from these same rows.
            db.TemplateLevels.RemoveRange(levels);
        }

        // Per-user template preferences and the template-sharing grants are children of the template.
        // Drop them rather than leave orphans.
        var preferences = await db.UserTemplatePreferences.Where(p => p.TemplateKey == templateKey).ToListAsync();
        if (preferences.Count > 0) db.UserTemplatePreferences.RemoveRange(preferences);
        var sharing = await db.TemplateSharing.Where(s => s.TemplateKey == templateKey).ToListAsync();
        if (sharing.Count > 0) db.TemplateSharing.RemoveRange(sharing);
    }

    /// <summary>
    /// Does nothing when the key has no row. The removal takes effect only on the caller's next
    /// SaveChangesAsync.
    /// </summary>
    private async Task DeleteTemplateRowAsync(ConfigDbContext db, int templateKey)
    {
        var tmpl = await db.DashboardTemplates.FindAsync(templateKey);
        if (tmpl != null) db.DashboardTemplates.Remove(tmpl);
    }

#if LEGACY_MODEL
    /// <summary>
    /// Returns active datasets, sorted by name ignoring case. Admins and callers without a user key
    /// get every active dataset. Everyone else gets datasets open to all users or granted to one of
    /// their groups or to them directly.
    /// </summary>
    public async Task<List<ConfigDataLoadDataset>> GetAccessibleDatasetsAsync(int? userKey, bool isAdminOrPowerUser)
    {
        // Every dataset is loaded and then filtered in memory, so the access rules below run as
        // LINQ to Objects rather than SQL.
        var all = await db.DataLoadDatasets.ToListAsync();
        if (isAdminOrPowerUser || userKey == null)
        {
            // Admins and stand-alone (unauthenticated) power users see all active datasets.
            return all.Where(d => d.IsActive)
                      .OrderBy(d => d.DatasetName, StringComparer.OrdinalIgnoreCase)
                      .ToList();
        }

        // My groups (by user key).
        var myGroups = await db.UserGroupMembers
            .Where(m => m.LegacyUserKey == userKey)
            .Select(m => m.GroupCode)
            .ToListAsync();

        // A user in no groups gets an empty list here, and only all-user and direct grants apply.
        var groupGrantedCodes = await db.DatasetGroupAccess
            .Where(a => myGroups.Contains(a.GroupCode))
            .Select(a => a.DatasetCode)
            .ToListAsync();

        var userGrantedCodes = await db.DatasetUserAccess
            .Where(a => a.LegacyUserKey == userKey)
            .Select(a => a.DatasetCode)
            .ToListAsync();

        // A dataset granted through several routes still appears once, because filtering runs over
        // the dataset list and not over the grants.
        return all
            .Where(d => d.IsActive
                && (d.AllUsersHaveAccess
                    || groupGrantedCodes.Contains(d.DatasetCode)
                    || userGrantedCodes.Contains(d.DatasetCode)))
            .OrderBy(d => d.DatasetName, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }
#endif
}
