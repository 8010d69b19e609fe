/*
 * Reads and writes a level's filters, aggregates, keyed aggregates and detail sections in the
 * configuration database. Each method creates its own ConfigDbContext and disposes it when the
 * method ends, so no tracked entities survive between calls. Reads use AsNoTracking and return
 * detached objects, which a caller edits and passes back to the matching save method. Each save
 * method treats a key of 0 as a new row and any other key as an update of the stored row with that
 * key. The template-wide lookups first collect the template's level keys, then query aggregates
 * whose LevelKey is in that list.
 */
using Microsoft.EntityFrameworkCore;
using VisualNavigator.ConfigModels;
using VisualNavigator.Data;

namespace VisualNavigator.Services;

public partial class ConfigService
{
    public async Task<List<ConfigLevelFilter>> GetLevelFiltersAsync(int levelKey)
    {
        using ConfigDbContext db = CreateContext();

        // The list is sorted by FilterOrder; DeleteLevelFilterAsync renumbers that column after
        // each removal.
        return await db.LevelFilters
            .AsNoTracking()
            .Where(f => f.LevelKey == levelKey)
            .OrderBy(f => f.FilterOrder)
            .ToListAsync();
    }

    public async Task SaveLevelFilterAsync(ConfigLevelFilter filter)
    {
        // The name check runs before the context is created, so no database work has started if
        // the name is rejected.
        IdentifierValidator.EnsureValidIdentifier(filter.FieldName, "Filter field name");

        using ConfigDbContext db = CreateContext();

        // A FilterKey of 0 means the filter has not been stored yet; the database-assigned key is
        // written back to the passed object on save.
        if (filter.FilterKey == 0)
        {
            db.LevelFilters.Add(filter);
        }
        else
        {
            ConfigLevelFilter? existing = await db.LevelFilters.FindAsync(filter.FilterKey);

            // When no row has that key, nothing is marked changed, SaveChangesAsync writes nothing
            // and the call returns without error. SetValues copies the passed object's property
            // values onto the tracked row, so only columns that differ are updated.
            if (existing is not null)
                db.Entry(existing).CurrentValues.SetValues(filter);
        }

        await db.SaveChangesAsync();
    }

    public async Task DeleteLevelFilterAsync(int filterKey)
    {
        using ConfigDbContext db = CreateContext();

        ConfigLevelFilter? existing = await db.LevelFilters.FindAsync(filterKey);

        if (existing is null)
            return;

        // LevelKey is read before removal because the renumbering query below needs it.
        int levelKey = existing.LevelKey;
        db.LevelFilters.Remove(existing);
        // The delete is committed first, so the query below cannot return the removed row.
        await db.SaveChangesAsync();

        // Renumber the remaining filters of this level to keep FilterOrder contiguous.
        List<ConfigLevelFilter> remaining = await db.LevelFilters
            .Where(f => f.LevelKey == levelKey)
            .OrderBy(f => f.FilterOrder)
            .ToListAsync();

        // Positions are rewritten from 1 in their current order; for example, orders 1, 2, 3, 4
        // with 2 deleted leave 1, 3, 4, which become 1, 2, 3.
        for (int i = 0; i < remaining.Count; i++)
            remaining[i].FilterOrder = i + 1;

        // The second save is skipped when the level has no filters left; the delete and the
        // renumbering are written by separate SaveChangesAsync calls.
        if (remaining.Any())
            await db.SaveChangesAsync();
    }

    public async Task<bool> LevelHasFiltersAsync(int levelKey)
    {
        using ConfigDbContext db = CreateContext();

        return await db.LevelFilters
            .AsNoTracking()
            .AnyAsync(f => f.LevelKey == levelKey);
    }

    // Aggregates of every level that belongs to the template.
    public async Task<List<ConfigLevelAggregate>> GetAllLevelAggregatesForTemplateAsync(int templateKey)
    {
        using ConfigDbContext db = CreateContext();

        // The level keys are materialised first, and Contains then filters aggregates by that
        // list. A template with no levels yields an empty key list and therefore an empty result.
        List<int> levelKeys = await db.TemplateLevels
            .AsNoTracking()
            .Where(l => l.TemplateKey == templateKey)
            .Select(l => l.LevelKey)
            .ToListAsync();

        return await db.LevelAggregates
            .AsNoTracking()
            .Where(a => levelKeys.Contains(a.LevelKey))
            .ToListAsync();
    }

