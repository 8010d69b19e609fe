-- VDDConfig schema: the config database (ConfigConnection) as ConfigDbContext maps it, its two code sequences and the first-start rows.

CREATE TABLE dbo.Config_AdminTooltips (
    [TooltipKey] nvarchar(100) NOT NULL PRIMARY KEY,
    [PageGroup] nvarchar(100) NOT NULL,
    [Description] nvarchar(200) NOT NULL,
    [TooltipText] nvarchar(500) NOT NULL
);
GO

CREATE TABLE dbo.Config_AppSettings (
    [SettingKey] int IDENTITY(1,1) PRIMARY KEY,
    [TileHoverHighlight] bit NOT NULL,
    [AllowSelfRegistration] bit NOT NULL,
    [ReadOnlyDesignerMode] bit NOT NULL,
    [SetupCompleted] bit NOT NULL,
    [BodyFont] nvarchar(max) NOT NULL,
    [MonoFont] nvarchar(max) NOT NULL,
    [PasswordExpiryDays] int NOT NULL,
    [SessionTimeoutMinutes] int NOT NULL,
    [TileHoverLift] bit NOT NULL,
    [InstallId] nvarchar(max) NOT NULL,
    [InstalledAtUtc] datetime2 NOT NULL,
    [LicenceGraceState] nvarchar(max) NOT NULL
);
GO

CREATE TABLE dbo.Config_AuditLog (
    [AuditKey] int IDENTITY(1,1) PRIMARY KEY,
    [EventType] nvarchar(max) NOT NULL,
    [Username] nvarchar(max) NOT NULL,
    [Detail] nvarchar(max) NULL,
    [IPAddress] nvarchar(max) NULL,
    [Timestamp] datetime2 NOT NULL
);
GO

CREATE TABLE dbo.Config_DashboardTemplates (
    [TemplateKey] int IDENTITY(1,1) PRIMARY KEY,
    [Name] nvarchar(max) NOT NULL,
    [Description] nvarchar(max) NULL,
    [DataSourceKey] int NOT NULL,
    [DefaultTileSize] int NOT NULL,
    [MaxTileSize] int NOT NULL,
    [IsDefault] bit NOT NULL,
    [IsPublished] bit NOT NULL,
    [IsPublic] bit NOT NULL,
    [CreatedByUserKey] int NOT NULL,
    [CreatedDate] datetime2 NOT NULL
);
GO

CREATE TABLE dbo.Config_DataLoadColumns (
    [ColumnKey] int IDENTITY(1,1) PRIMARY KEY,
    [SheetKey] int NOT NULL,
    [ColumnName] nvarchar(max) NOT NULL,
    [DataType] nvarchar(max) NOT NULL,
    [ColumnOrder] int NOT NULL
);
GO

CREATE TABLE dbo.Config_DataLoadDatasets (
    [DatasetKey] int IDENTITY(1,1) PRIMARY KEY,
    [DatasetCode] nvarchar(max) NOT NULL,
    [Name] nvarchar(max) NOT NULL,
    [Description] nvarchar(max) NULL,
    [Status] nvarchar(max) NOT NULL,
    [CreatedByUserKey] int NOT NULL,
    [CreatedDate] datetime2 NOT NULL,
    [TemplateIssuedDate] datetime2 NULL,
    [LastUploadedDate] datetime2 NULL,
    [LastExecutedDate] datetime2 NULL,
    [LastErrorMessage] nvarchar(max) NULL,
    [HistoryEnabled] bit NOT NULL,
    [DataSourceKey] int NULL,
    [CurrentRevisionKey] int NULL
);
GO

CREATE TABLE dbo.Config_DataLoadRevisions (
    [RevisionKey] int IDENTITY(1,1) PRIMARY KEY,
    [DatasetKey] int NOT NULL,
    [RevisionNumber] int NOT NULL,
    [UploadedByUserKey] int NOT NULL,
    [UploadedDate] datetime2 NOT NULL,
    [RowCount] int NOT NULL,
    [DataPeriodDate] datetime2 NULL,
    [Notes] nvarchar(max) NULL
);
GO

