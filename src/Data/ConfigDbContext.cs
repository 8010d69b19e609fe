/*
 * Maps the application's configuration entities onto SQL Server tables in the dbo schema, each
 * named with a Config_ prefix, for use through Entity Framework Core. Callers query and save
 * through the DbSet properties, while OnModelCreating supplies what EF's conventions cannot infer:
 * table names, primary keys whose names don't end in Id, column lengths and defaults, one
 * relationship, and properties kept out of the database. EF builds this model once per context
 * type and reuses it, so changes here take effect on the next application start, not per query.
 */
using Microsoft.EntityFrameworkCore;
using VisualNavigator.ConfigModels;

namespace VisualNavigator.Data;

public class ConfigDbContext : DbContext
{
    /// <summary>
    /// The options carry the database provider and connection settings and are passed straight to
    /// the base DbContext.
    /// </summary>
    public ConfigDbContext(DbContextOptions<ConfigDbContext> options) : base(options) { }

    /// <summary>
    /// Table names come from the ToTable calls below, not from these property names, so renaming a
    /// DbSet leaves the mapped table unchanged.
    /// </summary>
    public DbSet<ConfigUser> Users { get; set; }
    public DbSet<ConfigDataSource> DataSources { get; set; }
    public DbSet<ConfigDashboardTemplate> DashboardTemplates { get; set; }
    public DbSet<ConfigTemplateLevel> TemplateLevels { get; set; }
    public DbSet<ConfigTemplateLevelRelationship> TemplateLevelRelationships { get; set; }
    public DbSet<ConfigTemplateLevelField> TemplateLevelFields { get; set; }
    public DbSet<ConfigTemplateSharing> TemplateSharing { get; set; }
    public DbSet<ConfigFieldIndicator> FieldIndicators { get; set; }
    public DbSet<ConfigLevelAggregate> LevelAggregates { get; set; }
    public DbSet<ConfigTemplateMeasure> TemplateMeasures { get; set; }
    public DbSet<ConfigLevelMeasureVisibility> LevelMeasureVisibilities { get; set; }
    public DbSet<ConfigLevelComputedField> LevelComputedFields { get; set; }
    public DbSet<ConfigLevelDetailSection> LevelDetailSections { get; set; }
    public DbSet<ConfigLevelDetailSectionField> LevelDetailSectionFields { get; set; }
    public DbSet<ConfigLevelFilter> LevelFilters { get; set; }
    public DbSet<ConfigLevelKeyedAggregate> LevelKeyedAggregates { get; set; }
    public DbSet<ConfigLevelAnalysisCheck> LevelAnalysisChecks { get; set; }
    public DbSet<ConfigLevelAnalysisReportField> LevelAnalysisReportFields { get; set; }
    public DbSet<ConfigIndicatorReportField> IndicatorReportFields { get; set; }
    public DbSet<ConfigUserFilterPreference> UserFilterPreferences { get; set; }
    public DbSet<ConfigUserTemplatePreference> UserTemplatePreferences { get; set; }
    public DbSet<ConfigGroup> Groups { get; set; }
    public DbSet<ConfigGroupTemplate> GroupTemplates { get; set; }
    public DbSet<ConfigGroupUser> GroupUsers { get; set; }
    public DbSet<ConfigTileNote> TileNotes { get; set; }
    public DbSet<ConfigLevelSideStructure> LevelSideStructures { get; set; }
    public DbSet<ConfigLevelSideStructureJoin> LevelSideStructureJoins { get; set; }
    public DbSet<ConfigLevelSideStructureField> LevelSideStructureFields { get; set; }
    public DbSet<ConfigAppSetting> AppSettings { get; set; }
    public DbSet<ConfigUserPreference> UserPreferences { get; set; }
    public DbSet<ConfigEntra> Entra { get; set; }
    public DbSet<ConfigAuditLog> AuditLogs { get; set; }
    public DbSet<ConfigErrorLog> ErrorLogs { get; set; }
    public DbSet<ConfigLicence> Licences { get; set; }
    public DbSet<ConfigDataLoadDataset> DataLoadDatasets { get; set; }
    public DbSet<ConfigDataLoadSheet> DataLoadSheets { get; set; }
    public DbSet<ConfigDataLoadColumn> DataLoadColumns { get; set; }
    public DbSet<ConfigDataLoadRevision> DataLoadRevisions { get; set; }
    public DbSet<ConfigTrendSavedSearch> TrendSavedSearches { get; set; }
    public DbSet<ConfigSnapshotDefinition> SnapshotDefinitions { get; set; }
    public DbSet<ConfigSnapshotField> SnapshotFields { get; set; }
    public DbSet<ConfigSnapshotRevision> SnapshotRevisions { get; set; }
    public DbSet<ConfigAdminTooltip> AdminTooltips { get; set; }
    public DbSet<ConfigSelfRegistration> SelfRegistrations { get; set; }

