using Microsoft.EntityFrameworkCore;
using VisualNavigator.Data;
using VisualNavigator.ConfigModels;

namespace VisualNavigator.Services;

/// <summary>
/// Audit for config identifiers that will be rejected on next save because
/// they fail IdentifierValidator.
///
/// This service walks the relevant config tables and logs a count of any
/// offending rows. It is informational only: nothing is changed and no
/// exception is raised for invalid identifiers.
///
/// Entities audited:
///   ConfigTemplateLevel         — SchemaName, TableName, PrimaryKeyField
///   ConfigTemplateLevelField    — FieldName
///   ConfigTemplateLevelRelationship — ParentFieldExpression, ChildFieldExpression
///   ConfigFieldIndicator        — FieldName
///   ConfigLevelAggregate        — FieldName
///   ConfigLevelKeyedAggregate   — KeyFieldName, Value1FieldName, Value2FieldName
///   ConfigLevelFilter           — FieldName
///   ConfigLevelSideStructure    — SchemaName, TableName, ParentLinkField, ParentKeyField
///   ConfigLevelSideStructureJoin— JoinSchemaName, JoinTableName, ParentExpression, ChildExpression (qualified)
///   ConfigLevelSideStructureField — FieldName, SourceSchemaName, SourceTableName
///
/// Empty values are skipped for:
///   - TemplateLevel.PrimaryKeyField
///   - LevelKeyedAggregate key and value fields
///   - SideStructure.ParentKeyField
///   - SideField.SourceSchemaName / SourceTableName
/// </summary>
public class ConfigAuditor
{
    private readonly IDbContextFactory<ConfigDbContext> _factory;
    private readonly ILogger<ConfigAuditor> _logger;

    public ConfigAuditor(IDbContextFactory<ConfigDbContext> factory, ILogger<ConfigAuditor> logger)
    {
        _factory = factory;
        _logger = logger;
    }

