/*
 * Fixed tooltip text for admin screens, grouped by the controls it describes: field-row buttons,
 * field import and validation, display-option info icons, template card icons and dataset action
 * icons. Each value is a const, so C# copies the text into every assembly that references it at
 * compile time, and a change only takes effect after those assemblies are rebuilt.
 */
namespace VisualNavigator.ConfigModels;

public static class AdminTooltips
{
    /// <summary>
    /// The up and down arrows change only the field's display order within the list; they do not
    /// change the field itself.
    /// </summary>
    public const string OrderArrowUp = "Move this field up in the display order.";
    public const string OrderArrowDown = "Move this field down in the display order.";
    public const string EditField = "Edit this field's display name and layout options.";
    /// <summary>
    /// Deleting a field affects only the template level's configuration, as opposed to
    /// DeleteDataset, which removes the uploaded data.
    /// </summary>
    public const string DeleteField = "Remove this field from the template level. Does not affect the underlying data source.";

    /// <summary>
    /// Import only adds fields, while validation only flags missing ones; neither text promises to
    /// remove configured fields.
    /// </summary>
    public const string ImportFields = "Read column names from the data source and add them as fields automatically. Existing fields are not removed.";
    public const string ValidateFields = "Check that all configured fields still exist in the data source. Any missing fields will be flagged.";

    /// <summary>
    /// The three Show flags cover three separate views (tiles, hover popups and list or table
    /// mode), and each is described independently of the others.
    /// </summary>
    public const string InfoShowOnTile = "Controls whether this field appears as a labelled value on dashboard tiles. Fields not ticked are hidden from tile view.";
    public const string InfoShowOnTooltip = "Fields ticked here appear in the popup shown when a user hovers over a tile.";
    public const string InfoShowInList = "Determines if this field is visible when the dashboard switches to list or table view.";
    /// <summary>
    /// One field row holds two radios, one for the tile heading and one for the subtitle.
    /// </summary>
    public const string InfoTileTitle = "The left radio sets the primary heading on each tile. The right radio sets an optional secondary subtitle below it.";
    public const string InfoFieldStyle = "Overrides the display layout for this individual field. 'Level setting' means the level-wide default applies.";

    // Template card action icons
    public const string EditTemplate = "Edit this template's name, description and settings.";
    /// <summary>
    /// Levels are the template's drill-down hierarchy, which is separate from the template's own
    /// settings edited through EditTemplate.
    /// </summary>
    public const string TemplateLevels = "Configure the data levels (drill-down hierarchy) for this template.";
    public const string CopyTemplate = "Create a copy of this template, optionally including its indicators, filters and aggregates.";
    public const string SetDefault = "Make this the default template shown when users first open the dashboard.";
    /// <summary>
    /// PublishTemplate and UnpublishTemplate are opposite actions; unpublishing hides the template
    /// without deleting it, unlike DeleteTemplate.
    /// </summary>
    public const string PublishTemplate = "Publish this template so it becomes visible to users.";
    public const string UnpublishTemplate = "Hide this template from users without deleting it.";
    public const string DeleteTemplate = "Permanently delete this template and all its configured levels and fields.";

    // Dataset action icons
    public const string DownloadTemplate = "Download the Excel upload template for this dataset.";
    /// <summary>
    /// DownloadTemplate and UploadData form a round trip: the downloaded Excel template is filled
    /// in and uploaded back into the same dataset.
    /// </summary>
    public const string UploadData = "Upload a completed Excel workbook to load data into this dataset.";
    public const string DataStructure = "View and manage the column structure of this dataset.";
    public const string GenerateTemplate = "Auto-generate a dashboard template from this dataset's columns.";
    public const string DataHistory = "View previous data uploads and revision history for this dataset.";
    public const string DeleteDataset = "Permanently delete this dataset and all uploaded data.";
}