    /// <summary>
    /// Repeated Entity&lt;T&gt;() calls for the same type add to one configuration, so
    /// ConfigLevelDetailSection and ConfigTileNote are each set up across two statements.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // HasKey is required on every entity here because keys such as UserKey don't match EF's Id
        // or TypeNameId convention; without it EF would reject the entity for lacking a key.
        modelBuilder.Entity<ConfigUser>()
            .ToTable("Config_Users", "dbo")
            .HasKey(u => u.UserKey);

        modelBuilder.Entity<ConfigDataSource>()
            .ToTable("Config_DataSources", "dbo")
            .HasKey(d => d.DataSourceKey);

        modelBuilder.Entity<ConfigDashboardTemplate>()
            .ToTable("Config_DashboardTemplates", "dbo")
            .HasKey(t => t.TemplateKey);

        modelBuilder.Entity<ConfigTemplateLevel>()
            .ToTable("Config_TemplateLevels", "dbo")
            .HasKey(l => l.LevelKey);

        modelBuilder.Entity<ConfigTemplateLevelRelationship>()
            .ToTable("Config_TemplateLevelRelationships", "dbo")
            .HasKey(r => r.RelationshipKey);

        modelBuilder.Entity<ConfigTemplateLevelField>()
            .ToTable("Config_TemplateLevelFields", "dbo")
            .HasKey(f => f.FieldKey);

        modelBuilder.Entity<ConfigTemplateSharing>()
            .ToTable("Config_TemplateSharing", "dbo")
            .HasKey(s => s.SharingKey);

        modelBuilder.Entity<ConfigFieldIndicator>()
            .ToTable("Config_FieldIndicators", "dbo")
            .HasKey(i => i.IndicatorKey);

        modelBuilder.Entity<ConfigLevelAggregate>()
            .ToTable("Config_LevelAggregates", "dbo")
            .HasKey(a => a.AggregateKey);

        modelBuilder.Entity<ConfigTemplateMeasure>(entity =>
        {
            entity.ToTable("Config_TemplateMeasures", "dbo");
            entity.HasKey(m => m.MeasureKey);
            // With HasDefaultValue, EF leaves the column out of the INSERT when the property holds
            // its CLR default (null for a string), so a measure saved with FillColor null gets the
            // database default "#4CAF50", while one saved with "#FF0000" keeps that value.
            entity.Property(m => m.DisplayStyle).HasMaxLength(20).HasDefaultValue(string.Empty);
            entity.Property(m => m.FillColor).HasMaxLength(20).HasDefaultValue("#4CAF50");
            // A new measure saved with AggregationType null is stored as "Average".
            entity.Property(m => m.AggregationType).HasMaxLength(20).HasDefaultValue("Average");
        });

        // Measure drilldown table visibility
        modelBuilder.Entity<ConfigLevelMeasureVisibility>(entity =>
        {
            entity.ToTable("Config_LevelMeasureVisibility", "dbo");
            entity.HasKey(v => v.VisibilityKey);
        });

