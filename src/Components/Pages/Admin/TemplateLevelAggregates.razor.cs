/*
 * Admin page for the numeric aggregates of one template level: it lists, adds, edits and deletes
 * them, and lets designers choose where each value appears. OnInitializedAsync loads the level,
 * its numeric columns and its aggregates. It also gathers two sets from the template's other
 * levels, the fields they already Sum and the column names of shallower levels, and
 * IsBlockedForSum checks against both. BuildRenderTree draws the list plus whichever modal flags
 * are set, and each event handler changes fields so the next render reflects them. Saving goes
 * through SaveAggregate's checks, may pause on a prompt to replace the template's current fill
 * aggregate, then DoSaveAggregate writes and reloads. Every handler that writes returns early with
 * a message when read-only Designer mode is on.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using VisualNavigator.Auth;
using VisualNavigator.ConfigModels;
using VisualNavigator.Services;

namespace VisualNavigator.Components.Pages.Admin;

/// <summary>
/// Besides this policy, BuildRenderTree checks login and designer access itself on every render and
/// shows only a denial box with a login button when either check fails.
/// </summary>
[Microsoft.AspNetCore.Authorization.Authorize(Policy = "DesignerAccess")]
[Route("/admin/templates/{TemplateKey:int}/levels/{LevelKey:int}/aggregates")]
public class TemplateLevelAggregates : ComponentBase, IDisposable
{
    /// <summary>
    /// Both route keys are constrained to int, so a non-numeric segment never reaches this page;
    /// LevelKey picks the level whose aggregates are listed and saved.
    /// </summary>
    [Parameter] public int TemplateKey { get; set; }
    [Parameter] public int LevelKey { get; set; }
    /// <summary>
    /// Read from the query string; it stays 0 when absent, and GoBack then returns to the plain
    /// analysis page instead of passing an expanded item.
    /// </summary>
    [SupplyParameterFromQuery(Name = "returnExpanded")] public int ReturnExpanded { get; set; }

    /// <summary>
    /// AuthState is read on every render and again at the start of each handler that writes, so the
    /// read-only and access checks use its value at that moment.
    /// </summary>
    [Inject] private AppAuthStateProvider AuthState { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private ConfigService ConfigService { get; set; } = default!;
    [Inject] private SchemaService SchemaService { get; set; } = default!;
    [Inject] private TooltipTextService TooltipTextSvc { get; set; } = default!;

    /// <summary>
    /// Builds a small fragment for a column header. When the tooltip service has no text for the
    /// key, the fragment renders nothing, so headers without configured help show no icon.
    /// </summary>
    private RenderFragment InfoIcon(string key) => builder =>
    {
        var text = TooltipTextSvc.Get(key);
        if (string.IsNullOrEmpty(text)) return;
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", "admin-th-info");
        // The help text travels in a data attribute on the span rather than as visible content;
        // only the icon character is rendered as text.
        builder.AddAttribute(2, "data-info", text);
        builder.AddContent(3, "ⓘ");
        builder.CloseElement();
    };

    /// <summary>
    /// Starts true so the first render, before OnInitializedAsync finishes, shows "Loading..."
    /// rather than the empty-list message.
    /// </summary>
    private bool isLoading = true;
    /// <summary>
    /// Each flag controls one modal. showForm stays true while the fill-replace prompt is open, so
    /// both are drawn and the prompt comes later in the markup.
    /// </summary>
    private bool showForm, showDeleteConfirm, showFillConflictConfirm;
    /// <summary>
    /// Disables the Save button and changes its label while a save is in flight; SaveAggregate
    /// resets it when it stops at the fill prompt.
    /// </summary>
    private bool isSaving;
    /// <summary>
    /// Set by Dispose so FlashSaved's delayed continuation does not re-render a page that has been
    /// torn down.
    /// </summary>
    private bool _disposed;
    /// <summary>
    /// savedField and savedAggKey together mark which checkbox gets the green tick: savedField is
    /// "tile", "tooltip" or "list", and savedAggKey 0 with an empty savedField means no tick.
    /// </summary>
    private string savedField = "";
    private int savedAggKey;
    /// <summary>
    /// Reloaded from ConfigService after every save and delete; the checkbox toggles change items
    /// in this list directly instead of reloading.
    /// </summary>
    private List<ConfigLevelAggregate> aggregates = new();
    /// <summary>
    /// Only columns of this level's table whose SQL type is in the numeric list in
    /// OnInitializedAsync; it stays empty when the level has no data source key.
    /// </summary>
    private List<ColumnInfo> numericColumns = new();
    /// <summary>
    /// The form always edits a separate object, built fresh by AddNew or copied by EditAggregate,
    /// so cancelling leaves the listed row untouched.
    /// </summary>
    private ConfigLevelAggregate editingAggregate = new();
    private string levelName = "";
    private string tableName = "";
    private string schemaName = "";
    private string formError = "";
    private ConfigLevelAggregate? deletingAggregate;
    /// <summary>
    /// Holds the template's current fill aggregate while the replace prompt is open;
    /// DoSaveAggregate turns its fill off before saving the edited one.
    /// </summary>
    private ConfigLevelAggregate? conflictingFillAggregate;
    private string fillConflictMessage = "";
    private string deleteError = "";
    /// <summary>
    /// Set by the checkbox toggles when read-only mode blocks a change; it is shown above the
    /// header because the form's error area is not visible then.
    /// </summary>
    private string listMessage = "";
    /// <summary>
    /// One entry per template level that has fields, in level order, including the current level;
    /// it feeds the grouped options of the Pair With Field select.
    /// </summary>
    private List<(int LevelKey, string LevelName, List<ConfigTemplateLevelField> Fields)> allLevelFields = new();

    // Sum aggregate dependency tracking
    private HashSet<string> _fieldsUsedAsSumElsewhere = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Filled once during initialisation from the database schema, so it only changes when the page
    /// loads again.
    /// </summary>
    private HashSet<string> _columnNamesAtHigherLevels = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Empty when adding, or when the edited aggregate was saved as Average, so in those cases no
    /// column is exempt from the Sum block.
    /// </summary>
    private string _originalFieldName = string.Empty;

    /// <summary>
    /// Appended after a checkbox for 1.5 seconds by FlashSaved to confirm that the toggle was
    /// written.
    /// </summary>
    private const string SavedTickMarkup = "<span style=\"color:#26b050; font-size:0.75rem; margin-left:4px;\">✓</span>";

    /// <summary>
    /// Sequence numbers are fixed literals per source position, as Blazor's diffing needs, so the
    /// same numbers repeat on each pass of the row loops. Keep them as literals and unique per
    /// position when editing.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Level Aggregates")));
        builder.CloseComponent();

        // The early return comes before the admin container opens, so the closing call at the end
        // is never reached unbalanced; only the page title and denial box are emitted.
        if (!AuthState.IsLoggedIn || !AuthState.HasDesignerAccess)
        {
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "login-container");
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "login-box");
            builder.AddMarkupContent(7, "<h2>Access Denied</h2>");
            builder.OpenElement(8, "button");
            builder.AddAttribute(9, "class", "login-btn");
            builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Navigation.NavigateTo("/login", false, false)));
            builder.AddContent(11, "Go to Login");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            return;
        }

        // This container is closed by the very last CloseElement in the method, after all modals.
        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "admin-container");

        // The banner is informational only; each write handler enforces read-only mode on its own.
        if (AuthState.IsDesignerReadOnly)
            builder.AddMarkupContent(14, "<div class=\"admin-readonly-banner\">View only — read-only Designer mode is enabled. Changes cannot be saved.</div>");

        if (!string.IsNullOrEmpty(listMessage))
        {
            builder.OpenElement(15, "div");
            builder.AddAttribute(16, "class", "login-error");
            builder.AddAttribute(17, "style", "margin-bottom:1rem;");
            builder.AddContent(18, listMessage);
            builder.CloseElement();
        }

        // Page header
        builder.OpenElement(19, "div");
        builder.AddAttribute(20, "class", "admin-page-header");
        builder.OpenElement(21, "div");
        builder.OpenElement(22, "h2");
        builder.AddContent(23, levelName);
        builder.AddMarkupContent(24, " — Aggregates");
        builder.CloseElement();
        builder.AddMarkupContent(26, "<p class=\"admin-welcome\">Configure progress fill and aggregate calculations</p>");
        builder.CloseElement();
        builder.OpenElement(28, "div");
        builder.OpenElement(29, "button");
        builder.AddAttribute(30, "class", "admin-btn");
        builder.AddAttribute(31, "data-tooltip", TooltipTextSvc.Get("TLA_AddAggregate"));
        builder.AddAttribute(32, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddNew));
        builder.AddContent(33, "+ Add Aggregate");
        builder.CloseElement();
        builder.OpenElement(35, "button");
        builder.AddAttribute(36, "class", "admin-btn-secondary");
        builder.AddAttribute(37, "data-tooltip", TooltipTextSvc.Get("Nav_Back"));
        builder.AddAttribute(38, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoBack));
        builder.AddMarkupContent(39, "← Back");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Aggregate list
        if (isLoading)
        {
            // Loading wins over the empty check, so an empty aggregates list is not reported as
            // "no aggregates" before data arrives.
            builder.AddMarkupContent(40, "<p>Loading...</p>");
        }
        else if (aggregates.Count == 0)
        {
            builder.AddMarkupContent(41, "<p class=\"admin-empty\">No aggregates configured yet. Click Add Aggregate to get started.</p>");
        }
        else
        {
            builder.OpenElement(42, "div");
            builder.AddAttribute(43, "class", "admin-table");
            builder.OpenElement(44, "table");
            builder.OpenElement(45, "thead");
            builder.OpenElement(46, "tr");
            builder.AddMarkupContent(47, "<th>Field Name</th>");
            builder.AddMarkupContent(48, "<th>Display Name</th>");
            builder.AddMarkupContent(49, "<th>Type</th>");
            builder.OpenElement(50, "th");
            builder.AddContent(51, "Show as Fill ");
            builder.AddContent(52, InfoIcon("TLA_InfoShowAsFill"));
            builder.CloseElement();
            builder.OpenElement(54, "th");
            builder.AddContent(55, "Fill Colour ");
            builder.AddContent(56, InfoIcon("TLA_InfoFillColour"));
            builder.CloseElement();
            builder.OpenElement(58, "th");
            builder.AddAttribute(59, "style", "text-align:center;");
            builder.AddContent(60, "Show on Tile ");
            builder.AddContent(61, InfoIcon("TLA_InfoShowOnTile"));
            builder.CloseElement();
            builder.OpenElement(63, "th");
            builder.AddAttribute(64, "style", "text-align:center;");
            builder.AddContent(65, "Show on Tooltip ");
            builder.AddContent(66, InfoIcon("TLA_InfoShowOnTooltip"));
            builder.CloseElement();
            builder.OpenElement(68, "th");
            builder.AddAttribute(69, "style", "text-align:center;");
            builder.AddContent(70, "Show in List ");
            builder.AddContent(71, InfoIcon("TLA_InfoShowInList"));
            builder.CloseElement();
            builder.AddMarkupContent(73, "<th>Actions</th>");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(75, "tbody");
            // One row per aggregate. Every handler lambda captures the row's own agg, so Edit,
            // Delete and the toggles act on that item.
            foreach (var agg in aggregates)
            {
                builder.OpenElement(76, "tr");
                builder.OpenElement(77, "td");
                builder.AddContent(78, agg.FieldName);
                builder.CloseElement();
                builder.OpenElement(80, "td");
                builder.AddContent(81, agg.DisplayName);
                builder.CloseElement();
                builder.OpenElement(83, "td");
                builder.AddContent(84, agg.AggregationType);
                builder.CloseElement();
                builder.OpenElement(86, "td");
                // A tick marks the fill aggregate; the colour cell next to it is drawn whatever
                // ShowAsFill holds.
                builder.AddContent(87, agg.ShowAsFill ? "✓" : "");
                builder.CloseElement();
                builder.OpenElement(89, "td");
                builder.OpenElement(90, "div");
                builder.AddAttribute(91, "style", "width:40px; height:20px; background-color:" + agg.FillColor + "; border-radius:3px; border:1px solid #ccc;");
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(93, "td");
                builder.AddAttribute(94, "style", "text-align:center;");
                builder.OpenElement(95, "input");
                builder.AddAttribute(96, "type", "checkbox");
                builder.AddAttribute(97, "checked", agg.ShowValue);
                // For a checkbox, ChangeEventArgs.Value is a bool, so the cast gives the new
                // checked state that the toggle saves straight away.
                builder.AddAttribute(98, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, async e => await ToggleShowValue(agg, (bool)e.Value!)));
                builder.CloseElement();
                // The tick appears only in the cell whose aggregate key and field both match what
                // FlashSaved last stored; for example, toggling the tooltip box of key 7 sets 7
                // and "tooltip", so only that cell shows it.
                if (savedAggKey == agg.AggregateKey && savedField == "tile")
                    builder.AddMarkupContent(99, SavedTickMarkup);
                builder.CloseElement();

                builder.OpenElement(101, "td");
                builder.AddAttribute(102, "style", "text-align:center;");
                builder.OpenElement(103, "input");
                builder.AddAttribute(104, "type", "checkbox");
                builder.AddAttribute(105, "checked", agg.ShowOnTooltip);
                builder.AddAttribute(106, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, async e => await ToggleShowOnTooltip(agg, (bool)e.Value!)));
                builder.CloseElement();
                if (savedAggKey == agg.AggregateKey && savedField == "tooltip")
                    builder.AddMarkupContent(107, SavedTickMarkup);
                builder.CloseElement();

                builder.OpenElement(109, "td");
                builder.AddAttribute(110, "style", "text-align:center;");
                builder.OpenElement(111, "input");
                builder.AddAttribute(112, "type", "checkbox");
                builder.AddAttribute(113, "checked", agg.ShowInList);
                builder.AddAttribute(114, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, async e => await ToggleShowInList(agg, (bool)e.Value!)));
                builder.CloseElement();
                if (savedAggKey == agg.AggregateKey && savedField == "list")
                    builder.AddMarkupContent(115, SavedTickMarkup);
                builder.CloseElement();

                builder.OpenElement(117, "td");
                builder.OpenElement(118, "button");
                builder.AddAttribute(119, "class", "admin-btn-small");
                builder.AddAttribute(120, "data-tooltip", TooltipTextSvc.Get("TLA_EditAggregate"));
                // Opens the form on a copy of this row, not the row itself.
                builder.AddAttribute(121, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => EditAggregate(agg)));
                builder.AddContent(122, "Edit");
                builder.CloseElement();
                builder.OpenElement(124, "button");
                builder.AddAttribute(125, "class", "admin-btn-small admin-btn-danger");
                builder.AddAttribute(126, "data-tooltip", TooltipTextSvc.Get("TLA_DeleteAggregate"));
                // Only opens the confirmation; nothing is deleted until ConfirmDelete runs.
                builder.AddAttribute(127, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteAggregate(agg)));
                builder.AddContent(128, "Delete");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // Add / edit form
        if (showForm)
        {
            builder.OpenElement(129, "div");
            builder.AddAttribute(130, "class", "admin-modal-backdrop");
            builder.OpenElement(131, "div");
            builder.AddAttribute(132, "class", "admin-modal");
            builder.OpenElement(133, "h3");
            // A zero AggregateKey marks an aggregate that AddNew created and that has not been
            // saved yet.
            builder.AddContent(134, editingAggregate.AggregateKey == 0 ? "Add Aggregate" : "Edit Aggregate");
            builder.CloseElement();
            if (!string.IsNullOrEmpty(formError))
            {
                builder.OpenElement(135, "div");
                builder.AddAttribute(136, "class", "login-error");
                builder.AddContent(137, formError);
                builder.CloseElement();
            }
            builder.AddMarkupContent(138, "<div class=\"join-hint\"><p><strong>Average</strong> — use for percentages and progress (e.g. PercentComplete)</p>\n                        <p><strong>Sum</strong> — use for totals (e.g. Cost, Hours)</p></div>");

            builder.OpenElement(139, "div");
            builder.AddAttribute(140, "class", "login-field");
            builder.AddMarkupContent(141, "<label>Field <span class=\"field-hint\">(must be numeric)</span></label>");
            builder.OpenElement(142, "select");
            // The value, the binder and SetUpdatesAttributeName together form a two-way binding:
            // the binder writes the choice into editingAggregate and Blazor keeps the DOM value in
            // step.
            builder.AddAttribute(143, "value", BindConverter.FormatValue(editingAggregate.FieldName));
            builder.AddAttribute(144, "onchange", EventCallback.Factory.CreateBinder(this, (string? value) => editingAggregate.FieldName = value!, editingAggregate.FieldName));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(145, "option");
            // The placeholder has an empty value, so picking it clears FieldName, and
            // SaveAggregate then rejects the save with "Please select a field."
            builder.AddAttribute(146, "value");
            builder.AddContent(147, "-- Select a numeric field --");
            builder.CloseElement();
            // The list narrows when the type is Sum; see AvailableNumericColumns. A previously
            // chosen field that is now filtered out is cleared by OnAggregationTypeChanged.
            foreach (var c in AvailableNumericColumns)
            {
                builder.OpenElement(148, "option");
                builder.AddAttribute(149, "value", c.ColumnName);
                builder.AddContent(150, c.ColumnName);
                builder.AddContent(151, " (");
                builder.AddContent(152, c.DataType);
                builder.AddContent(153, ")");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(155, "div");
            builder.AddAttribute(156, "class", "login-field");
            builder.AddMarkupContent(157, "<label>Display Name</label>");
            builder.OpenElement(158, "input");
            builder.AddAttribute(159, "type", "text");
            builder.AddAttribute(160, "placeholder", "e.g. Progress");
            builder.AddAttribute(161, "value", BindConverter.FormatValue(editingAggregate.DisplayName));
            builder.AddAttribute(162, "onchange", EventCallback.Factory.CreateBinder(this, (string? value) => editingAggregate.DisplayName = value!, editingAggregate.DisplayName));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(164, "div");
            builder.AddAttribute(165, "class", "login-field");
            builder.AddMarkupContent(166, "<label>Pair With Field <span class=\"field-hint\">(optional — renders immediately after the chosen field on the tile)</span></label>");
            builder.OpenElement(167, "select");
            builder.AddAttribute(168, "value", BindConverter.FormatValue(editingAggregate.PairedFieldName));
            builder.AddAttribute(169, "onchange", EventCallback.Factory.CreateBinder(this, (string? value) => editingAggregate.PairedFieldName = value!, editingAggregate.PairedFieldName));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(170, "option");
            builder.AddAttribute(171, "value");
            builder.AddMarkupContent(172, "— No pairing, render at end —");
            builder.CloseElement();
            // Option values are field names only; the level name is added to the visible text so
            // identically named fields from different levels can be told apart.
            foreach (var (_, groupName, groupFields) in allLevelFields)
            {
                builder.OpenElement(173, "optgroup");
                builder.AddAttribute(174, "label", groupName);
                foreach (var field in groupFields)
                {
                    builder.OpenElement(175, "option");
                    builder.AddAttribute(176, "value", field.FieldName);
                    builder.AddContent(177, groupName);
                    builder.AddMarkupContent(178, " — ");
                    builder.AddContent(179, field.DisplayName);
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(181, "div");
            builder.AddAttribute(182, "class", "login-field");
            builder.AddMarkupContent(183, "<label>Aggregation Type</label>");
            builder.OpenElement(184, "select");
            builder.AddAttribute(185, "value", editingAggregate.AggregationType);
            // This select is not bound two-way but goes through OnAggregationTypeChanged, so
            // switching to Sum can clear a blocked field and report why.
            builder.AddAttribute(186, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnAggregationTypeChanged));
            builder.OpenElement(187, "option");
            builder.AddAttribute(188, "value", "Average");
            builder.AddContent(189, "Average");
            builder.CloseElement();
            builder.OpenElement(191, "option");
            builder.AddAttribute(192, "value", "Sum");
            builder.AddContent(193, "Sum");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(195, "div");
            builder.AddAttribute(196, "class", "login-field checkbox-field");
            builder.OpenElement(197, "input");
            builder.AddAttribute(198, "type", "checkbox");
            builder.AddAttribute(199, "id", "showFill");
            builder.AddAttribute(200, "checked", BindConverter.FormatValue(editingAggregate.ShowAsFill));
            // Checking this re-renders the form with the colour picker and preview; unchecking
            // hides them but keeps the FillColor value.
            builder.AddAttribute(201, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => editingAggregate.ShowAsFill = value, editingAggregate.ShowAsFill));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.AddMarkupContent(203, "<label for=\"showFill\">Show as Fill (glass of water effect)</label>");
            builder.CloseElement();

            if (editingAggregate.ShowAsFill)
            {
                builder.OpenElement(204, "div");
                builder.AddAttribute(205, "class", "login-field");
                builder.AddMarkupContent(206, "<label>Fill Colour</label>");
                builder.OpenElement(207, "div");
                builder.AddAttribute(208, "class", "color-picker-row");
                builder.OpenElement(209, "input");
                builder.AddAttribute(210, "type", "color");
                builder.AddAttribute(211, "value", BindConverter.FormatValue(editingAggregate.FillColor));
                // Bound on oninput, not onchange, so the preview and hex label follow the picker
                // while the user is still dragging.
                builder.AddAttribute(212, "oninput", EventCallback.Factory.CreateBinder(this, (string? value) => editingAggregate.FillColor = value!, editingAggregate.FillColor));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.OpenElement(214, "span");
                builder.AddAttribute(215, "class", "color-value");
                builder.AddContent(216, editingAggregate.FillColor);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(218, "<p class=\"field-hint\" style=\"margin:0.6rem 0 0.4rem;\">Preview — the fill sits behind the tile text, so check it stays readable at high values:</p>");
                builder.OpenElement(219, "div");
                builder.AddAttribute(220, "class", "tile");
                builder.AddAttribute(221, "style", "width:190px; cursor:default; background-color:#ffffff;");
                builder.AddMarkupContent(222, "<div class=\"tile-content-wrap\"><span class=\"tile-field-title\" style=\"font-size:0.95rem;\">Sample title</span>\n                                    <div class=\"tile-field-twocol-grid\"><span class=\"tile-field-label\">Status</span><span class=\"tile-field-value\">Active</span>\n                                        <span class=\"tile-field-label\">Owner</span><span class=\"tile-field-value\">Sample name</span>\n                                        <span class=\"tile-field-label\">Progress</span><span class=\"tile-field-value\">70%</span></div></div>");
                builder.OpenElement(223, "div");
                builder.AddAttribute(224, "class", "tile-fill-overlay");
                // The overlay height of 70% matches the sample "Progress 70%" value, so the
                // preview shows how the tile looks when the fill is well up.
                builder.AddAttribute(225, "style", "height:70%; background-color:" + editingAggregate.FillColor + ";");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.OpenElement(226, "div");
            builder.AddAttribute(227, "class", "login-field checkbox-field");
            builder.OpenElement(228, "input");
            builder.AddAttribute(229, "type", "checkbox");
            builder.AddAttribute(230, "id", "showValue");
            builder.AddAttribute(231, "checked", BindConverter.FormatValue(editingAggregate.ShowValue));
            builder.AddAttribute(232, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => editingAggregate.ShowValue = value, editingAggregate.ShowValue));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.AddMarkupContent(234, "<label for=\"showValue\">Show Value on Tile</label>");
            builder.CloseElement();

            builder.OpenElement(236, "div");
            builder.AddAttribute(237, "class", "login-field");
            builder.AddMarkupContent(238, "<label>Tile Display Style <span class=\"field-hint\">(leave as default to use level setting)</span></label>");
            builder.OpenElement(239, "select");
            // An empty value means the tile uses the level's own style; the other three values are
            // stored as given.
            builder.AddAttribute(240, "value", BindConverter.FormatValue(editingAggregate.DisplayStyle));
            builder.AddAttribute(241, "onchange", EventCallback.Factory.CreateBinder(this, (string? value) => editingAggregate.DisplayStyle = value!, editingAggregate.DisplayStyle));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(242, "option");
            builder.AddAttribute(243, "value");
            builder.AddMarkupContent(244, "— Use level default —");
            builder.CloseElement();
            builder.OpenElement(246, "option");
            builder.AddAttribute(247, "value", "inline");
            builder.AddMarkupContent(248, "Inline — label and value on one line");
            builder.CloseElement();
            builder.OpenElement(250, "option");
            builder.AddAttribute(251, "value", "twocol");
            builder.AddMarkupContent(252, "Two column — values aligned to a consistent column");
            builder.CloseElement();
            builder.OpenElement(254, "option");
            builder.AddAttribute(255, "value", "stacked");
            builder.AddMarkupContent(256, "Stacked — label above, value below");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(258, "div");
            builder.AddAttribute(259, "class", "login-field checkbox-field");
            builder.OpenElement(260, "input");
            builder.AddAttribute(261, "type", "checkbox");
            builder.AddAttribute(262, "id", "showOnTooltip");
            builder.AddAttribute(263, "checked", BindConverter.FormatValue(editingAggregate.ShowOnTooltip));
            builder.AddAttribute(264, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => editingAggregate.ShowOnTooltip = value, editingAggregate.ShowOnTooltip));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.AddMarkupContent(266, "<label for=\"showOnTooltip\">Show Value on Tooltip</label>");
            builder.CloseElement();

            builder.OpenElement(268, "div");
            builder.AddAttribute(269, "class", "login-field checkbox-field");
            builder.OpenElement(270, "input");
            builder.AddAttribute(271, "type", "checkbox");
            builder.AddAttribute(272, "id", "showInList");
            builder.AddAttribute(273, "checked", BindConverter.FormatValue(editingAggregate.ShowInList));
            builder.AddAttribute(274, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => editingAggregate.ShowInList = value, editingAggregate.ShowInList));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.AddMarkupContent(276, "<label for=\"showInList\">Show Value in List View</label>");
            builder.CloseElement();

            builder.OpenElement(278, "div");
            builder.AddAttribute(279, "class", "admin-modal-actions");
            builder.OpenElement(280, "button");
            builder.AddAttribute(281, "class", "admin-btn");
            builder.AddAttribute(282, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAggregate));
            // Stays disabled from just before the fill lookup until DoSaveAggregate finishes or
            // the fill prompt opens.
            builder.AddAttribute(283, "disabled", isSaving);
            builder.AddContent(284, isSaving ? "Saving..." : "Save");
            builder.CloseElement();
            builder.OpenElement(286, "button");
            builder.AddAttribute(287, "class", "admin-btn-secondary");
            builder.AddAttribute(288, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelForm));
            builder.AddContent(289, "Cancel");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // Fill replacement confirmation
        if (showFillConflictConfirm)
        {
            // Drawn after the form, so it sits above it, while the form stays open underneath for
            // when the prompt is cancelled.
            builder.OpenElement(290, "div");
            builder.AddAttribute(291, "class", "admin-modal-backdrop");
            builder.OpenElement(292, "div");
            builder.AddAttribute(293, "class", "admin-modal");
            builder.AddMarkupContent(294, "<h3>Replace Fill Aggregate?</h3>");
            builder.OpenElement(295, "p");
            builder.AddContent(296, fillConflictMessage);
            builder.CloseElement();
            // formError appears here too, so a read-only refusal from DoSaveAggregate is visible
            // while this prompt is open.
            if (!string.IsNullOrEmpty(formError))
            {
                builder.OpenElement(297, "div");
                builder.AddAttribute(298, "class", "login-error");
                builder.AddContent(299, formError);
                builder.CloseElement();
            }
            builder.OpenElement(300, "div");
            builder.AddAttribute(301, "class", "admin-modal-actions");
            builder.OpenElement(302, "button");
            builder.AddAttribute(303, "class", "admin-btn");
            // Confirming skips SaveAggregate's checks and goes straight to DoSaveAggregate, which
            // first clears the old fill.
            builder.AddAttribute(304, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DoSaveAggregate));
            builder.AddContent(305, "Yes, Replace");
            builder.CloseElement();
            builder.OpenElement(307, "button");
            builder.AddAttribute(308, "class", "admin-btn-secondary");
            // Closes only the prompt; the form stays open with its edits intact.
            builder.AddAttribute(309, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelConflict));
            builder.AddContent(310, "Cancel");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // Delete confirmation
        if (showDeleteConfirm)
        {
            builder.OpenElement(311, "div");
            builder.AddAttribute(312, "class", "admin-modal-backdrop");
            builder.OpenElement(313, "div");
            builder.AddAttribute(314, "class", "admin-modal");
            builder.AddMarkupContent(315, "<h3>Confirm Delete</h3>");
            builder.OpenElement(316, "p");
            builder.AddContent(317, "Are you sure you want to delete the ");
            builder.OpenElement(318, "strong");
            // Null-conditional so the prompt renders without throwing even when no aggregate is
            // held.
            builder.AddContent(319, deletingAggregate?.DisplayName);
            builder.CloseElement();
            builder.AddContent(320, " aggregate?");
            builder.CloseElement();
            if (!string.IsNullOrEmpty(deleteError))
            {
                builder.OpenElement(321, "div");
                builder.AddAttribute(322, "class", "login-error");
                builder.AddContent(323, deleteError);
                builder.CloseElement();
            }
            builder.OpenElement(324, "div");
            builder.AddAttribute(325, "class", "admin-modal-actions");
            builder.OpenElement(326, "button");
            builder.AddAttribute(327, "class", "admin-btn admin-btn-danger");
            builder.AddAttribute(328, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmDelete));
            builder.AddContent(329, "Delete");
            builder.CloseElement();
            builder.OpenElement(331, "button");
            builder.AddAttribute(332, "class", "admin-btn-secondary");
            // Cancelling just hides the prompt; deletingAggregate keeps its value until the next
            // Delete click replaces it.
            builder.AddAttribute(333, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { showDeleteConfirm = false; }));
            builder.AddContent(334, "Cancel");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// A field is blocked for Sum when it also exists as a column at a higher level, or when
    /// another level already sums it. The field of a Sum aggregate opened for editing is exempt,
    /// so an existing Sum aggregate can be saved again without blocking itself. Both
    /// sets compare case-insensitively, so "Cost" and "cost" count as the same column.
    /// </summary>
    private bool IsBlockedForSum(string columnName)
        => !columnName.Equals(_originalFieldName, StringComparison.OrdinalIgnoreCase) &&
           (_columnNamesAtHigherLevels.Contains(columnName) ||
            _fieldsUsedAsSumElsewhere.Contains(columnName));

    /// <summary>
    /// With Sum selected, columns that IsBlockedForSum rejects are left out. For example, with
    /// Cost, Hours and PercentComplete numeric and Cost also present at a higher level, Sum offers
    /// only Hours and PercentComplete, unless the aggregate being edited was already a Sum on Cost.
    /// </summary>
    private IEnumerable<ColumnInfo> AvailableNumericColumns =>
        editingAggregate.AggregationType == "Sum"
            ? numericColumns.Where(c => !IsBlockedForSum(c.ColumnName))
            : numericColumns;

    /// <summary>
    /// A null value falls back to "Average". When the type becomes Sum and the chosen field is
    /// blocked, the field is cleared and the message names the reason, checking the higher-level
    /// case first.
    /// </summary>
    private void OnAggregationTypeChanged(ChangeEventArgs e)
    {
        editingAggregate.AggregationType = e.Value?.ToString() ?? "Average";
        if (editingAggregate.AggregationType == "Sum" &&
            !string.IsNullOrEmpty(editingAggregate.FieldName) &&
            IsBlockedForSum(editingAggregate.FieldName))
        {
            // The name is kept before clearing so the error message can still show which field was
            // removed.
            var cleared = editingAggregate.FieldName;
            editingAggregate.FieldName = string.Empty;
            // Higher-level columns get the compounding warning; otherwise the block must come from
            // a Sum at another level.
            formError = _columnNamesAtHigherLevels.Contains(cleared)
                ? $"{cleared} exists at higher levels in this template — Sum would produce compounding values. Use Average instead, or choose a field that only exists at this level."
                : $"{cleared} is already used as a Sum aggregate at another level — please select a different field.";
        }
        else
        {
            // Any other change, including switching back to Average, clears a previous error from
            // this handler.
            formError = string.Empty;
        }
    }

    /// <summary>
    /// Loads everything once, in order: tooltip texts, the level, its numeric columns, its
    /// aggregates, then a pass over all template levels. That pass fills the pairing groups, the
    /// Sum set from other levels and the higher-level column set.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        // Tooltip texts must be loaded before the first full render, because BuildRenderTree and
        // InfoIcon read them synchronously.
        await TooltipTextSvc.EnsureLoadedAsync();
        var level = await ConfigService.GetTemplateLevelAsync(LevelKey);
        levelName = level?.DisplayName ?? "Unknown Level";
        tableName = level?.TableName ?? "";
        // A missing level gives "Unknown Level", an empty table name and the default schema, so
        // the column lookup below still receives strings.
        schemaName = level?.SchemaName ?? "dbo";

        // A key of zero or less is treated as no data source, leaving numericColumns empty and the
        // field select with only its placeholder.
        var dsKey = await ConfigService.GetDataSourceKeyForLevelAsync(LevelKey);
        if (dsKey > 0)
        {
            var allCols = await SchemaService.GetColumnsAsync(dsKey, schemaName, tableName);
            // Exact, case-sensitive match against SQL Server type names; any type not listed, such
            // as a date or text type, is excluded.
            numericColumns = allCols.Where(c => c.DataType == "int" || c.DataType == "decimal" ||
                c.DataType == "float" || c.DataType == "numeric" ||
                c.DataType == "money" || c.DataType == "smallmoney" ||
                c.DataType == "real" || c.DataType == "bigint" ||
                c.DataType == "smallint" || c.DataType == "tinyint").ToList();
        }

        aggregates = await ConfigService.GetLevelAggregatesAsync(LevelKey);

        var allLevels = await ConfigService.GetTemplateLevelsAsync(TemplateKey);
        // FindIndex gives -1 when LevelKey is not among the template's levels, so the i <
        // currentLevelIndex test never passes and no higher-level columns are collected.
        var currentLevelIndex = allLevels.FindIndex(l => l.LevelKey == LevelKey);

        // For levels ordered Portfolio, Project, Task with Task current (index 2), Portfolio and
        // Project contribute their columns and their Sum fields, and all three may contribute
        // pairing fields.
        for (int i = 0; i < allLevels.Count; i++)
        {
            var lvl = allLevels[i];
            var fields = await ConfigService.GetLevelFieldsAsync(lvl.LevelKey);
            // Levels without fields get no optgroup, so the pairing select never shows an empty
            // group.
            if (fields.Any())
                allLevelFields.Add((lvl.LevelKey, lvl.DisplayName, fields));

            // Load existing Sum fields from all other levels to warn about conflicts
            if (lvl.LevelKey != LevelKey)
                await LoadSumFieldsForLevelAsync(lvl.LevelKey);

            // Collect column names from levels above the current one (shallower = lower index)
            if (i < currentLevelIndex)
            {
                // Each higher level is looked up through its own data source key, schema and
                // table, and a level without a key adds nothing.
                var lvlDsKey = await ConfigService.GetDataSourceKeyForLevelAsync(lvl.LevelKey);
                if (lvlDsKey > 0)
                {
                    var cols = await SchemaService.GetColumnsAsync(lvlDsKey, lvl.SchemaName, lvl.TableName);
                    foreach (var col in cols)
                        _columnNamesAtHigherLevels.Add(col.ColumnName);
                }
            }
        }

        // Cleared only after every load step, so the list is never shown half-filled.
        isLoading = false;
    }

    /// <summary>
    /// Adds the field of every Sum aggregate at the given level. The set's case-insensitive
    /// comparer merges names that differ only in case.
    /// </summary>
    private async Task LoadSumFieldsForLevelAsync(int levelKey)
    {
        var levelAggregates = await ConfigService.GetLevelAggregatesAsync(levelKey);
        foreach (var agg in levelAggregates.Where(a => a.AggregationType == "Sum"))
            _fieldsUsedAsSumElsewhere.Add(agg.FieldName);
    }

    /// <summary>
    /// Rebuilds the set from scratch so Sum aggregates removed or changed at other levels stop
    /// blocking. The current level is excluded, as during initialisation, and the higher-level
    /// column set is left as loaded.
    /// </summary>
    private async Task RefreshSumFieldsAsync()
    {
        _fieldsUsedAsSumElsewhere.Clear();
        var allLevels = await ConfigService.GetTemplateLevelsAsync(TemplateKey);
        foreach (var lvl in allLevels.Where(l => l.LevelKey != LevelKey))
            await LoadSumFieldsForLevelAsync(lvl.LevelKey);
    }

    /// <summary>
    /// Starts a new aggregate with fill, tile, tooltip and list display all on. Because ShowAsFill
    /// starts true, saving a new aggregate prompts to replace any existing fill aggregate of the
    /// template unless the box is unchecked.
    /// </summary>
    private void AddNew()
    {
        editingAggregate = new ConfigLevelAggregate
        {
            LevelKey = LevelKey,
            AggregationType = "Average",
            ShowAsFill = true,
            FillColor = "#4CAF50",
            ShowValue = true,
            ShowOnTooltip = true,
            ShowInList = true,
            DisplayStyle = string.Empty
        };
        // A new aggregate exempts no column from the Sum block.
        _originalFieldName = string.Empty;
        formError = "";
        showForm = true;
    }

    /// <summary>
    /// Copies every editable property into a new object, so form edits reach the list only through
    /// a save and reload, and Cancel discards them.
    /// </summary>
    private void EditAggregate(ConfigLevelAggregate aggregate)
    {
        editingAggregate = new ConfigLevelAggregate
        {
            AggregateKey = aggregate.AggregateKey,
            LevelKey = aggregate.LevelKey,
            FieldName = aggregate.FieldName,
            DisplayName = aggregate.DisplayName,
            AggregationType = aggregate.AggregationType,
            ShowAsFill = aggregate.ShowAsFill,
            FillColor = aggregate.FillColor,
            ShowValue = aggregate.ShowValue,
            ShowOnTooltip = aggregate.ShowOnTooltip,
            ShowInList = aggregate.ShowInList,
            DisplayStyle = aggregate.DisplayStyle,
            PairedFieldName = aggregate.PairedFieldName
        };
        // This remembers the field a Sum aggregate was saved with, so IsBlockedForSum does not
        // reject re-saving it unchanged; an aggregate saved as Average exempts nothing.
        _originalFieldName = aggregate.AggregationType == "Sum" ? aggregate.FieldName : string.Empty;
        // Clears any error left from an earlier form session before the form opens again.
        formError = "";
        showForm = true;
    }

    /// <summary>
    /// Writes straight to the store without opening the form. The list item is changed first, so
    /// the next render keeps the new checkbox state, and the whole aggregate is saved with only
    /// this flag changed.
    /// </summary>
    private async Task ToggleShowValue(ConfigLevelAggregate aggregate, bool value)
    {
        if (AuthState.IsDesignerReadOnly) { listMessage = "Read-only mode is enabled — changes cannot be saved."; return; }
        aggregate.ShowValue = value;
        await ConfigService.SaveLevelAggregateAsync(aggregate);
        await FlashSaved(aggregate.AggregateKey, "tile");
    }

    /// <summary>
    /// Same pattern as ToggleShowValue, for the tooltip flag and the "tooltip" tick.
    /// </summary>
    private async Task ToggleShowOnTooltip(ConfigLevelAggregate aggregate, bool value)
    {
        if (AuthState.IsDesignerReadOnly) { listMessage = "Read-only mode is enabled — changes cannot be saved."; return; }
        aggregate.ShowOnTooltip = value;
        await ConfigService.SaveLevelAggregateAsync(aggregate);
        await FlashSaved(aggregate.AggregateKey, "tooltip");
    }

    /// <summary>
    /// Same pattern as ToggleShowValue, for the list-view flag and the "list" tick.
    /// </summary>
    private async Task ToggleShowInList(ConfigLevelAggregate aggregate, bool value)
    {
        if (AuthState.IsDesignerReadOnly) { listMessage = "Read-only mode is enabled — changes cannot be saved."; return; }
        aggregate.ShowInList = value;
        await ConfigService.SaveLevelAggregateAsync(aggregate);
        await FlashSaved(aggregate.AggregateKey, "list");
    }

    /// <summary>
    /// Shows the tick, waits 1.5 seconds, then clears it. StateHasChanged is called explicitly
    /// because the clearing happens after the event handler's own render.
    /// </summary>
    private async Task FlashSaved(int aggKey, string field)
    {
        savedAggKey = aggKey;
        savedField = field;
        StateHasChanged();
        // A newer toggle within the delay replaces the stored key and field, and this call's
        // clearing then removes the newer tick too.
        await Task.Delay(1500);
        // Skips the second render when the page was disposed during the delay.
        if (_disposed) return;
        savedAggKey = 0;
        savedField = "";
        StateHasChanged();
    }

    /// <summary>
    /// Only records the target and opens the prompt; deleteError is reset so an earlier refusal is
    /// not shown again.
    /// </summary>
    private void DeleteAggregate(ConfigLevelAggregate aggregate)
    {
        deletingAggregate = aggregate;
        deleteError = "";
        showDeleteConfirm = true;
    }

    /// <summary>
    /// Deletes through the store, then reloads the list and the Sum set, because removing a Sum
    /// aggregate can free its field at other levels.
    /// </summary>
    private async Task ConfirmDelete()
    {
        if (AuthState.IsDesignerReadOnly) { deleteError = "Read-only mode is enabled — changes cannot be saved."; return; }
        if (deletingAggregate != null)
        {
            await ConfigService.DeleteLevelAggregateAsync(deletingAggregate.AggregateKey);
            aggregates = await ConfigService.GetLevelAggregatesAsync(LevelKey);
            await RefreshSumFieldsAsync();
        }
        // The prompt closes even when deletingAggregate is null; in read-only mode the early
        // return keeps it open showing the error.
        showDeleteConfirm = false;
    }

    /// <summary>
    /// Checks run in order: read-only, field chosen, display name, Sum conflict, then fill
    /// conflict. The first failure sets formError and returns, with isSaving still false.
    /// </summary>
    private async Task SaveAggregate()
    {
        if (AuthState.IsDesignerReadOnly) { formError = "Read-only mode is enabled — changes cannot be saved."; return; }
        // Whitespace-only field and display names count as missing.
        if (string.IsNullOrWhiteSpace(editingAggregate.FieldName))
        {
            formError = "Please select a field.";
            return;
        }
        if (string.IsNullOrWhiteSpace(editingAggregate.DisplayName))
        {
            formError = "Please enter a display name.";
            return;
        }

        // Client-side guard for Sum conflicts (defence in depth — UI also filters these out)
        if (editingAggregate.AggregationType == "Sum" && IsBlockedForSum(editingAggregate.FieldName))
        {
            formError = _columnNamesAtHigherLevels.Contains(editingAggregate.FieldName)
                ? $"{editingAggregate.FieldName} exists at higher levels — Sum would produce compounding values. Use Average instead."
                : "This field is already used as a Sum aggregate at another level.";
            return;
        }

        // The button is disabled before the first await, so a second click cannot start another save.
        isSaving = true;
        // Only a save that makes this aggregate the fill needs the template-wide check; saving
        // with ShowAsFill off goes straight to DoSaveAggregate.
        if (editingAggregate.ShowAsFill)
        {
            var existingFill = await ConfigService.GetTemplateFillAggregateAsync(TemplateKey);
            // Editing the aggregate that already is the fill has the same key, so no prompt
            // appears; a new aggregate with key 0 differs from any stored one and prompts.
            if (existingFill != null && existingFill.AggregateKey != editingAggregate.AggregateKey)
            {
                conflictingFillAggregate = existingFill;
                var existingLevel = await ConfigService.GetTemplateLevelAsync(existingFill.LevelKey);
                fillConflictMessage = $"\"{existingLevel?.DisplayName} — {existingFill.DisplayName}\" is currently set as the fill aggregate. Replace it with this one?";
                showFillConflictConfirm = true;
                // Re-enables Save so that cancelling the prompt leaves a usable form.
                isSaving = false;
                return;
            }
        }

        // Reached only when no other aggregate holds the fill, so conflictingFillAggregate is
        // normally null here.
        await DoSaveAggregate();
    }

    /// <summary>
    /// Shared by a direct save and by "Yes, Replace". It turns off the old fill first, then saves
    /// the edited aggregate, reloads the list and the Sum set, and closes both the form and the
    /// prompt.
    /// </summary>
    private async Task DoSaveAggregate()
    {
        if (AuthState.IsDesignerReadOnly) { formError = "Read-only mode is enabled — changes cannot be saved."; return; }
        // Clearing the old fill before saving the new one means the store never holds both as fill
        // after a confirmed replace; the reference is then dropped so it is not saved again.
        if (editingAggregate.ShowAsFill && conflictingFillAggregate != null)
        {
            conflictingFillAggregate.ShowAsFill = false;
            await ConfigService.SaveLevelAggregateAsync(conflictingFillAggregate);
            conflictingFillAggregate = null;
        }

        isSaving = true;
        formError = "";
        // Save state is set before the write, so the button shows "Saving..." if a render happens
        // while it runs.
        await ConfigService.SaveLevelAggregateAsync(editingAggregate);
        aggregates = await ConfigService.GetLevelAggregatesAsync(LevelKey);
        // Refreshed after saving so the next form session filters Sum fields against current data
        // from the other levels.
        await RefreshSumFieldsAsync();
        isSaving = false;
        showForm = false;
        showFillConflictConfirm = false;
    }

    /// <summary>
    /// Dropping the conflicting aggregate means a later save re-reads the template's fill instead
    /// of reusing a stale object.
    /// </summary>
    private void CancelConflict()
    {
        showFillConflictConfirm = false;
        conflictingFillAggregate = null;
    }

    /// <summary>
    /// Leaves editingAggregate as it is; AddNew and EditAggregate both replace it before the form
    /// opens again.
    /// </summary>
    private void CancelForm()
    {
        showForm = false;
        formError = "";
    }

    /// <summary>
    /// Returns to the analysis page, passing ReturnExpanded back only when it is positive.
    /// </summary>
    private void GoBack() => Navigation.NavigateTo(
        ReturnExpanded > 0 ? $"/admin/analysis?expanded={ReturnExpanded}" : "/admin/analysis", false, false);

    /// <summary>
    /// Only sets the flag that FlashSaved checks; the page holds no other resources that need
    /// releasing.
    /// </summary>
    public void Dispose() => _disposed = true;
}