CREATE TABLE dbo.Config_DataLoadSheets (
    [SheetKey] int IDENTITY(1,1) PRIMARY KEY,
    [DatasetKey] int NOT NULL,
    [SheetName] nvarchar(max) NOT NULL,
    [FriendlyName] nvarchar(max) NOT NULL,
    [PhysicalTableName] nvarchar(max) NOT NULL,
    [SheetOrder] int NOT NULL,
    [IsRootSheet] bit NOT NULL,
    [ParentSheetKey] int NULL,
    [ParentJoinColumn] nvarchar(max) NULL,
    [ChildJoinColumn] nvarchar(max) NULL
);
GO

CREATE TABLE dbo.Config_DataSources (
    [DataSourceKey] int IDENTITY(1,1) PRIMARY KEY,
    [Name] nvarchar(max) NOT NULL,
    [ProviderType] nvarchar(max) NOT NULL,
    [ServerName] nvarchar(max) NOT NULL,
    [Port] int NULL,
    [DatabaseName] nvarchar(max) NOT NULL,
    [UseWindowsAuth] bit NOT NULL,
    [Username] nvarchar(max) NULL,
    [PasswordHash] nvarchar(max) NULL,
    [CreatedByUserKey] int NOT NULL,
    [CreatedDate] datetime2 NOT NULL
);
GO

CREATE TABLE dbo.Config_Entra (
    [EntraKey] int IDENTITY(1,1) PRIMARY KEY,
    [IsEnabled] bit NOT NULL,
    [TenantId] nvarchar(max) NULL,
    [ClientId] nvarchar(max) NULL,
    [ClientSecretEncrypted] nvarchar(max) NULL
);
GO

CREATE TABLE dbo.Config_ErrorLog (
    [ErrorKey] int IDENTITY(1,1) PRIMARY KEY,
    [ErrorSource] nvarchar(max) NOT NULL,
    [ErrorMessage] nvarchar(max) NOT NULL,
    [TemplateName] nvarchar(max) NULL,
    [LevelName] nvarchar(max) NULL,
    [Username] nvarchar(max) NULL,
    [Timestamp] datetime2 NOT NULL
);
GO

CREATE TABLE dbo.Config_FieldIndicators (
    [IndicatorKey] int IDENTITY(1,1) PRIMARY KEY,
    [LevelKey] int NOT NULL,
    [FieldName] nvarchar(max) NOT NULL,
    [DisplayName] nvarchar(max) NOT NULL,
    [IndicatorColor] nvarchar(max) NOT NULL,
    [Priority] int NOT NULL,
    [ShowOnDetail] bit NOT NULL,
    [FireOnTrue] bit NOT NULL
);
GO

CREATE TABLE dbo.Config_GroupTemplates (
    [GroupTemplateKey] int IDENTITY(1,1) PRIMARY KEY,
    [GroupKey] int NOT NULL,
    [TemplateKey] int NOT NULL
);
GO

CREATE TABLE dbo.Config_GroupUsers (
    [GroupUserKey] int IDENTITY(1,1) PRIMARY KEY,
    [GroupKey] int NOT NULL,
    [UserKey] int NOT NULL
);
GO

CREATE TABLE dbo.Config_Groups (
    [GroupKey] int IDENTITY(1,1) PRIMARY KEY,
    [GroupName] nvarchar(max) NOT NULL,
    [Description] nvarchar(max) NULL
);
GO

CREATE TABLE dbo.Config_IndicatorReportFields (
    [IndicatorFieldKey] int IDENTITY(1,1) PRIMARY KEY,
    [LevelKey] int NOT NULL,
    [SourceLevelKey] int NOT NULL,
    [FieldName] nvarchar(max) NOT NULL,
    [DisplayName] nvarchar(max) NOT NULL,
    [FieldOrder] int NOT NULL
);
GO

CREATE TABLE dbo.Config_LevelAggregates (
    [AggregateKey] int IDENTITY(1,1) PRIMARY KEY,
    [LevelKey] int NOT NULL,
    [PairedFieldName] nvarchar(max) NULL,
    [FieldName] nvarchar(max) NOT NULL,
    [DisplayName] nvarchar(max) NOT NULL,
    [AggregationType] nvarchar(max) NOT NULL,
    [ShowAsFill] bit NOT NULL,
    [FillColor] nvarchar(max) NOT NULL,
    [ShowValue] bit NOT NULL,
    [ShowOnTooltip] bit NOT NULL,
    [ShowInList] bit NOT NULL,
    [DisplayStyle] nvarchar(max) NOT NULL
);
GO