        // Computed fields on level tables
        modelBuilder.Entity<ConfigLevelComputedField>(entity =>
        {
            entity.ToTable("Config_LevelComputedFields", "dbo");
            entity.HasKey(f => f.ComputedFieldKey);
            // The 5-character limit and NOT NULL column mean a null or longer operator is rejected
            // by the database when saving.
            entity.Property(f => f.Operator).HasMaxLength(5).IsRequired();
            entity.Property(f => f.FieldAType).HasMaxLength(10).HasDefaultValue("column");
            entity.Property(f => f.FieldBType).HasMaxLength(10).HasDefaultValue("column");
            // A null FieldType on insert falls back to "arithmetic", so the NOT NULL constraint is
            // met by the database default rather than by the caller.
            entity.Property(f => f.FieldType).HasMaxLength(20).HasDefaultValue("arithmetic").IsRequired();
            // IsRequired(false) makes these condition columns nullable, so rows without a
            // condition can store null.
            entity.Property(f => f.ConditionField).HasMaxLength(200).IsRequired(false);
            entity.Property(f => f.ConditionValue).HasMaxLength(500).IsRequired(false);
            // RequiresMeasureResolution has no column; its value is never saved and is whatever
            // the class computes or sets after loading.
            entity.Ignore(f => f.RequiresMeasureResolution);
        });

        // Level detail drilldown sections and their fields
        modelBuilder.Entity<ConfigLevelDetailSection>()
            .ToTable("Config_LevelDetailSections", "dbo")
            .HasKey(s => s.SectionKey);
        // Section fields live in their own table and are linked to sections only by the foreign
        // key configured next.
        modelBuilder.Entity<ConfigLevelDetailSectionField>()
            .ToTable("Config_LevelDetailSectionFields", "dbo")
            .HasKey(f => f.SectionFieldKey);
        // WithOne() with no argument gives the field no navigation back to its section; Fields is
        // populated only when loaded, for example with Include, and whether deleting a section
        // cascades to its fields follows from whether SectionKey is nullable.
        modelBuilder.Entity<ConfigLevelDetailSection>()
            .HasMany(s => s.Fields)
            .WithOne()
            .HasForeignKey(f => f.SectionKey);

        modelBuilder.Entity<ConfigLevelFilter>()
            .ToTable("Config_LevelFilters", "dbo")
            .HasKey(f => f.FilterKey);

        modelBuilder.Entity<ConfigLevelKeyedAggregate>(entity =>
        {
            entity.ToTable("Config_LevelKeyedAggregates", "dbo");
            entity.HasKey(k => k.KeyedAggregateKey);
            // Naming the column explicitly pins it, so renaming the property later won't change
            // the column EF reads and writes.
            entity.Property(k => k.FieldBType).HasColumnName("FieldBType");
            entity.Property(k => k.FixedValue).HasColumnName("FixedValue");
        });

        modelBuilder.Entity<ConfigLevelAnalysisCheck>(entity =>
        {
            entity.ToTable("Config_LevelAnalysisChecks", "dbo");
            entity.HasKey(c => c.CheckKey);
            // Every column of this entity is pinned by name the same way, so property renames
            // don't move the underlying columns.
            entity.Property(c => c.KeyedAggregateKey).HasColumnName("KeyedAggregateKey");
            entity.Property(c => c.FieldAName).HasColumnName("FieldAName");
            entity.Property(c => c.FieldALevelKey).HasColumnName("FieldALevelKey");
            entity.Property(c => c.FieldBName).HasColumnName("FieldBName");
            entity.Property(c => c.FieldBLevelKey).HasColumnName("FieldBLevelKey");
            entity.Property(c => c.AlertCondition).HasColumnName("AlertCondition");
            entity.Property(c => c.CheckOrder).HasColumnName("CheckOrder");
            entity.Property(c => c.FieldBType).HasColumnName("FieldBType");
            entity.Property(c => c.FixedValue).HasColumnName("FixedValue");
            entity.Property(c => c.AggregateSourceLevelKey).HasColumnName("AggregateSourceLevelKey");
            entity.Property(c => c.AggregateConfigKey).HasColumnName("AggregateConfigKey");
            // Precision 5 with scale 2 allows three digits before the decimal point and two after,
            // so 100.00 fits but 1000 does not.
            entity.Property(c => c.ThresholdPercent).HasColumnName("ThresholdPercent").HasPrecision(5, 2);
            entity.Property(c => c.MeasureKey).HasColumnName("MeasureKey");
        });

