/*
 * Stores and reads the detail-layout sections of each level and their fields, template-wide lists
 * of indicators and aggregates, and template measures, all through EF Core. Every method creates
 * its own context with CreateContext and disposes it on return, so no tracked entity is shared
 * between calls, and the reads use AsNoTracking. The template-wide reads first collect the
 * template's level keys and then filter child rows by that list. A new measure is saved first so
 * it gets a generated key, and then one hidden visibility row is seeded for each level of its
 * template; the fill-swap method does the same inside one transaction.
 */
using VisualNavigator.ConfigModels;
using VisualNavigator.Data;
using Microsoft.EntityFrameworkCore;

namespace VisualNavigator.Services;

/// <summary>
/// Detail section operations, template level config reads and template measure operations.
/// </summary>
public partial class ConfigService
{
    // ==================== DETAIL SECTION TEMPLATE OPERATIONS ====================

    public async Task CopyDetailLayoutFromParentAsync(int sourceLevelKey, int targetLevelKey)
    {
        using var db = CreateContext();

        // Remove any existing sections for the target level
        var existingSections = await db.LevelDetailSections
            .Where(s => s.LevelKey == targetLevelKey)
            .ToListAsync();
        // The fields of each target section are loaded and removed before the sections themselves,
        // so no field row is left pointing at a deleted section key.
        foreach (var es in existingSections)
        {
            var existingFields = await db.LevelDetailSectionFields
                .Where(f => f.SectionKey == es.SectionKey)
                .ToListAsync();
            db.LevelDetailSectionFields.RemoveRange(existingFields);
        }
        db.LevelDetailSections.RemoveRange(existingSections);
        // This save commits the deletion before any copying starts, and there is no enclosing
        // transaction. If sourceLevelKey equals targetLevelKey, the sections were just deleted, so
        // the source query below finds none and the level ends up empty.
        await db.SaveChangesAsync();

        // Source sections are read in SectionOrder and keep their SectionOrder values, so the
        // copied layout has the same order as the source.
        var sourceSections = await db.LevelDetailSections
            .AsNoTracking()
            .Where(s => s.LevelKey == sourceLevelKey)
            .OrderBy(s => s.SectionOrder)
            .ToListAsync();

        foreach (var ss in sourceSections)
        {
            var newSection = new ConfigLevelDetailSection
            {
                LevelKey = targetLevelKey,
                SectionTitle = ss.SectionTitle,
                SectionOrder = ss.SectionOrder
            };
            db.LevelDetailSections.Add(newSection);
            // Saving each section on its own fills in its generated SectionKey, which the copied
            // fields need as their parent key.
            await db.SaveChangesAsync();

            var sourceFields = await db.LevelDetailSectionFields
                .AsNoTracking()
                .Where(f => f.SectionKey == ss.SectionKey)
                .OrderBy(f => f.FieldOrder)
                .ToListAsync();

            foreach (var sf in sourceFields)
            {
                // SourceLevelKey is copied unchanged, so a copied field still reads from the same
                // level as the source field, not from the target level.
                db.LevelDetailSectionFields.Add(new ConfigLevelDetailSectionField
                {
                    SectionKey = newSection.SectionKey,
                    SourceLevelKey = sf.SourceLevelKey,
                    FieldName = sf.FieldName,
                    DisplayName = sf.DisplayName,
                    FieldOrder = sf.FieldOrder,
                    RowNumber = sf.RowNumber,
                    ColumnWidthPercent = sf.ColumnWidthPercent,
                    RowSpan = sf.RowSpan
                });
            }
            // One save per section writes all of that section's copied fields together.
            await db.SaveChangesAsync();
        }
    }

    public async Task<List<ConfigLevelDetailSectionField>> GetSectionFieldsAsync(int sectionKey)
    {
        using var db = CreateContext();
        // An unknown section key gives an empty list, not null.
        return await db.LevelDetailSectionFields
            .AsNoTracking()
            .Where(f => f.SectionKey == sectionKey)
            .OrderBy(f => f.FieldOrder)
            .ToListAsync();
    }

    public async Task SaveSectionFieldAsync(ConfigLevelDetailSectionField field)
    {
        // The name is checked before the context is created, so an invalid name throws and nothing
        // is written.
        IdentifierValidator.EnsureValidIdentifier(field.FieldName, "Detail section field name");

        using var db = CreateContext();

        // A key of 0 marks a new row to insert. Any other key copies every value of field over the
        // stored row with SetValues, and a key with no stored row is skipped without error.
        if (field.SectionFieldKey == 0)
        {
            db.LevelDetailSectionFields.Add(field);
        }
        else
        {
            var existing = await db.LevelDetailSectionFields.FindAsync(field.SectionFieldKey);
            if (existing is not null)
                db.Entry(existing).CurrentValues.SetValues(field);
        }
        await db.SaveChangesAsync();
    }

