/*
 * Implements a Blazor admin page that lists the aggregate measures of one template and lets a
 * designer add, edit and delete them through modal dialogs drawn by a hand-written render tree.
 * OnInitializedAsync loads the template name, its levels, each level's fields, numeric schema
 * columns and computed fields, and finally the measures, then clears isLoading. BuildRenderTree
 * reads those fields and a set of show flags to decide which table, form and modals to emit. Edits
 * go into a detached copy held in editingMeasure; SaveMeasure validates it, checks whether another
 * measure already holds the fill, and either opens the conflict modal or calls DoSaveMeasure,
 * which writes through ConfigService and reloads the list. Deletion first asks for the measure's
 * usage and shows a blocked dialog instead of the confirm dialog when anything references it.
 */
using System.Globalization;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using VisualNavigator.Auth;
using VisualNavigator.ConfigModels;
using VisualNavigator.Services;

namespace VisualNavigator.Components.Pages.Admin;

/// <summary>
/// The policy gates the route, but BuildRenderTree still checks AuthState itself and renders an
/// access-denied box with a login button when the user is not logged in or lacks designer access.
/// </summary>
[Authorize(Policy = "DesignerAccess")]
[Route("/admin/templates/{TemplateKey:int}/measures")]
public class TemplateMeasures : ComponentBase
{
    /// <summary>
    /// Route segment constrained to int; it scopes every load in OnInitializedAsync and is stamped
    /// onto new measures in AddNew.
    /// </summary>
    [Parameter] public int TemplateKey { get; set; }
    /// <summary>
    /// Read from the returnExpanded query string and left at 0 when absent; only GoBack uses it, to
    /// reopen an expanded item on the analysis page.
    /// </summary>
    [SupplyParameterFromQuery(Name = "returnExpanded")] public int ReturnExpanded { get; set; }
    [Inject] private AppAuthStateProvider AuthState { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private ConfigService ConfigService { get; set; } = default!;
    [Inject] private SchemaService SchemaService { get; set; } = default!;
    [Inject] private TooltipTextService TooltipTextSvc { get; set; } = null!;

    /// <summary>
    /// Returns an empty fragment when the tooltip service has no text for the key, so a header cell
    /// shows just its caption rather than an icon with a blank tooltip; sequence numbers here are
    /// local to this fragment.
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
    /// Starts true so the first render, which happens before OnInitializedAsync finishes, shows the
    /// loading text rather than the empty-state message.
    /// </summary>
    private bool isLoading = true;
    private string templateName = "";
    private List<ConfigTemplateLevel> levels = new();
    private List<ConfigTemplateMeasure> measures = new();
    private bool showForm = false;
    /// <summary>
    /// Working copy bound to the form; AddNew and EditMeasure replace it with a fresh object, so
    /// typing in the form never changes a row in measures until a save reloads the list.
    /// </summary>
    private ConfigTemplateMeasure editingMeasure = new();
    private bool showDeleteConfirm = false;
    private bool showDeleteBlocked = false;
    /// <summary>
    /// Usage descriptions returned for deletingMeasure; a non-empty list routes the delete to the
    /// blocked dialog instead of the confirm dialog.
    /// </summary>
    private List<string> measureDeleteUsage = new();
    /// <summary>
    /// Shared by both delete dialogs for the name they display and by ConfirmDelete for the key to
    /// delete; it is not cleared after a delete or cancel, only overwritten by the next
    /// DeleteMeasure.
    /// </summary>
    private ConfigTemplateMeasure? deletingMeasure = null;
    /// <summary>
    /// Shown both in the measure form and in the fill-conflict dialog, because DoSaveMeasure can
    /// fail while the conflict dialog is the one the user is looking at.
    /// </summary>
    private string formError = "";
    private string fillConflictMessage = "";
    private string deleteError = "";
    private bool showFillConflictConfirm = false;
    /// <summary>
    /// True while a save is in flight; disables the Save button and switches its caption.
    /// </summary>
    private bool isSaving = false;
    /// <summary>
    /// Set by SaveMeasure when a different measure already holds the fill; its presence makes
    /// DoSaveMeasure call the replace operation instead of a plain save, and it is cleared after a
    /// successful save or a cancelled conflict.
    /// </summary>
    private ConfigTemplateMeasure? conflictingFillMeasure = null;

    // Per-level column metadata from the live schema snapshot
    private Dictionary<int, List<ColumnInfo>> schemaColumnsByLevel = new();
    // Per-level computed field definitions
    private Dictionary<int, List<ConfigLevelComputedField>> computedFieldsByLevel = new();
    // All levels with at least one pairable field (for the Pair With Field select)
    private List<(int LevelKey, string DisplayName, List<ConfigTemplateLevelField> Fields)> allLevelFields = new();

    /// <summary>
    /// Falls back to an empty list for an unknown key, which covers the placeholder key 0 and
    /// levels whose data source key was not positive, so the form simply omits the table-column
    /// group.
    /// </summary>
    private List<ColumnInfo> GetColumnsForLevel(int levelKey) =>
        schemaColumnsByLevel.TryGetValue(levelKey, out var cols) ? cols : new List<ColumnInfo>();

    /// <summary>
    /// Same fallback as GetColumnsForLevel, so an unselected level yields no computed-field
    /// options.
    /// </summary>
    private List<ConfigLevelComputedField> GetComputedFieldsForLevel(int levelKey) =>
        computedFieldsByLevel.TryGetValue(levelKey, out var cfs) ? cfs : new List<ConfigLevelComputedField>();

    /// <summary>
    /// Sequence numbers are literal constants shared across the helper methods and must stay unique
    /// and stable per source position, since the renderer diffs by them; new elements need numbers
    /// not already used here or in the Build helpers.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Template Measures")));
        builder.CloseComponent();

        // Checked on every render, so losing designer access mid-session replaces the whole page
        // with the access-denied box on the next render.
        if (!AuthState.IsLoggedIn || !AuthState.HasDesignerAccess)
        {
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "login-container");
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "login-box");
            builder.AddMarkupContent(7, "<h2>Access Denied</h2>");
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