        modelBuilder.Entity<ConfigLevelAnalysisReportField>(entity =>
        {
            entity.ToTable("Config_LevelAnalysisReportFields", "dbo");
            entity.HasKey(f => f.ReportFieldKey);
            // These report-field columns are pinned to their current names, as with the analysis
            // checks above.
            entity.Property(f => f.KeyedAggregateKey).HasColumnName("KeyedAggregateKey");
            entity.Property(f => f.FieldName).HasColumnName("FieldName");
            entity.Property(f => f.LevelKey).HasColumnName("LevelKey");
            entity.Property(f => f.DisplayName).HasColumnName("DisplayName");
            entity.Property(f => f.FieldOrder).HasColumnName("FieldOrder");
        });

        // Several preference entities share the key name PreferenceKey, but each maps to its own
        // table, so their key values are independent.
        modelBuilder.Entity<ConfigUserFilterPreference>()
            .ToTable("Config_UserFilterPreferences", "dbo")
            .HasKey(p => p.PreferenceKey);

        modelBuilder.Entity<ConfigUserTemplatePreference>()
            .ToTable("Config_UserTemplatePreferences", "dbo")
            .HasKey(p => p.PreferenceKey);

        modelBuilder.Entity<ConfigGroup>()
            .ToTable("Config_Groups", "dbo")
            .HasKey(g => g.GroupKey);

        // Group-to-template links use a single surrogate key rather than a composite key of group
        // and template, so nothing in this mapping prevents the same pair being stored twice.
        modelBuilder.Entity<ConfigGroupTemplate>()
            .ToTable("Config_GroupTemplates", "dbo")
            .HasKey(g => g.GroupTemplateKey);

        modelBuilder.Entity<ConfigGroupUser>()
            .ToTable("Config_GroupUsers", "dbo")
            .HasKey(g => g.GroupUserKey);

        modelBuilder.Entity<ConfigTileNote>()
            .ToTable("Config_TileNotes", "dbo")
            .HasKey(n => n.NoteKey);

        // Username is not a column; it stays at its default after a query unless code fills it in.
        modelBuilder.Entity<ConfigTileNote>().Ignore(n => n.Username);

        modelBuilder.Entity<ConfigIndicatorReportField>()
            .ToTable("Config_IndicatorReportFields", "dbo")
            .HasKey(f => f.IndicatorFieldKey);

        modelBuilder.Entity<ConfigLevelSideStructure>(entity =>
        {
            entity.ToTable("Config_LevelSideStructures", "dbo");
            entity.HasKey(s => s.SideStructureKey);
            // Without these Ignore calls EF would try to map the collections as navigations by
            // convention; ignored, they are plain in-memory members that code must fill from the
            // join and field tables itself.
            entity.Ignore(s => s.Joins);
            entity.Ignore(s => s.Fields);
            entity.Ignore(s => s.Children);
        });

        // Side-structure joins and fields are mapped as standalone tables with no configured
        // relationship to their parent structure.
        modelBuilder.Entity<ConfigLevelSideStructureJoin>()
            .ToTable("Config_LevelSideStructureJoins", "dbo")
            .HasKey(j => j.SideJoinKey);

        modelBuilder.Entity<ConfigLevelSideStructureField>()
            .ToTable("Config_LevelSideStructureFields", "dbo")
            .HasKey(f => f.SideFieldKey);

        modelBuilder.Entity<ConfigAppSetting>()
            .ToTable("Config_AppSettings", "dbo")
            .HasKey(s => s.SettingKey);

        modelBuilder.Entity<ConfigUserPreference>()
            .ToTable("Config_UserPreferences", "dbo")
            .HasKey(p => p.PreferenceKey);

        modelBuilder.Entity<ConfigEntra>()
            .ToTable("Config_Entra", "dbo")
            .HasKey(e => e.EntraKey);

        // The table name Config_Licence is singular while the DbSet is Licences; ToTable keeps the
        // two independent.
        modelBuilder.Entity<ConfigLicence>()
            .ToTable("Config_Licence", "dbo")
            .HasKey(l => l.LicenceKey);

