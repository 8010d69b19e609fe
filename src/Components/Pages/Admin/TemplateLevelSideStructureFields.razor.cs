/*
 * Renders an admin page that lists the configured fields of one side structure and lets a designer
 * import, relabel, hide and delete them. OnInitializedAsync loads the template's data source key,
 * the structure's schema and table, its fields and its joins, and BuildRenderTree draws everything
 * from that shared state. Imports read column lists through SchemaService, either for the
 * structure's own table or for a joined table picked in a modal, and append only columns that are
 * not configured yet. Handlers that change data save through ConfigService; imports and deletes
 * then reload the field list, while inline edits change the loaded field objects in place. Every
 * handler that writes checks the read-only designer flag first and shows a message instead of
 * saving.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using VisualNavigator.Auth;
using VisualNavigator.ConfigModels;
using VisualNavigator.Services;

namespace VisualNavigator.Components.Pages.Admin;

/// <summary>
/// Route keys are ints. TemplateKey selects the data source, SideStructureKey selects the structure
/// and its fields, and LevelKey is used only to build the Back link. The policy guards the route,
/// and BuildRenderTree still checks login and designer access itself.
/// </summary>
[Authorize(Policy = "DesignerAccess")]
[Route("/admin/templates/{TemplateKey:int}/levels/{LevelKey:int}/sidestructures/{SideStructureKey:int}/fields")]
public class TemplateLevelSideStructureFields : ComponentBase, IDisposable
{
    [Parameter] public int TemplateKey { get; set; }
    [Parameter] public int LevelKey { get; set; }
    [Parameter] public int SideStructureKey { get; set; }

    [Inject] private AppAuthStateProvider AuthState { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private ConfigService ConfigService { get; set; } = default!;
    [Inject] private SchemaService SchemaService { get; set; } = default!;
    [Inject] private TooltipTextService TooltipTextSvc { get; set; } = default!;

    /// <summary>
    /// Set by Dispose and checked after the 1.5-second delays in the inline edit handlers, so they
    /// stop re-rendering a component that has been removed.
    /// </summary>
    private bool _disposed;
    /// <summary>
    /// Starts true so the first render shows "Loading..." rather than the empty-list message before
    /// OnInitializedAsync has filled fields.
    /// </summary>
    private bool isLoading = true;
    /// <summary>
    /// True while an import is saving. It disables both import buttons and changes their labels.
    /// </summary>
    private bool isImporting;
    private bool isLoadingJoinColumns;
    /// <summary>
    /// Chooses the CSS class for importMessage (form-success or login-error). The read-only
    /// warnings from inline edits set it to false as well.
    /// </summary>
    private bool importSuccess;
    private bool showImportFromJoin;
    private bool showDeleteConfirm;
    /// <summary>
    /// SideFieldKey of the row that shows the green tick after an inline save. Setting it to 0
    /// clears the tick.
    /// </summary>
    private int savedFieldKey;
    private string structureName = string.Empty;
    private string structureSchemaName = "dbo";
    /// <summary>
    /// Empty when the structure is not found, and ImportFields then returns without doing anything.
    /// It is also shown, faded, as the implied source of fields that have no SourceTableName.
    /// </summary>
    private string structureTableName = string.Empty;
    private string importMessage = string.Empty;
    private string deleteError = string.Empty;

    private List<ConfigLevelSideStructureField> fields = new();
    private List<ConfigLevelSideStructureJoin> joins = new();
    /// <summary>
    /// Columns of the selected joined table, minus those already imported from that table. The
    /// modal's Import button saves exactly this list.
    /// </summary>
    private List<ColumnInfo> joinColumns = new();

    /// <summary>
    /// Null until a valid option is chosen. OnJoinTableSelected compares it by reference to detect
    /// that a newer selection replaced the one it is loading.
    /// </summary>
    private ConfigLevelSideStructureJoin? selectedJoin;
    private ConfigLevelSideStructureField? deletingField;
    /// <summary>
    /// Stays 0 when the template is not found. It is passed to every SchemaService.GetColumnsAsync
    /// call.
    /// </summary>
    private int dataSourceKey;

    /// <summary>
    /// Builds a fragment that renders nothing when the tooltip text for the key is null or empty.
    /// Otherwise it renders a span whose data-info attribute carries the text. Its sequence numbers
    /// are local to this fragment.
    /// </summary>
    private RenderFragment InfoIcon(string key) => builder =>
    {
        var text = TooltipTextSvc.Get(key);
        if (string.IsNullOrEmpty(text)) return;
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", "admin-th-info");
        builder.AddAttribute(2, "data-info", text);
        builder.AddContent(3, "ⓘ");
        builder.CloseElement();
    };

    /// <summary>
    /// Each sequence number is fixed to one source position so the renderer can match frames
    /// between renders. The row loop reuses 65 to 101 for every field.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Side Structure Fields")));
        builder.CloseComponent();

        // Users who are not logged in, or who lack designer access, get only an Access Denied box
        // and a login button. Nothing else is built.
        if (!AuthState.IsLoggedIn || !AuthState.HasDesignerAccess)
        {
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "login-container");
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "login-box");
            builder.AddMarkupContent(7, "<h2>Access Denied</h2>\n");
            builder.OpenElement(8, "button");
            builder.AddAttribute(9, "class", "login-btn");
            builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Navigation.NavigateTo("/login")));
            builder.AddContent(11, "Go to Login");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            return;
        }

        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "admin-container");
        // The banner only informs the user. The blocking is done inside each saving handler.
        if (AuthState.IsDesignerReadOnly)
        {
            builder.AddMarkupContent(14, "<div class=\"admin-readonly-banner\">View only — read-only Designer mode is enabled. Changes cannot be saved.</div>");
        }

        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "admin-page-header");
        builder.OpenElement(17, "div");
        builder.OpenElement(18, "h2");
        builder.AddContent(19, structureName);
        builder.AddMarkupContent(20, " — Fields");
        builder.CloseElement();
        builder.AddMarkupContent(21, "\n");
        builder.AddMarkupContent(22, "<p class=\"admin-welcome\">Configure which fields appear in the side structure table and how they are labelled</p>");
        builder.CloseElement();
        builder.AddMarkupContent(23, "\n");
        builder.OpenElement(24, "div");
        builder.OpenElement(25, "button");
        builder.AddAttribute(26, "class", "admin-btn");
        builder.AddAttribute(27, "data-tooltip", TooltipTextSvc.Get("TSSF_ImportFields"));
        builder.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ImportFields));
        builder.AddAttribute(29, "disabled", isImporting);
        builder.AddContent(30, isImporting ? "Importing..." : "⬇ Import Fields from Table");
        builder.CloseElement();
        // The joined-table import button is rendered only when the structure has at least one
        // join.
        if (joins.Count > 0)
        {
            builder.OpenElement(31, "button");
            builder.AddAttribute(32, "class", "admin-btn");
            builder.AddAttribute(33, "data-tooltip", TooltipTextSvc.Get("TSSF_ImportFromJoin"));
            builder.AddAttribute(34, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenImportFromJoin));
            builder.AddAttribute(35, "disabled", isImporting);
            builder.AddAttribute(36, "style", "margin-left:0.5rem;");
            builder.AddMarkupContent(37, "\n⬇ Import Fields from Joined Table\n");
            builder.CloseElement();
        }
        builder.OpenElement(38, "button");
        builder.AddAttribute(39, "class", "admin-btn-secondary");
        builder.AddAttribute(40, "data-tooltip", TooltipTextSvc.Get("Nav_Back"));
        builder.AddAttribute(41, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoBack));
        builder.AddMarkupContent(42, "← Back");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // One message area is shared by both imports and by the read-only warnings raised from
        // inline edits.
        if (!string.IsNullOrEmpty(importMessage))
        {
            builder.OpenElement(43, "div");
            builder.AddAttribute(44, "class", importSuccess ? "form-success" : "login-error");
            builder.AddContent(45, importMessage);
            builder.CloseElement();
        }

        // Loading takes priority over the empty message, and the table is drawn only when at least
        // one field exists.
        if (isLoading)
        {
            builder.AddMarkupContent(46, "<p>Loading...</p>");
        }
        else if (fields.Count == 0)
        {
            builder.AddMarkupContent(47, "<div class=\"admin-empty\"><p>No fields configured yet. Click Import Fields from Table to get started.</p></div>");
        }
        else
        {
            builder.OpenElement(48, "div");
            builder.AddAttribute(49, "class", "admin-table");
            builder.OpenElement(50, "table");
            builder.OpenElement(51, "thead");
            builder.OpenElement(52, "tr");
            builder.AddMarkupContent(53, "<th>Order</th>\n");
            builder.AddMarkupContent(54, "<th>Source Table</th>\n");
            builder.AddMarkupContent(55, "<th>Field Name</th>\n");
            builder.AddMarkupContent(56, "<th>Display Name</th>\n");
            builder.OpenElement(57, "th");
            builder.AddAttribute(58, "style", "text-align:center;");
            builder.AddContent(59, "Show ");
            builder.AddContent(60, InfoIcon("TSSF_InfoShow"));
            builder.CloseElement();
            builder.AddMarkupContent(61, "\n");
            builder.AddMarkupContent(62, "<th>Actions</th>");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(63, "\n");
            builder.OpenElement(64, "tbody");
            // Rows are sorted by FieldOrder only at render time. The fields list itself keeps the
            // order it was loaded in.
            foreach (var f in fields.OrderBy(f => f.FieldOrder))
            {
                builder.OpenElement(65, "tr");
                // Fields with ShowInTable off remain listed but are drawn at half opacity.
                builder.AddAttribute(66, "style", f.ShowInTable ? string.Empty : "opacity:0.5;");
                builder.OpenElement(67, "td");
                builder.AddContent(68, f.FieldOrder);
                builder.CloseElement();
                builder.AddMarkupContent(69, "\n");
                builder.OpenElement(70, "td");
                builder.AddAttribute(71, "style", "font-size:0.85rem; color:#888;");
                // A blank SourceTableName marks a field from the structure's own table, which is
                // what ImportFields saves. The structure's table name is shown in faded italics.
                if (string.IsNullOrWhiteSpace(f.SourceTableName))
                {
                    builder.OpenElement(72, "span");
                    builder.AddAttribute(73, "style", "color:#bbb; font-style:italic;");
                    builder.AddContent(74, structureTableName);
                    builder.CloseElement();
                }
                else
                {
                    builder.AddContent(75, f.SourceTableName);
                }
                builder.CloseElement();
                builder.AddMarkupContent(76, "\n");
                builder.OpenElement(77, "td");
                builder.AddAttribute(78, "style", "font-size:0.85rem; color:#555;");
                builder.AddContent(79, f.FieldName);
                builder.CloseElement();
                builder.AddMarkupContent(80, "\n");
                builder.OpenElement(81, "td");
                builder.OpenElement(82, "input");
                builder.AddAttribute(83, "type", "text");
                builder.AddAttribute(84, "value", f.DisplayName);
                // The change event fires after the input loses focus. A null value becomes an
                // empty string, which InlineUpdateDisplayName ignores.
                builder.AddAttribute(85, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                    async e => await InlineUpdateDisplayName(f, e.Value?.ToString() ?? string.Empty)));
                builder.AddAttribute(86, "style", "width:100%; border:1px solid #d0d8e4; border-radius:4px; padding:0.3rem 0.5rem; font-size:0.85rem;");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(87, "\n");
                builder.OpenElement(88, "td");
                builder.AddAttribute(89, "style", "text-align:center;");
                builder.OpenElement(90, "input");
                builder.AddAttribute(91, "type", "checkbox");
                builder.AddAttribute(92, "checked", f.ShowInTable);
                // For a checkbox input, the change value arrives as a bool and is cast directly.
                builder.AddAttribute(93, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                    async e => await ToggleShowInTable(f, (bool)e.Value!)));
                builder.CloseElement();
                // Shows the tick only on the row whose key matches savedFieldKey, for 1.5 seconds
                // after a save.
                if (savedFieldKey == f.SideFieldKey)
                {
                    builder.AddMarkupContent(94, "<span style=\"color:#26b050; font-size:0.75rem; margin-left:4px;\">✓</span>");
                }
                builder.CloseElement();
                builder.AddMarkupContent(95, "\n");
                builder.OpenElement(96, "td");
                builder.OpenElement(97, "button");
                builder.AddAttribute(98, "class", "admin-btn-small admin-btn-danger");
                builder.AddAttribute(99, "data-tooltip", TooltipTextSvc.Get("TSSF_DeleteField"));
                // Only opens the confirmation modal. The deletion happens in ConfirmDelete.
                builder.AddAttribute(100, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteField(f)));
                builder.AddContent(101, "Delete");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        if (showImportFromJoin)
        {
            builder.OpenElement(102, "div");
            builder.AddAttribute(103, "class", "admin-modal-backdrop");
            builder.OpenElement(104, "div");
            builder.AddAttribute(105, "class", "admin-modal");
            builder.AddMarkupContent(106, "<h3>Import Fields from Joined Table</h3>\n\n");
            builder.OpenElement(107, "div");
            builder.AddAttribute(108, "class", "form-group");
            builder.AddMarkupContent(109, "<label>Joined Table</label>\n");
            builder.OpenElement(110, "select");
            // The first option has an empty value. Choosing it makes OnJoinTableSelected clear the
            // selection and the column list.
            builder.AddAttribute(111, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnJoinTableSelected));
            builder.AddAttribute(112, "style", "width:100%;");
            builder.OpenElement(113, "option");
            builder.AddAttribute(114, "value");
            builder.AddMarkupContent(115, "— Select joined table —");
            builder.CloseElement();
            foreach (var join in joins)
            {
                builder.OpenElement(116, "option");
                // The option value is the SideJoinKey, which OnJoinTableSelected parses back to an
                // int to find the join.
                builder.AddAttribute(117, "value", join.SideJoinKey);
                builder.AddContent(118, join.JoinSchemaName);
                builder.AddContent(119, ".");
                builder.AddContent(120, join.JoinTableName);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            if (isLoadingJoinColumns)
            {
                builder.AddMarkupContent(121, "<p style=\"font-size:0.85rem; color:#888;\">Loading columns...</p>");
            }
            else if (joinColumns.Count > 0)
            {
                builder.OpenElement(122, "p");
                builder.AddAttribute(123, "style", "font-size:0.85rem; color:#555; margin-bottom:0.5rem;");
                builder.AddContent(124, joinColumns.Count);
                builder.AddMarkupContent(125, " column(s) available — already-imported columns are excluded.\n");
                builder.CloseElement();
            }
            builder.OpenElement(126, "div");
            builder.AddAttribute(127, "class", "admin-modal-actions");
            builder.OpenElement(128, "button");
            builder.AddAttribute(129, "class", "admin-btn");
            builder.AddAttribute(130, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ImportFromJoin));
            // Import stays disabled until a join is chosen and at least one unimported column has
            // loaded.
            builder.AddAttribute(131, "disabled", isImporting || selectedJoin == null || joinColumns.Count == 0);
            builder.AddContent(132, isImporting ? "Importing..." : "Import");
            builder.CloseElement();
            builder.AddMarkupContent(133, "\n");
            builder.OpenElement(134, "button");
            builder.AddAttribute(135, "class", "admin-btn-secondary");
            // Cancel only hides the modal. The selection and columns are kept until
            // OpenImportFromJoin resets them.
            builder.AddAttribute(136, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => showImportFromJoin = false));
            builder.AddContent(137, "Cancel");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        if (showDeleteConfirm)
        {
            builder.OpenElement(138, "div");
            builder.AddAttribute(139, "class", "admin-modal-backdrop");
            builder.OpenElement(140, "div");
            builder.AddAttribute(141, "class", "admin-modal");
            builder.AddMarkupContent(142, "<h3>Delete Field</h3>\n");
            builder.OpenElement(143, "p");
            builder.AddContent(144, "Are you sure you want to delete ");
            builder.OpenElement(145, "strong");
            builder.AddContent(146, deletingField?.DisplayName);
            builder.CloseElement();
            builder.AddContent(147, "?");
            builder.CloseElement();
            // In this page, deleteError is set only by the read-only check in ConfirmDelete, so
            // the modal stays open to show it.
            if (!string.IsNullOrEmpty(deleteError))
            {
                builder.OpenElement(148, "div");
                builder.AddAttribute(149, "class", "login-error");
                builder.AddContent(150, deleteError);
                builder.CloseElement();
            }
            builder.OpenElement(151, "div");
            builder.AddAttribute(152, "class", "admin-modal-actions");
            builder.OpenElement(153, "button");
            builder.AddAttribute(154, "class", "admin-btn admin-btn-danger");
            builder.AddAttribute(155, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmDelete));
            builder.AddContent(156, "Delete");
            builder.CloseElement();
            builder.AddMarkupContent(157, "\n");
            builder.OpenElement(158, "button");
            builder.AddAttribute(159, "class", "admin-btn-secondary");
            builder.AddAttribute(160, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => showDeleteConfirm = false));
            builder.AddContent(161, "Cancel");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Loads data in a fixed order: tooltips, template, structure, fields, then joins. isLoading is
    /// cleared only after all of them have returned.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        // Loaded first so that InfoIcon and the data-tooltip attributes have text on the first
        // full render.
        await TooltipTextSvc.EnsureLoadedAsync();
        var template = await ConfigService.GetTemplateAsync(TemplateKey);
        dataSourceKey = template?.DataSourceKey ?? 0;
        var structure = await ConfigService.GetSideStructureAsync(SideStructureKey);
        // A missing structure falls back to "Unknown Structure", the "dbo" schema and an empty
        // table name. The empty name later disables ImportFields silently.
        structureName = structure?.DisplayName ?? "Unknown Structure";
        structureSchemaName = structure?.SchemaName ?? "dbo";
        structureTableName = structure?.TableName ?? string.Empty;
        fields = await ConfigService.GetSideStructureFieldsAsync(SideStructureKey);
        joins = await ConfigService.GetSideStructureJoinsAsync(SideStructureKey);
        isLoading = false;
    }

    /// <summary>
    /// Reads the columns of the structure's own table and saves each one not already configured as
    /// a visible field, with a generated display name. It then reloads the list and reports how
    /// many fields were added.
    /// </summary>
    private async Task ImportFields()
    {
        if (AuthState.IsDesignerReadOnly)
        {
            importMessage = "Read-only mode is enabled — changes cannot be saved.";
            importSuccess = false;
            return;
        }
        if (string.IsNullOrEmpty(structureTableName)) return;
        isImporting = true;
        importMessage = string.Empty;

        var columns = await SchemaService.GetColumnsAsync(dataSourceKey, structureSchemaName, structureTableName);
        // Names are compared case-insensitively. Every configured field, whatever table it came
        // from, blocks a column with the same name.
        var existingNames = fields.Select(f => f.FieldName.ToLower()).ToHashSet();
        var newFields = columns.Where(c => !existingNames.Contains(c.ColumnName.ToLower())).ToList();

        // New fields go after the current highest order. For example, with orders 1, 2 and 5,
        // three new columns get 6, 7 and 8; with no fields, numbering starts at 1.
        int order = fields.Any() ? fields.Max(f => f.FieldOrder) + 1 : 1;
        foreach (var col in newFields)
        {
            await ConfigService.SaveSideStructureFieldAsync(new ConfigLevelSideStructureField
            {
                SideStructureKey = SideStructureKey,
                FieldName = col.ColumnName,
                DisplayName = DisplayNameHelper.ToDisplayName(col.ColumnName),
                FieldOrder = order++,
                ShowInTable = true
            });
        }

        // Reloaded so that the new fields carry the keys assigned when they were saved.
        fields = await ConfigService.GetSideStructureFieldsAsync(SideStructureKey);
        importSuccess = newFields.Any();
        // Zero new columns gives the "nothing to import" error. One gives "1 field imported
        // successfully."; three give "3 fields imported successfully.".
        importMessage = !newFields.Any()
            ? "No new fields to import — all columns are already configured."
            : $"{newFields.Count} field{(newFields.Count != 1 ? "s" : "")} imported successfully.";
        isImporting = false;
    }

    /// <summary>
    /// Resets the join selection, the loaded columns and any earlier message before showing the
    /// modal, so a previous import's state does not carry over.
    /// </summary>
    private void OpenImportFromJoin()
    {
        selectedJoin = null;
        joinColumns = new();
        importMessage = string.Empty;
        showImportFromJoin = true;
    }

    /// <summary>
    /// Loads the chosen join's columns, excluding columns already imported from that join's table.
    /// It re-renders once before the query so "Loading columns..." appears while it waits.
    /// </summary>
    private async Task OnJoinTableSelected(ChangeEventArgs e)
    {
        joinColumns = new();
        selectedJoin = null;
        // The empty placeholder option, or any other non-numeric value, stops here with no join
        // selected.
        if (!int.TryParse(e.Value?.ToString(), out int joinKey)) return;
        selectedJoin = joins.FirstOrDefault(j => j.SideJoinKey == joinKey);
        if (selectedJoin == null) return;

        isLoadingJoinColumns = true;
        StateHasChanged();
        var join = selectedJoin;
        var columns = await SchemaService.GetColumnsAsync(dataSourceKey,
            join.JoinSchemaName, join.JoinTableName);
        // If the selection changed during the await, this result is discarded. The loading flag is
        // cleared only when nothing is selected now, because a newer call that found a join owns
        // the flag and will clear it.
        if (!ReferenceEquals(selectedJoin, join))
        {
            if (selectedJoin == null) isLoadingJoinColumns = false;
            return;
        }
        // Only fields whose SourceTableName exactly equals the join's table name are excluded.
        // Schema is not compared, and column names are compared case-insensitively.
        var existingNames = fields
            .Where(f => f.SourceTableName == selectedJoin.JoinTableName)
            .Select(f => f.FieldName.ToLower())
            .ToHashSet();
        joinColumns = columns.Where(c => !existingNames.Contains(c.ColumnName.ToLower())).ToList();
        isLoadingJoinColumns = false;
        StateHasChanged();
    }

    /// <summary>
    /// Saves every column in joinColumns as a visible field tagged with the join's schema and
    /// table. The modal closes before the saves start, and the list is reloaded afterwards.
    /// </summary>
    private async Task ImportFromJoin()
    {
        if (AuthState.IsDesignerReadOnly)
        {
            importMessage = "Read-only mode is enabled — changes cannot be saved.";
            importSuccess = false;
            return;
        }
        // Guards the same condition that disables the Import button in the modal.
        if (selectedJoin == null || !joinColumns.Any()) return;
        isImporting = true;
        showImportFromJoin = false;
        importMessage = string.Empty;

        // Uses the same ordering rule as ImportFields, so joined fields are appended after all
        // existing fields.
        int order = fields.Any() ? fields.Max(f => f.FieldOrder) + 1 : 1;
        foreach (var col in joinColumns)
        {
            await ConfigService.SaveSideStructureFieldAsync(new ConfigLevelSideStructureField
            {
                SideStructureKey = SideStructureKey,
                FieldName = col.ColumnName,
                DisplayName = DisplayNameHelper.ToDisplayName(col.ColumnName),
                FieldOrder = order++,
                ShowInTable = true,
                SourceSchemaName = selectedJoin.JoinSchemaName,
                SourceTableName = selectedJoin.JoinTableName
            });
        }

        fields = await ConfigService.GetSideStructureFieldsAsync(SideStructureKey);
        importSuccess = true;
        // Reports the joinColumns count, since every column in that list was saved, for example "2
        // fields imported from" followed by the table name.
        importMessage = $"{joinColumns.Count} field{(joinColumns.Count != 1 ? "s" : "")} imported from {selectedJoin.JoinTableName}.";
        isImporting = false;
    }

    /// <summary>
    /// Saves a new display name directly on the loaded field object and shows the tick on its row
    /// for 1.5 seconds.
    /// </summary>
    private async Task InlineUpdateDisplayName(ConfigLevelSideStructureField field, string newName)
    {
        if (AuthState.IsDesignerReadOnly)
        {
            importMessage = "Read-only mode is enabled — changes cannot be saved.";
            importSuccess = false;
            return;
        }
        // Blank names and unchanged names are ignored, so the input keeps the typed text but
        // nothing is saved.
        if (string.IsNullOrWhiteSpace(newName) || newName == field.DisplayName) return;
        // The field object is changed in place before the save, and the list is not reloaded.
        field.DisplayName = newName;
        await ConfigService.SaveSideStructureFieldAsync(field);
        savedFieldKey = field.SideFieldKey;
        StateHasChanged();
        // The delay keeps the tick visible. The _disposed check prevents re-rendering after the
        // user has left the page.
        await Task.Delay(1500);
        if (_disposed) return;
        savedFieldKey = 0;
        StateHasChanged();
    }

    /// <summary>
    /// Saves the checkbox state directly on the loaded field object. It uses the same tick and
    /// delay sequence as InlineUpdateDisplayName.
    /// </summary>
    private async Task ToggleShowInTable(ConfigLevelSideStructureField field, bool value)
    {
        if (AuthState.IsDesignerReadOnly)
        {
            importMessage = "Read-only mode is enabled — changes cannot be saved.";
            importSuccess = false;
            return;
        }
        field.ShowInTable = value;
        await ConfigService.SaveSideStructureFieldAsync(field);
        savedFieldKey = field.SideFieldKey;
        StateHasChanged();
        await Task.Delay(1500);
        if (_disposed) return;
        savedFieldKey = 0;
        StateHasChanged();
    }

    /// <summary>
    /// Remembers the field and clears any old error before the confirmation modal opens. Nothing is
    /// deleted yet.
    /// </summary>
    private void DeleteField(ConfigLevelSideStructureField field)
    {
        deletingField = field;
        deleteError = string.Empty;
        showDeleteConfirm = true;
    }

    /// <summary>
    /// Deletes the remembered field and reloads the list. In read-only mode it leaves the modal
    /// open and shows the error inside it.
    /// </summary>
    private async Task ConfirmDelete()
    {
        if (AuthState.IsDesignerReadOnly)
        {
            deleteError = "Read-only mode is enabled — changes cannot be saved.";
            return;
        }
        if (deletingField != null)
        {
            await ConfigService.DeleteSideStructureFieldAsync(deletingField.SideFieldKey);
            fields = await ConfigService.GetSideStructureFieldsAsync(SideStructureKey);
        }
        // The modal closes whether or not a field was remembered.
        showDeleteConfirm = false;
    }

    /// <summary>
    /// Goes back to the side structure list of the same template and level.
    /// </summary>
    private void GoBack()
    {
        Navigation.NavigateTo($"/admin/templates/{TemplateKey}/levels/{LevelKey}/sidestructures");
    }

    /// <summary>
    /// Only records the disposal. The pending delay tasks still finish, but they return before
    /// touching state.
    /// </summary>
    public void Dispose() => _disposed = true;
}
