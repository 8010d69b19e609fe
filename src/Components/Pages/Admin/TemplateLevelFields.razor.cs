/*
 * Renders a designer-only admin page for one template level, listing its configured fields and the
 * measures that reach it. Users can reorder fields, toggle where each field or measure appears,
 * pick primary and secondary tile titles, edit display settings, import columns from the level's
 * table, and check fields against that table. OnInitializedAsync loads the fields, measures and
 * measure-visibility rows once, and BuildRenderTree reads that state on every render. Every
 * handler that writes through ConfigService first checks read-only mode, then saves at once and
 * either changes the loaded objects in place or reloads the list. Edit dialogs work on copies, so
 * cancelling discards changes, and the brief saved ticks come from FlashFieldSaved and
 * FlashMeasureSaved, which stop changing state after Dispose.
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
/// Only users who meet the DesignerAccess policy reach the page. The route binds its two integer
/// segments to TemplateKey and LevelKey, and the int constraints mean non-numeric segments do not
/// match this route.
/// </summary>
[Authorize(Policy = "DesignerAccess")]
[Route("/admin/templates/{TemplateKey:int}/levels/{LevelKey:int}/fields")]
public class TemplateLevelFields : ComponentBase, IDisposable
{
    /// <summary>
    /// TemplateKey is used only to build the Back link. All loading and saving go by LevelKey, and
    /// the template whose levels and measures are read comes from the loaded level record, not from
    /// this parameter.
    /// </summary>
    [Parameter] public int TemplateKey { get; set; }
    [Parameter] public int LevelKey { get; set; }

    /// <summary>
    /// Markup for the small green tick shown beside a checkbox or radio for 1.5 seconds after its
    /// change is saved. It is written with AddMarkupContent, so it goes in as raw HTML rather than
    /// encoded text.
    /// </summary>
    private const string SavedTick = "<span style=\"color:#26b050; font-size:0.75rem; margin-left:4px;\">✓</span>";

    /// <summary>
    /// Each of the three show flags opens its own modal dialog. They are independent, so the render
    /// code checks each in turn and draws whichever are set.
    /// </summary>
    private bool showForm;
    private bool showMeasureForm;
    private bool showDeleteConfirm;
    /// <summary>
    /// isSaving is shared by the field and measure dialogs and disables their Save buttons while a
    /// save is awaited.
    /// </summary>
    private bool isSaving;
    private bool isImporting;
    private bool importSuccess;
    private bool isValidating;
    /// <summary>
    /// validationRun stays false until a validation completes, so the results box only appears
    /// after the user runs Validate Fields. It is cleared again at the start of each new run or
    /// when the data source lookup fails.
    /// </summary>
    private bool validationRun;
    /// <summary>
    /// Mirrors the loaded level's ShowTitleLabel so the checkbox renders from local state.
    /// ToggleShowTitleLabel keeps it and the level record in step.
    /// </summary>
    private bool showTitleLabel;
    private bool titleLabelSaved;
    /// <summary>
    /// Set by Dispose and read by the flash helpers after their delay, so a tick timer that
    /// outlives the page neither resets fields nor asks for a render.
    /// </summary>
    private bool _disposed;
    /// <summary>
    /// Starts true because Blazor can render while OnInitializedAsync is still awaiting. That first
    /// render then shows Loading... instead of the empty-table message.
    /// </summary>
    private bool isLoading = true;
    /// <summary>
    /// Together these name the one field cell that shows the saved tick. savedFieldKey is the
    /// field's key, and savedField is tile, tooltip, list, title1 or title2; 0 and empty mean no
    /// tick. Because they are single values, only one field cell shows a tick at a time.
    /// </summary>
    private int savedFieldKey;
    /// <summary>
    /// The measure counterpart, keyed by the visibility row's VisibilityKey rather than the measure
    /// key, with tile, tooltip or list as the column.
    /// </summary>
    private int savedMeasureVisKey;
    private string savedField = "";
    private string savedMeasureField = "";
    private List<ConfigTemplateLevelField> fields = new();
    private List<ConfigTemplateMeasure> measures = new();
    /// <summary>
    /// Visibility rows for this level keyed by measure key, as GetMeasureVis looks them up. It
    /// stays empty when no measure reaches the level and is replaced as a whole after each measure
    /// toggle.
    /// </summary>
    private Dictionary<int, ConfigLevelMeasureVisibility> measureVisibilities = new();
    /// <summary>
    /// The field dialog edits this copy, which EditField builds. It starts as a blank object so the
    /// dialog bindings have an instance before any field is chosen.
    /// </summary>
    private ConfigTemplateLevelField editingField = new();
    private ConfigTemplateMeasure? editingMeasure;
    /// <summary>
    /// Set by DeleteField and read by ConfirmDelete and by the confirmation text.
    /// </summary>
    private ConfigTemplateLevelField? deletingField;
    private ConfigTemplateLevel? currentLevel;
    private string levelName = "";
    private string tableName = "";
    private string schemaName = "";
    private string formError = "";
    private string importMessage = "";
    private string measureFormError = "";
    private string deleteError = "";
    /// <summary>
    /// Names of configured fields not found among the live table columns at the last check.
    /// ValidateFields and DeleteInvalidField fill it, and it is shown only while validationRun is
    /// true.
    /// </summary>
    private List<string> invalidFields = new();

    /// <summary>
    /// A "computed" field is one that lives only inside the tile configuration — it isn't a real
    /// database column and never appears in the live schema. Its name carries the "_cf_" prefix.
    /// </summary>
    private static bool IsComputedField(ConfigTemplateLevelField f)
        => f.FieldName.StartsWith("_cf_", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// AuthState supplies the login, designer-access and read-only flags that the render code and
    /// every saving handler check.
    /// </summary>
    [Inject] private AppAuthStateProvider AuthState { get; set; } = null!;
    [Inject] private NavigationManager Navigation { get; set; } = null!;
    [Inject] private ConfigService ConfigService { get; set; } = null!;
    [Inject] private SchemaService SchemaService { get; set; } = null!;
    [Inject] private TooltipTextService TooltipTextSvc { get; set; } = null!;

    /// <summary>
    /// Turns a stored display style into the Field Style column text. Null or empty means the item
    /// follows the level's setting, and twocol and stacked get their own labels. Every other value,
    /// including inline and any unknown string, shows as Inline. For example, twocol reads Two
    /// column, but Twocol reads Inline because the switch matches case exactly.
    /// </summary>
    private static string DisplayStyleLabel(string? style)
    {
        if (string.IsNullOrEmpty(style)) return "Level setting";
        return style switch
        {
            "twocol" => "Two column",
            "stacked" => "Stacked",
            _ => "Inline",
        };
    }

    /// <summary>
    /// Builds the whole page by hand. The integer in each builder call is a fixed sequence number
    /// that the renderer uses to match frames between renders, so each call site keeps its own
    /// number and rows in loops reuse the same numbers. The order is: title, access check, header
    /// buttons, status line, validation results, title options, the table, then any open dialogs.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The page title is emitted before the access check, so it is set even when only the
        // access-denied box is shown.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Level Fields")));
        builder.CloseComponent();

        // Users who are not logged in or lack designer access get only an access-denied box with a
        // login button. The early return means none of the admin controls are drawn for them.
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

        // Read-only mode still draws every control. Only this banner is added, and each saving
        // handler refuses the change and reports the read-only message.
        if (AuthState.IsDesignerReadOnly)
            builder.AddMarkupContent(14, "<div class=\"admin-readonly-banner\">View only — read-only Designer mode is enabled. Changes cannot be saved.</div>");

        // ── Header ─────────────────────────────────────────────────────────
        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "admin-page-header");
        builder.OpenElement(17, "div");
        builder.OpenElement(18, "h2");
        // Falls back to Unknown Level when the level record could not be loaded.
        builder.AddContent(19, levelName);
        builder.AddMarkupContent(20, " — Fields");
        builder.CloseElement();
        builder.AddMarkupContent(21, "\n");
        builder.AddMarkupContent(22, "<p class=\"admin-welcome\">Configure which fields appear on tiles and tooltips</p>");
        builder.CloseElement();
        builder.AddMarkupContent(23, "\n");
        builder.OpenElement(24, "div");

        builder.OpenElement(25, "button");
        builder.AddAttribute(26, "class", "admin-btn");
        // Tooltip texts come from TooltipTextSvc by key, which OnInitializedAsync loads before
        // anything else.
        builder.AddAttribute(27, "data-tooltip", TooltipTextSvc.Get("ImportFields"));
        builder.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ImportFields));
        // The button is disabled while isImporting is true. Blazor re-renders when an async
        // handler first yields, so Importing... appears once ImportFields awaits its first service
        // call.
        builder.AddAttribute(29, "disabled", isImporting);
        builder.AddContent(30, isImporting ? "Importing..." : "⬇ Import Fields from Table");
        builder.CloseElement();
        builder.AddMarkupContent(31, "\n");

        builder.OpenElement(32, "button");
        builder.AddAttribute(33, "class", "admin-btn");
        builder.AddAttribute(34, "data-tooltip", TooltipTextSvc.Get("ValidateFields"));
        builder.AddAttribute(35, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ValidateFields));
        builder.AddAttribute(36, "disabled", isValidating);
        builder.AddContent(37, isValidating ? "Validating..." : "✓ Validate Fields");
        builder.CloseElement();
        builder.AddMarkupContent(38, "\n");

        builder.OpenElement(39, "button");
        builder.AddAttribute(40, "class", "admin-btn-secondary");
        builder.AddAttribute(41, "data-tooltip", TooltipTextSvc.Get("Nav_Back"));
        builder.AddAttribute(42, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoBack));
        builder.AddMarkupContent(43, "← Back");
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();

        // importMessage is the page's general status line. Import results, data-source errors from
        // validation and the read-only refusals from table controls all land here, and
        // importSuccess picks the success or error style.
        if (!string.IsNullOrEmpty(importMessage))
        {
            builder.OpenElement(44, "div");
            builder.AddAttribute(45, "class", importSuccess ? "form-success" : "login-error");
            builder.AddContent(46, importMessage);
            builder.CloseElement();
        }

        // ── Validation results ─────────────────────────────────────────────
        if (validationRun)
        {
            // An empty list gives the success line, including when no non-computed fields are
            // configured at all.
            if (invalidFields.Count == 0)
            {
                builder.AddMarkupContent(47, "<div class=\"form-success\">✓ All fields validated — every configured field exists in the table.</div>");
            }
            else
            {
                builder.OpenElement(48, "div");
                builder.AddAttribute(49, "class", "login-error");
                builder.AddAttribute(50, "style", "margin-bottom:1rem;");
                builder.OpenElement(51, "strong");
                builder.AddMarkupContent(52, "⚠ ");
                // Builds text such as 3 fields not found in sales.Items:, dropping the s only when
                // exactly one name is listed.
                builder.AddContent(53, invalidFields.Count);
                builder.AddContent(54, " field");
                builder.AddContent(55, invalidFields.Count == 1 ? "" : "s");
                builder.AddContent(56, " not found in ");
                builder.AddContent(57, schemaName);
                builder.AddContent(58, ".");
                builder.AddContent(59, tableName);
                builder.AddContent(60, ":");
                builder.CloseElement();
                builder.AddMarkupContent(61, "\n");
                builder.OpenElement(62, "ul");
                builder.AddAttribute(63, "style", "margin:0.5rem 0 0 1.2rem; padding:0;");
                foreach (var invalidName in invalidFields)
                {
                    // Each Delete button captures this iteration's name, and DeleteInvalidField
                    // finds the field by that name, not by key.
                    var fieldName = invalidName;
                    builder.OpenElement(64, "li");
                    builder.AddAttribute(65, "style", "display:flex; align-items:center; gap:0.75rem; margin-bottom:0.25rem;");
                    builder.OpenElement(66, "span");
                    builder.AddAttribute(67, "style", "font-family:var(--font-mono); font-size:0.85rem;");
                    builder.AddContent(68, fieldName);
                    builder.CloseElement();
                    builder.AddMarkupContent(69, "\n");
                    builder.OpenElement(70, "button");
                    builder.AddAttribute(71, "class", "admin-btn-small admin-btn-danger");
                    builder.AddAttribute(72, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteInvalidField(fieldName)));
                    builder.AddMarkupContent(73, "Delete");
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }
        }

        // ── Title options ──────────────────────────────────────────────────
        builder.OpenElement(74, "div");
        builder.AddAttribute(75, "style", "display:flex; align-items:center; gap:1.5rem; margin-bottom:1rem;");

        builder.OpenElement(76, "div");
        builder.AddAttribute(77, "style", "display:flex; align-items:center; gap:0.5rem;");
        builder.OpenElement(78, "input");
        builder.AddAttribute(79, "type", "checkbox");
        builder.AddAttribute(80, "id", "noTitleField");
        // Checked whenever no field holds either title flag. The handler acts only when the box
        // becomes checked, clearing both titles. Unchecking changes no data, so NoTitleField stays
        // true until a title radio is chosen.
        builder.AddAttribute(81, "checked", NoTitleField);
        builder.AddAttribute(82, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, async (ChangeEventArgs e) =>
        {
            if ((bool)e.Value!)
                await ClearTitleField();
        }));
        builder.CloseElement();
        builder.AddMarkupContent(83, "\n");
        builder.AddMarkupContent(84, "<label for=\"noTitleField\" style=\"cursor:pointer; font-size:0.9rem;\">No tile title</label>");
        builder.CloseElement();
        builder.AddMarkupContent(85, "\n");

        builder.OpenElement(86, "div");
        builder.AddAttribute(87, "style", "display:flex; align-items:center; gap:0.5rem;");
        builder.OpenElement(88, "input");
        builder.AddAttribute(89, "type", "checkbox");
        builder.AddAttribute(90, "id", "showTitleLabel");
        builder.AddAttribute(91, "checked", showTitleLabel);
        // Disabled while there is no title field, and its label is dimmed to 0.4 opacity at the
        // same time.
        builder.AddAttribute(92, "disabled", NoTitleField);
        builder.AddAttribute(93, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, async (ChangeEventArgs e) =>
            await ToggleShowTitleLabel((bool)e.Value!)));
        builder.CloseElement();
        builder.AddMarkupContent(94, "\n");
        builder.OpenElement(95, "label");
        builder.AddAttribute(96, "for", "showTitleLabel");
        builder.AddAttribute(97, "style", "cursor:pointer; font-size:0.9rem; " + (NoTitleField ? "opacity:0.4;" : ""));
        builder.AddMarkupContent(98, "Show label with title");
        builder.CloseElement();
        // Uses its own flag rather than the field tick state, so it can show together with a field
        // or measure tick.
        if (titleLabelSaved)
            builder.AddMarkupContent(99, "<span style=\"color:#26b050; font-size:0.75rem;\">✓</span>");
        builder.CloseElement();

        builder.CloseElement();

        // ── Fields and measures table ──────────────────────────────────────
        if (isLoading)
        {
            builder.AddMarkupContent(100, "<p>Loading...</p>");
        }
        else if (fields.Count == 0 && measures.Count == 0)
        {
            // Shown only when the level has neither fields nor measures. If only measures reach
            // the level, the table is still drawn with measure rows and no field rows.
            builder.AddMarkupContent(101, "<p class=\"admin-empty\">No fields configured yet. Click Import Fields from Table to get started.</p>");
        }
        else
        {
            // Rows are drawn in FieldOrder, and ties keep their list order because OrderBy is
            // stable. MoveField sorts the same way, so the neighbour it swaps with is the row
            // shown next to the clicked one.
            var sortedFields = fields.OrderBy(f => f.FieldOrder).ToList();

            builder.OpenElement(102, "div");
            builder.AddAttribute(103, "class", "admin-table");
            builder.OpenElement(104, "table");
            builder.OpenElement(105, "thead");
            builder.OpenElement(106, "tr");
            builder.AddMarkupContent(107, "<th style=\"width:60px; padding:4px 4px;\">Order</th>\n");
            builder.AddMarkupContent(108, "<th>Field Name</th>\n");
            builder.AddMarkupContent(109, "<th>Display Name</th>\n");
            builder.OpenElement(110, "th");
            builder.AddAttribute(111, "style", "text-align:center;");
            builder.AddContent(112, "Show on Tile ");
            // InfoIcon draws nothing when the tooltip text for its key is empty, so a header can
            // appear without an icon.
            builder.AddContent(113, InfoIcon("InfoShowOnTile"));
            builder.CloseElement();
            builder.AddMarkupContent(114, "\n");
            builder.OpenElement(115, "th");
            builder.AddAttribute(116, "style", "text-align:center;");
            builder.AddContent(117, "Show on Tooltip ");
            builder.AddContent(118, InfoIcon("InfoShowOnTooltip"));
            builder.CloseElement();
            builder.AddMarkupContent(119, "\n");
            builder.OpenElement(120, "th");
            builder.AddAttribute(121, "style", "text-align:center;");
            builder.AddContent(122, "Show in List ");
            builder.AddContent(123, InfoIcon("InfoShowInList"));
            builder.CloseElement();
            builder.AddMarkupContent(124, "\n");
            builder.OpenElement(125, "th");
            builder.AddAttribute(126, "style", "text-align:center;");
            builder.AddContent(127, "Tile Title ");
            builder.AddContent(128, InfoIcon("InfoTileTitle"));
            builder.CloseElement();
            builder.AddMarkupContent(129, "\n");
            builder.OpenElement(130, "th");
            builder.AddContent(131, "Field Style ");
            builder.AddContent(132, InfoIcon("InfoFieldStyle"));
            builder.CloseElement();
            builder.AddMarkupContent(133, "\n");
            builder.AddMarkupContent(134, "<th>Actions</th>");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(135, "\n");

            builder.OpenElement(136, "tbody");
            for (var index = 0; index < sortedFields.Count; index++)
            {
                var levelField = sortedFields[index];
                // The first row's up arrow and the last row's down arrow are disabled. With a
                // single field, both are disabled.
                var isFirst = index == 0;
                var isLast = index == sortedFields.Count - 1;
                // Computed fields show their display name with a (computed) hint instead of the
                // _cf_ name, and they get no Delete button.
                var isComputed = IsComputedField(levelField);

                builder.OpenElement(137, "tr");

                // Order arrows
                builder.OpenElement(138, "td");
                builder.AddAttribute(139, "style", "white-space:nowrap; padding:4px 4px;");
                builder.OpenElement(140, "button");
                builder.AddAttribute(141, "class", "admin-btn-small");
                builder.AddAttribute(142, "style", "padding:0.2rem 0.6rem; min-width:0; margin-right:2px;");
                builder.AddAttribute(143, "data-tooltip", TooltipTextSvc.Get("OrderArrowUp"));
                builder.AddAttribute(144, "disabled", isFirst);
                // levelField is declared inside the loop body, so each row's closures hold their
                // own field object. A direction of -1 moves the field up the sorted order and 1
                // moves it down.
                builder.AddAttribute(145, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, async () => await MoveField(levelField, -1)));
                builder.AddMarkupContent(146, "▲");
                builder.CloseElement();
                builder.AddMarkupContent(147, "\n");
                builder.OpenElement(148, "button");
                builder.AddAttribute(149, "class", "admin-btn-small");
                builder.AddAttribute(150, "style", "padding:0.2rem 0.6rem; min-width:0;");
                builder.AddAttribute(151, "data-tooltip", TooltipTextSvc.Get("OrderArrowDown"));
                builder.AddAttribute(152, "disabled", isLast);
                builder.AddAttribute(153, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, async () => await MoveField(levelField, 1)));
                builder.AddMarkupContent(154, "▼");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(155, "\n");

                // Field name
                builder.OpenElement(156, "td");
                if (isComputed)
                {
                    builder.AddContent(157, levelField.DisplayName);
                    builder.AddMarkupContent(158, "<span class=\"field-hint\" style=\"margin-left:4px;\">(computed)</span>");
                }
                else
                {
                    builder.AddContent(159, levelField.FieldName);
                }
                builder.CloseElement();
                builder.AddMarkupContent(160, "\n");

                // Display name
                builder.OpenElement(161, "td");
                builder.AddContent(162, levelField.DisplayName);
                builder.CloseElement();
                builder.AddMarkupContent(163, "\n");

                // Show on tile
                builder.OpenElement(164, "td");
                builder.AddAttribute(165, "style", "text-align:center;");
                builder.OpenElement(166, "input");
                builder.AddAttribute(167, "type", "checkbox");
                builder.AddAttribute(168, "checked", levelField.ShowOnTile);
                builder.AddAttribute(169, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, async (ChangeEventArgs e) =>
                    await ToggleFieldShowOnTile(levelField, (bool)e.Value!)));
                builder.CloseElement();
                // The tick shows only in the cell whose field key and column both match the last
                // flashed save.
                if (savedFieldKey == levelField.FieldKey && savedField == "tile")
                    builder.AddMarkupContent(170, SavedTick);
                builder.CloseElement();
                builder.AddMarkupContent(171, "\n");

                // Show on tooltip
                builder.OpenElement(172, "td");
                builder.AddAttribute(173, "style", "text-align:center;");
                builder.OpenElement(174, "input");
                builder.AddAttribute(175, "type", "checkbox");
                builder.AddAttribute(176, "checked", levelField.ShowOnTooltip);
                builder.AddAttribute(177, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, async (ChangeEventArgs e) =>
                    await ToggleFieldShowOnTooltip(levelField, (bool)e.Value!)));
                builder.CloseElement();
                if (savedFieldKey == levelField.FieldKey && savedField == "tooltip")
                    builder.AddMarkupContent(178, SavedTick);
                builder.CloseElement();
                builder.AddMarkupContent(179, "\n");

                // Show in list
                builder.OpenElement(180, "td");
                builder.AddAttribute(181, "style", "text-align:center;");
                builder.OpenElement(182, "input");
                builder.AddAttribute(183, "type", "checkbox");
                builder.AddAttribute(184, "checked", levelField.ShowInList);
                builder.AddAttribute(185, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, async (ChangeEventArgs e) =>
                    await ToggleFieldShowInList(levelField, (bool)e.Value!)));
                builder.CloseElement();
                if (savedFieldKey == levelField.FieldKey && savedField == "list")
                    builder.AddMarkupContent(186, SavedTick);
                builder.CloseElement();
                builder.AddMarkupContent(187, "\n");

                // Tile title radios
                builder.OpenElement(188, "td");
                builder.AddAttribute(189, "style", "text-align:center; white-space:nowrap;");
                builder.OpenElement(190, "input");
                builder.AddAttribute(191, "type", "radio");
                // Each title slot has its own radio group, named per level, so one primary and one
                // secondary can be chosen independently. The checked state comes from the field
                // flags, and the set methods clear the other slot on the chosen field.
                builder.AddAttribute(192, "name", $"titleField1_{LevelKey}");
                builder.AddAttribute(193, "checked", levelField.IsTitleField1);
                builder.AddAttribute(194, "title", "Primary title");
                // A radio raises change only when it becomes selected, so the handler ignores the
                // event value and just sets the title.
                builder.AddAttribute(195, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, async () => await SetTitleField1(levelField)));
                builder.CloseElement();
                builder.AddMarkupContent(196, "\n");
                builder.OpenElement(197, "input");
                builder.AddAttribute(198, "type", "radio");
                builder.AddAttribute(199, "name", $"titleField2_{LevelKey}");
                builder.AddAttribute(200, "checked", levelField.IsTitleField2);
                builder.AddAttribute(201, "title", "Secondary title");
                builder.AddAttribute(202, "style", "margin-left:6px;");
                builder.AddAttribute(203, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, async () => await SetTitleField2(levelField)));
                builder.CloseElement();
                if (savedFieldKey == levelField.FieldKey && (savedField == "title1" || savedField == "title2"))
                    builder.AddMarkupContent(204, SavedTick);
                builder.CloseElement();
                builder.AddMarkupContent(205, "\n");

                // Field style
                builder.OpenElement(206, "td");
                builder.AddAttribute(207, "style", "font-size:0.8rem; color:#666;");
                builder.AddContent(208, DisplayStyleLabel(levelField.DisplayStyle));
                builder.CloseElement();
                builder.AddMarkupContent(209, "\n");

                // Actions
                builder.OpenElement(210, "td");
                builder.OpenElement(211, "button");
                builder.AddAttribute(212, "class", "admin-btn-small");
                builder.AddAttribute(213, "data-tooltip", TooltipTextSvc.Get("EditField"));
                builder.AddAttribute(214, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => EditField(levelField)));
                builder.AddContent(215, "Edit");
                builder.CloseElement();
                // Computed fields can be edited but not deleted from this table.
                if (!isComputed)
                {
                    builder.OpenElement(216, "button");
                    builder.AddAttribute(217, "class", "admin-btn-small admin-btn-danger");
                    builder.AddAttribute(218, "data-tooltip", TooltipTextSvc.Get("DeleteField"));
                    builder.AddAttribute(219, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteField(levelField)));
                    builder.AddContent(220, "Delete");
                    builder.CloseElement();
                }
                builder.CloseElement();

                builder.CloseElement();
            }

            // Measure rows follow the field rows in the same table, under a heading row spanning
            // all nine columns. They have no order arrows and no title radios, with an empty cell
            // keeping the columns aligned, and only an Edit button.
            if (measures.Count > 0)
            {
                builder.AddMarkupContent(221, "<tr><td colspan=\"9\" style=\"padding:0.6rem 0.5rem 0.25rem; font-size:0.78rem; font-weight:600; color:#666; text-transform:uppercase; letter-spacing:0.04em; border-top:2px solid var(--border-color);\">Measures</td></tr>");
                foreach (var templateMeasure in measures)
                {
                    var measure = templateMeasure;
                    // When no visibility row was loaded for the measure, GetMeasureVis returns a
                    // default object with all flags on, and toggling saves that object.
                    var vis = GetMeasureVis(measure.MeasureKey);

                    builder.OpenElement(222, "tr");
                    builder.AddMarkupContent(223, "<td style=\"padding:4px 4px; color:#aaa; text-align:center;\">—</td>\n");
                    builder.OpenElement(224, "td");
                    // The name and display-name columns both show the measure's DisplayName, with
                    // a (measure) hint in the first.
                    builder.AddContent(225, measure.DisplayName);
                    builder.AddMarkupContent(226, "<span class=\"field-hint\" style=\"margin-left:4px;\">(measure)</span>");
                    builder.CloseElement();
                    builder.AddMarkupContent(227, "\n");
                    builder.OpenElement(228, "td");
                    builder.AddAttribute(229, "style", "font-size:0.85rem; color:#666;");
                    builder.AddContent(230, measure.DisplayName);
                    builder.CloseElement();
                    builder.AddMarkupContent(231, "\n");

                    builder.OpenElement(232, "td");
                    builder.AddAttribute(233, "style", "text-align:center;");
                    builder.OpenElement(234, "input");
                    builder.AddAttribute(235, "type", "checkbox");
                    builder.AddAttribute(236, "checked", vis.ShowOnTile);
                    builder.AddAttribute(237, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, async (ChangeEventArgs e) =>
                        await ToggleMeasureShowOnTile(vis, (bool)e.Value!)));
                    builder.CloseElement();
                    // Measure ticks match on VisibilityKey, so a default object from GetMeasureVis
                    // shares the key value of any other unsaved default.
                    if (savedMeasureVisKey == vis.VisibilityKey && savedMeasureField == "tile")
                        builder.AddMarkupContent(238, SavedTick);
                    builder.CloseElement();
                    builder.AddMarkupContent(239, "\n");

                    builder.OpenElement(240, "td");
                    builder.AddAttribute(241, "style", "text-align:center;");
                    builder.OpenElement(242, "input");
                    builder.AddAttribute(243, "type", "checkbox");
                    builder.AddAttribute(244, "checked", vis.ShowOnTooltip);
                    builder.AddAttribute(245, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, async (ChangeEventArgs e) =>
                        await ToggleMeasureShowOnTooltip(vis, (bool)e.Value!)));
                    builder.CloseElement();
                    if (savedMeasureVisKey == vis.VisibilityKey && savedMeasureField == "tooltip")
                        builder.AddMarkupContent(246, SavedTick);
                    builder.CloseElement();
                    builder.AddMarkupContent(247, "\n");

                    builder.OpenElement(248, "td");
                    builder.AddAttribute(249, "style", "text-align:center;");
                    builder.OpenElement(250, "input");
                    builder.AddAttribute(251, "type", "checkbox");
                    builder.AddAttribute(252, "checked", vis.ShowInList);
                    builder.AddAttribute(253, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, async (ChangeEventArgs e) =>
                        await ToggleMeasureShowInList(vis, (bool)e.Value!)));
                    builder.CloseElement();
                    if (savedMeasureVisKey == vis.VisibilityKey && savedMeasureField == "list")
                        builder.AddMarkupContent(254, SavedTick);
                    builder.CloseElement();
                    builder.AddMarkupContent(255, "\n<td></td>\n");

                    builder.OpenElement(256, "td");
                    builder.AddAttribute(257, "style", "font-size:0.8rem; color:#666;");
                    builder.AddContent(258, DisplayStyleLabel(measure.DisplayStyle));
                    builder.CloseElement();
                    builder.AddMarkupContent(259, "\n");

                    builder.OpenElement(260, "td");
                    builder.OpenElement(261, "button");
                    builder.AddAttribute(262, "class", "admin-btn-small");
                    builder.AddAttribute(263, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => EditMeasure(measure)));
                    builder.AddContent(264, "Edit");
                    builder.CloseElement();
                    builder.CloseElement();

                    builder.CloseElement();
                }
            }

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // ── Edit field dialog ──────────────────────────────────────────────
        if (showForm)
        {
            // The dialog binds to editingField, a copy made by EditField. Typing changes nothing
            // in the table until Save reloads the list, and Cancel just hides the dialog.
            builder.OpenElement(265, "div");
            builder.AddAttribute(266, "class", "admin-modal-backdrop");
            builder.OpenElement(267, "div");
            builder.AddAttribute(268, "class", "admin-modal");
            builder.AddMarkupContent(269, "<h3>Edit Field</h3>");
            if (!string.IsNullOrEmpty(formError))
            {
                builder.OpenElement(270, "div");
                builder.AddAttribute(271, "class", "login-error");
                builder.AddContent(272, formError);
                builder.CloseElement();
            }
            // Computed fields hide the Field Name box because their _cf_ name is not a table
            // column. For other fields the box is shown but disabled, so the name cannot be edited
            // here.
            if (!IsComputedField(editingField))
            {
                builder.OpenElement(273, "div");
                builder.AddAttribute(274, "class", "login-field");
                builder.AddMarkupContent(275, "<label>Field Name <span class=\"field-hint\">(actual database column name)</span></label>\n");
                builder.OpenElement(276, "input");
                builder.AddAttribute(277, "type", "text");
                builder.AddAttribute(278, "disabled", "true");
                builder.AddAttribute(279, "value", BindConverter.FormatValue(editingField.FieldName));
                builder.AddAttribute(280, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => editingField.FieldName = value, editingField.FieldName));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.OpenElement(281, "div");
            builder.AddAttribute(282, "class", "login-field");
            builder.AddMarkupContent(283, "<label>Display Name <span class=\"field-hint\">(shown to users)</span></label>\n");
            builder.OpenElement(284, "input");
            builder.AddAttribute(285, "type", "text");
            builder.AddAttribute(286, "placeholder", "e.g. Project Code");
            builder.AddAttribute(287, "value", BindConverter.FormatValue(editingField.DisplayName));
            builder.AddAttribute(288, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => editingField.DisplayName = value, editingField.DisplayName));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(289, "\n");

            builder.OpenElement(290, "div");
            builder.AddAttribute(291, "class", "login-field");
            builder.AddMarkupContent(292, "<label>Tile Display Style <span class=\"field-hint\">(leave as default to use level setting)</span></label>\n");
            builder.OpenElement(293, "select");
            // The first option has an empty value, so choosing it binds an empty string to
            // DisplayStyle. DisplayStyleLabel shows that as Level setting.
            builder.AddAttribute(294, "value", BindConverter.FormatValue(editingField.DisplayStyle));
            builder.AddAttribute(295, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => editingField.DisplayStyle = value, editingField.DisplayStyle));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(296, "option");
            builder.AddAttribute(297, "value");
            builder.AddContent(298, "Use level setting");
            builder.CloseElement();
            builder.AddMarkupContent(299, "\n");
            builder.OpenElement(300, "option");
            builder.AddAttribute(301, "value", "inline");
            builder.AddMarkupContent(302, "Inline — label and value on one line");
            builder.CloseElement();
            builder.AddMarkupContent(303, "\n");
            builder.OpenElement(304, "option");
            builder.AddAttribute(305, "value", "twocol");
            builder.AddMarkupContent(306, "Two column — values aligned to a consistent column");
            builder.CloseElement();
            builder.AddMarkupContent(307, "\n");
            builder.OpenElement(308, "option");
            builder.AddAttribute(309, "value", "stacked");
            builder.AddMarkupContent(310, "Stacked — label above, value below");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(311, "\n");

            builder.OpenElement(312, "div");
            builder.AddAttribute(313, "class", "login-field");
            builder.AddMarkupContent(314, "<label>Number Format <span class=\"field-hint\">(only applies to numeric values)</span></label>\n");
            builder.OpenElement(315, "select");
            // An empty NumberFormat means comma-separated and Plain means no separators.
            // SetTitleField1 and SetTitleField2 give title fields Plain when the format is empty.
            builder.AddAttribute(316, "value", BindConverter.FormatValue(editingField.NumberFormat));
            builder.AddAttribute(317, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => editingField.NumberFormat = value, editingField.NumberFormat));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(318, "option");
            builder.AddAttribute(319, "value");
            builder.AddMarkupContent(320, "Comma separated (default) — e.g. 112,010");
            builder.CloseElement();
            builder.AddMarkupContent(321, "\n");
            builder.OpenElement(322, "option");
            builder.AddAttribute(323, "value", "Plain");
            builder.AddMarkupContent(324, "Plain — no separators, e.g. 10000000");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(325, "\n");

            builder.OpenElement(326, "div");
            builder.AddAttribute(327, "class", "admin-modal-actions");
            builder.OpenElement(328, "button");
            builder.AddAttribute(329, "class", "admin-btn");
            builder.AddAttribute(330, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveField));
            builder.AddAttribute(331, "disabled", isSaving);
            builder.AddContent(332, isSaving ? "Saving..." : "Save");
            builder.CloseElement();
            builder.AddMarkupContent(333, "\n");
            builder.OpenElement(334, "button");
            builder.AddAttribute(335, "class", "admin-btn-secondary");
            builder.AddAttribute(336, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelForm));
            builder.AddContent(337, "Cancel");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }

        // ── Edit measure dialog ────────────────────────────────────────────
        if (showMeasureForm && editingMeasure != null)
        {
            builder.OpenElement(338, "div");
            builder.AddAttribute(339, "class", "admin-modal-backdrop");
            builder.OpenElement(340, "div");
            builder.AddAttribute(341, "class", "admin-modal");
            builder.AddMarkupContent(342, "<h3>Edit Measure</h3>");
            if (!string.IsNullOrEmpty(measureFormError))
            {
                builder.OpenElement(343, "div");
                builder.AddAttribute(344, "class", "login-error");
                builder.AddContent(345, measureFormError);
                builder.CloseElement();
            }

            builder.OpenElement(346, "div");
            builder.AddAttribute(347, "class", "login-field");
            builder.AddMarkupContent(348, "<label>Measure</label>\n");
            builder.OpenElement(349, "input");
            builder.AddAttribute(350, "type", "text");
            builder.AddAttribute(351, "value", editingMeasure.DisplayName);
            builder.AddAttribute(352, "disabled", "true");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(353, "\n");

            builder.OpenElement(354, "div");
            builder.AddAttribute(355, "class", "login-field");
            builder.AddMarkupContent(356, "<label>Tile Display Style <span class=\"field-hint\">(leave as default to use level setting)</span></label>\n");
            builder.OpenElement(357, "select");
            builder.AddAttribute(358, "value", BindConverter.FormatValue(editingMeasure.DisplayStyle));
            builder.AddAttribute(359, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => editingMeasure.DisplayStyle = value, editingMeasure.DisplayStyle));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(360, "option");
            builder.AddAttribute(361, "value");
            builder.AddContent(362, "Use level setting");
            builder.CloseElement();
            builder.AddMarkupContent(363, "\n");
            builder.OpenElement(364, "option");
            builder.AddAttribute(365, "value", "inline");
            builder.AddMarkupContent(366, "Inline — label and value on one line");
            builder.CloseElement();
            builder.AddMarkupContent(367, "\n");
            builder.OpenElement(368, "option");
            builder.AddAttribute(369, "value", "twocol");
            builder.AddMarkupContent(370, "Two column — values aligned to a consistent column");
            builder.CloseElement();
            builder.AddMarkupContent(371, "\n");
            builder.OpenElement(372, "option");
            builder.AddAttribute(373, "value", "stacked");
            builder.AddMarkupContent(374, "Stacked — label above, value below");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(375, "\n");

            builder.OpenElement(376, "div");
            builder.AddAttribute(377, "class", "admin-modal-actions");
            builder.OpenElement(378, "button");
            builder.AddAttribute(379, "class", "admin-btn");
            builder.AddAttribute(380, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveMeasureStyle));
            builder.AddAttribute(381, "disabled", isSaving);
            builder.AddContent(382, isSaving ? "Saving..." : "Save");
            builder.CloseElement();
            builder.AddMarkupContent(383, "\n");
            builder.OpenElement(384, "button");
            builder.AddAttribute(385, "class", "admin-btn-secondary");
            // Cancel only hides the dialog. editingMeasure keeps the abandoned copy until the next
            // EditMeasure replaces it.
            builder.AddAttribute(386, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { showMeasureForm = false; }));
            builder.AddContent(387, "Cancel");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }

        // ── Delete confirmation ────────────────────────────────────────────
        if (showDeleteConfirm)
        {
            // DeleteField sets deletingField before this dialog opens, and the null-conditional
            // lets the text render even without it. A read-only refusal shows inside this dialog
            // through deleteError, not in the status line.
            builder.OpenElement(388, "div");
            builder.AddAttribute(389, "class", "admin-modal-backdrop");
            builder.OpenElement(390, "div");
            builder.AddAttribute(391, "class", "admin-modal");
            builder.AddMarkupContent(392, "<h3>Confirm Delete</h3>\n");
            builder.OpenElement(393, "p");
            builder.AddContent(394, "Are you sure you want to delete the ");
            builder.OpenElement(395, "strong");
            builder.AddContent(396, deletingField?.DisplayName);
            builder.CloseElement();
            builder.AddContent(397, " field?");
            builder.CloseElement();
            if (!string.IsNullOrEmpty(deleteError))
            {
                builder.OpenElement(398, "div");
                builder.AddAttribute(399, "class", "login-error");
                builder.AddContent(400, deleteError);
                builder.CloseElement();
            }
            builder.OpenElement(401, "div");
            builder.AddAttribute(402, "class", "admin-modal-actions");
            builder.OpenElement(403, "button");
            builder.AddAttribute(404, "class", "admin-btn admin-btn-danger");
            builder.AddAttribute(405, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmDelete));
            builder.AddContent(406, "Delete");
            builder.CloseElement();
            builder.AddMarkupContent(407, "\n");
            builder.OpenElement(408, "button");
            builder.AddAttribute(409, "class", "admin-btn-secondary");
            builder.AddAttribute(410, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { showDeleteConfirm = false; }));
            builder.AddContent(411, "Cancel");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Returns a fragment for a header info icon whose text comes from the tooltip service under
    /// the given key. Its sequence numbers start at 0 because a fragment has its own frame range.
    /// </summary>
    private RenderFragment InfoIcon(string key) => builder =>
    {
        var tip = TooltipTextSvc.Get(key);
        if (string.IsNullOrEmpty(tip)) return; // nothing to show — no icon
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", "admin-th-info");
        builder.AddAttribute(2, "data-info", tip);
        builder.AddContent(3, "ⓘ");
        builder.CloseElement();
    };
    /// <summary>
    /// Returns the loaded visibility row for a measure key. When none was loaded, it returns a new
    /// unsaved object for this level and measure with every flag on, so the measure displays as
    /// fully visible. That object is not added to the dictionary, so each render builds a fresh one
    /// until the dictionary is reloaded.
    /// </summary>
    private VisualNavigator.ConfigModels.ConfigLevelMeasureVisibility GetMeasureVis(int measureKey)
    {
        if (measureVisibilities.TryGetValue(measureKey, out var vis)) return vis;
        // No row yet — show defaults (visible)
        return new VisualNavigator.ConfigModels.ConfigLevelMeasureVisibility
        {
            LevelKey = LevelKey,
            MeasureKey = measureKey,
            ShowOnTile = true,
            ShowOnTooltip = true,
            ShowInList = true,
        };
    }

    /// <summary>
    /// Runs once per component instance: tooltip texts first, then the level record, its fields
    /// and, when the level exists, the measures that reach it. A missing level leaves Unknown
    /// Level, dbo as schema, an empty table name and no measures, but fields are still loaded by
    /// LevelKey. isLoading is cleared only after every step has finished.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await TooltipTextSvc.EnsureLoadedAsync();
        currentLevel = await ConfigService.GetTemplateLevelAsync(LevelKey);
        levelName = currentLevel?.DisplayName ?? "Unknown Level";
        tableName = currentLevel?.TableName ?? "";
        schemaName = currentLevel?.SchemaName ?? "dbo";
        showTitleLabel = currentLevel?.ShowTitleLabel ?? false;
        fields = await ConfigService.GetLevelFieldsAsync(LevelKey);

        // Load measures flowing into this level's template tile
        if (currentLevel != null)
        {
            var allLevels = await ConfigService.GetTemplateLevelsAsync(currentLevel.TemplateKey);
            // Maps each level key in the template to its position. ToDictionary throws if two
            // levels share a key.
            var levelOrderByKey = allLevels.ToDictionary(l => l.LevelKey, l => l.LevelOrder);

            var allMeasures = await ConfigService.GetTemplateMeasuresAsync(currentLevel.TemplateKey);
            // A measure is kept when its source level belongs to this template and sits at this
            // level's order or deeper. With this level at order 1, measures sourced at order 1 or
            // 3 are kept and one sourced at order 0 is dropped. A measure whose source key is not
            // among the template's levels is also dropped.
            measures = allMeasures.Where(m =>
                levelOrderByKey.TryGetValue(m.SourceLevelKey, out var srcOrder) &&
                currentLevel.LevelOrder <= srcOrder).ToList();

            // Skipped when no measure reaches the level, which leaves measureVisibilities empty.
            if (measures.Count > 0)
            {
                // Ensure visibility rows exist for this level and load them
                await ConfigService.EnsureMeasureVisibilityRowsForLevelAsync(LevelKey, currentLevel.TemplateKey);
                measureVisibilities = await ConfigService.GetLevelMeasureVisibilityDictAsync(LevelKey);
            }
        }

        isLoading = false;
    }

    /// <summary>
    /// Recomputed from the current fields on every read, so it follows title changes without
    /// separate state.
    /// </summary>
    private bool NoTitleField => !fields.Any(f => f.IsTitleField1 || f.IsTitleField2);

    /// <summary>
    /// Swaps the FieldOrder values of a field and its neighbour in sorted order, then saves both.
    /// With orders 0, 1 and 2, moving the middle field up (-1) swaps it with the first, so it takes
    /// 0 and the former first takes 1. At either end the neighbour index falls outside the list and
    /// nothing happens. The two saves are separate calls made one after the other.
    /// </summary>
    private async Task MoveField(ConfigTemplateLevelField field, int direction)
    {
        if (AuthState.IsDesignerReadOnly)
        {
            importMessage = "Read-only mode is enabled — changes cannot be saved.";
            importSuccess = false;
            return;
        }
        var sorted = fields.OrderBy(f => f.FieldOrder).ToList();
        var index = sorted.IndexOf(field);
        var swapIndex = index + direction;
        if (swapIndex < 0 || swapIndex >= sorted.Count) return;

        // Capture orders before modifying, then persist both
        var other = sorted[swapIndex];
        (field.FieldOrder, other.FieldOrder) = (other.FieldOrder, field.FieldOrder);

        await ConfigService.SaveLevelFieldAsync(field);
        await ConfigService.SaveLevelFieldAsync(other);

        StateHasChanged();
    }

    /// <summary>
    /// Clears both title flags on every field that has either and saves each one, which makes
    /// NoTitleField true. It then turns Show label with title off through ToggleShowTitleLabel if
    /// it was on.
    /// </summary>
    private async Task ClearTitleField()
    {
        if (AuthState.IsDesignerReadOnly)
        {
            importMessage = "Read-only mode is enabled — changes cannot be saved.";
            importSuccess = false;
            return;
        }
        foreach (var f in fields.Where(f => f.IsTitleField1 || f.IsTitleField2))
        {
            f.IsTitleField1 = false;
            f.IsTitleField2 = false;
            await ConfigService.SaveLevelFieldAsync(f);
        }
        // Turning off "No tile title" also turns off the separate "Show label
        // with title" option — you can't show a label over a title that no
        // longer exists, and re-enabling a title later shouldn't bring it back.
        if (showTitleLabel)
            await ToggleShowTitleLabel(false);
    }

    /// <summary>
    /// Makes the chosen field the only primary title. Every field holding the flag loses it and is
    /// saved. The chosen field then drops any secondary flag, gains the primary flag, gets Plain if
    /// it had no number format, is saved, and flashes its title tick. Choosing the current primary
    /// again clears and re-sets it, ending with the same data.
    /// </summary>
    private async Task SetTitleField1(ConfigTemplateLevelField selected)
    {
        if (AuthState.IsDesignerReadOnly)
        {
            importMessage = "Read-only mode is enabled — changes cannot be saved.";
            importSuccess = false;
            return;
        }
        // Clear any existing title 1
        foreach (var f in fields.Where(f => f.IsTitleField1))
        {
            f.IsTitleField1 = false;
            await ConfigService.SaveLevelFieldAsync(f);
        }
        // If this field already holds title 2, swap to payload only
        if (selected.IsTitleField2)
            selected.IsTitleField2 = false;

        selected.IsTitleField1 = true;
        // An empty format becomes Plain, so a numeric title shows as 10000000 rather than
        // 10,000,000. A format that is already set is left alone.
        if (string.IsNullOrEmpty(selected.NumberFormat))
            selected.NumberFormat = "Plain";
        await ConfigService.SaveLevelFieldAsync(selected);
        await FlashFieldSaved(selected.FieldKey, "title1");
    }

    /// <summary>
    /// The secondary-slot counterpart of SetTitleField1. It clears every existing secondary flag,
    /// removes the primary flag from the chosen field, sets secondary, defaults the number format
    /// to Plain and flashes the title2 tick.
    /// </summary>
    private async Task SetTitleField2(ConfigTemplateLevelField selected)
    {
        if (AuthState.IsDesignerReadOnly)
        {
            importMessage = "Read-only mode is enabled — changes cannot be saved.";
            importSuccess = false;
            return;
        }
        // Clear any existing title 2
        foreach (var f in fields.Where(f => f.IsTitleField2))
        {
            f.IsTitleField2 = false;
            await ConfigService.SaveLevelFieldAsync(f);
        }
        // If this field already holds title 1, swap to payload only
        if (selected.IsTitleField1)
            selected.IsTitleField1 = false;

        selected.IsTitleField2 = true;
        if (string.IsNullOrEmpty(selected.NumberFormat))
            selected.NumberFormat = "Plain";
        await ConfigService.SaveLevelFieldAsync(selected);
        await FlashFieldSaved(selected.FieldKey, "title2");
    }

    /// <summary>
    /// Writes the Show label with title choice onto the loaded level record, saves the whole level,
    /// and shows its own tick for 1.5 seconds. The first StateHasChanged lets the tick appear while
    /// the handler is still waiting, and the second hides it. Nothing happens when the level record
    /// failed to load.
    /// </summary>
    private async Task ToggleShowTitleLabel(bool value)
    {
        if (AuthState.IsDesignerReadOnly)
        {
            importMessage = "Read-only mode is enabled — changes cannot be saved.";
            importSuccess = false;
            return;
        }
        if (currentLevel == null) return;
        currentLevel.ShowTitleLabel = value;
        showTitleLabel = value;  // keep the FieldStyle dropdown column in sync immediately
        await ConfigService.SaveTemplateLevelAsync(currentLevel);
        titleLabelSaved = true;
        StateHasChanged();
        await Task.Delay(1500);
        titleLabelSaved = false;
        StateHasChanged();
    }

    /// <summary>
    /// Sets the flag on the row's own field object, so the table reflects it without a reload, then
    /// saves the field and flashes the tile tick. The tooltip and list toggles below follow the
    /// same steps for their own flag and cell.
    /// </summary>
    private async Task ToggleFieldShowOnTile(ConfigTemplateLevelField field, bool value)
    {
        if (AuthState.IsDesignerReadOnly)
        {
            importMessage = "Read-only mode is enabled — changes cannot be saved.";
            importSuccess = false;
            return;
        }
        field.ShowOnTile = value;
        await ConfigService.SaveLevelFieldAsync(field);
        await FlashFieldSaved(field.FieldKey, "tile");
    }

    private async Task ToggleFieldShowOnTooltip(ConfigTemplateLevelField field, bool value)
    {
        if (AuthState.IsDesignerReadOnly)
        {
            importMessage = "Read-only mode is enabled — changes cannot be saved.";
            importSuccess = false;
            return;
        }
        field.ShowOnTooltip = value;
        await ConfigService.SaveLevelFieldAsync(field);
        await FlashFieldSaved(field.FieldKey, "tooltip");
    }

    private async Task ToggleFieldShowInList(ConfigTemplateLevelField field, bool value)
    {
        if (AuthState.IsDesignerReadOnly)
        {
            importMessage = "Read-only mode is enabled — changes cannot be saved.";
            importSuccess = false;
            return;
        }
        field.ShowInList = value;
        await ConfigService.SaveLevelFieldAsync(field);
        await FlashFieldSaved(field.FieldKey, "list");
    }

    /// <summary>
    /// Marks one field cell as saved and renders so the tick shows, then waits 1.5 seconds, clears
    /// the mark and renders again. The _disposed check after the wait skips the reset and render
    /// once the page has been disposed, for example after the user navigates away during the delay.
    /// </summary>
    private async Task FlashFieldSaved(int fieldKey, string fieldType)
    {
        savedFieldKey = fieldKey;
        savedField = fieldType;
        StateHasChanged();
        await Task.Delay(1500);
        if (_disposed) return;
        savedFieldKey = 0;
        savedField = "";
        StateHasChanged();
    }

    /// <summary>
    /// Saves the changed flag on the visibility object, then reloads the whole dictionary, so later
    /// renders use the rows as the service now returns them rather than the changed object. The
    /// tick is keyed by the VisibilityKey of the object passed in. The tooltip and list toggles
    /// below do the same for their flags.
    /// </summary>
    private async Task ToggleMeasureShowOnTile(VisualNavigator.ConfigModels.ConfigLevelMeasureVisibility vis, bool value)
    {
        if (AuthState.IsDesignerReadOnly)
        {
            importMessage = "Read-only mode is enabled — changes cannot be saved.";
            importSuccess = false;
            return;
        }
        vis.ShowOnTile = value;
        await ConfigService.SaveLevelMeasureVisibilityAsync(vis);
        measureVisibilities = await ConfigService.GetLevelMeasureVisibilityDictAsync(LevelKey);
        await FlashMeasureSaved(vis.VisibilityKey, "tile");
    }

    private async Task ToggleMeasureShowOnTooltip(VisualNavigator.ConfigModels.ConfigLevelMeasureVisibility vis, bool value)
    {
        if (AuthState.IsDesignerReadOnly)
        {
            importMessage = "Read-only mode is enabled — changes cannot be saved.";
            importSuccess = false;
            return;
        }
        vis.ShowOnTooltip = value;
        await ConfigService.SaveLevelMeasureVisibilityAsync(vis);
        measureVisibilities = await ConfigService.GetLevelMeasureVisibilityDictAsync(LevelKey);
        await FlashMeasureSaved(vis.VisibilityKey, "tooltip");
    }

    private async Task ToggleMeasureShowInList(VisualNavigator.ConfigModels.ConfigLevelMeasureVisibility vis, bool value)
    {
        if (AuthState.IsDesignerReadOnly)
        {
            importMessage = "Read-only mode is enabled — changes cannot be saved.";
            importSuccess = false;
            return;
        }
        vis.ShowInList = value;
        await ConfigService.SaveLevelMeasureVisibilityAsync(vis);
        measureVisibilities = await ConfigService.GetLevelMeasureVisibilityDictAsync(LevelKey);
        await FlashMeasureSaved(vis.VisibilityKey, "list");
    }

    /// <summary>
    /// Uses the same 1.5-second timing as FlashFieldSaved but its own key and column, so a field
    /// tick and a measure tick can show at once.
    /// </summary>
    private async Task FlashMeasureSaved(int visKey, string fieldType)
    {
        savedMeasureVisKey = visKey;
        savedMeasureField = fieldType;
        StateHasChanged();
        await Task.Delay(1500);
        if (_disposed) return;
        savedMeasureVisKey = 0;
        savedMeasureField = "";
        StateHasChanged();
    }

    /// <summary>
    /// Adds a field for each column in the level's table that has no field yet, then reloads the
    /// list. It resolves the level's data source, reads the live columns, skips underscore names
    /// and names already configured, and saves each new field shown on tile and in list but not on
    /// tooltip.
    /// </summary>
    private async Task ImportFields()
    {
        if (AuthState.IsDesignerReadOnly)
        {
            importMessage = "Read-only mode is enabled — changes cannot be saved.";
            importSuccess = false;
            return;
        }
        isImporting = true;
        importMessage = "";

        // Get the live columns from the data source
        var dataSourceKey = await ConfigService.GetDataSourceKeyForLevelAsync(LevelKey);
        if (dataSourceKey == 0)
        {
            // Each early exit resets isImporting, so the Import button is enabled again.
            importMessage = "Could not find data source for this level.";
            importSuccess = false;
            isImporting = false;
            return;
        }

        var columns = await SchemaService.GetColumnsAsync(dataSourceKey, schemaName, tableName);
        if (columns.Count == 0)
        {
            // An empty column list is treated as a failed lookup, and no fields are added or
            // removed.
            importMessage = $"No columns found in {schemaName}.{tableName} — check the table name and data source connection.";
            importSuccess = false;
            isImporting = false;
            return;
        }

        // Only add columns that don't already exist
        var existingFieldNames = new HashSet<string>(fields.Select(f => f.FieldName));
        var newCount = 0;
        // New fields go after the current highest order. With orders 0 to 4, the first new field
        // gets 5 and the next gets 6; with no fields, numbering starts at 0. Gaps in existing
        // orders stay as they are.
        var order = fields.Count > 0 ? fields.Max(f => f.FieldOrder) + 1 : 0;

        // Column names beginning with "_" are system columns and are never
        // imported as user-visible fields.
        var visibleColumns = columns
            .Where(c => !c.ColumnName.StartsWith("_", StringComparison.OrdinalIgnoreCase))
            .ToList();

        foreach (var col in visibleColumns)
        {
            if (!existingFieldNames.Contains(col.ColumnName))
            {
                // The display name is derived from the column name by DisplayNameHelper and can be
                // changed later in the Edit dialog.
                await ConfigService.SaveLevelFieldAsync(new VisualNavigator.ConfigModels.ConfigTemplateLevelField
                {
                    LevelKey = LevelKey,
                    FieldName = col.ColumnName,
                    DisplayName = DisplayNameHelper.ToDisplayName(col.ColumnName),
                    ShowOnTile = true,
                    ShowOnTooltip = false,
                    ShowInList = true,
                    FieldOrder = order++
                });
                newCount++;
            }
        }

        // Reload fields
        fields = await ConfigService.GetLevelFieldsAsync(LevelKey);

        // The message counts only fields added in this run. importSuccess is true even when
        // nothing was new, so that case shows in the success style.
        importMessage = newCount > 0
            ? $"✓ Imported {newCount} new field(s)."
            : "All columns already imported — nothing new to add.";
        importSuccess = true;
        isImporting = false;
    }

    // ── Measure Editing ────────────────────────────────────────────────────

    private void EditMeasure(ConfigTemplateMeasure measure)
    {
        // Copies every listed property into a detached object for the dialog. The table keeps
        // showing the old style until SaveMeasureStyle copies it back.
        editingMeasure = new ConfigTemplateMeasure
        {
            MeasureKey = measure.MeasureKey,
            TemplateKey = measure.TemplateKey,
            SourceLevelKey = measure.SourceLevelKey,
            FieldName = measure.FieldName,
            DisplayName = measure.DisplayName,
            AggregationType = measure.AggregationType,
            MeasureOrder = measure.MeasureOrder,
            ShowAsFill = measure.ShowAsFill,
            FillColor = measure.FillColor,
            DisplayStyle = measure.DisplayStyle,
            PairedFieldName = measure.PairedFieldName,
        };
        measureFormError = "";
        showMeasureForm = true;
    }

    /// <summary>
    /// Copies only the new DisplayStyle back into the matching measure in the loaded list, so the
    /// table updates without a reload, then saves the whole edited copy. The read-only refusal is
    /// shown inside the measure dialog, which stays open.
    /// </summary>
    private async Task SaveMeasureStyle()
    {
        if (AuthState.IsDesignerReadOnly) { measureFormError = "Read-only mode is enabled — changes cannot be saved."; return; }
        if (editingMeasure == null) return;
        isSaving = true;
        var m = measures.FirstOrDefault(m => m.MeasureKey == editingMeasure.MeasureKey);
        if (m != null) m.DisplayStyle = editingMeasure.DisplayStyle;
        await ConfigService.SaveTemplateMeasureAsync(editingMeasure);
        isSaving = false;
        showMeasureForm = false;
    }

    // ── Field Editing ──────────────────────────────────────────────────────

    private void EditField(ConfigTemplateLevelField field)
    {
        // Copies the field so edits stay off the table row until saved. The copy keeps FieldKey,
        // the order and the title flags, so saving it writes those back unchanged along with the
        // edited values.
        editingField = new ConfigTemplateLevelField
        {
            FieldKey = field.FieldKey,
            LevelKey = field.LevelKey,
            FieldName = field.FieldName,
            DisplayName = field.DisplayName,
            ShowOnTile = field.ShowOnTile,
            ShowOnTooltip = field.ShowOnTooltip,
            ShowInList = field.ShowInList,
            FieldOrder = field.FieldOrder,
            DisplayStyle = field.DisplayStyle,
            IsTitleField1 = field.IsTitleField1,
            IsTitleField2 = field.IsTitleField2,
            IsSubtitleField = field.IsSubtitleField,
            NumberFormat = field.NumberFormat
        };
        formError = "";
        showForm = true;
    }

    /// <summary>
    /// Only opens the confirmation dialog. Nothing is deleted until ConfirmDelete runs.
    /// </summary>
    private void DeleteField(ConfigTemplateLevelField field)
    {
        deletingField = field;
        deleteError = "";
        showDeleteConfirm = true;
    }

    /// <summary>
    /// Deletes by key, reloads the field list and closes the dialog. In read-only mode the dialog
    /// stays open with the error.
    /// </summary>
    private async Task ConfirmDelete()
    {
        if (AuthState.IsDesignerReadOnly) { deleteError = "Read-only mode is enabled — changes cannot be saved."; return; }
        if (deletingField != null)
        {
            await ConfigService.DeleteLevelFieldAsync(deletingField.FieldKey);
            fields = await ConfigService.GetLevelFieldsAsync(LevelKey);
        }
        showDeleteConfirm = false;
    }

    /// <summary>
    /// Requires a display name that is not blank, and keeps the dialog open with a message
    /// otherwise. It then saves the edited copy and reloads the fields so the table shows the
    /// stored values, while isSaving disables Save during the wait.
    /// </summary>
    private async Task SaveField()
    {
        if (AuthState.IsDesignerReadOnly) { formError = "Read-only mode is enabled — changes cannot be saved."; return; }
        if (string.IsNullOrWhiteSpace(editingField.DisplayName))
        {
            formError = "Please enter a display name.";
            return;
        }

        isSaving = true;
        formError = "";
        await ConfigService.SaveLevelFieldAsync(editingField);
        fields = await ConfigService.GetLevelFieldsAsync(LevelKey);
        isSaving = false;
        showForm = false;
    }

    /// <summary>
    /// Hides the dialog and clears its error without saving anything.
    /// </summary>
    private void CancelForm()
    {
        showForm = false;
        formError = "";
    }

    /// <summary>
    /// Compares configured fields with the table's live columns, ignoring case, and lists the
    /// non-computed ones that are missing. It writes nothing, so it also runs in read-only mode.
    /// The first StateHasChanged shows Validating... and hides old results before the awaits. If
    /// the data source is not found, the error goes to the status line and validationRun stays
    /// false.
    /// </summary>
    private async Task ValidateFields()
    {
        isValidating = true;
        validationRun = false;
        importMessage = "";
        StateHasChanged();

        var dataSourceKey = await ConfigService.GetDataSourceKeyForLevelAsync(LevelKey);
        if (dataSourceKey == 0)
        {
            importMessage = "Could not find data source for this level.";
            importSuccess = false;
            isValidating = false;
            StateHasChanged();
            return;
        }

        var columns = await SchemaService.GetColumnsAsync(dataSourceKey, schemaName, tableName);
        // With columns Id and Amount, fields id, AMOUNT and Region give one invalid name, Region.
        // If the column list comes back empty, every non-computed field is reported.
        var liveColumnNames = new HashSet<string>(
            columns.Select(c => c.ColumnName), StringComparer.OrdinalIgnoreCase);

        // A field is invalid when it isn't computed and doesn't exist in the table.
        // Computed (_cf_*) fields don't live on any data table and shouldn't be
        // reported as "not found."
        invalidFields = fields
            .Where(f => !IsComputedField(f)
                     && !liveColumnNames.Contains(f.FieldName))
            .Select(f => f.FieldName)
            .ToList();

        isValidating = false;
        validationRun = true;
        StateHasChanged();
    }

    /// <summary>
    /// Deletes the first field whose name matches exactly, then reloads the fields and rechecks the
    /// missing list against a fresh column read. If the data source is not found this time, only
    /// the deleted name is removed from the list. A name that matches no loaded field changes
    /// nothing.
    /// </summary>
    private async Task DeleteInvalidField(string fieldName)
    {
        if (AuthState.IsDesignerReadOnly)
        {
            importMessage = "Read-only mode is enabled — changes cannot be saved.";
            importSuccess = false;
            return;
        }
        var field = fields.FirstOrDefault(f => f.FieldName == fieldName);
        if (field == null) return;
        await ConfigService.DeleteLevelFieldAsync(field.FieldKey);

        // Refresh list and re-validate
        fields = await ConfigService.GetLevelFieldsAsync(LevelKey);
        var dataSourceKey = await ConfigService.GetDataSourceKeyForLevelAsync(LevelKey);
        if (dataSourceKey > 0)
        {
            var columns = await SchemaService.GetColumnsAsync(dataSourceKey, schemaName, tableName);
            var liveColumnNames = new HashSet<string>(
                columns.Select(c => c.ColumnName), StringComparer.OrdinalIgnoreCase);
            invalidFields = fields
                .Where(f => !IsComputedField(f)
                         && !liveColumnNames.Contains(f.FieldName))
                .Select(f => f.FieldName)
                .ToList();
        }
        else
        {
            invalidFields.Remove(fieldName);
        }
        StateHasChanged();
    }

    private void GoBack()
    {
        // Returns to the template's level list, using the TemplateKey route value.
        Navigation.NavigateTo($"/admin/templates/{TemplateKey}/levels");
    }

    /// <summary>
    /// Only sets the flag that the flash helpers check after their delay. No timers or
    /// subscriptions are released here.
    /// </summary>
    public void Dispose() => _disposed = true;
}
