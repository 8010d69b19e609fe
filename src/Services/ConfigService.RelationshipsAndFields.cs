/*
 * Reads and writes the rows that configure a template level, using Entity Framework Core. It
 * covers deleting a level together with its dependent rows, saving and deleting level
 * relationships and level fields, and reading dashboard templates. Each method opens its own
 * context with CreateContext and disposes it on return, so no tracked entities carry over between
 * calls. Reads use AsNoTracking. Saves insert when the key is zero and otherwise copy values onto
 * the row found by that key. A single template is read through the shared memory cache, and the
 * caller gets CloneTemplate's result rather than the cached instance.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using VisualNavigator.ConfigModels;
using VisualNavigator.Data;

namespace VisualNavigator.Services;

public partial class ConfigService
{
    /// <summary>
    /// Stages removal of the level and each row keyed to it, then commits everything in the one
    /// SaveChangesAsync at the end. Child rows of sections and side structures are looked up by
    /// their parent keys while those parents are still loaded.
    /// </summary>
    public async Task DeleteTemplateLevelAsync(int levelKey)
    {
        using var db = CreateContext();

        var fields = await db.TemplateLevelFields.Where(f => f.LevelKey == levelKey).ToListAsync();
        db.TemplateLevelFields.RemoveRange(fields);

        var relationships = await db.TemplateLevelRelationships.Where(r => r.LevelKey == levelKey).ToListAsync();
        db.TemplateLevelRelationships.RemoveRange(relationships);

        var indicators = await db.FieldIndicators.Where(i => i.LevelKey == levelKey).ToListAsync();
        db.FieldIndicators.RemoveRange(indicators);

        var aggregates = await db.LevelAggregates.Where(a => a.LevelKey == levelKey).ToListAsync();
        db.LevelAggregates.RemoveRange(aggregates);

        var keyedAggregates = await db.LevelKeyedAggregates.Where(k => k.LevelKey == levelKey).ToListAsync();
        db.LevelKeyedAggregates.RemoveRange(keyedAggregates);

        var levelFilters = await db.LevelFilters.Where(f => f.LevelKey == levelKey).ToListAsync();
        db.LevelFilters.RemoveRange(levelFilters);

        // Section fields carry SectionKey rather than LevelKey, so they are fetched with one query
        // per section; a level with three sections issues three extra queries here.
        var sections = await db.LevelDetailSections.Where(s => s.LevelKey == levelKey).ToListAsync();
        foreach (var section in sections)
        {
            var sectionFields = await db.LevelDetailSectionFields.Where(f => f.SectionKey == section.SectionKey).ToListAsync();
            db.LevelDetailSectionFields.RemoveRange(sectionFields);
        }
        db.LevelDetailSections.RemoveRange(sections);

        var sideStructures = await db.LevelSideStructures.Where(s => s.LevelKey == levelKey).ToListAsync();
        // Joins and fields of a side structure are keyed by SideStructureKey, so they too are
        // queried once per side structure before the side structures themselves are removed.
        foreach (var ss in sideStructures)
        {
            var joins = await db.LevelSideStructureJoins.Where(j => j.SideStructureKey == ss.SideStructureKey).ToListAsync();
            db.LevelSideStructureJoins.RemoveRange(joins);
            var ssFields = await db.LevelSideStructureFields.Where(f => f.SideStructureKey == ss.SideStructureKey).ToListAsync();
            db.LevelSideStructureFields.RemoveRange(ssFields);
        }
        db.LevelSideStructures.RemoveRange(sideStructures);

        var computedFields = await db.LevelComputedFields.Where(c => c.LevelKey == levelKey).ToListAsync();
        // Aliases of this level's computed columns; a TemplateLevelFields row of this level whose
        // FieldName equals one of them is removed next.
        var computedAliases = computedFields.Select(c => c.FieldAlias).ToHashSet();

        // Remove template level field entries sourced from this level's computed columns
        var templateComputedFields = await db.TemplateLevelFields
            .Where(f => f.LevelKey == levelKey && computedAliases.Contains(f.FieldName))
            .ToListAsync();
        db.TemplateLevelFields.RemoveRange(templateComputedFields);

        db.LevelComputedFields.RemoveRange(computedFields);

        // FindAsync checks tracked entities before querying. A missing level is tolerated, so the
        // dependent rows staged above are still deleted.
        var level = await db.TemplateLevels.FindAsync(levelKey);
        if (level != null) db.TemplateLevels.Remove(level);

        await db.SaveChangesAsync();
    }

    // ── Level Relationships ───────────────────────────────────────────────

    public async Task<List<ConfigTemplateLevelRelationship>> GetLevelRelationshipsAsync(int levelKey)
    {
        using var db = CreateContext();
        return await db.TemplateLevelRelationships
            .AsNoTracking()
            .Where(r => r.LevelKey == levelKey)
            .OrderBy(r => r.JoinOrder)
            .ToListAsync();
    }

    /// <summary>Loads relationships for all levels within a template (for designer UI).</summary>
    public async Task<List<ConfigTemplateLevelRelationship>> GetAllLevelRelationshipsForTemplateAsync(int templateKey)
    {
        using var db = CreateContext();
        // The template's level keys are loaded first. The Contains call on this list becomes an IN
        // filter in the second query. A template with no levels yields an empty list and so no
        // relationships.
        var levelKeys = await db.TemplateLevels
            .AsNoTracking()
            .Where(l => l.TemplateKey == templateKey)
            .Select(l => l.LevelKey)
            .ToListAsync();
        // Sorting is by JoinOrder across all levels together, not grouped level by level.
        return await db.TemplateLevelRelationships
            .AsNoTracking()
            .Where(r => levelKeys.Contains(r.LevelKey))
            .OrderBy(r => r.JoinOrder)
            .ToListAsync();
    }

    public async Task SaveLevelRelationshipAsync(ConfigTemplateLevelRelationship relationship)
    {
        // Both join expressions are checked before a context is opened.
        IdentifierValidator.EnsureValidIdentifier(relationship.ParentFieldExpression, "Parent field expression");
        IdentifierValidator.EnsureValidIdentifier(relationship.ChildFieldExpression, "Child field expression");
        using var db = CreateContext();
        // A RelationshipKey of 0 marks a new row. Otherwise SetValues copies the incoming values
        // onto the tracked row, so only columns that differ are updated. If no row has that key,
        // nothing is written and no error is raised.
        if (relationship.RelationshipKey == 0)
            db.TemplateLevelRelationships.Add(relationship);
        else
        {
            var existing = await db.TemplateLevelRelationships.FindAsync(relationship.RelationshipKey);
            if (existing != null)
                db.Entry(existing).CurrentValues.SetValues(relationship);
        }
        await db.SaveChangesAsync();
    }

    public async Task DeleteLevelRelationshipAsync(int relationshipKey)
    {
        using var db = CreateContext();
        // Deleting a key that does not exist does nothing, and SaveChangesAsync is not called.
        var r = await db.TemplateLevelRelationships.FindAsync(relationshipKey);
        if (r != null)
        {
            db.TemplateLevelRelationships.Remove(r);
            await db.SaveChangesAsync();
        }
    }

    // ── Level Fields ──────────────────────────────────────────────────────

    public async Task<List<ConfigTemplateLevelField>> GetLevelFieldsAsync(int levelKey)
    {
        using var db = CreateContext();
        return await db.TemplateLevelFields
            .AsNoTracking()
            .Where(f => f.LevelKey == levelKey)
            .OrderBy(f => f.FieldOrder)
            .ToListAsync();
    }

    /// <summary>Loads fields for all levels within a template (for designer UI).</summary>
    public async Task<List<ConfigTemplateLevelField>> GetAllLevelFieldsForTemplateAsync(int templateKey)
    {
        using var db = CreateContext();
        var levelKeys = await db.TemplateLevels
            .AsNoTracking()
            .Where(l => l.TemplateKey == templateKey)
            .Select(l => l.LevelKey)
            .ToListAsync();
        // Same two-step lookup as for relationships: level keys first, then fields ordered by
        // FieldOrder across every level of the template.
        return await db.TemplateLevelFields
            .AsNoTracking()
            .Where(f => levelKeys.Contains(f.LevelKey))
            .OrderBy(f => f.FieldOrder)
            .ToListAsync();
    }

    public async Task SaveLevelFieldAsync(ConfigTemplateLevelField field)
    {
        // Only FieldName is checked; the other properties are saved as given.
        IdentifierValidator.EnsureValidIdentifier(field.FieldName, "Field name");
        using var db = CreateContext();
        // Same insert-or-update rule as relationships: key 0 adds a row, and an unknown nonzero
        // key is silently ignored.
        if (field.FieldKey == 0)
            db.TemplateLevelFields.Add(field);
        else
        {
            var existing = await db.TemplateLevelFields.FindAsync(field.FieldKey);
            if (existing != null)
                db.Entry(existing).CurrentValues.SetValues(field);
        }
        await db.SaveChangesAsync();
    }

    public async Task DeleteLevelFieldAsync(int fieldKey)
    {
        using var db = CreateContext();
        // A missing key is a no-op with no save.
        var f = await db.TemplateLevelFields.FindAsync(fieldKey);
        if (f != null)
        {
            db.TemplateLevelFields.Remove(f);
            await db.SaveChangesAsync();
        }
    }

    // ── Dashboard Templates ───────────────────────────────────────────────

    public async Task<List<ConfigDashboardTemplate>> GetAllTemplatesAsync()
    {
        using var db = CreateContext();
        return await db.DashboardTemplates
            .AsNoTracking()
            .OrderBy(t => t.Name)
            .ToListAsync();
    }

    public async Task<ConfigDashboardTemplate?> GetTemplateAsync(int templateKey)
    {
        var cacheKey = TemplateCacheKey(templateKey);
        // A hit needs a non-null cached value. Lookups that find no template are not cached, so a
        // missing key reaches the database on every call.
        if (_cache.TryGetValue(cacheKey, out ConfigDashboardTemplate? cached) && cached != null)
            return CloneTemplate(cached);

        using var db = CreateContext();
        var template = await db.DashboardTemplates
            .AsNoTracking()
            .FirstOrDefaultAsync(t => t.TemplateKey == templateKey);
        if (template != null)
            _cache.Set(cacheKey, template, ConfigCacheTtl);
        return template != null ? CloneTemplate(template) : null;
    }
}