CREATE TABLE dbo.Config_LevelAnalysisChecks (
    [CheckKey] int IDENTITY(1,1) PRIMARY KEY,
    [KeyedAggregateKey] int NOT NULL,
    [FieldALevelKey] int NOT NULL,
    [FieldAName] nvarchar(max) NOT NULL,
    [FieldBLevelKey] int NOT NULL,
    [FieldBName] nvarchar(max) NOT NULL,
    [AlertCondition] nvarchar(max) NOT NULL,
    [CheckOrder] int NOT NULL,
    [FieldBType] nvarchar(max) NOT NULL,
    [FixedValue] nvarchar(max) NULL,
    [AggregateSourceLevelKey] int NULL,
    [AggregateConfigKey] int NULL,
    [ThresholdPercent] decimal(5,2) NULL,
    [MeasureKey] int NULL
);
GO

CREATE TABLE dbo.Config_LevelAnalysisReportFields (
    [ReportFieldKey] int IDENTITY(1,1) PRIMARY KEY,
    [KeyedAggregateKey] int NOT NULL,
    [LevelKey] int NOT NULL,
    [FieldName] nvarchar(max) NOT NULL,
    [DisplayName] nvarchar(max) NOT NULL,
    [FieldOrder] int NOT NULL
);
GO

CREATE TABLE dbo.Config_LevelComputedFields (
    [ComputedFieldKey] int IDENTITY(1,1) PRIMARY KEY,
    [LevelKey] int NOT NULL,
    [FieldAlias] nvarchar(max) NOT NULL,
    [DisplayName] nvarchar(max) NOT NULL,
    [FieldA] nvarchar(max) NOT NULL,
    [FieldAType] nvarchar(10) NOT NULL DEFAULT N'column',
    [FieldAMeasureKey] int NULL,
    [FieldType] nvarchar(20) NOT NULL DEFAULT N'arithmetic',
    [Operator] nvarchar(5) NOT NULL,
    [FieldBType] nvarchar(10) NOT NULL DEFAULT N'column',
    [FieldB] nvarchar(max) NOT NULL,
    [FieldBMeasureKey] int NULL,
    [ConditionField] nvarchar(200) NULL,
    [ConditionValue] nvarchar(500) NULL,
    [FieldOrder] int NOT NULL
);
GO

CREATE TABLE dbo.Config_LevelDetailSections (
    [SectionKey] int IDENTITY(1,1) PRIMARY KEY,
    [LevelKey] int NOT NULL,
    [SectionTitle] nvarchar(max) NOT NULL,
    [SectionOrder] int NOT NULL
);
GO

CREATE TABLE dbo.Config_LevelDetailSectionFields (
    [SectionFieldKey] int IDENTITY(1,1) PRIMARY KEY,
    [SectionKey] int NOT NULL,
    [SourceLevelKey] int NOT NULL,
    [FieldName] nvarchar(max) NOT NULL,
    [DisplayName] nvarchar(max) NOT NULL,
    [FieldOrder] int NOT NULL,
    [RowNumber] int NOT NULL,
    [ColumnWidthPercent] int NOT NULL,
    [RowSpan] int NOT NULL,
    CONSTRAINT [FK_Config_LevelDetailSectionFields_Config_LevelDetailSections_SectionKey] FOREIGN KEY ([SectionKey]) REFERENCES dbo.Config_LevelDetailSections ([SectionKey]) ON DELETE CASCADE
);
GO

CREATE NONCLUSTERED INDEX [IX_Config_LevelDetailSectionFields_SectionKey] ON dbo.Config_LevelDetailSectionFields ([SectionKey]);
GO

CREATE TABLE dbo.Config_LevelFilters (
    [FilterKey] int IDENTITY(1,1) PRIMARY KEY,
    [LevelKey] int NOT NULL,
    [FieldName] nvarchar(max) NOT NULL,
    [DisplayName] nvarchar(max) NOT NULL,
    [FilterType] nvarchar(max) NOT NULL,
    [FilterOrder] int NOT NULL
);
GO

