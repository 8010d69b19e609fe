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
    [IsCollapsible] bit NOT NULL,
    [OmitAbsoluteFilters] nvarchar(max) NULL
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

-- One row per help-tip key that the pages ask for; the texts are written on Admin → Tooltip text.
INSERT INTO dbo.Config_AdminTooltips ([TooltipKey], [PageGroup], [Description], [TooltipText]) VALUES
(N'AD_ConfigureAggregates', N'AD', N'AD_ConfigureAggregates', N''),
(N'AD_ConfigureAnalysis', N'AD', N'AD_ConfigureAnalysis', N''),
(N'AD_ConfigureComputed', N'AD', N'AD_ConfigureComputed', N''),
(N'AD_ConfigureFilters', N'AD', N'AD_ConfigureFilters', N''),
(N'AD_ConfigureIndicators', N'AD', N'AD_ConfigureIndicators', N''),
(N'AD_ConfigureMeasures', N'AD', N'AD_ConfigureMeasures', N''),
(N'AD_InfoAnalysis', N'AD', N'AD_InfoAnalysis', N''),
(N'AD_InfoComputed', N'AD', N'AD_InfoComputed', N''),
(N'CF_AddComputedField', N'CF', N'CF_AddComputedField', N''),
(N'CopyTemplate', N'General', N'CopyTemplate', N''),
(N'DL_AddDataset', N'DL', N'DL_AddDataset', N''),
(N'DS_AddDataSource', N'DS', N'DS_AddDataSource', N''),
(N'DS_DeleteDataSource', N'DS', N'DS_DeleteDataSource', N''),
(N'DS_EditDataSource', N'DS', N'DS_EditDataSource', N''),
(N'DS_InfoAuth', N'DS', N'DS_InfoAuth', N''),
(N'DS_TestConnection', N'DS', N'DS_TestConnection', N''),
(N'DS_ValidateDataSource', N'DS', N'DS_ValidateDataSource', N''),
(N'DataHistory', N'General', N'DataHistory', N''),
(N'DataStructure', N'General', N'DataStructure', N''),
(N'DeleteDataset', N'General', N'DeleteDataset', N''),
(N'DeleteField', N'General', N'DeleteField', N''),
(N'DeleteTemplate', N'General', N'DeleteTemplate', N''),
(N'DownloadTemplate', N'General', N'DownloadTemplate', N''),
(N'ENT_RestartService', N'ENT', N'ENT_RestartService', N''),
(N'ENT_Save', N'ENT', N'ENT_Save', N''),
(N'ENT_TestConnection', N'ENT', N'ENT_TestConnection', N''),
(N'EditDataset', N'General', N'EditDataset', N''),
(N'EditField', N'General', N'EditField', N''),
(N'EditTemplate', N'General', N'EditTemplate', N''),
(N'GRP_AddGroup', N'GRP', N'GRP_AddGroup', N''),
(N'GRP_DeleteGroup', N'GRP', N'GRP_DeleteGroup', N''),
(N'GRP_EditGroup', N'GRP', N'GRP_EditGroup', N''),
(N'GRP_ManageDashboards', N'GRP', N'GRP_ManageDashboards', N''),
(N'GRP_ManageUsers', N'GRP', N'GRP_ManageUsers', N''),
(N'GenerateTemplate', N'General', N'GenerateTemplate', N''),
(N'ImportFields', N'General', N'ImportFields', N''),
(N'InfoFieldStyle', N'General', N'InfoFieldStyle', N''),
(N'InfoShowInList', N'General', N'InfoShowInList', N''),
(N'InfoShowOnTile', N'General', N'InfoShowOnTile', N''),
(N'InfoShowOnTooltip', N'General', N'InfoShowOnTooltip', N''),
(N'InfoTileTitle', N'General', N'InfoTileTitle', N''),
(N'LCF_DeleteField', N'LCF', N'LCF_DeleteField', N''),
(N'LCF_EditField', N'LCF', N'LCF_EditField', N''),
(N'LCF_InfoExpression', N'LCF', N'LCF_InfoExpression', N''),
(N'LIC_UploadLicence', N'LIC', N'LIC_UploadLicence', N''),
(N'Nav_Back', N'Nav', N'Nav_Back', N''),
(N'OrderArrowDown', N'General', N'OrderArrowDown', N''),
(N'OrderArrowUp', N'General', N'OrderArrowUp', N''),
(N'PD_DesignLayout', N'PD', N'PD_DesignLayout', N''),
(N'PublishTemplate', N'General', N'PublishTemplate', N''),
(N'SNAP_AddSnapshot', N'SNAP', N'SNAP_AddSnapshot', N''),
(N'SS_EditSnapshot', N'SS', N'SS_EditSnapshot', N''),
(N'SS_InfoActive', N'SS', N'SS_InfoActive', N''),
(N'SS_InfoSchedule', N'SS', N'SS_InfoSchedule', N''),
(N'SS_RunNow', N'SS', N'SS_RunNow', N''),
(N'SS_ShowHistory', N'SS', N'SS_ShowHistory', N''),
(N'SetDefault', N'General', N'SetDefault', N''),
(N'TDL_AddField', N'TDL', N'TDL_AddField', N''),
(N'TDL_AddSection', N'TDL', N'TDL_AddSection', N''),
(N'TDL_CopyLayout', N'TDL', N'TDL_CopyLayout', N''),
(N'TDL_DeleteField', N'TDL', N'TDL_DeleteField', N''),
(N'TDL_DeleteSection', N'TDL', N'TDL_DeleteSection', N''),
(N'TDL_EditField', N'TDL', N'TDL_EditField', N''),
(N'TDL_EditSection', N'TDL', N'TDL_EditSection', N''),
(N'TDL_InfoRow', N'TDL', N'TDL_InfoRow', N''),
(N'TDL_InfoShow', N'TDL', N'TDL_InfoShow', N''),
(N'TDL_InfoSourceLevel', N'TDL', N'TDL_InfoSourceLevel', N''),
(N'TDL_InfoSpan', N'TDL', N'TDL_InfoSpan', N''),
(N'TDL_InfoWidth', N'TDL', N'TDL_InfoWidth', N''),
(N'TDL_MoveFieldDown', N'TDL', N'TDL_MoveFieldDown', N''),
(N'TDL_MoveFieldUp', N'TDL', N'TDL_MoveFieldUp', N''),
(N'TDL_MoveSectionDown', N'TDL', N'TDL_MoveSectionDown', N''),
(N'TDL_MoveSectionUp', N'TDL', N'TDL_MoveSectionUp', N''),
(N'TF_DeleteFilter', N'TF', N'TF_DeleteFilter', N''),
(N'TF_EditFilter', N'TF', N'TF_EditFilter', N''),
(N'TF_InfoFilterType', N'TF', N'TF_InfoFilterType', N''),
(N'TF_MoveDown', N'TF', N'TF_MoveDown', N''),
(N'TF_MoveUp', N'TF', N'TF_MoveUp', N''),
(N'TI_DeleteIndicator', N'TI', N'TI_DeleteIndicator', N''),
(N'TI_EditIndicator', N'TI', N'TI_EditIndicator', N''),
(N'TI_InfoColour', N'TI', N'TI_InfoColour', N''),
(N'TI_InfoCondition', N'TI', N'TI_InfoCondition', N''),
(N'TJ_DeleteJoin', N'TJ', N'TJ_DeleteJoin', N''),
(N'TJ_EditJoin', N'TJ', N'TJ_EditJoin', N''),
(N'TJ_InfoChildField', N'TJ', N'TJ_InfoChildField', N''),
(N'TJ_InfoParentField', N'TJ', N'TJ_InfoParentField', N''),
(N'TKA_DeleteAggregate', N'TKA', N'TKA_DeleteAggregate', N''),
(N'TKA_EditAggregate', N'TKA', N'TKA_EditAggregate', N''),
(N'TKA_InfoChecks', N'TKA', N'TKA_InfoChecks', N''),
(N'TKA_InfoClearDot', N'TKA', N'TKA_InfoClearDot', N''),
(N'TKA_InfoDetail', N'TKA', N'TKA_InfoDetail', N''),
(N'TKA_InfoPriority', N'TKA', N'TKA_InfoPriority', N''),
(N'TKA_InfoTrigger', N'TKA', N'TKA_InfoTrigger', N''),
(N'TKA_InfoWarningDot', N'TKA', N'TKA_InfoWarningDot', N''),
(N'TKA_MoveDown', N'TKA', N'TKA_MoveDown', N''),
(N'TKA_MoveUp', N'TKA', N'TKA_MoveUp', N''),
(N'TLA_AddAggregate', N'TLA', N'TLA_AddAggregate', N''),
(N'TLA_DeleteAggregate', N'TLA', N'TLA_DeleteAggregate', N''),
(N'TLA_EditAggregate', N'TLA', N'TLA_EditAggregate', N''),
(N'TLA_InfoFillColour', N'TLA', N'TLA_InfoFillColour', N''),
(N'TLA_InfoShowAsFill', N'TLA', N'TLA_InfoShowAsFill', N''),
(N'TLA_InfoShowInList', N'TLA', N'TLA_InfoShowInList', N''),
(N'TLA_InfoShowOnTile', N'TLA', N'TLA_InfoShowOnTile', N''),
(N'TLA_InfoShowOnTooltip', N'TLA', N'TLA_InfoShowOnTooltip', N''),
(N'TLF_AddFilter', N'TLF', N'TLF_AddFilter', N''),
(N'TLI_AddIndicator', N'TLI', N'TLI_AddIndicator', N''),
(N'TLJ_AddJoin', N'TLJ', N'TLJ_AddJoin', N''),
(N'TLKA_Cancel', N'TLKA', N'TLKA_Cancel', N''),
(N'TLKA_Save', N'TLKA', N'TLKA_Save', N''),
(N'TL_AddLevel', N'TL', N'TL_AddLevel', N''),
(N'TL_ConfigureFields', N'TL', N'TL_ConfigureFields', N''),
(N'TL_ConfigureJoins', N'TL', N'TL_ConfigureJoins', N''),
(N'TL_ConfigureSideStructures', N'TL', N'TL_ConfigureSideStructures', N''),
(N'TL_DeleteLevel', N'TL', N'TL_DeleteLevel', N''),
(N'TL_EditLevel', N'TL', N'TL_EditLevel', N''),
(N'TL_InfoFields', N'TL', N'TL_InfoFields', N''),
(N'TL_InfoJoins', N'TL', N'TL_InfoJoins', N''),
(N'TL_InfoSideStructures', N'TL', N'TL_InfoSideStructures', N''),
(N'TL_InfoTile', N'TL', N'TL_InfoTile', N''),
(N'TL_InfoTooltip', N'TL', N'TL_InfoTooltip', N''),
(N'TL_MoveDown', N'TL', N'TL_MoveDown', N''),
(N'TL_MoveUp', N'TL', N'TL_MoveUp', N''),
(N'TM_AddMeasure', N'TM', N'TM_AddMeasure', N''),
(N'TM_DeleteMeasure', N'TM', N'TM_DeleteMeasure', N''),
(N'TM_EditMeasure', N'TM', N'TM_EditMeasure', N''),
(N'TM_InfoFill', N'TM', N'TM_InfoFill', N''),
(N'TM_InfoType', N'TM', N'TM_InfoType', N''),
(N'TN_DeleteNote', N'TN', N'TN_DeleteNote', N''),
(N'TSSF_DeleteField', N'TSSF', N'TSSF_DeleteField', N''),
(N'TSSF_ImportFields', N'TSSF', N'TSSF_ImportFields', N''),
(N'TSSF_ImportFromJoin', N'TSSF', N'TSSF_ImportFromJoin', N''),
(N'TSSF_InfoShow', N'TSSF', N'TSSF_InfoShow', N''),
(N'TSSJ_AddJoin', N'TSSJ', N'TSSJ_AddJoin', N''),
(N'TSSJ_DeleteJoin', N'TSSJ', N'TSSJ_DeleteJoin', N''),
(N'TSSJ_EditJoin', N'TSSJ', N'TSSJ_EditJoin', N''),
(N'TSSJ_InfoChildExpression', N'TSSJ', N'TSSJ_InfoChildExpression', N''),
(N'TSSJ_InfoParentExpression', N'TSSJ', N'TSSJ_InfoParentExpression', N''),
(N'TSS_AddSideStructure', N'TSS', N'TSS_AddSideStructure', N''),
(N'TSS_ConfigureFields', N'TSS', N'TSS_ConfigureFields', N''),
(N'TSS_ConfigureJoins', N'TSS', N'TSS_ConfigureJoins', N''),
(N'TSS_DeleteStructure', N'TSS', N'TSS_DeleteStructure', N''),
(N'TSS_EditStructure', N'TSS', N'TSS_EditStructure', N''),
(N'TSS_InfoCollapsible', N'TSS', N'TSS_InfoCollapsible', N''),
(N'TSS_InfoParent', N'TSS', N'TSS_InfoParent', N''),
(N'TSS_InfoParentLink', N'TSS', N'TSS_InfoParentLink', N''),
(N'TemplateLevels', N'General', N'TemplateLevels', N''),
(N'Templates_AddTemplate', N'Templates', N'Templates_AddTemplate', N''),
(N'Templates_InfoDefault', N'Templates', N'Templates_InfoDefault', N''),
(N'Templates_InfoPublic', N'Templates', N'Templates_InfoPublic', N''),
(N'Templates_InfoPublished', N'Templates', N'Templates_InfoPublished', N''),
(N'USR_DeleteUser', N'USR', N'USR_DeleteUser', N''),
(N'USR_EditUser', N'USR', N'USR_EditUser', N''),
(N'USR_InfoAdmin', N'USR', N'USR_InfoAdmin', N''),
(N'USR_InfoDesigner', N'USR', N'USR_InfoDesigner', N''),
(N'USR_InfoEnabled', N'USR', N'USR_InfoEnabled', N''),
(N'USR_InfoLocked', N'USR', N'USR_InfoLocked', N''),
(N'USR_ResetPassword', N'USR', N'USR_ResetPassword', N''),
(N'UnpublishTemplate', N'General', N'UnpublishTemplate', N''),
(N'UploadData', N'General', N'UploadData', N''),
(N'Users_AddUser', N'Users', N'Users_AddUser', N''),
(N'ValidateFields', N'General', N'ValidateFields', N'');
GO