    public async Task DeleteSectionFieldAsync(int sectionFieldKey)
    {
        using var db = CreateContext();
        // Deleting a key that does not exist does nothing and saves nothing.
        var existing = await db.LevelDetailSectionFields.FindAsync(sectionFieldKey);
        if (existing is not null)
        {
            db.LevelDetailSectionFields.Remove(existing);
            await db.SaveChangesAsync();
        }
    }

    // ==================== TEMPLATE-LEVEL CONFIG READS ====================

    public async Task<int> GetDataSourceKeyForLevelAsync(int levelKey)
    {
        using var db = CreateContext();
        var level = await db.TemplateLevels.AsNoTracking()
            .FirstOrDefaultAsync(l => l.LevelKey == levelKey);
        // 0 is returned both for an unknown level and for a level without a source of its own whose
        // template is missing.
        if (level is null) return 0;
        var tmpl = await db.DashboardTemplates.AsNoTracking()
            .FirstOrDefaultAsync(t => t.TemplateKey == level.TemplateKey);
        // The level's own DataSourceKey wins over the template's. For example, a level with a null
        // DataSourceKey in a template whose DataSourceKey is 5 yields 5, while a level whose own
        // key is 3 yields 3 whatever the template has.
        return level.DataSourceKey ?? tmpl?.DataSourceKey ?? 0;
    }

    public async Task<List<ConfigFieldIndicator>> GetAllIndicatorsForTemplateAsync(int templateKey)
    {
        using var db = CreateContext();
        // The level keys are fetched first, and Contains on the in-memory list becomes an IN
        // filter in the second query. A template with no levels therefore yields an empty list.
        var levels = await db.TemplateLevels.AsNoTracking()
            .Where(l => l.TemplateKey == templateKey)
            .Select(l => l.LevelKey)
            .ToListAsync();
        return await db.FieldIndicators.AsNoTracking()
            .Where(i => levels.Contains(i.LevelKey))
            .ToListAsync();
    }

    public async Task<List<ConfigLevelAggregate>> GetAllAggregatesForTemplateAsync(int templateKey)
    {
        using var db = CreateContext();
        var levels = await db.TemplateLevels.AsNoTracking()
            .Where(l => l.TemplateKey == templateKey)
            .Select(l => l.LevelKey)
            .ToListAsync();
        return await db.LevelAggregates.AsNoTracking()
            .Where(a => levels.Contains(a.LevelKey))
            .ToListAsync();
    }

    public async Task<List<ConfigLevelKeyedAggregate>> GetAllKeyedAggregatesForTemplateAsync(int templateKey)
    {
        using var db = CreateContext();
        var levelKeys = await db.TemplateLevels.AsNoTracking()
            .Where(l => l.TemplateKey == templateKey)
            .Select(l => l.LevelKey)
            .ToListAsync();
        // Rows from all levels of the template are merged into one list ordered by Priority alone,
        // not grouped by level.
        return await db.LevelKeyedAggregates.AsNoTracking()
            .Where(k => levelKeys.Contains(k.LevelKey))
            .OrderBy(k => k.Priority)
            .ToListAsync();
    }

    // ==================== TEMPLATE MEASURES (centralized) ====================

    public async Task<List<ConfigTemplateMeasure>> GetTemplateMeasuresAsync(int templateKey)
    {
        using var db = CreateContext();
        // ThenBy on MeasureKey gives a stable order when two measures share the same MeasureOrder.
        return await db.TemplateMeasures.AsNoTracking()
            .Where(m => m.TemplateKey == templateKey)
            .OrderBy(m => m.MeasureOrder)
            .ThenBy(m => m.MeasureKey)
            .ToListAsync();
    }

    public async Task<ConfigTemplateMeasure?> GetTemplateMeasureAsync(int measureKey)
    {
        using var db = CreateContext();
        return await db.TemplateMeasures.AsNoTracking()
            .FirstOrDefaultAsync(m => m.MeasureKey == measureKey);
    }

