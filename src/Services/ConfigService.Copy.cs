/*
 * Duplicates one dashboard template into a new, unpublished template under a new name, all inside
 * one database transaction. A first pass inserts the levels one at a time and builds a map from
 * each source level key to its new key. A second pass over the same levels always copies fields
 * and relationships, and copies indicators, aggregates, filters, keyed aggregates and detail
 * layouts only when their flag is set. Measures and their per-level visibility rows are copied
 * last. Every reference to a level goes through the map. The method returns an error message, or
 * null on success.
 */
using Microsoft.EntityFrameworkCore;
using VisualNavigator.Data;
using VisualNavigator.ConfigModels;

namespace VisualNavigator.Services;

public partial class ConfigService
{
    /// <summary>
    /// Fields, relationships and measures are copied whatever the flags say; each include flag only
    /// controls its own kind of child row. createdByUserKey is recorded as the new template's
    /// creator, and the source's creator is not copied.
    /// </summary>
    public async Task<string?> CopyTemplateAsync(
        int sourceTemplateKey,
        string newName,
        bool includeIndicators,
        bool includeAggregates,
        bool includeFilters,
        bool includeKeyedAggregates,
        bool includeDetailLayouts,
        int createdByUserKey)
    {
        using var db = CreateContext();
        // Atomic copy: any failure rolls the whole thing back so we never leave a half-copied template.
        await using var tx = await db.Database.BeginTransactionAsync();

        // The name check runs inside the transaction. Returning here leaves the transaction
        // uncommitted, so disposing it rolls it back before anything has been written.
        if (await db.DashboardTemplates.AnyAsync(t => t.Name == newName))
            return $"A template named \"{newName}\" already exists.";

        // AsNoTracking keeps the source rows out of the change tracker, so the later
        // SaveChangesAsync calls only insert the new copies and never write to the source rows.
        var sourceTemplate = await db.DashboardTemplates
            .AsNoTracking().FirstOrDefaultAsync(t => t.TemplateKey == sourceTemplateKey);
        if (sourceTemplate == null) return "Source template not found.";

        // Create new template
        var newTemplate = new ConfigDashboardTemplate
        {
            Name = newName,
            Description = sourceTemplate.Description,
            DataSourceKey = sourceTemplate.DataSourceKey,
            IsDefault = false,
            IsPublished = false,
            IsPublic = sourceTemplate.IsPublic,
            CreatedByUserKey = createdByUserKey,
            CreatedDate = DateTime.Now,
        };
        db.DashboardTemplates.Add(newTemplate);
        // The save makes the database assign the new TemplateKey, which every copied level and
        // measure needs as its foreign key.
        await db.SaveChangesAsync();
        int newTemplateKey = newTemplate.TemplateKey;

        // Copy levels
        var sourceLevels = await db.TemplateLevels
            .AsNoTracking()
            .Where(l => l.TemplateKey == sourceTemplateKey)
            .OrderBy(l => l.LevelOrder)
            .ToListAsync();
        // Example: source levels 10 and 11 might be inserted as 57 and 58, giving {10→57, 11→58}.
        // Checks, record-detail fields, section fields, measures and visibility rows are all
        // translated through this map.
        var levelKeyMap = new Dictionary<int, int>(); // old → new

        // Every level must exist, with its key known, before any child row is copied. Checks and
        // section fields can point at a different level of the same template, so the map has to be
        // complete first.
        foreach (var sl in sourceLevels)
        {
            var newLevel = new ConfigTemplateLevel
            {
                TemplateKey = newTemplateKey,
                LevelOrder = sl.LevelOrder,
                TableName = sl.TableName,
                SchemaName = sl.SchemaName,
                DisplayName = sl.DisplayName,
            };
            db.TemplateLevels.Add(newLevel);
            // A save per level fills in newLevel.LevelKey so it can be recorded in the map.
            await db.SaveChangesAsync();
            levelKeyMap[sl.LevelKey] = newLevel.LevelKey;
        }

        // Copy fields, relationships, indicators, aggregates, filters, keyed aggregates
        foreach (var sl in sourceLevels)
        {
            // Every source level was added to the map in the first pass, so this lookup cannot
            // miss.
            int newLevelKey = levelKeyMap[sl.LevelKey];

            // Fields — all flags carried over.
            var fields = await db.TemplateLevelFields
                .AsNoTracking().Where(f => f.LevelKey == sl.LevelKey).ToListAsync();
            // Field rows are only added here, not saved. They and the other per-level child rows
            // are written together by the save that follows the keyed aggregates.
            foreach (var f in fields)
            {
                db.TemplateLevelFields.Add(new ConfigTemplateLevelField
                {
                    LevelKey = newLevelKey,
                    FieldName = f.FieldName,
                    DisplayName = f.DisplayName,
                    ShowOnTile = f.ShowOnTile,
                    ShowOnTooltip = f.ShowOnTooltip,
                    ShowInList = f.ShowInList,
                    FieldOrder = f.FieldOrder,
                    DisplayStyle = f.DisplayStyle,
                    IsTitleField1 = f.IsTitleField1,
                    IsTitleField2 = f.IsTitleField2,
                    NumberFormat = f.NumberFormat,
                });
            }

            // Relationships
            var rels = await db.TemplateLevelRelationships
                .AsNoTracking().Where(r => r.LevelKey == sl.LevelKey).ToListAsync();
            foreach (var r in rels)
            {
                // Only LevelKey changes. The parent and child expressions are copied as text and
                // are not remapped.
                db.TemplateLevelRelationships.Add(new ConfigTemplateLevelRelationship
                {
                    LevelKey = newLevelKey,
                    ParentFieldExpression = r.ParentFieldExpression,
                    ChildFieldExpression = r.ChildFieldExpression,
                    JoinOrder = r.JoinOrder,
                });
            }

            // Indicators, aggregates and filters refer only to their own level, so they need
            // nothing but newLevelKey.
            if (includeIndicators)
            {
                var indicators = await db.FieldIndicators
                    .AsNoTracking().Where(i => i.LevelKey == sl.LevelKey).ToListAsync();
                foreach (var i in indicators)
                {
                    db.FieldIndicators.Add(new ConfigFieldIndicator
                    {
                        LevelKey = newLevelKey,
                        FieldName = i.FieldName,
                        DisplayName = i.DisplayName,
                        IndicatorColor = i.IndicatorColor,
                        Priority = i.Priority,
                    });
                }
            }

            if (includeAggregates)
            {
                var aggs = await db.LevelAggregates
                    .AsNoTracking().Where(a => a.LevelKey == sl.LevelKey).ToListAsync();
                foreach (var a in aggs)
                {
                    db.LevelAggregates.Add(new ConfigLevelAggregate
                    {
                        LevelKey = newLevelKey,
                        FieldName = a.FieldName,
                        DisplayName = a.DisplayName,
                        AggregationType = a.AggregationType,
                        ShowAsFill = a.ShowAsFill,
                        FillColor = a.FillColor,
                        ShowValue = a.ShowValue,
                    });
                }
            }

            if (includeFilters)
            {
                var filters = await db.LevelFilters
                    .AsNoTracking().Where(f => f.LevelKey == sl.LevelKey).ToListAsync();
                foreach (var f in filters)
                {
                    db.LevelFilters.Add(new ConfigLevelFilter
                    {
                        LevelKey = newLevelKey,
                        FieldName = f.FieldName,
                        DisplayName = f.DisplayName,
                        FilterType = f.FilterType,
                        FilterOrder = f.FilterOrder,
                    });
                }
            }

            if (includeKeyedAggregates)
            {
                // New key gets new KeyedAggregateKey, then copy checks and record-detail fields with new FK.
                var keyedAggs = await db.LevelKeyedAggregates
                    .AsNoTracking()
                    .Where(k => k.LevelKey == sl.LevelKey)
                    .ToListAsync();

                foreach (var ka in keyedAggs)
                {
                    var newKa = new ConfigLevelKeyedAggregate
                    {
                        LevelKey = newLevelKey,
                        DisplayName = ka.DisplayName,
                        KeyFieldName = ka.KeyFieldName,
                        Value1FieldName = ka.Value1FieldName,
                        Value1Label = ka.Value1Label,
                        Value2FieldName = ka.Value2FieldName,
                        Value2Label = ka.Value2Label,
                        AlertCondition = ka.AlertCondition,
                        AlertIfAnyFail = ka.AlertIfAnyFail,
                        AlertColor = ka.AlertColor,
                        Priority = ka.Priority,
                        ShowAlertDot = ka.ShowAlertDot,
                        ShowOkDot = ka.ShowOkDot,
                        ShowOnDetail = ka.ShowOnDetail,
                        AggregateOrder = ka.AggregateOrder,
                    };
                    db.LevelKeyedAggregates.Add(newKa);
                    // Each keyed aggregate is saved on its own so that newKa.KeyedAggregateKey is
                    // filled in before its checks and record-detail fields point at it.
                    await db.SaveChangesAsync();

                    // Copy checks — FieldALevelKey and FieldBLevelKey must be remapped via levelKeyMap
                    var checks = await db.LevelAnalysisChecks
                        .AsNoTracking()
                        .Where(c => c.KeyedAggregateKey == ka.KeyedAggregateKey)
                        .ToListAsync();
                    foreach (var check in checks)
                    {
                        // A level key found in the map takes the copy's key, and one not in the
                        // map keeps its old value. With {10→57}, a FieldALevelKey of 10 becomes
                        // 57, while 99 stays 99.
                        db.LevelAnalysisChecks.Add(new ConfigLevelAnalysisCheck
                        {
                            KeyedAggregateKey = newKa.KeyedAggregateKey,
                            FieldAName = check.FieldAName,
                            FieldALevelKey = levelKeyMap.TryGetValue(check.FieldALevelKey, out var mappedA) ? mappedA : check.FieldALevelKey,
                            FieldBName = check.FieldBName,
                            FieldBLevelKey = levelKeyMap.TryGetValue(check.FieldBLevelKey, out var mappedB) ? mappedB : check.FieldBLevelKey,
                            AlertCondition = check.AlertCondition,
                            CheckOrder = check.CheckOrder,
                            FieldBType = check.FieldBType,
                            FixedValue = check.FixedValue,
                        });
                    }

                    // Copy record-detail fields — LevelKey must be remapped via levelKeyMap
                    var rdFields = await db.LevelAnalysisReportFields
                        .AsNoTracking()
                        .Where(r => r.KeyedAggregateKey == ka.KeyedAggregateKey)
                        .ToListAsync();
                    foreach (var rd in rdFields)
                    {
                        // Record-detail rows follow the same rule: a mapped LevelKey is
                        // translated, and an unmapped one is kept.
                        db.LevelAnalysisReportFields.Add(new ConfigLevelAnalysisReportField
                        {
                            KeyedAggregateKey = newKa.KeyedAggregateKey,
                            FieldName = rd.FieldName,
                            LevelKey = levelKeyMap.TryGetValue(rd.LevelKey, out var mapped) ? mapped : rd.LevelKey,
                            DisplayName = rd.DisplayName,
                            FieldOrder = rd.FieldOrder,
                        });
                    }
                }
            }

            // A single save writes this level's fields, relationships, indicators, aggregates,
            // filters, checks and record-detail fields.
            await db.SaveChangesAsync();

            if (includeDetailLayouts)
            {
                // Detail layout sections + their fields
                var sections = await db.LevelDetailSections
                    .AsNoTracking()
                    .Where(s => s.LevelKey == sl.LevelKey)
                    .OrderBy(s => s.SectionOrder)
                    .ToListAsync();

                foreach (var ss in sections)
                {
                    var newSection = new ConfigLevelDetailSection
                    {
                        LevelKey = newLevelKey,
                        SectionTitle = ss.SectionTitle,
                        SectionOrder = ss.SectionOrder,
                    };
                    db.LevelDetailSections.Add(newSection);
                    // Each section is saved first so that its generated SectionKey can serve as
                    // the parent of its copied fields.
                    await db.SaveChangesAsync();

                    var sectionFields = await db.LevelDetailSectionFields
                        .AsNoTracking()
                        .Where(f => f.SectionKey == ss.SectionKey)
                        .OrderBy(f => f.FieldOrder)
                        .ToListAsync();

                    foreach (var sf in sectionFields)
                    {
                        // SourceLevelKey can name another level, so it is remapped, and a key
                        // outside the map is kept unchanged.
                        db.LevelDetailSectionFields.Add(new ConfigLevelDetailSectionField
                        {
                            SectionKey = newSection.SectionKey,
                            SourceLevelKey = levelKeyMap.TryGetValue(sf.SourceLevelKey, out var mappedLk) ? mappedLk : sf.SourceLevelKey,
                            FieldName = sf.FieldName,
                            DisplayName = sf.DisplayName,
                            FieldOrder = sf.FieldOrder,
                            RowNumber = sf.RowNumber,
                            ColumnWidthPercent = sf.ColumnWidthPercent,
                            RowSpan = sf.RowSpan,
                        });
                    }
                    // Writes this section's fields before the next section is processed.
                    await db.SaveChangesAsync();
                }
            }
        }

        // Copy measures (after all levels are created so source level keys can be remapped)
        var sourceMeasures = await db.TemplateMeasures
            .AsNoTracking()
            .Where(m => m.TemplateKey == sourceTemplateKey)
            .ToListAsync();

        // Measures belong to the template rather than to a level, so they are copied once, after
        // the level loop, and no flag controls them.
        foreach (var sm in sourceMeasures)
        {
            var newMeasure = new ConfigTemplateMeasure
            {
                TemplateKey = newTemplateKey,
                SourceLevelKey = levelKeyMap.TryGetValue(sm.SourceLevelKey, out var mappedLk) ? mappedLk : sm.SourceLevelKey,
                FieldName = sm.FieldName,
                DisplayName = sm.DisplayName,
                AggregationType = sm.AggregationType,
                MeasureOrder = sm.MeasureOrder,
                ShowAsFill = sm.ShowAsFill,
                FillColor = sm.FillColor,
                DisplayStyle = sm.DisplayStyle,
                PairedFieldName = sm.PairedFieldName,
            };
            db.TemplateMeasures.Add(newMeasure);
            // The save assigns newMeasure.MeasureKey, which the visibility rows below reference.
            await db.SaveChangesAsync();

            // Copy per-level visibility flags. LevelKeys are remapped via levelKeyMap; rows
            // referring to a level outside the copied set are simply skipped.
            var sourceVisibility = await db.LevelMeasureVisibilities
                .AsNoTracking()
                .Where(v => v.MeasureKey == sm.MeasureKey)
                .ToListAsync();

            foreach (var sv in sourceVisibility)
            {
                // This differs from SourceLevelKey above, which keeps an unmapped key; here a row
                // without a mapped level is dropped.
                if (!levelKeyMap.TryGetValue(sv.LevelKey, out var newLevelKey)) continue;

                db.LevelMeasureVisibilities.Add(new ConfigLevelMeasureVisibility
                {
                    LevelKey = newLevelKey,
                    MeasureKey = newMeasure.MeasureKey,
                    ShowOnTile = sv.ShowOnTile,
                    ShowOnTooltip = sv.ShowOnTooltip,
                    ShowInList = sv.ShowInList,
                });
            }
            await db.SaveChangesAsync();
        }

        // The commit runs only after every save has succeeded. An exception before this point
        // leaves the transaction uncommitted, and disposing it rolls back every insert.
        await tx.CommitAsync();
        return null; // success
    }
}
