/*
 * Code-behind for an admin page that lists, adds, edits and deletes the joins attached to one side
 * structure. OnInitializedAsync resolves the template's data source key, its home dataset code, a
 * dataset-name lookup, the structure's schema and table, and the current joins. AddNew and
 * EditJoin fill editingJoin and then call LoadTables, which fetches the tables and columns for the
 * form's pickers. SaveJoin and ConfirmDelete write through ConfigService, refuse in read-only
 * designer mode, and reload the joins after writing. Flags such as showForm, showDeleteConfirm and
 * isSaving decide what the markup shows.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using VisualNavigator.Auth;
using VisualNavigator.ConfigModels;
using VisualNavigator.Services;

namespace VisualNavigator.Components.Pages.Admin;

[Authorize(Policy = "DesignerAccess")]
[Route("/admin/templates/{TemplateKey:int}/levels/{LevelKey:int}/sidestructures/{SideStructureKey:int}/joins")]
public partial class TemplateLevelSideStructureJoins : ComponentBase
{
    [Parameter] public int TemplateKey { get; set; }
    [Parameter] public int LevelKey { get; set; }
    [Parameter] public int SideStructureKey { get; set; }

    [Inject] private AppAuthStateProvider AuthState { get; set; } = null!;
    [Inject] private NavigationManager Navigation { get; set; } = null!;
    [Inject] private ConfigService ConfigService { get; set; } = null!;
    [Inject] private SchemaService SchemaService { get; set; } = null!;
    [Inject] private TooltipTextService TooltipTextSvc { get; set; } = null!;

    private bool isLoading = true;
    private List<ConfigLevelSideStructureJoin> joins = new();
    private List<string> availableTables = new();
    private List<ColumnInfo> parentColumns = new();
    private List<ColumnInfo> joinColumns = new();

    private ConfigLevelSideStructureJoin editingJoin = new();
    private bool isLoadingTables;
    private bool showForm;
    private bool showDeleteConfirm;
    private bool isSaving;
    private ConfigLevelSideStructureJoin? deletingJoin;

    private string structureName = string.Empty;
    private string structureSchemaName = "dbo";
    private string structureTableName = string.Empty;
    private string formError = string.Empty;
    private string deleteError = string.Empty;
    private int dataSourceKey;

    /// <summary>
    /// Renders the info marker for a tooltip key; when the service has no text for the key, nothing
    /// is rendered.
    /// </summary>
    private RenderFragment InfoIcon(string key) => builder =>
    {
        var text = TooltipTextSvc.Get(key);
        if (string.IsNullOrEmpty(text)) { return; }
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", "admin-th-info");
        builder.AddAttribute(2, "data-info", text);
        builder.AddContent(3, "ⓘ");
        builder.CloseElement();
    };

    private string tableSearchText = string.Empty;
    private bool showHistoryTables;
    private bool onlyHomeDataset = true;
    private string? homeDatasetCode;
    private Dictionary<string, string> datasetNameLookup =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Recomputed on each read from the search text and toggles; with onlyHomeDataset off, null is
    /// passed so no home-dataset filter applies.
    /// </summary>
    private List<TableGroup> FilteredTableGroups =>
        SchemaService.GroupAndFilterTables(
            availableTables, tableSearchText, showHistoryTables,
            onlyHomeDataset ? homeDatasetCode : null, datasetNameLookup);

    protected override async Task OnInitializedAsync()
    {
        await TooltipTextSvc.EnsureLoadedAsync();
        var template = await ConfigService.GetTemplateAsync(TemplateKey);
        // A missing template leaves dataSourceKey at 0, which later lookups receive unchanged.
        dataSourceKey = template?.DataSourceKey ?? 0;
        var homeDataset = await ConfigService.GetDatasetByDataSourceKeyAsync(dataSourceKey);
        homeDatasetCode = homeDataset?.DatasetCode;
        var allDatasets = await ConfigService.GetAllDatasetsAsync();
        // Because keys ignore case, two dataset codes differing only by case make ToDictionary
        // throw.
        datasetNameLookup = allDatasets.ToDictionary(
            d => d.DatasetCode, d => d.Name, StringComparer.OrdinalIgnoreCase);
        var structure = await ConfigService.GetSideStructureAsync(SideStructureKey);
        structureName = structure?.DisplayName ?? "Unknown Structure";
        structureSchemaName = structure?.SchemaName ?? "dbo";
        // An empty table name here makes LoadTables skip loading parent columns.
        structureTableName = structure?.TableName ?? string.Empty;
        joins = await ConfigService.GetSideStructureJoinsAsync(SideStructureKey);
        isLoading = false;
    }

    private async Task LoadTables()
    {
        isLoadingTables = true;
        // Clearing the search means each opening of the form starts unfiltered by text.
        tableSearchText = string.Empty;
        availableTables = await SchemaService.GetTablesAsync(dataSourceKey);
        if (!string.IsNullOrEmpty(structureTableName))
        {
            parentColumns = await SchemaService.GetColumnsAsync(dataSourceKey, structureSchemaName, structureTableName);
        }
        // The filter starts on for a new join, or when the table name begins with the home code
        // plus underscore, e.g. code "ABC" and table "ABC_Orders"; a join on another dataset's
        // table opens with it off. This depends on editingJoin being set before LoadTables runs.
        onlyHomeDataset = homeDatasetCode != null &&
            (string.IsNullOrEmpty(editingJoin.JoinTableName) ||
             editingJoin.JoinTableName.StartsWith(homeDatasetCode + "_",
                 StringComparison.OrdinalIgnoreCase));
        isLoadingTables = false;
    }

    private async Task OnJoinTableSelected(ChangeEventArgs e)
    {
        var selected = e.Value?.ToString() ?? string.Empty;
        if (string.IsNullOrEmpty(selected)) { return; }
        // The value is "schema.table"; splitting at the first dot only keeps later dots in the
        // table, e.g. "dbo.A.B" gives schema "dbo" and table "A.B". A value without a dot changes
        // nothing.
        var parts = selected.Split('.', 2);
        if (parts.Length == 2)
        {
            editingJoin.JoinSchemaName = parts[0];
            editingJoin.JoinTableName = parts[1];
            joinColumns = await SchemaService.GetColumnsAsync(dataSourceKey, editingJoin.JoinSchemaName, editingJoin.JoinTableName);
        }
    }

    private async Task AddNew()
    {
        // JoinOrder defaults to one past the current count, e.g. three joins give 4.
        editingJoin = new ConfigLevelSideStructureJoin { SideStructureKey = SideStructureKey, JoinSchemaName = "dbo", JoinOrder = joins.Count + 1 };
        formError = string.Empty;
        // Drops columns from an earlier table until a new one is chosen.
        joinColumns = new();
        await LoadTables();
        showForm = true;
    }

    private async Task EditJoin(ConfigLevelSideStructureJoin j)
    {
        // Copies field by field so form edits do not alter the listed join.
        editingJoin = new ConfigLevelSideStructureJoin
        {
            SideJoinKey = j.SideJoinKey,
            SideStructureKey = j.SideStructureKey,
            JoinSchemaName = j.JoinSchemaName,
            JoinTableName = j.JoinTableName,
            ParentExpression = j.ParentExpression,
            ChildExpression = j.ChildExpression,
            JoinOrder = j.JoinOrder
        };
        formError = string.Empty;
        await LoadTables();
        // LoadTables loads only the parent structure's columns, so the join table's columns are
        // fetched here.
        if (!string.IsNullOrEmpty(j.JoinTableName))
        {
            joinColumns = await SchemaService.GetColumnsAsync(dataSourceKey, j.JoinSchemaName, j.JoinTableName);
        }
        showForm = true;
    }

    private void DeleteJoin(ConfigLevelSideStructureJoin j)
    {
        // Only records the target and opens the confirmation; ConfirmDelete does the deletion.
        deletingJoin = j;
        deleteError = string.Empty;
        showDeleteConfirm = true;
    }

    private async Task ConfirmDelete()
    {
        // On read-only the dialog stays open with the error shown.
        if (AuthState.IsDesignerReadOnly)
        {
            deleteError = "Read-only mode is enabled — changes cannot be saved.";
            return;
        }
        if (deletingJoin != null)
        {
            await ConfigService.DeleteSideStructureJoinAsync(deletingJoin.SideJoinKey);
            joins = await ConfigService.GetSideStructureJoinsAsync(SideStructureKey);
        }
        showDeleteConfirm = false;
    }

    private async Task SaveJoin()
    {
        // Checks stop at the first failure, so one message shows at a time.
        if (AuthState.IsDesignerReadOnly)
        {
            formError = "Read-only mode is enabled — changes cannot be saved.";
            return;
        }
        if (string.IsNullOrWhiteSpace(editingJoin.JoinTableName))
        {
            formError = "Please select a join table.";
            return;
        }
        if (string.IsNullOrWhiteSpace(editingJoin.ParentExpression))
        {
            formError = "Please enter the parent expression.";
            return;
        }
        if (string.IsNullOrWhiteSpace(editingJoin.ChildExpression))
        {
            formError = "Please enter the child expression.";
            return;
        }
        isSaving = true;
        formError = string.Empty;
        await ConfigService.SaveSideStructureJoinAsync(editingJoin);
        // Reloads from the service instead of patching the local list.
        joins = await ConfigService.GetSideStructureJoinsAsync(SideStructureKey);
        isSaving = false;
        showForm = false;
    }

    private void CancelForm()
    {
        showForm = false;
        // editingJoin and column lists stay as they are; the next AddNew or EditJoin replaces
        // them.
        formError = string.Empty;
    }

    /// <summary>
    /// Returns to the side-structure list for the same template and level.
    /// </summary>
    private void GoBack() =>
        Navigation.NavigateTo($"/admin/templates/{TemplateKey}/levels/{LevelKey}/sidestructures");
}