CREATE TABLE dbo.Config_LevelKeyedAggregates (
    [KeyedAggregateKey] int IDENTITY(1,1) PRIMARY KEY,
    [LevelKey] int NOT NULL,
    [DisplayName] nvarchar(max) NOT NULL,
    [KeyFieldName] nvarchar(max) NOT NULL,
    [Value1FieldName] nvarchar(max) NOT NULL,
    [Value1Label] nvarchar(max) NOT NULL,
    [Value2FieldName] nvarchar(max) NOT NULL,
    [Value2Label] nvarchar(max) NOT NULL,
    [AlertCondition] nvarchar(max) NOT NULL,
    [AlertIfAnyFail] bit NOT NULL,
    [AlertColor] nvarchar(max) NOT NULL,
    [Priority] int NOT NULL,
    [ShowAlertDot] bit NOT NULL,
    [ShowOkDot] bit NOT NULL,
    [ShowOnDetail] bit NOT NULL,
    [AggregateOrder] int NOT NULL,
    [FieldBType] nvarchar(max) NOT NULL,
    [FixedValue] nvarchar(max) NULL
);
GO

CREATE TABLE dbo.Config_LevelMeasureVisibility (
    [VisibilityKey] int IDENTITY(1,1) PRIMARY KEY,
    [LevelKey] int NOT NULL,
    [MeasureKey] int NOT NULL,
    [ShowOnTile] bit NOT NULL,
    [ShowOnTooltip] bit NOT NULL,
    [ShowInList] bit NOT NULL
);
GO

CREATE TABLE dbo.Config_LevelSideStructureFields (
    [SideFieldKey] int IDENTITY(1,1) PRIMARY KEY,
    [SideStructureKey] int NOT NULL,
    [FieldName] nvarchar(max) NOT NULL,
    [DisplayName] nvarchar(max) NOT NULL,
    [FieldOrder] int NOT NULL,
    [ShowInTable] bit NOT NULL,
    [SourceSchemaName] nvarchar(max) NULL,
    [SourceTableName] nvarchar(max) NULL
);
GO

CREATE TABLE dbo.Config_LevelSideStructureJoins (
    [SideJoinKey] int IDENTITY(1,1) PRIMARY KEY,
    [SideStructureKey] int NOT NULL,
    [JoinSchemaName] nvarchar(max) NOT NULL,
    [JoinTableName] nvarchar(max) NOT NULL,
    [ParentExpression] nvarchar(max) NOT NULL,
    [ChildExpression] nvarchar(max) NOT NULL,
    [JoinOrder] int NOT NULL
);
GO

CREATE TABLE dbo.Config_LevelSideStructures (
    [SideStructureKey] int IDENTITY(1,1) PRIMARY KEY,
    [LevelKey] int NOT NULL,
    [DisplayName] nvarchar(max) NOT NULL,
    [SchemaName] nvarchar(max) NOT NULL,
    [TableName] nvarchar(max) NOT NULL,
    [ParentLinkField] nvarchar(max) NOT NULL,
    [ParentKeyField] nvarchar(max) NOT NULL,
    [ParentSideStructureKey] int NULL,
    [DisplayOrder] int NOT NULL,
    [IsCollapsible] bit NOT NULL
);
GO

CREATE TABLE dbo.Config_Licence (
    [LicenceKey] int IDENTITY(1,1) PRIMARY KEY,
    [LoadedDate] datetime2 NOT NULL,
    [LicenceContent] nvarchar(max) NOT NULL
);
GO

CREATE TABLE dbo.Config_SelfRegistrations (
    [RegistrationKey] int IDENTITY(1,1) PRIMARY KEY,
    [UserKey] int NOT NULL,
    [CompanyName] nvarchar(200) NOT NULL,
    [ContactName] nvarchar(200) NOT NULL,
    [RegisteredAtUtc] datetime2 NOT NULL,
    [RegistrationMethod] nvarchar(20) NOT NULL DEFAULT N'Web'
);
GO

CREATE TABLE dbo.Config_SnapshotDefinitions (
    [SnapshotKey] int IDENTITY(1,1) PRIMARY KEY,
    [TemplateKey] int NOT NULL,
    [LevelKey] int NOT NULL,
    [SnapshotCode] nvarchar(max) NOT NULL,
    [Name] nvarchar(max) NOT NULL,
    [Description] nvarchar(max) NULL,
    [Frequency] nvarchar(max) NOT NULL,
    [DayReference] nvarchar(max) NOT NULL,
    [IsActive] bit NOT NULL,
    [HistoryEnabled] bit NOT NULL,
    [LastCapturedAt] datetime2 NULL,
    [CreatedAt] datetime2 NOT NULL,
    [CreatedBy] nvarchar(max) NULL
);
GO