        // Audit and error logs map to singular table names, Config_AuditLog and Config_ErrorLog.
        modelBuilder.Entity<ConfigAuditLog>()
            .ToTable("Config_AuditLog", "dbo")
            .HasKey(a => a.AuditKey);
        modelBuilder.Entity<ConfigErrorLog>()
            .ToTable("Config_ErrorLog", "dbo")
            .HasKey(e => e.ErrorKey);

        // Data Load area
        modelBuilder.Entity<ConfigDataLoadDataset>()
            .ToTable("Config_DataLoadDatasets", "dbo")
            .HasKey(d => d.DatasetKey);

        // The lambda form sets the same table and key as the chained form used elsewhere; either
        // style works.
        modelBuilder.Entity<ConfigDataLoadSheet>(entity =>
        {
            entity.ToTable("Config_DataLoadSheets", "dbo");
            entity.HasKey(s => s.SheetKey);
        });

        modelBuilder.Entity<ConfigDataLoadColumn>()
            .ToTable("Config_DataLoadColumns", "dbo")
            .HasKey(c => c.ColumnKey);

        // Data-load revisions have their own key and table, separate from the snapshot revisions
        // mapped further down.
        modelBuilder.Entity<ConfigDataLoadRevision>()
            .ToTable("Config_DataLoadRevisions", "dbo")
            .HasKey(r => r.RevisionKey);

        modelBuilder.Entity<ConfigTrendSavedSearch>(entity =>
        {
            entity.ToTable("Config_TrendSavedSearches", "dbo");
            entity.HasKey(s => s.SavedSearchKey);
            entity.Property(s => s.SavedSearchName).HasMaxLength(200).IsRequired();
            // nvarchar(max) is a SQL Server type with no length limit, which the JSON text needs;
            // this line ties the mapping to that provider.
            entity.Property(s => s.MeasuresJson).HasColumnType("nvarchar(max)").IsRequired();
            entity.Property(s => s.FiltersJson).HasColumnType("nvarchar(max)");
            // These NOT NULL columns have no database default, so the caller must set each one
            // before saving a search or the insert fails.
            entity.Property(s => s.DateFilterField).HasMaxLength(50).IsRequired();
            entity.Property(s => s.ChartType).HasMaxLength(50).IsRequired();
            entity.Property(s => s.SourceType).HasMaxLength(20).IsRequired();
            entity.Property(s => s.AnalysisMode).HasMaxLength(20).IsRequired();
            // The compare columns set only a length; their nullability follows from the property
            // types.
            entity.Property(s => s.CompareByColumn).HasMaxLength(200);
            entity.Property(s => s.CompareGroupByColumn).HasMaxLength(200);
        });

        // Point-in-Time Reports
        modelBuilder.Entity<ConfigSnapshotDefinition>()
            .ToTable("Config_SnapshotDefinitions", "dbo")
            .HasKey(d => d.SnapshotKey);

        // FieldKey is also the key name on ConfigTemplateLevelField, but the two entities map to
        // different tables and share no values.
        modelBuilder.Entity<ConfigSnapshotField>()
            .ToTable("Config_SnapshotFields", "dbo")
            .HasKey(f => f.FieldKey);

        modelBuilder.Entity<ConfigSnapshotRevision>()
            .ToTable("Config_SnapshotRevisions", "dbo")
            .HasKey(r => r.RevisionKey);

        modelBuilder.Entity<ConfigSelfRegistration>(entity =>
        {
            entity.ToTable("Config_SelfRegistrations", "dbo");
            entity.HasKey(r => r.RegistrationKey);
            entity.Property(r => r.CompanyName).HasMaxLength(200).IsRequired();
            entity.Property(r => r.ContactName).HasMaxLength(200).IsRequired();
            // A registration saved with RegistrationMethod null is stored as "Web", while company
            // and contact names must be supplied and are capped at 200 characters.
            entity.Property(r => r.RegistrationMethod).HasMaxLength(20).HasDefaultValue("Web");
        });
    }
}