        // The banner is informational only; ConfirmDelete, SaveMeasure and DoSaveMeasure each
        // check read-only mode themselves and refuse to write.
        if (AuthState.IsDesignerReadOnly)
        {
            builder.AddMarkupContent(14, "<div class=\"admin-readonly-banner\">View only — read-only Designer mode is enabled. Changes cannot be saved.</div>");
        }

        BuildHeader(builder);

        // Static help text describing how each aggregation rolls up; it states that fill applies
        // only to Average, which OnAggregationTypeChanged and the disabled checkbox enforce in the
        // form.
        builder.AddMarkupContent(37, "<div class=\"join-hint\" style=\"margin-bottom:1rem;\"><p>Measures are defined once per template and automatically roll up from the source level to any level above it.\n               <strong>Sum</strong> totals the source-level values under each parent row.\n               <strong>Average</strong> averages them — always calculated directly from the original source-level values, however many levels up you view it, never as an average of already-averaged subtotals.\n               <strong>Minimum</strong> and <strong>Maximum</strong> return the lowest and highest values respectively.\n               <strong>Count</strong> counts the source-level rows that have a value in the selected field.\n               Fill is only available for Average.\n               Visibility per level is configured on each level's Fields page.</p></div>");

        // Loading text takes precedence, then the empty message, then the table; the modals below
        // are emitted independently of this choice.
        if (isLoading)
        {
            builder.AddMarkupContent(38, "<p>Loading...</p>");
        }
        else if (measures.Count == 0)
        {
            builder.AddMarkupContent(39, "<p class=\"admin-empty\">No measures configured yet. Click Add Measure to get started.</p>");
        }
        else
        {
            BuildMeasureTable(builder);
        }

        // The modals are emitted after the table inside the same container, in the order form,
        // fill conflict, delete confirm, delete blocked; the conflict dialog can appear while the
        // form is still open.
        if (showForm)
        {
            BuildMeasureForm(builder);
        }

        if (showFillConflictConfirm)
        {
            BuildFillConflictModal(builder);
        }

        if (showDeleteConfirm)
        {
            BuildDeleteConfirmModal(builder);
        }

        if (showDeleteBlocked)
        {
            BuildDeleteBlockedModal(builder);
        }

