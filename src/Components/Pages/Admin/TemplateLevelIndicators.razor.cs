/*
 * Admin page component for one template level: it lists, adds, edits and deletes boolean-column
 * indicators, and manages the report fields shown beside them. OnInitializedAsync fills the level
 * metadata, the level's bit columns, the indicators, the report fields and the non-measure fields
 * of every level in the template, and BuildRenderTree draws everything from those fields. Each
 * action changes editingIndicator, deletingIndicator or selectedReportFieldKey, calls
 * ConfigService, then reloads the affected list from the service instead of patching it locally.
 * Every write path checks AuthState.IsDesignerReadOnly first and shows a message instead of
 * saving.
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
/// Besides this policy, BuildRenderTree checks AuthState itself and renders only an access-denied
/// box when the user is not logged in or lacks designer access.
/// </summary>
[Authorize(Policy = "DesignerAccess")]
[Route("/admin/templates/{TemplateKey:int}/levels/{LevelKey:int}/indicators")]
public class TemplateLevelIndicators : ComponentBase
{
    /// <summary>
    /// Used only in OnInitializedAsync, to list every level of the template as a source of report
    /// fields.
    /// </summary>
    [Parameter] public int TemplateKey { get; set; }
    /// <summary>
    /// The level whose indicators and report fields are loaded, saved and reloaded; new indicators
    /// and report fields are stamped with it.
    /// </summary>
    [Parameter] public int LevelKey { get; set; }
    /// <summary>
    /// Passed back by GoBack as the expanded query value when greater than zero; stays 0 when the
    /// query string lacks it.
    /// </summary>
    [SupplyParameterFromQuery(Name = "returnExpanded")] public int ReturnExpanded { get; set; }

    [Inject] private AppAuthStateProvider AuthState { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private ConfigService ConfigService { get; set; } = default!;
    [Inject] private SchemaService SchemaService { get; set; } = default!;
    [Inject] private TooltipTextService TooltipTextSvc { get; set; } = default!;

    // ── Helpers ──────────────────────────────────────────────────────────────
    private RenderFragment InfoIcon(string key) => builder =>
    {
        // When the key has no tooltip text the fragment adds nothing, so the header shows only its
        // label.
        var text = TooltipTextSvc.Get(key);
        if (string.IsNullOrEmpty(text)) return;
        // Sequence numbers 0 to 3 belong to this fragment's own builder scope, so they do not
        // clash with the page's numbers.
        builder.OpenElement(0, "span"); builder.AddAttribute(1, "class", "admin-th-info"); builder.AddAttribute(2, "data-info", text); builder.AddContent(3, "ⓘ"); builder.CloseElement();
    };

    // ── State ────────────────────────────────────────────────────────────────

    private bool isLoading = true;
    /// <summary>
    /// Reloaded from ConfigService after every save and delete; the table sorts it by Priority, so
    /// the stored order does not matter.
    /// </summary>
    private List<ConfigFieldIndicator> indicators = new List<ConfigFieldIndicator>();
    /// <summary>
    /// Stays empty when the level has no data source or no bit columns; an empty list disables Add
    /// Indicator and shows the warning block.
    /// </summary>
    private List<ColumnInfo> boolColumns = new List<ColumnInfo>();
    /// <summary>
    /// Working copy bound to the add/edit modal; an IndicatorKey of 0 makes the modal title read
    /// "Add Indicator".
    /// </summary>
    private ConfigFieldIndicator editingIndicator = new ConfigFieldIndicator();
    private bool showForm = false;
    private bool showDeleteConfirm = false;
    /// <summary>
    /// True only while SaveIndicator awaits the save and reload; it disables the Save button and
    /// changes its label.
    /// </summary>
    private bool isSaving = false;
    /// <summary>
    /// Row picked by the Delete button; ConfirmDelete does nothing to the data when it is null, and
    /// closing the modal does not reset it.
    /// </summary>
    private ConfigFieldIndicator? deletingIndicator;
    private string levelName = "";
    private string tableName = "";
    /// <summary>
    /// Falls back to "dbo" when the level cannot be found; used both for the bit-column lookup and
    /// the warning text.
    /// </summary>
    private string schemaName = "";

    /// <summary>
    /// Shown inside the add/edit modal; AddNew, EditIndicator and CancelForm clear it.
    /// </summary>
    private string formError = "";
    /// <summary>
    /// Shown inside the delete modal; DeleteIndicator clears it before the modal opens.
    /// </summary>
    private string deleteError = "";
    /// <summary>
    /// Set by the report-field actions in read-only mode and shown above the page header.
    /// </summary>
    private string listMessage = "";

    // ── Report fields state ───────────────────────────────────────────────────
    private List<ConfigIndicatorReportField> reportFields = new List<ConfigIndicatorReportField>();
    /// <summary>
    /// Holds an option value of the form "levelKey:fieldName", or empty when nothing is chosen;
    /// empty hides the add (✓) button.
    /// </summary>
    private string selectedReportFieldKey = string.Empty;
    /// <summary>
    /// One entry per template level that still has fields after measure-based aliases are removed;
    /// feeds the optgroups of the report-field dropdown and GetLevelNameForKey.
    /// </summary>
    private List<(int LevelKey, string LevelName, List<ConfigTemplateLevelField> Fields)> allLevelFields = new List<(int, string, List<ConfigTemplateLevelField>)>();

    // ── Rendering ────────────────────────────────────────────────────────────

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The page title is added before the access check, so it is set even on the access-denied
        // view.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Level Indicators")));
        builder.CloseComponent();

        // Both conditions are re-read on every render, so losing access switches the page to the
        // denied box on the next render.
        if (!AuthState.IsLoggedIn || !AuthState.HasDesignerAccess)
        {
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "login-container");
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "login-box");
            builder.AddMarkupContent(7, "<h2>Access Denied</h2>\n            ");
            builder.OpenElement(8, "button");
            builder.AddAttribute(9, "class", "login-btn");
            // The only action offered here is going to the login page; nothing else of the page is
            // rendered.
            builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Navigation.NavigateTo("/login")));
            builder.AddContent(11, "Go to Login");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            return;
        }

        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "admin-container");

        // The banner is informational only; buttons stay enabled and the write methods reject
        // changes themselves.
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
        // levelName is "Unknown Level" when the level lookup returned null.
        builder.AddContent(23, levelName);
        builder.AddMarkupContent(24, " — Indicators");
        builder.CloseElement();
        builder.AddMarkupContent(25, "\n                ");
        builder.AddMarkupContent(26, "<p class=\"admin-welcome\">Configure boolean fields that show as coloured border indicators</p>");
        builder.CloseElement();
        builder.AddMarkupContent(27, "\n            ");
        builder.OpenElement(28, "div");
        builder.OpenElement(29, "button");
        builder.AddAttribute(30, "class", "admin-btn");
        builder.AddAttribute(31, "data-tooltip", TooltipTextSvc.Get("TLI_AddIndicator"));
        builder.AddAttribute(32, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddNew));
        // Without bit columns the field dropdown in the modal would offer no options, so adding is
        // blocked here.
        builder.AddAttribute(33, "disabled", boolColumns.Count == 0);
        builder.AddContent(34, "+ Add Indicator");
        builder.CloseElement();
        builder.AddMarkupContent(35, "\n                ");
        builder.OpenElement(36, "button");
        builder.AddAttribute(37, "class", "admin-btn-secondary");
        builder.AddAttribute(38, "data-tooltip", TooltipTextSvc.Get("Nav_Back"));
        builder.AddAttribute(39, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoBack));
        builder.AddMarkupContent(40, "← Back");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        if (isLoading)
        {
            builder.AddMarkupContent(41, "<p>Loading...</p>");
        }
        else
        {
            // This warning is shown in addition to, not instead of, any indicators already
            // configured.
            if (boolColumns.Count == 0)
            {
                builder.OpenElement(42, "div");
                builder.AddAttribute(43, "class", "join-hint");
                builder.OpenElement(44, "p");
                builder.AddMarkupContent(45, "⚠\uFE0F No boolean (bit) columns found in ");
                builder.OpenElement(46, "strong");
                builder.AddContent(47, schemaName);
                builder.AddContent(48, ".");
                builder.AddContent(49, tableName);
                builder.CloseElement();
                builder.AddContent(50, ".");
                builder.CloseElement();
                builder.AddMarkupContent(51, "\n                    ");
                builder.AddMarkupContent(52, "<p>Indicators can only be configured for tables that have bit/boolean columns.</p>");
                builder.CloseElement();
            }

            // The report-fields section lives inside the else branch, so it is hidden while the
            // level has no indicators.
            if (indicators.Count == 0)
            {
                builder.AddMarkupContent(53, "<p class=\"admin-empty\">No indicators configured yet. Click Add Indicator to get started.</p>");
            }
            else
            {
                // Indicator table
                builder.OpenElement(54, "div");
                builder.AddAttribute(55, "class", "admin-table");
                builder.OpenElement(56, "table");
                builder.OpenElement(57, "thead");
                builder.OpenElement(58, "tr");
                builder.AddMarkupContent(59, "<th>Priority</th>\n                                ");
                builder.AddMarkupContent(60, "<th>Field Name</th>\n                                ");
                builder.AddMarkupContent(61, "<th>Display Name</th>\n                                ");
                builder.OpenElement(62, "th");
                builder.AddContent(63, "Condition ");
                builder.AddContent(64, InfoIcon("TI_InfoCondition"));
                builder.CloseElement();
                builder.AddMarkupContent(65, "\n                                ");
                builder.OpenElement(66, "th");
                builder.AddContent(67, "Colour ");
                builder.AddContent(68, InfoIcon("TI_InfoColour"));
                builder.CloseElement();
                builder.AddMarkupContent(69, "\n                                ");
                builder.AddMarkupContent(70, "<th>Preview</th>\n                                ");
                builder.AddMarkupContent(71, "<th>Actions</th>");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(72, "\n                        ");
                builder.OpenElement(73, "tbody");
                // Rows are shown by ascending Priority; OrderBy is stable, so rows with equal
                // priority keep their list order.
                foreach (var indicator in indicators.OrderBy(i => i.Priority))
                {
                    builder.OpenElement(74, "tr");
                    builder.OpenElement(75, "td");
                    builder.AddContent(76, indicator.Priority);
                    builder.CloseElement();
                    builder.AddMarkupContent(77, "\n                                    ");
                    builder.OpenElement(78, "td");
                    builder.AddContent(79, indicator.FieldName);
                    builder.CloseElement();
                    builder.AddMarkupContent(80, "\n                                    ");
                    builder.OpenElement(81, "td");
                    builder.AddContent(82, indicator.DisplayName);
                    builder.CloseElement();
                    builder.AddMarkupContent(83, "\n                                    ");
                    builder.OpenElement(84, "td");
                    // FireOnTrue chooses which bit value triggers the indicator, shown as "True"
                    // or "False".
                    builder.AddContent(85, indicator.FireOnTrue ? "True" : "False");
                    builder.CloseElement();
                    builder.AddMarkupContent(86, "\n                                    ");
                    builder.OpenElement(87, "td");
                    builder.AddContent(88, indicator.IndicatorColor);
                    builder.CloseElement();
                    builder.AddMarkupContent(89, "\n                                    ");
                    builder.OpenElement(90, "td");
                    builder.OpenElement(91, "div");
                    // The stored colour string goes straight into the inline border style to draw
                    // a preview swatch.
                    builder.AddAttribute(92, "style", $"width:40px; height:20px; border:3px solid {indicator.IndicatorColor}; border-radius:3px;");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(93, "\n                                    ");
                    builder.OpenElement(94, "td");
                    builder.OpenElement(95, "button");
                    builder.AddAttribute(96, "class", "admin-btn-small");
                    builder.AddAttribute(97, "data-tooltip", TooltipTextSvc.Get("TI_EditIndicator"));
                    // A C# foreach gives each iteration its own variable, so each Edit and Delete
                    // lambda refers to the indicator of its own row.
                    builder.AddAttribute(98, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => EditIndicator(indicator)));
                    builder.AddContent(99, "Edit");
                    builder.CloseElement();
                    builder.AddMarkupContent(100, "\n                                        ");
                    builder.OpenElement(101, "button");
                    builder.AddAttribute(102, "class", "admin-btn-small admin-btn-danger");
                    builder.AddAttribute(103, "data-tooltip", TooltipTextSvc.Get("TI_DeleteIndicator"));
                    builder.AddAttribute(104, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteIndicator(indicator)));
                    builder.AddContent(105, "Delete");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();

                // Report fields
                builder.OpenElement(106, "div");
                builder.AddAttribute(107, "style", "margin-top:2rem; max-width:700px;");
                builder.AddMarkupContent(108, "<h3 style=\"font-size:1rem; font-weight:600; margin-bottom:0.25rem;\">Report Fields</h3>\n                    ");
                builder.AddMarkupContent(109, "<p class=\"admin-welcome\" style=\"margin-bottom:0.75rem;\">\n                        Choose fields to show as context columns in the Indicator Status report — helps identify which record triggered the indicator.\n                    </p>");
                // When no report fields exist yet, only the heading, the hint and the add dropdown
                // are shown.
                if (reportFields.Any())
                {
                    foreach (var rf in reportFields)
                    {
                        builder.OpenElement(110, "div");
                        builder.AddAttribute(111, "style", "display:flex; align-items:center; gap:0.5rem; margin-bottom:0.5rem;");
                        builder.OpenElement(112, "span");
                        builder.AddAttribute(113, "style", "flex:1; font-size:0.85rem; color:#333;");
                        builder.AddContent(114, rf.DisplayName);
                        builder.CloseElement();
                        builder.AddMarkupContent(115, "\n                                ");
                        builder.OpenElement(116, "span");
                        builder.AddAttribute(117, "style", "font-size:0.75rem; color:#aaa;");
                        // Shows the name of the level the field comes from, or empty text when
                        // that level is not in allLevelFields.
                        builder.AddContent(118, GetLevelNameForKey(rf.SourceLevelKey));
                        builder.CloseElement();
                        builder.AddMarkupContent(119, "\n                                ");
                        builder.OpenElement(120, "button");
                        builder.AddAttribute(121, "class", "admin-btn-small admin-btn-danger");
                        builder.AddAttribute(122, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveReportField(rf)));
                        builder.AddAttribute(123, "style", "padding:0.1rem 0.4rem;");
                        builder.AddMarkupContent(124, "✕");
                        builder.CloseElement();
                        builder.CloseElement();
                    }
                }

                builder.OpenElement(125, "div");
                builder.AddAttribute(126, "style", "display:flex; gap:0.5rem; margin-top:0.75rem; align-items:center;");
                builder.OpenElement(127, "select");
                // The select is driven one way from selectedReportFieldKey, and
                // OnReportFieldSelected writes it back, so clearing the field after an add resets
                // the dropdown.
                builder.AddAttribute(128, "value", selectedReportFieldKey);
                builder.AddAttribute(129, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnReportFieldSelected));
                builder.AddAttribute(130, "style", "flex:1; padding:0.4rem; border:1px solid #ddd; border-radius:4px; font-size:0.85rem;");
                builder.OpenElement(131, "option");
                // The placeholder option has an empty value, which OnReportFieldSelected stores as
                // empty and which hides the add button.
                builder.AddAttribute(132, "value");
                builder.AddContent(133, "-- Select a field to add --");
                builder.CloseElement();
                foreach (var (lvlKey, lvlName, fields) in allLevelFields)
                {
                    builder.OpenElement(134, "optgroup");
                    builder.AddAttribute(135, "label", lvlName);
                    foreach (var field in fields)
                    {
                        // Example: level 7 with field Status gives "7:Status"; AddReportField
                        // splits only on the first colon, so a field name that contains colons
                        // stays whole.
                        var optionKey = $"{lvlKey}:{field.FieldName}";
                        // Fields already chosen for this level are left out, so the dropdown never
                        // offers a duplicate; a level can end up with an empty optgroup.
                        if (reportFields.Any(r => r.SourceLevelKey == lvlKey && r.FieldName == field.FieldName)) continue;
                        builder.OpenElement(136, "option");
                        builder.AddAttribute(137, "value", optionKey);
                        builder.AddContent(138, lvlName);
                        builder.AddMarkupContent(139, " — ");
                        builder.AddContent(140, field.DisplayName);
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }
                builder.CloseElement();
                // The add button appears only after a real option has been picked.
                if (!string.IsNullOrEmpty(selectedReportFieldKey))
                {
                    builder.OpenElement(141, "button");
                    builder.AddAttribute(142, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddReportField));
                    builder.AddAttribute(143, "style", "background:#26b050; border:none; border-radius:50%; width:32px; height:32px; color:#fff; font-size:1.1rem; cursor:pointer; flex-shrink:0; display:flex; align-items:center; justify-content:center;");
                    builder.AddAttribute(144, "title", "Add this field");
                    builder.AddMarkupContent(145, "✓");
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }
        }

        // Add / edit modal
        if (showForm)
        {
            builder.OpenElement(146, "div");
            builder.AddAttribute(147, "class", "admin-modal-backdrop");
            builder.OpenElement(148, "div");
            builder.AddAttribute(149, "class", "admin-modal");
            builder.OpenElement(150, "h3");
            // IndicatorKey 0 comes from AddNew; EditIndicator copies the stored key, which picks
            // the Edit title.
            builder.AddContent(151, editingIndicator.IndicatorKey == 0 ? "Add Indicator" : "Edit Indicator");
            builder.CloseElement();
            if (!string.IsNullOrEmpty(formError))
            {
                builder.OpenElement(152, "div");
                builder.AddAttribute(153, "class", "login-error");
                builder.AddContent(154, formError);
                builder.CloseElement();
            }
            builder.AddMarkupContent(155, "<div class=\"join-hint\"><p>When this field matches the configured condition, the tile border will show in the chosen colour and will propagate up to all parent tiles.</p></div>\n\n                    ");

            builder.OpenElement(156, "div");
            builder.AddAttribute(157, "class", "login-field");
            builder.AddMarkupContent(158, "<label>Boolean Field</label>\n                        ");
            builder.OpenElement(159, "select");
            // CreateBinder plus SetUpdatesAttributeName gives two-way binding: the change event
            // writes FieldName, and the rendered value follows it.
            builder.AddAttribute(160, "value", BindConverter.FormatValue(editingIndicator.FieldName));
            builder.AddAttribute(161, "onchange", EventCallback.Factory.CreateBinder(this, value => editingIndicator.FieldName = value, editingIndicator.FieldName));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(162, "option");
            builder.AddAttribute(163, "value");
            builder.AddContent(164, "-- Select a boolean field --");
            builder.CloseElement();
            // Only bit columns found by SchemaService are offered, so the saved FieldName is
            // always one of them unless the form keeps an older value.
            foreach (var column in boolColumns)
            {
                builder.OpenElement(165, "option");
                builder.AddAttribute(166, "value", column.ColumnName);
                builder.AddContent(167, column.ColumnName);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(168, "\n\n                    ");

            builder.OpenElement(169, "div");
            builder.AddAttribute(170, "class", "login-field");
            builder.AddMarkupContent(171, "<label>Display Name <span class=\"field-hint\">(shown in tooltips)</span></label>\n                        ");
            builder.OpenElement(172, "input");
            builder.AddAttribute(173, "type", "text");
            builder.AddAttribute(174, "placeholder", "e.g. Blocked");
            builder.AddAttribute(175, "value", BindConverter.FormatValue(editingIndicator.DisplayName));
            builder.AddAttribute(176, "onchange", EventCallback.Factory.CreateBinder(this, value => editingIndicator.DisplayName = value, editingIndicator.DisplayName));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(177, "\n\n                    ");

            builder.OpenElement(178, "div");
            builder.AddAttribute(179, "class", "login-field");
            builder.AddMarkupContent(180, "<label>Condition</label>\n                        ");
            builder.OpenElement(181, "div");
            builder.AddAttribute(182, "style", "display:flex; align-items:center; gap:0.75rem; margin-top:0.25rem;");
            builder.OpenElement(183, "label");
            builder.AddAttribute(184, "style", "display:flex; align-items:center; gap:0.35rem; font-weight:normal; cursor:pointer;");
            builder.OpenElement(185, "input");
            builder.AddAttribute(186, "type", "radio");
            // Both radios share one name, which makes the browser treat them as one group; the key
            // keeps the name distinct per edited indicator.
            builder.AddAttribute(187, "name", $"fireOnTrue_{editingIndicator.IndicatorKey}");
            builder.AddAttribute(188, "checked", editingIndicator.FireOnTrue);
            // Each radio writes a fixed value on change, so selecting True sets FireOnTrue to true
            // and selecting False sets it to false.
            builder.AddAttribute(189, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => editingIndicator.FireOnTrue = true));
            builder.CloseElement();
            builder.AddMarkupContent(190, "\n                                True\n                            ");
            builder.CloseElement();
            builder.AddMarkupContent(191, "\n                            ");
            builder.OpenElement(192, "label");
            builder.AddAttribute(193, "style", "display:flex; align-items:center; gap:0.35rem; font-weight:normal; cursor:pointer;");
            builder.OpenElement(194, "input");
            builder.AddAttribute(195, "type", "radio");
            builder.AddAttribute(196, "name", $"fireOnTrue_{editingIndicator.IndicatorKey}");
            builder.AddAttribute(197, "checked", !editingIndicator.FireOnTrue);
            builder.AddAttribute(198, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => editingIndicator.FireOnTrue = false));
            builder.CloseElement();
            builder.AddMarkupContent(199, "\n                                False\n                            ");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(200, "\n\n                    ");

            builder.OpenElement(201, "div");
            builder.AddAttribute(202, "class", "login-field");
            builder.AddMarkupContent(203, "<label>Priority <span class=\"field-hint\">(1 = highest, shown first in user dropdown)</span></label>\n                        ");
            builder.OpenElement(204, "input");
            builder.AddAttribute(205, "type", "number");
            // min is only a browser input hint; SaveIndicator checks only that no other indicator
            // already uses the same priority.
            builder.AddAttribute(206, "min", "1");
            // Invariant culture keeps the number format independent of the server culture when
            // reading and writing Priority.
            builder.AddAttribute(207, "value", BindConverter.FormatValue(editingIndicator.Priority, CultureInfo.InvariantCulture));
            builder.AddAttribute(208, "onchange", EventCallback.Factory.CreateBinder(this, value => editingIndicator.Priority = value, editingIndicator.Priority, CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(209, "\n\n                    ");

            builder.OpenElement(210, "div");
            builder.AddAttribute(211, "class", "login-field");
            builder.AddMarkupContent(212, "<label>Indicator Colour</label>\n                        ");
            builder.OpenElement(213, "div");
            builder.AddAttribute(214, "class", "color-picker-row");
            builder.OpenElement(215, "input");
            builder.AddAttribute(216, "type", "color");
            // A browser colour input produces a "#rrggbb" value, which also feeds the text label
            // and preview swatch below.
            builder.AddAttribute(217, "value", BindConverter.FormatValue(editingIndicator.IndicatorColor));
            builder.AddAttribute(218, "onchange", EventCallback.Factory.CreateBinder(this, value => editingIndicator.IndicatorColor = value, editingIndicator.IndicatorColor));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.AddMarkupContent(219, "\n                            ");
            builder.OpenElement(220, "span");
            builder.AddAttribute(221, "class", "color-value");
            builder.AddContent(222, editingIndicator.IndicatorColor);
            builder.CloseElement();
            builder.AddMarkupContent(223, "\n                            ");
            builder.OpenElement(224, "div");
            builder.AddAttribute(225, "style", $"width:40px; height:30px; border:3px solid {editingIndicator.IndicatorColor}; border-radius:3px; margin-left:0.5rem;");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(226, "\n\n                    ");

            builder.OpenElement(227, "div");
            builder.AddAttribute(228, "class", "admin-modal-actions");
            builder.OpenElement(229, "button");
            builder.AddAttribute(230, "class", "admin-btn");
            builder.AddAttribute(231, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveIndicator));
            // Prevents a second Save click from starting another save while the first is still
            // awaited.
            builder.AddAttribute(232, "disabled", isSaving);
            builder.AddContent(233, isSaving ? "Saving..." : "Save");
            builder.CloseElement();
            builder.AddMarkupContent(234, "\n                        ");
            builder.OpenElement(235, "button");
            builder.AddAttribute(236, "class", "admin-btn-secondary");
            builder.AddAttribute(237, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelForm));
            builder.AddContent(238, "Cancel");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // Delete confirmation modal
        if (showDeleteConfirm)
        {
            builder.OpenElement(239, "div");
            builder.AddAttribute(240, "class", "admin-modal-backdrop");
            builder.OpenElement(241, "div");
            builder.AddAttribute(242, "class", "admin-modal");
            builder.AddMarkupContent(243, "<h3>Confirm Delete</h3>\n                    ");
            builder.OpenElement(244, "p");
            builder.AddContent(245, "Are you sure you want to delete the ");
            builder.OpenElement(246, "strong");
            // Null-conditional access keeps the modal rendering even when no indicator has been
            // picked.
            builder.AddContent(247, deletingIndicator?.DisplayName);
            builder.CloseElement();
            builder.AddContent(248, " indicator?");
            builder.CloseElement();
            if (!string.IsNullOrEmpty(deleteError))
            {
                builder.OpenElement(249, "div");
                builder.AddAttribute(250, "class", "login-error");
                builder.AddContent(251, deleteError);
                builder.CloseElement();
            }
            builder.OpenElement(252, "div");
            builder.AddAttribute(253, "class", "admin-modal-actions");
            builder.OpenElement(254, "button");
            builder.AddAttribute(255, "class", "admin-btn admin-btn-danger");
            builder.AddAttribute(256, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmDelete));
            builder.AddContent(257, "Delete");
            builder.CloseElement();
            builder.AddMarkupContent(258, "\n                        ");
            builder.OpenElement(259, "button");
            builder.AddAttribute(260, "class", "admin-btn-secondary");
            // Cancel only hides the modal; deletingIndicator and deleteError stay until the next
            // Delete click replaces them.
            builder.AddAttribute(261, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => showDeleteConfirm = false));
            builder.AddContent(262, "Cancel");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // Closes the admin-container div opened before the header; the modals are rendered inside
        // it.
        builder.CloseElement();
    }

    // ── Lifecycle ────────────────────────────────────────────────────────────

    protected override async Task OnInitializedAsync()
    {
        // Tooltip texts are loaded first; InfoIcon and every data-tooltip attribute read them
        // through Get.
        await TooltipTextSvc.EnsureLoadedAsync();
        var level = await ConfigService.GetTemplateLevelAsync(LevelKey);
        // A missing level leaves the page usable with placeholder names: "Unknown Level", an empty
        // table name and schema "dbo".
        levelName = level?.DisplayName ?? "Unknown Level";
        tableName = level?.TableName ?? "";
        schemaName = level?.SchemaName ?? "dbo";

        var dsKey = await ConfigService.GetDataSourceKeyForLevelAsync(LevelKey);
        // Bit columns are queried only for a positive data-source key; otherwise boolColumns stays
        // empty, which disables adding.
        if (dsKey > 0)
            boolColumns = await SchemaService.GetBoolColumnsAsync(dsKey, schemaName, tableName);

        indicators = await ConfigService.GetFieldIndicatorsAsync(LevelKey);
        reportFields = await ConfigService.GetIndicatorReportFieldsAsync(LevelKey);
        // Includes the current level, so its own fields can be chosen as report fields too.
        var levels = await ConfigService.GetTemplateLevelsAsync(TemplateKey);
        foreach (var lvl in levels)
        {
            var fields = await ConfigService.GetLevelFieldsAsync(lvl.LevelKey);
            var measureBasedAliases = await ConfigService.GetMeasureBasedFieldAliasesAsync(lvl.LevelKey);
            if (measureBasedAliases.Count > 0)
                fields = fields.Where(f => !measureBasedAliases.Contains(f.FieldName)).ToList();
            // Levels left with no fields are skipped entirely, so they never appear as a dropdown
            // group or as a level-name source.
            if (fields.Any())
                allLevelFields.Add((lvl.LevelKey, lvl.DisplayName, fields));
        }
        // Cleared only after all loads have completed, so the table and report fields render once
        // with complete data.
        isLoading = false;
    }

    // ── Indicator actions ────────────────────────────────────────────────────

    private void AddNew()
    {
        // The default priority is one past the count: with three indicators it is 4; if 4 is
        // already taken, SaveIndicator rejects it until the user changes it.
        editingIndicator = new ConfigFieldIndicator { LevelKey = LevelKey, IndicatorColor = "#FF0000", Priority = indicators.Count + 1 };
        formError = "";
        showForm = true;
    }

    private void EditIndicator(ConfigFieldIndicator indicator)
    {
        // A copy is edited, so changes in the modal leave the listed row untouched until the save
        // succeeds, and Cancel simply drops the copy.
        editingIndicator = new ConfigFieldIndicator
        {
            IndicatorKey = indicator.IndicatorKey,
            LevelKey = indicator.LevelKey,
            FieldName = indicator.FieldName,
            DisplayName = indicator.DisplayName,
            IndicatorColor = indicator.IndicatorColor,
            Priority = indicator.Priority,
            FireOnTrue = indicator.FireOnTrue
        };
        formError = "";
        showForm = true;
    }

    private void DeleteIndicator(ConfigFieldIndicator indicator)
    {
        deletingIndicator = indicator;
        deleteError = "";
        showDeleteConfirm = true;
    }

    private async Task ConfirmDelete()
    {
        // In read-only mode the modal stays open and shows the error; nothing is sent to the
        // service.
        if (AuthState.IsDesignerReadOnly)
        {
            deleteError = "Read-only mode is enabled — changes cannot be saved.";
            return;
        }
        if (deletingIndicator != null)
        {
            // After deleting, the list is reloaded from the service, which also refreshes the
            // table's priorities and rows.
            await ConfigService.DeleteFieldIndicatorAsync(deletingIndicator.IndicatorKey);
            indicators = await ConfigService.GetFieldIndicatorsAsync(LevelKey);
        }
        showDeleteConfirm = false;
    }

    private async Task SaveIndicator()
    {
        if (AuthState.IsDesignerReadOnly)
        {
            formError = "Read-only mode is enabled — changes cannot be saved.";
            return;
        }
        // Checks run in order — read-only, field, display name, duplicate condition, duplicate
        // priority — and the first failure stops the save with its message.
        if (string.IsNullOrWhiteSpace(editingIndicator.FieldName))
        {
            formError = "Please select a boolean field.";
            return;
        }
        if (string.IsNullOrWhiteSpace(editingIndicator.DisplayName))
        {
            formError = "Please enter a display name.";
            return;
        }

        // The same field may appear twice only with opposite conditions: with Blocked/True stored,
        // Blocked/False passes. Excluding the edited key lets an unchanged row save.
        var duplicate = indicators.Any(i =>
            i.FieldName == editingIndicator.FieldName &&
            i.FireOnTrue == editingIndicator.FireOnTrue &&
            i.IndicatorKey != editingIndicator.IndicatorKey);
        if (duplicate)
        {
            formError = $"{editingIndicator.FieldName} ({(editingIndicator.FireOnTrue ? "True" : "False")}) is already configured as an indicator.";
            return;
        }

        // Priority must be unique among the other indicators; the edited indicator's own row is
        // excluded, so keeping its priority is allowed.
        var prioDuplicate = indicators.Any(i =>
            i.Priority == editingIndicator.Priority &&
            i.IndicatorKey != editingIndicator.IndicatorKey);
        if (prioDuplicate)
        {
            formError = $"Priority {editingIndicator.Priority} is already used. Please choose a different priority.";
            return;
        }

        isSaving = true;
        formError = "";
        // The edited copy is passed to the service as is; the list is then reloaded rather than
        // updated locally.
        await ConfigService.SaveFieldIndicatorAsync(editingIndicator);
        indicators = await ConfigService.GetFieldIndicatorsAsync(LevelKey);
        isSaving = false;
        showForm = false;
    }

    /// <summary>
    /// editingIndicator is left as is; the next AddNew or EditIndicator replaces it.
    /// </summary>
    private void CancelForm()
    {
        showForm = false;
        formError = "";
    }

    // ── Report field actions ─────────────────────────────────────────────────

    private void OnReportFieldSelected(ChangeEventArgs e)
    {
        // The placeholder option arrives as an empty string, and a null value is also stored as
        // empty.
        selectedReportFieldKey = e.Value?.ToString() ?? string.Empty;
    }

    private async Task AddReportField()
    {
        // Unlike the modals, report-field errors go to listMessage, shown above the page header.
        if (AuthState.IsDesignerReadOnly) { listMessage = "Read-only mode is enabled — changes cannot be saved."; return; }
        if (string.IsNullOrEmpty(selectedReportFieldKey)) return;
        // Splitting with a count of 2 cuts only at the first colon, matching how the option value
        // was built.
        var parts = selectedReportFieldKey.Split(':', 2);
        // A malformed key is ignored silently; no message is shown.
        if (parts.Length != 2 || !int.TryParse(parts[0], out int lvlKey)) return;
        var fieldName = parts[1];

        // When no level matches, FirstOrDefault returns the default tuple whose Fields is null,
        // hence the null-conditional call below.
        var lvlEntry = allLevelFields.FirstOrDefault(l => l.LevelKey == lvlKey);
        var fieldDef = lvlEntry.Fields?.FirstOrDefault(f => f.FieldName == fieldName);
        if (fieldDef == null) return;
        // Guards against adding a field already present even if the dropdown was stale.
        if (reportFields.Any(r => r.SourceLevelKey == lvlKey && r.FieldName == fieldName)) return;

        var newRf = new ConfigIndicatorReportField
        {
            LevelKey = LevelKey,
            SourceLevelKey = lvlKey,
            FieldName = fieldName,
            DisplayName = fieldDef.DisplayName,
            FieldOrder = reportFields.Count
        };
        await ConfigService.SaveIndicatorReportFieldAsync(newRf);
        // The list is reloaded from the service and the selection cleared, so the dropdown resets
        // to its placeholder and drops the added field.
        reportFields = await ConfigService.GetIndicatorReportFieldsAsync(LevelKey);
        selectedReportFieldKey = string.Empty;
        StateHasChanged();
    }

    private async Task RemoveReportField(ConfigIndicatorReportField rf)
    {
        if (AuthState.IsDesignerReadOnly) { listMessage = "Read-only mode is enabled — changes cannot be saved."; return; }
        // Deletion uses the report field's own key, then the list is reloaded so the field
        // reappears in the dropdown.
        await ConfigService.DeleteIndicatorReportFieldAsync(rf.IndicatorFieldKey);
        reportFields = await ConfigService.GetIndicatorReportFieldsAsync(LevelKey);
        StateHasChanged();
    }

    /// <summary>
    /// A level missing from allLevelFields yields the default tuple with a null name, which becomes
    /// an empty string.
    /// </summary>
    private string GetLevelNameForKey(int sourceLevelKey)
        => allLevelFields.FirstOrDefault(l => l.LevelKey == sourceLevelKey).LevelName ?? string.Empty;

    private void GoBack()
    {
        // Example: ReturnExpanded 5 navigates to "/admin/analysis?expanded=5"; 0 or less navigates
        // to "/admin/analysis".
        Navigation.NavigateTo(ReturnExpanded > 0 ? $"/admin/analysis?expanded={ReturnExpanded}" : "/admin/analysis");
    }
}