    public async Task SaveTemplateMeasureAsync(ConfigTemplateMeasure measure)
    {
        using var db = CreateContext();

        if (measure.MeasureKey == 0)
        {
            db.TemplateMeasures.Add(measure);
            // This save must come before the seeding loop, because it fills in the generated
            // MeasureKey that each visibility row refers to.
            await db.SaveChangesAsync();

            // Seed visibility rows (all false) for every level in the template
            var levels = await db.TemplateLevels.AsNoTracking()
                .Where(l => l.TemplateKey == measure.TemplateKey)
                .ToListAsync();
            foreach (var level in levels)
            {
                db.LevelMeasureVisibilities.Add(new ConfigLevelMeasureVisibility
                {
                    LevelKey = level.LevelKey,
                    MeasureKey = measure.MeasureKey,
                    ShowOnTile = false,
                    ShowOnTooltip = false,
                    ShowInList = false
                });
            }
            await db.SaveChangesAsync();
        }
        else
        {
            // Only the listed properties are copied, so TemplateKey is never changed by an update.
            // A key with no stored measure returns without any write.
            var existing = await db.TemplateMeasures.FindAsync(measure.MeasureKey);
            if (existing is null) return;
            existing.SourceLevelKey = measure.SourceLevelKey;
            existing.FieldName = measure.FieldName;
            existing.DisplayName = measure.DisplayName;
            existing.AggregationType = measure.AggregationType;
            existing.MeasureOrder = measure.MeasureOrder;
            existing.ShowAsFill = measure.ShowAsFill;
            existing.FillColor = measure.FillColor;
            existing.DisplayStyle = measure.DisplayStyle;
            existing.PairedFieldName = measure.PairedFieldName;
            await db.SaveChangesAsync();
        }
    }

    public async Task ReplaceTemplateFillMeasureAsync(int outgoingMeasureKey, ConfigTemplateMeasure incoming)
    {
        using var db = CreateContext();
        // Because the transaction is disposed through await using, anything saved below that has
        // not reached CommitAsync is rolled back if an exception leaves the method.
        await using var tx = await db.Database.BeginTransactionAsync();

        var outgoing = await db.TemplateMeasures.FindAsync(outgoingMeasureKey);
        if (outgoing is not null)
        {
            // The outgoing measure is kept and only loses its fill flag. If outgoingMeasureKey is
            // not found, this step is skipped and the incoming measure is still saved.
            outgoing.ShowAsFill = false;
            await db.SaveChangesAsync();
        }

        // ShowAsFill is taken from incoming as given and is not forced to true here. A new measure
        // is saved first so its key exists before the visibility rows are seeded, as in
        // SaveTemplateMeasureAsync.
        if (incoming.MeasureKey == 0)
        {
            db.TemplateMeasures.Add(incoming);
            await db.SaveChangesAsync();

            var levels = await db.TemplateLevels.AsNoTracking()
                .Where(l => l.TemplateKey == incoming.TemplateKey)
                .ToListAsync();
            foreach (var level in levels)
            {
                db.LevelMeasureVisibilities.Add(new ConfigLevelMeasureVisibility
                {
                    LevelKey = level.LevelKey,
                    MeasureKey = incoming.MeasureKey,
                    ShowOnTile = false,
                    ShowOnTooltip = false,
                    ShowInList = false
                });
            }
            await db.SaveChangesAsync();
        }
        else
        {
            // If incoming carries a key that is not stored, nothing is written for it, but the
            // cleared fill flag on the outgoing measure is still committed.
            var existing = await db.TemplateMeasures.FindAsync(incoming.MeasureKey);
            if (existing is not null)
            {
                existing.SourceLevelKey = incoming.SourceLevelKey;
                existing.FieldName = incoming.FieldName;
                existing.DisplayName = incoming.DisplayName;
                existing.AggregationType = incoming.AggregationType;
                existing.MeasureOrder = incoming.MeasureOrder;
                existing.ShowAsFill = incoming.ShowAsFill;
                existing.FillColor = incoming.FillColor;
                existing.DisplayStyle = incoming.DisplayStyle;
                existing.PairedFieldName = incoming.PairedFieldName;
                await db.SaveChangesAsync();
            }
        }

        await tx.CommitAsync();
    }

    public async Task<List<string>> GetMeasureUsageAsync(int measureKey)
    {
        using var db = CreateContext();
        // FieldAMeasureKey counts for any field type, while FieldBMeasureKey counts only for
        // "arithmetic" fields. For example, a non-arithmetic field whose FieldBMeasureKey matches
        // is not listed.
        return await db.LevelComputedFields.AsNoTracking()
            .Where(f => f.FieldAMeasureKey == measureKey
                     || (f.FieldType == "arithmetic" && f.FieldBMeasureKey == measureKey))
            .Select(f => f.DisplayName)
            .ToListAsync();
    }
}