        builder.CloseElement();
    }

    private void BuildHeader(RenderTreeBuilder builder)
    {
        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "admin-page-header");

        builder.OpenElement(17, "div");
        builder.OpenElement(18, "h2");
        // Holds the loaded template name, or the fallback text when the template lookup returned
        // null.
        builder.AddContent(19, templateName);
        builder.AddMarkupContent(20, " — Measures");
        builder.CloseElement();
        builder.AddMarkupContent(22, "<p class=\"admin-welcome\">Configure aggregate measures shown on tiles, tooltips and list view</p>");
        builder.CloseElement();

        builder.OpenElement(24, "div");
        builder.OpenElement(25, "button");
        builder.AddAttribute(26, "class", "admin-btn");
        builder.AddAttribute(27, "data-tooltip", TooltipTextSvc.Get("TM_AddMeasure"));
        builder.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddNew));
        builder.AddContent(29, "+ Add Measure");
        builder.CloseElement();
        builder.OpenElement(31, "button");
        builder.AddAttribute(32, "class", "admin-btn-secondary");
        builder.AddAttribute(33, "data-tooltip", TooltipTextSvc.Get("Nav_Back"));
        builder.AddAttribute(34, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoBack));
        builder.AddMarkupContent(35, "← Back");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Rows appear in the order GetTemplateMeasuresAsync returned them; nothing here sorts by
    /// MeasureOrder.
    /// </summary>
    private void BuildMeasureTable(RenderTreeBuilder builder)
    {
        builder.OpenElement(40, "div");
        builder.AddAttribute(41, "class", "admin-table");
        builder.OpenElement(42, "table");

        builder.OpenElement(43, "thead");
        builder.OpenElement(44, "tr");
        builder.AddMarkupContent(45, "<th>Order</th>");
        builder.AddMarkupContent(46, "<th>Source Level</th>");
        builder.AddMarkupContent(47, "<th>Display Name</th>");
        builder.OpenElement(48, "th");
        builder.AddContent(49, "Type ");
        builder.AddContent(50, InfoIcon("TM_InfoType"));
        builder.CloseElement();
        builder.OpenElement(52, "th");
        builder.AddContent(53, "Fill ");
        builder.AddContent(54, InfoIcon("TM_InfoFill"));
        builder.CloseElement();
        builder.AddMarkupContent(56, "<th>Actions</th>");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(58, "tbody");
        foreach (var measure in measures)
        {
            // Resolves the level name from the loaded levels and prints a question mark when the
            // measure's source level is not among them.
            var sourceLevelName = levels.FirstOrDefault(l => l.LevelKey == measure.SourceLevelKey)?.DisplayName ?? "?";

            builder.OpenElement(59, "tr");

            builder.OpenElement(60, "td");
            builder.AddContent(61, measure.MeasureOrder);
            builder.CloseElement();

            builder.OpenElement(63, "td");
            builder.AddContent(64, sourceLevelName);
            builder.CloseElement();

            builder.OpenElement(66, "td");
            builder.AddContent(67, measure.DisplayName);
            builder.CloseElement();

            builder.OpenElement(69, "td");
            builder.AddContent(70, measure.AggregationType);
            builder.CloseElement();

            builder.OpenElement(72, "td");
            // Only fill measures get a colour swatch; FillColor is concatenated straight into the
            // inline style.
            if (measure.ShowAsFill)
            {
                builder.OpenElement(73, "div");
                builder.AddAttribute(74, "style", "width:40px; height:20px; background-color:" + measure.FillColor + "; border-radius:3px; border:1px solid #ccc;");
                builder.CloseElement();
            }
            else
            {
                builder.AddMarkupContent(75, "<span style=\"color:#aaa;\">—</span>");
            }
            builder.CloseElement();

            builder.OpenElement(77, "td");
            builder.OpenElement(78, "button");
            builder.AddAttribute(79, "class", "admin-btn-small");
            builder.AddAttribute(80, "data-tooltip", TooltipTextSvc.Get("TM_EditMeasure"));
            // The lambda captures the foreach variable, which C# gives a fresh instance per
            // iteration, so each row's button edits its own measure.
            builder.AddAttribute(81, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => EditMeasure(measure)));
            builder.AddContent(82, "Edit");
            builder.CloseElement();
            builder.OpenElement(84, "button");
            builder.AddAttribute(85, "class", "admin-btn-small admin-btn-danger");
            builder.AddAttribute(86, "data-tooltip", TooltipTextSvc.Get("TM_DeleteMeasure"));
            // DeleteMeasure does not delete; it only loads usage and opens one of the two delete
            // dialogs.
            builder.AddAttribute(87, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteMeasure(measure)));
            builder.AddContent(88, "Delete");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    private void BuildMeasureForm(RenderTreeBuilder builder)
    {
        builder.OpenElement(89, "div");
        builder.AddAttribute(90, "class", "admin-modal-backdrop");
        builder.OpenElement(91, "div");
        builder.AddAttribute(92, "class", "admin-modal");

        builder.OpenElement(93, "h3");
        // MeasureKey 0 marks a measure that has not been saved yet, as created by AddNew.
        builder.AddContent(94, editingMeasure.MeasureKey == 0 ? "Add Measure" : "Edit Measure");
        builder.CloseElement();

        if (!string.IsNullOrEmpty(formError))
        {
            builder.OpenElement(95, "div");
            builder.AddAttribute(96, "class", "login-error");
            builder.AddContent(97, formError);
            builder.CloseElement();
        }

        // Source level
        builder.OpenElement(98, "div");
        builder.AddAttribute(99, "class", "login-field");
        builder.AddMarkupContent(100, "<label>Source Level <span class=\"field-hint\">(the level whose table contains this field)</span></label>");
        builder.OpenElement(101, "select");
        // The value is the level key; the placeholder option "0" maps to the unselected state that
        // SaveMeasure rejects.
        builder.AddAttribute(102, "value", editingMeasure.SourceLevelKey);
        // Uses a plain change handler instead of a binder so that switching level can also clear
        // FieldName, whose previous value belongs to another table.
        builder.AddAttribute(103, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnSourceLevelChanged));
        builder.OpenElement(104, "option");
        builder.AddAttribute(105, "value", "0");
        builder.AddContent(106, "-- Select a level --");
        builder.CloseElement();
        // Options are listed by LevelOrder, each labelled with its schema and table so levels
        // sharing a display name can be told apart.
        foreach (var level in levels.OrderBy(l => l.LevelOrder))
        {
            builder.OpenElement(107, "option");
            builder.AddAttribute(108, "value", level.LevelKey);
            builder.AddContent(109, level.DisplayName);
            builder.AddContent(110, " (");
            builder.AddContent(111, level.SchemaName);
            builder.AddContent(112, ".");
            builder.AddContent(113, level.TableName);
            builder.AddContent(114, ")");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        // Field
        builder.OpenElement(116, "div");
        builder.AddAttribute(117, "class", "login-field");
        builder.AddMarkupContent(118, "<label>Field <span class=\"field-hint\">(must be numeric)</span></label>");
        builder.OpenElement(119, "select");
        // Disabled until a source level is picked, because the column and computed-field lists are
        // keyed by that level.
        builder.AddAttribute(120, "disabled", editingMeasure.SourceLevelKey == 0);
        builder.AddAttribute(121, "value", BindConverter.FormatValue(editingMeasure.FieldName));
        builder.AddAttribute(122, "onchange", EventCallback.Factory.CreateBinder(this, value => editingMeasure.FieldName = value, editingMeasure.FieldName));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(123, "option");
        builder.AddAttribute(124, "value");
        builder.AddContent(125, "-- Select a field --");
        builder.CloseElement();

        // These columns were already narrowed to numeric SQL types in OnInitializedAsync, which is
        // what the "must be numeric" hint relies on.
        var columns = GetColumnsForLevel(editingMeasure.SourceLevelKey);
        var computedFields = GetComputedFieldsForLevel(editingMeasure.SourceLevelKey);
        if (columns.Any())
        {
            builder.OpenElement(126, "optgroup");
            builder.AddAttribute(127, "label", "Table columns");
            foreach (var column in columns)
            {
                builder.OpenElement(128, "option");
                builder.AddAttribute(129, "value", column.ColumnName);
                builder.AddContent(130, column.ColumnName);
                builder.AddContent(131, " (");
                builder.AddContent(132, column.DataType);
                builder.AddContent(133, ")");
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        // Computed fields that need measure resolution are left out of the picker; the option
        // value is the alias, so FieldName stores the alias rather than the display name.
        var selectableComputedFields = computedFields.Where(cf => !cf.RequiresMeasureResolution).ToList();
        if (selectableComputedFields.Any())
        {
            builder.OpenElement(134, "optgroup");
            builder.AddAttribute(135, "label", "Computed fields");
            foreach (var computedField in selectableComputedFields)
            {
                builder.OpenElement(136, "option");
                builder.AddAttribute(137, "value", computedField.FieldAlias);
                builder.AddContent(138, computedField.DisplayName);
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        // Display name
        builder.OpenElement(140, "div");
        builder.AddAttribute(141, "class", "login-field");
        builder.AddMarkupContent(142, "<label>Display Name</label>");
        builder.OpenElement(143, "input");
        builder.AddAttribute(144, "type", "text");
        builder.AddAttribute(145, "placeholder", "e.g. Total Cost");
        builder.AddAttribute(146, "value", BindConverter.FormatValue(editingMeasure.DisplayName));
        builder.AddAttribute(147, "onchange", EventCallback.Factory.CreateBinder(this, value => editingMeasure.DisplayName = value, editingMeasure.DisplayName));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        // Measure type
        builder.OpenElement(149, "div");
        builder.AddAttribute(150, "class", "login-field");
        builder.AddMarkupContent(151, "<label>Measure Type</label>");
        // Each option sets its own selected flag from AggregationType instead of binding the
        // select's value, and changes go through OnAggregationTypeChanged so leaving Average can
        // also clear the fill setting.
        builder.OpenElement(152, "select");
        builder.AddAttribute(153, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnAggregationTypeChanged));
        builder.OpenElement(154, "option");
        builder.AddAttribute(155, "value", "Sum");
        builder.AddAttribute(156, "selected", editingMeasure.AggregationType == "Sum");
        builder.AddContent(157, "Sum");
        builder.CloseElement();
        builder.OpenElement(159, "option");
        builder.AddAttribute(160, "value", "Average");
        builder.AddAttribute(161, "selected", editingMeasure.AggregationType == "Average");
        builder.AddContent(162, "Average");
        builder.CloseElement();
        builder.OpenElement(164, "option");
        builder.AddAttribute(165, "value", "Min");
        builder.AddAttribute(166, "selected", editingMeasure.AggregationType == "Min");
        builder.AddContent(167, "Minimum");
        builder.CloseElement();
        builder.OpenElement(169, "option");
        builder.AddAttribute(170, "value", "Max");
        builder.AddAttribute(171, "selected", editingMeasure.AggregationType == "Max");
        builder.AddContent(172, "Maximum");
        builder.CloseElement();
        builder.OpenElement(174, "option");
        builder.AddAttribute(175, "value", "Count");
        builder.AddAttribute(176, "selected", editingMeasure.AggregationType == "Count");
        builder.AddContent(177, "Count");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Display order
        builder.OpenElement(179, "div");
        builder.AddAttribute(180, "class", "login-field");
        builder.AddMarkupContent(181, "<label>Display Order</label>");
        builder.OpenElement(182, "input");
        builder.AddAttribute(183, "type", "number");
        builder.AddAttribute(184, "min", "1");
        // Invariant culture keeps the number format independent of the server culture when
        // formatting and parsing the order.
        builder.AddAttribute(185, "value", BindConverter.FormatValue(editingMeasure.MeasureOrder, CultureInfo.InvariantCulture));
        builder.AddAttribute(186, "onchange", EventCallback.Factory.CreateBinder(this, value => editingMeasure.MeasureOrder = value, editingMeasure.MeasureOrder, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        // Pair with field
        builder.OpenElement(188, "div");
        builder.AddAttribute(189, "class", "login-field");
        builder.AddMarkupContent(190, "<label>Pair With Field <span class=\"field-hint\">(optional — renders immediately after the chosen field on the tile)</span></label>");
        builder.OpenElement(191, "select");
        // An empty option value means no pairing; the list comes from allLevelFields, which only
        // contains levels that have at least one field.
        builder.AddAttribute(192, "value", BindConverter.FormatValue(editingMeasure.PairedFieldName));
        builder.AddAttribute(193, "onchange", EventCallback.Factory.CreateBinder(this, value => editingMeasure.PairedFieldName = value, editingMeasure.PairedFieldName));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(194, "option");
        builder.AddAttribute(195, "value");
        builder.AddMarkupContent(196, "— No pairing, render at end —");
        builder.CloseElement();
        foreach (var (_, levelName, fields) in allLevelFields)
        {
            builder.OpenElement(197, "optgroup");
            builder.AddAttribute(198, "label", levelName);
            foreach (var field in fields)
            {
                builder.OpenElement(199, "option");
                builder.AddAttribute(200, "value", field.FieldName);
                builder.AddContent(201, levelName);
                builder.AddMarkupContent(202, " — ");
                builder.AddContent(203, field.DisplayName);
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        // Show as fill
        var fillUnavailable = editingMeasure.AggregationType != "Average";
        builder.OpenElement(205, "div");
        builder.AddAttribute(206, "class", "login-field checkbox-field");
        builder.OpenElement(207, "input");
        builder.AddAttribute(208, "type", "checkbox");
        builder.AddAttribute(209, "id", "showFill");
        builder.AddAttribute(210, "disabled", fillUnavailable);
        // The checkbox stays bound even when disabled; OnAggregationTypeChanged clears ShowAsFill
        // when the type moves away from Average, so a change of type does not leave a disabled box
        // ticked.
        builder.AddAttribute(211, "checked", BindConverter.FormatValue(editingMeasure.ShowAsFill));
        builder.AddAttribute(212, "onchange", EventCallback.Factory.CreateBinder(this, value => editingMeasure.ShowAsFill = value, editingMeasure.ShowAsFill));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.OpenElement(214, "label");
        builder.AddAttribute(215, "for", "showFill");
        builder.AddAttribute(216, "style", fillUnavailable ? "opacity:0.4;" : "");
        builder.AddMarkupContent(217, "\n                            Show as Fill (glass of water effect)\n");
        if (fillUnavailable)
        {
            builder.AddMarkupContent(218, "<span class=\"field-hint\"> — only available for Average measures</span>");
        }
        builder.CloseElement();
        builder.CloseElement();

        // The colour picker and preview appear only while ShowAsFill is true, so unticking the box
        // hides them without discarding FillColor.
        if (editingMeasure.ShowAsFill)
        {
            builder.OpenElement(219, "div");
            builder.AddAttribute(220, "class", "login-field");
            builder.AddMarkupContent(221, "<label>Fill Colour</label>");
            builder.OpenElement(222, "div");
            builder.AddAttribute(223, "class", "color-picker-row");
            builder.OpenElement(224, "input");
            builder.AddAttribute(225, "type", "color");
            builder.AddAttribute(226, "value", BindConverter.FormatValue(editingMeasure.FillColor));
            // Bound on input rather than change, so the swatch text and preview update while the
            // picker is being dragged.
            builder.AddAttribute(227, "oninput", EventCallback.Factory.CreateBinder(this, value => editingMeasure.FillColor = value, editingMeasure.FillColor));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.OpenElement(229, "span");
            builder.AddAttribute(230, "class", "color-value");
            builder.AddContent(231, editingMeasure.FillColor);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(233, "<p class=\"field-hint\" style=\"margin:0.6rem 0 0.4rem;\">Preview — the fill sits behind the tile text, so check it stays readable at high values:</p>");
            builder.OpenElement(234, "div");
            builder.AddAttribute(235, "class", "tile");
            builder.AddAttribute(236, "style", "width:190px; cursor:default; background-color:#ffffff;");
            builder.AddMarkupContent(237, "<div class=\"tile-content-wrap\"><span class=\"tile-field-title\" style=\"font-size:0.95rem;\">Sample title</span>\n                                    <div class=\"tile-field-twocol-grid\"><span class=\"tile-field-label\">Status</span><span class=\"tile-field-value\">Active</span>\n                                        <span class=\"tile-field-label\">Owner</span><span class=\"tile-field-value\">Sample name</span>\n                                        <span class=\"tile-field-label\">Progress</span><span class=\"tile-field-value\">70%</span></div></div>");
            builder.OpenElement(238, "div");
            builder.AddAttribute(239, "class", "tile-fill-overlay");
            // The preview overlay uses a fixed 70% height to match the sample "Progress 70%"
            // value, showing how readable the text is over a high fill.
            builder.AddAttribute(240, "style", "height:70%; background-color:" + editingMeasure.FillColor + ";");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // Tile display style
        builder.OpenElement(241, "div");
        builder.AddAttribute(242, "class", "login-field");
        builder.AddMarkupContent(243, "<label>Tile Display Style <span class=\"field-hint\">(leave as default to use level setting)</span></label>");
        builder.OpenElement(244, "select");
        // An empty DisplayStyle selects the level-default option; AddNew sets it to empty so new
        // measures start there.
        builder.AddAttribute(245, "value", BindConverter.FormatValue(editingMeasure.DisplayStyle));
        builder.AddAttribute(246, "onchange", EventCallback.Factory.CreateBinder(this, value => editingMeasure.DisplayStyle = value, editingMeasure.DisplayStyle));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(247, "option");
        builder.AddAttribute(248, "value");
        builder.AddMarkupContent(249, "— Use level default —");
        builder.CloseElement();
        builder.OpenElement(251, "option");
        builder.AddAttribute(252, "value", "inline");
        builder.AddMarkupContent(253, "Inline — label and value on one line");
        builder.CloseElement();
        builder.OpenElement(255, "option");
        builder.AddAttribute(256, "value", "twocol");
        builder.AddMarkupContent(257, "Two column — values aligned to a consistent column");
        builder.CloseElement();
        builder.OpenElement(259, "option");
        builder.AddAttribute(260, "value", "stacked");
        builder.AddMarkupContent(261, "Stacked — label above, value below");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Actions
        builder.OpenElement(263, "div");
        builder.AddAttribute(264, "class", "admin-modal-actions");
        builder.OpenElement(265, "button");
        builder.AddAttribute(266, "class", "admin-btn");
        // SaveMeasure validates and checks for a fill conflict before any write; DoSaveMeasure
        // performs the write.
        builder.AddAttribute(267, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveMeasure));
        // Disabled while isSaving is true, which SaveMeasure sets before its first await.
        builder.AddAttribute(268, "disabled", isSaving);
        builder.AddContent(269, isSaving ? "Saving..." : "Save");
        builder.CloseElement();
        builder.OpenElement(271, "button");
        builder.AddAttribute(272, "class", "admin-btn-secondary");
        builder.AddAttribute(273, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelForm));
        builder.AddContent(274, "Cancel");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Confirming calls DoSaveMeasure directly, skipping the validation and fill lookup SaveMeasure
    /// already did; conflictingFillMeasure is set at this point, so the replace operation is used.
    /// </summary>
    private void BuildFillConflictModal(RenderTreeBuilder builder)
    {
        builder.OpenElement(275, "div");
        builder.AddAttribute(276, "class", "admin-modal-backdrop");
        builder.OpenElement(277, "div");
        builder.AddAttribute(278, "class", "admin-modal");
        builder.AddMarkupContent(279, "<h3>Replace Fill Measure?</h3>");
        builder.OpenElement(280, "p");
        builder.AddContent(281, fillConflictMessage);
        builder.CloseElement();
        if (!string.IsNullOrEmpty(formError))
        {
            builder.OpenElement(282, "div");
            builder.AddAttribute(283, "class", "login-error");
            builder.AddContent(284, formError);
            builder.CloseElement();
        }
        builder.OpenElement(285, "div");
        builder.AddAttribute(286, "class", "admin-modal-actions");
        builder.OpenElement(287, "button");
        builder.AddAttribute(288, "class", "admin-btn");
        builder.AddAttribute(289, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DoSaveMeasure));
        builder.AddContent(290, "Yes, Replace");
        builder.CloseElement();
        builder.OpenElement(292, "button");
        builder.AddAttribute(293, "class", "admin-btn-secondary");
        builder.AddAttribute(294, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelConflict));
        builder.AddContent(295, "Cancel");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Cancel only hides the dialog; deleteError and deletingMeasure stay as they are until the
    /// next DeleteMeasure.
    /// </summary>
    private void BuildDeleteConfirmModal(RenderTreeBuilder builder)
    {
        builder.OpenElement(296, "div");
        builder.AddAttribute(297, "class", "admin-modal-backdrop");
        builder.OpenElement(298, "div");
        builder.AddAttribute(299, "class", "admin-modal");
        builder.AddMarkupContent(300, "<h3>Confirm Delete</h3>");
        builder.OpenElement(301, "p");
        builder.AddContent(302, "Are you sure you want to delete the ");
        builder.OpenElement(303, "strong");
        builder.AddContent(304, deletingMeasure?.DisplayName);
        builder.CloseElement();
        builder.AddContent(305, " measure?");
        builder.CloseElement();
        if (!string.IsNullOrEmpty(deleteError))
        {
            builder.OpenElement(306, "div");
            builder.AddAttribute(307, "class", "login-error");
            builder.AddContent(308, deleteError);
            builder.CloseElement();
        }
        builder.OpenElement(309, "div");
        builder.AddAttribute(310, "class", "admin-modal-actions");
        builder.OpenElement(311, "button");
        builder.AddAttribute(312, "class", "admin-btn admin-btn-danger");
        builder.AddAttribute(313, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmDelete));
        builder.AddContent(314, "Delete");
        builder.CloseElement();
        builder.OpenElement(316, "button");
        builder.AddAttribute(317, "class", "admin-btn-secondary");
        builder.AddAttribute(318, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => showDeleteConfirm = false));
        builder.AddContent(319, "Cancel");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Lists each usage string returned for the measure; the only action is Close, so deletion
    /// cannot proceed from here.
    /// </summary>
    private void BuildDeleteBlockedModal(RenderTreeBuilder builder)
    {
        builder.OpenElement(320, "div");
        builder.AddAttribute(321, "class", "admin-modal-backdrop");
        builder.OpenElement(322, "div");
        builder.AddAttribute(323, "class", "admin-modal");
        builder.AddMarkupContent(324, "<h3>Cannot Delete</h3>");
        builder.OpenElement(325, "p");
        builder.OpenElement(326, "strong");
        builder.AddContent(327, deletingMeasure?.DisplayName);
        builder.CloseElement();
        builder.AddContent(328, " is still referenced and cannot be deleted.");
        builder.CloseElement();
        builder.AddMarkupContent(330, "<p style=\"margin-top:0.75rem;\"><strong>Used by computed fields:</strong></p>");
        builder.OpenElement(331, "ul");
        builder.AddAttribute(332, "style", "margin:0.25rem 0 0.75rem 1.25rem;");
        foreach (var usage in measureDeleteUsage)
        {
            builder.OpenElement(333, "li");
            builder.AddContent(334, usage);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(336, "<p style=\"margin-top:0.5rem;\">Remove or update those references first, then delete this measure.</p>");
        builder.OpenElement(337, "div");
        builder.AddAttribute(338, "class", "admin-modal-actions");
        builder.OpenElement(339, "button");
        builder.AddAttribute(340, "class", "admin-btn-secondary");
        builder.AddAttribute(341, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => showDeleteBlocked = false));
        builder.AddContent(342, "Close");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Steps run strictly in sequence, and each level costs up to four awaited service calls;
    /// measures are loaded last, after which isLoading is cleared.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        // Tooltip texts are loaded first so the header and table render their tooltips and info
        // icons once loading finishes.
        await TooltipTextSvc.EnsureLoadedAsync();

        var templateResult = await ConfigService.GetTemplateAsync(TemplateKey);
        templateName = templateResult?.Name ?? "Unknown Template";

        levels = await ConfigService.GetTemplateLevelsAsync(TemplateKey);

        // Load allLevelFields and per-level schema + computed field metadata
        foreach (var level in levels.OrderBy(l => l.LevelOrder))
        {
            var fields = await ConfigService.GetLevelFieldsAsync(level.LevelKey);
            // Levels with no fields are skipped here, so they never get an empty optgroup in the
            // pairing select.
            if (fields.Any())
                allLevelFields.Add((level.LevelKey, level.DisplayName, fields));

            // A data source key of 0 or less leaves the level without a column entry, and
            // GetColumnsForLevel then returns an empty list for it.
            int dsKey = await ConfigService.GetDataSourceKeyForLevelAsync(level.LevelKey);
            if (dsKey > 0)
            {
                var allCols = await SchemaService.GetColumnsAsync(dsKey, level.SchemaName, level.TableName);
                // Keeps only columns whose type name is in this numeric list, bit included; for
                // example an int column and a money column stay while a varchar or date column is
                // dropped.
                schemaColumnsByLevel[level.LevelKey] = allCols
                    .Where(c => c.DataType == "int" || c.DataType == "decimal" || c.DataType == "float"
                             || c.DataType == "numeric" || c.DataType == "money" || c.DataType == "smallmoney"
                             || c.DataType == "real" || c.DataType == "bit"
                             || c.DataType == "bigint" || c.DataType == "smallint" || c.DataType == "tinyint")
                    .ToList();
            }

            // Stored for every level, even when the service returns an empty list.
            computedFieldsByLevel[level.LevelKey] = await ConfigService.GetLevelComputedFieldsAsync(level.LevelKey);
        }

        measures = await ConfigService.GetTemplateMeasuresAsync(TemplateKey);
        isLoading = false;
    }

    /// <summary>
    /// A value that does not parse leaves the measure untouched; choosing the placeholder parses to
    /// 0, which disables the field select and clears FieldName.
    /// </summary>
    private void OnSourceLevelChanged(ChangeEventArgs e)
    {
        if (int.TryParse(e.Value?.ToString(), out int v))
        {
            editingMeasure.SourceLevelKey = v;
            editingMeasure.FieldName = string.Empty;
        }
    }

    /// <summary>
    /// The default source level is the one with the highest LevelOrder; with levels ordered 1, 2
    /// and 3 it picks the level at order 3, and with no levels the key stays 0.
    /// </summary>
    private void AddNew()
    {
        var defaultLevel = levels.OrderByDescending(l => l.LevelOrder).FirstOrDefault();
        editingMeasure = new ConfigTemplateMeasure
        {
            TemplateKey = TemplateKey,
            SourceLevelKey = defaultLevel?.LevelKey ?? 0,
            AggregationType = "Average",
            ShowAsFill = false,
            FillColor = "#4CAF50",
            DisplayStyle = string.Empty,
            MeasureOrder = measures.Count + 1
        };
        formError = "";
        showForm = true;
    }

    /// <summary>
    /// Copies each property into a new object so that form edits stay off the row until saved; a
    /// property not copied here would reach SaveTemplateMeasureAsync with its default value.
    /// </summary>
    private void EditMeasure(ConfigTemplateMeasure measure)
    {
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
            PairedFieldName = measure.PairedFieldName
        };
        formError = "";
        showForm = true;
    }

    /// <summary>
    /// Usage is fetched before any dialog opens; any reference shows the blocked dialog, and
    /// deleteError is cleared only on the path that opens the confirm dialog.
    /// </summary>
    private async Task DeleteMeasure(ConfigTemplateMeasure measure)
    {
        deletingMeasure = measure;
        measureDeleteUsage = await ConfigService.GetMeasureUsageAsync(measure.MeasureKey);
        if (measureDeleteUsage.Any())
        {
            showDeleteBlocked = true;
            return;
        }
        deleteError = "";
        showDeleteConfirm = true;
    }

    /// <summary>
    /// In read-only mode the confirm dialog stays open with the error message; otherwise the list
    /// is reloaded from the service after the delete instead of being edited locally.
    /// </summary>
    private async Task ConfirmDelete()
    {
        if (AuthState.IsDesignerReadOnly) { deleteError = "Read-only mode is enabled — changes cannot be saved."; return; }
        if (deletingMeasure != null)
        {
            await ConfigService.DeleteTemplateMeasureAsync(deletingMeasure.MeasureKey);
            measures = await ConfigService.GetTemplateMeasuresAsync(TemplateKey);
        }
        showDeleteConfirm = false;
    }

    /// <summary>
    /// Checks run in order and stop at the first failure, so only one message shows; for example, a
    /// missing level hides a missing display name until the level is chosen.
    /// </summary>
    private async Task SaveMeasure()
    {
        if (AuthState.IsDesignerReadOnly) { formError = "Read-only mode is enabled — changes cannot be saved."; return; }
        if (editingMeasure.SourceLevelKey == 0)
        {
            formError = "Please select a source level.";
            return;
        }
        if (string.IsNullOrWhiteSpace(editingMeasure.FieldName))
        {
            formError = "Please select a field.";
            return;
        }
        if (string.IsNullOrWhiteSpace(editingMeasure.DisplayName))
        {
            formError = "Please enter a display name.";
            return;
        }

        // The button is disabled before the first await, so a second click cannot start another save.
        isSaving = true;
        // Check if setting fill and another measure already has it
        if (editingMeasure.ShowAsFill)
        {
            // Finding the current measure itself is not a conflict; a new measure has key 0, so
            // any existing fill measure conflicts with it.
            var existing = await ConfigService.GetTemplateFillMeasureAsync(TemplateKey);
            if (existing != null && existing.MeasureKey != editingMeasure.MeasureKey)
            {
                conflictingFillMeasure = existing;
                var existingLevel = levels.FirstOrDefault(l => l.LevelKey == existing.SourceLevelKey);
                // The level name comes from the loaded levels; if it is not found, the text before
                // the dash is empty.
                fillConflictMessage = $"\"{existingLevel?.DisplayName} — {existing.DisplayName}\" is currently set as the fill measure. Replace it with this one?";
                showFillConflictConfirm = true;
                // Saving is reset because the conflict dialog now waits for the user;
                // DoSaveMeasure sets it again if they confirm.
                isSaving = false;
                return;
            }
        }

        // Reached only when fill is off or no other measure holds it, in which case
        // conflictingFillMeasure is normally null and a plain save is used.
        await DoSaveMeasure();
    }

    /// <summary>
    /// Reached both from SaveMeasure and from the conflict dialog's confirm button, so it repeats
    /// the read-only check that the dialog path would otherwise skip.
    /// </summary>
    private async Task DoSaveMeasure()
    {
        if (AuthState.IsDesignerReadOnly) { formError = "Read-only mode is enabled — changes cannot be saved."; return; }
        isSaving = true;
        formError = "";
        try
        {
            // The replace operation is used only when this measure keeps fill and a different fill
            // holder was recorded; if the user unticked fill, a plain save runs.
            if (editingMeasure.ShowAsFill && conflictingFillMeasure != null)
            {
                await ConfigService.ReplaceTemplateFillMeasureAsync(conflictingFillMeasure.MeasureKey, editingMeasure);
            }
            else
            {
                await ConfigService.SaveTemplateMeasureAsync(editingMeasure);
            }
            // Reloading after the write picks up service-side changes, such as the previous fill
            // holder losing its flag, before the dialogs close.
            measures = await ConfigService.GetTemplateMeasuresAsync(TemplateKey);
            showForm = false;
            showFillConflictConfirm = false;
            conflictingFillMeasure = null;
        }
        catch
        {
            // Any exception is turned into one generic message; the form and the conflict dialog
            // stay open with editingMeasure intact so the user can retry.
            formError = "Failed to save measure. Please try again.";
        }
        finally
        {
            // Runs on success and failure alike, so the Save button is re-enabled either way.
            isSaving = false;
        }
    }

    /// <summary>
    /// The measure form stays open with ShowAsFill still ticked, so the user can untick it or save
    /// again, which repeats the conflict check.
    /// </summary>
    private void CancelConflict()
    {
        showFillConflictConfirm = false;
        conflictingFillMeasure = null;
    }

    /// <summary>
    /// A null value falls back to Sum; any type other than Average also clears ShowAsFill, which
    /// hides the colour section.
    /// </summary>
    private void OnAggregationTypeChanged(ChangeEventArgs e)
    {
        editingMeasure.AggregationType = e.Value?.ToString() ?? "Sum";
        if (editingMeasure.AggregationType != "Average")
            editingMeasure.ShowAsFill = false;
    }

    /// <summary>
    /// editingMeasure is kept as is; AddNew or EditMeasure replaces it the next time the form
    /// opens.
    /// </summary>
    private void CancelForm()
    {
        showForm = false;
        formError = "";
    }

    /// <summary>
    /// A ReturnExpanded of 7 navigates to the analysis page with expanded=7; 0 or a negative value
    /// navigates without the query string.
    /// </summary>
    private void GoBack() => Navigation.NavigateTo(ReturnExpanded > 0 ? $"/admin/analysis?expanded={ReturnExpanded}" : "/admin/analysis");
}