    /// <summary>
    /// Loads each table whole with no tracking, since nothing is written; a single context serves
    /// all reads.
    /// </summary>
    public async Task AuditAsync()
    {
        int problems = 0;

        await using var db = await _factory.CreateDbContextAsync();

        var levels = await db.TemplateLevels.AsNoTracking().ToListAsync();
        foreach (var l in levels)
        {
            problems += Check("TemplateLevel.SchemaName", l.SchemaName, l.LevelKey);
            problems += Check("TemplateLevel.TableName", l.TableName, l.LevelKey);
            // PK can be empty for an optional-nav level — allow empty.
            problems += Check("TemplateLevel.PrimaryKeyField", l.PrimaryKeyField, l.LevelKey, allowEmpty: true);
        }

        var fields = await db.TemplateLevelFields.AsNoTracking().ToListAsync();
        foreach (var f in fields)
            problems += Check("TemplateLevelField.FieldName", f.FieldName, f.FieldKey);

        var relationships = await db.TemplateLevelRelationships.AsNoTracking().ToListAsync();
        foreach (var r in relationships)
        {
            problems += Check("Relationship.ParentFieldExpression", r.ParentFieldExpression, r.RelationshipKey);
            problems += Check("Relationship.ChildFieldExpression", r.ChildFieldExpression, r.RelationshipKey);
        }

        var indicators = await db.FieldIndicators.AsNoTracking().ToListAsync();
        foreach (var i in indicators)
            problems += Check("FieldIndicator.FieldName", i.FieldName, i.IndicatorKey);

        var aggregates = await db.LevelAggregates.AsNoTracking().ToListAsync();
        foreach (var a in aggregates)
            problems += Check("LevelAggregate.FieldName", a.FieldName, a.AggregateKey);

        var keyedAggregates = await db.LevelKeyedAggregates.AsNoTracking().ToListAsync();
        foreach (var k in keyedAggregates)
        {
            problems += Check("LevelKeyedAggregate.KeyFieldName", k.KeyFieldName, k.KeyedAggregateKey, allowEmpty: true);
            problems += Check("LevelKeyedAggregate.Value1FieldName", k.Value1FieldName, k.KeyedAggregateKey, allowEmpty: true);
            problems += Check("LevelKeyedAggregate.Value2FieldName", k.Value2FieldName, k.KeyedAggregateKey, allowEmpty: true);
        }

        var filters = await db.LevelFilters.AsNoTracking().ToListAsync();
        foreach (var lf in filters)
            problems += Check("LevelFilter.FieldName", lf.FieldName, lf.FilterKey);

        var sideStructures = await db.LevelSideStructures.AsNoTracking().ToListAsync();
        foreach (var ss in sideStructures)
        {
            problems += Check("SideStructure.SchemaName", ss.SchemaName, ss.SideStructureKey);
            problems += Check("SideStructure.TableName", ss.TableName, ss.SideStructureKey);
            // ParentLinkField is required; ParentKeyField can be empty for set-only structures.
            problems += Check("SideStructure.ParentLinkField", ss.ParentLinkField, ss.SideStructureKey);
            problems += Check("SideStructure.ParentKeyField", ss.ParentKeyField, ss.SideStructureKey, allowEmpty: true);
        }

        var sideJoins = await db.LevelSideStructureJoins.AsNoTracking().ToListAsync();
        foreach (var j in sideJoins)
        {
            problems += Check("SideJoin.JoinSchemaName", j.JoinSchemaName, j.SideJoinKey);
            problems += Check("SideJoin.JoinTableName", j.JoinTableName, j.SideJoinKey);
            // Parent/Child expressions are qualified identifiers (alias.field)
            problems += CheckQualified("SideJoin.ParentExpression", j.ParentExpression, j.SideJoinKey);
            problems += CheckQualified("SideJoin.ChildExpression", j.ChildExpression, j.SideJoinKey);
        }

        var sideFields = await db.LevelSideStructureFields.AsNoTracking().ToListAsync();
        foreach (var sf in sideFields)
        {
            problems += Check("SideField.FieldName", sf.FieldName, sf.SideFieldKey);
            // Source schema/table fields can be empty for AutoCount-joined structures.
            problems += Check("SideField.SourceSchemaName", sf.SourceSchemaName, sf.SideFieldKey, allowEmpty: true);
            problems += Check("SideField.SourceTableName", sf.SourceTableName, sf.SideFieldKey, allowEmpty: true);
        }

        // The count is per offending value, not per record, so one row with two bad names adds 2.
        if (problems == 0)
        {
            _logger.LogInformation("ConfigAuditor: all admin-entered identifiers passed validation.");
        }
        else
        {
            _logger.LogWarning(
                "ConfigAuditor: {Count} existing config record(s) contain identifiers that will be rejected on next save. " +
                "The application will continue to run, but editing these records via the admin UI will require correction first.",
                problems);
        }
    }

    /// <summary>
    /// Returns 1 for an offending value and 0 otherwise, so results can be summed into the problem
    /// count; each failure is also logged with its record key.
    /// </summary>
    private int Check(string label, string value, int recordKey, bool allowEmpty = false)
    {
        // With allowEmpty, null and empty pass; without it they go to the validator.
        if (allowEmpty && string.IsNullOrEmpty(value)) return 0;
        if (IdentifierValidator.IsValidIdentifier(value)) return 0;
        _logger.LogWarning(
            "ConfigAuditor: invalid identifier — {Label} = '{Value}' on record key {RecordKey}.",
            label, value, recordKey);
        return 1;
    }

    /// <summary>
    /// Same contract as Check, but for alias.field style values.
    /// </summary>
    private int CheckQualified(string label, string value, int recordKey, bool allowEmpty = false)
    {
        if (allowEmpty && string.IsNullOrEmpty(value)) return 0;
        if (IdentifierValidator.IsValidQualifiedIdentifier(value)) return 0;
        _logger.LogWarning(
            "ConfigAuditor: invalid qualified identifier — {Label} = '{Value}' on record key {RecordKey}.",
            label, value, recordKey);
        return 1;
    }
}