CREATE TABLE dbo.Config_SnapshotFields (
    [FieldKey] int IDENTITY(1,1) PRIMARY KEY,
    [SnapshotKey] int NOT NULL,
    [FieldExpression] nvarchar(max) NOT NULL
);
GO

CREATE TABLE dbo.Config_SnapshotRevisions (
    [RevisionKey] int IDENTITY(1,1) PRIMARY KEY,
    [SnapshotKey] int NOT NULL,
    [RevisionNumber] int NOT NULL,
    [CapturedAt] datetime2 NOT NULL,
    [RowCount] int NOT NULL,
    [CapturedBy] nvarchar(max) NULL
);
GO

CREATE TABLE dbo.Config_TemplateLevelFields (
    [FieldKey] int IDENTITY(1,1) PRIMARY KEY,
    [LevelKey] int NOT NULL,
    [FieldName] nvarchar(max) NOT NULL,
    [DisplayName] nvarchar(max) NOT NULL,
    [ShowOnTile] bit NOT NULL,
    [ShowOnTooltip] bit NOT NULL,
    [ShowInList] bit NOT NULL,
    [FieldOrder] int NOT NULL,
    [DisplayStyle] nvarchar(max) NOT NULL,
    [IsTitleField1] bit NOT NULL,
    [IsTitleField2] bit NOT NULL,
    [IsSubtitleField] bit NOT NULL,
    [NumberFormat] nvarchar(max) NOT NULL
);
GO

CREATE TABLE dbo.Config_TemplateLevelRelationships (
    [RelationshipKey] int IDENTITY(1,1) PRIMARY KEY,
    [LevelKey] int NOT NULL,
    [ParentFieldExpression] nvarchar(max) NOT NULL,
    [ChildFieldExpression] nvarchar(max) NOT NULL,
    [JoinOrder] int NOT NULL
);
GO

CREATE TABLE dbo.Config_TemplateLevels (
    [LevelKey] int IDENTITY(1,1) PRIMARY KEY,
    [TemplateKey] int NOT NULL,
    [TableName] nvarchar(max) NOT NULL,
    [SchemaName] nvarchar(max) NOT NULL,
    [DisplayName] nvarchar(max) NOT NULL,
    [LevelOrder] int NOT NULL,
    [ShowTitleLabel] bit NOT NULL,
    [DataSourceKey] int NULL,
    [DefaultFieldDisplayStyle] nvarchar(max) NOT NULL,
    [PrimaryKeyField] nvarchar(max) NOT NULL
);
GO

CREATE TABLE dbo.Config_TemplateMeasures (
    [MeasureKey] int IDENTITY(1,1) PRIMARY KEY,
    [TemplateKey] int NOT NULL,
    [SourceLevelKey] int NOT NULL,
    [FieldName] nvarchar(max) NOT NULL,
    [DisplayName] nvarchar(max) NOT NULL,
    [AggregationType] nvarchar(20) NOT NULL DEFAULT N'Average',
    [MeasureOrder] int NOT NULL,
    [FillColor] nvarchar(20) NOT NULL DEFAULT N'#4CAF50',
    [DisplayStyle] nvarchar(20) NOT NULL DEFAULT N'',
    [ShowAsFill] bit NOT NULL,
    [PairedFieldName] nvarchar(max) NULL
);
GO

CREATE TABLE dbo.Config_TemplateSharing (
    [SharingKey] int IDENTITY(1,1) PRIMARY KEY,
    [TemplateKey] int NOT NULL,
    [SharedWithUserKey] int NOT NULL
);
GO

CREATE TABLE dbo.Config_TileNotes (
    [NoteKey] int IDENTITY(1,1) PRIMARY KEY,
    [TemplateKey] int NOT NULL,
    [LevelKey] int NOT NULL,
    [RecordKey] nvarchar(max) NOT NULL,
    [NoteText] nvarchar(max) NOT NULL,
    [UserKey] int NOT NULL,
    [CreatedDate] datetime2 NOT NULL,
    [ExpiryDate] datetime2 NOT NULL
);
GO