    public async Task SaveLevelAggregateAsync(ConfigLevelAggregate aggregate)
    {
        IdentifierValidator.EnsureValidIdentifier(aggregate.FieldName, "Aggregate field name");

        using ConfigDbContext db = CreateContext();

        if (aggregate.AggregateKey == 0)
        {
            db.LevelAggregates.Add(aggregate);
        }
        else
        {
            ConfigLevelAggregate? existing = await db.LevelAggregates.FindAsync(aggregate.AggregateKey);

            if (existing is not null)
                db.Entry(existing).CurrentValues.SetValues(aggregate);
        }

        await db.SaveChangesAsync();
    }

    public async Task DeleteLevelAggregateAsync(int aggregateKey)
    {
        using ConfigDbContext db = CreateContext();

        ConfigLevelAggregate? existing = await db.LevelAggregates.FindAsync(aggregateKey);

        if (existing is not null)
        {
            db.LevelAggregates.Remove(existing);
            await db.SaveChangesAsync();
        }
    }

    // Walks the template's levels for the first aggregate that has ShowAsFill set.
    // Lowest AggregateKey wins as a deterministic tie-breaker when more than one
    // level has the flag set.
    public async Task<ConfigLevelAggregate?> GetTemplateFillAggregateAsync(int templateKey)
    {
        using ConfigDbContext db = CreateContext();

        List<int> levelKeys = await db.TemplateLevels
            .AsNoTracking()
            .Where(l => l.TemplateKey == templateKey)
            .Select(l => l.LevelKey)
            .ToListAsync();

        // The result is null when the template has no levels or none of its aggregates has
        // ShowAsFill set.
        return await db.LevelAggregates
            .AsNoTracking()
            .OrderBy(a => a.AggregateKey)
            .FirstOrDefaultAsync(a => levelKeys.Contains(a.LevelKey) && a.ShowAsFill);
    }

    // Same template-wide walk as GetTemplateFillAggregateAsync, but for the value-display flag.
    public async Task<ConfigLevelAggregate?> GetTemplateValueAggregateAsync(int templateKey)
    {
        using ConfigDbContext db = CreateContext();

        List<int> levelKeys = await db.TemplateLevels
            .AsNoTracking()
            .Where(l => l.TemplateKey == templateKey)
            .Select(l => l.LevelKey)
            .ToListAsync();

        // This query runs independently of the fill lookup, so the same aggregate is returned by
        // both when it has ShowAsFill and ShowValue set.
        return await db.LevelAggregates
            .AsNoTracking()
            .OrderBy(a => a.AggregateKey)
            .FirstOrDefaultAsync(a => levelKeys.Contains(a.LevelKey) && a.ShowValue);
    }

    public async Task<List<ConfigLevelKeyedAggregate>> GetLevelKeyedAggregatesAsync(int levelKey)
    {
        using ConfigDbContext db = CreateContext();

        return await db.LevelKeyedAggregates
            .AsNoTracking()
            .Where(k => k.LevelKey == levelKey)
            .OrderBy(k => k.AggregateOrder)
            .ToListAsync();
    }

    public async Task SaveLevelKeyedAggregateAsync(ConfigLevelKeyedAggregate aggregate)
    {
        // Unlike the filter and aggregate saves, these three names go through the OrEmpty checks.
        IdentifierValidator.EnsureValidIdentifierOrEmpty(aggregate.KeyFieldName, "Key field name");
        IdentifierValidator.EnsureValidIdentifierOrEmpty(aggregate.Value1FieldName, "Value 1 field name");
        IdentifierValidator.EnsureValidIdentifierOrEmpty(aggregate.Value2FieldName, "Value 2 field name");

        using ConfigDbContext db = CreateContext();

        if (aggregate.KeyedAggregateKey == 0)
        {
            db.LevelKeyedAggregates.Add(aggregate);
        }
        else
        {
            ConfigLevelKeyedAggregate? existing = await db.LevelKeyedAggregates.FindAsync(aggregate.KeyedAggregateKey);

            if (existing is not null)
                db.Entry(existing).CurrentValues.SetValues(aggregate);
        }

        await db.SaveChangesAsync();
    }

