/*
 * Backs an admin page that edits the detail layout of one template level: its ordered sections,
 * the fields placed in rows inside each section, and whether side-structure fields show in the
 * table. Initialization loads the level list, the earlier levels that already have a layout, and
 * the current sections. After that, each edit saves through ConfigService and then reloads the
 * sections from it instead of patching the list in place. The section and field forms work on
 * fresh copies held in editingSection and editingField. Deletes take two steps: a Delete method
 * stores a closure in deleteAction, and ConfirmDelete runs it.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using VisualNavigator.Auth;
using VisualNavigator.ConfigModels;
using VisualNavigator.Services;
namespace VisualNavigator.Components.Pages.Admin;

public partial class TemplateLevelDetailLayout
{
    /// <summary>
    /// Passed back to the page designer by GoBack; a value of 0 or less returns to the plain
    /// designer address.
    /// </summary>
    [SupplyParameterFromQuery(Name = "returnExpanded")] public int ReturnExpanded { get; set; }
    [Parameter] public int TemplateKey { get; set; }
    [Parameter] public int LevelKey { get; set; }

    [Inject] AppAuthStateProvider AuthState { get; set; } = default!;
    [Inject] NavigationManager Navigation { get; set; } = default!;
    [Inject] ConfigService ConfigService { get; set; } = default!;
	[Inject] SchemaService SchemaService { get; set; } = default!;
	[Inject] TooltipTextService TooltipTextSvc { get; set; } = default!;

    /// <summary>
    /// Starts true so the page reads as loading until OnInitializedAsync finishes.
    /// </summary>
    bool isLoading = true;
    bool showSectionForm = false;
    bool showFieldForm = false;
    bool showDeleteConfirm = false;
    bool showCopyConfirm = false;
    bool isSaving = false;
    bool isLoadingColumns = false;
    string formError = "";
    string deleteConfirmMessage = "";
    string deleteError = "";
    string copyError = "";
    string listMessage = "";
    string levelName = "";
    string copyFromLevelName = "";
    /// <summary>
    /// A value of 0 means no copy source is chosen, and InitiateCopy then does nothing; ConfirmCopy
    /// resets it to 0.
    /// </summary>
    int copyFromLevelKey = 0;
    int copyPreviewSectionCount = 0;
    int copyPreviewFieldCount = 0;
    int dataSourceKey = 0;
    /// <summary>
    /// Set by AddFieldToSection and EditField to the section that the open field form belongs to.
    /// </summary>
    int currentSectionKey = 0;
    /// <summary>
    /// Pending delete closure, built by DeleteSection or DeleteField and cleared after
    /// ConfirmDelete runs it.
    /// </summary>
    Func<Task>? deleteAction;

    /// <summary>
    /// Levels ordered before the current one that already have a detail layout; these are the copy
    /// sources offered by InitiateCopy.
    /// </summary>
    List<ConfigTemplateLevel> parentLevelsWithLayouts = new();
    List<ConfigLevelDetailSection> sections = new();
	List<ConfigLevelSideStructure> sideStructures = new();
    /// <summary>
    /// Holds the current level and the levels before it. LoadColumnsForLevel searches only this
    /// list.
    /// </summary>
    List<ConfigTemplateLevel> allLevels = new();
    List<ColumnInfo> availableColumns = new();

    ConfigLevelDetailSection editingSection = new();
    ConfigLevelDetailSectionField editingField = new();

    protected override async Task OnInitializedAsync()
    {
 		// Tooltip text is loaded before any other work starts.
 		await TooltipTextSvc.EnsureLoadedAsync();
      
        var template = await ConfigService.GetTemplateAsync(TemplateKey);
        // If the template is missing, dataSourceKey becomes 0, and that 0 is later passed to
        // SchemaService.
        dataSourceKey = template?.DataSourceKey ?? 0;

        var level = await ConfigService.GetTemplateLevelAsync(LevelKey);
        levelName = level?.DisplayName ?? "Unknown Level";

        var allLevelsList = await ConfigService.GetTemplateLevelsAsync(TemplateKey);
        // If LevelKey is not in the list, the order falls back to 0, so only levels with a
        // LevelOrder of 0 or less qualify below.
        var currentLevelOrder = allLevelsList.FirstOrDefault(l => l.LevelKey == LevelKey)?.LevelOrder ?? 0;
        // Example: with orders 1, 2 and 3 and a current order of 2, allLevels holds the levels at
        // 1 and 2, while the parent loop checks only 1.
        allLevels = allLevelsList.Where(l => l.LevelOrder <= currentLevelOrder).OrderBy(l => l.LevelOrder).ToList();

        parentLevelsWithLayouts = new();
        foreach (var parentLevel in allLevelsList.Where(l => l.LevelOrder < currentLevelOrder).OrderBy(l => l.LevelOrder))
        {
            // Makes one awaited check per earlier level, in ascending order.
            if (await ConfigService.LevelHasDetailLayoutAsync(parentLevel.LevelKey))
                parentLevelsWithLayouts.Add(parentLevel);
        }

        sections = await ConfigService.GetLevelDetailSectionsAsync(LevelKey);
        sideStructures = await ConfigService.GetLevelSideStructuresAsync(LevelKey);
        isLoading = false;
    }

    async Task InitiateCopy()
    {
        if (copyFromLevelKey == 0) return;
        var parentSections = await ConfigService.GetLevelDetailSectionsAsync(copyFromLevelKey);
        copyFromLevelName = parentLevelsWithLayouts.FirstOrDefault(l => l.LevelKey == copyFromLevelKey)?.DisplayName ?? "";
        copyPreviewSectionCount = parentSections.Count;
        // Example: two sections with 3 and 4 fields give a preview of 2 sections and 7 fields.
        copyPreviewFieldCount = parentSections.Sum(s => s.Fields.Count);
        copyError = "";
        showCopyConfirm = true;
    }

    async Task ConfirmCopy()
    {
		// The preview above is always available; the read-only check applies only when the copy is
		// confirmed.
		if (AuthState.IsDesignerReadOnly) { copyError = "Read-only mode is enabled — changes cannot be saved."; return; }
        isSaving = true;
        await ConfigService.CopyDetailLayoutFromParentAsync(copyFromLevelKey, LevelKey);
        sections = await ConfigService.GetLevelDetailSectionsAsync(LevelKey);
        copyFromLevelKey = 0;
        isSaving = false;
        showCopyConfirm = false;
    }

    /// <summary>
    /// The new section's order is the current count plus one, so with three sections it gets order
    /// 4.
    /// </summary>
    void AddSection() { editingSection = new() { LevelKey = LevelKey, SectionOrder = sections.Count + 1 }; formError = ""; showSectionForm = true; }
    /// <summary>
    /// Copies the values, so typing in the form leaves the listed section unchanged until it is
    /// saved and reloaded.
    /// </summary>
    void EditSection(ConfigLevelDetailSection ds) { editingSection = new() { SectionKey = ds.SectionKey, LevelKey = ds.LevelKey, SectionTitle = ds.SectionTitle, SectionOrder = ds.SectionOrder }; formError = ""; showSectionForm = true; }

    async Task SaveSection()
    {
		if (AuthState.IsDesignerReadOnly) { formError = "Read-only mode is enabled — changes cannot be saved."; return; }
        if (string.IsNullOrWhiteSpace(editingSection.SectionTitle)) { formError = "Please enter a section title."; return; }
        isSaving = true;
        formError = "";
        await ConfigService.SaveLevelDetailSectionAsync(editingSection);
        sections = await ConfigService.GetLevelDetailSectionsAsync(LevelKey);
        isSaving = false;
        showSectionForm = false;
    }

    void DeleteSection(ConfigLevelDetailSection ds)
    {
        // The closure captures ds, so the key that gets deleted is fixed when the dialog opens.
        deleteConfirmMessage = $"Are you sure you want to delete the \"{ds.SectionTitle}\" section and all its fields?";
        deleteError = "";
        deleteAction = async () =>
        {
            await ConfigService.DeleteLevelDetailSectionAsync(ds.SectionKey);
            sections = await ConfigService.GetLevelDetailSectionsAsync(LevelKey);
        };
        showDeleteConfirm = true;
    }

	async Task MoveSection(ConfigLevelDetailSection ds, int direction)
	{
		if (AuthState.IsDesignerReadOnly) { listMessage = "Read-only mode is enabled — changes cannot be saved."; return; }
		listMessage = "";
		// A direction of -1 moves the section up and +1 moves it down. Example: moving order 2
		// with -1 finds order 1, then sets that one to 2 and this one to 1. If no section holds
		// the target order, nothing changes.
		var swap = sections.FirstOrDefault(s => s.SectionOrder == ds.SectionOrder + direction);
		if (swap == null) return;
		swap.SectionOrder -= direction; ds.SectionOrder += direction;
		await ConfigService.SaveLevelDetailSectionAsync(swap);
		await ConfigService.SaveLevelDetailSectionAsync(ds);
		sections = await ConfigService.GetLevelDetailSectionsAsync(LevelKey);
	}
    void AddFieldToSection(ConfigLevelDetailSection ds)
    {
        currentSectionKey = ds.SectionKey;

        // An empty section starts at row 1.
        var lastRowInSection = ds.Fields.Any()
            ? ds.Fields.Max(f => f.RowNumber)
            : 1;

        // Start a new row if the last row is full, otherwise append to the same row
        var nextRow = lastRowInSection;
        if (ds.Fields.Any())
        {
            // Example: a last row with widths 50 and 50 totals 100, so the new field goes to the
            // next row; with 50 alone it stays on the same row.
            var rowUsed = ds.Fields.Where(f => f.RowNumber == lastRowInSection).Sum(f => f.ColumnWidthPercent);
            nextRow = (rowUsed >= 100) ? lastRowInSection + 1 : lastRowInSection;
        }

        editingField = new()
        {
            SectionKey = ds.SectionKey,
            FieldOrder = ds.Fields.Count + 1,
            RowNumber = nextRow,
            ColumnWidthPercent = 100,
            RowSpan = 1
        };
        // The column list is cleared here and filled again once a source level is picked through
        // OnSourceLevelChanged.
        availableColumns = new();
        formError = "";
        showFieldForm = true;
    }

    async Task EditField(ConfigLevelDetailSectionField field)
	{
		currentSectionKey = field.SectionKey;
		editingField = new()
		{
			SectionFieldKey = field.SectionFieldKey,
			SectionKey = field.SectionKey,
			SourceLevelKey = field.SourceLevelKey,
			FieldName = field.FieldName,
			DisplayName = field.DisplayName,
			FieldOrder = field.FieldOrder,
			RowNumber = field.RowNumber,
			ColumnWidthPercent = field.ColumnWidthPercent,
			RowSpan = field.RowSpan
		};
		formError = "";
		// Columns are loaded only when a source level is set, so the field dropdown can show the
		// saved field.
		if (field.SourceLevelKey > 0)
			await LoadColumnsForLevel(field.SourceLevelKey);
		showFieldForm = true;
	}

    async Task OnSourceLevelChanged(ChangeEventArgs e)
    {
        // A value that is not numeric is ignored. The field and display name are cleared because
        // they came from the previous level's columns.
        if (int.TryParse(e.Value?.ToString(), out var levelKey))
        {
            editingField.SourceLevelKey = levelKey;
            editingField.FieldName = "";
            editingField.DisplayName = "";
            await LoadColumnsForLevel(levelKey);
        }
    }

	async Task ToggleSideFieldVisibility(ConfigLevelSideStructureField field, bool show)
	{
		if (AuthState.IsDesignerReadOnly) { listMessage = "Read-only mode is enabled — changes cannot be saved."; return; }
		
		// Sets the flag on the object already shown and saves it; no reload follows.
		field.ShowInTable = show;
		await ConfigService.SaveSideStructureFieldAsync(field);
	}
	
	async Task LoadColumnsForLevel(int levelKey)
	{
		isLoadingColumns = true;
		// If the level is not in allLevels, availableColumns keeps its earlier contents.
		var level = allLevels.FirstOrDefault(l => l.LevelKey == levelKey);
		if (level != null)
		{
			availableColumns = await SchemaService.GetColumnsAsync(dataSourceKey, level.SchemaName, level.TableName);

			var computedFields = await ConfigService.GetLevelComputedFieldsAsync(levelKey);
			// Computed fields are appended after the table columns in FieldOrder, marked with the
			// data type "computed" and using their alias as the column name.
			foreach (var computed in computedFields.OrderBy(c => c.FieldOrder))
			{
				availableColumns.Add(new ColumnInfo
				{
					ColumnName = computed.FieldAlias,
					DataType = "computed",
					DisplayLabel = computed.DisplayName
				});
			}
		}
		isLoadingColumns = false;
	}

    void OnFieldSelected(ChangeEventArgs e)
    {
        var fieldName = e.Value?.ToString() ?? "";
        editingField.FieldName = fieldName;
        // A display name is filled in only when it is empty, so a typed name survives picking a
        // different field. The column label is tried first, then a name derived from the field.
        if (string.IsNullOrEmpty(editingField.DisplayName))
        {
            var col = availableColumns.FirstOrDefault(c => c.ColumnName == fieldName);
            editingField.DisplayName = !string.IsNullOrEmpty(col?.DisplayLabel) ? col.DisplayLabel : DisplayNameHelper.ToDisplayName(fieldName);
        }
    }

    void OnRowNumberChanged(ChangeEventArgs e)
    {
        // Values that are not numeric, or below 1, are ignored and the previous row stays.
        if (int.TryParse(e.Value?.ToString(), out var row) && row >= 1)
            editingField.RowNumber = row;
    }

    void OnWidthChanged(ChangeEventArgs e)
    {
        // Any parsed integer is accepted here; the row total is checked in SaveField.
        if (int.TryParse(e.Value?.ToString(), out var width))
            editingField.ColumnWidthPercent = width;
    }

    void OnRowSpanChanged(ChangeEventArgs e)
    {
        if (int.TryParse(e.Value?.ToString(), out var span) && span >= 1)
            editingField.RowSpan = span;
    }

    async Task SaveField()
    {
		if (AuthState.IsDesignerReadOnly) { formError = "Read-only mode is enabled — changes cannot be saved."; return; }

        // Checks run in order, and the first one that fails sets formError and stops the save.
        if (editingField.SourceLevelKey == 0) { formError = "Please select a source level."; return; }
        if (string.IsNullOrWhiteSpace(editingField.FieldName)) { formError = "Please select a field."; return; }
        if (string.IsNullOrWhiteSpace(editingField.DisplayName)) { formError = "Please enter a display name."; return; }
        // A row total above 100 blocks the save; exactly 100 is allowed.
        if (rowUsedPercent > 100) { formError = $"Row {editingField.RowNumber} would exceed 100%. Adjust the width."; return; }

        isSaving = true;
        formError = "";
        await ConfigService.SaveSectionFieldAsync(editingField);
        sections = await ConfigService.GetLevelDetailSectionsAsync(LevelKey);
        isSaving = false;
        showFieldForm = false;
    }

	void DeleteField(ConfigLevelDetailSectionField field)
	{
		deleteConfirmMessage = $"Are you sure you want to delete the \"{field.DisplayName}\" field?";
		deleteError = "";
		deleteAction = async () =>
		{
			await ConfigService.DeleteSectionFieldAsync(field.SectionFieldKey);
			sections = await ConfigService.GetLevelDetailSectionsAsync(LevelKey);
		};
		showDeleteConfirm = true;
	}

	async Task MoveField(ConfigLevelDetailSection section, int index, int direction)
	{
		if (AuthState.IsDesignerReadOnly) { listMessage = "Read-only mode is enabled — changes cannot be saved."; return; }
		listMessage = "";
		var fields = GetOrderedFields(section);
		var targetIndex = index + direction;
		// The index is the field's position in the ordered list. Moving past either end does
		// nothing.
		if (targetIndex < 0 || targetIndex >= fields.Count) return;
		var current = fields[index];
		var other = fields[targetIndex];
		(current.RowNumber, other.RowNumber) = (other.RowNumber, current.RowNumber);
		(current.FieldOrder, other.FieldOrder) = (other.FieldOrder, current.FieldOrder);
		await ConfigService.SaveSectionFieldAsync(current);
		await ConfigService.SaveSectionFieldAsync(other);
		sections = await ConfigService.GetLevelDetailSectionsAsync(LevelKey);
	}

    async Task ConfirmDelete()
    {
		// Deleting is only checked for read-only mode here, so the dialog still opens, shows the
		// error and stays open.
		if (AuthState.IsDesignerReadOnly) { deleteError = "Read-only mode is enabled — changes cannot be saved."; return; }
        if (deleteAction is not null) await deleteAction();
        showDeleteConfirm = false;
        deleteAction = null;
    }

    /// <summary>
    /// The editing objects are kept; the next Add or Edit call replaces them.
    /// </summary>
    void CancelForms() { showSectionForm = false; showFieldForm = false; formError = ""; }

    void GoBack() => Navigation.NavigateTo(
    ReturnExpanded > 0
        ? $"/admin/pagedesigner?expanded={ReturnExpanded}"
        : "/admin/pagedesigner");
}