CREATE TABLE dbo.Config_TrendSavedSearches (
    [SavedSearchKey] int IDENTITY(1,1) PRIMARY KEY,
    [SavedSearchName] nvarchar(200) NOT NULL,
    [SourceType] nvarchar(20) NOT NULL,
    [DatasetKey] int NULL,
    [SheetKey] int NULL,
    [SnapshotKey] int NULL,
    [AnalysisMode] nvarchar(20) NOT NULL,
    [FiltersJson] nvarchar(max) NULL,
    [DateFrom] datetime2 NULL,
    [DateTo] datetime2 NULL,
    [MeasuresJson] nvarchar(max) NOT NULL,
    [RevisionLimit] int NOT NULL,
    [DateFilterField] nvarchar(50) NOT NULL,
    [ChartType] nvarchar(50) NOT NULL,
    [GraphTitle] nvarchar(max) NULL,
    [CompareByColumn] nvarchar(200) NULL,
    [CompareGroupByColumn] nvarchar(200) NULL,
    [CompareRevisionNumber] int NULL,
    [CreatedByUserKey] int NOT NULL,
    [CreatedDate] datetime2 NOT NULL
);
GO

CREATE TABLE dbo.Config_UserFilterPreferences (
    [PreferenceKey] int IDENTITY(1,1) PRIMARY KEY,
    [UserKey] int NOT NULL,
    [TemplateKey] int NOT NULL,
    [LevelKey] int NOT NULL,
    [FilterKey] int NOT NULL,
    [Value] nvarchar(max) NULL,
    [ValueTo] nvarchar(max) NULL
);
GO

CREATE TABLE dbo.Config_UserPreferences (
    [PreferenceKey] int IDENTITY(1,1) PRIMARY KEY,
    [UserKey] int NOT NULL,
    [Theme] nvarchar(max) NOT NULL,
    [TileSize] int NULL,
    [ManhattanSize] int NULL,
    [ManhattanMode] bit NOT NULL,
    [ProgressMode] nvarchar(max) NOT NULL,
    [ColourPalette] nvarchar(max) NOT NULL,
    [TileHoverLift] bit NULL,
    [TileHoverHighlight] bit NULL,
    [CustomBgColor] nvarchar(max) NULL,
    [CustomTileColor] nvarchar(max) NULL,
    [BackgroundGrid] bit NOT NULL
);
GO

CREATE TABLE dbo.Config_UserTemplatePreferences (
    [PreferenceKey] int IDENTITY(1,1) PRIMARY KEY,
    [UserKey] int NOT NULL,
    [TemplateKey] int NOT NULL
);
GO

CREATE TABLE dbo.Config_Users (
    [UserKey] int IDENTITY(1,1) PRIMARY KEY,
    [Username] nvarchar(max) NOT NULL,
    [PasswordHash] nvarchar(max) NOT NULL,
    [IsEnabled] bit NOT NULL,
    [IsAdmin] bit NOT NULL,
    [IsPowerUser] bit NOT NULL,
    [CreatedDate] datetime2 NOT NULL,
    [LoginAttempts] int NOT NULL,
    [IsLocked] bit NOT NULL,
    [MustChangePassword] bit NOT NULL,
    [LastPasswordChanged] datetime2 NULL,
    [LockoutUntil] datetime2 NULL
);
GO

CREATE SEQUENCE dbo.Seq_DatasetCode AS INT START WITH 1 INCREMENT BY 1;
GO

CREATE SEQUENCE dbo.Seq_SnapshotCode AS INT START WITH 1 INCREMENT BY 1;
GO

INSERT INTO dbo.Config_Users ([Username], [PasswordHash], [IsAdmin], [IsPowerUser], [IsEnabled], [IsLocked], [MustChangePassword], [LoginAttempts], [CreatedDate])
VALUES (N'admin', N'PLACEHOLDER', 1, 0, 1, 0, 0, 0, SYSUTCDATETIME());
GO

INSERT INTO dbo.Config_AppSettings ([TileHoverHighlight], [AllowSelfRegistration], [ReadOnlyDesignerMode], [SetupCompleted], [BodyFont], [MonoFont], [PasswordExpiryDays], [SessionTimeoutMinutes], [TileHoverLift], [InstallId], [InstalledAtUtc], [LicenceGraceState])
VALUES (0, 0, 0, 0, N'Outfit', N'DM Mono', 365, 30, 1, N'', '0001-01-01', N'');
GO