    public async Task DeleteLevelKeyedAggregateAsync(int keyedAggregateKey)
    {
        using ConfigDbContext db = CreateContext();

        ConfigLevelKeyedAggregate? existing = await db.LevelKeyedAggregates.FindAsync(keyedAggregateKey);

        if (existing is not null)
        {
            db.LevelKeyedAggregates.Remove(existing);
            await db.SaveChangesAsync();
        }
    }

    public async Task<bool> LevelHasKeyedAggregatesAsync(int levelKey)
    {
        using ConfigDbContext db = CreateContext();

        return await db.LevelKeyedAggregates
            .AsNoTracking()
            .AnyAsync(k => k.LevelKey == levelKey);
    }

    public async Task<List<ConfigLevelDetailSection>> GetLevelDetailSectionsAsync(int levelKey)
    {
        using ConfigDbContext db = CreateContext();

        List<ConfigLevelDetailSection> sections = await db.LevelDetailSections
            .AsNoTracking()
            .Where(s => s.LevelKey == levelKey)
            .OrderBy(s => s.SectionOrder)
            .ToListAsync();

        // Each section's fields are fetched with their own query, sorted by FieldOrder, and
        // assigned to the detached section object; a level with no sections issues no further
        // queries.
        foreach (ConfigLevelDetailSection section in sections)

            section.Fields = await db.LevelDetailSectionFields
                .AsNoTracking()
                .Where(f => f.SectionKey == section.SectionKey)
                .OrderBy(f => f.FieldOrder)
                .ToListAsync();

        return sections;
    }

    public async Task<ConfigLevelDetailSection?> GetLevelDetailSectionAsync(int sectionKey)
    {
        using ConfigDbContext db = CreateContext();

        // Only the section row is read; Fields is not filled here, unlike in
        // GetLevelDetailSectionsAsync.
        return await db.LevelDetailSections
            .AsNoTracking()
            .FirstOrDefaultAsync(s => s.SectionKey == sectionKey);
    }

    // Only creates or updates the section row itself; its fields are saved/deleted
    // independently.
    public async Task SaveLevelDetailSectionAsync(ConfigLevelDetailSection section)
    {
        using ConfigDbContext db = CreateContext();

        // Only the section's own columns are copied on update; any Fields set on the passed object
        // are not handled by the else branch.
        if (section.SectionKey == 0)
        {
            db.LevelDetailSections.Add(section);
        }
        else
        {
            ConfigLevelDetailSection? existing = await db.LevelDetailSections.FindAsync(section.SectionKey);

            if (existing is not null)
                db.Entry(existing).CurrentValues.SetValues(section);
        }

        await db.SaveChangesAsync();
    }

    // Deletes the section's fields first, then the section row.
    public async Task DeleteLevelDetailSectionAsync(int sectionKey)
    {
        using ConfigDbContext db = CreateContext();

        // The fields are loaded without AsNoTracking so that RemoveRange can mark them for
        // deletion.
        List<ConfigLevelDetailSectionField> fields = await db.LevelDetailSectionFields
            .Where(f => f.SectionKey == sectionKey)
            .ToListAsync();

        db.LevelDetailSectionFields.RemoveRange(fields);
        // The fields are deleted and committed before the section row is looked up, so they are
        // removed even when no section with this key exists.
        await db.SaveChangesAsync();

        ConfigLevelDetailSection? existing = await db.LevelDetailSections.FindAsync(sectionKey);

        if (existing is not null)
        {
            db.LevelDetailSections.Remove(existing);
            await db.SaveChangesAsync();
        }
    }

    public async Task<bool> LevelHasDetailLayoutAsync(int levelKey)
    {
        using ConfigDbContext db = CreateContext();

        // A section with no fields still counts as a detail layout here.
        return await db.LevelDetailSections
            .AsNoTracking()
            .AnyAsync(s => s.LevelKey == levelKey);
    }
}
